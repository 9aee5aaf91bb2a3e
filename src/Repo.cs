/*
 * Reads and writes the register's settings, users, permissions, departments, starter data and
 * product PLU numbers in SQL Server tables through the Db helper. Settings live as one JSON row
 * under key GENEL in TBL_PM_AYAR and are merged with users, roles and departments read from
 * TBL_USER_MAIN, TBL_YETKI_TIP and TBL_DEPARTMAN, then cached in a static field. SaveSettings
 * stores the JSON and then mirrors users, roles and departments back into those tables inside one
 * transaction. Seed fills empty tables on first run. Product reads join TBL_STOK_MAIN with
 * TBL_PM_STOK, and new PLU numbers come either from the digits given or from the next free number
 * at or above 990001.
 */
using System.Security.Cryptography;
using FastReport;
using Microsoft.Data.SqlClient;

namespace OblaLin;

/// <summary>Veri katmanı - aynı MS SQL kaynak tabloları kullanılır (TBL_STOK_MAIN, TBL_FIS_MAIN...).</summary>
public static partial class Repo
{
    // BELGE TİPLERİ
    public const int TipFis = 0, TipFatura = 1, TipIade = 2, TipIptal = 3, TipKasaGiris = 4,
        TipKasaCikis = 5, TipTahsilat = 6, TipOdeme = 7, TipIrsaliye = 8;
    /// <summary>
    /// Holds the codes of TipFis, TipFatura, TipIade and TipIrsaliye as one comma-separated list.
    /// </summary>
    private const string SatisTipleri = "0,1,2,8";

    // ÖDEME TİPLERİ
    public const int KrediNakit = 0, KrediYemek = 39, KrediHediye = 40, KrediPuan = 41, KrediHavale = 42, KrediAcik = 50;

    /// <summary>
    /// Lazy cache: the first read of Ay runs LoadSettings, which also assigns this field.
    /// SaveSettings replaces it, so later reads see the saved object without going back to the
    /// database.
    /// </summary>
    static Ayarlar? ayar;
    static Ayarlar Ay => ayar ??= LoadSettings();

    /// <summary>Bu kasanın kasa numarası. Boş/geçersizse 1 varsayıyoruz.</summary>
    static int K(string kasa)
    {
        // Example: " 3 " gives 3, while "0", "-2", "abc" or null all give 1.
        return int.TryParse((kasa ?? "").Trim(), out var n) && n > 0 ? n : 1;
    }

    /// <summary>Metni en fazla n karaktere kısaltır.</summary>
    static string Kes(string s, int n)
    {
        s ??= "";
        // Example: Kes("ABCDEF", 4) gives "ABCD", and null gives "".
        return s.Length <= n ? s : s.Substring(0, n);
    }

    static double F(decimal d) => (double)d;

    /// <summary>
    /// A NULL column reads as 0 instead of throwing.
    /// </summary>
    static decimal D(SqlDataReader r, string c) => r[c] is DBNull ? 0m : Convert.ToDecimal(r[c]);

    /// <summary>
    /// Any unrecognised text, including "FIS", maps to TipFis. TypeOf maps back, but only 1, 2 and
    /// 8 have their own names, so types such as TipKasaGiris come back as "FIS".
    /// </summary>
    static int TipOf(string type) => type switch
    {
        "FATURA" => TipFatura,
        "IADE" => TipIade,
        "IRSALIYE" => TipIrsaliye,
        _ => TipFis
    };

    static string TypeOf(int tip) => tip switch
    {
        TipFatura => "FATURA",
        TipIade => "IADE",
        TipIrsaliye => "IRSALIYE",
        _ => "FIS"
    };

    static Cashier KasiyerOf(string name)
    {
        // Matches the name ignoring case. An unknown name yields a new Cashier with an empty code,
        // and that cashier is not added to the settings.
        return Ay.Cashiers.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? new Cashier { Name = name ?? "", Code = "" };
    }

