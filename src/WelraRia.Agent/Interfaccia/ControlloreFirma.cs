/*
 * Drives a signing flow step by step: it opens a session with the gateway, reads the request,
 * loads certificates, has the server prepare documents for the chosen certificate, signs them
 * locally through Windows, and delivers the signatures, or sends a refusal instead. Each network
 * step sets the phase, shows a waiting screen, marks the controller busy through a disposable
 * guard while it awaits, logs the outcome, and then branches. Success moves to the next step, a
 * network error stores a retry delegate and shows a retry screen, and other outcomes end the flow
 * through DaEsito. The session, certificate set, preparation, pending signatures and retry
 * delegate are shared between steps and reset when the user goes back. Collega must run before any
 * step that touches the view, and Dispose cancels pending calls and releases what the controller
 * owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Firma;
using WelraRia.Agent.Nucleo.Diagnostica;
using WelraRia.Agent.Nucleo.Firma;
using WelraRia.Agent.Nucleo.Gateway;
using WelraRia.Agent.Nucleo.Locale;
using WelraRia.Agent.Windows;

namespace WelraRia.Agent.Interfaccia
{
    /// <summary>
    /// Collega la procedura della finestra alla sessione di firma.
    ///
    /// Sta fra la vista, che disegna e raccoglie scelte, e la sessione in
    /// `Nucleo.Firma`, che parla con il gateway e prepara le firme: questo
    /// controllore mette i passi in sequenza. Mentre un'operazione di rete è
    /// in corso, i comandi della vista vengono ignorati.
    /// </summary>
    internal sealed class ControlloreFirma : IDisposable
    {
        /// <summary>
        /// Start data: a non-null Errore ends the flow at once in AvviaAsync, while Link and
        /// Gateway feed session opening and the version query.
        /// </summary>
        private readonly PartenzaFirma partenza;
        private readonly IRegistroLocale registro;
        /// <summary>
        /// One source supplies the token for every network call, so a single Cancel in Dispose
        /// reaches whichever step is awaiting.
        /// </summary>
        private readonly CancellationTokenSource annullamento = new CancellationTokenSource();

        private IVistaFirma vista;
        private SessioneFirma sessione;
        /// <summary>
        /// Owned by the controller: AggiornaCertificati replaces it and disposes the old set, and
        /// Dispose releases the last one.
        /// </summary>
        private CertificatiDisponibili certificati;
        /// <summary>
        /// Set only when PreparaAsync returns Ok with a value, and cleared whenever the user goes
        /// back to certificate choice, so FirmaAsync and ApriDocumento only ever use the latest
        /// verified preparation.
        /// </summary>
        private PreparazioneVerificata preparazione;
        /// <summary>
        /// Kept from signing until delivery ends with Ok or NonAccettato, so a network retry of
        /// ConsegnaAsync resends the same signatures without signing again.
        /// </summary>
        private IReadOnlyList<byte[]> firmeDaInviare;
        /// <summary>
        /// Created on the first document opening and reused for later ones until Dispose.
        /// </summary>
        private CartellaTemporanea temporanei;

        /// <summary>
        /// The step that last failed with a network error; Concludi, CambiaCertificato and
        /// RiprovaAsync clear it, so it never outlives the screen that offered the retry.
        /// </summary>
        private Func<Task> ripeti;
        /// <summary>
        /// Makes Dispose run its releases only once.
        /// </summary>
        private bool liberato;

        /// <summary>Un'operazione di rete è in corso: la vista non deve inviare comandi.</summary>
        public bool Occupato { get; private set; }

        /// <summary>
        /// Read by the progress callback in ContinuaAsync to drop reports that arrive after the
        /// phase has changed.
        /// </summary>
        public FaseFirma Fase { get; private set; }

        /// <summary>La richiesta letta, se la sessione si è aperta.</summary>
        public RichiestaLetta Richiesta
        {
            // Null until ApriSessioneAsync has stored a session, which several public methods use
            // as their "not started yet" check.
            get { return sessione == null ? null : sessione.Richiesta; }
        }

        public ControlloreFirma(PartenzaFirma partenza, IRegistroLocale registro)
        {
            this.partenza = partenza;
            this.registro = registro;
        }

        public void Collega(IVistaFirma vistaFirma)
        {
            vista = vistaFirma;
        }

        private CancellationToken Token
        {
            get { return annullamento.Token; }
        }

        private IVistaFirma Vista
        {
            // Every step that draws goes through this, so calling them before Collega throws
            // instead of failing on a null view.
            get { return vista ?? throw new InvalidOperationException("Vista non collegata."); }
        }

        /// <summary>Avvia la procedura: collegamento, poi richiesta, poi certificati.</summary>
        public async Task AvviaAsync()
        {
            // A failed start skips the network entirely and shows the final screen mapped from
            // that error.
            if (partenza.Errore != null)
            {
                Concludi(DaEsito(partenza.Errore));
                return;
            }

            await ApriSessioneAsync();
        }

        /// <summary>Ripete l'ultimo passo rimasto in sospeso, da un errore di rete.</summary>
        public async Task RiprovaAsync()
        {
            // The delegate is taken and cleared before the busy check, so repeated clicks run a
            // stored step at most once; a step that fails again stores a fresh one.
            Func<Task> ultimo = ripeti;
            ripeti = null;
            if (ultimo != null && !Occupato)
            {
                await ultimo();
            }
        }

        // ---------------------------------------------------------------
        // Fasi
        // ---------------------------------------------------------------

        private async Task ApriSessioneAsync()
        {
            LinkFirma link = partenza.Link;
            VoceGateway voce = partenza.Gateway;

            Fase = FaseFirma.Collegamento;
            Vista.MostraAttesa(
                "Collegamento al server di firma",
                "Collegamento al server di firma in corso…",
                0,
                0);

            Esito<SessioneFirma> esito;
            // The using block clears the busy flag even if the awaited call throws, so the view
            // does not stay locked.
            using (Occupa())
            {
                // Options are built per call and carry only the local log.
                esito = await SessioneFirma.ApriAsync(link, voce, Opzioni(), Token);
            }

            RegistroLocaleEstensioni.Informazione(
                registro,
                "sessione",
                CampoLog.Enumerato("esito", esito.Tipo),
                CampoLog.CodiceSign(esito.CodiceSign));

            // Success needs both Riuscito and a value; anything else falls through to the
            // network-error or final branches.
            if (esito.Riuscito && esito.Valore != null)
            {
                sessione = esito.Valore;
                await LeggiRichiestaAsync();
                return;
            }

            if (esito.Tipo == TipoEsito.ErroreDiRete)
            {
                // The retry reopens the session from scratch rather than resuming a partial one.
                ripeti = () => ApriSessioneAsync();
                Vista.MostraRiprova("Collegamento al server di firma", esito.Messaggio, "Riprova", false);
                return;
            }

            Concludi(DaEsito(esito));
        }

        private async Task LeggiRichiestaAsync()
        {
            // Local copy taken before the await, so the call uses the session that was current
            // when the step began.
            SessioneFirma sessioneCorrente = sessione;

            Fase = FaseFirma.Collegamento;
            Vista.MostraAttesa(
                "Collegamento al server di firma",
                "Lettura della richiesta di firma…",
                0,
                0);

            Esito<RichiestaLetta> esito;
            using (Occupa())
            {
                esito = await sessioneCorrente.LeggiRichiestaAsync(Token);
            }

            RegistroLocaleEstensioni.Informazione(
                registro,
                "richiesta",
                CampoLog.Enumerato("esito", esito.Tipo),
                CampoLog.CodiceSign(esito.CodiceSign));

            if (esito.Riuscito && esito.Valore != null)
            {
                // An already signed request ends the flow without loading any certificate.
                if (esito.Valore.Stato == StatoRichiestaLetta.GiaFirmata)
                {
                    Concludi(new EsitoFinale(TipoEsitoFinale.GiaFirmata, null));
                    return;
                }

                Vista.MostraAttesa("Collegamento al server di firma", "Ricerca dei certificati…", 0, 0);
                // Runs after the busy guard is disposed; inside it, the Occupato check in
                // AggiornaCertificati would return without loading anything.
                AggiornaCertificati();
                return;
            }

            if (esito.Tipo == TipoEsito.ErroreDiRete)
            {
                ripeti = () => LeggiRichiestaAsync();
                Vista.MostraRiprova("Collegamento al server di firma", esito.Messaggio, "Riprova", false);
                return;
            }

            Concludi(DaEsito(esito));
        }

        /// <summary>
        /// Ricarica i certificati e torna alla schermata di richiesta.
        /// </summary>
        public void AggiornaCertificati(string messaggio = null)
        {
            RichiestaLetta letta = Richiesta;
            // Ignored before a request has been read or while a network call is pending.
            if (letta == null || Occupato)
            {
                return;
            }

            preparazione = null;
            firmeDaInviare = null;
            CertificatiDisponibili precedenti = certificati;
            // The new set is loaded before the previous one is disposed, so the field never holds
            // a released set.
            certificati = CertificatiDisponibili.Carica(letta, registro);
            precedenti?.Dispose();

            Fase = FaseFirma.Richiesta;
            Vista.MostraRichiesta(letta, certificati, messaggio);
        }

        public async Task ContinuaAsync(VoceCertificato voce)
        {
            // The entry must belong to the current certificate set; an entry from a set already
            // replaced, as in a stale retry, is ignored.
            if (Occupato || sessione == null || certificati == null || !certificati.Voci.Contains(voce))
            {
                return;
            }

            // Document count used as the progress maximum, 0 when no request was read.
            int totale = sessione.Richiesta == null ? 0 : sessione.Richiesta.Documenti.Count;

            Fase = FaseFirma.Preparazione;
            preparazione = null;
            firmeDaInviare = null;
            Vista.MostraAttesa(
                "Preparazione dei documenti",
                "Il server prepara i documenti; WelraRia Agent li scarica e li controlla…",
                0,
                totale);

            // Progress<T> posts reports to the synchronization context captured here, so the view
            // is updated on the thread that started the step.
            var progresso = new Progress<int>(fatti =>
            {
                if (Fase == FaseFirma.Preparazione)
                {
                    Vista.AggiornaAttesa(TestiInterfaccia.Scaricati(fatti, totale), fatti, totale);
                }
            });

            Esito<PreparazioneVerificata> risposta;
            using (Occupa())
            {
                var cronometro = System.Diagnostics.Stopwatch.StartNew();
                risposta = await sessione.PreparaAsync(voce.Proposto.Certificato, progresso, Token);
                RegistroLocaleEstensioni.Informazione(
                    registro,
                    "preparazione",
                    CampoLog.Enumerato("esito", risposta.Tipo),
                    CampoLog.Durata(cronometro.Elapsed));
            }

            switch (risposta.Tipo)
            {
                // Ok without a value does not match here and falls to default, ending as a generic
                // error.
                case TipoEsito.Ok when risposta.Valore != null:
                    preparazione = risposta.Valore;
                    Fase = FaseFirma.Pronti;
                    Vista.MostraPronti(preparazione, null);
                    break;

                // The session stays open: only the certificate list is reloaded, with the refusal
                // message shown above it.
                case TipoEsito.NonAccettato:
                    AggiornaCertificati(
                        TestiInterfaccia.Errore(
                            "Il server non accetta questo certificato: scegline un altro."));
                    break;

                case TipoEsito.ErroreDiRete:
                    // The retry reuses the same entry, and ContinuaAsync checks again that it
                    // still belongs to the current set.
                    ripeti = () => ContinuaAsync(voce);
                    Vista.MostraRiprova(
                        "Preparazione dei documenti",
                        risposta.Messaggio,
                        "Riprova",
                        true);
                    break;

                default:
                    Concludi(DaEsito(risposta));
                    break;
            }
        }

        /// <summary>
        /// Torna alla scelta del certificato senza aprire un'altra sessione.
        /// </summary>
        public void CambiaCertificato()
        {
            RichiestaLetta letta = Richiesta;
            if (Occupato || letta == null || certificati == null)
            {
                return;
            }

            // Clears the preparation, pending signatures and retry but keeps the session and the
            // loaded certificates, so no reload or new request read happens.
            preparazione = null;
            firmeDaInviare = null;
            ripeti = null;
            Fase = FaseFirma.Richiesta;
            Vista.MostraRichiesta(letta, certificati, null);
        }

        /// <summary>
        /// Mostra una copia del documento nel lettore PDF del sistema.
        ///
        /// Restituisce il messaggio da mostrare se l'apertura non riesce,
        /// altrimenti <c>null</c>.
        /// </summary>
        public string ApriDocumento(int numero)
        {
            // Only documents of the current preparation can be opened; an unknown number or no
            // preparation returns null, the same result as a successful opening.
            DocumentoPronto documento = preparazione?.Documenti.FirstOrDefault(d => d.Numero == numero);
            if (documento == null)
            {
                return null;
            }

            string percorso;
            try
            {
                if (temporanei == null)
                {
                    temporanei = CartellaTemporanea.Crea(registro);
                }
                percorso = temporanei.ScriviDocumento(documento);
            }
            catch (Exception errore) when (
                errore is System.IO.IOException || errore is UnauthorizedAccessException ||
                errore is System.Security.SecurityException || errore is ArgumentException ||
                errore is NotSupportedException)
            {
                RegistroLocaleEstensioni.Errore(
                    registro,
                    "documento.apri",
                    CampoLog.Locale(Nucleo.Testi.CodiceLocale.PdfAperturaNonRiuscita),
                    CampoLog.Eccezione(errore));
                return Nucleo.Testi.TestiAgente.PerLocale(Nucleo.Testi.CodiceLocale.PdfAperturaNonRiuscita);
            }

            EsitoApertura esito = VisualizzatorePdf.Apri(percorso, out int codiceWindows);
            RegistroLocaleEstensioni.Informazione(
                registro,
                "documento.apri",
                CampoLog.Numero("documento", numero),
                CampoLog.Enumerato("esito", esito),
                CampoLog.HResult(codiceWindows));

            // Aperto gives null, NessunLettore gives the no-reader text, and any other result
            // gives the generic failure text.
            return esito == EsitoApertura.Aperto
                ? null
                : esito == EsitoApertura.NessunLettore
                    ? Nucleo.Testi.TestiAgente.PerLocale(Nucleo.Testi.CodiceLocale.PdfAperturaSenzaLettore)
                    : Nucleo.Testi.TestiAgente.PerLocale(Nucleo.Testi.CodiceLocale.PdfAperturaNonRiuscita);
        }

        public async Task FirmaAsync()
        {
            // Snapshot of the preparation so the whole signing uses one object even if the field
            // changes.
            PreparazioneVerificata pronta = preparazione;
            if (Occupato || sessione == null || pronta == null)
            {
                return;
            }

            int totale = pronta.Documenti.Count;
            Fase = FaseFirma.Firma;

            RisultatoFirma risultato;
            // The busy guard covers the waiting screen and the whole local signing, so no view
            // command runs while Windows asks for the PIN.
            using (Occupa())
            {
                Vista.MostraAttesa(
                    "Firma in corso",
                    "Segui le richieste di Windows per il PIN. " +
                        "Non chiudere la finestra e non togliere la carta.",
                    0,
                    totale);
                Vista.Attiva();

                var cronometro = System.Diagnostics.Stopwatch.StartNew();
                var tempi = new TempiDocumenti(registro, totale);

                try
                {
                    // Called without await, so signing blocks the calling thread until every
                    // document is done or an exception stops it.
                    risultato = FirmatarioWindows.Firma(
                        pronta.Certificato,
                        pronta.Impronte,
                        Vista.Handle,
                        FirmatarioWindows.ContestoPredefinito(totale),
                        ModalitaChiave.PreferisciCng,
                        indice =>
                        {
                            tempi.PrimaDelDocumento(indice);
                            // The index is zero-based: with 3 documents the first callback shows
                            // document 1 of 3 with progress 0.
                            Vista.AggiornaAttesa(TestiInterfaccia.FirmaDelDocumento(indice + 1, totale), indice, totale);
                        });
                }
                catch (ErroreCarta errore)
                {
                    RegistroLocaleEstensioni.Errore(
                        registro,
                        "firma.carta",
                        CampoLog.Enumerato("carta", errore.Codice),
                        CampoLog.HResult(errore.CodiceWindows),
                        CampoLog.Numero("documento", errore.Documento ?? 0),
                        CampoLog.Durata(cronometro.Elapsed));
                    // La carta ha finito: la pagina mostrata deve restare usabile.
                    Occupato = false;
                    // The preparation is kept, so the user can sign again from the ready screen
                    // without asking the server to prepare again.
                    Fase = FaseFirma.Pronti;
                    Vista.MostraPronti(pronta, TestiInterfaccia.Errore(errore.MessaggioUtente));
                    return;
                }
                catch (FirmaBloccataException errore)
                {
                    RegistroLocaleEstensioni.Errore(registro, "firma.carta", CampoLog.Motivo(errore.Motivo));
                    // A blocked signing is turned into a blocked Esito and ends the flow through
                    // the same mapping as server outcomes.
                    Occupato = false;
                    Concludi(DaEsito(Esito.DaBlocco(errore)));
                    return;
                }

                RegistroLocaleEstensioni.Informazione(
                    registro,
                    "firma.carta",
                    CampoLog.Numero("documenti", totale),
                    CampoLog.Booleano("cng", risultato.Cng),
                    CampoLog.Provider(risultato.Provider),
                    CampoLog.Durata(cronometro.Elapsed));
            }

            // Stored before delivery so a network retry of ConsegnaAsync can resend them.
            firmeDaInviare = risultato.Firme;
            await ConsegnaAsync();
        }

        /// <summary>
        /// Invia le firme al server.
        /// </summary>
        private async Task ConsegnaAsync()
        {
            PreparazioneVerificata pronta = preparazione;
            IReadOnlyList<byte[]> firme = firmeDaInviare;
            // A delivery or retry after the preparation or signatures were cleared does nothing.
            if (sessione == null || pronta == null || firme == null)
            {
                return;
            }

            Fase = FaseFirma.Consegna;
            Vista.MostraAttesa("Firma in corso", "Invio delle firme al server…", 0, 0);

            Esito esito;
            using (Occupa())
            {
                var cronometro = System.Diagnostics.Stopwatch.StartNew();
                esito = await sessione.ConsegnaAsync(pronta, firme, Token);
                RegistroLocaleEstensioni.Informazione(
                    registro,
                    "consegna",
                    CampoLog.Enumerato("esito", esito.Tipo),
                    CampoLog.CodiceSign(esito.CodiceSign),
                    CampoLog.IdPreparazione(pronta.IdPreparazione),
                    CampoLog.Durata(cronometro.Elapsed));
            }

            switch (esito.Tipo)
            {
                case TipoEsito.Ok:
                    // Le firme non servono più.
                    firmeDaInviare = null;
                    Concludi(new EsitoFinale(TipoEsitoFinale.Firmata, null));
                    break;

                case TipoEsito.ErroreDiRete:
                    // The retry resends the stored signatures against the same preparation.
                    ripeti = () => ConsegnaAsync();
                    Vista.MostraRiprova(
                        "Firma in corso",
                        esito.Messaggio,
                        "Invia di nuovo",
                        false);
                    break;

                case TipoEsito.NonAccettato:
                    // Nessun documento è stato firmato: si può ripartire dalla
                    // schermata documenti.
                    firmeDaInviare = null;
                    Fase = FaseFirma.Pronti;
                    Vista.MostraPronti(
                        pronta,
                        TestiInterfaccia.Errore(
                            esito.Messaggio + " Nessun documento è stato firmato: puoi riprovare."));
                    break;

                default:
                    Concludi(DaEsito(esito));
                    break;
            }
        }

        public async Task RifiutaAsync(string motivo)
        {
            SessioneFirma sessioneCorrente = sessione;
            if (Occupato || sessioneCorrente == null)
            {
                return;
            }

            // Kept so that a recoverable failure puts the phase back and the current screen stays
            // usable.
            FaseFirma precedente = Fase;
            Fase = FaseFirma.Rifiuto;

            Esito esito;
            using (Occupa())
            {
                Vista.Stato("Invio del rifiuto al server…", RuoloTema.Normale);
                esito = await sessioneCorrente.RifiutaAsync(motivo, Token);
                RegistroLocaleEstensioni.Informazione(
                    registro,
                    "rifiuto",
                    CampoLog.Enumerato("esito", esito.Tipo),
                    CampoLog.CodiceSign(esito.CodiceSign));
            }

            if (esito.Riuscito)
            {
                Concludi(new EsitoFinale(TipoEsitoFinale.Rifiutata, null));
                return;
            }

            // Neither case stores a retry; the status line shows the message and the user can send
            // the refusal again.
            if (esito.Tipo == TipoEsito.ErroreDiRete ||
                esito.Tipo == TipoEsito.NonAccettato)
            {
                Fase = precedente;
                Vista.Stato(TestiInterfaccia.Errore(esito.Messaggio), RuoloTema.Errore);
                return;
            }

            Concludi(DaEsito(esito));
        }

        /// <summary>
        /// Legge le versioni del gateway.
        ///
        /// In caso di errore o di annullamento restituisce <c>null</c>.
        /// </summary>
        public async Task<VersioniGateway> LeggiVersioniAsync()
        {
            // Without a gateway entry no network call is made.
            if (partenza.Gateway == null)
            {
                return null;
            }

            try
            {
                Esito<VersioniGateway> esito = await SessioneFirma.LeggiVersioniAsync(
                    partenza.Gateway,
                    Opzioni(),
                    Token);
                return esito.Riuscito ? esito.Valore : null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        // ---------------------------------------------------------------
        // Utilità
        // ---------------------------------------------------------------

        private void Concludi(EsitoFinale esito)
        {
            // Clearing the retry here means no step can be resumed once the final screen is shown.
            ripeti = null;
            Fase = FaseFirma.Concluso;
            RegistroLocaleEstensioni.Informazione(
                registro,
                "esito",
                CampoLog.Enumerato("finale", esito.Tipo));
            Vista.MostraEsito(esito);
        }

        /// <summary>
        /// Maps a step outcome to a final result while keeping the original outcome: TokenNonValido
        /// becomes NonPiuValido, and any type not listed, including Ok and ErroreDiRete, becomes
        /// Errore.
        /// </summary>
        private static EsitoFinale DaEsito(Esito esito)
        {
            switch (esito.Tipo)
            {
                case TipoEsito.FirmaObsoleta:
                    return new EsitoFinale(TipoEsitoFinale.Obsoleto, esito);
                case TipoEsito.TokenNonValido:
                    return new EsitoFinale(TipoEsitoFinale.NonPiuValido, esito);
                case TipoEsito.Bloccato:
                    return new EsitoFinale(TipoEsitoFinale.Bloccata, esito);
                default:
                    return new EsitoFinale(TipoEsitoFinale.Errore, esito);
            }
        }

        private OpzioniSessione Opzioni()
        {
            return new OpzioniSessione { Registro = registro };
        }

        private Occupazione Occupa()
        {
            // The flag is a plain bool, not a count: disposing any guard clears it, whatever other
            // guard is open.
            Occupato = true;
            return new Occupazione(this);
        }

        private readonly struct Occupazione : IDisposable
        {
            private readonly ControlloreFirma controllore;

            public Occupazione(ControlloreFirma controllore)
            {
                this.controllore = controllore;
            }

            public void Dispose()
            {
                controllore.Occupato = false;
            }
        }

        public void Dispose()
        {
            // Repeated calls return here, so nothing is cancelled or disposed twice.
            if (liberato)
            {
                return;
            }
            liberato = true;

            // Cancelling comes first so pending awaits see cancellation before their session is
            // released; the token source itself is disposed last.
            annullamento.Cancel();
            sessione?.Dispose();
            temporanei?.Dispose();
            certificati?.Dispose();
            annullamento.Dispose();
        }
    }
}
