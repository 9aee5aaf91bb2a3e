/*
 * Drives the card and list dialogs of the cashier screen through reflection, the way the screen's
 * own handlers would. Each test invokes a PosView method by name and fills the FormSheet or
 * ListSheet that appears on top. It then checks the result in Repo or in the view's fields. The
 * constructor points the database folder at a temp directory for this instance before Db.Init,
 * shows the view in a form and selects a cashier. Dispose removes the form and the folder. Every
 * reflective call is followed by Bekle, so queued UI messages run before the assertions.
 */
using System.Reflection;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Kart ve liste ekranları satış ekranının (PosView) içinde, programın kendi akışıyla:
/// cari kartı, ürün kartı, kısayol, belge ve e-Belge listeleri. Veritabanı geçici klasörde kurulur.</summary>
[Collection("Veri")]
public class KartEkranTestleri : IDisposable
{
    /// <summary>
    /// This root per instance becomes the database folder through OBLALIN_SQL_KLASOR, and it also
    /// holds the e-document directory set below.
    /// </summary>
    readonly string kok = Path.Combine(Path.GetTempPath(), "oblalin-kart-" + Guid.NewGuid().ToString("N"));
    readonly Form form = new() { Width = 1366, Height = 768 };
    readonly PosView view;
    readonly Ayarlar A;

    public KartEkranTestleri()
    {
        Directory.CreateDirectory(kok);
        // Set before Db.Init and the view are created, so anything built after this point sees
        // this instance's folder.
        Environment.SetEnvironmentVariable("OBLALIN_SQL_KLASOR", kok);
        Db.Init(new LocalConfig().ConnectionString);
        view = new PosView(new LocalConfig { KasaNo = "001", OkcType = "SIMULATOR" }) { Dock = DockStyle.Fill };
        form.Controls.Add(view); form.Show(); Bekle();
        A = (Ayarlar)Al("A")!;
        A.X["xmlDir"] = Path.Combine(kok, "E-BELGE");
        // Prefers the first cashier that A.TamYetkili accepts, so permission checks don't stop the
        // flows. If none qualifies, it falls back to the first cashier in the list.
        Koy("user", A.Cashiers.FirstOrDefault(c => A.TamYetkili(c)) ?? A.Cashiers[0]);
        Cagir("LoadProducts");
    }

    public void Dispose()
    {
        form.Dispose();
        try { Directory.Delete(kok, true); } catch { }
    }

