/*
 * Keeps the outcome of examining one certificate, admitted or rejected, as plain values that stay
 * valid after the certificate is disposed. The first constructor takes its values from a
 * ValutazioneCertificato. The second takes every field directly, for a certificate that could not
 * be read and so has no evaluation.
 */
namespace WelraRia.Agent.Firma;

using WelraRia.Agent.Comune;

// L'esito dell'esame di un certificato, ammesso o scartato, senza il certificato stesso.
public sealed class CertificatoEsaminato
{
    internal CertificatoEsaminato(ValutazioneCertificato valutazione, int bitChiave, string provider,
                                  bool cng, PresenzaChiave? presenza, int codicePresenza)
        : this(valutazione.Motivo, valutazione.Algoritmo, bitChiave, valutazione.Qualificato,
               valutazione.QcSscd, provider, cng, presenza, codicePresenza)
    {
    }

    internal CertificatoEsaminato(MotivoCertificato motivo, AlgoritmoFirma algoritmo, int bitChiave,
                                  bool qualificato, bool qcSscd, string provider, bool cng,
                                  PresenzaChiave? presenza, int codicePresenza)
    {
        Motivo = motivo;
        Algoritmo = algoritmo;
        BitChiave = bitChiave;
        Qualificato = qualificato;
        QcSscd = qcSscd;
        Provider = provider;
        Cng = cng;
        Presenza = presenza;
        CodiceWindowsPresenza = codicePresenza;
    }

    public MotivoCertificato Motivo { get; }
    public bool Ammesso => Motivo == MotivoCertificato.Ammesso;
    public AlgoritmoFirma Algoritmo { get; }
    public int BitChiave { get; }
    public bool Qualificato { get; }
    public bool QcSscd { get; }
    public string Provider { get; }
    public bool Cng { get; }
    /// <summary>
    /// Null when presence was never checked, as for rejected or unreadable certificates whose key
    /// is not opened; a value comes only from the silent check.
    /// </summary>
    public PresenzaChiave? Presenza { get; }
    public int CodiceWindowsPresenza { get; }
}
