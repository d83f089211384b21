/*
 * Maps Windows error codes from smart card, CAPI and CNG calls to CodiceCarta values, to Italian
 * user messages and to a verdict on key presence. Codice and Presenza first pass each code through
 * Normalizza, so a raw Win32 error and its HRESULT form map to the same result. Codice does the
 * mapping, Messaggio turns a CodiceCarta into text, and Presenza reduces a code to present, absent
 * or undetermined.
 */
namespace WelraRia.Agent.Firma;

using System.Globalization;

// Traduce i codici di Windows (smart card, CAPI, CNG) in un codice della carta, in un
// messaggio per l'utente e nella presenza della chiave.
internal static class TraduzioneErroriCarta
{
    /// <summary>
    /// Named HRESULTs from the smart card subsystem and the crypto providers; the switch in Codice
    /// compares them with normalized codes.
    /// </summary>
    public const int ScardWWrongChv = unchecked((int)0x8010006B);
    public const int ScardWChvBlocked = unchecked((int)0x8010006C);
    public const int ScardWRemovedCard = unchecked((int)0x80100069);
    public const int ScardENoSmartcard = unchecked((int)0x8010000C);
    public const int ScardENoKeyContainer = unchecked((int)0x80100030);
    public const int NteBadKeyset = unchecked((int)0x80090016);
    public const int NteNoKey = unchecked((int)0x8009000D);
    public const int NteUserCancelled = unchecked((int)0x80090036);
    public const int HresultErrorCancelled = unchecked((int)0x800704C7);
    public const int ScardWCancelledByUser = unchecked((int)0x8010006E);
    public const int ScardECancelled = unchecked((int)0x80100002);
    public const int NtePerm = unchecked((int)0x80090010);
    public const int ScardWSecurityViolation = unchecked((int)0x8010006A);
    public const int ScardENoService = unchecked((int)0x8010001D);
    public const int ScardEServiceStopped = unchecked((int)0x8010001E);
    public const int ScardENoReadersAvailable = unchecked((int)0x8010002E);
    public const int ScardEReaderUnavailable = unchecked((int)0x80100017);
    public const int NteBadAlgid = unchecked((int)0x80090008);
    public const int NteNotSupported = unchecked((int)0x80090029);
    public const int ScardETimeout = unchecked((int)0x8010000A);
    public const int ScardWUnresponsiveCard = unchecked((int)0x80100066);
    public const int ScardWUnpoweredCard = unchecked((int)0x80100067);
    public const int ScardWResetCard = unchecked((int)0x80100068);
    public const int CryptENoKeyProperty = unchecked((int)0x8009200B);
    public const int CryptENotFound = unchecked((int)0x80092004);
    public const int NteSilentContext = unchecked((int)0x80090022);
    public const int ScardWCardNotAuthenticated = unchecked((int)0x8010006F);

    // Un errore Win32 positivo diventa il suo HRESULT; gli altri valori restano come sono.
    public static int Normalizza(int codice)
    {
        // Zero, negative HRESULTs and values above 0xFFFF pass through unchanged. A Win32 code
        // gets the HRESULT_FROM_WIN32 form; for example, ERROR_CANCELLED, 1223 or 0x4C7, becomes
        // 0x800704C7 and so matches HresultErrorCancelled.
        if (codice <= 0 || codice > 0xFFFF) return codice;
        return unchecked((int)0x80070000) | codice;
    }

