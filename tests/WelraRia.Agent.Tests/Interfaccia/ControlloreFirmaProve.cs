/*
 * Drives ControlloreFirma through whole signing flows against an in-process test gateway and the
 * simulated card. A recording view turns each page the controller shows into one short string, so
 * the tests assert on the last page. xUnit builds a new instance for each test. The constructor
 * registers one P256 signer in the store and puts its key on the card. AvviaAsync and Nuovo create
 * controllers wired to the view, and Dispose tears everything down. Some tests change state
 * between steps: they move key files, stop the gateway, or swap the gateway's stored certificates
 * by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Interfaccia;
using WelraRia.Agent.Nucleo.Firma;
using WelraRia.Agent.Nucleo.Gateway;
using WelraRia.Agent.Tests.Firma;
using WelraRia.Gateway.Prova;
using Xunit;

namespace WelraRia.Agent.Tests.Interfaccia
{
    /// <summary>
    /// Il controllore della finestra contro il gateway di prova e la carta del sostituto di cryptoapi,
    /// con una vista che annota le pagine mostrate.
    /// </summary>
    [Collection("Carta")]
    public sealed class ControlloreFirmaProve : IDisposable
    {
        /// <summary>
        /// A minimal PDF with a catalog and an empty page tree. FinestraFirmaProve reuses it.
        /// </summary>
        internal static readonly byte[] Documento = Encoding.ASCII.GetBytes(
            "%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n2 0 obj\n<< /Type /Pages /Kids [] /Count 0 >>\nendobj\n"
            + "trailer\n<< /Size 3 /Root 1 0 R >>\nstartxref\n0\n%%EOF\n");

        private readonly Carta carta = new Carta();
        private readonly CertificatoProva firmatario = new CertificatoProva(ChiaveProva.P256);
        private readonly GatewayProva gateway = new GatewayProva(("contratto.pdf", Documento));
        private readonly VistaAnnotata vista = new VistaAnnotata();
        /// <summary>
        /// Every controller created is kept here so Dispose can release it.
        /// </summary>
        private readonly List<ControlloreFirma> controllori = new List<ControlloreFirma>();

        public ControlloreFirmaProve()
        {
            // The certificate goes into the store and its key onto the card, so the request page
            // lists one usable certificate, shown as "richiesta 1/0".
            carta.NelMagazzino(firmatario);
            carta.SullaCarta(firmatario, firmatario.ChiavePem);
        }

        [Fact]
        public async Task FirmaDallaRichiestaAllaConsegnaPoiGiaFirmata()
        {
            var controllore = await AvviaAsync();
            Assert.Equal("richiesta 1/0", vista.Ultima);

            // The first listed certificate is the only one, the constructor's signer.
            await controllore.ContinuaAsync(vista.Certificati.Voci[0]);
            Assert.Equal("pronti", vista.Ultima);
            Assert.Equal(new[] { "contratto.pdf" }, vista.Preparazione.Documenti.Select(d => d.Nome));

            await controllore.FirmaAsync();
            Assert.Equal("esito Firmata", vista.Ultima);
            Assert.True(gateway.Firmata);

            // The gateway keeps running and keeps its link, so a second controller on the same
            // request is told it is already signed.
            await AvviaAsync();
            Assert.Equal("esito GiaFirmata", vista.Ultima);
        }

        [Fact]
        public async Task CartaToltaNessunCertificatoPoiFirmaRiportaAiDocumenti()
        {
            // With the key files renamed, the certificate is still in the store but has no key: 0
            // usable, 1 not available.
            Carta(inserita: false);
            var controllore = await AvviaAsync();
            Assert.Equal("richiesta 0/1", vista.Ultima);

            Carta(inserita: true);
            // The list is read again only on request, so the reinserted key appears only after
            // this call.
            controllore.AggiornaCertificati();
            Assert.Equal("richiesta 1/0", vista.Ultima);
            await controllore.ContinuaAsync(vista.Certificati.Voci[0]);

            // Removing the key after choosing the certificate makes signing fail. The controller
            // returns to the documents page with the card-absent message, and nothing reaches the
            // gateway.
            Carta(inserita: false);
            await controllore.FirmaAsync();
            Assert.Equal("pronti Errore: Inserire la carta o la chiavetta del certificato scelto.", vista.Ultima);
            Assert.Equal(FaseFirma.Pronti, controllore.Fase);
            Assert.False(gateway.Firmata);
        }

        [Fact]
        public async Task FirmeRespinteRiportanoAiDocumenti()
        {
            var controllore = await AvviaAsync();
            await controllore.ContinuaAsync(vista.Certificati.Voci[0]);

            // Il gateway aspetta le firme di un altro certificato: quelle della carta non valgono.
            var preparazioni = (IDictionary)typeof(GatewayProva)
                .GetField("preparazioni", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gateway);
            // The keys are copied to a list first, because assigning through the indexer while
            // enumerating Keys would invalidate the enumerator.
            foreach (var id in preparazioni.Keys.Cast<object>().ToList())
            {
                // The cast assumes the private field stores a (certificate, attributes) tuple per
                // preparation. Only the certificate is replaced, with an unrelated P256 one, so
                // the card's valid signatures no longer match.
                var (_, attributi) = ((X509Certificate2, byte[][]))preparazioni[id];
                preparazioni[id] = (new CertificatoProva(ChiaveProva.P256).Certificato, attributi);
            }

            await controllore.FirmaAsync();
            Assert.StartsWith("pronti Errore: ", vista.Ultima);
            Assert.EndsWith("Nessun documento è stato firmato: puoi riprovare.", vista.Ultima);
            Assert.False(gateway.Firmata);
        }

        [Fact]
        public async Task RifiutoConIlMotivo()
        {
            var controllore = await AvviaAsync();
            // Rejecting right after start needs no chosen certificate. The reason must reach the
            // gateway unchanged.
            await controllore.RifiutaAsync("Importo errato");
            Assert.Equal("esito Rifiutata", vista.Ultima);
            Assert.Equal("Importo errato", gateway.MotivoRifiuto);
        }

        [Fact]
        public async Task ApreLaCopiaDelDocumentoConVirgoletteNelNome()
        {
            // xdg-mime e xdg-open finti, primi nel PATH: xdg-open annota un argomento per riga.
            var cartella = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // The fake xdg-mime prints a desktop entry name, so the open path finds a handler.
            File.WriteAllText(Path.Combine(cartella, "xdg-mime"), "#!/bin/sh\necho mupdf.desktop\n");
            // Arguments are written to a temporary file and then renamed. The polling loop
            // therefore sees the .argomenti file only once it is complete.
            File.WriteAllText(Path.Combine(cartella, "xdg-open"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\"; mv \"$0.tmp\" \"$0.argomenti\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + cartella + "/xdg-mime\" \"" + cartella + "/xdg-open\"").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepending the folder makes the fakes win over any real xdg tools. The old PATH is
            // restored in finally.
            Environment.SetEnvironmentVariable("PATH", cartella + ":" + path);
            try
            {
                // Quotes in the document name check that the path passed to xdg-open is escaped
                // and arrives as one argument.
                using (var altro = new GatewayProva(("Verbale \"assemblea\".pdf", Documento)))
                {
                    altro.Avvia();
                    var controllore = Nuovo(new PartenzaFirma(
                        LinkFirma.Analizza(altro.Link), new VoceGateway(altro.Alias, new Uri(altro.Indirizzo)), null));
                    await controllore.AvviaAsync();
                    await controllore.ContinuaAsync(vista.Certificati.Voci[0]);

                    // The test expects null from ApriDocumento here.
                    Assert.Null(controllore.ApriDocumento(1));
                    var argomenti = Path.Combine(cartella, "xdg-open.argomenti");
                    // The copy is opened asynchronously, so this polls up to 250 × 20 ms, about 5
                    // seconds, for the arguments file.
                    for (var i = 0; i < 250 && !File.Exists(argomenti); i++) await Task.Delay(20);
                    // Single requires exactly one argument: the quoted file name must not be
                    // split.
                    var aperto = File.ReadAllLines(argomenti).Single();
                    Assert.Equal("Verbale \"assemblea\".pdf", Path.GetFileName(aperto));
                    // Take compares only the first Documento.Length bytes of the copy, so bytes
                    // after them do not fail the test.
                    Assert.Equal(Documento, File.ReadAllBytes(aperto).Take(Documento.Length));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(cartella, true);
            }
        }

        [Fact]
        public async Task GatewayGiuPoiRiprova()
        {
            var controllore = await AvviaAsync();
            // Stopping the gateway after the request was read makes the next step fail with a
            // network error. The view records the retry page with its "Riprova" button.
            gateway.Ferma();
            await controllore.ContinuaAsync(vista.Certificati.Voci[0]);
            Assert.Equal("riprova Riprova", vista.Ultima);

            gateway.Avvia();
            // After restarting the gateway, retrying resumes at the documents page.
            await controllore.RiprovaAsync();
            Assert.Equal("pronti", vista.Ultima);
        }

        [Fact]
        public async Task AgenteObsoletoConLaPaginaDiDownload()
        {
            // A minimum version far above the agent's makes the gateway declare the agent obsolete
            // at start.
            gateway.VersioneMinima = "99.0.0";
            var controllore = await AvviaAsync();
            Assert.Equal("esito Obsoleto", vista.Ultima);
            Assert.Equal(new Uri(gateway.PaginaDownload), (await controllore.LeggiVersioniAsync()).PaginaDownload);
        }

        [Theory]
        [InlineData(null, "SA-101")]
        [InlineData("welraria://prova/codice", "SA-103")]
        [InlineData("ignoto", "SA-107")]
        public async Task LinkBloccatoFinisceSullEsito(string argomento, string codice)
        {
            // Builds a well-formed link whose alias "ignoto" is not configured. It uses a fresh
            // one-time code and the digest of Documento as the expected original.
            if (argomento == "ignoto")
                argomento = LinkFirma.Componi("ignoto", CodiceMonouso.Genera(), new[] { OriginaleAtteso.DaContenuto(Documento) });
            // Program.Partenza parses the command line as the executable would. Null stands for
            // starting with no arguments, which is expected to block with SA-101.
            var controllore = Nuovo(Program.Partenza(argomento == null ? new string[0] : new[] { argomento }));
            await controllore.AvviaAsync();
            Assert.Equal("esito Bloccata " + codice, vista.Ultima);
        }

        private async Task<ControlloreFirma> AvviaAsync()
        {
            // The gateway starts only on the first call. Later calls reuse the same link, which
            // the already-signed check needs.
            if (gateway.Link == null) gateway.Avvia();
            var controllore = Nuovo(new PartenzaFirma(
                LinkFirma.Analizza(gateway.Link), new VoceGateway(gateway.Alias, new Uri(gateway.Indirizzo)), null));
            await controllore.AvviaAsync();
            return controllore;
        }

        private ControlloreFirma Nuovo(PartenzaFirma partenza)
        {
            var controllore = new ControlloreFirma(partenza, null);
            // The view is linked both ways. The Ultima setter reads Controllore.Occupato, so a
            // page shown before vista.Controllore is set would throw.
            controllore.Collega(vista);
            vista.Controllore = controllore;
            controllori.Add(controllore);
            return controllore;
        }

        /// <summary>Toglie o rimette le chiavi della carta (i .key della cartella del sostituto).</summary>
        private static void Carta(bool inserita)
        {
            var cartella = Environment.GetEnvironmentVariable("WELRARIA_CARTA");
            foreach (var chiave in Directory.GetFiles(cartella, inserita ? "*.tolta" : "*.key"))
                File.Move(chiave, Path.ChangeExtension(chiave, inserita ? ".key" : ".tolta"));
        }

        public void Dispose()
        {
            // Controllers are disposed before the gateway and card they use.
            controllori.ForEach(c => c.Dispose());
            gateway.Dispose();
            carta.Dispose();
        }

        /// <summary>
        /// Annota ogni pagina mostrata in una riga: pagina, dati essenziali, errore, e se il controllore
        /// era ancora occupato (la finestra mostrerebbe la pagina disattivata).
        /// </summary>
        private sealed class VistaAnnotata : IVistaFirma
        {
            /// <summary>
            /// Must be set before any page is shown, because the Ultima setter reads it.
            /// </summary>
            public ControlloreFirma Controllore;
            private string ultima;

            public string Ultima
            {
                get => ultima;
                // Trim removes the trailing space left when there is no error or code. For
                // example, "pronti " + null becomes "pronti". " [occupato]" is appended only while
                // the controller is still busy.
                private set => ultima = value.Trim() + (Controllore.Occupato ? " [occupato]" : "");
            }

            public CertificatiDisponibili Certificati { get; private set; }
            public PreparazioneVerificata Preparazione { get; private set; }

            public IntPtr Handle => IntPtr.Zero;

            /// <summary>
            /// Waiting, status and activation are not recorded. The tests assert only on final
            /// pages.
            /// </summary>
            public void MostraAttesa(string titolo, string testo, int fatti, int totale) { }
            public void AggiornaAttesa(string testo, int fatti, int totale) { }
            public void Stato(string testo, RuoloTema ruolo) { }
            public void Attiva() { }

            public void MostraRiprova(string titolo, string messaggio, string pulsante, bool cambiaCertificato) =>
                Ultima = "riprova " + pulsante;

            public void MostraRichiesta(RichiestaLetta richiesta, CertificatiDisponibili certificati, string errore)
            {
                Certificati = certificati;
                // One usable certificate and none unavailable, with no error, gives "richiesta
                // 1/0".
                Ultima = "richiesta " + certificati.Voci.Count + "/" + certificati.NonDisponibili + " " + errore;
            }

            public void MostraPronti(PreparazioneVerificata preparazione, string errore)
            {
                Preparazione = preparazione;
                Ultima = "pronti " + errore;
            }

            /// <summary>
            /// A null Esito leaves only the type, as in "esito Firmata". A blocked link adds its
            /// code, as in "esito Bloccata SA-101".
            /// </summary>
            public void MostraEsito(EsitoFinale esito) =>
                Ultima = "esito " + esito.Tipo + " " + esito.Esito?.CodiceSign;
        }
    }
}
