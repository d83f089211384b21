using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WelraRia.Agent.Interfaccia
{
    /// <summary>Pulsante delle pagine: si allarga al testo; il principale è in grassetto.</summary>
    internal sealed class PulsanteWelraRia : Button
    {
        public PulsanteWelraRia(string testo, bool principale)
        {
            AutoSize = true;
            // GrowAndShrink lets the button shrink again when its text gets shorter.
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(8, 2, 8, 2);
            Margin = new Padding(0, 0, 8, 0);
            // Texts may contain a literal '&'. With mnemonics on, it would vanish and underline
            // the next character.
            UseMnemonic = false;
            if (principale)
            {
                // A bold font derived from the default one, so size and family stay the same.
                Font = new Font(DefaultFont, FontStyle.Bold);
            }
            Costruzione.ImpostaTesto(this, testo);
        }
    }

    /// <summary>Casella di conferma.</summary>
    internal sealed class CasellaWelraRia : CheckBox
    {
        public CasellaWelraRia(string testo)
        {
            AutoSize = true;
            Margin = new Padding(0, 8, 0, 4);
            UseMnemonic = false;
            Costruzione.ImpostaTesto(this, testo);
        }
    }

    /// <summary>Una scelta di un elenco (i certificati): una sola per contenitore.</summary>
    internal sealed class SceltaWelraRia : RadioButton
    {
        public SceltaWelraRia(string testo)
        {
            AutoSize = true;
            Margin = new Padding(0, 2, 0, 2);
            UseMnemonic = false;
            Costruzione.ImpostaTesto(this, testo);
        }

        /// <summary>
        /// Ricevere il fuoco non sceglie (Windows e Mono sceglierebbero la prima
        /// voce di un elenco senza scelta): il certificato lo sceglie chi firma.
        /// </summary>
        protected override void OnEnter(EventArgs e)
        {
            // Read before base.OnEnter, which may check this button. If the group had no choice,
            // the check it adds is undone.
            bool nessuna = !Parent.Controls.OfType<SceltaWelraRia>().Any(s => s.Checked);
            base.OnEnter(e);
            if (nessuna)
            {
                Checked = false;
            }
        }
    }

    /// <summary>
    /// La riga di stato della finestra e quello che si annuncia a chi usa un
    /// lettore di schermo: lo stato nel testo della riga, la pagina nella
    /// descrizione della finestra.
    /// </summary>
    internal sealed class Annunci
    {
        private readonly Form finestra;
        private readonly Label stato;

        public Annunci(Form finestra, Label stato)
        {
            this.finestra = finestra;
            this.stato = stato;
        }

        /// <summary>Mostra il testo nella riga di stato; senza testo la nasconde.</summary>
        public void Stato(string testo)
        {
            // Null is shown as an empty text, and the line is then hidden.
            Costruzione.ImpostaTesto(stato, testo ?? string.Empty);
            stato.Visible = !string.IsNullOrEmpty(testo);
        }

        public void Pagina(string testo)
        {
            finestra.AccessibleDescription = testo;
        }
    }
}
