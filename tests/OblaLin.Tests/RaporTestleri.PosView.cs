/*
 * Drives PosView's report centre and cashier account sheet against documents saved with
 * Repo.SaveDoc, using a per-instance catalog and temp folder. The constructor initialises the
 * database, points the move and export folders into the temp folder, and saves the settings. It
 * then builds a seeded PosView with the SIMULATOR till. Merkez sets raporIlkBolum and invokes
 * OnReportsClick, so the topmost sheet is the report centre on that section. Panel then picks an
 * item's RaporPanel, and Goruntule runs its view callback and reads the text box. The last test
 * starts the bridge executable on a free local port and reads its stdout to see what reached the
 * till printer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using OblaLin;
using OblaLin.Okc;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Üst çubuğun Raporlar'ı (ReportMenu → RaporMerkezSheet) ve Kasiyer Hesap Alım, satışların kaydettiği
/// belgelerle (Repo.SaveDoc, FinishDoc'un yolu). Görünüm çoğunlukla deneme modunda (yetki sorulmaz, ÖKC simülatör);
/// yazarkasa raporları ARABIRIM köprüsü stand-in'iyle.</summary>
[Collection("Veri")]
public class RaporMerkeziTestleri : IDisposable
{
    readonly string kok = Path.Combine(Path.GetTempPath(), "oblalin-rapor-" + Guid.NewGuid().ToString("N"));
    readonly string db = "RAPORTEST_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// With the SIMULATOR type, printed reports pass through SimulatorOkc, whose static Basildi
    /// event the Z test listens to.
    /// </summary>
    readonly LocalConfig cfg = new() { KasaNo = "001", OkcType = "SIMULATOR" };
    readonly PosView v;
    readonly Ayarlar a;

    public RaporMerkeziTestleri()
    {
        // Veritabanı stand-in'in klasöründe kendi adıyla (klasör başka testlerle ortak: değiştirilmez)
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR")))
            Environment.SetEnvironmentVariable("OBLALIN_SQL_KLASOR", Path.Combine(Path.GetTempPath(), "oblalin-sql-" + Guid.NewGuid().ToString("N")));
        cfg.ConnectionString = $@"Server=.\SQLEXPRESS;Database={db};Trusted_Connection=True;TrustServerCertificate=True";
        Directory.CreateDirectory(kok);
        // Db.Init must come first, because LoadSettings, SaveSettings and the PosView below all
        // use this catalog.
        Db.Init(cfg.ConnectionString);
        a = Repo.LoadSettings();
        // The move and export folders live under kok, so Dispose removes them; the e-archive check
        // reads its CSV from DISARI.
        a.X["moveDir"] = Path.Combine(kok, "HAREKET");
        a.X["xmlDir"] = Path.Combine(kok, "DISARI");
        a.X["prnRapor"] = "YOK";
        // Settings are saved before the PosView is created.
        Repo.SaveSettings(a);
        v = new PosView(cfg, seed: true) { Size = new System.Drawing.Size(1366, 768) };
        // CreateControl creates the window handle without showing the view, so handlers that need
        // a handle can run.
        v.CreateControl();
    }

    public void Dispose()
    {
        v.Dispose();
        try { Directory.Delete(kok, true); } catch { }
        // Removes every database file under the shared folder whose name starts with this
        // instance's catalog name.
        foreach (var f in Directory.GetFiles(Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR")!, db + "*", SearchOption.AllDirectories)) File.Delete(f);
    }

    const BindingFlags H = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// Looks for a field first and falls back to a property, searching public and non-public
    /// instance members.
    /// </summary>
    static object Al(object o, string ad) => o.GetType().GetField(ad, H) is { } f ? f.GetValue(o) : o.GetType().GetProperty(ad, H)!.GetValue(o);
    /// <summary>
    /// Takes the first method with this name and parameter count; overloads with the same count are
    /// not told apart.
    /// </summary>
    static object Cagir(object o, string ad, params object[] p) => o.GetType().GetMethods(H).First(m => m.Name == ad && m.GetParameters().Length == p.Length).Invoke(o, p);

    /// <summary>
    /// Builds a receipt from product codes at each product's first price and its department VAT,
    /// then saves it as a document for till cfg.KasaNo.
    /// </summary>
    Doc Sat(string tip, (string Kod, decimal Q)[] kalemler, string odeme = "NAKIT", string etiket = "NAKİT", decimal ekNakit = 0)
    {
        var rc = new Receipt { Type = tip, Cashier = a.Cashiers[0].Name };
        foreach (var (k, q) in kalemler)
        {
            var p = Repo.Products().First(x => x.Code == k);
            rc.Entries.Add(new Entry { Pid = p.Id, Name = p.Name, Code = p.Code, Unit = p.Unit, Dept = p.Dept, Vat = a.DeptOf(p.Dept).Vat, Price = p.Prices[0], Qty = q });
        }
        // A single payment covers the total plus ekNakit; e.g. a total of 35 with ekNakit 10 pays
        // 45.
        rc.Payments.Add(new Payment { Type = odeme, Label = etiket, Amount = rc.Calc().Total + ekNakit });
        return Repo.SaveDoc(rc, a, cfg.KasaNo, rc.Cashier, "");
    }

    /// <summary>Raporlar verilen bölümle açılır (ScreenTest gibi raporIlkBolum ile).</summary>
    RaporMerkezSheet Merkez(int bolum, PosView? pv = null)
    {
        pv ??= v;
        // raporIlkBolum is set before the click, so the sheet opens on that section.
        typeof(PosView).GetField("raporIlkBolum", H)!.SetValue(pv, bolum);
        Cagir(pv, "OnReportsClick", null!, EventArgs.Empty);     // üst çubuğun Raporlar düğmesi
        return Assert.IsType<RaporMerkezSheet>(Ust(pv));
    }

    /// <summary>
    /// The topmost sheet is taken as the last entry of the private sheets list.
    /// </summary>
    static object Ust(PosView pv) => ((System.Collections.IList)Al(pv, "sheets")).Cast<object>().Last();

    /// <summary>
    /// TestOgeSec selects item oge, then the panel it opened is read from the private _panel field.
    /// </summary>
    static RaporPanel Panel(RaporMerkezSheet s, int oge) { s.TestOgeSec(oge); return (RaporPanel)Al(s, "_panel"); }
    /// <summary>
    /// Calls the view callback as the view button would; \r is stripped so expected text can use
    /// \n.
    /// </summary>
    static string Goruntule(RaporPanel p) { p.GoruntuleIstendi!(p); return ((TextBox)Al(p, "_tb")).Text.Replace("\r", ""); }

    [Fact]
    public void Raporlar_satislardan_dogru_toplamlari_verir()
    {
        // Only non-KG products are used, so quantities are whole piece counts.
        var ilk = Repo.Products().Where(p => p.Unit != "KG").ToList();
        Sat("FIS", [(ilk[0].Code, 2), (ilk[1].Code, 1)], ekNakit: 10);
        Sat("FIS", [(ilk[1].Code, 3)], "BANK", "KREDİ KARTI");
        // Expected net is Sign × Total summed over open documents, so any return would subtract.
        var net = Repo.OpenDocs(cfg.KasaNo).Sum(d => d.Sign * d.Total);

        var s = Merkez(0);
        var x = Goruntule(Panel(s, 0));
        Assert.Contains("X RAPORU", x);
        Assert.Contains(Fmt.LR("NET SATIŞ", Fmt.F2(net)), x);

        var satis = Goruntule(Panel(Merkez(1), 0));
        Assert.Contains(Fmt.LR("TOPLAM", Fmt.F2(net)), satis);
        // ilk[1] is sold in both sales, so its row shows 4, in a 22-character name column and a
        // right-aligned 7-character quantity.
        Assert.Contains(Fmt.Pad(ilk[1].Name, 22) + Fmt.Pad(Fmt.Q(4, ilk[1].Unit), 7, true), satis);   // 1 + 3 adet
        var ay = Goruntule(Panel(Merkez(1), 1));
        Assert.Contains(Fmt.LR("TOPLAM", Fmt.F2(net)), ay);

        var pos = Goruntule(Panel(Merkez(4), 0));
        // Section 4 counts only the card sale: one transaction of 3 × the first price.
        Assert.Contains(Fmt.LR("TOPLAM (1)", Fmt.F2(3 * ilk[1].Prices[0])), pos);

        var hr = Goruntule(Panel(Merkez(3), 0));
        // Section 3, item 0 lists a TOTAL row with count 2, one per saved document, in a
        // 12-character left column and a 9-character right column.
        Assert.Contains(Fmt.Pad("TOPLAM", 12, false) + Fmt.Pad("2", 9, true), hr);
        // The invoice is saved after the earlier checks, so only it appears under "1 FATURA".
        var fatura = Sat("FATURA", [(ilk[2].Code, 1)]);
        var ea = Panel(Merkez(3), 1);
        Assert.Contains(Fmt.LR("1 FATURA", Fmt.F2(fatura.Total)), Goruntule(ea));
        // Printing the e-archive panel must write exactly one EARSIV_001_*.csv into DISARI, with a
        // line ending in the invoice total.
        ea.YazdirIstendi!(ea);
        var csv = File.ReadAllText(Directory.GetFiles(Path.Combine(kok, "DISARI"), "EARSIV_001_*.csv").Single());
        Assert.Contains(Fmt.F2(fatura.Total) + "\r\n", csv);
    }

    [Fact]
    public void Z_acik_belgede_reddedilir_sonra_yazarkasada_ve_programda_gunu_kapatir()
    {
        var u = Repo.Products().First(p => p.Unit != "KG");
        Sat("FIS", [(u.Code, 2)]);
        var basilan = new List<string>();
        Action<Kagit> dinle = k => basilan.Add(k.Baslik);
        // Basildi is static, so the finally block removes the handler to keep it out of other
        // tests.
        SimulatorOkc.Basildi += dinle;
        try
        {
            var x = Panel(Merkez(0), 0);
            x.YazdirIstendi!(x);                                        // X: yazarkasadan
            Assert.Equal(["X RAPORU"], basilan);

            // A receipt placed in the private cur field acts as a document still open on screen.
            var rc = new Receipt();
            rc.Entries.Add(new Entry { Name = u.Name, Price = 1, Qty = 1 });
            typeof(PosView).GetField("cur", H)!.SetValue(v, rc);
            var z = Panel(Merkez(0), 1);
            // No Z has been taken in this catalog, so the preview numbers it 1.
            Assert.Contains("Z RAPORU   NO: 1", Goruntule(z));
            z.YazdirIstendi!(z);
            Assert.Empty(Repo.ZList(cfg.KasaNo));                       // açık belge: Z alınmaz
            // The refused Z must not print anything either.
            Assert.Equal(["X RAPORU"], basilan);

            // Once cur is cleared, the same panel's print succeeds.
            typeof(PosView).GetField("cur", H)!.SetValue(v, null);
            z.YazdirIstendi!(z);
            Assert.Equal(["X RAPORU", "Z RAPORU"], basilan);
            Assert.Contains(Fmt.LR("NET SATIŞ", Fmt.F2(2 * u.Prices[0])), Repo.ZList(cfg.KasaNo).Single().Text);
            // After the Z, no documents stay open on this till.
            Assert.Empty(Repo.OpenDocs(cfg.KasaNo));
        }
        finally { SimulatorOkc.Basildi -= dinle; }
    }

    [Fact]
    public void Hesap_alim_kasiyerin_satis_iade_ve_kasa_hareketlerini_getirir()
    {
        var u = Repo.Products().First(p => p.Unit != "KG");
        Sat("FIS", [(u.Code, 3)]);
        Sat("IADE", [(u.Code, 1)]);
        // The cash-out belongs to this cashier and is negative; the cash-in of 99 belongs to
        // another cashier.
        Repo.AddMove(cfg.KasaNo, new CashMove { Type = "KASA ÇIKIŞ", Amount = -7.5m, Cashier = a.Cashiers[0].Name });
        Repo.AddMove(cfg.KasaNo, new CashMove { Type = "KASA GİRİŞ", Amount = 99, Cashier = "BAŞKA KASİYER" });
        // Section 0, item 2 opens HesapAlimSheet as a separate sheet instead of a panel.
        Merkez(0).TestOgeSec(2);
        var h = Assert.IsType<HesapAlimSheet>(Ust(v));
        // _z holds the sales total (3 × price) and _iade the returns (1 × price).
        Assert.Equal(3 * u.Prices[0], (decimal)Al(h, "_z"));
        Assert.Equal(u.Prices[0], (decimal)Al(h, "_iade"));
        var hareket = (MGiris[])Al(h, "_hareket");
        // Only the second box is filled, showing 7.50 with a decimal comma; the other cashier's 99
        // appears nowhere among the four boxes.
        Assert.Equal(["", Fmt.F2(7.5m).Replace('.', ','), "", ""], hareket.Select(g => g.Box.Text));
    }

    [Fact]
    public void Yetkisiz_kasiyer_Z_kartini_yonetici_sifresiyle_acar()
    {
        using var pv = new PosView(cfg) { Size = new System.Drawing.Size(1366, 768) };    // deneme modu değil
        pv.CreateControl();
        // The first cashier with role "R" becomes the current user.
        typeof(PosView).GetField("user", H)!.SetValue(pv, a.Cashiers.First(c => c.Role == "R"));
        var s = Merkez(0, pv);
        Assert.Null(Al(s, "_panel"));                               // X ve Z yetki ister: bölüm boş açılır
        s.TestOgeSec(1);
        var pin = Assert.IsType<PinSheet>(Ust(pv));
        // _check returns null for a rejected password.
        var dene = (Func<string, object>)Al(pin, "_check");
        Assert.Null(dene("1"));                                     // kasiyerin kendi şifresi Z yetkisi vermez
        ((Action<object>)Al(pin, "_ok"))(dene(a.Cashiers.First(c => c.Role == "A").Pass));
        Assert.Equal("Z Raporu", ((RaporPanel)Al(s, "_panel")).Oge.Ad);
    }

    /// <summary>
    /// Each _alan entry is a tuple whose Item2 is the MGiris to fill; values go into the fields in
    /// order.
    /// </summary>
    static void Yaz(RaporPanel p, params string[] d)
    {
        var l = (System.Collections.IList)Al(p, "_alan");
        for (int i = 0; i < d.Length; i++) ((MGiris)l[i]!.GetType().GetField("Item2")!.GetValue(l[i])!).Box.Text = d[i];
    }

    /// <summary>
    /// Polls every 20 ms for up to 20 s, pumping messages, until the predicate holds. On timeout it
    /// still returns the text, so the caller's assertion shows what arrived.
    /// </summary>
    static string Bekle(RaporPanel p, Func<string, bool> tamam)
    {
        var tb = (TextBox)Al(p, "_tb");
        for (var t = DateTime.Now; DateTime.Now - t < TimeSpan.FromSeconds(20) && !tamam(tb.Text); Thread.Sleep(20)) Application.DoEvents();
        return tb.Text.Replace("\r", "");
    }

    [Fact]
    public void Mali_bellek_ve_metin_raporlari_yazarkasaya_gider()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free port; the listener stops at once so the bridge can bind
        // that port.
        l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var kopru = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "InposArabirim.exe")}\" {port}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        var cikti = new System.Text.StringBuilder();
        try
        {
            // The bridge's first stdout line must be DINLIYOR before any connection is made.
            Assert.StartsWith("DINLIYOR", kopru.StandardOutput.ReadLine());
            // A background thread drains the remaining stdout into cikti under a lock, so the pipe
            // never fills and later checks can search it.
            new Thread(() => { string? y; while ((y = kopru.StandardOutput.ReadLine()) != null) lock (cikti) cikti.AppendLine(y); }) { IsBackground = true }.Start();
            // ARABIRIM till on loopback at the chosen port, with a 5000 ms timeout.
            var c = new LocalConfig { KasaNo = "001", OkcType = "ARABIRIM", ArabirimIp = "127.0.0.1", ArabirimPort = port, ArabirimTimeoutMs = 5000 };
            using var pv = new PosView(c, seed: true);
            pv.CreateControl();
            var ip = Assert.IsType<InposOkc>(Al(pv, "okc"));
            // A 2 × 20 = 40 cash sale is opened, sold, paid and closed on the till, then a Z is
            // taken.
            Assert.True(ip.OpenReceipt("FIS", new Receipt()).Ok);
            Assert.True(ip.SellItem(new Entry { Name = "EKMEK", Qty = 2, Price = 20, Dept = 2, Vat = 20 }).Ok);
            Assert.True(ip.Pay(OkcPayType.Nakit, 40, -1, "NAKİT").Ok);
            Assert.True(ip.CloseReceipt().Ok);
            Assert.True(ip.ZReport().Ok);                               // yazarkasada Z 1: fiş 1, 40,00

            var zk = Panel(Merkez(2, pv), 0);
            Yaz(zk, "1");
            zk.GoruntuleIstendi!(zk);
            // The view is filled later, so the test waits for the daily total line.
            Assert.Contains("Z NO: 1", Bekle(zk, t => t.Contains("GÜNLÜK TOPLAM")));
            zk.YazdirIstendi!(zk);
            Assert.Contains("Z KOPYASI YAZARKASADAN YAZDIRILDI (EKÜ 1 · Z 1 · belge 1)", Bekle(zk, t => t.Contains("YAZDIRILDI") || t.Contains("YAPILAMADI")));
            Yaz(zk, "5");
            zk.GoruntuleIstendi!(zk);
            // Asking for Z 5, which does not exist yet, must end in the "YAPILAMADI" state.
            Assert.Contains("Z 5 henüz alınmamış", Bekle(zk, t => t.Contains("YAPILAMADI")));
            var iki = Panel(Merkez(2, pv), 3);                          // iki tarih arası: bugün
            iki.GoruntuleIstendi!(iki);
            // The total line is "TOPLAM" padded to 18 and "*40,00" right-aligned in 12.
            Assert.Contains("TOPLAM".PadRight(18) + "*40,00".PadLeft(12), Bekle(iki, t => t.Contains("ÖN İZLEME") || t.Contains("YAPILAMADI")));

            var pos = Panel(Merkez(4, pv), 0);
            pos.GoruntuleIstendi!(pos);
            pos.YazdirIstendi!(pos);
            Assert.Contains("BELGE YAZARKASADAN YAZDIRILDI", Bekle(pos, t => t.Contains("YAZDIRILDI") || t.Contains("YAPILAMADI")));
            var adet = Panel(Merkez(1, pv), 0);                         // Satış Adetleri: önce görüntüle, sonra yazdır
            string? hata = null;
            adet.Hata = m => hata = m;
            adet.YazdirIstendi!(adet);
            // Printing before viewing must report through the Hata callback.
            Assert.Equal("Önce belgeyi görüntüleyin", hata);
            Assert.Contains("SATIŞ ADETLERİ RAPORU", Goruntule(adet));
            adet.YazdirIstendi!(adet);
            Assert.Contains("BELGE YAZARKASADAN YAZDIRILDI", Bekle(adet, t => t.Contains("YAZDIRILDI") || t.Contains("YAPILAMADI")));
            Merkez(0, pv).TestOgeSec(2);                                // Kasiyer Hesap Alım → Yazarkasadan Yazdır
            // Presses the sheet's private _okcBtn through Control.OnClick.
            typeof(Control).GetMethod("OnClick", H)!.Invoke(Al(Assert.IsType<HesapAlimSheet>(Ust(pv)), "_okcBtn"), [EventArgs.Empty]);
            // Waits up to 10 s for "KASA TESLİM FÖYÜ", the last printout expected from the bridge.
            for (var t = DateTime.Now; DateTime.Now - t < TimeSpan.FromSeconds(10) && !cikti.ToString().Contains("KASA TESLİM FÖYÜ"); Thread.Sleep(20)) Application.DoEvents();
            // Every printout from this test must appear in the bridge's stdout.
            Assert.Contains("FİŞ KOPYASI EKÜ 1 Z 1 FİŞ 1", cikti.ToString());
            Assert.Contains("POS İŞLEMLERİ (Z ALINMAMIŞ)", cikti.ToString());
            Assert.Contains("SATIŞ ADETLERİ RAPORU", cikti.ToString());
            Assert.Contains("MALİ DEĞERİ YOKTUR", cikti.ToString());
            Assert.Contains("KASA TESLİM FÖYÜ", cikti.ToString());
        }
        finally { try { kopru.Kill(); } catch { } kopru.Dispose(); }
    }
}
