using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>ListSheet araması: her kelime satırın sütun yazılarında (sırasız, Türkçe küçük harfle) aranır.</summary>
public class BilesenListeTestleri
{
    [Fact]
    public void Liste_aramasi_kelimeleri_sirasiz_ve_turkce_harfle_suzer()
    {
        var satirlar = new List<object> { new[] { "Elma", "1001" }, new[] { "Ekşi Maya", "2002" }, new[] { "Ekmek", "2001" } };
        var ls = new ListSheet("Ürünler", new List<GCol> { new("Ürün", o => ((string[])o)[0], 3), new("Kod", o => ((string[])o)[1]) },
            () => satirlar, null);
        Assert.Equal("3 kayıt", ls.Subtitle);
        ls.Search.Box.Text = "200 EK";                       // iki kelime, iki sütun
        Assert.Equal("2 kayıt", ls.Subtitle);
        ls.Grid.Step(1);
        Assert.Equal("Ekmek", ((string[])ls.Grid.Current!)[0]);
        ls.Search.Box.Text = "MEK";                          // süzgeç sonrası seçili satır kalır
        Assert.Equal("Ekmek", ((string[])ls.Grid.Current!)[0]);
        ls.Search.Box.Text = "maya EKŞİ";                    // sırasız; İ → i
        Assert.Equal("1 kayıt", ls.Subtitle);
        Assert.Equal("Ekşi Maya", ((string[])ls.Grid.Current!)[0]);
        ls.Search.Box.Text = "yok";
        Assert.Null(ls.Grid.Current);
    }
}
