namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Gruppo del motivo di blocco: il valore del motivo diviso cento.
    /// </summary>
    public enum CategoriaBlocco
    {
        /// <summary>
        /// Each value must equal the hundreds digit of its reasons, because
        /// MessaggiBlocco.Categoria takes (int)motivo / 100.
        /// </summary>
        Link = 1,
        Coerenza = 2,
        Preparato = 3,
        Attributi = 4,
        Certificato = 5,
        Firma = 6,
    }

    /// <summary>
    /// Motivo per cui la firma e' bloccata. Il valore e' il codice per l'assistenza
    /// (SA-&lt;valore&gt;) e le centinaia ne danno la <see cref="CategoriaBlocco"/>.
    /// </summary>
    public enum MotivoBlocco
    {
        /// <summary>
        /// These numbers are shown to users as SA-&lt;value&gt;. Renumbering changes the support
        /// codes, and moving a value to another hundred changes its category and message.
        /// </summary>
        LinkArgomenti = 101,
        LinkLunghezza = 102,
        LinkFormato = 103,
        LinkCodice = 104,
        LinkSha256 = 105,
        LinkDimensioneOriginali = 106,
        AliasSconosciuto = 107,

        NumeroDocumenti = 201,
        NumerazioneDocumenti = 202,
        OriginaliDiversi = 203,

        DimensioneDichiarata = 301,
        OriginaleNonInTesta = 302,
        PreparatoTroppoGrande = 303,
        ByteRangeNonValido = 304,
        SegnapostoFuoriLimiti = 305,
        SegnapostoNonValido = 306,
        OriginaleNelSegnaposto = 307,
        SegnapostoNonInContents = 308,
        ContentsNonUnico = 309,
        ByteRangeNelPdfDiverso = 310,
        MessageDigestDiverso = 311,

        AttributiTroppoGrandi = 401,
        AttributiNonDer = 402,
        AttributiInsieme = 403,
        ContentTypeNonValido = 404,
        MessageDigestNonValido = 405,
        SigningCertificateNonValido = 406,
        HashAlgorithmEsplicito = 407,

        CertHashDiverso = 501,
        EmittenteSerialeDiversi = 502,
        AlgoritmoNonAmmesso = 503,
        CertificatoNonValido = 504,

        FirmaFormato = 601,
        FirmaNonValida = 602,
    }
}
