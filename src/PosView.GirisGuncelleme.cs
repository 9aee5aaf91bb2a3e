/*
 * Runs session start and upkeep for the point-of-sale control. Login clears session state and
 * shows a PIN sheet. The PIN resolves to one cashier, to several cashiers (a choice sheet then
 * asks which) or to a service login. On success it reloads products, redraws the screen and starts
 * background checks. Products are kept both as a list and as a code lookup, and prices are picked
 * by the current level. The update flow checks for a newer version in the background, asks only
 * when no document has entries, downloads with progress on a covering card, applies the update and
 * exits. Work done on background tasks comes back to the UI thread through BeginInvoke.
 */
using System.Diagnostics;

namespace OblaLin;

public partial class PosView : Control
{
    /// <summary>
    /// True only when a current document exists and has at least one entry, so an empty document
    /// counts as not open.
    /// </summary>
    public bool HasOpenDoc => cur != null && cur.Entries.Count > 0;

    public IEnumerable<Control> AllControls() => AllControls(this);

    /// <summary>
    /// Session fields are reset first so that a repeated login starts clean. If loading settings
    /// throws, A keeps its previous value and the PIN sheet is still shown.
    /// </summary>
    void Login()
    {
        user = null;
        done = null;
        serviceMode = false;
        yoneticiAcik = false;
        servisKim = "";
        try { A = Repo.LoadSettings(); }
        catch (Exception ex)
        {
            Log.Write("Ayarlar okunamadı: " + ex.Message);
            this.Toast("Veritabanına ulaşılamadı: " + ex.Message, BK.Danger, 8000);
        }
        CloseAllSheets();
        // Declared before the sheets but assigned further down. The PIN and choice callbacks only
        // run after user input, and by then the delegate is set.
        Action<object>? girisTamam = null;
        var pin = new PinSheet("Kasiyer Girişi", "Şifrenizi girin", v =>
        {
            // The validator returns null to reject, the single matching Cashier, or the whole list
            // of matches so the accept callback can ask which one is meant.
            var eslesen = A.Cashiers.Where(c => c.Pass == v).ToList();
            if (eslesen.Count == 0) return null;
            if (eslesen.Count == 1) return eslesen[0];
            return eslesen;
        }, u =>
        {
            // When several cashiers share a password, each is listed with its role name, or an
            // empty string when the role key is missing. Picking one closes all sheets and
            // finishes the login with that cashier.
            if (u is List<Cashier> birden)
            {
                bool secildi = false;
                var sec = new ChoiceSheet("Kasiyer Seçin", new List<(string, List<Choice>)>
                {
                    ("Bu şifre birden çok kasiyerde var · hangisi?", birden.Select(c => new Choice(c.Name, () =>
                    {
                        secildi = true;
                        CloseAllSheets();
                        girisTamam!(c);
                    }, A.Roles.TryGetValue(c.Role ?? "", out var rol) ? rol.Name : "", 0)).ToList()),
                }, 230, 78, false);
                // If the choice sheet closes without a pick and nobody is logged in, Login is
                // queued again so the PIN prompt comes back.
                sec.Closed = () =>
                {
                    if (!secildi && user == null) BeginInvoke(new Action(Login));
                };
                ShowSheet(sec);
                return;
            }
            girisTamam!(u);
        }, true)
        {
            Brand1 = A.Msg1,
            Brand2 = A.Msg2,
            Baslik = A.XV("girisBaslik"),
            Resim = A.XV("girisResim"),
            SolGenislik = () => T.Klasik && rCart.X <= rBody.X ? rCart.Right : 0,
            Cikis = () => Application.Exit(),
        };
        // A service login result is turned into a cashier by ServisKasiyeri. serviceMode is turned
        // on only when the user is, by reference, the shared servisKasiyer instance.
        girisTamam = u =>
        {
            user = u is ServisGiris.Sonuc sonuc ? ServisKasiyeri(sonuc) : (Cashier)u;
            if (ReferenceEquals(user, servisKasiyer))
            {
                serviceMode = true;
                RenderTop();
            }
            // Sets a deadline 800 ms ahead in TickCount64 milliseconds. Clearing the prompt, the
            // buffer and the pending quantity, price and void next keeps input typed before login
            // from carrying over.
            yoksayTick = Environment.TickCount64 + 800;
            prompt = null;
            buf = "";
            ClearPend();
            // The whole login is timed, and the product load is recorded on its own so the
            // slow-login log (over 700 ms) shows which part cost the time.
            var sure = Stopwatch.StartNew();
            LoadProducts();
            long urunMs = sure.ElapsedMilliseconds;
            // A remembered group that no longer exists in settings is reset to the empty group.
            if (group.Length > 0 && !A.Groups.Contains(group)) group = "";
            IdleDisp();
            RenderAll();
            // Queued so the table screen opens after the login finishes rendering. It is
            // re-checked then so it does not open over a sheet or a document restored in the
            // meantime.
            if (RestoranMod && A.O("masaOnce") && cur == null && !TestMode)
                BeginInvoke(() =>
                {
                    if (TopSheet == null && cur == null) MasaEkrani();
                });
            this.Toast("Hoş geldiniz, " + user.Name, BK.Success, 2000);
            // Login does not clear cur, so an unfinished document survives and its total is shown.
            if (cur != null)
                SetDisp("Yarım kalan belge geri yüklendi", "Toplam", T.Money(cur.Calc().Total));
            // A restored document flagged Kapaniyor gets the half-finished receipt question,
            // unless a close is already in progress.
            if ((cur?.Kapaniyor ?? false) && !closing && !TestMode)
                BeginInvoke(new Action(YarimFisSor));
            LisansHatirlat();
            // A toast is shown only when Item1 is true and Item3 is not "guncel". The callback is
            // marshalled to the UI through UI().
            if (!TestMode)
                EfMukellef.GunlukGuncelle(A, r =>
                {
                    if (r.Item1 && r.Item3 != "guncel")
                        UI(() => this.Toast("e-Fatura mükellef listesi güncellendi: " + r.Item2, BK.Success, 5000));
                });
            if (!TestMode) Task.Run(() => EfMukellef.IndeksTamamla());
            if (!TestMode) Task.Run(() => ServisGiris.BekleyenleriBildir());
            GuncellemeBak();
            DbBoyutUyar();
            if (sure.ElapsedMilliseconds > 700)
                Log.Write($"GİRİŞ YAVAŞ: toplam {sure.ElapsedMilliseconds} ms · ürünlerin okunması {urunMs} ms ({products.Count} ürün)");
            // Switches the customer display off its login screen. Errors are logged silently so a
            // display fault does not block the login.
            try { CustomerDisplay?.GirisEkrani(false, A); }
            catch (Exception ex) { Log.Sessiz(ex); }
        };
        // Only outside test mode. A long press is accepted only for all-digit strings of length 6
        // or 8: "12345678" goes to ServisDene, while "1234567" or "12a45678" returns null.
        if (!TestMode)
            pin.Uzun = v =>
            {
                if (v.Length != 6 && v.Length != 8 || !v.All(char.IsDigit)) return null;
                return ServisDene(v);
            };
        // The customer display is put into its login screen only while it exists and is not
        // disposed.
        ShowSheet(pin);
        try
        {
            if (CustomerDisplay != null && !CustomerDisplay.IsDisposed)
                CustomerDisplay.GirisEkrani(true, A);
        }
        catch (Exception ex) { Log.Sessiz(ex); }
        RenderAll();
    }

