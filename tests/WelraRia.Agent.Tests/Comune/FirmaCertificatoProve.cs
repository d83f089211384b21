/*
 * Tests signed CMS attributes, ECDSA conversion between P1363 and DER, raw signature checks, the
 * rules that admit a signing certificate and tax-code matching. The shared fixtures are one P-256
 * test certificate, its parsed info and a fixed 32-byte digest.
 */
using System;
using System.Linq;
using WelraRia.Agent.Comune;
using Xunit;

namespace WelraRia.Agent.Tests.Comune
{
    /// <summary>
    /// Attributi firmati, firme grezze, regole sul certificato e codice fiscale.
    /// </summary>
    public class FirmaCertificatoProve
    {
        private static readonly CertificatoProva Firmatario = new CertificatoProva(ChiaveProva.P256);
        private static readonly InfoCertificato Info = InfoCertificato.Da(Firmatario.Der);
        /// <summary>
        /// The digest holds bytes 1 to 32, the size of a SHA-256 hash.
        /// </summary>
        private static readonly byte[] Digest = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

        [Fact]
        public void AttributiCostruitiSiRileggono()
        {
            var set = AttributiFirmati.Costruisci(Digest, Info);

            var letti = AttributiFirmati.LeggiEVerifica(set, Info);

            Assert.Equal(Digest, letti.MessageDigest);
            Assert.Equal(Info.Sha256, letti.CertHash);
            Assert.Equal(Info.EmittenteDer, letti.EmittenteDer);
            Assert.Equal(Info.SerialeDer, letti.SerialeDer);
            // The hash to sign is SHA-256 over the attributes encoded as a SET.
            Assert.Equal(PreparatoProve.Sha(set), letti.ImprontaDaFirmare);
            Assert.Equal(letti.ImprontaDaFirmare, AttributiFirmati.ImprontaDaFirmare(set));
            // Inside a SignerInfo the same bytes are stored under the context tag [0], so only the
            // first byte changes, to 0xA0.
            var campo = AttributiFirmati.ComeCampoSignerInfo(set);
            Assert.Equal(0xA0, campo[0]);
            Assert.Equal(set.Skip(1), campo.Skip(1));
        }

        [Theory]
        [InlineData("vuoto", MotivoBlocco.AttributiTroppoGrandi)]
        [InlineData("sequenza", MotivoBlocco.AttributiNonDer)]
        [InlineData("troncato", MotivoBlocco.AttributiNonDer)]
        [InlineData("attributo sconosciuto", MotivoBlocco.AttributiInsieme)]
        [InlineData("content type", MotivoBlocco.ContentTypeNonValido)]
        [InlineData("altro certificato", MotivoBlocco.CertHashDiverso)]
        public void AttributiNonValidiBloccati(string difetto, MotivoBlocco atteso)
        {
            // For "altro certificato" the attributes name a fresh certificate but are checked
            // against Info, so certHash differs.
            var set = AttributiFirmati.Costruisci(Digest,
                difetto == "altro certificato" ? InfoCertificato.Da(new CertificatoProva(ChiaveProva.P256).Der) : Info);
            switch (difetto)
            {
                // An empty array is already rejected by the size bound, before any DER parsing.
                case "vuoto": set = new byte[0]; break;
                // 0x30 is the SEQUENCE tag, so the attributes no longer start as a SET.
                case "sequenza": set[0] = 0x30; break;
                case "troncato": set = set.Take(set.Length - 1).ToArray(); break;
                // messageDigest (1.2.840.113549.1.9.4) diventa signingTime (…9.5); id-data (…7.1) diventa …7.2.
                case "attributo sconosciuto": set[Indice(set, 0x0D, 0x01, 0x09, 0x04) + 3] = 5; break;
                case "content type": set[Indice(set, 0x0D, 0x01, 0x07, 0x01) + 3] = 2; break;
            }
            Assert.Equal(atteso, Assert.Throws<FirmaBloccataException>(() => AttributiFirmati.LeggiEVerifica(set, Info)).Motivo);
        }

        [Theory]
        [InlineData(AlgoritmoFirma.EcdsaP256, 32)]
        [InlineData(AlgoritmoFirma.EcdsaP384, 48)]
        public void FirmaP1363EDerSiConvertono(AlgoritmoFirma algoritmo, int k)
        {
            // In P1363 form r = 1 is the last byte of the first half, and s starts with 0x80
            // followed by zeros. In DER, s needs a leading zero because its top bit is set, so
            // with k = 32 the sequence length is 3 + 35 = 38, which is k+6.
            var p1363 = new byte[2 * k];
            p1363[k - 1] = 1;
            p1363[k] = 0x80;
            var der = new byte[] { 0x30, (byte)(k + 6), 2, 1, 1, 2, (byte)(k + 1), 0, 0x80 }.Concat(new byte[k - 1]).ToArray();

            Assert.Equal(der, FirmaGrezza.EcdsaP1363InDer(p1363, algoritmo));
            Assert.Equal(p1363, FirmaGrezza.EcdsaDerInP1363(der, algoritmo));
        }

