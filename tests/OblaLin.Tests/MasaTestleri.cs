/*
 * Tests the restaurant table repository against its own freshly named database for each test
 * instance. The constructor points Db at that catalog, seeds the default tables and keeps the
 * first three ids. Dispose deletes every file under OBLALIN_SQL_KLASOR whose name starts with the
 * catalog name. The tests call Repo and re-read the table list to check register locks, releasing
 * tables, deleting them and moving orders between them.
 */
using Microsoft.Data.SqlClient;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Restoran masaları (TBL_PM_MASA): kasa kilidi, bırakma, taşıma. Veritabanı geçici klasörde kurulur.</summary>
[Collection("Veri")]
public class MasaTestleri : IDisposable
{
    /// <summary>
    /// Eight hex characters of a new GUID give each instance its own catalog, so tests in the
    /// shared "Veri" collection never see each other's tables or files.
    /// </summary>
    readonly string katalog = "MASA_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly int m1, m2, m3;

    public MasaTestleri()
    {
        // Only InitialCatalog is swapped in the configured connection string, and Db.Init runs
        // before any Repo call below.
        Db.Init(new SqlConnectionStringBuilder(new LocalConfig().ConnectionString) { InitialCatalog = katalog }.ConnectionString);
        Repo.MasaVarsayilan();
        // Indexing ms[2] requires the default seeding to create at least three tables.
        var ms = Repo.Masalar();
        (m1, m2, m3) = (ms[0].Id, ms[1].Id, ms[2].Id);
    }

    public void Dispose()
    {
        // OBLALIN_SQL_KLASOR must be set, because a null path makes Directory.GetFiles throw.
        var kok = Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR")!;
        foreach (var f in Directory.GetFiles(kok, katalog + "*", SearchOption.AllDirectories)) File.Delete(f);
    }

    /// <summary>
    /// The entry name is the only part that varies, so later reads tell orders apart by
    /// Entries[0].Name.
    /// </summary>
    static Receipt Adisyon(string ad) => new() { Type = "FIS", Entries = { new Entry { K = "I", Name = ad, Code = "1", Qty = 1m, Price = 10m } } };
    /// <summary>
    /// Reads the whole list again on each call, so every assertion sees the current database state.
    /// </summary>
    static Masa Oku(int id) => Repo.Masalar().First(x => x.Id == id);

    [Fact]
    public void Masa_kasaya_kilitlenir_baska_kasa_acamaz_kilit_15_dakikada_duser()
    {
        Assert.True(Repo.MasaAl(m1, "KASA 001").ok);
        var ikinci = Repo.MasaAl(m1, "KASA 002");
        Assert.False(ikinci.ok);
        Assert.Equal("KASA 001", ikinci.holder);
        Assert.True(Repo.MasaAl(m1, "KASA 001").ok);          // aynı kasa yeniden açar
        var yok = Repo.MasaAl(-5, "KASA 001");                  // olmayan masa: kimde olduğu boş döner
        Assert.Equal((false, ""), (yok.ok, yok.holder));

        // Moving KILITZAMAN back 20 minutes puts the lock past the 15-minute limit without
        // waiting.
        Db.Exec("UPDATE TBL_PM_MASA SET KILITZAMAN = DATEADD(MINUTE,-20,GETDATE()) WHERE ID=@i", ("@i", m1));
        Assert.Equal("", Oku(m1).Kilit);                       // eski kilit planda görünmez
        Assert.True(Repo.MasaAl(m1, "KASA 002").ok);
        Assert.Equal("KASA 002", Oku(m1).Kilit);
        Repo.MasaGuncelle(m1, Adisyon("Eski"), "KASA 001");    // kilidi düşen kasanın kaydı masaya yazılmaz
        // Dolu is still false, so the write from KASA 001 was ignored, and the lock still belongs
        // to KASA 002.
        Assert.True(!Oku(m1).Dolu && Oku(m1).Kilit == "KASA 002");
    }

    [Fact]
    public void Birakilan_masada_adisyon_kalir_kilit_kalkar_dolu_masa_silinmez()
    {
        Repo.MasaAl(m1, "KASA 001");
        Repo.MasaGuncelle(m1, Adisyon("Çay"), "KASA 001");
        // Passing back the table's own order keeps it on the table, while the null call below
        // clears it.
        Repo.MasaBirak(m1, Oku(m1).Adisyon);
        var m = Oku(m1);
        Assert.True(m.Dolu && m.Kilit == "" && m.Acilis != null);
        var (ok, rc, _) = Repo.MasaAl(m1, "KASA 002");
        Assert.True(ok);
        Assert.Equal("Çay", rc!.Entries[0].Name);
        // A full table cannot be deleted, and it is counted as the only occupied one.
        Assert.False(Repo.MasaSil(m1));
        Assert.Equal(1, Repo.MasaDoluSayisi());

        Repo.MasaBirak(m1, null);                                // hesap kapandı
        Assert.True(!Oku(m1).Dolu && Oku(m1).Acilis == null && Repo.MasaSil(m1));
    }

    [Fact]
    public void Tasima_yalniz_bos_ve_kilitsiz_masaya_olur_kaynak_bosalir()
    {
        // Releasing with an order fills m1 and m3 without taking a lock, and m2 stays empty.
        Repo.MasaBirak(m1, Adisyon("Tost"));
        Repo.MasaBirak(m3, Adisyon("Ayran"));
        Assert.False(Repo.MasaTasi(m1, m3));                     // hedef dolu
        Assert.False(Repo.MasaTasi(m2, m1));                     // kaynak boş
        Repo.MasaAl(m1, "KASA 002");
        Assert.False(Repo.MasaTasi(m1, m2));                     // kaynak başka kasada açık
        Repo.MasaBirak(m1, Oku(m1).Adisyon);
        Repo.MasaAl(m2, "KASA 002");
        Assert.False(Repo.MasaTasi(m1, m2));                     // hedef başka kasada açık
        Assert.True(Oku(m1).Dolu);
        Repo.MasaBirak(m2, null);

        // Both conditions now hold: the source m1 is full and unlocked, and the target m2 is empty
        // and unlocked.
        Assert.True(Repo.MasaTasi(m1, m2));
        Assert.False(Oku(m1).Dolu);
        Assert.Equal("Tost", Oku(m2).Adisyon!.Entries[0].Name);
        Assert.Equal("Ayran", Oku(m3).Adisyon!.Entries[0].Name);
    }
}
