/*
 * Provides a vertically scrolling panel whose system scroll bars are kept hidden, paired with a
 * thin owner-drawn bar. QuietPanel puts one SlimScroll into its own parent, aligned to the panel's
 * right edge. It hands the bar two delegates: Get reads the panel's offset, content height and
 * visible height, and Set writes a new offset back. The panel calls Sync after scrolling, layout
 * and resizing, and Sync decides whether the bar is visible. Pressing and dragging on the panel,
 * or on any Label added to it, also scrolls it, with a dead zone so that plain clicks still
 * register.
 */
using System.Runtime.InteropServices;

namespace OblaLin;

/// <summary>İnce, özel çizilen kaydırma çubuğu. Konumu <see cref="Get"/> ile okur,
/// <see cref="Set"/> ile kaydırır; tutamak sürüklenebilir ya da çubuğa tıklanarak konum seçilir.</summary>
public class SlimScroll : Control
{
    /// <summary>
    /// Returns the offset from the top, the total content height and the visible height, in that
    /// order; the bar keeps no scroll state of its own and rereads these values on every paint,
    /// press and move.
    /// </summary>
    public Func<(int Top, int Toplam, int Gorunum)>? Get;
    public Action<int>? Set;
    public SlimScroll()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.StandardClick, false);
        Width = 8;
        Cursor = Cursors.Hand;
        // Starts hidden; only Sync makes it visible.
        Visible = false;
    }

    private (int Top, int Toplam, int Gorunum) Oku()
    {
        // A missing delegate, or one that throws, reads as all zeros, which Sync and Thumb both
        // treat as nothing to scroll.
        try { return Get?.Invoke() ?? (0, 0, 0); } catch { return (0, 0, 0); }
    }

    public void Sync()
    {
        var (_, toplam, gorunum) = Oku();
        // The bar shows only when content exceeds the view by more than 2 pixels and the view is
        // non-empty; for example, content 402 with a view of 400 keeps it hidden.
        bool gerekli = toplam > gorunum + 2 && gorunum > 0;
        if (Visible != gerekli) Visible = gerekli;
        if (gerekli) { BringToFront(); Invalidate(); }
    }

    private Rectangle Thumb()
    {
        var (top, toplam, gorunum) = Oku();
        if (toplam <= gorunum || gorunum <= 0) return Rectangle.Empty;
        // The thumb's share of the track matches the visible share, but it is never shorter than
        // T.P(28f). With Height 200, view 100 and total 400, h is 50. An offset of 150 out of a
        // maximum of 300 then puts the thumb at y 75.
        int h = Math.Max(T.P(28f), (int)((long)Height * gorunum / toplam));
        int y = (int)((long)(Height - h) * Math.Min(top, toplam - gorunum) / Math.Max(1, toplam - gorunum));
        return new Rectangle(0, y, Width, h);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? T.Bg2);
        T.Hq(g);
        T.FillRound(g, Color.FromArgb(T.Dark ? 36 : 26, T.Text),
            new RectangleF(Width / 2f - 1.5f, 0, 3f, Height), 1.5f);
        var th = Thumb();
        if (!th.IsEmpty)
            T.FillRound(g, Color.FromArgb(_drag ? 230 : 150,
                T.Dark ? T.C("#64748B") : T.C("#94A3B8")), th, Width / 2f);
    }

    private bool _drag;
    private int _dragOff;

    private void Git(int y)
    {
        var (_, toplam, gorunum) = Oku();
        int h = Math.Max(T.P(28f), (int)((long)Height * gorunum / Math.Max(1, toplam)));
        // Subtracting the grab offset stops the thumb from jumping under the pointer. For example,
        // y 100, grab 25 and a free track of 150 give a ratio of 0.5, which sets offset 150 out of
        // 300.
        float oran = Math.Clamp((float)(y - _dragOff) / Math.Max(1, Height - h), 0f, 1f);
        Set?.Invoke((int)(oran * (toplam - gorunum)));
        Sync();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        var th = Thumb();
        // A press on the thumb keeps the grab point. A press elsewhere centres the thumb on the
        // pointer, so a track click jumps there and then continues as a drag.
        _dragOff = th.Contains(e.Location) ? e.Y - th.Y : th.Height / 2;
        _drag = true;
        Git(e.Y);
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_drag) Git(e.Y);
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _drag = false; Invalidate();
        base.OnMouseUp(e);
    }
}

