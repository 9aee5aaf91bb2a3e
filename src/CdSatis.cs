/*
 * Draws the two lower parts of the customer screen. CdSatis hosts a CdList of the receipt's items
 * above a painted totals block. CdBant fills a strip with either a banner image or two store
 * messages. Set stores the totals and passes the receipt to the list. OnLayout then gives the list
 * whatever height the totals block (AltH) leaves free, and OnPaint draws that block with the same
 * offsets. CdBant shows only its background until Ayarla is called.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>Müşteri ekranının satış paneli: üstte alınan ürünler (<see cref="CdList"/>),
/// altta TOPLAM, döviz karşılığı, alınan tutar ve para üstü / kalan. Ölçü 1080 yükseklik tabanlıdır (K).</summary>
public class CdSatis : Control
{
    /// <summary>
    /// The list gets the same scale through K and is resized in OnLayout.
    /// </summary>
    private readonly CdList _list;
    private float _k = 1f;
    private decimal _toplam, _alinan;
    private string _fx = "";
    /// <summary>
    /// An empty label hides the bottom row and removes its 84 from AltH.
    /// </summary>
    private (string label, decimal amount) _alt = ("", 0m);

    public CdSatis()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = T.Bar;
        _list = new CdList(_k);
        Controls.Add(_list);
    }

    public float K
    {
        get => _k;
        set
        {
            // Changes smaller than 0.001 are ignored, so assigning the same scale again causes no
            // relayout or repaint.
            if (Math.Abs(_k - value) <= 0.001f) return;
            _k = value;
            _list.K = value;
            PerformLayout();
            Invalidate();
        }
    }

    public void Set(Receipt rc, CalcResult rs, string fx, (string label, decimal amount) alt)
    {
        // PerformLayout runs afterwards because the currency text, the paid amount and the bottom
        // row can change AltH, and so the list's height.
        _list.Set(rc);
        _toplam = rs.Total;
        _alinan = rs.Paid;
        _fx = fx ?? "";
        _alt = alt;
        PerformLayout();
        Invalidate();
    }

    /// <summary>
    /// Scales a design size and truncates it to whole pixels; at K = 0.5, P(190) is 95 and P(45) is
    /// 22.
    /// </summary>
    private int P(float v) => (int)(v * _k);

    /// <summary>Toplam bloğunun yüksekliği: TOPLAM + tutar, varsa döviz, alınan ve alt satırı.</summary>
    private int AltH => P(190) + (_fx.Length > 0 ? P(48) : 0) + (_alinan > 0 ? P(54) : 0)
                        + (_alt.label.Length > 0 ? P(84) : 0);

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The list takes the height above the totals block; Math.Max keeps it at 0 when the panel
        // is shorter than the block.
        _list.SetBounds(0, 0, Width, Math.Max(0, Height - AltH));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        T.Hq(g);
        // Painting starts at the list's bottom edge, the same y that OnLayout uses.
        int pad = P(32), y = Math.Max(0, Height - AltH);
        using (var p = new Pen(T.C("#334155"), Math.Max(1, P(2)))) g.DrawLine(p, pad, y, Width - pad, y);
        using var fEt = new Font("Segoe UI", Math.Max(8f, 30 * _k), FontStyle.Bold, GraphicsUnit.Pixel);
        using var fTop = new Font("Segoe UI", Math.Max(8f, 96 * _k), FontStyle.Bold, GraphicsUnit.Pixel);
        using var fOrta = new Font("Segoe UI", Math.Max(8f, 34 * _k), FontStyle.Bold, GraphicsUnit.Pixel);
        using var fAlt = new Font("Segoe UI", Math.Max(8f, 54 * _k), FontStyle.Bold, GraphicsUnit.Pixel);
        int w = Width - 2 * pad;
        // The steps 14 + 40 + 136 add up to the 190 that AltH reserves for the label and the
        // total. The optional rows advance by 48 and 54, exactly as AltH adds them.
        y += P(14);
        TextRenderer.DrawText(g, L.T("TOPLAM"), fEt, new Rectangle(pad, y, w, P(44)), T.C("#94A3B8"), T.LeftVC);
        y += P(40);
        TextRenderer.DrawText(g, T.Money(_toplam), fTop, new Rectangle(pad, y, w, P(124)), T.C("#5EEAD4"), T.RightVC);
        y += P(136);
        if (_fx.Length > 0)
        {
            TextRenderer.DrawText(g, _fx, fOrta, new Rectangle(pad, y, w, P(44)), T.C("#94A3B8"), T.RightVC);
            y += P(48);
        }
        // Only a positive paid amount shows this row; zero hides it.
        if (_alinan > 0)
        {
            TextRenderer.DrawText(g, L.T("Alınan"), fOrta, new Rectangle(pad, y, w, P(50)), T.C("#CBD5E1"), T.LeftVC);
            TextRenderer.DrawText(g, T.Money(_alinan), fOrta, new Rectangle(pad, y, w, P(50)), T.C("#CBD5E1"), T.RightVC);
            y += P(54);
        }
        if (_alt.label.Length > 0)
        {
            // The highlight band is 78 high inside the 84 that AltH reserves, and it reaches half
            // a padding further out than the text.
            using (var b = new SolidBrush(T.C("#13202F"))) g.FillRectangle(b, pad / 2, y, Width - pad, P(78));
            TextRenderer.DrawText(g, _alt.label, fOrta, new Rectangle(pad, y, w, P(78)), T.C("#FDE68A"), T.LeftVC);
            TextRenderer.DrawText(g, T.Money(_alt.amount), fAlt, new Rectangle(pad, y, w, P(78)), T.C("#FDE68A"), T.RightVC);
        }
    }
}

/// <summary>Müşteri ekranının alt bandı. Reklam klasörünün BANT alt klasöründe görsel varsa onu gösterir;
/// yoksa mağaza mesajlarını (Cd1/Cd2, boşsa Msg1/Msg2) yazar: satış paneli genişliğinde birincisi,
/// kalan genişlikte ikincisi.</summary>
public class CdBant : Control
{
    private string _m1 = "", _m2 = "";
    private int _satisW;
    private float _k = 1f;
    private string _resimYol = "";
    private Image? _resim;

    public CdBant()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = T.Bar;
    }

    public void Ayarla(Ayarlar a, int satisW, string reklamKlasoru, float k)
    {
        // Cd1 and Cd2 are used when they hold non-blank text, otherwise Msg1 and Msg2; null
        // settings give empty messages.
        _m1 = L.T(!string.IsNullOrWhiteSpace(a?.Cd1) ? a!.Cd1 : a?.Msg1 ?? "");
        _m2 = L.T(!string.IsNullOrWhiteSpace(a?.Cd2) ? a!.Cd2 : a?.Msg2 ?? "");
        _satisW = satisW;
        _k = k;
        string yol = "";
        try
        {
            // The banner is the alphabetically first file in BANT with a listed extension. Any I/O
            // error leaves no image, so the text is drawn instead.
            string d = Path.Combine(reklamKlasoru ?? "", "BANT");
            if (Directory.Exists(d))
                yol = Directory.GetFiles(d)
                    .Where(f => new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f).FirstOrDefault() ?? "";
        }
        catch { yol = ""; }
        // The image is reloaded only when the chosen path changes; the old image is disposed
        // first.
        if (yol != _resimYol)
        {
            _resimYol = yol;
            _resim?.Dispose();
            _resim = null;
            // Dosya kilitlenmesin diye bellekteki kopyasından okunur; akış resim durdukça açık kalır.
            if (yol.Length > 0)
                try { _resim = Image.FromStream(new MemoryStream(File.ReadAllBytes(yol))); }
                catch { _resim = null; }
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        T.Hq(g);
        if (_resim != null)
        {
            // Bant boyunca kaplar, taşan kısım ortadan kırpılır.
            float s = Math.Max((float)Width / _resim.Width, (float)Height / _resim.Height);
            // Cover example: a 1920×120 strip and a 1000×100 image give s = max(1.92, 1.2) = 1.92.
            // The image is drawn 1920×192 at y = -36, so 36 pixels are cut off at the top and at
            // the bottom.
            float w = _resim.Width * s, h = _resim.Height * s;
            g.DrawImage(_resim, (Width - w) / 2f, (Height - h) / 2f, w, h);
            return;
        }
        using (var p = new Pen(T.C("#334155"))) g.DrawLine(p, 0, 0, Width, 0);
        using var f1 = new Font("Segoe UI", Math.Max(8f, Height * 0.42f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var f2 = new Font("Segoe UI", Math.Max(8f, Height * 0.36f), FontStyle.Regular, GraphicsUnit.Pixel);
        var ortaVC = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                     | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        int pad = (int)(24 * _k);
        // When the sale width is zero or less, or leaves less than four paddings, both messages
        // share one centred line. The separator appears only when both messages are non-empty.
        if (_satisW <= 0 || _satisW >= Width - pad * 4)
        {
            TextRenderer.DrawText(g, _m1 + (_m1.Length > 0 && _m2.Length > 0 ? "  ·  " : "") + _m2, f1,
                new Rectangle(pad, 0, Width - 2 * pad, Height), Color.White, ortaVC);
            return;
        }
        // Otherwise the first message is centred over the sale panel in the larger bold font, and
        // the second over the remaining width in a smaller regular font.
        TextRenderer.DrawText(g, _m1, f1, new Rectangle(pad, 0, _satisW - 2 * pad, Height), Color.White, ortaVC);
        TextRenderer.DrawText(g, _m2, f2, new Rectangle(_satisW + pad, 0, Width - _satisW - 2 * pad, Height), T.C("#CBD5E1"), ortaVC);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _resim?.Dispose(); _resim = null; }
        base.Dispose(disposing);
    }
}
