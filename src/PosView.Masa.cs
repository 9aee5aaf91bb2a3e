namespace OblaLin;

public partial class PosView
{
    // --- Masa menüsü: adisyon durumu ve iptali (PosView.Kapsamlar'daki MasaKapsam ile aynı yoldan) ---

    /// <summary>Dolu masanın bilgi kartını (garson, sipariş ve hesap zamanları) masa planında açar.</summary>
    private void MasaDurum(Masa m) => new MasaKapsam { View = this, m = m }.Bilgi();

    /// <summary>Masayı ekranda açıp adisyonu belge iptaliyle (yetki, onay ve açıklama) kapatır.</summary>
    private void MasaIptal(Masa m) => new MasaKapsam { View = this, m = m }.Iptal();

    /// <summary>Ekran klavyeli metin formu; onSave boş metin dönerse form kapanır, değilse metin hata olarak görünür.</summary>
    private void ShowTextForm(string title, List<Fld> fields, Func<Dictionary<string, string>, string> onSave)
        => ShowSheet(new FormSheet(title, fields, onSave, "Kaydet", true));
}
