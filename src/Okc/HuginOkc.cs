/*
 * Keeps a fiscal receipt on a Hugin device in step with the program's own kuruş totals. Every
 * device command goes through C, which parses and logs the reply, retries once after ClearError on
 * codes 7 and 35, and turns exceptions into code -1. The expected order is Connect, OpenReceipt,
 * SellItem and Adjust, optionally Subtotal, then Pay until the total is covered, and finally
 * CloseReceipt or CancelReceipt. Local totals change only after the device accepts a command, and
 * after each sale and discount they are compared with the subtotal the device reports.
 */
using System.Globalization;

namespace OblaLin.Okc;

/// <summary>Hugin yazarkasa sürücüsü: belge açma-satış-ödeme-kapama, X/Z raporu, çekmece.</summary>
public class HuginOkc : IOkcDevice, IOkcFatura
{
    private readonly IHuginYazici y;
    private readonly HuginAyar ayar;
    private readonly List<Dept> depts;
    /// <summary>
    /// _open guards every document operation. _araToplamAlindi records that a subtotal was printed
    /// since the last sale; it blocks item discounts and avoids printing a second subtotal before a
    /// subtotal discount.
    /// </summary>
    private bool _open;
    private bool _araToplamAlindi;

    /// <summary>Faturalı belgede fatura tipi ve başlığa yazılacak belge no.</summary>
    public string InvoiceType { get; set; } = "3";
    /// <summary>
    /// OpenReceipt writes this into the FATURA header; null is sent as empty.
    /// </summary>
    public string PendingInvoiceNo { get; set; } = "";
    /// <summary>Bankalar sayfasındaki BKM adları; boş olanların EFT talebi gelmez.</summary>
    public string[] BankBkm = Array.Empty<string>();
    public bool[] BankTicket = Array.Empty<bool>();
    /// <summary>Bağlanırken fark edilen sorunlar (KDV farkı, yarım kalmış fiş); ekranda özetlenir.</summary>
    public readonly List<string> Uyarilar = new();

    private long _toplam;   // kuruş
    private long _odenen;
    /// <summary>
    /// Holds one entry per sold line: its amount and the discount already applied, both in kuruş.
    /// Item discounts use only the last entry.
    /// </summary>
    private readonly List<(long sat, long ind)> _sat = new();
    private long _araInd;
    private int _odemeSay;
    private int _kalem;

    public HuginOkc(IHuginYazici yazici, HuginAyar a, IEnumerable<Dept>? departmanlar = null)
    { y = yazici; ayar = a; depts = departmanlar?.ToList() ?? new(); }

    public string Name => "HUGIN";
    public bool IsConnected { get; private set; }
    public bool ArttirimVar => false;   // Arttırım yazarkasaya gönderilmez

    /// <summary>
    /// Converts lira to kuruş, rounding halves away from zero: 12.345 becomes 1235 and -0.005
    /// becomes -1.
    /// </summary>
    private static long K(decimal d) => (long)Math.Round(d * 100m, MidpointRounding.AwayFromZero);

