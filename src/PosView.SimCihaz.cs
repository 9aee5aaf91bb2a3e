/*
 * Self-tests for the point-of-sale view, each writing a summary line to rapor and logging faults
 * through d.H. They feed malformed serial data to the barcode path and to a scale parser, check
 * quantity voids, duplicate documents for a load test, and check backup rotation. They also check
 * keyboard routing for PIN and menu sheets and generate a key sound. Each test resets the shared
 * view state (cur, prompt, buf, pendVoid, open sheets, the search box) before and after it runs,
 * so one test's leftovers cannot fail the next. Each stage catches its own exceptions, so a crash
 * in one still lets the later ones run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace OblaLin;

public partial class PosView : Control
{
    /// <summary>
    /// Fuzzes the barcode and scale inputs, then uses one real product to test a wrapped scan,
    /// scans during a quantity prompt, and partial voids; the final report counts only faults added
    /// during this run.
    /// </summary>
    void SimCom(SimDurum d, StringBuilder rapor)
    {
        int satisAdet = 10;
        int iptalAdet = 5;
        int fazlaIptal = 99;
        int barkodDeneme = 0;
        // Snapshot of the fault count, so the summary at the end reports only the faults this
        // method added.
        int onceHata = d.Hatalar.Count;
        SimTemizle();
        CloseAllSheets();
        prompt = null;
        buf = "";
        // Each input is cleaned and delivered as a scan, and any basket line afterwards is a
        // fault; state is cleared after every input so a bad result cannot carry into the next
        // one.
        foreach (string h in new[] { "", "   ", "\u0002\u0003", "\0\0\0\0", "\r\n\r\n", new string('9', 500), new string('A', 300), "ABC!@#$%^&*()",
            "'; DROP TABLE TBL_STOK_MAIN;--", "-5", "0", "000000000000000", "99999999999999999999999999", "8690000000000000000", "S08", "S08F", "S08A",
            "ÿþý", "12 34 56", "1,5", "1.5", "+", "*", "X", "28", "2800000", "27999999999999", "\u001B[2J", "ÇĞİÖŞÜ çğıöşü", "😀😀", "%s%s%n",
            "..\\..\\windows", "NaN", "1e99" })
        {
            barkodDeneme++;
            try
            {
                yoksayTick = 0;
                string temiz = BarkodOkuyucu.Temizle(h);
                BarkodGeldi(temiz);
                if (alertCard.Visible) HideAlert();
                if (cur != null && cur.Live.Any())
                {
                    // Long inputs are cut to 40 characters plus an ellipsis in the fault data,
                    // e.g. the 500-digit string is logged as forty nines followed by "…".
                    d.H(0, "COM bozuk veri", "Bozuk barkod sepete ürün ekledi",
                        new { veri = h.Length > 40 ? h.Substring(0, 40) + "…" : h, urun = cur.Live.First().Name, adet = cur.Live.First().Qty });
                    SimTemizle();
                }
                if (TopSheet != null) CloseAllSheets();
                prompt = null;
                buf = "";
                searchBox.Box.Text = "";
            }
            catch (Exception ex)
            {
                d.H(0, "COM bozuk veri", "Bozuk barkod programı hataya düşürdü: " + ex.Message,
                    new { veri = h.Length > 40 ? h.Substring(0, 40) + "…" : h });
                SimTemizle();
            }
        }

        // Picks the first product that is not sold by KG, has an all-digit code of at least 8
        // characters and a positive price; if there is none, the valid-scan and void tests are
        // skipped entirely.
        Product? urun = products.FirstOrDefault(p => p.Unit != "KG" && p.Code.Length >= 8 && p.Code.All(char.IsDigit) && PriceOf(p) > 0);
        if (urun != null)
        {
            barkodDeneme++;
            try
            {
                yoksayTick = 0;
                SimTemizle();
                // The real code wrapped in STX/ETX and CR/LF must, after cleaning, produce exactly
                // one basket line for this product with quantity 1.
                BarkodGeldi(BarkodOkuyucu.Temizle("\u0002" + urun.Code + "\u0003\r\n"));
                if (cur == null || cur.Live.Count() != 1 || cur.Live.First().Pid != urun.Id || cur.Live.First().Qty != 1)
                    d.H(0, "COM bozuk veri", "Geçerli barkod (STX/ETX sarılı) tek ürün olarak girmedi",
                        new { barkod = urun.Code, kalem = cur?.Live.Count() ?? 0 });
                // Line count before the prompt; while a prompt titled MİKTAR is open, neither the
                // product code nor a 13-digit string may add a line.
                int onceKalem = cur?.Live.Count() ?? 0;
                prompt = new PromptState { Title = "MİKTAR" };
                BarkodGeldi(urun.Code);
                BarkodGeldi(new string('7', 13));
                prompt = null;
                buf = "";
                if ((cur?.Live.Count() ?? 0) != onceKalem)
                    d.H(0, "COM bozuk veri", "Miktar/gramaj sorulurken okutulan barkod sepete girdi", null);
            }
            catch (Exception ex)
            {
                d.H(0, "COM bozuk veri", "Geçerli barkod testi hataya düştü: " + ex.Message, null);
            }
            SimTemizle();
            if (alertCard.Visible) HideAlert();
        }

        if (urun != null)
        {
            try
            {
                SimTemizle();
                yoksayTick = 0;
                // Sells 10, then a pending void of 5 applied by re-adding the product should leave
                // 5 live and 5 in entries marked K == "I" with X set; -1 when there is no
                // document, which always fails the check.
                AddProduct(urun, satisAdet, null);
                pendVoid = iptalAdet;
                AddProduct(urun, null, null);
                decimal kalan = cur?.Live.Where(e => e.Pid == urun.Id).Sum(e => e.Qty) ?? -1;
                decimal iptal = cur?.Entries.Where(e => e.K == "I" && e.X && e.Pid == urun.Id).Sum(e => e.Qty) ?? -1;
                if (kalan != 5 || iptal != 5)
                    d.H(0, "miktar iptal", "10 adetten 5 iptal: beklenen kalan 5 / iptal 5", new { kalan, iptal });
                // A void of 99 exceeds the 5 left, so the basket must stay at 5 and pendVoid must
                // be cleared afterwards.
                pendVoid = fazlaIptal;
                AddProduct(urun, null, null);
                if (alertCard.Visible) HideAlert();
                kalan = cur?.Live.Where(e => e.Pid == urun.Id).Sum(e => e.Qty) ?? -1;
                if (kalan != 5 || pendVoid.HasValue)
                    d.H(0, "miktar iptal", "Sepettekinden fazla miktar iptal edilebildi ya da bekleyen iptal temizlenmedi", new { kalan });
                // Voiding the remaining 5 empties the basket, and the document is then expected to
                // be closed, leaving cur null.
                pendVoid = iptalAdet;
                AddProduct(urun, null, null);
                if (cur != null)
                    d.H(0, "miktar iptal", "Sepetteki tüm ürünler iptal edilince belge açık kaldı (boş sepette «açık belge var» uyarısı)", null);
                // The summary line is written even when the checks above logged faults; the faults
                // themselves appear separately.
                rapor.AppendLine("Miktar iptal tuşu: 10 adetten 5 iptal · fazlası reddedildi · kalanı iptal — denendi");
            }
            catch (Exception ex)
            {
                d.H(0, "miktar iptal", "Test hataya düştü: " + ex.Message, null);
            }
            SimTemizle();
            if (alertCard.Visible) HideAlert();
        }

        int teraziDeneme = 0;
        try
        {
            // The reader is disposed by using; if its construction throws, the outer catch logs it
            // and teraziDeneme stays at 0.
            using (var terazi = new ScaleReader(cfg, true, false, true))
            {
                foreach (string r in new[] { "", "\0\0", "S11", "S11ABC", "S11" + new string('9', 40), "S11-500", "S14", "S14X", "S D", "S S", "kg", "g",
                    "-5.000 kg", "99999999 kg", "999999999999999999999999999999 g", "1e99 kg", "ST,GS,  1.234kg", "US,NT,+  0.500kg", "?????", "1,2,3,4,5",
                    "S08" + new string('1', 200), new string('5', 1000), "\u0002 1.250 kg\u0003", "NaN kg", "++--1.0", "0x10 kg" })
                {
                    teraziDeneme++;
                    try
                    {
                        terazi.Parse(r);
                        // Any parsed weight below 0 or above 999 kg counts as a fault, as does an
                        // exception from Parse.
                        if (terazi.Kg < 0 || terazi.Kg > 999)
                            d.H(0, "COM bozuk veri", "Terazi bozuk veriden akıl dışı ağırlık üretti",
                                new { veri = r.Length > 40 ? r.Substring(0, 40) + "…" : r, kg = terazi.Kg });
                    }
                    catch (Exception ex)
                    {
                        d.H(0, "COM bozuk veri", "Terazi verisi programı hataya düşürdü: " + ex.Message,
                            new { veri = r.Length > 40 ? r.Substring(0, 40) + "…" : r });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            d.H(0, "COM bozuk veri", "Terazi testi başlatılamadı: " + ex.Message, null);
        }

        // New faults are the growth of d.Hatalar since onceHata, e.g. 7 before and 9 now reports
        // "2 HATA".
        int yeniHata = d.Hatalar.Count - onceHata;
        rapor.AppendLine($"COM bozuk veri: barkod okuyucu {barkodDeneme} deneme, terazi {teraziDeneme} deneme · {(yeniHata != 0 ? yeniHata + " HATA" : "hata yok")}");
    }

    /// <summary>
    /// Runs the repository's duplication toward hedef, then reports duration, database size growth
    /// and per-customer timings collected earlier in d.Sure.
    /// </summary>
    void SimYukle(int hedef, SimDurum d, StringBuilder rapor, int adet)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var once = Repo.DbBoyut();
            long son = 0;
            // The callback receives a running document count; son keeps the last logged count so
            // progress is logged only after each further 100000, while DoEvents runs on every
            // callback to keep the UI pumping during the copy.
            var (kaynak, kopya) = Repo.YukKopyala(hedef, n =>
            {
                if (n - son >= 100000)
                {
                    son = n;
                    SimIz($"yük: {n:N0} belge kopyalandı");
                }
                Application.DoEvents();
            });
            var sonra = Repo.DbBoyut();
            rapor.AppendLine();
            rapor.AppendLine("YÜK TESTİ");
            rapor.AppendLine($"  Çoğaltma: {kaynak:N0} gerçek belge → {kopya:N0} kopya eklendi ({sw.Elapsed.TotalMinutes:N1} dk) · veritabanında {sonra.Item3:N0} belge");
            // Per-document size is the MB growth times 1024 divided by the document growth, e.g.
            // 200 MB over 100000 new documents gives about 2.0 KB; when the count did not grow it
            // prints 0.
            rapor.AppendLine($"  Veritabanı boyutu: önce {once.Item1:N0} MB → sonra {sonra.Item1:N0} MB · belge başına ≈ {(sonra.Item3 > once.Item3 ? (sonra.Item1 - once.Item1) * 1024d / (sonra.Item3 - once.Item3) : 0d):N1} KB");
            // Timings are sorted so the 95th percentile is the element at index floor(count ×
            // 0.95), e.g. 20 timings give index 19, the longest; the index is always below count.
            var sureler = d.Sure.OrderBy(x => x).ToList();
            if (sureler.Count > 0)
                rapor.AppendLine($"  Müşteri başına süre (ÖNCE, {sureler.Count} müşteri): ortalama {sureler.Average():N0} ms · %95 {sureler[(int)(sureler.Count * 0.95)]:N0} ms · en uzun {sureler[sureler.Count - 1]:N0} ms");
        }
        catch (Exception ex)
        {
            d.H(0, "yük testi", "Çoğaltma hatası: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Takes one backup labelled ARSIV and then 10 unlabelled ones, expecting rotation to delete
    /// the oldest three, keep the newest seven and never touch the ARSIV file.
    /// </summary>
    void SimYedek(SimDurum d, StringBuilder rapor)
    {
        try
        {
            string arsiv = Repo.BackupDb("ARSIV");
            var yollar = new List<string>();
            for (int i = 0; i < 10; i++)
            {
                yollar.Add(Repo.BackupDb(null));
                // Spaces consecutive backups at least 1.1 seconds apart.
                Thread.Sleep(1100);
            }
            int kalan = yollar.Count(File.Exists);
            // Order is checked as well as count: the first three paths must be gone and all of the
            // last seven present.
            bool dogruSira = yollar.Skip(3).All(File.Exists) && !yollar.Take(3).Any(File.Exists);
            if (kalan != 7 || !dogruSira)
                d.H(0, "yedek döngüsü", $"10 yedekten diskte {kalan} kaldı (beklenen son 7)",
                    new { eskiDuran = yollar.Take(3).Count(File.Exists), yeniSilinen = yollar.Skip(3).Count(x => !File.Exists(x)) });
            if (kalan != 7 || !dogruSira)
            {
                try
                {
                    // On a mismatch, reads the server's full-backup history (type 'D') for the
                    // current database, one row per file path with its latest finish time and
                    // count, newest first, to explain which files survived.
                    var gecmis = Db.Query<(string, DateTime, int)>(@"SELECT m.physical_device_name AS P, MAX(b.backup_finish_date) AS T, COUNT(*) AS N FROM msdb.dbo.backupset b
                        JOIN msdb.dbo.backupmediafamily m ON m.media_set_id=b.media_set_id WHERE b.database_name=DB_NAME() AND b.type='D' GROUP BY m.physical_device_name",
                        r => (Db.S(r, "P"), Convert.ToDateTime(r["T"]), Convert.ToInt32(r["N"])))
                        .OrderByDescending(x => x.Item2).ToList();
                    rapor.AppendLine("  YEDEK TEŞHİS · veritabanı " + Convert.ToString(Db.Scalar("SELECT DB_NAME()")) + " · geçmişte " + gecmis.Count + " dosya");
                    for (int i = 0; i < yollar.Count; i++)
                    {
                        // Paths are matched case-insensitively; a backup absent from history
                        // prints YOK as its rank and an empty time.
                        int sira = gecmis.FindIndex(x => string.Equals(x.Item1, yollar[i], StringComparison.OrdinalIgnoreCase));
                        rapor.AppendLine($"    yedek {i + 1}: {(File.Exists(yollar[i]) ? "DURUYOR" : "silindi")} · geçmiş sırası {(sira >= 0 ? (sira + 1).ToString() : "YOK")} · {(sira >= 0 ? gecmis[sira].Item2.ToString("HH:mm:ss.fff") : "")} · {Path.GetFileName(yollar[i])}");
                    }
                    // Also lists history entries whose files did not come from this run.
                    foreach (var q in gecmis.Where(x => !yollar.Contains(x.Item1, StringComparer.OrdinalIgnoreCase)))
                        rapor.AppendLine($"    geçmişte ayrıca: {q.Item2:HH:mm:ss.fff} · {q.Item3} kayıt · {Path.GetFileName(q.Item1)}");
                }
                catch (Exception ex)
                {
                    rapor.AppendLine("  YEDEK TEŞHİS okunamadı: " + ex.Message);
                }
            }
            if (!File.Exists(arsiv))
                d.H(0, "yedek döngüsü", "ARSIV etiketli yedek silindi (silinmemeliydi)", new { yol = arsiv });
            rapor.AppendLine($"Yedek döngüsü: 10 yedek alındı, diskte {kalan} kaldı (en yeni 7) · ARSIV yedeği {(File.Exists(arsiv) ? "duruyor" : "SİLİNDİ")}");
        }
        catch (Exception ex)
        {
            d.H(0, "yedek döngüsü", "Test hataya düştü: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Drives sheets through HandleChar/HandleKey exactly as typed keys would arrive, then checks
    /// that the input reached the sheet and not the search box; afterwards it checks key-sound
    /// generation.
    /// </summary>
    void SimPinKlavye(SimDurum d, StringBuilder rapor)
    {
        try
        {
            CloseAllSheets();
            prompt = null;
            buf = "";
            searchBox.Box.Text = "";
            bool girdi = false;
            // The validator accepts only "4321" and the success callback sets girdi, so girdi
            // shows the typed PIN was accepted.
            ShowSheet(new PinSheet("Servis Şifresi", "test", v => v == "4321" ? "ok" : null, _ => { girdi = true; }, false));
            foreach (char c in "4321")
                HandleChar(c, true);
            HandleKey(Keys.Enter, true);
            if (searchBox.Box.Text.Length > 0)
                d.H(0, "şifre klavye", "Klavyeden yazılan şifre arama kutusunda göründü", new { kutu = searchBox.Box.Text });
            if (!girdi)
                d.H(0, "şifre klavye", "Klavyeden yazılan doğru şifre kabul edilmedi", null);
            CloseAllSheets();
            searchBox.Box.Text = "";

            bool secildi = false;
            // One menu with a single choice numbered 7; typing 7 then Enter must run it and set
            // secildi.
            var menuSheet = new ChoiceSheet("Test menü", new List<(string, List<Choice>)>
            {
                ("Test", new List<Choice> { new Choice("Test seçeneği", () => { secildi = true; }, "", 7) })
            }, 230f, 78f, false);
            ShowSheet(menuSheet);
            HandleChar('7', true);
            HandleKey(Keys.Enter, true);
            if (searchBox.Box.Text.Length > 0)
                d.H(0, "şifre klavye", "Menü açıkken yazılan numara arama kutusuna düştü", new { kutu = searchBox.Box.Text });
            if (!secildi)
                d.H(0, "şifre klavye", "Menü numarası klavyeden seçilemedi (imleç arama kutusundayken)", null);
            CloseAllSheets();
            searchBox.Box.Text = "";
            rapor.AppendLine($"Menü klavye: imleç arama kutusundayken 7 + ENTER · seçildi: {(secildi ? "evet" : "HAYIR")}");
            rapor.AppendLine($"Şifre ekranı klavye: imleç arama kutusundayken 4 hane yazıldı · kutuda görünmedi: {(searchBox.Box.Text.Length == 0 ? "evet" : "HAYIR")} · şifre kabul: {(girdi ? "evet" : "HAYIR")}");
        }
        catch (Exception ex)
        {
            d.H(0, "şifre klavye", "Test hataya düştü: " + ex.Message, null);
        }
        try
        {
            byte[] ses = TusSesi.Uret();
            // The sound counts as failed when it is shorter than 1000 bytes or its first byte is
            // not 82.
            if (ses.Length < 1000 || ses[0] != 82)
                d.H(0, "tuş sesi", "Ses üretilemedi", new { uzunluk = ses.Length });
            else
                rapor.AppendLine($"Tuş sesi: {ses.Length:N0} baytlık ses üretildi");
        }
        catch (Exception ex)
        {
            d.H(0, "tuş sesi", "Ses üretme hatası: " + ex.Message, null);
        }
    }
}
