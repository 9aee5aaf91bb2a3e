/*
 * Runs an end-to-end check against a central server and its SQL database. It registers a throwaway
 * config using a code read from a file, queues a BELGE and a matching IPTAL for a random `fisId`,
 * and waits for the queue to drain. It then polls the database until that document shows IPTAL = 1
 * and logs the till's record. Return codes are 0 for success, 1 for a failed registration, 2 when
 * the queue did not drain, 3 when the cancellation was not processed, and 9 for any exception.
 */
using System.Text;
using Microsoft.Data.SqlClient;

namespace OblaLin;

/// <summary>POS-ONLINE'ı tam akışla denetler: bağlantı kodu, belge, iptal,
/// merkeze işlenip işlenmediği, kasa kaydı. Çıktı dosyasına yazar; sonunda işlem
/// başarılıysa 0, yoksa hata kodu döner.</summary>
public static class SenkTesti
{
    public static int Run(string kodDosya, string sonuc, string merkezCs)
    {
        var sb = new StringBuilder();
        // Each line is timestamped and the whole log is rewritten after every line, so the result
        // file shows progress even if the run stops midway.
        void Ln(string s) { sb.AppendLine($"{DateTime.Now:HH:mm:ss} {s}"); try { File.WriteAllText(sonuc, sb.ToString()); } catch { } }
        try
        {
            var cfg = new LocalConfig { Deneme = true };   // kasanın oblalin.json'u değişmez
            // `KasaNo` "001" and the branch "TEST01" are the values the SQL queries below filter
            // on.
            cfg.KasaNo = "001";
            cfg.OkcType = "SIMULATOR";
            var ay = Repo.LoadSettings();
            var kod = File.ReadAllText(kodDosya).Trim();
            // Only the first 12 characters of the code are logged.
            Ln("Kod okundu: " + kod[..Math.Min(12, kod.Length)] + "…");
            var hata = SenkServis.Kaydol(cfg, () => ay, kod, "TEST01");
            if (hata != null) { Ln("KAYIT HATASI: " + hata); return 1; }
            Ln("Kayıt tamam, kasa anahtarı alındı.");

            // 1) Belge + iptali kuyruğa koy, merkeze gitmesini bekle
            int fisId = 900000 + new Random().Next(99999);
            // The IPTAL queued right after this document carries the same `fisId` and `tezgah`, so
            // the server can match it to this document.
            Kuyruk.Ekle("BELGE", new
            {
                fisId,
                tezgah = 77,
                kasa = "001",
                saat = DateTime.Now,
                kasiyer = "TEST",
                toplam = 120.50m,
                kdv = 10.95m,
                matrah = 95.00m,
                kalem = 1,
                nakit = false,
                raw = new { tur = "FIS", odemeler = new[] { new { tur = "NAKIT", tut = 130.00m } } },
            });
            Kuyruk.Ekle("IPTAL", new { fisId, tezgah = 77, zaman = DateTime.Now, kasiyer = "TEST" });
            // `Simdi` wakes the sync loop so the items are sent now instead of after the current
            // wait.
            SenkServis.Aktif?.Simdi();
            // The queue count is polled every 500 ms for up to 60 s.
            var t0 = DateTime.Now;
            while (Kuyruk.Sayi() > 0 && (DateTime.Now - t0).TotalSeconds < 60) Thread.Sleep(500);
            var srv = SenkServis.Aktif;
            Ln($"Kuyrukta kalan: {Kuyruk.Sayi()} · gönderilen: {srv?.ToplamGonderilen} · son hata: {srv?.SonHata}");
            if (Kuyruk.Sayi() > 0) return 2;

            // 2) Merkez: belge geldi mi, iptal işlendi mi?
            bool iptalli = false;
            // The database is polled about once a second for up to 40 tries, with a new connection
            // each time. The loop stops as soon as the IPTAL column reads 1.
            for (int i = 0; i < 40 && !iptalli; i++)
            {
                System.Threading.Thread.Sleep(1000);
                using var c = new SqlConnection(merkezCs);
                c.Open();
                using var cmd = new SqlCommand("SELECT TOPLAM, IPTAL, ISNULL(SORUN,'') FROM TBL_M_BELGE WHERE SUBE='TEST01' AND KASA='001' AND FISID=@i", c);
                cmd.Parameters.AddWithValue("@i", fisId);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    Ln($"Merkezde belge: toplam {r.GetDecimal(0)} · iptal {r.GetValue(1)} · sorun '{r.GetString(2)}'");
                    iptalli = Convert.ToInt32(r.GetValue(1)) == 1;
                }
            }
            using (var c = new SqlConnection(merkezCs))
            {
                c.Open();
                // `ExecuteScalar` returns the first column of the first row for the branch. This
                // query does not filter on KASA.
                using var cmd = new SqlCommand("SELECT SURUM + ' · ' + MAKINE + ' · ' + CONVERT(varchar, SONBAGLANTI, 120) FROM TBL_M_KASA WHERE SUBE='TEST01'", c);
                Ln("Merkezdeki kasa kaydı: " + cmd.ExecuteScalar());
            }
            // Stops the sync thread started by `Kaydol` before the result is written.
            SenkServis.Aktif?.Durdur();
            Ln(iptalli ? "SONUÇ: BAŞARILI" : "SONUÇ: belge merkezde işlenmedi");
            return iptalli ? 0 : 3;
        }
        catch (Exception ex) { Ln("HATA: " + ex); return 9; }
    }
}
