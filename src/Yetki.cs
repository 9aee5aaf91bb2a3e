namespace OblaLin;

/// <summary>Yetki numaraları: Defs.Perms sırasıyla, 1'den başlar (Perm / Ayarlar.Can bunları alır).</summary>
public static class Yetki
{
    public const int XRapor = 18;            // "X Raporu"
    public const int ZRapor = 19;            // "Z Raporu"
    public const int RaporSatisAdet = 20;    // "Satış Adetleri Raporu"
}
