/*
 * Tests composing and parsing signing links, comparing the originals declared by the gateway with
 * those in the link, and the offline check of a prepared PDF. Prepara builds a prepared PDF from
 * the fixed original with an appended signature dictionary, a zero placeholder and a ByteRange.
 * Each tampering case changes one thing and expects a specific block reason for document 1.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WelraRia.Agent.Comune;
using Xunit;

namespace WelraRia.Agent.Tests.Comune
{
    /// <summary>
    /// Link di apertura, confronto degli originali e controllo offline del PDF preparato.
    /// </summary>
    public class PreparatoProve
    {
        /// <summary>
        /// This minimal PDF is 142 bytes long. It is the original in every link and the head of
        /// every prepared PDF.
        /// </summary>
        private static readonly byte[] Originale = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n"
            + "2 0 obj\n<< /Type /Pages /Kids [] /Count 0 >>\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n");

        private static readonly CertificatoProva Firmatario = new CertificatoProva(ChiaveProva.P256);

        /// <summary>
        /// The 26-character code passes the code check, so the cases using it fail only on the part
        /// under test.
        /// </summary>
        private const string Codice = "0123456789ABCDEFGHJKMNPQR0";

        [Fact]
        public void LinkCompostoSiRilegge()
        {
            var secondo = Encoding.ASCII.GetBytes("%PDF-1.7\n%%EOF\n");
            var codice = CodiceMonouso.Genera();
            var link = LinkFirma.Componi("comune-prova", codice,
                new[] { OriginaleAtteso.DaContenuto(Originale), OriginaleAtteso.DaContenuto(secondo) });

            // The argument is wrapped in spaces and quotes, and the lowercased link below still
            // yields the same code, so parsing trims the argument and ignores case.
            var letto = LinkFirma.DaArgomenti(new[] { " \"" + link + "\" " });

            Assert.Equal("comune-prova", letto.Alias);
            Assert.Equal(codice, letto.Codice);
            // The originals keep their order, each with its size and SHA-256 hash.
            Assert.Equal(new long[] { Originale.Length, secondo.Length }, letto.Originali.Select(o => o.Dimensione));
            Assert.Equal(Sha(secondo), letto.Originali[1].Sha256);
            Assert.Equal(codice, LinkFirma.DaArgomenti(new[] { link.ToLowerInvariant() }).Codice);
        }

        /// <summary>
        /// Each malformed link maps to a reason and a support code: a missing argument, empty text,
        /// a wrong scheme, a bad code, and an original of 20971521 bytes (20 MiB plus one).
        /// </summary>
        [Theory]
        [InlineData(null, MotivoBlocco.LinkArgomenti, "SA-101")]
        [InlineData("", MotivoBlocco.LinkLunghezza, "SA-102")]
        [InlineData("sepasign://ente/{c}?o=10.{h}", MotivoBlocco.LinkFormato, "SA-103")]
        [InlineData("welraria://ente/0123456789ABCDEFGHJKMNPQRZ?o=10.{h}", MotivoBlocco.LinkCodice, "SA-104")]
        [InlineData("welraria://ente/{c}?o=10.{h}~20971521.{h}", MotivoBlocco.LinkDimensioneOriginali, "SA-106")]
        public void LinkMalformatoBloccato(string testo, MotivoBlocco motivo, string codiceAssistenza)
        {
            // {c} becomes the valid code and {h} becomes a 64-character hex hash; a null argument
            // stays null.
            var argomento = testo?.Replace("{c}", Codice).Replace("{h}", new string('a', 64));
            var err = Assert.Throws<FirmaBloccataException>(() => LinkFirma.DaArgomenti(new[] { argomento }));
            Assert.Equal(motivo, err.Motivo);
            Assert.Equal(CategoriaBlocco.Link, err.Categoria);
            Assert.Equal(codiceAssistenza, err.CodiceAssistenza);
        }

        [Fact]
        public void PreparatoCorrettoDaLImprontaDaFirmare()
        {
            var p = Prepara();
            var link = Link(Originale);
            // The gateway declares the original as number 1 with its length and its lowercase hex
            // hash, matching the link.
            VerificaRichiesta.ConfrontaOriginali(link, new[] { new OriginaleDichiarato(1, Originale.Length, Esadecimale(Sha(Originale))) });

            // One result comes back per document. Its hash to sign is that of the attributes, and
            // its content hash is the one over both ByteRange parts.
            var verificato = Assert.Single(VerificaRichiesta.VerificaPreparazione(link,
                new[] { new DocumentoDaVerificare(1, p.Pdf.Length, p.ByteRange, p.Attributi, p.Pdf) }, Firmatario.Certificato));

            Assert.Equal(AttributiFirmati.ImprontaDaFirmare(p.Attributi), verificato.ImprontaDaFirmare);
            Assert.Equal(p.Impronta, verificato.ImprontaContenuto);
        }

        [Theory]
        [InlineData(0, 1, 0, MotivoBlocco.NumeroDocumenti)]
        [InlineData(1, 2, 0, MotivoBlocco.NumerazioneDocumenti)]
        [InlineData(1, 1, 1, MotivoBlocco.OriginaliDiversi)]
        public void OriginaliDelGatewayDiversiBloccati(int quanti, int numero, int scarto, MotivoBlocco atteso)
        {
            // The cases are no originals, numbering that starts at 2, and a size off by one;
            // Repeat yields the same instance quanti times.
            var dichiarati = Enumerable.Repeat(new OriginaleDichiarato(numero, Originale.Length + scarto, Esadecimale(Sha(Originale))), quanti).ToList();
            var err = Assert.Throws<FirmaBloccataException>(() => VerificaRichiesta.ConfrontaOriginali(Link(Originale), dichiarati));
            Assert.Equal(atteso, err.Motivo);
        }

        [Theory]
        [InlineData("numerazione", MotivoBlocco.NumerazioneDocumenti)]
        [InlineData("dimensione dichiarata", MotivoBlocco.DimensioneDichiarata)]
        [InlineData("solo originale", MotivoBlocco.OriginaleNonInTesta)]
        [InlineData("troppo grande", MotivoBlocco.PreparatoTroppoGrande)]
        [InlineData("byterange dichiarato", MotivoBlocco.ByteRangeNonValido)]
        [InlineData("segnaposto corto", MotivoBlocco.SegnapostoFuoriLimiti)]
        [InlineData("segnaposto non zero", MotivoBlocco.SegnapostoNonValido)]
        [InlineData("originale nel segnaposto", MotivoBlocco.OriginaleNelSegnaposto)]
        [InlineData("chiave non contents", MotivoBlocco.SegnapostoNonInContents)]
        [InlineData("contents doppio", MotivoBlocco.ContentsNonUnico)]
        [InlineData("byterange nel pdf", MotivoBlocco.ByteRangeNelPdfDiverso)]
        [InlineData("attributi di altro certificato", MotivoBlocco.CertHashDiverso)]
        [InlineData("originale alterato", MotivoBlocco.OriginaleNonInTesta)]
        [InlineData("aggiunta alterata", MotivoBlocco.MessageDigestDiverso)]
        public void PreparatoManomessoBloccato(string manomissione, MotivoBlocco atteso)
        {
            // "segnaposto corto" writes 16382 zeros instead of 16384. "contents doppio" puts an
            // empty /Contents before the real one.
            var p = Prepara(manomissione == "segnaposto corto" ? 16382 : 16384, manomissione == "contents doppio" ? "/Contents <> " : "");
            var originale = Originale;
            var pdf = p.Pdf;
            long dimensione = pdf.Length;
            var numero = 1;
            // inizio is the offset of '<' and fine is the offset just past '>', the two edges of
            // the placeholder.
            int inizio = (int)p.ByteRange[1], fine = (int)p.ByteRange[2];
            switch (manomissione)
            {
                case "numerazione": numero = 2; break;
                case "dimensione dichiarata": dimensione++; break;
                case "solo originale": pdf = Originale; dimensione = pdf.Length; break;
                case "troppo grande": pdf = pdf.Concat(new byte[4 << 20]).ToArray(); dimensione = pdf.Length; break;
                // The declared second range then ends one byte before the end of the file.
                case "byterange dichiarato": p.ByteRange[3]--; break;
                case "segnaposto non zero": pdf[inizio + 100] = (byte)'1'; break;
                // The expected original then reaches into the placeholder's opening '<'.
                case "originale nel segnaposto": originale = pdf.Take(inizio + 1).ToArray(); break;
                // The byte two before '<' is the final 's' of /Contents, so the key becomes
                // /ContentS.
                case "chiave non contents": pdf[inizio - 2] = (byte)'S'; break;
                // This is the first digit of a in the written ByteRange, so the file no longer
                // matches the declared array.
                case "byterange nel pdf": pdf[fine + " /ByteRange [0 ".Length] = (byte)'0'; break;
                case "attributi di altro certificato":
                    p.Attributi = AttributiFirmati.Costruisci(p.Impronta, InfoCertificato.Da(new CertificatoProva(ChiaveProva.P256).Der)); break;
                case "originale alterato": pdf[10] ^= 1; break;
                // The last byte is the final newline, so only the appended part changes, and its
                // hash no longer matches messageDigest.
                case "aggiunta alterata": pdf[pdf.Length - 1] = (byte)'\r'; break;
            }

            var err = Assert.Throws<FirmaBloccataException>(() => VerificaRichiesta.VerificaPreparazione(Link(originale),
                new[] { new DocumentoDaVerificare(numero, dimensione, p.ByteRange, p.Attributi, pdf) }, Firmatario.Certificato));
            Assert.Equal(atteso, err.Motivo);
            Assert.Equal(1, err.Documento);
        }

        /// <summary>
        /// The fields are mutable so that cases can swap the ByteRange and the attributes after
        /// preparation.
        /// </summary>
        private sealed class Preparato
        {
            public byte[] Pdf;
            public long[] ByteRange;
            public byte[] Impronta;
            public byte[] Attributi;
        }

        /// <summary>
        /// Come il gateway: l'originale, poi un aggiornamento con il dizionario di firma,
        /// il segnaposto di zeri e il /ByteRange dopo di esso.
        /// </summary>
        private static Preparato Prepara(int cifre = 16384, string prima = "")
        {
            var testa = Encoding.ASCII.GetBytes("3 0 obj\n<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /ETSI.CAdES.detached " + prima + "/Contents ");
            // a is the offset of '<' and b is just past '>'. c, the length of the tail, is known
            // only once the tail is written.
            long a = Originale.Length + testa.Length, b = a + cifre + 2, c = 0;
            string coda;
            while ((coda = " /ByteRange [0 " + a + " " + b + " " + c + "] >>\nendobj\n%%EOF\n").Length != c) c = coda.Length;
            var pdf = Originale.Concat(testa).Concat(Encoding.ASCII.GetBytes("<" + new string('0', cifre) + ">" + coda)).ToArray();
            // The content hash covers [0, a) and [b, end), skipping the placeholder together with
            // its angle brackets.
            var impronta = Sha(pdf.Take((int)a).Concat(pdf.Skip((int)b)).ToArray());
            return new Preparato
            {
                Pdf = pdf,
                ByteRange = new[] { 0, a, b, c },
                Impronta = impronta,
                Attributi = AttributiFirmati.Costruisci(impronta, InfoCertificato.Da(Firmatario.Der)),
            };
        }

        private static LinkFirma Link(byte[] originale)
        {
            // Every call uses a new one-time code, and the link is parsed back with Analizza.
            return LinkFirma.Analizza(LinkFirma.Componi("ente", CodiceMonouso.Genera(), new[] { OriginaleAtteso.DaContenuto(originale) }));
        }

        /// <summary>
        /// This is internal because FirmaCertificatoProve reuses it.
        /// </summary>
        internal static byte[] Sha(byte[] dati)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(dati);
        }

        private static string Esadecimale(byte[] dati)
        {
            // Produces lowercase hex without separators: 64 characters for a SHA-256 hash.
            return BitConverter.ToString(dati).Replace("-", "").ToLowerInvariant();
        }
    }
}
