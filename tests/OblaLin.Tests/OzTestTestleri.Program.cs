/*
 * Runs the built OblaLin.exe under mono, once per self-check switch, as a separate process. The
 * constructor copies the program into a temp app folder and creates the sql, home, overlay and out
 * folders. Baslat writes a shell script that unshare runs in new user, mount and network
 * namespaces. Calistir waits with a timeout, accepts only exit code 0 or 1, and collects all
 * output in cikti for failure messages. The tests then check the report files and that written
 * images are more than background. A second class drives the sales view and customer display form
 * in this process.
 */
using System.Diagnostics;
using System.Drawing;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Öz denetim anahtarları, kullanıcının başlattığı gibi: derlenmiş OblaLin.exe geçici bir klasöre
/// kopyalanır ve mono ile çalışır. Her çalışma yalnız geri döngü ağı olan bir ağ ad alanındadır (SQL tarayıcı
/// yayını, SQL Server indirmesi makineden çıkamaz); /usr/share (Mono'da CommonApplicationData) geçici bir
/// katmanla örtülür. Veritabanı stand-in'i ve ev klasörü de geçicidir.</summary>
public class OzTestProgramTestleri : IDisposable
{
    readonly string kok = Path.Combine(Path.GetTempPath(), "oblalin-anahtar-" + Guid.NewGuid().ToString("N"));
    const string DenemeCs = "Server=.\\SQLEXPRESS;Database=OZDENEME;Trusted_Connection=True";

    public OzTestProgramTestleri()
    {
        var kaynak = AppContext.BaseDirectory;   // xunit derlemeleri gölge klasöre kopyalayabilir: Location değil
        Directory.CreateDirectory(Path.Combine(kok, "app"));
        // Copies every .dll plus any file whose name starts with OblaLin.exe, so companion files
        // with that prefix come along.
        foreach (var d in Directory.GetFiles(kaynak).Where(x => x.EndsWith(".dll") || Path.GetFileName(x).StartsWith("OblaLin.exe")))
            File.Copy(d, Path.Combine(kok, "app", Path.GetFileName(d)));
        // ovl/u and ovl/w are the overlay's upper and work directories used by Baslat.
        foreach (var k in new[] { "sql", "home", "ovl/u", "ovl/w", "out" }) Directory.CreateDirectory(Path.Combine(kok, k));
    }

    public void Dispose()
    {
        // Errors are swallowed so cleanup never fails a test.
        try { Directory.Delete(kok, true); } catch { }
    }

    string Yol(string ad) => Path.Combine(kok, ad);
    readonly System.Text.StringBuilder cikti = new();

    Process Baslat(string[] args, string? cs = null)
    {
        var betik = Yol("calistir.sh");
        // The script brings up loopback and overlays /usr/share so writes land in ovl/u, exiting
        // 99 if that fails, then execs mono. Each argument is wrapped in single quotes, with an
        // inner ' written as '\'' so the shell passes it unchanged. Exit 99 fails Calistir's
        // 0-or-1 check.
        File.WriteAllText(betik, "ip link set lo up && mount -t overlay overlay -o lowerdir=/usr/share,upperdir=" + Yol("ovl/u") + ",workdir=" + Yol("ovl/w")
            + " /usr/share || exit 99\ncd " + kok + " && exec mono " + Yol("app/OblaLin.exe") + " "
            + string.Join(" ", args.Select(a => "'" + a.Replace("'", "'\\''") + "'")) + "\n");
        // With -r the caller maps to root inside a new user namespace, -m gives a private mount
        // namespace for the overlay, and -n gives a network namespace with only loopback.
        var psi = new ProcessStartInfo("unshare", "-rmn sh " + betik) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["OBLALIN_SQL_KLASOR"] = Yol("sql");
        psi.EnvironmentVariables["HOME"] = Yol("home");
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        // The inherited OBLALIN_CS is dropped, so only the cs argument, when given, reaches the
        // program.
        psi.EnvironmentVariables.Remove("OBLALIN_CS");
        if (cs != null) psi.EnvironmentVariables["OBLALIN_CS"] = cs;
        var p = Process.Start(psi)!;
        // Output and error lines arrive on separate threads, so both handlers lock cikti.
        p.OutputDataReceived += (_, e) => { lock (cikti) cikti.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (cikti) cikti.AppendLine(e.Data); };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        return p;
    }

