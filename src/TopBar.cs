/*
 * Paints the top bar: brand text, a rounded till badge, the store name and the clock. It sets
 * BrandRight for the caller and reads ClockLeft from it. Painting also records where the logo
 * ends, and OnMouseDown counts taps there. Three taps, each within 600 ms of the previous one,
 * show the taskbar and minimise the form.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>Üst çubuk: marka + kasa rozeti + mağaza adı + saat.</summary>
public class TopBar : Control
{
    public string Store = "", Kasa = "", Clock = "";
    /// <summary>
    /// Set on each paint to the x just past the till badge.
    /// </summary>
    public int BrandRight;
    public int ClockLeft;   // saatin çizildiği alanın sol kenarı
    int _logoSag;       // logonun sağ kenarı; üç hızlı dokunuş yalnız bu alanda sayılır
    int _dokunus;
    /// <summary>
    /// Starts at the default DateTime, so the first tap is always more than 600 ms after it and
    /// counts as 1.
    /// </summary>
    DateTime _sonDokunus;

    public TopBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = T.Bar;
    }

    // Kasada başlık çubuğu yok: logoya 600 ms içinde art arda üç dokunuş görev çubuğunu gösterir
    // ve programı masaüstüne indirir.
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // _logoSag is 0 until the first paint, so until then only clicks at x 0 count as logo
        // taps.
        if (e.X > _logoSag)
        {
            _dokunus = 0;       // logo dışındaki tıklama sayacı sıfırlar
            return;
        }
        var now = DateTime.Now;
        // Taps at 0, 400 and 900 ms count 1, 2 and 3, since each gap is at most 600 ms. A gap of
        // 700 ms starts again at 1.
        _dokunus = (now - _sonDokunus).TotalMilliseconds <= 600 ? _dokunus + 1 : 1;
        _sonDokunus = now;
        if (_dokunus < 3)
        {
            return;
        }
        // The counter resets before the action, so a fourth tap starts a new sequence.
        _dokunus = 0;
        // Failures while showing the taskbar or minimising are passed to Log.Sessiz and not
        // rethrown.
        try
        {
            Form form = FindForm();
            if (form == null)
            {
                return;
            }
            GorevCubugu.Goster();
            form.WindowState = FormWindowState.Minimized;
            Log.Write("EKRAN: OblaLin yazısına 3 dokunuş, program masaüstüne indirildi");
        }
        catch (Exception ex) { Log.Sessiz(ex); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        T.Hq(g);
        int x = T.P(18);
        Font gf = T.F(21, FontStyle.Bold);
        TextRenderer.DrawText(g, "POS", gf, new Rectangle(x, 0, T.P(200), Height), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        x += T.Measure("POS", gf).Width;
        TextRenderer.DrawText(g, "Markt", gf, new Rectangle(x, 0, T.P(200), Height), T.Brand2, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        x += T.Measure("Markt", gf).Width + T.P(16);
        _logoSag = x;
        string kasa = "KASA " + Kasa;
        Font kf = T.F(12.5f, FontStyle.Bold);
        int kw = T.Measure(kasa, kf).Width + T.P(18);
        T.FillRound(g, T.Bar2, new RectangleF(x, (Height - T.P(26)) / 2f, kw, T.P(26)), T.P(13));
        TextRenderer.DrawText(g, L.T(kasa), kf, new Rectangle(x, 0, kw, Height), T.C("#CBD5E1"), TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        x += kw + T.P(12);
        BrandRight = x;
        // The store name gets the width from the badge to ClockLeft less a gap. It is clamped to 0
        // when the clock starts before the badge ends.
        T.Text1(g, Store, T.F(14), T.C("#94A3B8"), new Rectangle(x, 0, Math.Max(0, ClockLeft - x - T.P(10)), Height), TextFormatFlags.Left);
        T.Text1(g, Clock, T.F(15, FontStyle.Bold), Color.White, new Rectangle(ClockLeft, 0, T.P(150), Height), TextFormatFlags.Right);
    }
}