    /// <summary>
    /// The page is reset to 0 because the old page index may lie past the end of the reloaded list.
    /// </summary>
    internal void UrunleriYenile()
    {
        LoadProducts();
        page = 0;
        RenderGrid();
    }

    void LoadProducts()
    {
        // The image cache is emptied before reloading so images are fetched again for the new
        // product set.
        ImageCache.Clear();
        try { products = Repo.Products(); }
        catch (Exception ex)
        {
            // On failure the list becomes empty rather than null, so later code shows an empty
            // grid.
            products = new List<Product>();
            this.Toast("Ürünler yüklenemedi: " + ex.Message, BK.Danger, 3500);
        }
        byCode = new Dictionary<string, Product>();
        // Products with an empty code are skipped. On duplicate codes, TryAdd keeps the first
        // product.
        foreach (var p in products)
            if (!string.IsNullOrEmpty(p.Code)) byCode.TryAdd(p.Code, p);
        // The sync callback may arrive on another thread, so it is marshalled with BeginInvoke.
        // The try catches a BeginInvoke that fails because the control handle is unavailable.
        if (!TestMode)
            QrMenuSenk.DegistiyseGonder(A, products, (ok, m) =>
            {
                try
                {
                    BeginInvoke(() =>
                    {
                        if (ok) { MiniBildirim("QR Menü güncellendi: " + m, true, 2000); return; }
                        this.Toast("QR Menü güncellenemedi: " + m, BK.Warning, 7000);
                    });
                }
                catch (Exception ex) { Log.Sessiz(ex); }
            });
    }

