using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace SelloStatusy.Ui
{
    /// <summary>
    /// Ikona programu: biała "S" na niebieskim zaokrąglonym tle,
    /// rysowana wprost w kodzie - bez pliku zasobów. Ten sam
    /// obraz służy jako ikona systemowa i jako ikona okna programu.
    /// </summary>
    public static class IkonaProgramu
    {
        private static System.Drawing.Icon _ikona;

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint uchwyt);

        /// <summary>
        /// Ikona programu - tworzona raz i używana ponownie.
        /// </summary>
        public static System.Drawing.Icon Ikona()
        {
            // One icon is cached for the whole process and never disposed. ZrodloObrazu relies on
            // its handle staying valid.
            if (_ikona is not null)
                return _ikona;

            using var bitmapa = new System.Drawing.Bitmap(64, 64);
            using (var grafika = System.Drawing.Graphics.FromImage(bitmapa))
            {
                grafika.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                grafika.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                // Zaokrąglony kwadrat - niebieskie tło.
                const int promien = 28;
                using var ścieżka = new System.Drawing.Drawing2D.GraphicsPath();
                // AddArc takes a bounding box, so a 28 px box gives a 14 px corner radius. The
                // right and bottom arcs start at 64 - 28 = 36.
                ścieżka.AddArc(0, 0, promien, promien, 180, 90);
                ścieżka.AddArc(64 - promien, 0, promien, promien, 270, 90);
                ścieżka.AddArc(64 - promien, 64 - promien, promien, promien, 0, 90);
                ścieżka.AddArc(0, 64 - promien, promien, promien, 90, 90);
                ścieżka.CloseFigure();

                using var tlo = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(31, 107, 232));
                grafika.FillPath(tlo, ścieżka);

                // Biała "S" wycentrowana na tle.
                using var czcionka = new System.Drawing.Font(
                    "Segoe UI", 34, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
                var rozmiar = grafika.MeasureString("S", czcionka);
                // Centres the glyph by its measured size. The extra 1 px moves it slightly down.
                grafika.DrawString("S", czcionka, System.Drawing.Brushes.White,
                    (64 - rozmiar.Width) / 2, (64 - rozmiar.Height) / 2 + 1);
            }

            var uchwyt = bitmapa.GetHicon();
            // The clone owns its own copy of the image, so the handle from GetHicon can be freed
            // at once. FromHandle does not take ownership of it.
            _ikona = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(uchwyt).Clone();
            DestroyIcon(uchwyt);
            return _ikona;
        }

        /// <summary>
        /// Ten sam obraz jako źródło obrazu WPF - ikona w oknie programu.
        /// </summary>
        public static BitmapSource ZrodloObrazu()
        {
            // Each call builds a new BitmapSource from the cached icon's handle.
            return Imaging.CreateBitmapSourceFromHIcon(
                Ikona().Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