    int Calistir(int saniye, string[] args, string? cs = null)
    {
        using var p = Baslat(args, cs);
        // On timeout the process is killed and the test fails with the output so far.
        if (!p.WaitForExit(saniye * 1000)) { p.Kill(); Assert.Fail("süre doldu: " + string.Join(" ", args) + "\n" + cikti); }
        // The wait without a timeout also waits for the redirected output handlers to finish, so
        // cikti is complete.
        p.WaitForExit();
        // Exit code 1 is allowed because some switches report their own failure that way.
        Assert.True(p.ExitCode is 0 or 1, "çıkış " + p.ExitCode + "\n" + cikti);
        return p.ExitCode;
    }

    string Oku(string ad) => File.ReadAllText(Yol(ad));

    /// <summary>Görüntü zeminden başka bir şey de içeriyor mu (Mono'da alt denetimler çizilmezse yalnız zemin kalır).</summary>
    static void Icerikli(string png)
    {
        using var bmp = new Bitmap(png);
        // Pixel (1,1) is taken as the background, and every fourth pixel in both directions is
        // compared. A 1366×768 image gives 342 × 192 = 65,664 samples, of which more than 200 must
        // differ.
        var zemin = bmp.GetPixel(1, 1);
        int farkli = 0;
        for (int y = 0; y < bmp.Height; y += 4)
            for (int x = 0; x < bmp.Width; x += 4)
                if (bmp.GetPixel(x, y) != zemin) farkli++;
        Assert.True(farkli > 200, png + ": zeminden farklı nokta " + farkli);
    }

    [Fact]
    public void Kurulum_testi_klasorleri_sozlesmeyi_ve_sozlesme_goruntusunu_raporlar()
    {
        Assert.Equal(0, Calistir(120, ["--kurulum-testi", Yol("out/rapor.txt")]));
        var r = Oku("out/rapor.txt");
        Assert.Contains("KLASÖR LOG/POS", r);
        Assert.Contains("SQL SERVER BULMA: cevap ayrıştırma doğru", r);
        Assert.Contains("12 madde tam · kabul öncesi kabul yok (doğru)", r);
        Assert.Contains("SÖZLEŞME: kabul sonrası kabul var (doğru)", r);
        Assert.Contains("SÖZLEŞME: ekran görüntüsü alındı", r);
        Icerikli(Yol("out/sozlesme.png"));
    }

    [Fact]
    public void Fiyat_gor_testi_fiyat_gor_ve_restoran_denetimlerini_hatasiz_raporlar()
    {
        // DenemeCs reaches the program through OBLALIN_CS.
        Assert.Equal(0, Calistir(120, ["--fiyat-gor-testi", Yol("out")], DenemeCs));
        var r = Oku("out/rapor.txt");
        Assert.StartsWith("FİYAT GÖR: 10 kontrol, 0 hata", r);
        Assert.Contains("RESTORAN MASALARI: 44 kontrol, 0 hata", r);
        Icerikli(Yol("out/fiyatgor-terazi.png"));
    }

    [Fact]
    public void Ekran_testi_her_ekrani_icerigiyle_cizer()
    {
        // Kasanın kendi ayar dosyası: ekran testinin ayarı (restoran ekranlarında kaydedilir) üzerine yazılmamalı.
        File.WriteAllText(Yol("app/oblalin.json"), "{\"ConnectionString\":\"Server=.\\\\SQLEXPRESS;Database=KASAM\",\"KasaNo\":\"005\"}");
        // After the run, the settings file must still hold the KASAM database and register 005.
        Assert.Equal(0, Calistir(300, ["--ekran-testi", Yol("out")], DenemeCs));
        Assert.Contains("Database=KASAM", Oku("app/oblalin.json"));
        Assert.Contains("\"005\"", Oku("app/oblalin.json"));
        var r = Oku("out/rapor.txt");
        Assert.Contains("Toplam görüntü: 213", r);
        Assert.DoesNotContain("ÇİZİLEMEDİ", r);
        Icerikli(Yol("out/satis_1366x768.png"));
        Icerikli(Yol("out/musteri-ekrani-satis_1366x768.png"));
        Icerikli(Yol("out/tanitim-fis_560x1000.png"));
    }

    [Fact]
    public void Simulasyon_OBLALIN_CS_yoksa_ayarli_veritabaninda_hatasiz_biter()
    {
        // No cs is passed, so OBLALIN_CS is absent and the run must use the database from its
        // settings, leaving exactly one OBLALIN.sqlite.
        var rc = Calistir(300, ["--simulasyon", Yol("out"), "2", "7"]);
        var r = Oku("out/simulasyon.txt");
        Assert.True(rc == 0, r);
        Assert.Contains("SONUÇ: HATA YOK · program hatası (istisna) 0", r);
        Assert.Single(Directory.GetFiles(Yol("sql"), "OBLALIN.sqlite", SearchOption.AllDirectories));   // oblalin.json'daki veritabanı
    }

