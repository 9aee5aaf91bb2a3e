/*
 * Draws a full-size warning card with a red circled cross and three centred text lines, and hosts
 * two public buttons along its bottom edge. It starts hidden, so its owner must show it and attach
 * the button handlers. The buttons are placed on each layout pass, and the card, icon and text are
 * repainted on each paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>
/// Kasa bağlantısı yokken gösterilen kaplama: uyarı kartı, "Yeniden bağlan" ve "Kasa paneli" düğmeleri.
/// </summary>
public class LockOverlay : Control
{
    /// <summary>
    /// Public so the owner can attach handlers; the overlay only adds and positions these buttons.
    /// </summary>
    public readonly Btn BtnPanel = new("KASA PANELİ", BK.Primary) { FontPx = 15 };
    public readonly Btn BtnRetry = new("YENİDEN BAĞLAN", BK.Secondary) { FontPx = 15 };

    /// <summary>
    /// Text stays on one centred line and is cut with an ellipsis when too wide.
    /// </summary>
    const TextFormatFlags Center = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
        | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;

    public LockOverlay()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        Visible = false;
        Controls.Add(BtnPanel);
        Controls.Add(BtnRetry);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Each button takes half the width left after subtracting T.P(56), and is capped by
        // T.PM(220, 180).
        int w = Math.Min((Width - T.P(56)) / 2, T.PM(220, 180));
        int h = T.PM(52, 46), b = T.P(24), gap = T.P(12);
        // Centres both buttons with the gap between them as one group: for Width 500, w 200 and
        // gap 12, tw is 412 and x0 is 44.
        int tw = 2 * w + gap, x0 = (Width - tw) / 2;
        BtnRetry.SetBounds(x0, Height - b - h, w, h);
        BtnPanel.SetBounds(x0 + w + gap, Height - b - h, w, h);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clears with the parent's colour so the corners outside the rounded card blend in, or
        // with T.Bg when there is no parent.
        g.Clear(Parent?.BackColor ?? T.Bg);
        T.Hq(g);
        // Insets 1.5 on each side, so the card is 3 smaller than the control and its outline is
        // kept off the edge.
        var card = new RectangleF(1.5f, 1.5f, Width - 3f, Height - 3f);
        T.FillRound(g, T.Surface, card, T.P(18));
        T.DrawRound(g, Color.FromArgb(170, T.Red), card, T.P(18), Math.Max(2, T.P(2)));

        int d = T.PM(64, 56);
        var ic = new Rectangle((Width - d) / 2, T.P(26), d, d);
        using (var b = new SolidBrush(Color.FromArgb(42, T.Red))) g.FillEllipse(b, ic);
        using (var pen = new Pen(T.Red, Math.Max(3, T.P(4))) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // The cross arms reach 22% of the diameter from the centre: for d = 64, s is 14.08, so
            // each diagonal spans about 28 across.
            float cx = ic.X + d / 2f, cy = ic.Y + d / 2f, s = d * 0.22f;
            g.DrawLine(pen, cx - s, cy - s, cx + s, cy + s);
            g.DrawLine(pen, cx + s, cy - s, cx - s, cy + s);
        }

        // Text rows stack downward from just below the icon, each advance slightly taller than its
        // row.
        int yy = ic.Bottom + T.P(16);
        T.Text1(g, L.T("KASA BAĞLANTISI YOK"), T.F(21, FontStyle.Bold, "Segoe UI"), T.Red, R(yy, 32), Center); yy += T.P(38);
        var f2 = T.F(13.5f, FontStyle.Regular, "Segoe UI");
        T.Text1(g, L.T("Satış durduruldu; barkod ve ürün girişi kapalı."), f2, T.Text, R(yy, 24), Center); yy += T.P(26);
        T.Text1(g, L.T("Bağlantı kurulduğunda satış kendiliğinden devam eder."), f2, T.Muted, R(yy, 24), Center);
    }

    /// <summary>
    /// Builds a full-width strip at y, so centred text is centred across the whole control.
    /// </summary>
    Rectangle R(int y, int h) => new(0, y, Width, T.P(h));
}
