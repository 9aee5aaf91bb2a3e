// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): tek T-SQL deyiminin SQLite adımlarına çevrimi.
//   CREATE TABLE (IDENTITY → INTEGER PRIMARY KEY AUTOINCREMENT, NVARCHAR(MAX) → NVARCHAR, yazı sütunlarına TRNOCASE,
//   DEFAULT GETDATE() → yerel saat), CREATE INDEX, ALTER TABLE … ADD (sütun başına), INSERT … OUTPUT INSERTED.x →
//   RETURNING x, INSERT … EXEC, UPDATE … FROM (takma adlı hedef), DELETE takma FROM … JOIN, MERGE (UPDATE + INSERT
//   … WHERE NOT EXISTS; OUTPUT … INTO satır satır), TRUNCATE, CREATE/DROP DATABASE (katalog dosyası), BACKUP DATABASE
//   (VACUUM INTO + msdb geçmişi), EXEC xp_fileexist / xp_delete_file / sp_rename / EXEC(@s), DBCC SHRINKFILE ve
//   CHECKPOINT (WAL checkpoint), ALTER INDEX … REBUILD (REINDEX), UPDATE STATISTICS (ANALYZE).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    internal sealed partial class Yorumlayici
    {
        bool msdbGerek;

        List<Adim> Cevir(List<Belirtec> l)
        {
            msdbGerek = false;
            var r = DeyimCevir(l);
            if (msdbGerek) foreach (var a in r) a.Msdb = true;
            return r;
        }

        static List<Adim> Tek1(Adim a) => new List<Adim> { a };
        static readonly List<Adim> Hic = new List<Adim>();

        static int Bul(List<Belirtec> l, int bas, params string[] kelimeler)
        {
            int d = 0;
            for (var k = bas; k < l.Count; k++)
            {
                if (l[k].Isr("(")) d++;
                else if (l[k].Isr(")")) d--;
                else if (d == 0 && l[k].T == Tur.Kelime && kelimeler.Any(l[k].Is)) return k;
            }
            return -1;
        }

        static List<Belirtec> Parca(List<Belirtec> l, int bas, int son) => l.GetRange(bas, Math.Max(0, son - bas));

        List<Adim> DeyimCevir(List<Belirtec> l)
        {
            if (l.Count == 0) return Hic;
            switch (l[0].U)
            {
                case "SELECT": case "WITH": return Tek1(Adim.Oku(Metin(l)));
                case "INSERT": return Ekle(l);
                case "UPDATE":
                    if (l.Count > 1 && l[1].Is("STATISTICS")) return Tek1(Adim.Yaz("ANALYZE " + Belirtec.Ad(NesneAdi(Belirtec.Metin(l.Skip(2).ToList())))));
                    return Guncelle(l);
                case "DELETE": return Sil(l);
                case "MERGE": return Birlestir(l);
                case "CREATE": return Olustur(l);
                case "ALTER": return Degistir(l);
                case "DROP": return Kaldir(l);
                // TRUNCATE becomes DELETE FROM, so an AUTOINCREMENT counter keeps its value and
                // new identities do not restart as they do after TRUNCATE on SQL Server; no
                // affected-row count is added either.
                case "TRUNCATE": return Tek1(Adim.Yaz("DELETE FROM " + Metin(l.Skip(2).ToList())));
                case "EXEC": case "EXECUTE": return Tek1(Adim.Eylem(() => { var (ad, s) = Calistir(l, 1); if (ad != null) SonucEkle(ad, s); }));
                case "BACKUP": return Yedekle(l);
                case "DBCC":
                    // günlük küçültme → WAL dosyasını boşaltan checkpoint; veritabanı küçültme → VACUUM (işlem dışında)
                    if (l.Count > 1 && (l[1].Is("SHRINKFILE") || l[1].Is("SHRINKLOG")))
                        return c.Master ? Hic : Tek1(Adim.Yaz("PRAGMA wal_checkpoint(TRUNCATE)"));
                    if (l.Count > 1 && l[1].Is("SHRINKDATABASE"))
                        return c.Master ? Hic : Tek1(Adim.Eylem(() => { if (c.Aktif == null && icIslem.Count == 0) Ham("VACUUM"); Ham("PRAGMA wal_checkpoint(TRUNCATE)"); }));
                    // Any other DBCC command, such as CHECKIDENT, is accepted and does nothing
                    // here.
                    return Hic;
                case "CHECKPOINT": return c.Master ? Hic : Tek1(Adim.Yaz("PRAGMA wal_checkpoint(PASSIVE)"));
                // PRINT sends no message, USE does not switch database, and RETURN does not end
                // the batch, so statements after RETURN still run, unlike on SQL Server.
                case "PRINT": case "USE": case "SET": case "RETURN": return Hic;
                case "RAISERROR": case "THROW":
                {
                    // RAISERROR always throws here, even at a severity SQL Server treats as
                    // informational; the number is always 50000, also for THROW with its own
                    // number, and RAISERROR's format arguments are not put into the message.
                    var a = l.Count > 2 ? Belirtec.Bol(l, l[1].Isr("(") ? 2 : 1, l.Count) : new List<List<Belirtec>>();
                    var m = a.Count > 1 && l[0].Is("THROW") ? Convert.ToString(Deger(a[1])) : a.Count > 0 ? Convert.ToString(Deger(a[0])) : "";
                    throw new SqlException(50000, m);
                }
                default: return Tek1(Adim.Yaz(Metin(l), dml: true));
            }
        }

        // ---- INSERT ----
        List<Adim> Ekle(List<Belirtec> l)
        {
            var ex = Bul(l, 1, "EXEC", "EXECUTE");
            if (ex > 0)
            {
                var hedef = Parca(l, l[1].Is("INTO") ? 2 : 1, ex);
                return Tek1(Adim.Eylem(() =>
                {
                    var (_, satir) = Calistir(l, ex + 1);
                    var hedefSql = Metin(hedef);
                    foreach (var s in satir ?? new List<object[]>())
                    {
                        for (var i = 0; i < s.Length; i++) degiskenler["@_v" + i] = s[i];
                        Ham("INSERT INTO " + hedefSql + " VALUES(" + string.Join(",", Enumerable.Range(0, s.Length).Select(i => "@_v" + i)) + ")");
                        degisen++;
                    }
                }));
            }
            var o = Bul(l, 1, "OUTPUT");
            if (o > 0)
            {
                var son = Bul(l, o + 1, "VALUES", "SELECT", "DEFAULT");
                if (son < 0) throw new SqlException(102, "Incorrect syntax near OUTPUT.");
                var cikti = Parca(l, o + 1, son);
                if (Bul(cikti, 0, "INTO") >= 0) throw new SqlException(102, "INSERT … OUTPUT … INTO is not supported by the SQLite stand-in.");
                var kalan = Parca(l, 0, o); kalan.AddRange(Parca(l, son, l.Count));
                return Tek1(Adim.Oku(Metin(kalan) + " RETURNING " + Metin(Eklenen(cikti)), dml: true));
            }
            return Tek1(Adim.Yaz(Metin(l), dml: true));
        }

        /// <summary>OUTPUT listesinde INSERTED.x → x.</summary>
        static List<Belirtec> Eklenen(List<Belirtec> l)
        {
            var r = new List<Belirtec>();
            for (var i = 0; i < l.Count; i++)
            {
                if ((l[i].Is("INSERTED") || l[i].Is("DELETED")) && i + 1 < l.Count && l[i + 1].Isr(".")) { i++; continue; }
                r.Add(l[i]);
            }
            return r;
        }

        // ---- FROM listesinin ilk öğesi: tablo adı ve takma adı ----
        sealed class Kaynak { public List<Belirtec> Tablo; public string Takma; public int Son; }

        static Kaynak IlkKaynak(List<Belirtec> l, int bas, int son)
        {
            var k = new Kaynak();
            var i = bas;
            var ad = new List<Belirtec>();
            while (i < son && (ad.Count == 0 || l[i].Isr(".") || (i > bas && l[i - 1].Isr(".")))) ad.Add(l[i++]);
            k.Tablo = ad;
            if (i < son && l[i].Is("AS")) i++;
            if (i < son && l[i].AdMi && !(l[i].T == Tur.Kelime && new[] { "JOIN", "INNER", "LEFT", "RIGHT", "CROSS", "FULL", "WHERE", "WITH", "ON", "OUTER" }.Any(l[i].Is)))
                k.Takma = l[i++].S;
            if (i < son && l[i].Is("WITH") && i + 1 < son && l[i + 1].Isr("(")) i = Belirtec.Kapanis(l, i + 1) + 1;
            k.Son = i;
            return k;
        }

        static string TabloAdi(List<Belirtec> ad) => ad.Count == 0 ? "" : ad[ad.Count - 1].S;

        /// <summary>SET listesinde sol taraftaki "t." niteleyicisini atar.</summary>
        static List<Belirtec> SolNitelemesiz(List<Belirtec> set)
        {
            var r = new List<Belirtec>();
            foreach (var atama in Belirtec.Bol(set, 0, set.Count))
            {
                if (r.Count > 0) r.Add(Belirtec.I(","));
                var a = atama;
                if (a.Count > 3 && a[0].AdMi && a[1].Isr(".") && a[2].AdMi) a = a.Skip(2).ToList();
                r.AddRange(a);
            }
            return r;
        }

        // ---- UPDATE ----
        List<Adim> Guncelle(List<Belirtec> g)
        {
            var l = OnIsle(g);
            var set = Bul(l, 1, "SET");
            if (set < 0) throw new SqlException(102, "Incorrect syntax near UPDATE.");
            var fr = Bul(l, set + 1, "FROM");
            var wh = Bul(l, (fr > 0 ? fr : set) + 1, "WHERE");
            var hedef = Parca(l, 1, set);
            var setler = SolNitelemesiz(Parca(l, set + 1, fr > 0 ? fr : wh > 0 ? wh : l.Count));
            var kosul = wh > 0 ? Parca(l, wh + 1, l.Count) : null;
            if (fr < 0)
                return Tek1(Adim.Yaz("UPDATE " + Metin(hedef) + " SET " + Metin(setler) + (kosul != null ? " WHERE " + Metin(kosul) : ""), dml: true));
            var kaynakSon = wh > 0 ? wh : l.Count;
            var ilk = IlkKaynak(l, fr + 1, kaynakSon);
            var hedefAd = TabloAdi(hedef);
            if (!(string.Equals(ilk.Takma, hedefAd, StringComparison.OrdinalIgnoreCase) || string.Equals(TabloAdi(ilk.Tablo), hedefAd, StringComparison.OrdinalIgnoreCase)))
                return Tek1(Adim.Yaz("UPDATE " + Metin(hedef) + " SET " + Metin(setler) + " FROM " + Metin(Parca(l, fr + 1, kaynakSon))
                                     + (kosul != null ? " WHERE " + Metin(kosul) : ""), dml: true));
            // hedef FROM'un ilk öğesi: UPDATE Tablo AS takma SET … FROM <geri kalan> WHERE <ON> AND <WHERE>
            var i = ilk.Son;
            var on = new List<Belirtec>();
            if (i < kaynakSon && l[i].Isr(",")) i++;
            else if (i < kaynakSon)
            {
                while (i < kaynakSon && (l[i].Is("INNER") || l[i].Is("CROSS") || l[i].Is("JOIN"))) i++;
            }
            var kalan = Parca(l, i, kaynakSon);
            var onI = Bul(kalan, 0, "ON");
            if (onI > 0)
            {
                var onSon = Bul(kalan, onI + 1, "JOIN", "INNER", "LEFT", "CROSS", "RIGHT");
                if (onSon < 0) onSon = kalan.Count;
                on = Parca(kalan, onI + 1, onSon);
                kalan = Parca(kalan, 0, onI).Concat(Parca(kalan, onSon, kalan.Count)).ToList();
            }
            var sartlar = new List<string>();
            if (on.Count > 0) sartlar.Add("(" + Metin(on) + ")");
            if (kosul != null) sartlar.Add("(" + Metin(kosul) + ")");
            var takma = ilk.Takma ?? TabloAdi(ilk.Tablo);
            return Tek1(Adim.Yaz("UPDATE " + Metin(ilk.Tablo) + " AS " + Belirtec.Ad(takma) + " SET " + Metin(setler)
                                 + (kalan.Count > 0 ? " FROM " + Metin(kalan) : "") + (sartlar.Count > 0 ? " WHERE " + string.Join(" AND ", sartlar) : ""), dml: true));
        }

        // ---- DELETE ----
        List<Adim> Sil(List<Belirtec> g)
        {
            var l = OnIsle(g);
            var i = 1;
            if (i < l.Count && l[i].Is("FROM")) return Tek1(Adim.Yaz(Metin(l), dml: true));
            // DELETE takma FROM Tablo takma JOIN … WHERE …
            var fr = Bul(l, 1, "FROM");
            if (fr < 0) return Tek1(Adim.Yaz("DELETE FROM " + Metin(Parca(l, 1, l.Count)), dml: true));
            var takma = TabloAdi(Parca(l, 1, fr));
            var wh = Bul(l, fr + 1, "WHERE");
            var ilk = IlkKaynak(l, fr + 1, wh > 0 ? wh : l.Count);
            var tablo = string.Equals(ilk.Takma, takma, StringComparison.OrdinalIgnoreCase) || ilk.Takma == null ? ilk.Tablo : new List<Belirtec> { Belirtec.K(takma) };
            return Tek1(Adim.Yaz("DELETE FROM " + Metin(tablo) + " WHERE rowid IN (SELECT " + Belirtec.Ad(takma) + ".rowid FROM " + Metin(Parca(l, fr + 1, l.Count)) + ")", dml: true));
        }

        // ---- MERGE ----
        List<Adim> Birlestir(List<Belirtec> g)
        {
            var l = OnIsle(g);
            var i = 1;
            if (l[i].Is("INTO")) i++;
            var us = Bul(l, i, "USING");
            var hedef = IlkKaynak(l, i, us);
            var ht = hedef.Takma ?? TabloAdi(hedef.Tablo);
            int kaynakSon;
            List<Belirtec> kaynak;
            if (l[us + 1].Isr("(")) { kaynakSon = Belirtec.Kapanis(l, us + 1); kaynak = Parca(l, us + 1, kaynakSon + 1); kaynakSon++; }
            else { var k = IlkKaynak(l, us + 1, l.Count); kaynak = k.Tablo; kaynakSon = k.Son - (k.Takma != null ? 1 : 0); if (k.Takma != null && l[kaynakSon - 1].Is("AS")) kaynakSon--; }
            var j = kaynakSon;
            if (l[j].Is("AS")) j++;
            var kt = l[j].Is("ON") ? TabloAdi(kaynak) : l[j++].S;
            if (!l[j].Is("ON")) throw new SqlException(102, "Incorrect syntax near MERGE … USING.");
            var ilkWhen = Bul(l, j + 1, "WHEN");
            var on = Parca(l, j + 1, ilkWhen);
            var cik = Bul(l, ilkWhen, "OUTPUT");
            var sonWhen = cik > 0 ? cik : l.Count;
            var kaynakSql = Metin(kaynak) + " AS " + Belirtec.Ad(kt);
            var hedefSql = Metin(hedef.Tablo);
            var adimlar = new List<Adim>();
            List<Belirtec> ekSutun = null, ekDeger = null, ekSart = null;
            // Each WHEN MATCHED clause becomes its own statement run in order, with no check that
            // an earlier clause already took the row, so an UPDATE clause with an AND condition
            // followed by a plain DELETE clause also deletes the updated rows; SQL Server applies
            // only the first matching clause per row and raises an error when a target row matches
            // several source rows.
            for (var w = ilkWhen; w >= 0 && w < sonWhen;)
            {
                var sonraki = Bul(l, w + 1, "WHEN");
                if (sonraki < 0 || sonraki > sonWhen) sonraki = sonWhen;
                var cumle = Parca(l, w + 1, sonraki);
                var then = Bul(cumle, 0, "THEN");
                var bas = Parca(cumle, 0, then);
                var govde = Parca(cumle, then + 1, cumle.Count);
                var ekKosul = Bul(bas, 0, "AND") is var ak && ak >= 0 ? Parca(bas, ak + 1, bas.Count) : null;
                var eslesmez = bas.Count > 0 && bas[0].Is("NOT");
                if (eslesmez && bas.Any(b => b.Is("SOURCE"))) throw new SqlException(102, "MERGE … WHEN NOT MATCHED BY SOURCE is not supported by the SQLite stand-in.");
                var sart = "(" + Metin(on) + ")" + (ekKosul != null ? " AND (" + Metin(ekKosul) + ")" : "");
                if (!eslesmez)
                {
                    if (govde[0].Is("UPDATE"))
                    {
                        var setler = SolNitelemesiz(Parca(govde, 2, govde.Count));
                        adimlar.Add(Adim.Yaz("UPDATE " + hedefSql + " AS " + Belirtec.Ad(ht) + " SET " + Metin(setler) + " FROM " + kaynakSql + " WHERE " + sart, dml: true));
                    }
                    else if (govde[0].Is("DELETE"))
                        adimlar.Add(Adim.Yaz("DELETE FROM " + hedefSql + " WHERE rowid IN (SELECT " + Belirtec.Ad(ht) + ".rowid FROM " + hedefSql + " AS " + Belirtec.Ad(ht) + ", " + kaynakSql + " WHERE " + sart + ")", dml: true));
                }
                else
                {
                    // INSERT (sütunlar) VALUES (değerler)
                    var ac = govde.FindIndex(b => b.Isr("("));
                    var v = Bul(govde, 1, "VALUES");
                    ekSutun = ac > 0 && ac < v ? Parca(govde, ac, Belirtec.Kapanis(govde, ac) + 1) : new List<Belirtec>();
                    ekDeger = Parca(govde, v + 2, Belirtec.Kapanis(govde, v + 1));
                    ekSart = new List<Belirtec>();
                    ekSart.Add(Belirtec.H("NOT EXISTS (SELECT 1 FROM " + hedefSql + " AS " + Belirtec.Ad(ht) + " WHERE " + Metin(on) + ")"
                                          + (ekKosul != null ? " AND (" + Metin(ekKosul) + ")" : "")));
                }
                w = sonraki;
            }
            if (ekDeger == null) return adimlar;
            // The INSERT runs after the UPDATE steps and tests NOT EXISTS against the target as
            // they left it, so an UPDATE that changes the ON columns can make an already matched
            // source row be inserted too; SQL Server decides matches once, before any change.
            var ekSql = "INSERT INTO " + hedefSql + Metin(ekSutun) + " SELECT " + Metin(ekDeger) + " FROM " + kaynakSql + " WHERE " + Belirtec.Metin(ekSart);
            if (cik < 0) { adimlar.Add(Adim.Yaz(ekSql, dml: true)); return adimlar; }
            // OUTPUT … INTO hedef(sütunlar): kaynak satır satır eklenir, her satırın INSERTED değerleri tabloya yazılır.
            var into = Bul(l, cik + 1, "INTO");
            if (into < 0) throw new SqlException(102, "MERGE … OUTPUT without INTO is not supported by the SQLite stand-in.");
            var cikti = Belirtec.Bol(l, cik + 1, into);
            var intoHedef = Metin(Parca(l, into + 1, l.Count));
            adimlar.Add(Adim.Eylem(() =>
            {
                var gecici = "_mg" + (++sayac);
                Ham("CREATE TEMP TABLE " + Belirtec.Ad(gecici) + " AS SELECT * FROM " + kaynakSql);
                try
                {
                    var (_, idler) = Oku("SELECT rowid FROM temp." + Belirtec.Ad(gecici) + " ORDER BY rowid");
                    var tekSql = "INSERT INTO " + hedefSql + Metin(ekSutun) + " SELECT " + Metin(ekDeger) + " FROM temp." + Belirtec.Ad(gecici) + " AS " + Belirtec.Ad(kt)
                                 + " WHERE " + Belirtec.Ad(kt) + ".rowid=@_r AND " + Belirtec.Metin(ekSart);
                    var eklenenler = cikti.Where(x => x.Count == 3 && x[0].Is("INSERTED")).Select(x => x[2].S).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    var ciktiSql = string.Join(", ", cikti.Select(x => x.Count == 3 && x[0].Is("INSERTED") ? "@_i_" + x[2].S : Metin(x)));
                    foreach (var id in idler)
                    {
                        degiskenler["@_r"] = id[0];
                        var (ad, yeni) = Oku(tekSql + " RETURNING " + (eklenenler.Count == 0 ? "1" : string.Join(", ", eklenenler.Select(Belirtec.Ad))));
                        if (yeni.Count == 0) continue;
                        degisen++;
                        for (var k = 0; k < eklenenler.Count; k++) degiskenler["@_i_" + eklenenler[k]] = yeni[0][k];
                        Ham("INSERT INTO " + intoHedef + " SELECT " + ciktiSql + " FROM temp." + Belirtec.Ad(gecici) + " AS " + Belirtec.Ad(kt) + " WHERE " + Belirtec.Ad(kt) + ".rowid=@_r");
                    }
                }
                finally { Ham("DROP TABLE IF EXISTS temp." + Belirtec.Ad(gecici)); }
            }));
            return adimlar;
        }

        // ---- CREATE ----
        List<Adim> Olustur(List<Belirtec> l)
        {
            var i = 1;
            if (l[i].Is("DATABASE"))
            {
                var ad = l[2].S;
                return Tek1(Adim.Eylem(() =>
                {
                    var yol = Sunucu.VeriDosyasi(c.SunucuKlasoru, ad);
                    if (File.Exists(yol) || ad.Equals("master", StringComparison.OrdinalIgnoreCase) || ad.Equals("msdb", StringComparison.OrdinalIgnoreCase))
                        throw new SqlException(1801, "Database '" + ad + "' already exists. Choose a different database name.");
                    using var y = new SqliteConnection(Sunucu.SqliteBaglanti(yol));
                    y.Open();
                    using var k = y.CreateCommand();
                    k.CommandText = "PRAGMA user_version=1";
                    k.ExecuteNonQuery();
                }));
            }
            if (l[i].Is("TABLE"))
            {
                var ac = l.FindIndex(b => b.Isr("("));
                var ad = NesneAdi(Belirtec.Metin(Parca(l, 2, ac)));
                var kap = Belirtec.Kapanis(l, ac);
                var tanimlar = SutunTanimlari(Parca(l, ac + 1, kap), out var indeksler);
                var gecici = ad.StartsWith("#", StringComparison.Ordinal);
                var r = new List<Adim> { Adim.Yaz("CREATE " + (gecici ? "TEMP " : "") + "TABLE " + Belirtec.Ad(ad) + "(" + string.Join(", ", tanimlar) + ")") };
                foreach (var (iad, tek, sut) in indeksler) r.Add(IndeksAdimi(iad, ad, tek, sut, null));
                return r;
            }
            var tekil = false;
            while (i < l.Count && (l[i].Is("UNIQUE") || l[i].Is("CLUSTERED") || l[i].Is("NONCLUSTERED"))) { if (l[i].Is("UNIQUE")) tekil = true; i++; }
            if (l[i].Is("INDEX"))
            {
                var iad = l[i + 1].S;
                var on = Bul(l, i + 2, "ON");
                var ac = l.FindIndex(on, b => b.Isr("("));
                var tablo = NesneAdi(Belirtec.Metin(Parca(l, on + 1, ac)));
                var kap = Belirtec.Kapanis(l, ac);
                var wh = Bul(l, kap + 1, "WHERE");
                List<Belirtec> filtre = null;
                if (wh > 0)
                {
                    var fs = Bul(l, wh + 1, "WITH", "ON");
                    filtre = Parca(l, wh + 1, fs < 0 ? l.Count : fs);
                }
                return Tek1(IndeksAdimi(iad, tablo, tekil, Metin(Parca(l, ac + 1, kap)), filtre == null ? null : Metin(filtre)));
            }
            return Tek1(Adim.Yaz(Metin(l)));
        }

        /// <summary>SQL Server'da dizin adı tabloya göredir, SQLite'ta veritabanına: ad başka tabloda varsa "ad$tablo" olur.</summary>
        Adim IndeksAdimi(string ad, string tablo, bool tekil, string sutunlar, string filtre)
        {
            return Adim.Eylem(() =>
            {
                var gecici = tablo.StartsWith("#", StringComparison.Ordinal);
                var sema = gecici ? "temp." : "";
                var var = Tek("SELECT tbl_name FROM " + (gecici ? "sqlite_temp_master" : "sqlite_master") + " WHERE type='index' AND name=" + Belirtec.Yazi(ad) + " COLLATE NOCASE");
                if (var != null && !string.Equals(Convert.ToString(var), tablo, StringComparison.OrdinalIgnoreCase)) ad = ad + "$" + tablo;
                Ham("CREATE " + (tekil ? "UNIQUE " : "") + "INDEX " + sema + Belirtec.Ad(ad) + " ON " + Belirtec.Ad(tablo) + "(" + sutunlar + ")" + (filtre != null ? " WHERE " + filtre : ""));
            });
        }

        /// <summary>CREATE TABLE / DECLARE @t TABLE sütun ve kısıt tanımları.</summary>
        List<string> SutunTanimlari(List<Belirtec> l, out List<(string, bool, string)> indeksler)
        {
            indeksler = new List<(string, bool, string)>();
            var tanimlar = Belirtec.Bol(l, 0, l.Count);
            var sutunlar = new List<(string ad, string sql, bool kimlik, bool pk)>();
            var kisitlar = new List<(string sql, List<string> pk)>();
            foreach (var t0 in tanimlar)
            {
                var d = t0;
                if (d.Count == 0) continue;
                if (d[0].Is("CONSTRAINT")) d = d.Skip(2).ToList();
                if (d[0].Is("PRIMARY") || d[0].Is("UNIQUE"))
                {
                    var ac = d.FindIndex(b => b.Isr("("));
                    var kap = Belirtec.Kapanis(d, ac);
                    var sut = Belirtec.Bol(d, ac + 1, kap).Select(x => x[0].S).ToList();
                    kisitlar.Add(((d[0].Is("PRIMARY") ? "PRIMARY KEY" : "UNIQUE") + " (" + string.Join(", ", sut.Select(Belirtec.Ad)) + ")", d[0].Is("PRIMARY") ? sut : null));
                    continue;
                }
                if (d[0].Is("FOREIGN") || d[0].Is("CHECK")) { kisitlar.Add((Metin(d), null)); continue; }
                if (d[0].Is("INDEX"))
                {
                    var ac = d.FindIndex(b => b.Isr("("));
                    indeksler.Add((d[1].S, d.Any(b => b.Is("UNIQUE")), Metin(Parca(d, ac + 1, Belirtec.Kapanis(d, ac)))));
                    continue;
                }
                var (sql, kimlik, pk) = Sutun(d, false);
                sutunlar.Add((d[0].S, sql, kimlik, pk));
            }
            var kimlikSutun = sutunlar.FirstOrDefault(s => s.kimlik);
            var r = new List<string>();
            foreach (var s in sutunlar)
            {
                var sql = s.sql;
                // With an IDENTITY column present, the other PRIMARY KEY becomes UNIQUE, which in
                // SQLite lets many rows hold NULL there unless NOT NULL was given; SQL Server's
                // key allows no NULL at all.
                if (kimlikSutun.ad != null && !s.kimlik && s.pk) sql = sql.Replace(" PRIMARY KEY", " UNIQUE");
                r.Add(sql);
            }
            foreach (var (sql, pk) in kisitlar)
            {
                if (pk != null && kimlikSutun.ad != null)
                {
                    if (pk.Count == 1 && pk[0].Equals(kimlikSutun.ad, StringComparison.OrdinalIgnoreCase)) continue;
                    r.Add(sql.Replace("PRIMARY KEY", "UNIQUE"));
                    continue;
                }
                r.Add(sql);
            }
            return r;
        }

        static readonly HashSet<string> SutunKelimeleri = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "NOT", "NULL", "PRIMARY", "UNIQUE", "DEFAULT", "IDENTITY", "COLLATE", "CONSTRAINT", "CHECK", "REFERENCES", "CLUSTERED", "NONCLUSTERED", "ROWGUIDCOL", "SPARSE", "FOREIGN" };

        /// <summary>Tek sütun tanımı: (sql, IDENTITY mi, PRIMARY KEY mi).</summary>
        (string, bool, bool) Sutun(List<Belirtec> d, bool alter)
        {
            var ad = Belirtec.Ad(d[0].S);
            var i = 1;
            var tur = i < d.Count && !SutunKelimeleri.Contains(d[i].S) ? d[i++].S.ToUpperInvariant() : "";
            var targ = new List<string>();
            if (i < d.Count && d[i].Isr("("))
            {
                var k = Belirtec.Kapanis(d, i);
                targ = Parca(d, i + 1, k).Where(b => !b.Isr(",")).Select(b => b.S).ToList();
                i = k + 1;
            }
            bool kimlik = false, pk = false, bos = true, harman = false, tekil = false;
            string varsayilan = null;
            var ekler = new List<string>();
            while (i < d.Count)
            {
                var b = d[i];
                // IDENTITY's seed and increment are skipped, so IDENTITY(100,10) still numbers
                // rows 1, 2, 3 here rather than 100, 110, 120.
                if (b.Is("IDENTITY")) { kimlik = true; i++; if (i < d.Count && d[i].Isr("(")) i = Belirtec.Kapanis(d, i) + 1; continue; }
                if (b.Is("PRIMARY")) { pk = true; i += 2; continue; }
                // UNIQUE here lets a column hold NULL in many rows, while a SQL Server UNIQUE
                // constraint allows a single NULL.
                if (b.Is("UNIQUE")) { tekil = true; i++; continue; }
                if (b.Is("CLUSTERED") || b.Is("NONCLUSTERED") || b.Is("ROWGUIDCOL") || b.Is("SPARSE")) { i++; continue; }
                if (b.Is("NOT") && i + 1 < d.Count && d[i + 1].Is("NULL")) { bos = false; i += 2; continue; }
                if (b.Is("NULL")) { i++; continue; }
                if (b.Is("CONSTRAINT")) { i += 2; continue; }
                if (b.Is("COLLATE")) { ekler.Add("COLLATE " + Harmanlama(d[i + 1].S)); harman = true; i += 2; continue; }
                if (b.Is("DEFAULT"))
                {
                    i++;
                    int s;
                    if (d[i].Isr("(")) s = Belirtec.Kapanis(d, i) + 1;
                    else if ((d[i].Isr("-") || d[i].Isr("+")) && i + 1 < d.Count) s = i + 2;
                    else if (d[i].T == Tur.Kelime && i + 1 < d.Count && d[i + 1].Isr("(")) s = Belirtec.Kapanis(d, i + 1) + 1;
                    else s = i + 1;
                    varsayilan = "(" + Metin(Parca(d, i, s)) + ")";
                    i = s;
                    continue;
                }
                if (b.Is("CHECK") || b.Is("REFERENCES"))
                {
                    var s = i + 1;
                    while (s < d.Count && !(d[s].T == Tur.Kelime && SutunKelimeleri.Contains(d[s].S) && !d[s].Is("NULL") && !d[s].Is("NOT"))) s++;
                    // In ALTER mode CHECK and REFERENCES are dropped, so a column added by ALTER
                    // TABLE enforces neither, unlike on SQL Server.
                    if (!alter) ekler.Add(Metin(Parca(d, i, s)));
                    i = s;
                    continue;
                }
                i++;
            }
            // ALTER TABLE … ADD COLUMN sabit olmayan varsayılan kabul etmez: varsayılan da NOT NULL da düşer.
            if (alter && varsayilan != null && varsayilan.Contains("strftime")) { varsayilan = null; bos = true; }
            var (sqlTur, yazi) = TurCevir(tur, targ);
            var sb = new System.Text.StringBuilder(ad);
            if (kimlik && !alter) sb.Append(" INTEGER PRIMARY KEY AUTOINCREMENT");
            else
            {
                if (sqlTur != "") sb.Append(' ').Append(sqlTur);
                // When altering without a default, NOT NULL is left out, so the added column
                // accepts NULL later, where SQL Server would enforce it.
                if (!bos && !(alter && varsayilan == null)) sb.Append(" NOT NULL");
                // PRIMARY KEY and UNIQUE on an added column are dropped in ALTER mode and not
                // enforced.
                if (pk && !alter) sb.Append(" PRIMARY KEY");
                if (tekil && !alter) sb.Append(" UNIQUE");
            }
            if (varsayilan != null) sb.Append(" DEFAULT ").Append(varsayilan);
            if (yazi && !harman) sb.Append(" COLLATE TRNOCASE");
            foreach (var e in ekler) sb.Append(' ').Append(e);
            return (sb.ToString(), kimlik, pk);
        }

        /// <summary>SQL Server türü → SQLite'ta bildirilen tür; Mono okurken bildirilen türe göre .NET türü verir.</summary>
        static (string, bool) TurCevir(string u, List<string> a)
        {
            var parantez = a.Count > 0 ? "(" + string.Join(",", a) + ")" : "";
            // SQLite does not enforce declared lengths or ranges, so VARCHAR(10) stores longer
            // text and TINYINT or BIT store any integer, where SQL Server raises an error or, for
            // BIT, stores 1.
            switch (u)
            {
                case "": return ("", false);
                case "INT": case "INTEGER": return ("INT", false);
                case "BIGINT": case "SMALLINT": case "TINYINT": case "BIT": case "FLOAT": case "REAL": case "DATE": return (u, false);
                // DECIMAL and MONEY columns get SQLite's numeric affinity, which stores fractional
                // values as 8-byte floating point, so they are not exact as on SQL Server.
                case "DECIMAL": case "NUMERIC": return ("DECIMAL" + parantez, false);
                case "MONEY": case "SMALLMONEY": return ("DECIMAL(19,4)", false);
                case "DATETIME": case "DATETIME2": case "SMALLDATETIME": case "DATETIMEOFFSET": return ("DATETIME", false);
                case "TIME": return ("VARCHAR(16)", true);
                case "CHAR": case "NCHAR": case "VARCHAR": case "NVARCHAR":
                    return (u + (a.Count == 1 && !a[0].Equals("MAX", StringComparison.OrdinalIgnoreCase) ? parantez : ""), true);
                case "TEXT": case "NTEXT": case "XML": return ("TEXT", true);
                case "SYSNAME": return ("NVARCHAR(128)", true);
                case "UNIQUEIDENTIFIER": return ("VARCHAR(36)", true);
                // ROWVERSION and TIMESTAMP become plain BLOB columns that nothing fills, whereas
                // SQL Server sets them on every insert and update.
                case "VARBINARY": case "BINARY": case "IMAGE": case "ROWVERSION": case "TIMESTAMP": return ("BLOB", false);
                default: return (u + parantez, false);
            }
        }

        // ---- ALTER ----
        List<Adim> Degistir(List<Belirtec> l)
        {
            if (l[1].Is("DATABASE")) return Hic;
            if (l[1].Is("INDEX"))
            {
                var on = Bul(l, 2, "ON");
                var son = Bul(l, on + 1, "REBUILD", "REORGANIZE", "DISABLE", "SET");
                var tablo = NesneAdi(Belirtec.Metin(Parca(l, on + 1, son < 0 ? l.Count : son)));
                if (son > 0 && l[son].Is("REBUILD") || son > 0 && l[son].Is("REORGANIZE"))
                    return Tek1(Adim.Yaz("REINDEX " + Belirtec.Ad(l[2].Is("ALL") ? tablo : l[2].S)));
                // Other ALTER INDEX actions, DISABLE included, do nothing here, so a disabled
                // unique index still enforces uniqueness.
                return Hic;
            }
            if (!l[1].Is("TABLE")) return Tek1(Adim.Yaz(Metin(l)));
            var islem = Bul(l, 2, "ADD", "DROP", "ALTER", "NOCHECK", "CHECK", "WITH", "ENABLE", "DISABLE", "SET");
            var ad = NesneAdi(Belirtec.Metin(Parca(l, 2, islem)));
            var hedef = Belirtec.Ad(ad);
            var r = new List<Adim>();
            if (l[islem].Is("ADD"))
            {
                foreach (var d in Belirtec.Bol(l, islem + 1, l.Count))
                {
                    if (d.Count == 0) continue;
                    var k = d[0].Is("CONSTRAINT") ? d.Skip(2).ToList() : d;
                    if (k[0].Is("UNIQUE") || k[0].Is("PRIMARY"))
                    {
                        var ac = k.FindIndex(b => b.Isr("("));
                        r.Add(IndeksAdimi(d[0].Is("CONSTRAINT") ? d[1].S : "UQ_" + ad, ad, true, Metin(Parca(k, ac + 1, Belirtec.Kapanis(k, ac))), null));
                        continue;
                    }
                    // DEFAULT, FOREIGN KEY and CHECK constraints added by ALTER TABLE are skipped
                    // and never enforced.
                    if (k[0].Is("DEFAULT") || k[0].Is("FOREIGN") || k[0].Is("CHECK")) continue;
                    r.Add(Adim.Yaz("ALTER TABLE " + hedef + " ADD COLUMN " + Sutun(d, true).Item1));
                }
                return r;
            }
            if (l[islem].Is("DROP"))
            {
                // DROP CONSTRAINT is accepted and does nothing, so a UNIQUE or PRIMARY KEY added
                // earlier by ALTER TABLE as an index keeps being enforced.
                if (l[islem + 1].Is("CONSTRAINT")) return Hic;
                var i = islem + 1;
                if (l[i].Is("COLUMN")) i++;
                foreach (var d in Belirtec.Bol(l, i, l.Count)) r.Add(Adim.Yaz("ALTER TABLE " + hedef + " DROP COLUMN " + Belirtec.Ad(d[0].S)));
                return r;
            }
            // Other ALTER TABLE actions, such as ALTER COLUMN or NOCHECK, are accepted and change
            // nothing.
            return Hic;
        }

        // ---- DROP ----
        List<Adim> Kaldir(List<Belirtec> l)
        {
            var i = 2;
            var varsa = false;
            if (i + 1 < l.Count && l[i].Is("IF") && l[i + 1].Is("EXISTS")) { varsa = true; i += 2; }
            if (l[1].Is("TABLE"))
                return Belirtec.Bol(l, i, l.Count).Select(d =>
                {
                    var ad = NesneAdi(Belirtec.Metin(d));
                    return Adim.Yaz("DROP TABLE " + (varsa ? "IF EXISTS " : "") + (ad.StartsWith("#", StringComparison.Ordinal) ? "temp." : "") + Belirtec.Ad(ad));
                }).ToList();
            if (l[1].Is("INDEX"))
            {
                var on = Bul(l, i, "ON");
                var ad = on > 0 ? l[i].S : l[l.Count - 1].S;
                var tablo = on > 0 ? NesneAdi(Belirtec.Metin(Parca(l, on + 1, l.Count))) : l.Count > i + 1 ? l[i].S : "";
                return Tek1(Adim.Eylem(() =>
                {
                    Ham("DROP INDEX IF EXISTS " + Belirtec.Ad(ad + "$" + tablo));
                    if (Tek("SELECT 1 FROM sqlite_master WHERE type='index' AND name=" + Belirtec.Yazi(ad) + " AND tbl_name=" + Belirtec.Yazi(tablo) + " COLLATE NOCASE") != null || tablo == "")
                        Ham("DROP INDEX " + (varsa ? "IF EXISTS " : "") + Belirtec.Ad(ad));
                }));
            }
            if (l[1].Is("DATABASE"))
            {
                var ad = l[i].S;
                return Tek1(Adim.Eylem(() =>
                {
                    var yol = Sunucu.VeriDosyasi(c.SunucuKlasoru, ad);
                    if (!File.Exists(yol)) { if (varsa) return; throw new SqlException(3701, "Cannot drop the database '" + ad + "', because it does not exist or you do not have permission."); }
                    // Only this connection's current database counts as in use; SQL Server also
                    // refuses while other sessions use it.
                    if (string.Equals(ad, c.Katalog, StringComparison.OrdinalIgnoreCase)) throw new SqlException(3702, "Cannot drop database \"" + ad + "\" because it is currently in use.");
                    foreach (var ek in new[] { "", "-wal", "-shm" }) if (File.Exists(yol + ek)) File.Delete(yol + ek);
                }));
            }
            return Tek1(Adim.Yaz(Metin(l)));
        }

        // ---- EXEC ----
        /// <summary>EXEC (…) ya da yordam çağrısı; sonuç kümesi varsa döner.</summary>
        (List<string>, List<object[]>) Calistir(List<Belirtec> l, int bas)
        {
            if (l[bas].Isr("("))
            {
                var k = Belirtec.Kapanis(l, bas);
                var metin = Convert.ToString(Deger(Parca(l, bas + 1, k)), CultureInfo.InvariantCulture);
                var ic = new Yorumlayici(c, new SqlParameterCollection(), zamanAsimi);
                var s = ic.Calistir(metin);
                degisen += s.Degisen;
                return (s.Adlar, s.Satirlar);
            }
            var i = bas;
            if (i + 1 < l.Count && l[i].T == Tur.Degisken && l[i + 1].Isr("=")) i += 2;
            var adP = new List<Belirtec>();
            while (i < l.Count && (adP.Count == 0 || l[i].Isr(".") || l[i - 1].Isr("."))) adP.Add(l[i++]);
            var yordam = adP.Count == 0 ? "" : adP[adP.Count - 1].S.ToLowerInvariant();
            var args = i < l.Count ? Belirtec.Bol(l, i, l.Count).Select(a => a.Count > 2 && a[0].T == Tur.Degisken && a[1].Isr("=") ? a.Skip(2).ToList() : a)
                .Select(a => Deger(a.Where(b => !b.Is("OUTPUT")).ToList())).ToList() : new List<object>();
            string A(int n) => n < args.Count ? Convert.ToString(args[n], CultureInfo.InvariantCulture) : null;
            switch (yordam)
            {
                case "xp_fileexist":
                {
                    var f = A(0) ?? "";
                    var dizin = Path.GetDirectoryName(f);
                    return (new List<string> { "File Exists", "File is a Directory", "Parent Directory Exists" },
                        new List<object[]> { new object[] { File.Exists(f) ? 1L : 0L, Directory.Exists(f) ? 1L : 0L, !string.IsNullOrEmpty(dizin) && Directory.Exists(dizin) ? 1L : 0L } });
                }
                case "xp_delete_file":
                {
                    // Yalnız yedek dosyası (SQLite veritabanı kopyası) silinir, gerçeğinin yedek başlığı denetimi gibi.
                    var f = A(1) ?? "";
                    if (File.Exists(f) && YedekMi(f)) File.Delete(f);
                    return (null, null);
                }
                case "sp_rename":
                {
                    var eski = A(0) ?? ""; var yeni = NesneAdi(A(1) ?? "");
                    if (string.Equals(A(2), "COLUMN", StringComparison.OrdinalIgnoreCase))
                    {
                        var nokta = eski.LastIndexOf('.');
                        Ham("ALTER TABLE " + Belirtec.Ad(NesneAdi(eski.Substring(0, nokta))) + " RENAME COLUMN " + Belirtec.Ad(NesneAdi(eski.Substring(nokta + 1))) + " TO " + Belirtec.Ad(yeni));
                    }
                    else Ham("ALTER TABLE " + Belirtec.Ad(NesneAdi(eski)) + " RENAME TO " + Belirtec.Ad(yeni));
                    return (null, null);
                }
                default:
                    throw new SqlException(2812, "Could not find stored procedure '" + Belirtec.Metin(adP) + "'.");
            }
        }

        static bool YedekMi(string f)
        {
            try
            {
                using var s = File.OpenRead(f);
                var b = new byte[16];
                return s.Read(b, 0, 16) == 16 && System.Text.Encoding.ASCII.GetString(b, 0, 15) == "SQLite format 3";
            }
            catch { return false; }
        }

        // ---- BACKUP ----
        List<Adim> Yedekle(List<Belirtec> l)
        {
            if (!l[1].Is("DATABASE")) return Hic;
            var ad = l[2].T == Tur.Degisken ? Convert.ToString(Deger(new List<Belirtec> { l[2] })) : l[2].S;
            var disk = Bul(l, 3, "DISK");
            var ile = Bul(l, disk + 1, "WITH");
            var yolP = Parca(l, disk + 2, ile < 0 ? l.Count : ile);
            var virgul = yolP.FindIndex(b => b.Isr(","));
            // Only the first DISK target is written; SQL Server stripes the backup across every
            // listed device.
            if (virgul >= 0) yolP = yolP.Take(virgul).ToList();
            var secenekler = ile > 0 ? Parca(l, ile + 1, l.Count) : new List<Belirtec>();
            var adIfade = secenekler.FindIndex(b => b.Is("NAME"));
            return Tek1(Adim.Eylem(() =>
            {
                if (c.Aktif != null || icIslem.Count > 0) throw new SqlException(3021, "Cannot perform a backup or restore operation within a transaction.");
                var yol = Convert.ToString(Deger(yolP), CultureInfo.InvariantCulture);
                if (!Path.IsPathRooted(yol)) yol = Path.Combine(Sunucu.YedekKlasoru(c.SunucuKlasoru), yol);
                var kaynak = Sunucu.VeriDosyasi(c.SunucuKlasoru, ad);
                if (!File.Exists(kaynak)) throw new SqlException(911, "Database '" + ad + "' does not exist. Make sure that the name is entered correctly.");
                var dizin = Path.GetDirectoryName(yol);
                if (!string.IsNullOrEmpty(dizin)) Directory.CreateDirectory(dizin);
                var bas = DateTime.Now;
                // An existing file is replaced, while SQL Server by default appends a new backup
                // set to the media unless WITH INIT is given.
                if (File.Exists(yol)) File.Delete(yol);
                try
                {
                    if (string.Equals(ad, c.Katalog, StringComparison.OrdinalIgnoreCase)) Ham("VACUUM main INTO " + Belirtec.Yazi(yol));
                    else
                    {
                        using var y = new SqliteConnection(Sunucu.SqliteBaglanti(kaynak));
                        y.Open();
                        using var k = y.CreateCommand();
                        k.CommandText = "VACUUM main INTO " + Belirtec.Yazi(yol);
                        k.ExecuteNonQuery();
                    }
                }
                catch (SqlException e) { throw new SqlException(3201, "Cannot open backup device '" + yol + "'. " + e.Message, e); }
                catch (SqliteException e) { throw new SqlException(3201, "Cannot open backup device '" + yol + "'. " + e.Message, e); }
                var yedekAdi = adIfade >= 0 && adIfade + 2 < secenekler.Count ? Convert.ToString(Deger(new List<Belirtec> { secenekler[adIfade + 2] })) : null;
                using (var m = MsdbAc())
                using (var k = m.CreateCommand())
                {
                    k.CommandText = "INSERT INTO backupmediafamily(family_sequence_number, physical_device_name) VALUES(1, @p);"
                                    + " INSERT INTO backupset(media_set_id, database_name, name, type, backup_start_date, backup_finish_date, server_name, machine_name, backup_size)"
                                    + " VALUES(last_insert_rowid(), @d, @n, 'D', @b, @f, @s, @m, @z)";
                    k.Parameters.AddWithValue("@p", yol);
                    k.Parameters.AddWithValue("@d", ad);
                    k.Parameters.AddWithValue("@n", (object)yedekAdi ?? DBNull.Value);
                    k.Parameters.AddWithValue("@b", Islevler.Yaz(bas));
                    k.Parameters.AddWithValue("@f", Islevler.Yaz(DateTime.Now));
                    k.Parameters.AddWithValue("@s", c.SunucuAdi ?? "");
                    k.Parameters.AddWithValue("@m", Environment.MachineName);
                    k.Parameters.AddWithValue("@z", new FileInfo(yol).Length);
                    k.ExecuteNonQuery();
                }
            }));
        }

        SqliteConnection MsdbAc()
        {
            var m = new SqliteConnection(Sunucu.SqliteBaglanti(Sunucu.Msdb(c.SunucuKlasoru)));
            m.Open();
            using var k = m.CreateCommand();
            k.CommandText = "CREATE TABLE IF NOT EXISTS backupmediafamily(media_set_id INTEGER PRIMARY KEY AUTOINCREMENT, family_sequence_number INT, physical_device_name NVARCHAR(260));"
                            + " CREATE TABLE IF NOT EXISTS backupset(backup_set_id INTEGER PRIMARY KEY AUTOINCREMENT, media_set_id INT, database_name NVARCHAR(128) COLLATE NOCASE,"
                            + " name NVARCHAR(128), type CHAR(1), backup_start_date DATETIME, backup_finish_date DATETIME, server_name NVARCHAR(128), machine_name NVARCHAR(128), backup_size BIGINT)";
            k.ExecuteNonQuery();
            return m;
        }

        void MsdbBagla()
        {
            if (c.MsdbBagli) return;
            using (MsdbAc()) { }
            using var k = c.Sqlite.CreateCommand();
            k.CommandText = "ATTACH DATABASE " + Belirtec.Yazi(Sunucu.Msdb(c.SunucuKlasoru)) + " AS msdb";
            try { k.ExecuteNonQuery(); }
            catch (SqliteException e) { throw SqlException.Cevir(e, k.CommandText); }
            c.MsdbBagli = true;
        }
    }
}
