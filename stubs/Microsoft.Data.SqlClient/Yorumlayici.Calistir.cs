// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): T-SQL toplu komutunun denetim akışı.
// Komut metni deyimlere ayrılır (';' olmadan da: IF koşul deyim, WHILE … BEGIN … END); DECLARE/SET/IF/WHILE/
// BEGIN TRAN/COMMIT burada yürütülür, koşullar ve değişken değerleri SQLite'ta "SELECT <ifade>" ile hesaplanır,
// değişkenler parametre olarak bağlanır. Tablo değişkenleri (@t TABLE) geçici tablodur, toplu komut bitince silinir.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    internal sealed partial class Yorumlayici
    {
        abstract class Dugum { }
        sealed class Basit : Dugum { public List<Belirtec> L; }
        sealed class Eger : Dugum { public List<Belirtec> Kosul; public Dugum Ise, Degilse; }
        sealed class Dongu : Dugum { public List<Belirtec> Kosul; public Dugum Govde; }
        sealed class Blok : Dugum { public List<Dugum> Ic = new List<Dugum>(); }
        sealed class Bildir : Dugum { public string Ad; public List<Belirtec> Ilk; public List<Belirtec> Tablo; }
        sealed class Ata : Dugum { public string Ad; public string Isaret; public List<Belirtec> Ifade; }
        sealed class Islem : Dugum { public string Tur; }
        sealed class Bos : Dugum { }

        static readonly HashSet<string> Baslar = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CREATE", "ALTER", "DROP", "INSERT", "UPDATE", "DELETE", "MERGE", "SET", "EXEC", "EXECUTE", "SELECT", "BEGIN",
            "DECLARE", "DBCC", "PRINT", "RETURN", "TRUNCATE", "WHILE", "IF", "BACKUP", "RAISERROR", "THROW", "CHECKPOINT",
            "COMMIT", "ROLLBACK", "WITH", "USE",
        };
        static readonly HashSet<string> Kesenler = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "IF", "WHILE", "DECLARE", "BEGIN", "COMMIT", "ROLLBACK" };

        // ---- ayrıştırma ----
        List<Belirtec> t;
        int p;

        List<Dugum> Coz(List<Belirtec> l)
        {
            t = l; p = 0;
            var r = new List<Dugum>();
            while (true)
            {
                while (p < t.Count && t[p].Isr(";")) p++;
                if (p >= t.Count) break;
                r.Add(Deyim());
            }
            return r;
        }

        Belirtec Su => p < t.Count ? t[p] : null;

        Dugum Deyim()
        {
            while (p < t.Count && t[p].Isr(";")) p++;
            var b = Su;
            if (b == null) return new Bos();
            switch (b.U)
            {
                case "IF":
                {
                    p++;
                    var d = new Eger { Kosul = KosulOku() };
                    d.Ise = Deyim();
                    var k = p;
                    while (k < t.Count && t[k].Isr(";")) k++;
                    if (k < t.Count && t[k].Is("ELSE")) { p = k + 1; d.Degilse = Deyim(); }
                    return d;
                }
                case "WHILE":
                {
                    p++;
                    var d = new Dongu { Kosul = KosulOku() };
                    d.Govde = Deyim();
                    return d;
                }
                case "BEGIN":
                {
                    var n = p + 1 < t.Count ? t[p + 1] : null;
                    if (n != null && (n.Is("TRAN") || n.Is("TRANSACTION")))
                    {
                        p += 2;
                        if (Su != null && Su.T == Tur.Kelime && !Baslar.Contains(Su.S)) p++;
                        return new Islem { Tur = "BEGIN" };
                    }
                    if (n != null && (n.Is("TRY") || n.Is("CATCH"))) throw new SqlException(102, "BEGIN TRY/CATCH is not supported by the SQLite stand-in.");
                    p++;
                    var blok = new Blok();
                    while (true)
                    {
                        while (p < t.Count && t[p].Isr(";")) p++;
                        if (p >= t.Count) throw new SqlException(102, "Incorrect syntax: BEGIN without END.");
                        if (t[p].Is("END")) { p++; break; }
                        blok.Ic.Add(Deyim());
                    }
                    return blok;
                }
                case "COMMIT":
                case "ROLLBACK":
                {
                    p++;
                    if (Su != null && (Su.Is("TRAN") || Su.Is("TRANSACTION") || Su.Is("WORK"))) p++;
                    if (Su != null && Su.T == Tur.Kelime && !Baslar.Contains(Su.S) && !Su.Is("END") && !Su.Is("ELSE")) p++;
                    return new Islem { Tur = b.U };
                }
                case "DECLARE":
                {
                    p++;
                    var blok = new Blok();
                    while (true)
                    {
                        var ad = Su;
                        if (ad == null || ad.T != Tur.Degisken) throw new SqlException(102, "Incorrect syntax near DECLARE.");
                        p++;
                        if (Su != null && Su.Is("AS")) p++;
                        if (Su != null && Su.Is("TABLE"))
                        {
                            p++;
                            var k = Belirtec.Kapanis(t, p);
                            blok.Ic.Add(new Bildir { Ad = ad.S, Tablo = t.GetRange(p + 1, k - p - 1) });
                            p = k + 1;
                        }
                        else
                        {
                            p++; // tür
                            if (Su != null && Su.Isr("(")) p = Belirtec.Kapanis(t, p) + 1;
                            List<Belirtec> ilk = null;
                            if (Su != null && Su.Isr("=")) { p++; ilk = IfadeOku(); }
                            blok.Ic.Add(new Bildir { Ad = ad.S, Ilk = ilk });
                        }
                        if (Su != null && Su.Isr(",")) { p++; continue; }
                        break;
                    }
                    return blok.Ic.Count == 1 ? blok.Ic[0] : blok;
                }
                case "SET":
                {
                    var n = p + 1 < t.Count ? t[p + 1] : null;
                    if (n != null && n.T == Tur.Degisken && p + 2 < t.Count && t[p + 2].T == Tur.Isaret)
                    {
                        var isaret = t[p + 2].S;
                        p += 3;
                        return new Ata { Ad = n.S, Isaret = isaret, Ifade = IfadeOku() };
                    }
                    // SET options such as NOCOUNT or XACT_ABORT are skipped and change nothing
                    // here, unlike on SQL Server.
                    BasitOku();
                    return new Bos();
                }
                default:
                    return new Basit { L = BasitOku() };
            }
        }

        /// <summary>IF/WHILE koşulu: derinlik 0'da bir deyim başlangıcına dek.</summary>
        List<Belirtec> KosulOku()
        {
            var r = new List<Belirtec>();
            int d = 0;
            while (p < t.Count)
            {
                var b = t[p];
                if (d == 0 && r.Count > 0 && b.T == Tur.Kelime && Baslar.Contains(b.S)) break;
                if (b.Isr("(")) d++; else if (b.Isr(")")) d--;
                r.Add(b); p++;
            }
            return r;
        }

        /// <summary>DECLARE/SET ifadesi: derinlik 0'da ',' ';' ya da yeni bir deyime dek.</summary>
        List<Belirtec> IfadeOku()
        {
            var r = new List<Belirtec>();
            int d = 0, kase = 0;
            while (p < t.Count)
            {
                var b = t[p];
                if (d == 0 && (b.Isr(";") || b.Isr(","))) break;
                if (d == 0 && kase == 0 && b.T == Tur.Kelime && (Baslar.Contains(b.S) || b.Is("END") || b.Is("ELSE"))) break;
                if (b.Isr("(")) d++; else if (b.Isr(")")) d--;
                if (b.Is("CASE")) kase++; else if (b.Is("END") && kase > 0) kase--;
                r.Add(b); p++;
            }
            if (Su != null && Su.Isr(";")) p++;
            return r;
        }

        List<Belirtec> BasitOku()
        {
            var r = new List<Belirtec>();
            int d = 0, kase = 0;
            while (p < t.Count)
            {
                var b = t[p];
                if (d == 0 && b.Isr(";")) { p++; break; }
                // Without a ';', only IF, WHILE, DECLARE, BEGIN, COMMIT, ROLLBACK, END or ELSE
                // start a new statement, so two plain statements such as two SELECTs with nothing
                // between them are kept as one statement, where SQL Server runs two.
                if (d == 0 && kase == 0 && r.Count > 0 && b.T == Tur.Kelime && (Kesenler.Contains(b.S) || b.Is("END") || b.Is("ELSE"))) break;
                if (b.Isr("(")) d++; else if (b.Isr(")")) d--;
                if (b.Is("CASE")) kase++; else if (b.Is("END") && kase > 0) kase--;
                r.Add(b); p++;
            }
            return r;
        }

        // ---- yürütme ----
        List<string> sutunlar;
        List<object[]> satirlar;
        bool sonucVar;
        int degisen;
        readonly Stack<bool> icIslem = new Stack<bool>();
        readonly Dictionary<string, string> tabloDegiskenleri = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int sayac;

        public Sonuc Calistir(string sql)
        {
            var dugumler = Coz(Belirtec.Ayir(sql));
            try
            {
                foreach (var d in dugumler) Yurut(d);
            }
            catch
            {
                // Any error ends the whole batch and rolls back every transaction level this batch
                // opened; SQL Server without XACT_ABORT goes on after most statement errors and
                // leaves the transaction open.
                while (icIslem.Count > 0)
                {
                    var kayit = icIslem.Pop();
                    try { Ham(kayit ? "ROLLBACK TO tsql" + icIslem.Count + "; RELEASE tsql" + icIslem.Count : "ROLLBACK"); } catch { }
                }
                throw;
            }
            finally
            {
                foreach (var ad in tabloDegiskenleri.Values) { try { Ham("DROP TABLE IF EXISTS temp." + Belirtec.Ad(ad)); } catch { } }
            }
            return new Sonuc { Adlar = sutunlar, Satirlar = satirlar, Degisen = degisen };
        }

        void Yurut(Dugum d)
        {
            switch (d)
            {
                case Basit b:
                    foreach (var a in Cevir(b.L)) AdimCalistir(a);
                    break;
                case Eger e:
                    if (Kosul(e.Kosul)) Yurut(e.Ise);
                    else if (e.Degilse != null) Yurut(e.Degilse);
                    break;
                case Dongu w:
                    while (Kosul(w.Kosul)) Yurut(w.Govde);
                    break;
                case Blok k:
                    foreach (var x in k.Ic) Yurut(x);
                    break;
                case Bildir v:
                    if (v.Tablo != null)
                    {
                        var ad = "@" + v.Ad.TrimStart('@') + "_" + (++sayac);
                        Ham("DROP TABLE IF EXISTS temp." + Belirtec.Ad(ad));
                        Ham("CREATE TEMP TABLE " + Belirtec.Ad(ad) + "(" + string.Join(", ", SutunTanimlari(v.Tablo, out _)) + ")");
                        tabloDegiskenleri[v.Ad] = ad;
                    }
                    else degiskenler[v.Ad] = v.Ilk == null ? DBNull.Value : Deger(v.Ilk);
                    break;
                case Ata a:
                {
                    var ifade = a.Ifade;
                    if (a.Isaret != "=")
                    {
                        ifade = new List<Belirtec> { new Belirtec(Tur.Degisken, a.Ad), Belirtec.I(a.Isaret.Substring(0, 1)), Belirtec.I("(") };
                        ifade.AddRange(a.Ifade); ifade.Add(Belirtec.I(")"));
                    }
                    degiskenler[a.Ad] = Deger(ifade);
                    break;
                }
                case Islem i:
                    if (i.Tur == "BEGIN")
                    {
                        var kayit = c.Aktif != null || icIslem.Count > 0;
                        Ham(kayit ? "SAVEPOINT tsql" + icIslem.Count : "BEGIN IMMEDIATE");
                        icIslem.Push(kayit);
                    }
                    else if (icIslem.Count > 0)
                    {
                        if (i.Tur == "COMMIT")
                        {
                            var kayit = icIslem.Pop();
                            Ham(kayit ? "RELEASE tsql" + icIslem.Count : "COMMIT");
                        }
                        else
                            while (icIslem.Count > 0)
                            {
                                var kayit = icIslem.Pop();
                                Ham(kayit ? "ROLLBACK TO tsql" + icIslem.Count + "; RELEASE tsql" + icIslem.Count : "ROLLBACK");
                            }
                    }
                    else if (i.Tur == "ROLLBACK" && c.Aktif != null) c.Aktif.Rollback();
                    else if (i.Tur == "COMMIT" && c.Aktif != null) c.Aktif.Commit();
                    break;
            }
        }

        bool Kosul(List<Belirtec> k) => Convert.ToInt64(Tek("SELECT CASE WHEN " + Metin(k) + " THEN 1 ELSE 0 END") ?? 0L) == 1;

        object Deger(List<Belirtec> k)
        {
            var v = Tek("SELECT " + Metin(k));
            return v ?? DBNull.Value;
        }

        SqliteCommand Komut(string sql)
        {
            var cmd = c.Sqlite.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = zamanAsimi;
            if (c.Aktif?.Ic != null) cmd.Transaction = c.Aktif.Ic;
            foreach (var kv in degiskenler)
                if (sql.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0) cmd.Parameters.AddWithValue(kv.Key, Bagla(kv.Value));
            return cmd;
        }

        object Tek(string sql)
        {
            try
            {
                using var cmd = Komut(sql);
                using var r = cmd.ExecuteReader();
                return r.Read() ? r.GetValue(0) : null;
            }
            catch (SqliteException e) { throw SqlException.Cevir(e, sql); }
        }

        void Ham(string sql)
        {
            try { using var cmd = Komut(sql); cmd.ExecuteNonQuery(); }
            catch (SqliteException e) { throw SqlException.Cevir(e, sql); }
        }

        (List<string>, List<object[]>) Oku(string sql)
        {
            try
            {
                using var cmd = Komut(sql);
                using var r = cmd.ExecuteReader();
                var ad = new List<string>();
                for (var i = 0; i < r.FieldCount; i++) ad.Add(r.GetName(i));
                var l = new List<object[]>();
                while (r.Read()) { var a = new object[r.FieldCount]; r.GetValues(a); l.Add(a); }
                return (ad, l);
            }
            catch (SqliteException e) { throw SqlException.Cevir(e, sql); }
        }

        void SonucEkle(List<string> ad, List<object[]> l)
        {
            // Only the first result set of a batch is kept and later ones are dropped; SQL Server
            // returns each SELECT as its own result set.
            if (sonucVar) return;
            sonucVar = true; sutunlar = ad; satirlar = l;
        }

        void AdimCalistir(Adim a)
        {
            if (a.Is != null) { a.Is(); return; }
            if (!a.Msdb) { AdimYurut(a); return; }
            // msdb yalnız bu adım için eklenir: ekli kalırsa bu bağlantının işlemleri msdb'yi de kilitler.
            MsdbBagla();
            try { AdimYurut(a); }
            finally
            {
                if (c.Aktif == null && icIslem.Count == 0)
                    try { Ham("DETACH DATABASE msdb"); c.MsdbBagli = false; } catch { }
            }
        }

        void AdimYurut(Adim a)
        {
            if (a.Satir)
            {
                var (ad, l) = Oku(a.Sql);
                SonucEkle(ad, l);
                if (a.Dml) degisen += l.Count;
                return;
            }
            try
            {
                using var cmd = Komut(a.Sql);
                var n = cmd.ExecuteNonQuery();
                if (a.Dml) degisen += Math.Max(0, n);
            }
            catch (SqliteException e) { throw SqlException.Cevir(e, a.Sql); }
        }
    }

    internal sealed class Adim
    {
        public string Sql;
        public bool Satir, Dml, Msdb;
        public Action Is;
        public static Adim Yaz(string sql, bool dml = false) => new Adim { Sql = sql, Dml = dml };
        public static Adim Oku(string sql, bool dml = false) => new Adim { Sql = sql, Satir = true, Dml = dml };
        public static Adim Eylem(Action a) => new Adim { Is = a };
    }
}
