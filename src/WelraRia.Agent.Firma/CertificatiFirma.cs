namespace WelraRia.Agent.Firma;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WelraRia.Agent.Comune;

// ELENCO E VALUTAZIONE DEI CERTIFICATI DI FIRMA
//
// Si esaminano i certificati del magazzino personale dell'utente. Per ciascuno si legge il
// provider della chiave registrato sul certificato e si applicano le regole di ammissione.
// Se richiesto, si controlla anche in silenzio se la chiave e' presente.
// Esamina restituisce anche gli scartati col loro motivo e il numero dei certificati senza
// chiave. CertificatiFirma.Elenca restituisce solo i proposti, che vanno chiusi dopo l'uso.
public static class CertificatiFirma
{
    public static IReadOnlyList<CertificatoProposto> Elenca(
        DateTime adessoUtc, ModalitaChiave modalita = ModalitaChiave.PreferisciCng)
    {
        return Elenca(adessoUtc, modalita, _ => true);
    }

    // Versione con controllo di presenza iniettabile: dove restituisce false il certificato
    // e' valutato senza aprirne la chiave.
    public static IReadOnlyList<CertificatoProposto> Elenca(
        DateTime adessoUtc, ModalitaChiave modalita,
        Func<X509Certificate2, bool> controllaPresenza)
    {
        return Esamina(adessoUtc, modalita, controllaPresenza).Proposti;
    }

    public static EsameCertificati Esamina(DateTime adessoUtc,
                                           ModalitaChiave modalita = ModalitaChiave.PreferisciCng)
    {
        return Esamina(adessoUtc, modalita, _ => true);
    }

    public static EsameCertificati Esamina(
        DateTime adessoUtc, ModalitaChiave modalita, Func<X509Certificate2, bool> controllaPresenza)
    {
        if (controllaPresenza == null) throw new ArgumentNullException(nameof(controllaPresenza));
        var proposti = new List<CertificatoProposto>();
        var esaminati = new List<CertificatoEsaminato>();
        var senzaChiave = 0;
        using (var magazzino = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
#if MONO
            // Sotto Mono il magazzino personale esiste solo dopo il primo certificato: ReadOnly lo da' vuoto.
            magazzino.Open(OpenFlags.ReadOnly);
#else
            magazzino.Open(OpenFlags.OpenExistingOnly);
#endif
            foreach (var certificato in magazzino.Certificates)
            {
                var elencato = Esamina(certificato, adessoUtc, modalita, controllaPresenza,
                                       out CertificatoEsaminato esaminato, out bool senzaChiaveQui);
                if (esaminato != null) esaminati.Add(esaminato);
                if (senzaChiaveQui) senzaChiave++;
                if (elencato == null) certificato.Dispose(); else proposti.Add(elencato);
            }
        }
        return new EsameCertificati(
            proposti.OrderBy(p => p.Presenza).ToList().AsReadOnly(), esaminati.AsReadOnly(), senzaChiave);
    }

    internal static CertificatoProposto ProvaAProporre(X509Certificate2 certificato,
        DateTime adessoUtc, ModalitaChiave modalita, Func<X509Certificate2, bool> controllaPresenza)
    {
        return Esamina(certificato, adessoUtc, modalita, controllaPresenza,
                       out _, out _);
    }

    // Un certificato illeggibile e' scartato senza rompere l'elenco di tutti gli altri.
    internal static CertificatoProposto Esamina(
        X509Certificate2 certificato, DateTime adessoUtc, ModalitaChiave modalita,
        Func<X509Certificate2, bool> controllaPresenza,
        out CertificatoEsaminato esaminato, out bool senzaChiave)
    {
        esaminato = null;
        senzaChiave = false;
        bool controllaQui;
        try { controllaQui = controllaPresenza(certificato); }
        catch (Exception e) when (Illeggibile(e)) { return null; }
        ChiaveRegistrata chiave = null;
        try
        {
            chiave = ChiaveRegistrata.Leggi(certificato);
            if (chiave == null) { senzaChiave = controllaQui; return null; }
            var valutazione = RegoleCertificatoFirma.Valuta(certificato, adessoUtc);
            var bit = controllaQui ? BitChiave(certificato) : 0;
            if (!valutazione.Ammesso)
            {
                // Gli scartati compaiono nell'esame col loro motivo, senza aprirne la chiave.
                if (controllaQui)
                    esaminato = new CertificatoEsaminato(valutazione, bit, chiave.Provider, chiave.Cng,
                                                         null, 0);
                return null;
            }
            var presenza = PresenzaChiave.Indeterminata;
            var codice = 0;
            if (controllaQui)
            {
                presenza = FirmatarioWindows.VerificaPresenza(certificato, modalita, out codice);
                esaminato = new CertificatoEsaminato(valutazione, bit, chiave.Provider, chiave.Cng,
                                                     presenza, codice);
            }
            return new CertificatoProposto(certificato, valutazione, presenza, codice,
                                           chiave.Provider, chiave.Cng);
        }
        catch (Exception e) when (Illeggibile(e))
        {
            esaminato = controllaQui
                ? new CertificatoEsaminato(MotivoCertificato.NonLeggibile, AlgoritmoFirma.NonAmmesso,
                                           0, false, false, chiave?.Provider ?? string.Empty, chiave?.Cng ?? false,
                                           null, 0)
                : null;
            return null;
        }
    }

    private static bool Illeggibile(Exception e)
        => e is CryptographicException || e is ArgumentException;

    // Un dato malformato non blocca l'esame: la lunghezza della chiave vale allora 0.
    private static int BitChiave(X509Certificate2 certificato)
    {
        try { return InfoCertificato.Da(certificato).BitChiave; }
        catch (FirmaBloccataException) { return 0; }
    }
}
