/*
 * Tests FrBelge's .frx document designs. For each document type a default design is written, read
 * back and rendered to page bitmaps at 203 dpi; rolls grow in height while A4 invoices break onto
 * more pages. Missing or broken designs give an error starting with "Dizayn", and DizaynSheet
 * previews the first page. BelgeBaskiTestleri reprints through PosView.BelgeYazdir to a printer
 * that does not exist and counts fallback lines in the day's log. DizaynlarlaCalis and Dispose
 * remove the design files and any PRINT folder the tests created.
 */
using System.Drawing;
using System.Reflection;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Belge dizaynları (PRINT\*.frx): hazır dizaynın yazılması, yeniden okunup satış belgesiyle sayfa sayfa çizilmesi.</summary>
public partial class FastReportTestleri
{
    /// <summary>PRINT klasörü programın yanındadır; test yazdığı dizaynları siler, klasör önceden yoksa onu da.</summary>
    static void DizaynlarlaCalis(Action<Ayarlar> is_)
    {
        // Records whether the PRINT folder existed beforehand, so that only a folder the test
        // created is removed afterwards.
        var vardi = Directory.Exists(FrBelge.Klasor);
        try { is_(Ayarlar.Default()); }
        finally
        {
            foreach (var t in FrBelge.Turler) File.Delete(FrBelge.Yol(t.Anahtar));
            if (!vardi && Directory.Exists(FrBelge.Klasor)) Directory.Delete(FrBelge.Klasor, true);
        }
    }

    /// <summary>
    /// Each extra line has quantity 1, price 10 and VAT 20, so the rendered length depends only on
    /// the line count.
    /// </summary>
    static Doc Satis(string key, int ekKalem)
    {
        var d = FrBelge.OrnekBelge(key);
        for (var i = 0; i < ekKalem; i++)
            d.Rc.Entries.Add(new Entry { K = "I", Code = "K" + i, Name = "ÜRÜN " + i, Qty = 1, Price = 10, Vat = 20, Unit = "ADET" });
        return d;
    }

    [Fact]
    public void Hazir_dizaynlar_yazilir_okunur_ve_satis_belgesi_sayfa_sayfa_cizilir() => DizaynlarlaCalis(a =>
    {
        foreach (var t in FrBelge.Turler)
        {
            FrBelge.VarsayilanYaz(t.Anahtar, a);
            Assert.True(FrBelge.Var(t.Anahtar), t.Anahtar);
            var s = FrBelge.Sayfalar(t.Anahtar, FrBelge.OrnekVeri(t.Anahtar, a), out var hata);
            Assert.Null(hata);
            Assert.Single(s);
            // At 203 dpi, 80 mm gives 80 / 25.4 × 203 ≈ 639.4, which rounds to 640 px, and A4's
            // 210 mm gives ≈ 1678.3, which rounds to 1679 px.
            Assert.Equal(t.Rulo ? 640 : 1679, s[0].Width);   // 80 mm rulo ya da A4, 203 dpi
            s[0].Dispose();
        }

        // Rulo sınırsız boydadır: satır bandı her kalem için yinelendiğinden kalem ekledikçe fiş uzar.
        var kisa = FrBelge.Sayfalar("fis", FrBelge.Veri(Satis("fis", 0), a), out _);
        var uzun = FrBelge.Sayfalar("fis", FrBelge.Veri(Satis("fis", 10), a), out _);
        // Ten extra lines must add more than 300 px, that is, over 30 px per line.
        Assert.True(uzun[0].Height > kisa[0].Height + 10 * 30, kisa[0].Height + " → " + uzun[0].Height);

        // A4 faturada sığmayan kalemler yeni sayfaya geçer; her sayfa ayrı resimdir.
        var sayfalar = FrBelge.Sayfalar("fatura", FrBelge.Veri(Satis("fatura", 70), a), out var h);
        Assert.Null(h);
        // Seventy extra lines do not fit on one A4 page.
        Assert.True(sayfalar.Count >= 2, sayfalar.Count.ToString());
        // Every page is a full A4 at 203 dpi: 297 mm gives 297 / 25.4 × 203 ≈ 2373.6, which rounds
        // to 2374 px.
        Assert.All(sayfalar, p => Assert.Equal(new Size(1679, 2374), p.Size));
        foreach (var b in kisa.Concat(uzun).Concat(sayfalar)) b.Dispose();
    });

    [Fact]
    public void Dizayn_yoksa_ya_da_bozuksa_hata_Dizayn_ile_baslar() => DizaynlarlaCalis(a =>
    {
        // «Dizayn» ile başlayan hata belge baskısını düz yazıya düşürür (PosView.BelgeYazdir).
        var veri = FrBelge.OrnekVeri("iade", a);
        // With no design file, Sayfalar returns no pages and an error message instead of throwing.
        Assert.Empty(FrBelge.Sayfalar("iade", veri, out var yok));
        Assert.StartsWith("Dizayn dosyası yok", yok);
        Directory.CreateDirectory(FrBelge.Klasor);
        // A non-numeric PaperWidth makes loading fail, which gives the "Dizayn hatası" message
        // rather than "Dizayn dosyası yok".
        File.WriteAllText(FrBelge.Yol("iade"), "<Report><ReportPage PaperWidth=\"sekiz\" /></Report>");
        Assert.Empty(FrBelge.Sayfalar("iade", veri, out var bozuk));
        Assert.StartsWith("Dizayn hatası", bozuk);
    });

