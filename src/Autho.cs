namespace OblaLin;

/// <summary>Kasiyer yetki numaraları: Defs.Perms sırası, 1'den başlar (Perm(n, …) ile sorulur).</summary>
public static class Autho
{
    /// <summary>Müşteri Seçimi.</summary>
    public const int UYEYI_SECTIRME = 8;
}
