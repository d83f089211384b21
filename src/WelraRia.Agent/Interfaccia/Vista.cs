using System;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Nucleo.Firma;
using WelraRia.Agent.Nucleo.Gateway;

namespace WelraRia.Agent.Interfaccia
{
    /// <summary>Quello che il controllore chiede alla finestra: le pagine e la riga di stato.</summary>
    internal interface IVistaFirma
    {
        /// <summary>La finestra padre delle richieste di PIN.</summary>
        IntPtr Handle { get; }

        void MostraAttesa(string titolo, string testo, int fatti, int totale);

        void AggiornaAttesa(string testo, int fatti, int totale);

        void MostraRiprova(string titolo, string messaggio, string pulsante, bool cambiaCertificato);

        void MostraRichiesta(RichiestaLetta richiesta, CertificatiDisponibili certificati, string errore);

        void MostraPronti(PreparazioneVerificata preparazione, string errore);

        void MostraEsito(EsitoFinale esito);

        void Stato(string testo, RuoloTema ruolo);

        void Attiva();
    }

    /// <summary>Il passo della procedura in cui si trova il controllore.</summary>
    internal enum FaseFirma
    {
        Collegamento,
        Richiesta,
        Preparazione,
        Pronti,
        Firma,
        Consegna,
        Rifiuto,
        Concluso,
    }

    internal enum TipoEsitoFinale
    {
        Firmata,
        GiaFirmata,
        Rifiutata,
        Obsoleto,
        NonPiuValido,
        Bloccata,
        Errore,
    }

    /// <summary>Come si è conclusa la procedura, con l'esito del gateway se ce n'è uno.</summary>
    internal sealed class EsitoFinale
    {
        public EsitoFinale(TipoEsitoFinale tipo, Esito esito)
        {
            Tipo = tipo;
            Esito = esito;
        }

        public TipoEsitoFinale Tipo { get; }

        public Esito Esito { get; }

        /// <summary>Firmata, già firmata o rifiutata: la richiesta non aspetta altro.</summary>
        public bool Riuscito
        {
            get
            {
                return Tipo == TipoEsitoFinale.Firmata || Tipo == TipoEsitoFinale.GiaFirmata ||
                    Tipo == TipoEsitoFinale.Rifiutata;
            }
        }
    }

    /// <summary>
    /// Quello con cui parte la finestra: il link e il suo gateway, oppure
    /// l'errore che li ha resi inutilizzabili (mostrato subito come esito).
    /// </summary>
    internal sealed class PartenzaFirma
    {
        public PartenzaFirma(LinkFirma link, VoceGateway gateway, Esito errore)
        {
            Link = link;
            Gateway = gateway;
            Errore = errore;
        }

        public LinkFirma Link { get; }

        public VoceGateway Gateway { get; }

        public Esito Errore { get; }
    }
}
