/*
 * Shows the state of a connection to a fiscal cash register (ÖKC) and lets the user pair with it,
 * change interface settings and, on the direct connection, enter a license. The constructor
 * chooses where status comes from: TestVeri, a fixed simulator status when io is null, or polling.
 * Polling runs Sorgula every 1500 ms; it asks io for "DURUM" on a worker thread and hands the
 * reply back through UIx to the UI thread. The reply is stored in d, which DurumuUygula,
 * DurumMetni, OnPaint and AyarSayfasi all read. Commands go through Gonder, which re-queries
 * status after each reply, and the field sayfa selects what LayoutBody places and what OnPaint
 * draws.
 */
using OblaLin.Okc;

namespace OblaLin;

/// <summary>Kasa Bağlantısı ekranı: ÖKC bağlantı durumu, arabirim ayarları, eşleştirme ve lisans.
/// Model bilgisi ayarlardan okunur.</summary>
public class KasaSheet : Sheet
{
    /// <summary>
    /// Read for labels and defaults, and overwritten and saved by the settings form in AyarlarAc.
    /// </summary>
    readonly LocalConfig cfg;
    /// <summary>
    /// May be null, which puts the sheet in simulator mode: no polling, no commands, and buttons
    /// that send commands are disabled.
    /// </summary>
    readonly InposOkc io;
    readonly Action? yenidenBaglan;
    readonly Btn btnEsle, btnBaglanKes;
    /// <summary>
    /// Set only when io is an InposDirectOkc; a non-null value adds the License tab and its buttons
    /// and switches several labels to the direct-protocol wording.
    /// </summary>
    readonly InposDirectOkc? dio; // null: InposArabirim servisi üzerinden
    Btn? btnLisans;
    /// <summary>
    /// Last status reply; null means the last query failed or none has answered yet, and DurumMetni
    /// then shows the red "unreachable" state.
    /// </summary>
    InposOkc.ArbDurum? d;
    /// <summary>
    /// Started only in polling mode; each tick calls Sorgula.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 1500 };
    /// <summary>
    /// Stops status queries from overlapping: set before the worker starts and cleared only in the
    /// UI-thread callback.
    /// </summary>
    bool busy;
    /// <summary>
    /// Filled in by LayoutBody and read by OnPaint; rSicil, rBilgi and rLog are used on page 0,
    /// rIcerik on pages 1 to 3.
    /// </summary>
    Rectangle rHero, rSicil, rBilgi, rEsle, rIcerik, rLog;
    /// <summary>
    /// Stays empty whenever the department panel is hidden, and OnPaint checks this before drawing
    /// it.
    /// </summary>
    Rectangle rDept;
    // Sayfa: 0=Kasa Durumu, 1=Bağlantı Ayarları, 2=Eşleştirme, 3=Lisans (yalnız İnPOS).
    int sayfa;
    /// <summary>
    /// Tab i opens page i + 1, so page 0 has no tab and is reached through btnAyarlar.
    /// </summary>
    readonly List<Btn> sekmeler = [];
    Btn? btnAyarlar, btnDuzenle, btnLisansGir, btnKodKopya;

    /// <summary>Test verisi; verilirse durum sorgusu yapılmaz.</summary>
    public static InposOkc.ArbDurum? TestVeri;
    /// <summary>E-belge gönderim durumu satırları.</summary>
    public static Func<List<(string Ad, string Deger, int Ton)>>? EBelgeBilgi;

