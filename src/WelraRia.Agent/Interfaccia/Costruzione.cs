using System.Drawing;
using System.Windows.Forms;

namespace WelraRia.Agent.Interfaccia
{
    /// <summary>
    /// Piccole costruzioni di interfaccia condivise dalle pagine della finestra.
    /// </summary>
    internal static class Costruzione
    {
        /// <summary>Pagina di un flusso, nascosta finché non viene mostrata.</summary>
        public static TableLayoutPanel Pagina(string nome)
        {
            var pagina = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                Padding = new Padding(16, 12, 16, 12),
                AccessibleName = nome,
                AccessibleRole = AccessibleRole.Grouping,
                Visible = false,
            };
            pagina.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            return pagina;
        }

        public static TableLayoutPanel Riquadro(string nome, RuoloTema ruolo = RuoloTema.Normale)
        {
            var pannello = new TableLayoutPanel
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                Margin = new Padding(0, 4, 0, 8),
                AccessibleName = nome,
                AccessibleRole = AccessibleRole.Grouping,
            };
            pannello.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            return Tema.Con(pannello, ruolo);
        }

        public static Label Etichetta(string testo, RuoloTema ruolo = RuoloTema.Normale)
        {
            var etichetta = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(0, 4, 0, 4),
                UseMnemonic = false,
            };
            ImpostaTesto(etichetta, testo);
            return Tema.Con(etichetta, ruolo);
        }

        public static void ImpostaTesto(Control controllo, string testo)
        {
            controllo.Text = testo;
            controllo.AccessibleName = testo;
        }

        public static FlowLayoutPanel RigaPulsanti(string nome)
        {
            return new FlowLayoutPanel
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
#if !MONO
                WrapContents = true,
#else
                // Mono misura la riga che va a capo sulla larghezza che ha, non su quella che le serve.
                WrapContents = false,
#endif
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 12, 0, 4),
                AccessibleName = nome,
                AccessibleRole = AccessibleRole.Grouping,
            };
        }

        public static T Aggiungi<T>(TableLayoutPanel contenitore, T controllo) where T : Control
        {
            contenitore.RowCount++;
            contenitore.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            contenitore.Controls.Add(controllo, 0, contenitore.RowCount - 1);
            return controllo;
        }

        /// <summary>Smonta i controlli del pannello così da lasciarlo pronto a un flusso nuovo.</summary>
        public static void Svuota(TableLayoutPanel contenitore)
        {
            contenitore.SuspendLayout();
            while (contenitore.Controls.Count > 0)
            {
                Control controllo = contenitore.Controls[0];
                contenitore.Controls.RemoveAt(0);
                controllo.Dispose();
            }
            contenitore.RowStyles.Clear();
            contenitore.RowCount = 0;
            contenitore.ResumeLayout(true);
        }

        /// <summary>
        /// Renderizza un'icona di Windows a 32 pixel logici, convertiti ai
        /// pixel del DPI corrente del controllo di riferimento.
        /// </summary>
        public static Bitmap IconaDiSistema(Icon icona, Control riferimento)
        {
#if !MONO
            int dimensione = riferimento.LogicalToDeviceUnits(32);
#else
            int dimensione = 32;
#endif
            using (var versione = new Icon(icona, dimensione, dimensione))
            {
                return versione.ToBitmap();
            }
        }
    }
}
