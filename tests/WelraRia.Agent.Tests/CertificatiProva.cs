/*
 * Builds self-signed test certificates with BouncyCastle. The constructor generates an RSA or EC
 * key pair and fills an X.509 v3 certificate whose issuer is its own subject. It adds key usage,
 * optional extended key usage and optional QC statements, then signs the certificate with the same
 * key. Only the DER bytes and the private key are kept. Certificato, ChiavePem and Firma derive a
 * .NET certificate, a PKCS#8 PEM and raw signatures from them, so tests can use one identity both
 * in a store and as key files.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace WelraRia.Agent.Tests
{
    public enum ChiaveProva { Rsa2048, Rsa1024, P256, P384 }

    /// <summary>
    /// Certificato di prova autofirmato con la sua chiave privata (Mono non ha CertificateRequest).
    /// </summary>
    public sealed class CertificatoProva
    {
        private static readonly SecureRandom Casuale = new SecureRandom();

        /// <summary>
        /// The defaults give a 2048-bit RSA certificate with non-repudiation and no extended key
        /// usage. It is valid from one day ago to a year ahead, and its subject SerialNumber is
        /// "TINIT-" followed by the given tax code.
        /// </summary>
        public CertificatoProva(ChiaveProva chiave = ChiaveProva.Rsa2048, string codiceFiscale = "RSSMRA80A01H501U",
            bool nonRipudio = true, string[] eku = null, DateTime? da = null, DateTime? a = null,
            bool qualificato = false, bool sscd = false, string nome = "Mario Rossi")
        {
            AsymmetricCipherKeyPair coppia;
            if (chiave == ChiaveProva.Rsa2048 || chiave == ChiaveProva.Rsa1024)
            {
                var generatore = new RsaKeyPairGenerator();
                // Public exponent 65537; 25 is the certainty used by the primality tests on the
                // generated primes.
                generatore.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), Casuale,
                    chiave == ChiaveProva.Rsa2048 ? 2048 : 1024, 25));
                coppia = generatore.GenerateKeyPair();
            }
            else
            {
                var generatore = new ECKeyPairGenerator();
                // Any EC choice other than P256 gets secp384r1, which covers P384, the only
                // remaining enum value.
                generatore.Init(new ECKeyGenerationParameters(
                    chiave == ChiaveProva.P256 ? SecObjectIdentifiers.SecP256r1 : SecObjectIdentifiers.SecP384r1, Casuale));
                coppia = generatore.GenerateKeyPair();
            }
            Privata = coppia.Private;

            // The same name serves as issuer and subject, which makes the certificate self-signed.
            var soggetto = new X509Name(new[] { X509Name.CN, X509Name.SerialNumber },
                new[] { nome, "TINIT-" + codiceFiscale });
            var certificato = new X509V3CertificateGenerator();
            // A random 63-bit value lies between 0 and 2^63−1, so adding one keeps the serial
            // positive and nonzero.
            certificato.SetSerialNumber(new BigInteger(63, Casuale).Add(BigInteger.One));
            certificato.SetIssuerDN(soggetto);
            certificato.SetSubjectDN(soggetto);
            certificato.SetNotBefore(da ?? DateTime.UtcNow.AddDays(-1));
            certificato.SetNotAfter(a ?? DateTime.UtcNow.AddDays(365));
            certificato.SetPublicKey(coppia.Public);
            // Senza SKI il magazzino di Mono rifiuta i certificati ECDSA.
            certificato.AddExtension(X509Extensions.SubjectKeyIdentifier, false,
                X509ExtensionUtilities.CreateSubjectKeyIdentifier(coppia.Public));
            // Key usage is critical and carries a single bit. It is non-repudiation when asked
            // for, otherwise digital signature only, so tests can build a certificate that lacks
            // non-repudiation.
            certificato.AddExtension(X509Extensions.KeyUsage, true,
                new KeyUsage(nonRipudio ? KeyUsage.NonRepudiation : KeyUsage.DigitalSignature));
            // The EKU entries are dotted OIDs; with null the extension is left out entirely.
            if (eku != null)
                certificato.AddExtension(X509Extensions.ExtendedKeyUsage, false,
                    new ExtendedKeyUsage(eku.Select(o => new DerObjectIdentifier(o))));
            // Adds the qcStatements extension with a QC compliance statement, a QC SSCD statement
            // or both; each statement is a sequence holding only its OID.
            if (qualificato || sscd)
            {
                var dichiarazioni = new Asn1EncodableVector();
                if (qualificato) dichiarazioni.Add(new DerSequence(new DerObjectIdentifier("0.4.0.1862.1.1")));
                if (sscd) dichiarazioni.Add(new DerSequence(new DerObjectIdentifier("0.4.0.1862.1.4")));
                certificato.AddExtension("1.3.6.1.5.5.7.1.3", false, new DerSequence(dichiarazioni));
            }
            // The signature algorithm follows the key type, SHA-256 in both cases; GetEncoded
            // yields the DER that Der exposes.
            Der = certificato.Generate(new Asn1SignatureFactory(
                Privata is RsaKeyParameters ? "SHA256WITHRSA" : "SHA256WITHECDSA", Privata, Casuale)).GetEncoded();
        }

        public byte[] Der { get; }
        public AsymmetricKeyParameter Privata { get; }

        /// <summary>
        /// Each read builds a new certificate object from the DER, and it carries no private key.
        /// </summary>
        public X509Certificate2 Certificato => new X509Certificate2(Der);

        /// <summary>La chiave privata in PKCS#8 PEM.</summary>
        public string ChiavePem
        {
            get
            {
                var testo = new StringWriter();
                // No password is given, so the key is written as an unencrypted PKCS#8 PEM.
                new PemWriter(testo).WriteObject(new Pkcs8Generator(Privata));
                return testo.ToString();
            }
        }

        /// <summary>Firma grezza di un'impronta SHA-256: PKCS#1 v1.5, oppure ECDSA r‖s.</summary>
        public byte[] Firma(byte[] impronta)
        {
            if (Privata is RsaKeyParameters)
            {
                // The input is taken to be a SHA-256 hash already. It is wrapped in a DigestInfo
                // with NULL parameters, so the PKCS#1 v1.5 block built with the private key is a
                // standard RSA signature over that hash.
                var digestInfo = new DigestInfo(new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance), impronta).GetDerEncoded();
                var rsa = new Pkcs1Encoding(new RsaBlindedEngine());
                rsa.Init(true, Privata);
                return rsa.ProcessBlock(digestInfo, 0, digestInfo.Length);
            }
            var ecdsa = new ECDsaSigner();
            // ECDSA here uses a random nonce, so two signatures of the same hash differ.
            ecdsa.Init(true, new ParametersWithRandom(Privata, Casuale));
            var rs = ecdsa.GenerateSignature(impronta);
            // k is the byte length of the curve order: 256 bits give (256+7)/8 = 32 on P-256, and
            // 384 bits give 48 on P-384.
            var k = (((ECPrivateKeyParameters)Privata).Parameters.N.BitLength + 7) / 8;
            var firma = new byte[2 * k];
            for (var i = 0; i < 2; i++)
            {
                var valore = rs[i].ToByteArrayUnsigned();
                // ToByteArrayUnsigned drops leading zeros, so each value is right-aligned in its
                // k-byte half. On P-256 a 31-byte r starts at offset 1, and s always ends at byte
                // 2k−1.
                Buffer.BlockCopy(valore, 0, firma, (i + 1) * k - valore.Length, valore.Length);
            }
            return firma;
        }
    }
}
