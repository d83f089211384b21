using System.Globalization;
using System.Linq;

namespace WelraRia.Agent.Nucleo.Testi
{
    /// <summary>Come sono andate le operazioni sui file locali che chi firma deve sapere.</summary>
    public enum CodiceLocale
    {
        PdfAperturaNonRiuscita,
        PdfAperturaSenzaLettore,
    }

    /// <summary>I testi dell'agente per chi firma.</summary>
    public static class TestiAgente
    {
        /// <summary>Un testo venuto da fuori (un certificato, il gateway) reso sicuro da mostrare: a capo,
        /// caratteri di controllo e di formato diventano spazi.</summary>
        public static string PerSchermo(string testo) =>
            new string((testo ?? string.Empty).Select(c => Nascosto(char.GetUnicodeCategory(c)) ? ' ' : c).ToArray()).Trim();

        /// <summary>
        /// Any code other than PdfAperturaSenzaLettore gets the generic text.
        /// </summary>
        public static string PerLocale(CodiceLocale codice) => codice == CodiceLocale.PdfAperturaSenzaLettore
            ? "Non c'è un programma per leggere i PDF: installane uno per aprire il documento."
            : "Non è stato possibile aprire il documento.";

        /// <summary>
        /// Tabs, CR/LF, zero-width and direction marks fall into these categories. Each is replaced
        /// one for one and the ends are then trimmed, so "A\r\nB" gives "A  B".
        /// </summary>
        static bool Nascosto(UnicodeCategory categoria) =>
            categoria == UnicodeCategory.Control || categoria == UnicodeCategory.Format
            || categoria == UnicodeCategory.LineSeparator || categoria == UnicodeCategory.ParagraphSeparator;
    }
}
