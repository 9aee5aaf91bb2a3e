/*
 * Implements a full-window hold-to-exit overlay: a press inside the drawn circle that is held for
 * SURE_MS hides the control and then invokes Bitti, while an earlier release switches the bottom
 * hint to the early-release warning. Mouse handlers and WndProc pointer messages share the press
 * state through tutuluyor, basildi and parmak. The 50 ms timer both checks elapsed time and
 * repaints the progress arc and countdown. OnPaint recomputes daire on each paint, so hit tests
 * use the circle from the last paint, and a 400 ms timer keeps the control in front of its
 * siblings while visible.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OblaLin
{
    public class CleanCard : Control
    {
        /// <summary>
        /// Optional backdrop image; OnPaint uses it only when its size equals the control's.
        /// SetBackdrop and Dispose both dispose the previous bitmap, so a bitmap passed in must not
        /// be disposed or reused by the caller.
        /// </summary>
        private Bitmap arka;
        /// <summary>
        /// Invoked when a hold completes, after the control has already been hidden.
        /// </summary>
        public Action Bitti;
        /// <summary>
        /// erken is set by a press outside the circle or a release before completion, and cleared
        /// by a valid press.
        /// </summary>
        private bool tutuluyor, erken, parmak /* basma pointer mesajıyla geldiyse fare olayları yok sayılır */;
        private const int SURE_MS = 3000;
        private readonly System.Windows.Forms.Timer _t = new System.Windows.Forms.Timer { Interval = 50 };
        /// <summary>
        /// Start time of the current hold; the elapsed time since it drives the completion check,
        /// the arc and the countdown.
        /// </summary>
        private DateTime basildi = DateTime.MinValue;
        /// <summary>
        /// Circle bounds in client coordinates set during painting; it is empty until the first
        /// paint, so a press before then counts as outside.
        /// </summary>
        private RectangleF daire;

        private readonly System.Windows.Forms.Timer _ust = new System.Windows.Forms.Timer { Interval = 400 };

        public CleanCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Visible = false;
            // While visible, checks every 400 ms whether the control is still at index 0 of the
            // parent's Controls, which is the front of the z-order, and brings it back if another
            // control has been placed above it.
            _ust.Tick += (s, e) => { if (Visible && Parent != null && Parent.Controls.GetChildIndex(this) != 0) BringToFront(); };
            _t.Tick += delegate
            {
                // Completion is judged by wall-clock time rather than by tick count, so ticks
                // delayed by a busy UI thread still end the hold at 3000 ms or later.
                if (tutuluyor && (DateTime.Now - basildi).TotalMilliseconds >= SURE_MS)
                {
                    // The timer is stopped and tutuluyor cleared before Bitti runs, so a later
                    // tick cannot fire Bitti again and a later release finds no hold to mark as
                    // early.
                    _t.Stop(); tutuluyor = false; Visible = false; Bitti?.Invoke();
                    return;
                }
                // Until completion each tick only repaints, advancing the arc and the seconds.
                Invalidate();
            };
        }
        public void SetBackdrop(Bitmap b)
        {
            arka?.Dispose();
            arka = b;
        }
        /// <summary>
        /// Ties the z-order timer to visibility so it does no work while the overlay is hidden.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (Visible) _ust.Start(); else _ust.Stop(); }
        protected override void WndProc(ref Message m)
        {
            // Kalem/dokunmatik basılı tutma hareketi (sağ tık) kapatılır.
            if (m.Msg == 0x02CC /* WM_TABLET_QUERYSYSTEMGESTURESTATUS */) { m.Result = (IntPtr)1; return; }
            if (m.Msg == 0x0246 /* WM_POINTERDOWN */)
            {
                // The pointer message's LParam carries screen coordinates with x in the low word
                // and y in the high word; casting each to short keeps negative positions, e.g.
                // 0xFFF6 becomes -10 on a monitor left of the primary one.
                long lp = m.LParam.ToInt64();
                var ekran = new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF));
                var ic = PointToClient(ekran);
                // A touch inside the circle starts the hold just as a mouse press does and also
                // sets parmak, which makes OnMouseDown and OnMouseUp return early for this
                // contact.
                if (daire.Contains(ic)) { parmak = true; tutuluyor = true; erken = false; basildi = DateTime.Now; _t.Start(); }
                else erken = true;
                Invalidate();
            }
            else if ((m.Msg == 0x0247 /* WM_POINTERUP */ || m.Msg == 0x024C /* WM_POINTERCAPTURECHANGED */) && parmak)
            {
                // Clearing parmak first lets later mouse input be handled again. A pointer-up or
                // capture loss during a hold then ends it the same way a mouse release does.
                parmak = false;
                if (tutuluyor) { tutuluyor = false; erken = true; _t.Stop(); Invalidate(); }
            }
            // The base handler runs for every message except the suppressed gesture query,
            // including the pointer messages handled above.
            base.WndProc(ref m);
        }

        protected override void Dispose(bool d0)
        {
            // Disposes the backdrop and both timers, which this control created or took over.
            if (d0) { arka?.Dispose(); arka = null; _t.Dispose(); _ust.Dispose(); }
            base.Dispose(d0);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Ignores the mouse while a touch contact is being tracked through pointer messages.
            if (parmak) return;
            if (daire.Contains(e.Location))
            {
                // There is no Invalidate here; the first timer tick 50 ms later paints the
                // starting arc.
                tutuluyor = true; erken = false;
                basildi = DateTime.Now; _t.Start();
            }
            else { erken = true; Invalidate(); }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (parmak) return;
            // A release counts as early only while a hold is running. After completion tutuluyor
            // is already false, so nothing changes.
            if (tutuluyor)
            {
                tutuluyor = false; erken = true;
                _t.Stop();
                Invalidate();
            }
        }

        /// <summary>Sprey şişesi simgesi: gövde, başlık, püskürtme ağzı ve yanda iki küçük parıltı.</summary>
        public static void Sprey(Graphics g, RectangleF r, Color c, float kalin)
        {
            // All coordinates are fractions of r, so the icon scales with the rectangle: for a
            // 100×100 r at the origin the body spans x 30–64 and y 40–92, the cap rises to y 22
            // with a side drop to y 32, and the nozzle reaches y 13.
            using var pen = new Pen(c, kalin) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            float w = r.Width, h = r.Height, ax = r.X, ay = r.Y;
            var govde = new RectangleF(ax + w * 0.30f, ay + h * 0.40f, w * 0.34f, h * 0.52f);
            g.DrawRectangle(pen, govde.X, govde.Y, govde.Width, govde.Height);
            g.DrawLine(pen, ax + w * 0.38f, ay + h * 0.40f, ax + w * 0.38f, ay + h * 0.22f);
            g.DrawLine(pen, ax + w * 0.38f, ay + h * 0.22f, ax + w * 0.62f, ay + h * 0.22f);
            g.DrawLine(pen, ax + w * 0.62f, ay + h * 0.22f, ax + w * 0.62f, ay + h * 0.32f);
            g.DrawLine(pen, ax + w * 0.50f, ay + h * 0.22f, ax + w * 0.50f, ay + h * 0.13f);
            // Two plus-shaped sparkles at the upper right, with arms of 7% and then 5% of the
            // width.
            float x = ax + w * 0.78f, yy = ay + h * 0.20f, d = w * 0.07f;
            g.DrawLine(pen, x - d, yy, x + d, yy); g.DrawLine(pen, x, yy - d, x, yy + d);
            x = ax + w * 0.84f; yy = ay + h * 0.38f; d = w * 0.05f;
            g.DrawLine(pen, x - d, yy, x + d, yy); g.DrawLine(pen, x, yy - d, x, yy + d);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // A backdrop whose size no longer matches, for example after a resize, falls back to a
            // nearly opaque T.Bg fill.
            if (arka != null && arka.Width == Width && arka.Height == Height) g.DrawImageUnscaled(arka, 0, 0);
            else using (var dim = new SolidBrush(Color.FromArgb(T.Dark ? 236 : 242, T.Bg))) g.FillRectangle(dim, 0, 0, Width, Height);
            T.Hq(g);

            // The card size is capped at T.P(560) by T.P(470) and otherwise shrinks to the control
            // size minus T.P(80) and T.P(60).
            int W = Math.Min(T.P(560), Width - T.P(80)), H = Math.Min(T.P(470), Height - T.P(60));
            var card = new Rectangle((Width - W) / 2, (Height - H) / 2, W, H);
            T.FillRound(g, T.Surface, card, T.P(20));
            T.DrawRound(g, T.Border, new RectangleF(card.X, card.Y, card.Width, card.Height), T.P(20), Math.Max(1.5f, T.P(2)));

            int y = card.Y + T.P(22);
            T.Text1(g, "🔒  " + L.T("EKRAN KORUMASI"), T.F(12f, FontStyle.Bold), T.Amber, new Rectangle(card.X, y, card.Width, T.P(20)), TextFormatFlags.HorizontalCenter);
            y += T.P(28);
            T.Text1(g, L.T("TEMİZLİK MODU AÇIK"), T.F(26f, FontStyle.Bold), T.Text, new Rectangle(card.X, y, card.Width, T.P(38)), TextFormatFlags.HorizontalCenter);
            y += T.P(44);
            T.Text1(g, L.T("Ekranı güvenle temizleyebilirsiniz."), T.F(13.5f, FontStyle.Regular), T.Muted, new Rectangle(card.X, y, card.Width, T.P(22)), TextFormatFlags.HorizontalCenter);
            y += T.P(22);
            T.Text1(g, L.T("Dokunma, tıklama ve klavye girişi kilitli."), T.F(13.5f, FontStyle.Regular), T.Muted, new Rectangle(card.X, y, card.Width, T.P(22)), TextFormatFlags.HorizontalCenter);
            y += T.P(30);

            int dia = T.PM(120, 104);
            // The circle's position depends on the text laid out above it, and the press hit tests
            // rely on this value.
            daire = new RectangleF(card.X + (card.Width - dia) / 2f, y, dia, dia);
            using (var fill = new SolidBrush(T.Dark ? T.Bg2 : T.Surface2)) g.FillEllipse(fill, daire);
            using (var rp = new Pen(T.Border, Math.Max(2f, T.P(3)))) g.DrawEllipse(rp, daire);
            if (tutuluyor)
            {
                // p is the held fraction, capped at 1. The arc starts at -90 degrees, which is the
                // top, and sweeps clockwise, so 1500 ms of 3000 gives 180 degrees.
                float p = Math.Min(1f, (float)((DateTime.Now - basildi).TotalMilliseconds / SURE_MS));
                using var pen = new Pen(T.Accent, Math.Max(3f, T.P(5))) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawArc(pen, daire.X + T.P(2), daire.Y + T.P(2), daire.Width - T.P(4), daire.Height - T.P(4), -90, 360 * p);
            }
            Sprey(g, new RectangleF(daire.X + dia * 0.22f, daire.Y + dia * 0.18f, dia * 0.56f, dia * 0.62f), T.Text, Math.Max(2.5f, T.P(3)));
            y += dia + T.P(26);
            T.Text1(g, L.T("Çıkmak için sprey simgesine basılı tutun"), T.F(14f, FontStyle.Bold), T.Text, new Rectangle(card.X, y, card.Width, T.P(24)), TextFormatFlags.HorizontalCenter);
            y += T.P(26);
            // Remaining seconds round up: 2001–3000 ms left shows 3 and 1–1000 ms shows 1. When no
            // hold is running it shows the full 3.
            int kalan = tutuluyor ? (int)Math.Ceiling((SURE_MS - (DateTime.Now - basildi).TotalMilliseconds) / 1000.0) : SURE_MS / 1000;
            T.Text1(g, kalan.ToString() + " " + L.T("saniye"), T.F(14f, FontStyle.Bold), T.Accent, new Rectangle(card.X, y, card.Width, T.P(24)), TextFormatFlags.HorizontalCenter);
            y += T.P(32);
            using (var sep = new Pen(T.Border)) g.DrawLine(sep, card.X + T.P(28), y, card.Right - T.P(28), y);
            y += T.P(12);
            T.Text1(g, erken ? L.T("Erken bıraktınız — kilit açılmadı, yeniden basılı tutun.") : L.T("Erken bırakırsanız kilit açılmaz."), T.F(12f, FontStyle.Regular), erken ? T.Amber : T.Faint, new Rectangle(card.X, y, card.Width, T.P(20)), TextFormatFlags.HorizontalCenter);
        }
    }
}
