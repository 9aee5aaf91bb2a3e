/*
 * Tests the data layer on a new database for each test: the constructor points Db at a randomly
 * named catalog, loads settings and moves the move and data directories into a temporary root, and
 * Dispose deletes that root plus files in the SQL folder whose names start with the catalog or
 * "OBLALIN.". The helpers Urun, Kalem and Sat build receipts from the products Db.Init seeds and
 * save them with Repo.SaveDoc, so most tests rely on that seed data. The local Denetle parser
 * checks the Hr/Hi move files by recomputing each document's totals. SqlKlasoru sets
 * OBLALIN_SQL_KLASOR before any class in the "Veri" collection starts, and the collection runs
 * those classes one after another.
 */
using System.Text;
using Microsoft.Data.SqlClient;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>
/// Veri katmanı (Db.Init, Repo) SQL Server yerine geçen stubs/Microsoft.Data.SqlClient üzerinde; hareket dosyaları
/// (Hr/Hi) ve Orion aktarımı. Veritabanı her test sınıfı için geçici klasörde yeni kurulur.
/// </summary>
[Collection("Veri")]
public class VeriTestleri : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root folder and its
    /// own catalog.
    /// </summary>
    readonly string kok = Path.Combine(Path.GetTempPath(), "oblalin-veri-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The catalog is "VERI_" plus eight hex characters; Dispose deletes files by this prefix, and
    /// the veri-testi run appends "VT", so its files match the same prefix.
    /// </summary>
    readonly string sqlKok, katalog = "VERI_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly LocalConfig cfg = new();
    readonly Ayarlar a;

    public VeriTestleri()
    {
        Directory.CreateDirectory(kok);
        // The variable has to be set already, normally by the SqlKlasoru fixture; the
        // null-forgiving operator assumes it, and Dispose enumerates this folder.
        sqlKok = Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR")!;   // SqlKlasoru verir; her test kendi veritabanında
        // Only InitialCatalog is replaced, so server and options stay as cfg has them; Init must
        // come before LoadSettings because the settings are read from this database.
        Db.Init(new SqlConnectionStringBuilder(cfg.ConnectionString) { InitialCatalog = katalog }.ConnectionString);
        a = Repo.LoadSettings();
        // These overrides change only the in-memory settings, so Hareket and Orion write under the
        // temp root; they reach the database only if a test calls SaveSettings(a).
        a.X["moveDir"] = Path.Combine(kok, "HAREKET");
        a.X["dataDir"] = Path.Combine(kok, "DATA");
    }

    public void Dispose()
    {
        // A failed delete is ignored so that cleanup of the SQL folder still runs.
        try { Directory.Delete(kok, true); } catch { }
        // Files match by name in any subfolder: the catalog prefix ignores case, while "OBLALIN."
        // is case-sensitive and catches the default database created by the Init test.
        foreach (var f in Directory.GetFiles(sqlKok, "*", SearchOption.AllDirectories)
                     .Where(f => Path.GetFileName(f).StartsWith(katalog, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(f).StartsWith("OBLALIN.")))
            File.Delete(f);
    }

    /// <summary>
    /// First throws when the code is missing, so a missing seed product makes the test fail at
    /// once.
    /// </summary>
    static Product Urun(string kod) => Repo.Products().First(p => p.Code == kod);
    /// <summary>
    /// The VAT rate comes from the product's department in freshly loaded settings, and the price
    /// is the first price level, Prices[0].
    /// </summary>
    static Entry Kalem(Product p, decimal q) => new() { Pid = p.Id, Plu = p.Plu, Name = p.Name, Code = p.Code, Unit = p.Unit, Dept = p.Dept,
        Vat = Repo.LoadSettings().DeptOf(p.Dept).Vat, Price = p.Prices[0], Qty = q };

    /// <summary>
    /// Uses the first cashier and cfg.KasaNo, with one cash payment exactly equal to the calculated
    /// total, so there is no change.
    /// </summary>
    Doc Sat(params (string Kod, decimal Q)[] kalemler)
    {
        var rc = new Receipt { Cashier = a.Cashiers[0].Name };
        foreach (var (k, q) in kalemler) rc.Entries.Add(Kalem(Urun(k), q));
        rc.Payments.Add(new Payment { Type = "NAKIT", Amount = rc.Calc().Total });
        return Repo.SaveDoc(rc, a, cfg.KasaNo, rc.Cashier, "");
    }

    [Fact]
    public void Init_veritabanini_tablolari_ve_ornek_veriyi_kurar()
    {
        // With the default connection string, the database file ends up at
        // localhost_sqlexpress/OBLALIN.sqlite under the SQL folder.
        Db.Init(cfg.ConnectionString);      // programın varsayılan bağlantı dizesi: OBLALIN veritabanı
        Assert.True(File.Exists(Path.Combine(sqlKok, "localhost_sqlexpress", "OBLALIN.sqlite")));
        Assert.Equal(30, Repo.Products().Count);
        Assert.Equal("PERAKENDE MÜŞTERİ", Repo.CustomerByCode("1001")!.Name);
        Assert.NotEmpty(Repo.LoadSettings().Cashiers);
        // Calling Init a second time on the same database must leave the 30 products and the
        // single customer unchanged.
        Db.Init(cfg.ConnectionString);      // ikinci açılış örnekleri çoğaltmaz
        Assert.Equal(30, Repo.Products().Count);
        Assert.Single(Repo.Customers());
    }

    [Fact]
    public void Veri_testi_programin_kendi_denetimlerinden_gecer()
    {
        // --veri-testi: satış, iptal, sepet iptali, askı, Hr/Hi, Z, Orion aktarımı, ürün ve cari yaz-oku.
        int r = VeriTesti.Run(new SqlConnectionStringBuilder(cfg.ConnectionString) { InitialCatalog = katalog + "VT" }.ConnectionString, kok);
        Assert.True(r == 0, File.ReadAllText(Path.Combine(kok, "veri-raporu.txt")));
    }

    [Fact]
    public void Ayarlar_kasiyer_ve_departmanlar_kaydedilip_okunur()
    {
        a.Msg1 = "DENEME MARKET";
        a.Cashiers.Add(new Cashier { Code = "0042", Name = "AYŞE", Pass = "4242", Role = "R" });
        a.Depts.First().Vat = 1;
        Repo.SaveSettings(a);
        var b = Repo.LoadSettings();
        Assert.Equal("DENEME MARKET", b.Msg1);
        Assert.Contains(b.Cashiers, c => c.Code == "0042" && c.Name == "AYŞE" && c.Pass == "4242");
        // DeptOf looks up by department number, so this checks that the changed VAT of the first
        // department was stored.
        Assert.Equal(1, b.DeptOf(a.Depts.First().No).Vat);
    }

    [Fact]
    public void Urun_ve_cari_kaydedilir_guncellenir_silinir()
    {
        var p = new Product { Name = "ÇİĞ KÖFTE", Code = "TST0001", Prices = new[] { 55.5m, 50m, 45m }, Dept = 2, Group = "MANAV", Slot = 9 };
        Repo.SaveProduct(p);
        // With 30 seeded products, the next locally assigned PLU is 990031.
        Assert.Equal("990031", p.Plu);                 // 30 örnekten sonra yerel PLU
        Repo.SetStock(p.Id, 12);
        var geri = Urun("TST0001");
        // Stock is nullable; Value throws if SetStock did not store a value.
        Assert.Equal((55.5m, 12m, "MANAV"), (geri.Prices[0], geri.Stock!.Value, geri.Group));
        Repo.DeleteProduct(p.Id);
        Assert.DoesNotContain(Repo.Products(), x => x.Code == "TST0001");

        var cu = new Customer { Name = "İLHAN ŞEN", Phone = "05321112233", TaxNo = "12345678901", City = "İZMİR" };
        Repo.SaveCustomer(cu);
        Repo.AddBalance(cu.Id, 150);
        // CustomerByCode also finds a customer by phone number here; the earlier test looked one
        // up by code "1001".
        var c2 = Repo.CustomerByCode("05321112233")!;
        Assert.Equal((cu.Id, 150m, "İZMİR"), (c2.Id, c2.Balance, c2.City));
    }

    [Fact]
    public void Satis_odemeler_ve_kdv_ile_kaydedilir_iptal_edilir_z_kapanir()
    {
        var rc = new Receipt { Cashier = a.Cashiers[0].Name };
        rc.Entries.Add(Kalem(Urun("8682225884300"), 3));              // %20
        rc.Entries.Add(Kalem(Urun("00001"), 1.25m));                  // KG, %1
        // This discount row is one of three entries, but the Live count check below expects 2, so
        // it is not counted as a live line.
        rc.Entries.Add(new Entry { K = "A", Amt = -2m });             // satır indirimi
        var t = rc.Calc().Total;
        rc.Payments.Add(new Payment { Type = "BANK", Bank = 0, Amount = 20 });
        // The cash overpays by 5, so the saved document must report Change = 5.
        rc.Payments.Add(new Payment { Type = "NAKIT", Amount = t - 20 + 5 }); // 5 TL para üstü
        var d = Repo.SaveDoc(rc, a, cfg.KasaNo, rc.Cashier, "");
        var geri = Repo.Docs(cfg.KasaNo, null, null, 5, true).Single(x => x.Id == d.Id);
        Assert.Equal((t, 5m, rc.Calc().Vat), (geri.Total, geri.Change, geri.Vat));
        Assert.Equal(2, geri.Rc.Live.Count());
        // Payment rows come back in insertion order: the bank payment with Bank = 0 is stored with
        // KREDINO 1, and the cash payment with 0.
        Assert.Equal(new[] { 1, 0 }, Db.Query("SELECT KREDINO FROM TBL_FIS_ODEME WHERE FISID=@f ORDER BY ID", r => Db.I(r, "KREDINO"), ("@f", (int)d.Id)));
        // The VAT rows add up to the receipt total, so each row's TUTAR includes the tax.
        Assert.Equal(t, Db.Query("SELECT TUTAR FROM TBL_FIS_KDV WHERE FISID=@f", r => Db.Dc(r, "TUTAR"), ("@f", (int)d.Id)).Sum());

        Repo.CancelDoc(d, a, cfg.KasaNo, rc.Cashier);
        Assert.True(Repo.Docs(cfg.KasaNo, null, null, 5, true).Single(x => x.Id == d.Id).Cancelled);
        Assert.DoesNotContain(Repo.OpenDocs(cfg.KasaNo), x => x.Id == d.Id);
        // After the cancel, the document is flagged Cancelled and left out of OpenDocs, and
        // exactly one open cancel record exists.
        Assert.Single(Repo.OpenCancels(cfg.KasaNo));

        var d2 = Sat(("2000000000017", 2));
        // A sale made after the cancel takes number d.No + 1.
        Assert.Equal(d.No + 1, d2.No);                                  // satış ve iptal aynı sırayı paylaşır
        // The Z number is the last one plus one; after CloseZ no open documents remain and LastZ
        // returns the new number.
        int z = Repo.LastZ(cfg.KasaNo) + 1;
        Repo.CloseZ(cfg.KasaNo, z, "Z METNİ", rc.Cashier);
        Assert.Empty(Repo.OpenDocs(cfg.KasaNo));
        Assert.Equal(z, Repo.LastZ(cfg.KasaNo));
        Assert.Equal("Z METNİ", Repo.ZList(cfg.KasaNo).First().Text);
    }

    [Fact]
    public void Kasanin_satislari_silinince_baska_kasanin_kuyrugu_kalir()
    {
        // Kuyruk.Acik is static, so the finally block resets it; otherwise queueing would carry
        // over into later tests.
        Kuyruk.Acik = true;
        try
        {
            var d1 = Sat(("2000000000017", 1));
            var rc = new Receipt { Cashier = a.Cashiers[0].Name };
            rc.Entries.Add(Kalem(Urun("2000000000017"), 1));
            rc.Payments.Add(new Payment { Type = "NAKIT", Amount = rc.Calc().Total });
            // The second sale is saved on register "002" so its queue entry must survive deleting
            // this register's sales.
            var d2 = Repo.SaveDoc(rc, a, "002", rc.Cashier, "");
            Repo.CancelDoc(d1, a, cfg.KasaNo, rc.Cashier);
            Kuyruk.Ekle("HR", new { dosya = "Hr171226.001", icerik = "" });
            Kuyruk.Ekle("HR", new { dosya = "Hr171226.002", icerik = "" });
            // Deleting this register's sales reports 1, even though both a sale and its cancel
            // were recorded for it.
            Assert.Equal(1, Repo.SatislariSil(cfg.KasaNo));
            var kalan = Db.Query("SELECT TUR, VERI FROM TBL_PM_GIDEN ORDER BY ID", r => (Db.S(r, "TUR"), J.D<System.Text.Json.JsonElement>(Db.S(r, "VERI"))));
            // Only the other register's BELGE entry and the HR entry for file ".002" are left; HR
            // entries are compared by their dosya property, the others by Id.
            Assert.Equal(new[] { ("BELGE", d2.Id.ToString()), ("HR", "Hr171226.002") },
                kalan.Select(k => (k.Item1, k.Item1 == "HR" ? k.Item2.GetProperty("dosya").GetString()! : k.Item2.GetProperty("Id").ToString())));
        }
        finally { Kuyruk.Acik = false; }
    }

    [Fact]
    public void Bekleyen_fisler_yazilir_okunur_temizlenir()
    {
        var rc = new Receipt { Cashier = a.Cashiers[0].Name };
        rc.Entries.Add(Kalem(Urun("00002"), 2));
        Repo.SaveHeld(cfg.KasaNo, 3, rc);
        // Slot -1 is not one of the numbered slots; it comes back through the out parameter as the
        // current receipt.
        Repo.SaveHeld(cfg.KasaNo, -1, rc);
        var held = Repo.LoadHeld(cfg.KasaNo, out var cur);
        Assert.Equal("00002", held[3]!.Entries[0].Code);
        Assert.NotNull(cur);
        Repo.ClearHeld(cfg.KasaNo);
        // After ClearHeld, every numbered slot loads as null.
        Assert.All(Repo.LoadHeld(cfg.KasaNo, out _), Assert.Null);
    }

    [Fact]
    public void Ebelge_numarasi_sirayla_ve_alt_sinirdan_verilir()
    {
        Assert.Equal(1, Repo.EbSiraAl("FEB2026", 1));
        Assert.Equal(2, Repo.EbSiraAl("FEB2026", 1));
        // The second argument is a lower bound: the sequence is at 2, but asking with 100 returns
        // 100, not 3.
        Assert.Equal(100, Repo.EbSiraAl("FEB2026", 100));
        // Each series keeps its own counter, so a new series starts at 1.
        Assert.Equal(1, Repo.EbSiraAl("AEB2026", 1));                // seri başına ayrı sıra
    }

    [Fact]
    public void Masa_acilir_kilitlenir_tasinir_birakilir()
    {
        int m1 = Repo.MasaEkle("MASA 1", "SALON"), m2 = Repo.MasaEkle("MASA 2", "BAHÇE");
        var (ok, _, _) = Repo.MasaAl(m1, "KASA1");
        Assert.True(ok);
        // The lock belongs to the device name, so a second device is refused until the table is
        // released.
        Assert.False(Repo.MasaAl(m1, "KASA2").ok);                      // başka cihaz kilitli masayı alamaz
        var rc = new Receipt(); rc.Entries.Add(Kalem(Urun("00003"), 1));
        Repo.MasaGuncelle(m1, rc, "KASA1");
        Repo.MasaBirak(m1, rc);
        // The move carries the receipt from m1 to m2, leaving m1 empty; m2 then holds it and
        // cannot be deleted.
        Assert.True(Repo.MasaTasi(m1, m2));
        var ms = Repo.Masalar();
        Assert.False(ms.Single(x => x.Id == m1).Dolu);
        Assert.Equal("00003", ms.Single(x => x.Id == m2).Adisyon.Entries[0].Code);
        Assert.False(Repo.MasaSil(m2));                                 // dolu masa silinmez
    }

    [Fact]
    public void Yedek_alinir_ve_en_yeni_yedisi_kalir()
    {
        var yollar = new List<string>();
        for (int i = 0; i < 8; i++)
        {
            // The wait is a little over one second so that each backup gets a different file name.
            if (i > 0) Thread.Sleep(1050);                                // dosya adı saniyeyi taşır
            yollar.Add(Repo.BackupDb()!);
        }
        Assert.All(yollar, y => Assert.StartsWith(Klasorler.Yedek, y));
        // After eight backups the oldest is gone and the other seven still exist with nonzero
        // size.
        Assert.False(File.Exists(yollar[0]));
        Assert.All(yollar.Skip(1), y => Assert.True(File.Exists(y) && new FileInfo(y).Length > 0, y));
        // Backups go into the shared Klasorler.Yedek folder, not the temp root, so the test
        // removes them itself.
        yollar.ForEach(File.Delete);
    }

    // ---------------- Hareket (Hr / Hi) ----------------

    [Fact]
    public void Satis_ve_iptal_gunun_hr_hi_dosyalarini_yazar_yeniden_olusturma_ayni()
    {
        var d1 = Sat(("8682225884300", 2), ("00021", 0.35m));
        var d2 = Sat(("2000000000017", 1));
        Repo.CancelDoc(d2, a, cfg.KasaNo, a.Cashiers[0].Name);
        var sepet = new Receipt(); sepet.Entries.Add(Kalem(Urun("00004"), 1));
        // A basket cancellation is recorded without a saved document; it must show up in the Hi
        // file next to the cancelled sale.
        Repo.AddCancel(cfg.KasaNo, sepet.Calc().Total, a.Cashiers[0].Name, "SEPET", sepet);
        Hareket.Anlik(a, cfg);

        // The file names are Hr or Hi plus today as ddMMyy, with extension ".001".
        string hr = Path.Combine(Hareket.Klasor(a), $"Hr{DateTime.Today:ddMMyy}.001"), hi = Path.Combine(Hareket.Klasor(a), $"Hi{DateTime.Today:ddMMyy}.001");
        var (fis, top, nak, hata) = Denetle(hr, true);
        Assert.Equal("", hata);
        // Only d1 counts as a document in Hr, since d2 was cancelled; amounts are in hundredths,
        // and everything was paid in cash, so total equals cash.
        Assert.Equal((1, d1.Total * 100, d1.Total * 100), (fis, (decimal)top, (decimal)nak));
        var (ifis, itop, _, ihata) = Denetle(hi, false);
        Assert.Equal("", ihata);
        // Hi has two documents, the cancelled sale and the basket; the file has no payment lines,
        // so Denetle skips the payment checks.
        Assert.Equal((2, (d2.Total + sepet.Calc().Total) * 100), (ifis, (decimal)itop));

        byte[] hrOnce = File.ReadAllBytes(hr), hiOnce = File.ReadAllBytes(hi);
        Assert.Equal(2, Hareket.Mevcutlar(a, cfg, DateTime.Today, DateTime.Today).Count);
        // Rebuilding the same day must write byte-identical files and zip the old ones into YDK,
        // with a message containing "yedeklendi".
        var mesaj = Hareket.TekrarOlustur(a, cfg, DateTime.Today, DateTime.Today);
        Assert.Equal(hrOnce, File.ReadAllBytes(hr));
        Assert.Equal(hiOnce, File.ReadAllBytes(hi));
        Assert.Single(Directory.GetFiles(Path.Combine(Hareket.Klasor(a), "YDK"), "*.zip"));
        Assert.Contains("yedeklendi", mesaj);
    }

    [Fact]
    public void Hr_kurallari_iade_fis_ici_iptal_indirim_kart_ve_kdv_kurus_farki()
    {
        var rc = new Receipt { Cashier = a.Cashiers[0].Name };
        // üç KDV diliminde 1,00'er TL, 0,01 ara toplam indirimi: dilimler ayrı yuvarlanınca toplam 3,00 olur, belge 2,99
        rc.Entries.Add(Kalem(Urun("8682225884300"), 1));              // 1,00 %20
        // Price and VAT are overridden after Kalem so that three lines of 1.00 fall in three
        // different VAT rates.
        rc.Entries.Add(Kalem(Urun("00001"), 1)); rc.Entries.Last().Price = 1; rc.Entries.Last().Vat = 10;
        rc.Entries.Add(Kalem(Urun("2000000000017"), 1)); rc.Entries.Last().Price = 1; rc.Entries.Last().Vat = 1;
        // X marks an in-receipt void; the file must hold exactly one IPT line for it.
        rc.Entries.Add(Kalem(Urun("00002"), 1)); rc.Entries.Last().X = true;   // fiş içi iptal
        rc.Entries.Add(new Entry { K = "A", Amt = -0.01m, Sub = true });
        rc.Payments.Add(new Payment { Type = "VERESIYE", Amount = rc.Calc().Total });
        // The credit (VERESIYE) payment needs a saved customer attached to the receipt.
        var cu = new Customer { Name = "VERESİYE MÜŞTERİ" }; Repo.SaveCustomer(cu); rc.CustId = cu.Id;
        Repo.SaveDoc(rc, a, cfg.KasaNo, rc.Cashier, "");
        var iade = new Receipt { Type = "IADE", Cashier = a.Cashiers[0].Name };
        iade.Entries.Add(Kalem(Urun("00003"), 2)); iade.Payments.Add(new Payment { Type = "NAKIT", Amount = iade.Calc().Total });
        Repo.SaveDoc(iade, a, cfg.KasaNo, iade.Cashier, "");
        Hareket.Uret(a, cfg, DateTime.Today, DateTime.Today);

        var hr = Path.Combine(Hareket.Klasor(a), $"Hr{DateTime.Today:ddMMyy}.001");
        var (fis, top, _, hata) = Denetle(hr, true, out var krd);
        Assert.Equal("", hata);
        Assert.Equal(2, fis);
        // The return counts as a negative document, so the day's TOP sum is the sale total minus
        // the return total, in hundredths.
        Assert.Equal((rc.Calc().Total - iade.Calc().Total) * 100, top);          // iade eksi toplam
        // KRD lines are keyed by the credit code from KrediKodu, formatted as two digits.
        Assert.Equal(rc.Calc().Total * 100, krd[Repo.KrediKodu("VERESIYE").ToString("D2")]);
        var satir = File.ReadAllLines(hr, Encoding.GetEncoding(1254));
        Assert.Single(satir, s => s.Split(',')[3] == "IPT");
        Assert.Contains(satir, s => s.Split(',')[3] == "KSY");

        // After these options are set, regenerating the file drops the KSY line, and the return's
        // TOP field shows its negative total as invariant "0.00".
        a.Opt["moveDotFormat"] = true; a.Opt["moveNoSpecial"] = true;
        Hareket.Uret(a, cfg, DateTime.Today, DateTime.Today);
        satir = File.ReadAllLines(hr, Encoding.GetEncoding(1254));
        Assert.DoesNotContain(satir, s => s.Split(',')[3] == "KSY");
        Assert.Contains(satir, s => s.Split(',')[3] == "TOP" && s.Split(',')[5].Trim() == (-iade.Calc().Total).ToString("0.00", Fmt.Inv));
    }

    /// <summary>Programın Hr/Hi denetimindeki kurallar (PosView.DosyaDenetle): biçim, sıra, satış−iptal−indirim ≤ toplam,
    /// ödeme = toplam, KDV matrah+vergi = toplam.</summary>
    static (int fis, long toplam, long nakit, string uyari) Denetle(string yol, bool odemeli) => Denetle(yol, odemeli, out _);
    /// <summary>
    /// Each line needs six comma fields, first field "1", and fields 4 and 5 exactly 12 characters;
    /// field 1 must run 1, 2, 3 across the file. Counters reset at each FIS/FAT and are checked at
    /// SON, all in hundredths.
    /// </summary>
    static (int fis, long toplam, long nakit, string uyari) Denetle(string yol, bool odemeli, out Dictionary<string, decimal> krdKod)
    {
        krdKod = new();
        var n2 = new List<string>(); int fis = 0, sira = 1; long t = 0, n = 0, od = 0, kdv = 0, sat = 0, ipt = 0, topT = 0, ind = 0;
        // Text that does not parse becomes long.MinValue, so a bad amount breaks the sums instead
        // of throwing.
        long Say(string s) => long.TryParse(s.Trim(), out var v) ? v : long.MinValue;
        foreach (var sx in File.ReadAllLines(yol, Encoding.GetEncoding(1254)))
        {
            if (sx.Length == 0) continue;
            var p = sx.Split(',');
            // Malformed lines are recorded and skipped without advancing the sequence counter, so
            // the next line is also reported as out of order.
            if (p.Length != 6 || p[0] != "1" || p[4].Length != 12 || p[5].Length != 12) { n2.Add("biçim: " + sx); continue; }
            if (int.Parse(p[1]) != sira++) n2.Add("sıra " + p[1]);
            switch (p[3])
            {
                case "FIS" or "FAT": fis++; ipt = sat = kdv = od = topT = ind = 0; break;
                // Discounts must be labelled "SNS " or "TOP " in field 4.
                case "IND": ind += Say(p[5]); if (!p[4].StartsWith("SNS ") && !p[4].StartsWith("TOP ")) n2.Add("IND " + sx); break;
                // Both SAT and IPT amounts start after two leading characters of field 5.
                case "SAT": sat += Say(p[5].Substring(2)); break;
                case "IPT": ipt += Say(p[5].Substring(2)); break;
                case "TOP": topT = Say(p[5]); t += topT; break;
                case "NAK": od += Say(p[5]); n += Say(p[5]); break;
                // Field 4 holds the credit code; amounts add up per code across the whole file.
                case "KRD": od += Say(p[5]); krdKod[p[4].Trim()] = krdKod.GetValueOrDefault(p[4].Trim()) + Say(p[5]); break;
                // The tax base comes after two characters of field 4 and the tax is field 5; base
                // plus tax must equal the document total.
                case "KDV": kdv += Say(p[4].Substring(2)) + Say(p[5]); break;
                case "SON":
                    // Math.Abs allows the negative TOP of returns; files without payments (Hi)
                    // check only VAT.
                    if (odemeli && sat - ipt - ind > Math.Abs(topT)) n2.Add("indirim satırı eksik");
                    if (odemeli && od != Math.Abs(topT)) n2.Add($"ödeme {od} ≠ toplam {topT}");
                    if (kdv != Math.Abs(topT)) n2.Add($"KDV {kdv} ≠ toplam {topT}"); break;
            }
        }
        // Returns the count of FIS/FAT, the sum of TOP, the sum of NAK and the warnings joined; an
        // empty string means every check passed.
        return (fis, t, n, string.Join(" · ", n2));
    }

    // ---------------- Orion ----------------

    [Fact]
    public void Urun_dat_programin_aktarimiyla_urunleri_ekler_ve_gunceller()
    {
        Directory.CreateDirectory(a.XV("dataDir"));
        // Fields are code, padded name, price, department, unit and PLU: 4711 must come out as PLU
        // "004711" in department 2, and the short third line is rejected.
        File.WriteAllLines(Path.Combine(a.XV("dataDir"), "URUN.DAT"), new[]
        {
            "00001,DOMATES SALKIM                ,52.50,3,KG,1",
            "8690000000019,ŞALGAM SUYU 1L                ,34.90,2,ADET,4711",
            "8690000000026,BOZUK SATIR",
        }, Encoding.GetEncoding(1254));
        var rapor = new List<string>();
        var m = Orion.Al("1070", a, rapor);
        // Product "00001" is already seeded, so it is updated; the new barcode is inserted.
        Assert.Contains("1 yeni, 1 güncellendi", m);
        Assert.Single(rapor);                                           // bozuk satır bildirilir
        var ps = Repo.Products();
        Assert.Equal((52.5m, "KG", "DOMATES SALKIM"), (Urun("00001").Prices[0], Urun("00001").Unit, Urun("00001").Name));
        Assert.Contains(ps, p => p.Code == "8690000000019" && p.Name == "ŞALGAM SUYU 1L" && p.Plu == "004711" && p.Dept == 2);
    }

    [Fact]
    public void Reyon_dat_urunleri_reyona_atar_ad_degisince_tasir()
    {
        string dosya = Path.Combine(kok, "REYON.DAT");
        var kod = Enumerable.Range(1, 5).Select(i => "RYN000" + i).ToArray();
        foreach (var k in kod) Repo.SaveProduct(new Product { Name = "REYONSUZ " + k, Code = k, Prices = new[] { 1m, 1m, 1m } });
        // Counts products in a group straight from TBL_PM_STOK.
        int Say(string g) => Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM TBL_PM_STOK WHERE GRUP=@g", ("@g", g)));
        // Writes three codes under ad1 with ",7", the next ikinciAdet codes under ad2, one unknown
        // barcode, and seeded "00011" under ad1.
        void Yaz(string ad1, string ad2, int ikinciAdet) => File.WriteAllLines(dosya,
            kod.Take(3).Select(b => $"{b},{ad1,-30},7").Concat(kod.Skip(3).Take(ikinciAdet).Select(b => $"{b},{ad2,-30}"))
                .Append("9999999999999,YOK                           ").Append($"00011,{ad1,-30},7"), Encoding.GetEncoding(1254));

        Yaz("SİGARA", "İÇECEK", 2);
        var r = Orion.ImportReyon(dosya, a, new List<string>());
        // Five products are assigned and two groups created; the unknown barcode is not found, and
        // "00011" keeps its manually set group, MEYVELER.
        Assert.Equal((5, 2, 1, 1), (r.Atanan, r.Yeni, r.Bulunamayan, r.Elle));   // elle reyonu olan ürün (MEYVELER) korunur
        var b = Repo.LoadSettings();
        Assert.Contains("SİGARA", b.Groups); Assert.Contains("İÇECEK", b.Groups);
        // Groups equal to "." are left out of the count, so after the renames the other groups
        // must keep the same number.
        int tus = b.Groups.Count(g => g != ".");

        Yaz("TÜTÜN", "MEŞRUBAT", 1);
        var r2 = Orion.ImportReyon(dosya, b, new List<string>());
        b = Repo.LoadSettings();
        // Both groups are renamed, and RYN0005, missing from the second file, is removed from its
        // group.
        Assert.Equal((2, 1), (r2.AdDegisen, r2.Cikarilan));
        Assert.Equal((3, 1, 0, 0, "MEYVELER"), (Say("TÜTÜN"), Say("MEŞRUBAT"), Say("SİGARA"), Say("İÇECEK"), Urun("00011").Group));
        Assert.DoesNotContain("SİGARA", b.Groups); Assert.DoesNotContain("İÇECEK", b.Groups);
        Assert.Equal(tus, b.Groups.Count(g => g != "."));
    }

    [Fact]
    public void Mesaj_dosyasi_komutu_bir_kez_verir()
    {
        a.X["msgDir"] = kok; a.X["orionKasaId"] = "7";
        // With kasa id "7", the program reads the file with extension "007".
        File.WriteAllText(Path.Combine(kok, "MESAJ.007"), "1260" + "00000000000");
        File.SetLastWriteTime(Path.Combine(kok, "MESAJ.007"), DateTime.Now.AddSeconds(-5));
        Assert.Equal("1260", Orion.Mesaj(a, cfg));
        // The second call returns null, so the same command is delivered only once.
        Assert.Null(Orion.Mesaj(a, cfg));
    }
}

/// <summary>Veritabanı kullanan test sınıfları bu koleksiyonda sırayla çalışır; stand-in'in klasörü (OBLALIN_SQL_KLASOR)
/// hiçbiri başlamadan geçici bir klasöre çevrilir, sonunda silinir.</summary>
[CollectionDefinition("Veri")]
public class VeriKoleksiyonu : ICollectionFixture<SqlKlasoru> { }

public sealed class SqlKlasoru : IDisposable
{
    /// <summary>
    /// This is set only when this fixture set the variable, so Dispose deletes only a folder it
    /// created and leaves a preset folder alone.
    /// </summary>
    readonly string? bizim;
    public SqlKlasoru()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR")))
            Environment.SetEnvironmentVariable("OBLALIN_SQL_KLASOR", bizim = Path.Combine(Path.GetTempPath(), "oblalin-sql-" + Guid.NewGuid().ToString("N")));
    }
    public void Dispose()
    {
        if (bizim != null) try { Directory.Delete(bizim, true); } catch { }
    }
}
