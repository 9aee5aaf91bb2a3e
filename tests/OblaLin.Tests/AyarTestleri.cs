/*
 * Tests AyarKurallari without any screen. Denetle returns an empty string for valid settings and
 * an error message otherwise. XYaz clears the e-document "encrypted" flag when the stored password
 * changes. Aktar is a three-way merge that copies onto the current settings only what changed
 * between the screen's starting copy and its edited copy, for both Ayarlar and LocalConfig.
 */
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Ayarlar ekranının kaydetme ve uygulama kuralları (AyarKurallari).</summary>
public class AyarTestleri
{
    [Fact]
    public void Harfli_kasiyer_sifresi_ve_dokuzuncu_departman_kaydedilmez()
    {
        var a = Ayarlar.Default();
        Assert.Equal("", AyarKurallari.Denetle(a));
        a.Cashiers[0].Pass = "12a";
        Assert.Contains("yalnızca rakam", AyarKurallari.Denetle(a));
        // The password is made all digits again so that the department limit is the only error
        // left.
        a.Cashiers[0].Pass = "12";
        a.Depts.Add(new Dept { No = 9, Vat = 20m, Name = "FAZLA" });
        Assert.Equal("En fazla 8 departman tanımlanabilir", AyarKurallari.Denetle(a));
    }

    [Fact]
    public void eBelge_parolasi_degisince_sifresiz_sayilir()
    {
        var a = Ayarlar.Default();
        a.X["entParola"] = "eski"; a.X["entSifreli"] = "1";
        // Rewriting the same password, or writing another key, leaves entSifreli as "1"; only a
        // different entParola value resets it to "0".
        AyarKurallari.XYaz(a, "entParola", "eski");
        AyarKurallari.XYaz(a, "entOrtam", "TEST");
        Assert.Equal("1", a.XV("entSifreli"));
        AyarKurallari.XYaz(a, "entParola", "yeni");
        Assert.Equal("0", a.XV("entSifreli"));
    }

    [Fact]
    public void Kaydederken_yalniz_ekranda_degisenler_yazilir()
    {
        var ilk = Ayarlar.Default();
        var ekran = J.Clone(ilk);
        ekran.Msg1 = "MARKET"; ekran.X["entOrtam"] = "TEST"; ekran.Opt["mergeQty"] = false;
        var guncel = J.Clone(ilk);                       // ekran açıkken servis işlemi kaydetti
        guncel.X["qrMenuKod"] = "KOD"; guncel.ServicePass = "1234";
        // Fields that are equal in ilk and ekran keep guncel's value, so the qrMenuKod and
        // ServicePass saved meanwhile survive, while the three screen edits are applied.
        AyarKurallari.Aktar(ilk, ekran, guncel);
        Assert.Equal(("MARKET", "TEST", false), (guncel.Msg1, guncel.XV("entOrtam"), guncel.O("mergeQty")));
        Assert.Equal(("KOD", "1234"), (guncel.XV("qrMenuKod"), guncel.ServicePass));

        var cfg = new LocalConfig();
        var cIlk = J.Clone(cfg); var c = J.Clone(cfg);
        c.OkcType = "HUGIN"; c.Theme = "ACIK";
        cfg.MerkezSonDosya = 42;                         // senkron bu arada ilerledi
        AyarKurallari.Aktar(cIlk, c, cfg);
        Assert.Equal(("HUGIN", "ACIK", 42L), (cfg.OkcType, cfg.Theme, cfg.MerkezSonDosya));
    }
}
