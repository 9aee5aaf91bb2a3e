using OblaLin.Okc;

namespace OblaLin;

public partial class PosView
{
    // ReportMenu'nün kapsamı: rapor kartlarının yazarkasası ve ekranı
    private sealed partial class rl
    {
        internal InposOkc ip;
        internal PosView dsr;
        Func<OkcResult> dst;
    }

    /// <summary>Rapor kartının (hata, başlık, yazarkasa işi, metin gösterilsin) isteğini panelde çalıştırır.</summary>
    void Birlestir(RaporPanel p, (string, string, Func<OkcResult>, bool) h) => new MbIslemKapsam { p = p, View = this }.Calistir(h);
}

static class RaporTarihi
{
    /// <summary>Rapor panelinin ddMMyyyy tarih değeri (PosView.RTarih).</summary>
    public static bool TryParseDate(this string s, out DateTime d) => PosView.RTarih(s, out d);
}
