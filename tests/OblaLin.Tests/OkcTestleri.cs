/*
 * Drives each fiscal register driver returned by OkcFactory.Create through one scripted receipt,
 * usually followed by X and Z reports. Each test then checks evidence specific to that driver: the
 * simulator's printed papers, the fake Hugin command sequence, the last basket sent to the fake
 * Token device, library copies placed where a driver looks, a bridge process under mono, and a
 * licence-blocked direct Inpos driver. Tests that set the static OkcFactory.SahteIzin reset it in
 * finally, and several read the static SimulatorOkc.SonKapanis. Two more tests parse scale lines
 * and feed framed serial data to ScaleReader.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using OblaLin.Okc;
using Xunit;

namespace OblaLin.Tests;

/// <summary>
/// Yazarkasa sürücüleri OkcFactory.Create üzerinden: iki kalemli, indirimli, nakit+kartlı fiş, kapanış, X ve Z.
/// Sürücülerin ortak statik durumu (SonKapanis, sahte cihazların kayıtları) yüzünden hepsi tek sınıfta, sırayla çalışır.
/// </summary>
public class OkcTestleri
{
    /// <summary>
    /// Department numbers run from 1 to 8, and each VAT rate comes from the array by position:
    /// department 2 gets 20 and department 3 gets 10, matching the two entries in Fis.
    /// </summary>
    static readonly List<Dept> Depts = new decimal[] { 1, 20, 10, 20, 10, 0, 0, 20 }
        .Select((v, i) => new Dept { No = i + 1, Vat = v, Name = "D" + (i + 1) }).ToList();

    static Ayarlar Ayar()
    {
        var a = new Ayarlar { Depts = Depts };
        // Only the first bank has a label, and "BANKA" is the name the card payment in Fis uses.
        a.Banks = new() { new Bank { Label = "BANKA", BkmNo = "" }, new Bank(), new Bank() };
        return a;
    }

    /// <summary>2×20 + 1,235 kg × 49,90 = 101,63; 1,63 ara toplam indirimi → 100,00; 60 kart + 50 nakit (10 para üstü).</summary>
    static OkcResult Fis(IOkcDevice okc)
    {
        var rc = new Receipt { Cashier = "AYŞE" };
        var ekmek = new Entry { Name = "EKMEK", Qty = 2, Price = 20, Dept = 2, Vat = 20, Code = "8690001" };
        // 1.235 × 49.90 = 61.6265, which the summary's total counts as 61.63.
        var domates = new Entry { Name = "DOMATES", Qty = 1.235m, Price = 49.90m, Dept = 3, Vat = 10, Unit = "KG", Code = "2000003" };
        // The driver name in the message shows which device failed to connect.
        Assert.True(okc.Connect().Ok, okc.Name + " bağlanmadı");
        var r = okc.OpenReceipt("FIS", rc);
        Assert.True(r.Ok, r.Message);
        // The array initializer calls every step in order before any assertion runs, so a failing
        // step does not stop the later calls. The loop then reports the first result that is not
        // Ok.
        foreach (var x in new[] { okc.SellItem(ekmek), okc.SellItem(domates), okc.Adjust(new Entry { K = "A", Amt = -1.63m, Sub = true }),
                     okc.Subtotal(), okc.Pay(OkcPayType.KrediKarti, 60, 0, "BANKA"), okc.Pay(OkcPayType.Nakit, 50, -1, "NAKİT") })
            Assert.True(x.Ok, x.Message);
        // The close result goes back unchecked, so each test asserts its own receipt number and Z
        // number.
        return okc.CloseReceipt();
    }

    static IOkcDevice Yarat(string tip, LocalConfig? cfg = null)
    {
        // A caller's config keeps its connection fields, but its OkcType is overwritten here.
        cfg ??= new LocalConfig();
        cfg.OkcType = tip;
        return OkcFactory.Create(cfg, Ayar());
    }

    [Fact]
    public void Hugin_kurulum_testi_gecer()
    {
        var (n, h) = HuginTest.Calistir();
        // The returned list holds the failed checks, which must be empty. The message joins them
        // after n.
        Assert.True(h.Count == 0, n + " kontrol: " + string.Join(" | ", h));
    }

    [Fact]
    public void Token_kurulum_testi_gecer()
    {
        var (n, h) = TokenTest.Calistir();
        Assert.True(h.Count == 0, n + " kontrol: " + string.Join(" | ", h));
    }

    [Fact]
    public void Simulator_fis_X_ve_Z()
    {
        var kagitlar = new List<Kagit>();
        Action<Kagit> yakala = k => kagitlar.Add(k);
        // The static Basildi event collects each printed paper, and the finally unsubscribes so
        // later tests do not add to this list.
        SimulatorOkc.Basildi += yakala;
        try
        {
            using var okc = Yarat("SIMULATOR");
            Assert.IsType<SimulatorOkc>(okc);
            var k = Fis(okc);
            Assert.True(k.Ok && k.FisNo.Length > 0, k.Message);
            // 100 is the total after the 1.63 discount, and 110 is the 60 card plus 50 cash
            // tendered.
            Assert.Equal((100m, 110m), (SimulatorOkc.SonKapanis.Toplam, SimulatorOkc.SonKapanis.Odenen));
            Assert.True(okc.XReport().Ok);
            var z = okc.ZReport();
            Assert.True(z.Ok && z.ZNo == "1", z.ZNo);
            var metin = kagitlar.Select(x => string.Join("\n", x.Satirlar.Select(s => s.metin))).ToList();
            // Exactly three papers are expected, in this order.
            Assert.Equal(new[] { "FİŞ", "X RAPORU", "Z RAPORU" }, kagitlar.Select(x => x.Baslik));
            Assert.Contains("PARA ÜSTÜ", metin[0]);
            // The Z paper's daily total line must carry the receipt total in Turkish number
            // format.
            Assert.Contains("100,00", metin[2].Split('\n').First(s => s.StartsWith("GÜNLÜK TOPLAM")));
        }
        finally { SimulatorOkc.Basildi -= yakala; }
    }

    [Fact]
    public void Test_modlari_izin_yokken_simulatore_duser()
    {
        // With the flag off, a test device type must fall back to the simulator.
        OkcFactory.SahteIzin = false;
        using var okc = Yarat("HUGIN_TEST");
        Assert.IsType<SimulatorOkc>(okc);
    }

    [Fact]
    public void Hugin_sahte_cihazla_fis_X_ve_Z()
    {
        // The flag lets HUGIN_TEST build a HuginOkc, and finally clears it because the static flag
        // is shared by every test.
        OkcFactory.SahteIzin = true;
        try
        {
            using var okc = Yarat("HUGIN_TEST");
            Assert.IsType<HuginOkc>(okc);
            var k = Fis(okc);
            Assert.True(k.Ok && k.FisNo.Length > 0 && k.FisZ != 0, k.Message);
            // The Hugin driver's closing total is also read from SimulatorOkc.SonKapanis.
            Assert.Equal(100m, SimulatorOkc.SonKapanis.Toplam);
            // bağlantıdan sonra belge komutları; BKM'siz banka kartı PrintPayment ile, nakit ondan sonra
            lock (HuginSahte.Akis)
                Assert.EndsWith(">PrintDocumentHeader>PrintDepartment>PrintDepartment>PrintSubtotal>PrintAdjustment>PrintSubtotal>PrintPayment>PrintPayment>CloseReceipt>GetLastDocumentInfo",
                    string.Join(">", HuginSahte.Akis));
            Assert.True(okc.XReport().Ok);
            var z = okc.ZReport();
            Assert.True(z.Ok && z.ZNo.Length > 0, z.Message);
        }
        finally { OkcFactory.SahteIzin = false; }
    }

    [Fact]
    public void Token_sahte_cihazla_fis_raporlar_cihazda()
    {
        OkcFactory.SahteIzin = true;
        try
        {
            using var okc = Yarat("TOKEN_TEST");
            Assert.IsType<TokenOkc>(okc);
            var k = Fis(okc);
            Assert.True(k.Ok && k.FisNo.Length > 0 && k.FisZ != 0, k.Message);
            Assert.Equal((100m, 110m), (SimulatorOkc.SonKapanis.Toplam, SimulatorOkc.SonKapanis.Odenen));
            // Amounts are in hundredths: the 1.63 discount is 163 and the 60 card payment is 6000.
            // The second item is 4000, which is the 50 tendered less the 10 change.
            using (var d = JsonDocument.Parse(TokenSahte.SonSepet))
            {
                var r = d.RootElement;
                Assert.Equal(2, r.GetProperty("items").GetArrayLength());
                Assert.Equal(163, r.GetProperty("adjust").GetProperty("value").GetInt64());
                var p = r.GetProperty("paymentItems");
                Assert.Equal((3, 6000L, 1, 4000L), (p[0].GetProperty("type").GetInt32(), p[0].GetProperty("amount").GetInt64(),
                    p[1].GetProperty("type").GetInt32(), p[1].GetProperty("amount").GetInt64()));
            }
            // This driver gives no X report, and its Z report message contains "ÖKC'siz".
            Assert.False(okc.XReport().Ok);
            Assert.Contains("ÖKC'siz", okc.ZReport().Message);
        }
        finally { OkcFactory.SahteIzin = false; }
    }

    /// <summary>Kütüphane stand-in'leri sürücünün aradığı klasöre yalnız bu testin süresince konur.</summary>
    static void Kutuphaneyle(string klasor, string[] dosyalar, Action calis)
    {
        // The finally deletes this folder, and also its parent if the parent is left empty.
        Directory.CreateDirectory(klasor);
        try
        {
            // Files are copied from the test output folder, overwriting any earlier copies.
            foreach (var d in dosyalar) File.Copy(Path.Combine(AppContext.BaseDirectory, d), Path.Combine(klasor, d), true);
            calis();
        }
        finally
        {
            Directory.Delete(klasor, true);
            var ust = Path.GetDirectoryName(klasor)!;
            if (!Directory.EnumerateFileSystemEntries(ust).Any()) Directory.Delete(ust);
        }
    }

    [Fact]
    public void Hugin_kutuphanesiyle_fis_X_ve_Z()
    {
        // Yazarkasanın ağdaki ucu: bağlantıyı kabul eden yerel dinleyici
        var l = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system choose a free loopback port. The accept is started before the
        // driver connects, so the connection is taken.
        l.Start();
        var kabul = l.AcceptTcpClientAsync();
        try
        {
            Kutuphaneyle(HuginGercek.Klasor, HuginGercek.Dosyalar, () =>
            {
                // The device port is the one the listener actually got.
                var cfg = new LocalConfig { OkcIp = "127.0.0.1", OkcCihazPort = ((IPEndPoint)l.LocalEndpoint).Port.ToString(), OkcSicil = "FP00000001", OkcKasiyerNo = 1 };
                using var okc = Yarat("HUGIN", cfg);
                Assert.IsType<HuginOkc>(okc);
                var k = Fis(okc);
                // The library is expected to report receipt "1" in Z 1.
                Assert.True(k.Ok && k.FisNo == "1" && k.FisZ == 1, k.Message + " " + k.FisNo);
                Assert.True(okc.XReport().Ok);
                var z = okc.ZReport();
                Assert.True(z.Ok && z.ZNo == "1", z.Message);
                // A 40-character line is printed through PrintInfo.
                Assert.True(okc.PrintInfo("HESAP\n" + new string('X', 40)).Ok);
            });
        }
        finally { l.Stop(); if (kabul.Status == TaskStatus.RanToCompletion) kabul.Result.Close(); }
    }

    [Fact]
    public void Token_kutuphanesiyle_fis()
    {
        Kutuphaneyle(TokenGercek.Klasor, new[] { "IntegrationHub.dll" }, () =>
        {
            using var okc = Yarat("TOKEN");
            Assert.IsType<TokenOkc>(okc);
            var k = Fis(okc);
            Assert.True(k.Ok && k.FisNo.Length > 0 && k.FisZ == 1, k.Message);
            Assert.False(okc.ZReport().Ok);
        });
    }

    [Fact]
    public void Arabirim_koprusuyle_fis_X_Z_ve_Z_verisi()
    {
        int port;
        var l = new TcpListener(IPAddress.Loopback, 0);
        // A free port is found by briefly starting a listener, and the bridge is told to listen on
        // it.
        l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        // The exe path is quoted so a BaseDirectory with spaces stays one argument for mono.
        var kopru = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "InposArabirim.exe")}\" {port}")
        { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            // Connecting only after the bridge's first output line starts with DINLIYOR keeps the
            // driver from dialing before the bridge listens.
            Assert.StartsWith("DINLIYOR", kopru!.StandardOutput.ReadLine());
            var cfg = new LocalConfig { ArabirimIp = "127.0.0.1", ArabirimPort = port, ArabirimTimeoutMs = 5000 };
            using var okc = Yarat("ARABIRIM", cfg);
            var ip = Assert.IsType<InposOkc>(okc);
            var k = Fis(okc);
            Assert.True(k.Ok && k.FisNo == "0001", k.Message);
            Assert.True(okc.XReport().Ok);
            Assert.True(okc.ZReport().Ok);
            // After one Z report, GuncelZ must be "2" while only Z 1 has data, so ZVerisi(2) fails
            // below.
            Assert.Equal("2", ip.GuncelZ().Veri);
            var zd = ip.ZVerisi(1);
            Assert.True(zd.Ok, zd.Message);
            Assert.Contains("GÜNLÜK TOPLAM: 100,00", zd.Veri);
            Assert.Contains("KREDİ KARTI: 60,00", zd.Veri);
            Assert.False(ip.ZVerisi(2).Ok);
        }
        finally { try { kopru?.Kill(); } catch { } kopru?.Dispose(); }
    }

    [Fact]
    public void Inpos_dogrudan_lisans_denetiminde_durur()
    {
        // Lisans klasörü Mono'da /usr/share/OblaLin; test açtıysa geri silinir
        var lk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaLin");
        // The folder is deleted afterwards only if this test created it and it is empty.
        bool vardi = Directory.Exists(lk);
        try
        {
            var cfg = new LocalConfig { OkcSicil = "SD0000000001", OkcUygulamaNo = "1", OkcCihazPort = "59000" };
            using var okc = Yarat("INPOS", cfg);
            Assert.IsType<InposDirectOkc>(okc);
            var b = okc.Connect();
            Assert.False(b.Ok);
            Assert.StartsWith("Lisans etkin değil", b.Message);
            // Fiş de bağlantıyla aynı yerde durur
            okc.OpenReceipt("FIS", new Receipt());
            okc.SellItem(new Entry { Name = "EKMEK", Qty = 1, Price = 20, Dept = 2, Vat = 20, Code = "1" });
            okc.Pay(OkcPayType.Nakit, 20, -1, "");
            // The open, sell and pay results are ignored; only closing the receipt must fail with
            // the licence message.
            Assert.StartsWith("Lisans etkin değil", okc.CloseReceipt().Message);
            Assert.StartsWith("Lisans etkin değil", okc.ZReport().Message);
        }
        finally { if (!vardi && Directory.Exists(lk) && !Directory.EnumerateFileSystemEntries(lk).Any()) Directory.Delete(lk); }
    }

    [Fact]
    public void Terazi_protokolleri_agirligi_cozer()
    {
        // One reader set to CAS-SUREKLI is expected to parse lines in every protocol named in the
        // comments below.
        var t = new ScaleReader(new LocalConfig { ScaleType = "CAS-SUREKLI" }, log: false);
        (decimal, bool) P(string satir) { Assert.True(t.Parse(satir), satir); return (t.Kg, t.Stable); }
        Assert.Equal((1.235m, true), P("ST,GS,+001.235kg"));     // CAS
        Assert.Equal((0.8m, false), P("US,GS,+000.800kg"));
        Assert.Equal((1.235m, true), P("S S 1.235 kg"));         // METTLER SICS
        Assert.Equal((0.5m, false), P("S D 0.500 kg"));
        Assert.Equal((2.05m, true), P("S11002050"));              // MAGELLAN / NCR
        Assert.Equal((0m, true), P("S143"));
        Assert.Equal((1.235m, true), P("1235"));                  // BIZERBA gram
        Assert.Equal((0.455m, true), P("0.455"));                 // DIGI / METTLER 8217
        // This line must be rejected.
        Assert.False(t.Parse("ST,NT,-000.010kg"));
        string? barkod = null;
        t.Barkod += b => barkod = b;
        // Parse returns false for this line but raises Barkod with the 13-digit code.
        Assert.False(t.Parse("S08F8690000000017"));
        Assert.Equal("8690000000017", barkod);
    }

    [Fact]
    public void Terazi_akisi_cerceveden_ayrilir_ve_port_ayari_okunur()
    {
        // Spaces and a lowercase parity letter are accepted.
        Assert.Equal((9600, System.IO.Ports.Parity.Even, 7, System.IO.Ports.StopBits.One), ScaleReader.ParseSettings("9600, e ,7, 1"));
        var t = new ScaleReader(new LocalConfig { ScaleType = "DIBAL" }, log: false);
        // Feed is private, so the test reaches it through reflection.
        var feed = typeof(ScaleReader).GetMethod("Feed", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // ACK (el sıkışma) ayıklanır, STX/ETX ile çerçeveli satır parçalar halinde gelir
        feed.Invoke(t, new object[] { "\u0006\u0002ST,GS,+002." });
        // The frame is still open without ETX, so the weight stays 0.
        Assert.Equal(0m, t.Kg);
        feed.Invoke(t, new object[] { "500kg\u0003" });
        // The two pieces join into one line, read as 2.5 kg.
        Assert.Equal(2.5m, t.Kg);
        // sonlandırıcısız, birimle biten satır hemen okunur
        feed.Invoke(t, new object[] { "ST,GS,+000.750kg" });
        Assert.Equal(0.75m, t.Kg);
    }
}
