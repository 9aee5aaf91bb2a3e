/*
 * Parses the pipe-separated reply of the Hugin fiscal device into an error code, a document state
 * and the remaining parameters, and turns the error code into a Turkish message for the user. Coz
 * is the only method that fills the fields; Al and Para read the parameters by index and Mesaj
 * maps Hata.
 */
using System.Globalization;

namespace OblaLin.Okc;

/// <summary>Hugin yazarkasanın «hata|durum|p0|p1…» biçimindeki cevabı.</summary>
public class HuginCevap
{
    /// <summary>Yazarkasa hata kodu; -1 bağlantı hatası ya da çözülemeyen cevap.</summary>
    public int Hata { get; set; }
    /// <summary>Yazarkasanın belge durumu (1 boşta, 2 satış, 3 ara toplam, 4 ödeme, 5 kapanışa hazır, 6 bilgi fişi, 10 kasiyer girişi).</summary>
    public int Durum { get; set; }
    /// <summary>
    /// The raw reply is kept so the message for code -1 can show it.
    /// </summary>
    public string Ham { get; set; } = "";
    private string[] _p = Array.Empty<string>();

    public bool Ok => Hata == 0;

    /// <summary>
    /// E.g. "0|2|12,50|X" gives Hata 0, Durum 2 and parameters "12,50" and "X".
    /// </summary>
    public static HuginCevap Coz(string? ham)
    {
        var c = new HuginCevap { Ham = ham ?? "" };
        // A null or empty reply splits into one empty element, which fails to parse and yields
        // Hata -1.
        var a = (ham ?? "").Trim().Split('|');
        if (!int.TryParse(a[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var h)) { c.Hata = -1; return c; }
        c.Hata = h;
        // A missing or non-numeric state leaves Durum at 0.
        if (a.Length > 1 && int.TryParse(a[1].Trim(), out var d)) c.Durum = d;
        c._p = a.Length > 2 ? a.Skip(2).ToArray() : Array.Empty<string>();
        return c;
    }

    /// <summary>i. parametre; yoksa boş.</summary>
    public string Al(int i) => i >= 0 && i < _p.Length ? _p[i].Trim() : "";

    /// <summary>i. parametre tutar olarak: "12,50", "12.50", "1.234,56", "1,234.56", "7". Okunamazsa null.</summary>
    public decimal? Para(int i)
    {
        // E.g. "1.234,56": the comma comes last, so dots are dropped and the comma becomes a
        // point, giving 1234.56; "1,234.56" drops the commas instead; "12,50" gives 12.50.
        var s = Al(i).Replace(" ", "");
        if (s.Length == 0) return null;
        int v = s.LastIndexOf(','), n = s.LastIndexOf('.');
        // İki ayraç da varsa sonuncusu ondalık ayracıdır, öbürü binlik
        if (v >= 0 && n >= 0) s = v > n ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
        else if (v >= 0) s = s.Replace(',', '.');
        // Only a leading sign and a decimal point are allowed, so a value with two remaining
        // points, such as "1.234.567", returns null.
        return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>Hata kodunun Türkçe açıklaması.</summary>
    public string Mesaj => Hata switch
    {
        0 => "",
        -1 => "Yazarkasa ile haberleşilemedi" + (Ham.Length > 0 ? ": " + Ham : "."),
        3 => "Yazarkasa bu işlem için uygun durumda değil.",
        4 => "Yazarkasa komutu tanımadı.",
        5 => "Yazarkasaya geçersiz parametre gönderildi.",
        7 => "Yazarkasada onay bekleyen hata var.",
        8 => "Yazarkasada kâğıt bitti; ruloyu değiştirin.",
        35 => "Yazarkasa hatası temizlenmeli.",
        51 => "Yazarkasa tutar limiti aşıldı.",
        52 => "Bir belgede en çok 128 kalem satılabilir.",
        54 => "Geri alınacak ödeme bulunamadı.",
        56 => "Yazarkasa indirimi kabul etmedi.",
        57 => "Yazarkasa ödemeyi kabul etmedi.",
        58 => "Bir belgede en çok 10 ödeme alınabilir.",
        72 => "Bu departman yazarkasada tanımlı değil.",
        74 => "Yazarkasada bu banka/ödeme sırası tanımlı değil.",
        91 => "Yazarkasa kasiyer girişi reddedildi (kasiyer no / şifre).",
        111 => "Bilgi fişi satırı yazarkasaca kabul edilmedi.",
        113 => "Departman numarası geçersiz.",
        115 => "Ürün adı yazarkasaca kabul edilmedi.",
        119 => "Miktar yazarkasaca kabul edilmedi.",
        120 => "Fiyat yazarkasaca kabul edilmedi.",
        134 => "Son Z raporundan bu yana 24 saat geçti; Z raporu alınmalı.",
        _ => "Yazarkasa hata kodu " + Hata + "."
    };
}
