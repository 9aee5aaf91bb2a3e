/*
 * Saves a receipt as one numbered document across several tables, reverses it on cancellation, and
 * reads documents back. SaveDoc locks and takes the next number, then BelgeYaz writes the header,
 * detail lines, payments net of change, the VAT breakdown, the log lines and an extra record
 * holding the receipt as JSON. SaveDoc then adjusts stock, customer balance and points, and
 * gift-certificate balances; it commits before queuing the document. CancelDoc undoes those side
 * effects with opposite signs in one transaction. Docs rebuilds receipts from the stored JSON or
 * from detail rows, and adds the change back onto cash.
 */
using System;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
namespace OblaLin;
public static partial class Repo
{
    /// <summary>Tahsilat−fiş farkı (para üstü) ödeme satırlarından düşülür: yalnız NAKİT satırlarından, sondan başa doğru — banka/veresiye/yemek fiş tutarında kalır.</summary>
    public static System.Collections.Generic.List<(Payment P, decimal N)> NetOdemeler(Receipt rc, decimal toplam)
    {
        // Zero-amount payments are dropped, and each remaining pair starts with N equal to the
        // full amount tendered.
        var od = rc.Payments.Where(p => p.Amount != 0).Select(p => (P: p, N: p.Amount)).ToList();
        // The overpayment is the tendered sum minus the absolute total, so a return with a
        // negative total compares the same way. For example, card 30 and cash 50 against a total
        // of 70 gives 10.
        var kalan = od.Sum(x => x.N) - Math.Abs(toplam);
        // This walks from the last payment backwards and reduces only NAKIT rows, each by at most
        // its own amount. In the example the cash row becomes 40. Non-cash rows are never reduced,
        // so any overpayment that the cash rows cannot absorb stays in place.
        for (int i = od.Count - 1; i >= 0 && kalan > 0; i--) if (od[i].P.Type == "NAKIT")
        { var d = Math.Min(kalan, od[i].N); od[i] = (od[i].P, od[i].N - d); kalan -= d; }
        // Cash rows reduced to exactly zero are removed from the result.
        return od.Where(x => x.N != 0).ToList();
    }

    /// <summary>
    /// Fixed payment types take a configured code only when it parses to a value from 1 to 99;
    /// otherwise they use the constant default. Any other type is treated as a bank card and gets
    /// the bank index plus one, with negatives clamped first. So bank 2 gives 3, and -1 gives 1.
    /// </summary>
    public static int KrediKodu(string tip, int bank = -1)
    {
        int x(string k, int def) { var t = Ay.XV(k); return int.TryParse(t, out var n) && n > 0 && n < 100 ? n : def; }
        return tip switch
        {
            "NAKIT" => KrediNakit,
            "VERESIYE" => x("krdAcik", KrediAcik),
            "YEMEK" => x("krdYemek", KrediYemek),
            "HEDIYE" => x("krdHediye", KrediHediye),
            "PUAN" => x("krdPuan", KrediPuan),
            "HAVALE" => x("krdHavale", KrediHavale),
            _ => Math.Max(0, bank) + 1
        };
    }
    /// <summary>Ödemenin kredi numarası, ödeme-kırılımındaki (TBL_FIS_ODEME) adı ve bilet bayrağı.</summary>
    private static (int Kredi, string Ad, bool Ticket) KrediOf(Payment p) => p.Type switch
    {
        "NAKIT" => (KrediNakit, "NAKİT", false),
        "VERESIYE" => (KrediKodu(p.Type), "AÇIK ÖDEME", true),
        "YEMEK" => (KrediKodu(p.Type), string.IsNullOrWhiteSpace(p.Label) ? "YEMEK KARTI" : p.Label, true),
        "HEDIYE" => (KrediKodu(p.Type), "HEDİYE ÇEKİ", false),
        "PUAN" => (KrediKodu(p.Type), "PUAN", false),
        "HAVALE" => (KrediKodu(p.Type), "HAVALE", false),
        _ => (
            p.Bank < 0 ? Math.Max(0, p.Bank) + 1 : p.Bank + 1,
            string.IsNullOrWhiteSpace(p.Label) ? (p.Bank >= 0 && p.Bank < Ay.Banks.Count ? Ay.Banks[p.Bank].Label : null) ?? "KREDİ KARTI" : p.Label,
            p.Bank >= 0 && p.Bank < Ay.Banks.Count && Ay.Banks[p.Bank].Ticket
        ),
    };

