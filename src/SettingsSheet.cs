/*
 * Full-screen settings and service sheet made of tabs whose rows are built lazily: a tab's builder
 * runs the first time the tab is shown or a search needs it. Each row helper adds a label and a
 * control and binds the control to a getter and a setter on working copies of the shared settings
 * (Ayarlar) and the local config (LocalConfig). Searching hides rows, section headings and tab
 * buttons whose text does not match, and LayoutBody and Diz place the visible rows of the active
 * tab. Kaydet validates, merges only the fields changed since opening into freshly loaded settings
 * and into the local config, saves both, closes the sheet and calls Saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using OblaLin.Okc;

namespace OblaLin;

/// <summary>Ayarlar ve servis menüsü. Solda «Ayar ara» ve sekmeler, sağda seçili sekmenin alanları.
/// Alanlar ayarların kopyasını değiştirir; «Kaydet» genel ayarları veritabanına, kasanın ayarlarını
/// oblalin.json'a yazar ve Saved ile satış ekranına uygulatır. «Vazgeç» kopyayı bırakır.</summary>
public class SettingsSheet : Sheet
{
    /// <summary>Servis listesindeki tek işlem. grup: 0 Z/X raporları, 1 kasiyer, 2 program ve veri, 3 cihaz ve test.
    /// ikiDokunus: iki dokunuşla onaylanır. cihaz: satış ekranını ya da cihazı kullanır, sayfa kapanıp öyle çalışır.</summary>
    public class ServisOge
    {
        /// <summary>
        /// Grup indexes ServisGruplari for the section heading; values outside its range fall under
        /// "Servis işlemleri".
        /// </summary>
        public readonly int Grup;
        public readonly string Ad, Alt;
        public readonly Action Act;
        public readonly bool IkiDokunus, Cihaz;
        public ServisOge(int grup, string ad, string alt, Action act, bool ikiDokunus = false, bool cihaz = false)
        {
            // A null subtitle is stored as an empty string.
            Grup = grup; Ad = ad; Alt = alt ?? ""; Act = act; IkiDokunus = ikiDokunus; Cihaz = cihaz;
        }
    }

    /// <summary>Açmadan önce satış ekranının verdiği servis işlemleri.</summary>
    public static List<ServisOge> ServisIslemleri = new();
    /// <summary>
    /// Saved runs after Kaydet has closed the sheet; RunZ runs after the Z Report button closes it
    /// without saving.
    /// </summary>
    public Action? Saved;
    public Action? RunZ;
    /// <summary>«Bekletilen belgeleri temizle» seçildi; kaydedilince bekleyen belgeler boşaltılır.</summary>
    public bool HeldCleared;
    /// <summary>Kaydettikten sonraki bildirim (null: «Ayarlar kaydedildi.»).</summary>
    public string? SavedMessage;

    /// <summary>
    /// Indexed by ServisOge.Grup; groups 1 and 2 also get extra buttons in Servis.
    /// </summary>
    static readonly string[] ServisGruplari = { "Kasa", "Şifreler", "Diğer işlemler", "Cihaz ve Program" };

    /// <summary>
    /// Edits go to a. asil is the caller's object; here it is written directly only by the service
    /// password change and passed to the e-document cleanup.
    /// </summary>
    readonly Ayarlar asil, aIlk, a;          // a: ekranda düzenlenen kopya, aIlk: açılıştaki hali
    readonly LocalConfig cfgAsil, cIlk, c;   // c: ekranda düzenlenen kopya, cIlk: açılıştaki hali
    /// <summary>
    /// Whether held documents existed when the sheet opened; it decides whether "Bekletilen
    /// belgeleri temizle" does anything.
    /// </summary>
    readonly bool heldVar;
    /// <summary>
    /// Read once at opening and compared again at save, so auto-start is changed only when the
    /// toggle moved.
    /// </summary>
    bool otoBaslat;
    readonly InputBox ara;
    readonly Osk klavye;
    readonly List<Sekme> sekmeler = new();
    /// <summary>
    /// aktif is the tab on screen. kurulan is set only while a tab's builder runs, so the row
    /// helpers know which tab body to add to.
    /// </summary>
    Sekme? aktif, kurulan;
    Label? lisansYazi;
    string rolSecili = "";
    Design? alinanDizayn;                    // «Dizayn al» ile okunan; Kaydet'te uygulanır

    sealed class Sekme
    {
        /// <summary>
        /// Bolum holds the current section name while the tab is built; Ekle stamps it onto each
        /// row for search.
        /// </summary>
        public string Ad = "", Bolum = "";
        public Action Kur = () => { };
        public Btn Tus = null!;
        /// <summary>
        /// Null until the tab is first built; Yenile disposes it and sets it back to null so the
        /// next Kur rebuilds it.
        /// </summary>
        public QuietPanel? Govde;
        public readonly List<Satir> Satirlar = new();
    }

    /// <summary>Tur: 0 alan, 1 bölüm başlığı, 2 tuşlar, 3 bilgi yazısı.</summary>
    sealed class Satir
    {
        public int Tur;
        /// <summary>
        /// Etiket is the text Ara matches. For a heading row it equals the section name, which is
        /// how Ara links rows to their heading.
        /// </summary>
        public string Bolum = "", Etiket = "";
        public Label? Lbl;
        public Control? Ctl;
        public Btn? Yan;
        public bool Gizli;
    }

    public SettingsSheet(Ayarlar a, LocalConfig cfg, Cashier? user, bool heldVar) : base("Ayarlar")
    {
        asil = a; cfgAsil = cfg; this.heldVar = heldVar;
        // a is cloned from the normalised baseline, so a and aIlk start equal and the later merge
        // sees only edits made on this sheet.
        aIlk = J.Clone(a); aIlk.Normalize();
        this.a = J.Clone(aIlk);
        cIlk = J.Clone(cfg);
        c = J.Clone(cfg);
        otoBaslat = OtoBaslat.Acik;
        Area = SheetArea.Full;
        Subtitle = Defs.Version + "  ·  Kasa " + cfg.KasaNo + (user != null ? "  ·  " + user.Name : "");
        // The permissions editor starts on the first role, or on "" when no roles exist.
        rolSecili = this.a.Roles.Keys.FirstOrDefault() ?? "";

        ara = new InputBox("Ayar ara") { Icon = "⌕" };
        ara.Box.TextChanged += (s, e) => Ara();
        Controls.Add(ara);

        // The tabs' buttons appear in the order of these calls.
        Yeni("Genel", Genel);
        Yeni("Kasa ve Cihaz", KasaCihaz);
        // The options tab shows the options that OptSekme maps to 2 and to -1.
        Yeni("Seçenekler", () => { OptBolumleri(2); OptBolumleri(-1); });
        Yeni("Yetkiler", Yetkiler);
        Yeni("Departmanlar", Departmanlar);
        Yeni("Firma ve e-Belge", FirmaEBelge);
        Yeni("Yazıcılar", Yazicilar);
        Yeni("Bildirimler", () => { OptBolumleri(14); XBolumleri(14); });
        Yeni("Renk ve Dizayn", RenkDizayn);
        Yeni("Entegrasyon", () => XBolumleri(9, 10));
        Yeni("Servis", Servis);

        klavye = new Osk(this, true) { Visible = false };
        Controls.Add(klavye);
        AddFoot("Klavye", BK.Secondary, () => { klavye.Visible = !klavye.Visible; PerformLayout(); }, false, 140f);
        // Closes without saving and then asks the owner to take a Z report.
        AddFoot("Z Raporu Al", BK.Secondary, () => { Close(); RunZ?.Invoke(); }, false, 170f);
        AddFoot("Vazgeç", BK.Secondary, Close, true, 140f);
        AddFoot("Kaydet", BK.Primary, Kaydet, true, 170f);
        // Runs after the keyboard is created, because Sec triggers layout and LayoutBody reads
        // klavye.Visible.
        Sec(sekmeler[0]);
    }

    void Yeni(string ad, Action kur)
    {
        var s = new Sekme { Ad = ad, Kur = kur };
        s.Tus = new Btn(ad, BK.Pill) { FontPx = 14.5f, Style = FontStyle.Bold, Align = ContentAlignment.MiddleLeft };
        // The handler captures this tab's Sekme, so each button selects its own tab.
        s.Tus.Click += (o, e) => Sec(s);
        Controls.Add(s.Tus);
        sekmeler.Add(s);
    }

    void Sec(Sekme s)
    {
        // Builds the tab on first use; for an already built tab Kur returns at once.
        Kur(s);
        aktif = s;
        foreach (var x in sekmeler)
        {
            x.Tus.Selected = x == s; x.Tus.Invalidate();
            // Only the selected tab's body is visible; tabs not yet built have no body.
            if (x.Govde != null) x.Govde.Visible = x == s;
        }
        PerformLayout();
    }

    void Kur(Sekme s)
    {
        // A tab is built only once, until Yenile discards its body.
        if (s.Govde != null) return;
        s.Govde = new QuietPanel { BackColor = T.Bg2, Visible = false };
        Controls.Add(s.Govde);
        // kurulan is set around the builder so that Ekle, Bolum, Yol and the side-button code
        // target this tab, and cleared afterwards.
        kurulan = s;
        // Rows added before the first Bolum call get an empty section.
        s.Bolum = "";
        Safe(s.Kur);
        kurulan = null;
    }

    /// <summary>Sekmeyi yeniden kurar (liste satırı eklenip silinince); değerler kopyada durur.</summary>
    void Yenile(Sekme s)
    {
        // The body is removed and disposed and the rows cleared; without clearing, the rebuild
        // would add every row a second time.
        if (s.Govde != null) { Controls.Remove(s.Govde); s.Govde.Dispose(); s.Govde = null; }
        s.Satirlar.Clear();
        Sec(s);
        // Rebuilt rows start visible, so an active search is applied again.
        if (ara.Box.Text.Trim().Length > 0) Ara();
    }

    /// <summary>
    /// BeginInvoke delays the rebuild until the current click handler returns, because the clicked
    /// control belongs to the body that Yenile disposes.
    /// </summary>
    void YenileAktif() => BeginInvoke(new Action(() => { if (aktif != null && !IsDisposed) Yenile(aktif); }));

    // ---------------- satır kurucuları ----------------

    Label Etk(string s, bool baslik = false) => new Label
    {
        Text = L.T(s), AutoSize = false, AutoEllipsis = true, UseMnemonic = false, BackColor = T.Bg2,
        ForeColor = baslik ? T.Accent : T.Text, TextAlign = ContentAlignment.MiddleLeft,
        Font = baslik ? T.F(17f, FontStyle.Bold) : T.F(14.5f, FontStyle.Bold),
    };

    Satir Ekle(Satir s)
    {
        // Valid only while a builder runs, since kurulan is null at any other time.
        var k = kurulan!;
        s.Bolum = k.Bolum;
        // Null parts of a row are skipped; every non-null part joins the tab body.
        foreach (var x in new Control?[] { s.Lbl, s.Ctl, s.Yan }) if (x != null) k.Govde!.Controls.Add(x);
        k.Satirlar.Add(s);
        return s;
    }

    void Bolum(string ad)
    {
        kurulan!.Bolum = ad;
        // A heading row (Tur 1) whose Etiket is the section name, matched against the Bolum of the
        // rows under it.
        Ekle(new Satir { Tur = 1, Etiket = ad, Lbl = Etk(ad, true) });
    }

    InputBox Metin(string etiket, Func<string> al, Action<string> ver, bool sifre = false, bool sayi = false, bool cok = false)
    {
        // The box has no caption of its own; the row's label sits to its left.
        var ib = new InputBox("", sifre, cok);
        ib.Box.Text = al() ?? "";
        if (sayi) ib.Box.TextAlign = HorizontalAlignment.Right;
        // Every keystroke writes straight into the working copy through ver.
        ib.Box.TextChanged += (s, e) => ver(ib.Box.Text);
        Ekle(new Satir { Etiket = etiket, Lbl = Etk(etiket), Ctl = ib });
        return ib;
    }

    /// <summary>
    /// Text that does not parse as an integer is ignored, so "12a" leaves the last valid value in
    /// the copy.
    /// </summary>
    void Tam(string etiket, Func<int> al, Action<int> ver) =>
        Metin(etiket, () => al().ToString(), v => { if (int.TryParse(v.Trim(), out int n)) ver(n); }, sayi: true);

    /// <summary>
    /// Shown with at most two decimals and parsed in the same Fmt.Tr culture, so the value reads
    /// back the way it is displayed; text that does not parse is ignored.
    /// </summary>
    void Para(string etiket, Func<decimal> al, Action<decimal> ver) =>
        Metin(etiket, () => al().ToString("0.##", Fmt.Tr), v => { if (decimal.TryParse(v.Trim(), NumberStyles.Number, Fmt.Tr, out var d)) ver(d); }, sayi: true);

    PickBox Secim(string etiket, IEnumerable<(string, string)> secenek, Func<string> al, Action<string> ver)
    {
        var pb = new PickBox(secenek, al() ?? "") { Title = etiket };
        // Kayıtlı değer seçenekler arasında yoksa eklenir, kaybolmaz.
        if ((al() ?? "").Length > 0 && !pb.Var(al())) pb.Sec(al());
        // Changes to the selection are written into the copy through ver.
        pb.Changed += () => ver(pb.Value);
        Ekle(new Satir { Etiket = etiket, Lbl = Etk(etiket), Ctl = pb });
        return pb;
    }

    Btn Onay(string etiket, Func<bool> al, Action<bool> ver)
    {
        bool v = al();
        // The caption and Selected flip together, and ver receives the new state.
        var tg = new Btn(v ? "AÇIK" : "KAPALI", BK.Pill) { Selected = v, FontPx = 14f };
        tg.Click += (s, e) => { tg.Selected = !tg.Selected; tg.Text = tg.Selected ? "AÇIK" : "KAPALI"; tg.Invalidate(); ver(tg.Selected); };
        Ekle(new Satir { Etiket = etiket, Lbl = Etk(etiket), Ctl = tg });
        return tg;
    }

    void Renk(string etiket, Func<string> al, Action<string> ver)
    {
        var pal = new FlowLayoutPanel { BackColor = T.Bg2, Margin = new Padding(0) };
        // The first swatch, "", stands for the default colour; the palette colours follow it.
        foreach (var hx in new[] { "" }.Concat(FormSheet.Palette))
        {
            var sw = new Btn(hx == "" ? "Varsayılan" : "", hx == "" ? BK.Squar : BK.Plain)
            { FontPx = 11f, CustomBack = T.C(hx), Radius = 8f, Data = hx, Margin = new Padding(0, 0, 4, 4),
              Selected = string.Equals(hx, al() ?? "", StringComparison.OrdinalIgnoreCase) };
            // The selected swatch gets an outline drawn over it.
            sw.Paint += (s, e) => { if (sw.Selected) T.DrawRound(e.Graphics, T.Text, new RectangleF(1, 1, sw.Width - 3, sw.Height - 3), T.P(8), Math.Max(2, T.P(3))); };
            sw.Click += (s, e) =>
            {
                // A click stores the colour and moves the selection mark to this swatch only.
                ver(hx);
                foreach (Control x in pal.Controls) if (x is Btn b) { b.Selected = b == sw; b.Invalidate(); }
            };
            pal.Controls.Add(sw);
        }
        Ekle(new Satir { Etiket = etiket, Lbl = Etk(etiket), Ctl = pal });
    }

    /// <summary>Yol alanı: yanında dosya ya da klasör seçme tuşu.</summary>
    void Yol(string etiket, Func<string> al, Action<string> ver, bool klasor)
    {
        // Metin adds the text row; the chooser button is then attached to that same row.
        var ib = Metin(etiket, al, ver);
        var yan = new Btn(klasor ? "KLASÖR SEÇ" : "DOSYA SEÇ", BK.Secondary) { FontPx = 13f };
        yan.Click += (s, e) => Safe(() =>
        {
            if (klasor)
            {
                using var d = new FolderBrowserDialog { SelectedPath = ib.Box.Text };
                // A chosen folder is written into the text box, whose TextChanged handler stores
                // it through ver.
                if (d.ShowDialog(FindForm()) == DialogResult.OK) ib.Box.Text = d.SelectedPath;
            }
            else
            {
                using var d = new OpenFileDialog { FileName = ib.Box.Text, CheckFileExists = true };
                if (d.ShowDialog(FindForm()) == DialogResult.OK) ib.Box.Text = d.FileName;
            }
        });
        // Satirlar[^1] is the row that Metin has just added.
        var st = kurulan!.Satirlar[^1];
        st.Yan = yan;
        kurulan.Govde!.Controls.Add(yan);
    }

    /// <summary>Bir satır işlem tuşu. onay: iki dokunuşla çalışır.</summary>
    void Tuslar(params (string Yazi, string Alt, Action Is, bool Onay)[] tuslar)
    {
        // Columns are set later by Diz from the available width.
        var g = new TileGrid { RowH = 62f, MinRow = 56 };
        foreach (var (yazi, alt, is_, onay) in tuslar)
        {
            var b = new Btn(yazi, BK.Secondary) { Sub = alt ?? "", FontPx = 15f, SubPx = 12f };
            // Buttons marked for confirmation go through Arming.Click and need two taps; the
            // others run at once.
            b.Click += (s, e) => { if (onay) Arming.Click(b, () => Safe(is_)); else Safe(is_); };
            g.Controls.Add(b);
        }
        // The captions and subtitles of the buttons are joined so that search can find the button
        // row.
        Ekle(new Satir { Tur = 2, Etiket = string.Join(" ", tuslar.Select(t => t.Yazi + " " + t.Alt)), Ctl = g });
    }

    Label Bilgi(string metin)
    {
        // An info row (Tur 3); Diz sizes its height to the wrapped text.
        var l = new Label { Text = L.T(metin), AutoSize = false, UseMnemonic = false, BackColor = T.Bg2, ForeColor = T.Muted, Font = T.F(13.5f) };
        Ekle(new Satir { Tur = 3, Etiket = metin, Ctl = l });
        return l;
    }

    // ---------------- tanımlardan gelen alanlar ----------------

    /// <summary>Defs.Ext ek ayarları: tipine göre yazı, sayı, seçim, onay, yazıcı, klasör ya da parola alanı.</summary>
    void XAlan(Defs.XF f)
    {
        // Values are read with a.XV and written with AyarKurallari.XYaz under the field's key, all
        // in the working copy.
        string Al() => a.XV(f.Key);
        void Ver(string v) => AyarKurallari.XYaz(a, f.Key, v);
        switch (f.Type)
        {
            case "S": Secim(f.Label, (f.Opts ?? Array.Empty<string>()).Select(o => (o, o)), Al, Ver); break;
            // A toggle field stores "1" or "0".
            case "C": Onay(f.Label, () => Al() == "1", v => Ver(v ? "1" : "0")); break;
            // The printer field lists KASA and YOK followed by the installed printers.
            case "P": Secim(f.Label, YaziciListesi(), Al, Ver); break;
            case "D": Yol(f.Label, Al, Ver, true); break;
            case "W": Metin(f.Label, Al, Ver, sifre: true); break;
            case "N": Metin(f.Label, Al, Ver, sayi: true); break;
            // Field types not listed above get a plain text box.
            default: Metin(f.Label, Al, Ver); break;
        }
    }

    void XBolumleri(params int[] sekme)
    {
        // Fields are grouped by section in the order each section first appears, giving one
        // heading per section.
        foreach (var g in Defs.Ext.Where(x => sekme.Contains(x.Tab)).GroupBy(x => x.Section))
        {
            Bolum(g.Key);
            foreach (var f in g) XAlan(f);
        }
    }

    /// <summary>Defs.Opts seçenekleri, gösterildikleri sekmeye göre (Defs.OptSekme); grupsuzlar «Parametreler».</summary>
    void OptBolumleri(int sekme)
    {
        // The heading comes from OptGroups for the option's Tab; an empty name falls back to
        // "Parametreler".
        foreach (var g in Defs.Opts.Where(o => Defs.OptSekme(o.Tab) == sekme)
                     .GroupBy(o => Defs.OptGroups[o.Tab] is { Length: > 0 } ad ? ad : "Parametreler"))
        {
            Bolum(g.Key);
            // Each option becomes an on/off toggle stored in a.Opt under its key.
            foreach (var o in g) Onay(o.Label, () => a.O(o.Key), v => a.Opt[o.Key] = v);
        }
    }

    static IEnumerable<(string, string)> YaziciListesi()
    {
        // KASA and YOK come first; if listing the printers fails, the error is logged and the list
        // keeps those two.
        var l = new List<(string, string)> { ("KASA", "KASA"), ("YOK", "YOK") };
        try { foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) l.Add((p, p)); }
        catch (Exception ex) { Log.Sessiz(ex); }
        return l;
    }

    /// <summary>
    /// Looks up a service action by its display name and returns null when none matches;
    /// ServisCalistir and Kaydet accept that null.
    /// </summary>
    ServisOge? Oge(string ad) => ServisIslemleri.FirstOrDefault(o => o.Ad == ad);

    void Arkada<TS>(string bekle, Func<TS> is_, Action<TS> bitti)
    {
        // Host is captured first, so the result is still shown on the host if the sheet closes
        // meanwhile.
        var host = Host;
        host?.Toast(bekle, BK.Info, 3000);
        // The work runs on a pool thread. The result, or an exception as an 8-second danger toast,
        // goes back through host.BeginInvoke; after an exception bitti is skipped.
        Task.Run(() =>
        {
            TS r;
            try { r = is_(); }
            catch (Exception ex) { host?.BeginInvoke(new Action(() => host.Toast(ex.Message, BK.Danger, 8000))); return; }
            host?.BeginInvoke(new Action(() => bitti(r)));
        });
    }

    // ---------------- sekmeler ----------------

    void Genel()
    {
        Bolum("Açılış ve Belge");
        Metin("Açılış Mesajı 1", () => a.Msg1, v => a.Msg1 = v);
        Metin("Açılış Mesajı 2", () => a.Msg2, v => a.Msg2 = v);
        Secim("Varsayılan Belge", new[] { "FIS", "FATURA", "IADE", "IRSALIYE" }.Select(t => (t, Defs.DocName(t))), () => a.DefDoc, v => a.DefDoc = v);
        Para("Fiş Limiti (₺)", () => a.FisLimit, v => a.FisLimit = v);
        Metin("Değişim Fişi", () => a.ChangeNote, v => a.ChangeNote = v, cok: true);
        XBolumleri(0);
        Bolum("Fiyat ve Puan");
        // k copies the loop index because all closures of a for loop share one variable; without
        // the copy every row would edit PriceNames[3].
        for (int i = 0; i < 3; i++)
        {
            int k = i;
            Metin((k + 1) + " - Fiyat Tipi", () => a.PriceNames[k], v => a.PriceNames[k] = v);
        }
        Para("1 Puanın TL Karşılığı", () => a.PointTL, v => a.PointTL = v);
        Para("Puan Oranı (%)", () => a.PointRate, v => a.PointRate = v);
        Para("Yuvarlama Sınırı (₺)", () => a.RoundMax, v => a.RoundMax = v);
        Bilgi("Yuvarlama sınırı 0 ise kuruşlar sınırsız yuvarlanabilir.");
        Bolum("Müşteri ve Plasiyer");
        // One name per line: carriage returns are removed, then names are trimmed and blank lines
        // dropped.
        Metin("Plasiyerler (her satıra bir isim)", () => string.Join(Environment.NewLine, a.Plasiyer),
            v => a.Plasiyer = v.Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(), cok: true);
    }

    void KasaCihaz()
    {
        Bolum("Bu Kasa");
        // The fields in this section edit the local config copy c, except the taskbar toggle,
        // which edits a.
        Metin("Kasa Kodu", () => c.KasaNo, v => c.KasaNo = v.Trim());
        Metin("SQL Server Bağlantısı", () => c.ConnectionString, v => c.ConnectionString = v);
        Onay("Müşteri Ekranı", () => c.CustomerDisplay, v => c.CustomerDisplay = v);
        Onay("Windows Açılışında Programı Başlat", () => otoBaslat, v => otoBaslat = v);
        // Any stored value other than "0" shows as on.
        Onay("Windows Görev Çubuğunu Gizle", () => a.XV("taskbarHide") != "0", v => AyarKurallari.XYaz(a, "taskbarHide", v ? "1" : "0"));

        Bolum("Yazarkasa (ÖKC)");
        Secim("Yazarkasa (ÖKC)", new[] { ("INPOS", "İnPOS"), ("ARABIRIM", "Arabirim"), ("HUGIN", "Hugin"), ("TOKEN", "Token"), ("SIMULATOR", "Simülatör") },
            () => c.OkcType, v => c.OkcType = v);
        Metin("Model", () => c.OkcModel, v => c.OkcModel = v);
        Metin("Sicil No", () => c.OkcSicil, v => c.OkcSicil = v.Trim());
        Metin("ÖKC IP", () => c.OkcIp, v => c.OkcIp = v.Trim());
        Metin("ÖKC Port", () => c.OkcCihazPort, v => c.OkcCihazPort = v.Trim());
        Metin("Bilgisayar IP", () => c.OkcBilgisayarIp, v => c.OkcBilgisayarIp = v.Trim());
        Metin("Uygulama No", () => c.OkcUygulamaNo, v => c.OkcUygulamaNo = v.Trim());
        Tam("Kasiyer No", () => c.OkcKasiyerNo, v => c.OkcKasiyerNo = v);
        Metin("Kasiyer Şifresi", () => c.OkcKasiyerSifre, v => c.OkcKasiyerSifre = v, sifre: true);
        Tam("Fatura Slip", () => c.OkcFaturaSlip, v => c.OkcFaturaSlip = v);
        Metin("Fatura Yazdırma Tipi", () => c.InvoiceType, v => c.InvoiceType = v.Trim());
        Metin("Arabirim IP", () => c.ArabirimIp, v => c.ArabirimIp = v.Trim());
        Tam("Arabirim Port", () => c.ArabirimPort, v => c.ArabirimPort = v);
        Yol("Arabirim Programı", () => c.ArabirimPath, v => c.ArabirimPath = v, false);
        // Saves the settings first, then runs the named service action; if that action is not
        // registered, the button only saves.
        Tuslar(("Bağlan ve Test Et", "ayarlar kaydedilir, yazarkasaya bağlanılır", () => Kaydet(Oge("ÖKC Bağlantı Testi")?.Act), false),
               ("Kasa Bağlantı Paneli", "durum, eşleştirme", () => ServisCalistir(Oge("Kasa Bağlantı Paneli")), false));

        Bolum("Yazarkasa Bağlantısı (GMP3 / TSM)");
        Secim("ÖKC Bağlantı Yolu", new[] { ("GMP3", "GMP3"), ("TSM", "TSM") }, () => c.OkcBaglanti, v => c.OkcBaglanti = v);
        Metin("TSM IP 1", () => c.TsmIp1, v => c.TsmIp1 = v.Trim());
        Metin("TSM IP 2", () => c.TsmIp2, v => c.TsmIp2 = v.Trim());
        Metin("TSM Port", () => c.TsmPort, v => c.TsmPort = v.Trim());
        Tuslar(("TSM Bağlan ve Test Et", "", TsmTest, false));

        Bolum("Terazi");
        Onay("Terazi Bağlantısı (gramaj ekranı)", () => c.ScaleEnabled, v => c.ScaleEnabled = v);
        Secim("Terazi Tipi", ScaleReader.Protocols.Select(p => (p.Key, p.Name)), () => c.ScaleType, v => c.ScaleType = v);
        Metin("Port", () => c.ScalePort, v => c.ScalePort = v.Trim());
        Metin("Port Ayarı", () => c.ScaleSettings, v => c.ScaleSettings = v.Trim());
        Metin("Sorgu Komutu", () => c.ScaleQuery, v => c.ScaleQuery = v);
        Tam("En Çok Gramaj (kapasite)", () => c.ScaleMaxKg, v => c.ScaleMaxKg = v);
        // Shows "40" while the minGram key is absent from a.X.
        Metin("En Az Gramaj (tartılı satış)", () => a.X.TryGetValue("minGram", out var m) ? m : "40", v => AyarKurallari.XYaz(a, "minGram", v.Trim()), sayi: true);
        OptBolumleri(1);
        Bolum("Terazi Barkodları");
        Metin("Tartılı Ürün Barkod Ön Ekleri", () => a.FlagsW, v => a.FlagsW = v.Trim());
        Metin("Adetli Ürün Barkod Ön Ekleri", () => a.FlagsQ, v => a.FlagsQ = v.Trim());
        XBolumleri(1);
        Bolum("Dosya Yolları");
        Yol("Uzak Destek (exe)", () => c.RemoteToolPath, v => c.RemoteToolPath = v, false);
        Yol("POS Programı (exe)", () => c.PosAppPath, v => c.PosAppPath = v, false);
    }

    /// <summary>Girilen TSM adresleri, kaydetmeden denenir.</summary>
    void TsmTest()
    {
        // The fields are copied before the background call, so edits made while it runs do not
        // affect the attempt.
        string ip1 = c.TsmIp1, ip2 = c.TsmIp2, port = c.TsmPort;
        Arkada("TSM bağlantısı deneniyor…", () => Tsm.Dene(ip1, ip2, port, 4000),
            m => Host?.Toast(m, m.Contains("erişilemedi") ? BK.Warning : BK.Success, 8000));
    }

    void Yetkiler()
    {
        OptBolumleri(3);
        Bolum("Kasiyerler (şifreler yalnızca rakam)");
        // Role keys with their names, shared by every cashier's role picker and the type picker
        // below.
        var roller = a.Roles.Select(r => (r.Key, r.Value.Name)).ToList();
        // ToList iterates a copy, because Kaldır removes cashiers from a.Cashiers.
        foreach (var k in a.Cashiers.ToList())
        {
            var ad = new InputBox("Kasiyer") { };
            // Edits are written straight onto the Cashier objects inside the copy a.
            ad.Box.Text = k.Name; ad.Box.TextChanged += (s, e) => k.Name = ad.Box.Text.Trim();
            var sf = new InputBox("Şifre", true);
            sf.Box.Text = k.Pass; sf.Box.TextChanged += (s, e) => k.Pass = sf.Box.Text.Trim();
            var rol = new PickBox(roller, k.Role) { Title = "Yetki Tipi" };
            rol.Changed += () => k.Role = rol.Value;
            var sil = new Btn("Kaldır", BK.Danger) { FontPx = 13f };
            // Removal needs two taps and then rebuilds the tab.
            sil.Click += (s, e) => Arming.Click(sil, () => { a.Cashiers.Remove(k); YenileAktif(); });
            Ekle(new Satir { Etiket = "Kasiyer " + k.Code + " " + k.Name, Lbl = Etk(k.Code + " - Kasiyer"), Ctl = new RowLine(new[] { 3f, 2f, 3f }, ad, sf, rol), Yan = sil });
        }
        Tuslar(("Kasiyer Ekle", "", () =>
        {
            // The lowest unused numeric code is chosen: with codes 1, 2 and 4 the new cashier gets
            // 3. Its password starts as the same number, and its role is R when that role exists.
            int n = 1; while (a.Cashiers.Any(x => x.Code == n.ToString())) n++;
            a.Cashiers.Add(new Cashier { Name = "KASİYER " + n, Pass = n.ToString(), Code = n.ToString(), Role = a.Roles.ContainsKey("R") ? "R" : rolSecili });
            YenileAktif();
        }, false));

        Bolum("Yetkiler (seçili tip için)");
        // The selected role may have been removed or renamed away, so it falls back to the first
        // role or "".
        if (!a.Roles.ContainsKey(rolSecili)) rolSecili = a.Roles.Keys.FirstOrDefault() ?? "";
        // Choosing another type rebuilds the tab to show that type's permissions.
        var tip = Secim("Yetki Tipi", roller, () => rolSecili, v => { rolSecili = v; YenileAktif(); });
        var yeni = new Btn("Yeni Tip", BK.Secondary) { FontPx = 13f };
        yeni.Click += (s, e) =>
        {
            // Takes the first free single letter from B through Z (25 letters); when all are
            // taken, First throws InvalidOperationException.
            string key = Enumerable.Range('B', 25).Select(x => ((char)x).ToString()).First(x => !a.Roles.ContainsKey(x));
            a.Roles[key] = new Role { Name = "YENİ TİP " + key };
            rolSecili = key;
            YenileAktif();
        };
        // The New Type button goes beside the type picker row that Secim just added.
        kurulan!.Satirlar[^1].Yan = yeni; kurulan.Govde!.Controls.Add(yeni);
        if (a.Roles.TryGetValue(rolSecili, out var r))
        {
            Metin("Tip Adı", () => r.Name, v => r.Name = v.Trim());
            Onay("Tüm Yetkiler", () => r.All, v => r.All = v);
            for (int i = 0; i < Defs.Perms.Length; i++)
            {
                int no = i + 1;   // yetki numaraları 1'den başlar (A.Can(user, 19) = Z Raporu)
                // Removing before adding keeps at most one entry per permission number.
                Onay(Defs.Perms[i], () => r.Perms.Contains(no), v => { r.Perms.Remove(no); if (v) r.Perms.Add(no); });
            }
        }
        Bolum("Servis Şifresi");
        Metin("Servis Şifresi", () => a.ServicePass, v => a.ServicePass = v.Trim(), sifre: true);
    }

    void Departmanlar()
    {
        Bolum("Departmanlar");
        Bilgi("En fazla 8 departman tanımlanabilir");
        // ToList iterates a copy, because Kaldır removes departments from a.Depts.
        foreach (var d in a.Depts.ToList())
        {
            var ad = new InputBox("Departman");
            ad.Box.Text = d.Name; ad.Box.TextChanged += (s, e) => d.Name = ad.Box.Text;
            var kdv = new InputBox("KDV %");
            kdv.Box.Text = d.Vat.ToString("0.##", Fmt.Tr); kdv.Box.TextAlign = HorizontalAlignment.Right;
            // VAT text that does not parse is ignored and the last valid rate is kept.
            kdv.Box.TextChanged += (s, e) => { if (decimal.TryParse(kdv.Box.Text.Trim(), NumberStyles.Number, Fmt.Tr, out var v)) d.Vat = v; };
            var sil = new Btn("Kaldır", BK.Danger) { FontPx = 13f };
            sil.Click += (s, e) => Arming.Click(sil, () => { a.Depts.Remove(d); YenileAktif(); });
            Ekle(new Satir { Etiket = "Departman " + d.No + " " + d.Name, Lbl = Etk(d.No + " - Departman (KDV)"), Ctl = new RowLine(new[] { 4f, 1f }, ad, kdv), Yan = sil });
        }
        // The add button exists only below eight departments; after the eighth is added, the
        // rebuild leaves it out.
        if (a.Depts.Count < 8)
            Tuslar(("Ekle", "", () =>
            {
                // The lowest free department number is used, with 20% VAT by default.
                int n = 1; while (a.Depts.Any(x => x.No == n)) n++;
                a.Depts.Add(new Dept { No = n, Vat = 20m, Name = "DEPARTMAN " + n });
                YenileAktif();
            }, false));
    }

    void FirmaEBelge()
    {
        Bolum("Firma Bilgileri (belge başlığı)");
        foreach (var k in Defs.FirmKeys)
            Metin(FirmaEtiketi(k), () => a.FirmVal(k), v => a.Firm[k] = v);
        XBolumleri(5);
        Bolum("Hızlı Bilişim Bağlantısı");
        var l = new List<(string, string, Action, bool)>
        {
            ("Bağlantıyı Test Et", "giriş ve kontör", () => Arkada("Entegratöre bağlanılıyor…", () => EBelge.BaglantiTesti(a),
                r => Host?.Toast(r.mesaj, r.ok ? BK.Success : BK.Warning, 12000)), false),
            ("Firma Bilgilerini Getir", "entegratördeki hesaptan", () => Arkada("Entegratöre bağlanılıyor…", () => EBelge.HesapGetir(a), r =>
            {
                if (!r.ok) { Host?.Toast(r.mesaj, BK.Warning, 8000); return; }
                // Copies each non-empty field of the fetched account onto its firm key; empty
                // fields leave the current value.
                foreach (var (anahtar, hesap) in new[] { ("unvan", "MusteriAdi"), ("vergiNo", "VknTckn"), ("vergiDairesi", "VergiDairesi"), ("tel", "Telefon"),
                             ("eposta", "Email"), ("web", "WebSitesi"), ("il", "Il"), ("ilce", "Ilce"), ("adres", "Adres") })
                    if (EBelge.HesapVal(hesap).Length > 0) a.Firm[anahtar] = EBelge.HesapVal(hesap);
                // The rebuild shows the fetched values in the text boxes, unless the sheet has
                // already closed.
                if (!IsDisposed) YenileAktif();
            }), false),
            ("e-Fatura Mükellef Listesini Şimdi Güncelle", "", () => Arkada("Mükellef listesi güncelleniyor…", () => EfMukellef.Guncelle(a),
                r => Host?.Toast(r.Mesaj, r.Ok ? BK.Success : BK.Warning, 8000)), false),
            ("e-Fatura Mükellefi Sorgula", "vergi / TC kimlik no", MukellefSor, false),
        };
        // The manual encryption button appears only when no key is embedded.
        if (!EBelge.AnahtarGomulu) l.Add(("SecretKey ile Şifrele", "kullanıcı adı ve parola", Sifrele, false));
        Tuslar(l.ToArray());
    }

    /// <summary>
    /// A key without a label here is shown as the key itself.
    /// </summary>
    static string FirmaEtiketi(string k) => k switch
    {
        "unvan" => "Ünvan", "vergiNo" => "Vergi No", "vergiDairesi" => "Vergi Dairesi", "mersis" => "Mersis No",
        "tel" => "Telefon", "eposta" => "E-Posta", "web" => "Web Adresi", "iban" => "IBAN", "adres" => "Adres",
        "binaNo" => "Bina No", "postaKodu" => "Posta Kodu", "ilce" => "İlçe", "il" => "İl",
        "arsivSeri" => "Seri Tanımı", "faturaSeri" => "Fatura Seri Tanımı", "giderSeri" => "Gider Pusulası Seri",
        "faturaSira" => "Fatura Sıra No", "arsivSira" => "e-Arşiv Sıra No", "giderSira" => "Gider Pusulası Sıra No",
        _ => k,
    };

    void MukellefSor()
    {
        Host?.ShowSheet(new FormSheet("e-Fatura Mükellefi Sorgula", new List<Fld> { new Fld { Key = "v", Label = "Vergi / TC Kimlik No", Type = FT.Num } }, v =>
        {
            // Returning "" accepts the form; the service password form returns its error messages
            // as text instead.
            string no = v["v"].Trim();
            // mukellef is three-valued: true shows the alias, false shows e-archive, and null
            // shows the error as a warning.
            Arkada("Sorgulanıyor…", () => EBelge.MukellefSorgu(a, no), r => Host?.Toast(
                r.mukellef == true ? no + ": e-Fatura mükellefi · " + r.alias : r.mukellef == false ? no + ": e-Fatura mükellefi değil (e-Arşiv)" : r.hata,
                r.mukellef == null ? BK.Warning : BK.Success, 8000));
            return "";
        }, "Sorgula"));
    }

    void Sifrele()
    {
        Host?.ShowSheet(new FormSheet("SecretKey ile Şifrele", new List<Fld> { new Fld { Key = "k", Label = "SecretKey", Type = FT.Password } }, v =>
        {
            // Encrypts the current username and password with the entered key; a failure message
            // is returned to the form.
            var (ok, kul, sif, mesaj) = EBelge.Sifrele(a, v["k"], a.XV("entKullanici"), a.XV("entParola"));
            if (!ok) return mesaj;
            // Stores the encrypted values and the flag in the copy; they are saved only when
            // Kaydet is pressed.
            a.X["entKullanici"] = kul; a.X["entParola"] = sif; a.X["entSifreli"] = "1";
            Host?.Toast(mesaj + " Kaydet'e basın.", BK.Success, 6000);
            YenileAktif();
            return "";
        }, "Şifrele"));
    }

    void Yazicilar()
    {
        XBolumleri(13);
        OptBolumleri(13);
        Bolum("Dizayn");
        // The design sheets receive the working copy a.
        Tuslar(("Fiş Dizaynı", "", () => Host?.ShowSheet(new DizaynSheet(FrBelge.Anahtar("FIS"), "Fiş Dizaynı", a)), false),
               ("Fatura Dizaynı", "", () => Host?.ShowSheet(new DizaynSheet(FrBelge.Anahtar("FATURA"), "Fatura Dizaynı", a)), false),
               ("Adisyon Dizaynı", "", () => Host?.ShowSheet(new DizaynSheet("adisyon", "Adisyon Dizaynı", a)), false));
    }

    void RenkDizayn()
    {
        Bolum("Tema");
        Secim("Tema", new[] { ("GECE", "Gece (koyu lacivert)"), ("GRAFIT", "Grafit (antrasit)"), ("ACIK", "Açık"), ("KLASIK", "Klasik") }, () => c.Theme, v => c.Theme = v);
        // Zoom values are stored in the invariant culture: 1.25 is kept as "1.25" and shown as
        // "%125".
        Secim("Arayüz Ölçeği", new[] { 0.8, 0.9, 1.0, 1.1, 1.25, 1.5 }.Select(z => (z.ToString(CultureInfo.InvariantCulture), "%" + (int)Math.Round(z * 100))),
            () => c.UiZoom.ToString(CultureInfo.InvariantCulture), v => c.UiZoom = double.Parse(v, CultureInfo.InvariantCulture));
        Secim("Dil - Language", L.Languages.Select(x => (x.Code, x.Name)), () => c.Lang, v => c.Lang = v);
        Secim("Kullanım", new[] { ("SAG", "Sağ el · ödeme sağda"), ("SOL", "Sol el · ödeme solda") }, () => c.Hand, v => c.Hand = v);
        Secim("Ürün Kısayol Resimleri", new[] { ("KAPLA", "Kapla"), ("UST", "Üstte"), ("YOK", "Yok") }, () => c.TileImage, v => c.TileImage = v);
        Yol("Resim Klasörü", () => c.ImageDir, v => c.ImageDir = v, true);

        Bolum("Hızlı Satış Grupları");
        Bilgi("Boş bırakılan grup gösterilmez.");
        // The loop stops at the shorter of the group and colour lists.
        for (int i = 0; i < a.Groups.Count && i < a.GroupColors.Count; i++)
        {
            int k = i;
            // "." stores an empty group: an empty entry is saved as "." and "." is shown as empty.
            Metin((k + 1) + " - Kısayol Grubu", () => a.Groups[k] == "." ? "" : a.Groups[k], v => a.Groups[k] = v.Trim().Length == 0 ? "." : v.Trim());
        }
        Bolum("Reyon Renkleri");
        for (int i = 0; i < a.GroupColors.Count; i++)
        {
            int k = i;
            Renk((k + 1) + " - Kısayol Grubu", () => a.GroupColors[k], v => a.GroupColors[k] = v);
        }
        Bolum("Kart Tuşu Renkleri");
        for (int i = 0; i < a.Banks.Count; i++)
        {
            var b = a.Banks[i];
            Metin((i + 1) + " - Kredi Kartı / Banka", () => b.Label, v => b.Label = v);
            Renk((i + 1) + " - Kart Rengi", () => b.Color, v => b.Color = v);
        }
        Bolum("Menü Tuşu Renkleri");
        foreach (var (id, ad) in PosView.FuncKeys)
            Renk(ad, () => a.KeyColors.TryGetValue(id, out var r) ? r : "", v => { if (v.Length == 0) a.KeyColors.Remove(id); else a.KeyColors[id] = v; });

        Bolum("Dizayn Dosyası");
        Tuslar(("⇪  Dizayn aktar", "Disari klasörüne", () =>
        {
            // The export uses the current, unsaved copy values and the product list, and reports
            // the path Save returns.
            string yol = Design.From(a, c.Theme, c.Hand, c.TileImage, c.KasaNo, Repo.Products()).Save();
            Host?.Toast("Dizayn kaydedildi: " + yol, BK.Success, 8000);
        }, false), ("⇩  Dizayn al", "Disari klasöründen", DizaynAl, false));

        Bolum("Giriş Ekranı (yazı + fotoğraf)");
        Metin("Büyük Başlık", () => a.XV("girisBaslik"), v => AyarKurallari.XYaz(a, "girisBaslik", v));
        Bilgi("Boş bırakılırsa OblaLin logosu yazılır.");
        Yol("Fotoğraf", () => a.XV("girisResim"), v => AyarKurallari.XYaz(a, "girisResim", v), false);
        Bolum("Müşteri Ekranı");
        Metin("1 - Müşteri Ekranında", () => a.Cd1, v => a.Cd1 = v);
        Metin("2 - Müşteri Ekranında", () => a.Cd2, v => a.Cd2 = v);
        Secim("Giriş Ekranı", new[] { ("", "Reklamlar"), ("GIRIS", "Giriş Ekranı") }, () => a.XV("cdGiris"), v => AyarKurallari.XYaz(a, "cdGiris", v));
        Yol("Reklamlar", () => a.CdImageFolder, v => a.CdImageFolder = v, true);
    }

    void DizaynAl()
    {
        var dosyalar = Design.Files();
        // With no design files, a toast shows the folder that was searched.
        if (dosyalar.Count == 0) { Host?.Toast("Disari klasöründe dizayn dosyası yok: " + Design.Dir, BK.Info, 6000); return; }
        var l = dosyalar.Select(f => new Choice(Path.GetFileName(f), () => Safe(() =>
        {
            // The loaded design is kept and applied to the copies only in Kaydet.
            alinanDizayn = Design.Load(f);
            Host?.Toast($"Dizayn alındı ({alinanDizayn.ProductColors.Count} ürün rengi). Kaydet'e basınca uygulanır.", BK.Success, 6000);
        }), File.GetLastWriteTime(f).ToString("dd.MM.yyyy HH:mm"))).ToList();
        Host?.ShowSheet(new ChoiceSheet("⇩  Dizayn al", new() { ("", l) }, 320, 70));
    }

    void Servis()
    {
        // Service actions are shown in ascending group order, one section per group.
        foreach (var g in ServisIslemleri.GroupBy(o => o.Grup).OrderBy(g => g.Key))
        {
            Bolum(g.Key >= 0 && g.Key < ServisGruplari.Length ? ServisGruplari[g.Key] : "Servis işlemleri");
            var l = g.Select(o => (o.Ad, o.Alt, (Action)(() => ServisCalistir(o)), o.IkiDokunus)).ToList();
            // The passwords group also gets the service password change, and the other-operations
            // group gets the clearing of held documents.
            if (g.Key == 1) l.Add(("Servis şifresi değiştirme", "", ServisSifresi, false));
            if (g.Key == 2) l.Add(("Bekletilen belgeleri temizle", heldVar ? "kaydedince boşaltılır" : "bekleyen belge yok", () =>
            {
                // Only sets HeldCleared; the emptying itself happens after saving, and nothing
                // happens when no held documents existed.
                if (!heldVar) return;
                HeldCleared = true;
                Host?.Toast("Bekletilen belgeler kaydedince temizlenir.", BK.Info, 4000);
            }, true));
            Tuslar(l.ToArray());
        }

        Bolum("Bakım");
        // The bulk actions run through Toplu, which closes this sheet and hands the work and a
        // progress callback to the host.
        Tuslar(("Stok bilgilerini sil", "tüm stok kartları", () => Toplu("Stok bilgilerini sil", "Stok kartları siliniyor",
                    il => Repo.DeleteAllProducts(il) + " stok kartı silindi."), true),
               ("Cari bilgilerini sil", "tüm cari kartlar", () => Toplu("Cari bilgilerini sil", "Cari kartlar siliniyor",
                    il => Repo.DeleteAllCustomersForce(il) + " cari kart silindi."), true),
               ("Eski satışları arşivle", "tarihten önceki fişler", SatisArsivle, false),
               ("Bu kasanın satışlarını sil", "Kasa " + c.KasaNo, () => Toplu("Satışları sil", "Satışlar siliniyor",
                    il => Repo.SatislariSil(cfgAsil.KasaNo) + " belge silindi."), true),
               ("Eski yedekleri sil", "en yeni 7 yedek kalır", () => Toplu("Eski yedekleri sil", "Eski yedekler siliniyor",
                    il => Repo.EskiYedekleriSil() + " yedek silindi."), true),
               ("e-Belge kayıtlarını temizle", "SILINEN_ klasörüne taşınır", () => Toplu("e-Belge kayıtlarını temizle", "e-Belge kayıtları taşınıyor",
                    il => EBelge.KayitlariTemizle(asil) + " belge taşındı."), true));

        Bolum("Lisans Bilgileri");
        lisansYazi = Bilgi(CevrimiciLisans.Ozet());
        // The search label of the info row also carries the licence summary text.
        kurulan!.Satirlar[^1].Etiket = "Program Lisansı (çevrimiçi) " + lisansYazi.Text;
        Tuslar(("Lisans Bilgileri", "Program Lisansı (çevrimiçi)", () => Host?.ShowSheet(new TextSheet("Lisans Bilgileri", CevrimiciLisans.Ayrinti())), false),
               ("Lisans Anahtarı Gir", "", LisansAnahtari, false),
               ("Lisansı Şimdi Doğrula", "", () =>
               {
                   string k = CevrimiciLisans.Durum.Anahtar ?? "";
                   // With no stored key, the sheet asks for one instead of validating.
                   if (k.Length == 0) LisansAnahtari(); else LisansDogrula(k);
               }, false));
        Bolum("Eski Lisans (bu bilgisayara bağlı)");
        // The older licence is read from the program folder first, then from the OblaLin folder
        // under common application data.
        var eski = Lisans.Oku(AppContext.BaseDirectory, Lisans.CihazKodu())
                   ?? Lisans.Oku(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaLin"), Lisans.CihazKodu());
        Bilgi(eski == null ? "Bu bilgisayarda eski lisans kaydı yok." : eski.FirmaAdi + " · " + eski.Bitis.ToString("dd.MM.yyyy"));
        // The device code is display-only: the box is read-only and the setter does nothing.
        Metin("Bu Bilgisayarın Cihaz Kodu", Lisans.CihazKodu, _ => { }).Box.ReadOnly = true;
        Bilgi("Versiyon: " + Defs.Version);
    }

    /// <summary>Servis işlemi: ikiDokunus olanlar iki dokunuşla gelir (Tuslar); cihaz olanlarda önce sayfa kapanır.</summary>
    void ServisCalistir(ServisOge? o)
    {
        if (o == null) return;
        // Device actions close the sheet before they run.
        if (o.Cihaz) Close();
        o.Act();
    }

    void Toplu(string baslik, string ne, Func<Action<int, int>, string> is_)
    {
        var host = Host;
        // Without a host nothing runs, and the sheet stays open.
        if (host == null) return;
        Close();
        // host.UrunleriYenile is passed as the step that follows the bulk work.
        host.TopluIslem(baslik, ne, is_, host.UrunleriYenile);
    }

    void SatisArsivle()
    {
        Host?.ShowSheet(new FormSheet("Eski satışları arşivle", new List<Fld>
        {
            new Fld { Key = "t", Label = "Bu tarihten önceki fişler", Type = FT.Date, Value = DateTime.Today.AddYears(-2).ToString("yyyy-MM-dd") },
        }, v =>
        {
            // The date field's value is in yyyy-MM-dd form and is parsed with the invariant
            // culture.
            var once = DateTime.Parse(v["t"], CultureInfo.InvariantCulture);
            // BeginInvoke delays Toplu, which closes this sheet, until the form callback has
            // returned.
            BeginInvoke(new Action(() => Toplu("Eski satışları arşivle", "Eski satışlar arşivleniyor",
                il => Repo.SatislariArsivle(once, n => il(n, 0)) + " fiş arşivlendi.")));
            return "";
        }, "Arşivle"));
    }

    void ServisSifresi()
    {
        Host?.ShowSheet(new FormSheet("Servis şifresi değiştirme", new List<Fld>
        {
            new Fld { Key = "a", Label = "Yeni Şifre", Type = FT.Password },
            new Fld { Key = "b", Label = "Yeni Şifre (tekrar)", Type = FT.Password },
        }, v =>
        {
            string p = v["a"].Trim();
            if (p.Length < 1) return "Şifre boş olamaz";
            if (p != v["b"].Trim()) return "Şifreler aynı değil";
            // Written to both the caller's settings and the copy and saved at once, without
            // waiting for Kaydet.
            asil.ServicePass = p; a.ServicePass = p;
            Repo.SaveSettings(asil);
            Host?.Toast("Servis şifresi değişti.", BK.Success);
            return "";
        }));
    }

    void LisansAnahtari()
    {
        Host?.ShowSheet(new FormSheet("Lisans Anahtarı Gir", new List<Fld>
        {
            new Fld { Key = "k", Label = "Lisans anahtarı", Hint = "XXXXX-XXXXX-XXXXX-XXXXX" },
        }, v => { LisansDogrula(v["k"]); return ""; }, "Doğrula"));
    }

    void LisansDogrula(string anahtar)
    {
        Arkada("Lisans sunucusuna bağlanılıyor…", () => CevrimiciLisans.Dogrula(anahtar), r =>
        {
            // Every open settings sheet on the host refreshes its licence text with the result.
            foreach (var s in Host?.sheets.ToList() ?? new List<Sheet>())
                if (s is SettingsSheet se) se.LisansEkraniYenile(r.mesaj);
            Host?.Toast(r.mesaj, r.ok ? BK.Success : BK.Warning, 8000);
        });
    }

    /// <summary>Lisans bilgisini yeniler ve sonucu başlıkta gösterir.</summary>
    public void LisansEkraniYenile(string mesaj)
    {
        if (IsDisposed) return;
        Subtitle = mesaj ?? "";
        if (lisansYazi != null && !lisansYazi.IsDisposed) lisansYazi.Text = L.T(CevrimiciLisans.Ozet());
        Invalidate();
        PerformLayout();
    }

    // ---------------- arama, kaydetme ----------------

    void Ara()
    {
        string q = ara.Box.Text.Trim();
        // Matches ignoring case in the Fmt.Tr culture, against both the raw text and its
        // translation; empty text never matches.
        bool Uyar(string s) => s.Length > 0 && (Fmt.Tr.CompareInfo.IndexOf(s, q, CompareOptions.IgnoreCase) >= 0
                                               || Fmt.Tr.CompareInfo.IndexOf(L.T(s), q, CompareOptions.IgnoreCase) >= 0);
        foreach (var s in sekmeler)
        {
            // With an active search every tab is built, so all rows exist to be matched.
            if (q.Length > 0) Kur(s);
            foreach (var st in s.Satirlar)
                st.Gizli = q.Length > 0 && !Uyar(st.Etiket) && !Uyar(st.Bolum);
            // Bölüm başlığı, altında görünen satır varsa görünür.
            foreach (var st in s.Satirlar.Where(x => x.Tur == 1))
                st.Gizli = q.Length > 0 && !s.Satirlar.Any(x => x.Tur != 1 && !x.Gizli && x.Bolum == st.Etiket);
            // A tab button stays visible when any of its rows is visible or its own name matches.
            s.Tus.Visible = q.Length == 0 || s.Satirlar.Any(x => !x.Gizli) || Uyar(s.Ad);
        }
        // If the active tab's button is now hidden, the first visible tab is selected; otherwise
        // only the layout is refreshed.
        if (aktif != null && !aktif.Tus.Visible && sekmeler.FirstOrDefault(x => x.Tus.Visible) is { } ilk) Sec(ilk);
        else PerformLayout();
    }

    void Kaydet() => Kaydet(null);

    /// <summary>Denetler, genel ayarları veritabanına, kasa ayarlarını oblalin.json'a yazar, sayfayı kapatıp
    /// Saved ile uygulatır; sonra varsa ardından işini çalıştırır.</summary>
    void Kaydet(Action? ardindan)
    {
        // On a validation error nothing is saved and the sheet stays open.
        string hata = AyarKurallari.Denetle(a);
        if (hata.Length > 0) { ShowError(hata); return; }
        // A design taken with Dizayn al is applied to both copies before they are merged.
        alinanDizayn?.ApplyTo(a, c);
        // Değişen e-Belge kullanıcı adı / parolası, gömülü anahtarla yeniden şifrelenir (internet gerekir).
        if (a.XV("entSifreli") != "1" && EBelge.AnahtarGomulu && a.XV("entKullanici").Trim().Length > 0 && a.XV("entParola").Length > 0)
        {
            var (ok, kul, sif, mesaj) = EBelge.SifreleGomulu(a, a.XV("entKullanici"), a.XV("entParola"));
            if (ok) { a.X["entKullanici"] = kul; a.X["entParola"] = sif; a.X["entSifreli"] = "1"; }
            else SavedMessage = "Ayarlar kaydedildi; e-Belge kullanıcı bilgileri doğrulanamadı: " + mesaj;
        }
        // Yalnız bu ekranda değişenler yazılır; açıkken servis işlemlerinin kaydettikleri kalır.
        var guncel = Repo.LoadSettings();
        AyarKurallari.Aktar(aIlk, a, guncel);
        Repo.SaveSettings(guncel);
        // Config edits are merged the same way into the caller's LocalConfig, which Save writes to
        // its file.
        AyarKurallari.Aktar(cIlk, c, cfgAsil);
        cfgAsil.Save();
        // Auto-start is changed only when the toggle differs from the state read at opening.
        if (otoBaslat != OtoBaslat.Acik) OtoBaslat.Ayarla(otoBaslat);
        Close();
        Saved?.Invoke();
        // ardindan runs last, after Saved has applied the new settings, so the connection test
        // uses them.
        ardindan?.Invoke();
    }

    protected override void LayoutBody(Rectangle r)
    {
        // The menu column is at most 230 scaled pixels or a quarter of the width.
        int gap = T.P(6f), mw = Math.Min(T.P(230f), r.Width / 4), mh = T.PM(46f, 40);
        ara.SetBounds(r.X, r.Y, mw, mh);
        ara.PerformLayout();
        int y = r.Y + mh + T.P(12f);
        // Sekmeler sığmazsa kısalır.
        int adet = Math.Max(1, sekmeler.Count(x => x.Tus.Visible));
        // Visible tab buttons share the height left below the search box, one gap each, with at
        // least 26 scaled pixels per button.
        mh = Math.Max(Math.Min(mh, (r.Bottom - y) / adet - gap), T.P(26f));
        foreach (var s in sekmeler)
        {
            if (!s.Tus.Visible) continue;
            s.Tus.SetBounds(r.X, y, mw, mh);
            y += mh + gap;
        }
        int x0 = r.X + mw + T.P(18f), w = r.Right - x0, alt = r.Bottom;
        // The on-screen keyboard takes the bottom of the field area, up to half the height, and
        // the tab body ends above it.
        if (klavye.Visible)
        {
            int kh = Math.Min(klavye.PreferredHeight, r.Height / 2);
            klavye.SetBounds(x0, r.Bottom - kh, w, kh);
            alt -= kh + T.P(10f);
        }
        if (aktif?.Govde is { } g)
        {
            // The body is at least 60 scaled pixels tall.
            g.SetBounds(x0, r.Y, w, Math.Max(T.P(60f), alt - r.Y));
            Diz(aktif);
        }
    }

    /// <summary>Satırları alt alta dizer: etiket solda, alan sağda; başlık, tuşlar ve bilgi tam genişlikte.</summary>
    void Diz(Sekme s)
    {
        var g = s.Govde!;
        // The label column is at most 320 scaled pixels or two fifths of the width; the field
        // column is at most 640.
        int w = g.ClientSize.Width - T.P(16f), lblW = Math.Min(T.P(320f), w * 2 / 5), bos = T.P(8f);
        int alanX = lblW + T.P(10f), alanW = Math.Min(w - alanX, T.P(640f)), satH = T.PM(46f, 44);
        // Starting at the scroll offset, which is zero or negative, places the rows in scrolled
        // coordinates.
        int y = g.AutoScrollPosition.Y;
        foreach (var st in s.Satirlar)
        {
            // The controls of hidden rows are hidden as well, so they leave no gaps.
            foreach (var x in new Control?[] { st.Lbl, st.Ctl, st.Yan }) if (x != null) x.Visible = !st.Gizli;
            if (st.Gizli) continue;
            switch (st.Tur)
            {
                case 1:
                    st.Lbl!.SetBounds(0, y + T.P(10f), w, T.P(32f));
                    y += T.P(48f);
                    continue;
                case 2:
                    var tg = (TileGrid)st.Ctl!;
                    // One column per 250 scaled pixels, at least one and no more than the number
                    // of buttons.
                    tg.Cols = Math.Max(1, Math.Min(tg.Controls.Count, w / T.P(250f)));
                    int th = tg.NeededHeight(w);
                    tg.SetBounds(0, y, w, th);
                    y += th + bos;
                    continue;
                case 3:
                    // The info text is measured wrapped to the full width, with a minimum height
                    // of 30 scaled pixels.
                    int bh = Math.Max(T.P(30f), TextRenderer.MeasureText(st.Ctl!.Text, st.Ctl.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak).Height + T.P(6f));
                    st.Ctl.SetBounds(0, y, w, bh);
                    y += bh + bos;
                    continue;
            }
            var c = st.Ctl!;
            // Multiline text boxes get a taller row than other fields.
            int h = c is InputBox { Box.Multiline: true } ? T.PM(110f, 90) : satH;
            int lw = lblW, cx = alanX, cw = alanW;
            if (c is Btn)
            {
                // Aç/kapa: uzun etiket satırı doldurur, düğme sağda.
                cw = T.PM(130f, 110);
                cx = alanX + alanW - cw;
                lw = cx - T.P(10f);
            }
            else if (c is FlowLayoutPanel pal)
            {
                // adet adds one because the default swatch is twice as wide; the rows are a
                // ceiling division. For 9 swatches, adet is 10, and with 6 columns that makes 2
                // rows.
                int kt = Math.Max(T.P(34f), 34), adet = pal.Controls.Count + 1;
                int sutun = Math.Max(1, (cw + 4) / (kt + 4));
                foreach (Control p in pal.Controls) p.Size = new Size(p is Btn { Data: "" } ? 2 * kt + 4 : kt, kt);
                h = (adet + sutun - 1) / sutun * (kt + 4);
            }
            if (st.Yan != null)
            {
                // A side button takes its width and a gap from the field column.
                int yw = T.PM(140f, 120);
                cw -= yw + T.P(8f);
                st.Yan.SetBounds(cx + cw + T.P(8f), y, yw, satH);
            }
            // The label height is capped at one row, so it lines up with the top of tall controls.
            st.Lbl?.SetBounds(0, y, lw, Math.Min(h, satH));
            c.SetBounds(cx, y, cw, h);
            // The field font is set on every layout, and composite controls lay out their children
            // again.
            if (c is InputBox ib) { ib.Font = T.F(15f); ib.PerformLayout(); }
            else if (c is RowLine rl) rl.PerformLayout();
            else c.Font = T.F(15f);
            y += h + bos;
        }
    }
}