    decimal PriceOf(Product p)
    {
        // level is 1-based and is clamped to indices 0 to 2: level 2 reads Prices[1] and level 5
        // reads Prices[2]. A price of zero or less falls back to Prices[0].
        var fiyat = p.Prices[Math.Clamp(level - 1, 0, 2)];
        return fiyat > 0 ? fiyat : p.Prices[0];
    }

    /// <summary>
    /// Uses the configured name for the level, or for example "2. fiyat" when that name is empty.
    /// level - 1 must be a valid index into PriceNames.
    /// </summary>
    string LevelName() =>
        !string.IsNullOrEmpty(A.PriceNames[level - 1]) ? A.PriceNames[level - 1] : level + ". fiyat";

    /// <summary>
    /// MasaIzle runs even in test mode. Only persisting is skipped there: the document is saved
    /// under slot -1 for this register, and a failure is only logged.
    /// </summary>
    void SaveCur()
    {
        MasaIzle();
        if (TestMode) return;
        try { Repo.SaveHeld(Kasa, -1, cur); }
        catch (Exception ex) { Log.Write("Açık belge kaydedilemedi: " + ex.Message); }
    }

    string TakeBuf()
    {
        var s = buf;
        buf = "";
        return s;
    }

    /// <summary>
    /// Runs at most once per calendar day. The timestamp is set before the background check starts,
    /// so later logins that day return at once.
    /// </summary>
    void DbBoyutUyar()
    {
        if (TestMode || !A.O("dbSizeWarn") || sonBoyutUyari.Date == DateTime.Today) return;
        sonBoyutUyari = DateTime.Now;
        Task.Run(() =>
        {
            try
            {
                var (mb, sinir, belge) = Repo.DbBoyut();
                // The threshold percentage comes from dbSizeOran (default 80), clamped to 10..99.
                // With a 10240 MB limit at 80%, the warning starts at 8192 MB; at 9000 MB, oran is
                // 9000*100/10240 truncated to 87.
                if (sinir <= 0 || mb < sinir * Math.Clamp(A.XI("dbSizeOran", 80), 10, 99) / 100d) return;
                int oran = (int)(mb * 100 / sinir);
                Log.Write($"VERİTABANI DOLUYOR: {mb:N0} MB / {sinir:N0} MB (%{oran}) · {belge:N0} belge");
                string m = $"Veritabanı doluyor: {mb / 1024d:N1} GB / {sinir / 1024d:N0} GB (%{oran}).\nSınıra gelince satış yapılamaz. Servisi arayın: eski satışların arşivlenmesi gerekiyor\n(Ayarlar > Servis > Bakım > Eski satışları arşivle).";
                // The size read and the log line run on a pool thread, and only the toast is sent
                // back to the UI thread.
                BeginInvoke(() => this.Toast(m, BK.Danger, 0));
            }
            catch (Exception ex) { Log.Write("Veritabanı boyutu okunamadı: " + ex.Message); }
        });
    }

    void ClearPend()
    {
        pendQty = null;
        pendPrice = null;
        pendVoid = null;
    }

