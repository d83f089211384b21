namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Algoritmo di firma della chiave del certificato: RSA PKCS#1 v1.5 o ECDSA, sempre su SHA-256.
    /// </summary>
    public enum AlgoritmoFirma
    {
        /// <summary>
        /// Zero is the default value, so an unset or unrecognised algorithm is never taken for an
        /// allowed one.
        /// </summary>
        NonAmmesso = 0,
        RsaPkcs1Sha256 = 1,
        EcdsaP256 = 2,
        EcdsaP384 = 3,
    }

    /// <summary>
    /// Motivo dell'esito della validazione del certificato di firma.
    /// </summary>
    public enum MotivoCertificato
    {
        Ammesso = 0,
        NonAncoraValido,
        Scaduto,
        AlgoritmoNonAmmesso,
        SenzaNonRipudio,
        SoloAutenticazione,
        /// <summary>Certificato o estensioni illeggibili.</summary>
        NonLeggibile,
    }

    /// <summary>
    /// Esito del confronto tra il codice fiscale dichiarato e quelli del certificato.
    /// </summary>
    public enum ConfrontoCodiceFiscale
    {
        Uguale,
        Diverso,
        NonDichiarato,
        AssenteNelCertificato,
    }
}
