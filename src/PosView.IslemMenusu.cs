/*
 * Implements menu actions of the point-of-sale view: transferring loyalty points, printing a gift
 * exchange card, opening the cash drawer, launching external programs, rounding the basket down,
 * leaving or restarting the program, locking the keypad, and list sheets for reports, stock
 * counting, documents and products. Most actions either open a sheet whose callback does the work,
 * or run inside Perm so that authorization comes first. They share the current basket cur, the
 * last completed document done, the logged-in user, the loaded products list and the fiscal device
 * okc. Several actions refuse to run while HasOpenDoc is true.
 */
using System.IO.Ports;
using System.Text.Json;
using OblaLin.Okc;
using Microsoft.Data.SqlClient;

namespace OblaLin;

public partial class PosView : Control
{
    /// <summary>İki müşteri arasında puan aktarır.</summary>
    private void PointTransfer()
    {
        // The validation callback captures cs, so the points checked at submit are those loaded
        // when the sheet opened, not re-read.
        var cs = Repo.Customers();
        // The two selects default to the first and second customer, which needs at least two
        // entries in the list.
        if (cs.Count < 2) { Toast("En az iki müşteri gerekli.", BK.Info, 3500); return; }
        var opts = cs.Select(c => (c.Id.ToString(), $"{c.Code} - {c.Name} ({T.Num(c.Points)} puan)")).ToList();
        ShowSheet(new FormSheet("Puan Transferi", new List<Fld>
        {
            new Fld { Key = "f", Label = "Gönderen", Type = FT.Select, Opts = opts, Value = opts[0].Item1 },
            new Fld { Key = "t", Label = "Alan", Type = FT.Select, Opts = opts, Value = opts[1].Item1 },
            new Fld { Key = "a", Label = "Puan", Type = FT.Num }
        }, v =>
        {
            // A non-null return is the error text shown to the user; null marks success.
            if (v["f"] == v["t"]) return "Farklı iki müşteri seçin";
            var from = cs.First(c => c.Id.ToString() == v["f"]);
            // The amount must be positive and no larger than the sender's points. For example,
            // with 150 points, 200 is rejected and 150 is accepted.
            if (!Fmt.TryNum(v["a"], out var amt) || amt <= 0 || amt > from.Points) return "Geçersiz puan";
            // The sender is debited by passing a negative amount to the same AddPoints call that
            // credits the receiver.
            Repo.AddPoints(int.Parse(v["f"]), -amt);
            Repo.AddPoints(int.Parse(v["t"]), amt);
            Toast("Puan aktarıldı.", BK.Success, 3500);
            return null;
        }, "Aktar"));
    }

    // ===================== MENÜ: LİSTELER / KART =====================

    /// <summary>Hediye değişim kartı: son belgenin ürün satırları ve değişim notu.</summary>
    private void ExchangeCard()
    {
        // Uses the document just completed if there is one, otherwise the latest stored document
        // of this register.
        var d = done ?? Repo.LastDoc(Kasa);
        if (d == null) { Toast("Belge yok.", BK.Info, 3500); return; }
        var line = new string('=', Fmt.W);
        // Only the names of live entries are listed, with no prices, and A.ChangeNote closes the
        // card.
        var body = $"{Fmt.Center(A.Unvan)}\n{line}\n{Fmt.Center("HEDİYE DEĞİŞİM KARTI")}\n{line}\n"
            + $"Belge No: {Fmt.No6(d.No)}   {Fmt.D(d.Ts)}\n{Fmt.Line}\n"
            + string.Join("\n", d.Rc.Live.Select(e => e.Name)) + $"\n{Fmt.Line}\n" + A.ChangeNote;
        ShowSheet(new TextSheet("Hediye Değişim Kartı", body));
    }

    // ===================== MENÜ: ÇEVRE BİRİMLERİ / PROGRAMLAR =====================

    private void Drawer()
    {
        // Runs only after Perm grants code 28. A failed open returns before AddMove, so no cash
        // move is recorded for it.
        Perm(28, () =>
        {
            var err = CekmeceAc();
            if (err != null) { Toast(err, BK.Warning, 6000); return; }
            if (A.O("cekmeceSes")) KasaSesi.Cal();
            // A successful open is logged as a "ÇEKMECE" cash move under the cashier's name, or an
            // empty name if nobody is logged in.
            Repo.AddMove(Kasa, new CashMove { Type = "ÇEKMECE", Note = "Çekmece açıldı", Cashier = user?.Name ?? "" });
            Toast("Çekmece açıldı.", BK.Success, 2000);
        });
    }

