using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Informazioni lette dal certificato, con DER e gerarchia nome raccolti in copia.
    /// Il DER di partenza e' gia' una copia propria: l'origine puo' essere rilasciata
    /// subito dopo.
    /// </summary>
    public sealed class InfoCertificato
    {
        /// <summary>
        /// Minimo RSA: chiavi di almeno 2048 bit.
        /// </summary>
        private const int BitMinimiRsa = 2048;

        private readonly byte[] der;
        private readonly byte[] sha256;
        private readonly byte[] emittenteDer;
        private readonly byte[] serialeDer;
        private readonly byte[] soggettoDer;

        private InfoCertificato(
            byte[] der,
            byte[] emittenteDer,
            byte[] serialeDer,
            byte[] soggettoDer,
            AlgoritmoFirma algoritmo,
            int bitChiave)
        {
            this.der = der;
            // The hash is computed once, from the private copy.
            sha256 = Impronte.Sha256(der);
            this.emittenteDer = emittenteDer;
            this.serialeDer = serialeDer;
            this.soggettoDer = soggettoDer;
            Algoritmo = algoritmo;
            BitChiave = bitChiave;
        }

        /// <summary>
        /// Each getter returns a fresh copy, so callers cannot alter the stored bytes. Every access
        /// allocates.
        /// </summary>
        public byte[] Der => OperazioniByte.Copia(der);
        public byte[] Sha256 => OperazioniByte.Copia(sha256);
        public byte[] EmittenteDer => OperazioniByte.Copia(emittenteDer);
        public byte[] SerialeDer => OperazioniByte.Copia(serialeDer);
        public byte[] SoggettoDer => OperazioniByte.Copia(soggettoDer);
        public AlgoritmoFirma Algoritmo { get; }
        public int BitChiave { get; }

        public static InfoCertificato Da(X509Certificate2 certificato)
        {
            if (certificato == null) throw new ArgumentNullException(nameof(certificato));
            return Da(certificato.RawData);
        }

        /// <summary>
        /// Il DER bruto dal chiamante viene copiato prima di ogni lettura.
        /// Qualunque struttura non leggibile diventa
        /// <see cref="MotivoBlocco.CertificatoNonValido"/>: mai eccezioni non tipizzate
        /// ai chiamanti.
        /// </summary>
        public static InfoCertificato Da(byte[] der)
        {
            if (der == null) throw new ArgumentNullException(nameof(der));
            try
            {
                // The input is copied before parsing, so later changes by the caller cannot reach
                // the stored DER.
                return Leggi(OperazioniByte.Copia(der));
            }
            catch (AsnContentException ex)
            {
                // Only ASN.1 content errors are translated. The number is null because no document
                // is involved yet.
                throw new FirmaBloccataException(MotivoBlocco.CertificatoNonValido, null, ex);
            }
        }

        private static InfoCertificato Leggi(byte[] der)
        {
            var lettore = new AsnReader(der, AsnEncodingRules.DER);
            AsnReader cert = lettore.ReadSequence();
            lettore.ThrowIfNotEmpty();
            AsnReader tbs = cert.ReadSequence();
            // These are read only to check the outer structure. The CA signature is not verified
            // here.
            cert.ReadSequence(); // algoritmo di firma della firma apposta dalla CA
            cert.ReadBitString(out _);
            cert.ThrowIfNotEmpty();

            // version [0], facoltativa.
            var versione = new Asn1Tag(TagClass.ContextSpecific, 0, true);
            if (tbs.PeekTag().HasSameClassAndValue(versione))
            {
                // Only the version's presence is handled. Its value is not checked.
                tbs.ReadEncodedValue();
            }
            // The serial is kept as the raw INTEGER content bytes, including any leading sign
            // byte.
            byte[] seriale = tbs.ReadIntegerBytes().ToArray();
            tbs.ReadSequence(); // algoritmo di firma, ripetuto
            byte[] emittente = LeggiNome(tbs);
            tbs.ReadSequence(); // validita', letta tramite le proprieta' di X509Certificate2
            byte[] soggetto = LeggiNome(tbs);
            AlgoritmoFirma algoritmo = LeggiChiavePubblica(tbs.ReadSequence(), out int bit);
            return new InfoCertificato(der, emittente, seriale, soggetto, algoritmo, bit);
        }

        private static byte[] LeggiNome(AsnReader lettore)
        {
            // Issuer and Subject must be a SEQUENCE, otherwise the certificate counts as
            // unreadable.
            if (lettore.PeekTag() != Asn1Tag.Sequence) throw new AsnContentException();
            return lettore.ReadEncodedValue().ToArray();
        }

        private static AlgoritmoFirma LeggiChiavePubblica(AsnReader spki, out int bit)
        {
            AsnReader algoritmo = spki.ReadSequence();
            string oid = algoritmo.ReadObjectIdentifier();
            byte[] chiave = spki.ReadBitString(out int bitInutilizzati);
            spki.ThrowIfNotEmpty();
            // A key with unused bits in its BIT STRING is rejected as unreadable.
            if (bitInutilizzati != 0) throw new AsnContentException();

            if (oid == "1.2.840.113549.1.1.1")
            {
                bit = BitModuloRsa(chiave);
                // A key under 2048 bits is NonAmmesso but still reports its size. For example, a
                // 1024-bit key gives BitChiave 1024.
                return bit < BitMinimiRsa ? AlgoritmoFirma.NonAmmesso : AlgoritmoFirma.RsaPkcs1Sha256;
            }
            // EC keys need a namedCurve OID parameter. Any other parameter form falls through to
            // NonAmmesso with 0 bits.
            if (oid == "1.2.840.10045.2.1" && algoritmo.HasData &&
                algoritmo.PeekTag() == Asn1Tag.ObjectIdentifier)
            {
                return Curva(algoritmo.ReadObjectIdentifier(), out bit);
            }
            // Ed25519, ECC non prevista o assenza di parametri per chiave non RSA
            // (RFC 5480): fail-closed.
            bit = 0;
            return AlgoritmoFirma.NonAmmesso;
        }

        private static AlgoritmoFirma Curva(string oid, out int bit)
        {
            switch (oid)
            {
                case "1.2.840.10045.3.1.7":
                    bit = 256;
                    return AlgoritmoFirma.EcdsaP256;
                case "1.3.132.0.34":
                    bit = 384;
                    return AlgoritmoFirma.EcdsaP384;
                case "1.3.132.0.35":
                    // P-521: dimensione nota, ma curva non ammessa.
                    bit = 521;
                    return AlgoritmoFirma.NonAmmesso;
                default:
                    bit = 0;
                    return AlgoritmoFirma.NonAmmesso;
            }
        }

        /// <summary>
        /// Lunghezza del modulo di un RSAPublicKey in bit, senza zero iniziali
        /// (necessari per l'unsigned INTEGER).
        /// </summary>
        private static int BitModuloRsa(byte[] chiave)
        {
            var lettore = new AsnReader(chiave, AsnEncodingRules.DER);
            AsnReader sequenza = lettore.ReadSequence();
            lettore.ThrowIfNotEmpty();
            ReadOnlySpan<byte> modulo = sequenza.ReadIntegerBytes().Span;
            sequenza.ReadIntegerBytes(); // esponente
            sequenza.ThrowIfNotEmpty();
            // A set high bit would make the INTEGER negative, which is not a valid modulus.
            if ((modulo[0] & 0x80) != 0) throw new AsnContentException();
            // This skips the 0x00 that DER places before a modulus whose top bit is set. For
            // example, 257 bytes 00 80 … give (257-1-1)*8 + 8 = 2048.
            int inizio = modulo.Length > 1 && modulo[0] == 0 ? 1 : 0;
            int bit = 0;
            // This counts the significant bits of the first kept byte, for example 0x80 gives 8
            // and 0x01 gives 1.
            for (int b = modulo[inizio]; b != 0; b >>= 1) bit++;
            return (modulo.Length - inizio - 1) * 8 + bit;
        }
    }
}
