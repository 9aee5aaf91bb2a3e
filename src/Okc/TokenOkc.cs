/*
 * Implements the fiscal device interface for Beko/Token devices by keeping sale lines, discounts
 * and payments in memory as kuruş amounts and sending the whole document as one JSON basket when
 * it closes. Connect reads the device's section-to-tax table into _kisim, which SellItem and Sepet
 * both rely on, so Connect has to succeed before selling. The call order is OpenReceipt, then
 * SellItem and Adjust, then Pay, then CloseReceipt, which blocks on _kilit until Geldi, fed by the
 * hub's Gelen event, hands over a matching reply or the wait runs out. CancelReceipt only discards
 * the receipt held in memory.
 */
using System.Globalization;
using System.Text.Json;

namespace OblaLin.Okc;

/// <summary>
/// Beko/Token yazarkasa sürücüsü (IntegrationHub). Satırlar ve ödemeler programda biriktirilir,
/// belge kapanırken tek bir JSON sepet olarak gönderilir; sonuç cihazdan Gelen ile döner.
/// </summary>
public class TokenOkc : IOkcDevice, IOkcFatura
{
    private readonly ITokenHub hub;
    private readonly string firma;
    private readonly List<Dept> depts;
    private readonly Dictionary<int, int> _kisim = new();   // kısım no → vergi (yüzde ×100)
    private bool _open;
    private string _tip = "FIS";
    private string _vkn = "";

    public string InvoiceType { get; set; } = "3";
    public string PendingInvoiceNo { get; set; } = "";
    /// <summary>Bankalar sayfasındaki BKM numaraları; boş olanlar banka uygulamasına yönlenmez.</summary>
    public string[] BankBkm = Array.Empty<string>();
    public bool[] BankTicket = Array.Empty<bool>();
    /// <summary>Bağlanırken fark edilen sorunlar (kısım KDV farkı); ekranda özetlenir.</summary>
    public readonly List<string> Uyarilar = new();
    /// <summary>Sepetin sonucunun beklendiği süre (ms).</summary>
    public int BeklemeMs = 330000;
    /// <summary>Belge programda iptal edildi (cihaza bir şey gitmez).</summary>
    public static event Action? YerelIptal;
    /// <summary>Son gönderilen belgede müşteriden alınan (para üstü dahil), kuruş.</summary>
    public static long SonAlinan;

    /// <summary>
    /// One entry per sold line: price in kuruş, quantity in thousandths, line total in kuruş and
    /// the item discount added up in ind.
    /// </summary>
    private readonly List<(string ad, long fiyat, long miktar, int kisim, string birim, string barkod, long tutar, long ind)> _sat = new();
    /// <summary>
    /// Payments in the device's type codes with kuruş amounts and an optional operator id taken
    /// from the bank's BKM number.
    /// </summary>
    private readonly List<(int tip, long tutar, int? op)> _odm = new();
    /// <summary>
    /// _araInd is the subtotal discount in kuruş; _alinan adds up everything tendered, cash change
    /// included.
    /// </summary>
    private long _araInd, _alinan;

    // Gelen cevabın beklenmesi
    private readonly object _kilit = new();
    /// <summary>
    /// Id of the basket whose reply is awaited; while empty, Geldi ignores every message.
    /// </summary>
    private string _bekleyen = "";
    /// <summary>
    /// Reply handed from Geldi to CloseReceipt under _kilit.
    /// </summary>
    private (int tip, string json)? _cevap;

    public TokenOkc(ITokenHub hub, string firma, IEnumerable<Dept>? departmanlar = null)
    {
        this.hub = hub; this.firma = firma; depts = departmanlar?.ToList() ?? new();
        // Subscribed for the object's lifetime; Dispose removes the handler.
        hub.Gelen += Geldi;
    }

    public string Name => "BEKO/TOKEN";
    public bool IsConnected { get; private set; }
    public bool ArttirimVar => false;   // Arttırım yazarkasaya gönderilmez