    /// <summary>Çekmece aç komutunu seçili hatta gönderir; null = başarılı, değilse
    /// kullanıcıya gösterilecek neden. Fiş hattı "YOK" değilse ham ESC p gönderilir,
    /// başarısızsa ÖKC denenir; "YOK" ise ÖKC'nin kendi hattı kullanılır.</summary>
    private string? CekmeceAc()
    {
        // The prnFis setting picks the route. "KASA" becomes a null target for HamYazici.Gonder,
        // "YOK" skips the raw path, and any other value is passed on as the target itself.
        var prn = A.XV("prnFis");
        if (!string.Equals(prn, "YOK", StringComparison.OrdinalIgnoreCase))
        {
            var target = string.Equals(prn, "KASA", StringComparison.OrdinalIgnoreCase) ? null : prn;
            // The five raw bytes are sent unchanged; a null return means they were sent.
            var err = HamYazici.Gonder(target, [0x1B, 0x70, 0x00, 0x19, 0xFA]);
            if (err == null) return null;
            // Falls back to the fiscal device. If that also fails, the message carries the printer
            // error, not the device's message.
            var r = okc.OpenDrawer();
            if (!r.Ok) return "Çekmece açılamadı (fiş yazıcısı): " + err;
            return null;
        }
        // With "YOK", only the fiscal device is tried, and its own message is returned on failure.
        var inc = okc.OpenDrawer();
        if (!inc.Ok) return inc.Message;
        return null;
    }

