/*
 * Runs the agent's HTTP conversation with the signing gateway and turns each step into an Esito
 * instead of an exception. ApriAsync sends the link code and puts the returned session token as a
 * Bearer header on an HttpClient that the session then owns until Dispose. LeggiRichiestaAsync
 * must succeed before PreparaAsync, because the names of the prepared documents come by position
 * from the Richiesta it sets. PreparaAsync sends the certificate, downloads each prepared PDF and
 * has VerificaRichiesta check everything offline. ConsegnaAsync or RifiutaAsync then closes the
 * flow. Every call goes through the static ChiamaAsync, which maps HTTP status to TipoEsito, and
 * Leggi, which turns JSON that is not part of the contract into Errore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Comune.Contratto;
using WelraRia.Agent.Nucleo.Diagnostica;
using WelraRia.Agent.Nucleo.Gateway;
using WelraRia.Agent.Nucleo.Testi;

namespace WelraRia.Agent.Nucleo.Firma
{
    /// <summary>Lo stato della richiesta letta: da firmare oppure già firmata.</summary>
    public enum StatoRichiestaLetta
    {
        DaFirmare,
        GiaFirmata,
    }

    /// <summary>Il tipo di firma che un certificato permette, dalla più debole alla più forte.</summary>
    public enum TipoCertificato
    {
        NonQualificato,
        Qualificato,
        QualificatoSuDispositivo,
    }

    /// <summary>Quanto serve alla sessione oltre al link e al gateway.</summary>
    public sealed class OpzioniSessione
    {
        /// <summary>
        /// May be null: the log extension methods skip writing when there is no log, and so does
        /// every call below.
        /// </summary>
        public IRegistroLocale Registro { get; set; }
    }

    /// <summary>Dove trovare l'agente aggiornato: la pagina di download, oppure il testo del pacchetto.</summary>
    public sealed class VersioniGateway
    {
        /// <summary>
        /// Built only by LeggiVersioniAsync.
        /// </summary>
        internal VersioniGateway(Uri paginaDownload, string testoPacchetto)
        {
            PaginaDownload = paginaDownload;
            TestoPacchetto = testoPacchetto;
        }

        /// <summary>
        /// Null when the gateway's value is not an absolute URI.
        /// </summary>
        public Uri PaginaDownload { get; }
        public string TestoPacchetto { get; }
    }

    /// <summary>La sessione con il gateway del link: apertura, lettura della richiesta, preparazione, consegna
    /// delle firme o rifiuto. Ogni passo dà un <see cref="Esito"/>; solo l'annullamento arriva come eccezione.</summary>
    public sealed class SessioneFirma : IDisposable
    {
        /// <summary>La versione di questo agente, quella dell'assembly.</summary>
        internal static readonly VersioneAgente Versione = DaAssembly(typeof(SessioneFirma).Assembly.GetName().Version);

        readonly HttpClient client;
        readonly LinkFirma link;
        readonly IRegistroLocale registro;

        /// <summary>
        /// Private: sessions exist only after ApriAsync has obtained a token.
        /// </summary>
        SessioneFirma(HttpClient client, LinkFirma link, IRegistroLocale registro)
        {
            this.client = client;
            this.link = link;
            this.registro = registro;
        }

        /// <summary>La richiesta, dopo che <see cref="LeggiRichiestaAsync"/> è riuscita.</summary>
        public RichiestaLetta Richiesta { get; private set; }

        /// <summary>Apre la sessione con il codice del link; le chiamate successive portano il token avuto.</summary>
        public static async Task<Esito<SessioneFirma>> ApriAsync(LinkFirma link, VoceGateway voce, OpzioniSessione opzioni,
            CancellationToken token)
        {
            // This client is disposed on every failed or cancelled path. Only on success does
            // ownership pass to the new session.
            var client = new HttpClient { BaseAddress = voce.Indirizzo };
            Esito<SessioneAgente> esito;
            try
            {
                // Uses the static ChiamaAsync because there is no session or token yet, so this
                // call carries no Authorization header.
                esito = Leggi<SessioneAgente>(await ChiamaAsync(client, opzioni?.Registro, HttpMethod.Post, "agente/sessioni",
                    JsonContratto.ScriviUtf8(new AperturaSessione { Codice = link.Codice }), token).ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation is rethrown after disposing, following the rule that only
                // cancellation leaves a step as an exception.
                client.Dispose();
                throw;
            }
            if (!esito.Riuscito)
            {
                client.Dispose();
                return new Esito<SessioneFirma>(esito);
            }
            // The token is set as a default header, so every later call from this session carries
            // it.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", esito.Valore.Sessione);
            return new Esito<SessioneFirma>(new SessioneFirma(client, link, opzioni?.Registro));
        }

        /// <summary>Legge la richiesta e la confronta con il link: versione minima (<see cref="TipoEsito.FirmaObsoleta"/>),
        /// documenti (<see cref="TipoEsito.Bloccato"/>), scadenza di una richiesta da firmare
        /// (<see cref="TipoEsito.TokenNonValido"/>), algoritmi ammessi (almeno uno noto).</summary>
        public async Task<Esito<RichiestaLetta>> LeggiRichiestaAsync(CancellationToken token)
        {
            var esito = Leggi<RichiestaAgente>(await ChiamaAsync(HttpMethod.Get, "agente/richiesta", null, token).ConfigureAwait(false));
            if (!esito.Riuscito) return new Esito<RichiestaLetta>(esito);
            var richiesta = esito.Valore;

            var minima = VersioneAgente.ProvaLeggi(richiesta.VersioneMinimaAgente);
            // A request that needs a newer agent stops here, before any document or other field is
            // checked.
            if (minima > Versione) return new Esito<RichiestaLetta>(Esito.Di(TipoEsito.FirmaObsoleta));

            // A missing list counts as empty, so ConfrontaOriginali still decides against the
            // link, for example on the number of documents.
            var documenti = richiesta.Documenti ?? new List<DocumentoOriginale>();
            try
            {
                VerificaRichiesta.ConfrontaOriginali(link, documenti.Select(d => new OriginaleDichiarato(d.Numero, d.Dimensione, d.Sha256)).ToList());
            }
            catch (FirmaBloccataException errore)
            {
                // ConfrontaOriginali reports a mismatch by throwing; Blocco logs it and turns it
                // into a Bloccato result.
                return Blocco<RichiestaLetta>(errore);
            }

            // Only the exact strings "daFirmare" and "firmata" are accepted; any other value gives
            // null and then Errore.
            var stato = richiesta.Stato == "daFirmare" ? StatoRichiestaLetta.DaFirmare
                : richiesta.Stato == "firmata" ? StatoRichiestaLetta.GiaFirmata : (StatoRichiestaLetta?)null;
            var scadenza = JsonContratto.ProvaLeggiData(richiesta.Scadenza);
            // Enum.IsDefined with a string matches names only, and case-sensitively. So
            // "EcdsaP256" is kept, while "ecdsap256" and "2" are dropped. "NonAmmesso" passes the
            // name check but is removed by the last filter.
            var algoritmi = (richiesta.Vincoli?.Algoritmi ?? new List<string>())
                .Where(nome => nome != null && Enum.IsDefined(typeof(AlgoritmoFirma), nome))
                .Select(nome => (AlgoritmoFirma)Enum.Parse(typeof(AlgoritmoFirma), nome))
                .Where(algoritmo => algoritmo != AlgoritmoFirma.NonAmmesso).ToList();
            if (stato == null || scadenza == null || algoritmi.Count == 0) return new Esito<RichiestaLetta>(Esito.Di(TipoEsito.Errore));
            // The deadline applies only to requests still to be signed; a request already signed
            // can be read after it. A deadline equal to the current time already counts as
            // expired.
            if (stato == StatoRichiestaLetta.DaFirmare && scadenza <= DateTimeOffset.UtcNow)
                return new Esito<RichiestaLetta>(Esito.Di(TipoEsito.TokenNonValido));

            // Display texts go through PerSchermo. The document order is kept, and PreparaAsync
            // relies on it.
            Richiesta = new RichiestaLetta(stato.Value, richiesta.Ente?.Codice, TestiAgente.PerSchermo(richiesta.Ente?.Denominazione),
                TestiAgente.PerSchermo(richiesta.Operatore?.Nome), scadenza.Value,
                documenti.Select(d => new DocumentoRichiesta(d.Numero, TestiAgente.PerSchermo(d.Nome), d.Dimensione)).ToList(),
                algoritmi, minima);
            return new Esito<RichiestaLetta>(Richiesta);
        }

        /// <summary>Fa preparare i documenti per il certificato, li scarica uno a uno (il progresso conta quelli
        /// scaricati) e li verifica offline contro il link.</summary>
        public async Task<Esito<PreparazioneVerificata>> PreparaAsync(X509Certificate2 certificato, IProgress<int> progresso,
            CancellationToken token)
        {
            // The certificate is sent as Base64 of its DER bytes.
            var esito = Leggi<PreparazioneAgente>(await ChiamaAsync(HttpMethod.Post, "agente/preparazioni",
                JsonContratto.ScriviUtf8(new RichiestaPreparazione { Certificato = Convert.ToBase64String(certificato.RawData) }),
                token).ConfigureAwait(false));
            if (!esito.Riuscito) return new Esito<PreparazioneVerificata>(esito);
            var preparazione = esito.Valore;

            var scaricati = new List<DocumentoDaVerificare>();
            // Downloads run one after another. The first failed download ends the step, and any
            // documents already downloaded are dropped.
            foreach (var documento in preparazione.Documenti ?? new List<DocumentoPreparato>())
            {
                // For example, "agente/preparazioni/<escaped id>/documenti/3".
                var pdf = await ChiamaAsync(HttpMethod.Get, Percorso(preparazione.IdPreparazione) + "/documenti/"
                    + documento.Numero.ToString(CultureInfo.InvariantCulture), null, token).ConfigureAwait(false);
                if (!pdf.Riuscito) return new Esito<PreparazioneVerificata>(pdf);
                scaricati.Add(new DocumentoDaVerificare(documento.Numero, documento.Dimensione, documento.ByteRange,
                    Base64(documento.Attributi), pdf.Valore));
                // Reports the running count (1, 2, 3…), not a percentage.
                progresso?.Report(scaricati.Count);
            }

            try
            {
                // Pairs each verified document with Richiesta.Documenti by index i, so Richiesta
                // must already be set and both lists must be in the same order.
                var pronti = VerificaRichiesta.VerificaPreparazione(link, scaricati, certificato)
                    .Select((d, i) => new DocumentoPronto(d.Numero, Richiesta.Documenti[i].Nome, d.Pdf, d.ImprontaDaFirmare)).ToList();
                // The result keeps a reference to this session so that ConsegnaAsync can be called
                // with it later.
                return new Esito<PreparazioneVerificata>(new PreparazioneVerificata(this, preparazione.IdPreparazione,
                    certificato, InfoCertificato.Da(certificato).Algoritmo, pronti));
            }
            catch (FirmaBloccataException errore)
            {
                return Blocco<PreparazioneVerificata>(errore);
            }
        }

        /// <summary>Consegna le firme grezze, nell'ordine dei documenti.</summary>
        public async Task<Esito> ConsegnaAsync(PreparazioneVerificata preparazione, IReadOnlyList<byte[]> firme,
            CancellationToken token) =>
            await ChiamaAsync(HttpMethod.Post, Percorso(preparazione.IdPreparazione) + "/firme",
                JsonContratto.ScriviUtf8(new ConsegnaFirme { Firme = firme.Select(Convert.ToBase64String).ToList() }),
                token).ConfigureAwait(false);

        /// <summary>
        /// Sends the reason for refusing the request, using the session token.
        /// </summary>
        public async Task<Esito> RifiutaAsync(string motivo, CancellationToken token) =>
            await ChiamaAsync(HttpMethod.Post, "agente/rifiuto", JsonContratto.ScriviUtf8(new RifiutoAgente { Motivo = motivo }),
                token).ConfigureAwait(false);

        /// <summary>Chiede al gateway dove trovare l'agente aggiornato; non serve una sessione.</summary>
        public static async Task<Esito<VersioniGateway>> LeggiVersioniAsync(VoceGateway voce, OpzioniSessione opzioni,
            CancellationToken token)
        {
            // This client has no token and is disposed when the method returns.
            using (var client = new HttpClient { BaseAddress = voce.Indirizzo })
            {
                var esito = Leggi<VersioniAgente>(await ChiamaAsync(client, opzioni?.Registro, HttpMethod.Get, "agente/versioni",
                    null, token).ConfigureAwait(false));
                if (!esito.Riuscito) return new Esito<VersioniGateway>(esito);
                // The result of TryCreate is ignored, so an invalid page leaves pagina null.
                Uri.TryCreate(esito.Valore.PaginaDownload, UriKind.Absolute, out var pagina);
                return new Esito<VersioniGateway>(new VersioniGateway(pagina, esito.Valore.Pacchetto));
            }
        }

        public void Dispose() => client.Dispose();

        Task<Esito<byte[]>> ChiamaAsync(HttpMethod metodo, string percorso, byte[] json, CancellationToken token) =>
            ChiamaAsync(client, registro, metodo, percorso, json, token);

        /// <summary>Una chiamata al gateway, con lo stato HTTP tradotto nel <see cref="TipoEsito"/> del protocollo.</summary>
        static async Task<Esito<byte[]>> ChiamaAsync(HttpClient client, IRegistroLocale registro, HttpMethod metodo,
            string percorso, byte[] json, CancellationToken token)
        {
            // The request is disposed after the call, together with its body.
            using (var richiesta = new HttpRequestMessage(metodo, percorso))
            {
                if (json != null)
                {
                    richiesta.Content = new ByteArrayContent(json);
                    // A body is sent only when there is JSON; GET calls pass null.
                    richiesta.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                }
                int stato;
                byte[] corpo;
                try
                {
                    // The status and body are copied out before the response is disposed.
                    using (var risposta = await client.SendAsync(richiesta, token).ConfigureAwait(false))
                    {
                        stato = (int)risposta.StatusCode;
                        corpo = await risposta.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception errore) when (errore is HttpRequestException || errore is IOException
                    || errore is OperationCanceledException && !token.IsCancellationRequested)
                {
                    // Reached for transport errors and for cancellations the caller did not ask
                    // for, such as an HttpClient timeout. A cancellation the caller asked for is
                    // not caught.
                    registro.Avviso("gateway", CampoLog.Eccezione(errore));
                    return new Esito<byte[]>(Esito.Di(TipoEsito.ErroreDiRete));
                }
                if (stato >= 200 && stato < 300) return new Esito<byte[]>(corpo);

                ErroreGateway dettaglio = null;
                // The error body is read on a best-effort basis; a body outside the contract
                // leaves dettaglio null.
                try { dettaglio = JsonContratto.Leggi<ErroreGateway>(corpo); } catch (FormatException) { }
                registro.Avviso("gateway", CampoLog.Numero("stato", stato), CampoLog.CodiceSign(dettaglio?.Codice));
                // For example, 503 gives ErroreDiRete, 410 gives TokenNonValido, 422 gives
                // NonAccettato, 426 gives FirmaObsoleta, and 400 or 403 give Errore.
                var tipo = stato >= 500 ? TipoEsito.ErroreDiRete
                    : stato == 401 || stato == 404 || stato == 410 ? TipoEsito.TokenNonValido
                    : stato == 422 ? TipoEsito.NonAccettato
                    : stato == 426 ? TipoEsito.FirmaObsoleta : TipoEsito.Errore;
                // The gateway's code becomes CodiceSign, and its message goes only into the
                // support details.
                return new Esito<byte[]>(Esito.Di(tipo, dettaglio?.Codice, dettaglio?.Messaggio));
            }
        }

        /// <summary>Il JSON di una risposta riuscita; uno che non è del contratto è un <see cref="TipoEsito.Errore"/>.</summary>
        static Esito<T> Leggi<T>(Esito<byte[]> risposta) where T : class
        {
            // A failed call passes its result through unchanged.
            if (!risposta.Riuscito) return new Esito<T>(risposta);
            try
            {
                return new Esito<T>(JsonContratto.Leggi<T>(risposta.Valore));
            }
            catch (FormatException)
            {
                return new Esito<T>(Esito.Di(TipoEsito.Errore));
            }
        }

        Esito<T> Blocco<T>(FirmaBloccataException errore)
        {
            // A block that is not tied to a document is logged with documento=0.
            registro.Errore("blocco", CampoLog.Motivo(errore.Motivo), CampoLog.Numero("documento", errore.Documento ?? 0));
            return new Esito<T>(Esito.DaBlocco(errore));
        }

        /// <summary>
        /// The id is escaped as a single path segment; a null id gives "agente/preparazioni/".
        /// </summary>
        static string Percorso(string idPreparazione) => "agente/preparazioni/" + Uri.EscapeDataString(idPreparazione ?? string.Empty);

        /// <summary>Attributi che non sono Base64 restano vuoti: la verifica li blocca.</summary>
        static byte[] Base64(string testo)
        {
            // A null text becomes an empty array, and text that is not Base64 becomes null.
            try { return Convert.FromBase64String(testo ?? string.Empty); } catch (FormatException) { return null; }
        }

        /// <summary>
        /// Build is -1 when the assembly version has only two parts, so it is clamped: 2.1 becomes
        /// 2.1.0.
        /// </summary>
        static VersioneAgente DaAssembly(Version versione) =>
            new VersioneAgente(versione.Major, versione.Minor, Math.Max(versione.Build, 0));
    }
}
