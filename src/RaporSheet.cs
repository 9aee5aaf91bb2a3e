/*
 * Shows a report page. The left panel collects either free-text fields with an on-screen keyboard
 * or, in date mode, one date per label picked on a shared month grid. The right panel is a
 * read-only text box for the document. Görüntüle passes Degerler and the sheet itself to the
 * caller's callback, which reports back through Bekle, Goster or Sonuc. Metin becomes non-empty
 * only through Goster with rapor true, and YAZDIR prints only Metin.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace OblaLin;

/// <summary>Rapor sayfası: sol tarafta tarih takvimi/serbest alanlar, sağ tarafta belgenin kendisi.
/// Boyutlar body yüksekliğine oranlanır (bkz. T.P): pencere ne kadar büyükse belge de o kadar büyük gösterilir.</summary>
public class RaporSheet : Sheet
{
    /// <summary>
    /// Left column holding the labels and inputs or the calendar, plus the keyboard and the two
    /// action buttons; LayoutBody centres it in the space left of the document box.
    /// </summary>
    readonly Panel _sol;
    /// <summary>
    /// Free-text mode only: one label and input per entry of alanlar. It stays empty in date mode,
    /// so Degerler and the keyboard wiring skip it there.
    /// </summary>
    readonly List<(Label lbl, InputBox inb)> _alan;
    readonly Osk _osk;
    readonly TextBox _tb;
    readonly Btn _yazdir, _goruntule;
    /// <summary>
    /// Set once in the constructor; it decides both what Degerler returns and which branch
    /// LayoutBody takes.
    /// </summary>
    readonly bool _tarih;
    /// <summary>
    /// One date per date label, each starting at today; its indexes match _tAlan.
    /// </summary>
    readonly List<DateTime> _gun = new();
    readonly List<(Label etiket, Btn tarihKutusu)> _tAlan = new();
    /// <summary>
    /// The 42 cells of a six-week, Monday-first grid; TakvimCiz rewrites all of them on every
    /// change.
    /// </summary>
    readonly List<Btn> _gunBtn = new();
    readonly List<Label> _gunAd = new();
    Btn _once, _sonra;
    Label _ayAd;
    /// <summary>
    /// Index into _gun of the date that the next grid click will set.
    /// </summary>
    int _aktif;
    /// <summary>
    /// Kept on the first day of the shown month, so AddMonths and the grid offset both work from
    /// day 1.
    /// </summary>
    DateTime _ay = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>
    /// The printable document. It stays empty until Goster is called with rapor true, and YAZDIR
    /// refuses to print while it is empty.
    /// </summary>
    public string Metin { get; private set; } = "";

    /// <summary>Alanlardaki değerler — Goruntule/Yazdir bunu alır.
    /// Tarih modunda sırayla gün ddMMyyyy (Alanlar'daki etiketlerle aynı sırayla); boşluk yok.</summary>
    public string[] Degerler => _tarih
        ? _gun.Select(d => d.ToString("ddMMyyyy")).ToArray()
        : _alan.Select(a => a.inb.Box.Text.Trim()).ToArray();

    /// <summary>Tarih modunda takvimi kurar: her tarih için etiket + tarih kutusu (tıklanınca o tarih düzenlenir) + tüm tarihler için tek bir takvim.</summary>
    void TakvimKur(string[] etiketler)
    {
        for (int i = 0; i < etiketler.Length; i++)
        {
            // Copy of the loop index, so each click handler keeps its own position rather than the
            // final value of i.
            int idx = i;
            _gun.Add(DateTime.Today);
            var lbl = new Label { Text = etiketler[i], AutoSize = false, ForeColor = T.Text, BackColor = T.Bg2, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            var b = new Btn("", BK.Pill) { FontPx = 20f, Style = FontStyle.Bold };
            // Clicking a date box makes it the active date and moves the grid to that date's
            // month.
            b.Click += (_, _) => { _aktif = idx; _ay = new DateTime(_gun[idx].Year, _gun[idx].Month, 1); TakvimCiz(); };
            _tAlan.Add((lbl, b));
            _sol.Controls.Add(lbl);
            _sol.Controls.Add(b);
        }
        _once = new Btn("‹", BK.Secondary) { FontPx = 24f };
        _sonra = new Btn("›", BK.Secondary) { FontPx = 24f };
        _once.Click += (_, _) => { _ay = _ay.AddMonths(-1); TakvimCiz(); };
        _sonra.Click += (_, _) => { _ay = _ay.AddMonths(1); TakvimCiz(); };
        _ayAd = new Label { AutoSize = false, ForeColor = T.Text, BackColor = T.Bg2, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
        _sol.Controls.Add(_once);
        _sol.Controls.Add(_sonra);
        _sol.Controls.Add(_ayAd);
        string[] gunAdi = { "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz" };
        for (int i = 0; i < 7; i++)
        {
            var lbl = new Label { Text = gunAdi[i], AutoSize = false, ForeColor = T.Muted, BackColor = T.Bg2, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
            _gunAd.Add(lbl);
            _sol.Controls.Add(lbl);
        }
        // 42 cells give six rows of seven, which is enough for any month once it is offset to a
        // Monday start.
        for (int i = 0; i < 42; i++)
        {
            var b = new Btn("", BK.Key) { FontPx = 18f, Style = FontStyle.Bold };
            b.Click += (_, _) =>
            {
                // Cells outside the shown month or after today carry no Data, so they ignore
                // clicks.
                if (b.Data is not DateTime d) return;
                // Başlangıç seçilince bitiş en az o güne taşınır, ardından sıradaki tarihe geçilir
                _gun[_aktif] = d;
                // Example: dates 10.03 and 05.03 with index 0 active; picking 12.03 sets both
                // dates to 12.03, then index 1 becomes active.
                if (_aktif == 0 && _gun.Count > 1 && _gun[1] < d) _gun[1] = d;
                // After a pick the last date stays active, so further clicks keep changing it.
                if (_aktif < _gun.Count - 1) _aktif++;
                TakvimCiz();
            };
            _gunBtn.Add(b);
            _sol.Controls.Add(b);
        }
        TakvimCiz();
    }

    /// <summary>Takvim değişince (tarih seçimi/ileri-geri) kutular ve gün ızgarası baştan çizilir.</summary>
    void TakvimCiz()
    {
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        for (int i = 0; i < _tAlan.Count; i++)
        {
            // The boxes show dd.MM.yyyy, while Degerler hands the dates out as ddMMyyyy.
            _tAlan[i].tarihKutusu.Text = _gun[i].ToString("dd.MM.yyyy");
            _tAlan[i].tarihKutusu.Selected = i == _aktif;
            _tAlan[i].tarihKutusu.Invalidate();
        }
        _ayAd.Text = tr.TextInfo.ToTitleCase(_ay.ToString("MMMM yyyy", tr));
        // Shifts DayOfWeek so that Monday is 0 and Sunday 6. A month starting on a Wednesday gives
        // 2, so cell 0 is the Monday two days before the 1st.
        int baslangic = ((int)_ay.DayOfWeek + 6) % 7;
        for (int i = 0; i < 42; i++)
        {
            var d = _ay.AddDays(i - baslangic);
            var b = _gunBtn[i];
            bool butun = d.Month == _ay.Month;
            bool ileri = d.Date > DateTime.Today;
            b.Text = d.Day.ToString();
            // Only days of the shown month up to today are selectable; all other cells get null
            // Data and are disabled.
            b.Data = butun && !ileri ? d : null;
            b.Enabled = butun && !ileri;
            // The active date is highlighted only when it falls in the shown month; days of
            // adjacent months are drawn as Ghost.
            b.Kind = d.Date == _gun[_aktif].Date && butun ? BK.Primary : (butun ? BK.Key : BK.Ghost);
            b.Invalidate();
        }
    }

    public void Goster(string metin, bool rapor)
    {
        if (IsDisposed) return;
        // When rapor is false, the text is shown but Metin is cleared, so YAZDIR reports an error
        // until a real report arrives.
        Metin = rapor ? metin ?? "" : "";
        // Removing CR before turning LF into CRLF gives the multiline TextBox exactly one break
        // per line, whatever line endings the input used.
        _tb.Text = (metin ?? "").Replace("\r", "").Replace("\n", "\r\n");
        _yazdir.Enabled = _goruntule.Enabled = true;
        _yazdir.Invalidate(); _goruntule.Invalidate();
    }

    public void Bekle(string yazi)
    {
        // Shows a waiting message above any current document and disables both buttons until
        // Goster or Sonuc enables them again.
        _tb.Text = (Metin.Length > 0 ? yazi + "\n\n" + Metin : yazi).Replace("\r", "").Replace("\n", "\r\n");
        _yazdir.Enabled = _goruntule.Enabled = false;
        _yazdir.Invalidate(); _goruntule.Invalidate();
    }

    public void Sonuc(string yazi)
    {
        if (IsDisposed) return;
        // Like Bekle, but it enables the buttons again. Metin is kept, so a document shown earlier
        // stays printable.
        _tb.Text = (Metin.Length > 0 ? yazi + "\n\n" + Metin : yazi).Replace("\r", "").Replace("\n", "\r\n");
        _yazdir.Enabled = _goruntule.Enabled = true;
        _yazdir.Invalidate(); _goruntule.Invalidate();
    }

    public RaporSheet(string title, string ust, Action<string[], RaporSheet> goruntule, Action<string[], RaporSheet> yazdir,
        IEnumerable<string> alanlar, Action? ayarlar, bool tarih = false, IEnumerable<string>? gunler = null) : base(title)
    {
        _tb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = T.Surface, ForeColor = T.Text, TabStop = false };
        // Until a document arrives, the box shows the ust text.
        _tb.Text = (ust ?? "").Replace("\r", "").Replace("\n", "\r\n");   // belge gelene dek açıklama
        Controls.Add(_tb);

        _sol = new Panel { BackColor = T.Bg2 };
        Controls.Add(_sol);

        _tarih = tarih;
        _alan = new List<(Label lbl, InputBox inb)>();
        if (tarih)
        {
            // Date labels come from gunler when it has at least one entry, otherwise from alanlar.
            var etiketler = gunler?.ToArray() is { Length: > 0 } gv ? gv : alanlar.ToArray();
            TakvimKur(etiketler);
        }
        else
        {
            foreach (var a in alanlar)
            {
                var lbl = new Label { Text = a, AutoSize = false, ForeColor = T.Text, BackColor = T.Bg2, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
                var inb = new InputBox();
                _alan.Add((lbl, inb));
                _sol.Controls.Add(lbl);
                _sol.Controls.Add(inb);
            }
        }

        // YAZDIR starts disabled; Goster or Sonuc enable it.
        _yazdir = new Btn("YAZDIR", BK.Primary) { FontPx = 20f, Style = FontStyle.Bold, Enabled = false };
        _goruntule = new Btn("Görüntüle", BK.Secondary) { FontPx = 17f, Style = FontStyle.Bold };
        _sol.Controls.Add(_goruntule);
        _sol.Controls.Add(_yazdir);

        _osk = new Osk(InputBox.Set, InputBox.Back, InputBox.Shift, InputBox.CapsLock);
        // The keyboard starts out targeting the first field; in date mode there are no fields, so
        // it has no target.
        if (_alan.Count > 0) _osk.Hedef = _alan[0].inb.Box;
        foreach (var (_, inb) in _alan)
        {
            var t = inb.Box;
            // A read-only box takes no keyboard target; an editable box becomes the target and the
            // keyboard is refreshed.
            t.Enter += (_, _) => { if (t.ReadOnly) _osk.Hedef = null; else { _osk.Hedef = t; _osk.Yenile(); } };
            // Clears the target only if focus has not already moved it to another box.
            t.Leave += (_, _) => { if (_osk.Hedef == t) _osk.Hedef = null; };
            // Clear empties the box, puts the caret at the start and refreshes the keyboard.
            inb.Clear = () => { t.Text = ""; t.SelectionStart = 0; _osk.Yenile(); };
        }
        _sol.Controls.Add(_osk);
        if (ayarlar != null)
        {
            var ayar = new Btn("Ayarlar…", BK.Ghost) { FontPx = 15f };
            // Runs the settings action through BodyReady rather than inside the click handler
            // itself.
            ayar.Click += (_, _) => BodyReady(ayarlar);
            _sol.Controls.Add(ayar);
        }

        // The callback receives the current values and this sheet, so it can call Bekle, Goster or
        // Sonuc on it.
        _goruntule.Click += (_, _) => Safe(() => goruntule(Degerler, this));
        _yazdir.Click += (_, _) =>
        {
            if (Metin.Length == 0) { ShowError("Önce belgeyi görüntüleyin"); return; }
            // PrintText returns null on success and an error message otherwise.
            var hata = TextSheet.PrintText(Metin);
            if (hata == null) Host?.Toast("Yazıcıya gönderildi.", BK.Success, 3500);
            else ShowError(hata);
        };
    }

    /// <summary>Tıklama bittikten sonra, panel hazırken çalıştırır.</summary>
    void BodyReady(Action a) => BeginInvoke(new Action(() => Safe(a)));

    protected override void LayoutBody(Rectangle r)
    {
        _tb.Font = T.Mono(14f);
        // tgw is the width of ten monospace digits, so tgw * 42 / 10 sizes the box for about 42
        // characters. Scrollbar width and padding are added, and the result is capped at half the
        // body width.
        int tgw = TextRenderer.MeasureText("0000000000", _tb.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        int genislik = Math.Min(r.Width / 2, tgw * 42 / 10 + SystemInformation.VerticalScrollBarWidth + T.P(12f));
        int rx = r.Right - genislik - T.P(14f);
        _tb.SetBounds(rx, r.Y + T.P(10f), genislik, r.Height - T.P(20f));

        // The panel is at most P(420) wide and must fit left of the document box with its margins.
        // px centres it in that space, and Math.Max(0, …) keeps it from moving left of the body.
        int pw = Math.Min(T.P(420f), rx - T.P(14f) - T.P(24f) - r.X);
        int px = r.X + Math.Max(0, (rx - T.P(14f) - r.X - pw) / 2);
        _sol.SetBounds(px, r.Y, pw, r.Height);

        int y = 0, etiketH = T.P(26f), kutuH = T.PM(52f, 46), d = T.PM(64f, 54);
        if (_tarih)
        {
            // Her tarih alanı: üstte etiket, altında tarih kutusu (tıklanınca takvim ona geçer); alanlar genişliği eşit paylaşır.
            int bosluk = T.P(6f), hucreG = (pw - bosluk * (_tAlan.Count - 1)) / Math.Max(1, _tAlan.Count);
            // Example: with pw 420 and two dates, each cell is (420 - 6) / 2 = 207 wide.
            for (int i = 0; i < _tAlan.Count; i++)
            {
                _tAlan[i].etiket.Font = T.F(14.5f, FontStyle.Bold);
                _tAlan[i].etiket.SetBounds(i * (hucreG + bosluk), 0, hucreG, etiketH);
                _tAlan[i].tarihKutusu.SetBounds(i * (hucreG + bosluk), etiketH, hucreG, kutuH);
            }
            // Tüm tarihler için tek bir takvim; iki okla ay değiştirilir.
            y = etiketH + kutuH + T.P(12f);
            int ok = T.PM(48f, 42);
            _once.SetBounds(0, y, ok + T.P(10f), ok);
            _sonra.SetBounds(pw - ok - T.P(10f), y, ok + T.P(10f), ok);
            _ayAd.Font = T.F(17f, FontStyle.Bold);
            _ayAd.SetBounds(_once.Right, y, _sonra.Left - _once.Right, ok);
            y += ok + T.P(6f);
            // Seven weekday columns with six gaps: pw 420 and a gap of 6 give (420 - 36) / 7 = 54.
            int hgw = (pw - 6 * bosluk) / 7;
            for (int i = 0; i < 7; i++)
            {
                _gunAd[i].Font = T.F(12.5f, FontStyle.Bold);
                _gunAd[i].SetBounds(i * (hgw + bosluk), y, hgw, T.P(22f));
            }
            y += T.P(24f);
            // The height left below the weekday row, after the buttons and margins, is split over
            // six rows with five gaps and clamped between P(34) and PM(54, 46).
            int hucre = Math.Max(T.P(34f), Math.Min(T.PM(54f, 46), (r.Height - y - d - T.P(20f) - 5 * bosluk) / 6));
            for (int i = 0; i < 42; i++)
                _gunBtn[i].SetBounds((i % 7) * (hgw + bosluk), y + (i / 7) * (hucre + bosluk), hgw, hucre);
            _goruntule.SetBounds(0, y + 6 * (hucre + bosluk) + T.P(6f), (pw - bosluk) / 2, d);
            _yazdir.SetBounds(_goruntule.Right + bosluk, _goruntule.Top, pw - _goruntule.Width - bosluk, d);
            // Date mode ends here, so the keyboard and free-text layout below are not applied.
            return;
        }

        foreach (var (lbl, inb) in _alan)
        {
            lbl.Font = T.F(14.5f, FontStyle.Bold);
            lbl.SetBounds(0, y, pw, etiketH); y += etiketH;
            inb.SetBounds(0, y, pw, kutuH); inb.PerformLayout();    // İç yerleşim yeni boyuta göre yenilensin
            y += kutuH + T.P(10f);
        }

        // The keyboard gets its preferred height unless the space above the buttons is smaller,
        // but it never gets less than P(150).
        int hosk = Math.Min(_osk.PreferredHeight, Math.Max(T.P(150f), r.Height - y - d - T.P(22f)));
        _osk.SetBounds(0, y + T.P(6f), pw, hosk);

        // Görüntüle and YAZDIR share the row under the keyboard, half each.
        _goruntule.SetBounds(T.P(6f), _osk.Bottom + T.P(8f), (pw - T.P(20f)) / 2, d);
        _yazdir.SetBounds(_goruntule.Right + T.P(8f), _goruntule.Top, pw - T.P(20f) - _goruntule.Width, d);

        // Focuses the first field when neither a field nor the document box has focus, so the
        // keyboard has a target.
        if (_alan.Count > 0 && !_alan.Any(a => a.inb.Box.Focused) && !_tb.Focused)
            _alan[0].inb.Box.Focus();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The frame reaches 14 by 10 scaled units beyond the text box, so the rounded surface
        // shows around it.
        var sr = _tb.Bounds; sr.Inflate(T.P(14f), T.P(10f));
        T.FillRound(e.Graphics, T.Surface, sr, T.P(12f));
        T.DrawRound(e.Graphics, T.Border, sr, T.P(12f));
    }
}
