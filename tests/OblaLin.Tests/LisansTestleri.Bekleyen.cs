using System.Text;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

// Derlemede olmayan dosyalara dayanan lisans testleri: CevrimiciLisansTest ve Guncelleme (EfMukellef, EBelge),
// Tanitim.DbHazirla (SqlClient). Deneme derlemesinde geçiyorlar; o dosyalar derlemeye girince test projesindeki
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

/// <summary>Tanıtım programının veritabanı (SQL stand-in'inin klasöründe; diğer veri testleriyle aynı koleksiyonda, sırayla).</summary>
[Collection("Veri")]
public class TanitimTestleri
{
    [Fact]
    public void Tanitim_veritabani_ayri_yenileyince_silinir()
    {
        Assert.False(Tanitim.Acik);      // bu derleme kasanınki: TANITIM sabiti yok
        // SQL stand-in'inin klasörü süreç boyunca tek geçici klasör (diğer veri testleriyle aynı); bu test kendi adlı veritabanlarında.
        string kok = Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR") ?? "";
        if (kok == "") Environment.SetEnvironmentVariable("OBLALIN_SQL_KLASOR", kok = Path.Combine(Path.GetTempPath(), "oblalin-sql-" + Guid.NewGuid().ToString("N")));
        string kasa = "TAN_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string cs = @"Server=.\SQLEXPRESS;Database=" + kasa + ";Trusted_Connection=True;TrustServerCertificate=True";
        object Sor(string sql)
        {
            using var c = new Microsoft.Data.SqlClient.SqlConnection(new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(cs) { InitialCatalog = "master" }.ConnectionString);
            c.Open();
            using var k = new Microsoft.Data.SqlClient.SqlCommand(sql, c);
            return k.ExecuteScalar();
        }
        try
        {
            var t = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(Tanitim.DbHazirla(cs, false));
            Assert.Equal(kasa + "_TANITIM", t.InitialCatalog);
            Assert.Equal(@".\SQLEXPRESS", t.DataSource);
            Sor("CREATE DATABASE " + kasa + "_TANITIM");
            Sor("CREATE DATABASE " + kasa);
            Tanitim.DbHazirla(cs, false);
            Assert.NotEqual(DBNull.Value, Sor("SELECT DB_ID('" + kasa + "_TANITIM')"));
            Tanitim.DbHazirla(cs, true);
            Assert.Equal(DBNull.Value, Sor("SELECT DB_ID('" + kasa + "_TANITIM')"));
            Assert.NotEqual(DBNull.Value, Sor("SELECT DB_ID('" + kasa + "')"));      // kasanın veritabanına dokunulmaz
        }
        finally
        {
            foreach (var f in Directory.GetFiles(kok, kasa + "*", SearchOption.AllDirectories)) File.Delete(f);
        }
    }
}
