namespace WelraRia.Agent.Firma;

using System.Collections.Generic;

// Il risultato dell'esame del magazzino: i proposti, tutti gli esaminati e quanti
// certificati non hanno una chiave privata.
public sealed class EsameCertificati
{
    /// <summary>
    /// The proposed entries hold certificates that need disposing. That falls to whoever receives
    /// this result. SenzaChiave is a count, not a list.
    /// </summary>
    internal EsameCertificati(IReadOnlyList<CertificatoProposto> proposti,
                              IReadOnlyList<CertificatoEsaminato> esaminati, int senzaChiave)
    {
        Proposti = proposti;
        Esaminati = esaminati;
        SenzaChiave = senzaChiave;
    }

    public IReadOnlyList<CertificatoProposto> Proposti { get; }
    public IReadOnlyList<CertificatoEsaminato> Esaminati { get; }
    public int SenzaChiave { get; }
}
