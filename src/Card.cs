/*
 * Draws a rounded panel: the corners take the parent's colour, then comes the Fill (or T.Surface)
 * shape and an optional outline.
 */
namespace OblaLin {

public class Card : System.Windows.Forms.Control {
    public float Radius = 14f;
    public System.Drawing.Color Fill = System.Drawing.Color.Empty;
    public bool Bordered = true;

    public Card() {
        SetStyle(System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer
                 | System.Windows.Forms.ControlStyles.ResizeRedraw
                 | System.Windows.Forms.ControlStyles.UserPaint
                 | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
        BackColor = T.Surface;
    }

    protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? T.Bg);
        T.Hq(g);
        var r = new System.Drawing.RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // Radius passes through T.P. An empty Fill uses T.Surface.
        T.FillRound(g, Fill.IsEmpty ? T.Surface : Fill, r, T.P(Radius));
        // A 1 px T.Border outline, drawn only while Bordered is true.
        if (Bordered) T.DrawRound(g, T.Border, r, T.P(Radius), 1f);
    }
}
}
