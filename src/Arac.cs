/*
 * Defines three owner-drawn WinForms controls. MBtn is a button: it picks its colours from Tur,
 * shades for hover, press and disabled states, asks for a second press through OnayliTik, and lays
 * out its icon and text in one of four ways chosen by Yer. MGiris draws a rounded white frame
 * around a borderless TextBox it hosts. ModernSheet extends Sheet with a header strip, an icon
 * badge, a Kapat button and a list of card rectangles. Its LayoutBody places Kapat and then calls
 * the Yerles hook. Its painting draws the pattern, header and cards first and then calls
 * IcerikCiz, so subclass content lands on top.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace OblaLin
{
// ============================================================
//  Araçlar: Sayaç, Gider, Para, Taslak, Raporlar + Ayarlar
// ============================================================
public class MBtn : Control
{
    /// <summary>
    /// Name passed to Mo.IkonCiz. An empty value reserves no icon space in any layout, and the icon
    /// is also hidden while Armed or when Mo.IkonVar is false.
    /// </summary>
    public string Ikon = "";
    public string Sub = "";
    public MT Tur;
    public MY Yer;
    /// <summary>
    /// Changes colours only for the Kart, Menu and Acik styles; with TikGoster it also adds the
    /// check circle in the Ust and UstOrta layouts.
    /// </summary>
    public bool Selected;
    /// <summary>
    /// When true, the bottom T.P(5f) of the control is kept free of the body, and the shadow is
    /// drawn only while the button is enabled and not pressed.
    /// </summary>
    public bool Golge = true;
    /// <summary>
    /// Set by OnayliTik. While true it overrides every Tur palette with a red fill, shows ArmText
    /// instead of Text, and hides Sub and the icon.
    /// </summary>
    public bool Armed;
    public string ArmText;
    public bool TikGoster;
    public object Data;
    /// <summary>
    /// Painted behind the rounded body, so it shows in the corners; the disabled state also blends
    /// colours toward it.
    /// </summary>
    public Color Zemin = Mo.Bg;
    public float FontPx = 15f, SubPx = 12f, IkonPx = 20f, Radius = 10f;
    /// <summary>
    /// Written only by the mouse handlers and read only in OnPaint. Leaving the control clears
    /// both, so a button left while held does not stay drawn as pressed.
    /// </summary>
    private bool _hover, _down;

    public MBtn(string text = "", MT tur = MT.Kart, string ikon = "")
    {
        // Everything is drawn in OnPaint; ResizeRedraw is needed because every layout is computed
        // from the current size.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // A non-selectable control with TabStop off never takes focus, so a click does not pull
        // focus away from an input such as MGiris.
        SetStyle(ControlStyles.Selectable, false);
        // With standard double-click off, a quick second press raises Click again instead of
        // DoubleClick, which the two-press confirmation in OnayliTik relies on.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        TabStop = false;
        Text = text;
        Tur = tur;
        Ikon = ikon ?? "";
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Text and Enabled both change what OnPaint draws, so either change triggers a repaint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

    // İki basış: ilk basış → ARMED (4 sn) → ikinci basış → act
    public void OnayliTik(Action act)
    {
        if (!Armed)
        {
            Armed = true;
            Invalidate();
            var t = new System.Windows.Forms.Timer { Interval = 4000 };
            t.Tick += (s, e) =>
            {
                t.Stop();
                t.Dispose();
                if (!IsDisposed) { Armed = false; Invalidate(); }
            };
            t.Start();
            return;
        }
        // Armed is cleared and repainted before act runs, so the button is already back to normal
        // even if act throws or closes its form.
        Armed = false;
        Invalidate();
        act();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Mo.ZeminBoya(g, this, Zemin);
        T.Hq(g);
        int pad = Golge ? T.P(5f) : 0;
        // The fractional insets keep the anti-aliased edge inside the control. For example, a
        // 100×50 button with Golge on, where T.P(5f) gives 5, gets a 97×42.5 body.
        var bounds = new RectangleF(1.5f, 1f, Width - 3.5f, Height - 2.5f - pad);
        if (bounds.Width < 4 || bounds.Height < 4) return;
        float radius = T.P(Radius);
        // These defaults apply wherever the switch below leaves a value unchanged; for example, an
        // unselected Kart keeps its white fill and Mo.Cizgi border.
        Color ust = Mo.Beyaz, alt = Mo.Beyaz, ad = Mo.Yazi, sub = Mo.Soluk, ic = Mo.Yazi;
        Color cizgi = Mo.Cizgi;
        float cizgiKal = 1f;
        switch (Tur)
        {
            case MT.Kart:
                if (Selected)
                {
                    ust = T.C("#E6F1FF"); alt = Mo.SeciliZemin;
                    cizgi = Mo.SeciliCizgi; cizgiKal = Math.Max(1.5f, T.P(2f));
                    ic = Mo.Mavi2;
                }
                break;
            case MT.Menu:
                if (Selected)
                {
                    ust = Mo.Mavi; alt = Mo.Mavi2;
                    ad = sub = ic = Color.White;
                    // Color.Empty has alpha 0, so the border step near the end is skipped for this
                    // style.
                    cizgi = Color.Empty;
                }
                else
                    ust = alt = Mo.MenuZemin;
                break;
            case MT.Mavi:
                ust = Mo.Mavi; alt = Mo.Mavi2; ad = ic = Color.White; sub = T.C("#DCE7FF");
                cizgi = Color.Empty;
                break;
            case MT.Koyu:
                ust = Mo.Koyu; alt = Mo.Koyu2; ad = sub = ic = Color.White;
                cizgi = Color.Empty;
                break;
            case MT.Acik:
                ust = alt = Selected ? Mo.SeciliZemin : Mo.Acik;
                if (Selected) cizgi = Mo.SeciliCizgi;
                break;
            case MT.Turuncu:
                ust = Mo.Turuncu; alt = Mo.Turuncu2; ad = sub = ic = Color.White;
                cizgi = Color.Empty;
                break;
            case MT.Teal:
                ust = Mo.Teal; alt = Mo.Teal2; ad = sub = ic = Color.White;
                cizgi = Color.Empty;
                break;
            case MT.Kirmizi:
                ust = alt = Mo.KirmiziZemin;
                ad = ic = Mo.Kirmizi; sub = T.C("#8A3540"); cizgi = T.C("#F7CBD1");
                break;
            case MT.Yesil:
                ust = T.C("#22A559"); alt = T.C("#15803D");
                ad = sub = ic = Color.White;
                cizgi = Color.Empty;
                break;
            case MT.KirmiziDolu:
                ust = T.C("#E5303F"); alt = Mo.Kirmizi;
                ad = sub = ic = Color.White;
                cizgi = Color.Empty;
                break;
        }
        // Applied after the switch, so the armed red look wins whatever Tur is.
        if (Armed)
        {
            ust = T.C("#E5303F"); alt = Mo.Kirmizi;
            ad = sub = ic = Color.White;
            cizgi = Color.Empty;
        }
        // Disabled takes precedence over pressed, and pressed over hover; a pressed button uses
        // T.Darker with .09, three times the .03 used for hover.
        if (!Enabled)
        {
            ust = T.Mix(ust, Zemin, .55f);
            alt = T.Mix(alt, Zemin, .55f);
            ad = sub = ic = T.Mix(ad, ust, .62f);
            if (cizgi.A > 0) cizgi = T.Mix(cizgi, Zemin, .5f);
        }
        else if (_down)
        {
            ust = T.Darker(ust, .09f);
            alt = T.Darker(alt, .09f);
        }
        else if (_hover)
        {
            ust = T.Darker(ust, .03f);
            alt = T.Darker(alt, .03f);
        }
        if (Golge && Enabled && !_down) Mo.Golge(g, bounds, radius);
        Mo.Dolgu(g, bounds, radius, ust, alt);
        if (cizgi.A > 0) T.DrawRound(g, cizgi, bounds, radius, cizgiKal);
        // While armed, a null ArmText falls back to "Tekrar basın"; a null Text becomes empty.
        string baslik = L.T(Armed ? ArmText ?? "Tekrar basın" : Text ?? "");
        string alt2 = Armed ? "" : L.T(Sub ?? "");
        string ikon = Mo.IkonVar && !Armed ? Ikon ?? "" : "";
        var rc = Rectangle.Round(bounds);
        int ikonPx = T.P(IkonPx * 1.3f);
        var altFont = T.F(SubPx, FontStyle.Regular);
        // subH stays zero when there is no sub text, so no layout reserves room for it.
        int subH = alt2.Length > 0 ? altFont.Height : 0;
        const TextFormatFlags TF = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine
                                                             | TextFormatFlags.NoPrefix;
        // Orta keeps the icon and the title on one line and centres them together; Sub is never
        // drawn in this layout.
        if (Yer == MY.Orta)
        {
            // ortalanmış tek satır: ikon + yazı birlikte ortada
            var fontO = T.F(FontPx, FontStyle.Bold);
            var szO = TextRenderer.MeasureText(g, baslik, fontO, Size.Empty,
                                               TF);
            int wO = szO.Width;
            int ikonO = ikon.Length > 0 ? ikonPx : 0;
            int gap = ikonO > 0 && baslik.Length > 0 ? T.P(10f) : 0;
            // If the line does not fit, bold sizes are tried from 0.94×FontPx downward in steps of
            // 0.06, stopping at the first that fits. If none fits, the smallest size tried is kept
            // and the width limit below cuts the text with an ellipsis.
            if (ikonO + gap + wO > rc.Width - T.P(8f))
            {
                // sığmıyorsa yazı küçülür
                for (float kf = 0.94f; kf >= 0.70f; kf -= 0.06f)
                {
                    fontO = T.F(FontPx * kf, FontStyle.Bold);
                    szO = TextRenderer.MeasureText(g, baslik, fontO, Size.Empty,
                                                   TF);
                    wO = szO.Width;
                    if (ikonO + gap + wO <= rc.Width - T.P(8f)) break;
                }
            }
            // Centred, but never closer than T.P(4f) to the left edge. For example, with a width
            // of 120, icon 26, gap 10 and text 60, the offset is (120−96)/2 = 12.
            int xO = rc.X + Math.Max(T.P(4f), (rc.Width - ikonO - gap - wO) / 2);
            if (ikonO > 0)
                Mo.IkonCiz(g, ikon,
                           new RectangleF(xO, rc.Y + (rc.Height - ikonPx) / 2f,
                                          ikonPx, ikonPx), ic);
            TextRenderer.DrawText(g, L.T(baslik), fontO,
                                  new Rectangle(xO + ikonO + gap, rc.Y, Math.Min(wO + 2, rc.Right - xO - ikonO - gap), rc.Height),
                                  ad, TF | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            return;
        }
        // Sol puts the icon at the left and the title, wrapped to at most two lines, beside it,
        // with Sub directly under the title. The title and Sub are centred together vertically.
        if (Yer == MY.Sol)
        {
            int solBosluk = T.P(12f);
            int ws = ikon.Length > 0 ? ikonPx : 0;
            int tx = rc.X + solBosluk + ws + (ws > 0 ? T.P(10f) : 0);
            // The text width leaves the same padding on the right as on the left.
            int hizmetli = rc.Right - solBosluk - tx;
            var (font, yH) = BaslikFontuSec(g, baslik, hizmetli, rc.Height - subH - T.P(6f));
            int by = rc.Y + (rc.Height - yH - subH) / 2;
            if (ws > 0)
                Mo.IkonCiz(g, ikon,
                           new RectangleF(rc.X + solBosluk, rc.Y + (rc.Height - ikonPx) / 2f,
                                          ikonPx, ikonPx), ic);
            TextRenderer.DrawText(g, L.T(baslik), font,
                                  new Rectangle(tx, by, hizmetli, yH), ad,
                                  TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl
                                  | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (subH > 0)
                TextRenderer.DrawText(g, L.T(alt2), altFont,
                                      new Rectangle(tx, by + yH, hizmetli, subH), sub, TF | TextFormatFlags.EndEllipsis);
            return;
        }
        // UstOrta / Ust: ikon başlığın üstünde, başlık gerekirse küçülür
        bool ustOrta = Yer == MY.UstOrta;
        int yBos = T.P(ustOrta ? 8 : 18);
        int ikonH = ikon.Length > 0 ? ikonPx + T.P(ustOrta ? 5 : 10) : 0;
        int hizm = rc.Width - 2 * yBos;
        // The title may only use the height left after the icon row, the sub line and T.P(8f).
        var (fb, baslikH) = BaslikFontuSec(g, baslik, hizm, rc.Height - ikonH - subH - T.P(8f));
        int blokH = ikonH + baslikH + (subH > 0 ? subH + T.P(2f) : 0);
        // The whole icon, title and sub block is centred vertically, but its top never starts less
        // than T.P(4f) below the body top.
        int top = rc.Y + Math.Max(T.P(4f), (rc.Height - blokH) / 2);
        var bsf = ustOrta ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left;
        if (ikonH > 0)
            Mo.IkonCiz(g, ikon,
                       new RectangleF(ustOrta ? rc.X + (rc.Width - ikonPx) / 2f : rc.X + yBos,
                                      top, ikonPx, ikonPx),
                       Tur == MT.Kart && !Armed && Enabled ? Mo.Mavi2 : ic);
        top += ikonH;
        TextRenderer.DrawText(g, L.T(baslik), fb,
                              new Rectangle(rc.X + yBos, top, hizm, baslikH),
                              ad, bsf | TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl
                                     | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (subH > 0)
            TextRenderer.DrawText(g, L.T(alt2), altFont,
                                  new Rectangle(rc.X + yBos, top + baslikH + T.P(2f), hizm, subH),
                                  sub, bsf | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine
                                            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // SEÇİLİ işareti: sağ üstte Material mavi daire + beyaz tik — kartı değiştirmez
        if (TikGoster && Selected)
        {
            int d = T.P(26f);
            var tk = new RectangleF(bounds.Right - d - T.P(12f), bounds.Y + T.P(12f), d, d);
            using (var fir = new SolidBrush(Mo.Mavi)) g.FillEllipse(fir, tk);
            // Shrinking by 22% on each side leaves the tick 56% of the circle's diameter.
            tk.Inflate(-d * .22f, -d * .22f);
            Mo.IkonCiz(g, "tik", tk, Color.White, 3f);
        }
    }

    /// <summary>
    /// Tries bold sizes from FontPx downward in steps of 0.065 (1, .935, .87, .805, about .74).
    /// Each size is measured word-wrapped at width w, with w no smaller than 10, and the loop stops
    /// at the first whose height is within both two lines (2×line+2) and enYuksek. The values set
    /// before the loop are always replaced, because k = 1 always runs.
    /// </summary>
    private (Font, int) BaslikFontuSec(Graphics g, string baslik, int w, int enYuksek)
    {
        Font f = T.F(FontPx, FontStyle.Bold);
        int h = f.Height;
        for (float k = 1f; k >= .74f; k -= .065f)
        {
            f = T.F(FontPx * k, FontStyle.Bold);
            h = TextRenderer.MeasureText(g, baslik, f, new Size(Math.Max(10, w), int.MaxValue),
                                         TextFormatFlags.WordBreak | TextFormatFlags.NoPadding
                                         | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl).Height;
            if (h <= Math.Min(f.Height * 2 + 2, enYuksek)) break;
        }
        // The returned height is clamped between one line and the smaller of two lines and
        // enYuksek, with enYuksek raised to one line if it is smaller. For example, with a 20 px
        // line, a measured 60 and enYuksek 35, the result is max(20, min(60, min(42, 35))) = 35.
        return (f, Math.Max(f.Height, Math.Min(h, Math.Min(f.Height * 2 + 2, Math.Max(f.Height, enYuksek)))));
    }
}

// ============================================================
//  MGiris : yuvarlatılmış metin alanı
// ============================================================
public class MGiris : Control
{
    /// <summary>
    /// Exposed so callers can read the text and attach events directly to the inner TextBox.
    /// </summary>
    public readonly TextBox Box;
    public Color Zemin = Mo.Beyaz;
    /// <summary>
    /// Font size applied on every layout; below 20 the side margin shrinks from T.P(14) to T.P(8).
    /// </summary>
    public float YaziPx = 22f;

    public MGiris()
    {
        Box = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = Mo.Yazi,
            TextAlign = HorizontalAlignment.Center
        };
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Controls.Add(Box);
        // The frame colour and thickness depend on Box.Focused, so focus changes must repaint.
        Box.Enter += (s, e) => Invalidate();
        Box.Leave += (s, e) => Invalidate();
        // A click on the padding around the box moves focus into the text box.
        Click += (s, e) => Box.Focus();
    }

    /// <summary>
    /// The font is reapplied on each layout so PreferredHeight matches it. The box is then centred
    /// vertically, at least 2 px from the top, with a width of at least 10.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        Box.Font = T.F(YaziPx, FontStyle.Bold);
        int ph = Box.PreferredHeight;
        int yan = T.P(YaziPx < 20f ? 8 : 14);
        Box.SetBounds(yan, Math.Max(2, (Height - ph) / 2), Math.Max(10, Width - 2 * yan), ph);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Mo.ZeminBoya(g, this, Zemin);
        T.Hq(g);
        var r = new RectangleF(1.5f, 1.5f, Width - 3.5f, Height - 3.5f);
        // The box is always white, matching the TextBox's BackColor; Zemin shows only outside the
        // rounded corners.
        T.FillRound(g, Color.White, r, T.P(10)); // kutu BEYAZ
        T.DrawRound(g, Box.Focused ? Mo.SeciliCizgi : Mo.Cizgi,
                    r, T.P(10), Box.Focused ? Math.Max(1.5f, T.P(2f)) : 1f);
    }
}

// ============================================================
//  ModernSheet : başlık şeridi + kart ızgarası + KAPAT
// ============================================================
public class ModernSheet : Sheet, IZemin
{
    /// <summary>
    /// Stands in for the base close button, which is hidden by HideClose, and sits in the header
    /// strip.
    /// </summary>
    private readonly MBtn _kapat;
    /// <summary>
    /// When true, cards that have a title get a tinted top strip T.P(46) high and a larger title
    /// font.
    /// </summary>
    protected bool KartBant;
    protected string BaslikIkon = "";
    /// <summary>
    /// Each entry is a card rectangle, an icon name and a title. Ciz draws them in list order
    /// behind the child controls; an empty title draws a plain card.
    /// </summary>
    protected readonly System.Collections.Generic.List<System.ValueTuple<Rectangle, string, string>> Kartlar =
        new System.Collections.Generic.List<System.ValueTuple<Rectangle, string, string>>();

    public ModernSheet(string title, string ikon, string alt = "") : base(title)
    {
        BaslikIkon = ikon ?? "";
        Subtitle = alt ?? "";
        BackColor = Mo.Bg;
        HideClose = true; // standart kapat yerine modern Kapat
        Area = SheetArea.Full; // gövde tam alan; Kapat başlık şeridinde
        _kapat = new MBtn("Kapat", MT.Kart, "carpi")
             { Yer = MY.Orta, FontPx = 15f, IkonPx = 13f, Zemin = Mo.Ust };
        _kapat.Click += (s, e) => Close();
        Controls.Add(_kapat);
    }

    /// <summary>
    /// Sealed, so subclasses lay out through Yerles. Kapat is centred in the header strip with
    /// T.P(20) right padding, and the body passed on starts T.P(4) lower.
    /// </summary>
    protected sealed override void LayoutBody(Rectangle r)
    {
        int ic = T.P(20), kw = T.PM(128, 110), kh = T.PM(46, 42);
        _kapat.SetBounds(Width - ic - kw, Math.Max(2, (HeadH - T.P(8) - kh) / 2 + T.P(2)), kw, kh);
        Yerles(new Rectangle(r.X, r.Y + T.P(4), r.Width, r.Height - T.P(4)));
        // The header and cards are drawn from the current size, so a layout change needs a full
        // repaint.
        Invalidate();
    }

    protected virtual void Yerles(Rectangle r) { }

    protected override void OnPaint(PaintEventArgs e) { Ciz(e.Graphics, true); }
    /// <summary>
    /// Runs the same drawing with yazi false. The pattern, header line, badge, card fills, strips
    /// and card icons are drawn, while the title, subtitle, error, card titles and IcerikCiz are
    /// skipped.
    /// </summary>
    public new void ZeminCiz(Graphics g) { Ciz(g, false); }

    private void Ciz(Graphics g, bool yazi)
    {
        Mo.Desen(g, Width, Height);
        T.Hq(g);
        // bh is the header strip height; the separator is drawn at that y.
        int ic = T.P(20), bh = HeadH - T.P(8);
        using (var p = new Pen(Color.FromArgb(150, Mo.Cizgi))) g.DrawLine(p, 0, bh, Width, bh);
        int tx = ic;
        if (BaslikIkon.Length > 0)
        {
            // The badge is at most T.P(44) and shrinks with the strip, keeping T.P(12) of vertical
            // slack.
            int isz = Math.Min(bh - T.P(12), T.P(44));
            var ir = new RectangleF(ic, (bh - isz) / 2f, isz, isz);
            Mo.Golge(g, ir, T.P(10));
            Mo.Dolgu(g, ir, T.P(10), T.C("#3B8BFF"), Mo.Mavi2);
            ir.Inflate(-isz * .2f, -isz * .2f);
            Mo.IkonCiz(g, BaslikIkon, ir, Color.White, 2.4f);
            tx += isz + T.P(14);
        }
        // alt başlık VARSA başlık biraz küçülür + yukarı, alt yazı aşağı — banttan taşmaz
        bool detay = Subtitle.Length > 0;
        var f1 = T.F(detay ? 20 : 24, FontStyle.Bold);
        // The right limit for header text leaves room for Kapat using the same T.PM(128, 110)
        // width set in LayoutBody, so the two values must change together.
        int maxBaslik = Width - ic - T.PM(128, 110) - T.P(16); // KAPAT bölgesinden ÖLÇÜYLÜ pay
        Size ts = TextRenderer.MeasureText(g, L.T(Title), f1, Size.Empty,
                                           TextFormatFlags.NoPadding | TextFormatFlags.SingleLine
                                           | TextFormatFlags.NoPrefix);
        var f2 = T.F(12.5f, FontStyle.Regular);
        // With a subtitle, title and subtitle are centred as one block and clamped at 0. For
        // example, bh 60, a 30 px title and a 17 px subtitle give (60−47)/2 = 6.
        int ton = detay ? Math.Max(0, (bh - ts.Height - f2.Height) / 2) : (bh - ts.Height) / 2;
        if (yazi)
            TextRenderer.DrawText(g, L.T(Title), f1,
                                  new Rectangle(tx, ton, Math.Max(10, maxBaslik - tx),
                                                ts.Height),
                                  Mo.Yazi,
                                  TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                                  | TextFormatFlags.NoPrefix);
        if (detay && yazi)
            TextRenderer.DrawText(g, L.T(Subtitle), f2,
                                  new Rectangle(tx + T.P(2), ton + ts.Height - T.P(1),
                                                Math.Max(10, maxBaslik - tx), f2.Height),
                                  Mo.Soluk,
                                  TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                                  | TextFormatFlags.NoPrefix);
        // The error goes after the full measured title width, and only when HataKartta is false
        // and more than T.P(80) remains. With a long title, x2 passes the limit and the error is
        // not shown in the header.
        int x2 = tx + ts.Width + T.P(18);
        if (Error.Length > 0 && !HataKartta && maxBaslik - x2 > T.P(80))
            if (yazi)
                TextRenderer.DrawText(g, L.T("⚠ " + Error), T.F(14f, FontStyle.Bold),
                                      new Rectangle(x2, 0, maxBaslik - x2, bh),
                                      Mo.Kirmizi,
                                      TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                                      | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        foreach (var k in Kartlar)
        {
            Rectangle cr = k.Item1; string cIkon = k.Item2; string cAd = k.Item3;
            Mo.Golge(g, cr, T.P(14));
            // The card fill is white at alpha 205, so the background pattern faintly shows
            // through.
            T.FillRound(g, Color.FromArgb(205, 255, 255, 255), cr, T.P(14));
            // Raporlar'daki KART üst şeritleri: ikon+başlık üstü açık mavi şerit, gövde alt
            if (KartBant && !string.IsNullOrEmpty(cAd))
            {
                // The clip is saved, intersected with the card's rounded path so the strip follows
                // the corners, and then restored so later drawing is not clipped.
                var clipAsil = g.Clip;
                using (var yol = T.Round(cr, T.P(14)))
                    g.SetClip(yol, System.Drawing.Drawing2D.CombineMode.Intersect);
                using (var us = new SolidBrush(Color.FromArgb(150, 214, 228, 248)))
                    g.FillRectangle(us, cr.X, cr.Y, cr.Width, T.P(46));
                g.Clip = clipAsil;
            }
            T.DrawRound(g, Color.White, cr, T.P(14));
            if (!string.IsNullOrEmpty(cAd))
            {
                // The title row starts T.P(8) below the card top and is T.P(30) high. A 24 px icon
                // is centred in it, and the title shifts right by T.P(36) when there is an icon.
                int cx = cr.X + T.P(16), cy = cr.Y + T.P(8), rh = T.P(30);
                if (!string.IsNullOrEmpty(cIkon))
                {
                    Mo.IkonCiz(g, cIkon, new RectangleF(cx, cy + (rh - T.P(24)) / 2f, T.P(24), T.P(24)), Mo.Mavi2);
                    cx += T.P(36);
                }
                if (yazi)
                    TextRenderer.DrawText(g, L.T(cAd), T.F(KartBant ? 18.5f : 16.5f, FontStyle.Bold),
                                          new Rectangle(cx, cy, cr.Right - cx - T.P(10), rh),
                                          Mo.Yazi, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                                          | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }
        // Subclass content is drawn last, on top of the header and cards.
        if (yazi) IcerikCiz(g);
    }

    protected virtual void IcerikCiz(Graphics g) { }
}
}
