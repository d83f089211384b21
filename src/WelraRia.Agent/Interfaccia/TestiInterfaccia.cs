using System;
using System.Globalization;
using WelraRia.Agent.Nucleo.Firma;

namespace WelraRia.Agent.Interfaccia
{
    /// <summary>
    /// Testi composti delle pagine: numeri, date e dimensioni in italiano.
    /// </summary>
    internal static class TestiInterfaccia
    {
        private static readonly CultureInfo Italiano = CultureInfo.GetCultureInfo("it-IT");

        /// <summary>Un errore nella riga di stato: il prefisso lo fa leggere come tale.</summary>
        public static string Errore(string messaggio)
        {
            return "Errore: " + messaggio;
        }

        public static string Avviso(string messaggio)
        {
            return "Attenzione: " + messaggio;
        }

        public static string Scaricati(int fatti, int totale)
        {
            return string.Format(Italiano, "Documenti scaricati e controllati: {0} di {1}", fatti, totale);
        }

        public static string FirmaDelDocumento(int numero, int totale)
        {
            return string.Format(Italiano, "Firma del documento {0} di {1}…", numero, totale);
        }

        public static string FirmaDocumenti(int quanti)
        {
            return quanti == 1 ? "Firma il documento" : string.Format(Italiano, "Firma i {0} documenti", quanti);
        }

        public static string FirmaPer(string ente)
        {
            return "Firma per " + ente;
        }

        public static string RichiestaPer(string operatore)
        {
            return "Richiesta da " + operatore;
        }

        public static string DaFirmareEntro(DateTimeOffset scadenza)
        {
            return string.Format(Italiano, "Da firmare entro le {0:HH:mm} del {0:d MMMM yyyy}", scadenza.ToLocalTime());
        }

        public static string Documento(int numero, string nome, long dimensione)
        {
            string misura = dimensione < 1024 * 1024
                ? string.Format(Italiano, "{0:N0} KB", Math.Max(1, (dimensione + 1023) / 1024))
                : string.Format(Italiano, "{0:N1} MB", dimensione / (1024d * 1024d));
            return string.Format(Italiano, "{0}. {1} ({2})", numero, nome, misura);
        }

        public static string ApriDocumento(int numero)
        {
            return string.Format(Italiano, "Apri il documento {0}", numero);
        }

        public static string NonDisponibili(int quanti)
        {
            return quanti == 1
                ? "Un certificato non è disponibile: la sua chiavetta o smart card non è inserita."
                : string.Format(Italiano, "{0} certificati non sono disponibili: la loro chiavetta o smart card non è inserita.", quanti);
        }

        public static string Certificato(SceltaCertificato scelta)
        {
            return string.Format(
                Italiano,
                "{0} — firma {1}\n{2}, emesso da {3}, valido fino al {4:d MMMM yyyy}",
                scelta.Titolare,
                scelta.TestoTipo,
                scelta.TestoAlgoritmo,
                scelta.Emittente,
                scelta.ValidoFinoAl.ToLocalTime());
        }

        public static string CertificatoScelto(string titolare, string tipo)
        {
            return "Certificato di " + titolare + " (firma " + tipo + ")";
        }
    }
}
