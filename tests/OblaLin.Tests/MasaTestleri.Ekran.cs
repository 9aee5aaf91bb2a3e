/*
 * Drives the restaurant mode of PosView against a database catalog named for each test instance.
 * The constructor switches the settings to RESTORAN, picks a cashier, loads products and creates
 * the default tables. Tests seat a table with Repo.MasaBirak and open it through the table plan
 * (Dokun). They then press choice buttons by their text (Sec) or call the view's handlers by
 * reflection, and check the table state read back from Repo. Some tests build a second PosView to
 * see what a restart restores. Dispose deletes the files carrying the catalog prefix.
 */
using System.Drawing;
using System.Reflection;
using Microsoft.Data.SqlClient;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Restoran modu satış ekranında (PosView), programın kendi akışıyla: masa planı, sipariş, porsiyon, notlar,
/// kişi sayısı, kaydetme; masa menüsünden taşıma, birleştirme, hesap dökümü, adisyon durumu, iptal ve hesap alma.</summary>
[Collection("Veri")]
public class MasaEkranTestleri : IDisposable
{
    readonly string katalog = "MASAE_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly Form form = new() { Width = 1366, Height = 768 };
    readonly PosView view;
    readonly Ayarlar A;
    readonly List<Masa> ms;

    public MasaEkranTestleri()
    {
        // Same connection settings as LocalConfig but with this instance's catalog, so tables and
        // bills from other tests are not seen.
        Db.Init(new SqlConnectionStringBuilder(new LocalConfig().ConnectionString) { InitialCatalog = katalog }.ConnectionString);
        view = new PosView(new LocalConfig { KasaNo = "001", OkcType = "SIMULATOR" }) { Dock = DockStyle.Fill };
        form.Controls.Add(view); form.Show(); Bekle();
        A = (Ayarlar)Al("A")!;
        A.X["calismaModu"] = "RESTORAN";
        Koy("user", A.Cashiers.FirstOrDefault(c => A.TamYetkili(c)) ?? A.Cashiers[0]);
        Cagir("LoadProducts");
        // Creates the default tables. ms keeps that list, so tests refer to tables by index.
        Repo.MasaVarsayilan();
        ms = Repo.Masalar();
    }

    public void Dispose()
    {
        form.Dispose();
        var kok = Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR")!;
        // Removes every file whose name starts with the catalog, in any subfolder of the database
        // folder.
        foreach (var f in Directory.GetFiles(kok, katalog + "*", SearchOption.AllDirectories)) File.Delete(f);
    }

