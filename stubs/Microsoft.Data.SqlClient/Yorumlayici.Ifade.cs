// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): T-SQL ifadelerinin SQLite karşılıkları.
//   ISNULL→IFNULL, GETDATE→yerel saat metni, DATEADD/DATEDIFF→işlev, CAST(x AS DATE)→date(x), LEN/LEFT/RIGHT/SUBSTRING/
//   CHARINDEX, dizi '+' → '||', N'..' → '..', TOP n → LIMIT n, OUTER APPLY (tek sütun) → alt sorgu, tablo ipuçları
//   (WITH (UPDLOCK…)) atılır, dbo. atılır, msdb.dbo.X → ekli msdb, #geçici → temp tablo, sys.* → sqlite_master'dan
//   görünümler, OBJECT_ID/OBJECT_NAME/COL_LENGTH/DB_ID/DB_NAME/SERVERPROPERTY/FILEPROPERTY/QUOTENAME,
//   JSON_VALUE→json_extract.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    internal sealed partial class Yorumlayici
    {
        /// <summary>
        /// The property argument is ignored and only the file named 'data' gets a page count here;
        /// SQL Server answers the requested property for the given file.
        /// </summary>
        const string SimdiSql = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
        static readonly HashSet<string> Ipuclari = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NOLOCK", "UPDLOCK", "HOLDLOCK", "ROWLOCK", "READPAST", "TABLOCK", "TABLOCKX", "PAGLOCK", "XLOCK", "SERIALIZABLE",
            "READCOMMITTED", "REPEATABLEREAD", "READUNCOMMITTED", "NOWAIT", "FORCESEEK", "FORCESCAN", "INDEX", "READCOMMITTEDLOCK",
        };
        static readonly HashSet<string> YaziIslevleri = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "QUOTENAME", "LEFT", "RIGHT", "SUBSTRING", "LTRIM", "RTRIM", "UPPER", "LOWER", "REPLACE", "DB_NAME", "CONCAT", "TRIM", "OBJECT_NAME", "NEWID" };
        static readonly HashSet<string> YaziTurleri = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "VARCHAR", "NVARCHAR", "CHAR", "NCHAR", "SYSNAME", "TEXT", "NTEXT", "UNIQUEIDENTIFIER" };

        string Metin(List<Belirtec> l) => Belirtec.Metin(Ifade(l));

        static List<Belirtec> Ham1(string s) => new List<Belirtec> { Belirtec.H(s) };

        // ---- ön işlemler: OUTER APPLY, TOP, ipuçları ----
        static List<Belirtec> OnIsle(List<Belirtec> g)
        {
            var l = new List<Belirtec>(g);
            // OUTER APPLY (SELECT … tek sütun …) a → a.X yerine (alt sorgu)
            for (var i = 0; i + 2 < l.Count; i++)
            {
                if (!(l[i].Is("OUTER") || l[i].Is("CROSS")) || !l[i + 1].Is("APPLY") || !l[i + 2].Isr("(")) continue;
                var k = Belirtec.Kapanis(l, i + 2);
                var alt = l.GetRange(i + 3, k - i - 3);
                var j = k + 1;
                if (j < l.Count && l[j].Is("AS")) j++;
                var takma = l[j].S;
                l.RemoveRange(i, j - i + 1);
                for (var m = 0; m + 2 < l.Count; m++)
                    if (l[m].AdMi && string.Equals(l[m].S, takma, StringComparison.OrdinalIgnoreCase) && l[m + 1].Isr(".") && l[m + 2].AdMi)
                    {
                        var yeni = new List<Belirtec> { Belirtec.I("(") };
                        yeni.AddRange(alt); yeni.Add(Belirtec.I(")"));
                        l.RemoveRange(m, 3); l.InsertRange(m, yeni);
                        m += yeni.Count - 1;
                    }
                i--;
            }
            // tablo ipuçları: WITH (UPDLOCK, HOLDLOCK)
            for (var i = 0; i + 1 < l.Count; i++)
            {
                if (!l[i].Is("WITH") || !l[i + 1].Isr("(")) continue;
                var k = Belirtec.Kapanis(l, i + 1);
                var ic = l.GetRange(i + 2, k - i - 2);
                if (ic.Count > 0 && ic.All(b => b.Isr(",") || (b.T == Tur.Kelime && Ipuclari.Contains(b.S)) || b.Isr("(") || b.Isr(")") || b.T == Tur.Sayi || b.AdMi)
                    && ic.Any(b => b.T == Tur.Kelime && Ipuclari.Contains(b.S)))
                { l.RemoveRange(i, k - i + 1); i--; }
            }
            // TOP n → LIMIT n
            for (var i = 0; i < l.Count; i++)
            {
                if (!(l[i].Is("SELECT") || (i == 0 && (l[i].Is("DELETE") || l[i].Is("UPDATE"))))) continue;
                var j = i + 1;
                if (j < l.Count && (l[j].Is("DISTINCT") || l[j].Is("ALL"))) j++;
                if (j >= l.Count || !l[j].Is("TOP")) continue;
                List<Belirtec> n;
                int son;
                if (l[j + 1].Isr("(")) { var k = Belirtec.Kapanis(l, j + 1); n = l.GetRange(j + 2, k - j - 2); son = k + 1; }
                else { n = new List<Belirtec> { l[j + 1] }; son = j + 2; }
                // TOP … PERCENT is refused here with error 102, whereas SQL Server returns that
                // share of the rows.
                if (son < l.Count && l[son].Is("PERCENT")) throw new SqlException(102, "TOP … PERCENT is not supported by the SQLite stand-in.");
                // WITH TIES is dropped, so only n rows come back; SQL Server would also return the
                // rows that tie with the last one.
                if (son + 1 < l.Count && l[son].Is("WITH") && l[son + 1].Is("TIES")) son += 2;
                l.RemoveRange(j, son - j);
                int d = 0, m = i + 1;
                for (; m < l.Count; m++)
                {
                    if (l[m].Isr("(")) d++;
                    else if (l[m].Isr(")")) { if (d == 0) break; d--; }
                    else if (d == 0 && (l[m].Isr(";") || l[m].Is("UNION") || l[m].Is("EXCEPT") || l[m].Is("INTERSECT") || l[m].Is("RETURNING"))) break;
                }
                var ek = new List<Belirtec> { Belirtec.K("LIMIT"), Belirtec.I("(") };
                ek.AddRange(n); ek.Add(Belirtec.I(")"));
                l.InsertRange(m, ek);
            }
            return l;
        }

        // ---- ana yeniden yazım ----
        List<Belirtec> Ifade(List<Belirtec> g)
        {
            var l = OnIsle(g);
            var o = new List<Belirtec>();
            for (var i = 0; i < l.Count; i++)
            {
                var b = l[i];
                var s1 = i + 1 < l.Count ? l[i + 1] : null;
                var onceNokta = o.Count > 0 && o[o.Count - 1].Isr(".");
                if (b.AdMi && s1 != null && s1.Isr(".") && !onceNokta)
                {
                    var u = b.S.ToUpperInvariant();
                    if (u == "DBO") { i++; continue; }
                    if (u == "MSDB" || u == "TEMPDB" || u == "MASTER" || string.Equals(b.S, c.Katalog, StringComparison.OrdinalIgnoreCase))
                    {
                        var j = i + 2;
                        if (j < l.Count && l[j].Isr(".")) j++;
                        else if (j + 1 < l.Count && l[j].Is("dbo") && l[j + 1].Isr(".")) j += 2;
                        if (u == "MSDB") { o.Add(Belirtec.K("msdb")); o.Add(Belirtec.I(".")); msdbGerek = true; }
                        i = j - 1;
                        continue;
                    }
                    if (u == "SYS" && i + 2 < l.Count && l[i + 2].AdMi)
                    {
                        o.Add(Belirtec.H("(" + SysGorunum(l[i + 2].S) + ")"));
                        i += 2;
                        continue;
                    }
                }
                if (b.T == Tur.Kelime && s1 != null && s1.Isr("(") && !onceNokta)
                {
                    var k = Belirtec.Kapanis(l, i + 1);
                    var r = Islev(b.U, l, i + 2, k);
                    if (r != null) { o.AddRange(r); i = k; continue; }
                }
                if (b.T == Tur.Kelime)
                {
                    if (b.Is("CURRENT_TIMESTAMP")) { o.Add(Belirtec.H(SimdiSql)); continue; }
                    if (b.Is("COLLATE") && s1 != null) { o.Add(b); o.Add(Belirtec.K(Harmanlama(s1.S))); i++; continue; }
                }
                if (b.T == Tur.Degisken)
                {
                    switch (b.S.ToUpperInvariant())
                    {
                        case "@@ROWCOUNT": o.Add(Belirtec.H("changes()")); continue;
                        case "@@IDENTITY": o.Add(Belirtec.H("last_insert_rowid()")); continue;
                        // @@TRANCOUNT is only ever 0 or 1 here, while SQL Server reports how
                        // deeply the open transactions are nested.
                        case "@@TRANCOUNT": o.Add(Belirtec.H((c.Aktif != null || icIslem.Count > 0) ? "1" : "0")); continue;
                        case "@@VERSION": o.Add(Belirtec.H("('SQLite ' || sqlite_version())")); continue;
                        case "@@SERVERNAME": o.Add(Belirtec.Y(c.SunucuAdi)); continue;
                        // @@SPID is fixed at 1 here instead of the session's own id.
                        case "@@SPID": o.Add(Belirtec.H("1")); continue;
                    }
                    if (tabloDegiskenleri.TryGetValue(b.S, out var tad)) { o.Add(new Belirtec(Tur.Tirnakli, tad)); continue; }
                }
                if (b.Isr("+") && ArtiYazi(l, i)) { o.Add(Belirtec.I("||")); continue; }
                o.Add(b);
            }
            return o;
        }

        static string Harmanlama(string ad) =>
            ad.IndexOf("_CS", StringComparison.OrdinalIgnoreCase) >= 0 || ad.IndexOf("BIN", StringComparison.OrdinalIgnoreCase) >= 0 ? "BINARY" : "TRNOCASE";

        /// <summary>'+' yazı birleştirme mi: yanında yazı sabiti, yazı değişkeni ya da yazı veren işlev varsa.</summary>
        bool ArtiYazi(List<Belirtec> l, int i)
        {
            if (i == 0 || i + 1 >= l.Count) return false;
            return YaziMi(l, i - 1, geri: true) || YaziMi(l, i + 1, geri: false);
        }

        bool YaziMi(List<Belirtec> l, int i, bool geri)
        {
            var b = l[i];
            if (b.T == Tur.Yazi) return true;
            if (b.T == Tur.Degisken) return degiskenler.TryGetValue(b.S, out var v) && v is string;
            int ac, kap;
            if (geri)
            {
                if (!b.Isr(")")) return false;
                int d = 0; ac = -1;
                for (var k = i; k >= 0; k--)
                {
                    if (l[k].Isr(")")) d++;
                    else if (l[k].Isr("(")) { d--; if (d == 0) { ac = k; break; } }
                }
                if (ac <= 0) return false;
                kap = i;
                b = l[ac - 1];
            }
            else
            {
                if (!(b.T == Tur.Kelime && i + 1 < l.Count && l[i + 1].Isr("("))) return false;
                ac = i + 1; kap = Belirtec.Kapanis(l, ac);
            }
            if (b.T != Tur.Kelime) return false;
            if (YaziIslevleri.Contains(b.S)) return true;
            if (b.Is("CAST") || b.Is("TRY_CAST"))
            {
                for (var k = kap - 1; k > ac; k--) if (l[k].Is("AS")) return k + 1 < kap && YaziTurleri.Contains(l[k + 1].S);
                return false;
            }
            if (b.Is("CONVERT") || b.Is("TRY_CONVERT")) return YaziTurleri.Contains(l[ac + 1].S);
            if (b.Is("ISNULL") || b.Is("COALESCE")) return YaziMi(l, ac + 1, geri: false) || l[ac + 1].T == Tur.Yazi;
            return false;
        }

        List<Belirtec> Arg(List<List<Belirtec>> a, int i) => i < a.Count ? Ifade(a[i]) : new List<Belirtec> { Belirtec.H("NULL") };
        string ArgM(List<List<Belirtec>> a, int i) => Belirtec.Metin(Arg(a, i));

        List<Belirtec> Islev(string ad, List<Belirtec> l, int bas, int son)
        {
            var a = son > bas ? Belirtec.Bol(l, bas, son) : new List<List<Belirtec>>();
            switch (ad)
            {
                case "ISNULL": return Ham1("IFNULL(" + ArgM(a, 0) + ", " + ArgM(a, 1) + ")");
                case "GETDATE": case "SYSDATETIME": return Ham1(SimdiSql);
                case "GETUTCDATE": case "SYSUTCDATETIME": return Ham1("strftime('%Y-%m-%d %H:%M:%f','now')");
                case "DATEADD": return Ham1("_DATEADD('" + a[0][0].S + "', " + ArgM(a, 1) + ", " + ArgM(a, 2) + ")");
                case "DATEDIFF": return Ham1("_DATEDIFF('" + a[0][0].S + "', " + ArgM(a, 1) + ", " + ArgM(a, 2) + ")");
                case "DATEPART": return Ham1(Parca(a[0][0].S, ArgM(a, 1)));
                case "YEAR": case "MONTH": case "DAY": return Ham1(Parca(ad, ArgM(a, 0)));
                case "CAST": case "TRY_CAST":
                {
                    int asi = -1, d = 0;
                    for (var k = bas; k < son; k++)
                    {
                        if (l[k].Isr("(")) d++; else if (l[k].Isr(")")) d--;
                        else if (d == 0 && l[k].Is("AS")) asi = k;
                    }
                    if (asi < 0) return null;
                    return Ham1(Donustur(Metin(l.GetRange(bas, asi - bas)), l.GetRange(asi + 1, son - asi - 1)));
                }
                case "CONVERT": case "TRY_CONVERT":
                {
                    var x = ArgM(a, 1);
                    if (a.Count > 2 && a[2].Count == 1 && a[2][0].T == Tur.Sayi)
                        switch (a[2][0].S)
                        {
                            case "120": case "20": return Ham1("strftime('%Y-%m-%d %H:%M:%S', " + x + ")");
                            case "121": case "21": case "126": return Ham1("strftime('%Y-%m-%d %H:%M:%f', " + x + ")");
                            case "23": case "112": return Ham1(a[2][0].S == "112" ? "strftime('%Y%m%d', " + x + ")" : "date(" + x + ")");
                            case "108": case "8": return Ham1("time(" + x + ")");
                        }
                    return Ham1(Donustur(x, a[0]));
                }
                case "LEN": return Ham1("length(rtrim(" + ArgM(a, 0) + "))");
                case "DATALENGTH": return Ham1("length(CAST(" + ArgM(a, 0) + " AS BLOB))");
                case "LEFT": return Ham1("substr(" + ArgM(a, 0) + ", 1, " + ArgM(a, 1) + ")");
                case "RIGHT": return Ham1("substr(" + ArgM(a, 0) + ", -(" + ArgM(a, 1) + "))");
                case "SUBSTRING": return Ham1("substr(" + ArgM(a, 0) + ", " + ArgM(a, 1) + ", " + ArgM(a, 2) + ")");
                case "CHARINDEX": return Ham1("instr(" + ArgM(a, 1) + ", " + ArgM(a, 0) + ")");
                case "CONCAT": return Ham1("(" + string.Join(" || ", Enumerable.Range(0, a.Count).Select(k => "IFNULL(CAST(" + ArgM(a, k) + " AS TEXT),'')")) + ")");
                case "NEWID": return Ham1("upper(substr(hex(randomblob(16)),1,8)||'-'||substr(hex(randomblob(16)),1,4)||'-4'||substr(hex(randomblob(16)),1,3)||'-A'||substr(hex(randomblob(16)),1,3)||'-'||substr(hex(randomblob(16)),1,12))");
                case "SCOPE_IDENTITY": return Ham1("last_insert_rowid()");
                case "JSON_VALUE": return Ham1("json_extract(" + ArgM(a, 0) + ", " + ArgM(a, 1) + ")");
                case "OBJECT_ID": return Ham1(ObjeId(ArgM(a, 0)));
                case "OBJECT_NAME": return Ham1("(SELECT name FROM sqlite_master WHERE type IN ('table','view') AND rootpage=(" + ArgM(a, 0) + ") UNION ALL SELECT name FROM sqlite_temp_master WHERE type='table' AND -rootpage=(" + ArgM(a, 0) + ") LIMIT 1)");
                case "COL_LENGTH": return Ham1("(SELECT 1 FROM pragma_table_info(_OBJAD(" + ArgM(a, 0) + ")) WHERE name=(" + ArgM(a, 1) + ") COLLATE NOCASE)");
                // DB_NAME with an argument is left unrewritten here, whereas SQL Server turns a
                // database id into its name.
                case "DB_NAME": return a.Count == 0 ? Ham1(Belirtec.Yazi(c.Katalog)) : null;
                case "DB_ID": return Ham1("_DBID(" + (a.Count == 0 ? Belirtec.Yazi(c.Katalog) : ArgM(a, 0)) + ", " + Belirtec.Yazi(c.SunucuKlasoru) + ")");
                case "SERVERPROPERTY": return Ham1(SunucuOzelligi(Convert.ToString(Deger(a[0]), CultureInfo.InvariantCulture)));
                case "FILEPROPERTY":
                    return Ham1("(SELECT CASE WHEN (" + ArgM(a, 0) + ")='data' THEN (p.page_count - f.freelist_count) * s.page_size / 8192 ELSE 0 END FROM pragma_page_count() p, pragma_freelist_count() f, pragma_page_size() s)");
                case "QUOTENAME": return Ham1("('[' || replace(" + ArgM(a, 0) + ", ']', ']]') || ']')");
            }
            return null;
        }

        static string Parca(string birim, string x)
        {
            string f;
            switch (birim.ToUpperInvariant())
            {
                case "YEAR": case "YY": case "YYYY": f = "%Y"; break;
                case "MONTH": case "MM": case "M": f = "%m"; break;
                case "DAY": case "DD": case "D": f = "%d"; break;
                case "HOUR": case "HH": f = "%H"; break;
                case "MINUTE": case "MI": case "N": f = "%M"; break;
                case "SECOND": case "SS": case "S": f = "%S"; break;
                case "DAYOFYEAR": case "DY": case "Y": f = "%j"; break;
                case "WEEKDAY": case "DW": return "(CAST(strftime('%w', " + x + ") AS INTEGER) + 1)";
                default: throw new SqlException(155, "'" + birim + "' is not a recognized datepart option.");
            }
            return "CAST(strftime('" + f + "', " + x + ") AS INTEGER)";
        }

        static string Donustur(string x, List<Belirtec> tur)
        {
            var u = tur.Count > 0 ? tur[0].S.ToUpperInvariant() : "";
            var args = tur.Count > 2 && tur[1].Isr("(") ? tur.Skip(2).Take(tur.Count - 3).Where(b => b.T == Tur.Sayi || b.Is("MAX")).Select(b => b.S).ToList() : new List<string>();
            switch (u)
            {
                case "INT": case "INTEGER": case "BIGINT": case "SMALLINT": case "TINYINT": case "BIT":
                    return "CAST(" + x + " AS INTEGER)";
                case "DECIMAL": case "NUMERIC":
                    // DECIMAL without a scale keeps the unrounded REAL value, whereas SQL Server's
                    // default scale of 0 rounds to a whole number; with a scale the result is
                    // still a floating value, not an exact decimal.
                    return args.Count == 2 ? "round(CAST(" + x + " AS REAL), " + args[1] + ")" : "CAST(" + x + " AS REAL)";
                case "MONEY": case "SMALLMONEY": return "round(CAST(" + x + " AS REAL), 4)";
                case "FLOAT": case "REAL": return "CAST(" + x + " AS REAL)";
                case "DATE": return "date(" + x + ")";
                case "TIME": return "time(" + x + ")";
                // Date-time types pass the value through unchanged, whereas SQL Server converts it
                // and SMALLDATETIME rounds to the minute.
                case "DATETIME": case "DATETIME2": case "SMALLDATETIME": return "(" + x + ")";
                case "VARBINARY": case "BINARY": return "CAST(" + x + " AS BLOB)";
                default:
                    if (YaziTurleri.Contains(u))
                        return args.Count == 1 && args[0] != "MAX" ? "substr(CAST(" + x + " AS TEXT), 1, " + args[0] + ")" : "CAST(" + x + " AS TEXT)";
                    return "CAST(" + x + " AS " + u + ")";
            }
        }

        static string ObjeId(string x) =>
            "(SELECT rootpage FROM sqlite_master WHERE type IN ('table','view') AND name=_OBJAD(" + x + ") COLLATE NOCASE" +
            " UNION ALL SELECT -rootpage FROM sqlite_temp_master WHERE type='table' AND name=_OBJAD(" + x + ") COLLATE NOCASE LIMIT 1)";

        string SunucuOzelligi(string ad)
        {
            var ds = c.SunucuAdi ?? "";
            var kes = ds.IndexOf('\\');
            switch ((ad ?? "").ToUpperInvariant())
            {
                case "MACHINENAME":
                    return Belirtec.Yazi(Sunucu.Yerel(ds) ? Environment.MachineName : (kes < 0 ? ds : ds.Substring(0, kes)).ToUpperInvariant());
                case "SERVERNAME": return Belirtec.Yazi(Sunucu.Yerel(ds) ? Environment.MachineName + (kes < 0 ? "" : ds.Substring(kes)) : ds);
                case "INSTANCENAME": return kes < 0 ? "NULL" : Belirtec.Yazi(ds.Substring(kes + 1));
                case "PRODUCTVERSION": return "sqlite_version()";
                case "PRODUCTLEVEL": return "'RTM'";
                case "EDITION": return "'SQLite (SQL Server stand-in)'";
                case "ENGINEEDITION": return "3";
                // COLLATION is always 'Turkish_CI_AS' here, while SQL Server reports the server's
                // configured collation.
                case "COLLATION": return "'Turkish_CI_AS'";
                case "ISFULLTEXTINSTALLED": case "ISCLUSTERED": case "ISINTEGRATEDSECURITYONLY": return "0";
                default: return "NULL";
            }
        }

        string SysGorunum(string ad)
        {
            switch (ad.ToLowerInvariant())
            {
                case "tables":
                case "objects":
                    // sys.objects gives the same rows as sys.tables here, user tables only, while
                    // SQL Server's sys.objects also lists views, procedures, constraints and other
                    // objects.
                    return "SELECT name COLLATE NOCASE AS name, rootpage AS object_id, 1 AS schema_id, 'U' AS type, 'USER_TABLE' AS type_desc FROM sqlite_master WHERE type='table' AND substr(name,1,7)<>'sqlite_'";
                case "schemas": return "SELECT 1 AS schema_id, 'dbo' AS name";
                case "indexes":
                    // Every index gets index_id 2 here, whereas SQL Server numbers each index of a
                    // table separately and gives 1 to a clustered one.
                    return "SELECT CASE WHEN instr(i.name,'$')>0 THEN substr(i.name,1,instr(i.name,'$')-1) ELSE i.name END COLLATE NOCASE AS name, t.rootpage AS object_id, 2 AS index_id"
                           + " FROM sqlite_master i JOIN sqlite_master t ON t.type='table' AND t.name=i.tbl_name WHERE i.type='index'";
                case "columns":
                    return "SELECT t.rootpage AS object_id, c.name COLLATE NOCASE AS name, c.cid+1 AS column_id,"
                           + " CASE WHEN c.pk=1 AND upper(c.type)='INTEGER' AND instr(upper(t.sql),'AUTOINCREMENT')>0 THEN 1 ELSE 0 END AS is_identity,"
                           + " 0 AS is_computed, 1-c.\"notnull\" AS is_nullable FROM sqlite_master t JOIN pragma_table_info(t.name) c WHERE t.type='table'";
                case "foreign_keys":
                    return "SELECT 'FK_' || t.name || '_' || f.id AS name, t.rootpage AS object_id, t.rootpage AS parent_object_id, r.rootpage AS referenced_object_id"
                           + " FROM sqlite_master t JOIN pragma_foreign_key_list(t.name) f JOIN sqlite_master r ON r.type='table' AND r.name=f.\"table\" COLLATE NOCASE"
                           + " WHERE t.type='table' GROUP BY t.name, f.id";
                // database_files is always the same two rows, data and log, while SQL Server lists
                // the database's actual files.
                case "database_files": return "SELECT 'data' AS name, 0 AS type, 1 AS file_id UNION ALL SELECT 'log', 1, 2";
                case "partitions":
                {
                    var parcalar = new List<string>();
                    using (var cmd = c.Sqlite.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name, rootpage FROM sqlite_master WHERE type='table' AND substr(name,1,7)<>'sqlite_'";
                        using var r = cmd.ExecuteReader();
                        while (r.Read())
                            parcalar.Add("SELECT " + Convert.ToInt64(r.GetValue(1)) + " AS object_id, 1 AS index_id, (SELECT COUNT(*) FROM " + Belirtec.Ad(r.GetString(0)) + ") AS rows");
                    }
                    return parcalar.Count == 0 ? "SELECT 0 AS object_id, 0 AS index_id, 0 AS rows WHERE 0" : string.Join(" UNION ALL ", parcalar);
                }
                case "databases":
                {
                    var parcalar = new List<string> { "SELECT 'master' AS name, 1 AS database_id" };
                    foreach (var f in System.IO.Directory.GetFiles(c.SunucuKlasoru, "*.sqlite"))
                    {
                        var n = System.IO.Path.GetFileNameWithoutExtension(f);
                        if (!n.Equals("msdb", StringComparison.OrdinalIgnoreCase)) parcalar.Add("SELECT " + Belirtec.Yazi(n) + ", _DBID(" + Belirtec.Yazi(n) + ", " + Belirtec.Yazi(c.SunucuKlasoru) + ")");
                    }
                    return string.Join(" UNION ALL ", parcalar);
                }
                default: throw new SqlException(208, "Invalid object name 'sys." + ad + "' (not provided by the SQLite stand-in).");
            }
        }
    }
}
