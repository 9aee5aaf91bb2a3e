/*
 * Paints a receipt's live items as a non-selectable, double-buffered list. Set stores the receipt
 * and requests a repaint. OnPaint reads the receipt's Live sequence and fits as many rows as the
 * height allows, showing only the newest items and highlighting the last one. Below 900 scaled
 * pixels of width it switches to a two-line compact row. Every size and font size is multiplied by
 * K.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace OblaLin;

public class CdList : Control
{
    private float _k;
    private Receipt? _rc;

    public float K
    {
        get => _k;
        set
        {
            // Changes of 0.001 or less are ignored, so near-equal assignments don't cause a
            // repaint.
            if (Math.Abs(_k - value) > 0.001f)
            {
                _k = value;
                Invalidate();
            }
        }
    }

    public CdList(float k)
    {
        _k = k;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = T.Bar;
    }

    public void Set(Receipt rc)
    {
        _rc = rc;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(BackColor);
        // Until Set has been called, only the background is drawn.
        if (_rc is null) return;
        T.Hq(g);
        bool compact = Width < 900 * _k;
        int pad = (int)((compact ? 24 : 48) * _k);
        int row = (int)((compact ? 84 : 58) * _k);
        using var fPrice = new Font("Segoe UI", 30 * _k, FontStyle.Bold, GraphicsUnit.Pixel);
        using var fSub = new Font("Segoe UI", 26 * _k, GraphicsUnit.Pixel);
        using var fName = new Font("Segoe UI", 24 * _k, FontStyle.Bold, GraphicsUnit.Pixel);
        var items = _rc.Live.ToList();
        int headerH = (int)(44 * _k);
        // Example: with K 1, Height 600 and the wide layout, (600 - 44 - 16) / 58 gives 9 rows. At
        // least one row is always allowed.
        int maxRows = Math.Max(1, (Height - headerH - (int)(16 * _k)) / row);
        // The oldest items are skipped so the newest fill the visible rows. For example, 12 items
        // and 9 rows start drawing at index 3.
        int first = Math.Max(0, items.Count - maxRows);

        TextRenderer.DrawText(g, L.T("ALINAN ÜRÜNLER") + "  ·  " + items.Count + " " + L.T("kalem"), fName,
            new Rectangle(pad, (int)(8 * _k), Width - 2 * pad, headerH), T.C("#64748B"), T.LeftVC);
        int y = headerH + (int)(12 * _k);

        // The wide layout reserves fixed-width columns on the right for quantity × price and the
        // line total. The name gets the remaining width.
        int totW = (int)(220 * _k), qtyW = (int)(330 * _k);
        for (int i = first; i < items.Count; i++)
        {
            var entry = items[i];
            bool last = (i == items.Count - 1);
            // The final item, which is the newest, gets a filled band behind it and white text.
            if (last) using (var b = new SolidBrush(T.C("#13202F"))) g.FillRectangle(b, pad / 2, y, Width - pad, row);
            Color fg = last ? Color.White : T.C("#CBD5E1");
            if (compact)
            {
                // A compact row puts the name on the first line. On the second line, quantity and
                // total share one rectangle, aligned left and right.
                int line1 = y + (int)(6 * _k);
                int lineH = (int)(38 * _k);
                TextRenderer.DrawText(g, entry.Name, fPrice, new Rectangle(pad, line1, Width - 2 * pad, lineH), fg, T.LeftEndVC);
                TextRenderer.DrawText(g, L.T(Fmt.Q(entry.Qty, entry.Unit) + " × " + T.Num(entry.Price)), fSub, new Rectangle(pad, line1 + lineH, Width - 2 * pad, lineH), T.C("#94A3B8"), T.LeftVC);
                TextRenderer.DrawText(g, T.Num(entry.LineTotal), fPrice, new Rectangle(pad, line1 + lineH, Width - 2 * pad, lineH), fg, T.RightVC);
                using (var p = new Pen(T.C("#1E293B"))) g.DrawLine(p, pad, y + row - 1, Width - pad, y + row - 1);
                y += row;
                continue;
            }
            TextRenderer.DrawText(g, entry.Name, fPrice, new Rectangle(pad, y, Width - 2 * pad - totW - qtyW, row), fg, T.LeftEndVC);
            TextRenderer.DrawText(g, L.T(Fmt.Q(entry.Qty, entry.Unit) + " × " + T.Num(entry.Price)), fSub, new Rectangle(Width - pad - totW - qtyW, y, qtyW, row), T.C("#94A3B8"), T.RightVC);
            TextRenderer.DrawText(g, T.Num(entry.LineTotal), fPrice, new Rectangle(Width - pad - totW, y, totW, row), fg, T.RightVC);
            // Drawing the separator at y + row - 1 keeps it inside the current row, so the next
            // row's band doesn't cover it.
            using (var p = new Pen(T.C("#1E293B"))) g.DrawLine(p, pad, y + row - 1, Width - pad, y + row - 1);
            y += row;
        }
    }
}
