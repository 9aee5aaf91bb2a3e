/*
 * Moves data from an older set of tables (Ayarlar, Stok, Cari, Belge, BelgeSatir, BelgeOdeme and
 * others) into the TBL_ tables, then drops the older tables. EskiVeriyiTasi first drops every
 * ESKI_/TBL_ESKI_ table and its foreign keys without a transaction. It then returns early unless
 * Ayarlar, Belge or Stok exists. Otherwise it patches missing columns, copies settings and
 * rebuilds products, customers, receipts, cash moves, voids, Z reports, gift certificates and held
 * sales inside one transaction, committing only after the old tables are dropped. Any failure
 * rolls everything back and rethrows, so the old tables stay in place for another attempt.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace OblaLin;

public static partial class Repo
{
    // ========== eski veritabanının Barpos yapısına aktarımı ==========

    private static readonly (string Kod, string Ad)[] YetkiTanimlari =
    {
        ("URNIND", "Ürün İndirimi"),
        ("ARAIND", "Ara Toplam İndirimi"),
        ("URNART", "Ürün Arttırımı"),
        ("ARAART", "Ara Toplam Arttırımı"),
        ("URNIPT", "Ürün iptali"),
        ("BLGIPT", "Belge İptali"),
        ("FYTGOR", "Fiyat Gör"),
        ("MSTSEC", "Müşteri Seçimi"),
        ("FYTSAT", "Fiyatlı Satış"),
        ("TTRSAT", "Tutarlı Satış"),
        ("IADSAT", "İade"),
        ("SFRSAT", "Sıfır Fiyatlı Ürün Satışı"),
        ("TEKRAR", "Tekrar Tuşu"),
        ("BLGASK", "Belgeyi beklemeye (askıya) alma"),
        ("KGIRIS", "Kasa giriş işlemi"),
        ("KCIKIS", "Kasa çıkış işlemi"),
        ("PLASYR", "Plasiyer Seçimi"),
        ("XRAPOR", "X Raporu"),
        ("ZRAPOR", "Z Raporu"),
        ("SRAPOR", "Satış Adetleri Raporu"),
        ("CLSWIN", "Bilgisayarı Kapatma"),
        ("CLSBSF", "Programdan Çıkış"),
        ("RSTBSF", "Barposu Tekrar Başlatma"),
        ("CRDRDR", "Müşteri Kartı Manuel Giriş"),
        ("YVRLMA", "Yuvarlama İşlemi"),
        ("MKTAZL", "Miktar Azaltma İşlemi"),
        ("MKTART", "Miktar Arttırma İşlemi"),
        ("CKMCAC", "Çekmece Aç"),
        ("MSTARA", "Müşteri Arama"),
        ("PLASYF", "Fiş Plasiyer Değiştirme"),
        ("PLASYS", "Ürün Plasiyer Değiştirme"),
    };

    private static readonly string[] FisAltTablolar =
    {
        "TBL_FIS_DETAY", "TBL_FIS_DETAY_LOG", "TBL_FIS_KDV", "TBL_FIS_LOG", "TBL_FIS_ODEME", "TBL_FIS_PROMOSYON", "TBL_FIS_SIPARIS_BILGILERI", "TBL_FIS_SLIP"
    };

    /// <summary>
    /// Meant to be run repeatedly: each copy step checks that its target table is empty or that its
    /// source table exists, and a second run after a successful commit finds no old tables and
    /// returns at the early exit.
    /// </summary>
    public static void EskiVeriyiTasi()
    {
        // This first connection is disposed before the migration connection opens, so the ESKI_
        // cleanup is committed on its own and a later migration failure does not bring those
        // tables back.
        using (var c = Db.Open())
        {
            // Drops every foreign key that either sits on or points at an ESKI_ or TBL_ESKI_
            // table, so the DROP TABLE loop below cannot be blocked by a constraint. This block
            // runs outside the transaction, on every call, even when no old OblaLin tables exist.
            foreach (var (fk, tb) in Db.Query<(string FK, string TB)>(c, null,
                "SELECT f.name FK, OBJECT_NAME(f.parent_object_id) TB FROM sys.foreign_keys f\r\n" +
                "                    WHERE f.parent_object_id IN (SELECT object_id FROM sys.tables WHERE (name LIKE 'ESKI[_]%' OR name LIKE 'TBL[_]ESKI[_]%')) OR " +
                "f.referenced_object_id IN (SELECT object_id FROM sys.tables WHERE (name LIKE 'ESKI[_]%' OR name LIKE 'TBL[_]ESKI[_]%'))",
                r => (Db.S(r, "FK"), Db.S(r, "TB"))))
                Db.Exec(c, null, $"ALTER TABLE dbo.[{Kimlik(tb)}] DROP CONSTRAINT [{Kimlik(fk)}]");

            // Each DROP runs as its own statement with no transaction, so if one drop fails the
            // tables already dropped stay gone and the exception leaves the method before any
            // migration work.
            foreach (var t in Db.Query<string>(c, null,
                "SELECT name FROM sys.tables WHERE (name LIKE 'ESKI[_]%' OR name LIKE 'TBL[_]ESKI[_]%')", r => Db.S(r, "name")))
            {
                // Table names come from sys.tables and are wrapped in brackets, with Kimlik
                // doubling any ']' so a name such as a]b becomes [a]]b].
                Db.Exec(c, null, "DROP TABLE dbo.[" + Kimlik(t) + "]");
                Log.Write("VERİTABANI: eski tablo silindi: " + t);
            }
        }

        using var c0 = Db.Open();
        // Case-insensitive set of which old tables exist; every later step asks Var instead of
        // querying the catalog again.
        var eskiTablolar = Db.Query<string>(c0, null,
            "SELECT name FROM sys.tables WHERE name IN ('Ayarlar','Stok','Cari','Belge','BelgeSatir','BelgeOdeme','KasaHareket',\r\n            'HediyeCeki','ZRaporu','IptalFis','Bekleyen')", r => Db.S(r, "name"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool Var(string ff) => eskiTablolar.Contains(ff);
        // Ayarlar, Belge or Stok must exist for the migration to run; a database holding only Cari
        // or KasaHareket, for example, returns here and those tables are left as they are.
        if (!eskiTablolar.Contains("Ayarlar") && !eskiTablolar.Contains("Belge") && !eskiTablolar.Contains("Stok")) return;

        Log.Write("VERİTABANI: eski OblaLin tabloları bulundu, Barpos yapısına aktarılıyor…");
        // The COL_LENGTH guards make these ALTERs repeatable, and running them before the
        // transaction means the later SELECTs that name Resim, Renk, OrionKod and Icerik never hit
        // a missing column.
        foreach (var t in new[]
        {
            "IF OBJECT_ID('dbo.Stok') IS NOT NULL AND COL_LENGTH('dbo.Stok','Resim') IS NULL ALTER TABLE dbo.Stok ADD Resim NVARCHAR(400) NULL",
            "IF OBJECT_ID('dbo.Stok') IS NOT NULL AND COL_LENGTH('dbo.Stok','Renk') IS NULL ALTER TABLE dbo.Stok ADD Renk NVARCHAR(9) NULL",
            "IF OBJECT_ID('dbo.Stok') IS NOT NULL AND COL_LENGTH('dbo.Stok','OrionKod') IS NULL ALTER TABLE dbo.Stok ADD OrionKod NVARCHAR(20) NULL",
            "IF OBJECT_ID('dbo.IptalFis') IS NOT NULL AND COL_LENGTH('dbo.IptalFis','Icerik') IS NULL ALTER TABLE dbo.IptalFis ADD Icerik NVARCHAR(MAX) NULL",
        })
            Db.Exec(c0, null, t);

        // Settings are copied only into an empty TBL_PM_AYAR, so existing settings are never
        // duplicated; keys longer than 50 characters are cut to their first 50.
        if (Var("Ayarlar") && Convert.ToInt32(Db.Scalar(c0, null, "SELECT COUNT(*) FROM TBL_PM_AYAR")) == 0)
            Db.Exec(c0, null, "INSERT INTO TBL_PM_AYAR(ANAHTAR,DEGER) SELECT LEFT(Anahtar,50), Deger FROM Ayarlar");
        // These loaded settings are passed both to BarposAyarlariniYaz and to every BelgeYaz call
        // below.
        var old = LoadSettings();
        // Settings are normalized and written only when no user exists yet, which keeps a database
        // that already has users from being overwritten.
        if (Convert.ToInt32(Db.Scalar(c0, null, "SELECT COUNT(*) FROM TBL_USER_MAIN")) == 0)
        {
            old.Normalize();
            BarposAyarlariniYaz(old);
        }

        // Everything from here to Commit shares this transaction, including the final drops of the
        // old tables.
        using var tx = c0.BeginTransaction();
        try
        {
            var c = c0;
            // ---------- Ürünler: OrionKod varsa sayıya çevrilip PLUNO'ya dönüşür ----------
            if (Var("Stok") && Convert.ToInt32(Db.Scalar(c, tx, "SELECT COUNT(*) FROM TBL_STOK_MAIN")) == 0)
            {
                // Numeric OrionKod values of at most 9 digits are kept as the PLUNO. All other
                // rows continue after the highest such code, numbered in Id order. Example: codes
                // '12', '7', 'ABC' and NULL give 12 and 7, then 13 and 14 for the last two. Unit
                // 'KG' marks the product as weighed ('E'), and VAT falls back to 20 when the
                // department has no TBL_DEPARTMAN row.
                Exec(c, tx, @"INSERT INTO TBL_STOK_MAIN(PLUNO,BARKOD,STOKADI,DEPARTMAN,KDV,BIRIM,FIYAT,FIYAT2,FIYAT3,TARTILI,CREATEDATE,CREATEUSERCODE,
                        REYONADI,DOVIZKODU,ALISDEPARTMAN,ALISKDV,STOKKODU,TEVKIFATORANI,OTVORANI,ALISFIYAT,ISINDIRIM,MIKTARLISATISYAPILAMAZ,ISYEMEKKARTLISATIS)
                    SELECT CASE WHEN ISNULL(OrionKod,'')<>'' AND OrionKod NOT LIKE '%[^0-9]%' AND LEN(OrionKod)<=9 THEN CAST(OrionKod AS INT)
                            ELSE ISNULL((SELECT MAX(CAST(OrionKod AS INT)) FROM Stok WHERE ISNULL(OrionKod,'')<>'' AND OrionKod NOT LIKE '%[^0-9]%' AND LEN(OrionKod)<=9),0)
                                 + ROW_NUMBER() OVER (PARTITION BY CASE WHEN ISNULL(OrionKod,'')<>'' AND OrionKod NOT LIKE '%[^0-9]%' AND LEN(OrionKod)<=9 THEN 0 ELSE 1 END ORDER BY s.Id) END,
                        LEFT(ISNULL(Barkod,''),20), LEFT(Ad,50), DepartmanNo, ISNULL(d.KDV,20), CASE WHEN Birim='KG' THEN 'KG' ELSE 'ADET' END,
                        Fiyat1, Fiyat2, Fiyat3, CASE WHEN Birim='KG' THEN 'E' ELSE 'H' END, GETDATE(), 'OblaLin',
                        '', 'TL', DepartmanNo, ISNULL(d.KDV,20), ISNULL(OrionKod,''), 0, 0, 0, 1, 0, 0
                    FROM Stok s LEFT JOIN TBL_DEPARTMAN d ON d.DEPARTMAN=s.DepartmanNo ORDER BY s.Id");
                // OblaLin'a özel alanlar (grup, sıra, miktar, resim, renk)
                Exec(c, tx, @"INSERT INTO TBL_PM_STOK(BARKOD,GRUP,SIRA,MIKTAR,RESIM,RENK)
                    SELECT LEFT(Barkod,20), MAX(Grup), MAX(Sira), MAX(Miktar), MAX(Resim), MAX(Renk) FROM Stok
                    WHERE ISNULL(Barkod,'')<>'' AND (Grup IS NOT NULL OR Sira IS NOT NULL OR Miktar IS NOT NULL OR Resim IS NOT NULL OR Renk IS NOT NULL)
                    GROUP BY LEFT(Barkod,20)");
            }

            // ---------- Müşteriler ----------
            var carilIn = new Dictionary<int, int>(); // ESKI Cari.Id → TBL_CARI_MAIN.ID
            // Customers are copied only into an empty TBL_CARI_MAIN; otherwise only the Id mapping
            // below is built.
            if (Var("Cari") && Convert.ToInt32(Db.Scalar(c, tx, "SELECT COUNT(*) FROM TBL_CARI_MAIN")) == 0)
            {
                // Old rows whose codes share the same first 20 characters collapse into one
                // customer, the one with the lowest Id, whose old Id becomes CARINO.
                Exec(c, tx, @"INSERT INTO TBL_CARI_MAIN(CARINO,CARIKODU,CARIADI,ADRES,VERGIDAIRESI,VERGINO,INDIRIM,GRUP,CREATEDATE,CREATEUSERCODE,FIYATTIPNO,ISEFATURA,EMAIL,TELEFON,CARITIPI,ISVERESIYE)
                    SELECT Id, LEFT(Kod,20), LEFT(Ad,50), '', '', LEFT(ISNULL(VergiNo,''),20), 0, 'GENEL', GETDATE(), 'OblaLin', 1, 0, '', LEFT(ISNULL(Telefon,''),20), 'T', 1
                    FROM Cari x WHERE Id = (SELECT MIN(Id) FROM Cari y WHERE LEFT(y.Kod,20)=LEFT(x.Kod,20))");
                // Balances and points are summed per 20-character code, so merged duplicates keep
                // their combined totals; rows where both values are zero are skipped.
                Exec(c, tx, "INSERT INTO TBL_PM_CARI(CARIKODU,BAKIYE,PUAN) SELECT LEFT(Kod,20), SUM(Bakiye), SUM(Puan) FROM Cari WHERE Bakiye<>0 OR Puan<>0 GROUP BY LEFT(Kod,20)");
            }
            // The mapping joins on the truncated code, so it also links old customers to rows
            // already in TBL_CARI_MAIN. Several old Ids can point to one new ID, and when a code
            // matches more than one new row, the last one read wins.
            if (Var("Cari"))
                foreach (var (id, yid) in Db.Query<(int, int)>(c, tx,
                    "SELECT x.Id, m.ID AS YID FROM Cari x JOIN TBL_CARI_MAIN m ON m.CARIKODU=LEFT(x.Kod,20)",
                    r => (Db.I(r, "Id"), Db.I(r, "YID"))))
                    carilIn[id] = yid;

            // ---------- Belgeler → Fişler ----------
            if (Var("Belge") && Var("BelgeSatir") && Var("BelgeOdeme"))
            {
                // All old documents are loaded into memory in Id order before any are written.
                var belgeler = Db.Query<(long Id, string KasaNo, int BelgeNo, string Tip, DateTime Tarih, string Kasiyer, int? CariId, string CariAd, string CariVn, string Pl, int? ZNo, string OkcFisNo, bool Iptal)>(c, tx,
                    "SELECT * FROM Belge ORDER BY Id", r => (Db.L(r, "Id"), Db.S(r, "KasaNo"), Db.I(r, "BelgeNo"), Db.S(r, "Tip"), Db.T(r, "Tarih"), Db.S(r, "Kasiyer"), Db.NI(r, "CariId"), Db.S(r, "CariAd"), Db.S(r, "CariVergiNo"), Db.S(r, "Plasiyer"), Db.NI(r, "ZNo"), Db.S(r, "OkcFisNo"), Db.B(r, "Iptal")));
                // Lines are grouped by document through ToLookup, so a document with no lines gets
                // an empty list rather than a missing key. Amt is read only for kind "A" rows and
                // is 0 for all others.
                var satirlar = Db.Query<(long BelgeId, Entry E)>(c, tx,
                    "SELECT * FROM BelgeSatir ORDER BY BelgeId, Sira",
                    r => (Db.L(r, "BelgeId"),
                        new Entry
                        {
                            K = Db.S(r, "Tur"), Pid = Db.I(r, "StokId"), Name = Db.S(r, "Ad"), Code = Db.S(r, "Barkod"),
                            Unit = Db.S(r, "Birim"), Dept = Db.I(r, "DepartmanNo"), Vat = D(r, "Kdv"), Price = D(r, "Fiyat"),
                            Qty = D(r, "Miktar"), Lbl = Db.S(r, "Aciklama"), Sub = Db.B(r, "AraToplam"),
                            Pl = Db.S(r, "Plasiyer"), X = Db.B(r, "Iptal"), Amt = Db.S(r, "Tur") == "A" ? D(r, "Tutar") : 0
                        })).ToLookup(x => x.BelgeId, x => x.E);
                // Payments are grouped the same way, keeping their original Id order within each
                // document.
                var odemeler = Db.Query<(long BelgeId, Payment P)>(c, tx, "SELECT * FROM BelgeOdeme ORDER BY Id",
                    r => (Db.L(r, "BelgeId"), new Payment { Type = Db.S(r, "Tur"), Label = Db.S(r, "Ad"), Amount = D(r, "Tutar"), Ref = Db.S(r, "Ref"), Bank = Db.I(r, "Banka") })).ToLookup(x => x.BelgeId, x => x.P);
                // plu'su olmayan ürün satırları barkodla eşlenir
                var plu = Db.Query<(string B, int P)>(c, tx, "SELECT BARKOD, PLUNO FROM TBL_STOK_MAIN", r => (Db.S(r, "BARKOD"), Db.I(r, "PLUNO")))
                           .GroupBy(x => x.B).ToDictionary(g => g.Key, g => g.First().P);

                // Each old document is rebuilt as a Receipt and written through BelgeYaz, carrying
                // over its cash register, number, date, Z number and cancelled flag.
                foreach (var b in belgeler)
                {
                    // CustId stays null when the document has no customer or when its old customer
                    // Id has no mapping.
                    var fis = new Receipt
                    {
                        Type = b.Tip, Ts = b.Tarih, Cashier = b.Kasiyer,
                        CustId = b.CariId != null && carilIn.TryGetValue(b.CariId.Value, out var yid) ? yid : null,
                        CustName = b.CariAd, CustTaxNo = b.CariVn, Pl = b.Pl,
                        Entries = satirlar[b.Id].ToList(), Payments = odemeler[b.Id].ToList()
                    };
                    // Product lines with no PLU take one from the migrated products by their
                    // barcode cut to 20 characters. Only positive PLUs are used, zero-padded to
                    // six digits, so 42 becomes "000042". Barcodes listed more than once use the
                    // first row the query returned.
                    foreach (var e in fis.Entries.Where(e => e.K == "I" && string.IsNullOrEmpty(e.Plu)))
                        if (plu.TryGetValue(Kes(e.Code, 20), out var p) && p > 0) e.Plu = p.ToString("D6");
                    BelgeYaz(c, tx, fis, old, K(b.KasaNo), b.BelgeNo, b.Tarih, KasiyerOf(b.Kasiyer), b.OkcFisNo, b.ZNo, b.Iptal);
                }
                Log.Write($"VERİTABANI: {belgeler.Count} belge aktarıldı.");
            }

            // ---------- Çekmece hareketi, iptal fişi, z raporu, hediye çeki, bekleyen ----------
            if (Var("KasaHareket"))
                foreach (var (kasaNo, h) in Db.Query<(string KasaNo, CashMove H)>(c, tx, "SELECT * FROM KasaHareket ORDER BY Id",
                    r => (Db.S(r, "KasaNo"), new CashMove
                    {
                        Ts = Db.T(r, "Tarih"), Type = Db.S(r, "Tur"), Amount = D(r, "Tutar"), Card = D(r, "Kart"),
                        PayLabel = Db.S(r, "OdemeAd"), Note = Db.S(r, "Aciklama"), Cashier = Db.S(r, "Kasiyer"), Z = Db.NI(r, "ZNo")
                    })))
                    HareketYaz(c, tx, K(kasaNo), h, h.Ts, h.Z);

            if (Var("IptalFis"))
            {
                // Icerik is read only when the column check reports that it exists.
                bool icerik = Db.Scalar(c, tx, "SELECT COL_LENGTH('dbo.IptalFis','Icerik')") != null;
                foreach (var (kasaNo, tr, top, kasiyer, aciklama, z, json) in Db.Query<(string, DateTime, decimal, string, string, int?, string)>(c, tx,
                    "SELECT * FROM IptalFis ORDER BY Id",
                    r => (Db.S(r, "KasaNo"), Db.T(r, "Tarih"), D(r, "Toplam"), Db.S(r, "Kasiyer"), Db.S(r, "Aciklama"), Db.NI(r, "ZNo"),
                        icerik && r["Icerik"] is not DBNull ? Db.S(r, "Icerik") : null)))
                {
                    // Void rows whose note has the form "Belge … iptal" are skipped because the
                    // cancelled document was already written through BelgeYaz above.
                    if (aciklama.StartsWith("Belge ") && aciklama.EndsWith(" iptal")) continue; // belgeyle birlikte taşındı
                    Receipt fis = null;
                    // JSON that fails to parse is logged and leaves fis null, so the void is still
                    // written, with its total but no lines.
                    if (json != null) try { fis = J.D<Receipt>(json); } catch (Exception ex) { Log.Sessiz(ex, "EskiVeriyiTasi", "D:\\a\\KASA\\KASA\\Data\\Repo.cs", 1452); }
                    var ts = tr; var kasa = K(kasaNo); var kas = KasiyerOf(kasiyer);
                    // Reads the highest existing SATIS/IPTAL number for this register, 0 when none
                    // exists, and that value is what FisMainYaz and EkFisYaz receive.
                    var bno = Convert.ToInt32(Db.Scalar(c, tx, "SELECT ISNULL(MAX(BELGENO),0) FROM TBL_PM_FIS WHERE KASANO=@k AND TUR IN ('SATIS','IPTAL')", ("@k", kasa)));
                    // ts is passed by reference, so FisMainYaz may change the timestamp used for
                    // this row.
                    var id = FisMainYaz(c, tx, kasa, Fmt.No6(bno), ref ts, TipIptal, fis, top, 0, 0, kas, 0, 0, "", aciklama);
                    decimal kdv = 0;
                    // Detail and VAT rows are written only when the parsed content has entries;
                    // otherwise the VAT passed on stays 0.
                    if (fis != null && fis.Entries.Count > 0) { DetayYaz(c, tx, "TBL_FIS_DETAY", id, fis, kas, false); var cr = fis.Calc(); kdv = cr.Vat; KdvYaz(c, tx, id, fis, cr); }
                    EkFisYaz(c, tx, id, kasa, bno, "SEPET", z, kdv, 1, fis == null ? null : J.S(fis));
                }
            }

            // A register number made only of digits is cast to int and anything else becomes 1:
            // '03' gives 3, 'A1' and '' give 1.
            if (Var("ZRaporu"))
                Exec(c, tx, @"INSERT INTO TBL_PM_ZRAPOR(KASANO,ZNO,TARIH,METIN) SELECT CASE WHEN KasaNo NOT LIKE '%[^0-9]%' AND KasaNo<>'' THEN CAST(KasaNo AS INT) ELSE 1 END, ZNo, Tarih, Metin FROM ZRaporu ORDER BY Id");
            if (Var("HediyeCeki"))
            {
                // Both inserts run in one batch, writing each certificate's header under register
                // '1' and its remaining amount under the same 20-character code.
                Exec(c, tx, "INSERT INTO TBL_HEDIYE_CEK(KASANO,CEKNO,CARIADI,TUTAR,TARIH,KASIYERADI) SELECT '1', LEFT(Kod,20), '', Tutar, Tarih, '' FROM HediyeCeki;\r\n                    INSERT INTO TBL_PM_HEDIYE(CEKNO,KALAN) SELECT LEFT(Kod,20), Kalan FROM HediyeCeki");
            }
            // Held sales use the same register-number rule as the Z reports.
            if (Var("Bekleyen"))
                Exec(c, tx, "INSERT INTO TBL_PM_BEKLEYEN(KASANO,SLOT,VERI) SELECT CASE WHEN KasaNo NOT LIKE '%[^0-9]%' AND KasaNo<>'' THEN CAST(KasaNo AS INT) ELSE 1 END, Slot, Veri FROM Bekleyen");

            // eski tablolar bırakılmadan önce onlara bağlı FK'ler kaldırılıyor
            foreach (var (fk, tb) in Db.Query<(string FK, string TB)>(c, tx,
                "SELECT f.name FK, OBJECT_NAME(f.parent_object_id) TB FROM sys.foreign_keys f\r\n" +
                "                    WHERE OBJECT_NAME(f.referenced_object_id) IN ('Belge','Stok','Cari') AND OBJECT_NAME(f.parent_object_id) NOT LIKE 'TBL[_]%'",
                r => (Db.S(r, "FK"), Db.S(r, "TB"))))
                Exec(c, tx, $"ALTER TABLE dbo.[{Kimlik(tb)}] DROP CONSTRAINT [{Kimlik(fk)}]");
            // eski tablolar
            foreach (var t in new[] { "BelgeSatir", "BelgeOdeme", "Belge", "Ayarlar", "Stok", "Cari", "KasaHareket", "HediyeCeki", "ZRaporu", "IptalFis", "Bekleyen" })
                if (Var(t)) Exec(c, tx, "DROP TABLE dbo.[" + t + "]");

            // Commit comes only after the old tables are dropped, so the copied data and the drops
            // succeed or fail together.
            tx.Commit();
            Log.Write("VERİTABANI: aktarım tamamlandı; eski tablolar silindi.");
        }
        catch (Exception ex)
        {
            // Rollback undoes the copies and the drops alike; changes made before BeginTransaction
            // (column additions, settings) are not undone.
            tx.Rollback();
            Log.Write("VERİTABANI AKTARIMI BAŞARISIZ (eski tablolar olduğu gibi duruyor): " + ex);
            // The original exception is kept as the inner exception, so callers see both the
            // summary message and the real cause.
            throw new Exception("Eski OblaLin verileri Barpos yapısına aktarılamadı: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Escapes a name for use inside [ ] by doubling each ']'; null is treated as an empty name.
    /// </summary>
    private static string Kimlik(string ad) => (ad ?? "").Replace("]", "]]");

    /// <summary>
    /// The command joins the given transaction; inside the migration it must be the transaction
    /// that is open on c.
    /// </summary>
    private static void Exec(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction tx, string sql)
    {
        // The 900-second timeout gives the large INSERT … SELECT statements up to fifteen minutes
        // each.
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, c, tx) { CommandTimeout = 900 };
        cmd.ExecuteNonQuery();
    }

    private sealed partial class Ham
    {
        public int Id, Kasa, Tip;
        public DateTime Ts;
        public decimal Tutar, Ind, Art, ParaUstu;
        public int? No, Z, Isaret;
        public string Tur, Icerik;
        public decimal? Kdv;
        public bool Ek;
    }

    /// <summary>
    /// Creates a Product whose three price slots all hold the same price. Example: P("Çay", "123",
    /// 10m, 1) gives prices {10, 10, 10}, unit "ADET", an empty group and no slot.
    /// </summary>
    internal static Product P(string name, string code, decimal price, int dept, string unit = "ADET", string group = "", int? slot = null)
        => new() { Name = name, Code = code, Prices = new[] { price, price, price }, Dept = dept, Unit = unit, Group = group, Slot = slot };

    private static readonly Dictionary<int, string> cariKodCache = new();

}
