/*
 * Draws a touch-screen button control entirely by hand. Colors() picks fill, text and outline
 * colours from Armed, Kind, Tint and Selected. OnPaint then adjusts those colours for disabled,
 * pressed and hover state, and paints a flat or glossy rounded surface. Photo tiles go to
 * PaintPhotoTile and return early; every other button gets main text, a sub label, corner text and
 * a badge. The mouse overrides keep the _hover and _down flags and repaint. Every text path stores
 * in Overflow whether the text did not fit.
 */
namespace OblaLin {

/// <summary>
/// Dokunmatik kasa düğmesi. Tüm tuş tipleri (ana, ikincil, karo, hap, özel vb.)
/// Kind ile seçilir; seçim/onay durumu, parlak yüzey, fotoğraflı karo, alt etiket,
/// köşe yazısı ve rozet burada çizilir.
/// </summary>
public class Btn : System.Windows.Forms.Control, IFitCheck {
    /// <summary>
    /// Text drawn under the main text; SayiTusu fills it with a letter group. It is hidden while
    /// Armed.
    /// </summary>
    public string Sub = "";
    /// <summary>
    /// Small text in the bottom-right corner of the inner area, drawn only on the normal text path.
    /// A leading "!" colours it red instead of faint.
    /// </summary>
    public string Corner = "";
    /// <summary>
    /// Used only by the Custom and Plain kinds; when Empty, those kinds fall back to T.Key.
    /// </summary>
    public System.Drawing.Color CustomBack = System.Drawing.Color.Empty;
    /// <summary>
    /// When set, this replaces the text colour for every kind, Armed included (see OnPaint).
    /// </summary>
    public System.Drawing.Color CustomFore = System.Drawing.Color.Empty;
    /// <summary>
    /// When set, this overrides the sub label colour on the normal path unless the button is
    /// disabled.
    /// </summary>
    public System.Drawing.Color SubColor = System.Drawing.Color.Empty;
    /// <summary>
    /// Stripe at the left edge of Tile buttons. Plain tiles draw it only when Tint is empty; photo
    /// tiles draw it always.
    /// </summary>
    public System.Drawing.Color AccentBar = System.Drawing.Color.Empty;
    /// <summary>
    /// Used by the Tile and Pill kinds: it gives the fill, a contrasting text colour and an
    /// unselected blend.
    /// </summary>
    public System.Drawing.Color Tint = System.Drawing.Color.Empty;
    /// <summary>
    /// "UST" (case-insensitive) puts the photo on top; any other value, including this default,
    /// makes the photo cover the whole tile.
    /// </summary>
    public string PhotoMode = "KAPLA";
    /// <summary>
    /// Starting main font size. The normal path may shrink it, and Armed caps it at 13.
    /// </summary>
    public float FontPx = 16f;
    /// <summary>
    /// Top and bottom colours of the glossy gradient. When empty, they are derived from the fill;
    /// an explicit ParlakUst also raises the rim alpha from 55 to 80.
    /// </summary>
    public System.Drawing.Color ParlakUst = System.Drawing.Color.Empty;
    public System.Drawing.Color ParlakAlt = System.Drawing.Color.Empty;
    public System.Drawing.FontStyle Style = System.Drawing.FontStyle.Bold;
    public float SubPx = 12.5f;
    /// <summary>
    /// Passed to T.AlignFlags for drawing. The Top* and Bottom* values also choose where the main
    /// text sits vertically.
    /// </summary>
    public System.Drawing.ContentAlignment Align = System.Drawing.ContentAlignment.MiddleCenter;
    /// <summary>
    /// Passed through T.P before every use.
    /// </summary>
    public float Radius = 10f;
    /// <summary>
    /// Chooses the colour set in Colors(). Tile also enables the photo, accent bar, selection ring
    /// and bottom-anchored sub label.
    /// </summary>
    public BK Kind;