    const BindingFlags B = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    object? Cagir(string ad, params object?[] a)
    {
        var r = view.GetType().GetMethods(B).First(m => m.Name == ad && m.GetParameters().Length == a.Length).Invoke(view, a);
        Bekle(); return r;
    }
    object? Al(string ad) => Alan(view, ad);
    static object? Alan(object o, string ad) => o.GetType().GetProperty(ad, B) is { } p ? p.GetValue(o) : o.GetType().GetField(ad, B)!.GetValue(o);
    void Koy(string ad, object? v) => view.GetType().GetField(ad, B)!.SetValue(view, v);
    Sheet? Ust => (Sheet?)Al("TopSheet");
    Receipt? Cur => (Receipt?)Al("cur");
    static void Bekle() { for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(5); } }

    /// <summary>Üstteki seçim penceresinde yazısı «metin» olan tuşa dokunur.</summary>
    void Sec(string metin)
    {
        var cs = (ChoiceSheet)Ust!;
        // _sections is read as a sequence of tuples whose Item2 holds a section's buttons. Each
        // button is itself a tuple with the Choice in Item1, and Pick receives both items, as a
        // tap would.
        var tuslar = ((System.Collections.IEnumerable)Alan(cs, "_sections")!).Cast<object>()
            .SelectMany(s => ((System.Collections.IEnumerable)s.GetType().GetField("Item2")!.GetValue(s)!).Cast<object>());
        var t = tuslar.First(x => ((Choice)x.GetType().GetField("Item1")!.GetValue(x)!).Text == metin);
        cs.GetType().GetMethod("Pick", B)!.Invoke(cs, new[] { t.GetType().GetField("Item1")!.GetValue(t), t.GetType().GetField("Item2")!.GetValue(t) });
        Bekle();
    }

    /// <summary>Masa planını açıp masaya dokunur (dolu masada masa menüsü açılır).</summary>
    void Dokun(Masa m)
    {
        Cagir("MasaEkrani");
        // Reloads the table from Repo so the tap sees its current state, and passes the plan sheet
        // that MasaEkrani opened.
        Cagir("MasaTikla", Repo.Masalar().First(x => x.Id == m.Id), (MasaSheet)Ust!);
    }

    Receipt Adisyon(int adet)
    {
        var rc = new Receipt { Type = "FIS", Cashier = A.Cashiers[0].Name };
        // Takes the first adet priced products that are not sold by weight, each at quantity 1.
        // The bill has adet lines when enough such products exist.
        foreach (var p in Repo.Products().Where(x => x.Unit != "KG" && x.Prices[0] > 0).Take(adet))
            rc.Entries.Add(new Entry { K = "I", Pid = p.Id, Name = p.Name, Code = p.Code, Unit = p.Unit, Dept = p.Dept, Vat = A.DeptOf(p.Dept).Vat, Price = p.Prices[0], Qty = 1m });
        return rc;
    }
    static Masa Oku(int id) => Repo.Masalar().First(x => x.Id == id);

    [Fact]
    public void Fiyat_gor_testinin_restoran_denetimi_hatasiz_gecer()
    {
        var r = PosView.RestoranDenetle();
        // Only the first report line is checked: it must start with the header and end with zero
        // errors.
        Assert.True(r.StartsWith("RESTORAN MASALARI: ") && r.Split('\n')[0].EndsWith(", 0 hata"), r);
    }

    [Fact]
    public void Masada_siparis_porsiyon_urun_notu_kisi_ve_adisyon_notuyla_kaydedilir()
    {
        // The table starts with a one-line bill. Adding a different product gives two live lines.
        Repo.MasaBirak(ms[0].Id, Adisyon(1));
        Dokun(ms[0]);
        Sec("Sipariş Ekle / Düzelt");
        Assert.Equal(ms[0].Id, (int?)Al("aktifMasa"));
        Cagir("AddProduct", Repo.Products().First(x => x.Unit != "KG" && x.Prices[0] > 0 && x.Code != Cur!.Entries[0].Code), null, null);
        Assert.Equal(2, Cur!.Live.Count());

        // Portion and notes apply to the line just added, which the later check reads at index 1.
        Cagir("Porsiyon"); Sec("Yarım");
        Cagir("UrunNotu"); Sec("✎  Özel Not Yaz");
        var fs = (FormSheet)Ust!; fs.Set("note", "Acısız"); fs.Kaydet(); Bekle();
        Cagir("UrunNotu"); Sec("➕  Hazır Not Ekle");
        fs = (FormSheet)Ust!; fs.Set("n", "Limonlu"); fs.Kaydet(); Bekle();
        Assert.Contains("Limonlu", Repo.LoadSettings().XV("urunNotlari"));
        Cagir("UrunNotu"); Sec("✓  Limonlu");
        // The guest count goes through the prompt's OnEnter callback, called with 4 as if it had
        // been typed.
        Cagir("KisiSayisi"); ((Action<string>)Alan(Al("prompt")!, "OnEnter")!)("4");
        Cagir("AdisyonNotu"); fs = (FormSheet)Ust!; fs.Set("n", "Pencere kenarı"); fs.Kaydet(); Bekle();
        Cagir("MasaTusu");                                            // KAYDET: masaya yazılır, plan açılır

        Assert.IsType<MasaSheet>(Ust);
        var m = Oku(ms[0].Id);
        var e = m.Adisyon!.Entries[1];
        // A half portion gives 0.5, and the custom and preset notes are joined with a comma in the
        // order added.
        Assert.Equal((0.5m, "Acısız, Limonlu"), (e.Qty, e.Not));
        // An empty Kilit shows that saving released the table from this register.
        Assert.Equal((4, "Pencere kenarı", ""), (m.Adisyon.Kisi, m.Adisyon.MasaNot, m.Kilit));
        Assert.Null(Al("aktifMasa"));
    }

    [Fact]
    public void Yeniden_acilista_masadan_vazgecilince_adisyon_masada_kalir()
    {
        Repo.MasaBirak(ms[0].Id, Adisyon(1));
        Dokun(ms[0]); Sec("Sipariş Ekle / Düzelt");
        var ilk = Cur!.Entries[0].Pid;
        Cagir("AddProduct", Repo.Products().First(x => x.Unit != "KG" && x.Prices[0] > 0 && x.Id != ilk), null, null);
        // Program kapatılmadan düşer ve yeniden açılır: yarım kalan belge (masa) geri yüklenir, kasiyer girer.
        using var f2 = new Form { Width = 1366, Height = 768 };
        var v2 = new PosView(new LocalConfig { KasaNo = "001", OkcType = "SIMULATOR" }) { Dock = DockStyle.Fill };
        // Start on a new view restores the unfinished document, and with it the active table.
        f2.Controls.Add(v2); f2.Show(); v2.Start(); Bekle();
        Assert.Equal(ms[0].Id, (int?)Alan(v2, "aktifMasa"));
        v2.GetType().GetField("user", B)!.SetValue(v2, A.Cashiers[0]);
        v2.GetType().GetMethod("SiparisVazgec", B)!.Invoke(v2, null); Bekle();
        Assert.Null(Alan(v2, "aktifMasa"));
        Assert.Contains(Oku(ms[0].Id).Adisyon!.Entries, e => e.Pid == ilk);   // VAZGEÇ adisyonu silmez
    }

    [Fact]
    public void Baska_kasada_acik_masaya_gecilemeyince_birakilan_masa_ekrana_geri_gelmez()
    {
        Repo.MasaBirak(ms[0].Id, Adisyon(1));
        Dokun(ms[0]); Sec("Sipariş Ekle / Düzelt");
        // Marks the second table as held by another register, so tapping it cannot take it over.
        Repo.MasaAl(ms[1].Id, "KASA 002");
        Dokun(ms[1]);                                                 // boş ama başka kasada açık masa
        Assert.Null(Al("aktifMasa"));
        // Switching to the blocked table still released the first one, and the restart below must
        // not reopen it.
        Assert.Equal("", Oku(ms[0].Id).Kilit);
        using var f2 = new Form { Width = 1366, Height = 768 };
        var v2 = new PosView(new LocalConfig { KasaNo = "001", OkcType = "SIMULATOR" }) { Dock = DockStyle.Fill };
        f2.Controls.Add(v2); f2.Show(); v2.Start(); Bekle();
        Assert.Null(Alan(v2, "aktifMasa"));                           // yeniden açılışta masa geri alınmaz
    }

    [Fact]
    public void Menuden_tasinir_birlestirilir_hesap_dokumu_durum_iptal_ve_hesap_alinir()
    {
        Repo.MasaBirak(ms[0].Id, Adisyon(1));
        Repo.MasaBirak(ms[1].Id, Adisyon(2));
        // Choosing move and then the target table empties the source. The moved bill records the
        // change as source → target in MasaDegisimNot.
        Dokun(ms[0]); Sec("Masa Taşı"); Sec(ms[2].Ad);
        Assert.False(Oku(ms[0].Id).Dolu);
        Assert.Equal(ms[0].Ad + " → " + ms[2].Ad, Oku(ms[2].Id).Adisyon!.MasaDegisimNot);

        Dokun(ms[2]); Sec("Adisyon Birleştir"); Sec(ms[1].Ad); Sec(ms[1].Ad);   // ikinci masayla, adisyon ikinci masada
        Assert.False(Oku(ms[2].Id).Dolu);
        // One line from the first bill plus two from the second gives three live lines.
        Assert.Equal(3, Oku(ms[1].Id).Adisyon!.Live.Count());

        Dokun(ms[1]); Sec("Hesap Yazdır");
        Assert.Contains("HESAP DÖKÜMÜ", ((TextSheet)Ust!).Controls.OfType<TextBox>().First().Text);
        // Printing the bill stamps HesapYazdirma on the stored bill.
        Assert.NotNull(Oku(ms[1].Id).Adisyon!.HesapYazdirma);
        Ust!.Close(); Bekle();

        Dokun(ms[1]); Sec("Adisyon Durumu");
        Assert.Equal(ms[1].Id, ((Masa)Alan((MasaSheet)Ust!, "bilgi")!).Id);

        Repo.MasaBirak(ms[3].Id, Adisyon(1));
        Dokun(ms[3]); Sec("Adisyonu İptal Et");                     // masa açılır, iptal tuşu onay bekler
        Assert.Equal("cancel", Al("armKey"));
        Cagir("CancelDoc");                                         // açıklama istenmez (cancelNoNote varsayılan açık)
        Assert.False(Oku(ms[3].Id).Dolu);
        Assert.Null(Al("aktifMasa"));

        Dokun(ms[1]); Sec("Hesap Al");
        Assert.True((bool)Al("masaHesap")!);
        // A cash payment closes the bill: the table becomes free and aktifMasa clears.
        Cagir("Pay", "NAKIT", "NAKİT", null, -1, "", false, true);
        Assert.False(Oku(ms[1].Id).Dolu);
        Assert.Null(Al("aktifMasa"));
    }

    [Fact]
    public void Masa_ve_bolum_eklenir_adlandirilir_renklendirilir()
    {
        FormSheet Form() => Assert.IsType<FormSheet>(Ust!);
        void Kaydet(FormSheet f) { f.Kaydet(); Bekle(); }

        Cagir("MasaEkleForm", "Salon");
        var f = Form(); f.Set("ad", "Masa 13"); f.Set("bolum", "Bahçe"); Kaydet(f);
        var m = Repo.Masalar().Single(x => x.Ad == "Masa 13");
        Assert.Equal("Bahçe", m.Bolum);
        Cagir("MasaDuzenMenu", m);
        // Walks the whole control tree, listing each child before its descendants, to find the
        // colour buttons.
        static IEnumerable<Control> Hepsi(Control c) => c.Controls.Cast<Control>().SelectMany(k => Hepsi(k).Prepend(k));
        var mavi = Hepsi(Ust!).OfType<Btn>().First(b => b.Text == "Mavi");
        // Colors returns a triple, and its first item must equal the hex colour that the Mavi
        // choice later stores.
        Assert.Equal(ColorTranslator.FromHtml("#BFDBFE").ToArgb(), (((Color, Color, Color))typeof(Btn).GetMethod("Colors", B)!.Invoke(mavi, null)!).Item1.ToArgb());   // seçenek kendi renginde
        Sec("Mavi");
        Cagir("MasaAdForm", m); f = Form(); f.Set("ad", "Bahçe 1"); Kaydet(f);
        m = Oku(m.Id);
        Assert.Equal(("Bahçe 1", "#BFDBFE"), (m.Ad, m.Renk));

        // Adds section Teras with 2 tables, which are named Teras 1 and Teras 2.
        Cagir("BolumEkleForm", false); f = Form(); f.Set("ad", "Teras"); f.Set("n", "2"); Kaydet(f);
        Cagir("MasaBolumMenu", "Teras", false); Sec("Sarı");
        Cagir("BolumAdForm", "Teras", false); f = Form(); f.Set("ad", "Balkon"); Kaydet(f);
        // Renaming the section takes its tables with it, and the colour chosen under the old name
        // is kept under the new one.
        Assert.Equal(new[] { "Teras 1", "Teras 2" }, Repo.Masalar().Where(x => x.Bolum == "Balkon").Select(x => x.Ad));
        Assert.Equal("Balkon=#FDE68A", Repo.LoadSettings().XV("masaBolumRenk"));
    }
}
