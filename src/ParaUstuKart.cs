/*
 * Draws a change display over a backdrop: a card with a green border and title band, the Ustu
 * amount in large type, two boxes for Toplam and Alinan, and a status line chosen by Durum.
 * Callers set the amounts and Durum and repaint; the card only displays the values it is given and
 * derives none of them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OblaLin
{
    /// <summary>Ödeme sonrası para üstünü, toplamı ve alınan tutarı gösteren bilgi kartı.</summary>
    public class ParaUstuKart : Control
    {
        /// <summary>
        /// Backdrop used only when its size equals the control's. SetBackdrop and Dispose dispose
        /// the previous bitmap.
        /// </summary>
        private Bitmap arka;
        public decimal Toplam, Alinan, Ustu;
        /// <summary>
        /// Any value other than 1 shows the printing text in light blue.
        /// </summary>
        public int Durum; // 0 yazılıyor, 1 kesildi

        public ParaUstuKart()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Visible = false;
            Cursor = Cursors.Hand;
        }
        public void SetBackdrop(Bitmap b) { arka?.Dispose(); arka = b; }
        protected override void Dispose(bool d0) { if (d0) { arka?.Dispose(); arka = null; } base.Dispose(d0); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            if (arka != null && arka.Width == Width && arka.Height == Height) g.DrawImageUnscaled(arka, 0, 0);
            else using (var dim = new SolidBrush(Color.FromArgb(T.Dark ? 236 : 242, T.Bg))) g.FillRectangle(dim, 0, 0, Width, Height);
            T.Hq(g);
            var green = T.Green;
            // The card is capped at T.P(720) by T.P(430) and otherwise keeps margins of T.P(60)
            // and T.P(40) from the control edges.
            int W = Math.Min(T.P(720), Width - T.P(60)), H = Math.Min(T.P(430), Height - T.P(40));
            var card = new Rectangle((Width - W) / 2, (Height - H) / 2, W, H);
            using (var gl = new SolidBrush(Color.FromArgb(80, 0, 0, 0))) g.FillEllipse(gl, card.X + T.P(16), card.Bottom - T.P(8), card.Width - T.P(32), T.P(20));
            T.FillRound(g, T.Surface, card, T.P(22));
            T.DrawRound(g, Color.FromArgb(210, green), new RectangleF(card.X, card.Y, card.Width, card.Height), T.P(22), Math.Max(2.5f, T.P(3)));

            var topBar = new Rectangle(card.X, card.Y, card.Width, T.P(64));
            // The tinted band is inset T.P(3) from the card's top and sides.
            using (var tb = new SolidBrush(Color.FromArgb(38, green))) g.FillRectangle(tb, topBar.X + T.P(3), topBar.Y + T.P(3), topBar.Width - T.P(6), topBar.Height - T.P(3));
            T.Text1(g, L.T("PARA ÜSTÜ"), T.F(22f, FontStyle.Bold), green, topBar, TextFormatFlags.HorizontalCenter);

            int y = topBar.Bottom + T.P(14);
            T.Text1(g, T.Money(Ustu), T.F(86f, FontStyle.Bold), green, new Rectangle(card.X, y, card.Width, T.P(118)), TextFormatFlags.HorizontalCenter);
            y += T.P(126);

            int pad = T.P(28);
            // Two equal boxes with a T.P(18) gap between them. For example, a card width of 720
            // with pad 28 gives (720 - 56 - 18) / 2 = 323 each.
            int half = (card.Width - 2 * pad - T.P(18)) / 2;
            int bh = T.P(104);
            // Kutu reads the enclosing y when it is called, so both boxes share the row below the
            // amount.
            void Kutu(int x, string ad, decimal tutar)
            {
                var r = new Rectangle(x, y, half, bh);
                T.FillRound(g, T.Dark ? T.Bg2 : T.Surface2, r, T.P(14));
                T.Text1(g, L.T(ad), T.F(15f, FontStyle.Bold), T.Muted, new Rectangle(r.X, r.Y + T.P(12), r.Width, T.P(24)), TextFormatFlags.HorizontalCenter);
                T.Text1(g, T.Money(tutar), T.F(34f, FontStyle.Bold), T.Text, new Rectangle(r.X, r.Y + T.P(40), r.Width, T.P(52)), TextFormatFlags.HorizontalCenter);
            }
            Kutu(card.X + pad, "TOPLAM", Toplam);
            Kutu(card.X + pad + half + T.P(18), "ALINAN", Alinan);
            y += bh + T.P(14);

            string metod = Durum == 1 ? "✓  " + L.T("Fiş kesildi  ·  sıradaki ürünü okutabilirsiniz") : "⏳  " + L.T("Fiş yazdırılıyor…");
            // The status line fills the rest of the card down to T.P(8) above the bottom edge.
            T.Text1(g, metod, T.F(15f, FontStyle.Bold), Durum == 1 ? green : T.C("#38BDF8"), new Rectangle(card.X, y, card.Width, card.Bottom - y - T.P(8)), TextFormatFlags.HorizontalCenter);
        }
    }
}
