/*
 * Decides whether an X509Certificate2 may be used for signing and reports why not. Valuta parses
 * it through InfoCertificato, reads the qcStatements flags, then runs Motivo, whose checks stop at
 * the first failure: validity window, key algorithm, non-repudiation key usage,
 * authentication-only EKU. Decoding failures at each stage become MotivoCertificato.NonLeggibile
 * instead of escaping, and Testo turns each outcome into the Italian message for the user.
 */
using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Regole sul certificato di firma piu', quando dichiarati, i QcStatements
    /// (firma qualificata e SSCD). La presenza dichiarata nel certificato e' sufficiente:
    /// la catena di fiducia non viene mai verificata qui.
    /// </summary>
    public static class RegoleCertificatoFirma
    {
        private const X509KeyUsageFlags NonRipudio = X509KeyUsageFlags.NonRepudiation;

        public static ValutazioneCertificato Valuta(X509Certificate2 certificato, DateTime adessoUtc)
        {
            if (certificato == null) throw new ArgumentNullException(nameof(certificato));

            InfoCertificato info;
            try
            {
                info = InfoCertificato.Da(certificato);
            }
            catch (FirmaBloccataException)
            {
                // A certificate InfoCertificato cannot parse gets no qualified flags and
                // NonAmmesso as algorithm, and its extensions are never read.
                return new ValutazioneCertificato(MotivoCertificato.NonLeggibile, false, false, AlgoritmoFirma.NonAmmesso);
            }
            // Motivo already handles the same exception kinds, so this filter covers what escapes
            // LeggiQcStatements; the algorithm already parsed is kept in that result.
            try
            {
                LeggiQcStatements(certificato, out bool qualificato, out bool qcSscd);
                MotivoCertificato motivo = Motivo(certificato, info, Utc(adessoUtc));
                return new ValutazioneCertificato(motivo, qualificato, qcSscd, info.Algoritmo);
            }
            catch (Exception ex) when (EstensioniIlleggibili(ex))
            {
                return new ValutazioneCertificato(MotivoCertificato.NonLeggibile, false, false, info.Algoritmo);
            }
        }

        private static bool EstensioniIlleggibili(Exception e)
        {
            // Estensioni non decodificabili: il certificato e' trattato come non leggibile.
            // Le altre eccezioni continuano a propagarsi.
            return e is CryptographicException || e is ArgumentException;
        }

        /// <summary>
        /// Any value not listed, NonLeggibile included, falls to the unreadable message.
        /// </summary>
        public static string Testo(MotivoCertificato motivo)
        {
            switch (motivo)
            {
                case MotivoCertificato.Ammesso:
                    return "Il certificato può essere usato per la firma.";
                case MotivoCertificato.NonAncoraValido:
                    return "Il certificato non è ancora valido.";
                case MotivoCertificato.Scaduto:
                    return "Il certificato è scaduto.";
                case MotivoCertificato.AlgoritmoNonAmmesso:
                    return "Il certificato usa una chiave non ammessa per la firma.";
                case MotivoCertificato.SenzaNonRipudio:
                    return "Il certificato non è un certificato di firma (manca il non ripudio).";
                case MotivoCertificato.SoloAutenticazione:
                    return "Il certificato serve solo per l'autenticazione, non per la firma.";
                default:
                    return "Il certificato non è leggibile.";
            }
        }

        private static MotivoCertificato Motivo(X509Certificate2 certificato, InfoCertificato info, DateTime adesso)
        {
            try
            {
                // NotBefore and NotAfter are local times, so both are converted to UTC; the bounds
                // are inclusive, so a moment equal to NotAfter is still valid. The order picks the
                // reason: an expired certificate with a 1024-bit RSA key reports Scaduto, not
                // AlgoritmoNonAmmesso.
                if (adesso < certificato.NotBefore.ToUniversalTime()) return MotivoCertificato.NonAncoraValido;
                if (adesso > certificato.NotAfter.ToUniversalTime()) return MotivoCertificato.Scaduto;
                if (info.Algoritmo == AlgoritmoFirma.NonAmmesso) return MotivoCertificato.AlgoritmoNonAmmesso;
                if (!HaNonRipudio(certificato)) return MotivoCertificato.SenzaNonRipudio;
                return SoloAutenticazione(certificato) ? MotivoCertificato.SoloAutenticazione : MotivoCertificato.Ammesso;
            }
            catch (Exception ex) when (EstensioniIlleggibili(ex))
            {
                return MotivoCertificato.NonLeggibile;
            }
        }

        private static DateTime Utc(DateTime adesso)
        {
            // Local values are shifted to UTC; Utc and Unspecified values are only relabelled, so
            // Unspecified 10:00 is treated as 10:00 UTC.
            return adesso.Kind == DateTimeKind.Local ? adesso.ToUniversalTime() : DateTime.SpecifyKind(adesso, DateTimeKind.Utc);
        }

        private static bool HaNonRipudio(X509Certificate2 certificato)
        {
            X509Extension? estensione = certificato.Extensions["2.5.29.15"];
            if (estensione == null) return false;
            var usage = new X509KeyUsageExtension(estensione, estensione.Critical);
            return (usage.KeyUsages & NonRipudio) != 0;
        }

        private static bool SoloAutenticazione(X509Certificate2 certificato)
        {
            X509Extension? estensione = certificato.Extensions["2.5.29.37"];
            if (estensione == null) return false;
            var eku = new X509EnhancedKeyUsageExtension(estensione, estensione.Critical);
            // The listed OIDs are client authentication, smart-card logon and server
            // authentication; the first other OID returns false, so client authentication plus any
            // further purpose is accepted. An empty list skips the loop and returns true.
            foreach (Oid oid in eku.EnhancedKeyUsages)
            {
                switch (oid.Value)
                {
                    case "1.3.6.1.5.5.7.3.2":
                    case "1.3.6.1.4.1.311.20.2.2":
                    case "1.3.6.1.5.5.7.3.1":
                        // EKU di autenticazione: si prosegue.
                        break;
                    default:
                        return false;
                }
            }
            // Solo EKU di autenticazione: serve un certificato dedicato alla firma.
            return true;
        }

        /// <summary>
        /// Lettura locale dell'estensione qcStatements (ETSI EN 319 412-5) dal certificato:
        /// nessun servizio esterno.
        /// </summary>
        private static void LeggiQcStatements(X509Certificate2 certificato, out bool qualificato, out bool qcSscd)
        {
            qualificato = false;
            qcSscd = false;
            // qcStatements (1.3.6.1.5.5.7.1.3); when absent both flags stay false.
            X509Extension? qc = certificato.Extensions["1.3.6.1.5.5.7.1.3"];
            if (qc == null) return;
            try
            {
                // Flags are copied only after the whole extension parses, so a malformed later
                // entry also discards a compliance flag seen earlier.
                LeggiDichiarazioni(qc.RawData, out bool compliance, out bool sscd);
                qualificato = compliance;
                qcSscd = sscd;
            }
            catch (AsnContentException)
            {
                // Estensione illeggibile: nessuna dichiarazione qualificata riconosciuta.
            }
        }

        private static void LeggiDichiarazioni(byte[] der, out bool compliance, out bool sscd)
        {
            compliance = false;
            sscd = false;
            // Expects a SEQUENCE of QCStatement SEQUENCEs, each an OID plus optional info; extra
            // elements or trailing bytes throw AsnContentException.
            var lettore = new AsnReader(der, AsnEncodingRules.DER);
            AsnReader sequenza = lettore.ReadSequence();
            lettore.ThrowIfNotEmpty();
            while (sequenza.HasData)
            {
                AsnReader dichiarazione = sequenza.ReadSequence();
                string statement = dichiarazione.ReadObjectIdentifier();
                if (dichiarazione.HasData) dichiarazione.ReadEncodedValue(); // qcStatementInfo facoltativo
                dichiarazione.ThrowIfNotEmpty();
                // QcCompliance (0.4.0.1862.1.1) and QcSSCD (0.4.0.1862.1.4) are OR-accumulated, so
                // their order and any duplicates do not matter.
                compliance |= statement == "0.4.0.1862.1.1";
                sscd |= statement == "0.4.0.1862.1.4";
            }
        }
    }
}
