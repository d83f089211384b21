using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraRia.Agent.Nucleo.Diagnostica;
using WelraRia.Agent.Nucleo.Firma;
using WelraRia.Agent.Windows;

namespace WelraRia.Agent.Interfaccia
{
    /// <summary>Finestra unica dell'interazione di firma: caricamento, richiesta, documenti, esito.</summary>
#pragma warning disable CA1303
    internal sealed class FinestraFirma : Form, IVistaFirma
    {
        private const int MarchioLogico = 48;

        private readonly ControlloreFirma controllore;
        private readonly IRegistroLocale registro;
        private readonly Annunci annunci;
        private readonly System.Windows.Forms.Timer orologio;

        private readonly PictureBox marchio;
        private readonly Panel contenuto;
        private readonly Label stato;
        private readonly TableLayoutPanel paginaAttesa;
        private readonly Label attesaTitolo;
        private readonly Label attesaTesto;
        private readonly ProgressBar attesaBarra;
        private readonly FlowLayoutPanel attesaComandi;
        private readonly PulsanteWelraRia attesaRiprova;
        private readonly PulsanteWelraRia attesaCambia;
        private readonly TableLayoutPanel paginaRichiesta;
        private readonly Label richiestaEnte;
        private readonly Label richiestaOperatore;
        private readonly Label richiestaScadenza;
        private readonly TableLayoutPanel richiestaDocumenti;
        private readonly TableLayoutPanel richiestaCertificati;
        private readonly Label richiestaNonDisponibili;
        private readonly Label richiestaNessuno;
        private readonly PulsanteWelraRia richiestaContinua;
        private readonly PulsanteWelraRia richiestaAggiorna;
        private readonly PulsanteWelraRia richiestaRifiuta;
        private readonly TableLayoutPanel paginaPronti;
        private readonly Label prontiCertificato;
        private readonly TableLayoutPanel prontiDocumenti;
        private readonly CasellaWelraRia prontiControllati;
        private readonly PulsanteWelraRia prontiFirma;
        private readonly PulsanteWelraRia prontiCambia;
        private readonly PulsanteWelraRia prontiRifiuta;
        private readonly TableLayoutPanel paginaEsito;
        private readonly PictureBox esitoIcona;
        private readonly Label esitoTitolo;
        private readonly Label esitoTesto;
        private readonly Label esitoEtichettaDettagli;
        private readonly TextBox esitoDettagli;
        private readonly PulsanteWelraRia esitoCopia;
        private readonly PulsanteWelraRia esitoDownload;
        private readonly Label esitoEtichettaPacchetto;
        private readonly TextBox esitoPacchetto;
        private readonly FlowLayoutPanel areaComandi;
        private readonly PulsanteWelraRia chiudi;

        private readonly Dictionary<TableLayoutPanel, Control> comandiDiPagina = new();
        private TableLayoutPanel? paginaCorrente;
        private PreparazioneVerificata? prontiMostrata;
        private Uri? paginaDownload;
        private bool avvisoScadenzaDato;
        private bool chiusuraInCorso;

