// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): geçici, doğrudan çalıştıran sürüm.
using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    internal sealed partial class Yorumlayici
    {
        public Sonuc Calistir(string sql)
        {
            var s = new Sonuc();
            using var cmd = c.Sqlite.CreateCommand();
            cmd.CommandText = sql;
            foreach (var kv in degiskenler) cmd.Parameters.AddWithValue(kv.Key, Bagla(kv.Value));
            try
            {
                using var r = cmd.ExecuteReader();
                s.Adlar = new List<string>(); s.Satirlar = new List<object[]>();
                for (var i = 0; i < r.FieldCount; i++) s.Adlar.Add(r.GetName(i));
                while (r.Read()) { var a = new object[r.FieldCount]; r.GetValues(a); s.Satirlar.Add(a); }
                s.Degisen = Math.Max(0, r.RecordsAffected);
            }
            catch (SqliteException e) { throw SqlException.Cevir(e, sql); }
            return s;
        }
    }
}
