/*
 * Drives the sales screen PosView with a seeded per-instance catalog and the SIMULATOR till,
 * pressing its private buttons through reflection. Tus looks a key up in the keys dictionary and
 * falls back to funcs; Yaz presses one key per character. Barkod calls BarkodGeldi as a scanner
 * would. State is read back from private fields such as cur, held, sheets and paraKart. The
 * till-failure test swaps in an OkcFactory till and resets the factory's static flags afterward.
 */
using System.Drawing;
using System.Reflection;
using OblaLin;
using OblaLin.Okc;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Satış ekranı (PosView) deneme modunda, kurucunun bağladığı düğmelerle: kısayol kutusu, barkod,
/// miktar, indirim, satır iptali, kart ve nakit ödeme, para üstü, kapanış; bekletme, belge iptali, belge
/// listesi, fiyat gör.</summary>
[Collection("Veri")]
public class SatisEkraniTestleri : IDisposable
{
    readonly string db = "SATISTEST_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly LocalConfig cfg = new() { KasaNo = "001", OkcType = "SIMULATOR" };
    readonly PosView v;

    public SatisEkraniTestleri()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR")))
            Environment.SetEnvironmentVariable("OBLALIN_SQL_KLASOR", Path.Combine(Path.GetTempPath(), "oblalin-sql-" + Guid.NewGuid().ToString("N")));
        // The catalog name is unique to the instance, so parallel or repeated runs do not share
        // data.
        cfg.ConnectionString = $@"Server=.\SQLEXPRESS;Database={db};Trusted_Connection=True;TrustServerCertificate=True";
        Db.Init(cfg.ConnectionString);
        v = new PosView(cfg, seed: true) { Size = new System.Drawing.Size(1366, 768) };
        v.CreateControl();
        v.PerformLayout();
        // Layout and rendering run once, so tiles and buttons exist before any test reads them.
        v.RenderAll();
    }

    public void Dispose()
    {
        v.Dispose();
        // Removes this instance's database files from the shared folder.
        foreach (var f in Directory.GetFiles(Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR")!, db + "*", SearchOption.AllDirectories)) File.Delete(f);
    }

    const BindingFlags H = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// Reads a field first, falling back to a property; both are read from the view v.
    /// </summary>
    object Al(string ad) => typeof(PosView).GetField(ad, H) is { } f ? f.GetValue(v)! : typeof(PosView).GetProperty(ad, H)!.GetValue(v)!;
    static void Tikla(Control c) => typeof(Control).GetMethod("OnClick", H)!.Invoke(c, new object[] { EventArgs.Empty });
    /// <summary>
    /// A name found in neither dictionary throws KeyNotFoundException.
    /// </summary>
    Btn Tus(string k) => ((Dictionary<string, Btn>)Al("keys")).TryGetValue(k, out var b) ? b : ((Dictionary<string, Btn>)Al("funcs"))[k];
    void Yaz(string s) { foreach (var c in s) Tikla(Tus(c.ToString())); }
    Receipt? Cur => (Receipt?)Al("cur");
    void Barkod(string kod) => typeof(PosView).GetMethod("BarkodGeldi", H)!.Invoke(v, new object[] { kod });

    [Fact]
    public void Kutu_barkod_miktar_indirim_iptal_kart_ve_nakitle_belge_kapanir()
    {
        // Uses the first visible tile bound to a non-KG product.
        var kutu = ((List<Btn>)Al("tiles")).First(b => b.Visible && b.Data is Product p && p.Unit != "KG");
        var p1 = (Product)kutu.Data;
        var p2 = Repo.Products().First(p => p.Unit != "KG" && p.Code.Length > 0 && p.Id != p1.Id && p.Prices[0] > 0);
        Tikla(kutu);
        // "3" then "x" sets the quantity for the next item, so p2 enters with quantity 3 and p1
        // keeps 1.
        Yaz("3"); Tikla(Tus("x")); Barkod(p2.Code);
        Assert.Equal(new[] { (p1.Id, 1m), (p2.Id, 3m) }, Cur!.Live.Select(e => (e.Pid, e.Qty)));
        Yaz("10"); Tikla(Tus("dsc"));                            // seçili (son) satıra %10
        // The discount entry (K "A") equals −R2(price × 3 × 0.10); e.g. a price of 12.50 gives
        // −3.75.
        Assert.Equal(-Fmt.R2(p2.Prices[0] * 3 * 0.10m), Cur.Entries.Single(e => e.K == "A").Amt);
        Barkod(p1.Code);
        // p1 is scanned again only so that the last entry can be voided.
        Tikla(Tus("void"));                                       // son okutulan satır iptal
        Assert.True(Cur.Entries.Last(e => e.K == "I").X);
        var toplam = Cur.Calc().Total;
        // 5 is paid by the first bank button, then int(total)+10 in cash. E.g. for a total of
        // 42.30, cash is 52, received is 57 and change is 14.70.
        Yaz("5"); Tikla(((Btn[])Al("btnBank"))[0]);                // 5 TL kartla
        Yaz(((int)toplam + 10).ToString()); Tikla((Btn)Al("btnCash"));
        Assert.Null(Cur);                                         // belge kapandı (FinishDoc)
        var kart = (ParaUstuKart)Al("paraKart");                   // para üstü kartı
        Assert.Equal((toplam, (int)toplam + 15m, Fmt.R2((int)toplam + 15 - toplam)), (kart.Toplam, kart.Alinan, kart.Ustu));
    }

    [Fact]
    public void Beklet_geri_cagir_fiyat_gor_belge_iptali_ve_belge_listesi()
    {
        var p = Repo.Products().First(x => x.Unit != "KG" && x.Code.Length > 0 && x.Prices[0] > 0);
        var tip = typeof(PosView);
        // Invokes the first PosView method with this name and argument count.
        void Cagir(string ad, params object[] a) => tip.GetMethods(H).First(m => m.Name == ad && m.GetParameters().Length == a.Length).Invoke(v, a);
        Barkod(p.Code);
        Cagir("Hold");
        Assert.Null(Cur);
        // Exactly one slot of held may be filled; its index is passed to Recall.
        Assert.Single((Receipt?[])Al("held"), h => h != null);
        Cagir("Recall", Array.FindIndex((Receipt?[])Al("held"), h => h != null));
        Assert.Equal(p.Id, Cur!.Live.Single().Pid);
        // The typed code followed by the look key only shows the price.
        Yaz(p.Code); Tikla(Tus("look"));                           // fiyat gör: sepete eklemez
        Assert.Single(Cur.Live);
        // The price may appear in either display field.
        Assert.Contains(T.Num(p.Prices[0]), (string)Al("dValue") + (string)Al("dLeft"));
        Tikla(Tus("cancel")); Tikla(Tus("cancel"));                // iki basış: belge iptali
        Assert.Null(Cur);
        Tikla(Tus("docs"));
        Assert.IsType<ListSheet>(((List<Sheet>)Al("sheets")).Last());
    }

    [Fact]
    public void Yazarkasa_belgeyi_iptal_edemeyince_belge_ekranda_kalir()
    {
        // SahteIzin lets OkcFactory create the HUGIN_TEST type; the finally block clears it and
        // the fault queue so later tests are unaffected.
        OkcFactory.SahteIzin = true;
        try
        {
            typeof(PosView).GetField("okc", H)!.SetValue(v, OkcFactory.Create(new LocalConfig { OkcType = "HUGIN_TEST" }, (Ayarlar)Al("A")));
            Barkod(Repo.Products().First(x => x.Unit != "KG" && x.Code.Length > 0 && x.Prices[0] > 1).Code);
            Yaz("1"); Tikla(((Btn[])Al("btnBank"))[0]);                // 1 TL kartla: fiş yazarkasada açılır
            Assert.True(Cur!.OkcOpen);
            // Queues a fault for VoidReceipt, so the till refuses the cancel.
            HuginSahte.Arizalar.Enqueue(("VoidReceipt", 5));
            Tikla(Tus("cancel")); Tikla(Tus("cancel"));
            Assert.NotNull(Cur);                                       // yazarkasada açık kalan belge ekrandan silinmez
        }
        finally { OkcFactory.SahteIzin = false; HuginSahte.Arizalar.Clear(); }
    }

    [Fact]
    public void Tekrar_tusu_son_urunu_yeniden_ekler_banka_tusu_kendi_renginde()
    {
        // With nothing sold yet, repeat must not open a receipt.
        Tikla(Tus("repeat"));                                      // boş sepette: tekrarlanacak ürün yok
        Assert.Null(Cur);
        var kutu = ((List<Btn>)Al("tiles")).First(b => b.Visible && b.Data is Product p && p.Unit != "KG");
        Tikla(kutu); Tikla(Tus("repeat"));
        var id = ((Product)kutu.Data).Id;
        Assert.True(Cur!.Live.Count(e => e.Pid == id) == 2 || Cur.Live.Single(e => e.Pid == id).Qty == 2);   // miktar birleştirme açıksa tek satır
        // Colors is private and returns three colours; Item1 is compared with the first bank's
        // configured colour.
        var renk = typeof(Btn).GetMethod("Colors", H)!;
        var banka = ((Btn[])Al("btnBank"))[0];
        // ToArgb compares colour values only, because Color equality also compares whether a
        // colour is named.
        Assert.Equal(T.C(((Ayarlar)Al("A")).Banks[0].Color).ToArgb(), (((Color, Color, Color))renk.Invoke(banka, null)!).Item1.ToArgb());
    }
}
