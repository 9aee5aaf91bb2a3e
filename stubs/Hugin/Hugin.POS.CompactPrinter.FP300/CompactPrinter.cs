// Stand-in for Hugin.POS.CompactPrinter.FP300.dll, the Hugin library the till's Hugin driver (src/Okc/HuginGercek.cs)
// loads by reflection from OKC/HUGIN. The real library speaks the register's protocol over the socket the driver
// hands it; this one needs the socket connected but keeps the register's state itself: cashier login, the open
// document with its sales, discounts and payments, the running subtotal, receipt and Z numbers, the non-fiscal slip.
// Commands have the parameter types the driver sends (it matches them exactly) and answer "error|state|p0|p1…"
// like the real library. Only the members the driver calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using Hugin.Common;

namespace Hugin.POS.CompactPrinter.FP300
{
    public class CompactPrinter
    {
        const int IDLE = 1, SELLING = 2, SUBTOTAL = 3, PAYMENT = 4, OPEN_SALE = 5, INFO = 6, LOGIN = 10;

        public string FiscalRegisterNo { get; set; } = "";
        public string LogDirectory { get; set; } = "";
        public int PrinterBufferSize => 4096;

        Socket baglanti;
        int durum = LOGIN, fisNo, zNo = 1;
        bool sonSatis;
        readonly List<(long tutar, long ind)> satislar = new List<(long, long)>();
        readonly List<long> odemeler = new List<long>();
        long araInd;
        readonly decimal[] kdv = { 1, 20, 10, 0, 0, 0, 0, 0 };                 // KDV tablosu
        readonly int[] departmanKdv = { 1, 2, 3, 2, 3, 4, 4, 2 };               // departman 1-8 → KDV no (1'den)

        static long K(decimal d) => (long)Math.Round(d * 100m, MidpointRounding.AwayFromZero);
        static string P(long k) => (k / 100m).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
        long Toplam => satislar.Sum(x => x.tutar - x.ind) - araInd;
        long Odenen => odemeler.Sum();

        string R(int hata, params string[] p) => hata + "|" + durum + (p.Length > 0 ? "|" + string.Join("|", p) : "");

        /// <summary>Eşleşme: kasa sicili ayarlı ve soket bağlı olmalı.</summary>
        public bool Connect(Socket socket, DeviceInfo info)
        {
            if (socket == null || !socket.Connected || info == null || string.IsNullOrWhiteSpace(FiscalRegisterNo)) return false;
            baglanti = socket;
            durum = LOGIN;
            return true;
        }

        public void SetCommObject(Socket socket) { baglanti = socket; }

        /// <summary>Bağlantı koptuysa komut cihaza ulaşmaz.</summary>
        void Bagli()
        {
            // Only the socket's Connected flag is checked and no bytes are sent or read, so a peer
            // that never answers still gets success replies, while the real library talks to the
            // register over this socket.
            if (baglanti == null || !baglanti.Connected) throw new SocketException(10057);
        }

        public string SignInCashier(int id, string password)
        {
            Bagli();
            if (durum != LOGIN && durum != IDLE) return R(3);
            if (id < 1 || id > 9) return R(91);
            durum = IDLE;
            return R(0, "KASIYER " + id);
        }

        public string CheckPrinterStatus()
        {
            Bagli();
            return R(0, DateTime.Now.ToString("dd-MM-yyyy"), DateTime.Now.ToString("HH:mm"));
        }

        public string ClearError() { Bagli(); return R(0); }

        public string GetDepartment(int no)
        {
            Bagli();
            if (no < 1 || no > 8) return R(113);
            return R(0, "DEPARTMAN " + no, departmanKdv[no - 1].ToString(), P(0), "0", P(0));
        }

        public string GetVATRate(int no)
        {
            Bagli();
            if (no < 0 || no > 7) return R(5);
            return R(0, kdv[no].ToString("0.##", CultureInfo.InvariantCulture));
        }

        public string OpenDrawer() { Bagli(); return R(0); }

        public string PrintDocumentHeader() => Baslik();

        /// <summary>Faturalı belge: tip 1-3, VKN 10 / TCKN 11 hane.</summary>
        public string PrintDocumentHeader(int type, string tckn_vkn, string docSerial, DateTime docDateTime)
        {
            Bagli();
            var no = tckn_vkn ?? "";
            if (type < 1 || type > 3 || (no.Length != 10 && no.Length != 11) || !no.All(char.IsDigit)) return R(5);
            return Baslik();
        }

        string Baslik()
        {
            Bagli();
            if (durum != IDLE) return R(3);
            satislar.Clear(); odemeler.Clear(); araInd = 0; sonSatis = false;
            durum = SELLING;
            return R(0, (fisNo + 1).ToString());
        }

        public string PrintDepartment(int deptId, decimal quantity, decimal price, string name, int weighable)
        {
            Bagli();
            if (durum != SELLING) return R(3);
            if (deptId < 1 || deptId > 8) return R(113);
            if (string.IsNullOrEmpty(name) || name.Length > 20 || name.Contains('|')) return R(115);
            if (quantity <= 0 || quantity >= 1000) return R(119);
            if (price <= 0 || price > 999999.99m) return R(120);
            if (satislar.Count >= 128) return R(52);
            satislar.Add((K(quantity * price), 0));
            sonSatis = true;
            return R(0, P(Toplam));
        }

