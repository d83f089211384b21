using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using WelraRia.Agent.Comune;

namespace WelraRia.Agent.Nucleo.Firma
{
    /// <summary>Uno dei PDF della richiesta: nome e dimensione, utili a chi firma prima di prelevarlo davvero.</summary>
    public sealed class DocumentoRichiesta
    {
        internal DocumentoRichiesta(int numero, string nome, long dimensione)
        {
            Numero = numero;
            Nome = nome;
            Dimensione = dimensione;
        }

        public int Numero { get; }
        public string Nome { get; }
        public long Dimensione { get; }
    }

    /// <summary>La richiesta di firma così come è stata letta.</summary>
    public sealed class RichiestaLetta
    {
        internal RichiestaLetta(StatoRichiestaLetta stato, string codiceEnte, string denominazioneEnte,
            string operatore, DateTimeOffset scadenza, IList<DocumentoRichiesta> documenti,
            IList<AlgoritmoFirma> algoritmi, VersioneAgente versioneMinima)
        {
            Stato = stato;
            CodiceEnte = codiceEnte;
            DenominazioneEnte = denominazioneEnte;
            Operatore = operatore;
            Scadenza = scadenza;
            // ReadOnlyCollection wraps the list it is given instead of copying it.
            Documenti = new ReadOnlyCollection<DocumentoRichiesta>(documenti);
            AlgoritmiAmmessi = new ReadOnlyCollection<AlgoritmoFirma>(algoritmi);
            VersioneMinima = versioneMinima;
        }

        public StatoRichiestaLetta Stato { get; }

        public string CodiceEnte { get; }
        public string DenominazioneEnte { get; }
        public string Operatore { get; }

        public DateTimeOffset Scadenza { get; }
        public IReadOnlyList<DocumentoRichiesta> Documenti { get; }
        public IReadOnlyList<AlgoritmoFirma> AlgoritmiAmmessi { get; }
        public VersioneAgente VersioneMinima { get; }

        /// <summary>Se il certificato di chi firma ha un algoritmo che valga per questa richiesta.</summary>
        public bool AlgoritmoAmmesso(AlgoritmoFirma algoritmo) =>
            algoritmo != AlgoritmoFirma.NonAmmesso && AlgoritmiAmmessi.Contains(algoritmo);
    }

    /// <summary>Un certificato presentato a colpo d'occhio: titolare, emittente e codice fiscale insieme al tipo
    /// e al verdetto, che è quanto le pagine di scelta ne mostrano.</summary>
    public sealed class SceltaCertificato
    {
        SceltaCertificato(X509Certificate2 certificato, ValutazioneCertificato valutazione, bool algoritmoRichiesto,
            string titolare, string emittente, string codiceFiscale, DateTime validoFinoAl, TipoCertificato tipo,
            string testoAlgoritmo)
        {
            Certificato = certificato;
            Valutazione = valutazione;
            AlgoritmoRichiesto = algoritmoRichiesto;
            Titolare = titolare;
            Emittente = emittente;
            CodiceFiscale = codiceFiscale;
            ValidoFinoAl = validoFinoAl;
            Tipo = tipo;
            TestoAlgoritmo = testoAlgoritmo;
        }

        public X509Certificate2 Certificato { get; }

        /// <summary>Il responso delle regole della firma.</summary>
        public ValutazioneCertificato Valutazione { get; }

        /// <summary>Se la richiesta lo permette: senza richiesta da rispettare, sempre.</summary>
        public bool AlgoritmoRichiesto { get; }

        /// <summary>
        /// Both must hold: the rules accept the certificate and the request allows its algorithm.
        /// </summary>
        public bool Ammesso => Valutazione.Ammesso && AlgoritmoRichiesto;

        public string Titolare { get; }
        public string Emittente { get; }

        /// <summary>Il primo codice fiscale trovato nel certificato, se c'è.</summary>
        public string CodiceFiscale { get; }

        public DateTime ValidoFinoAl { get; }

        public TipoCertificato Tipo { get; }

        /// <summary>Il <see cref="Tipo"/> come testo, per mostrarlo.</summary>
        public string TestoTipo => Tipo == TipoCertificato.QualificatoSuDispositivo ? "qualificata su dispositivo sicuro"
            : Tipo == TipoCertificato.Qualificato ? "qualificata" : "non qualificata";

        /// <summary>L'algoritmo di questo certificato con quanto ha dietro (lunghezza della chiave, curva).</summary>
        public string TestoAlgoritmo { get; }

