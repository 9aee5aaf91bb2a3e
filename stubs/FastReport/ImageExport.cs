// FastReport yerine geçen kitaplığın resim çıktısı: hazır sayfaları System.Drawing ile istenen dpi'da çizer
// (beyaz zemin, kenarlık çizgileri, hizalı ve satır kaydırmalı metin) ve PNG/JPEG/BMP olarak yazar.
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace FastReport.Export
{
    public abstract class ExportBase : IDisposable
    {
        public PageRange PageRange { get; set; }
        /// <summary>PageRange.PageNumbers için "1", "2,4", "1-3" biçiminde (1'den başlar).</summary>
        public string PageNumbers { get; set; } = "";

        internal abstract void Export(Report report, Stream stream);

        /// <summary>Seçilen sayfaların 0 tabanlı sıraları.</summary>
        internal List<int> Secilen(int adet)
        {
            // PageRange.Current gives only the first page here, as this stub has no preview with a
            // current page, while the real export takes the page shown in the preview.
            if (PageRange != PageRange.PageNumbers) return Enumerable.Range(0, PageRange == PageRange.Current ? Math.Min(1, adet) : adet).ToList();
            var l = new List<int>();
            foreach (var parca in PageNumbers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var ab = parca.Split('-');
                int a = int.Parse(ab[0].Trim()), b = ab.Length > 1 ? int.Parse(ab[1].Trim()) : a;
                for (var i = a; i <= b; i++) if (i >= 1 && i <= adet) l.Add(i - 1);
            }
            return l;
        }

        public void Dispose() { }
    }
}

namespace FastReport.Export.Image
{
    public enum ImageExportFormat { Bmp, Png, Jpeg }

    public class ImageExport : FastReport.Export.ExportBase
    {
        public ImageExportFormat ImageFormat { get; set; } = ImageExportFormat.Jpeg;
        public int Resolution { get; set; } = 96;

        /// <summary>Seçilen sayfalar alt alta tek resme çizilir (tek sayfa seçiliyse o sayfa).</summary>
        internal override void Export(Report report, Stream stream)
        {
            var sayfalar = Secilen(report.PreparedPages.Count).Select(i => Cizici.Ciz(report.PreparedPages.Sayfalar[i], Resolution)).ToList();
            if (sayfalar.Count == 0) throw new Exception("Çıkarılacak sayfa yok: " + PageNumbers);
            var resim = sayfalar[0];
            if (sayfalar.Count > 1)
            {
                resim = new Bitmap(sayfalar.Max(s => s.Width), sayfalar.Sum(s => s.Height));
                resim.SetResolution(Resolution, Resolution);
                using (var g = Graphics.FromImage(resim))
                {
                    var y = 0;
                    foreach (var s in sayfalar) { g.DrawImageUnscaled(s, 0, y); y += s.Height; }
                }
            }
            var bicim = ImageFormat == ImageExportFormat.Png ? System.Drawing.Imaging.ImageFormat.Png
                : ImageFormat == ImageExportFormat.Bmp ? System.Drawing.Imaging.ImageFormat.Bmp : System.Drawing.Imaging.ImageFormat.Jpeg;
            resim.Save(stream, bicim);
            foreach (var s in sayfalar) s.Dispose();
            if (sayfalar.Count > 1) resim.Dispose();
        }
    }
}

namespace FastReport
{
    /// <summary>Metin ölçme ve sayfa çizimi; ölçüler 96 dpi piksel, yazılar piksel birimine çevrilir.</summary>
    internal static class Cizici
    {
        const float Bosluk = 2f;   // FastReport'taki gibi soldan ve sağdan 2 piksel iç boşluk
        static readonly Graphics Olcum = Graphics.FromImage(new Bitmap(1, 1));

        static Font Piksel(Font f) => new Font(f.FontFamily, f.SizeInPoints * 96f / 72f, f.Style, GraphicsUnit.Pixel);

        static StringFormat Bicim(TextObject o)
        {
            var sf = new StringFormat
            {
                Alignment = o.HorzAlign == HorzAlign.Center ? StringAlignment.Center : o.HorzAlign == HorzAlign.Right ? StringAlignment.Far : StringAlignment.Near,
                Trimming = StringTrimming.None,
            };
            if (!o.WordWrap) sf.FormatFlags |= StringFormatFlags.NoWrap;
            return sf;
        }

        /// <summary>Metnin nesne genişliğinde kapladığı yükseklik.</summary>
        public static float Yukseklik(TextObject o, string metin)
        {
            using (var f = Piksel(o.Font))
            using (var sf = Bicim(o))
                lock (Olcum) return (float)Math.Ceiling(Olcum.MeasureString(metin, f, new SizeF(Math.Max(1f, o.Width - 2 * Bosluk), 100000f), sf).Height);
        }

        public static Bitmap Ciz(HazirSayfa s, int dpi)
        {
            var olcek = dpi / 96f;
            var bmp = new Bitmap(Math.Max(1, (int)Math.Ceiling(s.Genislik * olcek)), Math.Max(1, (int)Math.Ceiling(s.Yukseklik * olcek)));
            bmp.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(bmp))
            using (var kalem = new Pen(Color.Black, 1f))
            {
                g.Clear(Color.White);
                g.PageUnit = GraphicsUnit.Pixel;
                g.ScaleTransform(olcek, olcek);
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                // Each object is drawn as its border lines and its text only, in black with a
                // one-pixel pen, while the real export also draws fills, text colours and border
                // colours, widths and styles.
                foreach (var n in s.Nesneler)
                {
                    var a = n.Alan;
                    var c = n.Kaynak.Border.Lines;
                    if ((c & BorderLines.Top) != 0) g.DrawLine(kalem, a.Left, a.Top, a.Right, a.Top);
                    if ((c & BorderLines.Bottom) != 0) g.DrawLine(kalem, a.Left, a.Bottom, a.Right, a.Bottom);
                    if ((c & BorderLines.Left) != 0) g.DrawLine(kalem, a.Left, a.Top, a.Left, a.Bottom);
                    if ((c & BorderLines.Right) != 0) g.DrawLine(kalem, a.Right, a.Top, a.Right, a.Bottom);
                    if (string.IsNullOrEmpty(n.Metin) || a.Height <= 0) continue;
                    using (var f = Piksel(n.Kaynak.Font))
                    using (var sf = Bicim(n.Kaynak))
                        g.DrawString(n.Metin, f, Brushes.Black, new RectangleF(a.Left + Bosluk, a.Top, Math.Max(1f, a.Width - 2 * Bosluk), a.Height), sf);
                }
            }
            return bmp;
        }
    }
}
