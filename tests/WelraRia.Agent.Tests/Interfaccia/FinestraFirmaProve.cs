/*
 * Runs the real FinestraFirma and FinestraRifiuto forms against the test gateway and the card. One
 * long-lived STA thread consumes a blocking queue of actions, and SulFiloGrafico posts each test
 * body to it, waits for it to finish and rethrows any failure. Attendi pumps the message loop
 * until a condition holds. Visibile searches the whole control tree for visible text, so the tests
 * assert on what the window shows.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Interfaccia;
using WelraRia.Agent.Nucleo.Gateway;
using WelraRia.Agent.Tests.Firma;
using WelraRia.Gateway.Prova;
using Xunit;

namespace WelraRia.Agent.Tests.Interfaccia
{
    /// <summary>La finestra vera (sotto Xvfb), sul suo filo grafico, contro il gateway di prova e la carta.</summary>
    [Collection("Carta")]
    public sealed class FinestraFirmaProve
    {
        [Fact]
        public void RichiestaConAvvisoDiScadenzaEContinuaSenzaCertificato()
        {
            var uno = new CertificatoProva(ChiaveProva.P256);
            var due = new CertificatoProva(ChiaveProva.Rsa2048);
            using (var carta = new Carta())
            using (var gateway = new GatewayProva(("contratto.pdf", ControlloreFirmaProve.Documento)))
            {
                carta.NelMagazzino(uno, due);
                carta.SullaCarta(uno, uno.ChiavePem);
                carta.SullaCarta(due, due.ChiavePem);
                // 90 seconds is under the two-minute threshold in the asserted warning text.
                gateway.Scadenza = DateTimeOffset.UtcNow.AddSeconds(90);
                gateway.Avvia();
                var partenza = new PartenzaFirma(
                    LinkFirma.Analizza(gateway.Link), new VoceGateway(gateway.Alias, new Uri(gateway.Indirizzo)), null);

                SulFiloGrafico(() =>
                {
                    using (var finestra = new FinestraFirma(partenza, null))
                    {
                        finestra.Show();
                        Attendi(() => Visibile(finestra, "Firma per Comune di Prova"));
                        Assert.True(Visibile(finestra, "Attenzione: Mancano meno di 2 minuti alla scadenza della richiesta di firma."));

                        // Clicking Continua with no certificate chosen must keep the request page
                        // and show an error.
                        Controlli(finestra).OfType<PulsanteWelraRia>().Single(p => p.Text == "Continua").PerformClick();
                        Assert.True(Visibile(finestra, "Errore: Scegli un certificato dall'elenco."));
                        finestra.Close();
                    }
                });
            }
        }

        [Fact]
        public void InvioNelMotivoDelRifiutoVaACapoSenzaRifiutare()
        {
            SulFiloGrafico(() =>
            {
                using (var finestra = new FinestraRifiuto())
                {
                    finestra.Show();
                    TextBox motivo = Controlli(finestra).OfType<TextBox>().Single();
                    motivo.Focus();
                    // Sends Enter as a WM_KEYDOWN through the text box's pre-processing.
                    // DialogResult staying None shows that Enter did not close or confirm the
                    // dialog.
                    var invio = Message.Create(motivo.Handle, 0x0100 /* WM_KEYDOWN */, (IntPtr)Keys.Enter, IntPtr.Zero);
                    motivo.PreProcessMessage(ref invio);
                    Assert.Equal(DialogResult.None, finestra.DialogResult);
                }
            });
        }

        // Mono lega i seguiti degli await al primo filo grafico del processo: le prove ne usano uno solo.
        private static readonly BlockingCollection<Action> DaEseguire = AvviaFiloGrafico();

        /// <summary>
        /// The thread is a background thread so it does not keep the test process alive. It is STA
        /// because Windows Forms needs it.
        /// </summary>
        private static BlockingCollection<Action> AvviaFiloGrafico()
        {
            var coda = new BlockingCollection<Action>();
            // Actions run one at a time in queue order, so tests on this thread never overlap.
            var filo = new Thread(() => { foreach (Action azione in coda.GetConsumingEnumerable()) azione(); }) { IsBackground = true };
            filo.SetApartmentState(ApartmentState.STA);
            filo.Start();
            return coda;
        }

        private static void SulFiloGrafico(Action azione)
        {
            // The exception is captured because an exception on the GUI thread would otherwise
            // stop the queue loop and never reach the waiting test.
            Exception errore = null;
            using (var fatto = new ManualResetEventSlim())
            {
                DaEseguire.Add(() =>
                {
                    try { azione(); }
                    catch (Exception e) { errore = e; }
                    finally { fatto.Set(); }
                });
                fatto.Wait();
            }
            // Wrapping keeps the original exception and stack trace as the inner exception.
            if (errore != null) throw new Exception("Sul filo grafico", errore);
        }

        /// <summary>
        /// Runs on the GUI thread, so DoEvents is what lets the window process messages while
        /// waiting. The loop fails after 20 seconds.
        /// </summary>
        private static void Attendi(Func<bool> condizione)
        {
            var cronometro = Stopwatch.StartNew();
            while (!condizione())
            {
                Assert.True(cronometro.Elapsed < TimeSpan.FromSeconds(20), "Pagina non mostrata");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static bool Visibile(Control finestra, string testo) =>
            Controlli(finestra).Any(c => c.Text == testo && c.Visible);

        /// <summary>
        /// Depth-first and recursive: each control comes before its descendants, so nested panels
        /// are searched too.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Controlli(Control padre) =>
            padre.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controlli(c)));
    }
}
