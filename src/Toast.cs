using System;
using System.Drawing;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>Geçici bildirim: türüne göre renkli (Danger, Warning, Success, Info) yuvarlak şerit;
/// süresi dolunca kendini gizler. ms ≤ 0 yenisi gelene dek kalır; boş yazı hemen gizler.</summary>
public class Toast : Control
{
    private string _msg = "";
    private BK _kind = BK.Info;
    private readonly System.Windows.Forms.Timer _t = new System.Windows.Forms.Timer();

    public Toast()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Color.Transparent;
        Visible = false;
        // The timer fires only once: the handler stops it before hiding the toast.
        _t.Tick += (s, e) => { _t.Stop(); Visible = false; };
    }

    public void Pop(string msg, BK kind, int ms)
    {
        // Stopping first keeps a tick left over from an earlier toast from hiding this one early.
        // The timer is restarted below with the new interval.
        _t.Stop();
        _msg = L.T(msg ?? "");
        _kind = kind;
        // Empty text hides the toast at once and starts no timer.
        if (_msg.Length == 0) { Visible = false; return; }
        Visible = true;
        BringToFront();
        Invalidate();
        // When ms is 0 or less, no timer starts, so the toast stays until the next Pop.
        if (ms > 0) { _t.Interval = ms; _t.Start(); }
    }

    private Font Yazi => T.F(16f, FontStyle.Bold);

    /// <summary>Verilen genişlikte yazının (gerekirse birkaç satır) sığdığı yükseklik.</summary>
    public int PreferredHeight(int width)
    {
        // The floor of 10 keeps measuring valid on very narrow widths. Measuring "X" for empty
        // text gives one line's height.
        int ic = Math.Max(10, width - 2 * T.P(20f));
        int h = TextRenderer.MeasureText(_msg.Length > 0 ? _msg : "X", Yazi, new Size(ic, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Height;
        return Math.Max(T.PM(52f, 44), h + 2 * T.P(14f));
    }

    private Color Renk => _kind switch
    {
        BK.Danger => T.Red,
        BK.Warning => T.Amber,
        BK.Success => T.Green,
        _ => T.Blue,
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        T.Hq(g);
        // The inset keeps the antialiased edge inside the control bounds.
        var r = new RectangleF(1f, 1f, Width - 2.5f, Height - 2.5f);
        // Capping the radius at half the height turns a short strip into a pill, so the corner
        // arcs never overlap.
        float rad = Math.Min(T.P(14f), Height / 2f);
        T.FillRound(g, Renk, r, rad);
        var yazi = T.IsDark(Renk) ? Color.White : T.C("#111827");
        TextRenderer.DrawText(g, _msg, Yazi, new Rectangle(T.P(20f), 0, Width - 2 * T.P(20f), Height), yazi,
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
            | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _t.Dispose();
        base.Dispose(disposing);
    }
}
