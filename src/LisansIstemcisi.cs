namespace OblaLin;

/// <summary>Sunucudan gelen geçerli-süreli izin.</summary>
public sealed class LisansIzni
{
    public string Musteri = "", Anahtar = "", Cihaz = "", Tur = "";
    public bool Satis;
    /// <summary>Lisansın bitiş tarihi (azami). Süresiz lisansta null.</summary>
    public DateTime? Bitis;
    public int? KalanGun;
    public DateTime SunucuZamani;     // cihaz saatinden güvenilir
    public DateTime IzinBitis;        // çevrimdışı geçerlilik alt sınırı
    public string Durum = "", Mesaj = "";
    /// <summary>Her modül kendi süresiyle (yoksa null = lisansın bitişi).</summary>
    public List<string> Moduller = new();
    /// <summary>
    /// Keys are module names. A null value means the module runs until the license end date.
    /// </summary>
    public Dictionary<string, DateTime?> ModulBitis = new();
}

public sealed class LisansDurumu
{
    public bool Var, Gecerli, Satis;
    public string Durum = "YOK", Mesaj = "";
    public DateTime? Bitis;
    public int? KalanGun;
    public string Musteri = "", Anahtar = "";
    /// <summary>
    /// This is how many days of offline use remain when the server could not be reached.
    /// </summary>
    public double CevrimdisiKalanGun;   // sunucu erişilemediyse
    /// <summary>
    /// It holds only the purchased modules. A HashSet keeps each module name once.
    /// </summary>
    public HashSet<string> Moduller = new();   // modüllük lisans: satın alınanlar
    public LisansIzni? Izin;           // sunucu doğrulandığında
}
