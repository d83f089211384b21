/*
 * Carries a prepared document that passed every ControlloPreparato check, with its number, the
 * digest to sign, the content digest and the prepared PDF.
 */
using System.Security.Cryptography;

namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Documento preparato che ha superato i controlli, con l'impronta da firmare e
    /// quella del contenuto.
    /// </summary>
    public sealed class DocumentoVerificato
    {
        private readonly byte[] improntaDaFirmare;
        private readonly byte[] improntaContenuto;

        /// <summary>
        /// It is internal, and the shown code creates one only at the end of ControlloPreparato's
        /// Esegui.
        /// </summary>
        internal DocumentoVerificato(int numero, byte[] improntaDaFirmare, byte[] improntaContenuto, byte[] pdf)
        {
            Numero = numero;
            this.improntaDaFirmare = improntaDaFirmare;
            this.improntaContenuto = improntaContenuto;
            Pdf = pdf;
        }

        public int Numero { get; }
        public byte[] ImprontaDaFirmare { get { return OperazioniByte.Copia(improntaDaFirmare); } }
        public byte[] ImprontaContenuto { get { return OperazioniByte.Copia(improntaContenuto); } }
        public byte[] Pdf { get; }
    }
}
