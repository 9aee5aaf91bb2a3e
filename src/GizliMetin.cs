namespace OblaLin;

// Kodun gizli metinleri. Metinlerin kendisi bu kaynakta yoktur: çözülmez, yerlerine düz metin
// yazılmaz; istenen anahtar olduğu gibi döner.

/// <summary>Anahtarla istenen gizli metin.</summary>
public static class Tr
{
    public static string TX(string anahtar) => anahtar;
}

/// <summary>Adla istenen gizli metin.</summary>
public static class S
{
    public static readonly string _Kw5 = nameof(_Kw5);

    public static string SHeb(string anahtar) => anahtar;
}