    // =====================================================================
    #region PARAMETRELER - TBL_USER_MAIN / TBL_YETKI_TANIM / TBL_YETKI_TIP / TBL_DEPARTMAN

    public static Ayarlar LoadSettings()
    {
        // The result is cast with as, so a missing row or a non-string value leaves json null and
        // the defaults are used.
        var json = Db.Scalar("SELECT DEGER FROM TBL_PM_AYAR WHERE ANAHTAR='GENEL'") as string;
        Ayarlar? a = null;
        // Broken JSON is only logged quietly, and the code falls back to new Ayarlar().
        if (!string.IsNullOrEmpty(json)) { try { a = J.D<Ayarlar>(json); } catch (Exception ex) { Log.Sessiz(ex); } }
        a ??= new Ayarlar();

        // Kullanıcı/yetki/departmanları Kassam'ın kendi tablolarından oku; kasa ayarının sabit departmanlarını ezer.
        try { BarposAyarlariniOku(a); } catch (Exception ex) { Log.Write("Barpos kasiyer/departman okunamadı: " + ex.Message); }

        // Normalize runs after the table merge, so data from the tables is normalised as well
        // before it is cached.
        a.Normalize();
        ayar = a;
        return a;
    }

    public static void SaveSettings(Ayarlar a)
    {
        // The JSON row is upserted with MERGE on the fixed key GENEL. It stays saved even if the
        // mirroring below fails, because that failure is only logged.
        Db.Exec(@"MERGE TBL_PM_AYAR AS t USING (SELECT 'GENEL' AS ANAHTAR) AS s ON t.ANAHTAR=s.ANAHTAR
                  WHEN MATCHED THEN UPDATE SET DEGER=@d WHEN NOT MATCHED THEN INSERT(ANAHTAR,DEGER) VALUES('GENEL',@d);",
            ("@d", J.S(a)));
        ayar = a;
        // Kassam'ın kendi tablolarına da (TBL_USER_MAIN, TBL_YETKI_TIP, TBL_DEPARTMAN) yaz.
        try { BarposAyarlariniYaz(a); } catch (Exception ex) { Log.Write("Barpos kasiyer/departman yazılamadı: " + ex.Message); }
    }

    // ---------------- Kassam tablolarına okuma/yazma ----------------

    static void BarposAyarlariniOku(Ayarlar a)
    {
        using var c = Db.Open();

        // The password is KASIYERSIFRESI when that column is not blank, otherwise PASSWORD. The
        // settings' cashier list is replaced only when the table has rows.
        var users = Db.Query(c, null, "SELECT USERCODE, USERNAME, YETKI, PASSWORD, KASIYERSIFRESI FROM TBL_USER_MAIN ORDER BY ID",
            r => new Cashier
            {
                Code = Db.S(r, "USERCODE").Trim(),
                Name = Db.S(r, "USERNAME").Trim(),
                Role = Db.S(r, "YETKI").Trim(),
                Pass = string.IsNullOrWhiteSpace(Db.S(r, "KASIYERSIFRESI").Trim()) ? Db.S(r, "PASSWORD").Trim() : Db.S(r, "KASIYERSIFRESI").Trim()
            });
        if (users.Count > 0) a.Cashiers = users;

        var perms = Db.Query(c, null, "SELECT TIP, YETKIID, AKTIF FROM TBL_YETKI_TIP",
            r => (Tip: Db.S(r, "TIP").Trim(), Id: Db.I(r, "YETKIID"), On: Db.B(r, "AKTIF")));
        if (perms.Count > 0)
        {
            a.Roles ??= new();
            // Gives display names to the four known role letters. Any other letter uses the letter
            // itself as its name.
            var adlar = new Dictionary<string, string> { ["A"] = "YÖNETİCİ", ["R"] = "KASİYER", ["X"] = "SORUMLU", ["Z"] = "SÜPER YÖNETİCİ" };
            foreach (var g in perms.Where(x => x.Tip.Length > 0).GroupBy(x => x.Tip))
            {
                // An existing role keeps its name and other fields. Only Perms and All are
                // overwritten from the table.
                if (!a.Roles.TryGetValue(g.Key, out var role))
                    a.Roles[g.Key] = role = new Role { Name = adlar.TryGetValue(g.Key, out var ad) ? ad : g.Key };
                // Perms holds each active YETKIID minus one, sorted. For example, active ids 2, 3
                // and 5 become 1, 2 and 4.
                role.Perms = g.Where(x => x.On).Select(x => x.Id - 1).OrderBy(x => x).ToList();
                // All is set only when every row for this letter is active and there are at least
                // as many rows as YetkiTanimlari.
                role.All = g.All(x => x.On) && g.Count() >= YetkiTanimlari.Length;
            }
        }

        var depts = Db.Query(c, null, "SELECT DEPARTMAN, KDV, DEPARTMANADI FROM TBL_DEPARTMAN ORDER BY DEPARTMAN",
            r => new Dept { No = Db.I(r, "DEPARTMAN"), Vat = D(r, "KDV"), Name = Db.S(r, "DEPARTMANADI") });
        // Departments replace the settings' list only when the table has rows.
        if (depts.Count > 0) a.Depts = depts;    // departman sabitlerini Kassam tablosundan al
    }

