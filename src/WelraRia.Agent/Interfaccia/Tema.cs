using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelraRia.Agent.Interfaccia
{
    /// <summary>Il ruolo di un controllo nella pagina, da cui vengono carattere e colori.</summary>
    internal enum RuoloTema
    {
        Normale,
        Titolo,
        Sezione,
        Secondario,
        Avviso,
        Errore,
        Riuscito,
        Rifiutato,
        Intestazione,
        Superficie,
    }

    /// <summary>
    /// Colori e caratteri della finestra. Ogni controllo ricorda il suo ruolo;
    /// <see cref="Applica"/> ne ridà i colori, anche dopo un cambio dei colori
    /// di sistema (contrasto elevato), quando scatta <see cref="Cambiato"/>.
    /// </summary>
    internal static class Tema
    {
        private static readonly Color Marchio = Color.FromArgb(0x1F, 0x3A, 0x5F);
        private static readonly ConditionalWeakTable<Control, Ruolo> Ruoli = new ConditionalWeakTable<Control, Ruolo>();

        static Tema()
        {
            SystemEvents.UserPreferenceChanged += (_, e) =>
            {
                if (e.Category == UserPreferenceCategory.Color || e.Category == UserPreferenceCategory.Accessibility)
                {
                    Cambiato?.Invoke(null, EventArgs.Empty);
                }
            };
        }

        /// <summary>I colori di sistema sono cambiati: si chiama di nuovo <see cref="Applica"/>.</summary>
        public static event EventHandler Cambiato;

        /// <summary>Dà al controllo il ruolo; i ruoli di testo ne cambiano subito il carattere.</summary>
        public static T Con<T>(T controllo, RuoloTema ruolo) where T : Control
        {
            Ruoli.GetValue(controllo, _ => new Ruolo()).Valore = ruolo;
            if (ruolo == RuoloTema.Titolo)
            {
                controllo.Font = new Font(Control.DefaultFont.FontFamily, Control.DefaultFont.Size * 1.4f, FontStyle.Bold);
            }
            else if (ruolo == RuoloTema.Sezione)
            {
                controllo.Font = new Font(Control.DefaultFont, FontStyle.Bold);
            }
            return controllo;
        }

        /// <summary>Colora il controllo e quelli che contiene secondo i loro ruoli.</summary>
        public static void Applica(Control controllo)
        {
            if (Ruoli.TryGetValue(controllo, out Ruolo ruolo))
            {
                Colora(controllo, ruolo.Valore, SystemInformation.HighContrast);
            }
            foreach (Control figlio in controllo.Controls)
            {
                Applica(figlio);
            }
        }

        /// <summary>
        /// Porta alla scala della finestra un controllo aggiunto dopo che la
        /// finestra si è adattata al DPI.
        /// </summary>
        public static void ScalaNuovo(Control nuovo, ContainerControl finestra)
        {
            SizeF attuale = finestra.CurrentAutoScaleDimensions;
            SizeF progetto = finestra.AutoScaleDimensions;
            if (attuale.Width > 0 && progetto.Width > 0 && attuale != progetto)
            {
                nuovo.Scale(new SizeF(attuale.Width / progetto.Width, attuale.Height / progetto.Height));
            }
        }

        private static void Colora(Control controllo, RuoloTema ruolo, bool contrasto)
        {
            switch (ruolo)
            {
                case RuoloTema.Intestazione:
                    controllo.BackColor = contrasto ? SystemColors.Highlight : Marchio;
                    controllo.ForeColor = contrasto ? SystemColors.HighlightText : Color.White;
                    return;
                case RuoloTema.Superficie:
                    controllo.BackColor = SystemColors.Window;
                    controllo.ForeColor = SystemColors.WindowText;
                    return;
            }
            if (contrasto)
            {
                controllo.ForeColor = SystemColors.ControlText;
                return;
            }
            switch (ruolo)
            {
                case RuoloTema.Secondario:
                    controllo.ForeColor = SystemColors.GrayText;
                    break;
                case RuoloTema.Avviso:
                    controllo.ForeColor = Color.FromArgb(0x8A, 0x4B, 0x00);
                    break;
                case RuoloTema.Errore:
                case RuoloTema.Rifiutato:
                    controllo.ForeColor = Color.FromArgb(0xB0, 0x00, 0x20);
                    break;
                case RuoloTema.Riuscito:
                    controllo.ForeColor = Color.FromArgb(0x1B, 0x5E, 0x20);
                    break;
                default:
                    controllo.ForeColor = SystemColors.ControlText;
                    break;
            }
        }

        private sealed class Ruolo
        {
            public RuoloTema Valore;
        }
    }
}
