/*
 * Reads and writes the register's records in SQL Server. Kur rebuilds receipts in batches from
 * detail lines, payment rows and header-level discounts. Cash movements and basket cancellations
 * each write a TBL_FIS_MAIN row plus a TBL_PM_FIS row with a null ZNO inside one transaction.
 * OpenMoves and OpenCancels read those open rows back, and CloseZ stamps them all with the new Z
 * number. The rest manages gift vouchers, Z log lookups and the dining-room tables.
 */
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;

namespace OblaLin;

public static partial class Repo
{
    /// <summary>Belge satırları + ödemeleri + indirim/artırım — toplu sorgu.</summary>
    private static Dictionary<int, Receipt> Kur(SqlConnection c, List<Ham> hams)
    {
        // Each receipt starts with only the cashier, and the map is keyed by header Id, so
        // ToDictionary throws if the same Id appears twice in hams.
        var map = hams.ToDictionary(h => h.Id, h => new Receipt { Cashier = h.Kasiyer });
        // Chunk(500) caps each IN list at 500 ids. For example, 1200 headers run as batches of
        // 500, 500 and 200, each with one detail query and one payment query.
        foreach (var grup in hams.Select(h => h.Id).Chunk(500))
        {
            // The ids are ints, so the concatenated list holds only digits and commas.
            string id = string.Join(",", grup);
            // OUTER APPLY keeps detail lines whose barcode has no stock row. The ORDER BY puts
            // each receipt's lines in SATIRNO order, so a cancellation line is processed after the
            // sales lines it can cancel. A PLU of 42 becomes "000042", and zero gives an empty
            // string; any unit other than KG becomes ADET.
            foreach (var (fisId, tip, e, ind, art) in Db.Query(c, null, @"SELECT d.FISID, d.SATIRNO, d.TIP, d.PLUNO, d.BARKOD, d.STOKADI, d.KDV, d.DEPARTMAN, d.MIKTAR, d.BIRIM, d.FIYAT, d.TUTAR,
                    d.INDTUTAR, d.ARTTUTAR, d.PLASIYERADI, s.ID AS STOKID
                FROM TBL_FIS_DETAY d OUTER APPLY (SELECT TOP 1 ID FROM TBL_STOK_MAIN WHERE BARKOD=d.BARKOD) s
                WHERE d.FISID IN (" + id + ") ORDER BY d.FISID, d.SATIRNO, d.ID",
                    r => (Db.I(r, "FISID"), Db.S(r, "TIP"),
                          new Entry
                          {
                              K = "I", Pid = Db.I(r, "STOKID"),
                              Plu = Db.I(r, "PLUNO") > 0 ? Db.I(r, "PLUNO").ToString("D6") : "",
                              Name = Db.S(r, "STOKADI"), Code = Db.S(r, "BARKOD"),
                              Unit = Db.S(r, "BIRIM").Trim().ToUpperInvariant() == "KG" ? "KG" : "ADET",
                              Dept = Db.I(r, "DEPARTMAN"), Vat = D(r, "KDV"), Price = D(r, "FIYAT"),
                              Qty = D(r, "MIKTAR"), Pl = Db.S(r, "PLASIYERADI")
                          }, D(r, "INDTUTAR"), D(r, "ARTTUTAR"))))
            {
                // Every FISID returned belongs to the current batch, so the key is always present.
                var rc = map[fisId];
                // Tracing the matching below: a sale of 3 followed by a cancellation of -3 matches
                // on Math.Abs. A cancellation of 2 against a sale of 3 falls back to the last live
                // line with the same barcode.
                if (tip == "IPT")
                {
                    // İptal satırı: önce aynı miktarlı satış satırı, yoksa aynı barkodlu satır iptal edilir.
                    // Bulunamazsa satır negatif miktarla, iptalli olarak eklenir
                    var onceki = rc.Entries.LastOrDefault(x => x is { K: "I", X: false } && x.Code == e.Code && x.Qty == Math.Abs(e.Qty))
                              ?? rc.Entries.LastOrDefault(x => x is { K: "I", X: false } && x.Code == e.Code);
                    // When a match is found, the cancellation line itself is skipped, together
                    // with any line discount or surcharge it carries.
                    if (onceki != null) { onceki.X = true; continue; }
                    e.Qty = -e.Qty; e.X = true;
                }
                rc.Entries.Add(e);
                // A line discount or surcharge is appended right after its item as an amount entry
                // without Sub, which separates it from the receipt-level ones added later.
                if (ind != 0m) rc.Entries.Add(new Entry { K = "A", Amt = ind, Lbl = "İNDİRİM" });
                if (art != 0m) rc.Entries.Add(new Entry { K = "A", Amt = art, Lbl = "ARTTIRIM" });
            }
            // Payments are ordered by ID so they appear in insertion order. The lambda returns a
            // dummy 0 because only its side effect on the map matters.
            Db.Query(c, null, "SELECT FISID, KREDINO, KREDITIPI, TUTAR FROM TBL_FIS_ODEME WHERE FISID IN (" + id + ") ORDER BY ID",
                r =>
                {
                    int kod = Db.I(r, "KREDINO");
                    // The amount is stored unsigned, and the label comes from KREDITIPI unless the
                    // code turns out to be cash.
                    var o = new Payment { Amount = Math.Abs(D(r, "TUTAR")), Label = Db.S(r, "KREDITIPI") };
                    // The checks run in order and the first match wins. Any code that matches none
                    // of the named types is treated as a bank card with Bank = code - 1. For
                    // example, code 3 gives Bank 2, and the KREDINO 1 written by HareketYaz reads
                    // back as Bank 0 unless a named type uses 1.
                    if (kod == KrediNakit) { o.Type = "NAKIT"; o.Label = "NAKİT"; }
                    else if (kod == KrediKodu("VERESIYE", -1)) o.Type = "VERESIYE";
                    else if (kod == KrediKodu("YEMEK", -1)) o.Type = "YEMEK";
                    else if (kod == KrediKodu("HEDIYE", -1)) o.Type = "HEDIYE";
                    else if (kod == KrediKodu("PUAN", -1)) o.Type = "PUAN";
                    else if (kod == KrediKodu("HAVALE", -1)) o.Type = "HAVALE";
                    else { o.Type = "BANK"; o.Bank = kod - 1; } // kart_kod = banka + 1
                    map[Db.I(r, "FISID")].Payments.Add(o);
                    return 0;
                });
        }
        // Receipt-level discounts and surcharges come from the header rows and are appended with
        // Sub = true after all lines and payments.
        foreach (var h in hams)
        {
            var rc = map[h.Id];
            if (h.Ind != 0m) rc.Entries.Add(new Entry { K = "A", Amt = h.Ind, Sub = true, Lbl = "İNDİRİM" });
            if (h.Art != 0m) rc.Entries.Add(new Entry { K = "A", Amt = h.Art, Sub = true, Lbl = "ARTTIRIM" });
        }
        return map;
    }