/// <summary>Sistem kaydırma çubuğu gizlenen panel: kaydırma içerikteki etiketleri ya da
/// paneli sürükleyerek ve yanına eklenen <see cref="SlimScroll"/> ile yapılır.
/// <see cref="WndProc"/> kaydırma/boyut iletilerinde sistem çubuğunu yeniden gizler.</summary>
public class QuietPanel : Panel
{
    [DllImport("user32.dll")] private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);
    private SlimScroll? _bar;
    /// <summary>
    /// Drag state is shared by the panel's own mouse overrides and by the handlers that Surukle
    /// attaches. _dragAt is in screen coordinates, _dragBas is the offset at the press, and
    /// _dragOldu latches once the dead zone is crossed.
    /// </summary>
    private bool _drag;
    private Point _dragAt;
    private int _dragBas;
    private bool _dragOldu;

    public QuietPanel()
    {
        AutoScroll = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        // Every Label added to the panel becomes a drag handle for scrolling.
        ControlAdded += (_, e) => { if (e.Control is Label lbl) Surukle(lbl); };
    }

    private void Gizle()
    {
        if (IsHandleCreated) { try { ShowScrollBar(Handle, 3 /*BOTH*/, false); } catch { } }
    }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Gizle(); }

    protected override void WndProc(ref Message m)
    {
        // These position-change, non-client-paint, scroll and wheel messages can bring the system
        // bars back, so they are hidden before base handling. The bar is synced afterwards so that
        // it reads the offset base has just applied.
        if (m.Msg is 0x0047 or 0x0085 or 0x0114 or 0x0115 or 0x020A) Gizle();
        base.WndProc(ref m);
        if (m.Msg is 0x0047 or 0x0114 or 0x0115 or 0x020A) _bar?.Sync();
    }

    /// <summary>Dikey kaydırma konumu (0 = en üst).</summary>
    public int Dikey
    {
        // AutoScrollPosition reports negative offsets but is assigned positive ones. The getter
        // negates Y; the setter negates X to keep the horizontal position and clamps the vertical
        // value at zero.
        get => -AutoScrollPosition.Y;
        set => AutoScrollPosition = new Point(-AutoScrollPosition.X, Math.Max(0, value));
    }

    // Çubuğu üst konteynere ekle ve panelin sağ kenarına hizala.
    private void BarKur()
    {
        if (Parent == null) return;
        // Created once. Reporting a visible height of zero while the panel is hidden makes Sync
        // hide the bar.
        _bar ??= new SlimScroll { Get = () => (Dikey, DisplayRectangle.Height, Visible ? ClientSize.Height : 0), Set = v => Dikey = v };
        // The bar is a sibling in the panel's parent, so it moves whenever the panel changes
        // parent.
        if (_bar.Parent != Parent) { _bar.Parent?.Controls.Remove(_bar); Parent.Controls.Add(_bar); }
        _bar.SetBounds(Right - _bar.Width - T.P(2f), Top + T.P(4f), _bar.Width, Math.Max(0, Height - T.P(8f)));
        _bar.Visible = Visible;
        _bar.Sync();
    }
    protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); BarKur(); }
    protected override void OnResize(EventArgs eventargs) { base.OnResize(eventargs); BarKur(); }
    protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); BarKur(); }
    /// <summary>
    /// The bar is repositioned only when the panel becomes visible.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (_bar != null) { _bar.Visible = Visible; if (Visible) BarKur(); } }
    protected override void OnLayout(LayoutEventArgs levent) { base.OnLayout(levent); Gizle(); _bar?.Sync(); }
    protected override void Dispose(bool disposing)
    {
        if (disposing && _bar != null)
        {
            // The bar lives in the parent's Controls, so it must be detached there before it is
            // disposed.
            _bar.Parent?.Controls.Remove(_bar);
            _bar.Dispose(); _bar = null;
        }
        base.Dispose(disposing);
    }

    public void Surukle(Control c)
    {
        // Screen coordinates are used because the label itself moves as the content scrolls, which
        // would shift client coordinates under the pointer.
        c.MouseDown += (s, e) => { _drag = true; _dragOldu = false; _dragAt = ((Control)s!).PointToScreen(e.Location); _dragBas = Dikey; };
        c.MouseMove += (s, e) =>
        {
            if (!_drag) return;
            var p = ((Control)s!).PointToScreen(e.Location);
            int fark = _dragAt.Y - p.Y;
            if (!_dragOldu && Math.Abs(fark) < T.P(8f)) return;  // hafif salınım tıklamayı yutmasın
            // Once the dead zone has been crossed, even small moves scroll until the next press.
            _dragOldu = true;
            Dikey = _dragBas + fark;
            _bar?.Sync();
        };
        c.MouseUp += (_, _) => _drag = false;
    }

    /// <summary>Panel üstünde de basılı-sürükle ile kaydırma —
    /// küçük hareketler kaydırma sayılmaz.</summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        _drag = true; _dragOldu = false; _dragAt = PointToScreen(e.Location); _dragBas = Dikey;
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_drag)
        {
            var p = PointToScreen(e.Location);
            int fark = _dragAt.Y - p.Y;
            // Uses the same dead-zone rule as the label handlers in Surukle.
            if (_dragOldu || Math.Abs(fark) >= T.P(8f))
            {
                _dragOldu = true;
                Dikey = _dragBas + fark;
                _bar?.Sync();
            }
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e) { _drag = false; base.OnMouseUp(e); }
}
