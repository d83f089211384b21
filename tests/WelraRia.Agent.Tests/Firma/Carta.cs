using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace WelraRia.Agent.Tests.Firma
{
    /// <summary>
    /// La carta del sostituto stubs/cryptoapi (una cartella temporanea in WELRARIA_CARTA) e il
    /// magazzino personale di Mono sotto un XDG_CONFIG_HOME temporaneo. Le prove che la usano
    /// stanno nella collezione "Carta", che non gira in parallelo.
    /// </summary>
    public sealed class Carta : IDisposable
    {
        /// <summary>
        /// Each instance gets its own random folder, so card files never carry over between tests.
        /// </summary>
        private readonly string cartella = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly List<X509Certificate2> nelMagazzino = new List<X509Certificate2>();

        static Carta()
        {
            // Mono fissa la cartella del magazzino al primo accesso: la si sposta prima.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Path.Combine(Path.GetTempPath(), "welraria-magazzino-prove"));
        }

        public Carta()
        {
            // This is process-wide, which is why tests using the card must not run in parallel.
            Environment.SetEnvironmentVariable("WELRARIA_CARTA", cartella);
        }

        /// <summary>Il certificato sulla carta con la chiave data (null: carta assente), CNG o CAPI.</summary>
        public void SullaCarta(CertificatoProva prova, string chiavePem, bool capi = false)
        {
            // A random name per certificate lets several share the card. The .key file is written
            // only when a key is given, and the empty .capi file only marks the key as CAPI.
            var nome = Path.Combine(cartella, Path.GetRandomFileName());
            File.WriteAllBytes(nome + ".cer", prova.Der);
            if (chiavePem != null) File.WriteAllText(nome + ".key", chiavePem);
            if (capi) File.WriteAllText(nome + ".capi", string.Empty);
        }

        public void NelMagazzino(params CertificatoProva[] prove)
        {
            using (var magazzino = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                magazzino.Open(OpenFlags.ReadWrite);
                foreach (var prova in prove)
                {
                    var certificato = prova.Certificato;
                    magazzino.Add(certificato);
                    // Kept so that Dispose removes only what this instance added.
                    nelMagazzino.Add(certificato);
                }
            }
        }

        public void Dispose()
        {
            using (var magazzino = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                magazzino.Open(OpenFlags.ReadWrite);
                // The store lives under the fixed XDG path shared by all instances, so leftovers
                // would show up in the next test.
                foreach (var certificato in nelMagazzino) magazzino.Remove(certificato);
            }
            Directory.Delete(cartella, true);
        }
    }
}
