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

    [Fact]
    public void Tanitim_veritabani_ayri_yenileyince_silinir()
    {
        Assert.False(Tanitim.Acik);      // bu derleme kasanınki: TANITIM sabiti yok
        string klasor = Path.Combine(Path.GetTempPath(), "tanitim-test-" + Guid.NewGuid().ToString("N"));
        string? eski = Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR");
        Environment.SetEnvironmentVariable("OBLALIN_SQL_KLASOR", klasor);
        try
        {
            const string cs = @"Server=.\SQLEXPRESS;Database=OBLALIN;Trusted_Connection=True;TrustServerCertificate=True";
            var t = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(Tanitim.DbHazirla(cs, false));
            Assert.Equal("OBLALIN_TANITIM", t.InitialCatalog);
            Assert.Equal(@".\SQLEXPRESS", t.DataSource);
            object Sor(string sql)
            {
                using var c = new Microsoft.Data.SqlClient.SqlConnection(new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(cs) { InitialCatalog = "master" }.ConnectionString);
                c.Open();
                using var k = new Microsoft.Data.SqlClient.SqlCommand(sql, c);
                return k.ExecuteScalar();
            }
            Sor("CREATE DATABASE OBLALIN_TANITIM");
            Sor("CREATE DATABASE OBLALIN");
            Tanitim.DbHazirla(cs, false);
            Assert.NotEqual(DBNull.Value, Sor("SELECT DB_ID('OBLALIN_TANITIM')"));
            Tanitim.DbHazirla(cs, true);
            Assert.Equal(DBNull.Value, Sor("SELECT DB_ID('OBLALIN_TANITIM')"));
            Assert.NotEqual(DBNull.Value, Sor("SELECT DB_ID('OBLALIN')"));      // kasanın veritabanına dokunulmaz
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBLALIN_SQL_KLASOR", eski);
            try { Directory.Delete(klasor, true); } catch { }
        }
    }
}