    public static CodiceCarta Codice(int codiceWindows)
    {
        // Any code not listed, including 0 for success, maps to Sconosciuto.
        switch (Normalizza(codiceWindows))
        {
            case ScardWWrongChv:
                return CodiceCarta.PinErrato;
            case ScardWChvBlocked:
                return CodiceCarta.CartaBloccata;
            case ScardWRemovedCard:
                return CodiceCarta.CartaEstratta;
            case ScardENoSmartcard:
                return CodiceCarta.CartaAssente;
            case NteNoKey:
            case NteBadKeyset:
            case ScardENoKeyContainer:
                return CodiceCarta.ChiaveNonTrovata;
            // Cancellation reported by any layer gives a single outcome, so a dismissed PIN prompt
            // reads the same whichever layer reported it.
            case HresultErrorCancelled:
            case NteUserCancelled:
            case ScardECancelled:
            case ScardWCancelledByUser:
                return CodiceCarta.Annullata;
            case NtePerm:
            case ScardWSecurityViolation:
                return CodiceCarta.AccessoNegato;
            case ScardENoService:
            case ScardEServiceStopped:
                return CodiceCarta.ServizioSmartCardFermo;
            case ScardEReaderUnavailable:
            case ScardENoReadersAvailable:
                return CodiceCarta.LettoreAssente;
            // These give the same code that Firma raises itself for a certificate with an
            // unsupported signature algorithm.
            case NteBadAlgid:
            case NteNotSupported:
                return CodiceCarta.AlgoritmoNonSupportato;
            case ScardETimeout:
            case ScardWUnresponsiveCard:
            case ScardWUnpoweredCard:
            case ScardWResetCard:
                return CodiceCarta.CartaNonRisponde;
            // Both mean the certificate has no usable link to a private key, and Presenza counts
            // this as absent.
            case CryptENotFound:
            case CryptENoKeyProperty:
                return CodiceCarta.CertificatoSenzaChiave;
            default:
                return CodiceCarta.Sconosciuto;
        }
    }

    public static string Messaggio(CodiceCarta codice, int codiceWindows)
    {
        // Every known code has a fixed text; codiceWindows is used only in the default branch.
        switch (codice)
        {
            case CodiceCarta.PinErrato:
                return "PIN errato. Attenzione: dopo pochi tentativi errati la carta si blocca.";
            case CodiceCarta.CartaBloccata:
                return "La carta è bloccata per troppi PIN errati: per sbloccarla serve il PUK di chi l'ha emessa.";
            case CodiceCarta.CartaEstratta:
                return "La carta è stata estratta durante la firma: nessun documento è stato firmato.";
            case CodiceCarta.CartaAssente:
                return "Inserire la carta o la chiavetta del certificato scelto.";
            case CodiceCarta.ChiaveNonTrovata:
                return "La carta inserita non contiene la chiave del certificato scelto.";
            case CodiceCarta.Annullata:
                return "Firma annullata: nessun documento è stato firmato. La richiesta resta in attesa.";
            case CodiceCarta.AccessoNegato:
                return "Il dispositivo ha negato l'uso della chiave.";
            case CodiceCarta.ServizioSmartCardFermo:
                return "Il servizio Smart card di Windows non è attivo.";
            case CodiceCarta.LettoreAssente:
                return "Nessun lettore di smart card disponibile.";
            case CodiceCarta.AlgoritmoNonSupportato:
                return "Il dispositivo non supporta la firma SHA-256 richiesta.";
            case CodiceCarta.CartaNonRisponde:
                return "La carta non risponde: estrarla, reinserirla e ripetere.";
            case CodiceCarta.CertificatoSenzaChiave:
                return "Il certificato non ha una chiave privata su questo PC.";
            case CodiceCarta.FirmaNonCorrispondente:
                return "La firma prodotta non corrisponde al certificato scelto: nessun documento inviato.";
            default:
                // An unknown code shows its normalized value as eight hex digits; for example,
                // Win32 error 5 appears as 0x80070005.
                return "Errore del dispositivo di firma (codice 0x"
                       + Normalizza(codiceWindows).ToString("X8", CultureInfo.InvariantCulture) + ").";
        }
    }

    public static PresenzaChiave Presenza(int codiceWindows)
    {
        // Zero means the silent opening succeeded, so the key is present and Codice is not
        // consulted.
        if (codiceWindows == 0) return PresenzaChiave.Presente;
        switch (Codice(codiceWindows))
        {
            // These codes say the card, the reader, the smart card service or the key link is
            // missing, so signing cannot go ahead.
            case CodiceCarta.CartaEstratta:
            case CodiceCarta.CartaAssente:
            case CodiceCarta.ChiaveNonTrovata:
            case CodiceCarta.ServizioSmartCardFermo:
            case CodiceCarta.LettoreAssente:
            case CodiceCarta.CertificatoSenzaChiave:
                return PresenzaChiave.Assente;
            // Anything else, such as a wrong PIN, a refusal in silent mode or an unknown code,
            // leaves presence undetermined: the key may be there but could not be opened without
            // the user.
            default:
                return PresenzaChiave.Indeterminata;
        }
    }
}
