/*
 * Simulates the fiscal device behind ITokenHub so the token driver can be exercised without the
 * vendor library. SendBasket takes one queued fault token, checks the basket JSON against the
 * sections given to the constructor and computes the document total. It then answers through the
 * Gelen event on a background task a few milliseconds later. The receipt counter, sent count, last
 * basket, fault queue and the one-time YerelIptal subscription are static, so every instance
 * shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OblaLin.Okc;

/// IntegrationHub.dll yokken kullanılan sahte cihaz.
///  - Kısım vergi dilimi cihazdakiyle uyuşmazsa sepet reddedilir.
///  - Arttırım kabul edilmez (yalnız discountOrSurcharge=0).
///  - Belge tipi 0 ve 9005-9007 dışı reddedilir.
public class TokenSahte : ITokenHub, IDisposable
{
    /// <summary>
    /// Shared across instances and bumped only for accepted baskets, so the first accepted basket
    /// gets 201.
    /// </summary>
    static int _fisNo = 200;
    public static string SonSepet = "";
    /// <summary>
    /// SendBasket removes one entry per call; an empty queue means normal handling, and "RED:"
    /// followed by text replaces the rejection message with that text.
    /// </summary>
    public static readonly Queue<string> Arizalar = new();

    /// <summary>
    /// Guards the static YerelIptal subscription so that creating many instances adds only one
    /// handler.
    /// </summary>
    static bool _dinliyor;
    static int _gonderilen;
    public static int Gonderilen => _gonderilen;
    /// <summary>
    /// Values are the VAT rate times 100, so 20% is stored as 2000 and compared directly with each
    /// item's taxPercent.
    /// </summary>
    readonly Dictionary<int, int> _kisim = new(); // kısım no → binde vergi
    /// <summary>
    /// Responses report zNum as this plus one, so 6.
    /// </summary>
    int _zNo = 5;

    public bool Bagli { get; private set; }
    public string MaliNo => "AV0000001";
    public event Action<int, string> Gelen;

    /// Verilen kısımlar cihazda tanımlı sayılır; hiç kısım yoksa ya da
    /// istenirse 1-8 arası eksik kısımlar %20 ile tanımlanır.
    public TokenSahte(IEnumerable<Dept> depts = null, bool tumunuTanimla = false)
    {
        // Sections numbered below 1 are ignored, and a repeated number keeps the last rate.
        foreach (var d in depts?.Where(x => x.No >= 1) ?? Enumerable.Empty<Dept>()) _kisim[d.No] = (int)Math.Round(d.Vat * 100);
        if ((_kisim.Count == 0) | tumunuTanimla)
            for (var k = 1; k <= 8; k++)
                if (!_kisim.ContainsKey(k)) _kisim[k] = 2000;
        if (_dinliyor) return;
        _dinliyor = true;
        TokenOkc.YerelIptal += () => SimulatorOkc.AcikIptal++;
    }

    public (bool, string) Baglan(string firma) { Bagli = true; return (true, ""); }

    public string FiscalInfo() => JsonSerializer.Serialize(new
    {
        rCode = 0, devStatus = 0, faults = Array.Empty<object>(), openReceiptNo = 1200000,
        sectionCount = _kisim.Count,
        sections = _kisim.OrderBy(k => k.Key).Select(k => new { sectionNo = k.Key, name = "KISIM " + k.Key, taxPercent = k.Value, salePrice = 0, receiptAmount = 0, saleCount = 0 })
    });
    public int ActiveDeviceIndex() => 0;
    public int SendPayment(string json) => 0; // ödeme yöntemleri SendBasket içinde gelir

    static void Ihlal(string s) { lock (SimulatorOkc.Ihlaller) SimulatorOkc.Ihlaller.Add("TOKEN: " + s); }
    /// <summary>
    /// Replies arrive on a thread-pool task after about 3 ms, never inside the caller's SendBasket
    /// call, and exceptions thrown by handlers go to Log.Sessiz instead of reaching the task.
    /// </summary>
    void Cevap(int tip, string json)
    {
        _ = Task.Run(() =>
        {
            Thread.Sleep(3);
            try { Gelen?.Invoke(tip, json); } catch (Exception e) { Log.Sessiz(e); }
        });
    }

    public int SendBasket(string json)
    {
        // When not connected it returns 0 before counting or storing the basket.
        if (!Bagli) return 0;
        Interlocked.Increment(ref _gonderilen);
        SonSepet = json;
        var ariza = Arizalar.Count > 0 ? Arizalar.Dequeue() : "";
        if (ariza == "GONDERILEMEDI") return 0;
        // Returns success but raises no Gelen event, so the caller's wait for a reply runs out.
        if (ariza == "SUSKUN") return 1; // gönderildi ama cevap gelmez
        // satış ekranı kapalıyken cevap belge dışı gelir
        if (ariza == "EKRAN") { Cevap(9, "{}"); return 1; }

        string sepetId = "", hata = "";
        long payTop = 0, alan = 0;
        int belgeTipi = 0, odemeSay = 0;
        try
        {
            using var d = JsonDocument.Parse(json);
            var r = d.RootElement;
            sepetId = r.GetProperty("basketID").GetString() ?? "";
            belgeTipi = r.GetProperty("documentType").GetInt32();
            // Each failing check overwrites hata, so only the last failure found is reported.
            if (belgeTipi != 0 && belgeTipi != 9005 && belgeTipi != 9006 && belgeTipi != 9007) hata = "belge tipi desteklenmiyor";
            // fatura bilgi fişinde vergi no ve belge seri no şart
            if (belgeTipi != 0)
            {
                var vn = r.TryGetProperty("customerInfo", out var ci) && ci.TryGetProperty("taxID", out var v) ? v.GetString() ?? "" : "";
                // The tax number taken from customerInfo.taxID must have 10 or 11 characters; a
                // missing field counts as empty.
                if (vn.Length is not 10 and not 11) hata = "fatura bilgi fişi için vergi no gerekli";
                if (!r.TryGetProperty("infoReceiptInfo", out var ii) || !ii.TryGetProperty("serialNo", out _)) hata = "fatura bilgi fişi için belge seri no gerekli";
            }

            var urun = 0;
            foreach (var it in r.GetProperty("items").EnumerateArray())
            {
                urun++;
                long p = it.GetProperty("price").GetInt64(), q = it.GetProperty("quantity").GetInt64();
                var s = it.GetProperty("sectionNo").GetInt32();
                if (string.IsNullOrWhiteSpace(it.GetProperty("name").GetString())) hata = "adı boş ürün";
                if (p <= 0 || q <= 0) hata = "geçersiz fiyat / miktar";
                if (!_kisim.TryGetValue(s, out var vat)) hata = "tanımsız kısım " + s;
                else if (it.GetProperty("taxPercent").GetInt32() != vat) hata = $"kısım {s} vergi dilimi cihazdakiyle aynı değil";
                // Price is in kuruş and quantity is ×1000. For example, 4990 × 1235 = 6 162 650,
                // divided by 1000 gives 6162.65, which rounds away from zero to 6163.
                var tutar = (long)Math.Round((decimal)(p * q) / 1000, MidpointRounding.AwayFromZero);
                if (it.TryGetProperty("adjust", out var a))
                {
                    if (a.GetProperty("discountOrSurcharge").GetInt32() != 0) { Ihlal("arttırım gönderildi"); hata = "arttırım kabul edilmez"; }
                    var tl = a.GetProperty("totalValue").GetInt64();
                    // The item discount must be above zero and below the line amount; the line
                    // total is reduced only when it is valid.
                    if (tl <= 0 || tl >= tutar) hata = "geçersiz ürün indirimi";
                    else tutar -= tl;
                }
                payTop += tutar;
            }
            if (urun == 0) hata = "ürünsüz sepet";
            if (r.TryGetProperty("adjust", out var a2))
            {
                if (a2.TryGetProperty("totalValue", out _)) hata = "sepet indiriminde totalValue kullanılamaz";
                var v = a2.GetProperty("value").GetInt64();
                // The basket discount uses value, must stay below the running total and is
                // subtracted after all items.
                if (v <= 0 || v >= payTop) hata = "geçersiz sepet indirimi";
                else payTop -= v;
            }

            foreach (var p in r.GetProperty("paymentItems").EnumerateArray())
            {
                odemeSay++;
                var a = p.GetProperty("amount").GetInt64(); var t = p.GetProperty("type").GetInt32();
                if (a <= 0) hata = "geçersiz ödeme tutarı";
                if (t is not (1 or 2 or 3 or 7 or 8 or 9 or (>= 11 and <= 20))) hata = "geçersiz ödeme tipi " + t;
                alan += a;
            }
            // The payment-sum check runs only when no earlier error was recorded, so it never
            // hides a more specific message.
            if (hata.Length == 0 && alan != payTop) hata = "1103 Sepet ile gönderilen ödeme bilgisi ile toplam tutar uyuşmuyor";
        }
        catch (Exception e) { hata = "sepet okunamadı: " + e.Message; }

        if (ariza.StartsWith("RED:")) hata = ariza[4..];
        // IPTAL gives status 99 even if the basket also had errors; otherwise any error gives -1
        // and a clean basket gives 0.
        var durum = ariza == "IPTAL" ? 99 : hata.Length > 0 ? -1 : 0;
        if (hata.Length > 0 && !ariza.StartsWith("RED:")) Ihlal("sepet reddedildi: " + hata);
        var fis = 0;
        if (durum == 0)
        {
            fis = Interlocked.Increment(ref _fisNo);
            // (belge tutarı, alınan, belge no)
            SimulatorOkc.SonKapanis = (payTop / 100m, Math.Max(alan, TokenOkc.SonAlinan) / 100m, fis);
        }

        // The foreign reply goes out after about 3 ms and the real one after 40 ms, so the foreign
        // reply arrives first.
        if (ariza == "BASKA") Cevap(3, Fis("baska-sepet")); // başka sepetin cevabı önce gelir
        var asil = Fis(sepetId);
        _ = Task.Run(() =>
        {
            Thread.Sleep(ariza == "BASKA" ? 40 : 5);
            try { Gelen?.Invoke(3, asil); } catch (Exception e) { Log.Sessiz(e); }
        });
        // Every path that reaches parsing returns 1, rejected or not; the outcome is carried only
        // by status and docStatus in the reply.
        return 1;

        // Reads durum, hata and fis after they are final; docStatus is "OK", the error text, or
        // "IPTAL" when cancelled without an error.
        string Fis(string id) => JsonSerializer.Serialize(new
        {
            basketId = id, documentType = belgeTipi, devNo = "", docType = "",
            docStatus = durum == 0 ? "OK" : hata.Length > 0 ? hata : "IPTAL",
            paymentCount = odemeSay, fNum = fis, status = durum, uuid = Guid.NewGuid().ToString(), zNum = _zNo + 1
        });
    }

    public void Dispose() => Bagli = false;
}
