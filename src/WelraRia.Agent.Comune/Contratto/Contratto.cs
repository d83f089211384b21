using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace WelraRia.Agent.Comune.Contratto
{
    /// <summary>
    /// Lettura e scrittura del JSON di contratto con il DataContractJsonSerializer del
    /// framework, in UTF-8 senza BOM.
    /// </summary>
    public static class JsonContratto
    {
        /// <summary>
        /// The second argument makes invalid bytes and lone surrogates throw instead of becoming
        /// U+FFFD. Leggi(string) relies on that EncoderFallbackException.
        /// </summary>
        private static readonly UTF8Encoding Utf8SenzaBom = new UTF8Encoding(false, true);

        /// <summary>
        /// The timeout bounds matching. ProvaLeggiData also caps input at 40 characters before the
        /// regex runs.
        /// </summary>
        private static readonly Regex FormaData = new Regex(
            @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]{1,7})?(Z|[+-][0-9]{2}:[0-9]{2})\z",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

        /// <remarks>
        /// Un serializzatore per tipo, creato la prima volta che quel tipo serve.
        /// </remarks>
        private static class Serializzatore<T>
        {
            /// <summary>
            /// Each closed generic type is initialised once, on first use of that T, so one
            /// serializer per contract type is reused.
            /// </summary>
            public static readonly DataContractJsonSerializer Istanza = new DataContractJsonSerializer(typeof(T));
        }

        public static string Scrivi<T>(T valore) where T : class
        {
            // This decodes bytes just produced by the serializer.
            return Utf8SenzaBom.GetString(ScriviUtf8(valore));
        }

        public static byte[] ScriviUtf8<T>(T valore) where T : class
        {
            if (valore == null) throw new ArgumentNullException("valore");
            using (var flusso = new MemoryStream())
            {
                Serializzatore<T>.Istanza.WriteObject(flusso, valore);
                return flusso.ToArray();
            }
        }

        /// <remarks>
        /// Una forma sbagliata è un rifiuto del contratto e viene segnalata con
        /// <see cref="FormatException"/>.
        /// </remarks>
        public static T Leggi<T>(string json) where T : class
        {
            if (json == null) throw new ArgumentNullException("json");
            byte[] sorgente;
            try
            {
                // A string with a lone surrogate cannot be encoded and is reported like any other
                // malformed contract.
                sorgente = Utf8SenzaBom.GetBytes(json);
            }
            catch (EncoderFallbackException errore)
            {
                throw new FormatException("Il JSON non è un " + typeof(T).Name + " del contratto.", errore);
            }
            return Leggi<T>(sorgente);
        }

        public static T Leggi<T>(byte[] utf8) where T : class
        {
            if (utf8 == null) throw new ArgumentNullException("utf8");
            using (var flusso = new MemoryStream(utf8, false))
                return Leggi<T>(flusso);
        }

        public static T Leggi<T>(Stream flusso) where T : class
        {
            if (flusso == null) throw new ArgumentNullException("flusso");
            object valore;
            // Only these exception types are treated as a bad shape. Any other exception
            // propagates unchanged.
            try
            {
                valore = Serializzatore<T>.Istanza.ReadObject(flusso);
            }
            catch (Exception errore) when (errore is SerializationException || errore is XmlException
                || errore is InvalidCastException || errore is FormatException
                || errore is OverflowException || errore is DecoderFallbackException
                || errore is ArgumentException)
            {
                throw new FormatException("Il JSON non è un " + typeof(T).Name + " del contratto.", errore);
            }
            // A JSON null, or a result that is not a T, is rejected the same way as malformed
            // input.
            return (valore as T) ?? throw new FormatException("Il JSON non è un " + typeof(T).Name + " del contratto.");
        }

        public static string ScriviData(DateTimeOffset istante)
        {
            // The output is always UTC with seven fraction digits and Z, for example 14:00 at
            // +02:00 becomes 12:00:00.0000000Z. This form matches FormaData, so ProvaLeggiData
            // reads it back.
            return istante.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
        }

        /// <remarks>
        /// Accetta solo date ISO 8601 con fuso esplicito (Z oppure ±hh:mm), così lo stesso
        /// testo indica lo stesso istante su ogni PC; null per qualunque altra scrittura.
        /// </remarks>
        public static DateTimeOffset? ProvaLeggiData(string testo)
        {
            // The longest accepted form is 19 + 8 + 6 = 33 characters, so anything over 40 is
            // rejected before the regex runs.
            if (testo == null || testo.Length > 40 || !FormaData.IsMatch(testo)) return null;
            // TryParse still enforces ranges the regex does not, such as month 13 or hour 25,
            // which give null.
            return DateTimeOffset.TryParse(testo, CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var istante) ? istante : (DateTimeOffset?)null;
        }
    }

    /// <summary>
    /// Sessione aperta dal gateway e sua scadenza.
    /// </summary>
    [DataContract]
    public sealed class SessioneAgente
    {
        /// <summary>
        /// With EmitDefaultValue=false, null members are left out of the written JSON rather than
        /// written as null.
        /// </summary>
        [DataMember(Name = "sessione", EmitDefaultValue = false)]
        public string Sessione { get; set; }

        [DataMember(Name = "scadenza", EmitDefaultValue = false)]
        public string Scadenza { get; set; }
    }

    /// <summary>
    /// Richiesta di firma mandata dal gateway all'agente. Le date e la versione minima
    /// restano testi; la versione va letta con <see cref="VersioneAgente.ProvaLeggi"/>.
    /// </summary>
    [DataContract]
    public sealed class RichiestaAgente
    {
        [DataMember(Name = "stato", EmitDefaultValue = false)]
        public string Stato { get; set; }

        [DataMember(Name = "ente", EmitDefaultValue = false)]
        public EnteAgente Ente { get; set; }

        [DataMember(Name = "operatore", EmitDefaultValue = false)]
        public OperatoreAgente Operatore { get; set; }

        [DataMember(Name = "scadenza", EmitDefaultValue = false)]
        public string Scadenza { get; set; }

        [DataMember(Name = "documenti", EmitDefaultValue = false)]
        public List<DocumentoOriginale> Documenti { get; set; }

        [DataMember(Name = "vincoli", EmitDefaultValue = false)]
        public VincoliFirma Vincoli { get; set; }

        [DataMember(Name = "versioneMinimaAgente", EmitDefaultValue = false)]
        public string VersioneMinimaAgente { get; set; }
    }

    [DataContract]
    public sealed class EnteAgente
    {
        [DataMember(Name = "codice", EmitDefaultValue = false)]
        public string Codice { get; set; }

        [DataMember(Name = "denominazione", EmitDefaultValue = false)]
        public string Denominazione { get; set; }
    }

    [DataContract]
    public sealed class OperatoreAgente
    {
        [DataMember(Name = "nome", EmitDefaultValue = false)]
        public string Nome { get; set; }
    }

    /// <summary>
    /// Un documento della richiesta: numero, nome, dimensione e SHA-256 dell'originale.
    /// </summary>
    [DataContract]
    public sealed class DocumentoOriginale
    {
        /// <summary>
        /// Zero is omitted when writing, and an absent member reads back as 0.
        /// </summary>
        [DataMember(Name = "numero", EmitDefaultValue = false)]
        public int Numero { get; set; }

        [DataMember(Name = "nome", EmitDefaultValue = false)]
        public string Nome { get; set; }

        [DataMember(Name = "dimensione", EmitDefaultValue = false)]
        public long Dimensione { get; set; }

        [DataMember(Name = "sha256", EmitDefaultValue = false)]
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Vincoli della richiesta: gli algoritmi ammessi, coi nomi di <see cref="AlgoritmoFirma"/>.
    /// </summary>
    [DataContract]
    public sealed class VincoliFirma
    {
        [DataMember(Name = "algoritmi", EmitDefaultValue = false)]
        public List<string> Algoritmi { get; set; }
    }

    /// <summary>
    /// Apertura della sessione: il codice monouso del link.
    /// </summary>
    [DataContract]
    public sealed class AperturaSessione
    {
        [DataMember(Name = "codice", EmitDefaultValue = false)]
        public string Codice { get; set; }
    }

    /// <summary>
    /// Richiesta di preparazione: il certificato scelto, DER in Base64.
    /// </summary>
    [DataContract]
    public sealed class RichiestaPreparazione
    {
        [DataMember(Name = "certificato", EmitDefaultValue = false)]
        public string Certificato { get; set; }
    }

    /// <summary>
    /// Documenti preparati dal gateway per il certificato scelto.
    /// </summary>
    [DataContract]
    public sealed class PreparazioneAgente
    {
        [DataMember(Name = "idPreparazione", EmitDefaultValue = false)]
        public string IdPreparazione { get; set; }

        [DataMember(Name = "documenti", EmitDefaultValue = false)]
        public List<DocumentoPreparato> Documenti { get; set; }
    }

    /// <summary>
    /// Un documento preparato: dimensione, ByteRange e attributi firmati (SET DER in Base64).
    /// Il PDF si scarica a parte.
    /// </summary>
    [DataContract]
    public sealed class DocumentoPreparato
    {
        [DataMember(Name = "numero", EmitDefaultValue = false)]
        public int Numero { get; set; }

        [DataMember(Name = "dimensione", EmitDefaultValue = false)]
        public long Dimensione { get; set; }

        /// <summary>
        /// The four values are offset, length, offset, length, as checked in ControlloPreparato.
        /// </summary>
        [DataMember(Name = "byteRange", EmitDefaultValue = false)]
        public List<long> ByteRange { get; set; }

        [DataMember(Name = "attributi", EmitDefaultValue = false)]
        public string Attributi { get; set; }
    }

    /// <summary>
    /// Le firme grezze in Base64, nell'ordine dei documenti.
    /// </summary>
    [DataContract]
    public sealed class ConsegnaFirme
    {
        [DataMember(Name = "firme", EmitDefaultValue = false)]
        public List<string> Firme { get; set; }
    }

    /// <summary>
    /// Rifiuto della richiesta col suo motivo.
    /// </summary>
    [DataContract]
    public sealed class RifiutoAgente
    {
        [DataMember(Name = "motivo", EmitDefaultValue = false)]
        public string Motivo { get; set; }
    }

    /// <summary>
    /// Dove scaricare l'agente aggiornato: la pagina oppure il testo del pacchetto.
    /// </summary>
    [DataContract]
    public sealed class VersioniAgente
    {
        [DataMember(Name = "paginaDownload", EmitDefaultValue = false)]
        public string PaginaDownload { get; set; }

        [DataMember(Name = "pacchetto", EmitDefaultValue = false)]
        public string Pacchetto { get; set; }
    }

    /// <summary>
    /// Corpo di una risposta d'errore del gateway.
    /// </summary>
    [DataContract]
    public sealed class ErroreGateway
    {
        [DataMember(Name = "codice", EmitDefaultValue = false)]
        public string Codice { get; set; }

        [DataMember(Name = "messaggio", EmitDefaultValue = false)]
        public string Messaggio { get; set; }
    }
}
