/*
 * Emulates a cash register's command protocol in memory: Cagir takes a command name and arguments
 * and answers with a pipe-separated string of error code, current state and any result fields. A
 * receipt moves through states set by the commands: sign-in, idle, header, department sales,
 * optional discounts, subtotal, payments and close. Each command first checks that it is allowed
 * in the current state and returns code 3 otherwise. Money is kept as whole kuruş in longs,
 * converted in by K and formatted out by P. Static members let outside code queue failures, read a
 * capped command log, shift the next reported total and read the state of the last reply.
 */
using System.Globalization;

namespace OblaLin.Okc;

public class HuginSahte : IHuginYazici, IDisposable
{
    /// <summary>
    /// Decimal separator that P puts in place of the invariant-culture point; being static, it
    /// applies to every instance.
    /// </summary>
    public static char Ondalik = ',';
    /// <summary>
    /// Pending injected failures as command name and result code; Cagir looks only at the head, so
    /// an entry fires only when the next call matches it, and entries behind it wait.
    /// </summary>
    public static readonly Queue<(string Ne, int Kod)> Arizalar = new();
    /// <summary>
    /// Every command name received, shared across instances; once it passes 4000 entries the oldest
    /// 2000 are dropped.
    /// </summary>
    public static readonly List<string> Akis = new();

    const int IDLE = 1, SELLING = 2, SUBTOTAL = 3, PAYMENT = 4, OPEN_SALE = 5, INFO = 6, LOGIN = 10;

    /// <summary>
    /// Subtotal-level discount in kuruş, taken off the whole receipt after the per-line discounts.
    /// </summary>
    long _araInd;
    /// <summary>
    /// _sonSatis allows a line discount only straight after a department sale; _onayGerek, set by
    /// injected code 8, makes every command but ClearError answer 7.
    /// </summary>
    bool _sonSatis, _onayGerek;
    public bool Bagli { get; private set; }
    int _durum = LOGIN, _fisNo = 100, _zNo = 7;
    public static int SonDurum;

    /// <summary>
    /// One entry per department sale, holding the gross amount and its discount in kuruş; at most
    /// 128 lines.
    /// </summary>
    readonly List<(long Tutar, long Ind)> _sat = new();
    readonly List<long> _odm = new();
    /// <summary>
    /// Department number mapped to its name and a 1-based position in _kdv.
    /// </summary>
    readonly Dictionary<int, (string Ad, int KdvNo)> _dept = new();
    readonly decimal[] _kdv = new decimal[8];
    /// <summary>
    /// One-shot kuruş offset added to the total reported by the next department sale and then
    /// reset; stored lines are not changed.
    /// </summary>
    public static long SapmaKurus;

    /// <summary>
    /// Dept 1-8 ile kurulur. Verilmezse örnek gerçekçi bir kurulum kullanılır.
    /// tumunuTanimla: true ise tanımsız kalan 1-8 departmanları varsayılan bir tanımla doldurulur.
    /// </summary>
    public HuginSahte(IEnumerable<Dept>? depts = null, bool tumunuTanimla = false)
    {
        // Departments outside 1-8 are dropped, and if none remain eight defaults are built.
        var l = depts?.Where(d => d.No is >= 1 and <= 8).ToList() ?? new();
        if (l.Count == 0)
        {
            l = new[] { 1m, 20m, 10m, 20m, 10m, 0m, 0m, 20m }
                .Select((v, i) => new Dept { No = i + 1, Vat = v, Name = "DEPT " + (i + 1) }).ToList();
        }
        // Distinct VAT rates fill _kdv in first-seen order, and each department stores its rate's
        // position plus one; with the defaults, rates 1, 20, 10 and 0 fill slots 0-3, and
        // department 2 at 20 gets 2.
        var kdvler = l.Select(d => d.Vat).Distinct().Take(8).ToList();
        for (int i = 0; i < kdvler.Count; i++) _kdv[i] = kdvler[i];
        foreach (var d in l)
            _dept[d.No] = (d.Name ?? "", kdvler.IndexOf(d.Vat) + 1);
        if (tumunuTanimla)
            for (int no = 1; no <= 8; no++)
                if (!_dept.ContainsKey(no)) _dept[no] = ("DEPT " + no, 1);
    }

