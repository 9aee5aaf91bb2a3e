using System.Text;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

// Derlemede olmayan dosyalara dayanan lisans testleri: CevrimiciLisansTest ve Guncelleme (EfMukellef, EBelge).
// Deneme derlemesinde geçiyorlar; o dosyalar derlemeye girince test projesindeki
// Compile Remove satırı silinir.
public partial class LisansTestleri
{
    [Fact]
    public void Lisans_testi_cevrimdisi_denetimleri_hatasiz()
    {
        // --lisans-testi'nin çağırdığı yol (Program.cs derlemeye girene dek doğrudan): sunucusuz 42 denetim.
        var (n, hatalar) = CevrimiciLisansTest.Calistir();
        Assert.Equal(42, n);
        Assert.Empty(hatalar);
        Assert.Equal(CevrimiciLisans.GomuluAcikAnahtar, CevrimiciLisans.AcikAnahtarPem);   // test anahtarı geri kondu
    }

    [Fact]
    public void Guncelleme_testi_hatasiz()
    {
        // --guncelleme-testi'nin çağırdığı öz denetim: surum.txt çözümü, sürüm karşılaştırması, indirilen dosyanın
        // denetimi, yer değiştirme ve geri alma (geçici klasörde, ağa çıkmadan).
        Assert.StartsWith("GÜNCELLEME: 13 kontrol, 0 hata", Guncelleme.Denetle());
    }

    [Fact]
    public void Guncelleme_imzasi_bozuk_ya_da_yoksa_kurulmaz()
    {
        var a = new TestAnahtari();
        string sha = string.Concat(Enumerable.Repeat("cd", 32)), commit = string.Concat(Enumerable.Repeat("ab", 20));
        string veri = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "{\"tur\":\"SURUM\",\"commit\":\"" + commit + "\",\"boyut\":105000000,\"sha256\":\"" + sha + "\"}"));
        Guncelleme.Surum Surum(string imza) => new() { Commit = commit, Tarih = "2026-12-01 10:00", Boyut = 105000000, Sha256 = sha, ImzaVeri = veri, Imza = imza };
        Assert.Equal("", Guncelleme.ImzaHatasi(Surum(a.Imzala(veri)), a.Pem));                                   // kendi anahtarıyla geçer
        Assert.Contains("imzası doğrulanamadı", Guncelleme.ImzaHatasi(Surum(a.Imzala(veri))));                   // gömülü anahtar yürürlükte
        Assert.Contains("imzalı değil", Guncelleme.ImzaHatasi(Surum("")));
        var baska = Surum(a.Imzala(veri));
        baska.Sha256 = string.Concat(Enumerable.Repeat("ef", 32));
        Assert.Contains("bu sürüme ait değil", Guncelleme.ImzaHatasi(baska, a.Pem));
    }
}
