/*
 * Month-grid date picker. The arrows change the shown month; clicking an enabled day or the Bugün
 * footer closes the sheet and passes the date to the sec callback through Safe. Ciz rewrites the
 * 42 cells for _ay and LayoutBody positions them. OnPaint draws the month name and weekday names
 * in the space LayoutBody leaves free.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace OblaLin;

/// <summary>Takvim: ay ızgarasından bir tarih seçilir; bugünden sonraki günler seçilemez.
/// Seçilen tarih sec ile çağırana bildirilir.</summary>
public class TakvimSheet : Sheet
{
    readonly Action<DateTime> _sec;
    /// <summary>
    /// _ay is kept on the first of the shown month; _secili is set only at construction and is used
    /// only for highlighting.
    /// </summary>
    DateTime _ay, _secili;
    readonly List<Btn> _gun = new();
    readonly Btn _once = new("‹", BK.Secondary) { FontPx = 26f }, _sonra = new("›", BK.Secondary) { FontPx = 26f };
    Rectangle _govde;

    public TakvimSheet(string title, DateTime secili, Action<DateTime> sec) : base(title)
    {
        _sec = sec;
        _secili = secili.Date;
        _ay = new DateTime(secili.Year, secili.Month, 1);
        _once.Click += (_, _) => { _ay = _ay.AddMonths(-1); Ciz(); };
        _sonra.Click += (_, _) => { _ay = _ay.AddMonths(1); Ciz(); };
        Controls.Add(_once); Controls.Add(_sonra);
        for (int i = 0; i < 42; i++)
        {
            var b = new Btn("", BK.Key) { FontPx = 20f, Style = FontStyle.Bold };
            // The sheet closes first and then reports the date; disabled cells have null Data and
            // do nothing.
            b.Click += (_, _) => { if (b.Data is DateTime d) { Close(); Safe(() => _sec(d)); } };
            _gun.Add(b); Controls.Add(b);
        }
        // Bugün returns today even while another month is shown.
        AddFoot("Bugün", BK.Primary, () => { Close(); Safe(() => _sec(DateTime.Today)); }, true, 170f);
        Ciz();
    }

    void Ciz()
    {
        // Example: a month starting on Sunday gives (0 + 6) % 7 = 6, so the 1st sits in the last
        // column of the first row.
        int baslangic = ((int)_ay.DayOfWeek + 6) % 7;   // Pzt=0
        for (int i = 0; i < 42; i++)
        {
            var d = _ay.AddDays(i - baslangic);
            bool butun = d.Month == _ay.Month, ileri = d.Date > DateTime.Today;
            var b = _gun[i];
            b.Text = d.Day.ToString(); b.Data = butun && !ileri ? d : null;
            b.Enabled = butun && !ileri;
            // _secili is highlighted only when it falls in the shown month.
            b.Kind = d.Date == _secili.Date && butun ? BK.Primary : (butun ? BK.Key : BK.Ghost);
            b.Invalidate();
        }
        Invalidate();
    }

    protected override void LayoutBody(Rectangle r)
    {
        int w = Math.Min(r.Width, T.P(620f));
        int x = r.X + (r.Width - w) / 2;
        // The height left under the arrows and weekday row is split over six rows with five gaps,
        // and each cell is clamped between P(36) and PM(64, 50).
        int g = T.P(8f), ok = T.PM(56f, 46), hucre = Math.Max(T.P(36f), Math.Min(T.PM(64f, 50), (r.Bottom - (r.Y + ok + T.P(34f)) - 5 * g) / 6));
        _govde = new Rectangle(x, r.Y, w, r.Height);
        _once.SetBounds(x, r.Y, ok + T.P(20f), ok);
        _sonra.SetBounds(x + w - ok - T.P(20f), r.Y, ok + T.P(20f), ok);
        // Gün adları ızgaranın üstüne çizilir; satırlar kalan yüksekliği eşit paylaşır
        int y0 = r.Y + ok + T.P(34f), hgw = (w - 6 * g) / 7;
        // y0 leaves P(34) below the arrows, where OnPaint writes the weekday names.
        for (int i = 0; i < 42; i++)
            _gun[i].SetBounds(x + (i % 7) * (hgw + g), y0 + (i / 7) * (hucre + g), hgw, hucre);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        TextRenderer.DrawText(e.Graphics, L.T(tr.TextInfo.ToTitleCase(_ay.ToString("MMMM yyyy", tr))),
            T.F(20f, FontStyle.Bold), new Rectangle(_once.Right, _once.Top, _sonra.Left - _once.Right, _once.Height),
            T.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        string[] gunAdi = { "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz" };
        // Weekday names are drawn P(28) above the first row's seven cells, so they follow the
        // grid's columns.
        for (int i = 0; i < 7; i++)
            TextRenderer.DrawText(e.Graphics, L.T(gunAdi[i]), T.F(13f, FontStyle.Bold), new Rectangle(_gun[i].Left, _gun[i].Top - T.P(28f), _gun[i].Width, T.P(24f)),
                T.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
