namespace OblaLin.Okc;

/// <summary>Hugin yazarkasa bağlantı ayarları: cihazın IP/portu, sicil no ve kasiyer girişi.</summary>
public class HuginAyar
{
    public string Ip = "";
    public int Port = 4444;
    public string Sicil = "";
    /// <summary>SignInCashier'a int olarak gider.</summary>
    public int KasiyerNo = 1;
    public string KasiyerSifre = "";
}