    /// <summary>
    /// Uses invariant culture with a thousands separator and two decimals, so 1234.5 becomes
    /// "1,234.50".
    /// </summary>
    private static string Tl(decimal d) => d.ToString("#,##0.00", Fmt.Inv);
    /// <summary>
    /// Builds a 32-column line with r right-aligned. If the parts do not fit with one space between
    /// them, only l is cut. For example, a 25-character l and "1,234.50" cut l to 23 characters and
    /// pad r to 9. An r longer than 31 characters leaves l empty and the line exceeds 32.
    /// </summary>
    private static string Satir(string l, string r)
    {
        l ??= ""; r ??= "";
        const int g = 32;
        if (l.Length + r.Length + 1 > g) l = l[..Math.Max(0, g - r.Length - 1)];
        return l + r.PadLeft(g - l.Length);
    }

    /// <summary>Fişin satır satır dökümünü TBL_FIS_LOG'a yazar.</summary>
    private static void LogYaz(SqlConnection c, SqlTransaction tx, int fisId, Receipt rc, CalcResult calc,
        System.Collections.Generic.List<(Payment P, decimal N)> odeme, decimal paraUstu, bool kapanis)
    {
        // Each pair holds a TIP tag and a formatted line; the pairs are inserted in list order at
        // the end.
        var ls = new System.Collections.Generic.List<(string t, string a)>();
        foreach (var e in rc.Entries)
        {
            if (e.K == "I")
            {
                // KG quantities are shown with three decimals; other units are formatted by Fmt.Q
                // and suffixed " AD".
                string q = e.Unit == "KG" ? e.Qty.ToString("0.000", Fmt.Inv) + " KG" : Fmt.Q(e.Qty, e.Unit) + " AD";
                ls.Add(("SAT", Satir($"{q}X{e.Price.ToString("0.00", Fmt.Inv)} %{e.Vat.ToString("0.##", Fmt.Inv)}", e.Code)));
                ls.Add(("SAT", Satir(Kes(e.Name, 20), Tl(e.LineTotal))));
                // A cancelled item keeps its two lines and gets a third line with the negated
                // total, so the log nets it to zero.
                if (e.X) ls.Add(("SAT", Satir("İPTAL " + Kes(e.Name, 14), Tl(-e.LineTotal))));
            }
            else if (e.K == "A" && e.Amt != 0)
                ls.Add((e.Amt < 0 ? "INU" : "ARU", Satir(e.Amt < 0 ? "İND." : "ART.", Tl(e.Amt))));
            else if (e.K == "S")
                ls.Add(("ARA", Satir("ARA TOPLAM", Tl(rc.RunAt(rc.Entries.IndexOf(e))))));
        }
        // The closing block prints the total twice, as subtotal and as total. BelgeYaz always
        // passes true here.
        if (kapanis)
        {
            ls.Add(("ARA", Satir("ARA TOPLAM", Tl(calc.Total))));
            ls.Add(("KDV", Satir("TOPKDV", Tl(calc.Vat))));
            ls.Add(("TOP", Satir("TOPLAM", Tl(calc.Total))));
            // Amounts come from NetOdemeler, so cash shows what was kept after change. The change
            // itself is printed on its own line below.
            foreach (var (p, n) in odeme) ls.Add(("ODM", Satir(p.Type == "NAKIT" ? "NAKİT ÖDEME" : KrediOf(p).Ad, Tl(n))));
            if (paraUstu > 0) ls.Add(("PUS", Satir("PARA ÜSTÜ", Tl(paraUstu))));
        }
        foreach (var (t, a) in ls)
            Db.Exec(c, tx, "INSERT INTO TBL_FIS_LOG(FISID,ACIKLAMA,TIP) VALUES(@f,@a,@t)",
                ("@f", fisId), ("@a", a), ("@t", t));
    }

    private static void KdvYaz(SqlConnection c, SqlTransaction tx, int fisId, Receipt rc, CalcResult calc)
    {
        var tot = calc.Items;
        // The ratio of the final total to the item sum spreads discounts and surcharges across the
        // VAT groups. With items at 200 and a total of 180 it is 0.9, so a 100 group is written as
        // 90. With no items it is 0.
        decimal take = tot != 0 ? calc.Total / tot : 0;
        foreach (var g in rc.Live.GroupBy(e => e.Vat).OrderBy(x => x.Key))
        {
            var th = Fmt.R2(g.Sum(e => e.LineTotal) * take);
            // The per-rate VAT from the calculation is used when present. Otherwise VAT is backed
            // out of the gross: 90 at 20 gives 90 - 90/1.2 = 15.00, and the net written is 75.
            var kt = calc.VatBy.TryGetValue(g.Key, out var ktv) ? ktv : Fmt.R2(th - th / (1m + g.Key / 100m));
            Db.Exec(c, tx, "INSERT INTO TBL_FIS_KDV(FISID,KDV,KDVTUTAR,KDVHARICTUTAR,TUTAR) VALUES(@f,@k,@kt,@kh,@t)",
                ("@f", fisId), ("@k", F(g.Key)), ("@kt", F(kt)), ("@kh", F(th - kt)), ("@t", F(th)));
        }
    }

    /// <summary>Belgenin ek kaydını (belge no, Z no, KDV, işaret, içerik) TBL_PM_FIS'e yazar.</summary>
    private static void EkFisYaz(SqlConnection c, SqlTransaction tx, int fisId, int kasa, int no, string tur, int? zno, decimal kdv, int isaret, string icerik)
        => Db.Exec(c, tx, "INSERT INTO TBL_PM_FIS(FISID,KASANO,BELGENO,TUR,ZNO,KDV,ISARET,ICERIK) VALUES(@f,@k,@n,@t,@z,@kd,@i,@c)",
            ("@f", fisId), ("@k", kasa), ("@n", no), ("@t", tur), ("@z", (object?)zno), ("@kd", kdv), ("@i", isaret), ("@c", icerik));

    /// <summary>Belgeyi yazar: başlık, satırlar, ödemeler, KDV kırılımı, döküm ve ek kayıt.</summary>
    private static (int Id, DateTime Ts, CalcResult Calc, decimal ParaUstu, decimal Puan)
        BelgeYaz(SqlConnection c, SqlTransaction tx, Receipt rc, Ayarlar a, int kasa, int no, DateTime ts, Cashier ks, string okcNo, int? zno, bool iptal)
    {
        var calc = rc.Calc();
        // Change is the amount paid over the total, floored at zero and rounded to two decimals.
        var paraUstu = Fmt.R2(Math.Max(0, calc.Paid - calc.Total));
        decimal ind = 0, art = 0;
        // Only adjustment entries flagged Sub count here. Negative ones sum into the discount and
        // positive ones into the surcharge.
        foreach (var s in rc.Entries.Where(e => e.K == "A" && e.Sub))
            if (s.Amt < 0) ind += s.Amt; else art += s.Amt;
        // Points are earned only by a sale with a customer and a positive rate. For example, a
        // total of 250 at a rate of 2 earns 5.00.
        var pts = rc.CustId != null && rc.Sign > 0 && a.PointRate > 0 ? Fmt.R2(calc.Total * a.PointRate / 100m) : 0m;
        // ts is passed by ref, so the timestamp returned is whatever FisMainYaz leaves in it.
        var fid = FisMainYaz(c, tx, kasa, Fmt.No6(no), ref ts, iptal ? TipIptal : TipOf(rc.Type), rc,
            calc.Total, ind, art, ks, paraUstu, pts, okcNo, iptal ? "BELGE " + Fmt.No6(no) + " İPTAL" : "");
        DetayYaz(c, tx, "TBL_FIS_DETAY", fid, rc, ks, true);
        var odeme = NetOdemeler(rc, calc.Total);
        foreach (var (p, n) in odeme)
        {
            var (kr, ad, ti) = KrediOf(p);
            // Currency is fixed to TL at rate 1, so the foreign amount equals the amount. The
            // payment name is cut to 50 characters.
            Db.Exec(c, tx, "INSERT INTO TBL_FIS_ODEME(FISID,KREDINO,KREDITIPI,TUTAR,DOVIZKODU,DOVIZKURU,DOVIZTUTARI,ISTICKET) VALUES(@f,@k,@a,@t,'TL',1,@t,@tk)",
                ("@f", fid), ("@k", kr), ("@a", Kes(ad, 50)), ("@t", F(n)), ("@tk", ti));
        }
        KdvYaz(c, tx, fid, rc, calc);
        LogYaz(c, tx, fid, rc, calc, odeme, paraUstu, true);
        // The serialized receipt stored here lets Docs rebuild the document without reading the
        // detail rows.
        EkFisYaz(c, tx, fid, kasa, no, iptal ? "IPTAL" : "SATIS", zno, calc.Vat, rc.Sign, J.S(rc));
        return (fid, ts, calc, paraUstu, pts);
    }

    public static Doc SaveDoc(Receipt rc, Ayarlar a, string kasa, string cashier, string okcNo)
    {
        int sign = rc.Sign;
        int kn = K(kasa);
        var ks = KasiyerOf(cashier);
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try
        {
            // UPDLOCK with HOLDLOCK keeps the range locked until commit, so two saves on the same
            // till cannot take the same number. A till with no documents starts at 1.
            var no = Convert.ToInt32(Db.Scalar(c, tx,
                "SELECT ISNULL(MAX(BELGENO),0)+1 FROM TBL_PM_FIS WITH (UPDLOCK, HOLDLOCK) WHERE KASANO=@k AND TUR IN ('SATIS','IPTAL')", ("@k", kn)))!;
            var (fid, ts, calc, paraUstu, pts) = BelgeYaz(c, tx, rc, a, kn, no, DateTime.Now, ks, okcNo, null, false);
            // Stock drops by sign times quantity for non-cancelled items, so a return with sign -1
            // adds the quantity back. Rows with a NULL quantity are left untouched.
            foreach (var e in rc.Entries.Where(e => e.K == "I" && !e.X))
                Db.Exec(c, tx, "UPDATE TBL_PM_STOK SET MIKTAR=MIKTAR-@q WHERE BARKOD=@bk AND MIKTAR IS NOT NULL", ("@q", sign * e.Qty), ("@bk", Kes(e.Code, 20)));
            foreach (var p in rc.Payments)
            {
                if (p.Type == "VERESIYE" && rc.CustId != null) CariEk(c, tx, rc.CustId.Value, "BAKIYE", sign * p.Amount);
                // Spent points are the amount divided by PointTL, with a zero rate treated as 1.
                // These use the full tendered amount, not the net one.
                if (p.Type == "PUAN" && rc.CustId != null) CariEk(c, tx, rc.CustId.Value, "PUAN", -p.Amount / (a.PointTL == 0 ? 1 : a.PointTL));
                if (p.Type == "HEDIYE") Db.Exec(c, tx, "UPDATE TBL_PM_HEDIYE SET KALAN=KALAN-@d WHERE CEKNO=@k", ("@d", p.Amount), ("@k", p.Ref));
            }
            // A positive pts implies a customer, because of how pts is computed in BelgeYaz.
            if (pts > 0) CariEk(c, tx, rc.CustId!.Value, "PUAN", pts);
            tx.Commit();
            var doc = new Doc { Id = fid, No = no, Kasa = kasa, Ts = ts, Cashier = cashier, Total = calc.Total, Vat = calc.Vat, Change = paraUstu, Sign = sign, OkcNo = okcNo ?? "", Rc = rc };
            // The document is queued only after commit, so a save that throws and rolls back is
            // never queued.
            Kuyruk.Ekle("BELGE", doc);
            return doc;
        }
        catch { tx.Rollback(); throw; }
    }

    public static void CancelDoc(Doc d, Ayarlar a, string kasa, string cashier)
    {
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try
        {
            // This mirrors SaveDoc with the opposite sign, over the receipt's Live entries.
            foreach (var e in d.Rc.Live)
                Db.Exec(c, tx, "UPDATE TBL_PM_STOK SET MIKTAR=MIKTAR+@q WHERE BARKOD=@bk AND MIKTAR IS NOT NULL", ("@q", d.Sign * e.Qty), ("@bk", Kes(e.Code, 20)));
            foreach (var p in d.Rc.Payments)
            {
                if (p.Type == "VERESIYE" && d.Rc.CustId != null) CariEk(c, tx, d.Rc.CustId.Value, "BAKIYE", -(d.Sign * p.Amount));
                if (p.Type == "PUAN" && d.Rc.CustId != null) CariEk(c, tx, d.Rc.CustId.Value, "PUAN", p.Amount / (a.PointTL == 0 ? 1 : a.PointTL));
                if (p.Type == "HEDIYE") Db.Exec(c, tx, "UPDATE TBL_PM_HEDIYE SET KALAN=KALAN+@d WHERE CEKNO=@k", ("@d", p.Amount), ("@k", p.Ref));
            }
            // Earned points are recomputed from the stored total and the current rate, then
            // subtracted.
            if (d.Rc.CustId != null && d.Sign > 0 && a.PointRate > 0) CariEk(c, tx, d.Rc.CustId.Value, "PUAN", -Fmt.R2(d.Total * a.PointRate / 100m));
            // The header type is set to 3, and the description names the document number and the
            // cancelling cashier.
            Db.Exec(c, tx, "UPDATE TBL_FIS_MAIN SET TIP=3, ACIKLAMA=@a WHERE ID=@id", ("@id", (int)d.Id), ("@a", "BELGE " + Fmt.No6(d.No) + " İPTAL · " + cashier));
            // Ek kaydı yoksa iptal için yeni bir ek kayıt yazılır.
            if (Db.Exec(c, tx, "UPDATE TBL_PM_FIS SET TUR='IPTAL', ZNO=NULL WHERE FISID=@id", ("@id", (int)d.Id)) == 0)
                EkFisYaz(c, tx, (int)d.Id, K(kasa), d.No, "IPTAL", null, d.Vat, d.Sign, J.S(d.Rc));
            tx.Commit();
            // The cancellation is queued only after commit.
            Kuyruk.Ekle("IPTAL", new { d.Id, d.No, d.Ts, Kasiyer = cashier });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// A NULL EKID means the header has no extra record, so the extra-record fields come back null.
    /// </summary>
    private static Ham MapHam(SqlDataReader r) => new()
    {
        Id = Db.I(r, "ID"), Kasa = Db.I(r, "KASANO"), BelgeKodu = Db.S(r, "BELGEKODU"), Ts = Db.T(r, "TARIH"),
        Tip = Db.I(r, "TIP"), CariKodu = Db.S(r, "CARIKODU"), CariAdi = Db.S(r, "CARIADI"), VergiNo = Db.S(r, "VERGINO"),
        Tutar = D(r, "TUTAR"), Ind = D(r, "INDTUTAR"), Art = D(r, "ARTTUTAR"), Kasiyer = Db.S(r, "KASIYERADI"),
        ParaUstu = D(r, "PARAUSTU"), Okc = Db.S(r, "OKCFISNO"), Aciklama = Db.S(r, "ACIKLAMA"),
        Ek = r["EKID"] is not DBNull, No = Db.NI(r, "BELGENO"), Z = Db.NI(r, "ZNO"), Tur = Db.S(r, "TUR"),
        Kdv = Db.ND(r, "EKKDV"), Isaret = Db.NI(r, "ISARET"), Icerik = r["ICERIK"] is DBNull ? null : Db.S(r, "ICERIK")
    };

    /// <summary>Kasa ve tarih aralığına göre en yeni <paramref name="top"/> belgeyi eskiden yeniye sıralı döndürür.</summary>
    public static System.Collections.Generic.List<Doc> Docs(string? kasa, DateTime? a, DateTime? b, int top, bool iptalDahil, bool sadeceAcik = false)
    {
        // Type 3 rows are included only on request, and never when their extra record is of type
        // SEPET.
        var w = new System.Collections.Generic.List<string> { iptalDahil ? "(m.TIP IN (0,1,2,8) OR (m.TIP=3 AND ISNULL(e.TUR,'')<>'SEPET'))" : "m.TIP IN (0,1,2,8)" };
        var ps = new System.Collections.Generic.List<(string, object)>();
        if (kasa != null) { w.Add("m.KASANO=@k"); ps.Add(("@k", K(kasa))); }
        if (a != null) { w.Add("m.TARIH>=@a"); ps.Add(("@a", a.Value)); }
        if (b != null) { w.Add("m.TARIH<@b"); ps.Add(("@b", b.Value)); }
        if (sadeceAcik) w.Add("e.FISID IS NOT NULL AND e.ZNO IS NULL");
        using var c = Db.Open();
        // The rows are ordered by ID descending so TOP picks the newest; the next line reverses
        // them to oldest first.
        var ham = Db.Query(c, null, $"SELECT TOP {top} * FROM ({FisSelect} WHERE {string.Join(" AND ", w)}) x ORDER BY ID DESC", MapHam, ps.ToArray());
        ham.Reverse();
        var liste = new System.Collections.Generic.List<Doc>();
        // Only headers without stored JSON are rebuilt, all of them in one batch call to Kur.
        var yaz = ham.Where(h => h.Icerik == null).ToList();
        var pay = yaz.Count > 0 ? Kur(c, yaz) : new();
        System.Collections.Generic.Dictionary<string, int>? ids = null; // tüm başlıklar için tek CARI scan'i, row-başı değil.
        foreach (var h in ham)
        {
            Receipt? rc = null;
            if (h.Icerik != null)
                try { rc = J.D<Receipt>(h.Icerik); } catch (Exception ex) { Log.Sessiz(ex); }
            rc ??= pay.TryGetValue(h.Id, out var x) ? x : new Receipt();
            if (h.Icerik == null)
            {
                rc.Type = TypeOf(h.Tip);
                rc.CustName = h.CariAdi;
                rc.CustTaxNo = h.VergiNo;
                if (h.CariKodu.Length > 0)
                {
                    ids ??= Db.Query(c, null, "SELECT ID, CARIKODU FROM TBL_CARI_MAIN", r => (Db.S(r, "CARIKODU"), Db.I(r, "ID"))).GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
                    if (ids.TryGetValue(h.CariKodu, out var cid)) rc.CustId = cid;
                }
                // Para üstü son nakit ödeme satırına geri eklenir.
                if (h.ParaUstu > 0)
                {
                    // Adding the change back reverses the deduction made by NetOdemeler, restoring
                    // the amount tendered.
                    var nakit = rc.Payments.LastOrDefault(x => x.Type == "NAKIT");
                    if (nakit != null) nakit.Amount += h.ParaUstu;
                }
            }
            rc.Ts = h.Ts;
            // The number comes from the extra record when it has one, otherwise from the trimmed
            // document code, otherwise 0.
            int no = h.No ?? (int.TryParse(h.BelgeKodu.Trim(), out var n) ? n : 0);
            // The receipt is recalculated only when no stored VAT is available.
            var calc = h.Kdv == null ? rc.Calc() : null;
            // Without a till filter, the till is shown as three digits. Sign falls back to -1 for
            // returns, and Z is 0 when there is no extra record.
            liste.Add(new Doc
            {
                Id = h.Id, No = no, Kasa = kasa ?? h.Kasa.ToString("D3"), Ts = h.Ts, Cashier = h.Kasiyer,
                Total = h.Tutar, Vat = h.Kdv ?? calc!.Vat, Change = h.ParaUstu, Sign = h.Isaret ?? (h.Tip == TipIade ? -1 : 1),
                Z = h.Ek ? h.Z : 0, OkcNo = h.Okc, Cancelled = h.Tip == TipIptal, Rc = rc
            });
        }
        return liste;
    }
}
