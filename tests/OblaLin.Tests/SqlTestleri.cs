/*
 * Checks the SQL rules the application's database code relies on, through
 * Microsoft.Data.SqlClient, against catalogs stored under OBLALIN_SQL_KLASOR. The constructor
 * creates the catalog and the TBL_T table with a unique index on KOD, using guards, so running it
 * again changes nothing. Each test opens its own connection with Ac and runs single statements
 * through Calis, which returns the first column of the first row. Dispose deletes every file whose
 * name starts with the catalog name, including the backup written into the yedek subfolder.
 */
using Microsoft.Data.SqlClient;
using Xunit;

namespace OblaLin.Tests;

/// <summary>SQL Server yerine geçen SQLite istemcisinin (stubs/Microsoft.Data.SqlClient) işlerin dayandığı çeviri kuralları:
/// koruma (IF OBJECT_ID/COL_LENGTH), TOP, MERGE, OUTPUT INSERTED, tekil anahtar → 2627, Türkçe harf büyüklüğü, yedek dosyası.
/// Veritabanları geçici bir klasörde durur (OBLALIN_SQL_KLASOR).</summary>
[Collection("Veri")]
public class SqlTestleri : IDisposable
{
    readonly string db = "SQLTEST_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly string kok;

    public SqlTestleri()
    {
        kok = Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR") ?? "";
        // The assignment inside the call also stores the new folder in kok.
        if (kok == "") Environment.SetEnvironmentVariable("OBLALIN_SQL_KLASOR", kok = Path.Combine(Path.GetTempPath(), "oblalin-sql-" + Guid.NewGuid().ToString("N")));
        using var m = Ac("master");
        // The catalog is created through dynamic SQL only when DB_ID finds none, with a Turkish
        // case-insensitive collation.
        Calis(m, "IF DB_ID(@n) IS NULL EXEC('CREATE DATABASE [' + @n + '] COLLATE Turkish_CI_AS')", ("@n", db));
        using var c = Ac(db);
        // TBL_T starts with four columns: ID, KOD, DEGER and TARIH.
        Calis(c, "IF OBJECT_ID('dbo.TBL_T') IS NULL CREATE TABLE dbo.TBL_T(ID INT IDENTITY(1,1) PRIMARY KEY, KOD VARCHAR(20) COLLATE Turkish_CI_AS NOT NULL, DEGER NVARCHAR(MAX) NULL, TARIH DATETIME NOT NULL DEFAULT GETDATE())");
        // The unique index on KOD is what the MERGE and duplicate-key tests rely on.
        Calis(c, "IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_TBL_T_KOD') CREATE UNIQUE INDEX IX_TBL_T_KOD ON dbo.TBL_T(KOD)");
    }

    public void Dispose()
    {
        foreach (var f in Directory.GetFiles(kok, db + "*", SearchOption.AllDirectories)) File.Delete(f);
    }

    static SqlConnection Ac(string katalog)
    {
        // The base string names OBLALIN, but InitialCatalog replaces it with the requested
        // catalog.
        var c = new SqlConnection(new SqlConnectionStringBuilder(@"Server=.\SQLEXPRESS;Database=OBLALIN;Trusted_Connection=True;TrustServerCertificate=True") { InitialCatalog = katalog }.ConnectionString);
        c.Open();
        return c;
    }

    static object Calis(SqlConnection c, string sql, params (string, object)[] p)
    {
        using var k = new SqlCommand(sql, c, null);
        // Null values are sent as DBNull.Value.
        foreach (var (a, v) in p) k.Parameters.AddWithValue(a, v ?? DBNull.Value);
        return k.ExecuteScalar();
    }

    [Fact]
    public void Korumali_sema_ikinci_kez_calisinca_bir_sey_degistirmez()
    {
        using var c = Ac(db);
        foreach (var tur in new[] { 1, 2 })
        {
            // On both passes the table already exists, so CREATE is skipped. IL is added on the
            // first pass only, because COL_LENGTH finds it on the second.
            Calis(c, "IF OBJECT_ID('dbo.TBL_T') IS NULL CREATE TABLE dbo.TBL_T(ID INT IDENTITY(1,1) PRIMARY KEY)");
            Calis(c, "IF COL_LENGTH('dbo.TBL_T','IL') IS NULL ALTER TABLE dbo.TBL_T ADD IL NVARCHAR(30) NULL, ILCE NVARCHAR(30) NULL");
        }
        // 4 original columns + IL + ILCE = 6, returned as a long.
        Assert.Equal(6L, Calis(c, "SELECT COUNT(*) FROM sys.columns WHERE object_id=OBJECT_ID('dbo.TBL_T')"));
        Assert.Equal(1L, Calis(c, "SELECT COUNT(*) FROM sys.indexes WHERE name='IX_TBL_T_KOD'"));
        // OBJECT_ID of a missing table comes back as DBNull.
        Assert.Equal(DBNull.Value, Calis(c, "SELECT OBJECT_ID('dbo.TBL_YOK')"));
    }

