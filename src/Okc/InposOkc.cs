/*
 * Drives a fiscal cash register through a local interface program over TCP. Each request is one
 * JSON object sent on a fresh connection, and the text reply is read up to a newline. A receipt is
 * built in memory: OpenReceipt creates the draft, SellItem, Adjust and Pay add lines, discounts
 * and payments to it, and CloseReceipt computes the total and sends the whole document in one
 * exchange. Reports and extra services send single requests that carry a document-type code and
 * pipe-joined parameters. Sends and replies are traced to a bounded in-memory queue and a
 * size-capped log file, and a factory picks the device class from the configured type string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaLin.Okc;

/// <summary>
/// INPOS ÖKC Arabirimi (InposArabirim.exe) — TCP (varsayılan 6666) üzerinden JSON istek/cevap.
/// </summary>
public class InposOkc : IOkcDevice, IOkcFatura
{
    private readonly string _ip;
    private readonly int _port;
    protected readonly int _timeoutMs;
    /// <summary>
    /// Draft document shared by the receipt methods. Null means no document is open, so SellItem,
    /// Adjust, Pay and CloseReceipt fail until OpenReceipt sets it.
    /// </summary>
    protected Req? _req;

    public InposOkc(string ip, int port, int timeoutMs)
    {
        // A blank address falls back to loopback, and a port of zero or less falls back to 6666.
        _ip = string.IsNullOrWhiteSpace(ip) ? "127.0.0.1" : ip.Trim();
        _port = port <= 0 ? 6666 : port;
        // The timeout has a floor of 30000 ms, so a configured 5000 becomes 30000.
        _timeoutMs = Math.Max(timeoutMs, 30000);
    }
    public virtual string Name => $"INPOS arabirim {_ip}:{_port}";
    /// <summary>
    /// Reflects the outcome of the last Connect, Exchange or DURUM command, not a live check of the
    /// socket.
    /// </summary>
    public bool IsConnected => _lastOk;

    /// <summary>Banka sırasına göre BKM numaraları.</summary>
    public string[] BankBkm = { "", "", "" };
    /// <summary>
    /// Indexed like BankBkm by bank position; the factory replaces both arrays with per-bank values
    /// when settings are given.
    /// </summary>
    public bool[] BankTicket = new bool[3];
    public string InvoiceType { get; set; } = "3";
    public string CashierName = "";

    /// <summary>Fatura belgelerinde FisNo boşsa gönderilen numara.</summary>
    public string PendingInvoiceNo { get; set; } = "";

    /// <summary>
    /// Serialized as the request JSON with property names as written. Money fields are whole kuruş
    /// (hundredths) and quantities are thousandths.
    /// </summary>
    protected class Req
    {
        public string BelgeTipi { get; set; } = "0";
        public string FisNo { get; set; } = "";
        public string VknTckn { get; set; } = "";
        public string CariAdi { get; set; } = "";
        public long IndirimTutari { get; set; }
        public List<Urun> Urunler { get; set; } = new();
        public List<Odeme> Odemeler { get; set; } = new();
        public long Tutar { get; set; }
        public List<Not> Notlar { get; set; } = new();
    }
    protected class Urun
    {
        public string Durum { get; set; } = "0";
        public string Barkod { get; set; } = "";
        public string UrunAdi { get; set; } = "";
        public int Departman { get; set; }
        public int Kdv { get; set; }
        /// <summary>
        /// Thousandths of the unit, so 1.5 kg is sent as 1500.
        /// </summary>
        public long Miktar { get; set; }
        public long Fiyat { get; set; }
        public int IndirimYuzdesi { get; set; }
        public long IndirimTutari { get; set; }
        public string Tartili { get; set; } = "H";
        public string Birim { get; set; } = "adet";
        public long Tutar { get; set; }
    }
    protected class Odeme
    {
        public int KrediNo { get; set; }
        public string BkmNo { get; set; } = "";
        public long Tutar { get; set; }
        public bool IsTicket { get; set; }
    }
    protected class Not
    {
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// Converts lira to kuruş, rounding halves away from zero: 12.345 becomes 1234.5 and then 1235,
    /// and -0.005 becomes -1.
    /// </summary>
    protected static long Kurus(decimal tl) => (long)Math.Round(tl * 100m, MidpointRounding.AwayFromZero);

    protected bool _lastOk;

    public virtual OkcResult Connect()
    {
        try
        {
            using (var c = new System.Net.Sockets.TcpClient())
            {
                var task = c.ConnectAsync(_ip, _port);
                // Observes the fault of a connect task that may be abandoned after the wait times
                // out, so its exception is not left unobserved.
                _ = task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                // Only tests that a connection can be made within 3 s. If the connect fails first,
                // Wait throws an AggregateException, which the catch below unwraps.
                if (!task.Wait(3000))
                {
                    _lastOk = false;
                    return OkcResult.Fail($"Arabirime bağlanılamadı ({_ip}:{_port}) - zaman aşımı.\nInposArabirim.exe açık mı?");
                }
                _lastOk = true;
                Trace("BAĞLANTI TESTİ OK " + Name);
                return OkcResult.Success();
            }
        }
        catch (Exception ex)
        {
            _lastOk = false;
            // Shows the socket error's own message instead of the AggregateException wrapper.
            string m = ex is AggregateException a && a.InnerException != null ? a.InnerException.Message : ex.Message;
            return OkcResult.Fail($"Arabirime bağlanılamadı ({_ip}:{_port}): {m}\nInposArabirim.exe açık mı?");
        }
    }

    /// <summary>
    /// Opens a new connection for every request and reads until the collected text ends with a
    /// newline or the peer closes. When ReceiveTimeout expires, Read throws an IOException wrapping
    /// a timed-out SocketException, which Exchange turns into its timeout message.
    /// </summary>
    private string Send(string json, int timeoutMs)
    {
        Trace(">> " + json);
        using var c = new System.Net.Sockets.TcpClient { NoDelay = true, ReceiveTimeout = timeoutMs, SendTimeout = 10000 };
        var task = c.ConnectAsync(_ip, _port);
        _ = task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        // The connect itself gets 5 s regardless of timeoutMs; timeoutMs only limits waiting for
        // the reply.
        if (!task.Wait(5000)) throw new IOException($"Arabirime bağlanılamadı ({_ip}:{_port})");
        using var ns = c.GetStream();
        var data = Encoding.UTF8.GetBytes(json);
        ns.Write(data, 0, data.Length);
        ns.Flush();
        var ms = new MemoryStream();
        var buf = new byte[4096];
        while (true)
        {
            int n = ns.Read(buf, 0, buf.Length);
            if (n <= 0) break;
            ms.Write(buf, 0, n);
            // The whole buffer is decoded on every read, not just the last chunk, so a UTF-8
            // character split across two reads still decodes correctly before the newline check.
            if (Encoding.UTF8.GetString(ms.ToArray()).EndsWith("\n")) break; // sonlandırıcı
        }
        // Trim removes the newline terminator and any surrounding whitespace before the reply is
        // interpreted.
        var r = Encoding.UTF8.GetString(ms.ToArray()).Trim();
        Trace("<< " + r);
        return r;
    }

    protected virtual OkcResult Exchange(Req req, int timeoutMs)
    {
        string resp;
        try
        {
            resp = Send(JsonSerializer.Serialize(req), timeoutMs);
            _lastOk = true;
        }
        catch (Exception ex)
        {
            _lastOk = false;
            Exception inner = ex is AggregateException a && a.InnerException != null ? a.InnerException : ex;
            // Only a receive timeout gets the advice to check the document on the register,
            // because the request may already have been printed; any other error shows its own
            // message.
            string m = inner is IOException ioe && ioe.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut
                ? "Arabirimden cevap gelmedi (zaman aşımı). ÖKC'de belgenin durumunu kontrol ediniz."
                : "Arabirim haberleşme hatası: " + inner.Message;
            Trace("HATA: " + inner.Message);
            return OkcResult.Fail(m);
        }
        // A reply starting with "#" is success and carries the document number after the "#", e.g.
        // "#0042" gives FisNo "0042". "OK" is success with no number; any other text is passed
        // back to the caller as the failure message.
        // Report requests (CZ, ZD, FZ, FD) read the data from Veri, so it is set as well.
        if (resp.StartsWith("#")) { var ok = OkcResult.Success(resp[1..].Trim()); ok.Veri = ok.FisNo; return ok; }
        if (resp.Equals("OK", StringComparison.OrdinalIgnoreCase)) return OkcResult.Success();
        // An empty reply, for example when the peer closes without writing, is a failure even
        // though the transport succeeded.
        if (resp.Length == 0) return OkcResult.Fail("Arabirimden boş cevap geldi.");
        // A reply beginning with this text also marks the device as disconnected, while still
        // returning the text as the failure message.
        if (resp.StartsWith("Cihaz Bağlantısı", StringComparison.OrdinalIgnoreCase)) _lastOk = false;
        return OkcResult.Fail(resp);
    }

    /// <summary>
    /// Static and shared by all instances; it keeps only the latest 200 trace lines for SonLoglar.
    /// </summary>
    private static readonly ConcurrentQueue<string> _son = new();
    public static string[] SonLoglar() => _son.ToArray();
    protected static void Trace(string s)
    {
        var line = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + s;
        // After enqueueing, the oldest lines are dropped until at most 200 remain.
        _son.Enqueue(line);
        while (_son.Count > 200) _son.TryDequeue(out _);
        try
        {
            string d = Klasorler.LogGmp3;
            Directory.CreateDirectory(d);
            string fn = Path.Combine(d, "inpos_log.txt");
            // 5 MB'ı aşan log dosyası yedeklenip sıfırlanır
            try
            {
                // A log over 5,000,000 bytes is copied over the previous backup and deleted, and
                // the append below starts a new file.
                if (File.Exists(fn) && new FileInfo(fn).Length > 5_000_000)
                {
                    File.Copy(fn, Path.Combine(d, "inpos_log.eski.txt"), true);
                    File.Delete(fn);
                }
            }
            catch { }
            // Every file error is swallowed, so a logging failure never interrupts a sale or
            // report.
            File.AppendAllText(fn, line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Status performs the same 3 s connection test as Connect.
    /// </summary>
    public virtual OkcResult Status() => Connect();

    // {"Komut":"DURUM"} → arabirim bilgisi.
    public class ArbDurum
    {
        public bool ok, bagli, baglaniyor, kesik, esleme, lisans, esli;
        public int esKod, esKalan, lisansGun;
        public string deptler = "";
        public string esMesaj = "";
        public string sicil = "", ip = "", cihazPort = "", uygulamaNo = "", lisansHata = "";
        public string baslik = "", mesaj = "";
    }

    /// <summary>Arabirime komut gönderir.</summary>
    public virtual ArbDurum? Komut(string komut, int timeoutMs = 6000, Dictionary<string, string>? alanlar = null)
    {
        // Extra fields are merged after the command name, so a caller-supplied "Komut" key
        // overrides the komut argument.
        var d = new Dictionary<string, string> { ["Komut"] = komut };
        if (alanlar != null) foreach (var kv in alanlar) d[kv.Key] = kv.Value;
        try
        {
            var r = J.D<ArbDurum>(Send(JsonSerializer.Serialize(d), timeoutMs));
            // Only the DURUM command updates _lastOk, taking it from the reply's bagli flag.
            // Failures return null after tracing.
            if (r != null && komut == "DURUM") _lastOk = r.bagli;
            return r;
        }
        catch (Exception ex) { Trace("KOMUT " + komut + " HATA: " + ex.Message); return null; }
    }

    // ===== Belge akışı =====

    public OkcResult OpenReceipt(string docType, Receipt rc)
    {
        // FIS maps to type "0" and FATURA to InvoiceType, or "3" when that is empty; any other
        // type is refused. Opening replaces any earlier draft without sending it.
        string? bt = docType == "FIS" ? "0" : docType == "FATURA" ? (!string.IsNullOrEmpty(InvoiceType) ? InvoiceType : "3") : null;
        if (bt == null) return OkcResult.Fail(Defs.DocName(docType) + " belgesi ÖKC'ye gönderilmez.");
        _req = new Req { BelgeTipi = bt, VknTckn = (rc.CustTaxNo ?? "").Trim(), CariAdi = rc.CustName ?? "" };
        string cashier = string.IsNullOrEmpty(rc.Cashier) ? CashierName : rc.Cashier;
        // The cashier name, taken from the receipt or else CashierName, becomes the first note.
        if (!string.IsNullOrEmpty(cashier)) _req.Notlar.Add(new Not { Note = cashier });
        return OkcResult.Success();
    }

    public OkcResult SellItem(Entry e)
    {
        if (_req == null) return OkcResult.Fail("Belge açılmadı.");
        // A blank code is sent as "0", KG items are marked as weighed, and departments outside 1
        // to 8 become 1. The VAT rate is rounded with Math.Round's default to-even rule, so 8.5
        // becomes 8, and a quantity of 0.25 becomes 250.
        _req.Urunler.Add(new Urun
        {
            Barkod = string.IsNullOrWhiteSpace(e.Code) ? "0" : e.Code,
            UrunAdi = e.Name,
            Tartili = e.Unit == "KG" ? "E" : "H",
            Birim = e.Unit == "KG" ? "kg" : "adet",
            Departman = e.Dept is >= 1 and <= 8 ? e.Dept : 1,
            Kdv = (int)Math.Round(e.Vat),
            Miktar = (long)Math.Round(e.Qty * 1000m, MidpointRounding.AwayFromZero),
            Fiyat = Kurus(e.Price),
            Tutar = Kurus(e.LineTotal),
        });
        return OkcResult.Success();
    }

    /// <summary>INPOS arabirimi arttırımı (SATIR TUTARI ARTTIRIM) desteklemiyor.</summary>
    public OkcResult Adjust(Entry adj)
    {
        if (_req == null) return OkcResult.Fail("Belge açılmadı.");
        // İndirim son satıra ya da ara toplama yazılır.
        if (adj.Amt > 0m)
            return OkcResult.Fail("INPOS arabirimi arttırımı desteklemiyor.\nArttırım satırını iptal edip tekrar deneyiniz.");
        // Discounts arrive as negative amounts, so -2.50 becomes a positive 250 kuruş.
        long t = Kurus(-adj.Amt);
        // A subtotal discount, or one made before any item, goes to the document-level discount;
        // otherwise it is added to the last item.
        if (adj.Sub || _req.Urunler.Count == 0) _req.IndirimTutari += t;
        else _req.Urunler[^1].IndirimTutari += t;
        return OkcResult.Success();
    }

    /// <summary>
    /// Nothing is sent here, because the interface receives the whole document at close.
    /// </summary>
    public OkcResult Subtotal() => OkcResult.Success();

    /// <summary>
    /// Reports false, overriding the interface's default of true.
    /// </summary>
    public bool ArttirimVar => false;

    public OkcResult Pay(OkcPayType type, decimal amount, int bankIndex, string label)
    {
        if (_req == null) return OkcResult.Fail("Belge açılmadı.");
        var o = new Odeme { Tutar = Kurus(amount) };
        switch (type)
        {
            case OkcPayType.Nakit:
                o.KrediNo = 0;
                break;
            case OkcPayType.KrediKarti:
                // Bank positions are zero-based, so bank 0 is sent as credit number 1; an index
                // outside the arrays sends an empty BKM number and no ticket flag.
                o.KrediNo = bankIndex + 1;
                o.BkmNo = bankIndex >= 0 && bankIndex < BankBkm.Length ? (BankBkm[bankIndex] ?? "") : "";
                o.IsTicket = bankIndex >= 0 && bankIndex < BankTicket.Length && BankTicket[bankIndex];
                break;
            case OkcPayType.YemekCeki:
                o.KrediNo = 1;
                o.IsTicket = true;
                break;
            default:
                // Payment types not handled above are sent as credit number 9.
                o.KrediNo = 9;
                o.BkmNo = "";
                break;
        }
        _req.Odemeler.Add(o);
        return OkcResult.Success();
    }

    public OkcResult CloseReceipt()
    {
        if (_req == null) return OkcResult.Fail("Belge açılmadı.");
        // Only invoices, not type "0" receipts, fall back to PendingInvoiceNo for their number.
        if (_req.BelgeTipi != "0" && string.IsNullOrEmpty(_req.FisNo))
            _req.FisNo = PendingInvoiceNo ?? "";
        // Total is the item totals minus line discounts minus the document discount. For example,
        // items of 10000 and 5000 kuruş with a 250 line discount and a 500 document discount give
        // 14250.
        _req.Tutar = _req.Urunler.Sum(u => u.Tutar) - _req.Urunler.Sum(u => u.IndirimTutari) - _req.IndirimTutari;
        // Closing waits at least 330000 ms, longer than any other request here.
        var kapanis = Exchange(_req, Math.Max(_timeoutMs, 330000));
        if (kapanis.Ok) _req = null; // başarısızsa taslak yeniden deneme için korunur
        return kapanis;
    }

    public OkcResult CancelReceipt()
    {
        // Bu çağrı yalnız taslağı düşürür.
        _req = null;
        return OkcResult.Success();
    }

    // ===== Raporlar ve ek hizmetler =====

    public OkcResult XReport() => Exchange(new Req { BelgeTipi = "X" }, Math.Max(_timeoutMs, 120000));
    public OkcResult ZReport() => Exchange(new Req { BelgeTipi = "Z" }, Math.Max(_timeoutMs, 180000));
    /// <summary>Fiş kopyasını yazıcıdan dök.</summary>
    public OkcResult FisKopya(uint eku, uint zNo, uint fisNo)
        => Exchange(new Req { BelgeTipi = "K", FisNo = $"{eku}|{zNo}|{fisNo}" }, Math.Max(_timeoutMs, 90000));
    /// <summary>EKÜ'deki belgenin verisini okur. Arabirimin ve kütüphanenin bu işi yok: yalnız kopyası (K) basılabilir.</summary>
    public OkcResult FisVerisi(uint eku, uint zNo, uint fisNo) => OkcResult.Fail(
        "INPOS arabirimi EKÜ'den belge okumayı desteklemiyor. Belge kopyasını «Yazarkasadan Yazdır» ile basabilirsiniz.");
    /// <summary>Güncel Z bilgisini oku.</summary>
    public OkcResult GuncelZ() => Exchange(new Req { BelgeTipi = "CZ" }, 30000);
    /// <summary>Belirtilen Z raporunun verisini okur.</summary>
    public OkcResult ZVerisi(int zNo) => Exchange(new Req { BelgeTipi = "ZD", FisNo = zNo.ToString() }, 90000);
    /// <summary>Mali hafızanın Z numarasına göre okunmasını sağlar.</summary>
    public OkcResult MaliBellekZ(int z1, int z2) => Exchange(new Req { BelgeTipi = "FZ", FisNo = z1 + "|" + z2 }, 120000);
    /// <summary>Mali hafızanın tarihe göre okunmasını sağlar.</summary>
    public OkcResult MaliBellekTarih(DateTime a, DateTime b) => Exchange(new Req { BelgeTipi = "FD", FisNo = a.ToString("yyyyMMdd") + "|" + b.ToString("yyyyMMdd") }, 120000);
    /// <summary>Ödeme cihazında banka uygulamasını açar. Yanıt gelinceye kadar engeller.</summary>
    public OkcResult BankaUygulamasiAc() => Exchange(new Req { BelgeTipi = "EFT" }, 60000);
    /// <summary>Fiş üzerine serbest metin basar.</summary>
    public OkcResult MetinBas(string metin) => Exchange(new Req { BelgeTipi = "Y", CariAdi = metin ?? "" }, 90000);
    /// <summary>
    /// Always fails without contacting the device.
    /// </summary>
    public virtual OkcResult OpenDrawer() => OkcResult.Fail(
        "INPOS arabirimi çekmece komutunu desteklemiyor. Çekmece nakit satışta ÖKC tarafından açılır.");
    public OkcResult PrintInfo(string text) => OkcResult.Fail(
        "INPOS arabirimi bilgi fişi basmayı desteklemiyor. Belgeyi Windows yazıcısından basabilirsiniz.");

    /// <summary>
    /// Nothing to release, since every request opens and closes its own connection.
    /// </summary>
    public virtual void Dispose() { }
}

/// <summary>
/// Outcome of a device call. On success FisNo holds any document number, and on failure Message
/// holds the reason.
/// </summary>
public class OkcResult
{
    public bool Ok;
    public string Message = "";      // Ok==false ise
    public string FisNo = "";
    public string ZNo = "";
    public uint FisZ, FisEru;
    public string Veri = "";         // rapor düzmetin

    public static OkcResult Success(string fisNo = "") => new OkcResult { Ok = true, FisNo = fisNo ?? "" };
    /// <summary>
    /// A null message is replaced with a generic text, so Message is never null.
    /// </summary>
    public static OkcResult Fail(string msg) => new OkcResult { Ok = false, Message = msg ?? "Bilinmeyen hata" };
}

public interface IOkcDevice : IDisposable
{
    string Name { get; }
    bool IsConnected { get; }          // son ÖKC iletişiminin sonucu
    OkcResult Connect();
    OkcResult Status();
    OkcResult OpenReceipt(string docType, Receipt rc);
    OkcResult SellItem(Entry e);
    OkcResult Adjust(Entry adj);
    OkcResult Subtotal();
    /// <summary>
    /// Default for implementations that do not declare their own; InposOkc declares false.
    /// </summary>
    public bool ArttirimVar => true;
    OkcResult Pay(OkcPayType type, decimal amount, int bankIndex, string label);
    OkcResult CloseReceipt();
    OkcResult CancelReceipt();
    OkcResult XReport();
    OkcResult ZReport();
    OkcResult OpenDrawer();
    OkcResult PrintInfo(string text);
}

public static class OkcFactory
{
    // TEST modlarına izin bayrağı.
    public static bool SahteIzin;

    /// <summary>
    /// The type is compared in upper case. TEST types are honoured only when SahteIzin is set, and
    /// otherwise fall through to the simulator.
    /// </summary>
    public static IOkcDevice Create(LocalConfig cfg, Ayarlar? a = null)
    {
        string typ = (cfg.OkcType ?? "").ToUpperInvariant();
        // TEST modları izin yokken yok sayılır
        if (typ == "TOKEN" || (typ == "TOKEN_TEST" && SahteIzin))
        {
            ITokenHub hub = typ == "TOKEN_TEST"
                ? new TokenSahte(a?.Depts, tumunuTanimla: true)
                : new TokenGercek();
            var dt = new TokenOkc(hub, "OBLALIN", a?.Depts)
            {
                InvoiceType = cfg.InvoiceType,
            };
            if (a != null)
            {
                dt.BankBkm = a.Banks.Select(b => b.BkmNo ?? "").ToArray();
                dt.BankTicket = a.Banks.Select(b => b.Ticket).ToArray();
            }
            return dt;
        }
        if (typ == "HUGIN" || (typ == "HUGIN_TEST" && SahteIzin))
        {
            // A port that is missing, unparsable or not positive falls back to 4444.
            int hp; int.TryParse(cfg.OkcCihazPort, out hp);
            var hac = new HuginAyar
            {
                Ip = cfg.OkcIp ?? "", Port = hp > 0 ? hp : 4444,
                Sicil = cfg.OkcSicil ?? "",
                KasiyerNo = cfg.OkcKasiyerNo, KasiyerSifre = cfg.OkcKasiyerSifre ?? "",
            };
            IHuginYazici hcihaz = typ == "HUGIN_TEST"
                ? new HuginSahte(a?.Depts, tumunuTanimla: true)
                : new HuginGercek();
            var dh = new HuginOkc(hcihaz, hac, a?.Depts)
            {
                InvoiceType = cfg.InvoiceType,
            };
            if (a != null)
            {
                dh.BankBkm = a.Banks.Select(b => b.BkmNo ?? "").ToArray();
                dh.BankTicket = a.Banks.Select(b => b.Ticket).ToArray();
            }
            return dh;
        }
        if (typ == "INPOS")
        {
            var ipo = new InposDirectOkc(cfg)
            {
                InvoiceType = cfg.InvoiceType,
            };
            if (a != null)
            {
                ipo.BankBkm = a.Banks.Select(b => b.BkmNo ?? "").ToArray();
                ipo.BankTicket = a.Banks.Select(b => b.Ticket).ToArray();
            }
            return ipo;
        }
        if (typ == "ARABIRIM")
        {
            // ARABIRIM selects this TCP interface client, which applies its own defaults for
            // address, port and timeout.
            var ar = new InposOkc(cfg.ArabirimIp, cfg.ArabirimPort, cfg.ArabirimTimeoutMs)
            {
                InvoiceType = cfg.InvoiceType,
            };
            if (a != null)
            {
                ar.BankBkm = a.Banks.Select(b => b.BkmNo ?? "").ToArray();
                ar.BankTicket = a.Banks.Select(b => b.Ticket).ToArray();
            }
            return ar;
        }
        // Any unrecognised or empty type, and a TEST type without permission, gets the simulator.
        return new SimulatorOkc();
    }

    /// <summary>
    /// Matches the two document types that OpenReceipt accepts.
    /// </summary>
    public static bool IsFiscal(string docType) => docType == "FIS" || docType == "FATURA";
}
