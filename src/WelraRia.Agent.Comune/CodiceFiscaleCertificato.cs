using System;
using System.Collections.Generic;
using System.Formats.Asn1;

namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Estrazione del codice fiscale, letto esclusivamente dal certificato di firma
    /// (OID 2.5.4.5, serialNumber del Subject).
    /// </summary>
    public static class CodiceFiscaleCertificato
    {
        public const string OidSerialNumber = "2.5.4.5";
        public const int Lunghezza = 16;

        private const string PrefissoEtsi = "TINIT-";
        private const string PrefissoNazione = "IT:";

        /// <remarks>
        /// I valori restituiti sono normalizzati (maiuscolo, senza prefissi "TINIT-" o "IT:")
        /// e deduplicati per ordinale sul valore ottenuto, affinche' il chiamante possa
        /// confrontarli direttamente con <c>StringComparer.Ordinal</c>.
        /// </remarks>
        public static IReadOnlyList<string> Estrai(InfoCertificato certificato)
        {
            if (certificato == null) throw new ArgumentNullException(nameof(certificato));
            var valori = new List<string>();
            // Malformed DER anywhere in the Subject surfaces as AsnContentException and yields an
            // empty list, which Confronta then reports as AssenteNelCertificato; a single value
            // rejected by Normalizza is just skipped.
            try
            {
                foreach (string crudo in ValoriSerialNumber(certificato.SoggettoDer))
                {
                    string? normalizzato = Normalizza(crudo);
                    // Values are compared after normalization, so "tinit-…" and "IT:…" forms of
                    // the same code collapse into one entry.
                    if (normalizzato != null && !valori.Contains(normalizzato)) valori.Add(normalizzato);
                }
            }
            catch (AsnContentException)
            {
                return Array.Empty<string>();
            }
            return valori.AsReadOnly();
        }

        /// <summary>
        /// Confronto tra codice dichiarato e certificato, senza mai restituire il valore
        /// tratto dal certificato.
        /// </summary>
        public static ConfrontoCodiceFiscale Confronta(string? dichiarato, IReadOnlyList<string> candidati)
        {
            if (candidati == null) throw new ArgumentNullException(nameof(candidati));
            // An empty declaration gives NonDichiarato even when the list is empty; only after
            // that does an empty list give AssenteNelCertificato.
            if (string.IsNullOrEmpty(dichiarato)) return ConfrontoCodiceFiscale.NonDichiarato;
            if (candidati.Count == 0) return ConfrontoCodiceFiscale.AssenteNelCertificato;

            // The declaration is only upper-cased and keeps any prefix; a non-ASCII declaration
            // leaves maiuscolo null, so no candidate matches and the result is Diverso.
            string? maiuscolo = SoloAscii(dichiarato) ? dichiarato.ToUpperInvariant() : null;
            foreach (string candidato in candidati)
            {
                if (maiuscolo != null && string.Equals(candidato, maiuscolo, StringComparison.Ordinal))
                {
                    return ConfrontoCodiceFiscale.Uguale;
                }
            }
            return ConfrontoCodiceFiscale.Diverso;
        }

        /// <summary>
        /// Example: "tinit-abcdef12g34h567i" becomes "TINIT-ABCDEF12G34H567I", loses the
        /// 6-character prefix and leaves 16 letters and digits, which are returned. Only one prefix
        /// is removed, so "TINIT-IT:" followed by 16 characters stays 19 long and yields null.
        /// </summary>
        internal static string? Normalizza(string? valore)
        {
            if (!SoloAscii(valore)) return null;
            string maiuscolo = valore!.ToUpperInvariant();
            if (maiuscolo.StartsWith(PrefissoEtsi, StringComparison.Ordinal))
            {
                maiuscolo = maiuscolo.Substring(PrefissoEtsi.Length);
            }
            else if (maiuscolo.StartsWith(PrefissoNazione, StringComparison.Ordinal))
            {
                maiuscolo = maiuscolo.Substring(PrefissoNazione.Length);
            }
            if (maiuscolo.Length != Lunghezza) return null;
            foreach (char lettera in maiuscolo)
            {
                bool cifra = lettera >= '0' && lettera <= '9';
                bool maiuscola = lettera >= 'A' && lettera <= 'Z';
                if (!cifra && !maiuscola) return null;
            }
            return maiuscolo;
        }

        /// <summary>
        /// Reads the Name as a SEQUENCE of RDN SETs holding OID/value SEQUENCEs, without enforcing
        /// SET sort order. Each attribute must hold exactly an OID and one value, or
        /// ThrowIfNotEmpty raises AsnContentException.
        /// </summary>
        private static List<string> ValoriSerialNumber(byte[] soggettoDer)
        {
            var valori = new List<string>();
            var lettore = new AsnReader(soggettoDer, AsnEncodingRules.DER);
            AsnReader radice = lettore.ReadSequence();
            lettore.ThrowIfNotEmpty();
            while (radice.HasData)
            {
                AsnReader rdn = radice.ReadSetOf(skipSortOrderValidation: true);
                while (rdn.HasData)
                {
                    AsnReader attributo = rdn.ReadSequence();
                    if (attributo.ReadObjectIdentifier() != OidSerialNumber)
                    {
                        attributo.ReadEncodedValue();
                        attributo.ThrowIfNotEmpty();
                        continue;
                    }
                    // A serialNumber in an unsupported or constructed type is consumed and ignored
                    // rather than failing the whole Subject.
                    UniversalTagNumber? tipo = Testo(attributo.PeekTag());
                    if (tipo.HasValue)
                    {
                        valori.Add(attributo.ReadCharacterString(tipo.Value));
                    }
                    else
                    {
                        attributo.ReadEncodedValue();
                    }
                    attributo.ThrowIfNotEmpty();
                }
            }
            return valori;
        }

        private static UniversalTagNumber? Testo(Asn1Tag tag)
        {
            // Only primitive universal tags qualify; a TeletexString or any context-specific tag
            // returns null.
            if (tag.TagClass != TagClass.Universal || tag.IsConstructed) return null;
            switch ((UniversalTagNumber)tag.TagValue)
            {
                case UniversalTagNumber.UTF8String:
                case UniversalTagNumber.PrintableString:
                case UniversalTagNumber.IA5String:
                case UniversalTagNumber.BMPString:
                    return (UniversalTagNumber)tag.TagValue;
                default:
                    return null;
            }
        }

        private static bool SoloAscii(string? testo)
        {
            foreach (char c in testo!)
            {
                if (c > 127) return false;
            }
            return true;
        }
    }
}
