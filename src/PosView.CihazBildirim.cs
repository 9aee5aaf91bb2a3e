using System.Diagnostics;
using OblaLin.Okc;

namespace OblaLin;

public partial class PosView : Control
{
    /// <summary>Bağlantı koptuğunda "Tekrar bağlan" yolu: gerekirse arabirim yeniden başlatılır,
    /// kasa üç kez denenir. Bu arada üst şerit bağlanılıyor durumunu gösterir.</summary>
    void OkcReconnect(bool restart, bool elle = false)
    {
        // A second call while a connection attempt is running is dropped. Only a manual request
        // tells the user why nothing happens.
        if (okcConnecting)
        {
            if (elle) SonucKart(true, "Bağlanılıyor",
                "Kasa bağlantısı zaten deneniyor.\nSonuç birazdan burada görünecek.", 3000);
            return;
        }
        // Restarting drops the device link, so it is refused while the device has an open receipt.
        if (restart && cur?.OkcOpen == true)
        {
            Toast("ÖKC'de açık fiş var. Önce belgeyi tamamlayın ya da iptal edin.", BK.Warning, 5000);
            return;
        }
        // The flag is set on the UI thread before the worker starts, so a quick second click
        // already sees it. It is cleared only inside the final UI callback.
        okcConnecting = true;
        okcAttempt = 1;
        RenderTop();
        // Mode and device are captured here so the worker keeps using them even if the fields
        // change during the attempt.
        bool inpos = InposMode;
        IOkcDevice dev = okc;
        Task.Run(() =>
        {
        string note = "";
        // Only ARABIRIM mode returns a note, and that note is put before the failure message. The
        // direct driver is only disconnected on restart.
        if (inpos && cfg.OkcType == "ARABIRIM") note = restart ? RestartArabirim() : EnsureArabirim();
        else if (inpos && restart) (okc as InposDirectOkc)?.Kes();
        OkcResult res = OkcResult.Fail("bağlanılamadı");
        for (int t = 1; t <= 3; t++)
        {
            okcAttempt = t;
            UI(() => RenderTop());
            try { res = dev.Connect(); } catch (Exception ex) { res = OkcResult.Fail(ex.Message); }
            // Only InPOS mode retries; otherwise one failed Connect ends the loop at once. A
            // successful try also stops the retries.
            if (res.Ok || !inpos) break;          // arabirim yeni açıldıysa toparlanması için biraz bekle
            // Three tries with 1.5 s pauses add up to about 3 s of waiting besides the Connect
            // calls. This runs on a worker thread, so the UI stays responsive.
            Thread.Sleep(1500);
        }
        string eb = "";
        if (elle && !TestMode)
        {
            // The e-Belge check runs only on a manual request and stays on the worker thread,
            // because it makes network calls.
            var okcEb = A;
            if (EBelge.Aktif(okcEb))
            {
                // elle denemede e-Belge bağlantısı da yoklanır
                try
                {
                    var (eok, eEtiket) = EBelge.KontorYenile(okcEb);
                    eb = eok
                        ? "e-Belge (Hızlı Bilişim): bağlantı sağlandı · " + EBelge.KontorMetni(okcEb).Item1
                        : "e-Belge (Hızlı Bilişim): bağlanılamadı · " + eEtiket;
                }
                catch (Exception ex) { eb = "e-Belge (Hızlı Bilişim): bağlanılamadı · " + ex.Message; }
            }
        }
        UI(() =>
        {
            okcConnecting = false;
            SetOkcDown(!res.Ok);
            RenderTop();
            if (elle && !TestMode)
            {
                if (res.Ok) SonucKart(true, "Bağlantı sağlandı", "Yazarkasa bağlandı; satışa devam edebilirsiniz." + (eb.Length > 0 ? "\n" + eb : ""), 6000);
                else SonucKart(false, "Kasa bağlanamadı",
                    "Yazarkasa bağlantısı kurulamadı. " + note + "Kasa açık, aynı ağda ve eşli mi?" + (eb.Length > 0 ? "\n" + eb : ""));
                // A manual request always ends with a result card, never a toast. Automatic
                // attempts show a toast on success only when restarting, and always on failure.
                return;
            }
            if (res.Ok) { if (restart) Toast("Kasa bağlantısı kuruldu.", BK.Success, 3500); }
            else Toast("Kasa bağlantısı kurulamadı. " + note + "Kasa açık, aynı ağda ve eşli mi?", BK.Danger, 8000);
        });
        });
    }

