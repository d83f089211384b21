/*
 * Checks what the gateway sends against what the link promises: first the list of originals, then
 * the prepared PDFs. Each method throws FirmaBloccataException at the first mismatch. Both need as
 * many documents as the link has originals, numbered 1, 2, … in list order, and both check the
 * numbering of every entry before comparing any content.
 */
using System;
using System.Collections.Generic;

namespace WelraRia.Agent.Comune
{
    public sealed class OriginaleDichiarato
    {
        public OriginaleDichiarato(int numero, long dimensione, string sha256)
        {
            Numero = numero;
            Dimensione = dimensione;
            Sha256 = sha256;
        }

        public int Numero { get; }
        public long Dimensione { get; }
        public string Sha256 { get; }
    }

    public static class VerificaRichiesta
    {
        public static void ConfrontaOriginali(LinkFirma link,
            IReadOnlyList<OriginaleDichiarato> dalGateway)
        {
            if (link == null) throw new ArgumentNullException("link");
            // A null list counts as the wrong number of documents.
            if (dalGateway == null || dalGateway.Count != link.Originali.Count)
                throw new FirmaBloccataException(MotivoBlocco.NumeroDocumenti);
            for (var i = 0; i < dalGateway.Count; i++)
            {
                var ricevuto = dalGateway[i];
                if (ricevuto == null || ricevuto.Numero != i + 1)
                    throw new FirmaBloccataException(MotivoBlocco.NumerazioneDocumenti, i + 1);
            }
            for (var i = 0; i < dalGateway.Count; i++)
            {
                var atteso = link.Originali[i];
                var ricevuto = dalGateway[i];
                // The comparison is ordinal against lowercase hex, so an uppercase hash from the
                // gateway counts as different.
                if (ricevuto.Dimensione != atteso.Dimensione
                    || !string.Equals(ricevuto.Sha256, atteso.Sha256Esadecimale, StringComparison.Ordinal))
                    throw new FirmaBloccataException(MotivoBlocco.OriginaliDiversi, i + 1);
            }
        }

        public static IReadOnlyList<DocumentoVerificato> VerificaPreparazione(LinkFirma link,
            IReadOnlyList<DocumentoDaVerificare> documenti,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificato)
        {
            if (link == null) throw new ArgumentNullException("link");
            if (certificato == null) throw new ArgumentNullException("certificato");
            if (documenti == null || documenti.Count != link.Originali.Count)
                throw new FirmaBloccataException(MotivoBlocco.NumeroDocumenti);
            for (var i = 0; i < documenti.Count; i++)
                if (documenti[i] == null || documenti[i].Numero != i + 1)
                    throw new FirmaBloccataException(MotivoBlocco.NumerazioneDocumenti, i + 1);

            // The certificate data is derived once and shared by every document check.
            var certificatoInfo = InfoCertificato.Da(certificato);
            var verificati = new List<DocumentoVerificato>(documenti.Count);
            for (var i = 0; i < documenti.Count; i++)
                verificati.Add(ControlloPreparato.Verifica(i + 1, link.Originali[i], documenti[i], certificatoInfo));
            return new System.Collections.ObjectModel.ReadOnlyCollection<DocumentoVerificato>(verificati);
        }
    }
}