    // ---- gizli servis tuşu ----
    // Görünmez: kod, servis oturumunda (servis girişiyle açılan ekran) normal
    // satış tuşlarına girilen rakamlardan toplanır; hiçbir ayar
    // ya da düğme yoktur, kasiyer bir şey göremez.
    public bool GizliTus(int rakam)
    {
        // Outside a logged-in service session it returns false, so the digit is handled normally.
        // Inside one, every digit is consumed and collected.
        if (!serviceMode || user == null) { gizliDizi = ""; return false; }
        // A pause of more than 4 seconds between digits starts the sequence over.
        if ((DateTime.Now - gizliSon).TotalSeconds > 4) gizliDizi = "";
        gizliSon = DateTime.Now;
        gizliDizi += (char)('0' + rakam);
        // Keeps only the last N digits as a sliding window, so a match can begin anywhere in the
        // typing; with N = 4, "12345" becomes "2345".
        if (gizliDizi.Length > GizliLisansKodu.Length)
            gizliDizi = gizliDizi[^GizliLisansKodu.Length..];
        if (gizliDizi == GizliLisansKodu)
        {
            gizliDizi = "";
            BeginInvoke(new Action(EskiLisansFormu));
        }
        return true; // normal satış tuşu olarak iletilmesin
    }

    // Kodun gizli değeri: bu kaynakta yoktur, yerine çalışan bir kod yazılmadı. Ad, hiçbir
    // rakam dizisiyle eşleşmez; servis tuşu kapalı kalır.
    static readonly string GizliLisansKodu = nameof(GizliLisansKodu);

    void EskiLisansFormu()
    {
        // serviceMode is checked again because this call was queued and the session may have
        // changed.
        if (!serviceMode) return;
        ShowSheet(new FormSheet("Eski Lisans Anahtarı (servis)",
            [new() { Key = "an", Label = "Lisans üreticiden «Anahtarı» ile kopyalanan metin (THL1. ile başlar)" }],
            v =>
            {
                // On error the form gets the message plus this computer's device code. On success
                // any open settings sheets refresh their license view and an empty string is
                // returned.
                var (hata, bilgi) = CevrimiciLisans.EskiAnahtarKaydet(v["an"]);
                if (hata.Length > 0) return hata + "   ·   Bu bilgisayarın cihaz kodu: " + Lisans.CihazKodu();
                var sonuc = "Eski lisans kaydedildi: " + bilgi!.FirmaAdi + ", " + bilgi.Bitis.ToString("dd.MM.yyyy") + " tarihine kadar.";
                foreach (var s in sheets)
                    if (s is SettingsSheet se) se.LisansEkraniYenile(sonuc);
                BeginInvoke(() =>
                {
                    SetDisp("Lisans kaydedildi", bilgi.FirmaAdi, bilgi.Bitis.ToString("dd.MM.yyyy"));
                    this.Toast(sonuc, BK.Success, 8000);
                });
                return "";
            }, "Kaydet", true));
    }

    // ================================================================
    // SÜRÜM KONTROLÜ ve GÜNCELLEME
    // ================================================================

    /// <summary>GUNCELLEME anlaşması açık mı.</summary>
    bool GuncellemeAnlasmasi => CevrimiciLisans.ModulAcik("GUNCELLEME");

    void GuncellemeBak(bool zSonrasi = false)
    {
        // Skipped in test mode, when network use is banned, in demo mode, or while a download is
        // running.
        if (TestMode || EBelge.AgYasak || Tanitim.Acik || guncelIniyor) return;
        if (!zSonrasi && guncelSoruldu) return;   // oturum başına bir kez
        // Checks after a Z report happen only with the update agreement module. A version already
        // found is asked about again without a new network request.
        if (zSonrasi && !GuncellemeAnlasmasi) return;
        if (zSonrasi && bekleyenSurum != null)
        {
            BeginInvoke(() => GuncellemeSor(bekleyenSurum, true));
            return;
        }
        // Set before the task starts so a second call in the same session does not start a
        // parallel check.
        guncelSoruldu = true;
        Task.Run(() =>
        {
            var s = Guncelleme.Sor(12);
            // Versions that are not newer, or that fail the signature check, are dropped. An
            // accepted one is kept in bekleyenSurum so the prompt can be repeated after a Z
            // report.
            if (!Guncelleme.Yeni(s)) return;
            if (Guncelleme.ImzaHatasi(s).Length > 0)
            {
                Log.Write("GÜNCELLEME: sitedeki sürüm imza denetimini geçmedi; sorulmadı.");
                return;
            }
            bekleyenSurum = s;
            try { BeginInvoke(() => GuncellemeSor(s, zSonrasi)); } catch { }
        });
    }

