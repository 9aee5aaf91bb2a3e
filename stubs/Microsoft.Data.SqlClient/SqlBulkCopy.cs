// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): toplu satır yazımı.
// Sütunlar sıra numarasıyla eşlenir (gerçeğinde eşleme verilmezse olduğu gibi); satırlar tek işlemde,
// hazırlanmış bir INSERT ile yazılır. Bağlantıda açık işlem varsa onun içinde yazılır.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    [Flags]
    public enum SqlBulkCopyOptions
    {
        Default = 0, KeepIdentity = 1, CheckConstraints = 2, TableLock = 4, KeepNulls = 8, FireTriggers = 16,
        UseInternalTransaction = 32, AllowEncryptedValueModifications = 64,
    }

    public sealed class SqlBulkCopy : IDisposable
    {
        readonly SqlConnection c;
        readonly SqlTransaction tx;

        public SqlBulkCopy(SqlConnection connection) { c = connection; }
        /// <summary>
        /// copyOptions is ignored here and externalTransaction is stored but not used when writing;
        /// the real class applies the options and writes inside the given transaction.
        /// </summary>
        public SqlBulkCopy(SqlConnection connection, SqlBulkCopyOptions copyOptions, SqlTransaction externalTransaction)
        { c = connection; tx = externalTransaction; }

        public string DestinationTableName { get; set; }
        public int BulkCopyTimeout { get; set; } = 30;
        /// <summary>
        /// BatchSize has no effect here; the real class sends rows to the server in batches of this
        /// size.
        /// </summary>
        public int BatchSize { get; set; }

        public void WriteToServer(DataTable table)
        {
            if (c?.Sqlite == null) throw new InvalidOperationException("WriteToServer requires an open and available Connection.");
            var ad = Yorumlayici.NesneAdi(DestinationTableName ?? "");
            var sema = ad.StartsWith("#", StringComparison.Ordinal) ? "temp" : "main";
            var hedef = new List<string>();
            using (var k = c.Sqlite.CreateCommand())
            {
                k.CommandText = $"SELECT name FROM pragma_table_info({Belirtec.Yazi(ad)}, '{sema}') ORDER BY cid";
                using var r = k.ExecuteReader();
                while (r.Read()) hedef.Add(r.GetString(0));
            }
            if (hedef.Count == 0) throw new SqlException(208, "Cannot access destination table '" + DestinationTableName + "'.");
            var n = Math.Min(hedef.Count, table.Columns.Count);
            var sql = "INSERT INTO " + Belirtec.Ad(ad) + "(" + string.Join(",", hedef.GetRange(0, n).ConvertAll(Belirtec.Ad)) + ") VALUES("
                      + string.Join(",", Aralik(n).ConvertAll(i => "@p" + i)) + ")";
            bool kendi = c.Aktif == null;
            SqliteTransaction t = null;
            try
            {
                if (kendi) t = c.Sqlite.BeginTransaction(IsolationLevel.Serializable);
                using var cmd = c.Sqlite.CreateCommand();
                cmd.CommandText = sql;
                cmd.CommandTimeout = Math.Max(BulkCopyTimeout, 30);
                var ps = new SqliteParameter[n];
                for (var i = 0; i < n; i++) { ps[i] = new SqliteParameter("@p" + i); cmd.Parameters.Add(ps[i]); }
                cmd.Prepare();
                foreach (DataRow row in table.Rows)
                {
                    for (var i = 0; i < n; i++) ps[i].Value = Yorumlayici.Bagla(row[i]);
                    cmd.ExecuteNonQuery();
                }
                t?.Commit();
            }
            catch (SqliteException e) { try { t?.Rollback(); } catch { } throw SqlException.Cevir(e, sql); }
            catch { try { t?.Rollback(); } catch { } throw; }
            finally { t?.Dispose(); }
        }

        static List<int> Aralik(int n) { var l = new List<int>(); for (var i = 0; i < n; i++) l.Add(i); return l; }

        public void Close() { }
        public void Dispose() { }
    }
}
