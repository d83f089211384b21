using System.Drawing;
using System.Windows.Forms;

namespace WelraRia.Agent.Interfaccia
{
    /// <summary>Chiede il motivo del rifiuto della richiesta di firma.</summary>
    internal sealed class FinestraRifiuto : Form
    {
        private readonly TextBox motivo;

        public FinestraRifiuto()
        {
            Text = "Rifiuta la firma";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(420, 220);

            TableLayoutPanel pagina = Costruzione.Pagina("Rifiuta la firma");
            pagina.Dock = DockStyle.Fill;
            pagina.Visible = true;
            Costruzione.Aggiungi(pagina, Costruzione.Etichetta(
                "Motivo del rifiuto (lo riceve chi ha chiesto la firma):", RuoloTema.Normale));
            motivo = Costruzione.Aggiungi(pagina, new TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                Height = 80,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AccessibleName = "Motivo del rifiuto",
            });
            FlowLayoutPanel comandi = Costruzione.Aggiungi(pagina, Costruzione.RigaPulsanti("Comandi"));
            var rifiuta = new PulsanteWelraRia("Rifiuta la firma", principale: true) { DialogResult = DialogResult.OK };
            var annulla = new PulsanteWelraRia("Annulla", principale: false) { DialogResult = DialogResult.Cancel };
            comandi.Controls.Add(rifiuta);
            comandi.Controls.Add(annulla);
            Controls.Add(pagina);
            AcceptButton = rifiuta;
            CancelButton = annulla;
            Tema.Applica(this);
        }

        public string Motivo
        {
            get { return motivo.Text.Trim(); }
        }
    }
}
