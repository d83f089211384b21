/*
 * Pairs an admitted certificate with its evaluation, the key presence found and the provider
 * recorded on it, so a caller can choose it and then sign with it.
 */
namespace WelraRia.Agent.Firma;

using System;
using System.Security.Cryptography.X509Certificates;
using WelraRia.Agent.Comune;

// Un certificato ammesso alla firma, con la presenza della sua chiave. Chiuderlo chiude
// il certificato.
public sealed class CertificatoProposto : IDisposable
{
    internal CertificatoProposto(X509Certificate2 certificato, ValutazioneCertificato valutazione,
                                 PresenzaChiave presenza, int codicePresenza, string provider, bool cng)
    {
        Certificato = certificato;
        Valutazione = valutazione;
        Presenza = presenza;
        CodiceWindowsPresenza = codicePresenza;
        Provider = provider;
        Cng = cng;
    }

    public X509Certificate2 Certificato { get; }
    public ValutazioneCertificato Valutazione { get; }
    public PresenzaChiave Presenza { get; }
    public int CodiceWindowsPresenza { get; }
    public string Provider { get; }
    public bool Cng { get; }

    /// <summary>
    /// Disposes the wrapped certificate, so Certificato must not be used afterwards; whoever
    /// receives the proposal owns this call.
    /// </summary>
    public void Dispose()
    {
        Certificato.Dispose();
    }
}
