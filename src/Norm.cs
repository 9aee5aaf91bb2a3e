using System.Drawing;

namespace OblaLin;

/// <summary>Ürün kartındaki metin düzeltmeleri.</summary>
public static class Norm
{
    /// <summary>Metni en fazla n karaktere kısaltır.</summary>
    public static string Kes(string s, int n)
    {
        s ??= "";
        return s.Length <= n ? s : s.Substring(0, n);
    }

    /// <summary>Renk kodunu "#rrggbb" biçimine getirir; boş ya da okunamayan renk boş (otomatik) olur.</summary>
    public static string RenkKodu(string renk)
    {
        renk = (renk ?? "").Trim();
        if (renk.Length == 0) return "";
        try { var c = ColorTranslator.FromHtml(renk); return c.IsEmpty ? "" : $"#{c.R:x2}{c.G:x2}{c.B:x2}"; }
        catch (Exception) { return ""; }
    }
}
