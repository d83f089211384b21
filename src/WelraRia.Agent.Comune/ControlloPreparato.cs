/*
 * Checks, offline, one PDF prepared by the gateway against the original named in the link and the
 * chosen certificate, and either returns a DocumentoVerificato or throws FirmaBloccataException
 * with a MotivoBlocco and the document number. Verifica builds a fresh Controllo for each
 * document. Esegui then runs its steps in a fixed order: sizes, declared ByteRange, placeholder,
 * /Contents key, /ByteRange written in the PDF, signed attributes, digests. ControllaByteRange
 * stores the placeholder bounds that every later step reads, so it must run before them, and the
 * first failing step stops the check.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Prove offline sul PDF preparato dal gateway: l'originale deve stare intatto in
    /// testa al file, il segnaposto della firma e il ByteRange devono essere coerenti e
    /// l'impronta firmata deve corrispondere al contenuto.
    /// </summary>
    public static class ControlloPreparato
    {
        public static DocumentoVerificato Verifica(int numero, OriginaleAtteso originale,
            DocumentoDaVerificare documento, InfoCertificato certificato)
        {
            if (originale == null) throw new ArgumentNullException("originale");
            if (documento == null) throw new ArgumentNullException("documento");
            if (certificato == null) throw new ArgumentNullException("certificato");
            return new Controllo(numero, originale, documento).Esegui(certificato);
        }

        private sealed class Controllo
        {
            private readonly int numero;
            private readonly OriginaleAtteso originale;
            private readonly DocumentoDaVerificare documento;
            private readonly byte[] pdf;
            private readonly int lunghezzaOriginale;
            /// <summary>
            /// Index of the '&lt;' that opens the placeholder and index just past its '&gt;'. Both
            /// are set by ControllaByteRange.
            /// </summary>
            private int inizioSegnaposto;
            private int fineSegnaposto;

            public Controllo(int numero, OriginaleAtteso originale, DocumentoDaVerificare documento)
            {
                this.numero = numero;
                this.originale = originale;
                this.documento = documento;
                pdf = documento.Pdf;
                lunghezzaOriginale = (int)originale.Dimensione;
            }

            public DocumentoVerificato Esegui(InfoCertificato certificato)
            {
                if (documento.Numero != numero) throw Blocca(MotivoBlocco.NumerazioneDocumenti);
                ControllaDimensioni();
                ControllaByteRange(documento.ByteRange);
                ControllaSegnaposto();
                ControllaContents();
                ControllaByteRangeNelPdf();
                var attributi = LeggiAttributi(certificato);
                var contenuto = ControllaImpronte(attributi.MessageDigest);
                return new DocumentoVerificato(numero, attributi.ImprontaDaFirmare, contenuto, pdf);
            }

            private void ControllaDimensioni()
            {
                var dimensione = pdf.Length;
                // The PDF must have exactly the declared size, be strictly longer than the
                // original and be at most 4 MiB longer. Example: a 1,000,000-byte original allows
                // 1,001,001… rather, 1,000,001 to 5,194,304 bytes.
                if (documento.DimensioneDichiarata != dimensione)
                    throw Blocca(MotivoBlocco.DimensioneDichiarata);
                if (dimensione <= lunghezzaOriginale) throw Blocca(MotivoBlocco.OriginaleNonInTesta);
                if (dimensione > lunghezzaOriginale + 4L * 1024 * 1024)
                    throw Blocca(MotivoBlocco.PreparatoTroppoGrande);
            }

            private void ControllaByteRange(IReadOnlyList<long> byteRange)
            {
                var dimensione = pdf.Length;
                // Needs four values within [0, size], a first range starting at 0 with at least 1
                // byte, a non-empty gap and a second range of at least 1 byte that ends at end of
                // file. Example: a 50,000-byte PDF with [0, 30000, 46386, 3614] passes because
                // 46386 + 3614 = 50000.
                if (byteRange.Count != 4) throw Blocca(MotivoBlocco.ByteRangeNonValido);
                foreach (var v in byteRange)
                    if (v < 0 || v > dimensione) throw Blocca(MotivoBlocco.ByteRangeNonValido);
                var prima = byteRange[1];
                var seconda = byteRange[2];
                var coda = byteRange[3];
                if (byteRange[0] != 0 || prima < 1 || seconda <= prima || coda < 1 || seconda + coda != dimensione)
                    throw Blocca(MotivoBlocco.ByteRangeNonValido);
                // These casts lose nothing because each value was already checked to be at most
                // pdf.Length.
                inizioSegnaposto = (int)prima;
                fineSegnaposto = (int)seconda;
            }

            /// <remarks>
            /// Il segnaposto è una stringa esadecimale di soli zeri, tra 16 KiB e 128 KiB
            /// di cifre, e l'originale deve finire prima di esso.
            /// </remarks>
            private void ControllaSegnaposto()
            {
                // The 2 removes the '<' and '>'. In the example, 46386 − 30000 − 2 = 16384 hex
                // digits, the smallest accepted count, which is 8192 signature bytes.
                var spazio = fineSegnaposto - inizioSegnaposto - 2;
                if (spazio % 2 != 0 || spazio < 16384 || spazio > 131072) throw Blocca(MotivoBlocco.SegnapostoFuoriLimiti);
                if (pdf[inizioSegnaposto] != '<' || pdf[fineSegnaposto - 1] != '>') throw Blocca(MotivoBlocco.SegnapostoNonValido);
                for (var i = inizioSegnaposto + 1; i < fineSegnaposto - 1; i++)
                    if (pdf[i] != '0') throw Blocca(MotivoBlocco.SegnapostoNonValido);
                // Since the first ByteRange range starts at 0, an original that ends before the
                // '<' lies wholly inside the signed bytes.
                if (lunghezzaOriginale >= inizioSegnaposto) throw Blocca(MotivoBlocco.OriginaleNelSegnaposto);
            }

            /// <remarks>
            /// Tutta la sintassi di questo controllo vive in <see cref="SintassiPdf"/>: il
            /// PDF è binario e va letto byte per byte, non come testo.
            /// </remarks>
            private void ControllaContents()
            {
                // Walks back from the byte before '<' over at most SpaziMassimiPrimaDelSegnaposto
                // whitespace bytes, never into the original, and "/Contents" must end where the
                // walk stops. Example: "/Contents <" leaves the cursor on the final 's'. Nine
                // spaces stop the walk on a space, so the match fails.
                var cursore = inizioSegnaposto - 1;
                for (var passi = 0; cursore >= lunghezzaOriginale && passi < SintassiPdf.SpaziMassimiPrimaDelSegnaposto
                    && SintassiPdf.Spazio(pdf[cursore]); cursore--, passi++) { }
                var inizio = cursore + 1 - SintassiPdf.Contents.Length;
                if (inizio < lunghezzaOriginale || !SintassiPdf.Presente(pdf, inizio, SintassiPdf.Contents))
                    throw Blocca(MotivoBlocco.SegnapostoNonInContents);

                bool aperturaNelSegnaposto;
                // Everything after the original may hold only one "/Contents" followed by optional
                // whitespace and '<', and it must open at the placeholder. The placeholder's zeros
                // cannot add a match.
                if (SintassiPdf.ContaContentsEsadecimali(pdf, lunghezzaOriginale, pdf.Length, inizioSegnaposto, out aperturaNelSegnaposto) != 1 || !aperturaNelSegnaposto)
                    throw Blocca(MotivoBlocco.ContentsNonUnico);
            }

            /// <remarks>
            /// Il /ByteRange deve comparire una sola volta fuori dall'originale e dal
            /// segnaposto e coincidere con quello dichiarato.
            /// </remarks>
            private void ControllaByteRangeNelPdf()
            {
                int ultimoPrima;
                // Only the bytes between the original and the placeholder and the bytes after the
                // placeholder are searched.
                var prima = SintassiPdf.Conta(pdf, lunghezzaOriginale, inizioSegnaposto, SintassiPdf.ByteRange, out ultimoPrima);
                int primoDopo;
                var dopo = SintassiPdf.Conta(pdf, fineSegnaposto, pdf.Length, SintassiPdf.ByteRange, out primoDopo);
                if (prima + dopo != 1) throw Blocca(MotivoBlocco.ByteRangeNelPdfDiverso);
                var valori = prima == 1
                    ? SintassiPdf.LeggiArrayByteRange(pdf, ultimoPrima + SintassiPdf.ByteRange.Length, inizioSegnaposto)
                    : SintassiPdf.LeggiArrayByteRange(pdf, primoDopo + SintassiPdf.ByteRange.Length, pdf.Length);
                // The written array must equal the values derived from the checked placeholder,
                // e.g. [0 30000 46386 3614] in the example above.
                if (valori == null || valori[0] != 0 || valori[1] != inizioSegnaposto
                    || valori[2] != fineSegnaposto || valori[3] != pdf.Length - fineSegnaposto)
                    throw Blocca(MotivoBlocco.ByteRangeNelPdfDiverso);
            }

            private AttributiLetti LeggiAttributi(InfoCertificato certificato)
            {
                // Re-throws with the same reason and inner exception, tagged with this document's
                // number.
                try { return AttributiFirmati.LeggiEVerifica(documento.AttributiDer, certificato); }
                catch (FirmaBloccataException err) { throw new FirmaBloccataException(err.Motivo, numero, err.InnerException); }
            }

            private byte[] ControllaImpronte(byte[] messageDigest)
            {
                byte[] improntaTesta, contenuto;
                // Both SHA-256 states share one block-wise pass over the original. testa stops
                // there and must match the link's hash. senzaContents goes on from the original's
                // end to the '<' and from after the '>' to the end, exactly the ByteRange bytes,
                // and must equal the signed messageDigest.
                using (var testa = Impronte.NuovoSha256())
                using (var senzaContents = Impronte.NuovoSha256())
                {
                    for (var pos = 0; pos < lunghezzaOriginale; pos += Impronte.Blocco)
                    {
                        var len = Math.Min(Impronte.Blocco, lunghezzaOriginale - pos);
                        testa.AppendData(pdf, pos, len);
                        senzaContents.AppendData(pdf, pos, len);
                    }
                    Impronte.Aggiungi(senzaContents, pdf, lunghezzaOriginale, inizioSegnaposto);
                    Impronte.Aggiungi(senzaContents, pdf, fineSegnaposto, pdf.Length);
                    improntaTesta = testa.GetHashAndReset();
                    contenuto = senzaContents.GetHashAndReset();
                }
                // The head is checked first, so a modified original reports OriginaleNonInTesta
                // even if the message digest also differs.
                if (!originale.Uguale(lunghezzaOriginale, improntaTesta)) throw Blocca(MotivoBlocco.OriginaleNonInTesta);
                if (!OperazioniByte.Uguali(contenuto, messageDigest)) throw Blocca(MotivoBlocco.MessageDigestDiverso);
                return contenuto;
            }

            private FirmaBloccataException Blocca(MotivoBlocco motivo)
            {
                return new FirmaBloccataException(motivo, numero);
            }
        }
    }
}
