using System;
using System.Globalization;
using System.IO;
using System.Linq;
using WelraRia.Agent.Nucleo.Diagnostica;
using WelraRia.Agent.Nucleo.Firma;

namespace WelraRia.Agent.Nucleo.Locale
{
    /// <summary>Una cartella temporanea dell'utente con le copie in sola lettura dei PDF preparati, da aprire
    /// nel lettore di sistema; <see cref="Dispose"/> la toglie.</summary>
    public sealed class CartellaTemporanea : IDisposable
    {
        readonly string percorso;
        readonly IRegistroLocale registro;
        int scritti;

        CartellaTemporanea(string percorso, IRegistroLocale registro)
        {
            this.percorso = percorso;
            this.registro = registro;
        }

        public static CartellaTemporanea Crea(IRegistroLocale registro)
        {
            // Each instance gets a new GUID in "N" form (32 hex digits), so separate runs do not
            // share a folder.
            var percorso = Path.Combine(Path.GetTempPath(), "WelraRia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(percorso);
            return new CartellaTemporanea(percorso, registro);
        }

        /// <summary>Scrive la copia col nome del documento, ripulito, in una sottocartella sua (un'altra
        /// preparazione ha un PDF diverso con lo stesso numero), e ne restituisce il percorso.</summary>
        public string ScriviDocumento(DocumentoPronto documento)
        {
            // Each write gets the next numbered subfolder (1, 2, …). Opening the same document
            // again writes a fresh copy instead of overwriting the read-only one already there.
            var cartella = Directory.CreateDirectory(Path.Combine(percorso, (++scritti).ToString(CultureInfo.InvariantCulture))).FullName;
            // Characters not allowed in file names become '_', so "a/b" gives "a_b".
            var nome = new string(documento.Nome.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            // The check ignores case: "Atto.PDF" stays as it is, "Atto" becomes "Atto.pdf".
            if (!nome.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) nome += ".pdf";
            var file = Path.Combine(cartella, nome);
            using (var flusso = File.Create(file)) documento.ScriviPdf(flusso);
            // Set after the stream is closed, so the reader gets a copy it cannot save over.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            return file;
        }

        /// <summary>Una copia ancora aperta nel lettore può impedirlo: resta, e il registro lo dice.</summary>
        public void Dispose()
        {
            try
            {
                // Read-only files would make the recursive delete fail, so their attributes are
                // reset first.
                foreach (var file in Directory.GetFiles(percorso, "*", SearchOption.AllDirectories))
                    File.SetAttributes(file, FileAttributes.Normal);
                Directory.Delete(percorso, true);
            }
            catch (Exception errore) when (errore is IOException || errore is UnauthorizedAccessException)
            {
                // The failure is logged, not rethrown, so the controller's Dispose goes on to its
                // other resources.
                registro.Avviso("temporanei", CampoLog.Eccezione(errore));
            }
        }
    }
}
