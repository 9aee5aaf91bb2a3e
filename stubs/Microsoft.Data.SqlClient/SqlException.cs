// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): SQL Server hata numarasıyla hata.
// SQLite hataları SQL Server'ın numaralarına çevrilir (tekil anahtar 2627, NOT NULL 515, tablo yok 208,
// sütun yok 207, söz dizimi 102, kilit 1222, veritabanı açılamadı 4060).
using System;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// Only Number is exposed; the real class also carries Errors, Class, State and LineNumber.
    /// </summary>
    public sealed class SqlException : DbException
    {
        internal SqlException(int number, string message, Exception inner = null) : base(message, inner) { Number = number; }

        /// <summary>SQL Server hata numarası.</summary>
        public int Number { get; }
        public override string ToString() => base.ToString() + " (Number " + Number + ")";

        internal static SqlException Cevir(SqliteException e, string sql)
        {
            var m = e.Message ?? "";
            int n;
            string metin;
            if (m.IndexOf("UNIQUE constraint failed", StringComparison.OrdinalIgnoreCase) >= 0)
            { n = 2627; metin = "Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key. "; }
            else if (m.IndexOf("NOT NULL constraint failed", StringComparison.OrdinalIgnoreCase) >= 0)
            { n = 515; metin = "Cannot insert the value NULL into a column that does not allow nulls. "; }
            else if (m.IndexOf("FOREIGN KEY constraint failed", StringComparison.OrdinalIgnoreCase) >= 0)
            { n = 547; metin = "The statement conflicted with a FOREIGN KEY constraint. "; }
            else if (m.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) >= 0)
            { n = 208; metin = "Invalid object name. "; }
            else if (m.IndexOf("no such column", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("has no column named", StringComparison.OrdinalIgnoreCase) >= 0)
            { n = 207; metin = "Invalid column name. "; }
            else if (m.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0)
            { n = 2714; metin = "There is already an object with that name in the database. "; }
            else if (m.IndexOf("syntax error", StringComparison.OrdinalIgnoreCase) >= 0)
            { n = 102; metin = "Incorrect syntax. "; }
            else if (m.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0)
            { n = 1222; metin = "Lock request time out period exceeded. "; }
            else if (m.IndexOf("Insufficient parameters", StringComparison.OrdinalIgnoreCase) >= 0)
            { n = 137; metin = "Must declare the scalar variable. "; }
            else { n = 50000; metin = ""; }
            // The message carries the SQLite error text and the failing statement, which a real
            // SQL Server message does not.
            return new SqlException(n, metin + "[SQLite] " + m.Replace("\r\n", " ").Replace('\n', ' ') + (sql == null ? "" : " «" + sql + "»"), e);
        }
    }
}
