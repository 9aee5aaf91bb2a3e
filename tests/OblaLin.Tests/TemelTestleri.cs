using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Programın açılışta yaptığı işler: çalışma klasörleri, yerel ayar dosyası, günlük.
/// oblalin.json'u MerkezSenkTestleri de kullanır: aynı koleksiyonda, sırayla.</summary>
[Collection("Veri")]
public class TemelTestleri
{
    [Fact]
    public void Klasorler_hazirlanir_ve_gunluk_yazilir()
    {
        Klasorler.Hazirla();
        foreach (var d in new[] { Klasorler.Data, Klasorler.Hareket, Klasorler.LogPos, Klasorler.Yedek })
            Assert.True(Directory.Exists(d), d);
        Assert.All(Klasorler.EBelgeAlt, x => Assert.True(Directory.Exists(Path.Combine(Klasorler.EBelge, x))));
        var iz = "deneme-" + Guid.NewGuid().ToString("N");
        Log.Write(iz);
        var dosya = Path.Combine(Klasorler.LogPos, DateTime.Now.ToString("yyyyMMdd") + ".log");
        Assert.Contains(iz, File.ReadAllText(dosya));
    }

    [Fact]
    public void Yerel_ayar_kaydedilip_yeniden_okunur()
    {
        var yol = Path.Combine(AppContext.BaseDirectory, "oblalin.json");
        File.Delete(yol);
        var ilk = LocalConfig.Load();          // dosya yoksa varsayılan yazılır
        Assert.True(File.Exists(yol));
        ilk.KasaNo = "7";
        ilk.Save();
        Assert.Equal("7", LocalConfig.Load().KasaNo);
        File.WriteAllText(yol, "{ bozuk");
        Assert.NotEqual("7", LocalConfig.Load().KasaNo);   // bozuk dosya varsayılana döner
        Assert.Equal("{ bozuk", File.ReadAllText(yol));    // ama üstüne varsayılan yazılmaz
    }
}