        [Theory]
        [InlineData(true, "0102", AlgoritmoFirma.EcdsaP256, MotivoBlocco.FirmaFormato)]
        [InlineData(true, "0102", AlgoritmoFirma.RsaPkcs1Sha256, MotivoBlocco.AlgoritmoNonAmmesso)]
        [InlineData(false, "3006020101020180", AlgoritmoFirma.EcdsaP256, MotivoBlocco.FirmaFormato)]
        [InlineData(false, "30060201010201", AlgoritmoFirma.EcdsaP384, MotivoBlocco.FirmaFormato)]
        public void FirmaMalformataBloccata(bool daP1363, string esadecimale, AlgoritmoFirma algoritmo, MotivoBlocco atteso)
        {
            // Turns the hex text into bytes, two characters per byte.
            var dati = Enumerable.Range(0, esadecimale.Length / 2).Select(i => Convert.ToByte(esadecimale.Substring(2 * i, 2), 16)).ToArray();
            // A 2-byte P1363 value fails on format for ECDSA but on the algorithm for RSA. DER
            // with s = 0x80 lacks its zero prefix, and the last case declares 6 content bytes but
            // carries 5.
            var err = Assert.Throws<FirmaBloccataException>(() =>
                daP1363 ? FirmaGrezza.EcdsaP1363InDer(dati, algoritmo) : FirmaGrezza.EcdsaDerInP1363(dati, algoritmo));
            Assert.Equal(atteso, err.Motivo);
        }

        [Theory]
        [InlineData(ChiaveProva.Rsa2048)]
        [InlineData(ChiaveProva.P256)]
        [InlineData(ChiaveProva.P384)]
        public void FirmaGrezzaVerificata(ChiaveProva chiave)
        {
            var certificato = new CertificatoProva(chiave);
            var firma = certificato.Firma(Digest);

            FirmaGrezza.Verifica(certificato.Certificato, Digest, firma);

            // Flipping one bit of the signature must fail verification; the optional fourth
            // argument is the document number carried by the exception.
            firma[firma.Length - 1] ^= 1;
            var err = Assert.Throws<FirmaBloccataException>(() => FirmaGrezza.Verifica(certificato.Certificato, Digest, firma, 2));
            Assert.Equal(MotivoBlocco.FirmaNonValida, err.Motivo);
            Assert.Equal(2, err.Documento);
        }

        /// <summary>
        /// The EKU list is space-separated, and the validity bounds are days from now. A
        /// clientAuth-only EKU is refused, but clientAuth together with emailProtection is
        /// admitted.
        /// </summary>
        [Theory]
        [InlineData(ChiaveProva.Rsa2048, true, null, -1, 365, true, true, MotivoCertificato.Ammesso)]
        [InlineData(ChiaveProva.P384, true, "1.3.6.1.5.5.7.3.2 1.3.6.1.5.5.7.3.4", -1, 365, true, false, MotivoCertificato.Ammesso)]
        [InlineData(ChiaveProva.P256, true, null, -10, -1, false, false, MotivoCertificato.Scaduto)]
        [InlineData(ChiaveProva.P256, true, null, 1, 10, false, false, MotivoCertificato.NonAncoraValido)]
        [InlineData(ChiaveProva.Rsa1024, true, null, -1, 365, false, false, MotivoCertificato.AlgoritmoNonAmmesso)]
        [InlineData(ChiaveProva.P256, false, null, -1, 365, false, false, MotivoCertificato.SenzaNonRipudio)]
        [InlineData(ChiaveProva.P256, true, "1.3.6.1.5.5.7.3.2", -1, 365, false, true, MotivoCertificato.SoloAutenticazione)]
        public void CertificatoValutato(ChiaveProva chiave, bool nonRipudio, string eku, int da, int a,
            bool qualificato, bool sscd, MotivoCertificato atteso)
        {
            // The same instant feeds both the validity dates and the evaluation, so −1..365 is
            // valid and 1..10 is not yet valid.
            var adesso = DateTime.UtcNow;
            var certificato = new CertificatoProva(chiave, nonRipudio: nonRipudio, eku: eku?.Split(' '),
                da: adesso.AddDays(da), a: adesso.AddDays(a), qualificato: qualificato, sscd: sscd);

            var esito = RegoleCertificatoFirma.Valuta(certificato.Certificato, adesso);

            Assert.Equal(atteso, esito.Motivo);
            // The QC flags are expected to be reported even when the certificate is refused, as in
            // the SSCD row with SoloAutenticazione.
            Assert.Equal(qualificato, esito.Qualificato);
            Assert.Equal(sscd, esito.QcSscd);
        }

        [Theory]
        [InlineData("RSSMRA80A01H501U", "rsgijz39e32l102q", ConfrontoCodiceFiscale.Uguale)]
        [InlineData("RSSMRA80A01H501U", "BNSLAM85B28L334O", ConfrontoCodiceFiscale.Diverso)]
        [InlineData("RSSMRA80A01H501U", null, ConfrontoCodiceFiscale.NonDichiarato)]
        [InlineData("NONUNCODICE", "RSSMRA80A01H501U", ConfrontoCodiceFiscale.AssenteNelCertificato)]
        public void CodiceFiscaleConfrontato(string nelCertificato, string dichiarato, ConfrontoCodiceFiscale atteso)
        {
            // The tax code is written into the subject SerialNumber with the "TINIT-" prefix.
            // Matching ignores case, a null declaration gives NonDichiarato, and a serial holding
            // no usable code gives AssenteNelCertificato.
            var candidati = CodiceFiscaleCertificato.Estrai(InfoCertificato.Da(new CertificatoProva(ChiaveProva.P256, nelCertificato).Der));
            Assert.Equal(atteso, CodiceFiscaleCertificato.Confronta(dichiarato, candidati));
        }

        /// <summary>
        /// Returns the first offset where the pattern starts; First throws if it is absent, which
        /// fails the test.
        /// </summary>
        private static int Indice(byte[] dati, params byte[] cercati)
        {
            return Enumerable.Range(0, dati.Length).First(i => dati.Skip(i).Take(cercati.Length).SequenceEqual(cercati));
        }
    }
}
