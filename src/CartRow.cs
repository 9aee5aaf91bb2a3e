using System.Drawing;

namespace OblaLin;

/// <summary>Sepet listesinin bir satırı (PosView.RenderCart doldurur).
/// Kind: 0 ürün, 1 ara toplam, 2 indirim/artırım, 3 ödeme/para üstü, 4 "kaydedildi" alt satırı.</summary>
public class CartRow
{
    /// <summary>rc.Entries içindeki sıra; -1 seçilemez satırdır (ödeme, kaydedilmiş belge).</summary>
    public int Idx = -1;
    public int Kind;
    public string Title = "", Sub = "", Right = "";
    public bool Strike, Sel;
    public Color Color = Color.Empty;
}
