/*
 * Builds the whole sales screen and holds the state that the other partial files of this view read
 * and write. The constructor loads settings and creates the fiscal device from them. It then
 * builds the top bar, cart card, keypad card, product area and overlay cards, wires every button
 * to a handler, and paints the idle state. Start runs once the window is shown: it restores held
 * and open receipts and any open table, starts the scale and device connection, starts sync
 * outside test and demo mode, and ends at login. With seed=true the view runs as a screen test,
 * and TestSetup drives each scenario by name.
 */
using System.Text;
using OblaLin.Okc;
using Timer = System.Windows.Forms.Timer;

namespace OblaLin;

/// <summary>Satış ekranının çekirdeği: denetimler, durum alanları, kurucu, Start ve TestSetup.</summary>
public partial class PosView : Control
{
    // ===================== Denetimler =====================
    readonly TopBar top = new();
    readonly StatusBar status = new();
    readonly OkcButton btnOkc = new();
    readonly CleanBtn btnClean = new();
    readonly Btn btnRemote = new("Uzak Destek", BK.Secondary) { FontPx = 14 };
    readonly Btn btnOps = new("İşlemler", BK.Secondary) { FontPx = 14 };
    readonly Btn btnReports = new("Raporlar", BK.Secondary) { FontPx = 14 };
    readonly Card cart = new();
    readonly Btn btnDoc = new("Fiş  ▾", BK.Secondary) { FontPx = 14 };
    readonly Btn btnCust = new("👤  Müşteri", BK.Secondary) { FontPx = 14 };
    readonly Btn btnHeld = new("⏸  Beklet", BK.Secondary) { FontPx = 14 };
    readonly CartList list = new();
    readonly SummaryView summary = new();
    readonly List<Btn> lineBar = new();
    readonly Card keyCard = new();
    readonly KeypadDisplay display = new();
    readonly Dictionary<string, Btn> keys = new();
    readonly Dictionary<string, Btn> funcs = new();
    readonly InputBox searchBox = new("Ürün ara…", false, false) { Icon = "⌕" };
    readonly Btn btnPrev = new("◀", BK.Secondary);
    readonly Btn btnNext = new("▶", BK.Secondary);
    readonly Btn pageLbl = new("1 / 1", BK.Ghost) { FontPx = 14 };
    readonly List<Btn> pills = new();
    readonly List<Btn> tiles = new();
    readonly Toast toast = new();
    internal readonly LockCard alertCard = new();
    readonly LockCard lockCard = new();
    readonly LockCard updCard = new() { Bar = true, KapatGoster = false };
    readonly ParaUstuKart paraKart = new();
    readonly KlasikEkran kBaslik = new(KlasikEkran.Tur.Baslik);
    readonly KlasikEkran kDeger = new(KlasikEkran.Tur.Deger);
    readonly KlasikEkran kToplam = new(KlasikEkran.Tur.Toplam);
    readonly Dictionary<string, Btn> kEk = new();
    readonly Dictionary<string, string> kEkRenk = new();
    /// <summary>
    /// Ten hold slots, the same count as the held receipt array.
    /// </summary>
    readonly Btn[] kAski = new Btn[10];
    Form? cleanForm;
    /// <summary>
    /// False both when no clean-mode form was ever opened and when the last one has been disposed.
    /// </summary>
    bool CleanActive => cleanForm is { IsDisposed: false };
    public CustomerDisplayForm? CustomerDisplay;

    // ===================== Zamanlayıcılar =====================
    readonly Timer alertTimer = new();
    readonly Timer paraTimer = new();
    Timer? armTimer, scaleTimer, kMesajTimer, masaDonus;

