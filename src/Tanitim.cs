namespace OblaLin;

/// <summary>
/// Tanıtım (demo) programı: aynı kaynaklardan ayrı bir çıktı olarak derlenen OblaLinTanitim.exe.
/// Açık olup olmadığı yalnız derleme sabitinden (TANITIM) gelir; ad, ayar, anahtar ya da ortam
/// değişkeni bunu değiştirmez.
/// </summary>
public static partial class Tanitim
{
#if TANITIM
    public const bool Acik = true;
#else
    public const bool Acik = false;
#endif

    /// <summary>Bir kez gösterilecek bekleyen hata (PosView.Tick gösterip boşaltır).</summary>
    public static string Hata = "";
}
