namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Esito della validazione del certificato di firma. Gli OID QcStatements (ETSI EN 319 412-5)
    /// vengono letti localmente dal certificato, senza chiamate a servizi esterni.
    /// </summary>
    public sealed class ValutazioneCertificato
    {
        /// <summary>
        /// Internal: built only inside this assembly, and every value is fixed here.
        /// </summary>
        internal ValutazioneCertificato(
            MotivoCertificato motivo,
            bool qualificato,
            bool qcSscd,
            AlgoritmoFirma algoritmo)
        {
            Motivo = motivo;
            Qualificato = qualificato;
            QcSscd = qcSscd;
            Algoritmo = algoritmo;
        }

        /// <summary>
        /// Derived from Motivo rather than stored, so it cannot disagree with the reason.
        /// </summary>
        public bool Ammesso => Motivo == MotivoCertificato.Ammesso;
        public MotivoCertificato Motivo { get; }
        public bool Qualificato { get; }
        public bool QcSscd { get; }
        public AlgoritmoFirma Algoritmo { get; }
        /// <summary>
        /// Recomputed from Motivo on each read.
        /// </summary>
        public string Testo => RegoleCertificatoFirma.Testo(Motivo);
    }
}
