using System;
using System.Collections.Generic;

namespace WelraRia.Agent.Comune
{
    /// <summary>
    /// Documento preparato dal gateway e ancora da verificare: PDF, dimensione e
    /// ByteRange dichiarati e attributi firmati in DER.
    /// </summary>
    public sealed class DocumentoDaVerificare
    {
        /// <summary>
        /// The range list is copied, so later changes to the caller's list are not seen here. A
        /// null list becomes an empty one.
        /// </summary>
        public DocumentoDaVerificare(int numero, long dimensioneDichiarata, IReadOnlyList<long> byteRange,
            byte[] attributiDer, byte[] pdf)
        {
            Numero = numero;
            DimensioneDichiarata = dimensioneDichiarata;
            ByteRange = new System.Collections.ObjectModel.ReadOnlyCollection<long>(byteRange == null
                ? new List<long>() : new List<long>(byteRange));
            // Null arrays become empty ones. Non-null arrays are kept as given.
            AttributiDer = attributiDer ?? Array.Empty<byte>();
            Pdf = pdf ?? Array.Empty<byte>();
        }

        public int Numero { get; }
        public long DimensioneDichiarata { get; }
        public IReadOnlyList<long> ByteRange { get; }
        public byte[] AttributiDer { get; }
        public byte[] Pdf { get; }
    }
}
