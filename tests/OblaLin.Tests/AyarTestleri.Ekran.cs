/*
 * These tests open the point-of-sale view inside a 1366×768 form on a temporary database, and use
 * the view's TestSetup hook to open the settings sheet on a given page. They then drive it with
 * simulated clicks and read private fields by reflection to check four things: saved settings
 * reach the view and config, the service menu's Z report and stock delete run on the second tap,
 * and an imported design's product colour is written only on Kaydet. AyarEkrani owns the setup and
 * teardown, and each test passes its checks as a callback. The "Veri" collection keeps them from
 * running in parallel with other tests in that collection.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Ayarlar ekranı satış ekranının içinde: kaydedilen ayarlar uygulanır.</summary>
[Collection("Veri")]
public class AyarEkranTestleri
{
    /// <summary>
    /// Pumps the message loop ten times so that queued UI work such as layout and posted calls runs
    /// before the next step; every click in these tests is followed by it when its effect is
    /// checked.
    /// </summary>
    static void Bekle() { for (int i = 0; i < 10; i++) Application.DoEvents(); }
    /// <summary>
    /// Calls the protected Control.OnClick by reflection, which raises the Click event. Handlers
    /// run this way for any control type, including the custom Btn, without needing a mouse
    /// position.
    /// </summary>
    static void Tikla(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
        .Invoke(c, new object[] { EventArgs.Empty });
    /// <summary>
    /// Depth-first, each parent before its children, yielding every descendant of c but not c
    /// itself.
    /// </summary>
    static IEnumerable<Control> Hepsi(Control c) { foreach (Control k in c.Controls) { yield return k; foreach (var x in Hepsi(k)) yield return x; } }
    /// <summary>Etiketi verilen alanın denetimi (aynı satırda).</summary>
    static Control Alan(Control kok, string etiket)
    {
        // Takes the last visible label with exactly this text in depth-first order, so a hidden
        // tab's label with the same text is skipped. Last throws if none matches.
        var l = Hepsi(kok).OfType<Label>().Last(x => x.Text == etiket && x.Visible);
        // The field is the first non-label sibling under the same parent with the same Top, so the
        // layout must place a label and its control on one row with equal Top values.
        return l.Parent!.Controls.Cast<Control>().First(c => c != l && c.Top == l.Top && c is not Label);
    }
    /// <summary>
    /// Reads a private instance field by name; a renamed field makes GetField return null, and the
    /// null-forgiving call then throws.
    /// </summary>
    static object? Alanı(PosView v, string ad) => typeof(PosView).GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(v);

    /// <summary>Geçici veritabanıyla satış ekranını deneme modunda açar, ayarlar sayfasını «ek» ile gösterip sınar.
    /// Kaydet oblalin.json'u programın klasörüne yazar; test bitince eski hali geri konur.</summary>
    static void AyarEkrani(string ek, Action<PosView, SettingsSheet, LocalConfig> sina)
    {
        // A fresh folder per call, with OBLALIN_SQL_KLASOR pointed at it before the config and
        // database are created below.
        var kok = Path.Combine(Path.GetTempPath(), "oblalin-ayar-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(kok);
        Environment.SetEnvironmentVariable("OBLALIN_SQL_KLASOR", kok);
        string json = Path.Combine(AppContext.BaseDirectory, "oblalin.json");
        // eski stays null when there was no oblalin.json, and the finally block then deletes the
        // file that Kaydet wrote.
        string? eski = File.Exists(json) ? File.ReadAllText(json) : null;
        try
        {
            var cfg = new LocalConfig();
            Db.Init(cfg.ConnectionString);
            using var f = new Form { Size = new Size(1366, 768) };
            var view = new PosView(cfg, seed: true) { Dock = DockStyle.Fill };
            f.Controls.Add(view);
            f.Show(); Bekle();
            // The flags cover both public and non-public members, so the call works whatever
            // TestSetup's visibility is; ek picks the settings page ("ayarlar" or "servis").
            typeof(PosView).GetMethod("TestSetup", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.Invoke(view, new object[] { ek });
            Bekle();
            // Exactly one SettingsSheet must be open in the view's private sheets list, or Single
            // throws.
            sina(view, ((List<Sheet>)Alanı(view, "sheets")!).OfType<SettingsSheet>().Single(), cfg);
        }
        finally
        {
            if (eski != null) File.WriteAllText(json, eski); else File.Delete(json);
            // Deletion errors are swallowed so that a locked file in the temporary folder cannot
            // fail a test that has already passed.
            try { Directory.Delete(kok, true); } catch { }
        }
    }

    [Fact]
    public void Kaydedilen_ayarlar_satis_ekranina_uygulanir()
    {
        AyarEkrani("ayarlar", (view, sh, cfg) =>
        {
            Btn Sekme(string ad) => sh.Controls.OfType<Btn>().First(b => b.Text == ad);
            Tikla(Sekme("Seçenekler")); Bekle();
            Tikla(Alan(sh, "Satış Sırasında Miktar Birleştirme Yapılsın"));
            Tikla(Sekme("Renk ve Dizayn")); Bekle();
            Tikla(((PickBox)Alan(sh, "Tema")).Controls.OfType<Btn>().First(b => b.Text.StartsWith("Grafit")));
            Tikla(Sekme("Kasa ve Cihaz")); Bekle();
            ((PickBox)Alan(sh, "Yazarkasa (ÖKC)")).Sec("HUGIN");
            ((InputBox)Alan(sh, "Sicil No")).Box.Text = "AB123";
            // The yazarkasa object is captured before saving so that NotSame below can show it was
            // replaced rather than reconfigured in place.
            var okcOnce = Alanı(view, "okc");
            Tikla(sh.Controls.OfType<Btn>().First(b => b.Text == "Kaydet")); Bekle();

            // Saving closes the settings sheet, removing it from the view's sheet list.
            Assert.DoesNotContain(sh, (List<Sheet>)Alanı(view, "sheets")!);
            Assert.False(Repo.LoadSettings().O("mergeQty"));
            Assert.False(view.A.O("mergeQty"));
            Assert.Equal(("GRAFIT", "HUGIN", "AB123"), (cfg.Theme, cfg.OkcType, cfg.OkcSicil));
            Assert.NotSame(okcOnce, Alanı(view, "okc"));      // yazarkasa yeni ayarla yeniden kuruldu
        });
    }

    [Fact]
    public void Servis_menusunde_Z_raporu_iki_dokunusla_calisir()
    {
        AyarEkrani("servis", (view, sh, cfg) =>
        {
            var sheets = (List<Sheet>)Alanı(view, "sheets")!;
            Tikla(sh.Controls.OfType<Btn>().First(b => b.Text == "Servis")); Bekle();
            var z = Hepsi(sh).OfType<Btn>().First(b => b.Text == "Z Raporu Al" && b.Parent is TileGrid);
            // The Z report count before the taps is the baseline for the single new report
            // expected at the end.
            int once = Repo.ZList(cfg.KasaNo).Count;
            Tikla(z); Bekle();
            Assert.Contains(sh, sheets);                       // ilk dokunuş yalnız kurar
            Tikla(z);
            // Polls up to 100 times, each with pumping and a 50 ms sleep, until a new Z report
            // appears, because the report completes after the click handler has returned.
            for (int i = 0; i < 100 && Repo.ZList(cfg.KasaNo).Count == once; i++) { Bekle(); Thread.Sleep(50); }
            Assert.DoesNotContain(sh, sheets);                 // cihaz işi: sayfa kapanıp çalışır
            Assert.Equal(once + 1, Repo.ZList(cfg.KasaNo).Count);
        });
    }

    [Fact]
    public void Toplu_stok_silme_bitince_satis_ekrani_urunleri_yeniden_yukler()
    {
        AyarEkrani("servis", (view, sh, cfg) =>
        {
            List<Product> Urunler() => (List<Product>)Alanı(view, "products")!;
            Assert.NotEmpty(Urunler());
            Tikla(sh.Controls.OfType<Btn>().First(b => b.Text == "Servis")); Bekle();
            var sil = Hepsi(sh).OfType<Btn>().First(b => b.Text == "Stok bilgilerini sil" && b.Parent is TileGrid);
            // As with the Z report, the first tap only prepares the action and the second one runs
            // it.
            Tikla(sil); Bekle(); Tikla(sil);
            // Waits until the view's product list is empty, with the same polling limit as the Z
            // report test.
            for (int i = 0; i < 100 && Urunler().Count > 0; i++) { Bekle(); Thread.Sleep(50); }
            Assert.Empty(Urunler());                           // silinen ürün ekranda kalıp satılamaz
        });
    }

    [Fact]
    public void Alinan_dizayn_urun_rengini_Kaydet_ile_uygular()
    {
        AyarEkrani("ayarlar", (view, sh, cfg) =>
        {
            string Renk(string kod) => Repo.Products().First(x => x.Code == kod).Color ?? "";
            // Picks a product that has a code but no colour, so that the red colour set on it
            // below can only come from the imported design.
            var kod = Repo.Products().First(x => x.Code.Length > 0 && string.IsNullOrEmpty(x.Color)).Code;
            // The design is built from the current settings with an empty product list, and only
            // this product's colour is set; Save returns the file path, which the finally block
            // deletes.
            var d = Design.From(view.A, cfg.Theme, cfg.Hand, cfg.TileImage, cfg.KasaNo, new List<Product>());
            d.ProductColors[kod] = "#DC2626";
            var dosya = d.Save();
            try
            {
                Tikla(sh.Controls.OfType<Btn>().First(b => b.Text == "Renk ve Dizayn")); Bekle();
                Tikla(Hepsi(sh).OfType<Btn>().First(b => b.Text.EndsWith("Dizayn al"))); Bekle();
                // The most recently opened ChoiceSheet is the file picker opened by "Dizayn al",
                // and its buttons carry the file names.
                var secim = ((List<Sheet>)Alanı(view, "sheets")!).OfType<ChoiceSheet>().Last();
                Tikla(Hepsi(secim).OfType<Btn>().First(b => b.Text == Path.GetFileName(dosya))); Bekle();
                Assert.Equal("", Renk(kod));                   // alınan dizayn Vazgeç'le bırakılabilir: henüz yazılmadı
                Tikla(sh.Controls.OfType<Btn>().First(b => b.Text == "Kaydet")); Bekle();
                Assert.Equal("#DC2626", Renk(kod));
            }
            finally { File.Delete(dosya); }
        });
    }
}
