using System;
using System.Globalization;
using System.IO;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace WelraRia.Agent.Comune
{
    public static class AttributiFirmati
    {
        private const byte TagSet = 0x31;
        private const byte TagCampoSignerInfo = 0xA0;
        private static readonly Asn1Tag TagDirectoryName = new Asn1Tag(TagClass.ContextSpecific, 4, isConstructed: true);
        public static byte[] Costruisci(byte[] messageDigest, InfoCertificato certificato)
        {
            if (messageDigest == null) throw new ArgumentNullException("messageDigest");
            if (certificato == null) throw new ArgumentNullException("certificato");
            if (messageDigest.Length != Impronte.LunghezzaSha256) throw new ArgumentException("Il messageDigest deve essere uno SHA-256 di 32 byte.", "messageDigest");
            if (certificato.Algoritmo == AlgoritmoFirma.NonAmmesso) throw new FirmaBloccataException(MotivoBlocco.AlgoritmoNonAmmesso);

            AsnWriter scrittore = new AsnWriter(AsnEncodingRules.DER);
            using (scrittore.PushSetOf())
            {
                ScriviAttributo(scrittore, "1.2.840.113549.1.9.3", delegate(AsnWriter valori)
                {
                    valori.WriteObjectIdentifier("1.2.840.113549.1.7.1");
                });
                ScriviAttributo(scrittore, "1.2.840.113549.1.9.4", delegate(AsnWriter valori)
                {
                    valori.WriteOctetString(messageDigest);
                });
                ScriviAttributo(scrittore, "1.2.840.113549.1.9.16.2.47", delegate(AsnWriter valori)
                {
                    ScriviSigningCertificateV2(valori, certificato);
                });
            }
            return scrittore.Encode();
        }

        public static AttributiLetti Leggi(byte[] derSet)
        {
            if (derSet == null) throw new ArgumentNullException("derSet");
            if (derSet.Length == 0 || derSet.Length > 4096) throw new FirmaBloccataException(MotivoBlocco.AttributiTroppoGrandi);
            if (derSet[0] != TagSet) throw new FirmaBloccataException(MotivoBlocco.AttributiNonDer);
            try {
                return new LetturaAttributi(derSet).Leggi();
            } catch (AsnContentException causa) {
                throw new FirmaBloccataException(MotivoBlocco.AttributiNonDer, null, causa);
            }
        }
        public static AttributiLetti LeggiEVerifica(byte[] derSet, InfoCertificato certificato)
        {
            if (certificato == null) throw new ArgumentNullException("certificato");
            AttributiLetti letti = Leggi(derSet);
            if (!OperazioniByte.Uguali(letti.CertHash, certificato.Sha256)) throw new FirmaBloccataException(MotivoBlocco.CertHashDiverso);
            if (!OperazioniByte.Uguali(letti.EmittenteDer, certificato.EmittenteDer) || !OperazioniByte.Uguali(letti.SerialeDer, certificato.SerialeDer)) {
                throw new FirmaBloccataException(MotivoBlocco.EmittenteSerialeDiversi);
            }
            return letti;
        }
        public static byte[] ImprontaDaFirmare(byte[] derSet)
        {
            ControllaFormaSet(derSet);
            return Impronte.Sha256(derSet);
        }
        public static byte[] ComeCampoSignerInfo(byte[] derSet)
        {
            ControllaFormaSet(derSet);
            byte[] campo = OperazioniByte.Copia(derSet);
            campo[0] = TagCampoSignerInfo;
            return campo;
        }

        private static void ControllaFormaSet(byte[] derSet)
        {
            if (derSet == null) throw new ArgumentNullException("derSet");
            if (derSet.Length == 0 || derSet[0] != TagSet) throw new FirmaBloccataException(MotivoBlocco.AttributiNonDer);
        }

        private static void ScriviAttributo(AsnWriter scrittore, string oid, Action<AsnWriter> scriviValore)
        {
            using (scrittore.PushSequence())
            {
                scrittore.WriteObjectIdentifier(oid);
                using (scrittore.PushSetOf())
                {
                    scriviValore(scrittore);
                }
            }
        }
        private static void ScriviSigningCertificateV2(AsnWriter scrittore, InfoCertificato certificato)
        {
            using (scrittore.PushSequence())
            using (scrittore.PushSequence())
            using (scrittore.PushSequence())
            {
                scrittore.WriteOctetString(certificato.Sha256);
                using (scrittore.PushSequence())
                {
                    using (scrittore.PushSequence())
                    using (scrittore.PushSequence(TagDirectoryName))
                    {
                        scrittore.WriteEncodedValue(certificato.EmittenteDer);
                    }
                    scrittore.WriteInteger(certificato.SerialeDer);
                }
            }
        }

        private sealed class LetturaAttributi
        {
            private readonly byte[] derSet;
            private byte[] messageDigest;
            private byte[] certHash;
            private byte[] emittente;
            private byte[] seriale;
            private bool contentType;

            public LetturaAttributi(byte[] derSet) { this.derSet = derSet; }
            public AttributiLetti Leggi()
            {
                AsnReader lettore = new AsnReader(derSet, AsnEncodingRules.DER);
                AsnReader insieme = lettore.ReadSetOf();
                lettore.ThrowIfNotEmpty();
                while (insieme.HasData) LeggiAttributo(insieme.ReadSequence());

                if (!contentType || messageDigest == null || certHash == null || emittente == null || seriale == null) {
                    throw new FirmaBloccataException(MotivoBlocco.AttributiInsieme);
                }
                return new AttributiLetti(messageDigest, certHash, emittente, seriale, Impronte.Sha256(derSet));
            }

            private void LeggiAttributo(AsnReader attributo)
            {
                string oid = attributo.ReadObjectIdentifier();
                AsnReader valori = attributo.ReadSetOf();
                attributo.ThrowIfNotEmpty();
                if (!valori.HasData) throw new FirmaBloccataException(MotivoBlocco.AttributiInsieme);
                switch (oid)
                {
                    case "1.2.840.113549.1.9.3":
                        if (contentType) throw new FirmaBloccataException(MotivoBlocco.AttributiInsieme);
                        LeggiContentType(valori);
                        break;
                    case "1.2.840.113549.1.9.4":
                        if (messageDigest != null) throw new FirmaBloccataException(MotivoBlocco.AttributiInsieme);
                        messageDigest = LeggiMessageDigest(valori);
                        break;
                    case "1.2.840.113549.1.9.16.2.47":
                        if (certHash != null) throw new FirmaBloccataException(MotivoBlocco.AttributiInsieme);
                        LeggiSigningCertificateV2(valori);
                        break;
                    default:
                        throw new FirmaBloccataException(MotivoBlocco.AttributiInsieme);
                }
                if (valori.HasData) throw new FirmaBloccataException(MotivoBlocco.AttributiInsieme);
            }

            private void LeggiContentType(AsnReader valori)
            {
                if (valori.ReadObjectIdentifier() != "1.2.840.113549.1.7.1") {
                    throw new FirmaBloccataException(MotivoBlocco.ContentTypeNonValido);
                }
                contentType = true;
            }
            private static byte[] LeggiMessageDigest(AsnReader valori)
            {
                if (valori.PeekTag() != Asn1Tag.PrimitiveOctetString) throw new FirmaBloccataException(MotivoBlocco.MessageDigestNonValido);
                byte[] hash = valori.ReadOctetString();
                if (hash.Length != Impronte.LunghezzaSha256) throw new FirmaBloccataException(MotivoBlocco.MessageDigestNonValido);
                return hash;
            }
            private void LeggiSigningCertificateV2(AsnReader valori)
            {
                AsnReader signingCertificateV2 = valori.ReadSequence();
                AsnReader certificati = signingCertificateV2.ReadSequence();
                RichiediFine(signingCertificateV2);
                if (!certificati.HasData) throw new FirmaBloccataException(MotivoBlocco.SigningCertificateNonValido);

                AsnReader essCertIDv2 = certificati.ReadSequence();
                RichiediFine(certificati);
                if (essCertIDv2.PeekTag() != Asn1Tag.PrimitiveOctetString) throw new FirmaBloccataException(MotivoBlocco.HashAlgorithmEsplicito);
                byte[] hash = essCertIDv2.ReadOctetString();
                if (hash.Length != Impronte.LunghezzaSha256 || !essCertIDv2.HasData) throw new FirmaBloccataException(MotivoBlocco.SigningCertificateNonValido);

                AsnReader issuerSerial = essCertIDv2.ReadSequence();
                RichiediFine(essCertIDv2);
                emittente = LeggiGeneralNames(issuerSerial.ReadSequence());
                seriale = issuerSerial.ReadIntegerBytes().ToArray();
                RichiediFine(issuerSerial);
                certHash = hash;
            }
            private static byte[] LeggiGeneralNames(AsnReader nomi)
            {
                if (!nomi.HasData || !nomi.PeekTag().Equals(TagDirectoryName)) throw new FirmaBloccataException(MotivoBlocco.SigningCertificateNonValido);
                AsnReader directoryName = nomi.ReadSequence(TagDirectoryName);
                RichiediFine(nomi);
                if (!directoryName.HasData || directoryName.PeekTag() != Asn1Tag.Sequence) throw new FirmaBloccataException(MotivoBlocco.SigningCertificateNonValido);
                byte[] valore = directoryName.ReadEncodedValue().ToArray();
                RichiediFine(directoryName);
                return valore;
            }
            private static void RichiediFine(AsnReader lettore)
            {
                if (lettore.HasData) throw new FirmaBloccataException(MotivoBlocco.SigningCertificateNonValido);
            }
        }
    }

    public sealed class AttributiLetti
    {
        private readonly byte[] messageDigest;
        private readonly byte[] certHash;
        private readonly byte[] emittenteDer;
        private readonly byte[] serialeDer;
        private readonly byte[] improntaDaFirmare;
        internal AttributiLetti(byte[] messageDigest, byte[] certHash, byte[] emittenteDer, byte[] serialeDer, byte[] improntaDaFirmare)
        {
            this.messageDigest = messageDigest;
            this.certHash = certHash;
            this.emittenteDer = emittenteDer;
            this.serialeDer = serialeDer;
            this.improntaDaFirmare = improntaDaFirmare;
        }
        public byte[] MessageDigest { get { return OperazioniByte.Copia(messageDigest); } }
        public byte[] CertHash { get { return OperazioniByte.Copia(certHash); } }
        public byte[] EmittenteDer { get { return OperazioniByte.Copia(emittenteDer); } }
        public byte[] SerialeDer { get { return OperazioniByte.Copia(serialeDer); } }
        public byte[] ImprontaDaFirmare { get { return OperazioniByte.Copia(improntaDaFirmare); } }
    }
    public sealed class FirmaBloccataException : Exception
    {
        public FirmaBloccataException(MotivoBlocco motivo, int? documento = null, Exception interna = null)
            : base(MessaggiBlocco.Testo(motivo, documento), interna)
        {
            Motivo = motivo;
            Categoria = MessaggiBlocco.Categoria(motivo);
            Documento = documento;
        }
        public MotivoBlocco Motivo { get; private set; }
        public CategoriaBlocco Categoria { get; private set; }
        public int? Documento { get; private set; }
        public string CodiceAssistenza { get { return MessaggiBlocco.CodiceAssistenza(Motivo); } }
    }

    public static class MessaggiBlocco
    {
        public static CategoriaBlocco Categoria(MotivoBlocco motivo) {
            return (CategoriaBlocco)((int)motivo / 100);
        }
        public static string CodiceAssistenza(MotivoBlocco motivo) {
            return "SA-" + ((int)motivo).ToString(CultureInfo.InvariantCulture);
        }
        public static string Testo(MotivoBlocco motivo, int? documento = null)
        {
            string testo = TestoBase(motivo);
            if (documento.HasValue) testo = testo.TrimEnd('.') + " (documento " + documento.Value.ToString(CultureInfo.InvariantCulture) + ").";
            return testo + " Codice per l'assistenza: " + CodiceAssistenza(motivo) + ".";
        }
        private static string TestoBase(MotivoBlocco motivo)
        {
            switch (Categoria(motivo))
            {
                case CategoriaBlocco.Link:
                    if (motivo == MotivoBlocco.AliasSconosciuto) return "Il collegamento indica un server di firma che WelraRia Agent non conosce: firma bloccata. Rivolgiti all'assistenza.";
                    return "Il collegamento per la firma non è valido. Riapri la firma dall'applicazione.";
                case CategoriaBlocco.Coerenza: return "I documenti indicati dal server non corrispondono a quelli inviati dall'applicazione: firma bloccata.";
                case CategoriaBlocco.Preparato: return "Il documento preparato dal server non corrisponde all'originale: firma bloccata.";
                case CategoriaBlocco.Attributi: return "I dati da firmare preparati dal server non sono corretti: firma bloccata.";
                case CategoriaBlocco.Certificato:
                    if (motivo == MotivoBlocco.CertHashDiverso || motivo == MotivoBlocco.EmittenteSerialeDiversi) return "I dati da firmare non corrispondono al certificato scelto: firma bloccata.";
                    return "Il certificato scelto non può essere usato per la firma.";
                case CategoriaBlocco.Firma: return "La firma prodotta dal dispositivo non è valida per il certificato scelto: non è stato inviato nulla.";
                default: return "Firma bloccata.";
            }
        }
    }
    public static class FirmaGrezza
    {
        public static byte[] EcdsaP1363InDer(byte[] p1363, AlgoritmoFirma alg)
        {
            if (p1363 == null) throw new ArgumentNullException("p1363");
            int k = LunghezzaCoordinata(alg);
            if (p1363.Length != 2 * k) throw new FirmaBloccataException(MotivoBlocco.FirmaFormato);

            AsnWriter scrittore = new AsnWriter(AsnEncodingRules.DER);
            using (scrittore.PushSequence())
            {
                scrittore.WriteIntegerUnsigned(SenzaZeriIniziali(p1363, 0, k));
                scrittore.WriteIntegerUnsigned(SenzaZeriIniziali(p1363, k, k));
            }
            return scrittore.Encode();
        }

        public static byte[] EcdsaDerInP1363(byte[] der, AlgoritmoFirma alg)
        {
            if (der == null) throw new ArgumentNullException("der");
            int k = LunghezzaCoordinata(alg);
            try {
                AsnReader lettore = new AsnReader(der, AsnEncodingRules.DER);
                AsnReader valori = lettore.ReadSequence();
                lettore.ThrowIfNotEmpty();
                ReadOnlyMemory<byte> r = valori.ReadIntegerBytes();
                ReadOnlyMemory<byte> s = valori.ReadIntegerBytes();
                valori.ThrowIfNotEmpty();

                byte[] p1363 = new byte[2 * k];
                CopiaAllineata(r.Span, p1363, 0, k);
                CopiaAllineata(s.Span, p1363, k, k);
                return p1363;
            } catch (AsnContentException causa) {
                throw new FirmaBloccataException(MotivoBlocco.FirmaFormato, null, causa);
            }
        }

        public static void Verifica(X509Certificate2 certificato, byte[] improntaSha256, byte[] firma, int? documento = null)
        {
            if (certificato == null) throw new ArgumentNullException("certificato");
            if (improntaSha256 == null || improntaSha256.Length != Impronte.LunghezzaSha256) throw new ArgumentException("L'impronta deve essere uno SHA-256 di 32 byte.", "improntaSha256");
            if (firma == null) throw new ArgumentNullException("firma");

            InfoCertificato info = InfoCertificato.Da(certificato);
            if (info.Algoritmo == AlgoritmoFirma.NonAmmesso) throw new FirmaBloccataException(MotivoBlocco.AlgoritmoNonAmmesso, documento);
            bool valida;
            try {
                valida = info.Algoritmo == AlgoritmoFirma.RsaPkcs1Sha256
                    ? VerificaRsa(certificato, improntaSha256, firma, documento)
                    : VerificaEcdsa(certificato, info.Algoritmo, improntaSha256, firma, documento);
            } catch (CryptographicException causa) {
                throw new FirmaBloccataException(MotivoBlocco.FirmaNonValida, documento, causa);
            }
            if (!valida) throw new FirmaBloccataException(MotivoBlocco.FirmaNonValida, documento);
        }
        private static bool VerificaRsa(X509Certificate2 certificato, byte[] impronta, byte[] firma, int? documento)
        {
            using (RSA chiave = certificato.GetRSAPublicKey())
            {
                if (chiave == null) throw new FirmaBloccataException(MotivoBlocco.CertificatoNonValido, documento);
                if (firma.Length != (chiave.KeySize + 7) / 8) throw new FirmaBloccataException(MotivoBlocco.FirmaFormato, documento);
                return chiave.VerifyHash(impronta, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        private static bool VerificaEcdsa(X509Certificate2 certificato, AlgoritmoFirma alg, byte[] impronta, byte[] firma, int? documento)
        {
            int k = LunghezzaCoordinata(alg, documento);
#if MONO
            // Mono non ha ECDsa: la stessa verifica passa a BouncyCastle, sulla chiave pubblica del certificato.
            if (firma.Length != 2 * k) throw new FirmaBloccataException(MotivoBlocco.FirmaFormato, documento);
            var verificatore = new Org.BouncyCastle.Crypto.Signers.ECDsaSigner();
            verificatore.Init(false, new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certificato.RawData).GetPublicKey());
            return verificatore.VerifySignature(impronta, new Org.BouncyCastle.Math.BigInteger(1, firma, 0, k), new Org.BouncyCastle.Math.BigInteger(1, firma, k, k));
#else
            using (ECDsa chiave = certificato.GetECDsaPublicKey())
            {
                if (chiave == null) throw new FirmaBloccataException(MotivoBlocco.CertificatoNonValido, documento);
                if (firma.Length != 2 * k) throw new FirmaBloccataException(MotivoBlocco.FirmaFormato, documento);
                return chiave.VerifyHash(impronta, firma);
            }
#endif
        }
        private static int LunghezzaCoordinata(AlgoritmoFirma alg, int? documento = null)
        {
            switch (alg)
            {
                case AlgoritmoFirma.EcdsaP256: return 32;
                case AlgoritmoFirma.EcdsaP384: return 48;
                default: throw new FirmaBloccataException(MotivoBlocco.AlgoritmoNonAmmesso, documento);
            }
        }
        private static byte[] SenzaZeriIniziali(byte[] dati, int inizio, int lunghezza)
        {
            int fine = inizio + lunghezza;
            while (inizio < fine && dati[inizio] == 0) inizio++;
            if (inizio == fine) throw new FirmaBloccataException(MotivoBlocco.FirmaFormato);
            byte[] intero = new byte[fine - inizio];
            Buffer.BlockCopy(dati, inizio, intero, 0, intero.Length);
            return intero;
        }
        private static void CopiaAllineata(ReadOnlySpan<byte> intero, byte[] destinazione, int inizio, int k)
        {
            if ((intero[0] & 0x80) != 0) throw new FirmaBloccataException(MotivoBlocco.FirmaFormato);
            if (intero[0] == 0 && intero.Length > 1) intero = intero.Slice(1);
            if (intero.Length > k || (intero.Length == 1 && intero[0] == 0)) throw new FirmaBloccataException(MotivoBlocco.FirmaFormato);
            intero.CopyTo(destinazione.AsSpan(inizio + k - intero.Length));
        }
    }
    internal static class Impronte
    {
        public const int LunghezzaSha256 = 32;
        public const int Blocco = 1024 * 1024;
        public static byte[] Sha256(byte[] dati) { using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(dati); }
        public static IncrementalHash NuovoSha256() { return IncrementalHash.CreateHash(HashAlgorithmName.SHA256); }
        public static void Aggiungi(IncrementalHash hash, byte[] dati, int inizio, int fine) {
            for (int a = inizio; a < fine; a += Blocco) hash.AppendData(dati, a, Math.Min(Blocco, fine - a));
        }
        public static byte[] Sha256(Stream dati, long massimo, out long letti)
        {
            letti = 0;
            byte[] buffer = new byte[65536];
            using (IncrementalHash sha = NuovoSha256()) {
                int c;
                while ((c = dati.Read(buffer, 0, buffer.Length)) > 0) { letti += c; if (letti > massimo) return null; sha.AppendData(buffer, 0, c); }
                return sha.GetHashAndReset();
            }
        }
    }
    internal static class OperazioniByte
    {
        public static bool Uguali(byte[] a, byte[] b) {
            if (a == null || b == null) return a == null && b == null;
            return a.Length == b.Length && Uguali(a, 0, b, 0, a.Length);
        }
        public static bool Uguali(byte[] a, int inizioA, byte[] b, int inizioB, int lunghezza) {
            if (inizioA < 0 || inizioB < 0 || lunghezza < 0 || inizioA > a.Length - lunghezza || inizioB > b.Length - lunghezza) return false;
            for (int i = 0; i < lunghezza; i++) if (a[inizioA + i] != b[inizioB + i]) return false;
            return true;
        }
        private const string CifreEsadecimali = "0123456789abcdef";
        public static string Esadecimale(byte[] dati) {
            StringBuilder testo = new StringBuilder(dati.Length * 2);
            foreach (byte valore in dati) testo.Append(CifreEsadecimali[valore >> 4]).Append(CifreEsadecimali[valore & 0x0f]);
            return testo.ToString();
        }
        public static byte[] DaEsadecimaleMinuscolo(string testo) {
            if (testo.Length % 2 != 0) return null;
            byte[] dati = new byte[testo.Length / 2];
            for (int i = 0; i < dati.Length; i++) {
                int alto = Cifra(testo[2 * i]);
                int basso = Cifra(testo[2 * i + 1]);
                if (alto < 0 || basso < 0) return null;
                dati[i] = (byte)((alto << 4) | basso);
            }
            return dati;
        }
        public static byte[] Copia(byte[] dati) { byte[] copia = new byte[dati.Length]; Buffer.BlockCopy(dati, 0, copia, 0, dati.Length); return copia; }
        private static int Cifra(char c) {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return -1;
        }
    }
    public static class CodiceMonouso
    {
        internal const string Alfabeto = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        private const string UltimiCanonici = "048CGMRW";
        private const int ByteCasuali = 16;
        public static string Genera() {
            byte[] dati = new byte[ByteCasuali];
            using (RandomNumberGenerator casuale = RandomNumberGenerator.Create()) {
                casuale.GetBytes(dati);
            }
            return Codifica(dati);
        }
        public static string ProvaNormalizza(string codice) {
            if (codice == null || codice.Length != 26) return null;
            foreach (char carattere in codice) if (carattere > '\u007f') return null;
            string maiuscolo = codice.ToUpperInvariant();
            foreach (char carattere in maiuscolo) if (Alfabeto.IndexOf(carattere) < 0) return null;
            return UltimiCanonici.IndexOf(maiuscolo[maiuscolo.Length - 1]) >= 0 ? maiuscolo : null;
        }
        internal static string Codifica(byte[] dati) {
            char[] caratteri = new char[26];
            int buffer = 0;
            int bit = 0;
            int posizione = 0;
            foreach (byte valore in dati) {
                buffer = ((buffer << 8) | valore) & 0x1fff;
                bit += 8;
                while (bit >= 5) caratteri[posizione++] = Alfabeto[(buffer >> (bit -= 5)) & 0x1f];
            }
            caratteri[posizione] = Alfabeto[(buffer << (5 - bit)) & 0x1f];
            return new string(caratteri);
        }
    }
}
