/*
 * Creates the SQL Server database and its tables at startup, then serves as the shared data-access
 * helper for the rest of the program. Init must run first. It makes sure the database exists by
 * going through master, stores the final connection string in _cs, runs the schema scripts and
 * then hands over to Repo. Every later call goes through Open, which reads _cs. The Exec, Scalar
 * and Query helpers either reuse a caller's connection and transaction or open and dispose their
 * own, and the typed reader helpers turn DBNull into fixed defaults.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace OblaLin
{
    // ███████████████████████████████████████  VERİ KATMANI  ███████████████████████████████████████
    public static class Db
    {
        /// <summary>
        /// Stays unset until Init assigns it, and Open depends on it.
        /// </summary>
        static string _cs;
        /// <summary>
        /// Only checks that the server is reachable. It connects to master, so the application
        /// database need not exist yet, uses a 6-second timeout and throws if the connection fails.
        /// Nothing is queried.
        /// </summary>
        public static void PingServer(string connectionString)
        {
            var b = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = "master", ConnectTimeout = 6 };
            using var c = new SqlConnection(b.ConnectionString); c.Open();
        }

        public static void Init(string connectionString)
        {
            var b = new SqlConnectionStringBuilder(connectionString);
            // Timeouts above 10 seconds are clamped to 10, and shorter ones are kept as given.
            if (b.ConnectTimeout > 10) b.ConnectTimeout = 10;
            // An empty or blank catalog falls back to OBLALIN; that name is then written back
            // into the connection string used by Open.
            var db = string.IsNullOrWhiteSpace(b.InitialCatalog) ? "OBLALIN" : b.InitialCatalog;
            // veritabanını oluştur
            var mb = new SqlConnectionStringBuilder(b.ConnectionString) { InitialCatalog = "master" };
            // Creation goes through master because the target catalog may not exist yet. DB_ID
            // returns NULL only when the database is missing, so rerunning Init leaves an existing
            // database untouched. Closing brackets are stripped from the name so it cannot end the
            // bracketed identifier inside the dynamic CREATE DATABASE text.
            using (var c = new SqlConnection(mb.ConnectionString)) {
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "IF DB_ID(@n) IS NULL EXEC('CREATE DATABASE [' + @n + '] COLLATE Turkish_CI_AS')";
                cmd.Parameters.AddWithValue("@n", db.Replace("]", ""));
                cmd.ExecuteNonQuery();
            }
            // _cs has to be set here, before Open is called below.
            b.InitialCatalog = db; _cs = b.ConnectionString;
            using (var c = Open())
            {
                // Each script is guarded by an existence check, so the run can repeat. The
                // BarposSema tables go first, then Schema in array order. That order matters
                // because each ALTER needs its table created by an earlier entry.
                foreach (var s in BarposSema.Tablolar) Exec(c, null, s);
                foreach (var s in Schema) Exec(c, null, s);
            }
            // These Repo steps run only after every table above exists.
            Repo.EskiVeriyiTasi();
            Repo.Seed();
        }
        /// <summary>
        /// Returns an already-open connection that the caller owns and must dispose.
        /// </summary>
        public static SqlConnection Open()
        {
            var c = new SqlConnection(_cs);
            c.Open();
            return c;
        }

        // ---- şema ----
        static readonly string[] Schema = {
            // ayar / stok / cari / hediye
            @"IF OBJECT_ID('dbo.TBL_PM_AYAR') IS NULL CREATE TABLE dbo.TBL_PM_AYAR(
            ANAHTAR VARCHAR(50) COLLATE Turkish_CI_AS NOT NULL PRIMARY KEY, DEGER NVARCHAR(MAX) NULL)",
            @"IF OBJECT_ID('dbo.TBL_PM_STOK') IS NULL CREATE TABLE dbo.TBL_PM_STOK(
            BARKOD VARCHAR(20) COLLATE Turkish_CI_AS NOT NULL PRIMARY KEY, GRUP NVARCHAR(50) NULL, SIRA INT NULL,
            MIKTAR DECIMAL(18,3) NULL, RESIM NVARCHAR(400) NULL, RENK VARCHAR(9) NULL)",
            @"IF OBJECT_ID('dbo.TBL_PM_CARI') IS NULL CREATE TABLE dbo.TBL_PM_CARI(
            CARIKODU VARCHAR(20) COLLATE Turkish_CI_AS NOT NULL PRIMARY KEY,
            BAKIYE DECIMAL(18,2) NOT NULL DEFAULT 0, PUAN DECIMAL(18,2) NOT NULL DEFAULT 0)",
            @"IF COL_LENGTH('dbo.TBL_PM_CARI','IL') IS NULL ALTER TABLE dbo.TBL_PM_CARI ADD IL NVARCHAR(30) NULL, ILCE NVARCHAR(30) NULL",
            // fiş
            @"IF OBJECT_ID('dbo.TBL_PM_FIS') IS NULL CREATE TABLE dbo.TBL_PM_FIS(
            FISID INT NOT NULL PRIMARY KEY, KASANO INT NOT NULL, BELGENO INT NOT NULL, TUR VARCHAR(10) NOT NULL,
            ZNO INT NULL, KDV DECIMAL(18,2) NOT NULL DEFAULT 0, ISARET INT NOT NULL DEFAULT 1, ICERIK NVARCHAR(MAX) NULL)",
            @"IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_TBL_PM_FIS_ACIK') CREATE INDEX IX_TBL_PM_FIS_ACIK ON dbo.TBL_PM_FIS(KASANO, ZNO, TUR)",
            @"IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_TBL_PM_FIS_NO') CREATE INDEX IX_TBL_PM_FIS_NO ON dbo.TBL_PM_FIS(KASANO, TUR, BELGENO)",
            @"IF OBJECT_ID('dbo.TBL_PM_ZRAPOR') IS NULL CREATE TABLE dbo.TBL_PM_ZRAPOR(
            ID INT IDENTITY(1,1) PRIMARY KEY, KASANO INT NOT NULL, ZNO INT NOT NULL, TARIH DATETIME NOT NULL, METIN NVARCHAR(MAX) NULL)",
            @"IF OBJECT_ID('dbo.TBL_PM_GIDEN') IS NULL CREATE TABLE dbo.TBL_PM_GIDEN(
            ID BIGINT IDENTITY(1,1) PRIMARY KEY, OGEID NVARCHAR(40) NOT NULL, TUR NVARCHAR(10) NOT NULL,
            ZAMAN DATETIME NOT NULL DEFAULT GETDATE(), VERI NVARCHAR(MAX) NOT NULL, DENEME INT NOT NULL DEFAULT 0)",
            @"IF OBJECT_ID('dbo.TBL_PM_HEDIYE') IS NULL CREATE TABLE dbo.TBL_PM_HEDIYE(
            CEKNO VARCHAR(20) COLLATE Turkish_CI_AS NOT NULL PRIMARY KEY, KALAN DECIMAL(18,2) NOT NULL)",
            @"IF OBJECT_ID('dbo.TBL_PM_MASA') IS NULL CREATE TABLE dbo.TBL_PM_MASA(
            ID INT IDENTITY(1,1) PRIMARY KEY, AD NVARCHAR(40) NOT NULL, BOLUM NVARCHAR(40) NOT NULL DEFAULT '', SIRA INT NOT NULL DEFAULT 0,
            VERI NVARCHAR(MAX) NULL, ACILIS DATETIME NULL, GUNCELLEME DATETIME NULL, KILIT NVARCHAR(40) NULL, KILITZAMAN DATETIME NULL)",
            @"IF COL_LENGTH('dbo.TBL_PM_MASA','RENK') IS NULL ALTER TABLE dbo.TBL_PM_MASA ADD RENK NVARCHAR(9) NULL, KX INT NULL, KY INT NULL",
            @"IF OBJECT_ID('dbo.TBL_PM_BEKLEYEN') IS NULL CREATE TABLE dbo.TBL_PM_BEKLEYEN(
            KASANO INT NOT NULL, SLOT INT NOT NULL, VERI NVARCHAR(MAX) NULL, BEKLETMEID INT NULL, PRIMARY KEY(KASANO, SLOT))",
        };
        /// <summary>
        /// Runs a non-query on the caller's connection and joins tx when it is not null. Returns
        /// the affected row count.
        /// </summary>
        public static int Exec(SqlConnection c, SqlTransaction tx, string sql, params (string, object)[] p)
        {
            using var cmd = new SqlCommand(sql, c, tx); Add(cmd, p); return cmd.ExecuteNonQuery();
        }
        public static object Scalar(SqlConnection c, SqlTransaction tx, string sql, params (string, object)[] p)
        {
            // A NULL result comes back as null. ExecuteScalar also yields null when no row is
            // returned, so callers see null in both cases.
            using var cmd = new SqlCommand(sql, c, tx); Add(cmd, p); var r = cmd.ExecuteScalar(); return r == DBNull.Value ? null : r;
        }
        /// <summary>
        /// Maps every row while the reader is still open and returns a fully built list. The map
        /// function must read all it needs before returning, and the list stays usable after the
        /// connection closes.
        /// </summary>
        public static List<T> Query<T>(SqlConnection c, SqlTransaction tx, string sql, Func<SqlDataReader, T> map, params (string, object)[] p)
        {
            using var cmd = new SqlCommand(sql, c, tx); Add(cmd, p);
            using var r = cmd.ExecuteReader();
            var l = new List<T>(); while (r.Read()) l.Add(map(r)); return l;
        }
        /// <summary>
        /// Null values become DBNull.Value so they are sent as SQL NULL. AddWithValue infers each
        /// parameter's SQL type from the .NET value.
        /// </summary>
        static void Add(SqlCommand cmd, (string, object)[] p)
        {
            foreach (var (k, v) in p) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        }
        // kendi bağlantısını açan kısayollar
        public static int Exec(string sql, params (string, object)[] p) { using var c = Open(); return Exec(c, null, sql, p); }
        /// <summary>
        /// Each shortcut opens a fresh connection and disposes it after its single command, so
        /// separate calls never share a transaction.
        /// </summary>
        public static object Scalar(string sql, params (string, object)[] p) { using var c = Open(); return Scalar(c, null, sql, p); }
        public static List<T> Query<T>(string sql, Func<SqlDataReader, T> map, params (string, object)[] p)
        { using var c = Open(); return Query(c, null, sql, map, p); }

        // ---- okuyucu kısayolları (DbNull güvenli) ----
        public static string S(SqlDataReader r, string c) => r[c] is DBNull ? "" : Convert.ToString(r[c]);
        /// <summary>
        /// These helpers read a column by name and map DBNull to a default: an empty string, 0,
        /// null for the nullable variants, false, or DateTime.MinValue.
        /// </summary>
        public static int I(SqlDataReader r, string c) => r[c] is DBNull ? 0 : Convert.ToInt32(r[c]);
        public static long L(SqlDataReader r, string c) => r[c] is DBNull ? 0 : Convert.ToInt64(r[c]);
        public static int? NI(SqlDataReader r, string c) => r[c] is DBNull ? (int?)null : Convert.ToInt32(r[c]);
        public static decimal Dc(SqlDataReader r, string c) => r[c] is DBNull ? 0 : Convert.ToDecimal(r[c]);
        public static decimal? ND(SqlDataReader r, string c) => r[c] is DBNull ? (decimal?)null : Convert.ToDecimal(r[c]);
        public static bool B(SqlDataReader r, string c) => r[c] is not DBNull && Convert.ToBoolean(r[c]);
        public static DateTime T(SqlDataReader r, string c) => r[c] is DBNull ? DateTime.MinValue : Convert.ToDateTime(r[c]);
    }
}