    /// <summary>
    /// Rounds halves away from zero, so 12.345 becomes 1235.
    /// </summary>
    static long K(decimal d) => (long)Math.Round(d * 100, MidpointRounding.AwayFromZero);

    /// <summary>
    /// 1235 formats as 12,35 with the default separator.
    /// </summary>
    string P(long kurus) => ((decimal)kurus / 100m).ToString("0.00",
        CultureInfo.InvariantCulture).Replace('.', Ondalik);

    /// <summary>
    /// A 1000 line with 100 off and a 50 subtotal discount gives 850.
    /// </summary>
    long Toplam => _sat.Sum(x => x.Tutar - x.Ind) - _araInd;
    long Odenen => _odm.Sum();

    string R(int hata, params string[] p)
    {
        // The state is recorded for outside readers on every reply.
        SonDurum = _durum;
        return hata + "|" + _durum + (p.Length > 0 ? "|" + string.Join("|", p) : "");
    }

    static void Ihlal(string s)
    {
        lock (SimulatorOkc.Ihlaller) SimulatorOkc.Ihlaller.Add("HUGIN: " + s);
    }

    /// <summary>
    /// The settings are ignored; connecting succeeds and requires a new cashier sign-in.
    /// </summary>
    public (bool ok, string mesaj) Baglan(HuginAyar a) { Bagli = true; _durum = LOGIN; return (true, ""); }

    static decimal D(object o) => Convert.ToDecimal(o, CultureInfo.InvariantCulture);

