/*
 * Turns the link the operating system hands to the agent into an alias, a one-time code and a list
 * of expected originals, and also builds such links. Analizza and DaArgomenti throw
 * FirmaBloccataException, while ProvaAnalizza returns null and reports the reason. All three share
 * the same length check, anchored regex and DaCorrispondenza. Componi runs each link it builds
 * back through Analizza, so it never returns text the parser rejects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Link di apertura della firma digitale, così come lo emette il gateway.
    ///
    ///     welraria://&lt;ente&gt;/&lt;codice&gt;?o=&lt;n&gt;.&lt;sha256&gt;[~&lt;n&gt;.&lt;sha256&gt;]…
    ///
    /// con &lt;codice&gt; ventisei caratteri di Base32 Crockford in minuscolo senza
    /// I, L, O e U e &lt;sha256&gt; sessantaquattro caratteri esadecimali minuscoli.
    /// </summary>
    public sealed class LinkFirma
    {
        private const string Schema = "welraria://";

        /// <summary>
        /// The scheme matches in any letter case. The alias is 1 to 32 lowercase letters, digits or
        /// inner hyphens, and the code is 26 characters without I, L, O or U in either case. The o
        /// part holds 1 to 10 entries, each a size of 1 to 8 digits with no leading zero plus 64
        /// lowercase hex digits. Matching is capped at one second.
        /// </summary>
        private static readonly Regex Forma = new Regex(
            @"\A[Ww][Ee][Ll][Rr][Aa][Rr][Ii][Aa]://(?<alias>[a-z0-9](?:[a-z0-9-]{0,30}[a-z0-9])?)/(?<codice>[0-9A-HJKMNP-TV-Za-hjkmnp-tv-z]{26})\?o=(?<o>[1-9][0-9]{0,7}\.[0-9a-f]{64}(?:~[1-9][0-9]{0,7}\.[0-9a-f]{64}){0,9})\z",
            RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));

        private LinkFirma(string alias, string codice, IList<OriginaleAtteso> originali)
        {
            Alias = alias;
            Codice = codice;
            Originali = new System.Collections.ObjectModel.ReadOnlyCollection<OriginaleAtteso>(originali);
        }

        public string Alias { get; }
        public string Codice { get; }
        public IReadOnlyList<OriginaleAtteso> Originali { get; }

        /// <summary>Legge il link dall'argomento ricevuto dal sistema operativo.</summary>
        public static LinkFirma DaArgomenti(string[] argomentiMain)
        {
            // Exactly one non-null argument is accepted.
            if (argomentiMain == null || argomentiMain.Length != 1 || argomentiMain[0] == null)
                throw new FirmaBloccataException(MotivoBlocco.LinkArgomenti);
            // Trims surrounding spaces and tabs, then one pair of enclosing double quotes, so a
            // quoted link reaches Analizza bare.
            var testo = argomentiMain[0].Trim(' ', '\t');
            if (testo.Length >= 2 && testo[0] == '"' && testo[testo.Length - 1] == '"')
                testo = testo.Substring(1, testo.Length - 2);
            return Analizza(testo);
        }

        /// <summary>Legge e controlla un link. Ogni errore blocca la firma senza mostrare l'URL.</summary>
        public static LinkFirma Analizza(string testo)
        {
            MotivoBlocco motivo;
            var link = ProvaAnalizza(testo, out motivo);
            if (link == null) throw new FirmaBloccataException(motivo);
            return link;
        }

        public static LinkFirma ProvaAnalizza(string testo, out MotivoBlocco motivo)
        {
            motivo = default(MotivoBlocco);
            // Empty text or text over 2048 characters is rejected before the regex runs.
            if (string.IsNullOrEmpty(testo) || testo.Length > 2048)
            {
                motivo = MotivoBlocco.LinkLunghezza;
                return null;
            }
            Match corrispondenza;
            try
            {
                corrispondenza = Forma.Match(testo);
            }
            catch (RegexMatchTimeoutException)
            {
                // A regex timeout counts as a bad format.
                motivo = MotivoBlocco.LinkFormato;
                return null;
            }
            if (!corrispondenza.Success)
            {
                motivo = MotivoBlocco.LinkFormato;
                return null;
            }
            return DaCorrispondenza(corrispondenza, out motivo);
        }

        /// <summary>Ricostruisce il link e lo controlla.</summary>
        public static string Componi(string alias, string codice, IReadOnlyList<OriginaleAtteso> originali)
        {
            if (alias == null) throw new ArgumentNullException("alias");
            if (codice == null) throw new ArgumentNullException("codice");
            if (originali == null) throw new ArgumentNullException("originali");
            // If normalization fails, the raw code is inserted, and the Analizza call below then
            // rejects it.
            var normalizzato = CodiceMonouso.ProvaNormalizza(codice) ?? codice;
            var sb = new StringBuilder(Schema).Append(alias).Append('/').Append(normalizzato).Append("?o=");
            for (var i = 0; i < originali.Count; i++)
            {
                var o = originali[i] ?? throw new ArgumentException("Originale mancante.", "originali");
                sb.Append(i == 0 ? string.Empty : "~")
                    .Append(o.Dimensione.ToString(CultureInfo.InvariantCulture)).Append('.')
                    .Append(o.Sha256Esadecimale);
            }
            var link = sb.ToString();
            // The result is discarded, and the call matters only for its exceptions. An empty
            // originali list leaves nothing after "?o=", which the regex rejects.
            Analizza(link);
            return link;
        }

        public override string ToString()
        {
            // Leaves out the code and the originals, keeping only the scheme and the alias.
            return Schema + Alias + "/***?o=…";
        }

        private static LinkFirma DaCorrispondenza(Match corrispondenza, out MotivoBlocco motivo)
        {
            motivo = default(MotivoBlocco);
            var codice = CodiceMonouso.ProvaNormalizza(corrispondenza.Groups["codice"].Value);
            if (codice == null)
            {
                motivo = MotivoBlocco.LinkCodice;
                return null;
            }
            var gruppo = corrispondenza.Groups["o"].Value;
            var originali = new List<OriginaleAtteso>();
            foreach (var parte in gruppo.Split('~'))
            {
                var coppia = parte.Split('.');
                // The regex guarantees 1 to 8 digits starting with 1-9, so parsing cannot fail and
                // the value is at least 1. Sizes above 20,971,520 bytes, such as 99999999, are
                // rejected below.
                var dimensione = long.Parse(coppia[0], NumberStyles.None, CultureInfo.InvariantCulture);
                var sha = OperazioniByte.DaEsadecimaleMinuscolo(coppia[1]);
                if (dimensione > 20 * 1024 * 1024 || sha == null)
                {
                    // A null hash is reported even when the size is also out of range.
                    motivo = sha == null
                        ? MotivoBlocco.LinkSha256
                        : MotivoBlocco.LinkDimensioneOriginali;
                    return null;
                }
                originali.Add(new OriginaleAtteso(dimensione, sha));
            }
            return new LinkFirma(corrispondenza.Groups["alias"].Value, codice, originali);
        }
    }
}
