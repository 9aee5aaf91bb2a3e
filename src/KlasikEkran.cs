/*
 * Draws a custom-painted display control in one of three layouts, chosen once at construction: a
 * wrapped, vertically centred heading, a value line with an optional caption under it, and a total
 * line with a small caption above a large value. OnPaint clears the whole surface and redraws from
 * the public Metin and Ust fields each time. Those are plain fields, so a caller must invalidate
 * the control after changing them. The value and total layouts shrink the main text's point size
 * step by step until it fits the width.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OblaLin.Okc;

namespace OblaLin
{
    /// <summary>3 satırlık klasik ekranın özel çizimi.
    /// Başlık satırı: siyah zemin yeşil yazı (Courier). Değer satırı: turkuaz zemin beyaz yazı.
    /// Toplam satırı: siyah zemin, üstte sarı küçük yazı, altta yeşil büyük yazı.</summary>
    public class KlasikEkran : Control
    {
        /// <summary>
        /// Layout selector. Any value outside these three falls to the default branch of OnPaint
        /// and is painted like Toplam.
        /// </summary>
        public enum Tur : int
        {
            Baslik = 0,
            Deger = 1,
            Toplam = 2,
        }

        /// <summary>
        /// Fixed for the control's lifetime, because no member changes the layout after
        /// construction.
        /// </summary>
        private readonly Tur tur;

        public string Metin = "";
        /// <summary>
        /// Secondary caption. In the Deger layout an empty value removes the caption band, and
        /// Metin is then centred over the whole client area.
        /// </summary>
        public string Ust = "";

        public KlasikEkran(Tur t)
        {
            tur = t;
            // Painting only in WM_PAINT with double buffering avoids a separate background erase.
            // ResizeRedraw repaints the whole control on every size change, which the
            // size-dependent layouts rely on.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color c = T.C("#29E05A");
            int um;
            switch (tur)
            {
                case Tur.Baslik:
                    {
                        g.Clear(Color.Black);
                        // The heading font grows from 18 to 21 points once the control is taller
                        // than T.P(54f).
                        Font f = T.F((base.Height > T.P(54f)) ? 21 : 18, FontStyle.Bold, "Courier New");
                        Rectangle bounds = new Rectangle(T.P(8f), 0, base.Width - T.P(16f), base.Height);
                        TextFormatFlags tf = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
                        // Measures the wrapped height at the inset width so the block can be
                        // centred vertically. metinH is clamped to the control height, so a long
                        // text is cut with an ellipsis instead of running past the edges.
                        Size size = TextRenderer.MeasureText(g, Metin, f, new Size(bounds.Width, int.MaxValue), tf);
                        int metinH = Math.Min(base.Height, size.Height);
                        TextRenderer.DrawText(g, L.T(Metin), f, new Rectangle(bounds.X, (base.Height - metinH) / 2, bounds.Width, metinH), c, tf | TextFormatFlags.EndEllipsis);
                        break;
                    }
                case Tur.Deger:
                    {
                        g.Clear(T.C("#008C8C"));
                        // um is the caption band height. With a caption the main text starts at 20
                        // points and sits in the upper half; without one it starts at 28 points
                        // and is centred.
                        um = ((Ust.Length > 0) ? T.P(24f) : 0);
                        Font f2 = T.F((um > 0) ? 20 : 28, FontStyle.Bold);
                        float punto = ((um > 0) ? 20 : 28);
                        // Steps down one point at a time until Metin fits the width minus T.P(8f).
                        // For example, from 28 a text that first fits at 25 is measured at 28, 27,
                        // 26 and 25. If even 12 points is too wide, the loop exits with the
                        // 12-point font still in f2 and the text is ellipsised.
                        for (; punto >= 12f; punto -= 1f)
                        {
                            f2 = T.F(punto, FontStyle.Bold);
                            Size size = TextRenderer.MeasureText(g, Metin, f2);
                            if (size.Width <= base.Width - T.P(8f))
                            {
                                break;
                            }
                        }
                        if (um > 0)
                        {
                            TextRenderer.DrawText(g, L.T(Ust), T.F(12.5f, FontStyle.Regular), new Rectangle(0, base.Height / 2 + T.P(4f), base.Width, um), T.C("#D6F5F5"), TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                        }
                        // With a caption, the main text is bottom-aligned in a box ending T.P(6f)
                        // past the middle, while the caption box starts T.P(4f) past the middle.
                        TextRenderer.DrawText(g, L.T(Metin), f2, (um > 0) ? new Rectangle(0, 0, base.Width, base.Height / 2 + T.P(6f)) : base.ClientRectangle, Color.White, ((um > 0) ? TextFormatFlags.Bottom : TextFormatFlags.VerticalCenter) | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                        break;
                    }
                default:
                    {
                        g.Clear(Color.Black);
                        TextRenderer.DrawText(g, L.T(Ust), T.F(12f, FontStyle.Bold), new Rectangle(T.P(6f), T.P(6f), base.Width - T.P(12f), T.P(18f)), T.C("#FFD200"), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        Font f3 = T.F(28f, FontStyle.Bold);
                        float punto = 28f;
                        // Same fitting loop as the value layout, but in 2-point steps: 28, 26 and
                        // so on down to 14. 14 is the smallest font used.
                        for (; punto >= 14f; punto -= 2f)
                        {
                            f3 = T.F(punto, FontStyle.Bold);
                            Size size = TextRenderer.MeasureText(g, Metin, f3);
                            if (size.Width <= base.Width - T.P(8f))
                            {
                                break;
                            }
                        }
                        // The main value fills the area below the top T.P(22f), which holds the
                        // caption.
                        TextRenderer.DrawText(g, L.T(Metin), f3, new Rectangle(0, T.P(22f), base.Width, base.Height - T.P(22f)), c, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                        break;
                    }
            }
        }
    }
}
