using System.ComponentModel;
using System.Diagnostics;

namespace WelraRia.Agent.Windows
{
    internal enum EsitoApertura
    {
        Aperto,
        NessunLettore,
        NonRiuscito,
    }

    /// <summary>Apre un PDF nel lettore del sistema.</summary>
    internal static class VisualizzatorePdf
    {
        private const int NessunaAssociazione = 1155;
        private const int FileNonTrovato = 2;

        /// <summary>
        /// Apre il file; <paramref name="codiceWindows"/> è l'errore di Windows
        /// se l'apertura non riesce, altrimenti 0.
        /// </summary>
        public static EsitoApertura Apri(string percorso, out int codiceWindows)
        {
            codiceWindows = 0;
            try
            {
#if MONO
                // Mono aspetta la fine di xdg-open, e xdg-open quella del lettore:
                // si chiede a xdg-mime se un lettore c'è, poi si avvia xdg-open senza attenderlo.
                var domanda = new ProcessStartInfo("xdg-mime", "query default application/pdf")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                };
                using (Process mime = Process.Start(domanda))
                {
                    string lettore = mime.StandardOutput.ReadToEnd();
                    mime.WaitForExit();
                    if (lettore.Trim().Length == 0)
                    {
                        return EsitoApertura.NessunLettore;
                    }
                }
                // Mono divide gli argomenti come la shell: fra le virgolette \ e " del nome vanno protetti.
                using (Process.Start(new ProcessStartInfo("xdg-open",
                    "\"" + percorso.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"") { UseShellExecute = false }))
                {
                }
#else
                using (Process.Start(new ProcessStartInfo(percorso) { UseShellExecute = true }))
                {
                }
#endif
                return EsitoApertura.Aperto;
            }
            catch (Win32Exception errore)
            {
                codiceWindows = errore.NativeErrorCode;
#if MONO
                // Senza xdg-utils non c'è chi apra il file.
                return errore.NativeErrorCode == FileNonTrovato ? EsitoApertura.NessunLettore : EsitoApertura.NonRiuscito;
#else
                return errore.NativeErrorCode == NessunaAssociazione ? EsitoApertura.NessunLettore : EsitoApertura.NonRiuscito;
#endif
            }
        }
    }
}