        /// <summary>Yalnız indirim (tip 2): satışın hemen ardından ürüne, ara toplamdan sonra belgeye.</summary>
        public string PrintAdjustment(int adjustmentType, decimal amount, int percentage)
        {
            Bagli();
            long tutar = K(amount);
            if (adjustmentType != 2 || tutar <= 0) return R(56);
            if (durum == SELLING)
            {
                if (!sonSatis || satislar.Count == 0) return R(56);
                var s = satislar[satislar.Count - 1];
                if (s.ind + tutar >= s.tutar) return R(56);
                satislar[satislar.Count - 1] = (s.tutar, s.ind + tutar);
                return R(0, P(Toplam));
            }
            if (durum == SUBTOTAL)
            {
                if (tutar >= Toplam) return R(56);
                araInd += tutar;
                return R(0, P(Toplam));
            }
            return R(3);
        }

        public string PrintSubtotal(bool hardcopy)
        {
            Bagli();
            if ((durum != SELLING && durum != SUBTOTAL) || satislar.Count == 0) return R(3);
            durum = SUBTOTAL; sonSatis = false;
            return R(0, P(Toplam), P(Odenen));
        }

        /// <summary>Tip 0 nakit (para üstü verilebilir), 1 kredi (sıra 0-7), 2-3 ve 5 (yemek).</summary>
        public string PrintPayment(int paymentType, int index, decimal paidTotal)
        {
            Bagli();
            if (paymentType < 0 || paymentType > 5 || paymentType == 4) return R(57);
            if (paymentType == 1 && (index < 0 || index > 7)) return R(74);
            string r = Ode(K(paidTotal), paymentType == 0);
            return r ?? R(0, P(Toplam), P(Odenen));
        }

        /// <summary>Banka POS'una yönlenen kart ödemesi; onay hemen gelir.</summary>
        public string GetEFTAuthorisation(decimal amount, int installment, string cardNumber)
        {
            Bagli();
            long t = K(amount);
            string r = Ode(t, false);
            return r ?? R(0, P(Toplam), "000001", P(t), installment.ToString(), "", "", "", "0", "1", odemeler.Count.ToString(), P(Odenen));
        }

        string Ode(long tutar, bool nakit)
        {
            if ((durum != SELLING && durum != SUBTOTAL && durum != PAYMENT) || satislar.Count == 0) return R(3);
            if (tutar <= 0) return R(57);
            if (odemeler.Count >= 10) return R(58);
            if (!nakit && Odenen + tutar > Toplam) return R(57);
            odemeler.Add(tutar);
            durum = Odenen >= Toplam ? OPEN_SALE : PAYMENT;
            return null;
        }

        public string VoidPayment(int paymentSequenceNo)
        {
            Bagli();
            if (durum != PAYMENT) return R(3);
            if (paymentSequenceNo < 0 || paymentSequenceNo >= odemeler.Count) return R(54);
            odemeler.RemoveAt(paymentSequenceNo);
            durum = odemeler.Count > 0 ? PAYMENT : SUBTOTAL;
            return R(0);
        }

        public string CloseReceipt(bool slipCopy)
        {
            Bagli();
            if (durum != OPEN_SALE) return R(3);
            fisNo++; durum = IDLE;
            return R(0, fisNo.ToString());
        }

        public string VoidReceipt()
        {
            Bagli();
            if (durum != SELLING && durum != SUBTOTAL) return R(3);
            fisNo++; durum = IDLE;
            return R(0, fisNo.ToString());
        }

        /// <summary>Son belge no, Z no (Z'den sonra sorulursa alınan, değilse açık olan), sayaçlar.</summary>
        public string GetLastDocumentInfo(bool lastZ)
        {
            Bagli();
            return R(0, fisNo.ToString(), (lastZ ? zNo - 1 : zNo).ToString(), "1", "1", DateTime.Now.ToString("dd-MM-yyyy"), DateTime.Now.ToString("HH:mm"));
        }

        public string PrintXReport(int copy)
        {
            Bagli();
            if (durum != IDLE) return R(3);
            if (copy != 2) return R(5);
            fisNo++;
            return R(0, fisNo.ToString(), zNo.ToString());
        }

        public string PrintZReport()
        {
            Bagli();
            if (durum != IDLE) return R(3);
            fisNo++;
            int alinan = zNo++;
            return R(0, fisNo.ToString(), alinan.ToString());
        }

        public string StartNFReceipt()
        {
            Bagli();
            if (durum != IDLE) return R(3);
            durum = INFO;
            return R(0);
        }

        public string WriteNFLine(string[] lines)
        {
            Bagli();
            if (durum != INFO) return R(3);
            if (lines == null || lines.Length > 10 || lines.Any(s => s == null || s.Length > 48)) return R(111);
            return R(0);
        }

        public string CloseNFReceipt()
        {
            Bagli();
            if (durum != INFO) return R(3);
            durum = IDLE; fisNo++;
            return R(0);
        }
    }
}