    /// <summary>Harici bir programı başlatır (POS programı, uzak destek…).</summary>
    private void StartExternal(string path, string what)
    {
        // A blank or nonexistent path shows a settings hint instead of attempting a start.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            Toast(what + " bulunamadı. Ayarlar > Kasa ve Cihaz bölümünden yolunu girin.", BK.Warning, 6000);
            return;
        }
        // UseShellExecute lets the operating system open the path through its file association.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Toast(what + " başlatılamadı: " + ex.Message, BK.Danger, 3500); }
    }

    private void Remote()
    {
        // Candidates are tried in this order: the configured path, the install folders under
        // Program Files (x86), Program Files and ProgramData, the application folder, and the
        // user's Downloads. The first one that exists wins.
        var candidates = new List<string> { cfg.RemoteToolPath };
        foreach (var root in new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) })
        {
            // Empty special-folder results are skipped so that Path.Combine does not build a
            // relative path.
            if (!string.IsNullOrEmpty(root)) candidates.Add(Path.Combine(root, "AnyDesk", "AnyDesk.exe"));
        }
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "AnyDesk.exe"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "AnyDesk.exe"));
        var exe = candidates.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));
        if (exe == null)
        {
            Toast("AnyDesk bulunamadı. Kurun ya da Ayarlar > Kasa ve Cihaz > Uzak Destek yolunu girin.", BK.Warning, 7000);
            return;
        }
        StartExternal(exe, "Uzak destek programı");
        // This toast appears after StartExternal even when that call reported a failure.
        Toast("Uzak destek açılıyor…", BK.Info, 2500);
    }

    private void PosApp()
    {
        StartExternal(cfg.PosAppPath, "POS programı");
    }

    // ===================== MENÜ: YUVARLAMA =====================

    private void RoundDown()
    {
        if (cur == null || !cur.Live.Any()) { Toast("Sepette ürün yok.", BK.Warning, 3500); return; }
        if (Busy()) return;
        Perm(25, () =>
        {
            var r = cur.Calc();
            // Takes the fractional part of the total. For example, 47.35 minus Floor 47 gives
            // 0.35, and R2 keeps two decimals.
            var out_ = Fmt.R2(r.Total - Math.Floor(r.Total));   // kuruş kısmı (0-0,99)
            // A whole total such as 47.00 gives 0, and nothing is added.
            if (out_ <= 0) { Toast("Yuvarlanacak kuruş yok.", BK.Info, 3500); return; }
            // A RoundMax of zero or less disables the limit. With RoundMax 0.25, a fraction of
            // 0.35 is refused.
            if (A.RoundMax > 0 && out_ > A.RoundMax) { Toast("Yuvarlama limiti aşıldı.", BK.Warning, 3500); return; }
            // The fraction is added as a negative "A" entry, so the basket keeps its lines and the
            // reduction appears as its own row.
            cur.Entries.Add(new Entry { K = "A", Amt = -out_, Lbl = "Yuvarlama", Sub = true });
            // The basket is saved before it is redrawn, and the display then shows the
            // recalculated total.
            SaveCur(); RenderCart();
            SetDisp("Yuvarlama", T.Num(-out_), T.Num(cur.Calc().Total));
        });
    }

    // ===================== MENÜ DİĞER =====================

    private void Logout()
    {
        // Logout is blocked while a document is open; otherwise Login takes over.
        if (HasOpenDoc) { Toast("Açık belge var. Önce bekletin veya tamamlayın.", BK.Warning, 3500); return; }
        Login();
    }

    /// <summary>Programı kapatır (yetki gerekir).</summary>
    private void ExitProg()
    {
        // Needs permission code 22. The open-document check runs only after authorization
        // succeeds.
        Perm(22, () =>
        {
            if (HasOpenDoc) { Toast("Açık belge var.", BK.Warning, 3500); return; }
            Application.Exit();
        });
    }

    /// <summary>Programı kapatıp yeniden açar.</summary>
    private void RestartApp()
    {
        if (HasOpenDoc) { Toast("Açık belge var.", BK.Warning, 3500); return; }
        YenidenBaslat();
    }

    /// <summary>Yeni bir süreç başlatıp bu süreci kapatır; yeni sürece bu sürecin
    /// kimliği verilir.</summary>
    public void YenidenBaslat() => YenidenBaslat("");
    /// <summary>
    /// ek is appended to the arguments, and Trim drops the trailing space when it is empty. For
    /// example, process 4120 with an empty ek gives "--bekle-pid 4120".
    /// </summary>
    public void YenidenBaslat(string ek)
    {
        try
        {
            // İkinci çalışma yarışlı açıldığında ekranda ne olduğu belli olsun
            SetDisp("Program yeniden başlatılıyor", "Kasa bağlantısı kapatılıyor…", "");
            // Refresh repaints the status text before Shutdown runs. Each step has its own try, so
            // a failure in the display or in Shutdown does not prevent the new process from
            // starting.
            Refresh();
        }
        catch (Exception ex) { Log.Sessiz(ex, "YenidenBaslat"); }
        try { Shutdown(); }
        catch (Exception ex) { Log.Sessiz(ex, "YenidenBaslat"); }
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = Environment.ProcessPath ?? Application.ExecutablePath,
                Arguments = ("--bekle-pid " + Environment.ProcessId + " " + ek).Trim(),
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex) { Log.Write("YENİDEN BAŞLATMA: " + ex.Message); }
        // The program exits even if the new process could not be started; that failure is only
        // logged.
        Application.Exit();
    }

    private void CloseRegister()
    {
        if (HasOpenDoc) { Toast("Açık belge var.", BK.Warning, 3500); return; }
        try
        {
            // "/s /t 5" asks Windows to power off after five seconds, and the program exits right
            // away without waiting.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown", "/s /t 5") { CreateNoWindow = true, UseShellExecute = false });
            Application.Exit();
        }
        catch (Exception ex) { Toast("Bilgisayar kapatılamadı: " + ex.Message, BK.Danger, 3500); }
    }

    // ===================== KİLİT =====================

    private void Lock()
    {
        // Captures the current user so that the unlock check keeps comparing against this cashier.
        var cur = user;
        // Unlocks with the locking cashier's password, or with the password of any cashier for
        // whom TamYetkili is true. A return of "ok" accepts and null rejects; on success the
        // screen and the idle display are redrawn.
        var sh = new PinSheet("Tuş Kilidi", cur?.Name + " · şifrenizle açın",
            v => v == cur?.Pass || A.Cashiers.Any(c => c.Pass == v && A.TamYetkili(c)) ? "ok" : null,
            _ => { RenderAll(); IdleDisp(); }, digit: true)
        { Brand1 = A.Msg1, Brand2 = "Kasa kilitli", SolGenislik = () => T.Klasik && rCart.X <= rBody.X ? rCart.Right : 0 };
        ShowSheet(sh);
    }

    // ===================== RAPORLAR =====================

    private void CashierAcc()
    {
        ShowSheet(new FormSheet("Kasiyer Hesap Alım · " + user?.Name, new List<Fld>
        {
            new Fld { Key = "c", Label = "Sayılan Nakit (₺)", Type = FT.Num }
        }, v =>
        {
            // Documents, cash moves and cancellations are filtered by cashier name, so only this
            // user's open records are summarized.
            var docs = Repo.OpenDocs(Kasa).Where(d => d.Cashier == user?.Name).ToList();
            var moves = Repo.OpenMoves(Kasa).Where(m => m.Cashier == user?.Name).ToList();
            var cancels = Repo.OpenCancels(Kasa).Where(c => c.Cashier == user?.Name).ToList();
            var s = Reports.Summarize(docs, moves, cancels);
            var now = DateTime.Now;
            var t = $"KASİYER HESAP ALIM\n{user?.Name}\n{Fmt.D(now)} {Fmt.T(now)}\n{Fmt.Line}\n" + Reports.SummaryText(s);
            // The counted cash is optional. When it parses, FARK is counted minus s.Drawer; for
            // example, 1000 counted against 980 expected shows 20.00.
            if (Fmt.TryNum(v["c"], out var counted))
                t += $"\n{Fmt.Line}\n{Fmt.LR("SAYILAN NAKİT", Fmt.F2(counted))}\n{Fmt.LR("FARK", Fmt.F2(counted - s.Drawer))}";
            // BeginInvoke queues the result sheet on the UI message loop, so it opens after this
            // callback has returned.
            BeginInvoke(() => ShowSheet(new TextSheet("Kasiyer Hesap Alım", t)));
            return null;
        }, "Hesapla"));
    }

    private void CountStock()
    {
        // Counts live only in this dictionary until the armed action writes them, so closing the
        // sheet without it discards them.
        var counts = new Dictionary<int, decimal>();
        var sheet = new ListSheet("Stok Sayımı",
            new List<GCol> { new("Ürün", p => ((Product)p).Name, 4), new("Barkod", p => ((Product)p).Code, 2), new("Sistem", p => ((Product)p).Stock != null ? Fmt.Q(((Product)p).Stock!.Value, ((Product)p).Unit) : "-", 1, true), new("Sayılan", p => counts.TryGetValue(((Product)p).Id, out var v) ? Fmt.Q(v, ((Product)p).Unit) : "", 1, true) },
            () => products, (o, sh) =>
            {
                var p = (Product)o;
                ShowSheet(new FormSheet("Sayılan Miktar · " + p.Name, new List<Fld> { new Fld { Key = "q", Label = "Miktar", Type = FT.Num, Value = counts.TryGetValue(p.Id, out var v) ? Fmt.F3(v) : "" } }, val =>
                {
                    // Zero is accepted and negatives are rejected. R3 stores the value rounded to
                    // three decimals.
                    if (!Fmt.TryNum(val["q"], out var q) || q < 0) return "Miktar girin";
                    counts[p.Id] = Fmt.R3(q);
                    // Clearing the search and reloading shows the full list again with the updated
                    // Sayılan column.
                    sh.Search.Box.Text = ""; sh.Reload(); return null;
                }, "Kaydet"));
            }, "Miktar Gir") { Area = SheetArea.Full, Subtitle = "Ürünü seçip sayılan miktarı girin; barkod okutarak arayabilirsiniz" };
        sheet.AddArmedAction("Sayımı Stoklara İşle", (_, sh2) =>
        {
            if (counts.Count == 0) { sh2.ShowError("Sayılan ürün yok"); return; }
            // Each counted value overwrites that product's stock; products that were not counted
            // keep their stock.
            foreach (var kv in counts) Repo.SetStock(kv.Key, kv.Value);
            LoadProducts(); Toast(counts.Count + " ürünün stoğu güncellendi.", BK.Success, 3500); sh2.Close();
        }, 210f);
        ShowSheet(sheet);
    }

    private void DocList(bool today = false, List<Doc>? ornek = null)
    {
        // A supplied ornek list is shown as is and not reversed. Test mode shows an empty list;
        // otherwise up to 2000 documents are loaded, cancelled ones included.
        var docs = ornek ?? (TestMode ? new List<Doc>() : Repo.Docs(Kasa, null, null, 2000, iptalDahil: true));
        if (ornek == null) docs.Reverse(); // en yeni en üstte
        var list = new ListSheet("Belgeler",
            new List<GCol>
            {
                new("No", x => Fmt.No6(((Doc)x).No), 1.1f),
                new("Tip", x => Defs.DocName(((Doc)x).Type) + (((Doc)x).Cancelled ? " · iptal" : "")),
                new("Tarih", x => Fmt.D(((Doc)x).Ts) + " " + ((Doc)x).Ts.ToString("HH:mm"), 1.7f),
                new("Cari", x => ((Doc)x).Rc.CustName, 1.8f),
                new("Tutar", x => T.Num(((Doc)x).Total), 1.1f, true)
            }, () => docs, null, "", x => Reports.DocText((Doc)x, A),
            filterText: today ? Fmt.D(DateTime.Now) : "");
        list.Area = SheetArea.Full;
        list.KagitGorunum();
        list.AddAction("🖨  Yazdır", BK.Secondary, (o, sh) => { if (o is Doc d) { var e = BelgeYazdir(d); if (e != null) sh.ShowError(e); else Toast("Yazıcıya gönderildi.", BK.Success, 3500); } }, w: 150);
        list.AddAction("📄  e-Belge Göster", BK.Secondary, (o, sh) =>
        {
            if (o is not Doc d) return;
            // The e-document number comes from the receipt data; an empty value means the document
            // is not an e-invoice.
            var no = d.Rc?.EbNo ?? "";
            if (no.Length == 0) { sh.ShowError("Bu belge e-Fatura / e-Arşiv fatura değil (fiş ya da e-Belge numarası yok)"); return; }
            EBelge.Kayit? k = null;
            // An error while listing is logged silently and treated as not found.
            try { k = EBelge.Liste(A).FirstOrDefault(x => x.No == no); } catch (Exception ex) { Log.Sessiz(ex, "DocList"); }
            if (k == null) { sh.ShowError(no + " e-Belge klasöründe bulunamadı"); return; }
            EbFaturaGoster(k, sh);
        }, w: 170);
        list.AddAction("📅  Tarih Seç", BK.Secondary, (o, sh) =>
        {
            var existing = sh.Search.Box.Text.Trim();
            // If the search text is not a dd/MM/yyyy date, prefill stays default and the calendar
            // opens on today.
            DateTime.TryParseExact(existing, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out var prefill);
            ShowSheet(new TakvimSheet("Belge Tarihi", prefill == default ? DateTime.Today : prefill,
                d => { sh.Search.Box.Text = d.ToString("dd/MM/yyyy"); }));
        }, w: 170);
        list.AddAction("🧾  Yazarkasa Fiş Kopyası", BK.Secondary, (o, sh) =>
        {
            if (o is not Doc d) return;
            // Copies are available only when the fiscal device is an InposOkc.
            if (okc is not OblaLin.Okc.InposOkc inpos) { sh.ShowError("Fiş kopyası yalnız İnPOS yazarkasada alınır"); return; }
            // A non-numeric or zero OkcNo means the document has no fiscal receipt.
            if (!uint.TryParse(d.OkcNo, out var fn) || fn == 0) { sh.ShowError("Bu belgenin ÖKC fiş numarası yok"); return; }
            // Kopya için fişin Z ve EKÜ numarası gerekir.
            if (d.Rc.OkcZ == 0 || d.Rc.OkcEru == 0)
            {
                sh.ShowError("Bu fiş eski sürümle kesilmiş: Z / EKÜ numarası kayıtlı değil. Kopyayı yazarkasanın kendi menüsünden alabilirsiniz.");
                return;
            }
            // Arguments are passed in this order: EKÜ number, Z number, receipt number.
            var rset = inpos.FisKopya(d.Rc.OkcEru, d.Rc.OkcZ, fn);
            if (!rset.Ok) { sh.ShowError(rset.Message); return; }
            Toast("Fiş kopyası yazarkasadan basıldı.", BK.Success, 3500);
        }, w: 250);
        // The arrow buttons move the selection by one row in either direction.
        list.AddAction("▲", BK.Secondary, (o, sh) => sh.Adim(-1), w: 72);
        list.AddAction("▼", BK.Secondary, (o, sh) => sh.Adim(1), w: 72);
        ShowSheet(list);
    }

    private void UrunArama()
    {
        var list = new ListSheet("ÜRÜN ARAMA", new List<GCol>
        {
            new("Ürün", o => ((Product)o).Name, 4.6f),
            new("Barkod", o => ((Product)o).Code, 2.2f, false),
            new("Fiyat", o => T.Num(PriceOf((Product)o)), 1.3f, true),
            new("KDV", o => "%" + A.DeptOf(((Product)o).Dept).Vat.ToString("0.##"), 0.8f, true),
        }, () => products, (o, sh) =>
        {
            sh.Close();
            // The sheet closes first, then the product is added to the basket through Guard.
            if (o is Product p) Guard(() => AddProduct(p));
        }, "SEPETE EKLE");
        // For example, with 500 products and 12 matches the subtitle reads "TOPLAM STOK : 500  ·
        // bulunan: 12"; when everything matches, only the total is shown.
        list.AltBaslik = (tum, bulunan) => "TOPLAM STOK : " + tum + (bulunan != tum ? "  ·  bulunan: " + bulunan : "");
        list.Reload();
        ShowSheet(list);
        // Sayı/barkod tuşlarıyla açılan ekranda klavye geçişini uygula
        list.KlavyeAcik();
    }

    private void StockList()
    {
        // Same flow as product search, with stock and unit columns added; products with no tracked
        // stock show "-".
        var stokSh = new ListSheet("Stok Listesi", new List<GCol>
        {
            new("Ürün", o => ((Product)o).Name, 4.2f),
            new("Barkod", o => ((Product)o).Code, 2.2f, false),
            new("Fiyat", o => T.Num(PriceOf((Product)o)), 1.2f, true),
            new("KDV", o => "%" + A.DeptOf(((Product)o).Dept).Vat.ToString("0.##"), 0.8f, true),
            new("Stok", o => ((Product)o).Stock != null ? Fmt.Q(((Product)o).Stock!.Value, ((Product)o).Unit) : "-", 1.1f, true),
            new("Birim", o => ((Product)o).Unit, 0.8f, false)
        }, () => products, (o, sh) =>
        {
            sh.Close();
            if (o is Product p) Guard(() => AddProduct(p));
        }, "Sepete Ekle");
        ShowSheet(stokSh);
        // Sayı/barkod tuşlarıyla açılan ekranda klavye geçişini uygula
        stokSh.KlavyeAcik();
    }

    private void ProductManager()
    {
        var sheet = new ListSheet("Ürünler", new List<GCol>
        {
            new("Stok Adı", o => ((Product)o).Name, 4.5f), new("Barkod", o => ((Product)o).Code, 2.2f, false),
            new("Departman", o => A.DeptOf(((Product)o).Dept).Name, 2f, false), new("Birim", o => ((Product)o).Unit, 0.8f, false),
            new("Fiyat", o => T.Num(((Product)o).Prices[0]), 1.1f, true), new("Kısayol", o => !string.IsNullOrEmpty(((Product)o).Group) ? ((Product)o).Group + " #" + (((Product)o).Slot + 1) : "", 1.6f, false),
            new("Stok", o => ((Product)o).Stock != null ? Fmt.Q(((Product)o).Stock!.Value, ((Product)o).Unit) : "", 0.9f, true)
        }, () => products, (o, sh) => EditProduct((Product)o, () => { LoadProducts(); sh.Reload(); }), "Düzenle") { Area = SheetArea.Full };
        // After an edit or a new product, products are reloaded before the sheet, so the list
        // reflects the stored data.
        sheet.AddAction("➕  Yeni Ürün", BK.Secondary, (_, sh) => EditProduct(null, () => { LoadProducts(); sh.Reload(); }), w: 160);
        // Delete is an armed action; it removes the product, reloads, and confirms with the
        // product's name.
        sheet.AddArmedAction("Sil", (o, sh) => { if (o is Product p) { Repo.DeleteProduct(p.Id); LoadProducts(); sh.Reload(); Toast(p.Name + " silindi.", BK.Success, 3500); } }, 120f);
        // Closing the sheet redraws the main product grid through RenderGrid.
        sheet.Closed = RenderGrid;
        ShowSheet(sheet);
    }
}
