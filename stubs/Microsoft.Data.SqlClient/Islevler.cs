// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): SQLite'a eklenen işlevler.
//   TRNOCASE     Turkish_CI_AS karşılığı sıralama: Türkçe büyük harfe çevirip (i→İ, ı→I) Türk abecesi sırasıyla
//                karşılaştırır, sondaki boşlukları saymaz (SQL Server'ın '=' kuralı gibi).
//   like(p,s[,e]) T-SQL LIKE: %, _, [abc], [a-z], [^…], ESCAPE; Türkçe harf büyüklüğüne duyarsız.
//   _DATEADD, _DATEDIFF  T-SQL DATEADD/DATEDIFF; tarih metni parametrelerle aynı biçimde yazılır.
//   _DBID(ad, klasör)    DB_ID: katalog dosyası varsa bir numara, yoksa NULL.
//   _OBJAD(ad)           OBJECT_ID/COL_LENGTH adından şema ve köşeli parantezleri atar ('dbo.[X]' → 'X').
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    internal static class Islevler
    {
        static bool kayitli;
        static readonly object kilit = new object();
        public static readonly CultureInfo Tr = new CultureInfo("tr-TR");
        /// <summary>Tarihlerin metin biçimi: Mono'nun DateTime parametreyi yazdığı biçim.</summary>
        public const string TarihBicimi = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

        public static void Kaydet()
        {
            if (kayitli) return;
            lock (kilit)
            {
                if (kayitli) return;
                SqliteFunction.RegisterFunction(typeof(TrNocase));
                SqliteFunction.RegisterFunction(typeof(Like2));
                SqliteFunction.RegisterFunction(typeof(Like3));
                SqliteFunction.RegisterFunction(typeof(DateAdd));
                SqliteFunction.RegisterFunction(typeof(DateDiff));
                SqliteFunction.RegisterFunction(typeof(DbId));
                SqliteFunction.RegisterFunction(typeof(ObjAd));
                kayitli = true;
            }
        }

        const string Abece = "ABCÇDEFGĞHIİJKLMNOÖPQRSŞTUÜVWXYZ";

        static int Agirlik(char c)
        {
            var i = Abece.IndexOf(c);
            if (i >= 0) return 1000 + i;
            return c < 'A' ? c : 100000 + c;
        }

        /// <summary>Türkçe büyük harf (i→İ, ı→I); ASCII'de ayırma yapmadan.</summary>
        static char Buyuk(char c)
        {
            if (c < 128) return c >= 'a' && c <= 'z' ? (c == 'i' ? 'İ' : (char)(c - 32)) : c;
            if (c == 'ı') return 'I';
            return Tr.TextInfo.ToUpper(c);
        }

        public static int TrKarsilastir(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            int na = a.Length, nb = b.Length;
            while (na > 0 && a[na - 1] == ' ') na--;
            while (nb > 0 && b[nb - 1] == ' ') nb--;
            var n = Math.Min(na, nb);
            for (var i = 0; i < n; i++)
            {
                if (a[i] == b[i]) continue;
                char x = Buyuk(a[i]), y = Buyuk(b[i]);
                if (x == y) continue;
                return Agirlik(x).CompareTo(Agirlik(y));
            }
            return na.CompareTo(nb);
        }

        [SqliteFunction(Name = "TRNOCASE", FuncType = FunctionType.Collation)]
        sealed class TrNocase : SqliteFunction
        {
            public override int Compare(string param1, string param2) => TrKarsilastir(param1, param2);
        }

        static readonly ConcurrentDictionary<string, Regex> desenler = new ConcurrentDictionary<string, Regex>();

        public static bool Benzer(string desen, string s, char? kacis)
        {
            var r = desenler.GetOrAdd(desen + "\u0001" + kacis, _ => Desen(desen, kacis));
            return r.IsMatch(Tr.TextInfo.ToUpper(s));
        }

        static Regex Desen(string p, char? kacis)
        {
            p = Tr.TextInfo.ToUpper(p);
            var sb = new StringBuilder("^");
            for (var i = 0; i < p.Length; i++)
            {
                var c = p[i];
                if (kacis.HasValue && c == kacis.Value && i + 1 < p.Length) { sb.Append(Regex.Escape(p[++i].ToString())); continue; }
                if (c == '%') sb.Append("[\\s\\S]*");
                else if (c == '_') sb.Append("[\\s\\S]");
                else if (c == '[')
                {
                    var son = p.IndexOf(']', i + 2 <= p.Length ? i + 2 : i + 1);
                    if (son < 0) { sb.Append("\\["); continue; }
                    var ic = p.Substring(i + 1, son - i - 1);
                    var degil = ic.StartsWith("^", StringComparison.Ordinal);
                    if (degil) ic = ic.Substring(1);
                    var k = new StringBuilder();
                    for (var j = 0; j < ic.Length; j++)
                    {
                        if (ic[j] == '-' && j > 0 && j < ic.Length - 1) k.Append('-');
                        else k.Append(Regex.Escape(ic[j].ToString()).Replace("]", "\\]").Replace("-", "\\-"));
                    }
                    sb.Append(degil ? "[^" : "[").Append(k).Append(']');
                    i = son;
                }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            sb.Append("$");
            return new Regex(sb.ToString(), RegexOptions.CultureInvariant);
        }

        [SqliteFunction(Name = "like", Arguments = 2, FuncType = FunctionType.Scalar)]
        sealed class Like2 : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull || args[1] is DBNull || args[0] == null || args[1] == null) return DBNull.Value;
                return Benzer(Convert.ToString(args[0], CultureInfo.InvariantCulture), Convert.ToString(args[1], CultureInfo.InvariantCulture), null) ? 1L : 0L;
            }
        }

        [SqliteFunction(Name = "like", Arguments = 3, FuncType = FunctionType.Scalar)]
        sealed class Like3 : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull || args[1] is DBNull || args[0] == null || args[1] == null) return DBNull.Value;
                var e = Convert.ToString(args[2], CultureInfo.InvariantCulture);
                return Benzer(Convert.ToString(args[0], CultureInfo.InvariantCulture), Convert.ToString(args[1], CultureInfo.InvariantCulture),
                    string.IsNullOrEmpty(e) ? (char?)null : e[0]) ? 1L : 0L;
            }
        }

        public static DateTime? Tarih(object o)
        {
            switch (o)
            {
                case null: return null;
                case DBNull _: return null;
                case DateTime d: return d;
                case string s:
                    if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var t)) return t;
                    return null;
                default: return null;
            }
        }

        public static string Yaz(DateTime d) => d.ToString(TarihBicimi, CultureInfo.InvariantCulture);

        [SqliteFunction(Name = "_DATEADD", Arguments = 3, FuncType = FunctionType.Scalar)]
        sealed class DateAdd : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                var d = Tarih(args[2]);
                if (d == null || args[1] is DBNull || args[1] == null) return DBNull.Value;
                var n = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
                var k = (long)n;
                DateTime r;
                switch (Convert.ToString(args[0]).ToUpperInvariant())
                {
                    case "YEAR": case "YY": case "YYYY": r = d.Value.AddYears((int)k); break;
                    case "QUARTER": case "QQ": case "Q": r = d.Value.AddMonths((int)k * 3); break;
                    case "MONTH": case "MM": case "M": r = d.Value.AddMonths((int)k); break;
                    case "DAY": case "DD": case "D": case "DAYOFYEAR": case "DY": case "Y": case "WEEKDAY": case "DW": r = d.Value.AddDays(k); break;
                    case "WEEK": case "WK": case "WW": r = d.Value.AddDays(k * 7); break;
                    case "HOUR": case "HH": r = d.Value.AddHours(k); break;
                    case "MINUTE": case "MI": case "N": r = d.Value.AddMinutes(k); break;
                    case "SECOND": case "SS": case "S": r = d.Value.AddSeconds(k); break;
                    case "MILLISECOND": case "MS": r = d.Value.AddMilliseconds(k); break;
                    // MICROSECOND and NANOSECOND are not handled by either _DATEADD or _DATEDIFF,
                    // so they throw here, while SQL Server's DATEADD and DATEDIFF accept them.
                    default: throw new ArgumentException("DATEADD: unknown datepart " + args[0]);
                }
                return Yaz(r);
            }
        }

        [SqliteFunction(Name = "_DATEDIFF", Arguments = 3, FuncType = FunctionType.Scalar)]
        sealed class DateDiff : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                var a = Tarih(args[1]); var b = Tarih(args[2]);
                if (a == null || b == null) return DBNull.Value;
                DateTime x = a.Value, y = b.Value;
                // Results come back as long with no overflow check, whereas SQL Server's DATEDIFF
                // returns int and raises an overflow error once the difference exceeds it, for
                // example MILLISECOND across more than about 24.8 days.
                switch (Convert.ToString(args[0]).ToUpperInvariant())
                {
                    case "YEAR": case "YY": case "YYYY": return (long)(y.Year - x.Year);
                    case "QUARTER": case "QQ": case "Q": return (long)((y.Year * 4 + (y.Month - 1) / 3) - (x.Year * 4 + (x.Month - 1) / 3));
                    case "MONTH": case "MM": case "M": return (long)(y.Year * 12 + y.Month - (x.Year * 12 + x.Month));
                    // WEEKDAY and DW are not listed for _DATEDIFF, so they reach the default
                    // branch and throw, while SQL Server's DATEDIFF counts them the same as DAY.
                    case "DAY": case "DD": case "D": case "DAYOFYEAR": case "DY": case "Y": return (long)(y.Date - x.Date).TotalDays;
                    case "WEEK": case "WK": case "WW":
                        return (long)Math.Floor((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).TotalDays / 7);
                    case "HOUR": case "HH": return (long)((Trunc(y, TimeSpan.TicksPerHour) - Trunc(x, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour);
                    case "MINUTE": case "MI": case "N": return (Trunc(y, TimeSpan.TicksPerMinute) - Trunc(x, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute;
                    case "SECOND": case "SS": case "S": return (Trunc(y, TimeSpan.TicksPerSecond) - Trunc(x, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond;
                    case "MILLISECOND": case "MS": return (Trunc(y, TimeSpan.TicksPerMillisecond) - Trunc(x, TimeSpan.TicksPerMillisecond)) / TimeSpan.TicksPerMillisecond;
                    default: throw new ArgumentException("DATEDIFF: unknown datepart " + args[0]);
                }
            }
            static long Trunc(DateTime d, long birim) => d.Ticks / birim * birim;
        }

        [SqliteFunction(Name = "_DBID", Arguments = 2, FuncType = FunctionType.Scalar)]
        sealed class DbId : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull || args[0] == null) return DBNull.Value;
                var ad = Convert.ToString(args[0]).Trim();
                switch (ad.ToLowerInvariant()) { case "master": return 1L; case "tempdb": return 2L; case "model": return 3L; case "msdb": return 4L; }
                var yol = Sunucu.VeriDosyasi(Convert.ToString(args[1]), ad);
                // SQL Server gives a new user database the next free database_id; here the id is 5
                // plus the case-insensitive hash of the name modulo 30000, so ids do not follow
                // creation order and two names can share one.
                return File.Exists(yol) ? (object)(5L + (Math.Abs((long)StringComparer.OrdinalIgnoreCase.GetHashCode(ad)) % 30000)) : DBNull.Value;
            }
        }

        [SqliteFunction(Name = "_OBJAD", Arguments = 1, FuncType = FunctionType.Scalar)]
        sealed class ObjAd : SqliteFunction
        {
            public override object Invoke(object[] args) =>
                args[0] is DBNull || args[0] == null ? (object)DBNull.Value : Yorumlayici.NesneAdi(Convert.ToString(args[0]));
        }
    }
}
