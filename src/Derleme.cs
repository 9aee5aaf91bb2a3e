/*
 * Builds a report screen. RaporMerkezSheet shows a column of section buttons, a row of item
 * buttons for the chosen section, and one RaporPanel for the selected RaporOge. A panel collects
 * inputs in one of two ways: text fields with an on-screen keypad, or, when Tarih is set, date
 * boxes filled from a 42-cell month calendar. The panel does not build documents itself. Its view
 * and print buttons raise GoruntuleIstendi and YazdirIstendi, which the sheet passes to its
 * calistir delegate with a print flag. That delegate then reports back through Goster, Bekle and
 * Sonuc.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OblaLin
{
/// <summary>
/// Describes one report entry and how its panel is built; one input is created per Etiket entry.
/// </summary>
public class RaporOge {
  public string Ad = "";
  public string Alt = "";
  public string Not = "";
  public string Ikon = "";
  public string[] Etiket = [];
  /// <summary>
  /// Initial field texts matched by index; a missing array, a shorter array or a null entry leaves
  /// that field empty.
  /// </summary>
  public string[]? Ilk;
  public bool Tarih;
  /// <summary>
  /// Zero means no permission check. Above zero, the sheet routes the click through its yetki
  /// callback, and automatic first-item selection skips the entry unless yetkiVar approves it.
  /// </summary>
  public int Yetki;
  public Func<string[], (string Yerel, string Dar, bool Yeni)>? Yerel;
  public Func<string[], string>? Dar;
  /// <summary>
  /// Within this code, Yazdir and YazdirDogrudan are only tested for null, to decide whether the
  /// print button is shown and given room in the layout.
  /// </summary>
  public Func<string[], (string Belge, string Dosya, Func<Okc.OkcResult> Islet, bool Rapor)>? Goruntule;
  public Func<string[], string, (string Metin, string Dosya, Func<Okc.OkcResult> Islet, bool Saklanmaz)>? Yazdir;
  public Action<RaporPanel>? YazdirDogrudan;
  public string YazdirAd = "Yazarkasadan Yazdır";
  public string YazdirIkon = "yazarkasa";
  public bool TermalYok;
  public bool YazdirOnayli;
  /// <summary>
  /// When set, clicking the entry runs this action through Safe and no panel is built.
  /// </summary>
  public Action? Ac;
}
/// <summary>
/// Holds the input card and the preview box, and keeps the last report text so it can be
/// thermal-printed.
/// </summary>
public class RaporPanel : Control, IZemin {
  private Rectangle _kart, _onizleme;
  private readonly List<(Label Ad, MGiris Giris)> _alan = [];
  private readonly List<MBtn> _tus = [];
  private readonly TextBox _tb;
  private readonly MBtn _goruntule, _termal, _yazdir;
  /// <summary>
  /// The last text box that received focus; keypad presses go here, or to the first field if none
  /// has been focused yet.
  /// </summary>
  private TextBox? _hedef;
  public readonly RaporOge Oge;
  /// <summary>
  /// Non-empty only after Goster with rapor true; the thermal button refuses to print while it is
  /// empty.
  /// </summary>
  public string Metin { get; private set; } = "";
  /// <summary>
  /// In date mode, each date is written as two-digit day, two-digit month and four-digit year with
  /// no separators. Otherwise this returns the trimmed field texts in label order.
  /// </summary>
  public string[] Degerler => Oge.Tarih ? _gun.Select(d => d.ToString("ddMMyyyy")).ToArray() : _alan.Select(a => a.Giris.Box.Text.Trim()).ToArray();
  public Action<RaporPanel>? GoruntuleIstendi;
  public Action<RaporPanel>? YazdirIstendi;
  public Action<string>? Hata, Bilgi;
  public void ShowError(string m) => Hata?.Invoke(m);
  private static Label Etiket(string t, ContentAlignment hiza = ContentAlignment.MiddleLeft, bool soluk = false) => new() { Text = t, AutoSize = false, ForeColor = soluk ? Mo.Soluk : Mo.Yazi, BackColor = Mo.Kart, TextAlign = hiza, UseMnemonic = false };
  public RaporPanel(RaporOge o) {
    Oge = o;
    SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    BackColor = Mo.Bg;
    // Date mode builds the calendar instead of fields and keypad, so _alan and _tus stay empty.
    if (o.Tarih) TakvimKur(o.Etiket);
    else {
      for (int i = 0; i < o.Etiket.Length; i++) {
        var et = Etiket(o.Etiket[i]);
        var g = new MGiris { Zemin = Mo.Kart };
        g.Box.Text = o.Ilk != null && i < o.Ilk.Length ? o.Ilk[i] ?? "" : "";
        var kutu = g.Box;
        // Captures kutu per iteration so each field records itself as the keypad target.
        kutu.Enter += (s, e) => _hedef = kutu;
        _alan.Add((et, g));
        Controls.Add(et);
        Controls.Add(g);
      }
      // Adds twelve keys in phone order (three per row) only when there is at least one field;
      // OnLayout lays them out only when exactly twelve exist.
      if (o.Etiket.Length > 0) foreach (var t in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", "C", "0", "⌫" }) {
        var k = t;
        var b = t == "⌫" ? new MBtn("", MT.Acik, "sil") { IkonPx = 24 } : new MBtn(t, MT.Koyu, "") { FontPx = 26 };
        // When Mo.IkonVar is false, the backspace key shows the character instead of an icon.
        if (t == "⌫" && !Mo.IkonVar) b.Text = "⌫";
        b.Yer = MY.Orta; b.Zemin = Mo.Kart; b.Click += (s, e) => Tus(k);
        _tus.Add(b); Controls.Add(b);
      }
    }
    _goruntule = new MBtn("BELGE GÖRÜNTÜLE", MT.Turuncu, "goz") { Yer = MY.Orta, FontPx = 19, IkonPx = 22, Radius = 12, Zemin = Mo.Kart };
    _goruntule.Click += (s, e) => Guvenli(() => GoruntuleIstendi?.Invoke(this));
    Controls.Add(_goruntule);
    _tb = new TextBox { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = Mo.Yazi, ScrollBars = ScrollBars.Vertical, WordWrap = true,
      Text = (string.IsNullOrEmpty(o.Not) ? "«Belge Görüntüle»ye basın: belge burada görünür." : o.Not).Replace("\n", "\r\n") };
    Controls.Add(_tb);
    _termal = new MBtn("Termal Yazdır", MT.Kart, "yazici") { Yer = MY.Orta, FontPx = 15, IkonPx = 18 };
    _termal.Click += (s, e) => Guvenli(() => {
      if (Metin.Length == 0) { ShowError("Önce belgeyi görüntüleyin"); return; }
      var h = TextSheet.PrintText(Metin);
      // PrintText returns null on success and an error message otherwise.
      if (h == null) Bilgi?.Invoke("Yazıcıya gönderildi."); else ShowError(h);
    });
    _termal.Visible = !o.TermalYok;
    Controls.Add(_termal);
    _yazdir = new MBtn(o.YazdirAd, o.YazdirOnayli ? MT.Yesil : MT.Kart, o.YazdirOnayli ? "" : o.YazdirIkon) { Yer = MY.Orta, FontPx = 15, IkonPx = 18, Visible = o.Yazdir != null || o.YazdirDogrudan != null };
    _yazdir.Click += (s, e) => Guvenli(() => {
      // With YazdirOnayli set, the request goes through _yazdir.OnayliTik instead of firing on the
      // first click.
      if (o.YazdirOnayli) _yazdir.OnayliTik(() => YazdirIstendi?.Invoke(this));
      else YazdirIstendi?.Invoke(this);
    });
    Controls.Add(_yazdir);
  }
  /// <summary>
  /// Edits the target box. Starting from "12": ⌫ gives "1", C gives "", and 7 gives "127".
  /// Afterwards it moves the caret to the end and focuses the box.
  /// </summary>
  private void Tus(string k) {
    // On an empty list FirstOrDefault yields a default tuple whose Giris is null, hence the
    // null-conditional and the early return.
    var a = _hedef ?? _alan.FirstOrDefault().Giris?.Box;
    if (a == null) return;
    if (k == "⌫") { if (a.Text.Length > 0) a.Text = a.Text[..^1]; }
    else if (k == "C") a.Text = "";
    else a.Text += k;
    a.SelectionStart = a.Text.Length;
    if (!a.Focused) a.Focus();
  }
  /// <summary>
  /// Logs the full exception and shows only its message, so a failing callback cannot escape a
  /// click handler.
  /// </summary>
  private void Guvenli(Action a) { try { a(); } catch (Exception ex) { Log.Write("RAPOR: " + ex); ShowError(ex.Message); } }
  /// <summary>
  /// Switches all three action buttons together, so none can be pressed while a request is pending.
  /// </summary>
  private void Dugmeler(bool acik) => _yazdir.Enabled = _termal.Enabled = _goruntule.Enabled = acik;
  /// <summary>
  /// Strips CR first, then turns each LF into CRLF, so text with mixed line endings never gets
  /// doubled breaks.
  /// </summary>
  private void Yaz(string s, bool sar = false) { if (_tb.WordWrap != sar) _tb.WordWrap = sar; _tb.Text = (s ?? "").Replace("\r", "").Replace("\n", "\r\n"); }
  /// <summary>
  /// A report (rapor true) is kept in Metin and shown unwrapped. Any other text clears Metin and
  /// wraps. The IsDisposed guard covers callbacks arriving after PanelKur has disposed this panel.
  /// </summary>
  public void Goster(string metin, bool rapor) { if (IsDisposed) return; Metin = rapor ? metin ?? "" : ""; Yaz(metin, !rapor); Dugmeler(true); }
  /// <summary>
  /// Puts the status above any report already shown and disables the buttons until Goster or Sonuc
  /// re-enables them.
  /// </summary>
  public void Bekle(string yazi) { if (IsDisposed) return; Yaz(Metin.Length > 0 ? yazi + "\n\n" + Metin : yazi, Metin.Length == 0); Dugmeler(false); }
  public void Sonuc(string yazi) { if (IsDisposed) return; Yaz(Metin.Length > 0 ? yazi + "\n\n" + Metin : yazi, Metin.Length == 0); Dugmeler(true); }

  /// <summary>
  /// One date per date label, each starting at today.
  /// </summary>
  private readonly List<DateTime> _gun = [];
  private readonly List<(Label Etiket, MBtn Kutu)> _tAlan = [];
  private readonly List<MBtn> _gunBtn = [];
  private readonly List<Label> _gunAd = [];
  private MBtn? _once, _sonra;
  private Label _ayAd = null!;
  /// <summary>
  /// Always the first day of the month on display.
  /// </summary>
  private DateTime _ay = new(DateTime.Today.Year, DateTime.Today.Month, 1);
  /// <summary>
  /// _aktif is the date box being edited. _sonHafta caches the week count so layout is redone only
  /// when the number of rows changes.
  /// </summary>
  private int _aktif, _sonHafta;

  private void TakvimKur(string[] etiketler) {
    for (int i = 0; i < etiketler.Length; i++) {
      int idx = i;
      _gun.Add(DateTime.Today);
      var et = Etiket(etiketler[i]);
      var k = new MBtn("", MT.Acik, "takvim") { Yer = MY.Orta, FontPx = 19, IkonPx = 17, Zemin = Mo.Kart, Golge = false };
      // Makes this box active and jumps the calendar to the month of its date.
      k.Click += (s, e) => { _aktif = idx; _ay = new DateTime(_gun[idx].Year, _gun[idx].Month, 1); TakvimCiz(); };
      _tAlan.Add((et, k));
      Controls.Add(et);
      Controls.Add(k);
    }
    _once = new MBtn("", MT.Kart, "sol") { Yer = MY.Orta, IkonPx = 15, Zemin = Mo.Kart };
    _sonra = new MBtn("", MT.Kart, "sag") { Yer = MY.Orta, IkonPx = 15, Zemin = Mo.Kart };
    if (!Mo.IkonVar) { _once.Text = "‹"; _sonra.Text = "›"; }
    _once.Click += (s, e) => { _ay = _ay.AddMonths(-1); TakvimCiz(); };
    _sonra.Click += (s, e) => { _ay = _ay.AddMonths(1); TakvimCiz(); };
    _ayAd = Etiket("", ContentAlignment.MiddleCenter);
    Controls.Add(_once); Controls.Add(_sonra); Controls.Add(_ayAd);
    foreach (var g in new[] { "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz" }) {
      var gl = Etiket(g, ContentAlignment.MiddleCenter, true);
      _gunAd.Add(gl); Controls.Add(gl);
    }
    // Forty-two cells cover six weeks of seven days, enough for any month.
    for (int gi = 0; gi < 42; gi++) {
      var b = new MBtn("", MT.Kart, "") { Yer = MY.Orta, FontPx = 17, Zemin = Mo.Kart, Golge = false, Radius = 8 };
      b.Click += (s, e) => {
        // Data is null for days outside the month and for future days, so those clicks do nothing.
        if (b.Data is not DateTime d) return;
        _gun[_aktif] = d;
        // If the first date moves past the second, the second is pulled up to match so the range
        // never inverts. Focus then advances to the next box, so a start and end date take two
        // clicks.
        if (_aktif == 0 && _gun.Count > 1 && _gun[1] < d) _gun[1] = d;
        if (_aktif < _gun.Count - 1) _aktif++;
        TakvimCiz();
      };
      _gunBtn.Add(b);
      Controls.Add(b);
    }
    TakvimCiz();
  }
  /// <summary>
  /// Shifts DayOfWeek (Sunday is 0) to a Monday-based index. A 31-day month starting on Sunday
  /// gives (6+31+6)/7 = 6 rows; a 28-day month starting on Monday gives (0+28+6)/7 = 4.
  /// </summary>
  private int HaftaSayisi() { int bas = ((int) _ay.DayOfWeek + 6) % 7; return Math.Max(4, (bas + DateTime.DaysInMonth(_ay.Year, _ay.Month) + 6) / 7); }
  private void TakvimCiz() {
    var tr = CultureInfo.GetCultureInfo("tr-TR");
    for (int i = 0; i < _tAlan.Count; i++) {
      _tAlan[i].Kutu.Text = _gun[i].ToString("dd.MM.yyyy");
      _tAlan[i].Kutu.Selected = i == _aktif;
      _tAlan[i].Kutu.Invalidate();
    }
    _ayAd.Text = tr.TextInfo.ToTitleCase(_ay.ToString("MMMM yyyy", tr));
    // Cell 0 is the Monday on or before the first of the month.
    int ilk = ((int) _ay.DayOfWeek + 6) % 7;
    for (int i = 0; i < 42; i++) {
      var d = _ay.AddDays(i - ilk);
      var b = _gunBtn[i];
      bool ay = d.Month == _ay.Month, gel = d.Date > DateTime.Today;
      b.Text = d.Day.ToString();
      b.Data = ay && !gel ? d : null;
      // Highlights the in-month cell holding the active box's date.
      b.Tur = (_aktif < _gun.Count && d.Date == _gun[_aktif].Date) && ay ? MT.Menu : MT.Kart;
      b.Visible = ay;
      // Days outside the month are hidden; future days are shown but disabled.
      b.Enabled = ay && !gel;
      b.Invalidate();
    }
    // Row heights depend on the week count, so layout is redone only when the count changes.
    if (_sonHafta != HaftaSayisi()) { _sonHafta = HaftaSayisi(); PerformLayout(); }
  }
  protected override void OnLayout(LayoutEventArgs e) {
    base.OnLayout(e);
    var r = ClientRectangle;
    if (r.Width < 50 || r.Height < 50) return;
    r = new Rectangle(r.X + 2, r.Y, r.Width - 4, r.Height - T.P(4));
    _tb.Font = T.Mono(14);
    // The preview is sized to about 42 monospace characters plus a scrollbar and padding, capped
    // at half the width.
    int enMetin = TextRenderer.MeasureText("0000000000", _tb.Font, Size.Empty, TextFormatFlags.NoClipping).Width;
    int puantajw = Math.Min(r.Width * 50 / 100, enMetin * 42 / 10 + SystemInformation.VerticalScrollBarWidth + T.P(12));
    int bh = T.PM(58, 50), m = T.P(14);
    int px = r.Right - puantajw - m;
    _onizleme = new Rectangle(px - m, r.Y, puantajw + 2 * m, r.Height - bh - T.P(14));
    _tb.SetBounds(px, r.Y + T.P(12), puantajw, _onizleme.Height - T.P(24));
    int by = r.Bottom - bh;
    int sayW = T.P(10);
    bool yazdirVar = Oge.Yazdir != null || Oge.YazdirDogrudan != null;
    int tamW = puantajw + 2 * m;
    // With both buttons shown, thermal takes 44% of the width after the gap. For example, tamW 410
    // and sayW 10 give 176 for thermal and 224 for print. Thermal alone takes the full width, and
    // hidden it takes none.
    int termW = Oge.TermalYok ? 0 : (yazdirVar ? (tamW - sayW) * 44 / 100 : tamW);
    if (!Oge.TermalYok) _termal.SetBounds(px - m, by, termW, bh);
    if (yazdirVar) _yazdir.SetBounds(px - m + (termW > 0 ? termW + sayW : 0), by, tamW - (termW > 0 ? termW + sayW : 0), bh);

    int pad = T.P(22);
    _kart = new Rectangle(r.X, r.Y, _onizleme.X - T.P(18) - r.X, r.Height - T.P(4));
    var it = _kart.Width - 2 * pad;
    int x = _kart.X + pad, taban = _kart.Bottom - T.P(18);
    int y = _kart.Y + T.P(14);
    int ah = T.P(30), ag = T.PM(58, 50), tb = T.PM(72, 60), sb = T.P(8);
    if (Oge.Tarih) {
      int w = (it - sb * (_tAlan.Count - 1)) / Math.Max(1, _tAlan.Count);
      int haftaAdet = HaftaSayisi();
      int bosluk = T.P(6);
      int hucre = 0, gunH = 0, aOk = 0, sAdAy = 0, sOk = 0, sAdG = 0;
      // Tries the normal sizes first, then the compact ones, stopping as soon as a calendar cell
      // would be at least T.P(46) high.
      foreach (bool ince in new[] { false, true }) {
        aOk = ince ? T.P(24) : ah; sOk = ince ? T.P(44) : ag; gunH = ince ? T.P(54) : tb;
        sAdAy = ince ? T.P(36) : T.PM(46, 40); sAdG = ince ? T.P(20) : T.P(24);
        int kalan = taban - (y + aOk + sOk + T.P(ince ? 4 : 8) + sAdAy + T.P(ince ? 2 : 4) + sAdG) - gunH - T.P(ince ? 6 : 10) - (haftaAdet - 1) * bosluk;
        hucre = kalan / haftaAdet;
        if (hucre >= T.P(46)) break;
      }
      // Compact mode is recognised by the view-button height differing from the normal tb.
      bool kompakt = gunH != tb;
      hucre = Math.Max(T.P(20), Math.Min(T.PM(56, 46), hucre));
      for (int i = 0; i < _tAlan.Count; i++) {
        _tAlan[i].Etiket.Font = T.F(kompakt ? 13.5f : 15, FontStyle.Bold);
        _tAlan[i].Etiket.SetBounds(x + i * (w + sb), y, w, aOk);
        _tAlan[i].Kutu.SetBounds(x + i * (w + sb), y + aOk, w, sOk);
      }
      y += aOk + sOk + T.P(kompakt ? 4 : 8);
      _once!.SetBounds(x, y, sAdAy + T.P(14), sAdAy);
      _sonra!.SetBounds(x + it - sAdAy - T.P(14), y, sAdAy + T.P(14), sAdAy);
      _ayAd.Font = T.F(kompakt ? 15.5f : 17, FontStyle.Bold);
      _ayAd.SetBounds(_once.Right, y, _sonra.Left - _once.Right, sAdAy);
      y += sAdAy + T.P(kompakt ? 2 : 4);
      int dw = (it - 6 * sb) / 7;
      for (int i = 0; i < 7; i++) {
        _gunAd[i].Font = T.F(12.5f, FontStyle.Bold);
        _gunAd[i].SetBounds(x + i * (dw + sb), y, dw, sAdG - T.P(2));
      }
      y += sAdG;
      for (int i = 0; i < 42; i++) _gunBtn[i].SetBounds(x + i % 7 * (dw + sb), y + i / 7 * (hucre + bosluk), dw, hucre);
      // Places the view button under the grid, but never lower than its height above the card
      // bottom.
      _goruntule.SetBounds(x, Math.Min(taban - gunH, y + haftaAdet * (hucre + bosluk) + T.P(4)), it, gunH);
      Invalidate();
      return;
    }
    // Two fields sit side by side. Otherwise fields are stacked, and a single field gets a larger
    // label and box.
    if (_alan.Count == 2) {
      int w = (it - sb) / 2;
      for (int i = 0; i < 2; i++) {
        _alan[i].Ad.Font = T.F(15, FontStyle.Bold);
        _alan[i].Ad.SetBounds(x + i * (w + sb), y, w, ah);
        _alan[i].Giris.SetBounds(x + i * (w + sb), y + ah, w, ag);
      }
      y += ah + ag + T.P(8);
    } else foreach (var (Ad, Giris) in _alan) {
      Ad.Font = T.F(_alan.Count == 1 ? 19 : 15, FontStyle.Bold);
      Ad.SetBounds(x, y, it, _alan.Count == 1 ? T.P(40) : ah); y = Ad.Bottom;
      Giris.SetBounds(x, y, it, _alan.Count == 1 ? T.PM(72, 58) : ag); y = Giris.Bottom + T.P(8);
    }
    if (_tus.Count == 12) {
      y += T.P(10);
      int sb_ = T.P(12);
      int kAlan = taban - y - T.P(14) - 3 * sb_;
      // Shrinks the view button, down to T.P(50), so that each keypad row can keep at least
      // T.P(52).
      if ((kAlan - tb) / 4 < T.P(52)) tb = Math.Max(T.P(50), Math.Min(tb, kAlan - 4 * T.P(52)));
      int th = Math.Max(T.P(34), Math.Min(T.P(76), (kAlan - tb) / 4));
      int tw = Math.Min((it - 2 * sb_) / 3, th * 2);
      int sx = x + (it - (3 * tw + 2 * sb_)) / 2;
      for (int i = 0; i < 12; i++) _tus[i].SetBounds(sx + i % 3 * (tw + sb_), y + i / 3 * (th + sb_), tw, th);
      y += 4 * (th + sb_) + T.P(6);
      // Focuses the first field on layout until the user has chosen a field, unless the preview
      // has focus.
      if (_alan.Count > 0 && _hedef == null && !_tb.Focused) _alan[0].Giris.Box.Focus();
    }
    // Pulls the view button up so it stays inside the card.
    if (y + tb > taban) y = Math.Max(_kart.Y + T.P(14), taban - tb);
    _goruntule.SetBounds(x, y, it, tb);
    Invalidate();
  }
  protected override void OnPaint(PaintEventArgs e) => ZeminCiz(e.Graphics);
  public void ZeminCiz(Graphics g) {
    Mo.ZeminBoya(g, this, Mo.Bg);
    T.Hq(g);
    // _kart stays empty until the first layout, so nothing is painted before then.
    if (_kart.Width > 0) {
      Mo.Golge(g, _kart, T.P(14));
      T.FillRound(g, Mo.Kart, _kart, T.P(14));
      T.DrawRound(g, Color.White, _kart, T.P(14));
      Mo.Golge(g, _onizleme, T.P(14));
      T.FillRound(g, Color.White, _onizleme, T.P(14));
      T.DrawRound(g, Mo.Cizgi, _onizleme, T.P(14));
    }
  }
}

/// <summary>
/// Shows section and item buttons and keeps exactly one RaporPanel for the chosen item.
/// </summary>
public class RaporMerkezSheet : ModernSheet {
  private readonly List<(string Ad, string Ikon, List<RaporOge> Ogeler)> _bolumler;
  private readonly Action<RaporOge, RaporPanel, bool> _calistir;
  private readonly Action<int, Action>? _yetki;
  private readonly Func<int, bool>? _yetkiVar;
  private readonly List<MBtn> _menu = [], _ust = [];
  private RaporPanel? _panel;
  private int _bolum = -1;
  public RaporMerkezSheet(string title, List<(string Ad, string Ikon, List<RaporOge> Ogeler)> bolumler, Action<RaporOge, RaporPanel, bool> calistir, Action<int, Action>? yetki, Func<int, bool>? yetkiVar, int ilkBolum = 0)
    : base(title, "grafik") {
    _bolumler = bolumler; _calistir = calistir; _yetki = yetki; _yetkiVar = yetkiVar;
    for (int i = 0; i < bolumler.Count; i++) {
      int idx = i;
      var m = new MBtn(bolumler[i].Ikon, MT.Menu, bolumler[i].Ad) { FontPx = 15.5f, IkonPx = 19, Radius = 12 };
      m.Click += (s, e) => BolumSec(idx);
      _menu.Add(m); Controls.Add(m);
    }
    BolumSec(Math.Max(0, Math.Min(ilkBolum, bolumler.Count - 1)));
  }
  private void BolumSec(int i) {
    // Clicking the current section again does nothing, so its panel and inputs are kept.
    if (i == _bolum) return;
    _bolum = i;
    for (int k = 0; k < _menu.Count; k++) { _menu[k].Selected = k == i; _menu[k].Invalidate(); }
    foreach (var b in _ust) { Controls.Remove(b); b.Dispose(); }
    _ust.Clear();
    foreach (var o in _bolumler[i].Ogeler) {
      var oo = o;
      var b = new MBtn(o.Ad, MT.Kart, o.Ikon) { Sub = o.Alt, Yer = MY.UstOrta, FontPx = 15.5f, SubPx = 11.5f, IkonPx = 19, Radius = 12 };
      b.Click += (s, e) => OgeTik(oo);
      _ust.Add(b); Controls.Add(b);
    }
    // Auto-selects the first item that has no Ac and needs no permission, or whose permission
    // yetkiVar confirms. If none qualifies, the panel area is left empty.
    var ilk = _bolumler[i].Ogeler.FirstOrDefault(o => o.Ac == null && (o.Yetki == 0 || (_yetkiVar?.Invoke(o.Yetki) ?? false)));
    PanelKur(ilk);
    PerformLayout();
  }
  // Otomatik test köprüsü: bölüm içindeki n'inci (PanelKur üstünden, yetki denetimi dâhil) öğeyi seçer.
  public void TestOgeSec(int n) { var l = _bolumler[_bolum].Ogeler; if (n >= 0 && n < l.Count) OgeTik(l[n]); }
  private void OgeTik(RaporOge o) {
    if (o.Ac != null) { Safe(o.Ac); return; }
    // The panel is built only inside the callback, so if yetki never calls back, the previous
    // panel stays.
    if (o.Yetki > 0 && _yetki != null) _yetki(o.Yetki, () => { PanelKur(o); PerformLayout(); });
    else { PanelKur(o); PerformLayout(); }
  }
  private void PanelKur(RaporOge? o) {
    // The old panel is disposed; late results sent to it are dropped by its IsDisposed guards.
    if (_panel != null) { Controls.Remove(_panel); _panel.Dispose(); _panel = null; }
    var liste = _bolumler[_bolum].Ogeler;
    // _ust was built from the same list in the same order, so index i matches; a null o clears
    // every selection.
    for (int i = 0; i < _ust.Count; i++) { _ust[i].Selected = ReferenceEquals(liste[i], o); _ust[i].Invalidate(); }
    Error = "";
    if (o == null) { Invalidate(); return; }
    _panel = new RaporPanel(o) {
      Hata = m => ShowError(m),
      Bilgi = m => Host?.Toast(m, BK.Success),
      GoruntuleIstendi = p => { Error = ""; Invalidate(); _calistir(o, p, false); },
      YazdirIstendi = p => { Error = ""; Invalidate(); _calistir(o, p, true); }
    };
    Controls.Add(_panel);
  }
  protected override void Yerles(Rectangle r) {
    r = new Rectangle(r.X, r.Y + T.P(6), r.Width, r.Height - T.P(6));
    // The menu column takes a fifth of the width, up to T.P(215).
    int w = Math.Min(T.P(215), r.Width / 5), h = T.PM(62, 52), bosluk = T.P(6);
    for (int i = 0; i < _menu.Count; i++) _menu[i].SetBounds(r.X, r.Y + i * (h + bosluk), w, h);
    int px = r.X + w + T.P(18), pw = r.Right - px;
    int th = T.PM(96, 84), tb = T.P(10);
    if (_ust.Count > 0) {
      // Item buttons share the remaining width equally, each at most T.P(180) wide.
      int tw = Math.Min(T.P(180), (pw - tb * (_ust.Count - 1)) / _ust.Count);
      for (int i = 0; i < _ust.Count; i++) _ust[i].SetBounds(px + i * (tw + tb), r.Y, tw, th);
    }
    _panel?.SetBounds(px, r.Y + th + T.P(10), pw, r.Height - th - T.P(10));
  }
}
}