        public FinestraFirma(PartenzaFirma partenza, IRegistroLocale registro)
        {
            this.registro = registro;
            controllore = new ControlloreFirma(partenza, registro);

            SuspendLayout();
            Text = "WelraRia Agent";
            AccessibleName = "WelraRia Agent";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(640, 600);
            MinimumSize = new Size(420, 400);
            KeyPreview = false;
            Icon = IconaAgente.IconaFinestra();

            TableLayoutPanel radice = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Margin = Padding.Empty
            };
            radice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            radice.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            radice.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            radice.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            TableLayoutPanel intestazione = Tema.Con(new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(16, 10, 16, 10),
                Margin = Padding.Empty
            }, RuoloTema.Intestazione);
            intestazione.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            intestazione.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            intestazione.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            intestazione.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            marchio = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.AutoSize,
                AccessibleRole = AccessibleRole.Graphic,
                AccessibleName = "Marchio WelraRia",
                Margin = new Padding(0, 0, 12, 0)
            };
            intestazione.Controls.Add(marchio, 0, 0);
            intestazione.SetRowSpan(marchio, 2);
            Label titolo = Costruzione.Etichetta("WelraRia Agent", RuoloTema.Titolo);
            Tema.Con(titolo, RuoloTema.Intestazione);
            intestazione.Controls.Add(titolo, 1, 0);
            intestazione.Controls.Add(
                Tema.Con(Costruzione.Etichetta("Firma digitale con chiavetta o smart card", RuoloTema.Normale), RuoloTema.Intestazione), 1, 1);

            contenuto = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
            areaComandi = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = Padding.Empty,
                AccessibleName = "Comandi",
                AccessibleRole = AccessibleRole.Grouping
            };

            // Pagina iniziale: caricamento e riprova.
            paginaAttesa = Costruzione.Pagina("Collegamento al server di firma");
            attesaTitolo = Costruzione.Aggiungi(paginaAttesa, Costruzione.Etichetta("Avvio di WelraRia Agent", RuoloTema.Titolo));
            attesaTesto = Costruzione.Aggiungi(paginaAttesa, Costruzione.Etichetta(string.Empty, RuoloTema.Normale));
            attesaBarra = Costruzione.Aggiungi(paginaAttesa, new ProgressBar
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Height = 20,
                Margin = new Padding(0, 8, 0, 8),
                AccessibleName = "Avanzamento",
                Style = ProgressBarStyle.Marquee
            });
            attesaComandi = ComandiDi(paginaAttesa);
            attesaRiprova = new PulsanteWelraRia("Riprova", principale: true);
            attesaCambia = new PulsanteWelraRia("Cambia certificato", principale: false);
            attesaRiprova.Click += (_, _) => Esegui(controllore.RiprovaAsync);
            attesaCambia.Click += (_, _) => Esegui(() => { controllore.CambiaCertificato(); return Task.CompletedTask; });
            attesaComandi.Controls.Add(attesaRiprova);
            attesaComandi.Controls.Add(attesaCambia);
            attesaComandi.Visible = false;

            // Pagina della richiesta di firma.
            paginaRichiesta = Costruzione.Pagina("Richiesta di firma");
            richiestaEnte = Costruzione.Aggiungi(paginaRichiesta, Costruzione.Etichetta(string.Empty, RuoloTema.Titolo));
            richiestaOperatore = Costruzione.Aggiungi(paginaRichiesta, Costruzione.Etichetta(string.Empty, RuoloTema.Normale));
            richiestaScadenza = Costruzione.Aggiungi(paginaRichiesta, Costruzione.Etichetta(string.Empty, RuoloTema.Sezione));
            Costruzione.Aggiungi(paginaRichiesta, Costruzione.Etichetta("Documenti da firmare", RuoloTema.Sezione));
            richiestaDocumenti = Costruzione.Aggiungi(paginaRichiesta, Costruzione.Riquadro("Documenti da firmare", RuoloTema.Normale));
            Costruzione.Aggiungi(paginaRichiesta, Costruzione.Etichetta("Certificato di firma", RuoloTema.Sezione));
            richiestaCertificati = Costruzione.Aggiungi(paginaRichiesta, Costruzione.Riquadro("Certificati disponibili", RuoloTema.Superficie));
            richiestaCertificati.Padding = new Padding(8);
            richiestaNessuno = Costruzione.Aggiungi(paginaRichiesta, Costruzione.Etichetta(
                "Nessun certificato disponibile per la firma. Inserisci la chiavetta o la smart card e premi Aggiorna.", RuoloTema.Avviso));
            richiestaNonDisponibili = Costruzione.Aggiungi(paginaRichiesta, Costruzione.Etichetta(string.Empty, RuoloTema.Secondario));
            Costruzione.Aggiungi(paginaRichiesta, Costruzione.Etichetta(
                "Il PIN lo chiede Windows o il programma del lettore, mai WelraRia Agent. Alcune carte lo chiedono per ogni documento.",
                RuoloTema.Secondario));
            Control richiestaComandi = ComandiDi(paginaRichiesta);
            richiestaContinua = new PulsanteWelraRia("Continua", principale: true);
            richiestaAggiorna = new PulsanteWelraRia("Aggiorna (F5)", principale: false);
            richiestaRifiuta = new PulsanteWelraRia("Rifiuta…", principale: false);
            richiestaContinua.Click += (_, _) => Continua();
            richiestaAggiorna.Click += (_, _) => Aggiorna();
            richiestaRifiuta.Click += (_, _) => Rifiuta(richiestaRifiuta);
            richiestaComandi.Controls.Add(richiestaContinua);
            richiestaComandi.Controls.Add(richiestaAggiorna);
            richiestaComandi.Controls.Add(richiestaRifiuta);

            // Pagina di controllo e conferma della firma.
            paginaPronti = Costruzione.Pagina("Documenti pronti per la firma");
            Costruzione.Aggiungi(paginaPronti, Costruzione.Etichetta("Documenti pronti per la firma", RuoloTema.Titolo));
            prontiCertificato = Costruzione.Aggiungi(paginaPronti, Costruzione.Etichetta(string.Empty, RuoloTema.Sezione));
            Costruzione.Aggiungi(paginaPronti, Costruzione.Etichetta(
                "Puoi aprire ciascun documento per controllarlo: si apre una copia in sola lettura, quella che verrà firmata.",
                RuoloTema.Secondario));
            Costruzione.Aggiungi(paginaPronti, Costruzione.Etichetta(
                "Il lettore PDF può segnalare \"firma non valida\": è il campo della firma ancora vuoto, normale prima della firma. Dopo la firma il documento risulterà firmato correttamente.",
                RuoloTema.Secondario));
            prontiDocumenti = Costruzione.Aggiungi(paginaPronti, Costruzione.Riquadro("Documenti da firmare", RuoloTema.Superficie));
            prontiDocumenti.Padding = new Padding(8);
            prontiControllati = Costruzione.Aggiungi(paginaPronti, new CasellaWelraRia("Ho controllato i documenti da firmare"));
            Costruzione.Aggiungi(paginaPronti, Costruzione.Etichetta(
                "Il PIN lo chiede Windows o il programma del lettore, mai WelraRia Agent. Alcune carte lo chiedono per ogni documento.",
                RuoloTema.Secondario));
            Control prontiComandi = ComandiDi(paginaPronti);
            prontiFirma = new PulsanteWelraRia(TestiInterfaccia.FirmaDocumenti(1), principale: true) { Enabled = false };
            prontiCambia = new PulsanteWelraRia("Cambia certificato", principale: false);
            prontiRifiuta = new PulsanteWelraRia("Rifiuta…", principale: false);
            prontiFirma.Click += (_, _) => Firma();
            prontiControllati.CheckedChanged += (_, _) => prontiFirma.Enabled = prontiControllati.Checked && !controllore.Occupato;
            prontiCambia.Click += (_, _) => Esegui(() => { controllore.CambiaCertificato(); return Task.CompletedTask; });
            prontiRifiuta.Click += (_, _) => Rifiuta(prontiRifiuta);
            prontiComandi.Controls.Add(prontiFirma);
            prontiComandi.Controls.Add(prontiCambia);
            prontiComandi.Controls.Add(prontiRifiuta);

            // Pagina dell'esito finale.
            paginaEsito = Costruzione.Pagina("Esito");
            FlowLayoutPanel intestazioneEsito = new()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(0, 0, 0, 8)
            };
            esitoIcona = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.AutoSize,
                AccessibleRole = AccessibleRole.Graphic,
                Margin = new Padding(0, 0, 10, 0)
            };
            esitoTitolo = Costruzione.Etichetta(string.Empty, RuoloTema.Titolo);
            esitoTitolo.Anchor = AnchorStyles.Left;
            intestazioneEsito.Controls.Add(esitoIcona);
            intestazioneEsito.Controls.Add(esitoTitolo);
            Costruzione.Aggiungi(paginaEsito, intestazioneEsito);
            esitoTesto = Costruzione.Aggiungi(paginaEsito, Costruzione.Etichetta(string.Empty, RuoloTema.Normale));
            esitoEtichettaPacchetto = Costruzione.Aggiungi(paginaEsito,
                Costruzione.Etichetta("Indirizzo del pacchetto di aggiornamento (da copiare):", RuoloTema.Sezione));
            esitoPacchetto = Costruzione.Aggiungi(paginaEsito, new TextBox
            {
                ReadOnly = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AccessibleName = "Indirizzo del pacchetto di aggiornamento (da copiare):",
                Margin = new Padding(0, 0, 0, 8)
            });
            esitoEtichettaDettagli = Costruzione.Aggiungi(paginaEsito,
                Costruzione.Etichetta("Dettagli per l'assistenza", RuoloTema.Sezione));
            esitoDettagli = Costruzione.Aggiungi(paginaEsito, new TextBox
            {
                ReadOnly = true,
                Multiline = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Height = 100,
                AccessibleName = "Dettagli per l'assistenza",
                Margin = new Padding(0, 0, 0, 4)
            });
            Control esitoComandi = ComandiDi(paginaEsito);
            esitoCopia = new PulsanteWelraRia("Copia i dettagli", principale: false);
            esitoDownload = new PulsanteWelraRia("Apri la pagina di download", principale: false);
            esitoCopia.Click += (_, _) => CopiaDettagli();
            esitoDownload.Click += (_, _) => ApriDownload();
            esitoComandi.Controls.Add(esitoDownload);
            esitoComandi.Controls.Add(esitoCopia);

            contenuto.Controls.Add(paginaAttesa);
            contenuto.Controls.Add(paginaRichiesta);
            contenuto.Controls.Add(paginaPronti);
            contenuto.Controls.Add(paginaEsito);

            stato = Costruzione.Etichetta(string.Empty, RuoloTema.Normale);
            stato.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            stato.Margin = new Padding(16, 6, 16, 6);
            stato.Visible = false;
            annunci = new Annunci(this, stato);

            TableLayoutPanel menu = new()
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(16, 4, 16, 12)
            };
            menu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            menu.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            menu.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            chiudi = new PulsanteWelraRia("Chiudi", principale: false);
            chiudi.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            chiudi.Click += (_, _) => Close();
            menu.Controls.Add(areaComandi, 0, 0);
            menu.Controls.Add(chiudi, 1, 0);

            radice.Controls.Add(intestazione, 0, 0);
            radice.Controls.Add(contenuto, 0, 1);
            radice.Controls.Add(stato, 0, 2);
            radice.Controls.Add(menu, 0, 3);
            Controls.Add(radice);
            ResumeLayout(performLayout: true);

            orologio = new System.Windows.Forms.Timer { Interval = 15000 };
            orologio.Tick += (_, _) => ControllaScadenza();

            controllore.Collega(this);
            AggiornaMarchio();
            Tema.Applica(this);
            Tema.Cambiato += TemaCambiato;
            MostraPagina(paginaAttesa, null, null);
        }

        public void MostraAttesa(string titolo, string testo, int fatti, int totale)
        {
            if (Chiusa) return;

            bool nuova = paginaCorrente != paginaAttesa || attesaTitolo.Text != titolo;
            Costruzione.ImpostaTesto(attesaTitolo, titolo);
            paginaAttesa.AccessibleName = titolo;
            attesaComandi.Visible = false;
            attesaBarra.Visible = true;
            ImpostaBarra(fatti, totale);
            Costruzione.ImpostaTesto(attesaTesto, testo);
            Stato(null, RuoloTema.Normale);
            chiudi.Enabled = controllore.Fase != FaseFirma.Firma;
            MostraPagina(paginaAttesa, chiudi.Enabled ? chiudi : null, nuova ? titolo + ". " + testo : testo);
        }

        public void AggiornaAttesa(string testo, int fatti, int totale)
        {
            if (Chiusa) return;

            ImpostaBarra(fatti, totale);
            Costruzione.ImpostaTesto(attesaTesto, testo);
            annunci.Stato(testo);
            paginaAttesa.Update();
            stato.Update();
        }

        public void MostraRiprova(string titolo, string messaggio, string pulsante, bool cambiaCertificato)
        {
            if (Chiusa) return;

            Costruzione.ImpostaTesto(attesaTitolo, titolo);
            paginaAttesa.AccessibleName = titolo;
            Costruzione.ImpostaTesto(attesaTesto, string.Empty);
            attesaBarra.Visible = false;
            attesaRiprova.Text = pulsante;
            attesaRiprova.AccessibleName = pulsante;
            attesaCambia.Visible = cambiaCertificato;
            attesaComandi.Visible = true;
            chiudi.Enabled = true;
            MostraPagina(paginaAttesa, attesaRiprova, null);
            Stato(TestiInterfaccia.Errore(messaggio), RuoloTema.Errore);
        }

        public void MostraRichiesta(RichiestaLetta richiesta, CertificatiDisponibili certificati, string? errore)
        {
            if (Chiusa) return;

            Costruzione.ImpostaTesto(richiestaEnte, TestiInterfaccia.FirmaPer(richiesta.DenominazioneEnte));
            paginaRichiesta.AccessibleName = richiestaEnte.Text;
            Costruzione.ImpostaTesto(richiestaOperatore, TestiInterfaccia.RichiestaPer(richiesta.Operatore));
            Costruzione.ImpostaTesto(richiestaScadenza, TestiInterfaccia.DaFirmareEntro(richiesta.Scadenza));

            Costruzione.Svuota(richiestaDocumenti);
            foreach (DocumentoRichiesta documento in richiesta.Documenti)
            {
                Label riga = Costruzione.Etichetta(
                    TestiInterfaccia.Documento(documento.Numero, documento.Nome, documento.Dimensione), RuoloTema.Normale);
                Costruzione.Aggiungi(richiestaDocumenti, riga);
                Tema.ScalaNuovo(riga, this);
            }

            Costruzione.Svuota(richiestaCertificati);
            SceltaWelraRia? primo = null;
            foreach (VoceCertificato voce in certificati.Voci)
            {
                SceltaWelraRia scelta = new(voce.Testo) { Tag = voce, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                Costruzione.Aggiungi(richiestaCertificati, scelta);
                Tema.ScalaNuovo(scelta, this);
                primo ??= scelta;
            }
            if (certificati.Voci.Count == 1 && primo is not null)
            {
                primo.Checked = true;
            }

            richiestaCertificati.Visible = certificati.Voci.Count > 0;
            richiestaNessuno.Visible = certificati.Voci.Count == 0;
            richiestaNonDisponibili.Visible = certificati.NonDisponibili > 0;
            Costruzione.ImpostaTesto(richiestaNonDisponibili, TestiInterfaccia.NonDisponibili(certificati.NonDisponibili));
            richiestaContinua.Enabled = certificati.Voci.Count > 0;
            richiestaAggiorna.Enabled = true;
            richiestaRifiuta.Enabled = true;
            chiudi.Enabled = true;

            paginaRichiesta.Enabled = true;
            Tema.Applica(paginaRichiesta);
            orologio.Start();
            Control focus = primo ?? (Control)richiestaAggiorna;
            MostraPagina(paginaRichiesta, focus, paginaRichiesta.AccessibleName + ". " + richiestaScadenza.Text);
            Stato(errore, errore is null ? RuoloTema.Normale : RuoloTema.Errore);
            ControllaScadenza();
        }

        public void MostraPronti(PreparazioneVerificata preparazione, string? errore)
        {
            if (Chiusa) return;

            if (!ReferenceEquals(preparazione, prontiMostrata))
            {
                prontiMostrata = preparazione;
                prontiControllati.Checked = false;
                Costruzione.Svuota(prontiDocumenti);
                foreach (DocumentoPronto documento in preparazione.Documenti)
                {
                    Costruzione.Aggiungi(prontiDocumenti, RigaDocumento(documento));
                }
                string testoFirma = TestiInterfaccia.FirmaDocumenti(preparazione.Documenti.Count);
                prontiFirma.Text = testoFirma;
                prontiFirma.AccessibleName = testoFirma;
                SceltaCertificato scelta = SceltaCertificato.Da(preparazione.Certificato, DateTime.UtcNow, controllore.Richiesta);
                Costruzione.ImpostaTesto(prontiCertificato, TestiInterfaccia.CertificatoScelto(scelta.Titolare, scelta.TestoTipo));
                Tema.Applica(paginaPronti);
            }
            paginaPronti.Enabled = true;
            prontiFirma.Enabled = prontiControllati.Checked;
            chiudi.Enabled = true;
            Control? focus = prontiDocumenti.Controls.Count > 0
                ? PrimoPulsante(prontiDocumenti)
                : prontiControllati;
            MostraPagina(paginaPronti, focus ?? prontiControllati, "Documenti pronti per la firma");
            Stato(errore, errore is null ? RuoloTema.Normale : RuoloTema.Errore);
        }

        public void MostraEsito(EsitoFinale esito)
        {
            if (Chiusa) return;

            orologio.Stop();
            (string titolo, string testo, Icon icona) = esito.Tipo switch
            {
                TipoEsitoFinale.Firmata => (
                    "Documenti firmati",
                    "Le firme sono state registrate. Puoi chiudere questa finestra e tornare all'applicazione.",
                    SystemIcons.Information),
                TipoEsitoFinale.GiaFirmata => (
                    "Richiesta già firmata",
                    "Questa richiesta risulta già firmata. Puoi chiudere questa finestra.",
                    SystemIcons.Information),
                TipoEsitoFinale.Rifiutata => (
                    "Firma rifiutata",
                    "Il rifiuto è stato registrato. Puoi chiudere questa finestra e tornare all'applicazione.",
                    SystemIcons.Information),
                TipoEsitoFinale.Obsoleto => (
                    "Aggiornamento necessario",
                    esito.Esito?.Messaggio ?? string.Empty,
                    SystemIcons.Warning),
                TipoEsitoFinale.NonPiuValido => (
                    "Collegamento non più valido",
                    esito.Esito?.Messaggio ?? string.Empty,
                    SystemIcons.Error),
                TipoEsitoFinale.Bloccata => (
                    "Firma bloccata",
                    esito.Esito?.Messaggio ?? string.Empty,
                    SystemIcons.Error),
                _ => (
                    "Firma non completata",
                    esito.Esito?.Messaggio ?? string.Empty,
                    SystemIcons.Error)
            };

            Costruzione.ImpostaTesto(esitoTitolo, titolo);
            Costruzione.ImpostaTesto(esitoTesto, testo);
            Tema.Con(esitoTitolo, esito.Tipo == TipoEsitoFinale.Rifiutata ? RuoloTema.Titolo
                : esito.Riuscito ? RuoloTema.Riuscito : RuoloTema.Rifiutato);
            Image? vecchiaIcona = esitoIcona.Image;
            esitoIcona.Image = Costruzione.IconaDiSistema(icona, this);
            esitoIcona.AccessibleName = esito.Riuscito ? "Riuscito" : esito.Tipo == TipoEsitoFinale.Obsoleto ? "Avviso" : "Errore";
            vecchiaIcona?.Dispose();

            bool mostraDettagli = esito.Esito is not null;
            esitoEtichettaDettagli.Visible = mostraDettagli;
            esitoDettagli.Visible = mostraDettagli;
            esitoCopia.Visible = mostraDettagli;
            esitoDettagli.Text = esito.Esito?.DettagliAssistenza ?? string.Empty;
            esitoDownload.Visible = false;
            esitoEtichettaPacchetto.Visible = false;
            esitoPacchetto.Visible = false;
            paginaEsito.AccessibleName = titolo;
            chiudi.Enabled = true;
            Tema.Applica(paginaEsito);
            MostraPagina(paginaEsito, chiudi, titolo + ". " + testo);
            AcceptButton = chiudi;
            CancelButton = chiudi;
            Stato(null, RuoloTema.Normale);

            if (esito.Tipo == TipoEsitoFinale.Obsoleto)
            {
                Esegui(MostraVersioniAsync);
            }
        }

        public void Stato(string? testo, RuoloTema ruolo)
        {
            if (Chiusa) return;

            Tema.Con(stato, ruolo);
            Tema.Applica(stato);
            annunci.Stato(testo);
        }

        public void Attiva()
        {
            if (Chiusa) return;

            MessaggiTraIstanze.PortaInPrimoPiano(this);
            Update();
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            try
            {
                await controllore.AvviaAsync().ConfigureAwait(true);
            }
            catch (Exception errore) when (Interrotta(errore))
            {
                // La finestra è stata chiusa durante la partenza.
            }
        }

#if !MONO
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            AggiornaMarchio();
        }