    [Fact]
    public void Output_inserted_kimligi_verir_ve_top_son_kaydi_secer()
    {
        using var c = Ac(db);
        var a = Convert.ToInt32(Calis(c, "INSERT INTO TBL_T(KOD,DEGER) OUTPUT INSERTED.ID VALUES(@k,@d)", ("@k", "A"), ("@d", "1")));
        // DEGER becomes MAX("1") + "x" = "1x", and the new ID is the next identity value after a.
        var b = Convert.ToInt32(Calis(c, "INSERT INTO TBL_T(KOD,DEGER) OUTPUT INSERTED.ID SELECT @k, ISNULL(MAX(DEGER),'0') + 'x' FROM TBL_T", ("@k", "B")));
        Assert.Equal(a + 1, b);
        // The inner TOP 5 orders ascending and the outer query takes the last of those rows, the
        // "1x" row.
        Assert.Equal("1x", Calis(c, "SELECT TOP 1 DEGER FROM (SELECT TOP 5 * FROM TBL_T ORDER BY ID) x ORDER BY ID DESC"));
    }

    [Fact]
    public void Merge_turkce_buyuk_kucuk_harfi_ayni_anahtar_sayar()
    {
        using var c = Ac(db);
        const string merge = "MERGE TBL_T AS t USING (SELECT @k AS KOD) AS s ON t.KOD=s.KOD WHEN MATCHED THEN UPDATE SET DEGER=@d WHEN NOT MATCHED THEN INSERT(KOD,DEGER) VALUES(@k,@d);";
        Calis(c, merge, ("@k", "İSTANBUL"), ("@d", "1"));
        // Under the Turkish collation "istanbul" matches "İSTANBUL", so this MERGE updates DEGER
        // to 2 instead of inserting.
        Calis(c, merge, ("@k", "istanbul"), ("@d", "2"));
        Calis(c, merge, ("@k", "ISPARTA"), ("@d", "3"));
        Assert.Equal(2L, Calis(c, "SELECT COUNT(*) FROM TBL_T"));
        Assert.Equal("2", Calis(c, "SELECT DEGER FROM TBL_T WHERE KOD=@k", ("@k", "İstanbul")));
        // The dotless "ı" matches "I" under Turkish case rules, so the pattern finds ISPARTA.
        Assert.Equal("3", Calis(c, "SELECT DEGER FROM TBL_T WHERE KOD LIKE @k", ("@k", "ıspart%")));
    }

    [Fact]
    public void Tekil_anahtar_ihlali_2627_olarak_doner_ve_islem_geri_alinir()
    {
        using var c = Ac(db);
        // Inserted outside the transaction, so this row stays.
        Calis(c, "INSERT INTO TBL_T(KOD) VALUES('Ç1')");
        using (var tx = c.BeginTransaction())
        {
            new SqlCommand("INSERT INTO TBL_T(KOD) VALUES('Ç2')", c, tx).ExecuteNonQuery();
            int? no = null;
            // "ç1" collides with "Ç1" under the case-insensitive unique index; either
            // duplicate-key number (2601 or 2627) is accepted.
            try { new SqlCommand("INSERT INTO TBL_T(KOD) VALUES('ç1')", c, tx).ExecuteNonQuery(); }
            catch (SqlException e) when (e.Number == 2601 || e.Number == 2627) { no = e.Number; }
            Assert.NotNull(no);
        }
        // The transaction is disposed without a commit, so Ç2 is rolled back and only Ç1 remains.
        Assert.Equal(1L, Calis(c, "SELECT COUNT(*) FROM TBL_T"));
    }

    [Fact]
    public void Yedek_dosyaya_alinir_msdb_kaydindan_bulunur_ve_silinir()
    {
        using var c = Ac(db);
        Calis(c, "INSERT INTO TBL_T(KOD) VALUES('Y')");
        var dosya = Path.Combine(kok, "yedek", db + "_20260101_101010.bak");
        Calis(c, $"BACKUP DATABASE [{db}] TO DISK = N'{dosya}' WITH INIT, NAME = N'OblaLin yedek'");
        // The backup is found in msdb by file-name suffix, most recent first, and must return the
        // full path written.
        Assert.Equal(dosya, Calis(c, "SELECT TOP 1 m.physical_device_name FROM msdb.dbo.backupset b JOIN msdb.dbo.backupmediafamily m ON m.media_set_id=b.media_set_id"
            + " WHERE b.database_name=DB_NAME() AND m.physical_device_name LIKE @f ORDER BY b.backup_finish_date DESC", ("@f", "%" + Path.GetFileName(dosya))));
        // xp_fileexist fills three integer columns; the first is 1 when the file exists.
        const string var = "DECLARE @r TABLE(a INT, b INT, c INT); INSERT INTO @r EXEC master.dbo.xp_fileexist @f; SELECT TOP 1 a FROM @r";
        Assert.Equal(1, Convert.ToInt32(Calis(c, var, ("@f", dosya))));
        // yedek kendi başına açılan bir veritabanıdır
        using (var y = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + dosya))
        {
            y.Open();
            using var k = y.CreateCommand(); k.CommandText = "SELECT KOD FROM TBL_T";
            Assert.Equal("Y", k.ExecuteScalar());
        }
        Calis(c, "EXEC master.sys.xp_delete_file 0, @f", ("@f", dosya));
        // After xp_delete_file the same check returns 0.
        Assert.Equal(0, Convert.ToInt32(Calis(c, var, ("@f", dosya))));
    }
}
