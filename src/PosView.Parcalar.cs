/*
 * Three self-painted controls for the sales screen: the device status button, the keypad display
 * and the cart list. Each keeps its own display state, set through public fields or Set/SetRows,
 * and draws everything in OnPaint with the T helpers. The cart list also handles touch: it scrolls
 * by drag or wheel and raises LineClick with the touched row's Idx.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>Üst şeritteki kasa durum düğmesi: renkli nokta, başlık ve alt satır.
/// Mini (klasik kısayol şeridi) iken yalnız başlık yazılır.</summary>
public class OkcButton : Btn
{
    /// <summary>
    /// Starts as Fail, so the dot is red until the first Set.
    /// </summary>
    OkcState durum = OkcState.Fail;
    string baslik = "", alt = "";
    public bool Mini;

    public OkcButton() : base("", BK.Secondary) { }

    public void Set(OkcState s, string baslik, string alt)
    {
        // Repainting is skipped when state, title and subtitle are all unchanged; null texts are
        // stored as empty.
        if (durum == s && this.baslik == baslik && this.alt == alt) return;
        durum = s; this.baslik = baslik ?? ""; this.alt = alt ?? "";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        T.Hq(g);
        // Ok is green, Connecting amber and Sim blue; every other state is red.
        Color renk = durum switch { OkcState.Ok => T.Green, OkcState.Connecting => T.Amber, OkcState.Sim => T.Blue, _ => T.Red };
        Color yazi = Kind == BK.Custom ? Color.Black : T.Text;
        int d = T.P(10), x = T.P(10);
        using (var b = new SolidBrush(renk)) g.FillEllipse(b, x, (Height - d) / 2, d, d);
        var r = new Rectangle(x + d + T.P(8), 0, Width - x - d - T.P(14), Height);
        // A single bold line is drawn when mini, when there is no subtitle, or when the button is
        // shorter than T.P(34); in mini mode the font is 12 instead of 13.5.
        if (Mini || alt.Length == 0 || Height < T.P(34))
        {
            T.Text1(g, L.T(baslik), T.F(Mini ? 12f : 13.5f, FontStyle.Bold), yazi, r, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            return;
        }
        // Otherwise the text area is split in halves: the title sits at the bottom of the upper
        // half and the subtitle at the top of the lower half.
        int h = r.Height / 2;
        T.Text1(g, L.T(baslik), T.F(13.5f, FontStyle.Bold), yazi, new Rectangle(r.X, r.Y + T.P(2), r.Width, h), TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
        T.Text1(g, L.T(alt), T.F(11.5f), T.Muted, new Rectangle(r.X, r.Y + h, r.Width, h - T.P(2)), TextFormatFlags.Top | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>Tuş takımının üstündeki gösterge: üst satır, sol etiket ve 7 segment tutar;
/// terazi açıkken altında ağırlık (kg) gösterilir.</summary>
public class KeypadDisplay : Control
{
    public string TopText = "", LeftText = "", Value = "";
    public bool ScaleOn, ScaleOk, ScaleStable, Prompting;
    public decimal ScaleKg;
    /// <summary>Elle girilen ağırlık (yazılırken); null ise teraziden gelen gösterilir.</summary>
    public string? ElleKg;

    public KeypadDisplay()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? T.Bg);
        T.Hq(g);
        // Prompting switches the lit color to amber so a pending question stands out.
        Color zemin = Color.FromArgb(12, 16, 14), yak = Prompting ? T.Amber : Color.FromArgb(64, 255, 140), son = Color.FromArgb(26, 40, 32);
        T.FillRound(g, zemin, new RectangleF(0, 0, Width - 1, Height - 1), T.P(8));
        int pad = T.P(8);
        // The header height is used only in the scale layout.
        int ustH = ScaleOn ? T.P(20) : Height - 2 * pad;
        if (!ScaleOn)
        {
            // Tek satır: solda üst yazı (ve etiket), sağda tutar
            int vw = Math.Min(Width / 2, T.P(150));
            // The label is appended with a middle dot only when it is not empty.
            string sol = LeftText.Length > 0 ? TopText + "  ·  " + LeftText : TopText;
            T.Text1(g, L.T(sol), T.F(12.5f, FontStyle.Bold), T.Mix(yak, zemin, 0.25f), new Rectangle(pad, 0, Width - vw - 3 * pad, Height), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            Deger(g, new Rectangle(Width - vw - pad, pad, vw, Height - 2 * pad), yak, son);
            return;
        }
        T.Text1(g, L.T(TopText), T.F(12.5f, FontStyle.Bold), T.Mix(yak, zemin, 0.25f), new Rectangle(pad, pad, Width - 2 * pad, ustH), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // Below the header the remaining height is split into two equal rows, one for the value
        // and one for the weight.
        int y = pad + ustH, kalan = Height - y - pad, satir = kalan / 2;
        T.Text1(g, L.T(LeftText), T.F(12f), T.Muted, new Rectangle(pad, y, Width / 3, satir), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        Deger(g, new Rectangle(Width / 3, y + T.P(2), Width * 2 / 3 - pad, satir - T.P(4)), yak, son);
        // Terazi satırı
        y += satir;
        // Color priority is manual entry (amber), then no scale (red), then stable (full lit); an
        // unstable reading is drawn dimmed.
        Color kgRenk = ElleKg != null ? T.Amber : !ScaleOk ? T.Red : ScaleStable ? yak : T.Mix(yak, zemin, 0.5f);
        string durum = ElleKg != null ? "ELLE" : !ScaleOk ? "TERAZİ YOK" : ScaleStable ? "SABİT" : "TARTILIYOR";
        T.Text1(g, "KG  ·  " + L.T(durum), T.F(11.5f, FontStyle.Bold), kgRenk, new Rectangle(pad, y, Width / 3, satir), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // A manual entry is shown exactly as typed; otherwise the reading is shown with three
        // decimals, or dashes when the scale is missing.
        string kg = ElleKg ?? (ScaleOk ? Fmt.F3(ScaleKg) : "-----");
        SevenSeg.Draw(g, kg, new Rectangle(Width / 3, y + T.P(2), Width * 2 / 3 - pad, satir - T.P(4)), kgRenk, son);
    }

    void Deger(Graphics g, Rectangle r, Color yak, Color son)
    {
        // 7 segmentin çizemediği (harfli) değerler düz yazıyla gösterilir
        var v = (Value ?? "").Replace(".", "");
        if (v.Length == 0) return;
        if (v.All(c => char.IsDigit(c) || c is ',' or '-' or ' ')) SevenSeg.Draw(g, v, r, yak, son);
        else T.Text1(g, Value ?? "", T.F(22f, FontStyle.Bold), yak, r, TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
    }
}

/// <summary>Sepet listesi: her satırda ad, alt bilgi ve tutar; seçili satır vurgulanır.
/// Dokunulan satır LineClick ile bildirilir; sığmayan satırlarda liste kaydırılır.</summary>
public class CartList : Control, IFitCheck
{
    List<CartRow> rows = new();
    /// <summary>
    /// Index of the first visible row.
    /// </summary>
    int ust;                 // kaydırma: ilk görünen satır
    /// <summary>
    /// basY of -1 means no press is in progress; basUst is the top row at the moment of the press.
    /// </summary>
    int basY = -1, basUst;
    public string EmptyHint = "";
    public event Action<int>? LineClick;
    /// <summary>
    /// Always false, since the list scrolls instead of overflowing.
    /// </summary>
    public bool Overflow => false;
    public string FitName => "Sepet";

    public CartList()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = T.Surface;
    }

    /// <summary>
    /// Kind 0 rows are the tall two-line ones; every other kind is a single short line.
    /// </summary>
    int SatirH(CartRow r) => r.Kind == 0 ? T.P(54) : T.P(34);
    int Sigan()
    {
        int h = 0, n = 0;
        // Counts how many rows from the end fit whole in the height. For example, with heights 54,
        // 34, 34 from the top and a height of 120, it counts 34+34=68 and stops before adding 54,
        // so 2 rows fit.
        for (int i = rows.Count - 1; i >= 0 && h + SatirH(rows[i]) <= Height; i--) { h += SatirH(rows[i]); n++; }
        return n;
    }

    public void SetRows(List<CartRow> yeni)
    {
        // A null list is treated as empty.
        rows = yeni ?? new();
        // Seçili satır görünür kalsın; yoksa son eklenen satır görünsün
        int secili = rows.FindIndex(r => r.Sel);
        int ilk = Math.Max(0, rows.Count - Sigan());
        // With 10 rows of which 4 fit, ilk is 6. With no selection the list shows rows 6 to 9. If
        // row 2 is selected while ust is 6, ust moves to 2. If row 4 is selected while ust is 3,
        // ust stays 3. If row 8 is selected, ust becomes 6.
        ust = secili >= 0 && secili < ust ? secili : secili >= 0 && secili < ilk ? Math.Min(ust, ilk) : ilk;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        T.Hq(g);
        if (rows.Count == 0)
        {
            // An empty cart shows the hint centered and word-wrapped.
            TextRenderer.DrawText(g, L.T(EmptyHint), T.F(14f), new Rectangle(T.P(24), 0, Width - T.P(48), Height), T.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return;
        }
        int y = 0, px = T.P(12);
        using var cizgi = new Pen(T.Border);
        // Rows are drawn from the top index until the bottom edge, so the last row may be cut off.
        for (int i = ust; i < rows.Count && y < Height; i++)
        {
            var r = rows[i];
            int h = SatirH(r);
            var rc = new Rectangle(0, y, Width, h);
            if (r.Sel) T.FillRound(g, T.Mix(T.Surface, T.Accent, 0.22f), new RectangleF(T.P(2), y + T.P(2), Width - T.P(4), h - T.P(4)), T.P(8));
            // An explicit row color wins; otherwise struck rows are muted.
            Color c = r.Color.IsEmpty ? (r.Strike ? T.Muted : T.Text) : r.Color;
            var f = T.F(r.Kind == 0 ? 15f : 13.5f, r.Kind is 0 or 1 ? FontStyle.Bold : FontStyle.Regular);
            int sagW = T.P(110);
            if (r.Kind == 0)
            {
                T.Text1(g, r.Title, f, c, new Rectangle(px, y + T.P(4), Width - sagW - 2 * px, h / 2), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                T.Text1(g, r.Sub, T.F(12f), T.Muted, new Rectangle(px, y + h / 2, Width - sagW - 2 * px, h / 2 - T.P(4)), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
            else
                T.Text1(g, r.Title, f, c, new Rectangle(px, y, Width - sagW - 2 * px, h), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            T.Text1(g, r.Right, T.F(15f, FontStyle.Bold), c, new Rectangle(Width - sagW - px, y, sagW, h), TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
            if (r.Strike)
                using (var p = new Pen(T.Muted, 1.5f)) g.DrawLine(p, px, y + h / 4 + T.P(4), Width - px, y + h / 4 + T.P(4));
            g.DrawLine(cizgi, px, y + h - 1, Width - px, y + h - 1);
            y += h;
        }
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); basY = e.Y; basUst = ust; }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (basY < 0 || e.Button != MouseButtons.Left) return;
        // Parmakla sürükleme: bir satır boyu kadar kayınca liste bir satır kayar
        int yeni = Math.Clamp(basUst - (e.Y - basY) / T.P(44), 0, Math.Max(0, rows.Count - Sigan()));
        if (yeni != ust) { ust = yeni; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Movement over T.P(12) counts as a drag and raises no click; the press is cleared before
        // either outcome.
        bool surukle = basY >= 0 && Math.Abs(e.Y - basY) > T.P(12);
        basY = -1;
        if (surukle || e.Button != MouseButtons.Left) return;
        int y = 0;
        for (int i = ust; i < rows.Count; i++)
        {
            int h = SatirH(rows[i]);
            // The hit row is found by walking row heights from the top index. Rows with a negative
            // Idx raise nothing, and a touch below the last row does nothing.
            if (e.Y >= y && e.Y < y + h) { if (rows[i].Idx >= 0) LineClick?.Invoke(rows[i].Idx); return; }
            y += h;
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each wheel event moves exactly one row whatever the delta size; wheel up shows earlier
        // rows.
        ust = Math.Clamp(ust - Math.Sign(e.Delta), 0, Math.Max(0, rows.Count - Sigan()));
        Invalidate();
    }
}