    // ===================== Yerleşim =====================
    Rectangle rBody, rCart, rProd, rKeys;
    /// <summary>
    /// The top bar takes no height in classic view; otherwise its height is whatever T.PM returns
    /// for 56 and 50.
    /// </summary>
    int TopH => T.Klasik ? 0 : T.PM(56, 50);
    int StatusH => T.PM(30, 28);
    int pillBlokH;
    bool coverRight;
    /// <summary>
    /// The configured hand is compared case-insensitively with "SOL", so "sol" also counts; a null
    /// value gives false.
    /// </summary>
    bool LeftHanded => string.Equals(cfg.Hand, "SOL", StringComparison.OrdinalIgnoreCase);
    bool ScaleOn => cfg.ScaleEnabled;
    internal readonly List<Sheet> sheets = new();

    // ===================== Satış / giriş durumu =====================
    internal List<Product> products = new();
    Dictionary<string, Product> byCode = new();
    string group = "", search = "";
    int page, level = 1;
    /// <summary>
    /// Ten slots for parked receipts; Start replaces the array with what Repo.LoadHeld returns.
    /// </summary>
    Receipt?[] held = new Receipt?[10];
    /// <summary>
    /// IstegiBirak clears the pending quantity and price but leaves pendVoid untouched.
    /// </summary>
    decimal? pendQty, pendPrice, pendVoid;
    (int id, decimal q, decimal pr)? lastAdd;
    decimal lastScaleKg = -1m, weight;
    string promptYazilan = "";
    Receipt? limitUyarilan;
    readonly Queue<string> bekleyenOkutma = new();
    internal bool closing;
    string? armKey;
    Action? armAct;
    Btn? armBtn;
    readonly List<Control> onayKapatilan = new();
    string? onayClrMetin;
    float onayClrPx;
    bool RakamModu;
    readonly List<Control> rakamKapatilan = new();
    string dTop = "", dLeft = "", dValue = "";
    DateTime iptalDispBitis = DateTime.MaxValue, sonSatisBitis = DateTime.MaxValue, cdDoneUntil;
    string? kMesajSon;
    bool klasikKuruldu;
    int kAktifAski = -1;
    bool aramaDokunus;

    // ===================== Cihazlar =====================
    ScaleReader? scale;
    BarkodOkuyucu? barkodOkuyucu;
    DokunmaDinleyici? uyandirici;
    DateTime sonUyandirma;
    bool okcConnecting, okcDown, okcWatchBusy;
    int okcAttempt, okcFail;
    DateTime okcWatch, okcAutoFix;
    OkcState? okcForced;                 // yalnız ekran testi sabitler
    InposOkc.ArbDurum? arb;
    internal DateTime ElleBaglanTs;
    bool lockDismissed;
    DateTime lockToastTs;
    bool LockForced;                     // yalnız ekran testi ("kilit") açar
    bool dbOnline = true;
    DateTime dbChecked;

    // ===================== Masa =====================
    string? masaAcilisVeri;
    bool masaCurVardi;
    int RestoranTestAsama;

    // ===================== Güncelleme / servis / e-Belge =====================
    bool guncelIniyor, guncelSoruldu, guncelSoruAcik;
    Guncelleme.Surum? bekleyenSurum;
    bool UpdateLock;
    DateTime sonBoyutUyari;
    string gizliDizi = "";
    DateTime gizliSon;
    bool serviceMode, yoneticiAcik;
    string servisKim = "";
    Cashier? servisKasiyer;
    DateTime ebSonKontrol, ebSonHatali, ebSonGib, kontorUyariGunu;
    bool ebGonderiliyor;
    HashSet<string> cariMuk = new();
    bool cariListeVar;
    internal bool mbCalisiyor;
    bool _allKasa;

    // ===================== Test / simülasyon =====================
    internal readonly bool TestMode;
    static string? simIz;
    internal Action<string, BK>? SimBildirim;
    internal long yoksayTick;

