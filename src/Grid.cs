/*
 * Two container controls position their child controls: TileGrid places them in equal-width cells,
 * Cols per row, and reports the height it needs, while RowLine splits one row's width among
 * children by weight. Both convert gaps and sizes through T before calling SetBounds on each
 * child.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OblaLin
{
    public class TileGrid : Control
    {
        public int Cols = 2; public float RowH = 46f, Gap = 8f; public int MinRow = 40;
        /// <summary>
        /// The MinRow bound applies only when the first child is a Btn whose Kind is not BK.Custom.
        /// </summary>
        int Rh => (Controls.Count > 0 && Controls[0] is Btn { Kind: not BK.Custom }) ? T.PM(RowH, MinRow) : T.P(RowH);
        public TileGrid() { BackColor = T.Bg2; SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true); }
        /// <summary>
        /// The row count rounds up: 5 controls with Cols 2 give 3 rows and 2 gaps.
        /// </summary>
        public int NeededHeight(int width) { var rows = (Controls.Count + Cols - 1) / Math.Max(1, Cols); return rows * Rh + Math.Max(0, rows - 1) * T.P(Gap); }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int g = T.P(Gap), rh = Rh, w = (Width - g * (Cols - 1)) / Math.Max(1, Cols);
            for (int i = 0; i < Controls.Count; i++) Controls[i].SetBounds((i % Cols) * (w + g), (i / Cols) * (rh + g), w, rh);
        }
    }

    public class RowLine : Control
    {
        public float[] Weights;
        public RowLine(float[] weights, params Control[] cs)
        {
            Weights = weights; BackColor = T.Bg2; foreach (var c in cs) Controls.Add(c);
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int g = T.P(8f); float tot = Weights.Sum(); int avail = Width - g * (Controls.Count - 1), x = 0;
            for (int i = 0; i < Controls.Count; i++)
            {
                // The last child takes whatever width remains, so rounding remainders end up there
                // rather than leaving a gap at the right edge.
                int w = i == Controls.Count - 1 ? Width - x : (int)(avail * Weights[i] / tot);
                var ctl = Controls[i];
                ctl.Font = T.F(15f, FontStyle.Regular, "Segoe UI"); int h = Height; ctl.SetBounds(x, (Height - h) / 2, w, h);
                // An InputBox is laid out again once its new bounds and font are set.
                if (ctl is InputBox ib) ib.PerformLayout();
                x += w + g;
            }
        }
    }
}
