/*
 * Checks that the Windows signer produces signatures with a key loaded on the simulated card, and
 * that it stops with a card error when the key is missing or belongs to another certificate. Each
 * case loads a key, signs SHA-256 digests and checks the result against the certificate. The xUnit
 * "Carta" collection keeps these tests from running in parallel with other classes that use the
 * same card.
 */
using System;
using System.Security.Cryptography;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Firma;
using Xunit;

namespace WelraRia.Agent.Tests.Firma
{
    [Collection("Carta")]
    public class FirmatarioWindowsTest
    {
        /// <summary>
        /// Returns the 32-byte SHA-256 digest of a single byte, so values 1 and 2 give two distinct
        /// digests to sign.
        /// </summary>
        private static byte[] Impronta(byte valore)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(new[] { valore });
        }

        /// <summary>
        /// The third case loads an RSA key through CAPI and keeps the registered provider, so the
        /// result is expected not to be CNG.
        /// </summary>
        [Theory]
        [InlineData(ChiaveProva.Rsa2048, false, ModalitaChiave.PreferisciCng, true)]
        [InlineData(ChiaveProva.P256, false, ModalitaChiave.PreferisciCng, true)]
        [InlineData(ChiaveProva.Rsa2048, true, ModalitaChiave.ComeRegistrata, false)]
        public void FirmaConLaCartaEVerificaSulCertificato(ChiaveProva chiave, bool capi, ModalitaChiave modalita,
                                                          bool cng)
        {
            var prova = new CertificatoProva(chiave);
            using (var carta = new Carta())
            using (var certificato = prova.Certificato)
            {
                // The last argument selects whether the key is loaded through CAPI.
                carta.SullaCarta(prova, prova.ChiavePem, capi);
                var impronte = new[] { Impronta(1), Impronta(2) };

                var risultato = FirmatarioWindows.Firma(certificato, impronte, IntPtr.Zero, "prova", modalita);

                Assert.Equal(cng, risultato.Cng);
                // Signatures are verified by index, so Firme must come back in the same order as
                // the digests passed in.
                for (var i = 0; i < impronte.Length; i++)
                    FirmaGrezza.Verifica(certificato, impronte[i], risultato.Firme[i]);
            }
        }

        [Theory]
        [InlineData(false, CodiceCarta.CartaAssente, "Inserire la carta o la chiavetta del certificato scelto.")]
        [InlineData(true, CodiceCarta.FirmaNonCorrispondente,
                    "La firma prodotta non corrisponde al certificato scelto: nessun documento inviato.")]
        public void CartaAssenteOChiaveAltruiFermanoLaFirma(bool chiaveAltrui, CodiceCarta codice, string messaggio)
        {
            var prova = new CertificatoProva(ChiaveProva.P256);
            using (var carta = new Carta())
            using (var certificato = prova.Certificato)
            {
                // A null key leaves the card without the key, giving CartaAssente. The key of a
                // freshly generated P256 certificate signs with the wrong key, giving
                // FirmaNonCorrispondente.
                carta.SullaCarta(prova, chiaveAltrui ? new CertificatoProva(ChiaveProva.P256).ChiavePem : null);

                var errore = Assert.Throws<ErroreCarta>(
                    () => FirmatarioWindows.Firma(certificato, new[] { Impronta(1) }, IntPtr.Zero, "prova"));

                Assert.Equal(codice, errore.Codice);
                Assert.Equal(messaggio, errore.MessaggioUtente);
            }
        }
    }
}