    /// <summary>
    /// The order matters: cfg must be set before the zoom is read, settings must be loaded before
    /// the device is created because the factory takes A, and the test-mode seed runs only after
    /// every control exists.
    /// </summary>
    public PosView(LocalConfig cfg, bool elleGiris = false, bool seed = false)
    {
        this.cfg = cfg;
        TestMode = seed;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = T.Bg;
        // A zoom of zero or less falls back to 1, so 0 gives 1f and 1.25 gives 1.25f; Start
        // applies the same rule again.
        T.Zoom = cfg.UiZoom <= 0 ? 1f : (float)cfg.UiZoom;
        // If settings cannot be read, the failure is logged and defaults are used, so A is set on
        // both paths.
        try { A = Repo.LoadSettings(); }
        catch (Exception ex) { Log.Write("Ayarlar okunamadı: " + ex.Message); A = Ayarlar.Default(); }
        // In demo mode a fresh config with OkcType SIMULATOR is used only to create the device;
        // the real cfg stays in use everywhere else.
        okc = OkcFactory.Create(Tanitim.Acik ? new LocalConfig { OkcType = "SIMULATOR" } : cfg, A);

        btnMasa = new Btn("🍽  Masalar", BK.Secondary) { FontPx = 14, Visible = false };
        btnSub = new Btn("ARA TOPLAM", BK.Secondary) { FontPx = 20 };
        btnCash = new Btn("NAKİT", BK.Primary) { FontPx = 22 };
        btnOther = new Btn("Diğer Ödeme", BK.Secondary) { FontPx = 14.5f };
        btnBank = new Btn[3];
        // Each of the three bank buttons gets its own BankaTusu holding its index, so both its
        // Click and its MouseUp handlers know which button fired.
        for (int i = 0; i < 3; i++)
        {
            var bt = btnBank[i] = new Btn("", BK.Custom) { FontPx = 14.5f };
            var bk = new BankaTusu { idx = i, view = this };
            bt.Click += bk.Tiklandi;
            bt.MouseUp += bk.FareBasildi;
        }
        btnSub.Click += OnSubClick;
        btnCash.Click += OnCashClick;
        btnOther.Click += OnCreditClick;
        btnMasa.Click += OnMasaClick;

        // Üst şerit ve durum çubuğu
        Controls.Add(top);
        Controls.Add(status);
        btnReports.Click += OnReportsClick;
        btnOps.Click += OnOpsClick;
        btnRemote.Click += OnRemoteClick;
        btnClean.Click += OnCleanMode;
        btnOkc.Click += OnKasaClick;
        // Üst şeridin düğmeleri şeridin içindedir (klasik görünümde şerit gizlenir; kısayol olanlar
        // KlasikKisayolYerlestir'de görünüme taşınır).
        top.Controls.AddRange(new Control[] { btnReports, btnOps, btnRemote, btnClean, btnOkc });

        // Sepet kartı
        btnDoc.Click += OnBelgeClick;
        btnCust.Click += OnCustClick;
        btnHeld.Click += OnHeldClick;
        list.LineClick += OnLineClick;
        // The line-action buttons start hidden; each SatirTusu instance carries its key and its
        // own button into the click handler.
        foreach (var (k, yazi) in new[] { ("dec", "−"), ("inc", "+"), ("del", "Sil"), ("pl", "Plasiyer"), ("price", "Fiyat") })
        {
            var b = new Btn(yazi, BK.Secondary) { FontPx = 16, Visible = false };
            b.Click += new SatirTusu { key = k, b = b, view = this }.Tiklandi;
            lineBar.Add(b);
        }
        cart.Controls.AddRange(new Control[] { btnDoc, btnCust, btnHeld, btnMasa, list, summary });
        cart.Controls.AddRange(lineBar.ToArray());
        cart.Controls.AddRange(new Control[] { btnSub, btnCash, btnOther });
        cart.Controls.AddRange(btnBank);
        Controls.Add(cart);

        // Tuş kartı: gösterge, rakamlar, işlev tuşları
        keyCard.Controls.Add(display);
        foreach (var (k, yazi) in NumKeys)
        {
            // The enter key has a smaller font (11.5) than the digit keys (24), since its label is
            // a word.
            var b = new Btn(yazi, BK.Key) { FontPx = k == "enter" ? 11.5f : 24 };
            // Renk ApplyKeyColors'tan (Btn.SayiTusu); harf grubu şifre ekranı içindir, burada yer kaplamaz
            b.Click += new TusBasma { k = k, view = this }.Tiklandi;
            b.MouseDown += OnTusSesi;
            keys[k] = b;
            keyCard.Controls.Add(b);
        }
        // "hold" is added after the configured function keys and created hidden, while every other
        // function key starts visible.
        foreach (var (k, yazi) in FuncKeys.Append(("hold", "Beklet")))
        {
            var b = new Btn(yazi, BK.Secondary) { FontPx = 12.5f, Visible = k != "hold" };
            b.Click += new EkTusBasma { k = k, view = this }.Tiklandi;
            b.MouseDown += OnTusSesi;
            funcs[k] = b;
            keyCard.Controls.Add(b);
        }
        Controls.Add(keyCard);

        // Ürün alanı
        searchBox.Box.TextChanged += OnSearchChanged;
        btnPrev.Click += OnPrevPage;
        btnNext.Click += OnNextPage;
        // Mouse-ups on the view itself are routed to the product grid handler.
        MouseUp += OnGridMouse;
        Controls.AddRange(new Control[] { searchBox, btnPrev, btnNext, pageLbl });

        // Kartlar ve bildirim (gösterilirken öne alınır)
        alertCard.Click += OnAlertClick;
        alertCard.Kapat = HideAlert;
        alertCard.Ayrinti = HideAlert;
        alertCard.KapatGoster = false;
        alertTimer.Tick += OnAlertClick;
        lockCard.Kapat = DismissLockCard;
        lockCard.Ayrinti = KasaPaneli;
        paraKart.Click += OnParaKapat;
        paraTimer.Tick += OnParaKapatAlt;
        Controls.AddRange(new Control[] { paraKart, lockCard, updCard, alertCard, toast });
        InposDirectOkc.CihazUyarisi += OnOkcMessage;
        // The device-warning event is static, so it is unhooked on dispose; otherwise it would
        // keep calling into a disposed view. The wake-up message filter is removed only if one was
        // installed.
        Disposed += (_, _) => { InposDirectOkc.CihazUyarisi -= OnOkcMessage; if (uyandirici != null) Application.RemoveMessageFilter(uyandirici); };

        // In screen-test mode the products are loaded and the first cashier is used at once. A
        // product load failure is only logged, and the view keeps its empty product list.
        if (TestMode)
        {
            // Ekran testi: veritabanındaki ürünler ve kasiyer (giriş ekranı açılmadan)
            try { LoadProducts(); } catch (Exception ex) { Log.Sessiz(ex); }
            user = A.Cashiers.FirstOrDefault();
        }
        ApplyKeyColors();
        IdleDisp();
        RenderAll();
    }

