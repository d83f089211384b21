using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Nucleo.Testi;

namespace WelraRia.Agent.Nucleo.Diagnostica
{
    /// <summary>Il registro locale dell'agente: righe di diagnostica, mai il link, il suo codice o il token di sessione.</summary>
    public interface IRegistroLocale
    {
        /// <summary>Aggiunge una riga già composta.</summary>
        void Scrivi(string riga);
    }

    /// <summary>Il registro nel file WelraRia\agente.log dei dati locali dell'utente. Una riga che non si
    /// riesce a scrivere va persa: la diagnostica non ferma la firma.</summary>
    public sealed class RegistroSuFile : IRegistroLocale
    {
        readonly object blocco = new object();
        readonly string percorso = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelraRia", "agente.log");

        public void Scrivi(string riga)
        {
            // The lock serializes appends from threads of this process only. A clash with another
            // process surfaces as an IOException and the line is dropped.
            lock (blocco)
            {
                // Only IO and access errors are swallowed; any other exception reaches the caller.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(percorso));
                    // The timestamp is UTC with the invariant culture, so lines from different
                    // machines and locales compare and sort as text.
                    File.AppendAllText(percorso, DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
                        + " " + riga + Environment.NewLine);
                }
                catch (Exception errore) when (errore is IOException || errore is UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>Le righe del registro per livello: evento e campi. Senza registro non si scrive nulla.</summary>
    public static class RegistroLocaleEstensioni
    {
        public static void Informazione(this IRegistroLocale registro, string evento, params CampoLog[] campi) =>
            Scrivi(registro, "INFO", evento, campi);

        public static void Avviso(this IRegistroLocale registro, string evento, params CampoLog[] campi) =>
            Scrivi(registro, "AVVISO", evento, campi);

        public static void Errore(this IRegistroLocale registro, string evento, params CampoLog[] campi) =>
            Scrivi(registro, "ERRORE", evento, campi);

        /// <summary>
        /// A null registro writes nothing. Each field is prefixed by one space, so the line reads
        /// "LIVELLO evento a=1 b=2".
        /// </summary>
        static void Scrivi(IRegistroLocale registro, string livello, string evento, CampoLog[] campi) =>
            registro?.Scrivi(livello + " " + evento + string.Concat(campi.Select(c => " " + c)));
    }

    /// <summary>Un campo di una riga del registro, <c>nome=valore</c>; il valore passa per
    /// <see cref="TestiAgente.PerSchermo"/>, così nessun campo spezza la riga.</summary>
    public sealed class CampoLog
    {
        readonly string testo;

        CampoLog(string nome, object valore)
        {
            // The invariant culture keeps numbers free of local separators, and a null valore
            // becomes an empty string before PerSchermo.
            testo = nome + "=" + TestiAgente.PerSchermo(Convert.ToString(valore, CultureInfo.InvariantCulture));
        }

        public override string ToString() => testo;

        public static CampoLog Enumerato(string nome, Enum valore) => new CampoLog(nome, valore);
        public static CampoLog Numero(string nome, long valore) => new CampoLog(nome, valore);
        public static CampoLog Booleano(string nome, bool valore) => new CampoLog(nome, valore);
        /// <summary>
        /// The cast truncates toward zero: 1.9 ms is logged as ms=1.
        /// </summary>
        public static CampoLog Durata(TimeSpan durata) => new CampoLog("ms", (long)durata.TotalMilliseconds);
        public static CampoLog CodiceSign(string codice) => new CampoLog("codiceSign", codice);
        public static CampoLog IdPreparazione(string id) => new CampoLog("preparazione", id);
        public static CampoLog Provider(string provider) => new CampoLog("provider", provider);
        /// <summary>
        /// X8 prints the two's-complement form, so a negative code keeps eight digits: -1 gives
        /// 0xFFFFFFFF.
        /// </summary>
        public static CampoLog HResult(int codice) => new CampoLog("hresult", "0x" + codice.ToString("X8", CultureInfo.InvariantCulture));
        /// <summary>
        /// The support code comes first, then the enum name, separated by "/".
        /// </summary>
        public static CampoLog Motivo(MotivoBlocco motivo) => new CampoLog("motivo", MessaggiBlocco.CodiceAssistenza(motivo) + "/" + motivo);
        public static CampoLog Locale(CodiceLocale codice) => new CampoLog("locale", codice);
        public static CampoLog Eccezione(Exception errore) => new CampoLog("eccezione", errore.GetType().Name + ": " + errore.Message);
    }

    /// <summary>Quanto dura la firma di ciascun documento con la carta (il primo comprende il PIN).</summary>
    public sealed class TempiDocumenti
    {
        readonly IRegistroLocale registro;
        readonly int totale;
        /// <summary>
        /// Timing starts at construction, so the first line also covers the PIN prompt.
        /// </summary>
        readonly Stopwatch cronometro = Stopwatch.StartNew();

        public TempiDocumenti(IRegistroLocale registro, int totale)
        {
            this.registro = registro;
            this.totale = totale;
        }

        /// <summary>Registra il tempo passato dalla chiamata precedente (o dalla creazione) e riparte.</summary>
        public void PrimaDelDocumento(int indice)
        {
            // indice is zero-based and is logged one-based: indice 0 of 3 gives documento=1 di=3.
            registro.Informazione("firma.documento", CampoLog.Numero("documento", indice + 1),
                CampoLog.Numero("di", totale), CampoLog.Durata(cronometro.Elapsed));
            // The restart follows the log line, so each line measures the time since the previous
            // call.
            cronometro.Restart();
        }
    }
}
