/*
 * Stores restaurant tables and held receipts in SQL Server. Each TBL_PM_MASA row holds a
 * serialized receipt and a device lock (KILIT, KILITZAMAN), and a lock older than 15 minutes
 * counts as free. MasaAl claims a table, MasaGuncelle saves while the lock holds, MasaBirak saves
 * and releases, and MasaTasi moves a receipt to an empty table in one transaction. Held receipts
 * are kept per register and slot in TBL_PM_BEKLEYEN: slot -1 is the current receipt, and slots 0–9
 * are also mirrored into the TBL_BEKLETME_* tables. MonthDays totals sales per day for a month.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace OblaLin;

public static partial class Repo
{
    public static (bool ok, Receipt? rc, string holder) MasaAl(int id, string cihaz)
    {
        using var c = Db.Open();
        
        // Takes the lock only if the row is unlocked, already locked by this device, or the lock
        // is stale. n is the number of rows changed, 0 or 1.
        int n = Db.Exec(c, null, "UPDATE TBL_PM_MASA SET KILIT=@k, KILITZAMAN=GETDATE() WHERE ID=@i " +
                           "AND (KILIT IS NULL OR KILIT=@k OR KILITZAMAN IS NULL OR KILITZAMAN < DATEADD(MINUTE,-15,GETDATE()))",
            ("@k", cihaz), ("@i", id));

        // Reads the row even when the claim failed, so the caller can be told who holds the lock.
        var sat = Db.Query(c, null, "SELECT VERI, KILIT FROM TBL_PM_MASA WHERE ID=@i",
            r => (veri: Db.S(r, "VERI"), holder: Db.S(r, "KILIT")), ("@i", id));
        
        // No row means the id does not exist, so an empty holder is returned.
        if (sat.Count == 0) return (false, null, "");

        // Another device holds a fresh lock.
        if (n == 0) return (false, null, sat[0].holder);

        Receipt? rc = null;
        // Empty VERI means an empty table, so rc stays null. A receipt that will not deserialize
        // is logged and also leaves rc null, but the claim still succeeds.
        if (sat[0].veri.Length > 0)
        {
            try { rc = J.D<Receipt>(sat[0].veri)!; }
            catch (Exception ex) { Log.Sessiz(ex); }
        }
        
        return (true, rc, cihaz);
    }

    /// <summary>
    /// Uses the same lock condition as MasaAl, so zero rows change when another device holds a
    /// fresh lock. The write refreshes KILITZAMAN, and ACILIS keeps the first opening time.
    /// </summary>
    public static void MasaGuncelle(int id, Receipt rc, string cihaz) =>
        Db.Exec("UPDATE TBL_PM_MASA SET VERI=@v, ACILIS=ISNULL(ACILIS,GETDATE()), GUNCELLEME=GETDATE(), KILIT=@k, KILITZAMAN=GETDATE() WHERE ID=@i " +
                "AND (KILIT IS NULL OR KILIT=@k OR KILITZAMAN IS NULL OR KILITZAMAN < DATEADD(MINUTE,-15,GETDATE()))",
            ("@v", J.S(rc)), ("@k", cihaz), ("@i", id));

    /// <summary>
    /// The lock is not checked here. A null rc empties the table completely; otherwise the receipt
    /// is saved and the lock is cleared.
    /// </summary>
    public static void MasaBirak(int id, Receipt? rc)
    {
        if (rc is null) Db.Exec("UPDATE TBL_PM_MASA SET VERI=NULL, ACILIS=NULL, GUNCELLEME=GETDATE(), KILIT=NULL, KILITZAMAN=NULL WHERE ID=@i", ("@i", id));
        else Db.Exec("UPDATE TBL_PM_MASA SET VERI=@v, ACILIS=ISNULL(ACILIS,GETDATE()), GUNCELLEME=GETDATE(), KILIT=NULL, KILITZAMAN=NULL WHERE ID=@i", ("@v", J.S(rc)), ("@i", id));
    }

    public static bool MasaTasi(int kaynak, int hedef)
    {
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try
        {
            // Copies only into an empty target from a non-empty source, and only if neither row
            // has a fresh lock, including one held by the caller. Example: a source locked 5
            // minutes ago gives n=0 and a false result.
            int n = Db.Exec(c, tx,
                @"UPDATE t SET t.VERI=s.VERI, t.ACILIS=s.ACILIS, t.GUNCELLEME=GETDATE()
                FROM TBL_PM_MASA t CROSS JOIN TBL_PM_MASA s
                WHERE t.ID=@t AND s.ID=@s AND t.VERI IS NULL AND s.VERI IS NOT NULL
                  AND (s.KILIT IS NULL OR s.KILITZAMAN IS NULL OR s.KILITZAMAN < DATEADD(MINUTE,-15,GETDATE()))
                  AND (t.KILIT IS NULL OR t.KILITZAMAN IS NULL OR t.KILITZAMAN < DATEADD(MINUTE,-15,GETDATE()))",
                ("@t", hedef), ("@s", kaynak));
                
            // The source is cleared in the same transaction only when the copy happened, so both
            // changes commit together.
            if (n == 1) Db.Exec(c, tx,
                "UPDATE TBL_PM_MASA SET VERI=NULL, ACILIS=NULL, GUNCELLEME=GETDATE(), KILIT=NULL, KILITZAMAN=NULL WHERE ID=@s",
                ("@s", kaynak));
                
            tx.Commit();
            return n == 1;
        }
        catch
        {
            // A failing rollback is only logged, so the original exception is rethrown.
            try { tx.Rollback(); } catch (Exception ex) { Log.Sessiz(ex); }
            throw;
        }
    }

    /// <summary>
    /// Rows with slot -1 go to current and slots 0–9 go to the array. Other slot values are
    /// ignored, and undecodable rows become null.
    /// </summary>
    public static Receipt?[] LoadHeld(string kasa, out Receipt? current)
    {
        var r = new Receipt?[10];
        Receipt? cur = null;
        foreach (var (slot, veri) in Db.Query(
            "SELECT SLOT, VERI FROM TBL_PM_BEKLEYEN WHERE KASANO=@k", 
            rd => (slot: Db.I(rd, "SLOT"), veri: Db.S(rd, "VERI")), ("@k", K(kasa))))
        {
            Receipt? rc = null;
            try { rc = J.D<Receipt>(veri); } catch (Exception ex) { Log.Sessiz(ex); }
            if (slot == -1) cur = rc;
            else if (slot is >= 0 and < 10) r[slot] = rc;
        }
        current = cur;
        return r;
    }

    /// <summary>
    /// slotSarti is spliced into the SQL text, and any parameter it uses must be passed in p.
    /// Deletes the detail, log and main rows linked through BEKLETMEID.
    /// </summary>
    private static void BekletmeSil(SqlConnection c, SqlTransaction? tx, int k, string slotSarti,
        params (string, object)[] p) =>
        Db.Exec(c, tx, $@"DELETE FROM TBL_BEKLETME_DETAY WHERE FISID IN
            (SELECT BEKLETMEID FROM TBL_PM_BEKLEYEN WHERE KASANO=@k AND {slotSarti});
         DELETE FROM TBL_BEKLETME_LOG WHERE FISID IN
            (SELECT BEKLETMEID FROM TBL_PM_BEKLEYEN WHERE KASANO=@k AND {slotSarti});
         DELETE FROM TBL_BEKLETME_MAIN WHERE ID IN
            (SELECT BEKLETMEID FROM TBL_PM_BEKLEYEN WHERE KASANO=@k AND {slotSarti});",
            p.Append(("@k", k)).ToArray());

    public static void SaveHeld(string kasa, int slot, Receipt? rc)
    {
        int k = K(kasa);
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try
        {
            // Removes the slot's old document first, so re-saving a slot replaces it instead of
            // adding a second one.
            if (slot >= 0) BekletmeSil(c, tx, k, "SLOT=@s", ("@s", slot));
            if (rc is null)
                Db.Exec(c, tx, "DELETE FROM TBL_PM_BEKLEYEN WHERE KASANO=@k AND SLOT=@s", ("@k", k), ("@s", slot));
            else
            {
                int? bid = null;
                // Only slots 0 and above get a TBL_BEKLETME_MAIN document. For slot -1, bid stays
                // null and the MERGE stores a null BEKLETMEID.
                if (slot >= 0)
                {
                    CalcResult ct = rc.Calc();
                    Cashier ck = KasiyerOf(rc.Cashier);
                    // The document code is the 1-based slot, so slot 0 gives Fmt.No6(1). Kes trims
                    // each text value to its column width.
                    bid = Convert.ToInt32(Db.Scalar(c, tx, @"INSERT INTO TBL_BEKLETME_MAIN(ISBEKLETME,KASANO,BELGEKODU,TARIH,TIP,CARIKODU,CARIADI,TUTAR,INDYUZDE,INDTUTAR,ARTYUZDE,ARTTUTAR,
                            KASIYERKODU,KASIYERADI,VERGINO,ISEFATURA,ALIAS,YETKILIKODU,YETKILIADI,OKCNO,ACIKLAMA,ORDERNO)
                        OUTPUT INSERTED.ID VALUES(1,@k,@bk,@t,@tp,@ck,@ca,@tt,0,0,0,0,@kk,@ka,@vn,0,'','','','','','')",
                        ("@k", k), ("@bk", Fmt.No6(slot + 1)), ("@t", DateTime.Now),
                        ("@tp", TipOf(rc.Type)), ("@ck", Kes(CariKodu(c, tx, rc.CustId), 20)), ("@ca", Kes(rc.CustName, 50)),
                        ("@tt", F(ct.Total)), ("@kk", Kes(ck.Code, 4)), ("@ka", Kes(ck.Name, 50)), ("@vn", Kes(rc.CustTaxNo, 20))));
                    DetayYaz(c, tx, "TBL_BEKLETME_DETAY", bid.Value, rc, ck, false);
                }
                // Upserts the single row for this register and slot.
                Db.Exec(c, tx,
                    @"MERGE TBL_PM_BEKLEYEN AS t USING (SELECT @k AS KASANO, @s AS SLOT) AS s ON t.KASANO=s.KASANO AND t.SLOT=s.SLOT
                        WHEN MATCHED THEN UPDATE SET VERI=@v, BEKLETMEID=@b WHEN NOT MATCHED THEN INSERT(KASANO,SLOT,VERI,BEKLETMEID) VALUES(@k,@s,@v,@b);",
                    ("@k", k), ("@s", slot), ("@v", J.S(rc)), ("@b", bid));
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    public static void ClearHeld(string kasa)
    {
        int k = K(kasa);
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try
        {
            // Leaves slot -1, the current receipt, untouched.
            BekletmeSil(c, tx, k, "SLOT>=0");
            Db.Exec(c, tx, "DELETE FROM TBL_PM_BEKLEYEN WHERE KASANO=@k AND SLOT>=0", ("@k", k));
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    public static List<(DateTime gun, int adet, decimal ciro, decimal kdv)> MonthDays(DateTime month, string kasa, bool allKasa)
    {
        var a = new DateTime(month.Year, month.Month, 1);
        // Covers the first day up to the first day of the next month. TIP=2 rows subtract amount
        // and VAT but still count: a 100 sale and a 30 TIP=2 row on one day give N=2, T=70. VAT is
        // summed per receipt before the join, so several VAT rows do not multiply TUTAR.
        return Db.Query(@$"SELECT CAST(m.TARIH AS DATE) G, COUNT(*) N,
                    SUM(CASE WHEN m.TIP=2 THEN -m.TUTAR ELSE m.TUTAR END) T,
                    SUM(CASE WHEN m.TIP=2 THEN -1 ELSE 1 END * ISNULL(k.KT,0)) K
                FROM TBL_FIS_MAIN m LEFT JOIN (SELECT FISID, SUM(KDVTUTAR) KT FROM TBL_FIS_KDV GROUP BY FISID) k ON k.FISID=m.ID
                WHERE m.TIP IN ({SatisTipleri}) AND m.TARIH>=@a AND m.TARIH<@b {(allKasa ? "" : "AND m.KASANO=@k")}
                GROUP BY CAST(m.TARIH AS DATE) ORDER BY 1",
            r => (Db.T(r, "G"), Db.I(r, "N"), D(r, "T"), D(r, "K")), ("@a", a), ("@b", a.AddMonths(1)), ("@k", K(kasa)));
    }
}
