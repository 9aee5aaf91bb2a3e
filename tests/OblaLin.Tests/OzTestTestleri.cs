/*
 * Exercises the first-run windows (agreement and setup) and the price-look-up screen, each against
 * its own temp folder and catalog name. Each test shows a real form and presses its buttons by
 * invoking the protected OnClick through reflection. It then checks the form's state and the files
 * the form writes. Sakla moves aside the files the program keeps beside itself (the acceptance
 * record, oblalin.json) and restores them afterward, so a test neither depends on nor changes
 * them. Dispose removes the temp folder and every file under OBLALIN_SQL_KLASOR whose name starts
 * with the catalog name.
 */
using System.Drawing;
using System.Reflection;
using Microsoft.Data.SqlClient;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>İlk açılış pencereleri (sözleşme, kurulum) ve fiyat gör ekranı; veritabanı geçici klasörde.
/// Program üzerinden çalışan anahtar testleri OzTestTestleri.Program.cs'tedir.</summary>
[Collection("Veri")]
public class OzTestTestleri : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets a fresh GUID folder that
    /// Dispose deletes.
    /// </summary>
    readonly string kok = Path.Combine(Path.GetTempPath(), "oblalin-oztest-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Catalog name is "OZ_" plus the first 8 hex characters of a GUID, e.g. OZ_1a2b3c4d; Dispose
    /// matches database files by this prefix.
    /// </summary>
    readonly string katalog = "OZ_" + Guid.NewGuid().ToString("N").Substring(0, 8);

    public OzTestTestleri() => Directory.CreateDirectory(kok);
    public void Dispose()
    {
        // Folder-removal errors are swallowed so the catalog-file cleanup below still runs.
        try { Directory.Delete(kok, true); } catch { }
        // This class never sets the variable, so it must already be set in the process environment
        // when Dispose runs.
        var sql = Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR")!;
        foreach (var f in Directory.GetFiles(sql, katalog + "*", SearchOption.AllDirectories)) File.Delete(f);
    }

    /// <summary>
    /// OnClick is protected on Control; invoking it raises Click without mouse input or a visible
    /// window.
    /// </summary>
    static void Tikla(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [EventArgs.Empty]);
    /// <summary>
    /// Takes the first Btn in Controls order whose text contains the fragment, and throws if there
    /// is none.
    /// </summary>
    static Btn Dugme(Control f, string metin) => f.Controls.OfType<Btn>().First(b => b.Text.Contains(metin));

    /// <summary>Programın klasöründeki dosyayı test boyunca kenara alır, sonra geri koyar.</summary>
    static void Sakla(string yol, Action is_)
    {
        // The whole file is held in memory. If the file did not exist, the finally block deletes
        // whatever the action created, so the folder ends as it began.
        var eski = File.Exists(yol) ? File.ReadAllBytes(yol) : null;
        try { if (eski != null) File.Delete(yol); is_(); }
        finally { if (eski != null) File.WriteAllBytes(yol, eski); else File.Delete(yol); }
    }

    [Fact]
    public void Sozlesme_on_iki_maddesiyle_gosterilir_isaretlenmeden_gecilmez_kabul_kaydedilir()
    {
        var metin = SozlesmeForm.Metin();
        int once = -1;
        // Each clause "\r\nN. " must appear after the previous one; a missing clause gives IndexOf
        // -1, which fails k > once even for clause 1 (once starts at -1).
        for (int i = 1; i <= 12; i++) { var k = metin.IndexOf("\r\n" + i + ". ", StringComparison.Ordinal); Assert.True(k > once, "madde " + i); once = k; }
        Assert.Contains("12. UYUŞMAZLIK", metin);
        Sakla(Path.Combine(Klasorler.Data, "SOZLESME_KABUL.txt"), () =>
        {
            // With the record file moved away, nothing may count as accepted.
            Assert.False(SozlesmeForm.KabulEdilmis());
            using var f = new SozlesmeForm();
            f.Show(); Application.DoEvents();
            var devam = Dugme(f, "Kuruluma Geç");
            // Continue is clicked before the "Okudum" button, so acceptance must still be false
            // here.
            Tikla(devam);
            Assert.False(f.Kabul);
            Assert.False(SozlesmeForm.KabulEdilmis());
            Tikla(Dugme(f, "Okudum"));
            Assert.True(devam.Enabled);
            Tikla(devam);
            Assert.True(f.Kabul);
            Assert.True(SozlesmeForm.KabulEdilmis());
            // The acceptance file must hold exactly one line, beginning with the version field and
            // carrying a METIN_SHA256 field.
            var satir = File.ReadAllLines(Path.Combine(Klasorler.Data, "SOZLESME_KABUL.txt")).Single();
            Assert.StartsWith("SURUM=" + SozlesmeForm.Surum + ";", satir);
            Assert.Contains("METIN_SHA256=", satir);
        });
    }

    [Fact]
    public void Kurulum_penceresi_baglantiyi_dener_veritabanini_olusturur_baglantiyi_kaydeder()
    {
        // The catalog does not exist yet; creating it is the setup form's job.
        var cfg = new LocalConfig { ConnectionString = "Server=.\\SQLEXPRESS;Database=" + katalog + ";Trusted_Connection=True" };
        Sakla(Path.Combine(AppContext.BaseDirectory, "oblalin.json"), () =>
        {
            using var f = new SetupForm(cfg, "bağlanılamadı") { WindowState = FormWindowState.Normal, Size = new Size(1366, 768) };
            f.Show(); Application.DoEvents();
            // Input boxes are addressed by their order in Controls: index 1 shows the catalog
            // taken from cfg, index 4 takes the till number that later appears in cfg.KasaNo.
            var kutular = f.Controls.OfType<InputBox>().ToList();
            Assert.Equal(katalog, kutular[1].Box.Text);
            kutular[4].Box.Text = "007";
            Tikla(Dugme(f, "Test Et"));
            // The form's single Label carries the result of the connection test.
            var hata = f.Controls.OfType<Label>().Single();
            Assert.StartsWith("✓ Bağlantı başarılı", hata.Text);
            Assert.Contains("henüz yok", hata.Text);
            Tikla(Dugme(f, "Veritabanı Oluştur"));
            // The label text is the assertion message, so a failed creation shows the form's own
            // error.
            Assert.True(f.Ok, hata.Text);
            Assert.Equal("007", cfg.KasaNo);
            Assert.Equal(katalog, new SqlConnectionStringBuilder(cfg.ConnectionString).InitialCatalog);
            Assert.Contains(katalog, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "oblalin.json")));
            Db.Init(cfg.ConnectionString);
            // A non-empty product list shows the new catalog was created with seeded products.
            Assert.NotEmpty(Repo.Products());
        });
    }

    [Fact]
    public void Fiyat_gor_barkodu_terazi_etiketini_ve_bilinmeyen_kodu_gosterir_goruntuler_icerikli()
    {
        // Points the data layer at this instance's catalog by replacing only InitialCatalog in the
        // default connection string.
        Db.Init(new SqlConnectionStringBuilder(new LocalConfig().ConnectionString) { InitialCatalog = katalog }.ConnectionString);
        // Denetle writes its screenshots into kok; the report's first line must say 10 checks and
        // 0 errors.
        var rapor = FiyatGorForm.Denetle(kok);
        // CRLF is normalised so the prefix check holds for either line ending.
        Assert.StartsWith("FİYAT GÖR: 10 kontrol, 0 hata\n", rapor.Replace("\r\n", "\n"));
        Assert.Contains("+ terazi etiketi", rapor);
        // Mono'da DrawToBitmap yalnız formun zeminini çizer: ürün adı ve fiyat etiketleri de görünmeli.
        using var bmp = new Bitmap(Path.Combine(kok, "fiyatgor-urun.png"));
        // The pixel at (1,1) is taken as the background colour.
        var zemin = bmp.GetPixel(1, 1);
        int farkli = 0;
        // Every 4th pixel in each direction is sampled; e.g. a 400×300 image gives 100×75 = 7500
        // samples, of which more than 200 must differ from the background.
        for (int y = 0; y < bmp.Height; y += 4)
            for (int x = 0; x < bmp.Width; x += 4)
                if (bmp.GetPixel(x, y) != zemin) farkli++;
        Assert.True(farkli > 200, "zeminden farklı nokta: " + farkli);
    }
}
