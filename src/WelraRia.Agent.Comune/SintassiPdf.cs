/*
 * Finds and reads, directly on bytes, the few PDF tokens the prepared-file check needs:
 * whitespace, the /Contents and /ByteRange keys and a four-integer array. Every search takes a
 * half-open range [inizio, fine), which lets callers leave out the original and the placeholder.
 */
using System.Text;

namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Sintassi minima del formato PDF usata dal controllo sul preparato, letta byte per byte.
    /// </summary>
    internal static class SintassiPdf
    {
        public const int SpaziMassimiPrimaDelSegnaposto = 8;

        private const int CifreMassime = 10;

        public static readonly byte[] Contents = Encoding.ASCII.GetBytes("/Contents");

        public static readonly byte[] ByteRange = Encoding.ASCII.GetBytes("/ByteRange");

        public static bool Spazio(byte valore)
        {
            // These are the six PDF whitespace bytes: NUL, tab, CR, LF, FF and space.
            return valore == '\0' || valore == '\t' || valore == '\r' || valore == '\n' || valore == '\f' || valore == ' ';
        }

        public static bool Presente(byte[] dati, int posizione, byte[] token)
        {
            return OperazioniByte.Uguali(dati, posizione, token, 0, token.Length);
        }

        /// <summary>Numero di occorrenze e posizione dell'ultima.</summary>
        public static int Conta(byte[] dati, int inizio, int fine, byte[] token, out int ultima)
        {
            var conteggio = 0;
            ultima = -1;
            // Only occurrences lying wholly inside the range are counted. ultima stays -1 when
            // none is found.
            for (var i = inizio; i <= fine - token.Length; i++)
            {
                if (dati[i] == token[0] && Presente(dati, i, token))
                {
                    conteggio++;
                    ultima = i;
                }
            }
            return conteggio;
        }

        /// <summary>
        /// Numero di /Contents seguiti da una stringa hex e se uno di essi apre proprio nel punto indicato.
        /// </summary>
        public static int ContaContentsEsadecimali(byte[] dati, int inizio, int fine, int inizioSegnaposto, out bool aperturaNelSegnaposto)
        {
            var conteggio = 0;
            aperturaNelSegnaposto = false;
            for (var i = inizio; i <= fine - Contents.Length; i++)
            {
                if (dati[i] != Contents[0] || !Presente(dati, i, Contents)) continue;
                var j = i + Contents.Length;
                while (j < fine && Spazio(dati[j])) j++;
                if (j >= fine || dati[j] != '<') continue;
                conteggio++;
                aperturaNelSegnaposto |= j == inizioSegnaposto;
            }
            return conteggio;
        }

        /// <summary>
        /// Array di quattro interi separati da spazi tra parentesi quadre. Restituisce
        /// null per qualunque altra scrittura, che il controllo non accetta.
        /// </summary>
        public static long[] LeggiArrayByteRange(byte[] dati, int posizione, int fine)
        {
            var i = SaltaSpazi(dati, posizione, fine);
            if (i >= fine || dati[i] != '[') return null;
            var valori = new long[4];
            i = SaltaSpazi(dati, i + 1, fine);
            for (var ordinale = 0; ordinale < valori.Length; ordinale++)
            {
                i = LeggiIntero(dati, i, fine, out valori[ordinale]);
                if (i < 0) return null;
                var dopo = SaltaSpazi(dati, i, fine);
                // Whitespace is optional after '[' and before ']' but required between numbers.
                // "[0 30000 46386 3614]" parses, while "[0,1,2,3]" or a fifth number gives null.
                if (ordinale < valori.Length - 1 && dopo == i) return null;
                i = dopo;
            }
            return i < fine && dati[i] == ']' ? valori : null;
        }

        private static int SaltaSpazi(byte[] dati, int i, int fine)
        {
            while (i < fine && Spazio(dati[i])) i++;
            return i;
        }

        private static int LeggiIntero(byte[] dati, int i, int fine, out long valore)
        {
            valore = 0;
            var iniziale = i;
            while (i < fine && dati[i] >= '0' && dati[i] <= '9')
            {
                // At most ten digits are read, so the value fits in a long. An eleventh digit, a
                // sign or no digit at all gives -1.
                if (i - iniziale == CifreMassime) return -1;
                valore = valore * 10 + (dati[i] - '0');
                i++;
            }
            return i == iniziale ? -1 : i;
        }
    }
}
