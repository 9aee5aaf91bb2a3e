using OblaLin.Okc;

namespace OblaLin;

public partial class PosView
{
    // ReportMenu'nün kapsamı: rapor kartlarının yazarkasası ve ekranı
    private sealed partial class RaporKapsam
    {
        internal InposOkc ip;
        internal PosView View;
        Func<OkcResult> bankaIsi;
    }

    /// <summary>Rapor kartının (hata, başlık, yazarkasa işi, metin gösterilsin) isteğini panelde çalıştırır.
    /// ReportMenu'nün kartları hatasızı "" ile, RaporKapsam / Raporlar null ile verir; işi olmayan istek hiçbir şey yapmaz.</summary>
    void Birlestir(RaporPanel p, (string, string, Func<OkcResult>, bool) h)
    {
        if (string.IsNullOrEmpty(h.Item1) && h.Item3 == null) return;
        new MbIslemKapsam { p = p, View = this }.Calistir(string.IsNullOrEmpty(h.Item1) ? (null, h.Item2, h.Item3, h.Item4) : h);
    }
}

static class RaporTarihi
{
    /// <summary>Rapor panelinin ddMMyyyy tarih değeri (PosView.RTarih).</summary>
    public static bool TryParseDate(this string s, out DateTime d) => PosView.RTarih(s, out d);
}
