// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): sunucu bağlantısı.
//
// Veriler nerede durur:
//   kök klasör  = OBLALIN_SQL_KLASOR ortam değişkeni; yoksa <LocalApplicationData>/OblaLin/SqlSunucu
//                 (Linux'ta ~/.local/share/OblaLin/SqlSunucu)
//   sunucu      = kök/<sunucu adı>: ".", "(local)", "localhost", "127.0.0.1" ve bu makinenin adı "localhost" sayılır;
//                 örneğin ".\SQLEXPRESS" → kök/localhost_sqlexpress
//   veritabanı  = sunucu/<INITIAL CATALOG>.sqlite (ad büyük harfe çevrilir), tek SQLite dosyası
//   master      = sunucu düzeyindeki katalog: dosyası yoktur; DB_ID, CREATE/DROP DATABASE, SERVERPROPERTY burada çalışır
//   msdb        = sunucu/msdb.sqlite (yedek geçmişi: backupset, backupmediafamily)
//   yedekler    = BACKUP DATABASE … TO DISK = '<tam yol>' oraya, yalın dosya adı sunucu/Backup/ altına yazılır
// Testler OBLALIN_SQL_KLASOR'u geçici bir klasöre çevirir.
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal SqliteConnection Sqlite;
        internal SqlTransaction Aktif;
        internal string Katalog = "master";
        internal string SunucuKlasoru;
        internal string SunucuAdi = "";
        internal bool Master => string.Equals(Katalog, "master", StringComparison.OrdinalIgnoreCase);
        internal bool MsdbBagli;

        public SqlConnection() { }
        public SqlConnection(string connectionString) { ConnectionString = connectionString; }

        public string ConnectionString { get; set; }
        /// <summary>
        /// Before Open these give "master" and an empty name whatever the connection string says,
        /// while the real properties already report its Initial Catalog and Data Source.
        /// </summary>
        public string Database => Katalog;
        public string DataSource => SunucuAdi;
        public ConnectionState State => Sqlite == null ? ConnectionState.Closed : ConnectionState.Open;

        public void Open()
        {
            if (Sqlite != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            // Only Data Source and Initial Catalog are read; no user name or password is checked,
            // unlike a real login.
            var b = new SqlConnectionStringBuilder(ConnectionString ?? "");
            SunucuAdi = b.DataSource;
            SunucuKlasoru = Sunucu.Klasor(b.DataSource);
            Katalog = string.IsNullOrWhiteSpace(b.InitialCatalog) ? "master" : b.InitialCatalog.Trim();
            Islevler.Kaydet();
            string yol;
            // master is a fresh in-memory SQLite database on each Open, so nothing written to it
            // outlives the connection, unlike the real master database.
            if (Master) yol = ":memory:";
            else
            {
                yol = Sunucu.VeriDosyasi(SunucuKlasoru, Katalog);
                if (!File.Exists(yol))
                    throw new SqlException(4060, $"Cannot open database \"{Katalog}\" requested by the login. The login failed. Login failed for user '{Environment.UserName}'.");
            }
            var c = new SqliteConnection(Sunucu.SqliteBaglanti(yol));
            try { c.Open(); }
            catch (SqliteException e) { c.Dispose(); throw SqlException.Cevir(e, null); }
            Sqlite = c;
            MsdbBagli = false;
        }

        public void Close()
        {
            if (Aktif != null) Aktif.Dispose();
            Aktif = null;
            if (Sqlite != null) { try { Sqlite.Dispose(); } catch { } }
            Sqlite = null;
        }

        public void Dispose() => Close();

        public SqlCommand CreateCommand() => new SqlCommand(null, this);

        public SqlTransaction BeginTransaction()
        {
            if (Sqlite == null) throw new InvalidOperationException("BeginTransaction requires an open and available Connection.");
            if (Aktif != null) throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            // Transactions always start at Serializable here; the real parameterless
            // BeginTransaction uses ReadCommitted by default.
            try { Aktif = new SqlTransaction(this, Sqlite.BeginTransaction(IsolationLevel.Serializable)); }
            catch (SqliteException e) { throw SqlException.Cevir(e, "BEGIN TRANSACTION"); }
            return Aktif;
        }
    }

    /// <summary>Sunucu adını bu makinedeki veri klasörüne, katalog adını SQLite dosyasına çevirir.</summary>
    internal static class Sunucu
    {
        public static string Kok
        {
            get
            {
                var k = Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR");
                if (!string.IsNullOrWhiteSpace(k)) return k;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "OblaLin", "SqlSunucu");
            }
        }

        public static string Ad(string dataSource)
        {
            var s = (dataSource ?? "").Trim();
            if (s.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) || s.StartsWith("np:", StringComparison.OrdinalIgnoreCase) || s.StartsWith("lpc:", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(s.IndexOf(':') + 1);
            var kes = s.IndexOfAny(new[] { '\\', ',' });
            var makine = kes < 0 ? s : s.Substring(0, kes);
            var ek = kes < 0 ? "" : s.Substring(kes);
            if (makine == "" || makine == "." || makine.Equals("(local)", StringComparison.OrdinalIgnoreCase) || makine.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || makine == "127.0.0.1" || makine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) || makine.Equals("(localdb)", StringComparison.OrdinalIgnoreCase))
                makine = "localhost";
            var ad = (makine + ek).ToLowerInvariant();
            foreach (var ch in Path.GetInvalidFileNameChars()) ad = ad.Replace(ch, '_');
            return ad.Replace('\\', '_').Replace(',', '_').Replace(':', '_');
        }

        public static bool Yerel(string dataSource) => Ad(dataSource).StartsWith("localhost", StringComparison.Ordinal);

        public static string Klasor(string dataSource)
        {
            var k = Path.Combine(Kok, Ad(dataSource));
            Directory.CreateDirectory(k);
            return k;
        }

        public static string DosyaAdi(string katalog)
        {
            var ad = katalog.Trim().ToUpperInvariant();
            foreach (var ch in Path.GetInvalidFileNameChars()) ad = ad.Replace(ch, '_');
            return ad + ".sqlite";
        }

        public static string VeriDosyasi(string klasor, string katalog) => Path.Combine(klasor, DosyaAdi(katalog));
        public static string Msdb(string klasor) => Path.Combine(klasor, "msdb.sqlite");
        public static string YedekKlasoru(string klasor) => Path.Combine(klasor, "Backup");

        // Her bağlantı WAL kipinde açılır: kipi belirtmeyen bir açılış, başka bağlantı açıkken "database is locked" verir.
        public static string SqliteBaglanti(string yol) =>
            "Data Source=" + yol + ";Version=3;Journal Mode=" + (yol == ":memory:" ? "Memory" : "WAL") + ";Pooling=False;Default Timeout=30";
    }
}