#endif

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F5 && ReferenceEquals(paginaCorrente, paginaRichiesta)
                && richiestaAggiorna.Enabled && !controllore.Occupato)
            {
                Aggiorna();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void WndProc(ref Message m)
        {
            if (MessaggiTraIstanze.Riconosci(ref m, out RichiestaSecondaIstanza richiesta))
            {
                if (richiesta == RichiestaSecondaIstanza.NuovoLink && controllore.Fase == FaseFirma.Concluso)
                {
                    // La firma è conclusa: un nuovo link vale per una nuova scelta.
                    BeginInvoke(new Action(Close));
                    return;
                }
                MessaggiTraIstanze.PortaInPrimoPiano(this);
                if (richiesta == RichiestaSecondaIstanza.NuovoLink)
                {
                    RegistroLocaleEstensioni.Avviso(registro, "secondo-link", CampoLog.Enumerato("fase", controllore.Fase));
                    Stato(TestiInterfaccia.Avviso(
                        "È stato aperto un altro collegamento di firma: è stato ignorato. Completa o chiudi questa firma, poi riaprilo dall'applicazione."),
                        RuoloTema.Avviso);
                }
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel) return;

            switch (e.CloseReason)
            {
                case CloseReason.ApplicationExitCall:
                case CloseReason.TaskManagerClosing:
                case CloseReason.WindowsShutDown:
                    chiusuraInCorso = true;
                    return;
            }
            switch (controllore.Fase)
            {
                case FaseFirma.Firma:
                    // La firma dei file è il passo con più effetti collaterali: niente
                    // chiusura a metà operazione.
                    e.Cancel = true;
                    return;
                case FaseFirma.Consegna when controllore.Occupato:
                    if (MessageBox.Show(this,
                        "L'invio delle firme è in corso. Se chiudi ora, la firma potrebbe non essere registrata.\n\nChiudere comunque?",
                        "WelraRia Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        e.Cancel = true;
                        return;
                    }
                    break;
            }
            chiusuraInCorso = true;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            chiusuraInCorso = true;
            orologio.Stop();
            orologio.Dispose();
            Tema.Cambiato -= TemaCambiato;
            RegistroLocaleEstensioni.Informazione(registro, "chiusura", CampoLog.Enumerato("fase", controllore.Fase));
            controllore.Dispose();
            marchio.Image?.Dispose();
            esitoIcona.Image?.Dispose();
            base.OnFormClosed(e);
        }

        private bool Chiusa => chiusuraInCorso || IsDisposed || Disposing;

        #region Controlli di pagina

        private void Continua()
        {
            VoceCertificato? voce = null;
            foreach (Control riga in richiestaCertificati.Controls)
            {
                if (riga is SceltaWelraRia scelta && scelta.Checked)
                {
                    voce = scelta.Tag as VoceCertificato;
                }
            }
            if (voce is null)
            {
                Stato(TestiInterfaccia.Errore("Scegli un certificato dall'elenco."), RuoloTema.Errore);
                (richiestaCertificati.Controls.Count > 0 ? richiestaCertificati.Controls[0] : richiestaAggiorna).Focus();
                return;
            }
            VoceCertificato scelto = voce;
            paginaRichiesta.Enabled = false;
            Esegui(() => controllore.ContinuaAsync(scelto));
        }

        private void Aggiorna()
        {
            paginaRichiesta.Enabled = false;
            Stato("Ricerca dei certificati…", RuoloTema.Normale);
            UseWaitCursor = true;
            Update();
            try
            {
                controllore.AggiornaCertificati(null);
            }
            finally
            {
                UseWaitCursor = false;
                paginaRichiesta.Enabled = true;
            }
        }

        private void Firma()
        {
            if (!prontiControllati.Checked) return;

            paginaPronti.Enabled = false;
            chiudi.Enabled = false;
            Esegui(controllore.FirmaAsync);
        }

        private void Rifiuta(Control origine)
        {
            string? motivo;
            using (FinestraRifiuto finestra = new())
            {
                if (finestra.ShowDialog(this) != DialogResult.OK)
                {
                    origine.Focus();
                    return;
                }
                motivo = finestra.Motivo;
            }
            TableLayoutPanel? pagina = paginaCorrente;
            if (pagina is not null) pagina.Enabled = false;
            Esegui(async () =>
            {
                await controllore.RifiutaAsync(motivo).ConfigureAwait(true);
                if (!Chiusa && controllore.Fase != FaseFirma.Concluso && pagina is not null)
                {
                    pagina.Enabled = true;
                    origine.Focus();
                }
            });
        }

        private void ApriDocumento(int numero, Control origine)
        {
            string? errore = controllore.ApriDocumento(numero);
            Stato(errore is null ? null : TestiInterfaccia.Errore(errore), errore is null ? RuoloTema.Normale : RuoloTema.Errore);
            origine.Focus();
        }

        private void CopiaDettagli()
        {
            try
            {
                Clipboard.SetText(esitoDettagli.Text);
                Stato("Dettagli copiati negli appunti.", RuoloTema.Normale);
            }
            catch (ExternalException)
            {
                esitoDettagli.Focus();
                esitoDettagli.SelectAll();
            }
        }

        private void ApriDownload()
        {
            Uri? pagina = paginaDownload;
            if (pagina is null || pagina.Scheme != Uri.UriSchemeHttps) return;
            try
            {
#if MONO
                // Mono non passa un indirizzo a xdg-open con la shell: lo si avvia senza attenderlo.
                using Process? processo = Process.Start(new ProcessStartInfo("xdg-open", "\"" + pagina.AbsoluteUri + "\"") { UseShellExecute = false });
#else
                using Process? processo = Process.Start(new ProcessStartInfo(pagina.AbsoluteUri) { UseShellExecute = true });
#endif
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            {
                RegistroLocaleEstensioni.Avviso(registro, "download", CampoLog.Eccezione(e));
            }
        }

        #endregion

        #region Asincronia

        private async Task MostraVersioniAsync()
        {
            VersioniGateway? versioni = await controllore.LeggiVersioniAsync().ConfigureAwait(true);
            if (versioni is null || Chiusa || !ReferenceEquals(paginaCorrente, paginaEsito)) return;

            if (versioni.PaginaDownload is not null)
            {
                paginaDownload = versioni.PaginaDownload;
                esitoDownload.Visible = true;
                return;
            }
            if (!string.IsNullOrEmpty(versioni.TestoPacchetto))
            {
                esitoPacchetto.Text = versioni.TestoPacchetto;
                esitoEtichettaPacchetto.Visible = true;
                esitoPacchetto.Visible = true;
            }
        }

        private async void Esegui(Func<Task> azione)
        {
            try
            {
                await azione().ConfigureAwait(true);
            }
            catch (Exception e) when (Interrotta(e))
            {
                // La finestra è stata chiusa (dall'utente o da un'altra istanza).
            }
        }

        private bool Interrotta(Exception e) => Chiusa && e is OperationCanceledException or ObjectDisposedException;

        #endregion

        #region Composizione

        private TableLayoutPanel RigaDocumento(DocumentoPronto documento)
        {
            TableLayoutPanel riga = new()
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 2, 0, 2)
            };
            riga.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            riga.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            riga.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label nome = Costruzione.Etichetta(TestiInterfaccia.Documento(documento.Numero, documento.Nome, documento.Dimensione), RuoloTema.Normale);
            nome.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            PulsanteWelraRia apri = new(TestiInterfaccia.ApriDocumento(documento.Numero), principale: false);
            apri.Anchor = AnchorStyles.Right;
            apri.AccessibleDescription = documento.Nome;
            int numero = documento.Numero;
            apri.Click += (_, _) => ApriDocumento(numero, apri);
            riga.Controls.Add(nome, 0, 0);
            riga.Controls.Add(apri, 1, 0);
            Tema.ScalaNuovo(riga, this);
            return riga;
        }

        private static Control? PrimoPulsante(Control contenitore)
        {
            foreach (Control riga in contenitore.Controls)
            {
                if (riga is PulsanteWelraRia) return riga;
                Control? nelle = PrimoPulsante(riga);
                if (nelle is not null) return nelle;
            }
            return null;
        }

        private FlowLayoutPanel ComandiDi(TableLayoutPanel pagina)
        {
            FlowLayoutPanel comandi = Costruzione.RigaPulsanti("Comandi");
            comandi.Margin = Padding.Empty;

            // Un contenitore per pagina: i comandi sono sempre visibili nell'area in
            // basso, anche con il contenuto scorso all'inizio.
            FlowLayoutPanel contenitore = new()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = Padding.Empty,
                Visible = false,
                AccessibleName = pagina.AccessibleName,
                AccessibleRole = AccessibleRole.Grouping
            };
            contenitore.Controls.Add(comandi);
            areaComandi.Controls.Add(contenitore);
            comandiDiPagina[pagina] = contenitore;
            pagina.EnabledChanged += (_, _) => contenitore.Enabled = pagina.Enabled;
            return comandi;
        }

        private void MostraPagina(TableLayoutPanel pagina, Control? focus, string? annuncio)
        {
            contenuto.SuspendLayout();
            foreach (Control altra in contenuto.Controls)
            {
                if (!ReferenceEquals(altra, pagina)) altra.Visible = false;
            }
            pagina.Visible = true;
            pagina.Enabled = !controllore.Occupato;
            contenuto.ResumeLayout(performLayout: true);

            areaComandi.SuspendLayout();
            foreach (KeyValuePair<TableLayoutPanel, Control> coppia in comandiDiPagina)
            {
                coppia.Value.Visible = ReferenceEquals(coppia.Key, pagina);
                coppia.Value.Enabled = coppia.Key.Enabled;
            }
            areaComandi.ResumeLayout(performLayout: true);
            contenuto.AutoScrollPosition = Point.Empty;

            if (!ReferenceEquals(paginaCorrente, pagina))
            {
                AcceptButton = null;
            }
            paginaCorrente = pagina;
            if (focus is not null && focus.CanFocus)
            {
                focus.Focus();
            }
            else if (chiudi.Enabled)
            {
                chiudi.Focus();
            }
            if (!string.IsNullOrEmpty(annuncio)) annunci.Pagina(annuncio);
        }

        private void ImpostaBarra(int fatti, int totale)
        {
            if (totale <= 0)
            {
                attesaBarra.Style = ProgressBarStyle.Marquee;
                return;
            }
            attesaBarra.Style = ProgressBarStyle.Blocks;
            attesaBarra.Maximum = totale;
            attesaBarra.Value = Math.Max(0, Math.Min(fatti, totale));
        }

        private void ControllaScadenza()
        {
            RichiestaLetta? richiesta = controllore.Richiesta;
            if (richiesta is null || avvisoScadenzaDato || Chiusa
                || controllore.Fase is not (FaseFirma.Richiesta or FaseFirma.Pronti))
            {
                return;
            }
            TimeSpan mancante = richiesta.Scadenza - DateTimeOffset.UtcNow;
            if (mancante <= TimeSpan.FromMinutes(2d) && mancante > TimeSpan.Zero)
            {
                avvisoScadenzaDato = true;
                Stato(TestiInterfaccia.Avviso("Mancano meno di 2 minuti alla scadenza della richiesta di firma."), RuoloTema.Avviso);
            }
        }

        private void AggiornaMarchio()
        {
            Image? vecchio = marchio.Image;
#if !MONO
            int lato = LogicalToDeviceUnits(MarchioLogico);
#else
            int lato = MarchioLogico;
#endif
            marchio.Image = IconaAgente.Immagine(lato);
            vecchio?.Dispose();
        }

        private void TemaCambiato(object? sender, EventArgs e)
        {
            if (Chiusa) return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Tema.Applica(this)));
                return;
            }
            Tema.Applica(this);
        }

        #endregion
    }
}
