using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Cari / ürün kartlarının dayandığı kurallar (derlemede olanlar).</summary>
public class KartTestleri
{
    [Fact]
    public void Il_ilce_listesi_programla_gelir_ve_il_adina_gore_ilce_verir()
    {
        var iller = IlIlce.Iller.ToList();
        Assert.Equal(81, iller.Count);
        Assert.Equal(iller.Count, iller.Distinct().Count());
        Assert.All(iller, il => Assert.NotEmpty(IlIlce.Ilceler(il)));
        // Kayıtlı carinin ili küçük harfle de gelse bulunur (Türkçe büyük harf).
        Assert.Contains("KADIKÖY", IlIlce.Ilceler("istanbul"));
        Assert.Contains("ÇANKAYA", IlIlce.Ilceler(" ANKARA "));
        Assert.DoesNotContain("KADIKÖY", IlIlce.Ilceler("İZMİR"));
        Assert.Empty(IlIlce.Ilceler(""));
    }

    [Fact]
    public void Musteri_secme_yetkisi_yetki_listesindeki_yerini_gosterir()
        => Assert.Equal("Müşteri Seçimi", Defs.Perms[Autho.UYEYI_SECTIRME - 1]);
}