    /// <summary>
    /// Key sound plays on mouse-down so it is heard at press time; it never plays in test mode.
    /// </summary>
    void OnTusSesi(object? s, MouseEventArgs e)
    {
        if (!TestMode && KeySoundEnabled()) TusSesi.Cal();
    }

    /// <summary>Ana pencere göründüğünde: açık/bekleyen belgeler, cihazlar, merkez eşitlemesi ve kasiyer girişi.</summary>
    public void Start()
    {
        T.Zoom = cfg.UiZoom <= 0 ? 1f : (float)cfg.UiZoom;
        // The report printer for text sheets comes from the "prnRapor" setting.
        TextSheet.Printer = A.XV("prnRapor");
        ApplyKeyColors();
        if (!TestMode)
        {
            try
            {
                // Loads the parked receipts and returns the open receipt through cur.
                held = Repo.LoadHeld(Kasa, out cur);
                // When the open receipt belongs to a table, the active table id and name are
                // restored from it.
                if (cur?.MasaId is int mid)
                {
                    aktifMasa = mid; aktifMasaAd = cur.MasaAd;
                    // MasaAc'ın sakladığı açılış hâli yerine masanın veri tabanındaki adisyonu: VAZGEÇ masayı boşaltmaz.
                    masaAcilisVeri = Repo.Masalar().FirstOrDefault(m => m.Id == mid)?.Adisyon is { } ara ? J.S(ara) : null;
                    masaCurVardi = masaAcilisVeri != null;
                }
            }
            catch (Exception ex) { Log.Write("Bekleyen belgeler okunamadı: " + ex.Message); }
        }
        StartScale();
        OkcReconnect(false);
        // Sync is started only for a real, non-demo run.
        if (!TestMode && !Tanitim.Acik) SenkServis.Baslat(cfg, GetAyarlar);   // tanıtım ağa çıkmaz
        PerformLayout();
        IdleDisp();
        RenderAll();
        // Login comes last, after layout and rendering, so the sale screen is already drawn behind
        // it.
        Login();
    }