    [Fact]
    public void Veri_testi_verilen_veritabaninda_basarili_biter()
    {
        Assert.Equal(0, Calistir(120, ["--veri-testi", DenemeCs, Yol("out")]));
        Assert.Contains("SONUÇ: BAŞARILI", Oku("out/veri-raporu.txt"));
    }

    [Fact]
    public void Sql_kur_testi_bu_makinede_kendi_basarisizlik_raporunu_yazar()
    {
        // Exit 1 is expected here, with a report of a failed install but a created database.
        Assert.Equal(1, Calistir(120, ["--sql-kur-testi", Yol("out/sql.txt")]));
        var r = Oku("out/sql.txt");
        Assert.Contains("İMZA DENETİMİ: imzasız dosya (OblaLin.exe) reddedildi (doğru)", r);
        Assert.Contains("KURULUM: BAŞARISIZ", r);
        Assert.Contains("VERİTABANI: oluşturuldu", r);
    }

    [Fact]
    public void Bekle_pid_eski_surec_bitene_dek_bekler_sonra_kasayi_acar()
    {
        // The sleep process supplies a PID that stays alive until the test kills it.
        using var eski = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        using var p = Baslat(["--bekle-pid", eski.Id.ToString()]);
        try
        {
            var vt = Path.Combine(Yol("sql"), "localhost_sqlexpress", "OBLALIN.sqlite");
            // After 4 seconds, the program must still be waiting and no database file may exist.
            Thread.Sleep(4000);
            Assert.False(p.HasExited, "bekleme sırasında çıktı: " + cikti);
            Assert.False(File.Exists(vt), "eski süreç bitmeden kasa açıldı");
            eski.Kill();
            var sure = Stopwatch.StartNew();
            while (!File.Exists(vt) && !p.HasExited && sure.ElapsedMilliseconds < 60000) Thread.Sleep(200);
            Assert.True(File.Exists(vt));
            // Still running 3 seconds after the database appears means the register window stayed
            // open.
            Thread.Sleep(3000);
            Assert.False(p.HasExited, "kasa kapandı: " + cikti);   // kasa penceresi açık
        }
        finally { if (!p.HasExited) p.Kill(); }
    }

    [Fact]
    public void Fiyat_gor_kiosku_veritabanina_baglanip_acik_kalir()
    {
        using var p = Baslat(["--fiyat-gor"]);
        try
        {
            // The program's database file appears under the sql folder once it connects.
            var vt = Path.Combine(Yol("sql"), "localhost_sqlexpress", "OBLALIN.sqlite");
            var sure = Stopwatch.StartNew();
            while (!File.Exists(vt) && !p.HasExited && sure.ElapsedMilliseconds < 60000) Thread.Sleep(200);
            Assert.True(File.Exists(vt));
            Thread.Sleep(3000);
            Assert.False(p.HasExited, cikti.ToString());
        }
        finally { if (!p.HasExited) p.Kill(); }
    }
}

/// <summary>Müşteri ekranı (ikinci ekran) satış ekranına bağlı: okutulan ürün ve toplam oraya da gelir.</summary>
[Collection("Veri")]
public class MusteriEkraniTestleri
{
    [Fact]
    public void Musteri_ekrani_okutulan_urunu_gosterir()
    {
        // A random database name keeps this test's data apart from the others in the "Veri"
        // collection.
        Db.Init("Server=.\\SQLEXPRESS;Database=OZ_CD_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ";Trusted_Connection=True");
        using var form = new Form { Width = 1366, Height = 768 };
        var view = new PosView(new LocalConfig { KasaNo = "001", OkcType = "SIMULATOR", CustomerDisplay = true }, seed: true) { Dock = DockStyle.Fill };
        form.Controls.Add(view); form.Show();
        using var cd = new CustomerDisplayForm(view.A);
        cd.Show();
        view.CustomerDisplay = cd;
        // Pumping messages ten times lets the forms lay out and run pending handlers.
        for (int i = 0; i < 10; i++) Application.DoEvents();
        // Typing the barcode one character at a time and then Enter acts as a scan.
        foreach (var ch in "2000000000017") view.HandleChar(ch, false);
        view.HandleKey(Keys.Enter, false);
        for (int i = 0; i < 10; i++) Application.DoEvents();
        var satis = cd.Controls.OfType<CdSatis>().Single();
        Assert.True(satis.Visible);
        // The private _rc field is read through reflection, and its Live list must hold exactly
        // one entry, named EKMEK.
        var rc = (Receipt?)typeof(CdList).GetField("_rc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(satis.Controls.OfType<CdList>().Single());
        Assert.Equal("EKMEK", Assert.Single(rc!.Live).Name);
    }
}