    public string Cagir(string komut, params object[] p)
    {
        // Logged before the connection check, so calls on a closed instance still appear.
        lock (Akis) { Akis.Add(komut); if (Akis.Count > 4000) Akis.RemoveRange(0, 2000); }
        if (!Bagli) throw new InvalidOperationException("bağlı değil");
        // An injected code returns before any state check or change; -99 throws a connection-reset
        // socket error instead.
        if (Arizalar.Count > 0 && Arizalar.Peek().Ne == komut)
        {
            int k = Arizalar.Dequeue().Kod;
            if (k == 8) _onayGerek = true;
            if (k == -99)
                throw new System.Net.Sockets.SocketException(10054);
            return R(k);
        }
        // Handled before the pending-acknowledgement check so that it can clear it.
        if (komut == "ClearError") { _onayGerek = false; return R(0); }
        if (_onayGerek) return R(7);
        switch (komut)
        {
            // ---- kasa/rapor ----
            case "SignInCashier":
                // Sign-in accepts cashiers 1-9 and may be repeated while idle.
                if (_durum != LOGIN && _durum != IDLE) return R(3);
                int kasno = Convert.ToInt32(p[0]);
                if (kasno is < 1 or > 9) return R(91);
                _durum = IDLE;
                return R(0, "NULL", "NULL", "KASIYER", "NULL", "NULL", "NULL", "2");
            case "CheckPrinterStatus":
                return R(0, DateTime.Now.ToString("dd-MM-yyyy"), DateTime.Now.ToString("HH:mm"), "NULL", "NULL", "NULL", "NULL", "NULL");
            case "GetDepartment":
                int gdn = Convert.ToInt32(p[0]);
                if (!_dept.TryGetValue(gdn, out var gd)) return R(113);
                return R(0, gd.Ad, gd.KdvNo.ToString(), P(0), "0", P(0));
            case "GetVATRate":
                int kdvNo = Convert.ToInt32(p[0]);
                // The index reads _kdv directly, so slot 0 holds the first distinct rate.
                if (kdvNo is < 0 or > 7) return R(5);
                return R(0, _kdv[kdvNo].ToString("0.##", CultureInfo.InvariantCulture));
            case "OpenDrawer":
                return R(0);
            case "GetLastDocumentInfo":
                bool zSonrasi = Convert.ToBoolean(p[0]);
                // With the flag set the current Z number is returned, otherwise the next one.
                return R(0, _fisNo.ToString(), (zSonrasi ? _zNo : _zNo + 1).ToString(), "1", "1",
                    DateTime.Now.ToString("dd-MM-yyyy"), DateTime.Now.ToString("HH:mm"));

            // ---- belge ----
            case "PrintDocumentHeader":
                if (_durum != IDLE) return R(3);
                // Takes no arguments or four; with four, the type must be 1-3 and the second a 10-
                // or 11-digit number.
                if (p.Length == 4)
                {
                    int tip = Convert.ToInt32(p[0]);
                    string no = Convert.ToString(p[1]) ?? "";
                    if (tip is < 1 or > 3 || (no.Length != 10 && no.Length != 11) || !no.All(char.IsDigit))
                        return R(5);
                }
                else if (p.Length != 0) return R(5);
                // A new document starts with no lines, payments or discounts, and replies with the
                // number it will close under.
                _sat.Clear(); _odm.Clear(); _araInd = 0; _sonSatis = false;
                _durum = SELLING;
                return R(0, (_fisNo + 1).ToString());
            case "PrintDepartment":
                if (_durum != SELLING) return R(3);
                int den = Convert.ToInt32(p[0]);
                decimal dmik = D(p[1]), dfiyat = D(p[2]);
                string dad = Convert.ToString(p[3]) ?? "";
                // Checks run in this order, so the first failing one decides the code.
                if (den is < 1 or > 8) return R(113);
                if (!_dept.ContainsKey(den)) return R(72);
                if (dad.Length is 0 or > 20 || dad.Contains('|')) return R(115);
                if (dmik is <= 0 or >= 1000) return R(119);
                if (dfiyat is <= 0 or > 999999.99m) return R(120);
                if (_sat.Count >= 128) return R(52);
                // Quantity times price is rounded once: 3 x 1.115 = 3.345 gives 335.
                _sat.Add((K(dmik * dfiyat), 0));
                _sonSatis = true;
                long dsapma = SapmaKurus; SapmaKurus = 0;
                return R(0, P(Toplam + dsapma));
            case "PrintAdjustment":
                int tip2 = Convert.ToInt32(p[0]);
                long tutar = K(D(p[1]));
                // Only type 2, a discount, is accepted; any other type is added to the shared
                // Ihlaller list.
                if (tip2 != 2) { Ihlal($"indirim dışında düzeltme gönderildi (tip {tip2})"); return R(56); }
                if (tutar <= 0) return R(56);
                if (_durum == SELLING)
                {
                    // While selling, the discount goes on the last line and must leave it above
                    // zero: on a 1000 line with 100 already off, 900 is refused.
                    if (!_sonSatis || _sat.Count == 0) return R(56);
                    var s = _sat[^1];
                    if (s.Ind + tutar >= s.Tutar) return R(56);
                    _sat[^1] = (s.Tutar, s.Ind + tutar);
                    return R(0, P(Toplam));
                }
                if (_durum == SUBTOTAL)
                {
                    if (tutar >= Toplam) return R(56);
                    _araInd += tutar;
                    return R(0, P(Toplam));
                }
                return R(3);
            case "PrintSubtotal":
                if (_durum != SELLING && _durum != SUBTOTAL) return R(3);
                if (_sat.Count == 0) return R(3);
                // Clearing _sonSatis stops further line discounts after a subtotal.
                _durum = SUBTOTAL; _sonSatis = false;
                return R(0, P(Toplam), P(Odenen));
            case "GetEFTAuthorisation":
            case "PrintPayment":
                if ((_durum is not SELLING and not SUBTOTAL and not PAYMENT) || _sat.Count == 0) return R(3);
                long odenen; bool nakit = false;
                if (komut == "PrintPayment")
                {
                    int tip = Convert.ToInt32(p[0]), idx = Convert.ToInt32(p[1]);
                    odenen = K(D(p[2]));
                    // Types 0-3 and 5 are accepted; 0 is cash, and type 1 also needs an index of
                    // 0-7.
                    if (tip is not (>= 0 and <= 3 or 5)) return R(57);
                    if (tip == 1 && idx is < 0 or > 7) return R(74);
                    nakit = tip == 0;
                }
                else
                {
                    odenen = K(D(p[0]));
                }
                if (odenen <= 0) return R(57);
                if (_odm.Count >= 10) return R(58);
                // Only cash may exceed the remainder and leave change; a non-cash overpayment is
                // recorded and refused.
                if (!nakit && Odenen + odenen > Toplam)
                {
                    Ihlal($"nakit dışı ödeme kalan tutarı aşıyor: kalan {(Toplam - Odenen) / 100m} ödeme {odenen / 100m}");
                    return R(57);
                }
                _odm.Add(odenen);
                // With a total of 850, paying 1000 cash moves to OPEN_SALE; a partial payment
                // stays in PAYMENT.
                _durum = Odenen >= Toplam ? OPEN_SALE : PAYMENT;
                if (komut == "PrintPayment")
                    return R(0, P(Toplam), P(Odenen));
                // The card path echoes the amount, fixed fields and the payment count.
                return R(0, P(Toplam), "123456", P(odenen), "0", "046", "454360", "046", "0", "1", _odm.Count.ToString(), P(Odenen));

            case "VoidPayment":
                if (_durum != PAYMENT) return R(3);
                int idxv = Convert.ToInt32(p[0]);
                if (idxv < 0 || idxv >= _odm.Count) return R(54);
                _odm.RemoveAt(idxv);
                // Removing the last payment returns to subtotal state.
                _durum = _odm.Count > 0 ? PAYMENT : SUBTOTAL;
                return R(0);
            case "CloseReceipt":
                if (_durum != OPEN_SALE) return R(3);
                // Empty or non-positive receipts are recorded but still closed.
                if (_sat.Count == 0) Ihlal("ürünsüz belge kapatıldı");
                if (Toplam <= 0) Ihlal("sıfır ya da eksi tutarlı belge: " + Toplam / 100m);
                _fisNo++; _durum = IDLE;
                SimulatorOkc.SonKapanis = (Toplam / 100m, Odenen / 100m, _fisNo);
                return R(0, _fisNo.ToString());
            case "VoidReceipt":
                if (_durum is not SELLING and not SUBTOTAL) return R(3);
                // Voiding uses a receipt number and raises the shared void count.
                _fisNo++; _durum = IDLE; SimulatorOkc.AcikIptal++;
                return R(0, _fisNo.ToString());

            // ---- raporlar ----
            case "PrintZReport":
                if (_durum != IDLE) return R(3);
                // A Z report advances both counters.
                _fisNo++; _zNo++;
                return R(0, _fisNo.ToString(), _zNo.ToString());
            case "PrintXReport":
                if (_durum != IDLE) return R(3);
                // An X report needs argument 2 and reports the next Z number.
                if (Convert.ToInt32(p[0]) != 2) return R(5);
                _fisNo++;
                return R(0, _fisNo.ToString(), (_zNo + 1).ToString());

            // ---- fiş ----
            case "StartNFReceipt":
                if (_durum != IDLE) return R(3);
                _durum = INFO;
                return R(0);
            case "WriteNFLine":
                if (_durum != INFO) return R(3);
                // Lines must come as a string array, each at most 48 characters.
                if (p[0] is not string[] sat || sat.Any(s => s.Length > 48)) return R(111);
                return R(0);
            case "CloseNFReceipt":
                if (_durum != INFO) return R(3);
                _durum = IDLE; _fisNo++;
                return R(0);
        }
        // Unknown commands answer 4.
        return R(4);
    }

    /// <summary>
    /// After disposal every Cagir throws until Baglan is called again.
    /// </summary>
    public void Dispose() => Bagli = false;
}