    /// <summary>
    /// The manual check ignores the once-per-session flag and the agreement. It reports each
    /// outcome in a result card and opens the prompt with servis set to true.
    /// </summary>
    void GuncellemeElle()
    {
        if (guncelIniyor) { this.Toast("Güncelleme zaten indiriliyor.", BK.Info, 3500); return; }
        this.Toast("Sitedeki sürüme bakılıyor…", BK.Info, 2500);
        Task.Run(() =>
        {
            var s = Guncelleme.Sor(12);
            try
            {
                BeginInvoke(() =>
                {
                    if (s == null) { SonucKart(false, "Sürüm okunamadı", "oblalin.example adresindeki sürüm bilgisine ulaşılamadı.\nİnternet bağlantısını kontrol edin."); return; }
                    if (!Guncelleme.Yeni(s)) { SonucKart(true, "Program güncel", $"Sitedeki sürüm: {s.TarihYerel}\nBu kasadaki sürüm aynı ya da daha yeni."); return; }
                    bekleyenSurum = s;
                    CloseAllSheets();
                    GuncellemeSor(s, false, true);
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// Nothing is shown with no version, a running download, no logged-in user, a document with
    /// entries, or the same prompt already on top.
    /// </summary>
    void GuncellemeSor(Guncelleme.Surum s, bool zSonrasi, bool servis = false)
    {
        if (s == null || guncelIniyor || user == null) return;
        if (cur != null && cur.Entries.Count > 0) return;
        if (guncelSoruAcik && TopSheet is GuncelSoruSheet) return;
        guncelSoruAcik = true;
        // anlasma is true for a manual check or when the agreement is active. It is passed to the
        // sheet and decides whether a postponement toast appears, worded differently after a Z
        // report and at login.
        bool anlasma = servis || GuncellemeAnlasmasi;
        ShowSheet(new GuncelSoruSheet(s.TarihYerel, zSonrasi, () =>
        {
            guncelSoruAcik = false;
            BeginInvoke(() => GuncellemeBaslat(s));
        }, () =>
        {
            guncelSoruAcik = false;
            if (anlasma) this.Toast(zSonrasi ? "Güncelleme yapılmadı. Program bir sonraki açılışta yeniden soracak." : "Güncelleme ertelendi. Z raporundan sonra yeniden sorulacak.", BK.Info, 5000);
        }, anlasma));
    }

    internal void GuncelKartAc(Guncelleme.Surum s)
    {
        CloseAllSheets();
        if (alertCard.Visible) HideAlert();
        // The version date is appended only when it is non-empty. A null s yields null for the
        // length, which compares false, so no date is shown.
        ShowUpdateCard("Yeni sürüm indiriliyor" + (s?.TarihYerel.Length > 0 ? " (" + s.TarihYerel + ")" : "") + ". Lütfen bekleyin.");
        updCard.Baslik = "PROGRAM GÜNCELLENİYOR";
        updCard.Renk = T.Blue;
        updCard.S2 = "Güncelleme bitene kadar kasada işlem yapılamaz. Bitince program kendiliğinden yeniden açılır.";
        updCard.Oran = 0;
        updCard.BarMetin = "%0";
        // The card covers the whole control with a backdrop. It is re-bounded only when the
        // control has a positive size.
        var r = new Rectangle(0, 0, Width, Height);
        if (r.Width > 0 && r.Height > 0)
        {
            updCard.Visible = false;
            updCard.SetBackdrop(Perde(r));
            updCard.Bounds = r;
            updCard.Visible = true;
            updCard.BringToFront();
        }
        updCard.Invalidate();
        SetDisp("GÜNCELLEME", "İndiriliyor…", "%0");
    }

    internal void GuncelIlerle(int yuzde, long boyut)
    {
        if (!updCard.Visible) return;
        // MB values use integer division. With boyut 25_000_000 at 40%,
        // 25_000_000*40/100/1_000_000 is 10, giving "%40 · 10 / 25 MB". At 100% the text switches
        // to verification.
        yuzde = Math.Clamp(yuzde, 0, 100);
        updCard.Oran = yuzde / 100f;
        updCard.BarMetin = yuzde >= 100 ? "%100  ·  Dosya doğrulanıyor…"
            : "%" + yuzde + (boyut > 0 ? "  ·  " + (boyut * yuzde / 100 / 1_000_000) + " / " + (boyut / 1_000_000) + " MB" : "");
        updCard.Invalidate();
    }

    void GuncellemeBaslat(Guncelleme.Surum s)
    {
        if (guncelIniyor) return;
        if (cur != null && cur.Entries.Count > 0) { this.Toast("Açık belge var. Belgeyi kapattıktan sonra güncelleyin.", BK.Warning, 6000); return; }
        if (Busy()) return;
        // Set before the download so a second start returns at once. Each failure path below
        // clears it again.
        guncelIniyor = true;
        GuncelKartAc(s);
        Task.Run(() =>
        {
            // The progress callback runs off the UI thread, and each update is marshalled to
            // GuncelIlerle.
            var (dosya, hata) = Guncelleme.Indir(s, yz =>
            {
                try { BeginInvoke(() => GuncelIlerle(yz, s.Boyut)); } catch { }
            });
            try
            {
                BeginInvoke(() =>
                {
                    if (hata.Length > 0)
                    {
                        guncelIniyor = false;
                        HideUpdateCard();
                        IdleDisp();
                        SonucKart(false, "Güncelleme yapılamadı", hata + "\nMevcut sürüm çalışmaya devam ediyor.");
                        return;
                    }
                    // Checked again because a sale may have started during the download. The
                    // downloaded file is then deleted and the update put off.
                    if (cur != null && cur.Entries.Count > 0)
                    {
                        try { File.Delete(dosya); } catch { }
                        guncelIniyor = false;
                        HideUpdateCard();
                        SonucKart(false, "Güncelleme ertelendi", "İndirme sırasında satış başladı.\nGüncelleme Z raporundan sonra yeniden sorulacak.");
                        return;
                    }
                    var err = Guncelleme.Uygula(dosya, true);
                    if (err.Length > 0)
                    {
                        guncelIniyor = false;
                        HideUpdateCard();
                        IdleDisp();
                        SonucKart(false, "Güncelleme yapılamadı", err);
                        return;
                    }
                    updCard.Oran = 1;
                    updCard.BarMetin = "%100  ·  Tamamlandı";
                    updCard.S1 = "Güncelleme tamamlandı. Program yeniden açılıyor…";
                    updCard.Invalidate();
                    SetDisp("GÜNCELLEME", "Tamamlandı", "Yeniden açılıyor…");
                    // The open document is saved, then a 900 ms timer lets the finished card paint
                    // before the taskbar is shown and the process exits with code 0.
                    try { SaveCur(); } catch { }
                    var t = new System.Windows.Forms.Timer { Interval = 900 };
                    t.Tick += (_, _) => { t.Stop(); t.Dispose(); try { GorevCubugu.Goster(); } catch { } Environment.Exit(0); };
                    t.Start();
                });
            }
            catch
            {
                guncelIniyor = false;
            }
        });
    }

    void TusRengi(string id, string ad)
    {
        ShowSheet(new FormSheet("Tuş Rengi · " + ad,
            [
                new() { Key = "renk", Label = "Renk", Type = FT.Color, Auto = true, Value = A.KeyColors.TryGetValue(id, out var eski) ? eski : "" },
                new() { Key = "i", Label = "", Type = FT.Info, Value = "«Varsayılan» tuşu ilk kurulum rengine döndürür." },
            ],
            v =>
            {
                // An empty colour removes the override so the key returns to its default. Settings
                // are saved, then colours, layout and rendering are reapplied.
                var renk = v["renk"] ?? "";
                if (renk.Length > 0) A.KeyColors[id] = renk;
                else A.KeyColors.Remove(id);
                Repo.SaveSettings(A);
                ApplyKeyColors();
                PerformLayout();
                RenderAll();
                return null;
            }, "Kaydet", true));
    }

    void KlasikRenkUygula()
    {
        // Each extra key uses its "k_" override or else its built-in colour. All digit keys share
        // one "num" override; bs, enter, clr and 00 are skipped, and bs always gets its fixed
        // custom colour.
        foreach (var (id, b) in kEk)
            b.CustomBack = T.C(A.KeyColors.TryGetValue("k_" + id, out var renk) && renk.Length > 0 ? renk : kEkRenk[id]);
        bool ozel = A.KeyColors.TryGetValue("num", out var num) && num.Length > 0;
        foreach (var (k, _) in NumKeys)
        {
            if (k is "bs" or "enter" or "clr" or "00") continue;
            keys[k].Kind = ozel ? BK.Custom : default;
            keys[k].CustomBack = ozel ? T.C(num) : Color.Empty;
        }
        keys["bs"].Kind = BK.Custom;
        keys["bs"].CustomBack = T.C("#FF0A3C");
    }

    void KlasikKur()
    {
        // The extra keys, slots and handlers are created only once, however often the classic
        // layout is switched on.
        if (klasikKuruldu) return;
        klasikKuruldu = true;
        (string Id, string Yazi, string Renk, Action Is)[] ekler =
        [
            ("belge", "BELGE SEÇİMİ", "#3A3A3A", BelgeMenu),
            ("up", "🡅", "#F0907E", () => Key("up")),
            ("down", "🡇", "#F0907E", () => Key("down")),
            ("lfiyat", "FİYAT", "#3A3A3A", () =>
            {
                if (SelItem() == null) { this.Toast("Önce satırı seçin.", BK.Info, 3500); return; }
                LineAction("price", null);
            }),
            ("pl", "PLASİYER", "#2B2BE8", () => ChoosePlasiyer(null)),
            ("rapor", "RAPOR MENÜSÜ", "#0B5E6E", ReportMenu),
            ("islem", "İŞLEM MENÜSÜ", "#F0907E", OpsMenu),
        ];
        foreach (var (id, yazi, renk, islem) in ekler)
        {
            var b = new Btn(yazi, BK.Custom) { FontPx = id is "up" or "down" ? 30 : 14, Style = FontStyle.Bold, Radius = 0, CustomBack = T.C(renk), Visible = false };
            kEkRenk[id] = renk;
            b.Click += (_, _) => Guard(islem);
            kEk[id] = b;
            keyCard.Controls.Add(b);
        }
        // Ten held-sale slots, A01 to A10. idx copies i because a for-loop variable is shared
        // across iterations, and without the copy every click would see 10.
        for (int i = 0; i < 10; i++)
        {
            int idx = i;
            var b = new Btn($"A{i + 1:00}", BK.Custom) { FontPx = 13, SubPx = 18, Radius = 0, Visible = false };
            b.Click += (_, _) => Guard(() => AskiTik(idx));
            kAski[i] = b;
            Controls.Add(b);
        }
        cart.Controls.Add(kBaslik);
        cart.Controls.Add(kDeger);
        cart.Controls.Add(kToplam);
        // Right-click colour editing is attached to the keys. bs gets none, and all digit keys
        // edit the shared "num" colour.
        foreach (var (id, b) in kEk)
            Renkli(b, "k_" + id, b.Text.Replace("\n", " "));
        foreach (var (id, ad) in FuncKeys)
            Renkli(funcs[id], id, ad);
        foreach (var (id, _) in NumKeys)
        {
            if (id == "bs") continue;
            if (id == "enter") Renkli(keys[id], "enter", "ENTER");
            else Renkli(keys[id], "num", "Rakam Tuşları");
        }
        Renkli(btnSub, "subbtn", "ARA TOPLAM");
        Renkli(btnCash, "cash", "NAKİT");
        Renkli(btnOther, "other", "KREDİ MENÜSÜ");

        // Right-click opens the colour form only when someone is logged in or in test mode, and
        // always goes through Guard and Service.
        void Renkli(Btn tus, string renkId, string ad)
        {
            tus.MouseUp += (_, e) =>
            {
                if (e.Button == MouseButtons.Right && (user != null || TestMode))
                    Guard(() => Service(() => TusRengi(renkId, ad)));
            };
        }
    }

    void AskiTik(int i)
    {
        // An occupied slot is recalled. If the recall emptied it, that slot becomes the active
        // one.
        if (held[i] != null)
        {
            Recall(i);
            if (held[i] == null) kAktifAski = i;
            RenderAskiKlasik();
            return;
        }
        // An empty slot can only take a current document that has entries, with holding enabled
        // and permission 14 granted. After holding, no slot is active.
        if (cur == null || cur.Entries.Count == 0) { this.Toast($"A{i + 1:00} boş.", BK.Info, 1500); return; }
        if (!A.O("holdActive")) { this.Toast("Bekletme kapalı (Ayarlar).", BK.Warning, 3500); return; }
        if (Busy()) return;
        Perm(14, () =>
        {
            HoldTo(i);
            kAktifAski = -1;
            RenderAskiKlasik();
        });
    }

    void KlasikGorunum()
    {
        bool klasik = T.Klasik;
        if (klasik) KlasikKur();
        // The top bar stays visible only if it already was and the layout is not classic.
        top.Visible = !klasik && top.Visible;
        foreach (Control c in new Control[] { btnDoc, btnCust, btnHeld, summary, display })
            c.Visible = !klasik;
        btnMasa.Visible = !klasik && RestoranMod;
        if (klasik) searchBox.Visible = false;
        if (keys.TryGetValue("clr", out var clr)) clr.Visible = !klasik;
        if (keys.TryGetValue("00", out var sifir)) sifir.Visible = !klasik;
        if (funcs.TryGetValue("fdeg", out var fdeg)) fdeg.Visible = !klasik;
        // The classic-only controls exist only after KlasikKur, so nothing more can be toggled
        // before then.
        if (!klasikKuruldu) return;
        foreach (var b in kEk.Values) b.Visible = klasik;
        foreach (Control c in new Control[] { kBaslik, kToplam }) c.Visible = klasik;
        kDeger.Visible = klasik && ScaleOn;
        if (klasik) list.BackColor = Color.White;
        // In the classic layout the held-sale slots (right column) and the shortcut strip (bottom
        // row of the product grid) both hide while a sheet covers the right side. Outside it the
        // shortcuts are ordinary function keys and always show.
        foreach (var b in kAski) b.Visible = klasik && !coverRight;
        foreach (var c in KlasikKisayollar()) c.Visible = !klasik || !coverRight;
    }

    IEnumerable<Control> KlasikKisayollar() =>
        new Control[] { funcs["cancel"], funcs["price"], funcs["stock"], funcs["docs"], btnRemote, btnClean, btnOkc };

    /// <summary>
    /// From top to bottom it stacks the title, then the list, then the optional line bar, then the
    /// scale value (height 0 without a scale), then the total at the bottom. The list takes what
    /// remains, at least T.P(40).
    /// </summary>
    void LayoutCartKlasik()
    {
        int y = 0;
        int baslikH = T.PM(72, 60);
        kBaslik.SetBounds(0, y, rCart.Width, baslikH);
        y += baslikH;
        int toplamH = T.PM(92, 76);
        int degerH = ScaleOn ? T.PM(84, 70) : 0;
        kDeger.Visible = ScaleOn;
        int toplamY = rCart.Height - toplamH;
        int degerY = toplamY - degerH;
        kToplam.SetBounds(0, toplamY, rCart.Width, toplamH);
        kDeger.SetBounds(0, degerY, rCart.Width, degerH);
        bool bar = lineBar[0].Visible;
        int barH = bar ? T.PM(50, 44) : 0;
        int barY = degerY - barH;
        list.SetBounds(0, y, rCart.Width, Math.Max(T.P(40), barY - y));
        if (bar)
        {
            int ara = T.P(2);
            int n = lineBar.Count;
            int x = 0;
            // The weights sum to 6.0, so dividing by 6 splits the net width in proportion. The
            // last button takes the remainder to absorb rounding: with width 600 and a gap of 2,
            // net is 590, the first button is 68 and the third is 113.
            float[] oran = [0.7f, 0.7f, 1.15f, 1.15f, 1.15f, 1.15f];
            int net = rCart.Width - ara * (n - 1);
            for (int i = 0; i < n; i++)
            {
                int w = i == n - 1 ? rCart.Width - x : (int)(net * oran[Math.Min(i, oran.Length - 1)] / 6f);
                lineBar[i].Radius = 0;
                lineBar[i].SetBounds(x, barY, w, barH - T.P(2));
                lineBar[i].BringToFront();
                x += w + ara;
            }
        }
    }

    int KlasikAskiW => T.PM(124, 100);
}