        /// <summary>Titolare ed emittente passano per <see cref="WelraRia.Agent.Nucleo.Testi.TestiAgente.PerSchermo"/>,
        /// perché ci portano dentro quello che un emittente malevolo vi avesse messo (a capo, codici di comando).</summary>
        public static SceltaCertificato Da(X509Certificate2 certificato, DateTime adessoUtc, RichiestaLetta richiesta = null)
        {
            if (certificato == null) throw new ArgumentNullException(nameof(certificato));
            var valutazione = RegoleCertificatoFirma.Valuta(certificato, adessoUtc);
            // Without a request, every algorithm passes here, even NonAmmesso; only Valutazione
            // can then reject it.
            var richiestaOk = richiesta == null || richiesta.AlgoritmoAmmesso(valutazione.Algoritmo);
            // QcSscd only counts for a qualified certificate. A non-qualified one stays
            // NonQualificato whatever QcSscd says.
            var tipo = !valutazione.Qualificato ? TipoCertificato.NonQualificato
                : valutazione.QcSscd ? TipoCertificato.QualificatoSuDispositivo : TipoCertificato.Qualificato;

            string codiceFiscale = null;
            int bitChiave = 0;
            // If the certificate details cannot be read, the choice is still built with no fiscal
            // code and 0 bits, so an RSA key then shows "RSA 0 bit".
            try
            {
                var info = InfoCertificato.Da(certificato);
                codiceFiscale = CodiceFiscaleCertificato.Estrai(info).FirstOrDefault();
                bitChiave = info.BitChiave;
            }
            catch (FirmaBloccataException) { }

            DateTime scadenza;
            // A NotAfter that cannot be read becomes MinValue, which the descending date sort puts
            // last within its rank and type.
            try { scadenza = certificato.NotAfter; } catch (System.Security.Cryptography.CryptographicException) { scadenza = DateTime.MinValue; }

            return new SceltaCertificato(certificato, valutazione, richiestaOk,
                Testi.TestiAgente.PerSchermo(Nome(certificato, false)), Testi.TestiAgente.PerSchermo(Nome(certificato, true)),
                codiceFiscale, scadenza, tipo, TestoDi(valutazione.Algoritmo, bitChiave));
        }

        /// <summary>Il riordino delle pagine di scelta: prima per rango, poi per tipo — qualificata su
        /// dispositivo sicuro, qualificata, non qualificata — e a parità di tipo la scadenza più lontana in su.</summary>
        /// <param name="rangoPresenza">Il primo criterio d'ordine, crescente; precede tipo e scadenza.</param>
        public static IReadOnlyList<T> Ordina<T>(IEnumerable<T> elementi, Func<T, SceltaCertificato> scelta,
            Func<T, int> rangoPresenza)
        {
            if (elementi == null) throw new ArgumentNullException(nameof(elementi));
            if (scelta == null) throw new ArgumentNullException(nameof(scelta));
            if (rangoPresenza == null) throw new ArgumentNullException(nameof(rangoPresenza));
            // OrderBy is stable, so full ties keep their input order. ToList runs the key
            // delegates once, here, not on every enumeration.
            return elementi.OrderBy(rangoPresenza)
                .ThenByDescending(e => (int)scelta(e).Tipo)
                .ThenByDescending(e => scelta(e).ValidoFinoAl).ToList().AsReadOnly();
        }

        static string Nome(X509Certificate2 certificato, bool emittente)
        {
            try
            {
                var nome = certificato.GetNameInfo(X509NameType.SimpleName, emittente);
                // A blank name is shown as a placeholder rather than as an empty cell.
                return string.IsNullOrWhiteSpace(nome) ? "(senza nome)" : nome;
            }
            catch (System.Security.Cryptography.CryptographicException) { return "(senza nome)"; }
        }

        static string TestoDi(AlgoritmoFirma algoritmo, int bit)
        {
            switch (algoritmo)
            {
                // Only RSA shows the key length; the ECDSA texts name a fixed curve and ignore
                // bit.
                case AlgoritmoFirma.RsaPkcs1Sha256: return "RSA " + bit.ToString(CultureInfo.InvariantCulture) + " bit";
                case AlgoritmoFirma.EcdsaP256: return "ECDSA P-256";
                case AlgoritmoFirma.EcdsaP384: return "ECDSA P-384";
                // This catches NonAmmesso and any value not listed above.
                default: return "non ammesso";
            }
        }
    }
}
