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
        a.Cashiers[0].Pass = "12";
        a.Depts.Add(new Dept { No = 9, Vat = 20m, Name = "FAZLA" });
        Assert.Equal("En fazla 8 departman tanımlanabilir", AyarKurallari.Denetle(a));
    }

    [Fact]
    public void eBelge_parolasi_degisince_sifresiz_sayilir()
    {
        var a = Ayarlar.Default();
        a.X["entParola"] = "eski"; a.X["entSifreli"] = "1";
        AyarKurallari.XYaz(a, "entParola", "eski");
        AyarKurallari.XYaz(a, "entOrtam", "TEST");
        Assert.Equal("1", a.XV("entSifreli"));
        AyarKurallari.XYaz(a, "entParola", "yeni");
        Assert.Equal("0", a.XV("entSifreli"));
    }

    [Fact]
    public void Kaydedilen_kasa_ayarlari_programin_nesnesine_gecer()
    {
        var cfg = new LocalConfig();
        var kopya = J.Clone(cfg);
        kopya.OkcType = "HUGIN"; kopya.Theme = "ACIK"; kopya.ScaleEnabled = true; kopya.UiZoom = 1.25;
        AyarKurallari.Aktar(kopya, cfg);
        Assert.Equal(("HUGIN", "ACIK", true, 1.25), (cfg.OkcType, cfg.Theme, cfg.ScaleEnabled, cfg.UiZoom));
    }
}
