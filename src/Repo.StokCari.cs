/*
 * Stores products, customers, e-document sequence numbers and till sales in SQL Server tables.
 * Products live in TBL_STOK_MAIN, with extras in TBL_PM_STOK keyed by barcode. Customers live in
 * TBL_CARI_MAIN, with extras in TBL_PM_CARI keyed by customer code, so a changed barcode or code
 * is carried over to the extras row. Multi-step writes share one connection and transaction and
 * roll back and rethrow on failure. Bulk deletes go through ExecLong in batches of 5000 rows on
 * fresh connections and report progress. Customer saves and forced bulk deletes clear cariKodCache
 * under its lock.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace OblaLin;

public static partial class Repo
{
    // ===== Stok =====
    private static void StokYaz(SqlConnection c, SqlTransaction? tx, Product p, bool ekBilgi)
    {
        // The same barcode value keys the main row and the extras row, so EkStokYaz builds it the
        // same way.
        string bk = Kes(p.Code, 20);
        // String == is ordinal, so only the exact text "KG" counts as weighed (BIRIM KG, TARTILI
        // E); "kg" or anything else becomes ADET / H.
        bool kg = p.Unit == "KG";
        double kdv = F(Ay.DeptOf(p.Dept).Vat);
        // One parameter set serves both the update and the insert. Prices must hold at least three
        // entries or indexing throws.
        var extra = new[] { ("@id", (object)p.Id), ("@bk", bk), ("@ad", Kes(p.Name, 50)), ("@dp", p.Dept), ("@kdv", kdv), ("@br", kg ? "KG" : "ADET"), ("@tr", kg ? "E" : "H"), ("@f1", F(p.Prices[0])), ("@f2", F(p.Prices[1])), ("@f3", F(p.Prices[2])) };
        // An Id of 0 or less skips the lookup. An Id whose row is missing, or whose BARKOD is NULL
        // (DBNull cast with as gives null), also falls through to the insert branch.
        string? mevcutBk = p.Id > 0 ? Db.Scalar(c, tx, "SELECT BARKOD FROM TBL_STOK_MAIN WHERE ID=@id", ("@id", p.Id)) as string : null;
        if (mevcutBk != null)
        {
            // The purchase department and VAT columns are kept equal to the sales ones on every
            // edit.
            Db.Exec(c, tx, "UPDATE TBL_STOK_MAIN SET BARKOD=@bk, STOKADI=@ad, DEPARTMAN=@dp, KDV=@kdv, ALISDEPARTMAN=@dp, ALISKDV=@kdv, BIRIM=@br, TARTILI=@tr,\r\n                FIYAT=@f1, FIYAT2=@f2, FIYAT3=@f3 WHERE ID=@id", extra);
            // Renames the extras row so it stays linked to the product. If a row already holds the
            // new barcode, the rename is skipped and the old-barcode row is left as it is.
            if (!string.Equals(mevcutBk, bk, StringComparison.Ordinal))
                Db.Exec(c, tx, "IF NOT EXISTS(SELECT 1 FROM TBL_PM_STOK WHERE BARKOD=@y) UPDATE TBL_PM_STOK SET BARKOD=@y WHERE BARKOD=@e",
                    ("@y", bk), ("@e", mevcutBk));
        }
        else
        {
            int plu = PluOf(c, tx, p.Plu);
            // OUTPUT INSERTED.ID returns the new identity, which is written back into p.Id. The
            // remaining columns get fixed defaults.
            p.Id = Convert.ToInt32(Db.Scalar(c, tx, @"INSERT INTO TBL_STOK_MAIN(PLUNO,BARKOD,STOKADI,DEPARTMAN,KDV,BIRIM,FIYAT,FIYAT2,FIYAT3,TARTILI,CREATEDATE,CREATEUSERCODE,
                    REYONADI,DOVIZKODU,ALISDEPARTMAN,ALISKDV,STOKKODU,TEVKIFATORANI,OTVORANI,ALISFIYAT,ISINDIRIM,MIKTARLISATISYAPILAMAZ,ISYEMEKKARTLISATIS)
                OUTPUT INSERTED.ID VALUES(@plu,@bk,@ad,@dp,@kdv,@br,@f1,@f2,@f3,@tr,GETDATE(),'OblaLin','','TL',@dp,@kdv,'',0,0,0,1,0,0)",
                extra.Append(("@plu", plu)).ToArray()));
            // The stored PLU is zero-padded to six digits; for example, 42 becomes "000042".
            p.Plu = plu.ToString("D6");
        }
        // Only SaveProduct passes true here; the bulk load writes base fields only.
        if (ekBilgi) EkStokYaz(c, tx, p);
    }

    private static void EkStokYaz(SqlConnection c, SqlTransaction? tx, Product p)
    {
        // Upsert keyed on barcode. An empty group, or a blank image or colour, is stored as NULL.
        // The image is trimmed, but the colour is not.
        Db.Exec(c, tx, @"MERGE TBL_PM_STOK AS t USING (SELECT @bk AS BARKOD) AS s ON t.BARKOD=s.BARKOD
            WHEN MATCHED THEN UPDATE SET GRUP=@gr, SIRA=@sr, MIKTAR=@mk, RESIM=@rs, RENK=@rk
            WHEN NOT MATCHED THEN INSERT(BARKOD,GRUP,SIRA,MIKTAR,RESIM,RENK) VALUES(@bk,@gr,@sr,@mk,@rs,@rk);",
            ("@bk", Kes(p.Code, 20)), ("@gr", string.IsNullOrEmpty(p.Group) ? null : p.Group), ("@sr", p.Slot),
            ("@mk", p.Stock), ("@rs", string.IsNullOrWhiteSpace(p.Image) ? null : p.Image.Trim()),
            ("@rk", string.IsNullOrWhiteSpace(p.Color) ? null : p.Color));
    }

    /// <summary>Tek ürün kaydet/güncelle (ID ile). Yeni ürüne PLU atanır; ek bilgiler de yazılır.</summary>
    public static void SaveProduct(Product p)
    {
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        // The product write and its extras commit together, or both roll back before the exception
        // propagates.
        try { StokYaz(c, tx, p, true); tx.Commit(); }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Toplu yükleme (Orion stok dosyası): temel alanlar + PLU + barkod bazlı; tek transaction.</summary>
    public static (int Eklenen, int Guncellenen) UpsertProducts(List<Product> list, Action<int, int>? ilerleme = null)
    {
        // islenen counts processed rows for progress reporting only.
        int eklenen = 0, guncellenen = 0, islenen = 0;
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try
        {
            // enAz holds the last local PLU handed out, so the first ++enAz gives at least
            // YerelPluBas. For example, YerelPlu 120 and YerelPluBas 100 give 119, and the first
            // new PLU is 120.
            int enAz = Math.Max(YerelPlu(c, tx) - 1, YerelPluBas - 1);
            foreach (var p in list)
            {
                // && binds tighter than ||, so the counter only advances when a callback exists.
                // With 600 items, progress is reported at 250, 500 and 600.
                if (ilerleme != null && ++islenen % 250 == 0 || (ilerleme != null && islenen == list.Count)) ilerleme!(islenen, list.Count);
                string bk = Kes(p.Code, 20);
                bool kg = p.Unit == "KG";
                double kdv = F(Ay.DeptOf(p.Dept).Vat);
                var digits = new string((p.Plu ?? "").Where(char.IsDigit).ToArray());
                // Only 1–9 digits that parse to a positive number become a PLU; nine digits always
                // fit in an int. "A-0012" gives 12, while "0" or a 10-digit code give null.
                int? plu = digits.Length is > 0 and <= 9 && int.TryParse(digits, out var v) && v > 0 ? v : null;
                // A null PLU keeps the existing PLUNO and STOKKODU. Only the first price is
                // updated; FIYAT2 and FIYAT3 are left as they are.
                int n = Db.Exec(c, tx, @"UPDATE TBL_STOK_MAIN SET STOKADI=@ad, FIYAT=@f1, DEPARTMAN=@dp, KDV=@kdv, BIRIM=@br, TARTILI=@tr,
                        PLUNO=ISNULL(@plu,PLUNO), STOKKODU=CASE WHEN @plu IS NULL THEN STOKKODU ELSE @sk END WHERE BARKOD=@bk",
                    ("@ad", Kes(p.Name, 50)), ("@f1", F(p.Prices[0])), ("@dp", p.Dept), ("@kdv", kdv), ("@br", kg ? "KG" : "ADET"),
                    ("@tr", kg ? "E" : "H"), ("@plu", plu), ("@sk", Kes(string.IsNullOrWhiteSpace(p.StokKodu) ? digits : p.StokKodu!.Trim(), 20)), ("@bk", bk));
                // A barcode repeated in the list finds the row inserted earlier in this same
                // transaction, so it counts as an update.
                if (n > 0) { guncellenen++; }
                else
                {
                    // The local counter advances only when the file gives no usable PLU.
                    int pno = plu ?? ++enAz;
                    // All three price columns start with the first price.
                    Db.Exec(c, tx, @"INSERT INTO TBL_STOK_MAIN(PLUNO,BARKOD,STOKADI,DEPARTMAN,KDV,BIRIM,FIYAT,FIYAT2,FIYAT3,TARTILI,CREATEDATE,CREATEUSERCODE,
                        REYONADI,DOVIZKODU,ALISDEPARTMAN,ALISKDV,STOKKODU,TEVKIFATORANI,OTVORANI,ALISFIYAT,ISINDIRIM,MIKTARLISATISYAPILAMAZ,ISYEMEKKARTLISATIS)
                    VALUES(@plu,@bk,@ad,@dp,@kdv,@br,@f1,@f1,@f1,@tr,GETDATE(),'Orion','','TL',@dp,@kdv,@sk,0,0,0,1,0,0)",
                        ("@plu", pno), ("@bk", bk), ("@ad", Kes(p.Name, 50)), ("@dp", p.Dept), ("@kdv", kdv), ("@br", kg ? "KG" : "ADET"),
                        ("@tr", kg ? "E" : "H"), ("@f1", F(p.Prices[0])), ("@sk", Kes(string.IsNullOrWhiteSpace(p.StokKodu) ? digits : p.StokKodu!.Trim(), 20)));
                    eklenen++;
                }
            }
            // One commit covers the whole list. Any failure rolls back every row, and no counts
            // are returned.
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
        return (eklenen, guncellenen);
    }

    /// <summary>
    /// Extras are deleted first, because the barcode can only be found through the main row while
    /// it still exists.
    /// </summary>
    public static void DeleteProduct(int id) =>
        Db.Exec(@"DELETE FROM TBL_PM_STOK WHERE BARKOD IN (SELECT BARKOD FROM TBL_STOK_MAIN WHERE ID=@id); DELETE FROM TBL_STOK_MAIN WHERE ID=@id", ("@id", id));

    /// <summary>null = sınırsız stok.</summary>
    public static void SetStock(int id, decimal? qty) =>
        Db.Exec(@"DECLARE @bk VARCHAR(20) = (SELECT BARKOD FROM TBL_STOK_MAIN WHERE ID=@id);
            IF @bk IS NOT NULL MERGE TBL_PM_STOK AS t USING (SELECT @bk AS BARKOD) AS s ON t.BARKOD=s.BARKOD
            WHEN MATCHED THEN UPDATE SET MIKTAR=@m WHEN NOT MATCHED THEN INSERT(BARKOD,MIKTAR) VALUES(@bk,@m);",
            ("@m", qty), ("@id", id));

    /// <summary>Yalnız renk eki.</summary>
    public static int SetProductColor(string code, string? color) =>
        Db.Exec(@"IF EXISTS(SELECT 1 FROM TBL_STOK_MAIN WHERE BARKOD=@b) MERGE TBL_PM_STOK AS t USING (SELECT @b AS BARKOD) AS s ON t.BARKOD=s.BARKOD
            WHEN MATCHED THEN UPDATE SET RENK=@r WHEN NOT MATCHED THEN INSERT(BARKOD,RENK) VALUES(@b,@r);",
            ("@r", string.IsNullOrWhiteSpace(color) ? null : color), ("@b", Kes(code, 20)));

    /// <summary>
    /// Returns the count taken before deletion, not the number of rows actually removed.
    /// </summary>
    public static int DeleteAllProducts(Action<int, int>? ilerleme = null)
    {
        // Toplu silme küçük gruplarla + ilerleme geri bildirimi.
        int toplam = Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM TBL_STOK_MAIN"));
        ilerleme?.Invoke(0, toplam);
        // Optional tables are checked with OBJECT_ID so the batch runs on databases that lack
        // them.
        ExecLong(@"DELETE FROM TBL_PM_STOK;
            IF OBJECT_ID('dbo.TBL_STOK_KOD') IS NOT NULL DELETE FROM dbo.TBL_STOK_KOD;
            IF OBJECT_ID('dbo.TBL_STOK_OZEL_KOD') IS NOT NULL DELETE FROM dbo.TBL_STOK_OZEL_KOD;", 600);
        int silinen = 0;
        // Each 5000-row batch commits on its own connection, so an error partway through leaves
        // earlier batches deleted.
        for (;;)
        {
            int n = ExecLong("DELETE TOP (5000) FROM TBL_STOK_MAIN", 300);
            if (n <= 0) break;
            silinen += n;
            // Capped at the total because rows added after the initial count can push silinen past
            // it.
            ilerleme?.Invoke(Math.Min(silinen, toplam), toplam);
        }
        Log.Write($"STOK: tüm ürünler silindi ({toplam})");
        return toplam;
    }

    // ===== Cari =====
    private static Customer MapCustomer(SqlDataReader r) => new()
    {
        Id = Db.I(r, "ID"), Code = Db.S(r, "CARIKODU"), Name = Db.S(r, "CARIADI"), Phone = Db.S(r, "TELEFON"),
        TaxNo = Db.S(r, "VERGINO"), TaxOffice = Db.S(r, "VERGIDAIRESI"), Address = Db.S(r, "ADRES"), Email = Db.S(r, "EMAIL"),
        City = Db.S(r, "IL"), District = Db.S(r, "ILCE"), Balance = D(r, "BAKIYE"), Points = D(r, "PUAN")
    };

    /// <summary>
    /// LEFT JOIN keeps customers that have no extras row; their balance, points, city and district
    /// then come from NULL columns.
    /// </summary>
    public static List<Customer> Customers() => Db.Query(
        @"SELECT m.ID, m.CARIKODU, m.CARIADI, m.TELEFON, m.VERGINO, m.VERGIDAIRESI, m.ADRES, m.EMAIL, e.BAKIYE, e.PUAN, e.IL, e.ILCE FROM TBL_CARI_MAIN m
                LEFT JOIN TBL_PM_CARI e ON e.CARIKODU=m.CARIKODU ORDER BY m.CARIADI", MapCustomer);

    /// <summary>
    /// Returns null when no customer has that ID.
    /// </summary>
    public static Customer? GetCustomer(int id) => Db.Query(
        @"SELECT m.ID, m.CARIKODU, m.CARIADI, m.TELEFON, m.VERGINO, m.VERGIDAIRESI, m.ADRES, m.EMAIL, e.BAKIYE, e.PUAN, e.IL, e.ILCE FROM TBL_CARI_MAIN m
                LEFT JOIN TBL_PM_CARI e ON e.CARIKODU=m.CARIKODU WHERE m.ID=@id", MapCustomer, ("@id", id)).FirstOrDefault();

    /// <summary>
    /// Matches the code, the main phone, or any extra phone in TBL_CARI_TELEFON. Several matches
    /// return the first row in unspecified order, since there is no ORDER BY.
    /// </summary>
    public static Customer? CustomerByCode(string code) => Db.Query(
        @"SELECT m.ID, m.CARIKODU, m.CARIADI, m.TELEFON, m.VERGINO, m.VERGIDAIRESI, m.ADRES, m.EMAIL, e.BAKIYE, e.PUAN, e.IL, e.ILCE FROM TBL_CARI_MAIN m
                LEFT JOIN TBL_PM_CARI e ON e.CARIKODU=m.CARIKODU WHERE m.CARIKODU=@k OR m.TELEFON=@k OR m.CARIKODU IN (SELECT CARIKODU FROM TBL_CARI_TELEFON WHERE TELEFON=@k)",
        MapCustomer, ("@k", Kes(code, 20))).FirstOrDefault();

    public static void SaveCustomer(Customer cu)
    {
        // The cache is cleared before any write, so later reads do not use codes from before this
        // save.
        lock (cariKodCache) cariKodCache.Clear();
        using var c = Db.Open();
        string code = Kes(cu.Code, 20);
        // Null tax office, address and e-mail are sent as empty strings. Name, phone and tax
        // number go to Kes unchanged.
        var prm = new List<(string, object?)>
            { ("@a", Kes(cu.Name, 50)), ("@t", Kes(cu.Phone, 20)), ("@v", Kes(cu.TaxNo, 20)), ("@id", cu.Id), ("@vd", Kes(cu.TaxOffice ?? "", 20)), ("@ad", Kes(cu.Address ?? "", 60)), ("@em", cu.Email ?? "") };
        if (cu.Id == 0)
        {
            // MAX+1 is read under a lock held until the insert commits, so two saves get different numbers.
            using var tx = c.BeginTransaction();
            int no = Convert.ToInt32(Db.Scalar(c, tx, "SELECT ISNULL(MAX(CARINO),0)+1 FROM TBL_CARI_MAIN WITH (UPDLOCK, HOLDLOCK)"));
            // An empty code defaults to the new customer number; for example, MAX 41 gives CARINO
            // 42 and code "42".
            if (code.Length == 0) code = no.ToString();
            prm.Add(("@k", code)); prm.Add(("@no", no));
            cu.Id = Convert.ToInt32(Db.Scalar(c, tx, @"INSERT INTO TBL_CARI_MAIN(CARINO,CARIKODU,CARIADI,ADRES,VERGIDAIRESI,VERGINO,INDIRIM,GRUP,CREATEDATE,CREATEUSERCODE,
                    FIYATTIPNO,ISEFATURA,EMAIL,TELEFON,CARITIPI,ISVERESIYE)
                OUTPUT INSERTED.ID VALUES(@no,@k,@a,@ad,@vd,@v,0,'GENEL',GETDATE(),'OblaLin',1,0,@em,@t,'T',1)", prm.ToArray()));
            // The customer is handed to Kuyruk only after commit, together with its final code.
            tx.Commit();
            cu.Code = code;
            Kuyruk.Ekle("CARI", cu);
        }
        else
        {
            // The old code is read before the update so the extras row can be renamed. An unknown
            // ID leaves eski null and updates nothing.
            string? eski = Db.Scalar(c, null, "SELECT CARIKODU FROM TBL_CARI_MAIN WHERE ID=@id", ("@id", cu.Id)) as string;
            prm.Add(("@k", code));
            Db.Exec(c, null, "UPDATE TBL_CARI_MAIN SET CARIKODU=@k, CARIADI=@a, TELEFON=@t, VERGINO=@v, VERGIDAIRESI=@vd, ADRES=@ad, EMAIL=@em WHERE ID=@id", prm.ToArray());
            if (eski != null && eski != code)
                Db.Exec(c, null, "UPDATE TBL_PM_CARI SET CARIKODU=@y WHERE CARIKODU=@e", ("@y", code), ("@e", eski));
        }
        // Runs on both paths. A new extras row starts with zero balance and points.
        Db.Exec(c, null, @"MERGE TBL_PM_CARI AS t USING (SELECT @k AS CARIKODU) AS s ON t.CARIKODU=s.CARIKODU
            WHEN MATCHED THEN UPDATE SET IL=@il, ILCE=@ilce WHEN NOT MATCHED THEN INSERT(CARIKODU,BAKIYE,PUAN,IL,ILCE) VALUES(@k,0,0,@il,@ilce);",
            ("@k", code), ("@il", Kes(cu.City ?? "", 30)), ("@ilce", Kes(cu.District ?? "", 30)));
    }

    /// <summary>e-Belge sıra numarası: seri/yıl anahtarıyla TBL_PM_AYAR'da kilitli artırılır; en az enAz döner.</summary>
    public static int EbSiraAl(string seriYil, int enAz)
    {
        // XACT_ABORT rolls back the whole batch on any error. UPDLOCK/HOLDLOCK serialise callers
        // per key and create the key with '0' if it is missing. For example, stored 7 with enAz 1
        // returns 8, while stored 7 with enAz 100 stores and returns 100.
        return Convert.ToInt32(Db.Scalar(@"SET XACT_ABORT ON; BEGIN TRAN;
            DECLARE @k VARCHAR(50) = 'EBSIRA:' + @s;
            IF NOT EXISTS(SELECT 1 FROM TBL_PM_AYAR WITH (UPDLOCK, HOLDLOCK) WHERE ANAHTAR=@k) INSERT INTO TBL_PM_AYAR(ANAHTAR,DEGER) VALUES(@k,'0');
            DECLARE @n INT = CAST((SELECT DEGER FROM TBL_PM_AYAR WITH (UPDLOCK) WHERE ANAHTAR=@k) AS INT) + 1;
            IF @n < @m SET @n = @m;
            UPDATE TBL_PM_AYAR SET DEGER=CAST(@n AS NVARCHAR(20)) WHERE ANAHTAR=@k;
            COMMIT; SELECT @n;", ("@s", seriYil), ("@m", enAz)));
    }

    /// <summary>Sırayı geri al (yalnız son alınan numara ise).</summary>
    public static void EbSiraBirak(string seriYil, int n)
    {
        // Steps back only while the stored value still equals n. With n 8, a stored 8 becomes 7,
        // but a stored 9 (a later number already taken) stays.
        Db.Exec("UPDATE TBL_PM_AYAR SET DEGER=CAST(@p AS NVARCHAR(20)) WHERE ANAHTAR='EBSIRA:' + @s AND DEGER=CAST(@n AS NVARCHAR(20))",
            ("@s", seriYil), ("@n", n), ("@p", n - 1));
    }

    /// <summary>
    /// Returns null when the key was never written.
    /// </summary>
    public static string? EbMukellefOku(string vkn) =>
        Db.Scalar("SELECT DEGER FROM TBL_PM_AYAR WHERE ANAHTAR=@k", ("@k", "EFMUK:" + vkn)) as string;

    /// <summary>
    /// A null alias is stored as an empty string, so a read returns "" rather than null.
    /// </summary>
    public static void EbMukellefYaz(string vkn, string? alias) =>
        Db.Exec(@"MERGE TBL_PM_AYAR AS t USING (SELECT @k AS ANAHTAR) AS s ON t.ANAHTAR=s.ANAHTAR
            WHEN MATCHED THEN UPDATE SET DEGER=@d WHEN NOT MATCHED THEN INSERT(ANAHTAR,DEGER) VALUES(@k,@d);",
            ("@k", "EFMUK:" + vkn), ("@d", alias ?? ""));

    public static void DeleteCustomer(int id) =>
        Db.Exec("DELETE FROM TBL_PM_CARI WHERE CARIKODU IN (SELECT CARIKODU FROM TBL_CARI_MAIN WHERE ID=@id); DELETE FROM TBL_CARI_MAIN WHERE ID=@id", ("@id", id));

    /// <summary>
    /// Keeps customers whose extras show a non-zero balance, then removes extras rows left without
    /// a customer.
    /// </summary>
    public static void DeleteAllCustomers() =>
        // Bakiyesi olanları koru
        Db.Exec(@"DELETE FROM TBL_CARI_MAIN WHERE CARIKODU NOT IN (SELECT CARIKODU FROM TBL_PM_CARI WHERE BAKIYE<>0);
                  DELETE FROM TBL_PM_CARI WHERE CARIKODU NOT IN (SELECT CARIKODU FROM TBL_CARI_MAIN)");

    /// <summary>Tüm cariler ve ekleri (bakiye/puan, telefon, adres) silinir.</summary>
    public static int DeleteAllCustomersForce(Action<int, int>? ilerleme = null)
    {
        int toplam = Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM TBL_CARI_MAIN"));
        ilerleme?.Invoke(0, toplam);
        // Balances, points, phones and addresses are all removed, whatever the balance.
        ExecLong(@"DELETE FROM TBL_PM_CARI; DELETE FROM TBL_CARI_TELEFON; DELETE FROM TBL_CARI_ADRES;", 600);
        int silinen = 0;
        for (;;)
        {
            // Same batched pattern as DeleteAllProducts: each batch commits separately, and
            // progress is capped at the initial count.
            int n = ExecLong("DELETE TOP (5000) FROM TBL_CARI_MAIN", 300);
            if (n <= 0) break;
            silinen += n;
            ilerleme?.Invoke(Math.Min(silinen, toplam), toplam);
        }
        // The cache is cleared only after all rows are gone.
        lock (cariKodCache) cariKodCache.Clear();
        return toplam;
    }

    // ===== Satış silme =====
    public static int ZsizKayit(string kasa) =>
        Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM TBL_PM_FIS WHERE KASANO=@k AND ZNO IS NULL", ("@k", K(kasa))));

    public static int SatislariSil(string kasa)
    {
        int kasaNo = K(kasa);
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try
        {
            // The returned count is taken inside the transaction, before the delete.
            int toplam = Convert.ToInt32(Db.Scalar(c, tx, "SELECT COUNT(*) FROM TBL_FIS_MAIN WHERE KASANO=@k", ("@k", kasaNo)));
            // Bağımlı tablolar (varsa) önce silinir.
            string[] bagimli = { "TBL_FIS_DETAY", "TBL_FIS_DETAY_LOG", "TBL_FIS_KDV", "TBL_FIS_LOG",
                "TBL_FIS_ODEME", "TBL_FIS_PROMOSYON", "TBL_FIS_SIPARIS_BILGILERI", "TBL_FIS_SLIP" };
            // Receipt IDs are captured once, so dependent tables and the main table are cleared by
            // the same set.
            var sql = new System.Text.StringBuilder("DECLARE @ids TABLE(ID INT PRIMARY KEY); INSERT INTO @ids SELECT ID FROM TBL_FIS_MAIN WHERE KASANO=@k;\n");
            // Table names come only from the fixed array above, and missing tables are skipped.
            foreach (var t in bagimli) sql.Append($"IF OBJECT_ID('dbo.{t}') IS NOT NULL DELETE FROM dbo.{t} WHERE FISID IN (SELECT ID FROM @ids);\n");
            sql.Append("DELETE FROM TBL_PM_FIS WHERE KASANO=@k OR FISID IN (SELECT ID FROM @ids);\n");
            // Main receipts are deleted last, after every table that refers to them by FISID.
            sql.Append("DELETE FROM TBL_FIS_MAIN WHERE ID IN (SELECT ID FROM @ids);\n");
            // Only this till's queued entries are cleared: BELGE and IPTAL by the deleted receipt
            // IDs, HR by the till suffix of the movement file name.
            sql.Append("IF OBJECT_ID('dbo.TBL_PM_GIDEN') IS NOT NULL DELETE FROM TBL_PM_GIDEN WHERE (TUR IN ('BELGE','IPTAL') AND JSON_VALUE(VERI,'$.Id') IN (SELECT ID FROM @ids)) OR (TUR='HR' AND JSON_VALUE(VERI,'$.dosya') LIKE '%.' + @k3);");
            using var del = c.CreateCommand();
            del.Transaction = tx;
            // A raw command is used so the long timeout and both parameters can be set on the one
            // multi-statement batch.
            del.CommandTimeout = 600;
            del.CommandText = sql.ToString();
            del.Parameters.AddWithValue("@k", kasaNo);
            del.Parameters.AddWithValue("@k3", Orion.Kasa3(Ay, new LocalConfig { KasaNo = kasa }));
            del.ExecuteNonQuery();
            tx.Commit();
            return toplam;
        }
        catch { tx.Rollback(); throw; }
    }

    // ===== Cari bakiye/puan (TBL_PM_CARI ekinde; ID ile) =====
    private static void CariEk(SqlConnection c, SqlTransaction? tx, int id, string kolon, decimal delta)
    {
        // The column name is inserted into the SQL text; AddBalance and AddPoints pass the literal
        // names. The delta is added inside a single MERGE. A missing extras row is created with
        // the delta as its starting value, and an unknown ID changes nothing.
        Db.Exec(c, tx, $@"DECLARE @k VARCHAR(20) = (SELECT CARIKODU FROM TBL_CARI_MAIN WHERE ID=@id);
            IF @k IS NOT NULL MERGE TBL_PM_CARI AS t USING (SELECT @k AS CARIKODU) AS s ON t.CARIKODU=s.CARIKODU
            WHEN MATCHED THEN UPDATE SET {kolon}={kolon}+@d WHEN NOT MATCHED THEN INSERT(CARIKODU,{kolon}) VALUES(@k,@d);",
            ("@d", delta), ("@id", id));
    }

    public static void AddBalance(int id, decimal delta)
    {
        using var c = Db.Open();
        // Runs on its own connection with no transaction, as one statement.
        CariEk(c, null, id, "BAKIYE", delta);
    }

    public static void AddPoints(int id, decimal delta)
    {
        using var c = Db.Open();
        // Same single-statement pattern as AddBalance, applied to points.
        CariEk(c, null, id, "PUAN", delta);
    }

    private static int ExecLong(string sql, int timeoutSec = 600)
    {
        // Each call opens its own connection, so these deletes never join a caller's transaction.
        using var c = Db.Open();
        using var cmd = new SqlCommand(sql, c) { CommandTimeout = timeoutSec };
        // The returned rows-affected count is what the batch loops use to stop at zero.
        return cmd.ExecuteNonQuery();
    }
}
