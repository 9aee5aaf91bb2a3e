namespace OblaLin;

using System.Drawing;
using WF = System.Windows.Forms;

public static partial class ScreenTest
{
    /// <summary>Denetimi alt denetimleriyle birlikte bitmap'e çizer. Mono'da DrawToBitmap yalnız denetimin
    /// kendisini çizer: görünür her alt denetim, en alttaki önce, kendi yerine çizilir.</summary>
    internal static void Ciz(WF.Control c, Bitmap bmp, Rectangle r)
    {
        c.DrawToBitmap(bmp, r);
        if (Type.GetType("Mono.Runtime") == null) return;
        using var g = Graphics.FromImage(bmp);
        for (int i = c.Controls.Count - 1; i >= 0; i--)
        {
            var ch = c.Controls[i];
            if (!ch.Visible || ch.Width <= 0 || ch.Height <= 0) continue;
            using var cb = new Bitmap(ch.Width, ch.Height);
            Ciz(ch, cb, new Rectangle(0, 0, ch.Width, ch.Height));
            g.DrawImage(cb, r.X + ch.Left, r.Y + ch.Top);
        }
    }
}