    /// <summary>Z'ye girmemiş belgeler.</summary>
    public static List<Doc> OpenDocs(string kasa) => Docs(kasa, null, null, 100000, false, true);

    /// <summary>
    /// With allKasa set, null is passed instead of the register.
    /// </summary>
    public static List<Doc> DocsBetween(string kasa, DateTime from, DateTime to, bool allKasa = false) =>
        Docs(allKasa ? null : kasa, from, to, 100000, false, false);

    /// <summary>
    /// Asks Docs for at most one document and returns null when none exists.
    /// </summary>
    public static Doc? LastDoc(string kasa) => Docs(kasa, null, null, 1, false, false).FirstOrDefault();

    // ---------- Kasa hareketi (para alma/verme, ödeme, tahsilat) ----------

    private static int HareketTipi(string tur) => Fmt.Up(tur ?? "") switch
    {
        _ when Fmt.Up(tur ?? "").Contains("ÇIKIŞ") => TipKasaCikis,
        _ when Fmt.Up(tur ?? "").Contains("TAHSİLAT") => TipTahsilat,
        "ÖDEME" => TipOdeme,
        _ => TipKasaGiris // para alma / normal nakit hareketi
    };

    /// <summary>
    /// Writes one cash movement on the caller's connection and transaction, so a failure inside can
    /// be rolled back by the caller.
    /// </summary>
    private static void HareketYaz(SqlConnection c, SqlTransaction? tx, int kasa, CashMove m, DateTime ts, int? zno)
    {
        // The type is chosen in order. Text containing "ÇIKIŞ" is checked before "TAHSİLAT", only
        // an exact "ÖDEME" maps to payment, and anything else, empty included, counts as cash in.
        int tip = HareketTipi(m.Type);
        // The document number is the count of existing main rows for this register and type, plus
        // one. With 4 such rows, the new movement gets 5.
        int belge = Convert.ToInt32(Db.Scalar(c, tx, "SELECT COUNT(*)+1 FROM TBL_FIS_MAIN WHERE KASANO=@k AND TIP=@t",
            ("@k", kasa), ("@t", tip)));
        var kv = KasiyerOf(m.Cashier);
        // The main row's total is the unsigned sum of both parts; for example, 100 cash and -50
        // card give 150.
        decimal top = Math.Abs(m.Amount) + Math.Abs(m.Card);
        int fisId = FisMainYaz(c, tx, kasa, Fmt.No6(belge), ref ts, tip, null, top, 0m, 0m, kv, 0m, 0m, "",
            Kes(string.IsNullOrWhiteSpace(m.Note) ? m.Type : m.Note, 4000));
        // A cash row (KREDINO 0) and a card row (KREDINO 1) are written only for nonzero parts, so
        // a pure cash movement has no card row.
        if (m.Amount != 0m)
            Db.Exec(c, tx, "INSERT INTO TBL_FIS_ODEME(FISID,KREDINO,KREDITIPI,TUTAR,DOVIZKODU,DOVIZKURU,DOVIZTUTARI,ISTICKET) VALUES(@f,0,'NAKİT',@t,'TL',1,@t,0)",
                ("@f", fisId), ("@t", F(Math.Abs(m.Amount))));
        if (m.Card != 0m)
            Db.Exec(c, tx, "INSERT INTO TBL_FIS_ODEME(FISID,KREDINO,KREDITIPI,TUTAR,DOVIZKODU,DOVIZKURU,DOVIZTUTARI,ISTICKET) VALUES(@f,1,@a,@t,'TL',1,@t,0)",
                ("@f", fisId), ("@a", Kes(string.IsNullOrWhiteSpace(m.PayLabel) ? "KREDİ KARTI" : m.PayLabel, 50)), ("@t", F(Math.Abs(m.Card))));
        // FisMainYaz takes ts by ref, so the timestamp is copied onto the movement before it is
        // serialized into the TBL_PM_FIS row.
        m.Ts = ts;
        EkFisYaz(c, tx, fisId, kasa, belge, "HAREKET", zno, 0m, 1, J.S(m));
    }

