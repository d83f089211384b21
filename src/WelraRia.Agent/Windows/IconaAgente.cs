using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace WelraRia.Agent.Windows
{
    /// <summary>
    /// Il marchio dell'agente. Segnaposto: un quadrato pieno del colore del
    /// marchio, finché non c'è il disegno vero.
    /// </summary>
    internal static class IconaAgente
    {
        private static readonly Color Colore = Color.FromArgb(0x3C, 0x78, 0xB4);

        /// <summary>Il marchio di <paramref name="lato"/> pixel per lato.</summary>
        public static Image Immagine(int lato)
        {
            var immagine = new Bitmap(lato, lato);
            using (Graphics grafica = Graphics.FromImage(immagine))
            {
                grafica.Clear(Colore);
            }
            return immagine;
        }

        public static Icon IconaFinestra()
        {
            using (var immagine = (Bitmap)Immagine(32))
            {
                IntPtr maniglia = immagine.GetHicon();
                using (Icon prestata = Icon.FromHandle(maniglia))
                {
                    var icona = (Icon)prestata.Clone();
                    DistruggiIcona(maniglia);
                    return icona;
                }
            }
        }

#if MONO
        // Sotto Mono la maniglia di GetHicon è un'immagine di libgdiplus.
        [DllImport("gdiplus.dll", EntryPoint = "GdipDisposeImage")]
#else
        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
#endif
        private static extern int DistruggiIcona(IntPtr maniglia);
    }
}
