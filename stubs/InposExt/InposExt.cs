// Stand-in for the İnPOS GMP-3 "inposext" .NET wrapper (namespace Inpos) that the till's direct İnPOS driver
// (src/Okc/InposDirectOkc.cs) calls. The real wrapper talks to the register over the network through the
// native inposext.dll; this one keeps a register's state in memory instead: connection, cashier login,
// open sale with its items, payments and totals, receipt/Z/EKÜ numbers, the day's Z reports (fiscal memory)
// and the non-fiscal text slip. Only the members the driver calls are here, with the driver's names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Inpos
{
    public enum InposExtError
    {
        Success = 0, Timeout, NoData, NotConnected, IncorrectSicilNo, TcpSocketError,
        NoPrinterPaper, InvalidEcrState, InvalidParameter, InvalidAmount
    }

    public enum InposExtErrorDetail { NoError = 0, PairingRequired, InvalidSection, InvalidItem, PaymentExceedsTotal, SaleNotPaid }

    /// <summary>Ready = 0: a state left untouched reads as idle.</summary>
    public enum InposEcrState { Ready = 0, LoginRequired, Busy, Selling, Printing, SaleEnding, InvoiceWaiting }

    /// <summary>None = 0: no sale open.</summary>
    public enum InposEcrSaleState { None = 0, Selling, PaymentInProgress, PaymentFailed, Paid }

    public enum PaymentType { Cash, CreditCard, Ticket, Other }
    public enum Unit { Piece, Kilogram, Gram, Liter, Meter }
    public enum Alignment { Left, Center, Right }
    public enum InvoiceType { Invoice, EInvoice, EArchiveInvoice }
    public enum CustomerNoType { Tckn, Vkn }

    public struct InposEcrSaleItem
    {
        public string name;
        public ulong unitPrice;        // kuruş
        public uint multiplier;        // miktar ×1000; SectionData'da KDV ×100
        public int discountRate;
        public ulong discountAmount;   // kuruş
        public byte section;
        public Unit unit;
    }

    public struct InposSaleReceipt { public uint receiptNo, zNo, eruNo; }

    public struct InposEcrSaleTotals { public ulong totalAmount, paidAmount; public uint itemCount; }

    public struct InposInvoiceData
    {
        public InvoiceType invoiceType;
        public CustomerNoType noType;
        public uint slipCount;
        public uint printDeliveryNote;
        public string invoiceNo;
        public string customerNo;
    }

    public struct TextFormat { public Alignment alignment; public bool bold, small; }

    public static class InposExt
    {
        private static readonly object kilit = new object();
        private static bool bagli, girisli = true;
        private static string sicil = "", kasiyer = "";
        private static InposEcrState durum = InposEcrState.Ready;
        private static InposEcrSaleState satisDurumu = InposEcrSaleState.None;
        private static InposExtErrorDetail detay = InposExtErrorDetail.NoError;
        private static bool faturali;
        private static readonly List<(string ad, long tutar, byte kisim)> kalemler = new List<(string, long, byte)>();
        private static readonly List<(PaymentType tip, long tutar)> odemeler = new List<(PaymentType, long)>();
        private static uint fisNo = 0, zNo = 1, ekuNo = 1;
        private static InposSaleReceipt sonFis;
        private static long sonToplam, sonOdenen;
        // gün içi toplamlar; Z ile mali belleğe yazılır
        private static int gFis, gFatura, gIptal;
        private static long gToplam, gNakit, gKart, gDiger;
        private static readonly List<(uint z, DateTime t, string metin)> maliBellek = new List<(uint, DateTime, string)>();
        private static readonly List<(uint z, uint fis, string metin)> eku = new List<(uint, uint, string)>();
        private static readonly StringBuilder slip = new StringBuilder();
        private static readonly uint[] kdv = { 100, 2000, 1000, 2000, 1000, 0, 0, 2000 };   // kısım 1-8, yüzde ×100

        private static long Toplam => kalemler.Sum(k => k.tutar);
        private static long Odenen => odemeler.Sum(o => o.tutar);

        public static InposExtError Initialize(uint appNo, string sicilNo, string ip, ushort port, uint timeoutMs)
        {
            lock (kilit)
            {
                if (appNo == 0) return InposExtError.InvalidParameter;
                if (string.IsNullOrWhiteSpace(sicilNo)) return InposExtError.IncorrectSicilNo;
                sicil = sicilNo; bagli = true; detay = InposExtErrorDetail.NoError;
                return InposExtError.Success;
            }
        }

        public static InposExtErrorDetail ErrorDetail() { lock (kilit) return detay; }

        public static void CloseAll() { lock (kilit) bagli = false; }

        public static InposExtError BlockEcrKeys() { lock (kilit) return bagli ? InposExtError.Success : InposExtError.NotConnected; }

        public static InposExtError Login(uint timeoutMs)
        {
            lock (kilit)
            {
                if (!bagli) return InposExtError.NotConnected;
                girisli = true;
                if (durum == InposEcrState.LoginRequired) durum = InposEcrState.Ready;
                return InposExtError.Success;
            }
        }

        /// <summary>Basılmakta olan belge bir sorguda biter: fiş Ready'ye, fatura InvoiceWaiting'e geçer.</summary>
        public static InposExtError EcrState(uint timeoutMs, out InposEcrState st)
        {
            lock (kilit)
            {
                st = InposEcrState.Ready;
                if (!bagli) return InposExtError.NotConnected;
                st = !girisli ? InposEcrState.LoginRequired : durum;
                if (durum == InposEcrState.Printing) durum = faturali ? InposEcrState.InvoiceWaiting : InposEcrState.Ready;
                return InposExtError.Success;
            }
        }

        public static InposExtError SaleState(uint timeoutMs, out InposEcrSaleState st, ref InposEcrSaleTotals totals, ref InposSaleReceipt receipt)
        {
            lock (kilit)
            {
                st = InposEcrSaleState.None;
                if (!bagli) return InposExtError.NotConnected;
                // kart ödemesi bankadan bir sorguda onaylanır
                if (satisDurumu == InposEcrSaleState.PaymentInProgress) satisDurumu = Odenen >= Toplam ? InposEcrSaleState.Paid : InposEcrSaleState.Selling;
                st = satisDurumu;
                totals = Toplamlar();
                receipt = satisDurumu == InposEcrSaleState.None || satisDurumu == InposEcrSaleState.Paid ? sonFis : new InposSaleReceipt { receiptNo = fisNo + 1, zNo = zNo, eruNo = ekuNo };
                return InposExtError.Success;
            }
        }

        private static InposEcrSaleTotals Toplamlar() => new InposEcrSaleTotals { totalAmount = (ulong)Math.Max(0, Toplam), paidAmount = (ulong)Odenen, itemCount = (uint)kalemler.Count };

        public static InposExtError CancelSale(uint timeoutMs)
        {
            lock (kilit)
            {
                if (!bagli) return InposExtError.NotConnected;
                if (satisDurumu == InposEcrSaleState.None && durum != InposEcrState.InvoiceWaiting) return InposExtError.Success;
                // açık satış iptal fişiyle kapanır; fiş numarası ilerler
                if (kalemler.Count > 0) { fisNo++; gIptal++; }
                Temizle();
                return InposExtError.Success;
            }
        }

        private static void Temizle()
        {
            kalemler.Clear(); odemeler.Clear(); faturali = false;
            satisDurumu = InposEcrSaleState.None; durum = InposEcrState.Ready;
        }

        public static InposExtError SetCashierName(uint timeoutMs, string ad)
        {
            lock (kilit) { if (!bagli) return InposExtError.NotConnected; kasiyer = ad ?? ""; return InposExtError.Success; }
        }

        public static InposExtError StartSale(uint timeoutMs) => Baslat(false);
        public static InposExtError StartSaleWithInvoice(uint timeoutMs) => Baslat(true);

        private static InposExtError Baslat(bool fatura)
        {
            lock (kilit)
            {
                if (!bagli) return InposExtError.NotConnected;
                if (!girisli || durum != InposEcrState.Ready || satisDurumu != InposEcrSaleState.None) return InposExtError.InvalidEcrState;
                kalemler.Clear(); odemeler.Clear(); faturali = fatura;
                satisDurumu = InposEcrSaleState.Selling; durum = InposEcrState.Selling;
                return InposExtError.Success;
            }
        }

        /// <summary>In: section. Out: multiplier = kısmın KDV'si ×100.</summary>
        public static InposExtError SectionData(uint timeoutMs, ref InposEcrSaleItem item)
        {
            lock (kilit)
            {
                if (!bagli) return InposExtError.NotConnected;
                if (item.section < 1 || item.section > 8) return InposExtError.InvalidParameter;
                item.multiplier = kdv[item.section - 1];
                return InposExtError.Success;
            }
        }

        public static InposExtError AddSaleItem(uint timeoutMs, ref InposEcrSaleItem item, ref InposEcrSaleTotals totals)
        {
            lock (kilit)
            {
                if (!bagli) return InposExtError.NotConnected;
                if (satisDurumu != InposEcrSaleState.Selling || odemeler.Count > 0) return InposExtError.InvalidEcrState;
                if (item.section < 1 || item.section > 8) { detay = InposExtErrorDetail.InvalidSection; return InposExtError.InvalidParameter; }
                long tutar = (long)Math.Round(item.unitPrice * (decimal)item.multiplier / 1000m, MidpointRounding.AwayFromZero);
                long ind = (long)item.discountAmount + tutar * item.discountRate / 100;
                // fiyatsız satır yalnız belge indirimi taşır
                if (tutar == 0 && ind == 0 || tutar > 0 && (string.IsNullOrWhiteSpace(item.name) || ind >= tutar) || ind >= Toplam + tutar)
                { detay = InposExtErrorDetail.InvalidItem; return InposExtError.InvalidParameter; }
                kalemler.Add((item.name ?? "", tutar - ind, item.section));
                totals = Toplamlar();
                detay = InposExtErrorDetail.NoError;
                return InposExtError.Success;
            }
        }

        public static InposExtError AddPayment(PaymentType type, ulong amount)
        {
            lock (kilit)
            {
                if (!bagli) return InposExtError.NotConnected;
                if (satisDurumu != InposEcrSaleState.Selling || kalemler.Count == 0) return InposExtError.InvalidEcrState;
                long kalan = Toplam - Odenen;
                if (amount == 0 || amount > long.MaxValue) return InposExtError.InvalidAmount;
                // yalnız nakit kalandan fazla olabilir (para üstü)
                if (type != PaymentType.Cash && (long)amount > kalan) { detay = InposExtErrorDetail.PaymentExceedsTotal; return InposExtError.InvalidAmount; }
                odemeler.Add((type, Math.Min((long)amount, kalan)));
                switch (type)
                {
                    case PaymentType.Cash: gNakit += Math.Min((long)amount, kalan); break;
                    case PaymentType.CreditCard: gKart += Math.Min((long)amount, kalan); break;
                    default: gDiger += Math.Min((long)amount, kalan); break;
                }
                satisDurumu = type == PaymentType.Cash ? (Odenen >= Toplam ? InposEcrSaleState.Paid : InposEcrSaleState.Selling) : InposEcrSaleState.PaymentInProgress;
                if (Odenen >= Toplam) Bitir();
                return InposExtError.Success;
            }
        }

        /// <summary>Ödemesi tamamlanan belge mali belleğe geçer ve basılır.</summary>
        private static void Bitir()
        {
            fisNo++;
            sonFis = new InposSaleReceipt { receiptNo = fisNo, zNo = zNo, eruNo = ekuNo };
            sonToplam = Toplam; sonOdenen = Odenen;
            if (faturali) gFatura++; else gFis++;
            gToplam += Toplam;
            var sb = new StringBuilder();
            sb.AppendLine((faturali ? "FATURA BİLGİ FİŞİ" : "FİŞ") + " NO: " + fisNo + "  Z NO: " + zNo);
            if (kasiyer.Length > 0) sb.AppendLine("KASİYER: " + kasiyer);
            foreach (var k in kalemler) sb.AppendLine(k.ad + "  %" + kdv[k.kisim - 1] / 100 + "  *" + Para(k.tutar));
            sb.AppendLine("TOPLAM *" + Para(Toplam));
            foreach (var o in odemeler) sb.AppendLine(o.tip + " *" + Para(o.tutar));
            eku.Add((zNo, fisNo, sb.ToString()));
            durum = InposEcrState.Printing;
            if (!faturali) { kalemler.Clear(); odemeler.Clear(); satisDurumu = InposEcrSaleState.None; }
        }

        private static string Para(long k) => (k / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));

        public static InposExtError WaitReceiptData(uint timeoutMs, ref InposSaleReceipt receipt, ref InposEcrSaleTotals totals)
        {
            lock (kilit)
            {
                if (!bagli) return InposExtError.NotConnected;
                if (sonFis.receiptNo == 0) return InposExtError.NoData;
                receipt = sonFis;
                totals = new InposEcrSaleTotals { totalAmount = (ulong)sonToplam, paidAmount = (ulong)sonOdenen };
                return InposExtError.Success;
            }
        }

        public static InposExtError EndSaleWithInvoice(ref InposInvoiceData data)
        {
            lock (kilit)
            {
                if (!bagli) return InposExtError.NotConnected;
                if (durum != InposEcrState.InvoiceWaiting) return InposExtError.InvalidEcrState;
                var no = data.customerNo ?? "";
                if (no.Length != (data.noType == CustomerNoType.Tckn ? 11 : 10)) return InposExtError.InvalidParameter;
                eku[eku.Count - 1] = (eku[eku.Count - 1].z, eku[eku.Count - 1].fis, eku[eku.Count - 1].metin + data.invoiceType + " " + data.invoiceNo + " " + data.noType + " " + no + "\n");
                Temizle();
                return InposExtError.Success;
            }
        }

        public static InposExtError CheckPrinterPaper(uint timeoutMs) { lock (kilit) return bagli ? InposExtError.Success : InposExtError.NotConnected; }

        public static InposExtError OpenEFTPOSApplication(uint timeoutMs) => Hazir();

        private static InposExtError Hazir()
        {
            lock (kilit)
            {
                if (!bagli) return InposExtError.NotConnected;
                return durum == InposEcrState.Ready && satisDurumu == InposEcrSaleState.None ? InposExtError.Success : InposExtError.InvalidEcrState;
            }
        }

        public static InposExtError PrintERUCopy(uint timeoutMs, uint eruNo, uint z, uint receiptNo)
        {
            var h = Hazir();
            if (h != InposExtError.Success) return h;
            lock (kilit) return eruNo == ekuNo && eku.Any(e => e.z == z && e.fis == receiptNo) ? InposExtError.Success : InposExtError.NoData;
        }

        public static InposExtError XReport() => Hazir();

        public static InposExtError ZReport()
        {
            var h = Hazir();
            if (h != InposExtError.Success) return h;
            lock (kilit)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Z NO: " + zNo + "  EKÜ NO: " + ekuNo + "  SİCİL: " + sicil);
                sb.AppendLine("TARİH: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                sb.AppendLine("FİŞ ADEDİ: " + gFis);
                sb.AppendLine("FATURA BİLGİ FİŞİ: " + gFatura);
                sb.AppendLine("İPTAL: " + gIptal);
                sb.AppendLine("NAKİT: " + Para(gNakit));
                sb.AppendLine("KREDİ KARTI: " + Para(gKart));
                sb.AppendLine("DİĞER: " + Para(gDiger));
                sb.AppendLine("GÜNLÜK TOPLAM: " + Para(gToplam));
                maliBellek.Add((zNo, DateTime.Now, sb.ToString()));
                zNo++; fisNo = 0;
                gFis = gFatura = gIptal = 0; gToplam = gNakit = gKart = gDiger = 0;
                return InposExtError.Success;
            }
        }

        public static InposExtError CurrentZ(uint timeoutMs, out uint z)
        {
            lock (kilit) { z = zNo; return bagli ? InposExtError.Success : InposExtError.NotConnected; }
        }

        private static InposExtError Veri(IEnumerable<(uint z, DateTime t, string metin)> kayit, out string data, ref int size)
        {
            data = string.Concat(kayit.Select(k => k.metin + "\n"));
            if (data.Length == 0) { size = 0; return InposExtError.NoData; }
            size = Encoding.UTF8.GetByteCount(data);
            return InposExtError.Success;
        }

        public static InposExtError ZData(uint timeoutMs, ushort z, out string data, ref int size)
        {
            lock (kilit) { data = ""; if (!bagli) return InposExtError.NotConnected; return Veri(maliBellek.Where(k => k.z == z), out data, ref size); }
        }

        public static InposExtError FMDataZNo(uint timeoutMs, ushort z1, ushort z2, out string data, ref int size)
        {
            lock (kilit) { data = ""; if (!bagli) return InposExtError.NotConnected; return Veri(maliBellek.Where(k => k.z >= z1 && k.z <= z2), out data, ref size); }
        }

        /// <summary>Tarih aralığı Unix saniyesi olarak.</summary>
        public static InposExtError FMDataDate(uint timeoutMs, uint from, uint to, out string data, ref int size)
        {
            lock (kilit)
            {
                data = "";
                if (!bagli) return InposExtError.NotConnected;
                return Veri(maliBellek.Where(k => { var e = (uint)new DateTimeOffset(k.t).ToUnixTimeSeconds(); return e >= from && e <= to; }), out data, ref size);
            }
        }

        public static InposExtError PrinterSetEncoding(string encoding)
        {
            lock (kilit)
            {
                if (!bagli) return InposExtError.NotConnected;
                return string.Equals(encoding, "UTF-8", StringComparison.OrdinalIgnoreCase) ? InposExtError.Success : InposExtError.InvalidParameter;
            }
        }

        /// <summary>Metin NUL ile biten UTF-8 bayt dizisi olarak gelir.</summary>
        public static InposExtError PrinterAddText(byte[] text, ref TextFormat format)
        {
            lock (kilit)
            {
                if (!bagli) return InposExtError.NotConnected;
                if (text == null) return InposExtError.InvalidParameter;
                int n = Array.IndexOf(text, (byte)0);
                slip.Append(Encoding.UTF8.GetString(text, 0, n < 0 ? text.Length : n));
                return InposExtError.Success;
            }
        }

        public static InposExtError PrinterSlip(uint timeoutMs, bool cut)
        {
            var h = Hazir();
            lock (kilit)
            {
                if (h != InposExtError.Success) return h;
                slip.Clear();   // kâğıda basıldı
                return InposExtError.Success;
            }
        }
    }
}