    /// <summary>
    /// Changes colours only for Tile and Pill. A selected Tile also gets an accent ring.
    /// </summary>
    public bool Selected;
    /// <summary>
    /// Overrides the colours with red, replaces the text with ArmText or a default prompt, hides
    /// Sub, and turns off photo tiles and Ellipsis mode.
    /// </summary>
    public bool Armed;
    /// <summary>
    /// Single-line mode: the main text is cut with an ellipsis instead of shrunk to fit.
    /// </summary>
    public bool Ellipsis;
    /// <summary>
    /// When null, an Armed button shows a two-line prompt whose length depends on the button size.
    /// </summary>
    public string ArmText;
    /// <summary>
    /// Drawn only when Kind is Tile, the button is not Armed, and both sides are over 40 px.
    /// </summary>
    public System.Drawing.Image Photo;
    /// <summary>
    /// Last button pressed. OnClick reads it when the click arrives without mouse arguments.
    /// </summary>
    private System.Windows.Forms.MouseButtons _sonTus = System.Windows.Forms.MouseButtons.Left;
    /// <summary>
    /// Glossy gradient surface, drawn only when T.Klasik is off and both sides are over 20 px.
    /// </summary>
    public bool Parlak;
    /// <summary>
    /// Adds an angled gradient, a highlight, a glow arc, a gold frame and a shadow under the text;
    /// it needs Parlak.
    /// </summary>
    public bool Vurgu;
    /// <summary>
    /// A positive value draws a red circle with the count in the top-right corner.
    /// </summary>
    public int Badge;
    public object Data;
    private bool _hover, _down;
    /// <summary>
    /// Set on every paint path; true when the text had to be clipped or could not be laid out.
    /// </summary>
    public bool Overflow { get; private set; }

    /// <summary>
    /// Painting happens only in OnPaint, double-buffered and repeated on resize. The control never
    /// takes focus. With StandardDoubleClick off, the second tap of a quick pair raises Click
    /// instead of DoubleClick.
    /// </summary>
    public Btn(string text = "", BK kind = BK.Key) {
        SetStyle(System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer
                 | System.Windows.Forms.ControlStyles.UserPaint
                 | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
                 | System.Windows.Forms.ControlStyles.ResizeRedraw, true);
        SetStyle(System.Windows.Forms.ControlStyles.Selectable, false);
        SetStyle(System.Windows.Forms.ControlStyles.StandardDoubleClick, false);
        TabStop = false;          // fare+dokunmatik odaklı kiosk
        Text = text;
        Kind = kind;
        Cursor = System.Windows.Forms.Cursors.Hand;
    }

    /// <summary>Sayı tuş takımı düğmesi: onay turuncu, silme gri, rakamlar koyu;
    /// rakam tuşlarının altında harf grubu gösterilir.</summary>
    public static void SayiTusu(Btn b, string id) {
        // Indexed by digit value: 0 and 1 have no letters. For example, id "7" gives index 7, so
        // Sub becomes "PQRS".
        string[] harfler = { "", "", "ABC", "DEF", "GHI", "JKL", "MNO", "PQRS", "TUV", "WXYZ" };
        // Custom makes Colors() use the CustomBack set below.
        b.Kind = BK.Custom;
        b.Parlak = true;
        b.Style = System.Drawing.FontStyle.Bold;
        // The confirm key gets orange tones plus Vurgu, so it also gets the angled highlight and
        // the gold frame.
        if (id == "enter" || id == "✓") {
            b.CustomBack = System.Drawing.Color.FromArgb(255, 140, 0);
            b.ParlakUst = System.Drawing.Color.FromArgb(255, 196, 30);
            b.ParlakAlt = System.Drawing.Color.FromArgb(255, 106, 0);
            b.CustomFore = System.Drawing.Color.White;
            b.Vurgu = true;
        } else if (id == "bs" || id == "clr" || id == "⌫" || id == "C") {
            b.CustomBack = System.Drawing.Color.FromArgb(74, 79, 87);
            b.ParlakUst = System.Drawing.Color.FromArgb(98, 104, 113);
            b.ParlakAlt = System.Drawing.Color.FromArgb(56, 60, 67);
        } else {
            b.CustomBack = System.Drawing.Color.FromArgb(30, 31, 34);
            b.ParlakUst = System.Drawing.Color.FromArgb(46, 47, 51);
            b.ParlakAlt = System.Drawing.Color.FromArgb(20, 21, 23);
        }
        // Ids that are not a single digit, such as "enter", clear any earlier Sub.
        b.Sub = id.Length == 1 && char.IsDigit(id[0]) ? harfler[id[0] - '0'] : "";
    }

    /// <summary>
    /// Newlines become spaces so the name fits on one line; null Text gives "Btn[]".
    /// </summary>
    public string FitName => "Btn[" + (Text ?? "").Replace("\n", " ") + "]";

