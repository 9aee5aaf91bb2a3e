// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): T-SQL toplu komutunu çalıştırır.
using System;
using System.Collections.Generic;
using System.Globalization;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    internal sealed class Sonuc
    {
        public List<string> Adlar;
        public List<object[]> Satirlar;
        public int Degisen;
    }

    internal sealed partial class Yorumlayici
    {
        readonly SqlConnection c;
        readonly int zamanAsimi;
        readonly Dictionary<string, object> degiskenler = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Yorumlayici(SqlConnection c, SqlParameterCollection p, int zamanAsimi)
        {
            this.c = c;
            // A timeout of zero or less becomes 3600 seconds in this stub, unlike SqlClient, where
            // a CommandTimeout of zero means waiting without limit.
            this.zamanAsimi = zamanAsimi <= 0 ? 3600 : zamanAsimi;
            foreach (var x in p) degiskenler[x.ParameterName.StartsWith("@") ? x.ParameterName : "@" + x.ParameterName] = x.Value ?? DBNull.Value;
        }

        public static string NesneAdi(string ad)
        {
            ad = (ad ?? "").Trim();
            if (ad.StartsWith("tempdb..", StringComparison.OrdinalIgnoreCase)) ad = ad.Substring(8);
            var l = Belirtec.Ayir(ad);
            return l.Count == 0 ? "" : l[l.Count - 1].S;
        }

        /// <summary>Parametre değerini SQLite'a bağlanacak biçime çevirir: decimal → double, DateTime → metin.</summary>
        public static object Bagla(object v)
        {
            switch (v)
            {
                case null: return DBNull.Value;
                case decimal d: return (double)d;
                case DateTime t: return Islevler.Yaz(t);
                case Guid g: return g.ToString().ToUpperInvariant();
                case bool b: return b ? 1L : 0L;
                case char ch: return ch.ToString();
                case Enum e: return Convert.ToInt64(e, CultureInfo.InvariantCulture);
                default: return v;
            }
        }
    }
}
