/*
 * Checks Reports.ZText directly against hand-built documents and a cash move, with no database.
 * Belge wraps a one-line receipt in a Doc carrying the computed total, VAT, sign and change.
 */
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Rapor merkezinin X/Z önizlemesi (Reports.ZText, ReportMenu'nün Yerel'i) satış verisinden doğru toplamları verir.</summary>
public class RaporTestleri
{
    static Doc Belge(string tip, decimal fiyat, decimal adet, string odeme, string etiket, decimal odenen, decimal paraUstu = 0)
    {
        var rc = new Receipt { Type = tip };
        rc.Entries.Add(new Entry { Name = "ÜRÜN", Price = fiyat, Qty = adet, Vat = 20 });
        rc.Payments.Add(new Payment { Type = odeme, Label = etiket, Amount = odenen });
        var t = rc.Calc();
        // Change is passed separately from the payment, so a cash payment of 50 with 30 change
        // counts as 20 in the drawer.
        return new Doc { Kasa = "1", No = 1, Rc = rc, Total = t.Total, Vat = t.Vat, Change = paraUstu, Sign = rc.Sign };
    }

    [Fact]
    public void X_raporu_net_satisi_kart_toplamini_ve_cekmecedeki_nakdi_verir()
    {
        var belgeler = new List<Doc>
        {
            Belge("FIS", 10, 2, "NAKIT", "NAKİT", 50, paraUstu: 30),   // 20 nakit (30 para üstü)
            Belge("FIS", 15, 1, "BANK", "KREDİ KARTI", 15),
            Belge("IADE", 5, 1, "NAKIT", "NAKİT", 5),
        };
        var hareket = new List<CashMove> { new() { Type = "KASA ÇIKIŞ", Amount = -4 } };
        var x = Reports.ZText(new Ayarlar(), "1", false, 0, belgeler, hareket, []);
        Assert.Contains("X RAPORU", x);
        // Net is 10×2 + 15 − 5 = 30.
        Assert.Contains(Fmt.LR("NET SATIŞ", Fmt.F2(30)), x);
        Assert.Contains(Fmt.LR("  KREDİ KARTI", Fmt.F2(15)), x);
        Assert.Contains(Fmt.LR("KASADAKİ NAKİT", Fmt.F2(11)), x);           // 20 - 5 iade - 4 çıkış
        // With the Z flag true, the number passed (7) appears in the header.
        Assert.Contains("Z RAPORU   NO: 7", Reports.ZText(new Ayarlar(), "1", true, 7, belgeler, hareket, []));
    }
}
