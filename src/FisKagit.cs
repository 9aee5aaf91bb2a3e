/*
 * Shows receipt text as a paper strip. The Metin setter splits text into lines of at most Fmt.W
 * characters; Ciz renders all lines once into a bitmap at a given width, and OnPaint scales the
 * visible slice of it into the control with a shadow, zigzag ends and a thin scroll bar. The
 * bitmap is cached in _bmp with its width _bmpW and rebuilt when the text or the computed width
 * changes. _kaydir is the vertical offset in bitmap pixels; wheel, drag and Kaydir change it, and
 * OnPaint clamps it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OblaLin
{
    /// <summary>
    /// Fiş kâğıdı: fiş metnini ekranda termal fiş görünümüyle gösterir:
    /// monospace yazı, noktalı satır ayraçları, sağa yaslı toplam tutarı, tırtıklı kâğıt kenarları; fare tekerleği ya da sürükleyerek kaydırılır.
    /// </summary>
    public class FisKagit : Control
    {
        string[] _satir = { };
        float _kaydir;          // kâğıt yüksekliği panelden büyükse kaydırma (px)
        /// <summary>
        /// _surukY is the pointer Y at press time, -1 when no drag is active; _surukK is _kaydir at
        /// that moment.
        /// </summary>
        int _surukY = -1;
        float _surukK;
        Bitmap? _bmp;           // metinden üretilmiş fiş görüntüsü (genişliğe göre)
        /// <summary>
        /// Width _bmp was drawn for; SatirH uses it, so before the first paint a line counts as 18
        /// px.
        /// </summary>
        int _bmpW;

        public FisKagit()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand; // sürükleyerek kaydırılır
        }

        /// <summary>Satırlar arası kaydırma</summary>
        public void Kaydir(int satir) { _kaydir += satir * SatirH(); Invalidate(); }
        /// <summary>Gösterilecek fiş metni; fiş genişliğini aşan satırlar bölünür</summary>
        public string Metin
        {
            set
            {
                var liste = new System.Collections.Generic.List<string>();
                foreach (var h in (value ?? "").Replace("\r", "").Split('\n'))
                {
                    var s = h.TrimEnd();
                    // Breaks at the last space at or before index Kar, or cuts hard at Kar when
                    // that space is before index 20; the rest continues indented by two spaces.
                    // E.g. Kar 40 and a 60-character line with a space at 35 give 35 characters,
                    // then two spaces plus the remaining 24.
                    while (s.Length > Kar) { int kes = s.LastIndexOf(' ', Kar); if (kes < 20) kes = Kar; liste.Add(s[..kes].TrimEnd()); s = "  " + s[kes..].TrimStart(); }
                    liste.Add(s);
                }
                _satir = liste.ToArray();
                // Null or empty text becomes one empty line, turned into no lines so OnPaint shows
                // the placeholder.
                if (_satir.Length == 1 && _satir[0].Length == 0) _satir = Array.Empty<string>();
                // New text resets scrolling and drops the cached bitmap, forcing a redraw at the
                // next paint.
                _kaydir = 0;
                _bmp?.Dispose(); _bmp = null;
                Invalidate();
            }
        }
        int Kar => Fmt.W;  // fiş genişliği (karakter)
        /// <summary>
        /// Font size in pixels from width: Kar characters of about 0.55 em filling w, scaled by
        /// 0.9; w 330 with Kar 40 gives 330/22 × 0.9 = 13.5 px.
        /// </summary>
        float Px(int w) => w / (Kar * 0.55f) * 0.9f;
        /// <summary>
        /// Line height is 1.28 times the font size, 17.28 px for 13.5.
        /// </summary>
        float SatirH() => _bmpW > 0 ? Px(_bmpW) * 1.28f : 18;

        /// <summary>
        /// A separator is longer than 8 characters and, once trimmed, made only of '-' or '='.
        /// </summary>
        static bool Ayrac(string s) => s.Length > 8 && s.Trim().Length > 0 && s.Trim().All(c => c is '-' or '=');

        /// <summary>
        /// Fişi bir kâğıt görüntüsünde çizer: açık renkli kâğıt zemini, hafif kir dokusu, başlık ve toplamlar kalın, iptal satırları kırmızı.
        /// </summary>
        Bitmap Ciz(int w)
        {
            float px = Px(w), sat = px * 1.28f;
            // Height is summed up front with the same steps as the drawing loop: 1.6 lines top
            // margin, 1.6 per total line, 0.9 per separator, 1 otherwise, 1.4 bottom; the bitmap
            // is capped at 12000 px.
            float H = sat * 1.6f + _satir.Sum(s => Toplam(s) ? sat * 1.6f : Ayrac(s) ? sat * 0.9f : sat) + sat * 1.4f;
            var bmp = new Bitmap(w, (int)Math.Min(12000, Math.Ceiling(H)));
            using var g = Graphics.FromImage(bmp);
            using (var kagit = new LinearGradientBrush(new Rectangle(0, 0, w, bmp.Height), Color.FromArgb(255, 255, 251), Color.FromArgb(246, 244, 236), 0f))
                g.FillRectangle(kagit, 0, 0, w, bmp.Height);
            var r = new Random(7);  // sabit tohum: doku her çizimde aynı kalır
            using (var kir = new SolidBrush(Color.FromArgb(10, 120, 110, 90)))
                for (int i = 0; i < w * bmp.Height / 900; i++) g.FillRectangle(kir, r.Next(w), r.Next(bmp.Height), 1, 1);

            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var f = new Font("Consolas", px, FontStyle.Regular, GraphicsUnit.Pixel);
            using var fB = new Font("Consolas", px, FontStyle.Bold, GraphicsUnit.Pixel);
            using var fBig = new Font("Consolas", px * 1.32f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var koyu = new SolidBrush(Color.FromArgb(28, 28, 32));
            using var sonuk = new SolidBrush(Color.FromArgb(105, 105, 110));
            using var kirmizi = new SolidBrush(Color.FromArgb(200, 30, 30));
            using var noktaKalem = new Pen(Color.FromArgb(150, 150, 150), Math.Max(1f, px / 9)) { DashPattern = new[] { 3f, 2.5f } };
            var sf = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap };
            // Centres a block of Kar digit widths, so every line starts at X and totals end at w −
            // X.
            float X = (w - g.MeasureString(new string('0', Kar), f, PointF.Empty, sf).Width) / 2;
            float Y = sat * 1.6f;
            // baslik turns true at the first separator; hareketDahil marks that the previous line
            // matched the quantity and percent pattern, so the next line is bold.
            bool hareketDahil = false, baslik = false;
            for (int i = 0; i < _satir.Length; i++)
            {
                var s = _satir[i];
                if (Ayrac(s)) { g.DrawLine(noktaKalem, X, Y + sat * 0.45f, w - X, Y + sat * 0.45f); Y += sat * 0.9f; baslik = true; continue; }
                if (Toplam(s)) // toplam satırı büyük yazılır, tutar sağa yaslanır
                {
                    // The last space splits label from amount; a line with no inner space is drawn
                    // whole as the label with an empty amount.
                    string sol = s.Trim(); int d = sol.LastIndexOf(' ');
                    string etiket = d > 0 ? sol[..d].Trim() : sol, beg = d > 0 ? sol[(d + 1)..] : "";
                    g.DrawString(etiket, fBig, koyu, X, Y + sat * 0.1f, sf);
                    float bg = g.MeasureString(beg, fBig, PointF.Empty, sf).Width;
                    g.DrawString(beg, fBig, koyu, w - X - bg, Y + sat * 0.1f, sf);
                    Y += sat * 1.6f; continue;
                }
                var yon = f; var renk = koyu;
                if (!baslik) yon = fB;                      // ilk ayraca kadar başlık kalın
                else if (s.Contains("İPTAL EDİLMİŞ")) { yon = fB; renk = kirmizi; }
                else if (s.Contains("TEŞEKKÜR") || s.Contains("İADE BELGESİDİR")) renk = sonuk;
                else if (baslik)
                { if ((s.Contains(" AD") || s.Contains(" KG")) && s.Contains('X') && s.Contains('%')) { renk = sonuk; hareketDahil = true; }
                  else if (hareketDahil) { yon = fB; hareketDahil = false; }
                  else if (s.TrimStart().StartsWith("PARA ÜSTÜ") || s.TrimStart().StartsWith("TOPKDV")) yon = fB; }
                g.DrawString(s, yon, renk, X, Y, sf); Y += sat;
            }
            return bmp;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(T.Surface);
            if (_satir.Length == 0) { TextRenderer.DrawText(g, "Belge seçin", T.F(14f, FontStyle.Regular, "Segoe UI"), ClientRectangle, T.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); return; }
            // enSinir turns the available height into a width cap; the display width is the
            // smallest of it, Width − T.P(36) and T.P(420), but at least 160, so a height change
            // alone can trigger a redraw.
            int enSinir = (int)((Height - T.P(28)) / 40.96f * 40f * 0.55f / 0.9f);
            int enGorunüm = Math.Max(160, Math.Min(Math.Min(Width - T.P(36), T.P(420)), enSinir));
            if (_bmp == null || _bmpW != enGorunüm) { _bmp?.Dispose(); _bmpW = enGorunüm; _bmp = Ciz(enGorunüm); }
            float pad = T.P(14), uygun = Height - pad * 2;
            // gorunen is the bitmap height that fits; maks is how far it can scroll, and the clamp
            // bounds offsets set by wheel, drag or Kaydir. E.g. bitmap 900, uygun 600: gorunen
            // 600, maks 300.
            float gorunen = Math.Min(_bmp.Height, uygun), maks = Math.Max(0, _bmp.Height - gorunen);
            _kaydir = Math.Clamp(_kaydir, 0, maks);
            var dest = new RectangleF((Width - enGorunüm) / 2f, pad, enGorunüm, gorunen);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            for (int i = 4; i >= 1; i--)   // gölge
                using (var gölge = new SolidBrush(Color.FromArgb(18, 0, 0, 0)))
                    g.FillRectangle(gölge, dest.X + i * 2, dest.Y + i * 2, dest.Width, dest.Height);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Source and destination heights are both gorunen, so scrolling copies a different
            // strip at vertical scale 1.
            g.DrawImage(_bmp, dest, new RectangleF(0, _kaydir, enGorunüm, gorunen), GraphicsUnit.Pixel);
            // tırtıklı kâğıt kenarları
            using var fırça = new SolidBrush(T.Surface);
            // Width/14 teeth, at least 12; every odd point is inset by pt, and the polygon paints
            // background over the paper beyond the zigzag.
            int d = Math.Max(12, enGorunüm / 14);
            float adim = dest.Width / d, pt = Math.Max(3, T.P(5));
            // Top teeth appear only when scrolled to the start, bottom teeth only at the end, each
            // within half a pixel.
            if (_kaydir <= 0.5f)
            {
                var ust = new List<PointF> { new(dest.X - 1, dest.Y - 1) };
                for (int t = 0; t <= d; t++) ust.Add(new(dest.X + t * adim, dest.Y + (t % 2 == 0 ? 0 : pt)));
                ust.Add(new PointF(dest.Right + 1, dest.Y - 1));
                g.FillPolygon(fırça, ust.ToArray());
            }
            if (_kaydir >= maks - 0.5f)
            {
                var alt = new List<PointF> { new(dest.X - 1, dest.Bottom + 1) };
                for (int t = 0; t <= d; t++) alt.Add(new(dest.X + t * adim, dest.Bottom - (t % 2 == 0 ? 0 : pt)));
                alt.Add(new PointF(dest.Right + 1, dest.Bottom + 1));
                g.FillPolygon(fırça, alt.ToArray());
            }
            // ince kaydırma çubuğu
            if (maks > 0)
            {
                // Thumb position follows _kaydir over bitmap height; its length is gorunen times
                // the visible ratio, at least T.P(20).
                float oran = gorunen / _bmp.Height, top = dest.Y + gorunen * (_kaydir / _bmp.Height);
                using var kaydirKalem = new SolidBrush(Color.FromArgb(140, T.Muted));
                g.FillRectangle(kaydirKalem, dest.Right + T.P(8), top, Math.Max(3, T.P(4)), Math.Max(T.P(20), gorunen * oran));
            }
        }
        protected override void OnMouseWheel(MouseEventArgs e) { _kaydir -= e.Delta / 120f * SatirH() * 3; Invalidate(); base.OnMouseWheel(e); }  // bir tık üç satır kaydırır
        protected override void OnMouseDown(MouseEventArgs e) { _surukY = e.Y; _surukK = _kaydir; base.OnMouseDown(e); }
        /// <summary>
        /// The paper follows the pointer: dragging down 50 px lowers _kaydir by 50 from its press
        /// value.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { if (_surukY >= 0 && e.Button == MouseButtons.Left) { _kaydir = _surukK - (e.Y - _surukY); Invalidate(); } base.OnMouseMove(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _surukY = -1; base.OnMouseUp(e); }
        protected override void Dispose(bool disposing) { if (disposing) _bmp?.Dispose(); base.Dispose(disposing); }
        /// <summary>
        /// A total line starts with TOPLAM after leading spaces and has no KDV, so tax totals stay
        /// normal lines; Ciz uses this test for both height and drawing, which keeps the two in
        /// step.
        /// </summary>
        internal static bool Toplam(string s) => s.TrimStart().StartsWith("TOPLAM") && !s.Contains("KDV");

    }
}