    public KasaSheet(LocalConfig cfg, InposOkc io, Action? yenidenBaglan) : base("Kasa Bağlantısı")
    {
        this.cfg = cfg;
        this.io = io;
        this.yenidenBaglan = yenidenBaglan;
        dio = io as InposDirectOkc;
        // With no io the subtitle names the simulator; otherwise it names the direct protocol or
        // the service address built from cfg.
        Subtitle = io == null ? "ÖKC simülatörü" : (dio != null ? "İnPOS · Dahili GMP3 Protokolü" : "İnPOS GMP3 · " + cfg.ArabirimIp + " : " + cfg.ArabirimPort);

        // Eşleştirme — «Eşleştirme» sekmesinde
        btnEsle = new Btn("Eşleştirmeyi Başlat", BK.Info) { FontPx = 15f };
        btnEsle.Click += (_, _) => Safe(Esle);
        Controls.Add(btnEsle);

        // Sekmeler: Bağlantı Ayarları, Eşleştirme, Lisans
        string[] adlar = dio != null ? ["Bağlantı Ayarları", "Eşleştirme", "Lisans"] : ["Bağlantı Ayarları", "Eşleştirme"];
        for (int i = 0; i < adlar.Length; i++)
        {
            // Copied into a per-iteration local so each Click lambda captures its own page number
            // instead of the shared loop variable, which would end at adlar.Length.
            int to = i + 1;
            var baglantiButonu = new Btn(adlar[i], BK.Pill) { FontPx = 14f };
            baglantiButonu.Click += (_, _) => SayfaAc(to);
            sekmeler.Add(baglantiButonu);
            Controls.Add(baglantiButonu);
        }
        btnDuzenle = new Btn("Ayarları Düzenle", BK.Primary) { FontPx = 15f };
        btnDuzenle.Click += (_, _) => Safe(AyarlarAc);
        Controls.Add(btnDuzenle);

        // License buttons exist only for the direct connection; LayoutBody and OnPaint test
        // btnLisansGir for null before using either of them.
        if (dio != null)
        {
            btnLisansGir = new Btn("Lisans Gir", BK.Primary) { FontPx = 15f };
            btnLisansGir.Click += (_, _) => Safe(LisansFormu);
            btnKodKopya = new Btn("Cihaz Kodunu Kopyala", BK.Secondary) { FontPx = 15f };
            btnKodKopya.Click += (_, _) =>
            {
                // A clipboard failure is caught and shown as a red toast instead of escaping the
                // click handler.
                try { Clipboard.SetText(dio.CihazKodu); Host?.Toast("Cihaz kodu kopyalandı: " + dio.CihazKodu + " — LisansUretici'deki Cihaz Kodu alanına yapıştırın.", BK.Success, 6000); }
                catch (Exception ex) { Host?.Toast("Kopyalanamadı: " + ex.Message, BK.Danger, 3500); }
            };
            Controls.Add(btnLisansGir);
            Controls.Add(btnKodKopya);
        }
        else
        {
            // Without the direct connection a footer button sends GOSTER to the interface service.
            AddFoot("Arabirim Penceresi", BK.Secondary, () => { Gonder("GOSTER", null, "Arabirim penceresi açılıyor."); }, false, 180f);
        }

        // Bağlantı kes / Bağlan
        btnBaglanKes = AddFoot("Bağlantıyı Kes", BK.Secondary, BaglanKes, true, 150f);
        // Arabirim Ayarları ↔ Kasa Durumu arasında geçer.
        btnAyarlar = AddFoot("Arabirim Ayarları", BK.Secondary, () => SayfaAc(sayfa == 0 ? 1 : 0), true, 170f);
        // Closes this sheet first and then runs the caller's reconnect callback, if one was given.
        AddFoot("Yeniden Bağlan", BK.Primary, () => { Close(); yenidenBaglan?.Invoke(); }, true, 160f);

        // Priority is TestVeri, then the simulator's fixed status when io is null, then live
        // polling; the timer is started only in the last case.
        if (TestVeri != null)
            d = TestVeri;
        else if (io == null)
            d = new InposOkc.ArbDurum { ok = true, bagli = true, sicil = "SIM000000001", ip = "127.0.0.1", cihazPort = "-", uygulamaNo = "-", lisans = true, lisansGun = 999, deptler = "1:1;2:8;3:10;4:20;5:20;6:0;7:10;8:20", baslik = "Simülatör bağlı", mesaj = "Deneme modu: belgeler cihaza gitmez, OKC_SIM günlüğüne yazılır." };
        else
        {
            timer.Tick += (_, _) => Sorgula();
            timer.Start();
            // Queries once at once, so the first status does not wait a whole 1500 ms tick.
            Sorgula();
        }
        // Sets the initial button texts; in polling mode d is still null here, so the buttons show
        // their idle wording until the first reply.
        DurumuUygula();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Moves to page k and relabels the footer toggle. PerformLayout is needed because LayoutBody
    /// sets tab and button visibility and bounds from sayfa, and Invalidate(true) repaints the
    /// children as well.
    /// </summary>
    void SayfaAc(int k)
    {
        sayfa = k;
        btnAyarlar!.Text = sayfa == 0 ? "Arabirim Ayarları" : "←  Kasa Durumu";
        btnAyarlar.Invalidate();
        PerformLayout();
        Invalidate(true);
    }
    /// <summary>
    /// Runs a on the UI thread with BeginInvoke. Before the window handle exists the call waits for
    /// HandleCreated, and after disposal it is dropped.
    /// </summary>
    void UIx(Action a)
    {
        if (IsDisposed) return;
        if (IsHandleCreated) BeginInvoke(a); else HandleCreated += (_, _) => { if (!IsDisposed) BeginInvoke(a); };
    }

    /// <summary>
    /// Skipped while a query is in flight or in simulator mode. The worker waits up to 3500 ms,
    /// logs any exception and treats it as a missing reply, then passes the result to the UI
    /// thread.
    /// </summary>
    void Sorgula()
    {
        if (busy || io == null) return;
        busy = true;
        _ = Task.Run(() =>
        {
            InposOkc.ArbDurum? r;
            try { r = io.Komut("DURUM", 3500); } catch (Exception ex) { Log.Write("KASA PANELİ DURUM: " + ex.Message); r = null; }
            UIx(() =>
            {
                busy = false;
                // A reply clears any shown error; a missing reply sets d to null, so the hero card
                // turns red.
                if (r != null) { d = r; Error = ""; } else d = null;
                DurumuUygula();
                Invalidate();
            });
        });
    }

    /// <summary>
    /// Rebuilds button state from d. For example, while pairing with esKalan 42 the pair button
    /// reads "Eşlemeyi Durdur  ·  42 sn" in the Danger style; after an esKod of 3 it offers "Tekrar
    /// Dene".
    /// </summary>
    void DurumuUygula()
    {
        bool esleme = d?.esleme ?? false;
        btnEsle.Text = esleme ? "Eşlemeyi Durdur" + (d!.esKalan > 0 ? "  ·  " + d.esKalan + " sn" : "") : (d?.esKod == 3 ? "Tekrar Dene" : "Eşleştirmeyi Başlat");
        btnEsle.Kind = esleme ? BK.Danger : BK.Info;
        btnEsle.Enabled = io != null;
        // Uses the same connected-or-connecting test as BaglanKes, so the label always names the
        // action a click will take.
        btnBaglanKes.Text = (d?.bagli ?? false) || (d?.baglaniyor ?? false) ? "Bağlantıyı Kes" : "Bağlan";
        btnBaglanKes.Enabled = io != null;
        btnEsle.Invalidate();
        btnBaglanKes.Invalidate();
        // Re-layout because the new texts may need different space.
        PerformLayout();
    }

    /// <summary>
    /// A running pairing is stopped at once; starting one goes through Arming.Click on btnEsle
    /// before ESLE is sent.
    /// </summary>
    void Esle()
    {
        if (d?.esleme ?? false) { Gonder("ESLEDURDUR", null, "Eşleme durduruluyor."); return; }
        Arming.Click(btnEsle, () => Gonder("ESLE", null, "OblaLin dinlemede — şimdi kasada OK/GİRİŞ'e basın."));
    }

    /// <summary>Lisans etkinleştirme / lisans kaydı bilgileri.</summary>
    void LisansFormu()
    {
        // The license form applies only to the direct connection.
        if (dio == null) return;
        // Reloads the stored license before Lisans and LisansGecerli are read, so the title and
        // prefilled fields match what is saved.
        dio.LisansYukle();
        var m = dio.Lisans;
        bool gecerli = m != null && dio.LisansGecerli;
        // Days left are truncated and never shown below zero: 10.7 days shows as 10.
        string metin = !gecerli ? "Lisans etkinleştir  ·  Cihaz kodu: " + dio.CihazKodu : $"Lisans  ·  GEÇERLİ · {Math.Max(0, (int)(m!.Bitis - DateTime.Now).TotalDays)} gün kaldı  ·  Cihaz kodu: {dio.CihazKodu}";
        if (Host == null) return;
        // The callback returns message text to reject the input, or null once the license has been
        // accepted.
        Host.ShowSheet(new FormSheet(metin,
            [
                new Fld { Key = "anahtar", Label = "Lisans anahtarı — Üretici'den «Anahtarı Kopyala» ile alın, buraya yapıştırın", Type = FT.Multi, Value = m != null ? Lisans.AnahtarYaz(m) : "" },
                new Fld { Key = "b1", Label = gecerli ? "Kayıtlı lisans bilgileri aşağıdadır. Yenilemek için yeni anahtarı yapıştırın." : "Anahtar yapıştırdıysanız alttaki alanları boş bırakın. Elle girişte bilgiler Üretici'de yazılanlarla birebir aynı olmalı.", Type = FT.Info },
                new Fld { Key = "firma", Label = "Firma Adı", Value = m?.FirmaAdi ?? "" },
                new Fld { Key = "yetkili", Label = "Yetkili", Value = m?.Yetkili ?? "" },
                new Fld { Key = "il", Label = "İl", Value = m?.Il ?? "" },
                new Fld { Key = "ilce", Label = "İlçe", Value = m?.Ilce ?? "" },
                new Fld { Key = "bas", Label = "Başlangıç (GG.AA.YYYY)", Value = (m?.Baslangic ?? DateTime.Today).ToString("dd.MM.yyyy") },
                new Fld { Key = "bitis", Label = "Bitiş (GG.AA.YYYY)", Value = (m?.Bitis ?? DateTime.Today.AddYears(1)).ToString("dd.MM.yyyy") },
                new Fld { Key = "kod", Label = "Lisans Kodu (NNNN-NNNN-NNNNNN-NNNN)", Value = m?.LisansKodu ?? "" }
            ],
            v =>
            {
                LisansBilgi lb;
                // A pasted key takes precedence, and the manual fields below it are then ignored.
                if ((v.GetValueOrDefault("anahtar") ?? "").Trim().Length > 0)
                {
                    // When the key cannot be read, the parser's error text is returned to the
                    // form.
                    lb = Lisans.AnahtarOku(v["anahtar"], out string hata);
                    if (lb == null) return hata;
                }
                else
                {
                    // The manual path needs a license code and both dates in exact dd.MM.yyyy
                    // form, so a day written with one digit is rejected.
                    if ((v.GetValueOrDefault("kod") ?? "").Trim().Length == 0) return "Lisans anahtarını yapıştırın ya da alttaki bilgileri doldurup lisans kodunu girin.";
                    if (!DateTime.TryParseExact(v.GetValueOrDefault("bas"), "dd.MM.yyyy", Fmt.Inv, System.Globalization.DateTimeStyles.None, out var t1)) return "Başlangıç tarihi GG.AA.YYYY olmalı.";
                    if (!DateTime.TryParseExact(v.GetValueOrDefault("bitis"), "dd.MM.yyyy", Fmt.Inv, System.Globalization.DateTimeStyles.None, out var t2)) return "Bitiş tarihi GG.AA.YYYY olmalı.";
                    // A manually entered license is always built with this machine's device code.
                    lb = new LisansBilgi { CihazKodu = dio.CihazKodu, FirmaAdi = (v.GetValueOrDefault("firma") ?? "").Trim(), Yetkili = (v.GetValueOrDefault("yetkili") ?? "").Trim(), Il = (v.GetValueOrDefault("il") ?? "").Trim(), Ilce = (v.GetValueOrDefault("ilce") ?? "").Trim(), Baslangic = t1, Bitis = t2, LisansKodu = (v.GetValueOrDefault("kod") ?? "").Trim() };
                }
                // Device codes are compared without dashes and without regard to case, so "ab-12"
                // matches "AB12".
                if (!string.Equals(lb.CihazKodu.Replace("-", ""), dio.CihazKodu.Replace("-", ""), StringComparison.OrdinalIgnoreCase))
                    return "Bu lisans başka bir cihaz için üretilmiş (lisanstaki cihaz kodu: " + lb.CihazKodu + "). Bu kasanın cihaz kodu: " + dio.CihazKodu;
                // LisansGir returns an empty string on success and a message otherwise.
                string err = dio.LisansGir(lb);
                if (err != "") return err;
                Host?.Toast("Lisans etkinleştirildi: " + lb.FirmaAdi + " · " + lb.Bitis.ToString("dd.MM.yyyy") + " tarihine kadar.", BK.Success, 6000);
                // Re-query so the status card and the license rows pick up the new license.
                Sorgula();
                return null;
            }, gecerli ? "Kaydet" : "Etkinleştir", true));
    }

    /// <summary>
    /// Connected or connecting leads to disconnect, through Arming.Click; otherwise the time of
    /// this manual connect is stored on Host before BAGLAN is sent.
    /// </summary>
    void BaglanKes()
    {
        if ((d?.bagli ?? false) || (d?.baglaniyor ?? false))
            Arming.Click(btnBaglanKes, () => Gonder("KES", null, "Bağlantı kesiliyor."));
        else
        {
            if (Host != null) Host.ElleBaglanTs = DateTime.Now;
            Gonder("BAGLAN", null, "Bağlantı deneniyor.");
        }
    }

    /// <summary>
    /// Sends a command with a 9000 ms wait on a worker thread. In simulator mode it only shows a
    /// toast.
    /// </summary>
    void Gonder(string komut, Dictionary<string, string>? alanlar, string basarili)
    {
        if (io == null) { Host?.Toast("Simülatör modunda arabirim komutu gönderilmez.", BK.Info, 3500); return; }
        _ = Task.Run(() =>
        {
            var r = io.Komut(komut, 9000, alanlar);
            // On the UI thread: no reply shows an unreachable error, a refused reply shows its
            // message or a generic one, and success shows the service's message, or basarili when
            // that is empty. Status is re-queried in every case.
            UIx(() =>
            {
                if (r == null) ShowError("Arabirime ulaşılamadı. Yeniden Bağlan ile arabirimi başlatabilirsiniz.");
                else if (!r.ok) ShowError(string.IsNullOrEmpty(r.mesaj) ? "Komut kabul edilmedi." : r.mesaj);
                else { Error = ""; if (!string.IsNullOrEmpty(r.mesaj) || basarili != null) Host?.Toast(string.IsNullOrEmpty(r.mesaj) ? basarili : r.mesaj, BK.Success, 5000); }
                Sorgula();
            });
        });
    }

    void AyarlarAc()
    {
        // Keeps the status that was current when the form opened; the callback reads this copy,
        // not a later d.
        var dd = d;
        if (Host == null) return;
        Host.ShowSheet(new FormSheet("Arabirim Ayarları",
            [
                new Fld { Key = "sicil", Label = "Cihaz Sicil No (SD + 10 rakam)", Value = !string.IsNullOrEmpty(cfg.OkcSicil) ? cfg.OkcSicil : dd?.sicil ?? "" },
                new Fld { Key = "port", Label = "Eşleme Portu", Value = string.IsNullOrEmpty(cfg.OkcCihazPort) ? "59000" : cfg.OkcCihazPort },
                new Fld { Key = "ip", Label = "PCPOS (Bu bilgisayar)", Value = !string.IsNullOrEmpty(cfg.OkcBilgisayarIp) ? cfg.OkcBilgisayarIp : dd?.ip ?? "", Hint = "boş = otomatik" }
            ],
            v =>
            {
                // The serial is upper-cased before checking; a null or empty result from
                // SicilHatasi means it passed.
                string sicil = Fmt.Up(v["sicil"].Trim());
                string? sicilHata = InposDirectOkc.SicilHatasi(sicil);
                if (sicilHata != null && sicilHata.Length > 0) return sicilHata;
                // The application number comes from cfg, then from the status copy, then from a
                // fixed default.
                string unoTam = !string.IsNullOrWhiteSpace(cfg.OkcUygulamaNo) ? cfg.OkcUygulamaNo.Trim() : (!string.IsNullOrWhiteSpace(dd?.uygulamaNo) ? dd!.uygulamaNo.Trim() : "85948");
                // The port must parse and lie in 1–65535: "0" and "70000" are rejected, "59000" is
                // accepted.
                if (!int.TryParse(v["port"].Trim(), out int p) || p < 1 || p > 65535) return "Cihaz portu 1-65535 arası olmalı";
                // The command is only queued here; cfg is updated and saved straight after,
                // without waiting for the reply.
                Gonder("AYAR", new() { ["Sicil"] = sicil, ["UygulamaNo"] = unoTam, ["CihazPort"] = v["port"].Trim(), ["Ip"] = v["ip"].Trim() }, "Kaydedildi, arabirim yeniden başlatılıyor.");
                cfg.OkcSicil = sicil; cfg.OkcUygulamaNo = unoTam; cfg.OkcCihazPort = v["port"].Trim(); cfg.OkcBilgisayarIp = v["ip"].Trim();
                try { cfg.Save(); } catch { }
                return null;
            }, "Kaydet", true));
    }

    /// <summary>
    /// Page 0 shows the info and log columns; pages 1 to 3 show the tab row, one content card and
    /// the single action button that belongs to that page.
    /// </summary>
    protected override void LayoutBody(Rectangle r)
    {
        bool alt = sayfa > 0;
        foreach (var b in sekmeler) b.Visible = alt;
        btnEsle.Visible = sayfa == 2;
        btnDuzenle!.Visible = sayfa == 1;
        if (btnLisansGir != null) btnLisansGir.Visible = btnKodKopya!.Visible = sayfa == 3;
        rEsle = Rectangle.Empty;
        // Departman panosu varsa sağa ayrıl.
        int dw = alt || string.IsNullOrEmpty(d?.deptler) ? 0 : Math.Min(T.P(280f), r.Width / 4);
        rDept = dw > 0 ? new Rectangle(r.Right - dw, r.Y + T.P(4f), dw, r.Height - T.P(8f)) : Rectangle.Empty;
        if (dw > 0) r = new Rectangle(r.X, r.Y, r.Width - dw - T.P(14f), r.Height);

        int heroH = T.PM(96f, 84), chipH = T.PM(52f, 46);
        rHero = new Rectangle(r.X, r.Y + T.P(4f), r.Width, heroH);
        rLog = Rectangle.Empty;
        if (!alt)
        {
            rSicil = new Rectangle(r.X, rHero.Bottom + T.P(10f), r.Width, chipH);
            var body = new Rectangle(r.X, rSicil.Bottom + T.P(10f), r.Width, r.Bottom - rSicil.Bottom - T.P(14f));
            // The info column takes the larger of T.P(420f) and 52% of the body; the log card gets
            // what is left after a 12-unit gap.
            int lw = Math.Max(T.P(420f), body.Width * 52 / 100);
            rBilgi = new Rectangle(body.X, body.Y, lw, body.Height);
            rLog = new Rectangle(body.X + lw + T.P(12f), body.Y, body.Width - lw - T.P(12f), body.Height);
        }
        else
        {
            int rowY = rHero.Bottom + T.P(12f);
            int tabH = T.PM(44f, 40);
            // Tabs share the width up to a cap; Math.Max keeps the divisor at least one.
            int tabW = Math.Min(T.P(240f), (r.Width - T.P(20f)) / Math.Max(1, sekmeler.Count));
            for (int i = 0; i < sekmeler.Count; i++)
            {
                sekmeler[i].Selected = (i + 1) == sayfa;
                sekmeler[i].SetBounds(r.X + i * (tabW + T.P(10f)), rowY, tabW, tabH);
                sekmeler[i].Invalidate();
            }
            rIcerik = new Rectangle(r.X, rowY + tabH + T.P(12f), r.Width, r.Bottom - rowY - tabH - T.P(16f));
            int bh = T.PM(50f, 44);
            // Every action button sits in the same bottom-right row of rIcerik; visibility decides
            // which one shows, and Copy Code sits to the left of Enter License.
            int fy = rIcerik.Bottom - bh - T.P(14f);
            btnDuzenle!.SetBounds(rIcerik.Right - T.PM(240f, 210) - T.P(14f), fy, T.PM(240f, 210), bh);
            btnEsle.SetBounds(rIcerik.Right - T.PM(260f, 230) - T.P(14f), fy, T.PM(260f, 230), bh);
            if (btnLisansGir != null)
            {
                btnLisansGir.SetBounds(rIcerik.Right - T.PM(200f, 170) - T.P(14f), fy, T.PM(200f, 170), bh);
                btnKodKopya!.SetBounds(btnLisansGir.Left - T.PM(250f, 220) - T.P(10f), fy, T.PM(250f, 220), bh);
            }
        }
    }

    (Color Color, string Status, string Detail) DurumMetni()
    {
        // Checks run in a fixed order: no status, pairing, connected, connecting, unlicensed, cut,
        // then no connection. A register that is connected but unlicensed therefore still shows
        // "Kasa bağlı".
        if (d == null) return (T.Red, dio != null ? "Kasa durumu okunamıyor" : "Arabirime ulaşılamıyor", dio != null ? "Durum sorgusu yanıt vermedi; ayrıntı LOG dosyasında. Yeniden Bağlan ile tazeleyin." : "InposArabirim çalışmıyor olabilir. Yeniden Bağlan arabirimi başlatır.");
        if (d.esleme) return (T.C("#38BDF8"), "Eşleştirme sürüyor" + (d.esKalan > 0 ? "  ·  " + d.esKalan + " sn" : ""), d.esMesaj!);
        if (d.bagli) return (T.C("#22C55E"), io == null ? "Simülatör bağlı" : "Kasa bağlı", string.IsNullOrEmpty(d.mesaj) ? "Satış yapılabilir." : d.mesaj);
        if (d.baglaniyor) return (T.C("#38BDF8"), string.IsNullOrEmpty(d.baslik) ? "Bağlantı sağlanıyor..." : d.baslik, d.mesaj);
        if (!d.lisans) return (T.Red, dio != null ? "Lisans etkin değil" : "Arabirim lisansı etkin değil", dio != null ? (string.IsNullOrEmpty(d.lisansHata) ? "" : d.lisansHata + " · ") + "Eşleştirme yapılabilir; satış için Arabirim Ayarları → Lisans sekmesinden lisansı etkinleştirin." : (string.IsNullOrEmpty(d.lisansHata) ? "Arabirim penceresinden lisansı etkinleştirin." : d.lisansHata));
        if (d.kesik) return (T.C("#F59E0B"), "Bağlantı kesildi", "Bağlan tuşuyla yeniden bağlanabilirsiniz.");
        return (T.Red, string.IsNullOrEmpty(d.baslik) ? "Bağlantı yok" : d.baslik, string.IsNullOrEmpty(d.mesaj) ? "Kasa kapalı ya da ağda değil olabilir." : d.mesaj);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var (color, status, detail) = DurumMetni();

        // Hero card: the border is the status color at alpha 120 and the icon disc uses it at
        // alpha 45.
        T.FillRound(g, T.Surface, rHero, T.P(14f));
        T.DrawRound(g, Color.FromArgb(120, color), rHero, T.P(14f), 1f);
        int icon = T.PM(34f, 30), pad = T.P(16f);
        var ir = new Rectangle(rHero.X + pad, rHero.Y + (rHero.Height - icon) / 2, icon, icon);
        using (var soft = new SolidBrush(Color.FromArgb(45, color)))
            g.FillEllipse(soft, ir);
        const float penW = 2.5f;
        using (var pn = new Pen(color, Math.Max(penW, T.P(3f))))
        {
            pn.StartCap = pn.EndCap = System.Drawing.Drawing2D.LineCap.Round;
            float cx = ir.X + icon / 2f, cy = ir.Y + icon / 2f, r = icon * 0.24f;
            // A check mark when connected, an open arc while connecting or pairing, and an X
            // otherwise.
            if (d?.bagli ?? false)
                g.DrawLines(pn, [new PointF(cx - r, cy), new PointF(cx - r * 0.2f, cy + r * 0.75f), new PointF(cx + r, cy - r * 0.7f)]);
            else if ((d?.baglaniyor ?? false) || (d?.esleme ?? false))
                g.DrawArc(pn, ir.X + icon * 0.2f, ir.Y + icon * 0.2f, icon * 0.6f, icon * 0.6f, 300f, 280f);
            else
            {
                g.DrawLine(pn, cx - r, cy - r, cx + r, cy + r);
                g.DrawLine(pn, cx + r, cy - r, cx - r, cy + r);
            }
        }
        int tx = ir.Right + T.P(14f);
        T.Text1(g, status, T.F(18f, FontStyle.Bold), color, new Rectangle(tx, rHero.Y + T.P(12f), rHero.Right - tx - pad, T.P(30f)));
        T.Text1(g, detail ?? "", T.F(12.5f), T.Muted, new Rectangle(tx, rHero.Y + T.P(44f), rHero.Right - tx - pad, rHero.Height - T.P(50f)));

        // Pages 1 to 3 draw their own body below the hero card and skip everything after this
        // point.
        if (sayfa > 0) { AyarSayfasi(g, pad); return; }

        // Sicil No şeridi
        T.FillRound(g, T.Surface, rSicil, T.P(12f));
        T.Text1(g, "Sicil No", T.F(12f, FontStyle.Bold), T.Muted, new Rectangle(rSicil.X + pad, rSicil.Y, T.P(90f), rSicil.Height));
        // The serial from the status reply comes first, then the saved one, then a dash.
        string sicil = d?.sicil is { Length: > 0 } kayitliSicil ? kayitliSicil : (!string.IsNullOrEmpty(cfg.OkcSicil) ? cfg.OkcSicil : "—");
        T.Text1(g, sicil, T.F(17f, FontStyle.Bold, "Consolas"), T.Text, new Rectangle(rSicil.X + pad + T.P(96f), rSicil.Y, rSicil.Width - T.P(120f), rSicil.Height));

        // Bilgi satırları
        Font f = T.F(13f), fb = T.F(13f, FontStyle.Bold);
        // Info rows share one fixed height, and Aju moves y down by one row for each row it draws.
        int rh = T.PM(32f, 28);
        int y = rBilgi.Y;
        if (dio != null)
        {
            // İnPOS bağlantısında dahili protokol ve cihaz kodu gösterilir.
            Aju("Bağlantı", "Dahili GMP3 Protokolü Kullanıldı");
            Aju("Cihaz kodu", string.IsNullOrEmpty(dio.CihazKodu) ? "—" : dio.CihazKodu);
        }
        else
            Aju("Arabirim", cfg.ArabirimIp + " : " + cfg.ArabirimPort + (d == null && io != null ? "  ·  ulaşılamıyor" : ""));
        Aju(dio != null ? "PCPOS (Bu bilgisayar)" : "Kasa (cihaz)", d == null ? "—" : (string.IsNullOrEmpty(d.ip) ? "otomatik" : d.ip) + " : " + d.cihazPort + (dio != null ? "  ·  bu bilgisayar; eşlemede kasaya girilir" : ""));
        Aju("ÖKC Modeli", string.IsNullOrEmpty(cfg.OkcModel) ? "—" : cfg.OkcModel);
        if (dio != null) Aju("İnPOS eşleşme", d == null ? "—" : (d.esli ? "Başarılı" : "Eşleşme yapılmadı"));
        Aju(dio != null ? "Lisans" : "Arabirim lisansı", d == null ? "—" : (d.lisans ? "Geçerli · " + d.lisansGun + " gün" : (dio != null ? "Etkin değil · Arabirim Ayarları → Lisans" : "Etkin değil")));

        // E-belge gönderim durumu
        if (EBelgeBilgi != null)
        {
            y += T.P(6f);
            // Tone 2 is red, 3 is green, 1 is amber, and any other value uses the default text
            // color.
            foreach (var (ad, deger, ton) in EBelgeBilgi())
                Aju(ad, deger, ton == 2 ? T.Red : ton == 3 ? T.Green : ton == 1 ? T.Amber : null);
        }

        // İletişim günlüğü sağdaki kartta.
        if (rLog.Width > T.P(120f))
        {
            T.FillRound(g, T.Surface, rLog, T.P(12f));
            T.Text1(g, L.T("İLETİŞİM GÜNLÜĞÜ") + "  ·  LOG\\GMP3\\inpos_log.txt", T.F(11.5f, FontStyle.Bold), T.Muted, new Rectangle(rLog.X + T.P(12f), rLog.Y + T.P(8f), rLog.Width - T.P(24f), T.P(20f)));
            using var mono = new Font("Consolas", T.P(11.5f), GraphicsUnit.Pixel);
            int lh = mono.Height + T.P(2f);
            int yy = rLog.Y + T.P(34f);
            int alt = rLog.Bottom - T.P(10f) - lh;
            var lines = InposOkc.SonLoglar();
            // Lines are drawn from the newest, the last entry, upward from the bottom of the card
            // until the top is reached, so older lines drop off. The color comes from keywords,
            // and lines longer than eleven characters lose their first eleven.
            for (int i = lines.Length - 1; i >= 0 && alt >= yy; i--, alt -= lh)
            {
                var s = lines[i];
                var clr = s.Contains("HATA") || s.Contains("BAŞARISIZ") || s.Contains("Error") ? T.Lighter(T.Red, 0.2f)
                    : s.Contains("BAĞLANDI") || s.Contains("BAŞARILI") ? T.Lighter(T.Green, 0.15f) : T.Muted;
                if (s.Length > 11) s = s.Substring(11);
                TextRenderer.DrawText(g, L.T(s), mono, new Rectangle(rLog.X + T.P(12f), alt, rLog.Width - T.P(24f), lh), clr,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            }
            if (lines.Length == 0) T.Text1(g, L.T("Henüz kayıt yok."), T.F(12f), T.Faint, new Rectangle(rLog.X + T.P(12f), yy, rLog.Width - T.P(24f), T.P(22f)));
        }

        // Departman panosu.
        if (!rDept.IsEmpty && !string.IsNullOrEmpty(d?.deptler))
        {
            T.FillRound(g, T.Surface, rDept, T.P(12f));
            T.Text1(g, L.T("KASA DEPARTMANLARI"), T.F(12.5f, FontStyle.Bold), T.Muted, new Rectangle(rDept.X + T.P(14f), rDept.Y + T.P(12f), rDept.Width - T.P(28f), T.P(22f)));
            int yy = rDept.Y + T.P(42f);
            int dh = T.PM(40f, 34);
            // Entries have the form "number:rate", as in the simulator's "1:1;2:8", which shows
            // "Departman 1 %1" and "Departman 2 %8". Entries without exactly one colon are
            // skipped, and drawing stops at the first row that would not fit.
            foreach (var p in d!.deptler.Split(';'))
            {
                if (yy + dh > rDept.Bottom - T.P(8f)) break;
                var parts = p.Split(':');
                if (parts.Length != 2) continue;
                T.FillRound(g, T.Dark ? T.Bg2 : T.Surface2, new RectangleF(rDept.X + T.P(10f), yy, rDept.Width - T.P(20f), dh - T.P(6f)), T.P(8f));
                T.Text1(g, L.T("Departman") + " " + parts[0], T.F(13f, FontStyle.Bold), T.Text, new Rectangle(rDept.X + T.P(22f), yy, rDept.Width - T.P(110f), dh - T.P(6f)));
                T.Text1(g, "%" + parts[1], T.F(14f, FontStyle.Bold), T.Lighter(T.Accent, 0.15f), new Rectangle(rDept.Right - T.P(86f), yy, T.P(64f), dh - T.P(6f)), TextFormatFlags.Right);
                yy += dh;
            }
        }

        // Satırı yazar; bölüm sınırı dışındaysa atlar.
        void Aju(string ad, string deger, Color? renk = null)
        {
            // Because the row height is fixed and y only grows, once one row fails to fit, every
            // later row is skipped as well.
            if (y + rh > rBilgi.Bottom) return;
            T.Text1(g, ad, f, T.Muted, new Rectangle(rBilgi.X + T.P(4f), y, T.P(190f), rh));
            T.Text1(g, deger, fb, renk ?? T.Text, new Rectangle(rBilgi.X + T.P(196f), y, rBilgi.Width - T.P(200f), rh));
            y += rh;
        }
    }

    /// <summary>Arabirim ayarları sayfasının gövdesi: bağlantı ayrıntıları, eşleştirme ve lisans bilgileri.</summary>
    void AyarSayfasi(Graphics g, int pad)
    {
        T.FillRound(g, T.Surface, rIcerik, T.P(12f));
        Font f = T.F(13.5f), fb = T.F(13.5f, FontStyle.Bold);
        int rh = T.PM(36f, 32);
        int y = rIcerik.Y + T.P(14f);
        // The lower limit keeps text above the band reserved for the page's action button row.
        int altSinir = rIcerik.Bottom - T.PM(50f, 44) - T.P(24f);
        if (sayfa == 1)
        {
            // Bağlantı sayfası: cihaz sicil no, eşleme portu, PCPOS, model, teknik notlar.
            AyarSatir("Cihaz sicil no", !string.IsNullOrEmpty(cfg.OkcSicil) ? cfg.OkcSicil : "—");
            AyarSatir("Eşleme Portu", string.IsNullOrEmpty(cfg.OkcCihazPort) ? "59000" : cfg.OkcCihazPort);
            AyarSatir("PCPOS (Bu bilgisayar)", !string.IsNullOrEmpty(cfg.OkcBilgisayarIp) ? cfg.OkcBilgisayarIp : (d?.ip is { Length: > 0 } ip ? ip + "  ·  otomatik" : "otomatik"));
            AyarSatir("ÖKC Modeli", string.IsNullOrEmpty(cfg.OkcModel) ? "—" : cfg.OkcModel);
            if (dio != null) AyarSatir("Bağlantı", "Dahili GMP3 Protokolü Kullanıldı");
            y += T.P(8f);
            AyarNot("Sicil no kasanın arkasındaki S/N etiketindeki gibi SD ile başlar (SD + 10 rakam). Port, eşlemede kasaya girilen değerle aynı olmalıdır.", T.Muted);
        }
        else if (sayfa == 2)
        {
            // Eşleştirme sayfası: durum, kasaya girilecek adres, işlem notları.
            AyarSatir("İnPOS eşleşme", d == null ? "—" : (d.esli ? "Başarılı" : "Eşleşme yapılmadı"), d?.esli ?? false ? T.Green : T.Amber);
            AyarSatir("Kasaya girilecek", "IP " + (d?.ip is { Length: > 0 } ip ? ip : "otomatik") + " · Port " + (string.IsNullOrEmpty(cfg.OkcCihazPort) ? "59000" : cfg.OkcCihazPort));
            y += T.P(8f);
            // While pairing the service message is shown; esKod 2 shows a success line, esKod 3
            // shows the service message in red, and any other case shows nothing.
            string msg = d?.esleme ?? false ? d.esMesaj! : (d?.esKod == 2 ? "Eşleme başarılı. Bu bilgisayar kasaya tanıtıldı." : (d?.esKod == 3 ? d.esMesaj! : ""));
            if (!string.IsNullOrEmpty(msg))
            {
                T.Text1(g, msg, T.F(13f, FontStyle.Bold), d?.esKod == 3 ? T.Red : T.C("#38BDF8"), new Rectangle(rIcerik.X + pad, y, rIcerik.Width - 2 * pad, T.P(44f)), TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                y += T.P(50f);
            }
            AyarNot("Sıra: 1) Kasada Servis → Diğer → Harici Uygulamalar → Uygulama Eşle; uygulama no, IP ve portu yazın, son OK'a henüz basmayın. 2) Buradan Eşleştirmeyi Başlat. 3) Kasada OK/GİRİŞ. Bilgisayarın IP'si sabit (statik) olmalı, kasa aynı ağda olmalı.", T.Muted);
        }
        else if (sayfa == 3 && dio != null)
        {
            var lz = dio.Lisans;
            // The live status decides validity when there is one; without a reply the locally
            // loaded license's state is used.
            bool gecerli = d?.lisans ?? dio.LisansGecerli;
            // Days left are rounded up and never shown below zero; 14.2 days shows 15 and turns
            // amber, since 15 or fewer days uses the warning color.
            int gun = lz == null ? 0 : Math.Max(0, (int)Math.Ceiling((lz.Bitis - DateTime.Now).TotalDays));
            AyarSatir("Lisans durumu", gecerli ? $"Geçerli · {gun} gün kaldı" : "Etkin değil", gecerli ? (gun <= 15 ? T.Amber : T.Green) : T.Red);
            AyarSatir("Firma", lz?.FirmaAdi is { Length: > 0 } firma ? firma : "—");
            AyarSatir("Yetkili", lz?.Yetkili is { Length: > 0 } yet ? yet : "—");
            AyarSatir("İl / İlçe", lz == null ? "—" : lz.Il + " / " + lz.Ilce);
            AyarSatir("Başlangıç", lz == null ? "—" : lz.Baslangic.ToString("dd.MM.yyyy"));
            AyarSatir("Bitiş", lz == null ? "—" : lz.Bitis.ToString("dd.MM.yyyy"));
            AyarSatir("Cihaz kodu", string.IsNullOrEmpty(dio.CihazKodu) ? "—" : dio.CihazKodu);
            if (!gecerli && !string.IsNullOrEmpty(dio.LisansHata)) AyarSatir("Not", dio.LisansHata, T.Red);
        }

        void AyarSatir(string ad, string deger, Color? c = null)
        {
            // Like Aju, a row that would pass the lower limit is skipped and y stays where it is.
            if (y + rh > altSinir) return;
            T.Text1(g, ad, f, T.Muted, new Rectangle(rIcerik.X + pad, y, T.P(230f), rh));
            T.Text1(g, deger, fb, c ?? T.Text, new Rectangle(rIcerik.X + pad + T.P(236f), y, rIcerik.Width - T.P(260f) - pad, rh));
            y += rh;
        }

        void AyarNot(string metin, Color c)
        {
            // The note fills the space down to the lower limit, but is never shorter than
            // T.P(20f).
            var r = new Rectangle(rIcerik.X + pad, y, rIcerik.Width - 2 * pad, Math.Max(T.P(20f), altSinir - y));
            T.Text1(g, metin, T.F(12.5f), c, r, TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }
}
