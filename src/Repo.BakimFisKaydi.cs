/*
 * Maintains a SQL Server point-of-sale database and writes receipts into it. The maintenance side
 * reports data size and the edition limit, deletes old receipts in committed batches, multiplies
 * existing receipts for load tests, takes and prunes backups, shrinks the log and rebuilds
 * indexes. FisMainYaz, CariKodu and DetayYaz work on a connection and transaction supplied by the
 * caller, so a receipt header and its lines can share one transaction. FisMainYaz returns the new
 * receipt ID that DetayYaz then uses as FISID. The shared cariKodCache is read and written only
 * under a lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;

namespace OblaLin;

public static partial class Repo
{
    /// <summary>(kullanılan veri alanı MB, sürümün veri sınırı MB — Express dışında 0, TBL_FIS_MAIN satır sayısı)</summary>
    public static (double BuyukluGb, double SinirGb, long SatisSatiri) DbBoyut()
    {
        using var c = Db.Open();
        // FILEPROPERTY SpaceUsed counts 8 KB pages, so *8/1024.0 gives MB, and type=0 limits the
        // sum to data files. For example, 128000 pages gives 1000 MB.
        double bu = Convert.ToDouble(Db.Scalar(c, null,
            "SELECT ISNULL(SUM(CAST(FILEPROPERTY(name,'SpaceUsed') AS BIGINT)),0)*8/1024.0 FROM sys.database_files WHERE type=0"));
        // EngineEdition 4 is Express, and only that case gets a non-zero limit below.
        int motor = Convert.ToInt32(Db.Scalar(c, null, "SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT)"));
        // ProductVersion is split on dots. A null result becomes an empty string, so both TryParse
        // calls below fail and major and min stay 0.
        string[] surum = (Convert.ToString(Db.Scalar(c, null,
            "SELECT CAST(SERVERPROPERTY('ProductVersion') AS VARCHAR(40))")) ?? "").Split('.');
        int.TryParse(surum.ElementAtOrDefault(0), out int major);
        int.TryParse(surum.ElementAtOrDefault(1), out int min);
        // Express: 10.50 (2008 R2) ve sonrası 10 GB, öncesi 4 GB
        double sinir = motor == 4 ? (major > 10 || (major == 10 && min >= 50) ? 10240d : 4096d) : 0d;
        // Summing partition rows for the heap (0) or clustered index (1) counts each row once and
        // reads metadata instead of scanning. A missing table yields 0.
        long satir = Convert.ToInt64(Db.Scalar(c, null,
            "SELECT ISNULL(SUM(p.rows),0) FROM sys.partitions p WHERE p.object_id=OBJECT_ID('dbo.TBL_FIS_MAIN') AND p.index_id IN (0,1)"));
        return (bu, sinir, satir);
    }

    /// <summary>Verilen tarihten eski fişleri, FISID ile bağlı satış alt tabloları ve TBL_PM_FIS kayıtlarıyla birlikte
    /// 2000'erlik partilerle siler. Silinen fiş sayısını döner.</summary>
    public static int SatislariArsivle(DateTime once, Action<int>? ilerleme = null)
    {
        int toplam = 0;
        // The loop repeats until a batch finds nothing. For example, 4500 old receipts run as
        // 2000, 2000, 500 and then 0, so progress reports 2000, 4000 and 4500.
        while (true)
        {
            // The same ID set drives every DELETE. Child tables are cleared first, then
            // TBL_PM_FIS, then the header, so no child row is left pointing at a deleted header.
            var sb = new StringBuilder("DECLARE @ids TABLE(ID INT PRIMARY KEY); INSERT INTO @ids SELECT TOP (2000) ID FROM TBL_FIS_MAIN WHERE TARIH<@t ORDER BY ID;\n");
            // Child tables that do not exist in this database are skipped by the OBJECT_ID check.
            foreach (string t in FisAltTablolar)
                sb.Append($"IF OBJECT_ID('dbo.{t}') IS NOT NULL DELETE FROM dbo.{t} WHERE FISID IN (SELECT ID FROM @ids);\n");
            // The DELETE statements produce no result set, so the final COUNT is what
            // ExecuteScalar reads as the batch size.
            sb.Append("DELETE FROM TBL_PM_FIS WHERE FISID IN (SELECT ID FROM @ids);\nDELETE FROM TBL_FIS_MAIN WHERE ID IN (SELECT ID FROM @ids);\nSELECT COUNT(*) FROM @ids;");
            // Each batch opens its own connection and transaction, so it commits alone. If a later
            // batch fails, it is rolled back on dispose, but earlier batches stay deleted.
            using var c = Db.Open();
            using var tx = c.BeginTransaction();
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx; cmd.CommandTimeout = 600; cmd.CommandText = sb.ToString();
            cmd.Parameters.AddWithValue("@t", once);
            int gitti = Convert.ToInt32(cmd.ExecuteScalar());
            tx.Commit();
            if (gitti == 0) break;
            toplam += gitti;
            ilerleme?.Invoke(toplam);
        }
        return toplam;
    }

    /// <summary>Yük testi: mevcut fişleri, satış alt tabloları ve TBL_PM_FIS kayıtlarıyla birlikte toplamda yaklaşık
    /// hedef kadar fiş olacak şekilde kopyalar. Kopyaların TARIH'i geriye kaydırılır, FISID'ler yeni fişlere bağlanır.</summary>
    public static (int FisSayisi, long SatirSayisi) YukKopyala(int hedef, Action<long>? ilerleme = null)
    {
        // A single connection is kept for the whole method because the #map and #k temp tables
        // exist only in this session.
        using var c = Db.Open();
        void Calistir(string sql, params (string, object)[] p) => Db.Exec(c, null, sql, p);
        // Identity and computed columns are left out, so the INSERT lists below let the server
        // assign new IDs.
        List<string> Kolonlar(string tablo) => Db.Query(
            "SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(@t) AND is_identity=0 AND is_computed=0 ORDER BY column_id",
            r => Db.S(r, "name"), ("@t", "dbo." + tablo));
        // A table counts as a child only if it has a FISID column. A missing table returns no
        // columns and drops out too.
        bool TabloVar(string tablo) => Kolonlar(tablo).Contains("FISID");
        (string, List<string>) AltKolonlar(string tablo) => (tablo, Kolonlar(tablo));

        // Yükleme sırasında log şişmesin diye kurtarma kipi SIMPLE yapılır
        try { Calistir($"DECLARE @s NVARCHAR(400) = N'ALTER DATABASE ' + QUOTENAME(DB_NAME()) + N' SET RECOVERY SIMPLE'; EXEC(@s);"); }
        catch (Exception e) { Log.Sessiz(e, "YukKopyala"); }
        // The row count and MAX(ID) are read before copying. The `ID <= @mx` filter then stops
        // copies made in earlier batches from being copied again.
        int kaynak = Convert.ToInt32(Db.Scalar(c, null, "SELECT COUNT(*) FROM TBL_FIS_MAIN"));
        int maks = Convert.ToInt32(Db.Scalar(c, null, "SELECT ISNULL(MAX(ID),0) FROM TBL_FIS_MAIN"));
        if (kaynak == 0) return (0, 0);
        // The integer division gives the number of extra copies per receipt. With hedef 100000 and
        // kaynak 2000 this is 50 - 1 = 49, for 100000 headers in total. If hedef is below
        // 2×kaynak, K is 0 and nothing is copied.
        int K = Math.Max(0, hedef / kaynak - 1);                // kopya katsayısı
        // #map records old ID and copy number against the new ID, with an index on oldId for the
        // child joins. #k holds the copy numbers of the current batch.
        Calistir("CREATE TABLE #map(oldId INT NOT NULL, k INT NOT NULL, newId INT NOT NULL PRIMARY KEY); CREATE INDEX IX_map ON #map(oldId);"+
            " CREATE TABLE #k(k INT NOT NULL PRIMARY KEY);");

        var fmCols = Kolonlar("TBL_FIS_MAIN");
        string lstCols = string.Join(",", fmCols.Select(k => "[" + k + "]"));
        // Each copy's TARIH moves back 1440 + k×457 minutes: 1897 minutes for k=1 and 2354 for
        // k=2. Every other column is copied unchanged.
        string srcCols = string.Join(",", fmCols.Select(k => k == "TARIH" ? $"DATEADD(minute, -(1440 + s.k * 457), s.[TARIH])" : "s.[" + k + "]"));
        var altlar = FisAltTablolar.Where(TabloVar)
            .Select(AltKolonlar).ToList();                       // (tablo adı, kolonlar)
        var pmCols = Kolonlar("TBL_PM_FIS");
        long yazilan = 0;

        // Each batch covers 20 copy numbers. With K=49 the batches are 1–20, 21–40 and 41–49.
        const int PARTI = 20;                                    // kopya / iş birimi
        for (int a = 1; a <= K; a += PARTI)
        {
            int b = Math.Min(K, a + PARTI - 1);
            // #k is refilled with a..b. The MERGE below on 1 = 0 never matches, so it inserts
            // every source header once per copy number. Its OUTPUT can reference source columns
            // s.ID and s.k, which an INSERT…SELECT OUTPUT cannot, and this fills #map.
            Calistir("TRUNCATE TABLE #map; TRUNCATE TABLE #k; DECLARE @i INT = @a; WHILE @i <= @b BEGIN INSERT INTO #k VALUES(@i); SET @i += 1; END",
                ("@a", a), ("@b", b));
            // 1) FİŞ-BAŞLIKLARI: eski→yeni numara eşlemesi OUTPUT ile
            Calistir($@"MERGE dbo.TBL_FIS_MAIN AS t USING (SELECT m.*, n.k FROM dbo.TBL_FIS_MAIN m CROSS JOIN #k n WHERE m.ID <= @mx) AS s ON 1 = 0
                 WHEN NOT MATCHED THEN INSERT ({lstCols}) VALUES ({srcCols}) OUTPUT s.ID, s.k, inserted.ID INTO #map(oldId, k, newId);", ("@mx", maks));
            // 2) FİŞ ALT TABLOLARI: her satır FISID'i yeni fişe çevrilerek kopyalanır
            foreach (var (tablo, ak) in altlar)
            {
                // FISID is replaced by the new header ID, and all other non-identity columns are
                // copied as they are.
                string sel = string.Join(",", ak.Select(k => k == "FISID" ? "mp.newId" : "x.[" + k + "]"));
                // Joining on oldId yields one child row per copy number in the batch.
                Calistir($"INSERT INTO dbo.{tablo} ({string.Join(",", ak.Select(k => "[" + k + "]"))}) SELECT {sel} FROM dbo.{tablo} x JOIN #map mp ON mp.oldId = x.FISID;");
            }
            // 3) FİŞ-ÖZET (TBL_PM_FIS): ZNO boşsa 1 yazılır
            string selPm = string.Join(",", pmCols.Select(k => k == "FISID" ? "mp.newId" : k == "ZNO" ? "ISNULL(x.ZNO, 1)" : "x.[" + k + "]"));
            Calistir($"INSERT INTO dbo.TBL_PM_FIS ({string.Join(",", pmCols.Select(k => "[" + k + "]"))}) SELECT {selPm} FROM dbo.TBL_PM_FIS x JOIN #map mp ON mp.oldId = x.FISID;");
            // Only header copies are counted, kaynak per copy number, so a full batch of 2000
            // sources adds 40000. Child rows are not included.
            yazilan += (long)kaynak * (b - a + 1);
            ilerleme?.Invoke(yazilan);
        }
        // Failing statistics updates are logged and do not fail the load.
        try { Calistir("UPDATE STATISTICS dbo.TBL_FIS_MAIN; UPDATE STATISTICS dbo.TBL_PM_FIS; UPDATE STATISTICS dbo.TBL_FIS_DETAY; UPDATE STATISTICS dbo.TBL_FIS_ODEME;"); }
        catch (Exception e) { Log.Sessiz(e, "YukKopyala"); }
        return (kaynak, yazilan);
    }

    /// <summary>Veritabanını yedekler. SQL sunucusu bu makinedeyse yedek YDK\ klasörüne alınır; alınamazsa ya da sunucu
    /// başka makinedeyse SQL'in kendi yedek klasörü kullanılır. Dosya adına etiket ve tarih-saat soneki eklenir.
    /// Etiketsiz yedekten sonra eski yedekler temizlenir. Yedek dosyasının yolunu döner.</summary>
    public static string? BackupDb(string? etiket = null)
    {
        string name = Convert.ToString(Db.Scalar("SELECT DB_NAME()"))!;
        // The name takes the form DB_TAG_yyyyMMdd_HHmmss.bak, or DB_yyyyMMdd_HHmmss.bak with no
        // tag. Only the untagged form matches the pattern in EskiYedekleriSil.
        string dosya = $"{name}_{(string.IsNullOrEmpty(etiket) ? "" : etiket + "_")}{DateTime.Now:yyyyMMdd_HHmmss}.bak";
        bool alindi = false;
        string? yol = null;
        try
        {
            // BACKUP TO DISK writes on the server's file system, so the local Yedek path is used
            // only when the server reports this machine's name.
            if (string.Equals(Convert.ToString(Db.Scalar("SELECT CAST(SERVERPROPERTY('MachineName') AS NVARCHAR(128))")),
                    Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                System.IO.Directory.CreateDirectory(Klasorler.Yedek);
                string hedef = System.IO.Path.Combine(Klasorler.Yedek, dosya);
                // The database name and path are embedded as literals, so ] and ' are doubled to
                // keep them inside the bracket and quotes.
                ExecLong($"BACKUP DATABASE [{name.Replace("]", "]]")}] TO DISK = N'{hedef.Replace("'", "''")}' WITH INIT, NAME = N'OblaLin yedek'");
                alindi = true;
                yol = hedef;
            }
        }
        catch (Exception e1) { Log.Sql("YEDEK: YDK klasörüne alınamadı, SQL'in yedek klasörü kullanılacak: " + e1.Message); }
        if (!alindi)
            ExecLong($"BACKUP DATABASE [{name.Replace("]", "]]")}] TO DISK = N'{dosya.Replace("'", "''")}' WITH INIT, NAME = N'OblaLin yedek'");
        // When the path is not known locally, the newest msdb record whose device ends with this
        // file name gives the full server path. If nothing is found, the bare file name is
        // returned.
        string? sqldeki = Convert.ToString(yol ?? Db.Scalar(
            "SELECT TOP 1 m.physical_device_name FROM msdb.dbo.backupset b JOIN msdb.dbo.backupmediafamily m ON m.media_set_id=b.media_set_id"+
            " WHERE b.database_name=DB_NAME() AND m.physical_device_name LIKE @f ORDER BY b.backup_finish_date DESC", ("@f", "%" + dosya)));
        string sonuc = sqldeki is { Length: > 0 } ? sqldeki : dosya;
        Log.Sql("YEDEK alındı: " + sonuc);
        // Only untagged backups trigger pruning, and a pruning failure does not fail the backup.
        if (string.IsNullOrEmpty(etiket))
            try { EskiYedekleriSil(name); }
            catch (Exception e) { Log.Write("YEDEK: eski yedekler silinemedi: " + e.Message); }
        return sonuc;
    }

    /// <summary>SQL'in kayıtlarındaki bu veritabanına ait etiketsiz tam yedeklerden en yeni 7'si dışındakileri siler:
    /// önce xp_delete_file denenir, dosya hâlâ duruyorsa dosya sisteminden silinir. Silinen yedek sayısını döner.</summary>
    public static int EskiYedekleriSil(string? name = null)
    {
        name ??= Convert.ToString(Db.Scalar("SELECT DB_NAME()"))!;
        // The anchored name_8digits_6digits.bak pattern excludes tagged backups, whose extra
        // segment never matches, so they are never pruned.
        var desen = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(name) + @"_\d{8}_\d{6}\.bak$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Full database backups (type 'D') are grouped per device path with their latest finish
        // date. They are ordered newest first, and ties are broken by file name, which carries the
        // timestamp.
        var tumu = Db.Query(
            @"SELECT m.physical_device_name AS P, MAX(b.backup_finish_date) AS T FROM msdb.dbo.backupset b
                JOIN msdb.dbo.backupmediafamily m ON m.media_set_id=b.media_set_id
                WHERE b.database_name=DB_NAME() AND b.type='D' GROUP BY m.physical_device_name",
                r => (Db.S(r, "P"), Convert.ToDateTime(r["T"])))
            .Where(x => desen.IsMatch(System.IO.Path.GetFileName(x.Item1)))
            .OrderByDescending(x => x.Item2).ThenByDescending(x => System.IO.Path.GetFileName(x.Item1), StringComparer.OrdinalIgnoreCase).ToList();
        int sil = 0;
        // Skip(7) keeps the seven newest, and anything beyond them is a candidate.
        foreach (var (P, _) in tumu.Skip(7))
        {
            // xp_fileexist checks the path on the server, with first column 1 meaning the file
            // exists. If that call fails, a local File.Exists check is used instead.
            static bool Var(string p) { try { return Convert.ToInt32(Db.Scalar(
                    $"DECLARE @r TABLE(a INT, b INT, c INT); INSERT INTO @r EXEC master.dbo.xp_fileexist @f; SELECT TOP 1 a FROM @r",
                    ("@f", p))) == 1; } catch { return System.IO.File.Exists(p); } }
            // Files that are already gone are neither deleted nor counted.
            if (!Var(P)) continue;
            try { Db.Exec("EXEC master.sys.xp_delete_file 0, @f", ("@f", P)); } catch (Exception e) { Log.Sessiz(e, "EskiYedekleriSil"); }
            if (Var(P)) { try { if (System.IO.File.Exists(P)) System.IO.File.Delete(P); } catch (Exception e) { Log.Sessiz(e, "EskiYedekleriSil"); } }
            // A file counts as deleted only if it no longer exists after both attempts.
            if (!Var(P)) { sil++; Log.Write("YEDEK: eski yedek silindi " + P); }
            else Log.Write("YEDEK: eski yedek silinemedi (yetki?) " + P);
        }
        return sil;
    }

    /// <summary>
    /// The type = 1 file is the log, shrunk toward 1 MB. With no log file, the shrink is skipped.
    /// </summary>
    public static void ShrinkLog()
    {
        // CHECKPOINT sonrası log dosyası küçültülür
        ExecLong(
            @"CHECKPOINT;
            DECLARE @f sysname = (SELECT TOP 1 name FROM sys.database_files WHERE type = 1);
            IF @f IS NOT NULL DBCC SHRINKFILE(@f, 1) WITH NO_INFOMSGS;");
    }

    /// <summary>Tüm tabloların indekslerini yeniden oluşturur ve istatistiklerini günceller; tablo sayısını döner.</summary>
    public static int RebuildIndexes()
    {
        // QUOTENAME on schema and table makes each name safe to embed. Each table runs in its own
        // ExecLong call.
        var list = Db.Query("SELECT QUOTENAME(s.name)+'.'+QUOTENAME(t.name) AS N FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id",
            r => Db.S(r, "N"));
        foreach (string tbl in list)
            ExecLong($"ALTER INDEX ALL ON {tbl} REBUILD; UPDATE STATISTICS {tbl};");
        return list.Count;
    }

    /// <summary>Fiş başlığını yazar ve yeni fiş ID'sini döner. Tekil anahtar çakışmasında tarih 10 ms ileri alınıp yeniden denenir.</summary>
    static int FisMainYaz(SqlConnection c, SqlTransaction? tx, int kasa, string belgeKodu, ref DateTime ts, int tip, Receipt? rc,
        decimal tutar, decimal ind, decimal art, Cashier ks, decimal paraUstu, decimal puan, string? okc, string? aciklama)
    {
        int hataSayisi = 0;
        while (true)
        {
            try
            {
                // OUTPUT INSERTED.ID returns the new identity as the scalar result. Columns
                // outside the parameter list are written as fixed zeros or empty strings.
                return Convert.ToInt32(Db.Scalar(c, tx,
                    @"INSERT INTO TBL_FIS_MAIN(KASANO,BELGEKODU,TARIH,TIP,CARIKODU,CARIADI,TUTAR,INDYUZDE,INDTUTAR,ARTYUZDE,ARTTUTAR,
                        KASIYERKODU,KASIYERADI,PARAUSTU,VERGINO,ISEFATURA,EFATURAKODU,UUID,ALIAS,PUAN,ISSENDPUAN,ACIKLAMA,YETKILIKODU,YETKILIADI,ISSEND,OKCFISNO,ORDERNO)
                    OUTPUT INSERTED.ID VALUES(@k,@bk,@t,@tp,@ck,@ca,@tt,0,@ind,0,@art,@kk,@ka,@pu,@vn,0,'',@uuid,'',@puan,0,@ac,'','',0,@okc,'')",
                    ("@k", kasa), ("@bk", belgeKodu), ("@t", ts), ("@tp", tip),
                    ("@ck", Kes(CariKodu(c, tx, rc?.CustId), 20)), ("@ca", Kes(rc?.CustName, 50)),
                    ("@tt", F(tutar)), ("@ind", F(ind)), ("@art", F(art)),
                    ("@kk", Kes(ks.Code, 4)), ("@ka", Kes(ks.Name, 50)), ("@pu", F(paraUstu)),
                    ("@vn", Kes(rc?.CustTaxNo, 20)), ("@uuid", Guid.NewGuid().ToString().ToUpperInvariant()),
                    ("@puan", F(puan)), ("@ac", aciklama ?? ""), ("@okc", okc ?? "")));
            }
            catch (SqlException e) when ((e.Number == 2601 || e.Number == 2627) && hataSayisi < 50)
            {
                // Errors 2601 and 2627 are duplicate-key errors. The time moves forward 10 ms and
                // the insert is retried, and because ts is ref, the caller sees the adjusted time.
                // Once hataSayisi reaches 50 the filter no longer matches and the exception
                // propagates.
                ts = ts.AddMilliseconds(10);
            }
            hataSayisi++;
        }
    }

    /// <summary>Cari ID'sinden cari kodunu bulur, sonucu önbellekte tutar.</summary>
    static string CariKodu(SqlConnection c, SqlTransaction? tx, int? id)
    {
        // A null customer gives an empty code without any query.
        if (id == null) return "";
        // Only the cache lookup and store are locked, and the query runs outside the lock. Two
        // threads can therefore query the same ID, and the later store overwrites the earlier one.
        lock (cariKodCache)
            if (cariKodCache.TryGetValue(id.Value, out var kod)) return kod;
        // A missing row or non-string value caches "", so that ID is not queried again.
        string yeni = Db.Scalar(c, tx, "SELECT CARIKODU FROM TBL_CARI_MAIN WHERE ID=@id", ("@id", id)) as string ?? "";
        lock (cariKodCache)
            cariKodCache[id.Value] = yeni;
        return yeni;
    }

    /// <summary>Fişin kalemlerini verilen tabloya yazar (iptal edilen kalem ayrıca eksi miktarlı IPT satırı olarak);
    /// istenirse indirim/arttırımları TBL_FIS_PROMOSYON'a yazar.</summary>
    static void DetayYaz(SqlConnection c, SqlTransaction? tx, string tablo, int fisId, Receipt rc, Cashier ks, bool promosyon)
    {
        var girdiler = rc.Entries;
        // Ara toplama ait olmayan indirim/arttırımlar önlerindeki kaleme bağlanır
        var satirInd = new Dictionary<Entry, (decimal Ind, decimal Art)>();
        Entry? son = null;
        // An "I" entry becomes the current item. Non-subtotal "A" entries attach to it, with
        // negatives summed into Ind and positives into Art. For example, item, -2, -1.5, +1 gives
        // (-3.5, 1). Adjustments before any item are ignored.
        foreach (var g in girdiler)
        {
            if (g.K == "I") son = g;
            else if (g.K == "A" && !g.Sub && son != null)
            {
                satirInd.TryGetValue(son, out var t);
                satirInd[son] = g.Amt < 0 ? (t.Ind + g.Amt, t.Art) : (t.Ind, t.Art + g.Amt);
            }
        }

        // One counter serves both SAT and IPT rows, so SATIRNO runs consecutively across the
        // receipt.
        int satir = 0;
        void Yaz(Entry u, string tip, decimal miktar)
        {
            // The amount is quantity × price rounded to 2 places, so 1.235 × 10 gives 12.35.
            decimal tutar = Fmt.R2(miktar * u.Price);
            satirInd.TryGetValue(u, out var ia);
            // IPT rows carry no adjustments, so an item's adjustments appear only on its SAT row.
            if (tip == "IPT") ia = (0, 0);
            string rk = new string((u.Plu ?? "").Where(char.IsDigit).ToArray());
            // Only the digits of the PLU are kept. No digits or more than 9 digits gives 0, so
            // "A-0123" becomes 123.
            int.TryParse(rk.Length is > 0 and <= 9 ? rk : "0", out int plu);
            string? pl = string.IsNullOrEmpty(u.Pl) ? rc.Pl : u.Pl;
            Db.Exec(c, tx, $@"INSERT INTO {tablo}(FISID,SATIRNO,TIP,PLUNO,BARKOD,STOKADI,KDV,DEPARTMAN,MIKTAR,BIRIM,FIYAT,TUTAR,INDYUZDE,INDTUTAR,ARTYUZDE,ARTTUTAR,
                    KASIYERKODU,KASIYERADI,PLASIYERKODU,PLASIYERADI,ACIKLAMA,BARKODTYPE,DOVIZKODU,DOVIZKURU,DOVIZTUTARI,PUAN,STOKKODU,
                    TEVKIFATKODU,TEVKIFATACIKLAMA,TEVKIFATORANI,OTVKODU,OTVACIKLAMA,OTVORANI)
                VALUES(@f,@s,@tp,@plu,@bk,@ad,@kdv,@dp,@m,@br,@fy,@tt,0,@ind,0,@art,@kk,@ka,'',@pl,'',0,'TL',1,@tt,0,@sk,'','',0,'','',0)",
                ("@f", fisId), ("@s", ++satir), ("@tp", tip), ("@plu", plu), ("@bk", Kes(u.Code, 20)), ("@ad", Kes(u.Name, 50)),
                ("@kdv", F(u.Vat)), ("@dp", u.Dept), ("@m", F(miktar)), ("@br", u.Unit == "KG" ? "KG" : "ADET"), ("@fy", F(u.Price)),
                ("@tt", F(tutar)), ("@ind", F(ia.Ind)), ("@art", F(ia.Art)), ("@kk", Kes(ks.Code, 4)), ("@ka", Kes(ks.Name, 50)),
                ("@pl", Kes(pl, 50)), ("@sk", Kes(u.Plu, 20)));
        }

        // A cancelled (X) item writes a SAT row with +qty and then an IPT row with -qty, for
        // example 2 and -2, netting to zero.
        foreach (var k in girdiler.Where(x => x.K == "I"))
        {
            Yaz(k, "SAT", k.Qty);
            if (k.X) Yaz(k, "IPT", -k.Qty);
        }
        if (!promosyon) return;

        Entry? kalem = null;
        // The second walk writes one promotion row per non-zero adjustment. Item-level rows take
        // the current item's PLU, while subtotal rows or rows with no preceding item get 0.
        foreach (var k in girdiler)
        {
            if (k.K == "I") kalem = k;
            else if (k.K == "A" && k.Amt != 0)
            {
                string rk = !k.Sub && kalem != null ? new string((kalem.Plu ?? "").Where(char.IsDigit).ToArray()) : "";
                int.TryParse(rk.Length is > 0 and <= 9 ? rk : "0", out int plu);
                string ad = string.IsNullOrWhiteSpace(k.Lbl) ? (k.Amt < 0 ? "MANUEL İNDİRİM" : "MANUEL ARTTIRIM") : k.Lbl;
                // The description is the label followed by the absolute amount with two decimals,
                // so -5 becomes "MANUEL İNDİRİM 5.00". The sign is kept in INDTUTAR.
                Db.Exec(c, tx, "INSERT INTO TBL_FIS_PROMOSYON(FISID,PROMOSYONTIPI,INDYUZDE,INDTUTAR,ACIKLAMA,KREDINO,PLUNO) VALUES(@f,'04',0,@t,@a,0,@p)",
                    ("@f", fisId), ("@t", F(k.Amt)), ("@a", Fmt.Up(ad) + " " + Math.Abs(k.Amt).ToString("0.00", Fmt.Inv)), ("@p", plu));
            }
        }
    }
}