    [Fact]
    public void Dizayn_ekrani_dizaynin_ilk_sayfasini_onizler_bozuksa_hatayi_gosterir() => DizaynlarlaCalis(a =>
    {
        using var f = new Form { Width = 1366, Height = 768 };
        var s = new DizaynSheet("fatura", "Fatura dizaynı", a) { Dock = DockStyle.Fill };
        f.Controls.Add(s); f.Show();
        // SonSayfa 0 means no page was previewed.
        Assert.Equal(0, s.SonSayfa);                          // dizayn yok: düz yazı bilgisi
        FrBelge.VarsayilanYaz("fatura", a);
        // Yenile re-reads the design file, so the page count and size reflect the design written
        // just before.
        s.Yenile(false);
        Assert.Equal("", s.SonHata);
        Assert.Equal((1, new Size(1679, 2374)), (s.SonSayfa, s.SonBoyut));
        File.WriteAllText(FrBelge.Yol("fatura"), "bozuk");
        s.Yenile(false);
        Assert.Equal(0, s.SonSayfa);
        Assert.StartsWith("Dizayn hatası", s.SonHata);
    });
}

/// <summary>Belge listesinden yeniden basım (PosView.BelgeYazdir): dizayn varsa dizaynla yazıcıya, dizayn bozuksa düz yazıyla.</summary>
[Collection("Veri")]
public class BelgeBaskiTestleri : IDisposable
{
    /// <summary>
    /// A catalog name unique to each test instance gives the test its own database, whose files
    /// Dispose deletes by this prefix.
    /// </summary>
    readonly string katalog = "FRB_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly Form form = new() { Width = 1366, Height = 768 };
    readonly PosView view;
    readonly bool printVardi = Directory.Exists(FrBelge.Klasor);

    public BelgeBaskiTestleri()
    {
        // Only InitialCatalog is changed from the default connection string.
        Db.Init(new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(new LocalConfig().ConnectionString) { InitialCatalog = katalog }.ConnectionString);
        view = new PosView(new LocalConfig { KasaNo = "001", OkcType = "SIMULATOR" }) { Dock = DockStyle.Fill };
        form.Controls.Add(view); form.Show();
        // Pumps messages with short sleeps so the view finishes loading before the test runs.
        for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(5); }
    }

    public void Dispose()
    {
        form.Dispose();
        File.Delete(FrBelge.Yol("fis"));
        if (!printVardi && Directory.Exists(FrBelge.Klasor)) Directory.Delete(FrBelge.Klasor, true);
        // The database folder is read from OBLALIN_SQL_KLASOR, and files starting with this test's
        // catalog name are deleted from it and its subfolders.
        var kok = Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR")!;
        foreach (var f in Directory.GetFiles(kok, katalog + "*", SearchOption.AllDirectories)) File.Delete(f);
    }

    [Fact]
    public void Yeniden_basim_dizaynla_yazici_yoluna_gider_bozuk_dizaynda_duz_yaziya_duser()
    {
        const BindingFlags B = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        // Reaches the view's settings object through its A field so that the receipt printer name
        // can be changed directly.
        var a = (Ayarlar)view.GetType().GetField("A", B)!.GetValue(view)!;
        // CUPS'ta olmayan bir yazıcı: baskı yazıcı adımına dek gider, kâğıda çıkmaz.
        a.X["prnFis"] = "OBLALIN-DENEME-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var d = FrBelge.OrnekBelge("fis");
        // The day's POS log is named yyyyMMdd.log, and each fall back to plain text for the
        // receipt adds one line containing "DİZAYN (fis)", which Dusus counts.
        var gunluk = Path.Combine(Klasorler.LogPos, DateTime.Now.ToString("yyyyMMdd") + ".log");
        int Dusus() => File.Exists(gunluk) ? File.ReadAllLines(gunluk).Count(l => l.Contains("DİZAYN (fis)")) : 0;
        string Bas() => (string)view.GetType().GetMethod("BelgeYazdir", B)!.Invoke(view, new object[] { d })!;

        FrBelge.VarsayilanYaz("fis", a);
        var once = Dusus();
        // Either printer error is accepted, because both show that printing reached the printer
        // step.
        static void YaziciHatasi(string h) => Assert.True(h.StartsWith("Yazıcı bulunamadı") || h.StartsWith("Yazdırılamadı"), h);
        YaziciHatasi(Bas());                                            // dizayn çizildi, yazıcıda durdu
        Assert.Equal(once, Dusus());                                    // düz yazıya düşülmedi

        // A broken design makes the reprint fall back to plain text, which adds exactly one log
        // line and still fails at the same printer.
        File.WriteAllText(FrBelge.Yol("fis"), "bozuk");
        YaziciHatasi(Bas());                                            // düz yazı da aynı yazıcıya
        Assert.Equal(once + 1, Dusus());
    }
}