    static void BarposAyarlariniYaz(Ayarlar a)
    {
        using var c = Db.Open();
        // All writes share one transaction. Any failure rolls it back and rethrows, and
        // SaveSettings then logs the error.
        using var tx = c.BeginTransaction();
        try
        {
            // Yetki tanımı yoksa oluştur.
            if (Convert.ToInt32(Db.Scalar(c, tx, "SELECT COUNT(*) FROM TBL_YETKI_TANIM")) == 0)
            {
                // IDENTITY_INSERT allows explicit ids, starting at 2: definition i gets id i+2.
                // The reader's minus one therefore turns the first definition into permission 1.
                Db.Exec(c, tx, "SET IDENTITY_INSERT TBL_YETKI_TANIM ON");
                for (int i = 0; i < YetkiTanimlari.Length; i++)
                    Db.Exec(c, tx, "INSERT INTO TBL_YETKI_TANIM(ID,YETKIKODU,YETKIADI) VALUES(@i,@k,@a)",
                        ("@i", i + 2), ("@k", YetkiTanimlari[i].Kod), ("@a", YetkiTanimlari[i].Ad));
                Db.Exec(c, tx, "SET IDENTITY_INSERT TBL_YETKI_TANIM OFF");
            }
            var yetkiIdler = Db.Query(c, tx, "SELECT ID FROM TBL_YETKI_TANIM", r => Db.I(r, "ID"));

            foreach (var (rk, role) in a.Roles.Where(kv => kv.Key.Length > 0))
            {
                // Only the first character of the role key is stored as TIP, so keys sharing a
                // first letter write the same rows.
                var tip = rk.Substring(0, 1);
                foreach (var yId in yetkiIdler)
                {
                    // Role.Perms holds permission numbers from 1 (see Perm and SettingsSheet), and the
                    // ids written above are one higher, so id 5 is permission 4. The reader subtracts
                    // 1 the same way.
                    bool on = role.All || role.Perms.Contains(yId - 1);
                    // Works as an upsert: Exec returns the affected row count, and 0 means no row
                    // existed, so one is inserted.
                    if (Db.Exec(c, tx, "UPDATE TBL_YETKI_TIP SET AKTIF=@a WHERE TIP=@t AND YETKIID=@y",
                        ("@a", on), ("@t", tip), ("@y", yId)) == 0)
                        Db.Exec(c, tx, "INSERT INTO TBL_YETKI_TIP(TIP,YETKIID,AKTIF,MOBIL) VALUES(@t,@y,@a,0)",
                            ("@a", on), ("@t", tip), ("@y", yId));
                }
            }

            // Kullanıcılar
            var keepCodes = new List<string>();
            foreach (var cs in a.Cashiers)
            {
                // A blank code becomes the cashier's 1-based position in the list. Codes are then
                // cut to 4 characters, so "12345" is stored as "1234".
                var code = (cs.Code ?? "").Trim(); if (code.Length == 0) code = (a.Cashiers.IndexOf(cs) + 1).ToString();
                code = Kes(code, 4);
                keepCodes.Add(code);
                // ADMIN is true only when the cashier's role exists in Roles and has All set.
                bool admin = a.Roles.TryGetValue(cs.Role ?? "", out var rr) && rr.All;
                // PASSWORD gets the first 6 characters of the password and KASIYERSIFRESI up to
                // 20. On read, the longer column wins when it is not blank.
                var p = new (string, object)[]
                {
                    ("@k", code), ("@n", Kes(cs.Name, 50)), ("@y", Kes(cs.Role ?? "R", 1)),
                    ("@p", Kes(cs.Pass, 6)), ("@s", Kes(cs.Pass, 20)), ("@a", admin)
                };
                if (Db.Exec(c, tx, "UPDATE TBL_USER_MAIN SET USERNAME=@n, YETKI=@y, PASSWORD=@p, KASIYERSIFRESI=@s, ADMIN=@a WHERE USERCODE=@k", p) == 0)
                    Db.Exec(c, tx, "INSERT INTO TBL_USER_MAIN(ADMIN,USERCODE,USERNAME,YETKI,PASSWORD,CREATEDATE,KASIYERSIFRESI) VALUES(@a,@k,@n,@y,@p,GETDATE(),@s)", p);
            }
            // Removes users whose codes were not written above, using parameters @u0, @u1 and so
            // on. With no cashiers nothing is deleted, which also avoids an empty IN ().
            if (keepCodes.Count > 0)
                Db.Exec(c, tx, "DELETE FROM TBL_USER_MAIN WHERE USERCODE NOT IN (" + string.Join(",", keepCodes.Select((_, i) => "@u" + i)) + ")",
                    keepCodes.Select((x, i) => ("@u" + i, (object)x)).ToArray());

            foreach (var d in a.Depts)
            {
                // Same update-then-insert upsert, keyed by department number, with VAT written as
                // a double.
                if (Db.Exec(c, tx, "UPDATE TBL_DEPARTMAN SET KDV=@k, DEPARTMANADI=@a WHERE DEPARTMAN=@d",
                    ("@d", d.No), ("@k", F(d.Vat)), ("@a", Kes(d.Name, 50))) == 0)
                    Db.Exec(c, tx, "INSERT INTO TBL_DEPARTMAN(DEPARTMAN,KDV,DEPARTMANADI) VALUES(@d,@k,@a)",
                        ("@d", d.No), ("@k", F(d.Vat)), ("@a", Kes(d.Name, 50)));
            }
            // Department numbers are integers joined straight into the IN list. An empty list
            // skips the delete.
            if (a.Depts.Count > 0)
                Db.Exec(c, tx, "DELETE FROM TBL_DEPARTMAN WHERE DEPARTMAN NOT IN (" + string.Join(",", a.Depts.Select(d => d.No)) + ")");

            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    public static void Seed()
    {
        // This connection is used only for the count checks. SaveSettings, SaveProduct and
        // SaveCustomer do their own work.
        using (var c = Db.Open())
        {
            // First run: defaults are merged with whatever the register tables already hold and
            // then saved, which writes back to those tables as well.
            if (Convert.ToInt32(Db.Scalar(c, null, "SELECT COUNT(*) FROM TBL_PM_AYAR WHERE ANAHTAR='GENEL'")) == 0)
            {
                // İlk seferde Kassam'ın kendi departman/kasiyer tablolarından oku.
                var init = Ayarlar.Default();
                try { BarposAyarlariniOku(init); } catch (Exception ex) { Log.Sessiz(ex); }
                init.Normalize();
                SaveSettings(init);
            }
            else if (Convert.ToInt32(Db.Scalar(c, null, "SELECT COUNT(*) FROM TBL_USER_MAIN")) == 0)
            {
                // Settings exist but there are no users. Loading finds the user table empty and
                // keeps the JSON cashiers, and saving then writes them into TBL_USER_MAIN.
                SaveSettings(LoadSettings());    // boş kasiyer tablosuna varsayılanları yaz
            }

            // Sample products are added only to an empty stock table, and the retail customer only
            // to an empty customer table.
            if (Convert.ToInt32(Db.Scalar(c, null, "SELECT COUNT(*) FROM TBL_STOK_MAIN")) == 0)
                foreach (var p in SampleProducts()) SaveProduct(p);
            if (Convert.ToInt32(Db.Scalar(c, null, "SELECT COUNT(*) FROM TBL_CARI_MAIN")) == 0)
                SaveCustomer(new Customer { Code = "1001", Name = "PERAKENDE MÜŞTERİ" });
        }
    }

    static List<Product> SampleProducts() => new()
    {
        P("POŞET", "8682225884300", 1m, 8, "ADET", "HIZLI ÜRÜN", 0),
        P("EKMEK", "2000000000017", 20m, 2, "ADET", "HIZLI ÜRÜN", 1),
        P("AHU. VE MUH. ÇÖREK 80G", "2000000000024", 49m, 2, "ADET", "HIZLI ÜRÜN", 2),
        P("EKŞİ MAYA EKMEK YUV. TAM BUĞ. 400G", "2000000000031", 89m, 2, "ADET", "HIZLI ÜRÜN", 3),
        P("BAGET EKMEK SADE 1/1 290G", "2000000000048", 49m, 2, "ADET", "HIZLI ÜRÜN", 4),
        P("CEYSU DOĞAL KAYNAK SU 0,5L", "2000000000055", 7m, 4, "ADET", "HIZLI ÜRÜN", 6),
        P("SİMİT SUSAMLI", "2000000000062", 20m, 2, "ADET", "HIZLI ÜRÜN", 7),
        P("ISPANAK PEYN. RULO BÖREK 95G", "2000000000079", 33.5m, 2, "ADET", "HIZLI ÜRÜN", 8),
        P("EKŞİ MAYA EKMEK YUV. ÇOK TAH. 420G", "2000000000086", 89m, 2, "ADET", "HIZLI ÜRÜN", 9),
        P("MANYETOLU ÇAKMAK", "2000000000093", 15m, 8, "ADET", "HIZLI ÜRÜN", 12),
        P("POĞAÇA", "2000000000109", 20m, 2, "ADET", "HIZLI ÜRÜN", 13),
        P("PATATESLİ RULO BÖREK 95G", "2000000000116", 33.5m, 2, "ADET", "HIZLI ÜRÜN", 14),
        P("BAGET EKMEK ZEYTİNLİ 1/1 310G", "2000000000123", 57.5m, 2, "ADET", "HIZLI ÜRÜN", 15),
        P("ÇARKLI ÇAKMAK", "2000000000130", 10m, 8, "ADET", "HIZLI ÜRÜN", 18),
        P("TEREYAĞLI KRUVASAN TB 71G", "2000000000147", 60m, 2, "ADET", "HIZLI ÜRÜN", 19),
        P("PEYNİRLİ RULO BÖREK 95G", "2000000000154", 33.5m, 2, "ADET", "HIZLI ÜRÜN", 20),
        P("BAGET EKMEK KURU DOMATESLİ 1/1 310G", "2000000000161", 57.5m, 2, "ADET", "HIZLI ÜRÜN", 21),
        P("EKMEK ÇAVDAR EKŞİ MAYA", "2000000000178", 120m, 2, "ADET", "HIZLI ÜRÜN", 25),
        P("DOMATES", "00001", 45m, 3, "KG", "MANAV", 0),
        P("SALATALIK", "00002", 40m, 3, "KG", "MANAV", 1),
        P("BİBER SİVRİ", "00003", 60m, 3, "KG", "MANAV", 2),
        P("PATATES", "00004", 25m, 3, "KG", "MANAV", 3),
        P("SOĞAN KURU", "00005", 20m, 3, "KG", "MANAV", 4),
        P("LİMON", "00006", 50m, 3, "KG", "MANAV", 5),
        P("ELMA", "00011", 45m, 3, "KG", "MEYVELER", 0),
        P("MUZ", "00012", 90m, 3, "KG", "MEYVELER", 1),
        P("PORTAKAL", "00013", 40m, 3, "KG", "MEYVELER", 2),
        P("BEYAZ PEYNİR", "00021", 320m, 3, "KG", "ŞARKÜTERİ", 0),
        P("KAŞAR PEYNİRİ", "00022", 450m, 3, "KG", "ŞARKÜTERİ", 1),
        P("SUCUK", "00023", 650m, 3, "KG", "ŞARKÜTERİ", 2),
    };

    #endregion

    // =====================================================================
    #region ÜRÜNLER - TBL_STOK_MAIN + TBL_STOK_KOD + TBL_PM_STOK

    const string StokSelect =
        @"SELECT s.ID, s.PLUNO, s.BARKOD, s.STOKADI, s.DEPARTMAN, s.BIRIM, s.TARTILI, s.FIYAT, s.FIYAT2, s.FIYAT3,
        e.GRUP, e.SIRA, e.MIKTAR, e.RESIM, e.RENK FROM TBL_STOK_MAIN s LEFT JOIN TBL_PM_STOK e ON e.BARKOD=s.BARKOD";

    /// <summary>
    /// YerelPlu starts numbering new PLUs here.
    /// </summary>
    public const int YerelPluBas = 990001;           // Kassam "yerel" PLU aralığının başlangıcı

    const string CariSelect =
        "SELECT m.ID, m.CARIKODU, m.CARIADI, m.TELEFON, m.VERGINO, m.VERGIDAIRESI, m.ADRES, m.EMAIL, e.BAKIYE, e.PUAN, e.IL, e.ILCE FROM TBL_CARI_MAIN m LEFT JOIN TBL_PM_CARI e ON e.CARIKODU=m.CARIKODU";

    public const int YedekSakla = 7;

    const string FisSelect =
        @"SELECT m.ID, m.KASANO, m.BELGEKODU, m.TARIH, m.TIP, m.CARIKODU, m.CARIADI, m.VERGINO, m.TUTAR, m.INDTUTAR, m.ARTTUTAR,
        m.KASIYERADI, m.PARAUSTU, m.OKCFISNO, m.ACIKLAMA, e.FISID AS EKID, e.BELGENO, e.ZNO, e.TUR, e.KDV AS EKKDV, e.ISARET, e.ICERIK
        FROM TBL_FIS_MAIN m LEFT JOIN TBL_PM_FIS e ON e.FISID=m.ID";

    /// <summary>
    /// KALAN falls back to the full TUTAR when there is no TBL_PM_HEDIYE row for the voucher.
    /// </summary>
    const string CekSelect =
        "SELECT h.CEKNO, h.TUTAR, h.TARIH, ISNULL(e.KALAN, h.TUTAR) AS KALAN FROM TBL_HEDIYE_CEK h LEFT JOIN TBL_PM_HEDIYE e ON e.CEKNO=h.CEKNO";

    static Product MapProduct(SqlDataReader r)
    {
        // Unit is "KG" when TARTILI is "E" or BIRIM is KG, otherwise "ADET". The PLU is padded to
        // six digits, so 42 becomes "000042", and 0 or less becomes "".
        return new Product
        {
            Id = Db.I(r, "ID"),
            Name = Db.S(r, "STOKADI"),
            Code = Db.S(r, "BARKOD"),
            Dept = Db.I(r, "DEPARTMAN"),
            Unit = Db.S(r, "TARTILI") == "E" || Db.S(r, "BIRIM").Trim().ToUpperInvariant() == "KG" ? "KG" : "ADET",
            Prices = new[] { D(r, "FIYAT"), D(r, "FIYAT2"), D(r, "FIYAT3") },
            Plu = Db.I(r, "PLUNO") > 0 ? Db.I(r, "PLUNO").ToString("D6") : "",
            Group = Db.S(r, "GRUP"),
            Slot = Db.NI(r, "SIRA"),
            Stock = Db.ND(r, "MIKTAR"),
            Image = Db.S(r, "RESIM"),
            Color = Db.S(r, "RENK")
        };
    }

    /// <summary>
    /// Sorted by name. Because of the LEFT JOIN, products without a TBL_PM_STOK row get empty
    /// extension fields.
    /// </summary>
    public static List<Product> Products() =>
        Db.Query(StokSelect + " ORDER BY s.STOKADI", MapProduct);

    /// <summary>PLU değerini "PLU imkanı varsa PLU, yoksa yeni yerel" kuralıyla çöz.</summary>
    static int PluOf(SqlConnection c, SqlTransaction? tx, string? plu)
    {
        // Keeps only the digits: "PLU-0042" gives 42. Empty input, more than 9 digits or zero
        // falls through to a new local number.
        var dg = new string((plu ?? "").Where(char.IsDigit).ToArray());
        if (dg.Length > 0 && dg.Length <= 9 && int.TryParse(dg, out int n) && n > 0)
            return n;
        return YerelPlu(c, tx);
    }

    /// <summary>Stok ID'sine ve barkoda (ek barkodlar dahil) göre güncel PLU numaraları.</summary>
    public static (Dictionary<int, int>, Dictionary<string, int>) GuncelPluler()
    {
        using var c = Db.Open();
        var idIle = new Dictionary<int, int>();
        var barkodIle = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Main barcodes are added before extra ones, and TryAdd keeps the first value it sees, so
        // a main barcode wins over a matching extra barcode.
        foreach (var (id, barkod, plu) in Db.Query(c, null, "SELECT ID, BARKOD, PLUNO FROM TBL_STOK_MAIN",
            r => (Id: Db.I(r, "ID"), Barkod: Db.S(r, "BARKOD").Trim(), Plu: Db.I(r, "PLUNO"))))
        {
            idIle[id] = plu;
            if (barkod.Length > 0) barkodIle.TryAdd(barkod, plu);
        }
        // If the extra-barcode query fails, it is only logged and the main-barcode results are
        // still returned.
        try
        {
            foreach (var (barkod, plu) in Db.Query(c, null,
                "SELECT k.BARKOD, s.PLUNO FROM TBL_STOK_KOD k JOIN TBL_STOK_MAIN s ON s.STOKKODU=k.STOKKODU WHERE ISNULL(k.STOKKODU,'')<>''",
                r => (Barkod: Db.S(r, "BARKOD").Trim(), Plu: Db.I(r, "PLUNO"))))
            {
                if (barkod.Length > 0) barkodIle.TryAdd(barkod, plu);
            }
        }
        catch (Exception ex) { Log.Sessiz(ex); }
        return (idIle, barkodIle);
    }

    /// <summary>Bir sonraki yerel PLU: aralıktaki en büyük değer + 1 (990001'den başlar).</summary>
    static int YerelPlu(SqlConnection c, SqlTransaction? tx)
    {
        // Example: with no PLU at or above 990001, ISNULL gives 990000 and the result is 990001.
        // With a highest value of 990007, the result is 990008.
        return Convert.ToInt32(Db.Scalar(c, tx,
            $"SELECT ISNULL(MAX(PLUNO),{YerelPluBas - 1})+1 FROM TBL_STOK_MAIN WHERE PLUNO>={YerelPluBas}"));
    }
    #endregion
}
