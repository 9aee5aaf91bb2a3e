/*
 * Paints the base button, then draws CleanCard's spray icon centred in a square whose side is the
 * smaller control dimension minus T.P(14), shifted down by T.P(1).
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using OblaLin;

namespace OblaLin
{
    public class CleanBtn : Btn
    {
        public CleanBtn() : base("", BK.Dark) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            T.Hq(g);
            int d = Math.Min(Width, Height) - T.P(14);
            CleanCard.Sprey(g, new RectangleF((Width - d) / 2f, (Height - d) / 2f + T.P(1), d, d), T.Klasik ? T.C("#222222") : T.Amber, Math.Max(2f, T.P(2.4f)));
        }
    }
}
