/*
 * Stands in for a fiscal cash register when no real device is connected. It checks each call
 * against the device's integer arithmetic, prints a "virtual register, no fiscal value" slip on
 * screen and logs every call to a dated file. OpenReceipt resets the per-document state. SellItem,
 * Adjust and Pay then fill two parallel records: _sat holds whole kuruş for validation, and _kal
 * and _odm hold the original decimals for printing. Broken rules go to the shared Ihlaller list,
 * and only a zero price or a surcharge is refused. CloseReceipt or CancelReceipt ends the document
 * and prints a Kagit through events, and daily totals build up until ZReport prints and clears
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OblaLin.Okc;

/// <summary>
/// YAZARKASA YOKTUR. Gerçek ÖYM onaylı cihaz yokken
/// belge başlat ile kapat arasında gelen her şeyi dosyaya kaydeder ve
/// "SANAL YAZARKASA — MALİ DEĞERİ YOKTUR" fişi yazdırır.
/// </summary>
public class SimulatorOkc : IOkcDevice, IDisposable
{
    /// <summary>
    /// _fisNo rises on both close and cancel, so cancelled documents use up a receipt number too.
    /// _zNo counts Z reports, and receipts print _zNo + 1 as the current period.
    /// </summary>
    private int _fisNo, _zNo;
    /// <summary>
    /// Set by OpenReceipt and cleared by close or cancel, so a second OpenReceipt fails while this
    /// is true.
    /// </summary>
    private bool _open;
    /// <summary>
    /// _total is the running decimal total with discounts already subtracted, and _paid is the sum
    /// of all payments.
    /// </summary>
    private decimal _total, _paid;

    /// <summary>
    /// Static, so every instance sees the same switch; volatile so a change made on another thread
    /// is read fresh by Connect, Status and OpenReceipt.
    /// </summary>
    public static volatile bool Kapali;            // yazarkasa kapalı
    /// <summary>
    /// Discounts in kuruş taken at subtotal level; also receives item discounts sent before any
    /// line exists.
    /// </summary>
    private long _subInd;                          // ara toplam indirimi, kuruş
    /// <summary>
    /// Shared by all instances and filled only through Ihlal, which locks it and stops adding at
    /// 500 entries.
    /// </summary>
    public static readonly List<string> Ihlaller = new();   // doğrulama tahtası
    // son kapatılan belge: toplam, ödenen, fiş no
    public static (decimal Toplam, decimal Odenen, int Fis) SonKapanis;
    /// <summary>
    /// Counts cancellations of an open document; nothing in this class resets it.
    /// </summary>
    public static int AcikIptal;                   // açık belge iptal sayısı

    public string Name => "ÖKC SİMÜLATÖR";
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Writes one log file per day; any I/O exception is swallowed so logging can never make a
    /// device call fail.
    /// </summary>
    private void W(string s)
    {
        try
        {
            string d = Klasorler.LogGmp3;
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "OKC_SIM_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + Environment.NewLine);
        }
        catch { }
    }

    public OkcResult Connect()
    {
        if (Kapali) { IsConnected = false; return OkcResult.Fail("Yazarkasa kapalı."); }
        IsConnected = true; W("CONNECT"); return OkcResult.Success();
    }

    public OkcResult Status() => Kapali ? OkcResult.Fail("Yazarkasa kapalı.") : OkcResult.Success();

    /// <summary>
    /// Locks on the list itself so concurrent writers don't corrupt it; violations after the 500th
    /// are dropped silently.
    /// </summary>
    private static void Ihlal(string s)
    {
        lock (Ihlaller) if (Ihlaller.Count < 500) Ihlaller.Add(s);
    }

    // cihaza giden miktar ×1000, tutar ×100 (INPOS Q3); doğrulamayı onlar üzerinden
    private static long K(decimal tl) => (long)Math.Round(tl * 100, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Per-line amounts converted with K (tutar ×100, rounded away from zero, e.g. 12.345 → 1235)
    /// plus the line's accumulated discount in kuruş; only CloseReceipt and Adjust read these.
    /// </summary>
    private readonly List<(long tutar, long ind, int kdv, string ad)> _sat = new();
    private string _tip = "";
    /// <summary>
    /// Display copy of each sold line with the original decimals; indirim is the positive discount
    /// amount applied to that line.
    /// </summary>
    private readonly List<(string ad, decimal qty, string unit, decimal price, decimal lineTotal, int kdv, decimal indirim)> _kal = new();
    private readonly List<(string ad, decimal tutar)> _odm = new();

    /// <summary>
    /// Arguments are stage name, each line's net amount (lineTotal − indirim), current total,
    /// amount paid and bank label.
    /// </summary>
    public static event Action<string, List<(string ad, decimal tutar)>, decimal, decimal, string> Akis; // ürün tahtası

    /// <summary>
    /// Exceptions thrown by a handler are logged and never reach the device call.
    /// </summary>
    private void Ak(string asama, string banka = "")
    {
        try { Akis?.Invoke(asama, _kal.Select(x => (x.ad, x.lineTotal - x.indirim)).ToList(), _total, _paid, banka); }
        catch (Exception e) { Log.Sessiz(e); }
    }

    /// <summary>
    /// Subtotal discount as a positive decimal, used for the printed subtotal lines and split
    /// across VAT rates by KdvBrut.
    /// </summary>
    private decimal _araInd;
    /// <summary>
    /// Adjust refuses positive amounts to match this.
    /// </summary>
    public bool ArttirimVar => false; // cihaz arttırımı desteklemiyor, ünite telafi eder
    /// <summary>
    /// Customer and cashier details passed to OpenReceipt; may be null, so every read uses ?.
    /// </summary>
    private Receipt _rc;
    // günlük toplamları (Z raporu)
    private int _gFis, _gFat, _gIptal;
    private decimal _gIptalTut;
    /// <summary>
    /// Gross sales per VAT rate for the day, kept sorted so reports list rates in ascending order.
    /// </summary>
    private readonly SortedDictionary<int, decimal> _gKdvBrut = new();
    private readonly Dictionary<string, decimal> _gOdeme = new();
    public static event Action<Kagit> Basildi; // kâğıt basıldı (ÖKC tahtası)

    public static event Action<string, string> Ekran;       // işlem ekranı: (ilk, alt)

    /// <summary>
    /// Turkish number format, e.g. 1234.5 → "1.234,50".
    /// </summary>
    private static string Para(decimal d) => d.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
    /// <summary>
    /// Puts sol on the left and sag on the right of a G-wide line. sag is cut to G first, then sol
    /// is trimmed so at least one space separates them. Example: "TOPLAM" (6) and "*12,50" (6) → 6
    /// + 20 spaces + 6 = 32 characters.
    /// </summary>
    private static string Iki(string sol, string sag)
    {
        sol ??= ""; sag ??= "";
        if (sag.Length > G) sag = sag[..G];
        if (sol.Length + sag.Length + 1 > G) sol = sol[..Math.Max(0, G - sag.Length - 1)];
        return sol + new string(' ', Math.Max(0, G - sol.Length - sag.Length)) + sag;
    }
    private const int G = 32; // fiş satır genişliği (karakter)
    private static string Cizgi => new('-', G);

    private void Bas(Kagit k) { try { Basildi?.Invoke(k); } catch (Exception e) { Log.Sessiz(e); } }
    private static void Goster(string ilk, string alt) { try { Ekran?.Invoke(ilk, alt); } catch (Exception e) { Log.Sessiz(e); } }
    /// <summary>
    /// Builds a paper with the non-blank Baslik lines centred (only the first bold), a blank line,
    /// and the current date and time.
    /// </summary>
    private Kagit Ust(string baslik)
    {
        var k = new Kagit { Baslik = baslik };
        for (int i = 0; i < Baslik.Length; i++)
            if (!string.IsNullOrWhiteSpace(Baslik[i])) k.Orta(Baslik[i], i == 0);
        k.Bos();
        k.Sol(Iki("TARİH: " + DateTime.Now.ToString("dd.MM.yyyy"), "SAAT: " + DateTime.Now.ToString("HH:mm")));
        return k;
    }
    private static void Alt(Kagit k)
    {
        k.Bos(); k.Orta("*** SANAL YAZARKASA ***", false);
        k.Orta("MALİ DEĞERİ YOKTUR", true); k.Orta("TANITIM AMAÇLIDIR", false);
    }
    /// <summary>
    /// Groups net line amounts by VAT rate, then spreads _araInd over the rates in proportion to
    /// their share. The last rate takes the remainder, so the shares always add up exactly to
    /// _araInd. Example: rates 10 → 60 and 20 → 40 with a discount of 10 gives 6.00 and then 4.00,
    /// leaving 54 and 36. Skipped when the sum is zero to avoid dividing by zero.
    /// </summary>
    private SortedDictionary<int, decimal> KdvBrut()
    {
        var d = new SortedDictionary<int, decimal>();
        foreach (var x in _kal) d[x.kdv] = d.GetValueOrDefault(x.kdv) + x.lineTotal - x.indirim;
        var tum = d.Values.Sum();
        if (_araInd != 0 && tum != 0)
        {
            decimal kalan = _araInd; var keys = d.Keys.ToList();
            for (int i = 0; i < keys.Count; i++)
            {
                decimal pay = i == keys.Count - 1 ? kalan : Math.Round(_araInd * d[keys[i]] / tum, 2);
                d[keys[i]] -= pay; kalan -= pay;
            }
        }
        return d;
    }
    /// <summary>
    /// Prints the closed receipt and adds this document to the daily totals, so it must run exactly
    /// once per closed receipt.
    /// </summary>
    private void FisBas()
    {
        // Anything except the exact string "FATURA" counts as a plain receipt.
        bool fatura = _tip == "FATURA"; if (fatura) _gFat++; else _gFis++;
        var k = Ust(fatura ? "FATURA" : "FİŞ");
        if (fatura)
        {
            k.Orta("FATURA BİLGİ FİŞİ", true);
            if (!string.IsNullOrWhiteSpace(_rc?.CustName))
                k.Sol(_rc.CustName.Length > G ? _rc.CustName[..G] : _rc.CustName);
            if (!string.IsNullOrWhiteSpace(_rc?.CustTaxNo))
                k.Sol("VKN/TCKN: " + _rc.CustTaxNo);
        }
        k.Sol(Iki("FİŞ NO: " + _fisNo.ToString("D4"), "Z NO: " + (_zNo + 1).ToString("D4")));
        k.Sol(Cizgi);
        foreach (var e in _kal)
        {
            // A quantity line is printed only for weighed items (three decimals) or counts other
            // than one.
            if (e.qty != 1 || e.unit == "KG")
                k.Sol(" " + (e.unit == "KG" ? e.qty.ToString("0.000") + " KG" : e.qty.ToString("0.###") + " AD") + " X " + Para(e.price));
            // Names are cut to 18 characters so the rate and amount fit on the same line.
            string ad = e.ad.Length > 18 ? e.ad[..18] : e.ad;
            k.Sol(Iki(ad, "%" + e.kdv + "  *" + Para(e.lineTotal)));
            if (e.indirim != 0) k.Sol(Iki("  İNDİRİM", "-" + Para(e.indirim)));
        }
        if (_araInd != 0)
        {
            k.Sol(Cizgi);
            k.Sol(Iki("ARA TOPLAM", "*" + Para(_kal.Sum(x => x.lineTotal - x.indirim))));
            k.Sol(Iki("ARA TOPLAM İNDİRİMİ", "-" + Para(_araInd)));
        }
        k.Sol(Cizgi);
        var brut = KdvBrut();
        // VAT is extracted from VAT-inclusive gross as gross × r / (100 + r), rounded per rate and
        // then summed. Example: 118.00 at 18% → 18.00.
        decimal topKdv = brut.Sum(x => Math.Round(x.Value * x.Key / (100 + x.Key), 2));
        k.Sol(Iki("TOPKDV", "*" + Para(topKdv)));
        k.Buyuk(Iki("TOPLAM", "*" + Para(_total)));
        foreach (var od in _odm) k.Sol(Iki(od.ad, "*" + Para(od.tutar)));
        if (_paid > _total) k.Sol(Iki("PARA ÜSTÜ", "*" + Para(_paid - _total)));
        k.Sol(Cizgi);
        foreach (var b in brut)
        {
            decimal kv = Math.Round(b.Value * b.Key / (100 + b.Key), 2);
            // The tax base (matrah) is the gross minus the VAT extracted from it.
            k.Sol(Iki("KDV %" + b.Key + " MATRAH " + Para(b.Value - kv), "KDV " + Para(kv)));
            // Daily totals receive the gross after the subtotal discount share.
            _gKdvBrut[b.Key] = _gKdvBrut.GetValueOrDefault(b.Key) + b.Value;
        }
        foreach (var od in _odm) _gOdeme[od.ad] = _gOdeme.GetValueOrDefault(od.ad) + od.tutar;
        // Change given back is taken off the day's cash so the cash figure matches what stays in
        // the drawer.
        if (_paid > _total && _gOdeme.ContainsKey("NAKİT"))
            _gOdeme["NAKİT"] -= _paid - _total; // günlük ödeme için para üstü düşülür
        // The receipt's cashier wins over the static Kasiyer, and the line is omitted when both
        // are blank.
        string kas = string.IsNullOrWhiteSpace(_rc?.Cashier) ? Kasiyer : _rc.Cashier;
        if (!string.IsNullOrWhiteSpace(kas)) k.Sol("KASİYER: " + (kas.Length > 23 ? kas[..23] : kas));
        k.Sol(Iki("EKÜ NO: " + _ekuNo.ToString("D4"), "SANAL ÖKC"));
        Alt(k);
        Bas(k);
        Goster("TOPLAM " + Para(_total), _paid > _total ? "PARA ÜSTÜ " + Para(_paid - _total) : "TEŞEKKÜRLER");
    }
    /// <summary>
    /// Builds an X (info) or Z report from the daily totals without changing them; only ZReport
    /// clears them.
    /// </summary>
    private Kagit Rapor(bool z)
    {
        var k = Ust(z ? "Z RAPORU" : "X RAPORU");
        k.Orta(z ? "Z RAPORU" : "X RAPORU", true);
        if (!z) k.Orta("BİLGİ AMAÇLIDIR", false);
        if (z) k.Sol(Iki("Z NO: " + _zNo.ToString("D4"), "EKÜ NO: " + _ekuNo.ToString("D4")));
        k.Sol(Cizgi);
        k.Sol(Iki("FİŞ ADEDİ", _gFis.ToString()));
        k.Sol(Iki("FATURA BİLGİ FİŞİ", _gFat.ToString()));
        k.Sol(Iki("İPTAL FİŞ (" + _gIptal + ")", Para(_gIptalTut)));
        k.Sol(Cizgi);
        k.Sol("KDV DÖKÜMÜ");
        decimal brut = 0, kdv = 0;
        foreach (var kv in _gKdvBrut)
        {
            decimal k2 = Math.Round(kv.Value * kv.Key / (100 + kv.Key), 2);
            k.Sol(Iki(" %" + kv.Key + " TOPLAM", Para(kv.Value)));
            k.Sol(Iki("    KDV", Para(k2)));
            brut += kv.Value; kdv += k2;
        }
        k.Sol(Cizgi);
        k.Sol(Iki("TOPLAM KDV", "*" + Para(kdv)));
        k.Buyuk(Iki("GÜNLÜK TOPLAM", "*" + Para(brut)));
        k.Sol(Cizgi);
        k.Sol("ÖDEME DÖKÜMÜ");
        // Payment types are listed alphabetically by name.
        foreach (var o in _gOdeme.OrderBy(x => x.Key)) k.Sol(Iki(" " + o.Key, Para(o.Value)));
        if (_gOdeme.Count == 0) k.Sol(" (ödeme yok)");
        Alt(k);
        return k;
    }

    public static string[] Baslik = { "TANITIM MARKET" };   // fiş başlığı, düzenlenebilir
    public static string Kasiyer = ""; // boşsa kasiyer satırı basılmaz
    /// <summary>
    /// Static and never changed here, so every print shows the same EKÜ number.
    /// </summary>
    private static int _ekuNo = 1;

    /// <summary>
    /// Resets every per-document list and total; this is the only place they are cleared.
    /// </summary>
    public OkcResult OpenReceipt(string docType, Receipt rc)
    {
        if (Kapali) return OkcResult.Fail("Yazarkasa kapalı. Cihazı açın (yeşil O tuşu).");
        if (_open) return OkcResult.Fail("Açık belge var (simülatör)");
        _open = true; _total = _paid = 0; _sat.Clear(); _subInd = 0;
        _tip = docType; _kal.Clear(); _odm.Clear(); _araInd = 0;
        _rc = rc;
        Goster(docType == "FATURA" ? "FATURA" : "FİŞ", "BELGE AÇILDI");
        Ak("acik");
        W($"BELGE AC tip={docType} cari={rc?.CustName} vkn={rc?.CustTaxNo}");
        return OkcResult.Success();
    }

    /// <summary>
    /// Converts quantity ×1000 and price and total ×100, then recomputes the line as the device
    /// would. Example: 0.333 × 1.50 → 333 × 150 = 49950 / 1000 = 49.95 → 50 kuruş, so a LineTotal
    /// of 0.49 is recorded as a violation. Only a zero or negative price stops the sale.
    /// </summary>
    public OkcResult SellItem(Entry e)
    {
        long qty = (long)Math.Round(e.Qty * 1000, MidpointRounding.AwayFromZero);
        long price = K(e.Price);
        long tutar = K(e.LineTotal);
        // INPOS hesabı: miktar × fiyat / 1000; floor değil yuvarlama
        long calc = (long)Math.Round((decimal)(qty * price) / 1000m, MidpointRounding.AwayFromZero);
        if (e.Qty <= 0 || qty <= 0) Ihlal($"miktar sıfır/eksi: {e.Name} miktar={e.Qty}");
        // When Fmt.R3 changes the quantity, the message shows the rounded value the device would
        // actually receive.
        if (Fmt.R3(e.Qty) != e.Qty) Ihlal($"miktar 3 haneden uzun (cihaza {(decimal)qty / 1000} gider): {e.Name} miktar={e.Qty}");
        if (price <= 0) { Ihlal($"sıfır fiyatlı ürün: {e.Name}"); return OkcResult.Fail("Sıfır fiyatlı ürün satılamaz."); }
        if (Fmt.R2(e.Price) != e.Price) Ihlal($"fiyat 2 haneden uzun (cihaza {(decimal)price / 100} gider): {e.Name} fiyat={e.Price}");
        if (calc != tutar) Ihlal($"satır tutarı cihazın hesabıyla tutmuyor: {e.Name} {(decimal)qty / 1000} × {(decimal)price / 100} = {(decimal)calc / 100} · gönderilen tutar {(decimal)tutar / 100}");
        if (string.IsNullOrWhiteSpace(e.Name)) Ihlal($"adı boş ürün");
        // Rates outside this set are recorded but the line is still accepted.
        if (e.Vat is not (0 or 1 or 8 or 10 or 18 or 20)) Ihlal($"geçersiz KDV oranı %{e.Vat}: {e.Name}");
        _sat.Add((tutar, 0, (int)Math.Round(e.Vat), e.Name));
        _kal.Add((e.Name ?? "", e.Qty, e.Unit, e.Price, e.LineTotal, (int)Math.Round(e.Vat), 0));
        // The total uses the caller's decimal LineTotal, not the device-style calc, so a mismatch
        // shows up again at close.
        _total += e.LineTotal;
        Goster(e.Name ?? "", Para(e.LineTotal));
        Ak("satir");
        W($"SATIS dept={e.Dept} kdv={e.Vat} ad={e.Name} barkod={e.Code} miktar={e.Qty} birim={e.Unit} fiyat={e.Price} tutar={e.LineTotal}");
        return OkcResult.Success();
    }

    /// <summary>
    /// Negative amounts are discounts. A subtotal flag or an empty receipt sends them to the
    /// subtotal; otherwise they go to the last sold line. Both the decimal and kuruş records are
    /// updated separately.
    /// </summary>
    public OkcResult Adjust(Entry adj)
    {
        if (adj.Amt > 0) { Ihlal($"arttırım gönderildi ({adj.Amt}) — INPOS kabul etmez"); return OkcResult.Fail("INPOS arabirimi arttırımı desteklemiyor."); }
        long ind = K(-adj.Amt);
        if (adj.Sub || _kal.Count == 0) _araInd += -adj.Amt;
        else { var x = _kal[^1]; x.indirim += -adj.Amt; _kal[^1] = x; }
        if (adj.Sub || _sat.Count == 0) _subInd += ind;
        else
        {
            var y = _sat[^1]; y.ind += ind; _sat[^1] = y;
            if (y.ind > y.tutar) Ihlal($"ürün indirimi ürün tutarını geçiyor: {y.ad} tutar {(decimal)y.tutar / 100} indirim {(decimal)y.ind / 100}");
        }
        // Adding the negative amount lowers the running total.
        _total += adj.Amt;
        W($"{(adj.Amt < 0 ? "INDIRIM" : "ARTTIRIM")} {(adj.Sub ? "ARATOPLAM" : "SATIR")} tutar={adj.Amt}");
        return OkcResult.Success();
    }

    public OkcResult Subtotal()
    {
        W($"ARATOPLAM {_total}");
        Goster("ARA TOPLAM", Para(_total));
        return OkcResult.Success();
    }

    /// <summary>
    /// Cash may exceed what is left (the excess becomes change); a non-cash overpayment is compared
    /// in kuruş and recorded but still accepted.
    /// </summary>
    public OkcResult Pay(OkcPayType type, decimal amount, int bankIndex, string label)
    {
        if (amount <= 0) Ihlal($"sıfır/eksi ödeme {amount}");
        if (type != OkcPayType.Nakit && K(_paid + amount) > K(_total)) Ihlal($"nakit dışı ödeme kalan tutarı aşıyor: kalan {_total - _paid} ödeme {amount} ({type})");
        _paid += amount;
        string yontem = type switch
        {
            OkcPayType.Nakit => "NAKİT",
            OkcPayType.KrediKarti => "KREDİ KARTI",
            OkcPayType.YemekCeki => "YEMEK ÇEKİ",
            _ => string.IsNullOrWhiteSpace(label) ? "DİĞER" : label.ToUpperInvariant()
        };
        string ad = yontem;
        // A card payment with its own label prints as "KART " plus the label, unless the label is
        // just the generic card name.
        if (type == OkcPayType.KrediKarti && !string.IsNullOrWhiteSpace(label) && label.ToUpperInvariant() != "KREDİ KARTI")
            ad = "KART " + label.ToUpperInvariant();       // banka adı etikette zaten var
        _odm.Add((ad, amount));
        Ak(type == OkcPayType.KrediKarti ? "kart" : type == OkcPayType.Nakit ? "nakit" : "odeme", label ?? "");
        Goster(ad, type == OkcPayType.KrediKarti ? Para(amount) + " · ONAY" : Para(amount));
        W($"ODEME tip={type} banka={bankIndex} ad={label} tutar={amount}");
        return OkcResult.Success();
    }

    /// <summary>
    /// Rebuilds the total in kuruş from lines minus item and subtotal discounts and checks it
    /// against _total and _paid. Violations never block closing, and the receipt number is returned
    /// on success.
    /// </summary>
    public OkcResult CloseReceipt()
    {
        // ÖKC satır + ara toplam indirimiyle toplamı bularak closeslip gönderir
        long sat = _sat.Sum(x => x.tutar - x.ind) - _subInd;
        if (sat != K(_total)) Ihlal($"ÖKC toplamı satırlardan tutmuyor: satır−indirim {(decimal)sat / 100} · toplam {_total}");
        if (sat < 0) Ihlal("eksi tutarlı belge: " + (decimal)sat / 100);
        if (sat == 0 && _sat.Count > 0) Ihlal("sıfır tutarlı belge ÖKC'ye gönderildi");
        if (_subInd > 0 && _sat.Sum(x => x.tutar - x.ind) < _subInd)
            Ihlal($"ara toplam indirimi belge tutarını geçiyor: {(decimal)_subInd / 100}");
        if (K(_paid) < sat) Ihlal($"eksik ödemeyle belge kapatıldı: toplam {(decimal)sat / 100} ödenen {_paid}");
        if (_sat.Count == 0) Ihlal("ürünsüz belge kapatıldı");
        // The number is incremented before printing so the printed, stored and returned numbers
        // agree.
        _open = false; _fisNo++;
        SonKapanis = (_total, _paid, _fisNo);
        Ak("kapandi");
        // A printing failure is logged, but the document stays closed and counted.
        try { FisBas(); } catch (Exception e) { Log.Sessiz(e); }
        W($"BELGE KAPAT fisNo={_fisNo} toplam={_total} odenen={_paid}");
        return OkcResult.Success(_fisNo.ToString());
    }

    public void Dispose() { }

    /// <summary>
    /// Only an open document prints a cancel slip and uses up a receipt number; otherwise it just
    /// logs and succeeds.
    /// </summary>
    public OkcResult CancelReceipt()
    {
        if (_open)
        {
            AcikIptal++;
            _fisNo++; _gIptal++; _gIptalTut += _total;
            try
            {
                var k = Ust("İPTAL");
                k.Sol(Iki("FİŞ NO: " + _fisNo.ToString("D4"), "Z NO: " + (_zNo + 1).ToString("D4")));
                k.Sol(Cizgi);
                foreach (var e in _kal) k.Sol(Iki(e.ad, "*" + Para(e.lineTotal)));
                k.Sol(Cizgi);
                k.Buyuk(Iki("İPTAL", "*" + Para(_total)));
                Alt(k);
                Bas(k);                                            // iptal de fiş
            }
            catch (Exception e) { Log.Sessiz(e); }
            Goster("BELGE İPTAL", Para(_total));
            Ak("iptal");
        }
        _open = false;
        W("BELGE IPTAL");
        return OkcResult.Success();
    }

    public OkcResult XReport()
    {
        W("X RAPORU");
        try { Bas(Rapor(false)); } catch (Exception e) { Log.Sessiz(e); }
        Goster("X RAPORU", "ALINDI");
        return OkcResult.Success();
    }

    /// <summary>
    /// The Z number is incremented first so the report shows the new number; the daily totals are
    /// cleared only after printing.
    /// </summary>
    public OkcResult ZReport()
    {
        _zNo++;
        W($"Z RAPORU no={_zNo}");
        try { Bas(Rapor(true)); } catch (Exception e) { Log.Sessiz(e); }
        _gFis = _gFat = _gIptal = 0; _gIptalTut = 0; _gKdvBrut.Clear(); _gOdeme.Clear();
        Goster("Z RAPORU", "ALINDI");
        return new OkcResult { Ok = true, ZNo = _zNo.ToString() };
    }

    public OkcResult OpenDrawer()
    {
        W("CEKMECE AC");
        Goster("ÇEKMECE", "AÇILDI");
        return OkcResult.Success();
    }

    /// <summary>
    /// Carriage returns are removed, the text is split on newlines and each line is cut to the
    /// paper width.
    /// </summary>
    public OkcResult PrintInfo(string text)
    {
        W("BILGI FISI\n" + text);
        try
        {
            var k = Ust("BİLGİ FİŞİ");
            k.Orta("BİLGİ FİŞİ", true);
            k.Sol(Cizgi);
            foreach (var s in (text ?? "").Replace("\r", "").Split('\n'))
                k.Sol(s.Length > G ? s[..G] : s);
            Alt(k);
            Bas(k);
        }
        catch (Exception e) { Log.Sessiz(e); }
        return OkcResult.Success();
    }
}

/// <summary>Ekranda fişe benzer bir kâğıt: üst ile alt birleşik tutulan satır dizisi.</summary>
public class Kagit
{
    public string Baslik = "";
    /// <summary>
    /// Each row carries its text plus bold, large and centred flags for whoever renders it.
    /// </summary>
    public readonly List<(string metin, bool kalin, bool buyuk, bool orta)> Satirlar = new();
    public void Sol(string t) => Satirlar.Add((t, false, false, false));
    public void Orta(string t, bool kalin) => Satirlar.Add((t, kalin, false, true));
    /// <summary>
    /// Large rows are always bold and left-aligned.
    /// </summary>
    public void Buyuk(string t) => Satirlar.Add((t, true, true, false));
    public void Bos() => Satirlar.Add(("", false, false, false));
}
