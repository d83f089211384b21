namespace WelraRia.Agent.Firma;

// Come aprire la chiave: preferendo CNG (NCrypt) anche per le chiavi registrate con un CSP,
// oppure col provider come e' registrato sul certificato.
public enum ModalitaChiave
{
    PreferisciCng,
    ComeRegistrata,
}

// La presenza della chiave del certificato, decisa aprendola in silenzio. Gli elenchi sono
// ordinati su questo valore: prima le chiavi presenti.
public enum PresenzaChiave
{
    /// <summary>
    /// Declaration order is the sort order: lists sort on this value, so Presente comes first and
    /// Assente last. Keep that order when adding members.
    /// </summary>
    Presente,
    Indeterminata,
    Assente,
}

// L'errore del dispositivo di firma, tradotto dai codici di Windows.
public enum CodiceCarta
{
    Sconosciuto,
    PinErrato,
    CartaBloccata,
    CartaEstratta,
    CartaAssente,
    ChiaveNonTrovata,
    Annullata,
    AccessoNegato,
    ServizioSmartCardFermo,
    LettoreAssente,
    AlgoritmoNonSupportato,
    CartaNonRisponde,
    CertificatoSenzaChiave,
    FirmaNonCorrispondente,
}
