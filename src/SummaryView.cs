/*
 * Paints the totals panel: label and amount rows of fixed height from the top, then one large line
 * that fills the rest of the height. The flag ode marks a part-paid sale. It changes which rows
 * appear and makes the large line show the remaining amount instead of the total. After each
 * paint, Overflow tells callers through IFitCheck whether the large amount fit.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>Ara toplam, KDV, ödenen ve büyük toplam/kalan tutarını çift tamponlu çizer.</summary>
public class SummaryView : Control, IFitCheck
{
    public decimal Items, Adj, Vat, Total, Paid, Remain;
    public string DocLabel = "", Fx = "";
    public bool Overflow { get; private set; }
    public string FitName => "Toplam";

    public SummaryView()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = T.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        T.Hq(g);
        using (Pen pen = new(T.Border))
        {
            g.DrawLine(pen, 0, 0, Width, 0);
            // For example, Total 120, Paid 50 and Remain 70 make ode true. Paid 120 with Remain 0
            // leaves it false, so paid and remaining share one row.
            bool ode = Paid > 0 && Remain > 0 && Remain != Total;
            Font sf = T.F(13.5f);
            int lh = T.P(ode ? 20 : 22);
            int y = T.P(10);
            void Row(string l, string r, Color c)
            {
                T.Text1(g, L.T(l), sf, T.Muted, new Rectangle(0, y, Width / 2, lh), TextFormatFlags.VerticalCenter);
                T.Text1(g, r, sf, c, new Rectangle(Width / 2, y, Width / 2, lh), TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
                y += lh;
            }
            Row("Ara toplam", T.Money(Items), T.Text);
            if (Adj != 0)
            {
                Row(Adj < 0 ? "İndirim" : "Arttırım", T.Money(Adj), Adj < 0 ? T.Red : T.Text);
            }
            // In a part-paid sale with an adjustment, the VAT row is left out and a Total row is
            // added further down.
            if (!ode || Adj == 0)
            {
                Row("KDV (dahil)", T.Money(Vat), T.Text);
            }
            if (Paid > 0)
            {
                // Bölünmüş ödemede satırda yalnız ödenen gösterilir; kalan aşağıda büyük yazılır.
                Row(ode ? "Ödenen" : "Ödenen / Kalan", ode ? T.Money(Paid) : T.Money(Paid) + "  /  " + T.Money(Remain), T.Amber);
            }
            if (Fx.Length > 0)
            {
                Row("Döviz", Fx, T.Muted);
            }
            if (ode && Adj != 0)
            {
                Row("Toplam", T.Money(Total), T.Text);
            }
            string big = ode ? T.Money(Remain) : T.Money(Total);
            Color bigC = ode ? T.Amber : T.Text;
            string label = ode ? L.T("Kalan") : DocLabel;
            int h = Height - y;
            // The large font drops to the smaller size when less than 56 units of height remain
            // below the rows.
            Font bf = T.F(h < T.P(56) ? 24 : 34, FontStyle.Bold);
            T.Text1(g, label, T.F(15, FontStyle.Bold), ode ? T.Amber : T.Text, new Rectangle(0, y, Width / 3, h), TextFormatFlags.VerticalCenter);
            // Overflow is true when T.Text1 returns false for the amount or when fewer than 26
            // units of height remain.
            Overflow = !T.Text1(g, big, bf, bigC, new Rectangle(Width / 3, y, Width - Width / 3, h), TextFormatFlags.VerticalCenter | TextFormatFlags.Right)
                || h < T.P(26);
        }
    }
}
