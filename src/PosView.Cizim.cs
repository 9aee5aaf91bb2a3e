/*
 * Lays out and refreshes the point-of-sale screen: the product tile grid, function keys, customer
 * display, status bar and fiscal device button. Tick is the periodic driver. It expires temporary
 * display texts and schedules the e-document, database, fiscal-device and OrionPoll checks, then
 * calls RenderTop. Background work runs through Task.Run and comes back through UI, which posts to
 * the control's thread when needed. SetDisp stores the texts and expiry that RenderDisp and Tick
 * read, and OkcWatchdog fills arb and okcDown, which RenderStatus, RenderOkcButton and SalesLocked
 * read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using OblaLin.Okc;

namespace OblaLin;

public partial class PosView : Control
{
    void RenderGrid()
    {
        // Nothing is laid out until the product area has a width.
        if (rProd.Width <= 0) return;
        // With no group chosen, the first group that is neither "." nor blank is taken, or "" if
        // none exists.
        if (group.Length == 0)
            group = A.Groups.FirstOrDefault(g => g != "." && !string.IsNullOrWhiteSpace(g)) ?? "";
        int gap = T.Klasik ? T.P(3) : T.P(10);
        // Classic mode reserves KlasikGrupW plus a scaled 4 on the left and KlasikAskiW plus 4 on
        // the right. The other mode starts the grid below a header, a pill block (PM(40,40) while
        // pillBlokH is 0) and spacing.
        int gx = T.Klasik ? rProd.X + KlasikGrupW + T.P(4) : rProd.X;
        int gw = rProd.Right - gx - (T.Klasik ? KlasikAskiW + T.P(4) : 0);
        int gy = T.Klasik ? rProd.Y : rProd.Y + T.PM(50, 42) + T.P(10) + (pillBlokH > 0 ? pillBlokH : T.PM(40, 40)) + T.P(12);
        int gh = rProd.Bottom - gy;
        int maxW = T.P(T.Klasik ? 125 : 150), maxH = T.P(T.Klasik ? 64 : 98);
        // If T.P returns its input: gw=800, gap=10, maxW=150 gives (810)/(160)=5 columns, and
        // tw=(800-40)/5=152. Tiles stretch to fill the width and are not held at maxW.
        int cols = Math.Max(1, (gw + gap) / (maxW + gap));
        int rows = Math.Max(1, (gh + gap) / (maxH + gap));
        int tw = (gw - gap * (cols - 1)) / cols;
        int th = (gh - gap * (rows - 1)) / rows;
        // The height cap keeps a small number of rows from producing very tall tiles.
        if (th > T.P(130)) th = T.P(130);
        if (T.Klasik)
        {
            // The bottom row goes to KlasikKisayolYerlestir and is then removed from the product
            // rows. Because rows stays at least 1, a single-row grid places the shortcut strip
            // over the same area as the tiles.
            KlasikKisayolYerlestir(gx, gy + (rows - 1) * (th + gap), cols * tw + gap * (cols - 1), th, gap);
            KlasikAskiYerlestir(rProd.Right - KlasikAskiW, rProd.Y, KlasikAskiW, rProd.Height);
            rows = Math.Max(1, rows - 1);
        }
        int per = cols * rows;

        List<Product> page_;
        int pages;
        // Shortcut mode applies when there is no search text and a group is set. Tiles then come
        // from KisayolYerleri ordered by slot key, not from GridProducts.
        bool dolu = search.Length == 0 && group.Length > 0;
        List<int> slots = null;

        if (dolu)
        {
            var sirali = KisayolYerleri().OrderBy(k => k.Key).ToList();
            int n = sirali.Count;
            int max = n > 0 ? sirali[n - 1].Key : -1;
            // n/per+1 pages always leave room after the last shortcut. For n=10 and per=10 there
            // are 2 pages, and the second is entirely empty slots.
            pages = n / per + 1;
            page = Math.Clamp(page, 0, pages - 1);
            page_ = Enumerable.Range(page * per, per).Select(i => i < n ? sirali[i].Value : null).ToList();
            // Filled tiles are packed in key order. Empty positions get slot numbers that continue
            // past the highest key: keys {0,3,7} with per=6 give slots 0,3,7,8,9,10.
            slots = Enumerable.Range(page * per, per).Select(i => i < n ? sirali[i].Key : max + 1 + (i - n)).ToList();
        }
        else
        {
            var all = GridProducts();
            // Ceiling division with a minimum of one page, so an empty list still shows "1 / 1".
            // The clamp below pulls page back after the list shrinks.
            pages = Math.Max(1, (all.Count + per - 1) / per);
            page = Math.Clamp(page, 0, pages - 1);
            page_ = all.Skip(page * per).Take(per).ToList();
        }

        // The tile pool only grows. Surplus tiles are hidden by the loop below rather than
        // removed, so each tile's handlers are attached exactly once.
        while (tiles.Count < per)
        {
            var t = new Btn("", BK.Tile) { Align = ContentAlignment.TopLeft, FontPx = 14.5f, SubPx = 16.5f, Radius = 12 };
            var cap = t;
            t.Click += (s, e) =>
            {
                var kod = searchBox.Box.Text.Trim();
                // aramaDokunus is true only while TileClick runs for a tile whose product matches
                // the typed search. The finally block resets it even if TileClick throws.
                if (kod.Length > 0 && cap.Data is Product cp && AramaEslesir(cp, kod)) aramaDokunus = true;
                try { Guard(() => TileClick(cap)); } finally { aramaDokunus = false; }
            };
            t.MouseUp += (s, e) =>
            {
                // The right-click shortcut action is offered only with a logged-in user or in test
                // mode.
                if (e.Button == MouseButtons.Right && (user != null || TestMode))
                    Guard(() => KisayolSagTik(cap));
            };
            tiles.Add(t); Controls.Add(t);
        }
        for (int i = 0; i < tiles.Count; i++)
        {
            var t = tiles[i];
            // Tiles beyond this page's entries, or all tiles while coverRight is set, are hidden.
            if (i >= page_.Count || coverRight) { t.Visible = false; continue; }
            var p = page_[i];
            // In shortcut mode, Tag carries the slot number so handlers know which slot was
            // touched.
            t.Tag = dolu ? slots[i] : null;
            // An empty shortcut slot is cleared of all product visuals but stays visible and
            // positioned.
            if (p == null)
            {
                t.Data = null; t.Text = ""; t.Sub = ""; t.Corner = "";
                t.Photo = null; t.Tint = Color.Empty; t.AccentBar = Color.Empty;
                t.Radius = T.Klasik ? 0 : 12;
                // Tile i sits in column i % cols and row i / cols.
                t.SetBounds(gx + i % cols * (tw + gap), gy + i / cols * (th + gap), tw, th);
                t.Visible = true; t.Invalidate();
                continue;
            }
            t.Data = p;
            t.Text = p.Name;
            t.Sub = T.Money(PriceOf(p)) + (p.Unit == "KG" ? " /kg" : "");
            // Corner shows the stock quantity, prefixed with "!stok " at zero or below, and stays
            // empty when Stock holds no decimal.
            t.Corner = p.Stock is decimal st ? (st <= 0 ? "!stok " : "") + Fmt.Q(st, p.Unit) : "";
            {
                int gi = A.Groups.IndexOf(p.Group);
                t.AccentBar = Color.Empty;
                // TileImage defaults to "KAPLA", and "YOK" disables photos. The product colour
                // becomes the tile tint only without a photo. With a photo it becomes the accent
                // bar, falling back to the group colour by the product's index in A.Groups (-1
                // when absent).
                var mod = (cfg.TileImage ?? "KAPLA").ToUpperInvariant();
                t.PhotoMode = mod;
                t.Photo = mod == "YOK" ? null : ImageCache.Get(p, cfg);
                var zemin = string.IsNullOrEmpty(p.Color) ? Color.Empty : T.C(p.Color);
                t.Tint = t.Photo == null ? zemin : Color.Empty;
                if (t.Photo != null) t.AccentBar = zemin.IsEmpty ? GroupColor(gi) : zemin;
            }
            // Style is set on both branches because pooled tiles are reused when the mode changes.
            // Classic Sub is a bare N2 number without currency or " /kg".
            if (T.Klasik)
            {
                t.Radius = 0; t.Align = ContentAlignment.MiddleCenter; t.FontPx = 12.5f; t.SubPx = 13;
                t.Sub = PriceOf(p).ToString("N2", Fmt.Tr);
            }
            else { t.Radius = 12; t.Align = ContentAlignment.TopLeft; t.FontPx = 14.5f; t.SubPx = 16.5f; }
            t.SetBounds(gx + i % cols * (tw + gap), gy + i / cols * (th + gap), tw, th);
            t.Visible = true;
            t.Invalidate();
        }

        // The label is 1-based: page 0 of 3 shows "1 / 3".
        pageLbl.Text = $"{page + 1} / {pages}";
        btnPrev.Enabled = page > 0; btnNext.Enabled = page < pages - 1;
        // In RakamModu the paging buttons are turned off and recorded in rakamKapatilan, each
        // button only once.
        if (RakamModu)
            foreach (var b in new[] { btnPrev, btnNext })
                if (b.Enabled) { b.Enabled = false; if (!rakamKapatilan.Contains(b)) rakamKapatilan.Add(b); }
        pageLbl.Invalidate();
        // Newly added tiles join Controls above earlier ones, so sheets, toast and cards are
        // raised again afterwards. The alert card comes last and ends up on top.
        foreach (var k in sheets) k.BringToFront();
        toast.BringToFront();
        if (updCard.Visible) updCard.BringToFront();
        if (alertCard.Visible) alertCard.BringToFront();
    }

    void RenderKeys()
    {
        foreach (var b in funcs.Values)
        {
            // Keys disabled by a pending confirmation (armKey set) or by RakamModu keep their
            // state. All other keys are enabled only with a user or in test mode.
            if (armKey != null && onayKapatilan.Contains(b)) continue;
            if (RakamModu && rakamKapatilan.Contains(b)) continue;
            b.Enabled = user != null || TestMode;
            b.Invalidate();
        }
    }

    internal static bool GeciciYazi(string ust, string sol)
        => GeciciUst.Any(x => (ust ?? "").StartsWith(x, StringComparison.Ordinal)) || GeciciSol.Contains(sol ?? "");
    void SetDisp(string top, string left = "", string value = "")
    {
        dTop = top ?? "";
        dLeft = left ?? "";
        dValue = value ?? "";
        // Temporary texts expire two seconds later for Tick to clear, and all others never expire.
        iptalDispBitis = GeciciYazi(dTop, dLeft) ? DateTime.Now.AddSeconds(2) : DateTime.MaxValue;
        RenderDisp();
    }
    void IdleDisp() => SetDisp(A.Msg1, A.Msg2, "");
    void RenderDisp()
    {
        RakamModuEsitle();
        display.ScaleOn = ScaleOn;
        if (scale != null) { display.ScaleKg = scale.Kg; display.ScaleOk = scale.Ok; display.ScaleStable = scale.Stable; }
        display.ElleKg = null;
        // During unmasked weight entry, the buffer is normalised from comma to dot and parsed with
        // invariant culture, then shown with three decimals. An empty buffer shows "0.000", and
        // unparsable input is shown as typed.
        if (prompt != null && prompt.Title.StartsWith(L.T("Ağırlık (kg)")) && !prompt.Mask)
        {
            var ham = buf.Replace(',', '.');
            display.ElleKg = ham.Length == 0 ? "0.000" :
                decimal.TryParse(ham, NumberStyles.Any, Fmt.Inv, out decimal dk) ? Fmt.F3(dk) : ham;
        }
        if (prompt != null)
        {
            display.Prompting = true;
            display.TopText = prompt.Title;
            display.LeftText = "";
            // Masked prompts show one bullet per character. Otherwise an empty buffer shows "_",
            // and dots are shown as commas.
            display.Value = prompt.Mask ? new string('•', buf.Length) : (buf.Length > 0 ? buf.Replace('.', ',') : "_");
        }
        else
        {
            display.Prompting = false;
            display.TopText = dTop;
            if (buf.Length > 0)
            {
                // While digits are typed outside a prompt, a pending quantity appears on the left
                // as "qty ×".
                display.LeftText = pendQty != null ? Fmt.Q(pendQty.Value, "KG") + " ×" : "";
                display.Value = buf.Replace('.', ',');
            }
            else
            {
                display.LeftText = dLeft;
                display.Value = dValue;
            }
        }
        display.Invalidate();
        KlasikMesajSure();
        RenderKlasikEkran();
    }

    public void Tick()
    {
        if (Tanitim.Hata.Length > 0)
        {
            var m = Tanitim.Hata;
            Tanitim.Hata = "";
            this.Toast(m, BK.Danger, 0);
        }
        TusSesi.Seviye = A.XV("sesSeviye") switch { "DÜŞÜK" => 0.45f, "YÜKSEK" => 1.35f, _ => 1f };
        // Everything in this block runs at most once per 60 seconds.
        if (DateTime.Now > ebSonKontrol.AddSeconds(60))
        {
            ebSonKontrol = DateTime.Now;
            if (A.XV("entOtomatik") != "0")
            {
                // Previously failed documents are included only when 30 minutes have passed since
                // the last such full run.
                bool tam = DateTime.Now - ebSonHatali > TimeSpan.FromMinutes(30);
                if (tam) ebSonHatali = DateTime.Now;
                EBelgeArkaPlan(satistan: false, hatalilarDahil: tam);
            }
            // The GIB status query runs at most every five minutes. A is captured first so the
            // background task keeps the instance from scheduling time, and the card is shown only
            // through UI.
            if (!TestMode && EBelge.Aktif(A) && user != null && DateTime.Now - ebSonGib > TimeSpan.FromMinutes(5))
            {
                ebSonGib = DateTime.Now;
                var ra = A;
                Task.Run(() =>
                {
                    var bekleyen = EBelge.DurumuBekleyenler(ra, 3);
                    if (bekleyen.Count == 0) return;
                    var (_, _, _, gib) = EBelge.DurumSorgula(ra, bekleyen);
                    if (gib.Count > 0) UI(() => GibSorunKart(gib));
                });
            }
            if (!TestMode && EBelge.Aktif(A) && user != null && DateTime.Now - EBelge.KontorTs > TimeSpan.FromMinutes(30))
            {
                var ra2 = A;
                // The balance refresh runs in the background. Its warning is decided on the UI
                // thread and is shown at most once per day through kontorUyariGunu.
                Task.Run(() => { EBelge.KontorYenile(ra2); UI(() => {
                    if (kontorUyariGunu == DateTime.Today) return;
                    if (EBelge.KontorBitti) { kontorUyariGunu = DateTime.Today; KontorBittiUyar(); return; }
                    if (EBelge.KontorKalan is int k && k <= EBelge.KontorAzSiniri) { kontorUyariGunu = DateTime.Today; this.Toast($"e-Belge kontörünüz azaldı: {k:N0} kontör kaldı.", BK.Warning, 8000); }
                }); });
            }
        }
        if (DateTime.Now > iptalDispBitis)
        {
            iptalDispBitis = DateTime.MaxValue;
            // An expired temporary text reverts to the idle message only when nothing is in
            // progress and the shown text is still temporary, so a newer message is not wiped.
            if (cur == null && done == null && prompt == null && armKey == null && buf.Length == 0
                && pendQty == null && pendPrice == null && pendVoid == null && aktifMasa == null && GeciciYazi(dTop, dLeft))
                IdleDisp();
        }
        // The post-sale thank-you or change text returns to idle once its time passes, unless a
        // new sale or input has started.
        if (DateTime.Now > sonSatisBitis)
        {
            sonSatisBitis = DateTime.MaxValue;
            if (cur == null && prompt == null && buf.Length == 0
                && (dTop == "Teşekkür ederiz" || dTop == "Para üstü"))
                IdleDisp();
        }
        if (!TestMode)
        {
            if ((DateTime.Now - dbChecked).TotalSeconds >= 20)
            {
                dbChecked = DateTime.Now;
                // A database open is tried every 20 seconds. The connection is disposed at once,
                // and only the outcome is stored in dbOnline.
                Task.Run(() => { bool on; try { using (Db.Open()) on = true; } catch { on = false; } dbOnline = on; });
            }
        }
        OkcWatchdog();
        // The automatic Orion poll runs every 10 seconds at most and never while a poll is already
        // busy.
        if (!TestMode && A.XB("orionAuto") && !orionBusy && (DateTime.Now - orionChecked).TotalSeconds >= 10)
        {
            orionChecked = DateTime.Now;
            OrionPoll(false);
        }
        RenderTop();
    }

    void RenderStatus()
    {
        status.DbOnline = dbOnline;
        string model = InposMode ? (string.IsNullOrWhiteSpace(cfg.OkcModel) ? "İnPOS" : cfg.OkcModel) : "ÖKC Simülatör";
        string sicil = InposMode ? cfg.OkcSicil : "SIM000000001";
        status.OkcInfo = model + (string.IsNullOrWhiteSpace(sicil) ? "" : "  |  " + sicil.Trim().ToUpperInvariant());
        // Precedence runs from a forced state, to the connecting flag, to arb's report in Inpos
        // mode, to okc.IsConnected. The levels are 0 failed, 1 connecting and 2 connected.
        status.OkcLevel = okcForced is OkcState zorla
            ? (zorla == OkcState.Connecting ? 1 : zorla == OkcState.Fail ? 0 : 2)
            : okcConnecting ? 1
            : InposMode && arb != null
                ? (arb.bagli ? 2 : arb.baglaniyor || arb.esleme ? 1 : 0)
                : okc?.IsConnected == true ? 2 : 0;
        status.OkcState = status.OkcLevel switch { 1 => "KASAYA BAĞLANIYOR", 2 => "KASA BAĞLI", _ => "BAĞLANTI YOK!" };
        status.Cashier = (user?.Name ?? "-") + (serviceMode ? "  ·  SERVİS MODU" + (servisKim.Length > 0 ? " (" + servisKim + ")" : "") : "");
        status.Version = "2.1";
        status.Invalidate();
    }

    public bool SalesLocked =>
        LockForced || UpdateLock || (InposMode && (okcDown || okcConnecting)) || (Tanitim.Acik && okcDown);

    void LockToast()
    {
        if (lockCard.Visible) return;
        // Repeated lock toasts are throttled to one per 2.5 seconds and suppressed while the lock
        // card is shown.
        if ((DateTime.Now - lockToastTs).TotalSeconds < 2.5) return;
        lockToastTs = DateTime.Now;
        this.Toast("Kasa bağlantısı yok — satış durduruldu. Bağlantı kurulunca kendiliğinden devam eder.", BK.Warning, 2500);
    }

    void OkcWatchdog()
    {
        // In demo mode okcDown simply mirrors the simulator's closed flag, and no device is
        // queried.
        if (Tanitim.Acik)
        {
            if (okcDown != SimulatorOkc.Kapali)
            {
                SetOkcDown(SimulatorOkc.Kapali);
                RenderTop();
            }
            return;
        }
        // Polling is skipped while a fiscal receipt is open or a reconnect or earlier query is
        // running, and otherwise runs every six seconds. okcWatchBusy is set before the task
        // starts so overlapping ticks cannot start a second query.
        if (!InposMode || closing || okcConnecting || okcWatchBusy) return;
        if (cur?.OkcOpen == true) return;
        if ((DateTime.Now - okcWatch).TotalSeconds < 6) return;
        okcWatch = DateTime.Now;
        okcWatchBusy = true;
        var io = okc as InposOkc;
        Task.Run(() =>
        {
            var r = io?.Komut("DURUM", 4000);
            UI(() =>
            {
                okcWatchBusy = false;
                if (r == null)
                {
                    arb = null;
                    // Two consecutive failed queries are needed before the device is marked down.
                    // An automatic reconnect follows at most once per minute.
                    if (++okcFail >= 2)
                    {
                        SetOkcDown(true);
                        if ((DateTime.Now - okcAutoFix).TotalSeconds > 60)
                        { okcAutoFix = DateTime.Now; OkcReconnect(false, false); }
                    }
                }
                else
                {
                    okcFail = 0;
                    arb = r;
                    var s = r.sicil;
                    // A 12-character sicil reported by the device replaces a differing saved one.
                    // A save failure is only logged.
                    if (s != null && s.Length == 12 && !string.Equals(cfg.OkcSicil, s, StringComparison.OrdinalIgnoreCase))
                    { cfg.OkcSicil = s; try { cfg.Save(); } catch (Exception ex) { Log.Sessiz(ex); } }
                    SetOkcDown(!r.bagli);
                    // A licensed direct connection that is neither connected, connecting nor
                    // pairing is reconnected at most every 20 seconds.
                    if (!r.bagli && !r.baglaniyor && !r.esleme && r.lisans && okc is InposDirectOkc)
                    {
                        if ((DateTime.Now - okcAutoFix).TotalSeconds > 20)
                        {
                            okcAutoFix = DateTime.Now;
                            OkcReconnect(false, false);
                        }
                    }
                }
                RenderTop();
            });
        });
    }
    void SetOkcDown(bool v)
    {
        // Only real transitions act. Going down clears the search box and may play a sound. Coming
        // back shows a result card if a manual connect began within 90 seconds, and a toast
        // otherwise.
        if (okcDown == v) return;
        okcDown = v;
        lockDismissed = false;
        if (v)
        {
            searchBox.Box.Text = "";
            if (!TestMode && user != null && A.O("okcDownSound")) HataSesi.Cal();
        }
        else if (user != null)
        {
            if (!TestMode && DateTime.Now - ElleBaglanTs < TimeSpan.FromSeconds(90))
            {
                ElleBaglanTs = DateTime.MinValue;
                SonucKart(true, "Bağlantı sağlandı",
                    "Yazarkasa bağlandı; satışa devam edebilirsiniz.", 6000);
            }
            else
                this.Toast("Kasa bağlandı — satışa devam edebilirsiniz.", BK.Success, 4000);
            FocusSearch();
        }
        RenderTop();
        PlaceLockCard();
    }

    List<(string Ad, string Deger, int Durum)> EBelgeSatirlari()
    {
        string sinif = CevrimiciLisans.EbelgeIzin(A.XV("ebLisans"));
        // An empty sinif means the licence is granted ("Var", status 3). Otherwise the reason is
        // appended when a licence value exists, with status 2.
        string entLisans = sinif.Length == 0 ? "Var" : "Yok" + (string.IsNullOrWhiteSpace(A.XV("ebLisans")) ? "" : " · " + sinif);
        string entAd = A.XV("integrator") is "" or "YOK" ? "Seçilmedi" : Fmt.Up(A.XV("integrator"));
        var (kontorMetin, kontorDurum) = EBelge.KontorMetni(A);
        return new() {
            ("e-Belge Lisansı", entLisans, sinif.Length == 0 ? 3 : 2),
            ("e-Belge Entegratör", entAd, 0),
            ("e-Belge Kontör", kontorMetin, kontorDurum) };
    }

    void KontorBittiUyar()
    {
        this.Toast("e-Belge kontörünüz bitmiştir!\nFaturalar Hızlı Bilişim'e gönderilemiyor. Kontör alınınca bekleyen faturalar kendiliğinden gönderilir.", BK.Danger, 0);
        HataSesiCal();
    }

    bool InposMode => (cfg.OkcType == "INPOS" || cfg.OkcType == "ARABIRIM") && !TestMode;

    void RenderOkcButton()
    {
        // Without a forced or connecting state, a connected device counts as real only in Inpos
        // mode or for the Hugin or Token types, and otherwise as the simulator.
        var state = okcForced ?? (okcConnecting ? OkcState.Connecting :
            okc?.IsConnected == true ? (InposMode || okc is HuginOkc || okc is TokenOkc ? OkcState.Ok : OkcState.Sim) :
            OkcState.Fail);
        string addr = cfg.ArabirimIp + " : " + cfg.ArabirimPort;
        // When the interface report is available it decides the button text, covering in turn
        // connected, pairing, connecting, unlicensed and disconnected.
        if (okcForced == null && !okcConnecting && InposMode && arb != null)
        {
            if (arb.bagli)
                btnOkc.Set(OkcState.Ok, "Kasa bağlı", (string.IsNullOrWhiteSpace(cfg.OkcSicil) ? cfg.OkcModel : "Sicil: " + cfg.OkcSicil) + (arb.lisans && okc is InposDirectOkc ? "  ·  " + arb.lisansGun + " Gün" : ""));
            else if (arb.esleme)
                btnOkc.Set(OkcState.Connecting, "Eşleştirme sürüyor", arb.esKalan > 0 ? arb.esKalan + " sn · kasada GİRİŞ'e basın" : "kasada GİRİŞ'e basın");
            else if (arb.baglaniyor)
                btnOkc.Set(OkcState.Connecting, string.IsNullOrEmpty(arb.baslik) ? "Bağlantı sağlanıyor…" : arb.baslik, arb.mesaj ?? "");
            else if (!arb.lisans)
                btnOkc.Set(OkcState.Fail, "Arabirim lisansı yok", "Dokunun: kasa paneli");
            else
                btnOkc.Set(OkcState.Fail, arb.kesik ? "Bağlantı kesildi" : "Bağlantı yok", "Dokunun: kasa paneli");
            return;
        }
        switch (state)
        {
            // The attempt number is shown as at least 1, so "Deneme 1/3" appears before any
            // attempt is counted.
            case OkcState.Connecting: btnOkc.Set(state, "Bağlantı sağlanıyor…", $"Deneme {Math.Max(1, okcAttempt)}/3 · {addr}"); break;
            case OkcState.Ok: btnOkc.Set(state, "Kasa bağlı", string.IsNullOrWhiteSpace(cfg.OkcSicil) ? cfg.OkcModel : "Sicil: " + cfg.OkcSicil); break;
            case OkcState.Sim: btnOkc.Set(state, "Kasa · simülatör", "deneme modu"); break;
            default: btnOkc.Set(state, "Bağlantı yok", "Dokunun: yeniden bağlan"); break;
        }
    }

    void UI(Action a)
    {
        // Actions arriving after disposal are dropped. Off-thread calls are queued with
        // BeginInvoke, and calls without a handle run inline on the calling thread.
        if (IsDisposed) return;
        if (IsHandleCreated && InvokeRequired) BeginInvoke(a);
        else a();
    }
}
