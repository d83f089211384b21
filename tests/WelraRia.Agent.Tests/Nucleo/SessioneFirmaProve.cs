/*
 * Tests SessioneFirma directly against an in-process gateway serving two small PDFs. The full test
 * runs every step: open from a parsed link, read the request, prepare with a shared P256 signer,
 * sign the digests with the test key, and deliver. The theory sets up each failure through
 * Avvia(caso) and through changes to the link. FinoAllaPreparazioneAsync runs the same steps and
 * returns the first result that is not successful. Riuscito asserts success and unwraps the value,
 * with the support details as the failure message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WelraRia.Agent.Comune;
using WelraRia.Gateway.Prova;
using WelraRia.Agent.Nucleo.Firma;
using WelraRia.Agent.Nucleo.Gateway;
using WelraRia.Agent.Nucleo.Locale;
using Xunit;

namespace WelraRia.Agent.Tests.Nucleo
{
    /// <summary>
    /// La sessione di firma contro il gateway di prova avviato nel processo.
    /// </summary>
    public class SessioneFirmaProve
    {
        /// <summary>
        /// Static, so every test in the class prepares and signs with the same certificate and key.
        /// </summary>
        private static readonly CertificatoProva Firmatario = new CertificatoProva(ChiaveProva.P256);

        [Fact]
        public async Task SessioneInteraFirmaIDocumenti()
        {
            using (var gateway = Avvia())
            using (var sessione = Riuscito(await SessioneFirma.ApriAsync(LinkFirma.Analizza(gateway.Link), Voce(gateway), new OpzioniSessione(), default)))
            {
                // The name holds a newline and a U+202E override character. The expected "Comune
                // di Prova" shows the newline turned into a space and the control character
                // dropped.
                gateway.Ente = "Comune di\nProva\u202E";
                var richiesta = Riuscito(await sessione.LeggiRichiestaAsync(default));
                Assert.Equal(StatoRichiestaLetta.DaFirmare, richiesta.Stato);
                Assert.Equal(("Comune di Prova", "Ufficio protocollo"), (richiesta.DenominazioneEnte, richiesta.Operatore));
                // Compared in whole seconds, so a finer precision in the gateway's timestamp does
                // not break equality.
                Assert.Equal(gateway.Scadenza.ToUnixTimeSeconds(), richiesta.Scadenza.ToUnixTimeSeconds());
                Assert.Equal(new[] { "uno.pdf", "due.pdf" }, richiesta.Documenti.Select(d => d.Nome));
                Assert.True(richiesta.AlgoritmoAmmesso(AlgoritmoFirma.EcdsaP256));

                var progresso = new Progresso();
                var preparazione = Riuscito(await sessione.PreparaAsync(Firmatario.Certificato, progresso, default));
                // One progress report per prepared document: 1 after the first, 2 after the
                // second.
                Assert.Equal(new[] { 1, 2 }, progresso.Valori);
                Assert.Equal(new[] { "uno.pdf", "due.pdf" }, preparazione.Documenti.Select(d => d.Nome));
                // Digests are signed in document order, so firme[i] belongs to Documenti[i].
                var firme = preparazione.Impronte.Select(Firmatario.Firma).ToList();

                string copia;
                using (var cartella = CartellaTemporanea.Crea(null))
                {
                    copia = cartella.ScriviDocumento(preparazione.Documenti[0]);
                    Assert.Equal("uno.pdf", Path.GetFileName(copia));
                    Assert.Equal(preparazione.Documenti[0].CopiaPdf(), File.ReadAllBytes(copia));
                    // The written copy keeps the document's name, has exactly the CopiaPdf bytes
                    // and is read-only.
                    Assert.True(new FileInfo(copia).IsReadOnly);
                }
                // Disposing the temporary folder deletes the copy.
                Assert.False(File.Exists(copia));

                // Le firme in ordine inverso non valgono per i loro documenti: il gateway le respinge.
                var scambiate = await sessione.ConsegnaAsync(preparazione, firme.AsEnumerable().Reverse().ToList(), default);
                Assert.Equal(TipoEsito.NonAccettato, scambiate.Tipo);
                Assert.False(gateway.Firmata);

                // After the rejected delivery, the same preparation is still accepted with the
                // signatures in the right order.
                Assert.Equal(TipoEsito.Ok, (await sessione.ConsegnaAsync(preparazione, firme, default)).Tipo);
                Assert.True(gateway.Firmata);
                Assert.Equal(StatoRichiestaLetta.GiaFirmata, Riuscito(await sessione.LeggiRichiestaAsync(default)).Stato);
            }
        }

        [Fact]
        public async Task RifiutoRegistrato()
        {
            using (var gateway = Avvia())
            using (var sessione = Riuscito(await SessioneFirma.ApriAsync(LinkFirma.Analizza(gateway.Link), Voce(gateway), new OpzioniSessione(), default)))
            {
                Riuscito(await sessione.LeggiRichiestaAsync(default));
                Assert.Equal(TipoEsito.Ok, (await sessione.RifiutaAsync("Importo errato", default)).Tipo);
                Assert.Equal("Importo errato", gateway.MotivoRifiuto);
            }
        }

        [Theory]
        [InlineData("codice sconosciuto", TipoEsito.TokenNonValido, "CodiceNonValido")]
        [InlineData("nessun gateway", TipoEsito.ErroreDiRete, null)]
        [InlineData("versione minima", TipoEsito.FirmaObsoleta, null)]
        [InlineData("scaduta", TipoEsito.TokenNonValido, null)]
        [InlineData("documenti diversi", TipoEsito.Bloccato, "SA-203")]
        [InlineData("altro codice fiscale", TipoEsito.NonAccettato, "CodiceFiscaleDiverso")]
        public async Task SessioneNonRiuscita(string caso, TipoEsito atteso, string codiceSign)
        {
            using (var gateway = Avvia(caso))
            {
                var link = LinkFirma.Analizza(gateway.Link);
                // "codice sconosciuto" keeps alias and originals but uses a fresh one-time code.
                // "documenti diversi" replaces the first expected original with the digest of
                // another PDF and keeps the second.
                var testo = caso == "codice sconosciuto" ? LinkFirma.Componi(link.Alias, CodiceMonouso.Genera(), link.Originali)
                    : caso == "documenti diversi" ? LinkFirma.Componi(link.Alias, link.Codice,
                        new[] { OriginaleAtteso.DaContenuto(Pdf("altro")), link.Originali[1] })
                    : gateway.Link;
                // Stopping the gateway before the session opens gives a network error with no
                // code.
                if (caso == "nessun gateway") gateway.Ferma();

                var esito = await FinoAllaPreparazioneAsync(LinkFirma.Analizza(testo), Voce(gateway));

                Assert.Equal(atteso, esito.Tipo);
                Assert.Equal(codiceSign, esito.CodiceSign);
                Assert.False(string.IsNullOrEmpty(esito.Messaggio));
                // For an obsolete agent, the versions call still works and gives the download
                // page.
                if (atteso == TipoEsito.FirmaObsoleta)
                    Assert.Equal(new Uri(gateway.PaginaDownload),
                        Riuscito(await SessioneFirma.LeggiVersioniAsync(Voce(gateway), new OpzioniSessione(), default)).PaginaDownload);
            }
        }

        [Fact]
        public void AliasSenzaVoceBlocca()
        {
            // Resolving an alias with no configured gateway throws at once rather than returning
            // an Esito.
            Assert.Equal(MotivoBlocco.AliasSconosciuto,
                Assert.Throws<FirmaBloccataException>(() => VoceGateway.Da("sconosciuto")).Motivo);
        }

        private static GatewayProva Avvia(string caso = null)
        {
            var gateway = new GatewayProva(("uno.pdf", Pdf("uno")), ("due.pdf", Pdf("due")));
            // Each case changes the gateway before it starts: a very high minimum version, an
            // expiry one minute in the past, or a different codice fiscale.
            if (caso == "versione minima") gateway.VersioneMinima = "99.0.0";
            if (caso == "scaduta") gateway.Scadenza = DateTimeOffset.UtcNow.AddMinutes(-1);
            if (caso == "altro codice fiscale") gateway.CodiceFiscale = "BNCLRA85C41F205X";
            gateway.Avvia();
            return gateway;
        }

        private static async Task<Esito> FinoAllaPreparazioneAsync(LinkFirma link, VoceGateway voce)
        {
            var aperta = await SessioneFirma.ApriAsync(link, voce, new OpzioniSessione(), default);
            if (!aperta.Riuscito) return aperta;
            using (var sessione = aperta.Valore)
            {
                var letta = await sessione.LeggiRichiestaAsync(default);
                // The cast makes both branches an Esito. Progress is null because these cases do
                // not check it.
                return letta.Riuscito ? await sessione.PreparaAsync(Firmatario.Certificato, null, default) : (Esito)letta;
            }
        }

        private static VoceGateway Voce(GatewayProva gateway) => new VoceGateway(gateway.Alias, new Uri(gateway.Indirizzo));

        private static T Riuscito<T>(Esito<T> esito)
        {
            Assert.True(esito.Riuscito, esito.DettagliAssistenza);
            return esito.Valore;
        }

        /// <summary>
        /// Same structure as Documento, plus a PDF comment line holding the text, so "uno" and
        /// "due" have different bytes and different digests.
        /// </summary>
        private static byte[] Pdf(string testo) => Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n"
            + "2 0 obj\n<< /Type /Pages /Kids [] /Count 0 >>\nendobj\n% " + testo + "\ntrailer\n<< /Size 3 /Root 1 0 R >>\nstartxref\n0\n%%EOF\n");

        /// <summary>
        /// Records each report at once on the calling thread, unlike Progress&lt;T&gt;, which posts
        /// to a context. The values are therefore complete as soon as PreparaAsync returns.
        /// </summary>
        private sealed class Progresso : IProgress<int>
        {
            public readonly List<int> Valori = new List<int>();
            public void Report(int valore) => Valori.Add(valore);
        }
    }
}