    const BindingFlags B = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    object? Cagir(string ad, params object?[] a)
    {
        // Picks the first method with this name and parameter count, so overloads with equal
        // counts are not told apart. Null arguments only fill positions. Bekle then lets the UI
        // handle what the call queued.
        var r = view.GetType().GetMethods(B).First(m => m.Name == ad && m.GetParameters().Length == a.Length).Invoke(view, a);
        Bekle(); return r;
    }
    /// <summary>
    /// Tries a property first and falls back to a field. A name that is neither fails at the
    /// null-forgiving dereference.
    /// </summary>
    object? Al(string ad) => view.GetType().GetProperty(ad, B) is { } p ? p.GetValue(view) : view.GetType().GetField(ad, B)!.GetValue(view);
    void Koy(string ad, object? v) => view.GetType().GetField(ad, B)!.SetValue(view, v);
    Sheet? Ust => (Sheet?)Al("TopSheet");
    List<Product> Urunler => (List<Product>)Al("products")!;
    /// <summary>
    /// Pumps the message loop ten times with 5 ms pauses, about 50 ms, so a sheet opened by a call
    /// is on top before TopSheet is read.
    /// </summary>
    static void Bekle() { for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(5); } }
    [Fact]
    public void Cari_karti_bos_zorunlu_alani_reddeder_il_ilceyle_kaydeder_bulur_duzenler_ve_fiste_secer()
    {
        Cagir("EditCustomer", null, null, null, false);
        var fs = (FormSheet)Ust!;
        fs.Set("vkn", "1234567890"); fs.Set("phone", "05321234567"); fs.Set("vd", "kadıköy"); fs.Set("adres", "moda cad. 1");
        // The pause after setting the province lets the form react before the district is set.
        fs.Set("il", "İSTANBUL"); Bekle(); fs.Set("ilce", "KADIKÖY");
        fs.Kaydet(); Bekle();
        // The first save has every field except the name, so it must stop with the required-field
        // message and store nothing.
        Assert.Equal("Cari Adı / Ünvan boş bırakılamaz", fs.Error);
        Assert.DoesNotContain(Repo.Customers(), x => x.TaxNo == "1234567890");
        fs.Set("name", "deneme gıda"); fs.Kaydet(); Bekle();
        var c = Repo.Customers().Single(x => x.TaxNo == "1234567890");
        // The name is stored upper-cased with Turkish rules (ı becomes I). The tax office typed in
        // lower case comes back as KADIKÖY.
        Assert.Equal(("DENEME GIDA", "İSTANBUL", "KADIKÖY", "KADIKÖY"), (c.Name, c.City, c.District, c.TaxOffice));

        Cagir("EditCustomer", null, null, null, false);            // aynı vergi no yazılınca kayıtlı kart bulunur
        var yeni = (FormSheet)Ust!;
        yeni.Set("vkn", "1234567890"); Bekle();
        Assert.Equal((c.Name, c.Code), (yeni.Get("name"), yeni.Get("code")));
        yeni.Close(); Bekle();

        Cagir("EditCustomer", c, null, null, false);
        var duz = (FormSheet)Ust!;
        duz.Set("phone", "05329876543"); duz.Kaydet(); Bekle();
        Assert.Equal("05329876543", Repo.Customers().Single(x => x.Id == c.Id).Phone);

        Cagir("ChooseCustomer", new object?[] { null });
        var ls = (ListSheet)Ust!;
        ls.Search.Box.Text = "DENEME"; Bekle();
        ls.HandleKey(Keys.Enter); Bekle();
        // Enter on the filtered list picks the matching card and attaches it to the current
        // receipt cur.
        Assert.Equal(c.Id, ((Receipt)Al("cur")!).CustId);
    }

    [Fact]
    public void Urun_karti_fiyatla_kaydeder_kisayola_koyar_lisanssiz_satmaz_ve_siler()
    {
        var grup = A.Groups.First(g => g != ".");
        var dolu = Urunler.Where(x => x.Group == grup && x.Slot != null).Select(x => x.Slot!.Value).ToHashSet();
        // Finds the first free shortcut index from 0 to 11 in the group. The form takes the slot
        // 1-based (yer + 1), while KisayolYerleri is keyed 0-based.
        int yer = Enumerable.Range(0, 12).First(i => !dolu.Contains(i));
        Cagir("EditProduct", null, (Action)(() => Cagir("LoadProducts")));
        var fs = (FormSheet)Ust!;
        fs.Set("name", "deneme çay"); fs.Set("code", "8690000000017"); fs.Set("p1", "12,50"); fs.Set("group", grup); fs.Set("slot", (yer + 1).ToString());
        fs.Kaydet(); Bekle();
        var p = Urunler.Single(x => x.Code == "8690000000017");
        Assert.Equal(("DENEME ÇAY", 12.50m), (p.Name, p.Prices[0]));
        Koy("group", grup);
        Assert.Equal(p.Id, ((Dictionary<int, Product>)Cagir("KisayolYerleri")!)[yer].Id);

        // Bu makinede lisans yok: yeni satış lisans denetiminde durur, belge açılmaz.
        Cagir("AddProduct", p, null, null);
        Assert.Null(Al("cur"));

        Repo.DeleteProduct(p.Id); Cagir("LoadProducts");
        Assert.DoesNotContain(Urunler, x => x.Id == p.Id);
    }

    [Fact]
    public void Kisayola_baska_urun_atanir()
    {
        var grup = A.Groups.First(g => g != ".");
        Koy("group", grup);
        var eski = ((Dictionary<int, Product>)Cagir("KisayolYerleri")!).First();
        var baska = Urunler.First(x => x.Group != grup);
        // Opens the product picker for the group's first occupied shortcut. Choosing a product
        // from another group puts it on that key.
        Cagir("KisayolUrunSec", grup, eski.Key, eski.Value);
        var ls = (ListSheet)Ust!;
        ls.Search.Box.Text = baska.Name; Bekle(); ls.HandleKey(Keys.Enter); Bekle();
        Assert.Equal(baska.Id, ((Dictionary<int, Product>)Cagir("KisayolYerleri")!)[eski.Key].Id);
        // The replaced product no longer sits in this group, so the old assignment was removed
        // rather than duplicated.
        Assert.DoesNotContain(Repo.Products(), x => x.Id == eski.Value.Id && x.Group == grup);
    }

    [Fact]
    public void Bugunun_belgeleri_listelenir_yazdirilir_ve_faturasi_e_belge_listesinde_gorunur()
    {
        var p = Urunler.First(x => x.Unit != "KG");
        var rc = new Receipt { Cashier = A.Cashiers[0].Name };
        rc.Entries.Add(new Entry { Pid = p.Id, Plu = p.Plu, Name = p.Name, Code = p.Code, Unit = p.Unit, Dept = p.Dept, Vat = A.DeptOf(p.Dept).Vat, Price = p.Prices[0], Qty = 1 });
        rc.Payments.Add(new Payment { Type = "NAKIT", Amount = rc.Calc().Total });
        Repo.SaveDoc(rc, A, "001", rc.Cashier, "");
        Cagir("DocList", true, null);
        var ls = (ListSheet)Ust!;
        // DocList with true opens with today's date as the search text, in dd/MM/yyyy form.
        Assert.Equal(DateTime.Now.ToString("dd/MM/yyyy"), ls.Search.Box.Text);
        var d = Assert.IsType<Doc>(ls.Grid.Current);
        // Yeniden basım yazıcı yoluna ulaşır: yazıcısı olmayan makinede yazıcı yolunun kendi cevabı döner.
        var sonuc = (string?)Cagir("BelgeYazdir", d);
        Assert.True(sonuc is null || sonuc.StartsWith("Yazıcı bulunamadı"), sonuc);
        ls.Close(); Bekle();

        // Turns the saved document into an e-archive invoice in memory so Kuyruga can queue it.
        // The random ETTN keeps each run distinct.
        d.Rc.Type = "FATURA"; d.Rc.EbTip = "EARSIV"; d.Rc.EbNo = "KRT2026000000001"; d.Rc.EbEttn = Guid.NewGuid().ToString();
        var k = EBelge.Kuyruga(A, d, null);
        Cagir("EBelgeListesi");
        var el = (ListSheet)Ust!;
        el.Search.Box.Text = k.No; Bekle();
        Assert.Equal(k.No, (el.Grid.Current as EBelge.Kayit)?.No);
    }
}