    /// <summary>Ekran eylemi: hata programı düşürmez, kaydedilir ve kartta gösterilir.</summary>
    internal void Guard(Action a)
    {
        // Any exception from the action is logged with its full text and shown as a danger toast,
        // so one failing screen action does not end the program.
        try { a(); }
        catch (Exception ex)
        {
            Log.Write("EKRAN HATASI: " + ex);
            Toast("Beklenmeyen hata: " + ex.Message, BK.Danger, 0);
        }
    }

    void FocusSearch()
    {
        // Focus is not taken while any sheet is open, in classic view, or when the box is hidden
        // or disabled; a focus failure is only logged.
        if (sheets.Count > 0 || T.Klasik || !searchBox.Visible || !searchBox.Enabled) return;
        try { searchBox.Box.Focus(); } catch (Exception ex) { Log.Sessiz(ex); }
    }

    /// <summary>
    /// Ten fallback colors, used when a group slot has no color in the settings.
    /// </summary>
    static readonly string[] GrupPaleti =
        { "#2563EB", "#16A34A", "#D97706", "#DC2626", "#7C3AED", "#0891B2", "#DB2777", "#65A30D", "#EA580C", "#4F46E5" };

    /// <summary>
    /// A non-empty configured color for the slot wins; otherwise the palette is picked by absolute
    /// slot modulo 10. For example, slot 12 without a setting gives palette entry 2, and slot -3
    /// gives entry 3.
    /// </summary>
    Color GroupColor(int slot)
        => slot >= 0 && slot < A.GroupColors.Count && !string.IsNullOrEmpty(A.GroupColors[slot])
            ? T.C(A.GroupColors[slot]) : T.C(GrupPaleti[Math.Abs(slot) % GrupPaleti.Length]);