    protected override void OnTextChanged(System.EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnMouseEnter(System.EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// _down is cleared as well, so a press dragged off the button no longer looks pressed.
    /// </summary>
    protected override void OnMouseLeave(System.EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// The button is recorded here so OnClick can judge clicks that arrive with plain EventArgs.
    /// </summary>
    protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) { _sonTus = e.Button; _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnClick(System.EventArgs e) {
        // Yalnız sol tık Click üretir; sağ tıkta olay yutulur.
        var mev = e as System.Windows.Forms.MouseEventArgs;
        // With plain EventArgs, only a recorded right button is dropped. The flag is reset to Left
        // so a later click without mouse arguments goes through.
        if ((mev != null && mev.Button != System.Windows.Forms.MouseButtons.Left)
            || (mev == null && _sonTus == System.Windows.Forms.MouseButtons.Right)) {
            _sonTus = System.Windows.Forms.MouseButtons.Left;
            return;
        }
        base.OnClick(e);
    }
    protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(System.EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    /// <summary>Türe/seçime/duruma göre (dolgu, yazı, kenarlık) renkleri.</summary>
    private (System.Drawing.Color fill, System.Drawing.Color fore, System.Drawing.Color stroke) Colors() {
        // Armed is checked before Kind, so it overrides every kind.
        if (Armed) return (T.Red, System.Drawing.Color.White, T.Red);
        switch (Kind) {
            case BK.Primary: return (T.Accent, T.OnAccent, T.Accent);
            case BK.Success: return (T.Green, System.Drawing.Color.White, T.Green);
            case BK.Danger:  return (T.RedSoft, T.Red, T.RedSoft);
            case BK.Info:    return (T.Blue, System.Drawing.Color.White, T.Blue);
            case BK.Violet:  return (T.Violet, System.Drawing.Color.White, T.Violet);
            case BK.Warning: return (T.AmberSoft, T.Amber, T.AmberSoft);
            case BK.Dark:    return (T.Bar2, T.Dark ? T.Text : System.Drawing.Color.White, T.Bar2);
            // A transparent fill means OnPaint skips the surface; pressing and hover then
            // substitute T.Key or T.Hover.
            case BK.Ghost:   return (System.Drawing.Color.Transparent, T.Muted, System.Drawing.Color.Transparent);
            case BK.Secondary: case BK.Squar: return (T.Surface2, T.Text, T.Border);
            case BK.Tile: {        // Karo: tint varsa tint zemin + kontrast yazı
                // A selected tinted tile keeps its tint fill but switches the outline to T.Accent.
                if (!Tint.IsEmpty) return (Tint, Contrast(Tint), Selected ? T.Accent : Tint);
                return (T.Surface, T.Text, Selected ? T.Accent : T.Border);
            }
            case BK.Pill: {
                if (!Tint.IsEmpty) {
                    return Selected ? (Tint, Contrast(Tint), Tint)
                                    : (T.Mix(T.Surface2, Tint, T.Dark ? 0.22f : 0.16f), T.Text, T.Mix(T.Border, Tint, 0.65f));
                }
                return Selected ? (T.PillSel, T.PillSelText, T.PillSel) : (T.Surface2, T.Text, T.Border);
            }
            case BK.Custom: case BK.Plain: {
                // Text colour falls back to white on dark fills and T.Text on light ones, unless
                // CustomFore is set.
                var b = CustomBack.IsEmpty ? T.Key : CustomBack;
                return (b, !CustomFore.IsEmpty ? CustomFore : (T.IsDark(b) ? System.Drawing.Color.White : T.Text), b);
            }
            // Key and any kind not listed above.
            default:         return (T.Key, T.KeyText, T.Key);
        }
    }

    /// <summary>Koyuysa beyaz, açıksa koyu (#111827).</summary>
    private static System.Drawing.Color Contrast(System.Drawing.Color c)
        => T.IsDark(c) ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(17, 24, 39);

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
        var grfx = e.Graphics;
        // Zemin üst denetimin rengiyle el ile doldurulur.
        grfx.Clear(Parent?.BackColor ?? T.Bg);
        T.Hq(grfx);
        var (back, fore, stroke) = Colors();
        if (!CustomFore.IsEmpty) fore = CustomFore;
        // Disabled wins over pressed and hover. A transparent fill is replaced by T.Bg before the
        // blend. Setting the stroke equal to the fill suppresses the outline, because the outline
        // step skips a stroke that equals the fill.
        if (!Enabled) { back = T.Mix(back.A == 0 ? T.Bg : back, T.Bg, 0.55f); fore = T.Faint; stroke = back; }
        else if (_down) back = back.A == 0 ? T.Key : T.Darker(back, 0.1f);
        else if (_hover) back = back.A == 0 ? T.Hover : (T.IsDark(back) ? T.Lighter(back, 0.08f) : T.Darker(back, 0.04f));
        // The half-pixel inset and the 1.5 px shrink keep the antialiased edge inside the bounds.
        // For example, 100×50 gives 0.5,0.5 at 98.5×48.5, so the right edge is at 99.
        var rect = new System.Drawing.RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        float rad = T.P(Radius);
        // A fully transparent fill draws no surface at all; only the outline and text follow.
        if (back.A > 0) {
            if (Parlak && !T.Klasik && Width > 20 && Height > 20) {
                // Yüzey: üst parlak → alt koyu gradyan
                var pR = rect;
                // This one rounded path is used for the gradient fill, the clips and the rim.
                using (var gp = T.Round(rect, rad)) {
                    var ust = ParlakUst.IsEmpty ? T.Lighter(back, 0.10f) : ParlakUst;
                    var alt = ParlakAlt.IsEmpty ? T.Darker(back, 0.08f) : ParlakAlt;
                    // Pressed darkens both gradient ends and hover lightens them, on top of the
                    // fill changes above.
                    if (_down) { ust = T.Darker(ust, 0.12f); alt = T.Darker(alt, 0.12f); }
                    else if (_hover) { ust = T.Lighter(ust, 0.06f); alt = T.Lighter(alt, 0.06f); }
                    // Vurgu'da gradyan açısı 65°, aksi halde dikey
                    using (var lb = new System.Drawing.Drawing2D.LinearGradientBrush(rect, ust, alt, Vurgu ? 65 : 90))
                        grfx.FillPath(lb, gp);
                    if (Vurgu) {
                        // 1) Üst-sol parlak bölge: kavisli alt sınırlı beyaz yansıma
                        var old = grfx.Save();
                        grfx.SetClip(gp);
                        using (var isik = new System.Drawing.Drawing2D.GraphicsPath()) {
                            // The highlight runs from the right edge at 18% of the height, curves
                            // to the left edge at 62%, and closes along the left and top edges 2
                            // px outside the rectangle.
                            isik.AddBezier(pR.Right, pR.Y + pR.Height * 0.18f,
                                           pR.Right - pR.Width * 0.35f, pR.Y + pR.Height * 0.36f,
                                           pR.X + pR.Width * 0.20f, pR.Y + pR.Height * 0.55f,
                                           pR.X - 2, pR.Y + pR.Height * 0.62f);
                            isik.AddLine(pR.X - 2, pR.Y + pR.Height * 0.62f, pR.X - 2, pR.Y - 2);
                            isik.AddLine(pR.X - 2, pR.Y - 2, pR.Right, pR.Y - 2);
                            isik.CloseFigure();
                            // White at alpha 46, or 14 while pressed.
                            using (var ib = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(_down ? 14 : 46, 255, 255, 255)))
                                grfx.FillPath(ib, isik);
                        }
                        // 2) Akkor çizgisi — sağdan sol alta kavisli
                        using (var arc = new System.Drawing.Pen(System.Drawing.Color.FromArgb(_down ? 24 : 100, 255, 240, 200),
                                System.Math.Max(1.5f, pR.Width * 0.025f))) {
                            grfx.DrawBezier(arc,
                                pR.Right, pR.Y + pR.Height * 0.55f,
                                pR.Right - pR.Width * 0.30f, pR.Y + pR.Height * 0.72f,
                                pR.X + pR.Width * 0.35f, pR.Y + pR.Height * 0.86f,
                                pR.X + pR.Width * 0.05f, pR.Bottom + 2);
                        }
                        grfx.Restore(old);
                        // 3) Altın çerçeve (150 alfa)
                        using (var frm = new System.Drawing.Pen(System.Drawing.Color.FromArgb(150, 255, 220, 90), 1.6f))
                            grfx.DrawPath(frm, gp);
                    }
                    // Cam yansıma lekesi + ince açık kenar (koyu zeminde daha soluk)
                    var old2 = grfx.Save();
                    grfx.SetClip(gp);
                    // Very dark fills (brightness under 0.2) get a fainter blob (alpha 13 instead
                    // of 26, 6 while pressed) in a different position.
                    bool koyuZeminde = T.IsDark(back) && back.GetBrightness() < 0.2f;
                    using (var blob = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(_down ? 6 : (koyuZeminde ? 13 : 26), 255, 255, 255))) {
                        if (koyuZeminde)
                            grfx.FillEllipse(blob, rect.X + rect.Width * 0.05f, rect.Y - rect.Height * 1.05f,
                                rect.Width * 1.6f, rect.Height * 1.65f);
                        else
                            grfx.FillEllipse(blob, rect.X - rect.Width * 0.35f, rect.Y - rect.Height * 0.95f,
                                rect.Width * 1.7f, rect.Height * 1.55f);
                    }
                    grfx.Restore(old2);
                    // A thin white rim; it is brighter when ParlakUst is set explicitly.
                    using (var hude = new System.Drawing.Pen(System.Drawing.Color.FromArgb(ParlakUst.IsEmpty ? 55 : 80, 255, 255, 255), 1.2f))
                        grfx.DrawPath(hude, gp);
                }
            } else
                T.FillRound(grfx, back, rect, rad);
        }
        // Photo tiles draw their own outline and text and return here, so Corner and Badge are not
        // drawn on them.
        if (Kind == BK.Tile && Photo != null && !Armed && Width > 40 && Height > 40) {
            PaintPhotoTile(grfx, rect, rad, fore);
            return;
        }
        // On a plain tile the accent bar appears only without Tint. The clip rounds its corners.
        if (Kind == BK.Tile && !AccentBar.IsEmpty && Tint.IsEmpty) {
            using (var gp = T.Round(rect, rad)) {
                var old = grfx.Save();
                grfx.SetClip(gp);
                using (var b = new System.Drawing.SolidBrush(AccentBar)) grfx.FillRectangle(b, 0, 0, System.Math.Max(3, T.P(4)), Height);
                grfx.Restore(old);
            }
        }
        // A selected tile gets a ring inset 1 px, at least 2 px wide. Otherwise an outline is
        // drawn only when it differs from the fill and is visible; for example, Secondary gets one
        // and Primary does not.
        if (Selected && Kind == BK.Tile) T.DrawRound(grfx, T.Accent, new System.Drawing.RectangleF(1, 1, Width - 3, Height - 3), rad, System.Math.Max(2, T.P(2)));
        else if (!stroke.Equals(back) && stroke.A > 0) T.DrawRound(grfx, stroke, rect, rad, 1);

        // --- metin ---
        int pad = System.Math.Max(T.Klasik ? 3 : 4, T.P(Kind == BK.Tile ? (T.Klasik ? 4 : 12) : (T.Klasik ? 4 : 8)));
        // Inner text area. Padding is at least 3 or 4 px, and larger on tiles unless T.Klasik is
        // on.
        var io = new System.Drawing.Rectangle(pad, pad, Width - 2 * pad, Height - 2 * pad);
        // An inner area of 4 px or less leaves no room for text, so nothing is drawn and Overflow
        // is set.
        if (io.Width <= 4 || io.Height <= 4) { Overflow = true; return; }
        // Without ArmText, the shorter prompt is used when the button is under T.P(64) tall or
        // T.P(120) wide.
        string main = L.T(Armed ? (ArmText ?? (Height < T.P(64) || Width < T.P(120) ? "TEKRAR\nBASIN" : "ONAYLAMAK İÇİN\nTEKRAR BASIN")) : (Text ?? ""));
        string sub = Armed ? "" : L.T(Sub ?? "");
        var subFont = T.F(SubPx, Kind == BK.Tile ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
        // The sub label height comes from measuring "Ag" (a letter with an ascender and one with a
        // descender) plus T.P(2); it is 0 without a sub label.
        int subH = sub.Length > 0 ? T.Measure("Ag", subFont).Height + T.P(2) : 0;
        // Alt etiket kendi yüksekliğini ayırır; ana metin kalan alana sığdırılır.
        var ta = new System.Drawing.Rectangle(io.X, io.Y, io.Width, io.Height - subH);
        var flags = System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.WordBreak
                  | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.TextBoxControl
                  | T.AlignFlags(Align);
        // Ellipsis mode ignores Armed buttons, which always go through the shrink-to-fit path
        // below.
        if (Ellipsis && !Armed) {
            // Tek satır, taşan metin üç noktayla kırpılır
            var tf = T.F(FontPx, Style);
            int keep = sub.Length > 0 ? T.Measure("Ag", subFont).Height : 0;
            var top = new System.Drawing.Rectangle(io.X, io.Y + (io.Height - tf.Height - keep) / 2, io.Width, tf.Height + T.P(2));
            System.Windows.Forms.TextRenderer.DrawText(grfx, L.T(main), tf, top, fore,
                System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPadding
                | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter | T.AlignFlags(Align));
            if (sub.Length > 0)
                System.Windows.Forms.TextRenderer.DrawText(grfx, L.T(sub), subFont,
                    new System.Drawing.Rectangle(io.X, top.Bottom, io.Width, keep),
                    T.IsDark(back) ? System.Drawing.Color.FromArgb(220, fore) : T.Muted,
                    System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPadding
                    | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter | T.AlignFlags(Align));
            // Here Overflow reports only a font taller than the inner area; text cut by the
            // ellipsis does not count.
            Overflow = io.Height < tf.Height;
            return;
        }
        // The prompt shown while Armed is capped at 13 px so its two lines fit small buttons.
        float fpx = Armed ? System.Math.Min(FontPx, 13f) : FontPx;
        var f = T.F(fpx, Style);
        // Yazı %70'e kadar küçültülür; o da sığmazsa Overflow.
        bool all = false;
        // Scales run from 1.0 down in 0.06 steps while at least 0.7; for FontPx 16 that is 16,
        // 15.04, 14.08 and so on. If nothing fits, f keeps the last, smallest font tried.
        for (float sc = 1.0f; sc >= 0.7f; sc -= 0.06f) {
            f = T.F(fpx * sc, Style);
            if (TextFits(main, f, ta)) { all = true; break; }
        }
        // Overflow is also set when the single-line sub label is more than 1 px wider than the
        // inner area.
        Overflow = !all || (sub.Length > 0 && T.Measure(sub, subFont).Width > io.Width + 1);
        // The wrapped height is measured again with the chosen font and then clamped to ta, so the
        // draw rectangle never grows past the space left above the sub label.
        var msz = System.Windows.Forms.TextRenderer.MeasureText(grfx, main, f, new System.Drawing.Size(ta.Width, int.MaxValue),
            System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.TextBoxControl | System.Windows.Forms.TextFormatFlags.WordBreak);
        int th = System.Math.Min(msz.Height, ta.Height);
        // Dikey konum Align'a göre; ortada alt etiketle birlikte ortalanır.
        int ty = Align == System.Drawing.ContentAlignment.TopCenter || Align == System.Drawing.ContentAlignment.TopLeft
                 || Align == System.Drawing.ContentAlignment.TopRight ? ta.Y
                : (Align == System.Drawing.ContentAlignment.BottomCenter || Align == System.Drawing.ContentAlignment.BottomLeft
                   || Align == System.Drawing.ContentAlignment.BottomRight) ? ta.Bottom - th
                : sub.Length > 0 ? io.Y + (io.Height - th - subH) / 2
                : ta.Y + (ta.Height - th) / 2;
        // Altın gölge metin
        if (Vurgu && Parlak && !T.Klasik)
            System.Windows.Forms.TextRenderer.DrawText(grfx, L.T(main), f,
                new System.Drawing.Rectangle(ta.X + 1, ty + 2, ta.Width, th), System.Drawing.Color.FromArgb(150, 120, 40, 0), flags);
        // The main text is drawn after the optional shadow (offset 1 right, 2 down), so it sits on
        // top.
        System.Windows.Forms.TextRenderer.DrawText(grfx, L.T(main), f, new System.Drawing.Rectangle(ta.X, ty, ta.Width, th), fore, flags);
        // On tiles the sub label sits at the bottom of the inner area; otherwise it follows the
        // main text directly. Its colour is faint when disabled, then SubColor, then a colour
        // based on the kind and the fill's darkness.
        if (sub.Length > 0)
            System.Windows.Forms.TextRenderer.DrawText(grfx, L.T(sub), subFont,
                new System.Drawing.Rectangle(io.X, Kind == BK.Tile ? io.Bottom - subH + T.P(2) : ty + th + T.P(2), io.Width, subH),
                !Enabled ? T.Faint : SubColor.IsEmpty ? (Kind == BK.Tile ? (Tint.IsEmpty ? T.AccentText : System.Drawing.Color.FromArgb(230, fore)) : (T.IsDark(back) ? System.Drawing.Color.FromArgb(220, fore) : T.Muted)) : SubColor,
                System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPadding
                | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter | T.AlignFlags(Align));
        // The size is measured in an 11 px regular font, and the text is right- and bottom-aligned
        // inside io.
        if (Corner.Length > 0) {
            var cf = T.F(11, System.Drawing.FontStyle.Regular);
            var sz = T.Measure(Corner, cf);
            var cr = new System.Drawing.Rectangle(io.Right - sz.Width, io.Bottom - sz.Height, sz.Width, sz.Height);
            System.Windows.Forms.TextRenderer.DrawText(grfx, L.T(Corner), cf, cr, Corner.StartsWith("!") ? T.Red : T.Faint,
                System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.EndEllipsis
                | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter);
        }
        // The circle is T.P(20) across, T.P(4) in from the top-right. A radius of half its size
        // makes it a circle.
        if (Badge > 0) {
            var bs = T.P(20);
            var br = new System.Drawing.RectangleF(Width - bs - T.P(4), T.P(4), bs, bs);
            T.FillRound(grfx, T.Red, br, bs / 2f);
            System.Windows.Forms.TextRenderer.DrawText(grfx, Badge.ToString(), T.F(11, System.Drawing.FontStyle.Bold),
                System.Drawing.Rectangle.Round(br), System.Drawing.Color.White,
                System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>Fotoğraflı karo: KAPLA = fotoğraf zemin + koyu gradyan + yazı altta,
    /// UST = fotoğraf üstte, metin altta.</summary>
    private void PaintPhotoTile(System.Drawing.Graphics g, System.Drawing.RectangleF r, float rad, System.Drawing.Color fore) {
        // Any PhotoMode other than "UST" takes the cover layout.
        bool kapli = !string.Equals(PhotoMode, "UST", System.StringComparison.OrdinalIgnoreCase);
        using (var gp = T.Round(r, rad)) {
            var cut = g.Save();
            // Everything up to Restore (photo, shade, overlays, text, accent bar) is clipped to
            // the rounded shape.
            g.SetClip(gp);
            int pad = System.Math.Max(6, T.P(kapli ? 10 : 9));
            string sub = Sub ?? "";
            // The UST layout uses a sub font at 88% of SubPx; both layouts draw it bold.
            var subFont = T.F(kapli ? SubPx : (SubPx * 0.88f), System.Drawing.FontStyle.Bold);
            int subH = sub.Length > 0 ? T.Measure("Ag", subFont).Height : 0;
            int w = Width - 2 * pad;
            var wrap = System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.TextBoxControl
                     | System.Windows.Forms.TextFormatFlags.WordBreak;
            var nameFlags = wrap | System.Windows.Forms.TextFormatFlags.EndEllipsis;
            var subFlags = System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPadding
                         | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter;
            if (kapli) {
                // An exception while drawing the photo is swallowed, so the shade and the text are
                // still drawn.
                try { ImageCache.DrawFit(g, Photo, new System.Drawing.Rectangle(0, 0, Width, Height)); } catch { }
                // Alt %72 koyu gradyan: açık fotoğrafta da metin okunur
                int shade = (int)(Height * 0.28f);
                using (var lb = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new System.Drawing.Rectangle(0, shade - 1, Width, Height - shade + 2),
                    System.Drawing.Color.Transparent, System.Drawing.Color.Black, 90f)) {
                    // InterpolationColors replaces the brush's two end colours. Alpha rises from 0
                    // at the top of the shade, to 120 at 38%, 225 at 78% and 240 at the bottom.
                    var cb = new System.Drawing.Drawing2D.ColorBlend {
                        Colors = new[] { System.Drawing.Color.FromArgb(0, 8, 10, 16), System.Drawing.Color.FromArgb(120, 8, 10, 16),
                                         System.Drawing.Color.FromArgb(225, 8, 10, 16), System.Drawing.Color.FromArgb(240, 8, 10, 16) },
                        Positions = new[] { 0f, 0.38f, 0.78f, 1f }
                    };
                    lb.InterpolationColors = cb;
                    g.FillRectangle(lb, 0, shade, Width, Height - shade);
                }
                // Press and hover feedback is drawn as overlays, because the fill colours are
                // hidden under the photo.
                if (_down)
                    using (var ov = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(70, 0, 0, 0))) g.FillRectangle(ov, 0, 0, Width, Height);
                else if (_hover)
                    using (var ov = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(28, 255, 255, 255))) g.FillRectangle(ov, 0, 0, Width, Height);
                // The name is stacked upward from the sub label, which occupies the last subH
                // pixels above the padding.
                int textBottom = Height - pad - subH;
                var nsTile = T.F(FontPx * 0.95f, System.Drawing.FontStyle.Bold);
                // İsim en çok 2 satıra sığana kadar küçültülür (en az %76)
                for (float sc = 0.95f; sc >= 0.76f; sc -= 0.06f) {
                    nsTile = T.F(FontPx * sc, System.Drawing.FontStyle.Bold);
                    if (System.Windows.Forms.TextRenderer.MeasureText(g, Text ?? "", nsTile, new System.Drawing.Size(w, int.MaxValue),
                        wrap).Height <= nsTile.Height * 2) break;
                }
                int namH = System.Math.Min(System.Windows.Forms.TextRenderer.MeasureText(g, Text ?? "", nsTile, new System.Drawing.Size(w, int.MaxValue),
                    wrap).Height, nsTile.Height * 2);
                // The name box is at least one line tall and at most the space above textBottom,
                // even if that pushes it above the top edge.
                namH = System.Math.Max(nsTile.Height, System.Math.Min(namH, textBottom - T.P(2) - pad));
                var nr = new System.Drawing.Rectangle(pad, textBottom - T.P(1) - namH, w, namH);
                System.Windows.Forms.TextRenderer.DrawText(g, L.T(Text ?? ""), nsTile, nr, System.Drawing.Color.White, nameFlags);
                if (sub.Length > 0)
                    System.Windows.Forms.TextRenderer.DrawText(g, L.T(sub), subFont, new System.Drawing.Rectangle(pad, textBottom, w, subH),
                        T.Lighter(T.Accent, 0.30f), subFlags);
                // A name box starting above the tile's top edge counts as overflow.
                Overflow = nr.Y < 0;
            } else {
                // Fotoğraf üstte, isim ve alt etiket altta
                var tf = T.F(FontPx * 0.86f, System.Drawing.FontStyle.Bold);
                // Two name lines are tried first. If that leaves the photo band under 40% of the
                // height, one line is used instead.
                int nameH = tf.Height * 2;
                int gapY = Height - nameH - subH - pad - T.P(8);
                if (gapY < Height * 0.4f) { nameH = tf.Height; gapY = Height - nameH - subH - pad - T.P(8); }
                // The photo fills the band from T.P(3) down to T.P(6) above the divider, never
                // less than 1 px tall.
                try { ImageCache.DrawFit(g, Photo, new System.Drawing.Rectangle(0, T.P(3), Width, System.Math.Max(1, gapY - T.P(6)))); } catch { }
                using (var bp = new System.Drawing.Pen(T.Border)) g.DrawLine(bp, 0, gapY, Width, gapY);
                if (_down)
                    using (var ov = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(50, 0, 0, 0))) g.FillRectangle(ov, 0, 0, Width, Height);
                else if (_hover)
                    using (var ov = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(22, 255, 255, 255))) g.FillRectangle(ov, 0, 0, Width, Height);
                var nr = new System.Drawing.Rectangle(pad, gapY + T.P(6), w, nameH);
                System.Windows.Forms.TextRenderer.DrawText(g, L.T(Text ?? ""), tf, nr, fore, nameFlags);
                if (sub.Length > 0)
                    System.Windows.Forms.TextRenderer.DrawText(g, L.T(sub), subFont,
                        new System.Drawing.Rectangle(pad, nr.Bottom + T.P(2), w, subH), T.AccentText, subFlags);
                // Overflow is set when the sub label ends more than 1 px below the tile, or when
                // the photo band is under T.P(24).
                Overflow = nr.Bottom + T.P(2) + subH > Height + 1 || gapY < T.P(24);
            }
            if (!AccentBar.IsEmpty) {
                using (var b = new System.Drawing.SolidBrush(AccentBar)) g.FillRectangle(b, 0, 0, System.Math.Max(3, T.P(4)), Height);
            }
            // The clip is removed before the outline is drawn, so the stroke is not cut at the
            // rounded edge.
            g.Restore(cut);
            // A selected tile gets an accent ring. Otherwise the border is translucent: alpha 70
            // in dark mode, 110 otherwise.
            if (Selected) T.DrawRound(g, T.Accent, new System.Drawing.RectangleF(1, 1, Width - 3, Height - 3), rad, System.Math.Max(2, T.P(2)));
            else T.DrawRound(g, System.Drawing.Color.FromArgb(T.Dark ? 70 : 110, T.Border), r, rad, 1);
        }
    }

    /// <summary>Çok satırlı metnin verilen dikdörtgende sığıp sığmadığı.</summary>
    private static bool TextFits(string s, System.Drawing.Font f, System.Drawing.Rectangle r) {
        // Empty or null text always fits.
        if (string.IsNullOrEmpty(s)) return true;
        var sz = System.Windows.Forms.TextRenderer.MeasureText(s, f, new System.Drawing.Size(r.Width, int.MaxValue),
            System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.TextBoxControl
            | System.Windows.Forms.TextFormatFlags.WordBreak);
        // One pixel of slack is allowed in height, matching the width checks below.
        if (sz.Height > r.Height + 1) return false;
        // The wrapped height can fit even when one word cannot, so each word split on spaces and
        // newlines must also fit the width within 1 px.
        foreach (var word in s.Split(new[] {' ', '\n'}, System.StringSplitOptions.RemoveEmptyEntries))
            if (T.Measure(word, f).Width > r.Width + 1) return false;
        return true;
    }
}
}
