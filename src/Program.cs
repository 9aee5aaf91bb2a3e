/*
 * Chooses one run mode from the command-line switches before any main window opens. It first pins
 * the working directory, prepares folders, routes global exceptions to the log, loads the local
 * config and applies theme and language. The switch branches are checked in a fixed order. Each
 * test branch that runs writes a text report, to the path in the next argument or a default name,
 * and returns an exit code. Otherwise a named mutex stops a second copy from running for the same
 * till. Then the price-check form, the demo or the main form opens once the database is
 * initialised, and the agreement and setup forms appear if the connection fails.
 */
using System.IO.Ports;

namespace OblaLin;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Relative paths, such as default report names like "kurulum-testi.txt", resolve next to
        // the executable. If this fails, the error is ignored and the inherited directory stays.
        try { Environment.CurrentDirectory = AppContext.BaseDirectory; } catch { }
        Klasorler.Hazirla();
        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to the ThreadException handler below, which
        // only logs them, so the application keeps running instead of showing the default error
        // dialog.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => Log.Write("HATA: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException +=
            (s, e) => { GorevCubugu.Goster(); Log.Write("ÖLÜMCÜL HATA: " + e.ExceptionObject); };
        AppDomain.CurrentDomain.ProcessExit += (s, e) => GorevCubugu.Goster();
        // SetObserved marks the logged task exception as handled so the runtime does not escalate
        // it.
        TaskScheduler.UnobservedTaskException += (s, e) => { Log.Write("ARKA PLAN HATASI: " + e.Exception); e.SetObserved(); };
        var cfg = LocalConfig.Load();
        // Read once here: it blocks e-Belge network use just below, and after the mutex it selects
        // the price-check form instead of the main form.
        var fiyatGoster = args.Contains("--fiyat-gor");
        T.Apply(cfg.Theme);
        // An empty or missing language becomes "TR"; any other value is upper-cased, so "en"
        // becomes "EN".
        L.Code = string.IsNullOrEmpty(cfg.Lang) ? "TR" : cfg.Lang.ToUpperInvariant();
        // The desktop shortcut is created only when none of these switches is present.
        if (args.Any(x => x is "--veri-testi" or "--simulasyon" or "--senk-testi" or "--ekran-testi" or "--fiyat-gor-testi" or "--qrmenu-testi" or "--lisans-testi" or "--guncelleme-testi") || fiyatGoster)
            EBelge.AgYasak = true;   // BR-67: test/simulasyon e-Belge'ye VERI GONDEREMEZ
        else
            Klasorler.MasaustuKisayolu();
        // Online licensing starts only when no argument begins with "--", so every switch mode
        // skips it, including --bekle-pid and --tanitim-yenile.
        if (!args.Any(x => x.StartsWith("--"))) CevrimiciLisans.Baslat(cfg.KasaNo);
        var kur = Array.IndexOf(args, "--sql-kur-testi");
        if (kur >= 0)
        {
            // The argument after the switch is the report path. The word "ssms" anywhere in the
            // arguments also asks for the management tools.
            var cikti = kur + 1 < args.Length ? args[kur + 1] : "sql-kur-testi.txt";
            var sb = new System.Text.StringBuilder();
            var ssmsDe = args.Contains("ssms");
            sb.AppendLine($"ÖNCE: SQL {(SqlKurulum.YerelSqlVar() ? "var" : "yok")} · SSMS {(SqlKurulum.SsmsVar() ? "var" : "yok")}");
            // ImzaDurumu returns (accepted, detail). The program's own executable is expected to
            // be rejected, and a Windows system file is checked next for comparison.
            var imza = SqlKurulum.ImzaDurumu(Application.ExecutablePath);
            sb.AppendLine($"İMZA DENETİMİ: imzasız dosya (OblaLin.exe) {(imza.Item1 ? "KABUL EDİLDİ (HATA)" : "reddedildi (doğru)")} · {imza.Item2}");
            var windowsImza = SqlKurulum.ImzaDurumu(Path.Combine(Environment.SystemDirectory, "..", "explorer.exe"));
            sb.AppendLine($"İMZA DENETİMİ: Windows dosyası (explorer.exe) · {(windowsImza.Item1 ? "kabul" : "ret")} · {windowsImza.Item2}");
            var z = DateTime.Now;
            // The server is installed only if no local instance exists, and the tools only if
            // "ssms" was given and they are missing. Progress callbacks are discarded. Elapsed
            // minutes are measured from z.
            var k = SqlKurulum.Kur(!SqlKurulum.YerelSqlVar(), ssmsDe && !SqlKurulum.SsmsVar(), _ => { }, 55);
            sb.AppendLine($"KURULUM: {(k.Item1 ? "BAŞARILI" : "BAŞARISIZ")} · {(int)(DateTime.Now - z).TotalMinutes} dk · {k.Item2}");
            sb.AppendLine($"SONRA: SQL {(SqlKurulum.YerelSqlVar() ? "var" : "yok")} · SSMS {(SqlKurulum.SsmsVar() ? "var · " + SqlKurulum.SsmsYolu() : "yok")}");
            try
            {
                // A failure here, such as no reachable instance, goes into the report instead of
                // aborting, so the log files below are still collected.
                Db.Init("Server=.\\SQLEXPRESS;Database=OBLALIN_KURTEST;Trusted_Connection=True;TrustServerCertificate=True");
                sb.AppendLine("VERİTABANI: oluşturuldu · " + Convert.ToString(Db.Scalar("SELECT CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(40)) + ' · ' + CAST(SERVERPROPERTY('Edition') AS NVARCHAR(60)) + ' · ' + CAST(SERVERPROPERTY('Collation') AS NVARCHAR(60))")));
                sb.AppendLine("YEDEK: " + Repo.BackupDb(null));
            }
            catch (Exception ex) { sb.AppendLine("VERİTABANI: HATA " + ex.Message); }
            // Blank lines and "Preparing:" lines are dropped from each KURULUM_*.log, and the last
            // 160 remaining lines are kept. With 500 kept lines, 340 are skipped. Unreadable logs
            // are ignored.
            var sqlLogKlasor = Directory.Exists(Klasorler.LogSql) ? Directory.GetFiles(Klasorler.LogSql, "KURULUM_*.log") : Array.Empty<string>();
            foreach (var günlük in sqlLogKlasor)
                try
                {
                    var satır = File.ReadAllLines(günlük).Where(x => x.Trim().Length > 0 && !x.StartsWith("Preparing:")).ToArray();
                    sb.AppendLine($"--- {Path.GetFileName(günlük)} (son 70 satır)");
                    foreach (var x in satır.Skip(Math.Max(0, satır.Length - 160))) sb.AppendLine(x);
                }
                catch { }
            File.WriteAllText(cikti, sb.ToString());
            // The exit code is 0 only when Kur reported success, otherwise 1.
            return k.Item1 ? 0 : 1;
        }
        var lis = Array.IndexOf(args, "--lisans-testi");
        if (lis >= 0)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                // After the switch come the report path and then two optional values. When the
                // first of them is given, the heading marks the run as against the server.
                var r = CevrimiciLisansTest.Calistir(lis + 2 < args.Length ? args[lis + 2] : null, lis + 3 < args.Length ? args[lis + 3] : null);
                sb.AppendLine($"ÇEVRİMİÇİ LİSANS: {r.Item1} kontrol, {r.Item2.Count} hata" + (lis + 2 < args.Length ? " (sunucuya karşı)" : " (sunucusuz)"));
                foreach (var h in r.Item2) sb.AppendLine("  HATA: " + h);
            }
            catch (Exception ex) { sb.AppendLine("ÇEVRİMİÇİ LİSANS: TEST ÇÖKTÜ " + ex); }
            // The report is written even if the test threw, and the exit code is 0 either way.
            File.WriteAllText(lis + 1 < args.Length ? args[lis + 1] : "lisans-testi.txt", sb.ToString());
            return 0;
        }
        var gun = Array.IndexOf(args, "--guncelleme-testi");
        if (gun >= 0)
        {
            string ozet;
            try { ozet = Guncelleme.Denetle(); }
            catch (Exception ex) { ozet = "GÜNCELLEME: TEST ÇÖKTÜ " + ex; }
            File.WriteAllText(gun + 1 < args.Length ? args[gun + 1] : "guncelleme-testi.txt", ozet);
            return 0;
        }
        var qr = Array.IndexOf(args, "--qrmenu-testi");
        if (qr >= 0)
        {
            string ozet;
            // The report path comes first, then up to three optional values passed to Denetle.
            // Missing values are passed as null.
            try { ozet = QrMenuSenk.Denetle(qr + 2 < args.Length ? args[qr + 2] : null, qr + 3 < args.Length ? args[qr + 3] : null, qr + 4 < args.Length ? args[qr + 4] : null); }
            catch (Exception ex) { ozet = "QR MENÜ BAĞLANTISI: TEST ÇÖKTÜ " + ex; }
            File.WriteAllText(qr + 1 < args.Length ? args[qr + 1] : "qrmenu-testi.txt", ozet);
            return 0;
        }
        var kurTe = Array.IndexOf(args, "--kurulum-testi");
        if (kurTe >= 0)
        {
            Klasorler.MasaustuKisayolu();
            var sb = new System.Text.StringBuilder();
            // Lists every subfolder below the program folder in sorted order, then checks whether
            // the desktop shortcut and the icon file exist.
            foreach (var d in Directory.GetDirectories(AppContext.BaseDirectory, "*", SearchOption.AllDirectories).OrderBy(x => x))
                sb.AppendLine("KLASÖR " + Path.GetRelativePath(AppContext.BaseDirectory, d));
            var kisayol = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "OblaLin.lnk");
            sb.AppendLine("KISAYOL " + (File.Exists(kisayol) ? "VAR " + kisayol : "YOK " + kisayol));
            sb.AppendLine("SİMGE " + (File.Exists(Path.Combine(Klasorler.Ico, "oblalin.ico")) ? "VAR" : "YOK"));
            {
                // A fixed reply with two records checks that TarayiciCevabi returns (server,
                // instance, version) tuples in order, and that empty or malformed input yields no
                // entries.
                var örnek = "ServerName;KASA2;InstanceName;SQLEXPRESS;IsClustered;No;Version;16.0.1000.6;tcp;1433;;"
                    + "ServerName;KASA2;InstanceName;MSSQLSERVER;IsClustered;No;Version;15.0.2000.5;tcp;1433;np;\\\\KASA2\\pipe\\sql\\query;;";
                var c = SqlKurulum.TarayiciCevabi(örnek); var bozuk = SqlKurulum.TarayiciCevabi("");
                var ayrıştırma = c.Count == 2 && c[0] == ("KASA2", "SQLEXPRESS", "16.0.1000.6")
                    && c[1] == ("KASA2", "MSSQLSERVER", "15.0.2000.5")
                    && bozuk.Count == 0 && SqlKurulum.TarayiciCevabi("bozuk;veri").Count == 0;
                sb.AppendLine("SQL SERVER BULMA: cevap ayrıştırma " + (ayrıştırma ? "doğru" : "HATALI"));
                // A live scan follows, showing each instance found as its first field with the
                // second field in parentheses.
                var bundlar = SqlKurulum.SunuculariBul();
                sb.AppendLine("SQL SERVER BULMA: bu makinede bulunan " + bundlar.Count + " · "
                    + string.Join(" | ", bundlar.Select(x => x.Item1 + " (" + x.Item2 + ")")));
            }
            // Each driver self-test returns (check count, error list). Every error gets its own
            // line, and a crash is recorded so the remaining checks still run.
            try
            {
                var h = OblaLin.Okc.HuginTest.Calistir();
                sb.AppendLine($"HUGIN SÜRÜCÜ: {h.Item1} kontrol, {h.Item2.Count} hata");
                foreach (var e in h.Item2) sb.AppendLine("  HATA: " + e);
            }
            catch (Exception ex) { sb.AppendLine("HUGIN SÜRÜCÜ: TEST ÇÖKTÜ " + ex); }
            try
            {
                var h = OblaLin.Okc.TokenTest.Calistir();
                sb.AppendLine($"BEKO/TOKEN SÜRÜCÜ: {h.Item1} kontrol, {h.Item2.Count} hata");
                foreach (var e in h.Item2) sb.AppendLine("  HATA: " + e);
            }
            catch (Exception ex) { sb.AppendLine("BEKO/TOKEN SÜRÜCÜ: TEST ÇÖKTÜ " + ex); }
            sb.AppendLine("ÇEVRİMİÇİ LİSANS: " + (CevrimiciLisans.Etkin ? "AÇIK (açık anahtar gömülü)" : "kapalı (açık anahtar henüz gömülmedi; program eskisi gibi çalışır)"));
            // The png path lies in the report's folder. Without a report argument, "x.txt" stands
            // in, so the image goes to the working directory. On a load failure, the exception
            // type and message are recorded.
            try { sb.Append(FrDeneme.Calistir(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(kurTe + 1 < args.Length ? args[kurTe + 1] : "x.txt"))!, "fr-ornek.png"))); }
            catch (Exception ex) { sb.AppendLine("FASTREPORT: YÜKLENEMEDİ " + ex.GetType().Name + ": " + ex.Message); }
            try
            {
                // The text must contain clause "12. UYUŞMAZLIK", and no acceptance may exist
                // before KabulYaz. Afterwards acceptance must exist, and SOZLESME_KABUL.txt from
                // the data folder is echoed.
                var sozlesmeMetni = SozlesmeForm.Metin();
                sb.AppendLine($"SÖZLEŞME: sürüm {"2026-11"} · {sozlesmeMetni.Length} karakter · 12 madde "
                    + (sozlesmeMetni.Contains("12. UYUŞMAZLIK") ? "tam" : "EKSİK") + " · kabul öncesi "
                    + (SozlesmeForm.KabulEdilmis() ? "KABUL GÖRÜNÜYOR (HATA)" : "kabul yok (doğru)"));
                SozlesmeForm.KabulYaz();
                sb.AppendLine("SÖZLEŞME: kabul sonrası " + (SozlesmeForm.KabulEdilmis() ? "kabul var (doğru)" : "KABUL YOK (HATA)")
                    + " · " + File.ReadAllText(Path.Combine(Klasorler.Data, "SOZLESME_KABUL.txt")).Trim());
                var sozPng = kurTe + 1 < args.Length ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[kurTe + 1]))!, "sozlesme.png") : "sozlesme.png";
                using var soz = new SozlesmeForm() { WindowState = FormWindowState.Normal, StartPosition = FormStartPosition.Manual,
                    Location = new Point(0, 0), Size = new Size(1366, 768) };
                // DoEvents lets the form at 1366×768 lay out and paint before ScreenTest.Ciz draws
                // its client area into the bitmap saved as sozlesme.png.
                soz.Show(); Application.DoEvents();
                using var snap = new Bitmap(soz.ClientSize.Width, soz.ClientSize.Height);
                ScreenTest.Ciz(soz, snap, new Rectangle(Point.Empty, soz.ClientSize));
                snap.Save(sozPng, System.Drawing.Imaging.ImageFormat.Png);
                sb.AppendLine("SÖZLEŞME: ekran görüntüsü alındı");
            }
            catch (Exception ex) { sb.AppendLine("SÖZLEŞME: HATA " + ex.Message); }
            File.WriteAllText(kurTe + 1 < args.Length ? args[kurTe + 1] : "kurulum-testi.txt", sb.ToString());
            return 0;
        }
        var veri = Array.IndexOf(args, "--veri-testi");
        // Needs two following arguments. With fewer, execution falls through to the later branches
        // and can end in a normal start.
        if (veri >= 0 && veri + 2 < args.Length) return VeriTesti.Run(args[veri + 1], args[veri + 2]);
        var senk = Array.IndexOf(args, "--senk-testi");
        if (senk >= 0 && senk + 2 < args.Length)
        {
            // The OBLALIN_CS environment variable, when set, replaces the configured connection
            // string.
            Db.Init(Environment.GetEnvironmentVariable("OBLALIN_CS") ?? cfg.ConnectionString);
            // The central connection string comes only from OBLALIN_MERKEZ_CS and is null when
            // that variable is unset.
            return SenkTesti.Run(args[senk + 1], args[senk + 2], Environment.GetEnvironmentVariable("OBLALIN_MERKEZ_CS"));
        }
        var sim = Array.IndexOf(args, "--simulasyon");
        if (sim >= 0 && sim + 1 < args.Length)
        {
            // Count and seed default to 1000 and 42 when missing or not integers. For example,
            // "--simulasyon x abc" runs 1000 with seed 42.
            var adet = (sim + 2 < args.Length && int.TryParse(args[sim + 2], out var n)) ? n : 1000;
            var tohum = (sim + 3 < args.Length && int.TryParse(args[sim + 3], out var t)) ? t : 42;
            // An argument like "okc=abc" allows a fake device and sets the simulated type to
            // "ABC_TEST".
            var okc = args.FirstOrDefault(x => x.StartsWith("okc=", StringComparison.OrdinalIgnoreCase));
            if (okc != null)
            {
                OblaLin.Okc.OkcFactory.SahteIzin = true;
                PosView.SimOkcTipi = okc[4..].ToUpperInvariant() + "_TEST";
            }
            CevrimiciLisans.DenetimModu = true;
            return PosView.Simulasyon(args[sim + 1], adet, tohum);
        }
        var fg = Array.IndexOf(args, "--fiyat-gor-testi");
        if (fg >= 0)
        {
            // Both checks append to one rapor.txt, and each catches its own crash, so a failing
            // price-check still lets the restaurant-table check run.
            var klasor = fg + 1 < args.Length ? args[fg + 1] : Path.Combine(AppContext.BaseDirectory, "fiyatgor-testi");
            Directory.CreateDirectory(klasor);
            string ozet;
            try
            {
                var veriKaynak = Environment.GetEnvironmentVariable("OBLALIN_CS");
                // Here an empty OBLALIN_CS also falls back to the configured connection string.
                Db.Init(string.IsNullOrEmpty(veriKaynak) ? cfg.ConnectionString : veriKaynak);
                ozet = FiyatGorForm.Denetle(klasor);
            }
            catch (Exception ex) { ozet = "FİYAT GÖR: TEST ÇÖKTÜ " + ex; }
            try { ozet += PosView.RestoranDenetle(); }
            catch (Exception ex) { ozet += "RESTORAN MASALARI: TEST ÇÖKTÜ " + ex + "\n"; }
            File.WriteAllText(Path.Combine(klasor, "rapor.txt"), ozet);
            return 0;
        }
        var ekran = Array.IndexOf(args, "--ekran-testi");
        if (ekran >= 0)
        {
            var klasor = ekran + 1 < args.Length ? args[ekran + 1] : Path.Combine(AppContext.BaseDirectory, "ekran-testi");
            var veriKaynak = Environment.GetEnvironmentVariable("OBLALIN_CS");
            try
            {
                Db.Init(string.IsNullOrEmpty(veriKaynak) ? cfg.ConnectionString : veriKaynak);
                // A fresh config with till "001" and a simulator device keeps the screen test away
                // from the real till settings; it is never saved over the till's oblalin.json.
                return ScreenTest.Run(new LocalConfig { KasaNo = "001", OkcType = "SIMULATOR", Deneme = true }, klasor);
            }
            catch (Exception ex)
            {
                // If the screen test cannot start, the error goes to rapor.txt in the same folder
                // and the exit code is 1.
                Directory.CreateDirectory(klasor);
                File.WriteAllText(Path.Combine(klasor, "rapor.txt"),
                    "EKRAN TESTİ BAŞLATILAMADI\n" + ex);
                return 1;
            }
        }
        var bekle = Array.IndexOf(args, "--bekle-pid");
        // GetProcessById throws for an unknown id, and that error is swallowed. In every case a
        // further 1.5 s pause follows, then startup continues normally.
        if (bekle >= 0 && bekle + 1 < args.Length && int.TryParse(args[bekle + 1], out var apid))
        {
            // Mono's WaitForExit returns at once for a process this one did not start, so HasExited is
            // polled for the same 20 seconds.
            try { using var ap = System.Diagnostics.Process.GetProcessById(apid); for (var t = 0; t < 200 && !ap.HasExited; t++) Thread.Sleep(100); }
            catch { }
            Thread.Sleep(1500);
        }
        // One name per till number, or a single name in demo mode. "Local\\" limits it to the
        // current session, so tills with different numbers can run side by side.
        var mutexName = Tanitim.Acik ? "Local\\OblaLin_Tanitim" : "Local\\OblaLin_Kasa_" + cfg.KasaNo;
        using var mutex = new Mutex(false, mutexName);
        bool owned;
        // Waits up to 8 s for another holder to release. An abandoned mutex counts as owned. If it
        // is not obtained, the process exits quietly with 0, and the using keeps it held until
        // Main returns.
        try { owned = mutex.WaitOne(TimeSpan.FromSeconds(8)); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned) return 0;
        if (fiyatGoster)
        {
            // If the connection fails, the setup form is shown with the error text. Unlike a
            // normal start, the agreement form is not shown first.
            try { Db.Init(cfg.ConnectionString); }
            catch (Exception ex)
            {
                using var setup = new SetupForm(cfg, ex.Message);
                Application.Run(setup);
                if (!setup.Ok) return 0;
            }
            Application.Run(new FiyatGorForm());
            return 0;
        }
        if (Tanitim.Acik)
        {
            try
            {
                // The flag passed to DbHazirla is whether --tanitim-yenile was given. Any failure
                // is logged, shown to the user, and ends with exit code 1.
                Db.Init(Tanitim.DbHazirla(cfg.ConnectionString, Array.IndexOf(args, "--tanitim-yenile") >= 0));
                Application.Run(new MainForm(cfg));
            }
            catch (Exception ex)
            {
                Log.Write("TANITIM açılamadı: " + ex);
                MessageBox.Show("Tanıtım programı açılamadı:\n" + ex.Message
                    + "\n\nOblaLinTanitim.exe'yi OblaLin.exe ile aynı klasöre koyun; SQL Server'a bağlanabilmeli.", "OblaLin Tanıtım");
                return 1;
            }
            return 0;
        }
        try
        {
            Db.Init(cfg.ConnectionString);
        }
        catch (Exception ex)
        {
            // The agreement is shown only when the connection fails and it has not been accepted
            // yet. Declining it, or cancelling setup, exits with 0 without the main form. After
            // setup reports Ok, MainForm opens with the same cfg.
            if (!SozlesmeForm.KabulEdilmis())
            {
                using var soz = new SozlesmeForm();
                Application.Run(soz);
                if (!soz.Kabul) return 0;
            }
            using var setup = new SetupForm(cfg, ex.Message);
            Application.Run(setup);
            if (!setup.Ok) return 0;
        }
        Application.Run(new MainForm(cfg));
        return 0;
    }
}