    /// <summary>Aranan yazı ürünün barkodu, PLU'su ya da stok kodu mu?</summary>
    static bool AramaEslesir(Product p, string kod)
    {
        // Null or blank text never matches. Barcode and stock code compare case-insensitively
        // after trimming, while the PLU must match exactly.
        kod = (kod ?? "").Trim();
        return kod.Length > 0 && (string.Equals(p.Code, kod, StringComparison.OrdinalIgnoreCase)
            || p.Plu == kod || string.Equals(p.StokKodu, kod, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Kasa paneli: İnPOS bağlantısı, eşleştirme ve yeniden bağlanma.</summary>
    void KasaPaneli()
    {
        // Only an InposOkc device gets the panel sheet, whose callback forces a reconnect; any
        // other device is reconnected directly.
        if (okc is InposOkc io) ShowSheet(new KasaSheet(cfg, io, () => OkcReconnect(true, true)));
        else OkcReconnect(false, true);
    }

    /// <summary>Ayarlardaki tuş renkleri (A.KeyColors; TusRengi yazar) tuşlara uygulanır; rengi silinen tuş
    /// ilk rengine döner. Klasik görünümün renklerini KlasikRenkUygula verir.</summary>
    void ApplyKeyColors()
    {
        // A missing or empty entry counts as no color, which is how a deleted color falls back.
        string? Renk(string id) => A.KeyColors.TryGetValue(id, out var r) && r.Length > 0 ? r : null;
        void Boya(Btn b, string? renk, BK kind)
        {
            // With a color the button becomes Custom; without one it goes back to its default kind
            // and its custom back color is cleared.
            b.Kind = renk != null ? BK.Custom : kind;
            b.CustomBack = renk != null ? T.C(renk) : Color.Empty;
            b.Invalidate();
        }
        foreach (var (id, b) in funcs) Boya(b, Renk(id), BK.Secondary);
        foreach (var (id, b) in keys)
        {
            // Each digit key is first reset to its number-key style and its subtitle cleared, so
            // colors from an earlier call do not remain.
            Btn.SayiTusu(b, id);
            b.Sub = "";
            // Backspace and clear keep their own look. Enter reads the "enter" color and every
            // other key shares the "num" color; the highlight colors are cleared so the custom
            // color shows flat.
            if (id is not ("bs" or "clr") && Renk(id == "enter" ? "enter" : "num") is { } r)
            { b.CustomBack = T.C(r); b.ParlakUst = b.ParlakAlt = Color.Empty; }
            b.Invalidate();
        }
        Boya(btnSub, Renk("subbtn"), BK.Secondary);
        Boya(btnCash, Renk("cash"), BK.Primary);
        Boya(btnOther, Renk("other"), BK.Secondary);
    }

    /// <summary>Belge tipi değişir; ekran yeni tipe göre çizilir.</summary>
    void SetDocType_(string v)
    {
        // A type change is refused while the device has an open receipt of another type; picking
        // the same type passes through.
        if (cur?.OkcOpen == true && cur.Type != v)
        { Toast("ÖKC'de açık fiş var. Belge tipi, fiş tamamlanınca ya da iptal edilince değişir.", BK.Warning, 5000); return; }
        // Faturalı satışa e-Belge lisansı ve ayarları tamamken geçilir (ödemedeki denetimin aynısı)
        if (v == "FATURA" && !TestMode && FaturaEksikleri() is { Length: > 0 } eksik)
        { Toast(FaturaLisansMesaji(eksik), BK.Danger, 0); return; }
        EnsureCur();
        // EnsureCur is relied on to leave cur non-null here.
        cur!.Type = v;
        // Only invoice and return keep their e-document type and alias; every other type clears
        // both.
        if (v != "FATURA" && v != "IADE") { cur.EbTip = ""; cur.EbAlias = ""; }
        SaveCur();
        SetDisp(Defs.DocName(v), "", "");
        RenderCart();
        RenderTop();
    }

    /// <summary>Ödeme/iptal başlarken bekleyen istek bırakılır: soru şeridi, çift basış ve bekleyen miktar/fiyat.</summary>
    void IstegiBirak()
    {
        // A pending question is dropped together with its typed buffer.
        if (prompt != null) { prompt = null; buf = ""; }
        // An armed payment ("pay:" prefix) or cancel stays armed, because that is the press which
        // starts this flow; any other armed double-press is disarmed.
        if (armKey != null && !(armKey.StartsWith("pay:") || armKey == "cancel")) Disarm();
        pendQty = null; pendPrice = null;
        RenderDisp();
    }

    /// <summary>
    /// Does nothing when no sheet is open.
    /// </summary>
    public void CloseSheet() { if (TopSheet is { } s) CloseSheet(s); }

    /// <summary>Üstteki pencere kapanır; masaPlani ise masa planı pencereleri de kapanır.</summary>
    public void CloseSheet(bool masaPlani)
    {
        CloseSheet();
        // After the top sheet closes, every remaining table-plan sheet is closed too. The list is
        // copied first because closing changes sheets.
        if (masaPlani) foreach (var m in sheets.OfType<MasaSheet>().ToList()) CloseSheet(m);
    }

    internal void MasaAc(Masa m, bool hesapAl)
    {
        MasaAc(m);
        // The bill is taken only if opening actually made this table the active one.
        if (hesapAl && aktifMasa == m.Id) HesapAl();
    }

    /// <summary>Ekran testi senaryoları: ScreenTest her satırı ayrı görünümde çizer.</summary>
    internal void TestSetup(string ek)
    {
        // ScreenTest yerleşimi kurduktan sonra çağırır: gruplar ve ızgara gerçek ölçülerle çizilsin
        if (cfg.ScaleEnabled) StartScale();      // test modunda benzetilmiş terazi
        // A connection failure is only logged, so the scenario is still drawn.
        try { okc?.Connect(); } catch (Exception ex) { Log.Sessiz(ex); }
        RenderAll();
        // Matches a scenario name exactly or as a "-name" suffix, for example "solel-bos" for
        // "bos".
        bool Sonu(string s) => ek == s || ek.EndsWith("-" + s);
        // Uses the first three non-weighed products as sample goods.
        var ornek = products.Where(p => p.Unit != "KG").Take(3).ToList();
        void Sepet()
        {
            foreach (var p in ornek) AddProduct(p, 1m, null);
            // With products A, B, C the cart gets A×1, B×1, C×1 and then B again with quantity 2;
            // with fewer than two products the extra add is skipped.
            if (ornek.Count > 1) AddProduct(ornek[1], 2m, null);
        }
        switch (ek)
        {
            // These states only pin the top-bar display; the second switch then does nothing more
            // for them.
            case "kasa-baglaniyor": okcForced = OkcState.Connecting; break;
            case "kasa-yok": okcForced = OkcState.Fail; break;
            case "kasa-bagli": okcForced = OkcState.Ok; break;
            case "kilit": LockForced = true; break;
        }
        if (ek.StartsWith("restoran-"))
        {
            string[] asama = { "masalar", "bilgi", "duzen", "menu", "siparis", "porsiyonlu", "kisi", "urunnot", "porsiyon" };
            // The suffix after "restoran-" picks the step, so "restoran-menu" gives 3, and an
            // unknown suffix (index -1) falls back to 0.
            RestoranTestAsama = Math.Max(0, Array.IndexOf(asama, ek["restoran-".Length..]));
            RestoranEkranTesti();
            return;
        }
        if (ek.StartsWith("raporlar"))
        {
            // Any other reports name opens the menu at section 0.
            raporIlkBolum = ek switch { "raporlar-mb" => 1, "raporlar-satis" => 2, "raporlar-hareket" => 3, "raporlar-banka" => 4, "raporlar-ikiz" => 5, _ => 0 };
            ReportMenu();
            return;
        }
        if (ek.StartsWith("ayar-") || ek == "ayarlar" || ek.EndsWith("-servis") || ek == "servis") { OpenSettings(); return; }
        if (ek.StartsWith("dil-"))
        {
            Sepet();
            if (ek.EndsWith("-islemler")) OpsMenu();
            return;
        }
        switch (ek)
        {
            case "bos": case "ana": case "kasa-baglaniyor": case "kasa-yok": case "kasa-bagli": case "kilit": break;
            case "giris": Login(); break;
            // Types the first word of the first sample product's name, or "a" when there is none.
            case "arama": searchBox.Box.Text = ornek.FirstOrDefault()?.Name.Split(' ')[0] ?? "a"; break;
            case "islemler": case "solel-islemler": Sepet(); OpsMenu(); break;
            case "odeme": case "solel-odeme": Sepet(); CreditMenu(); break;
            case "musteri": case "solel-musteri": Sepet(); ChooseCustomer(); break;
            case "yetkiler": OpsMenu(); break;
            case "onay": Sepet(); Arm("cancel", "Belge iptal edilecek", () => { }, funcs["cancel"]); break;
            case "rapor": ReportMenu(); break;
            case "urun": ProductManager(); break;
            case "stok": StockList(); break;
            case "sayi-girisi": AskNum("Miktar", _ => { }); break;
            case "hesap": HesapAlimAc(); break;
            case "belge": Sepet(); BelgeMenu(); break;
            case "belgeler": DocList(true, OrnekBelgeler()); break;
            case "ebelge-liste": EBelgeListesi(); break;
            // The receipt is marked as closing before the half-receipt question, so the question
            // has a closing receipt to ask about.
            case "yarim-fis": Sepet(); cur!.Kapaniyor = true; YarimFisSor(); break;
            case "kasa-panel": case "kasa-panel-esle": KasaPaneli(); break;
            case "kart-uzun": Sepet(); SonucKart(false, "Bağlantı hatası", "Yazarkasaya ulaşılamadı. Kabloyu ve arabirim programını denetleyin.\nSatış kasa bağlanınca sürer; sepetteki ürünler korunur.", 0); break;
            case "kart-guncel": GuncelKartAc(OrnekSurum()); break;
            case "guncel-soru": case "guncel-soru-yok": GuncellemeSor(OrnekSurum(), false, servis: ek == "guncel-soru"); break;
            case "fatura-musteri": case "fatura-musteri-il": Sepet(); SetDocType_("FATURA"); FaturaMusterisi(); break;
            // ServisGir test modunda sormadan geçer; ekran için aynı şifre penceresi açılır
            case "servis-giris": case "servis-giris-hata": ShowSheet(new PinSheet("Servis Girişi", "Telefondaki 6 haneli kodu yazın", _ => null, _ => { }) { Uzun = ServisDene, Hane = 6 }); break;
            case "dizayn-fis": ShowSheet(new DizaynSheet(FrBelge.Anahtar("FIS"), "Fiş Dizaynı", A)); break;
            case "dizayn-fatura": ShowSheet(new DizaynSheet(FrBelge.Anahtar("FATURA"), "Fatura Dizaynı", A)); break;
            case "dizayn-adisyon": ShowSheet(new DizaynSheet("adisyon", "Adisyon Dizaynı", A)); break;
            default:
                // satis, solel*, renkli*, resim*, terazi, reyon-cok: dolu sepetle satış ekranı
                if (!Sonu("bos")) Sepet();
                break;
        }
    }

    partial class YolListesi { internal List<string> yollar = new(); }

    /// <summary>
    /// Sample update version stamped with the current UTC time.
    /// </summary>
    static Guncelleme.Surum OrnekSurum() => new() { Commit = "ornek", Tarih = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") };

    /// <summary>Belge listesi ekranı için örnek belgeler (test modunda veritabanı okunmaz).</summary>
    List<Doc> OrnekBelgeler()
    {
        // Builds twelve sample documents from up to four non-weighed products.
        var l = new List<Doc>();
        var urun = products.Where(p => p.Unit != "KG").Take(4).ToList();
        for (int i = 0; i < 12; i++)
        {
            // Documents with i%5==4 (i = 4 and 9) are invoices. Timestamps start at 09:00 today
            // and step 37 minutes, so the last one (i=11) is at 15:47.
            var rc = new Receipt { Type = i % 5 == 4 ? "FATURA" : "FIS", Ts = DateTime.Today.AddHours(9).AddMinutes(i * 37) };
            // Each document takes two products, starting at offset i%3, with quantity alternating
            // 1 and 2.
            foreach (var p in urun.Skip(i % 3).Take(2))
                rc.Entries.Add(new Entry { Pid = p.Id, Code = p.Code, Name = p.Name, Unit = p.Unit, Dept = p.Dept, Vat = A.DeptOf(p.Dept).Vat, Price = PriceOf(p), Qty = 1 + i % 2 });
            var c = rc.Calc();
            // One payment equal to the computed total, so every sample document is fully paid.
            rc.Payments.Add(new Payment { Amount = c.Total });
            l.Add(new Doc { No = i + 1, Ts = rc.Ts, Rc = rc, Total = c.Total, Vat = c.Vat, Kasa = Kasa, Cashier = user?.Name ?? "" });
        }
        return l;
    }
}
