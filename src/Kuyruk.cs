/*
 * Keeps an outgoing queue in TBL_PM_GIDEN. Ekle appends rows while Acik is set. Al reads the
 * oldest rows in ID order within a size cap, and Sil deletes them by item id. DenemeArttir raises
 * the retry counter of a range of rows. HrKirli is a shared flag that is raised whenever a BELGE
 * or IPTAL row is queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaLin
{
    // Giden kuyruk: fiş ve olaylar TBL_PM_GIDEN'e yazılır.
    public static class Kuyruk
    {
        /// <summary>
        /// While this is false, Ekle drops items without writing anything.
        /// </summary>
        public static volatile bool Acik;

        public static void Ekle(string tur, object veri)
        {
            if (!Acik) return;
            // Each row gets a new 32-character hex id in Guid "N" format. A string payload is
            // stored as is, and anything else goes through J.S. Write failures are logged and
            // swallowed, so callers never see an exception.
            try
            {
                Db.Exec("INSERT INTO TBL_PM_GIDEN(OGEID,TUR,VERI) VALUES(@o,@t,@v)",
                    ("@o", Guid.NewGuid().ToString("N")), ("@t", tur), ("@v", veri as string ?? J.S(veri)));
                if (tur == "BELGE" || tur == "IPTAL") HrKirli = true; // sadece fiş/iptal hr'yi kirletir
            }
            catch (Exception e) { Log.Write("KUYRUK: " + tur + " yazılamadı: " + e.Message); }
        }
        public static volatile bool HrKirli;
        /// <summary>
        /// Returns -1 instead of throwing when the count cannot be read.
        /// </summary>
        public static int Sayi()
        {
            try { return Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM TBL_PM_GIDEN")); } catch { return -1; }
        }
        // sırayla al; toplam boy azamiBayt'ı geçerse dur
        public static List<(long ID, Senk.Oge Oge)> Al(int en = 200, int azamiBayt = 4000000)
        {
            var sonuc = new List<(long, Senk.Oge)>();
            long boy = 0;
            foreach (var k in Db.Query($"SELECT TOP {en} ID, OGEID, TUR, ZAMAN, VERI FROM TBL_PM_GIDEN ORDER BY ID",
                r => (Db.L(r, "ID"), new Senk.Oge { Id = Db.S(r, "OGEID"), Tur = Db.S(r, "TUR"),
                    Zaman = Db.T(r, "ZAMAN"), Veri = Db.S(r, "VERI") })))
            {
                // Size is estimated as two bytes per character, and the first row is always taken
                // even if it alone exceeds the cap. For example, with a 4,000,000 cap and two rows
                // of 1,500,000 characters each, the first row brings the total to 3,000,000 and is
                // kept. The second brings it to 6,000,000 and stops the loop.
                boy += (long)k.Item2.Veri.Length * 2;
                if (sonuc.Count > 0 && boy > azamiBayt) break;
                sonuc.Add(k);
            }
            return sonuc;
        }
        public static void Sil(IEnumerable<string> ogeIdler)
        {
            // Ids that are empty or longer than 40 characters, the OGEID column width, are
            // dropped. Deletes run in batches of 500, with each batch numbering its parameters
            // from @p0.
            var liste = ogeIdler.Where(x => x.Length > 0 && x.Length <= 40).ToList();
            for (int i = 0; i < liste.Count; i += 500)
            {
                var p = liste.Skip(i).Take(500).Select((x, j) => ("@p" + j, (object)x)).ToArray();
                Db.Exec("DELETE FROM TBL_PM_GIDEN WHERE OGEID IN (" + string.Join(",", p.Select(x => x.Item1)) + ")", p);
            }
        }
        public static void DenemeArttir(IEnumerable<long> idler)
        {
            var liste = idler.ToList();
            if (liste.Count == 0) return;
            // The update covers every ID from the smallest to the largest given, so rows in
            // between that were not passed are incremented too. Errors are only logged.
            try { Db.Exec("UPDATE TBL_PM_GIDEN SET DENEME=DENEME+1 WHERE ID BETWEEN @a AND @b",
                ("@a", liste.Min()), ("@b", liste.Max())); } catch (Exception e) { Log.Sessiz(e); }
        }
    }
}
