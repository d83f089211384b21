/*
 * Groups what Firma returns: the certificate's algorithm, the verified raw signatures, whether the
 * key was opened through CNG, and the registered provider name, which is empty when none is
 * recorded.
 */
namespace WelraRia.Agent.Firma;

using System.Collections.Generic;
using WelraRia.Agent.Comune;

// Le firme grezze prodotte, nello stesso ordine delle impronte ricevute.
public sealed class RisultatoFirma
{
    internal RisultatoFirma(AlgoritmoFirma algoritmo, IReadOnlyList<byte[]> firme, bool cng, string provider)
    {
        Algoritmo = algoritmo;
        Firme = firme;
        Cng = cng;
        Provider = provider;
    }

    public AlgoritmoFirma Algoritmo { get; }
    public IReadOnlyList<byte[]> Firme { get; }
    public bool Cng { get; }
    public string Provider { get; }
}
