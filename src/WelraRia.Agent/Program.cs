using System;
using System.Threading;
using System.Windows.Forms;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Interfaccia;
using WelraRia.Agent.Nucleo.Diagnostica;
using WelraRia.Agent.Nucleo.Gateway;
using WelraRia.Agent.Windows;

namespace WelraRia.Agent
{
    /// <summary>
    /// Punto di ingresso: il sistema operativo avvia l'agente con il link di
    /// firma come unico argomento.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] argomenti)
        {
            PartenzaFirma partenza = Partenza(argomenti);
            IRegistroLocale registro = new RegistroSuFile();

            // Una firma alla volta: una seconda istanza passa la sua richiesta alla prima e finisce.
            using (var unica = new Mutex(true, "Local\\WelraRia.Agent", out bool prima))
            {
                if (!prima)
                {
                    RegistroLocaleEstensioni.Informazione(registro, "seconda-istanza");
                    MessaggiTraIstanze.Invia(partenza.Errore == null
                        ? RichiestaSecondaIstanza.NuovoLink
                        : RichiestaSecondaIstanza.Mostra);
                    if (partenza.Errore != null) return;

                    // Una firma conclusa chiude la sua finestra e lascia il mutex: il nuovo link si apre qui.
                    try
                    {
                        if (!unica.WaitOne(TimeSpan.FromSeconds(5))) return;
                    }
                    catch (AbandonedMutexException)
                    {
                        // La prima istanza è finita senza lasciarlo: ora è di questa.
                    }
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FinestraFirma(partenza, registro));
                unica.ReleaseMutex();
            }
        }

        /// <summary>Il link e il suo gateway; un link bloccato o un alias sconosciuto diventano l'errore da mostrare.</summary>
        internal static PartenzaFirma Partenza(string[] argomenti)
        {
            try
            {
                LinkFirma link = LinkFirma.DaArgomenti(argomenti);
                return new PartenzaFirma(link, VoceGateway.Da(link.Alias), null);
            }
            catch (FirmaBloccataException errore)
            {
                return new PartenzaFirma(null, null, Esito.DaBlocco(errore));
            }
        }
    }
}