    string FindArabirim()
    {
        var aday = new List<string>
        {
            cfg.ArabirimPath,
            Path.Combine(AppContext.BaseDirectory, ArabirimName + ".exe"),
            Path.Combine(AppContext.BaseDirectory, "..", ArabirimName, ArabirimName + ".exe"),
            @"C:\InposArabirim\InposArabirim.exe",
        };
        foreach (var dizin in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                      Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
        {
            if (string.IsNullOrEmpty(dizin)) continue;
            aday.Add(Path.Combine(dizin, ArabirimName, ArabirimName + ".exe"));
            aday.Add(Path.Combine(dizin, ArabirimName + ".exe"));
        }
        // The configured path comes first, so it wins over the installed copies. Empty entries,
        // such as an unset setting or a missing special folder, are skipped.
        return aday.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));
    }

    string EnsureArabirim()
    {
        try
        {
            // If the helper is already running it is not started again. A missing executable is
            // not reported here, so the connect failure shows no note.
            if (Process.GetProcessesByName(ArabirimName).Length > 0) return "";
            var yol = FindArabirim();
            if (yol == null) return "";
            Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(yol) });
            Log.Write("Arabirim başlatıldı: " + yol);
            // This gives the helper time to start listening before Connect is tried. It blocks the
            // calling worker thread, not the UI.
            Thread.Sleep(3500);
            return "";
        }
        catch (Exception ex) { return "Arabirim açılamadı: " + ex.Message + ". "; }
    }

    string RestartArabirim()
    {
        string yol = null;
        try
        {
            foreach (var p in Process.GetProcessesByName(ArabirimName))
            {
                // The path of the running copy is taken first, so the restart uses the same
                // executable that was killed. MainModule can throw for processes of another
                // bitness or with access denied.
                try { yol ??= p.MainModule?.FileName; } catch (Exception ex) { Log.Sessiz(ex); }
                // Kill(true) ends the whole process tree. The wait is limited to 4 s, so a stuck
                // process cannot stall the restart.
                try { p.Kill(true); p.WaitForExit(4000); }
                catch (Exception ex) { Log.Write("Arabirim sonlandırılamadı: " + ex.Message); }
            }
            yol ??= FindArabirim();
            if (yol == null)
            {
                // Yol bulunamadıysa kullanıcıya ayarın yeri söylenir
                return "InposArabirim.exe bulunamadı (Ayarlar > Kasa ve Cihaz > Arabirim Programı). ";
            }
            // The path that was found is saved into the settings, so later searches try it first.
            cfg.ArabirimPath = yol;
            Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(yol) });
            Log.Write("Arabirim yeniden başlatıldı: " + yol);
            Thread.Sleep(3500);
            return "";
        }
        catch (Exception ex) { return "Arabirim açılamadı: " + ex.Message + ". "; }
    }

    OkcResult ConnectOkc()
    {
        okcConnecting = true;
        RenderStatus();
        // Update forces the status bar to repaint before the blocking Connect call, since the UI
        // thread cannot paint while it waits.
        status.Update();
        // The flag is cleared in finally, so an exception from Connect still leaves the UI out of
        // the connecting state.
        try { return okc.Connect(); }
        finally { okcConnecting = false; RenderTop(); }
    }

    public void Shutdown()
    {
        try { scaleTimer?.Dispose(); scale?.Dispose(); barkodOkuyucu?.Dispose(); } catch (Exception ex) { Log.Sessiz(ex); }
        try { okc?.Dispose(); } catch (Exception ex) { Log.Sessiz(ex); }
    }

    // ===================== Barkod okuyucu — BarkodOkuyucu =====================
    void StartBarkod()
    {
        try { barkodOkuyucu?.Dispose(); } catch (Exception ex) { Log.Sessiz(ex); }
        barkodOkuyucu = null;
        if (TestMode) return;
        var port = (A.XV("barcodePort") ?? "").Trim().ToUpperInvariant();
        if (port.Length == 0 || port == "YOK") return;

        // Tartıyla aynı port ise ikinci kez açma; okumalar tartı okuyucusundan gelir
        if (scale != null && string.Equals(port, cfg.ScalePort, StringComparison.OrdinalIgnoreCase)) return;

        barkodOkuyucu = new BarkodOkuyucu(port, A.XV("barcodeCom"));
        // The message filter is added only once. StartBarkod runs again on every scale restart,
        // and adding it each time would pile up duplicate filters.
        if (uyandirici == null)
        {
            uyandirici = new DokunmaDinleyici(OkuyucuyuUyandir);
            System.Windows.Forms.Application.AddMessageFilter(uyandirici);
        }
        // Reads arrive on the port thread, so they are passed to the UI thread.
        barkodOkuyucu.Okundu += (k => UI(() => BarkodGeldi(k)));
        // A port that fails to open leaves the reader object in place with Acik false.
        // OkuyucuyuUyandir then ignores it.
        if (!barkodOkuyucu.Acik) Toast("Barkod okuyucu: " + barkodOkuyucu.Hata, BK.Warning, 8000);
    }

    /// <summary>Ekrana dokunulunca okuyucu uykudaysa "uyanma" komutu gider. Okuyucu son 60 sn'de
    /// okuma yaptıysa zaten uyanıktır; komut en fazla 20 sn'de bir gönderilir.</summary>
    void OkuyucuyuUyandir()
    {
        var o = barkodOkuyucu;
        if (o == null || !o.Acik || A.XV("barcodeWake") == "KAPALI") return;
        // The wake command is skipped for 60 s after the last read and at most once every 20 s.
        // For example, touches at 0, 5 and 25 s send the command at 0 and 25 s only.
        if ((DateTime.Now - o.SonOkuma).TotalSeconds < 60 || (DateTime.Now - sonUyandirma).TotalSeconds < 20) return;
        sonUyandirma = DateTime.Now;
        var komut = A.XV("barcodeWakeCmd");
        // The captured reader is used, so a reader replaced meanwhile is not woken. Serial writes
        // stay off the UI thread.
        Task.Run(() => o.Uyandir(komut));
    }

    void BarkodGeldi(string kod)
    {
        if (string.IsNullOrWhiteSpace(kod)) return;
        // Kasiyer girişi yokken gelen okumaya dokunma (test modu hariç)
        if (user == null && !TestMode) return;
        // Bozuk/çöp veri geldiyse SATIŞA SOKULMAZ
        if (kod.Length > 30)
        {
            Log.Write($"BARKOD OKUYUCU: bozuk veri ({kod.Length} karakter) yok sayıldı: {kod[..30]}…");
            Toast("Okuyucudan bozuk veri geldi, yok sayıldı.", BK.Warning, 3000);
            return;
        }
        // Satış kilitliyken kilidin kendi uyarısı gösterilir
        if (SalesLocked) { LockToast(); return; }
        // Bir değer girilirken okutulan barkod ürün olarak eklenmez
        if (prompt != null && prompt.OnProduct == null)
        {
            Toast($"{prompt.Title} girilirken barkod okutuldu, yok sayıldı.", BK.Warning, 3500);
            return;
        }
        if (TopSheet is { } ds0)
        {
            // Liste penceresi açıksa kod o pencerenin aramasına yazılır
            if (ds0 is ListSheet)
            {
                foreach (var ch in kod) ds0.HandleChar(ch);
                return;
            }
            Toast("Açık pencere varken okutulan barkod alınmadı: " + kod, BK.Warning, 3000);
            return;
        }
        // kısa süreli yok sayma penceresi
        if (Environment.TickCount64 < yoksayTick) return;
        if (alertCard.Visible) HideAlert();
        if (paraKart.Visible && paraKart.Durum == 1) ParaKapat();   // para üstü kartı kapanış sayımındaysa yeni okutmada kapansın

        // A 12-digit code is given a leading zero only when the code itself is unknown and the
        // zero-padded 13-digit form exists. For example, 012345678905 is looked up when
        // 12345678905 isn't found.
        if (FindByCode(kod) == null && kod.Length == 12 && kod.All(char.IsDigit) && FindByCode("0" + kod) != null)
            kod = "0" + kod; // UPC-A 12 hane → EAN-13
        searchBox.Box.Text = kod;
        SearchEnter();
        FocusSearch();
    }

    void StartScale()
    {
        try { scaleTimer?.Dispose(); scale?.Dispose(); } catch (Exception ex) { Log.Sessiz(ex); }
        scale = null;
        scaleTimer = null;
        if (!cfg.ScaleEnabled)
        {
            // StartBarkod is called on both paths, because the scanner check depends on whether
            // the scale is open.
            StartBarkod();   // tartı yoksa barkod okuyucu doğrudan çalışsın
            return;
        }
        scale = new ScaleReader(cfg, TestMode, A.O("scaleContinuous"), !A.O("noScaleLog"));
        scale.Barkod += kod => UI(() => BarkodGeldi(kod));
        scale.Open();
        StartBarkod();
        if (!TestMode)
        {
            scaleTimer = new System.Windows.Forms.Timer { Interval = 200 };
            scaleTimer.Tick += (_, __) => RenderScale();
            scaleTimer.Start();
        }
    }

    void RenderScale()
    {
        if (scale == null) return;
        var ok = scale.Ok;
        // Tartı boşaldığında son ağırlık sıfırlanır
        if (ok && scale.Kg == 0) lastScaleKg = -1m;
        // The display is redrawn only when a shown value changes. The timer ticks every 200 ms,
        // and repainting each tick would be wasteful.
        if (display.ScaleKg == scale.Kg && display.ScaleOk == ok && display.ScaleStable == scale.Stable && display.ScaleOn) return;
        display.ScaleOn = true; display.ScaleKg = scale.Kg; display.ScaleOk = ok; display.ScaleStable = scale.Stable;
        display.Invalidate();
    }

    // ===================== Hata/uyarı tebligatı — ShowAlert, SonucKart =====================
    public void MiniBildirim(string msg, bool olumlu = true, int ms = 2000)
    {
        SimBildirim?.Invoke(msg, olumlu ? BK.Success : BK.Warning);
        status.Msg = L.T(msg);
        status.MsgColor = olumlu ? T.Green : T.Accent;
        status.MsgEnd = DateTime.Now.AddMilliseconds(ms);
        status.Invalidate();   // tebligat çubuğu hemen yeniden çizilsin
    }

    /// <summary>Ortak bildirim yolu: kilit kartı, uyarı kartı, durum çubuğu ya da toast.</summary>
    public void Toast(string msg, BK kind = BK.Info, int ms = 3500)
    {
        SimBildirim?.Invoke(msg, kind);
        // Güncelleme ya da satış kilidi kartı açıksa mesaj o kartın şeridinde gösterilir
        var kilit = updCard.Visible ? (LockCard)updCard : lockCard.Visible ? lockCard : null;
        if (kilit != null)
        {
            kilit.Haber = L.T(msg);
            kilit.HaberK = kind;
            kilit.Invalidate();
            return;
        }
        // Hata/uyarı, kullanıcı girişliyken tüm ekranı kaplayan mesaj kartında gösterilir.
        // Bilgi/başarı ise durum çubuğunda en az 4 sn kalır.
        if (kind == BK.Danger || kind == BK.Warning)
        {
            // Warnings and errors become a full card only when someone is logged in. On the login
            // screen they fall through to the toast.
            if (user != null) { ShowAlert(msg, kind, ms); return; }
            // giriş ekranında kart açılmaz — toast'a düş
        }
        if (kind == BK.Success || kind == BK.Info)
        {
            if (user != null)
            {
                status.Msg = L.T(msg);
                status.MsgColor = kind == BK.Success ? T.Green : T.Accent;
                // Info and success messages stay in the status bar for at least 4 s, even if a
                // shorter time is passed.
                status.MsgEnd = DateTime.Now.AddMilliseconds(Math.Max(ms, 4000));
                status.Invalidate();
                return;
            }
            // giriş ekranında kullanıcı yok — toast'a düş
        }
        toast.Pop(msg, kind, ms);
        // Before the toast has been laid out, its width is estimated as at most 640 scaled pixels
        // and never wider than the view less a 24-pixel margin.
        int w = toast.Width > 0 ? toast.Width : Math.Min(T.P(640), Width - T.P(24));
        toast.Height = toast.PreferredHeight(w);
    }

    // ===================== Çift basma onayı (iptal) — Arm =====================
    void Arm(string key, string msg, Action act, Btn src = null)
    {
        // A second press with the same key runs the action. Disarm runs first, so the action can
        // itself arm a new confirmation without it being cleared.
        if (armKey == key && armAct != null)
        {
            var a = armAct; Disarm(); a();
            return;
        }
        Disarm();
        armKey = key; armAct = act;
        armBtn = src;
        SetDisp(msg, T.Klasik ? "" : "Onay: ENTER  ·  Vazgeç: C / ESC", T.Klasik ? "" : "ENTER");
        OnayModu(true);   // onay modu: ENTER onay, C/ESC vazgeç
        // A confirmation lapses after 10 s. The handler is removed before being added again, so
        // repeated arming never attaches it twice.
        armTimer ??= new System.Windows.Forms.Timer { Interval = 10000 };
        armTimer.Stop();
        armTimer.Tick -= ArmTimeout;
        armTimer.Tick += ArmTimeout;
        armTimer.Start();
    }

    void ArmTimeout(object s, EventArgs e)
    {
        Disarm();
        IdleDisp();
    }

    void Disarm()
    {
        armTimer?.Stop();
        if (armBtn != null) { armBtn.Armed = false; armBtn.Invalidate(); }
        armKey = null; armAct = null;
        armBtn = null;
        OnayModu(false);
    }

    /// <summary>Onay modunda yalnız onay (ENTER) ve vazgeç (C ya da BS) tuşları etkin kalır,
    /// diğer butonlar ve arama kutusu geçici olarak kapatılır.</summary>
    void OnayModu(bool acik)
    {
        keys.TryGetValue("enter", out var enter);
        keys.TryGetValue("clr", out var clr);
        // Klasik görünümde ya da C tuşu görünmüyorsa vazgeç tuşu BS olur
        if (T.Klasik || clr == null || !clr.Visible) keys.TryGetValue("bs", out clr);

        void Gez(System.Windows.Forms.Control kap)
        {
            foreach (System.Windows.Forms.Control c in kap.Controls)
            {
                if (c is Sheet) continue;                  // açık pencerelere dokunma
                if (c is Btn b && b != enter && b != clr && b.Enabled) { b.Enabled = false; onayKapatilan.Add(b); }
                else if (c == searchBox && c.Enabled) { c.Enabled = false; onayKapatilan.Add(c); }
                // Buttons' own children are not searched, and open sheets are skipped along with
                // their contents.
                if (c.HasChildren && c is not Btn) Gez(c);
            }
        }

        if (acik)
        {
            // zaten onay modundaysak kapatılan butonlar yeniden toplanmasın
            if (onayKapatilan.Count > 0) return;
            Gez(this);
            if (enter != null)
            {
                // iptal onayında ENTER tuşu BELGE İPTAL yazar
                enter.ArmText = armKey == "cancel" ? "BELGE\nİPTAL" : null;
                enter.Armed = true; enter.Invalidate();
            }
            if (clr != null)
            {
                // The clear button's original text and size are saved, so they can be restored
                // when confirmation mode ends.
                onayClrMetin = clr.Text; onayClrPx = clr.FontPx;
                clr.Text = "VAZGEÇ"; clr.FontPx = 15;
                clr.Invalidate();
            }
        }
        else
        {
            foreach (var c in onayKapatilan) c.Enabled = true;
            onayKapatilan.Clear();
            if (enter != null) { enter.Armed = false; enter.Invalidate(); }
            if (clr != null && onayClrMetin != null)
            {
                clr.Text = onayClrMetin; clr.FontPx = onayClrPx;
                clr.Invalidate();
                onayClrMetin = null;
            }
        }
    }

    /// <summary>Rakam kilidi (RakamModu): kilitli bir değer girilirken yalnız rakam tuşları etkin kalır,
    /// diğer butonlar ve arama kutusu geçici olarak kapatılır.</summary>
    void RakamModuEsitle()
    {
        bool r = prompt != null && prompt.Kilit;
        // The method does nothing unless the mode actually changes, so repeated calls cannot
        // record the same controls twice.
        if (r == RakamModu) return;
        RakamModu = r;
        if (r)
        {
            var acik = new HashSet<System.Windows.Forms.Control>(keys.Where(k =>
                RakamTuslari.Contains(k.Key)).Select(k => k.Value));

            void Gez(System.Windows.Forms.Control kap)
            {
                foreach (System.Windows.Forms.Control c in kap.Controls)
                {
                    if (c is Sheet) continue;                  // açık pencerelere dokunma
                    // Only controls that were enabled are disabled and recorded, so leaving the
                    // mode does not enable controls that were disabled for other reasons.
                    if (c is Btn b && !acik.Contains(b) && b.Enabled) { b.Enabled = false; rakamKapatilan.Add(b); }
                    else if (c == searchBox && c.Enabled) { c.Enabled = false; rakamKapatilan.Add(c); }
                    if (c.HasChildren && c is not Btn) Gez(c);
                }
            }
            Gez(this);
        }
        else
        {
            foreach (var c in rakamKapatilan) c.Enabled = true;
            rakamKapatilan.Clear();
            // The previous-page button is set from the current page, because restoring its earlier
            // state could leave it enabled on the first page.
            btnPrev.Enabled = page > 0;
        }
    }

    // ===================== Pencere yönetimi — ShowSheet, CloseSheet =====================
    public void ShowSheet(Sheet s)
    {
        // Güncelleme inerken hiçbir pencere açılamaz
        if (guncelIniyor) { try { s.Dispose(); } catch (Exception ex) { Log.Sessiz(ex); } return; }
        // Aynı pencere üst üste binmesin
        foreach (var old in sheets.Where(x => x.GetType() == s.GetType() && x.Title == s.Title && x != s).ToList()) CloseSheet(old);
        s.Host = this;
        sheets.Add(s);
        Controls.Add(s);
        PlaceSheet(s);
        s.BringToFront();
        toast.BringToFront();        // bildirim pencerenin üstünde kalsın
        // The sheet is made visible before PerformLayout, so the layout is measured on a visible
        // control.
        s.Visible = true;            // panoyu önce göster (içerik hesabı görünür panoda sağlıklı)
        s.PerformLayout();           // yeniden boylandıysa içeriği de tazele
        UpdateCover();
        if (alertCard.Visible) alertCard.BringToFront();   // hata kartı her zaman en üstte
    }

    /// <summary>Hata/uyarı kartı — satış alanını kaplayan mesaj kartı, arkası karartılmış belge.
    /// Uyarı en az uyariSn, hata kritikUyariSn saniye gösterilir; hata için süre 0 ise kart
    /// dokunulana kadar kalır.</summary>
    void ShowAlert(string msg, BK kind, int ms)
    {
        var r = new Rectangle(0, TopH, Width, Math.Max(0, Height - TopH - StatusH));
        if (r.Width <= 0 || r.Height <= 0) return;
        msg = L.T(msg ?? "");
        bool kritik = kind == BK.Danger;
        alertCard.Renk = kritik ? T.Red : T.Amber;
        alertCard.Buyuk = "";
        alertCard.Onay = false;
        // "Başlık: metin" biçimindeyse başlık kısmı karta başlık olur
        var baslik = kritik ? "HATA" : "UYARI";
        var st = msg;
        var ko = msg.IndexOf(": ", StringComparison.Ordinal);
        // The text before ": " becomes the title only when it has 1 to 20 characters. For example,
        // "ÖKC: Kağıt yok" gives title ÖKC, later shown as YAZARKASA.
        if (ko > 0 && ko <= 20)
        {
            // The Turkish culture makes i uppercase to İ instead of I.
            baslik = msg[..ko].ToUpper(new System.Globalization.CultureInfo("tr-TR"));
            st = msg[(ko + 2)..];
        }
        var ci = st.IndexOf(". ", StringComparison.Ordinal);
        alertCard.Baslik = baslik;
        alertCard.S1 = ci > 0 ? st[..(ci + 1)] : st;   // nokta dahil bir cümle
        alertCard.S2 = ci > 0 ? st[(ci + 2)..] : "";
        var nl = st.IndexOf('\n');                      // çok satırlı metin
        // A line break wins over the sentence split. The first line becomes S1, and the remaining
        // lines are joined into S2.
        if (nl > 0)
        {
            alertCard.S1 = st[..nl].Trim();
            alertCard.S2 = st[(nl + 1)..].Replace('\n', ' ').Trim();
        }
        if (alertCard.Baslik == "ÖKC") alertCard.Baslik = "YAZARKASA";
        // Kağıt bitince kasiyere ne yapacağı açıkça yazılır
        if (st.StartsWith("Yazıcıda kağıt yok", StringComparison.OrdinalIgnoreCase))
        {
            alertCard.Baslik = "YAZICIDA KAĞIT YOK";
            alertCard.S1 = "Yazarkasada ruloyu değiştirip yazarkasa ekranındaki uyarıya GİRİŞ tuşuna basarak işleme devam etmelisiniz.";
            alertCard.S2 = "Ardından ödemeyi yeniden yapın; sepetteki ürünler korunur.";
        }
        alertCard.S3 = kritik ? "Kapatmak için dokunun · ENTER / ESC" : "";
        alertCard.Haber = "";
        if (paraKart.Visible) { paraTimer.Stop(); paraKart.Visible = false; }   // para üstü kartı açıkken hata/uyarı geldi → para kartı kapansın
        // Kart zaten açıksa arka plan yeniden yakalanmaz
        if (!alertCard.Visible) alertCard.SetBackdrop(Perde(r));
        alertCard.Bounds = r;
        alertCard.Visible = true;
        alertCard.BringToFront();
        alertCard.Invalidate();
        alertTimer.Stop();
        // Güncel ayar anlık okunur
        int kSn = A.XI("kritikUyariSn", 8), uSn = Math.Max(1, A.XI("uyariSn", 5));
        // Danger with ms 0 or kritikUyariSn 0 gives 0, so the timer never starts and the card
        // stays until touched. Example: ms 3000, kritikUyariSn 8 gives 8000 ms; a warning with ms
        // 3000 and uyariSn 5 gives 5000 ms.
        int gizlenme = kritik ? (ms > 0 && kSn > 0 ? Math.Max(ms, kSn * 1000) : 0) : Math.Max(ms, uSn * 1000);
        if (gizlenme > 0) { alertTimer.Interval = gizlenme; alertTimer.Start(); }
        // Hata anında kısa sesli uyarı
        if (kritik) HataSesiCal();
    }

    /// <summary>Sonuç kartı: başarıda mavi, başarısızlıkta kırmızı başlıklı mesaj kartı.</summary>
    public void SonucKart(bool ok, string baslik, string metin, int ms = 0)
    {
        // A successful result is drawn as Info so it gets an auto-hide time, 7000 ms when ms is 0.
        // A failure passes ms as given, and with ms 0 it stays open until touched.
        ShowAlert(metin, ok ? BK.Info : BK.Danger, ok ? (ms > 0 ? ms : 7000) : ms);
        // ShowAlert returns early when the area is empty, so the card stays hidden; the overrides
        // below would otherwise restyle a hidden card.
        if (!alertCard.Visible) return;   // alan çok küçükse kart gösterilmez
        alertCard.Renk = ok ? T.Blue : T.Red;
        alertCard.Baslik = L.T(baslik).ToUpper(new System.Globalization.CultureInfo("tr-TR"));
        metin = L.T(metin ?? "");
        var ci = metin.IndexOf('\n');
        alertCard.S1 = ci > 0 ? metin[..ci].Trim() : metin;
        alertCard.S2 = ci > 0 ? metin[(ci + 1)..].Replace('\n', ' ').Trim() : "";
        alertCard.S3 = "Kapatmak için dokunun · ENTER / ESC";
        alertCard.BringToFront();
        alertCard.Invalidate();
    }

    /// <summary>Kritik hata kartı için kısa sesli uyarı (errSound ayarı açıksa).</summary>
    void HataSesiCal()
    {
        if (!TestMode && A.O("errSound")) HataSesi.Cal();
    }

    /// <summary>Lisans hatırlatması: çevrimiçi lisans mesajı varsa o gösterilir; yoksa InPOS
    /// lisansının bitimine 15 gün ya da daha az kaldıysa uyarı kartı açılır.</summary>
    void LisansHatirlat()
    {
        if (CevrimiciLisans.Etkin && !TestMode)
        {
            var lcevr = CevrimiciLisans.Durum;
            string msg = CevrimiciLisans.GirisMesaji();
            if (msg.Length > 0)
            {
                // Missing online licence or missing sales permission is shown as an error, so the
                // card waits for a touch.
                bool bloke = !lcevr.Var || !lcevr.Satis;   // lisans yok ya da satış izni yok
                BeginInvoke(() => ShowAlert(msg, bloke ? BK.Danger : BK.Info, 0));
                return;
            }
            // A valid online licence skips the device licence check. Without one, the check falls
            // through to the InPOS licence.
            if (lcevr.Var) return;         // bulut lisansı geçerli → InPOS lisansına bakmaya gerek yok
        }
        if (okc is not InposDirectOkc io) return;
        var lis = io.Lisans;
        if (lis == null) return;
        // The remaining days are rounded up, so 0.2 days left counts as 1. A value of 0 or less
        // means expired.
        var kalan = (int)Math.Ceiling((lis.Bitis - DateTime.Now).TotalDays);
        if (kalan > 15) return;
        BeginInvoke(() =>
        {
            // ShowAlert is called with an empty message only to open and position the card. The
            // auto-hide timer is then stopped, so this card stays until touched.
            ShowAlert("", BK.Warning, 0);   // kart + görünürlük
            alertTimer.Stop();
            alertCard.Renk = kalan <= 0 ? T.Red : T.Amber;   // bitti = hata, bitmek üzere = uyarı
            alertCard.Baslik = "OblaLin | İnPOS GMP3";
            alertCard.S1 = kalan <= 0 ? "Yıllık lisans süreniz dolmuştur."
                                      : $"Yıllık Lisans Sürenizin bitmesine {kalan} gün kalmıştır.";
            alertCard.S2 = "Lisansınızı yenilemek için lütfen 0500 000 0000 numarasından iletişime geçiniz.";
            alertCard.S3 = "Kapatmak için dokunun · ENTER / ESC";
            alertCard.Invalidate();
        });
    }

    /// <summary>Müşteri ekranı açıksa para üstü kartı ana ekranda gösterilmez.</summary>
    bool MusteriEkraniAcik => cfg.CustomerDisplay && CustomerDisplay != null && !CustomerDisplay.IsDisposed;

    public void ParaUstuAc(decimal toplam, decimal alinan, decimal ustu)
    {
        if (MusteriEkraniAcik) return;
        var r = new Rectangle(0, TopH, Width, Math.Max(0, Height - TopH - StatusH));
        // No card is shown when there is no change to give, for example when the exact amount was
        // paid.
        if (r.Width <= 0 || r.Height <= 0 || ustu <= 0) return;   // gösterilecek bir şey yok
        paraKart.Toplam = toplam; paraKart.Alinan = alinan; paraKart.Ustu = ustu; paraKart.Durum = 0;
        if (!paraKart.Visible) paraKart.SetBackdrop(Perde(r));
        paraKart.Bounds = r;
        paraKart.Visible = true;
        paraKart.BringToFront();
        paraKart.Invalidate();
        paraTimer.Stop();
    }

    void ParaUstuTamam()   // kasiyer para üstünü verdi → kapanış geri sayımı başlar
    {
        if (!paraKart.Visible) return;
        paraKart.Durum = 1;
        paraKart.Invalidate();
        paraTimer.Stop();
        // The closing countdown is read from settings and is at least 1 s. The default is 8 s.
        paraTimer.Interval = Math.Max(1, A.XI("paraKartSn", 8)) * 1000;
        paraTimer.Start();
    }

    void ParaKapat()
    {
        paraTimer.Stop();
        if (!paraKart.Visible) return;
        paraKart.Visible = false;
        Invalidate(true);
        FocusSearch();
    }

    void HideAlert()
    {
        alertTimer.Stop();
        if (!alertCard.Visible) return;
        alertCard.Visible = false;
        Invalidate(true);
        FocusSearch();
    }

    /// <summary>Kartların arka planı: ekranın verilen alanının karartılmış görüntüsü.</summary>
    Bitmap Perde(Rectangle alan)
    {
        try
        {
            // The size is held to at least 1×1 pixel, because a Bitmap of zero size throws. Any
            // failure returns null and the card has no backdrop.
            using var tam = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            DrawToBitmap(tam, new Rectangle(0, 0, tam.Width, tam.Height));
            var kart = new Bitmap(alan.Width, alan.Height);
            using var g = Graphics.FromImage(kart);
            g.DrawImage(tam, new Rectangle(0, 0, alan.Width, alan.Height), alan, GraphicsUnit.Pixel);
            // An alpha of 170 out of 255 darkens the captured screen about two thirds, using a
            // dark tint in the dark theme and a light tint otherwise.
            using var koyu = new SolidBrush(T.Dark ? Color.FromArgb(170, 3, 6, 12) : Color.FromArgb(170, 241, 245, 249));
            g.FillRectangle(koyu, 0, 0, alan.Width, alan.Height);
            return kart;
        }
        catch { return null; }
    }

    /// <summary>Güncelleme kartı — satışı kilitler, ilerleme çubuğuyla gösterilir.</summary>
    void ShowUpdateCard(string ne)
    {
        // The lock is set before the size check, so sales stay locked even when the card can't be
        // drawn. Only HideUpdateCard clears the lock.
        UpdateLock = true;
        var r = new Rectangle(0, TopH, Width, Math.Max(0, Height - TopH - StatusH));
        if (r.Width <= 0 || r.Height <= 0) return;
        updCard.Baslik = "GÜNCELLEME";
        updCard.Renk = T.Accent;
        updCard.Bar = true; updCard.Oran = -1; updCard.BarMetin = "Hazırlanıyor…";
        updCard.Haber = "";
        updCard.S1 = ne;
        updCard.S2 = "Satış kısa süreliğine bekletildi — bitince kendiliğinden devam eder.";
        updCard.S3 = "";
        // The card is hidden during the capture so an older card does not appear in the new
        // backdrop.
        updCard.Visible = false;                       // perde yakalanırken eski kart görünmesin
        updCard.SetBackdrop(Perde(r));
        updCard.Bounds = r;
        updCard.Visible = true;
        updCard.BringToFront();
        updCard.Invalidate();
    }

    /// <summary>Toplu işlem: iş arka planda çalışırken satış bekletilir ve kartta ilerleme gösterilir;
    /// bitince kart kapanır, sonuç bildirilir.</summary>
    internal void TopluIslem(string baslik, string ne, Func<Action<int, int>, string> is_, Action bitince = null)
    {
        CloseAllSheets();
        ShowUpdateCard(ne);
        updCard.Baslik = baslik;
        updCard.Renk = T.Red;
        updCard.S2 = "Satış bekletildi — işlem bitince kendiliğinden devam eder.";
        updCard.Invalidate();
        Task.Run(() =>
        {
            string sonuc; bool ok;
            try
            {
                sonuc = is_((n0, t0) => UI(() =>
                {
                    if (!updCard.Visible) return;      // kart kapandıysa ilerleme çizilmez
                    // An unknown total gives -1, which shows an indeterminate bar. The percentage
                    // uses long, so n0 times 100 cannot overflow int.
                    updCard.Oran = t0 > 0 ? (float)n0 / t0 : -1;
                    updCard.BarMetin = $"{n0:N0} / {t0:N0} kayıt  ·  %{(t0 > 0 ? n0 * 100L / t0 : 0L)}";
                    updCard.Invalidate();
                }));
                ok = true;
            }
            catch (Exception ex) { sonuc = ne + " yapılamadı: " + ex.Message; ok = false; Log.Write("TOPLU İŞLEM: " + ex); }
            UI(() =>
            {
                HideUpdateCard();
                // A failing completion callback is only logged, so it can't stop the result from
                // being shown.
                try { bitince?.Invoke(); } catch (Exception ex) { Log.Sessiz(ex); }
                Toast(sonuc, ok ? BK.Success : BK.Danger, 8000);
            });
        });
    }

    void HideUpdateCard()
    {
        UpdateLock = false;
        if (updCard.Visible) { updCard.Visible = false; Invalidate(true); }
        FocusSearch();
    }
}
