/*
 * Represents an agent version as three integers from 0 to 99999, read from text by ProvaLeggi or
 * Leggi and ordered part by part. Equality and every comparison operator go through CompareTo, and
 * null sorts below any version.
 */
using System;
using System.Globalization;

namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Versione dell'agente: tre parti numeriche separate da punti, senza zeri
    /// iniziali e con al massimo cinque cifre ciascuna.
    /// </summary>
    public sealed class VersioneAgente : IComparable<VersioneAgente>, IEquatable<VersioneAgente>
    {
        public const int CifreMassimePerParte = 5;

        /// <summary>
        /// Three parts of five digits plus two dots gives 3 × 5 + 2 = 17.
        /// </summary>
        public const int LunghezzaMassima = 17;

        public VersioneAgente(int maggiore, int minore, int correzione)
        {
            Maggiore = Parte(maggiore, "maggiore");
            Minore = Parte(minore, "minore");
            Correzione = Parte(correzione, "correzione");
        }

        public int Maggiore { get; }
        public int Minore { get; }
        public int Correzione { get; }

        public static VersioneAgente ProvaLeggi(string testo)
        {
            if (testo == null || testo.Length == 0 || testo.Length > LunghezzaMassima) return null;
            var parti = new int[3];
            var trovate = 0;
            for (int inizio = 0, i = 0; i <= testo.Length; i++)
            {
                if (i < testo.Length && testo[i] != '.')
                {
                    if (testo[i] < '0' || testo[i] > '9') return null;
                    continue;
                }
                var cifre = i - inizio;
                if (trovate == 3 || cifre == 0 || cifre > CifreMassimePerParte
                    || cifre > 1 && testo[inizio] == '0') return null;
                // With five digits at most, parsing cannot overflow and the value always passes
                // Parte.
                parti[trovate++] = int.Parse(testo.Substring(inizio, cifre), NumberStyles.None, CultureInfo.InvariantCulture);
                inizio = i + 1;
            }
            return trovate == 3 ? new VersioneAgente(parti[0], parti[1], parti[2]) : null;
        }

        public static VersioneAgente Leggi(string testo)
        {
            return ProvaLeggi(testo)
                ?? throw new FormatException("Versione dell'agente non nel formato maggiore.minore.correzione.");
        }

        public int CompareTo(VersioneAgente altra)
        {
            // Any version is greater than null.
            if (altra is null) return 1;
            var confronto = Maggiore.CompareTo(altra.Maggiore);
            if (confronto == 0) confronto = Minore.CompareTo(altra.Minore);
            return confronto != 0 ? confronto : Correzione.CompareTo(altra.Correzione);
        }

        public bool Equals(VersioneAgente altra)
        {
            return altra is not null && CompareTo(altra) == 0;
        }

        public override bool Equals(object obj) { return Equals(obj as VersioneAgente); }

        /// <summary>
        /// Equal versions have equal parts and therefore equal hashes.
        /// </summary>
        public override int GetHashCode() { return Maggiore * 397 * 397 ^ Minore * 397 ^ Correzione; }

        public override string ToString()
        {
            return Maggiore.ToString(CultureInfo.InvariantCulture) + "." + Minore.ToString(CultureInfo.InvariantCulture) + "." + Correzione.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Two nulls are equal, while null and a version are not.
        /// </summary>
        public static bool operator ==(VersioneAgente sinistra, VersioneAgente destra) { return sinistra is not null ? sinistra.Equals(destra) : destra is null; }

        public static bool operator !=(VersioneAgente sinistra, VersioneAgente destra) { return !(sinistra == destra); }

        public static bool operator <(VersioneAgente sinistra, VersioneAgente destra) { return Confronta(sinistra, destra) < 0; }

        public static bool operator >(VersioneAgente sinistra, VersioneAgente destra) { return Confronta(sinistra, destra) > 0; }

        public static bool operator <=(VersioneAgente sinistra, VersioneAgente destra) { return Confronta(sinistra, destra) <= 0; }

        public static bool operator >=(VersioneAgente sinistra, VersioneAgente destra) { return Confronta(sinistra, destra) >= 0; }

        private static int Confronta(VersioneAgente sinistra, VersioneAgente destra)
        {
            // Null is less than any version and equal to null, which matches CompareTo.
            return sinistra is not null ? sinistra.CompareTo(destra) : destra is not null ? -1 : 0;
        }

        private static int Parte(int valore, string nome)
        {
            if (valore < 0 || valore > 99999)
                throw new ArgumentOutOfRangeException(nome, "Ogni parte della versione va da 0 a 99999.");
            return valore;
        }
    }
}