    /// <summary>
    /// Any exception rolls back every row of the movement and is rethrown. Passing a null ZNO
    /// leaves the movement open until CloseZ.
    /// </summary>
    public static void AddMove(string kasa, CashMove m)
    {
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try { HareketYaz(c, tx, K(kasa), m, DateTime.Now, null); tx.Commit(); }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Z'ye girmemiş para alma/verme hareketleri.</summary>
    public static List<CashMove> OpenMoves(string kasa) => Db.Query(
        "SELECT e.FISID, e.ZNO, e.ICERIK, m.TARIH FROM TBL_PM_FIS e JOIN TBL_FIS_MAIN m ON m.ID=e.FISID WHERE e.KASANO=@k AND e.TUR='HAREKET' AND e.ZNO IS NULL ORDER BY e.FISID",
        r =>
        {
            CashMove m;
            // Null or unreadable JSON falls back to an empty CashMove, so one bad row does not
            // fail the whole list. Id, Z and Ts are then always taken from the columns.
            try { m = J.D<CashMove>(Db.S(r, "ICERIK")) ?? new CashMove(); }
            catch { m = new CashMove(); }
            m.Id = Db.I(r, "FISID"); m.Z = Db.NI(r, "ZNO"); m.Ts = Db.T(r, "TARIH"); return m;
        },
        ("@k", K(kasa)));

    public static void AddCancel(string kasa, decimal total, string cashier, string note, Receipt? rc = null)
    {
        int kasa2 = K(kasa);
        var kv = KasiyerOf(cashier);
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try
        {
            // This takes the highest BELGENO among sales and cancellations without adding one, so
            // the cancellation carries the number of the last such document. If the last is 17,
            // this is 17 too.
            int belge = Convert.ToInt32(Db.Scalar(c, tx,
                "SELECT ISNULL(MAX(BELGENO),0) FROM TBL_PM_FIS WHERE KASANO=@k AND TUR IN ('SATIS','IPTAL')", ("@k", kasa2)));
            var ts = DateTime.Now;
            int fisId = FisMainYaz(c, tx, kasa2, Fmt.No6(belge), ref ts, TipIptal, rc, total, 0m, 0m, kv, 0m, 0m, "", Kes(note, 4000));
            decimal kdv = 0m;
            // Detail, VAT and log rows are written only for a non-empty basket. The log gets an
            // empty payment list. Otherwise the VAT stays 0 and only the main and SEPET rows
            // exist.
            if (rc is not null && rc.Entries.Count > 0)
            {
                DetayYaz(c, tx, "TBL_FIS_DETAY", fisId, rc, kv, false);
                var r = rc.Calc();
                kdv = r.Vat;
                KdvYaz(c, tx, fisId, rc, r);
                LogYaz(c, tx, fisId, rc, r, new List<(Payment, decimal)>(), 0m, false);
            }
            // A null basket is stored as null content, and SepetIptalleri skips such rows.
            EkFisYaz(c, tx, fisId, kasa2, belge, "SEPET", null, kdv, 1, rc is null ? null : J.S(rc));
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Verilen aralıkta (Z'ye girmiş olanlar dahil) iptal edilmiş sepetler (liste öğesi, Cancelled).</summary>
    public static List<Doc> SepetIptalleri(string kasa, DateTime a, DateTime b) => Db.Query(
        @"SELECT m.ID, m.TARIH, m.TUTAR, m.KASIYERADI, e.ICERIK FROM TBL_PM_FIS e JOIN TBL_FIS_MAIN m ON m.ID=e.FISID
                WHERE e.KASANO=@k AND e.TUR='SEPET' AND e.ICERIK IS NOT NULL AND m.TARIH>=@a AND m.TARIH<@b ORDER BY m.TARIH",
        r =>
        {
            Receipt sepet;
            // A corrupt basket JSON yields an empty receipt instead of an exception.
            try { sepet = J.D<Receipt>(Db.S(r, "ICERIK")) ?? new Receipt(); }
            catch { sepet = new Receipt(); }
            // Id and No are fixed at 0 and Sign at 1, and Cancelled is set on every item.
            return new Doc { Id = 0, No = 0, Kasa = kasa, Ts = Db.T(r, "TARIH"), Cashier = Db.S(r, "KASIYERADI"), Total = D(r, "TUTAR"), Sign = 1,
                             Cancelled = true, Rc = sepet };
        },
        ("@k", K(kasa)), ("@a", a), ("@b", b));

    /// <summary>
    /// IPTAL rows get a note built from their document number, while SEPET rows show the stored
    /// description.
    /// </summary>
    public static List<CancelRec> OpenCancels(string kasa) => Db.Query(
        @"SELECT m.TARIH, m.TUTAR, m.KASIYERADI, m.ACIKLAMA, e.TUR, e.BELGENO FROM TBL_PM_FIS e JOIN TBL_FIS_MAIN m ON m.ID=e.FISID
                WHERE e.KASANO=@k AND e.TUR IN ('SEPET','IPTAL') AND e.ZNO IS NULL ORDER BY m.TARIH",
        r => new CancelRec { Ts = Db.T(r, "TARIH"), Total = D(r, "TUTAR"), Cashier = Db.S(r, "KASIYERADI"),
                             Note = Db.S(r, "TUR") == "IPTAL" ? "Belge " + Fmt.No6(Db.I(r, "BELGENO")) + " iptal" : Db.S(r, "ACIKLAMA") },
        ("@k", K(kasa)));

    private static Gift MapGift(SqlDataReader r) => new()
    {
        Code = Db.S(r, "CEKNO"), Amount = D(r, "TUTAR"), Balance = D(r, "KALAN"), Ts = Db.T(r, "TARIH")
    };

    /// <summary>
    /// A voucher with no balance row reports its face amount as the balance.
    /// </summary>
    public static Gift? FindGift(string code) => Db.Query(
        "SELECT h.CEKNO, h.TUTAR, h.TARIH, ISNULL(e.KALAN, h.TUTAR) AS KALAN FROM TBL_HEDIYE_CEK h LEFT JOIN TBL_PM_HEDIYE e ON e.CEKNO=h.CEKNO WHERE h.CEKNO=@k",
        MapGift, ("@k", Kes(code, 20))).FirstOrDefault();

    /// <summary>Kalan Çek Takibi için hediye çekleri (en yeni 1000 çek).</summary>
    public static List<Gift> Gifts() => Db.Query(
        "SELECT TOP 1000 * FROM (SELECT h.CEKNO, h.TUTAR, h.TARIH, ISNULL(e.KALAN, h.TUTAR) AS KALAN FROM TBL_HEDIYE_CEK h LEFT JOIN TBL_PM_HEDIYE e ON e.CEKNO=h.CEKNO) x ORDER BY TARIH DESC",
        MapGift);

    public static string CreateGift(decimal amount, string kasa = "1", string cashier = "")
    {
        string f;
        // The range 1000000000 plus (value mod 8999999999) always gives 10 digits, from 1000000000
        // to 9999999998. New codes are drawn until FindGift finds no existing voucher.
        do { f = (1000000000L + (long)(BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)) % 8999999999UL)).ToString(); } while (FindGift(f) is not null);
        // Both inserts run in one command, and the balance starts equal to the face amount.
        Db.Exec("INSERT INTO TBL_HEDIYE_CEK(KASANO,CEKNO,CARIADI,TUTAR,TARIH,KASIYERADI) VALUES(@ks,@k,'',@t,@d,@ka);\r\n                  INSERT INTO TBL_PM_HEDIYE(CEKNO,KALAN) VALUES(@k,@t)",
            ("@ks", Kes(kasa, 10)), ("@k", f), ("@t", F(amount)), ("@d", DateTime.Now), ("@ka", Kes(cashier, 50)));
        return f;
    }

    public static int LastZ(string kasa)
    {
        // TBL_PM_ZRAPOR is filtered by register. The fallback query on TBL_XZ_LOG has no register
        // filter, and any FISNO that is not numeric counts as 0.
        int zno = Convert.ToInt32(Db.Scalar("SELECT ISNULL(MAX(ZNO),0) FROM TBL_PM_ZRAPOR WHERE KASANO=@k", ("@k", K(kasa))));
        if (zno > 0) return zno;
        // Kayıt yoksa TBL_XZ_LOG'daki Z kayıtlarının en büyük numarası
        var liste = Db.Query("SELECT FISNO FROM TBL_XZ_LOG WHERE TIP='Z'", r => int.TryParse(Db.S(r, "FISNO").Trim(), out int n) ? n : 0);
        return liste.Count > 0 ? liste.Max() : 0;
    }

    public static void CloseZ(string kasa, int zno, string text, string cashier = "")
    {
        int cn = K(kasa);
        var acik = OpenDocs(kasa);
        // The signed totals are taken before the transaction opens. A sale of 100 with Sign 1 and
        // a return of 30 with Sign -1 give 70, and the net written to KDVHRC is top minus vat.
        decimal top = acik.Sum(d => d.Total * d.Sign), vat = acik.Sum(d => d.Vat * d.Sign);
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try
        {
            var ts = DateTime.Now;
            // This stamps every open TBL_PM_FIS row of the register, including sales, movements
            // and cancellations, with the Z number. That removes them from the ZNO IS NULL queries
            // in OpenMoves and OpenCancels.
            Db.Exec(c, tx, "UPDATE TBL_PM_FIS SET ZNO=@z WHERE KASANO=@k AND ZNO IS NULL", ("@z", zno), ("@k", cn));
            Db.Exec(c, tx, "INSERT INTO TBL_PM_ZRAPOR(KASANO,ZNO,TARIH,METIN) VALUES(@k,@z,@t,@m)",
                ("@k", cn), ("@z", zno), ("@t", ts), ("@m", text));
            // Standart X/Z logu
            Db.Exec(c, tx, "INSERT INTO TBL_XZ_LOG(TIP,FISNO,TARIH,TOPLAM,TOPKDV,KDVHRC,ADET,KASIYERADI,CREATEDATE,POSKREDITOPLAMI) VALUES('Z',@n,@t,@tt,@kd,@kh,@ad,@ks,GETDATE(),0)",
                ("@n", Fmt.No6(zno)), ("@t", ts), ("@tt", F(top)), ("@kd", F(vat)), ("@kh", F(top - vat)), ("@ad", acik.Count), ("@ks", Kes(cashier, 50)));
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Belirtilen Z no'lu log kaydının özeti (Toplam, Kdv, Adet, Kasiyer).</summary>
    public static (DateTime Ts, decimal Total, decimal Vat, int Count, string Cashier)? ZLogOzet(int zno)
    {
        // All Z rows are read newest first, and the first whose parsed FISNO equals zno is
        // returned. Null numeric columns become 0, and null is returned if none match.
        foreach (var (fisNo, ts, top, kd, ad, ks) in Db.Query("SELECT FISNO, TARIH, TOPLAM, TOPKDV, ADET, KASIYERADI FROM TBL_XZ_LOG WHERE TIP='Z' ORDER BY TARIH DESC",
            r => (int.TryParse(Db.S(r, "FISNO").Trim(), out int n) ? n : 0, Db.T(r, "TARIH"), Convert.ToDecimal(r["TOPLAM"] is DBNull ? 0 : r["TOPLAM"]), Convert.ToDecimal(r["TOPKDV"] is DBNull ? 0 : r["TOPKDV"]), Convert.ToInt32(r["ADET"] is DBNull ? 0 : r["ADET"]), Db.S(r, "KASIYERADI").Trim())))
            if (fisNo == zno) return (ts, top, kd, ad, ks);
        return null;
    }

    /// <summary>
    /// Newest Z reports come first.
    /// </summary>
    public static List<ZRec> ZList(string kasa) => Db.Query(
        "SELECT ZNO, TARIH, METIN FROM TBL_PM_ZRAPOR WHERE KASANO=@k ORDER BY ZNO DESC",
        r => new ZRec { No = Db.I(r, "ZNO"), Ts = Db.T(r, "TARIH"), Text = Db.S(r, "METIN") }, ("@k", K(kasa)));

    // ----- Salon: masalar -----

    public static List<Masa> Masalar() => Db.Query(
        "SELECT ID, AD, BOLUM, SIRA, VERI, ACILIS, KILIT, KILITZAMAN, RENK, KX, KY FROM TBL_PM_MASA ORDER BY SIRA, ID", r =>
        {
            Receipt? ad = null;
            string veri = Db.S(r, "VERI");
            // A table with unreadable order JSON is still listed, with a null Adisyon, and the
            // error is logged.
            if (veri.Length > 0) try { ad = J.D<Receipt>(veri); } catch (Exception ex) { Log.Sessiz(ex); }
            // A lock counts only while it is under 15 minutes old. A table locked at 10:00 reads
            // as unlocked at 10:16, and Kilit is then returned empty.
            bool kilitli = Db.S(r, "KILIT").Length > 0 && Db.T(r, "KILITZAMAN") > DateTime.Now.AddMinutes(-15);
            return new Masa
            {
                Id = Db.I(r, "ID"), Ad = Db.S(r, "AD"), Bolum = Db.S(r, "BOLUM"), Sira = Db.I(r, "SIRA"), Adisyon = ad,
                Acilis = r["ACILIS"] is DBNull ? null : Convert.ToDateTime(r["ACILIS"]),
                Kilit = kilitli ? Db.S(r, "KILIT") : "", Renk = Db.S(r, "RENK"),
                KX = r["KX"] is DBNull ? null : Convert.ToInt32(r["KX"]),
                KY = r["KY"] is DBNull ? null : Convert.ToInt32(r["KY"])
            };
        });

    /// <summary>
    /// A table counts as occupied whenever VERI is not null.
    /// </summary>
    public static int MasaDoluSayisi() => Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM TBL_PM_MASA WHERE VERI IS NOT NULL"));
    /// <summary>
    /// The new table's SIRA is the current maximum plus one (1 for the first table), and OUTPUT
    /// returns the new ID.
    /// </summary>
    public static int MasaEkle(string ad, string bolum) => Convert.ToInt32(Db.Scalar(
        "INSERT INTO TBL_PM_MASA(AD, BOLUM, SIRA) OUTPUT INSERTED.ID SELECT @a, @b, ISNULL(MAX(SIRA),0)+1 FROM TBL_PM_MASA",
        ("@a", (ad ?? "").Trim()), ("@b", (bolum ?? "").Trim())));
    /// <summary>Hiç masa yoksa Masa 1..12 (Salon) üretir.</summary>
    public static void MasaVarsayilan()
    {
        // Seeds the twelve tables only when the table list is empty, using one insert per table.
        if (Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM TBL_PM_MASA")) > 0) return;
        for (int i = 1; i <= 12; i++) MasaEkle("Masa " + i, "Salon");
    }
    public static void MasaKonum(int id, int x, int y) =>
        Db.Exec("UPDATE TBL_PM_MASA SET KX=@x, KY=@y WHERE ID=@i", ("@x", x), ("@y", y), ("@i", id));
    public static void MasaRenk(int id, string renk) =>
        Db.Exec("UPDATE TBL_PM_MASA SET RENK=@r WHERE ID=@i", ("@r", string.IsNullOrEmpty(renk) ? (object)DBNull.Value : renk), ("@i", id));
    /// <summary>
    /// Coordinates are kept only if the section is unchanged. Moving a table to another section
    /// clears KX and KY.
    /// </summary>
    public static void MasaAdDegistir(int id, string ad, string bolum)
        => Db.Exec("UPDATE TBL_PM_MASA SET KX = CASE WHEN BOLUM=@b THEN KX ELSE NULL END, KY = CASE WHEN BOLUM=@b THEN KY ELSE NULL END, AD=@a, BOLUM=@b WHERE ID=@i",
            ("@a", (ad ?? "").Trim()), ("@b", (bolum ?? "").Trim()), ("@i", id));
    /// <summary>
    /// Renames the section on every table that carries it.
    /// </summary>
    public static void BolumAdDegistir(string eski, string yeni) => Db.Exec("UPDATE TBL_PM_MASA SET BOLUM=@y WHERE BOLUM=@e", ("@y", (yeni ?? "").Trim()), ("@e", eski ?? ""));
    /// <summary>
    /// Only tables with no order data are deleted. An occupied table returns false and stays.
    /// </summary>
    public static bool MasaSil(int id) => Db.Exec("DELETE FROM TBL_PM_MASA WHERE ID=@i AND VERI IS NULL", ("@i", id)) > 0;
}
