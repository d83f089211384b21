using System;
using System.Collections.Generic;
using System.Globalization;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Nucleo.Testi;

namespace WelraRia.Agent.Nucleo.Gateway
{
    /// <summary>Come si è chiuso un passo con il gateway.</summary>
    public enum TipoEsito
    {
        Ok,

        /// <summary>Nessuna risposta, tempo scaduto o errore del server (5xx): si può riprovare.</summary>
        ErroreDiRete,

        /// <summary>Il link o la sessione non valgono più (401, 404, 410, oppure la richiesta è scaduta).</summary>
        TokenNonValido,

        /// <summary>Il gateway ha respinto quanto ricevuto (422): il certificato o le firme.</summary>
        NonAccettato,

        /// <summary>Il gateway vuole un agente più recente (426, oppure la versione minima della richiesta).</summary>
        FirmaObsoleta,

        /// <summary>Un controllo dell'agente ha bloccato la firma.</summary>
        Bloccato,

        /// <summary>Ogni altra risposta, o una risposta che non è del contratto.</summary>
        Errore,
    }

    /// <summary>L'esito di un passo: il tipo, il messaggio per chi firma e quanto serve all'assistenza.</summary>
    public class Esito
    {
        /// <summary>
        /// Built inside this assembly, through Di, DaBlocco or the Esito&lt;T&gt; constructors.
        /// </summary>
        internal Esito(TipoEsito tipo, string messaggio, string codiceSign, string dettagliAssistenza)
        {
            Tipo = tipo;
            Messaggio = messaggio;
            CodiceSign = codiceSign;
            DettagliAssistenza = dettagliAssistenza;
        }

        public TipoEsito Tipo { get; }

        /// <summary>Il messaggio per chi firma.</summary>
        public string Messaggio { get; }

        /// <summary>Il codice dell'errore: quello del gateway, oppure SA-&lt;motivo&gt; di un blocco.</summary>
        public string CodiceSign { get; }

        /// <summary>Il testo da copiare per l'assistenza.</summary>
        public string DettagliAssistenza { get; }

        public bool Riuscito => Tipo == TipoEsito.Ok;

        /// <summary>
        /// The block's assistance code becomes CodiceSign. Its Message becomes the text for the
        /// signer, so the fixed text from Testo is not used.
        /// </summary>
        public static Esito DaBlocco(FirmaBloccataException errore) =>
            Di(TipoEsito.Bloccato, errore.CodiceAssistenza, null, errore.Message);

        /// <summary>Un esito non riuscito; il messaggio del gateway va solo nei dettagli, reso sicuro da mostrare.</summary>
        internal static Esito Di(TipoEsito tipo, string codiceSign = null, string messaggioGateway = null, string messaggio = null)
        {
            // The version, outcome and code lines are always present; a missing code shows as
            // "Codice: -". With a gateway message there are four lines, the UTC time last.
            var righe = new List<string>
            {
                "WelraRia Agent " + Firma.SessioneFirma.Versione,
                "Esito: " + tipo,
                "Codice: " + (codiceSign == null ? "-" : TestiAgente.PerSchermo(codiceSign)),
            };
            // The gateway's text never reaches Messaggio. Passing it through PerSchermo stops its
            // line breaks from faking extra detail lines.
            if (messaggioGateway != null) righe.Add("Messaggio del server: " + TestiAgente.PerSchermo(messaggioGateway));
            // A fixed pattern with invariant culture gives the same timestamp format whatever the
            // system locale.
            righe.Add("Ora (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            // With no explicit message, the signer sees the fixed text for the type.
            return new Esito(tipo, messaggio ?? Testo(tipo), codiceSign, string.Join(Environment.NewLine, righe));
        }

        /// <summary>
        /// Ok, Bloccato and Errore all get the default text. Bloccato normally carries its own
        /// message from DaBlocco.
        /// </summary>
        static string Testo(TipoEsito tipo)
        {
            switch (tipo)
            {
                case TipoEsito.ErroreDiRete: return "Il server di firma non risponde. Controlla la connessione e riprova.";
                case TipoEsito.TokenNonValido: return "Il collegamento di firma è scaduto o non è più valido. Riapri la firma dall'applicazione.";
                case TipoEsito.NonAccettato: return "Il server di firma non ha accettato l'operazione.";
                case TipoEsito.FirmaObsoleta: return "Questa versione di WelraRia Agent non è più accettata dal server di firma: installa l'aggiornamento.";
                default: return "Il server di firma ha risposto con un errore. Riprova più tardi; se si ripete, rivolgiti all'assistenza.";
            }
        }
    }

    /// <summary>L'esito di un passo che, riuscito, ha un risultato.</summary>
    public sealed class Esito<T> : Esito
    {
        /// <summary>
        /// A success carries no message, code or details; callers still check Valore for null.
        /// </summary>
        internal Esito(T valore) : base(TipoEsito.Ok, null, null, null)
        {
            Valore = valore;
        }

        /// <summary>
        /// Rewraps a failure for another result type; Valore stays default(T).
        /// </summary>
        internal Esito(Esito errore) : base(errore.Tipo, errore.Messaggio, errore.CodiceSign, errore.DettagliAssistenza) { }

        /// <summary>Il risultato, se il passo è riuscito.</summary>
        public T Valore { get; }
    }
}
