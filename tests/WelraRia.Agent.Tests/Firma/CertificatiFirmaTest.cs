/*
 * Tests the discovery of signing certificates across the card folder and the Mono personal store
 * prepared by Carta. The tests share environment variables and the store, so they run in the
 * non-parallel "Carta" collection.
 */
using System;
using System.IO;
using System.Linq;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Firma;
using Xunit;

namespace WelraRia.Agent.Tests.Firma
{
    [Collection("Carta")]
    public class CertificatiFirmaTest
    {
        // RSA: Mono non sa mettere nel magazzino un certificato firmato ECDSA senza SKI.
        [Fact]
        public void EsaminaProponeLeChiaviDellaCartaEContaLeAltre()
        {
            // There are four RSA certificates: one on the card with its key, one on the card
            // without a key file, one on the card lacking non-repudiation, and one only in the
            // store. All four are added to the store.
            var presente = new CertificatoProva(ChiaveProva.Rsa2048);
            var assente = new CertificatoProva(ChiaveProva.Rsa2048);
            var scartato = new CertificatoProva(ChiaveProva.Rsa2048, nonRipudio: false);
            var senzaChiave = new CertificatoProva(ChiaveProva.Rsa2048);
            using (var carta = new Carta())
            {
                carta.SullaCarta(presente, presente.ChiavePem);
                carta.SullaCarta(assente, null);
                carta.SullaCarta(scartato, scartato.ChiavePem);
                carta.NelMagazzino(senzaChiave, assente, scartato, presente);

                var esame = CertificatiFirma.Esamina(DateTime.UtcNow);

                // Only admitted certificates found on the card are proposed, present before
                // absent, whatever the order of the store.
                Assert.Equal(new[]
                {
                    (presente.Certificato.Thumbprint, PresenzaChiave.Presente),
                    (assente.Certificato.Thumbprint, PresenzaChiave.Assente),
                }, esame.Proposti.Select(p => (p.Certificato.Thumbprint, p.Presenza)));
                // Esaminati covers the three card certificates; the refused one has no presence,
                // and sorting makes the check independent of order.
                Assert.Equal(new[]
                {
                    (MotivoCertificato.Ammesso, (PresenzaChiave?)PresenzaChiave.Presente),
                    (MotivoCertificato.Ammesso, PresenzaChiave.Assente),
                    (MotivoCertificato.SenzaNonRipudio, null),
                }, esame.Esaminati.Select(e => (e.Motivo, e.Presenza)).OrderBy(e => e.Motivo).ThenBy(e => e.Presenza));
                // The certificate found in the store but not on the card is counted here.
                Assert.Equal(1, esame.SenzaChiave);
                // Senza controllo di presenza la chiave non si apre: presenza indeterminata.
                Assert.All(CertificatiFirma.Elenca(DateTime.UtcNow, ModalitaChiave.PreferisciCng, _ => false),
                           p => Assert.Equal(PresenzaChiave.Indeterminata, p.Presenza));
            }
        }

        [Fact]
        public void EsaminaSenzaMagazzinoPersonaleNonProponeNulla()
        {
            // Deleting the store folder leaves no personal store at all, and Esamina must then
            // propose nothing rather than fail.
            using (new Carta())
            {
                // Sotto Mono il magazzino personale nasce col primo certificato aggiunto.
                var magazzino = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), ".mono", "certs", "My");
                if (Directory.Exists(magazzino)) Directory.Delete(magazzino, true);

                Assert.Empty(CertificatiFirma.Esamina(DateTime.UtcNow).Proposti);
            }
        }
    }
}
