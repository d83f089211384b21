/*
 * Keeps the state between preparing and confirming a signature. Each DocumentoPronto holds one PDF
 * and the digest to sign for it. PreparazioneVerificata groups those documents with the session,
 * preparation id, certificate and algorithm. Stored bytes leave only as fresh clones or as a write
 * to a stream, so changing what a caller gets back leaves them untouched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WelraRia.Agent.Comune;

namespace WelraRia.Agent.Nucleo.Firma
{
    /// <summary>Un PDF passato agli step del flusso, insieme all'impronta da firmare.</summary>
    public sealed class DocumentoPronto
    {
        readonly byte[] pdf;
        readonly byte[] impronta;

        internal DocumentoPronto(int numero, string nome, byte[] pdf, byte[] improntaDaFirmare)
        {
            Numero = numero;
            Nome = nome;
            this.pdf = pdf;
            impronta = improntaDaFirmare;
        }

        public int Numero { get; }
        public string Nome { get; }
        public long Dimensione => pdf.Length;
        /// <summary>
        /// This makes a new clone on every read, so each access allocates one copy of the digest.
        /// </summary>
        public byte[] ImprontaDaFirmare => (byte[])impronta.Clone();

        /// <summary>Una copia del PDF.</summary>
        public byte[] CopiaPdf() => (byte[])pdf.Clone();

        /// <summary>Scrive il PDF sul flusso di destinazione.</summary>
        public void ScriviPdf(Stream destinazione)
        {
            if (destinazione == null) throw new ArgumentNullException(nameof(destinazione));
            // This writes the whole PDF in one call at the stream's current position, without
            // flushing or closing the stream; both are left to the caller.
            destinazione.Write(pdf, 0, pdf.Length);
        }
    }

    /// <summary>Lo stato tenuto dalla preparazione fino alla conferma.</summary>
    public sealed class PreparazioneVerificata
    {
        internal PreparazioneVerificata(SessioneFirma sessione, string idPreparazione, X509Certificate2 certificato,
            AlgoritmoFirma algoritmo, IList<DocumentoPronto> documenti)
        {
            Sessione = sessione;
            IdPreparazione = idPreparazione;
            Certificato = certificato;
            Algoritmo = algoritmo;
            // ReadOnlyCollection wraps the list without copying it, so later changes to that same
            // list still show in Documenti; a null list throws ArgumentNullException.
            Documenti = new ReadOnlyCollection<DocumentoPronto>(documenti);
        }

        public string IdPreparazione { get; }
        public X509Certificate2 Certificato { get; }
        public AlgoritmoFirma Algoritmo { get; }
        public IReadOnlyList<DocumentoPronto> Documenti { get; }

        /// <summary>Le impronte dei documenti, in ordine.</summary>
        public IReadOnlyList<byte[]> Impronte =>
            Array.AsReadOnly(Documenti.Select(d => d.ImprontaDaFirmare).ToArray());

        internal SessioneFirma Sessione { get; }
    }
}
