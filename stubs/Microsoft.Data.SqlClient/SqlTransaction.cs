// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): yerel işlem (BEGIN IMMEDIATE).
// Yazma kilidi baştan alındığından UPDLOCK/HOLDLOCK'un verdiği sıralamayı da sağlar.
using System;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlTransaction : IDisposable
    {
        internal SqliteTransaction Ic;
        internal SqlTransaction(SqlConnection c, SqliteTransaction ic) { Connection = c; Ic = ic; }

        public SqlConnection Connection { get; private set; }

        public void Commit()
        {
            if (Ic == null) throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            try { Ic.Commit(); }
            catch (SqliteException e) { throw SqlException.Cevir(e, "COMMIT"); }
            finally { Bitir(); }
        }

        public void Rollback()
        {
            if (Ic == null) throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            try { Ic.Rollback(); } finally { Bitir(); }
        }

        void Bitir()
        {
            try { Ic?.Dispose(); } catch { }
            Ic = null;
            if (Connection != null && Connection.Aktif == this) Connection.Aktif = null;
        }

        // Onaylanmadan bırakılan işlem geri alınır.
        public void Dispose()
        {
            if (Ic != null) { try { Ic.Rollback(); } catch { } Bitir(); }
        }
    }
}
