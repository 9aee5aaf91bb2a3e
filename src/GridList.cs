/*
 * Provides a self-drawn, touch-oriented row list. Each GCol supplies a header, a function that
 * turns a row object into text, a width weight and an alignment. GridList holds the rows as plain
 * objects, a selected index, and a pixel scroll offset shared with a SlimScroll child. SetItems
 * and Step change the selection and scroll it into view; dragging and the wheel scroll the list.
 * Selection changes raise SelChanged, and a tap on the already selected row raises Activated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>Liste ızgarasının sütunu: başlık, satırdan metin, genişlik ağırlığı, sağa yaslı mı.</summary>
public class GCol
{
    public string Title;
    public Func<object, string> F;
    public float W;
    public bool Right;

    public GCol(string title, Func<object, string> f, float w = 1f, bool right = false)
    {
        Title = title ?? ""; F = f; W = w; Right = right;
    }
}

/// <summary>ListSheet'in kendi çizdiği satır listesi: başlık şeridi, ağırlıklı sütunlar, seçili satır,
/// sürükleyerek/tekerlekle kaydırma ve yanında <see cref="SlimScroll"/>.
///  · Kısa dokunuş satırı seçer; seçili satıra yeniden dokunuş (çift tıkın ikincisi de) <see cref="Activated"/>'dır.
///  · Odak almaz; yön tuşları sheet'ten <see cref="Step"/> ile gelir.</summary>
public class GridList : Control
{
    public List<GCol> Cols { get; set; } = new();
    public event Action? SelChanged;
    public event Action? Activated;
    /// <summary>Satır zemini (ör. e-Fatura mükellefi yeşil); Color.Empty sıradan zemindir.</summary>
    public Func<object, Color>? RowBack;
    private List<object> _rows = new();
    /// <summary>
    /// _sel is -1 when nothing is selected; _top is the scroll offset in pixels from the top of the
    /// first row.
    /// </summary>
    private int _sel = -1, _top;
    private readonly SlimScroll _bar;
    /// <summary>
    /// Press state: _bas while the left button is held and _surukle once the press has become a
    /// drag, plus the point and offset at press time.
    /// </summary>
    private bool _bas, _surukle;
    private Point _basAt;
    private int _basTop;

    public GridList()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        BackColor = T.Surface;
        // The bar reads the offset, the total row height and the body height through Get; Set
        // clamps a new offset and then repaints.
        _bar = new SlimScroll { Get = () => (_top, _rows.Count * SatirH, GovdeH), Set = v => { _top = Sinirla(v); Invalidate(); } };
        Controls.Add(_bar);
    }

    public object? Current => _sel >= 0 && _sel < _rows.Count ? _rows[_sel] : null;

    private int SatirH => T.PM(44f, 38);
    private int BaslikH => T.PM(38f, 32);
    private int GovdeH => Math.Max(0, Height - BaslikH);

    /// <summary>
    /// Example: 10 rows of 44 in a 300-pixel body give a largest offset of 140. When all rows fit,
    /// the Min turns negative and the result is 0.
    /// </summary>
    private int Sinirla(int top) => Math.Max(0, Math.Min(top, _rows.Count * SatirH - GovdeH));

    /// <summary>Satırları değiştirir; keep listede varsa seçili kalır, yoksa ilk satır seçilir.</summary>
    public void SetItems(List<object> rows, object? keep)
    {
        _rows = rows ?? new List<object>();
        // IndexOf matches with Equals, and an unknown keep falls back to the first row. SelChanged
        // fires even when the selection did not change.
        _sel = keep != null ? _rows.IndexOf(keep) : -1;
        if (_sel < 0) _sel = _rows.Count > 0 ? 0 : -1;
        _top = Sinirla(_top);
        Gorunur();
        _bar.Sync();
        Invalidate();
        SelChanged?.Invoke();
    }

    /// <summary>Seçimi n satır kaydırır (±1, ±10), uçlarda durur ve satırı görünür alana getirir.</summary>
    public void Step(int n)
    {
        if (_rows.Count == 0) return;
        // A missing selection counts as row 0. With 25 rows, selection 20 and n = 10, the result
        // is row 24; nothing fires if the row is unchanged.
        int yeni = Math.Max(0, Math.Min(_rows.Count - 1, (_sel < 0 ? 0 : _sel) + n));
        if (yeni == _sel) return;
        _sel = yeni;
        Gorunur();
        Invalidate();
        SelChanged?.Invoke();
    }

    private void Gorunur()
    {
        if (_sel < 0) return;
        // Scrolls only as far as needed: with rows of 44 and a 300 body, row 10 starts at 440, so
        // from offset 0 the new offset is 440 + 44 − 300 = 184.
        int y = _sel * SatirH;
        if (y < _top) _top = y;
        else if (y + SatirH > _top + GovdeH) _top = y + SatirH - GovdeH;
        _top = Sinirla(_top);
        _bar.Sync();
    }

    private int SatirAt(Point p) => p.Y < BaslikH ? -1 : (p.Y - BaslikH + _top) / SatirH;

    /// <summary>Sütun kenarları: ağırlıklara göre paylaştırılır, sonuncusu kalanı alır.</summary>
    private List<(int x, int w)> Sutunlar()
    {
        var l = new List<(int, int)>();
        int pad = T.P(12f), bos = T.P(12f);
        // The outer paddings, 10 for the scroll bar and a 12 gap between columns are subtracted
        // before the width is shared out.
        int gen = Width - 2 * pad - T.P(10f) - bos * Math.Max(0, Cols.Count - 1);
        float top = Math.Max(0.01f, Cols.Sum(c => Math.Max(0.01f, c.W)));
        int x = pad;
        for (int i = 0; i < Cols.Count; i++)
        {
            // The last column takes what is left, so rounding losses land there. At design scale,
            // width 600 with weights 1 and 2 gives gen 554: a first column of 184 at x 12, and a
            // last column of 370 at x 208.
            int w = i == Cols.Count - 1 ? Width - pad - T.P(10f) - x : (int)(gen * Math.Max(0.01f, Cols[i].W) / top);
            l.Add((x, Math.Max(1, w)));
            x += w + bos;
        }
        return l;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        _bar.SetBounds(Width - _bar.Width - T.P(2f), BaslikH + T.P(2f), _bar.Width, Math.Max(0, GovdeH - T.P(4f)));
        _top = Sinirla(_top);
        _bar.Sync();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        T.Hq(g);
        var sut = Sutunlar();
        int bh = BaslikH, rh = SatirH;
        using (var b = new SolidBrush(T.Mix(T.Surface, T.Surface2, .6f))) g.FillRectangle(b, 0, 0, Width, bh);
        var fb = T.F(13f, FontStyle.Bold);
        for (int i = 0; i < Cols.Count; i++)
            T.Text1(g, L.T(Cols[i].Title), fb, T.Muted, new Rectangle(sut[i].x, 0, sut[i].w, bh),
                Cols[i].Right ? TextFormatFlags.Right : TextFormatFlags.Left);
        using (var p = new Pen(T.Border)) g.DrawLine(p, 0, bh - 1, Width, bh - 1);
        // Clipping to the body stops a partly scrolled row from painting over the header.
        g.SetClip(new Rectangle(0, bh, Width, GovdeH));
        var fr = T.F(15f);
        var fs = T.F(15f, FontStyle.Bold);
        int ilk = _top / rh;
        for (int i = ilk; i < _rows.Count; i++)
        {
            int y = bh + i * rh - _top;
            if (y >= Height) break;
            var satir = _rows[i];
            bool secili = i == _sel;
            Color zemin = Color.Empty;
            try { zemin = RowBack?.Invoke(satir) ?? Color.Empty; } catch { }
            // Background priority: selection accent first, then RowBack, then the odd-row tint; a
            // RowBack that throws counts as no colour.
            if (secili) zemin = T.Accent;
            else if (zemin.IsEmpty && i % 2 == 1) zemin = T.Mix(T.Surface, T.Surface2, .35f);
            if (!zemin.IsEmpty)
                using (var b = new SolidBrush(zemin)) g.FillRectangle(b, 0, y, Width, rh);
            // When a coloured row's darkness differs from the theme's, white or near-black text is
            // used; otherwise the theme text colour is kept.
            Color yazi = secili ? T.OnAccent : !zemin.IsEmpty && T.IsDark(zemin) != T.Dark ? (T.IsDark(zemin) ? Color.White : T.C("#111827")) : T.Text;
            for (int c = 0; c < Cols.Count; c++)
            {
                string s;
                // Yazısı okunamayan sütun boş görünür.
                try { s = Cols[c].F(satir) ?? ""; } catch { s = ""; }
                T.Text1(g, s, secili ? fs : fr, yazi, new Rectangle(sut[c].x, y, sut[c].w, rh),
                    Cols[c].Right ? TextFormatFlags.Right : TextFormatFlags.Left);
            }
            using (var p = new Pen(T.Mix(T.Border, T.Surface, .5f))) g.DrawLine(p, 0, y + rh - 1, Width, y + rh - 1);
        }
        g.ResetClip();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _bas = true; _surukle = false; _basAt = e.Location; _basTop = _top;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_bas) return;
        int fark = _basAt.Y - e.Y;
        // Küçük kayma dokunuş sayılır; 8 pikselden sonra liste parmakla kayar.
        if (!_surukle && Math.Abs(fark) < T.P(8f)) return;
        _surukle = true;
        // A drag scrolls relative to the offset at press time, so the list follows the finger.
        _top = Sinirla(_basTop + fark);
        _bar.Sync();
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_bas) return;
        _bas = false;
        // A drag never changes the selection.
        if (_surukle) return;
        int i = SatirAt(e.Location);
        if (i < 0 || i >= _rows.Count) return;
        if (i == _sel) { Activated?.Invoke(); return; }
        _sel = i;
        Invalidate();
        SelChanged?.Invoke();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Only the wheel's direction counts: each event scrolls three rows.
        _top = Sinirla(_top - Math.Sign(e.Delta) * SatirH * 3);
        _bar.Sync();
        Invalidate();
    }
}