    /// <summary>Tanı logu: komutlar ve yazarkasanın cevapları günlük dosyaya yazılır.</summary>
    private static void Iz(string s)
    {
        // Writes one file per day under the log folder. Write failures are ignored, so logging
        // never affects a sale.
        try { File.AppendAllText(Path.Combine(Klasorler.LogGmp3, "HUGIN_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + Environment.NewLine); }
        catch { }
    }

    /// <summary>Tüm komutlar buradan geçer: bağlantı kopması, çözümlenemeyen cevap, hata kodundan ClearError+tekrar.</summary>
    private HuginCevap C(string komut, params object[] p)
    {
        HuginCevap c;
        // Any exception from the call or the parse marks the device disconnected and returns code
        // -1 with the inner message. Status relies on this code to detect a lost link.
        try { c = HuginCevap.Coz(y.Cagir(komut, p)); }
        catch (Exception ex)
        {
            Iz(komut + " İSTİSNA " + (ex.InnerException ?? ex).Message);
            IsConnected = false;
            return new HuginCevap { Hata = -1, Ham = (ex.InnerException ?? ex).Message };
        }
        // The second SignInCashier argument is the password, so it is masked in the log. String
        // arrays are logged only by their line count.
        var gorunen = komut == "SignInCashier" ? p.Select((x, i) => i == 1 ? (object)"***" : x).ToArray() : p;
        Iz(komut + "(" + string.Join(", ", gorunen.Select(x => x is string[] a ? "[" + a.Length + " satır]" : Convert.ToString(x, CultureInfo.InvariantCulture))) + ") → " + c.Ham);
        if (c.Hata == 7 || c.Hata == 35)   // hatayı temizle, komutu yeniden dene
        {
            // ClearError itself is never retried, which prevents a loop. The original command is
            // retried once, and only if ClearError succeeds; otherwise the first reply is
            // returned.
            if (komut != "ClearError")
            {
                var t = HuginCevap.Coz(SafeCagir("ClearError"));
                Iz("ClearError → " + t.Ham);
                if (t.Ok)
                    try { c = HuginCevap.Coz(y.Cagir(komut, p)); Iz(komut + " (tekrar) → " + c.Ham); }
                    catch (Exception ex) { c = new HuginCevap { Hata = -1, Ham = ex.Message }; }
            }
        }
        return c;
    }

    private string SafeCagir(string komut, params object[] p) { try { return y.Cagir(komut, p); } catch (Exception ex) { return "-1|0|" + ex.Message; } }

    private static OkcResult Hata(HuginCevap c, string on = "") =>
        OkcResult.Fail((on.Length > 0 ? on + ": " : "") + c.Mesaj);

    /// <summary>
    /// Fails only when the link, cashier sign-in or status read fails. Department mismatches and
    /// open-document notices go into Uyarilar and are joined into the success message.
    /// </summary>
    public OkcResult Connect()
    {
        Uyarilar.Clear();
        try
        {
            var bag = y.Baglan(ayar);
            if (!bag.ok) { IsConnected = false; return OkcResult.Fail(bag.mesaj); }
        }
        catch (Exception ex) { IsConnected = false; return OkcResult.Fail("Hugin yazarkasaya bağlanılamadı: " + (ex.InnerException ?? ex).Message); }

        var b = C("SignInCashier", ayar.KasiyerNo, ayar.KasiyerSifre ?? "");
        // 3 bağlantıyı engellemez
        if (!b.Ok && b.Hata != 3) { IsConnected = false; return Hata(b, "Yazarkasa kasiyer girişi"); }

        var d = C("CheckPrinterStatus");
        if (!d.Ok && d.Hata != 7 && d.Hata != 134) { IsConnected = false; return Hata(d, "Yazarkasa durumu"); }  // 7 ve 134 bağlantıyı engellemez
        IsConnected = true;
        if (d.Durum is 2 or 3 or 12 or 13)   // kapanmamış/iptal edilmemiş belge
        {
            var iptal = C("VoidReceipt");
            Iz("açık belge iptali → " + iptal.Ham);
        }
        else if (d.Durum is 4 or 5)
            Uyarilar.Add("Yazarkasada ödemesi başlamış açık belge var; cihazdan kapatın ya da iptal edin.");
        // Local state is reset unconditionally, so any document open before reconnecting is no
        // longer tracked here.
        _open = false;

        DepartmanKontrol();
        return new OkcResult { Ok = true, Message = string.Join(" · ", Uyarilar) };
    }

    private void DepartmanKontrol()
    {
        foreach (var d in depts.Where(x => x.No is >= 1 and <= 8))   // departman 1-8
        {
            // For example, a department with VAT code 2 is compared with rate index 1. The check
            // is skipped if the code does not parse or is below 1, and decimals compare by value,
            // so 20 equals 20.00.
            var r = C("GetDepartment", d.No);
            if (!r.Ok) { Uyarilar.Add($"Yazarkasada {d.No}. departman okunamadı ({r.Mesaj})"); continue; }
            // Departmanın KDV kodu 1'den, oran tablosu 0'dan başlar
            if (int.TryParse(r.Al(1), out var vatKod) && vatKod >= 1
                && C("GetVATRate", vatKod - 1) is { Ok: true } vr && vr.Para(0) is decimal oran && oran != d.Vat)
                Uyarilar.Add($"{d.No}. departman KDV'si yazarkasada %{oran:0.##}, programda %{d.Vat:0.##}");
        }
    }

    public OkcResult Status()
    {
        var r = C("CheckPrinterStatus");
        // Code -1 comes only from a failed call inside C, so only then is the device marked
        // disconnected. Other errors leave IsConnected unchanged.
        if (r.Hata == -1) { IsConnected = false; return Hata(r); }
        if (!r.Ok) return Hata(r);
        return OkcResult.Success();
    }

    public OkcResult OpenReceipt(string docType, Receipt rc)
    {
        // Only one document may be open at a time. Counters are reset only after the header prints
        // successfully.
        if (_open) return OkcResult.Fail("Yazarkasada açık belge var.");
        HuginCevap r;
        if (docType == "FATURA")
        {
            string vkn;
            var a = (rc?.CustTaxNo ?? "").Trim();
            // VKN 10 hane, TC kimlik 11 hane — faturalı satışta biri şart
            if ((a.Length is 10 or 11) && a.All(char.IsDigit)) vkn = a;
            else return OkcResult.Fail("Faturalı satış için müşterinin vergi no (10 hane) ya da TC kimlik no (11 hane) gerekir.");
            int type = InvoiceType switch { "1" => 1, "2" => 2, _ => 3 };
            r = C("PrintDocumentHeader", type, vkn, PendingInvoiceNo ?? "", DateTime.Now);
        }
        else r = C("PrintDocumentHeader");
        if (!r.Ok) return Hata(r, "Belge açılamadı");
        _open = true; _araToplamAlindi = false; _toplam = _odenen = 0; _odemeSay = 0; _kalem = 0;
        _sat.Clear(); _araInd = 0;
        return OkcResult.Success(r.Al(0));
    }

    /// <summary>Hugin ürün adına en çok 20 karakter basar.</summary>
    public static string UrunAdi(string? ad)
    {
        // Pipes and line breaks become spaces, and runs of spaces collapse to one: "Elma
        // |Kirmizi" gives "Elma Kirmizi". After cutting to 20 characters, trailing spaces are
        // trimmed, so the result can be shorter than 20.
        var s = (ad ?? "").Replace('|', ' ').Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        return s.Length <= 20 ? s : s[..20].TrimEnd();
    }

    public OkcResult SellItem(Entry e)
    {
        if (!_open) return OkcResult.Fail("Yazarkasada açık belge yok.");
        // Uydurma değer gönderilmez: yazarkasanın kendi tutamadığı aralık/biçim burada elenir
        if (e.Dept is < 1 or > 8) return OkcResult.Fail($"«{e.Name}» ürününün departmanı ({e.Dept}) yazarkasa için geçersiz; departman 1-8 olmalı.");
        // Quantity must be positive, below 1000 and unchanged by Fmt.R3. Price must be positive
        // and unchanged by Fmt.R2.
        if (e.Qty <= 0 || Fmt.R3(e.Qty) != e.Qty || e.Qty >= 1000) return OkcResult.Fail($"«{e.Name}» miktarı ({e.Qty}) yazarkasa için geçersiz.");
        if (e.Price <= 0 || Fmt.R2(e.Price) != e.Price) return OkcResult.Fail($"«{e.Name}» fiyatı ({e.Price}) yazarkasa için geçersiz.");
        var ad = UrunAdi(e.Name);
        if (ad.Length == 0) return OkcResult.Fail("Adı boş ürün yazarkasaya gönderilemez.");
        if (_kalem >= 128) return OkcResult.Fail("Bir belgede en çok 128 kalem satılabilir.");
        // Miktar×fiyat kuruşa yuvarlanınca programın satır tutarıyla aynı olmalı
        var tutar = (long)Math.Round(e.Qty * e.Price * 100m, MidpointRounding.AwayFromZero);
        var hedef = K(e.LineTotal);
        if (tutar != hedef)
            return OkcResult.Fail($"«{e.Name}» satır tutarı yazarkasanın hesabıyla tutmuyor ({e.Qty} × {e.Price}).");
        // Sent as fractional for KG items and any non-whole quantity: 2 pieces send 0, while 0.75
        // sends 1.
        bool kesir = string.Equals(e.Unit, "KG", StringComparison.OrdinalIgnoreCase) || e.Qty != Math.Truncate(e.Qty);
        var r = C("PrintDepartment", e.Dept, e.Qty, e.Price, ad, kesir ? 1 : 0);
        if (!r.Ok) return Hata(r, "«" + ad + "»");
        _kalem++;
        _toplam += hedef;
        _sat.Add((hedef, 0));
        _araToplamAlindi = false;   // yeni satıştan sonra ara toplam yeniden alınmalı
        return AraToplamTut(r, 0, "«" + ad + "» satışından sonra");
    }

    /// <summary>Yazarkasanın bildirdiği ara toplam programın toplamıyla karşılaştırılır.</summary>
    private OkcResult AraToplamTut(HuginCevap c, int alan, string yer)
    {
        // If the field does not give a decimal, the comparison is skipped and the check passes.
        if (c.Para(alan) is decimal ara && K(ara) != _toplam)
            return OkcResult.Fail($"Yazarkasanın ara toplamı ({ara:N2}) programın toplamıyla ({_toplam / 100m:N2}) tutmuyor ({yer}). Belge iptal edilmeli.");
        return OkcResult.Success();
    }

    /// <summary>İndirim: ara toplama ya da son satılan ürüne uygulanır.</summary>
    public OkcResult Adjust(Entry adj)
    {
        if (!_open) return OkcResult.Fail("Yazarkasada açık belge yok.");
        // Amt is negative for a discount. Positive amounts are rejected, and a value that rounds
        // to zero kuruş succeeds without sending anything.
        if (adj.Amt > 0) return OkcResult.Fail("Arttırım yazarkasaya gönderilmez.");
        long tl = K(-adj.Amt);
        if (tl <= 0) return OkcResult.Success();
        HuginCevap r;
        // Ara toplam indirimi ya da henüz satış yoksa ara toplama uygulanır
        if (adj.Sub || _sat.Count == 0)
        {
            // The discount must leave a positive balance: a 5000-kuruş total allows at most 4999.
            // A subtotal is printed first only if none was printed since the last sale.
            if (tl >= _toplam) return OkcResult.Fail("Ara toplam indirimi belge tutarından küçük olmalı.");
            if (!_araToplamAlindi)
            {
                var ara = C("PrintSubtotal", false);
                if (!ara.Ok) return Hata(ara, "Ara toplam");
                _araToplamAlindi = true;
            }
            // The device gets the positive discount in lira, while local totals use the rounded
            // kuruş value tl.
            r = C("PrintAdjustment", 2, -adj.Amt, 0);
            if (!r.Ok) return Hata(r, "Ara toplam indirimi");
            _toplam -= tl;
            _araInd += tl;
            return AraToplamTut(r, 0, "ara toplam indiriminden sonra");
        }
        // ürün indirimi: son satılan ürüne uygulanır ve toplamdan düşülür
        var (sat, ind) = _sat[^1];
        // Discounts on the last line accumulate: a 1000-kuruş line already reduced by 300 rejects
        // a further 700, since 1000 is not below 1000.
        if (ind + tl >= sat) return OkcResult.Fail("Ürün indirimi ürün tutarından küçük olmalı.");
        if (_araToplamAlindi) return OkcResult.Fail("Ara toplamdan sonra ürün indirimi yapılamaz.");
        r = C("PrintAdjustment", 2, -adj.Amt, 0);
        if (!r.Ok) return Hata(r, "Ürün indirimi");
        _sat[^1] = (sat, ind + tl);
        _toplam -= tl;
        return AraToplamTut(r, 0, "ürün indiriminden sonra");
    }

    public OkcResult Subtotal()
    {
        if (!_open) return OkcResult.Fail("Yazarkasada açık belge yok.");
        var r = C("PrintSubtotal", false);
        if (!r.Ok) return Hata(r, "Ara toplam");
        _araToplamAlindi = true;
        return AraToplamTut(r, 0, "ara toplamda");
    }

    public OkcResult Pay(OkcPayType type, decimal amount, int bankIndex = -1, string label = "")
    {
        if (!_open) return OkcResult.Fail("Yazarkasada açık belge yok.");
        long tl = K(amount);
        if (tl <= 0) return OkcResult.Fail("Ödeme tutarı sıfırdan büyük olmalı.");
        if (_odemeSay >= 10) return OkcResult.Fail("Bir belgede en çok 10 ödeme alınabilir.");
        // Cash may exceed the remainder and still adds its full amount to _odenen. Other payments
        // must fit: with a 5000 total and 3000 paid, a 2500 card payment is rejected.
        long kalan = _toplam - _odenen;
        if (kalan <= 0) return OkcResult.Fail("Belgenin ödemesi tamamlanmış.");
        if (type != OkcPayType.Nakit && tl > kalan) return OkcResult.Fail("Nakit dışı ödeme kalan tutardan fazla olamaz.");
        HuginCevap r;
        // A credit card counts as a meal ticket when BankTicket marks its bank. Indexes out of
        // range give no ticket flag and no BKM name.
        bool yemek = type == OkcPayType.YemekCeki || (type == OkcPayType.KrediKarti && bankIndex >= 0 && bankIndex < BankTicket.Length && BankTicket[bankIndex]);
        var bank = type == OkcPayType.KrediKarti && bankIndex >= 0 && bankIndex < BankBkm.Length ? (BankBkm[bankIndex] ?? "").Trim() : "";
        // Routes cash, meal ticket, EFT authorisation when the card's bank has a BKM name, and
        // otherwise a plain card payment. A bankIndex of -1 is sent as 0.
        if (type == OkcPayType.Nakit) r = C("PrintPayment", 0, -1, amount);
        else if (yemek) r = C("PrintPayment", 5, Math.Max(0, bankIndex), amount);
        else if (type == OkcPayType.KrediKarti && bank.Length > 0) r = C("GetEFTAuthorisation", amount, 0, "");
        else r = C("PrintPayment", 1, Math.Max(0, bankIndex), amount);
        if (!r.Ok) return Hata(r, "Ödeme");
        _odenen += tl;
        _odemeSay++;
        return OkcResult.Success();
    }

    public OkcResult CloseReceipt()
    {
        if (!_open) return OkcResult.Fail("Yazarkasada açık belge yok.");
        // Boş ya da ödemesi eksik belge kapatılmaz
        if (_kalem == 0) return OkcResult.Fail("Ürünsüz belge kapatılamaz.");
        if (_odenen < _toplam) return OkcResult.Fail("Ödeme tamamlanmadan belge kapatılamaz.");
        var r = C("CloseReceipt", false);
        if (!r.Ok) return Hata(r, "Belge kapatılamadı");
        _open = false;
        var ok = OkcResult.Success(r.Al(0));
        // The document info is optional: if reading it fails, the receipt still counts as closed.
        // FisNo is filled from it only when still empty.
        var bilgi = C("GetLastDocumentInfo", false);   // Z ve fiş sayacı
        if (bilgi.Ok) { ok.ZNo = bilgi.Al(1); uint.TryParse(bilgi.Al(1), out ok.FisZ); uint.TryParse(bilgi.Al(2), out ok.FisEru); if (ok.FisNo.Length == 0) ok.FisNo = bilgi.Al(0); }
        return ok;
    }

    public OkcResult CancelReceipt()
    {
        // Cancelling with no open document succeeds, so callers may cancel unconditionally.
        if (!_open) return OkcResult.Success();
        var r = C("VoidReceipt");
        // Kısmi ödenmiş belgeyi komut reddeder: ödemeler geri alınır, sonra belge iptal edilir
        if (r.Hata == 3 && _odemeSay > 0)
        {
            // Payments are voided from the last index down to 0. If any void fails, the document
            // stays open and the counters keep their values.
            for (int i = _odemeSay - 1; i >= 0; i--)
            {
                var v = C("VoidPayment", i);
                if (!v.Ok) return Hata(v, "Ödeme geri alınamadı; belge yazarkasadan iptal edilmeli");
            }
            _odemeSay = 0; _odenen = 0;
            r = C("VoidReceipt");
        }
        if (!r.Ok) return Hata(r, "Belge iptal edilemedi");
        _open = false;
        return OkcResult.Success(r.Al(0));
    }

    public OkcResult XReport()
    {
        var r = C("PrintXReport", 2);
        if (!r.Ok) return Hata(r, "X raporu");
        return new OkcResult { Ok = true, FisNo = r.Al(0), ZNo = r.Al(1) };
    }

    public OkcResult ZReport()
    {
        var r = C("PrintZReport");
        if (r.Hata == 134)   // hata temizlenip son belge bilgisi okunur
        {
            var t = C("ClearError");
            if (!t.Ok) return Hata(t, "Z raporu");
            // After a successful ClearError the result is success even if the last-document info
            // cannot be read; in that case no numbers are returned.
            r = C("GetLastDocumentInfo", true);
            if (r.Ok) return new OkcResult { Ok = true, FisNo = r.Al(0), ZNo = r.Al(1) };
            return OkcResult.Success();
        }
        if (!r.Ok) return Hata(r, "Z raporu");
        return new OkcResult { Ok = true, FisNo = r.Al(0), ZNo = r.Al(1) };
    }

    public OkcResult OpenDrawer()
    {
        var r = C("OpenDrawer");
        if (!r.Ok) return Hata(r, "Çekmece");
        return OkcResult.Success();
    }

    public OkcResult PrintInfo(string text)
    {
        var r = C("StartNFReceipt");
        if (!r.Ok) return Hata(r, "Bilgi fişi");
        var satir = new List<string>();
        // Carriage returns are removed before splitting on line feeds. Empty lines become one
        // space, and longer lines are cut into 32-character pieces: a 70-character line gives 32,
        // 32 and 6.
        foreach (var ln in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var l = ln.Replace('|', ' ');
            if (l.Length == 0) { satir.Add(" "); continue; }
            for (int i = 0; i < l.Length; i += 32) satir.Add(l.Substring(i, Math.Min(32, l.Length - i)));
        }
        for (int i = 0; i < satir.Count; i += 10)   // WriteNFLine en çok 10 satırda bir
        {
            // The cast keeps the array as one argument instead of letting params spread it into
            // separate strings.
            r = C("WriteNFLine", (object)satir.Skip(i).Take(10).ToArray());
            // On failure the non-fiscal receipt is closed before the error is returned; the close
            // reply is ignored.
            if (!r.Ok) { C("CloseNFReceipt"); return Hata(r, "Bilgi fişi"); }
        }
        r = C("CloseNFReceipt");
        if (!r.Ok) return Hata(r, "Bilgi fişi");
        return OkcResult.Success();
    }

    public void Dispose() { try { y.Dispose(); } catch (Exception ex) { Log.Sessiz(ex); } }
}
