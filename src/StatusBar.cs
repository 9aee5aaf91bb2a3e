/*
 * Paints a one-line status strip from public fields. Items are laid out left to right by local
 * helpers that draw and then advance a shared x: database state, the Okc info and state, then the
 * cashier. The version sits at the right edge. A timed message is fitted into the space between
 * the left items and the version.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>Alt durum çubuğu: bağlantı, ÖKC durumu, kasiyer, sürüm ve kısa mesajlar.</summary>
public class StatusBar : Control
{
    /// <summary>
    /// These fields are read only in OnPaint, so a change shows on the next paint of the control.
    /// </summary>
    public bool DbOnline = true;
    public int OkcLevel;
    public string OkcInfo = "";
    public string OkcState = "";
    public string Cashier = "";
    public string Version = "";
    public string Msg = "";
    public Color MsgColor;
    /// <summary>
    /// The message stays visible until the first paint after this time. Nothing here schedules that
    /// paint.
    /// </summary>
    public DateTime MsgEnd;

    public StatusBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = T.Bar;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(T.Bar);
        T.Hq(g);
        using (Pen pen = new(T.Dark ? T.Border : T.Bar2))
        {
            g.DrawLine(pen, 0, 0, Width, 0);
        }
        Font f = T.F(12, FontStyle.Regular), b = T.F(12, FontStyle.Bold);
        Color muted = T.C("#94A3B8");
        int x = T.P(14), d = T.P(8);
        // Dot, Txt and Sep all move x forward after drawing, so the order of the calls below sets
        // the left-to-right layout.
        void Dot(Color c)
        {
            using SolidBrush sb = new(c);
            g.FillEllipse(sb, x, (Height - d) / 2f, d, d);
            x += d + T.P(6);
        }
        void Txt(string s, Font ff, Color cl)
        {
            int w = T.Measure(s, ff).Width;
            TextRenderer.DrawText(g, L.T(s), ff, new Rectangle(x, 0, w + 2, Height), cl, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            x += w;
        }
        void Sep()
        {
            x += T.P(10);
            using Pen sep = new(Color.FromArgb(70, muted));
            g.DrawLine(sep, x, T.P(6), x, Height - T.P(6));
            x += T.P(10);
        }
        Dot(DbOnline ? T.C("#22C55E") : T.C("#EF4444"));
        Txt(L.T(DbOnline ? "Çevrimiçi" : "Çevrimdışı · veritabanı yok"), b, DbOnline ? Color.White : T.C("#FCA5A5"));
        Sep();
        Txt(OkcInfo, f, T.C("#CBD5E1"));
        Sep();
        // OkcLevel 2 is green, 1 is amber, and any other value is red.
        Dot(OkcLevel == 2 ? T.C("#22C55E") : OkcLevel == 1 ? T.C("#F59E0B") : T.C("#EF4444"));
        Txt(L.T(OkcState), b, OkcLevel == 2 ? T.C("#86EFAC") : OkcLevel == 1 ? T.C("#FCD34D") : T.C("#FCA5A5"));
        Sep();
        Txt(L.T("Kasiyer:") + " ", f, muted);
        Txt(Cashier, b, Color.White);

        string sum = L.T("Sürüm:") + " " + Version;
        int sw = T.Measure(sum, f).Width;
        // The version is drawn only when it leaves more than 20 units of gap after the left items.
        // sx still bounds the message even when the version is skipped.
        int sx = Width - T.P(14) - sw;
        if (sx > x + T.P(20))
        {
            TextRenderer.DrawText(g, L.T(sum), f, new Rectangle(sx, 0, sw + 2, Height), muted, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
        if (Msg.Length > 0 && DateTime.Now < MsgEnd)
        {
            Font bb = T.F(12, FontStyle.Bold);
            // The message width is capped at the space between x and sx less 40 units. The message
            // is dropped when that leaves 40 units or less, and EndEllipsis trims longer text.
            int mw = Math.Min(T.Measure(Msg, bb).Width, sx - x - T.P(40));
            if (mw > T.P(40))
            {
                int mx = sx - T.P(18) - mw;
                // An empty MsgColor falls back to theme colours for both the dot and the text.
                using (SolidBrush sb = new(MsgColor.IsEmpty ? T.Accent : MsgColor))
                {
                    g.FillEllipse(sb, mx - d - T.P(6), (Height - d) / 2f, d, d);
                }
                TextRenderer.DrawText(g, L.T(Msg), bb, new Rectangle(mx, 0, mw + 2, Height), MsgColor.IsEmpty ? T.Text : MsgColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
        }
    }
}
