/*
 * Holds the size and SHA-256 of an original, taken from the link or computed from a PDF, together
 * with the lowercase hex form used when links are built and gateway data is compared.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Indicazione dell'originale atteso contenuta nel link di apertura: dimensione e
    /// SHA-256.
    /// </summary>
    public sealed class OriginaleAtteso
    {
        private readonly byte[] sha256;

        public OriginaleAtteso(long dimensione, byte[] sha256)
        {
            if (sha256 == null) throw new ArgumentNullException("sha256");
            // This is the same 1-byte to 20 MiB range that LinkFirma applies to parsed sizes.
            if (dimensione < 1 || dimensione > 20 * 1024 * 1024)
                throw new ArgumentOutOfRangeException("dimensione", "La dimensione dell'originale è fuori dai limiti.");
            if (sha256.Length != Impronte.LunghezzaSha256) throw new ArgumentException("Lo SHA-256 deve essere di 32 byte.", "sha256");
            Dimensione = dimensione;
            this.sha256 = OperazioniByte.Copia(sha256);
            // The hex is computed once here. VerificaRichiesta compares the gateway's hashes
            // against it ordinally.
            Sha256Esadecimale = OperazioniByte.Esadecimale(this.sha256);
        }

        public static OriginaleAtteso DaContenuto(byte[] pdf)
        {
            if (pdf == null) throw new ArgumentNullException("pdf");
            return new OriginaleAtteso(pdf.Length, Impronte.Sha256(pdf));
        }

        public static OriginaleAtteso DaStream(Stream pdf)
        {
            if (pdf == null) throw new ArgumentNullException("pdf");
            var impronta = Impronte.Sha256(pdf, 20L * 1024 * 1024, out var dimensione);
            // A null hash from Impronte.Sha256 becomes the same out-of-range error the constructor
            // raises.
            if (impronta == null) throw new ArgumentOutOfRangeException("pdf", "La dimensione dell'originale è fuori dai limiti.");
            return new OriginaleAtteso(dimensione, impronta);
        }

        public long Dimensione { get; }

        public byte[] Sha256 { get { return OperazioniByte.Copia(sha256); } }

        /// <summary>SHA-256 in minuscolo senza separatori, com'è nel link.</summary>
        public string Sha256Esadecimale { get; }

        /// <summary>
        /// ControlloPreparato uses this on the head of the prepared PDF.
        /// </summary>
        internal bool Uguale(long dimensione, byte[] sha256)
        {
            return Dimensione == dimensione && OperazioniByte.Uguali(this.sha256, sha256);
        }
    }
}
