/*
 * Draws a full-window overlay with a centred card holding a round status icon, a title, up to
 * three text lines, an optional large text, an optional progress bar, and an optional notice box
 * below the card. Callers set the public fields and repaint. OnPaint first measures every text
 * with SarH so the card height grows with wrapped lines, then draws each text with Sar at those
 * same heights. Clicks inside the close button invoke Kapat and any other click invokes Ayrinti.
 * The 40 ms timer is started when the control becomes visible with Bar set, and is stopped when
 * the control is hidden.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OblaLin
{
    /// <summary>Kasa bağlantısı yokken satışı durduran kilit kartı.</summary>
    public class LockCard : Control
    {
        private Bitmap arka;
        /// <summary>
        /// Close button hit area as drawn in the last paint. It is Rectangle.Empty when KapatGoster
        /// is false and before the first paint, so every click then goes to Ayrinti.
        /// </summary>
        private Rectangle kapatRect;
        public Action Kapat, Ayrinti;
        /// <summary>true ise simgede onay işareti (✓), değilse çarpı ya da aşağı ok çizilir.</summary>
        public bool Onay = false;
        /// <summary>Kart ve simgenin rengi; boş geçilirse T.Red kullanılır.</summary>
        public Color Renk = Color.Empty;
        /// <summary>
        /// Card bounds from the last paint; they do not include the notice box drawn below the
        /// card.
        /// </summary>
        public Rectangle SonKart;
        /// <summary>
        /// Wrapping flags used for measurement; Sar draws wrapped text with these flags plus
        /// EndEllipsis, so measured and drawn line breaks agree.
        /// </summary>
        private const TextFormatFlags SarBicim = TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;

        public string Baslik = "KASA BAĞLANTISI YOK";
        public string S1 = "Satış durduruldu: barkod ve ürün girişi kapalı.";
        public string S2 = "Bağlantı kurulunca satış kendiliğinden devam eder.";
        public string S3 = "İşlemler ve Raporlar menüleri açık  ·  Ayrıntı için dokunun";
        /// <summary>Kartın altında ayrı bir kutuda gösterilen ek uyarı.</summary>
        public string Haber = "";
        public BK HaberK = BK.Info;
        public bool KapatGoster = true;

        /// <summary>Başlığın altında büyük puntoyla gösterilen opsiyonel metin.</summary>
        public string Buyuk = "";
        /// <summary>0..1 ise bar o oranda dolu, negatifse kayan parça (ilerleme bilinmiyor).</summary>
        public float Oran = -1f;
        /// <summary>Bar gösterildiğinde altındaki açıklama metni.</summary>
        public string BarMetin = "";
        /// <summary>
        /// Adds the bar and its height to the card. Whether the animation timer runs is decided
        /// only when visibility changes.
        /// </summary>
        public bool Bar;
        private readonly System.Windows.Forms.Timer _anim = new System.Windows.Forms.Timer { Interval = 40 };

        public LockCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Visible = false;
            // Repaints only for the indeterminate bar movement; a determinate bar changes only
            // when the caller repaints.
            _anim.Tick += delegate { if (Visible && Bar) Invalidate(); };
            VisibleChanged += delegate
            {
                if (Visible && Bar) _anim.Start(); else _anim.Stop();
            };
        }
        public void SetBackdrop(Bitmap b)
        {
            arka?.Dispose();
            arka = b;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) { arka?.Dispose(); arka = null; }
            base.Dispose(disposing);
        }
        /// <summary>Metin tek satıra sığmıyorsa en çok enCokSatir satıra sarılır; kart yüksekliği bu ölçüye göre önceden hesaplanır.</summary>
        private int SarH(string s, Font f, int gen, int enCokSatir, int tekSatir)
        {
            // Empty text keeps the single-line allowance. Otherwise the text is measured wrapped
            // to gen, which has a floor of T.P(60), and compared with the height of one line of
            // the same font measured unwrapped.
            if (string.IsNullOrEmpty(s)) return tekSatir;
            gen = Math.Max(T.P(60), gen);
            int tekHarfli = TextRenderer.MeasureText("Ağ", f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Height;
            int h = TextRenderer.MeasureText(s, f, new Size(gen, int.MaxValue), SarBicim).Height;
            // Within one pixel of a single line counts as one line: with a 20-pixel line, a
            // wrapped height up to 21 returns tekSatir.
            if (h <= tekHarfli + 1) return tekSatir;
            // Beyond enCokSatir lines the height is cut to that many lines and SonSigdi records
            // the overflow. With 3 lines of 20, anything above 61 becomes 60, and Sar ellipsises
            // the rest.
            if (h > tekHarfli * enCokSatir + 1) { SonSigdi = false; h = tekHarfli * enCokSatir; }
            // Adds T.P(4) of room but never returns less than the single-line allowance.
            return Math.Max(tekSatir, h + T.P(4));
        }
        /// <summary>
        /// Reset to true at the start of each paint and cleared by any SarH call that had to cut
        /// text, including the notice text. After a paint it therefore tells whether everything
        /// fitted.
        /// </summary>
        public bool SonSigdi = true;

        private static void Sar(Graphics g, string s, Font f, Color c, Rectangle r, int tekSatir)
        {
            // A rectangle no taller than tekSatir is drawn as one vertically centred, ellipsised
            // line. Taller rectangles come from SarH's wrapped measurement and are drawn wrapped,
            // T.P(2) lower.
            if (r.Height <= tekSatir)
                TextRenderer.DrawText(g, L.T(s), f, r, c, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            else
                TextRenderer.DrawText(g, L.T(s), f, new Rectangle(r.X, r.Y + T.P(2), r.Width, r.Height - T.P(2)), c, TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Routing depends on kapatRect from the last paint.
            if (kapatRect.Contains(e.Location)) Kapat?.Invoke(); else Ayrinti?.Invoke();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            if (arka != null && arka.Width == Width && arka.Height == Height) g.DrawImageUnscaled(arka, 0, 0);
            else using (var dim = new SolidBrush(Color.FromArgb(T.Dark ? 236 : 242, T.Bg))) g.FillRectangle(dim, 0, 0, Width, Height);
            T.Hq(g);

            int W = Math.Min(T.P(640), Width - T.P(80));
            var fBas = T.F(19f, FontStyle.Bold); var fS1 = T.F(13.5f, FontStyle.Bold);
            var fS2 = T.F(12.5f, FontStyle.Regular); var fS3 = T.F(11.5f, FontStyle.Bold);
            // Width reserved beside the title for the close button; it is zero when the button is
            // hidden.
            int kapatW = KapatGoster ? T.PM(92, 80) : 0;

            // tüm metinler önce ölçülür ki kartın yüksekliği satır sayısına göre büyüsün
            int innerW2 = W - (T.P(24) + T.PM(56, 48) + T.P(20)) - T.P(24);
            string bas = L.T(Baslik), s11 = L.T(S1), s22 = L.T(S2), s33 = L.T(S3);
            SonSigdi = true;
            // The title is measured narrower by the close button and a T.P(10) gap, matching the
            // width it is drawn in.
            int basH = SarH(bas, fBas, innerW2 - kapatW - T.P(10), 2, T.P(30));
            int s1h = SarH(s11, fS1, innerW2, 3, T.P(24));
            int s2h = SarH(s22, fS2, innerW2, 3, T.P(22));
            int s3h = SarH(s33, fS3, innerW2, 2, T.P(20));
            // textH counts only the growth beyond each text's single-line allowance, and empty
            // texts add nothing. For example, a title measured at T.P(30) + 28 adds 28 to the
            // card.
            int textH = basH - T.P(30) + (s11.Length > 0 ? s1h - T.P(24) : 0) + (s22.Length > 0 ? s2h - T.P(22) : 0) + (s33.Length > 0 ? s3h - T.P(20) : 0);

            // Base height plus text growth, T.P(56) for the large text, and T.P(30) for the bar,
            // plus T.P(18) for its caption.
            int H0 = T.PM(150, 132) + textH + (Buyuk.Length > 0 ? T.P(56) : 0) + (Bar ? T.P(30) + (BarMetin.Length > 0 ? T.P(18) : 0) : 0);
            // The card is capped at the control height minus T.P(20) but never goes below the base
            // height, so on a very short control the card can be taller than the control.
            int H = Math.Min(H0, Math.Max(T.PM(150, 132), Height - T.P(20)));
            var card = new Rectangle((Width - W) / 2, (Height - H) / 2, W, H);
            SonKart = card;

            // Soft shadow ellipse straddling the card's bottom edge, painted before the card so
            // only its lower part shows.
            using (var gl = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) g.FillEllipse(gl, card.X + T.P(10), card.Bottom - T.P(6), card.Width - T.P(20), T.P(16));
            var renk = Renk.IsEmpty ? T.Red : Renk;
            T.FillRound(g, T.Surface, card, T.P(18));
            T.DrawRound(g, Color.FromArgb(200, renk), new RectangleF(card.X, card.Y, card.Width, card.Height), T.P(18), Math.Max(2, T.P(2)));

            int circD = T.PM(56, 48), padX = T.P(24);
            // The icon is vertically centred on the card whatever its height.
            var circ = new Rectangle(card.X + padX, card.Y + (card.Height - circD) / 2, circD, circD);
            using (var cb = new SolidBrush(Color.FromArgb(42, renk))) g.FillEllipse(cb, circ);
            using (var pen = new Pen(renk, Math.Max(3f, T.P(4))) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                float ccx = circ.X + circD / 2f, ccy = circ.Y + circD / 2f, r = circD * 0.22f;
                if (Onay) g.DrawLines(pen, new[] { new PointF(ccx - r, ccy), new PointF(ccx - r * 0.2f, ccy + r * 0.75f), new PointF(ccx + r, ccy - r * 0.7f) });
                else if (KapatGoster) { g.DrawLine(pen, ccx - r, ccy - r, ccx + r, ccy + r); g.DrawLine(pen, ccx + r, ccy - r, ccx - r, ccy + r); }
                else { g.DrawLine(pen, ccx, ccy - r * 1.2f, ccx, ccy + r); g.DrawLine(pen, ccx - r, ccy, ccx, ccy + r); g.DrawLine(pen, ccx + r, ccy, ccx, ccy + r); }
            }

            // Kapat düğmesi yalnızca KapatGoster açıkken çizilir ve tıklanabilir.
            int kapatW2 = 0, kh = T.PM(34, 30);
            if (KapatGoster)
            {
                kapatW2 = T.PM(92, 80);
                // The close button sits at the top right, inside the right padding, at the width
                // reserved during measurement.
                kapatRect = new Rectangle(card.Right - padX - kapatW2, card.Y + T.P(14), kapatW2, kh);
                T.FillRound(g, T.Dark ? T.Bg2 : T.Surface2, kapatRect, T.P(9));
                T.DrawRound(g, T.Border, new RectangleF(kapatRect.X, kapatRect.Y, kapatRect.Width, kapatRect.Height), T.P(9), 1);
                T.Text1(g, "✕  " + L.T("Kapat"), T.F(12.5f, FontStyle.Bold), T.Muted, kapatRect, TextFormatFlags.HorizontalCenter);
            }
            else kapatRect = Rectangle.Empty;

            // Text starts T.P(20) right of the icon and runs to the right padding.
            int txX = circ.Right + T.P(20), innerW = card.Right - txX - padX;
            int y = card.Y + T.P(16);
            Sar(g, bas, fBas, renk, new Rectangle(txX, y, innerW - kapatW2 - T.P(10), basH), T.P(30));
            y += basH + T.P(2);
            if (Buyuk.Length > 0)
            {
                // The large text is drawn unwrapped, T.P(4) above the current line, in the T.P(56)
                // that H0 reserved for it.
                T.Text1(g, Buyuk, T.F(40f, FontStyle.Bold), renk, new Rectangle(txX, y - T.P(4), innerW, T.P(56)), TextFormatFlags.Default);
                y += T.P(56);
            }
            // The advance equals s1h, while S2 advances by its height plus T.P(4). S3 is last and
            // does not advance y.
            if (s11.Length > 0) { Sar(g, s11, fS1, T.Text, new Rectangle(txX, y, innerW, s1h), T.P(24)); y += s1h - T.P(24) + T.P(24); }
            if (s22.Length > 0) { Sar(g, s22, fS2, T.Muted, new Rectangle(txX, y, innerW, s2h), T.P(22)); y += s2h + T.P(4); }
            if (s33.Length > 0) Sar(g, s33, fS3, T.Lighter(T.Accent, .2f), new Rectangle(txX, y, innerW, s3h), T.P(20));

            // Bar: Oran 0..1 ise o oranda dolu; negatifse 1,4 sn'lik döngüyle kayan parça çizilir.
            if (Bar)
            {
                // The bar is anchored to the card bottom rather than to the text flow, and a
                // caption lifts it by T.P(18).
                int barH = T.P(10), barX = card.X + T.P(24), barW = card.Width - T.P(48);
                int barY = card.Bottom - T.P(22) - (BarMetin.Length > 0 ? T.P(18) : 0);
                var trackR = new RectangleF(barX, barY, barW, barH);
                T.FillRound(g, T.Dark ? T.Bg2 : T.Surface2, trackR, barH / 2f);
                if (Oran >= 0f)
                {
                    // The fill is at least barH wide so a tiny ratio still shows a round cap.
                    // Values above 1 fill the whole track; Oran 0.5 on a 400-wide track fills 200.
                    float dolu = Math.Max(barH, barW * Math.Min(1f, Oran));
                    T.FillRound(g, renk, new RectangleF(barX, barY, dolu, barH), barH / 2f);
                }
                else
                {
                    float dol = barW / 3f;
                    // t repeats from 0 to 1 every 1400 ms of the time of day. The segment moves
                    // from barX - dol, fully left of the track, to barX + barW, fully past it.
                    float t = (float)((DateTime.Now.TimeOfDay.TotalMilliseconds % 1400) / 1400.0);
                    float x = barX - dol + (barW + dol) * t;
                    // The clip hides the parts of the segment outside the track, and Restore
                    // removes it before the caption and notice are drawn.
                    var gest = g.Save(); g.SetClip(trackR);
                    T.FillRound(g, renk, new RectangleF(x, barY, dol, barH), barH / 2f);
                    g.Restore(gest);
                }
                if (BarMetin.Length > 0) T.Text1(g, BarMetin, T.F(11.5f, FontStyle.Bold), T.Muted, new Rectangle(barX, barY + barH + T.P(4), barW, T.P(18)), TextFormatFlags.HorizontalCenter);
            }

            if (Haber.Length > 0)
            {
                // Danger, Success and Warning get their own colours; any other value uses the
                // accent colour.
                var renkH = HaberK == BK.Danger ? T.Red : HaberK == BK.Success ? T.Green : HaberK == BK.Warning ? T.Amber : T.Accent;
                var fH = T.F(13f, FontStyle.Bold);
                int wHaber = card.Width - T.P(50);
                int hHaber = SarH(Haber, fH, wHaber, 3, T.P(22));
                // The notice box sits T.P(14) below the card and is not part of the card height
                // calculation, so it can extend below the control. It is at least T.PM(42, 38)
                // tall.
                var hab = new Rectangle(card.X, card.Bottom + T.P(14), card.Width, Math.Max(T.PM(42, 38), hHaber + T.P(16)));
                T.FillRound(g, T.Surface, hab, T.P(12));
                T.DrawRound(g, Color.FromArgb(150, renkH), new RectangleF(hab.X, hab.Y, hab.Width, hab.Height), T.P(12), Math.Max(1.5f, T.P(2)));
                int nd = T.P(12);
                using (var dot = new SolidBrush(renkH)) g.FillEllipse(dot, hab.X + T.P(14), hab.Y + (hab.Height - nd) / 2, nd, nd);
                // Text starts right of the dot and is vertically centred using the height SarH
                // measured.
                Sar(g, Haber, fH, T.Text, new Rectangle(hab.X + T.P(36), hab.Y + (hab.Height - hHaber) / 2, wHaber, hHaber), T.P(22));
            }
        }
    }
}