    /// <summary>
    /// Kuruş with midpoints rounded away from zero, e.g. 12.345 gives 1235 and -0.005 gives -1.
    /// </summary>
    private static long K(decimal d) => (long)Math.Round(d * 100m, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Document total in kuruş: line totals minus item discounts minus the subtotal discount.
    /// </summary>
    private long Toplam => _sat.Sum(x => x.tutar - x.ind) - _araInd;
    private long Odenen => _odm.Sum(x => x.tutar);

    private static void Iz(string s)
    {
        // One log file per day; a failed write is ignored so logging never stops a sale.
        try { File.AppendAllText(Path.Combine(Klasorler.LogGmp3, "TOKEN_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + Environment.NewLine); }
        catch { }
    }

    /// <summary>Token ürün adına en çok 40 karakter basar; satır sonu ve sekme boşluk olur.</summary>
    public static string UrunAdi(string? ad)
    {
        // E.g. " A\r\nB " becomes "A B" after the replacements, the trim and the collapsing of
        // double spaces.
        var s = (ad ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        return s.Length <= 40 ? s : s[..40].TrimEnd();
    }

    public OkcResult Connect()
    {
        Uyarilar.Clear();
        try
        {
            var (ok, mesaj) = hub.Baglan(firma);
            if (!ok) { IsConnected = false; return OkcResult.Fail(mesaj); }
            _kisim.Clear();
            // A reply without "sections" leaves _kisim empty, and then every SellItem is refused.
            using (var d = JsonDocument.Parse(hub.FiscalInfo()))
                if (d.RootElement.TryGetProperty("sections", out var ss))
                    foreach (var s in ss.EnumerateArray())
                        _kisim[s.GetProperty("sectionNo").GetInt32()] = s.GetProperty("taxPercent").GetInt32();
        }
        catch (Exception ex) { IsConnected = false; return OkcResult.Fail("Token yazarkasaya bağlanılamadı: " + (ex.InnerException ?? ex).Message); }
        IsConnected = true;
        // Only departments 1 to 8 are checked, and differences only add warnings; the tax is
        // compared in hundredths, e.g. Vat 18 against 1800.
        foreach (var d in depts.Where(x => x.No is >= 1 and <= 8))
        {
            if (!_kisim.TryGetValue(d.No, out var v)) { Uyarilar.Add($"Yazarkasada {d.No}. kısım tanımlı değil"); continue; }
            if (v != (int)Math.Round(d.Vat * 100))
                Uyarilar.Add($"{d.No}. kısım KDV'si yazarkasada %{v / 100m:0.##}, programda %{d.Vat:0.##}");
        }
        _open = false;
        Iz("BAĞLANDI " + hub.MaliNo + " kısımlar: " + string.Join(";", _kisim.Select(x => x.Key + ":" + x.Value)));
        // Warnings travel in the message of a successful result.
        return new OkcResult { Ok = true, Message = string.Join(" · ", Uyarilar) };
    }

    public OkcResult Status() => hub.Bagli ? OkcResult.Success() : OkcResult.Fail("Token yazarkasa bağlı değil.");

    public OkcResult OpenReceipt(string docType, Receipt rc)
    {
        // Only one document can be open at a time.
        if (_open) return OkcResult.Fail("Yazarkasada açık belge var.");
        _vkn = "";
        if (docType == "FATURA")
        {
            var a = (rc?.CustTaxNo ?? "").Trim();
            // VKN 10 hane, TC kimlik 11 hane — faturalı satışta biri şart
            if ((a.Length is 10 or 11) && a.All(char.IsDigit)) _vkn = a;
            else return OkcResult.Fail("Faturalı satış için müşterinin vergi no (10 hane) ya da TC kimlik no (11 hane) gerekir.");
        }
        _open = true; _tip = docType;
        // Every value left from an earlier document is reset here.
        _sat.Clear(); _odm.Clear(); _araInd = 0; _alinan = 0;
        return OkcResult.Success();
    }

    public OkcResult SellItem(Entry e)
    {
        if (!_open) return OkcResult.Fail("Yazarkasada açık belge yok.");
        if (!_kisim.TryGetValue(e.Dept, out _)) return OkcResult.Fail($"«{e.Name}»: {e.Dept}. kısım yazarkasada tanımlı değil.");
        // Quantity must be positive, below 1000 and have at most three decimals; the price must be
        // positive with at most two decimals.
        if (e.Qty <= 0 || Fmt.R3(e.Qty) != e.Qty || e.Qty >= 1000) return OkcResult.Fail($"«{e.Name}» miktarı ({e.Qty}) yazarkasa için geçersiz.");
        if (e.Price <= 0 || Fmt.R2(e.Price) != e.Price) return OkcResult.Fail($"«{e.Name}» fiyatı ({e.Price}) yazarkasa için geçersiz.");
        var ad = UrunAdi(e.Name);
        if (ad.Length == 0) return OkcResult.Fail("Adı boş ürün yazarkasaya gönderilemez.");
        if (_sat.Count >= 128) return OkcResult.Fail("Bir belgede en çok 128 kalem satılabilir.");
        // Quantity becomes thousandths, e.g. 1.25 gives 1250.
        long fiyat = K(e.Price), miktar = (long)(e.Qty * 1000m);
        // Cihaz satırı fiyat × miktar / 1000 olarak hesaplar; programın satır tutarıyla aynı olmalı
        var tutar = (long)Math.Round(fiyat * miktar / 1000m, MidpointRounding.AwayFromZero);
        // E.g. price 3.99 and quantity 1.25: 399 × 1250 / 1000 = 498.75, rounded to 499; the line
        // is refused unless the program's line total is also 499 kuruş.
        if (tutar != K(e.LineTotal))
            return OkcResult.Fail($"«{e.Name}» satır tutarı yazarkasanın hesabıyla tutmuyor ({e.Qty} × {e.Price}).");
        // "KG" in any case is sent as "Kg"; every other unit is sent as "Adet".
        bool kg = string.Equals(e.Unit, "KG", StringComparison.OrdinalIgnoreCase);
        _sat.Add((ad, fiyat, miktar, e.Dept, kg ? "Kg" : "Adet", e.Code ?? "", tutar, 0));
        return OkcResult.Success();
    }

    /// <summary>İndirim: ara toplama ya da son satılan ürüne uygulanır.</summary>
    public OkcResult Adjust(Entry adj)
    {
        if (!_open) return OkcResult.Fail("Yazarkasada açık belge yok.");
        if (adj.Amt > 0) return OkcResult.Fail("Arttırım yazarkasaya gönderilmez.");
        // The discount amount is positive after negation; a zero amount succeeds without recording
        // anything.
        long tl = K(-adj.Amt);
        if (tl <= 0) return OkcResult.Success();
        if (adj.Sub || _sat.Count == 0)
        {
            // Subtotal discounts add up and must stay below the current total, e.g. a 10.00 total
            // accepts 9.99 but not 10.00.
            if (tl >= Toplam) return OkcResult.Fail("Ara toplam indirimi belge tutarından küçük olmalı.");
            _araInd += tl;
            return OkcResult.Success();
        }
        // The discount goes to the last sold line; the list holds value tuples, so the changed
        // copy is written back to the same index.
        var s = _sat[^1];
        if (s.ind + tl >= s.tutar) return OkcResult.Fail("Ürün indirimi ürün tutarından küçük olmalı.");
        s.ind += tl;
        _sat[^1] = s;
        return OkcResult.Success();
    }

    /// <summary>
    /// Nothing is sent to the device at subtotal.
    /// </summary>
    public OkcResult Subtotal() => _open ? OkcResult.Success() : OkcResult.Fail("Yazarkasada açık belge yok.");

    public OkcResult Pay(OkcPayType type, decimal amount, int bankIndex = -1, string label = "")
    {
        if (!_open) return OkcResult.Fail("Yazarkasada açık belge yok.");
        long tl = K(amount);
        if (tl <= 0) return OkcResult.Fail("Ödeme tutarı sıfırdan büyük olmalı.");
        long kalan = Toplam - Odenen;
        if (kalan <= 0) return OkcResult.Fail("Belgenin ödemesi tamamlanmış.");
        // Cash may exceed what is left, but no other payment type may.
        if (type != OkcPayType.Nakit && tl > kalan) return OkcResult.Fail("Nakit dışı ödeme kalan tutardan fazla olamaz.");
        // A bank flagged in BankTicket turns a card payment into a meal voucher, since this test
        // comes before the card branch.
        bool yemek = type == OkcPayType.YemekCeki || (type == OkcPayType.KrediKarti && bankIndex >= 0 && bankIndex < BankTicket.Length && BankTicket[bankIndex]);
        // Codes sent: 1 cash, 7 voucher, 3 card with an operator id when the BKM number is
        // numeric, 9 for any other type.
        var bkm = type == OkcPayType.KrediKarti && bankIndex >= 0 && bankIndex < BankBkm.Length ? (BankBkm[bankIndex] ?? "").Trim() : "";
        // Nakitte cihaza kalan tutar gider; para üstü programda kalır
        if (type == OkcPayType.Nakit) _odm.Add((1, Math.Min(tl, kalan), null));
        else if (yemek) _odm.Add((7, tl, null));
        else if (type == OkcPayType.KrediKarti) _odm.Add((3, tl, int.TryParse(bkm, out var op) ? op : null));
        else _odm.Add((9, tl, null));
        // The full tendered amount counts here, e.g. a 47.50 total paid with 50.00 cash sends 4750
        // to the device but adds 5000 to _alinan.
        _alinan += tl;
        return OkcResult.Success();
    }

    private void Geldi(int tip, string json)
    {
        Iz("GELEN " + tip + " " + json);
        lock (_kilit)
        {
            // Messages outside a CloseReceipt wait are only logged.
            if (_bekleyen.Length == 0) return;
            // A type 3 message must carry the awaited basket id and is dropped if its JSON fails
            // to parse; type 9 is accepted without an id; every other type is ignored.
            if (tip == 3)
            {
                try
                {
                    using var d = JsonDocument.Parse(json);
                    // Başka sepetin cevabı yok sayılır
                    if (!d.RootElement.TryGetProperty("basketId", out var id) || id.GetString() != _bekleyen) return;
                }
                catch { return; }
            }
            else if (tip != 9) return;
            _cevap = (tip, json);
            // Wakes the waiting CloseReceipt.
            Monitor.PulseAll(_kilit);
        }
    }

    /// <summary>
    /// Builds the basket JSON; taxPercent is read from _kisim, which SellItem checked for each
    /// line's section.
    /// </summary>
    private string Sepet(string sepetId)
    {
        var items = _sat.Select(s =>
        {
            var o = new Dictionary<string, object>
            {
                ["name"] = s.ad, ["price"] = s.fiyat, ["quantity"] = s.miktar, ["sectionNo"] = s.kisim,
                ["taxPercent"] = _kisim[s.kisim], ["unit"] = s.birim, ["barcode"] = s.barkod,
            };
            // An item discount is sent as an adjustment of its kuruş total with
            // discountOrSurcharge 0.
            if (s.ind > 0) o["adjust"] = new Dictionary<string, object> { ["discountOrSurcharge"] = 0, ["totalValue"] = s.ind };
            return o;
        }).ToList();
        // Document type is 0 for a receipt, and for an invoice 9005, 9006 or 9007 depending on
        // InvoiceType "1", "2" or anything else.
        var sepet = new Dictionary<string, object>
        {
            ["basketID"] = sepetId,
            ["documentType"] = _tip == "FATURA" ? InvoiceType switch { "1" => 9005, "2" => 9006, _ => 9007 } : 0,
            ["items"] = items,
        };
        if (_araInd > 0) sepet["adjust"] = new Dictionary<string, object> { ["value"] = _araInd };
        sepet["paymentItems"] = _odm.Select(p =>
        {
            var o = new Dictionary<string, object> { ["type"] = p.tip, ["amount"] = p.tutar };
            if (p.op is int op) o["operatorId"] = op;
            return o;
        }).ToList();
        // Invoices also carry the customer's tax id and PendingInvoiceNo.
        if (_tip == "FATURA")
        {
            sepet["customerInfo"] = new Dictionary<string, object> { ["taxID"] = _vkn };
            sepet["infoReceiptInfo"] = new Dictionary<string, object> { ["serialNo"] = PendingInvoiceNo ?? "" };
        }
        return JsonSerializer.Serialize(sepet);
    }

    public OkcResult CloseReceipt()
    {
        if (!_open) return OkcResult.Fail("Yazarkasada açık belge yok.");
        if (_sat.Count == 0) return OkcResult.Fail("Ürünsüz belge kapatılamaz.");
        if (Odenen < Toplam) return OkcResult.Fail("Ödeme tamamlanmadan belge kapatılamaz.");
        // Each send gets a new id, so a reply to an earlier basket is ignored.
        var id = Guid.NewGuid().ToString("N");
        var json = Sepet(id);
        (int tip, string json)? cevap;
        // The id is set before sending, so a reply that arrives quickly is not lost.
        lock (_kilit) { _bekleyen = id; _cevap = null; }
        try
        {
            // SonAlinan is set before sending, even if the device later rejects the basket.
            SonAlinan = _alinan;
            Iz("SEPET " + json);
            int g;
            // An exception from the hub marks the device as disconnected.
            try { g = hub.SendBasket(json); }
            catch (Exception ex) { IsConnected = false; return OkcResult.Fail("Sepet yazarkasaya gönderilemedi: " + (ex.InnerException ?? ex).Message); }
            if (g != 1) return OkcResult.Fail("Sepet yazarkasaya gönderilemedi. Cihaz bağlı ve satış ekranı açık mı?");
            // Monitor.Wait releases the lock while waiting; the remaining time is measured against
            // a fixed deadline, so early wake-ups do not extend it; the default 330000 ms is 5.5
            // minutes.
            lock (_kilit)
            {
                var son = DateTime.Now.AddMilliseconds(BeklemeMs);
                while (_cevap == null)
                {
                    var kalan = son - DateTime.Now;
                    if (kalan <= TimeSpan.Zero) break;
                    Monitor.Wait(_kilit, kalan);
                }
                cevap = _cevap;
            }
        }
        finally { lock (_kilit) _bekleyen = ""; }
        // On timeout the document stays open, so the same lines and payments can be sent again.
        if (cevap == null)
            return OkcResult.Fail("Yazarkasadan cevap gelmedi. Belgenin kesilip kesilmediğini CİHAZDAN kontrol edin; kesilmediyse yeniden gönderin.");
        // A type 9 reply is taken to mean the device is not on its sales screen.
        if (cevap.Value.tip == 9)
            return OkcResult.Fail("Yazarkasa satış ekranında değil; cihazda satış ekranını açıp yeniden gönderin.");
        using var d = JsonDocument.Parse(cevap.Value.json);
        var r = d.RootElement;
        // A reply without status counts as -1 and is rejected.
        int durum = r.TryGetProperty("status", out var st) ? st.GetInt32() : -1;
        if (durum == 99) return OkcResult.Fail("Belge yazarkasada iptal edildi.");
        if (durum != 0)
            return OkcResult.Fail("Yazarkasa belgeyi kabul etmedi: " + (r.TryGetProperty("docStatus", out var ds) ? ds.GetString() : "durum " + durum));
        // Only a successful close clears _open; the stored lines stay until the next OpenReceipt
        // resets them.
        _open = false;
        var ok = OkcResult.Success(r.GetProperty("fNum").ToString());
        ok.ZNo = r.TryGetProperty("zNum", out var z) ? z.ToString() : "";
        // uint.TryParse leaves FisZ at 0 when zNum is missing or not a number.
        uint.TryParse(ok.ZNo, out ok.FisZ);
        return ok;
    }

    /// <summary>Belge yalnız programda iptal edilir; cihaza belge kapanışta gittiği için gönderilecek bir şey yoktur.</summary>
    public OkcResult CancelReceipt()
    {
        // Discarding happens only for an open document, and YerelIptal is raised only then; the
        // result is always success.
        if (_open)
        {
            _open = false;
            _sat.Clear(); _odm.Clear(); _araInd = 0; _alinan = 0;
            try { YerelIptal?.Invoke(); } catch (Exception ex) { Log.Sessiz(ex); }
        }
        return OkcResult.Success();
    }

    /// <summary>
    /// Reports, the drawer and info receipts are not sent to the device; each returns a failure
    /// that tells the user what to do instead.
    /// </summary>
    public OkcResult XReport() => OkcResult.Fail("Beko/Token yazarkasada X raporu cihazın kendi menüsünden alınır.");

    public OkcResult ZReport() => OkcResult.Fail("Beko/Token yazarkasada Z raporu cihazın kendi menüsünden alınır; ardından programın gününü «Program Z Raporu (ÖKC'siz)» ile kapatın.");

    public OkcResult OpenDrawer() => OkcResult.Fail("Token yazarkasada çekmece komutu desteklenmiyor.");

    public OkcResult PrintInfo(string text) => OkcResult.Fail("Token yazarkasada bilgi fişi desteklenmiyor.");

    public void Dispose()
    {
        // The handler is removed before the hub is disposed.
        hub.Gelen -= Geldi;
        try { hub.Dispose(); } catch (Exception ex) { Log.Sessiz(ex); }
    }
}
