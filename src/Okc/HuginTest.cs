/*
 * Runs a self-contained check of the HUGIN cash-register layer against the in-process fake and
 * returns how many checks ran and which ones failed. Each scenario calls the local surec to build
 * a fresh HuginOkc over a new HuginSahte. The fake's static fault queue, cent deviation, decimal
 * separator and call log (Akis) are shared by every instance, so they are reset between scenarios.
 * Call order is asserted by joining the logged call names with '>' through Akildaki.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaLin.Okc;

/// <summary>
/// HUGIN yazar kasa katmanının tek süreçlik sınaması. Sahte <see cref="HuginSahte"/> ile
/// registry, COM ve gerçek cihaz gerekmeden çalışır; reddedilen girdinin cihaza gitmediği
/// ve toplama sızmadığı da denetlenir.
/// </summary>
public static class HuginTest
{
    /// <summary>
    /// Returns the number of checks run, plus the failing check names in the order they failed.
    /// </summary>
    public static (int Toplam, List<string> Hatalar) Calistir()
    {
        // Every call to watek counts one check; only failing checks add their name, so the name
        // list is a subset of the count.
        var test = 0;
        var hatalar = new List<string>();
        void watek(bool kosul, string ad)
        {
            test++;
            if (!kosul) hatalar.Add(ad);
        }
        // Eight departments numbered 1–8 with VAT 1, 20, 10, 20, 10, 0, 0, 20 and names D1–D8; for
        // example, department 3 carries VAT 10.
        List<Dept> depts = new decimal[] {1, 20, 10, 20, 10, 0, 0, 20}
            .Select((v, i) => new Dept { No = i + 1, Vat = v, Name = $"D{i + 1}" }).ToList();

        // Clears the shared fault queue and cent deviation first, so a fault queued by an earlier
        // scenario cannot fire here. After a checked Connect it empties Akis under its lock, so
        // later sequence checks see only calls made after connecting.
        HuginOkc surec(out HuginSahte sahte, IEnumerable<Dept>? surucuDept = null)
        {
            HuginSahte.Arizalar.Clear();
            HuginSahte.SapmaKurus = 0;
            sahte = new HuginSahte(depts, false);
            // The three bank slots line up with the Pay index argument: slot 0 has a BKM code,
            // slot 1 has none, and slot 2 is flagged as a ticket card.
            var x = new HuginOkc(sahte, new HuginAyar { Ip = "10.0.0.5", Sicil = "FP00000001",
                    KasiyerNo = 1, KasiyerSifre = "1234" }, surucuDept ?? depts)
            { BankBkm = ["46", "", ""], BankTicket = [false, false, true] };
            var bs = x.Connect();
            watek(bs.Ok, "bağlantı: " + bs.Message);
            lock (HuginSahte.Akis)
                HuginSahte.Akis.Clear();
            return x;
        }
        // Clamping the department to 1–8 lets out-of-range departments such as 9 still build an
        // Entry; department 9 borrows department 8's VAT of 20 instead of throwing on the list
        // index.
        Entry Sat(string ad, decimal mik, decimal fiy, int dept = 2, string birim = "ADET") =>
            new() { Name = ad, Qty = mik, Price = fiy, Dept = dept, Vat = depts[Math.Clamp(dept, 1, 8) - 1].Vat, Unit = birim };
        // A discount is a negative amount; ara selects a subtotal discount rather than an item
        // discount.
        Entry Ind(decimal tut, bool ara) => new() { K = "A", Amt = -tut, Sub = ara };

        // —— 1–2. iki ondalık ayracı geçişi: yuvarlama ve her iki bankanın töreni —————————————
        var rcpTam = new Receipt();
        // The same two receipts run once with ',' and once with '.' as the fake's decimal
        // separator, so totals must not depend on the separator.
        foreach (var ayrac in new[] { ',', '.' })
        {
            HuginSahte.Ondalik = ayrac;
            var x = surec(out _);
            watek(x.OpenReceipt("FIS", rcpTam).Ok, "fiş açılır");
            watek(x.SellItem(Sat("EKMEK", 2, 20)).Ok
                && x.SellItem(Sat("DOMATES", 1.235m, 4.99m, 3, "KG")).Ok, "iki kalem satılır");
            watek(x.Subtotal().Ok, "ara toplam tutar");
            watek(x.Pay(OkcPayType.Nakit, 200, -1).Ok, "nakit (para üstülü) ödeme");
            OkcResult sapitmazken = x.CloseReceipt();
            watek(sapitmazken.Ok && sapitmazken.FisNo.Length > 0,
                "belge kapanır ve fiş no döner");
            // Worked total: 2 × 20 = 40.00, plus 1.235 × 4.99 = 6.16265, rounded to 6.16. Other
            // rounding of the two lines would miss 46.16 by a cent.
            watek(SimulatorOkc.SonKapanis.Item1 == 46.16m && SimulatorOkc.SonKapanis.Item2 == 200,
                $"cihaz toplamı 46,16 olmalı (ayraç {ayrac}): {SimulatorOkc.SonKapanis.Item1}");
            // The whole command sequence must match exactly, so any extra or reordered device call
            // fails this check.
            watek(HuginTest.Akildaki() == "PrintDocumentHeader>PrintDepartment>PrintDepartment>"
                + "PrintSubtotal>PrintPayment>CloseReceipt>GetLastDocumentInfo",
                "komut sırası döküman akışına uyar: " + HuginTest.Akildaki());
            watek(sapitmazken.FisZ != 0, "Z no okunur");

            // aynı belge indirimli: üründe 30 br. ve ara toplamda 6,50
            x = surec(out _);
            x.OpenReceipt("FIS", rcpTam);
            watek(x.SellItem(Sat("PEYNIR", 1, 300, dept: 3)).Ok
                  && x.Adjust(Ind(30, false)).Ok, "ürün indirimi");
            watek(x.SellItem(Sat("SUT", 3, 35.50m, dept: 1)).Ok, "indirimden sonra satış");
            watek(x.Adjust(Ind(6.50m, true)).Ok, "ara toplam indirimi");
            watek(x.Subtotal().Ok, "indirimli ara toplam tutar");
            // BKM'li kart tuşu banka POS'una gider
            watek(x.Pay(OkcPayType.KrediKarti, 100, 0, "ZIRAAT").Ok,
                "BKM'li kart tuşu banka POS'una gider");
            watek(HuginTest.Akildaki().Contains("GetEFTAuthorisation"),
                "BKM'li kartta GetEFTAuthorisation çağrılır");
            watek(x.Pay(OkcPayType.KrediKarti, 50, 1, "KREDI 2").Ok
                  && x.Pay(OkcPayType.KrediKarti, 20, 2, "YEMEK").Ok,
                "BKM'siz kart ve yemek kartı");
            watek(x.Pay(OkcPayType.Nakit, 200, -1).Ok && x.CloseReceipt().Ok, "kalan nakit ve kapanış");
            // Worked total: 300 − 30 = 270, plus 3 × 35.50 = 106.50 gives 376.50, less 6.50 gives
            // 370.00. Card payments of 100 + 50 + 20 leave 200 for cash.
            watek(SimulatorOkc.SonKapanis.Item1 == 370m,
                "indirimli toplam 370,00 olmalı: " + SimulatorOkc.SonKapanis.Item1);
        }
        // The loop ends on '.', so the separator is set back to ',' for every later scenario.
        HuginSahte.Ondalik = ',';

        // —— 3. ürün adı kabuk kuralları: 20 kar. üstü, | ve satır sonu olmasın ————
        watek(HuginOkc.UrunAdi("ÇOK UZUN ÜRÜN ADI BURADA DEVAM EDİYOR").Length <= 20,
            "ürün adı 20 karaktere kısalır");
        watek(!HuginOkc.UrunAdi("A|B\r\nC").Contains('|') && !HuginOkc.UrunAdi("A|B\r\nC").Contains('\n'),
            "ürün adında | ve satır sonu kalmaz");
        var s = surec(out _);
        s.OpenReceipt("FIS", rcpTam);
        watek(s.SellItem(Sat("ÇOK UZUN ÜRÜN ADI | BURADA DEVAM EDİYOR ŞĞÜİÖÇ", 1, 10)).Ok,
            "uzun ve özel karakterli ad cihazca kabul edilir");

        // —— 4–6. geçersiz girdi, belge sınırları ve iptal ———
        int girisAdedi;
        // Snapshots the log length; comparing it after the invalid inputs proves they were refused
        // before any device call.
        lock (HuginSahte.Akis) girisAdedi = HuginSahte.Akis.Count;
        watek(!s.SellItem(Sat("X", 1, 10, dept: 9)).Ok, "departman 9 reddedilir");
        // Rejected quantities: zero, four decimals (1.2345) and 1000.
        watek(!s.SellItem(Sat("X", 0, 10)).Ok
              && !s.SellItem(Sat("X", 1.2345m, 10)).Ok
              && !s.SellItem(Sat("X", 1000, 10)).Ok, "geçersiz miktar reddedilir");
        // Rejected prices: zero, and three decimals (1.005).
        watek(!s.SellItem(Sat("X", 1, 0)).Ok
              && !s.SellItem(Sat("X", 1, 1.005m)).Ok, "geçersiz fiyat reddedilir");
        watek(!s.SellItem(Sat("  ", 1, 5)).Ok, "boş ad reddedilir");
        watek(!s.Adjust(new Entry { K = "A", Amt = 5 }).Ok, "arttırım reddedilir");
        // The only item on this receipt is the 1 × 10 sale, so a discount of 10 equals its full
        // amount.
        watek(!s.Adjust(Ind(10, false)).Ok, "ürün tutarı kadar indirim reddedilir");
        lock (HuginSahte.Akis) watek(girisAdedi == HuginSahte.Akis.Count,
            "reddedilen girdiler cihaza hiç gönderilmez");
        // Only 10.00 is due, so 10.01 exceeds the remainder by one kuruş.
        watek(!s.Pay(OkcPayType.KrediKarti, 10.01m, 1).Ok, "kalan tutarı aşan kart ödemesi reddedilir");
        watek(!s.Pay(OkcPayType.Nakit, 0).Ok, "sıfır ödeme reddedilir");
        watek(!s.CloseReceipt().Ok, "ödenmemiş belge kapatılamaz");
        // AcikIptal counts cancellations on the simulator; a successful cancel must raise it by
        // exactly one.
        int iptalOnce = SimulatorOkc.AcikIptal;
        watek(s.CancelReceipt().Ok && SimulatorOkc.AcikIptal == iptalOnce + 1, "belge iptal edilir");
        // Cancelling with no open document must still report success.
        watek(s.CancelReceipt().Ok, "açık belge yokken iptal sorun çıkarmaz");
        watek(!s.SellItem(Sat("X", 1, 1)).Ok && !s.Subtotal().Ok && !s.Pay(OkcPayType.Nakit, 1).Ok,
            "belge kapalıyken satış / ödeme reddedilir");

        // parçalı ödemeli belge iptalinde ödemeler sondan başa geri alınır
        var o = surec(out _);
        o.OpenReceipt("FIS", rcpTam);
        o.SellItem(Sat("A", 1, 100));
        o.Subtotal();
        o.Pay(OkcPayType.Nakit, 40);
        o.Pay(OkcPayType.KrediKarti, 10, 1);            // cihaz toplamı 100, ödenen 50, kalan 50
        int iptalOnce3 = SimulatorOkc.AcikIptal;
        watek(o.CancelReceipt().Ok && SimulatorOkc.AcikIptal == iptalOnce3 + 1,
            "parçalı ödemeli belge iptal edilir");
        // The log must end with the receipt void, then both payments voided in reverse, then the
        // receipt void again.
        watek(HuginTest.Akildaki().EndsWith("VoidReceipt>VoidPayment>VoidPayment>VoidReceipt"),
            "önce ödemeler sondan başa geri alınır: " + HuginTest.Akildaki());

        // kâğıt hatası ClearError ile onaylanır; toplam çift yazılmaz
        var ras = surec(out _);
        ras.OpenReceipt("FIS", rcpTam);
        // Queues a fault code for the next PrintDepartment; this sale is expected to fail with a
        // message mentioning paper.
        HuginSahte.Arizalar.Enqueue(("PrintDepartment", 8));
        var kagitBS = ras.SellItem(Sat("A", 1, 10));
        watek(!kagitBS.Ok && kagitBS.Message.Contains("kâğıt", StringComparison.OrdinalIgnoreCase),
            "kâğıt yok hatası bildirilir: " + kagitBS.Message);
        watek(ras.SellItem(Sat("A", 1, 10)).Ok && HuginTest.Akildaki().Contains("ClearError"),
            "rulo sonrası onay verilip satış sürer");
        ras.Subtotal();
        ras.Pay(OkcPayType.Nakit, 10);
        // A total of 10 rather than 20 shows the failed first attempt left nothing on the device.
        watek(ras.CloseReceipt().Ok && SimulatorOkc.SonKapanis.Item1 == 10,
            "kâğıt hatasından sonra toplam çift yazılmaz: " + SimulatorOkc.SonKapanis.Item1);

        // 1 kuruşluk cihaz farkı bildirilir
        var fp = surec(out _);
        fp.OpenReceipt("FIS", rcpTam);
        // Skews the fake's reported total by one kuruş, so the 3 × 3.33 = 9.99 line no longer
        // matches and the sale must be refused.
        HuginSahte.SapmaKurus = 1;
        var sapma = fp.SellItem(Sat("A", 3, 3.33m));
        watek(!sapma.Ok && sapma.Message.Contains("tutmuyor"), "1 kuruşluk cihaz farkı yakalanır: " + sapma.Message);
        watek(fp.CancelReceipt().Ok, "farklı çıkan belge iptal edilir");

        // bağlantı koparsa satış başarısız sayılır, bağlantı durumu güncellenir
        var ko = surec(out _);
        ko.OpenReceipt("FIS", rcpTam);
        // This fault code is expected to drop the connection, so IsConnected must turn false.
        HuginSahte.Arizalar.Enqueue(("PrintDepartment", -99));
        watek(!ko.SellItem(Sat("A", 1, 10)).Ok && !ko.IsConnected,
            "bağlantı kopunca satış başarısız ve bağlantı «yok» olur");

        // —— 7. sayısal üst sınırlar (belge kabuğu) ——————————————————————————————————— 
        var t = surec(out _);
        t.OpenReceipt("FIS", rcpTam);
        bool hepsi = true;
        // 128 lines of 1.00 are accepted and the 129th is refused.
        for (int i = 0; i < 128; i++) hepsi &= t.SellItem(Sat("K" + i, 1, 1)).Ok;
        watek(hepsi && !t.SellItem(Sat("K129", 1, 1)).Ok, "128 kalem kabul, 129. reddedilir");
        t.Subtotal();
        bool odHepsi = true;
        for (int i = 0; i < 10; i++) odHepsi &= t.Pay(OkcPayType.Nakit, 1).Ok;
        // Ten payments of 1 leave 118 still due, so the 11th is refused for the payment count, not
        // the amount.
        watek(odHepsi && !t.Pay(OkcPayType.Nakit, 1).Ok, "10 ödeme kabul, 11. reddedilir");
        watek(t.CancelReceipt().Ok, "sınır testinin belgesi iptal edilir");

        // —— 9. beklenen VKN geçidi: 10 haneli olana kadar belge AÇILMAZ, cihaz hiç dokunulmaz —————
        var fa = surec(out _);
        fa.InvoiceType = "3";
        fa.PendingInvoiceNo = "PEA2026000000001";
        // A three-digit tax number must fail before any device call, which the empty log confirms.
        watek(!fa.OpenReceipt("FATURA", new Receipt { CustTaxNo = "123" }).Ok && HuginTest.Akildaki().Length == 0,
            "geçersiz vergi no ile fatura açılmaz, cihaza gitmez");
        watek(fa.OpenReceipt("FATURA", new Receipt { CustTaxNo = "1234567890" }).Ok,
            "10 haneli vergi no ile fatura açılır");
        fa.SellItem(Sat("A", 1, 15000));
        fa.Subtotal();
        fa.Pay(OkcPayType.Nakit, 15000);
        watek(fa.CloseReceipt().Ok && SimulatorOkc.SonKapanis.Item1 == 15000, "fatura kapanır");
        watek(fa.OpenReceipt("FIS", rcpTam).Ok, "kapanıştan sonra yeni belge açılır");
        fa.CancelReceipt();

        // —— 10. ayrı raporlar (134: 24 saat doldu, Z onayla alınır) ———
        var r = surec(out _);
        watek(r.XReport().Ok && r.OpenDrawer().Ok, "X raporu ve çekmece");
        var zb = r.ZReport();
        watek(zb.Ok && zb.ZNo.Length > 0, "Z raporu ve Z no");
        // Code 134 on the next Z report is expected to be handled by sending ClearError and still
        // succeeding.
        HuginSahte.Arizalar.Enqueue(("PrintZReport", 134));
        watek(r.ZReport().Ok && HuginTest.Akildaki().Contains("ClearError"),
            "24 saat dolunca Z onay komutuyla alınır");
        // The info text includes a 100-character line that is expected to be split rather than
        // rejected.
        watek(r.PrintInfo("TAHSİLAT MAKBUZU\n" + new string('X', 100) + "\n\nSON").Ok,
            "bilgi fişi (uzun satır bölünür)");
        r.OpenReceipt("FIS", rcpTam);
        watek(!r.XReport().Ok, "açık belge varken rapor reddedilir");
        r.CancelReceipt();

        // —— 11. departman KDV'si defterden farklıysa uyarı ————————————
        var kd = depts.Select(d => new Dept { No = d.No, Vat = d.No == 3 ? 20 : d.Vat, Name = d.Name }).ToList();
        var xk = surec(out _, kd);
        watek(xk.Uyarilar.Any(u => u.Contains("3. departman")), "departman KDV farkı uyarı olarak bildirilir");

        // —— 12–13. cevap çözme ve kurulum denetimi ——————————————————
        static decimal? P(string c) => HuginCevap.Coz("0|1|" + c).Para(0);
        var nr = surec(out _);
        watek(nr.Uyarilar.Count == 0, "KDV'ler aynıyken uyarı yok: " + string.Join(";", nr.Uyarilar));

        // This scenario builds its instances directly instead of through surec, so the fault queue
        // is cleared by hand.
        HuginSahte.Arizalar.Clear();

        // cihazın kurulu departman sayısı sürücünün kaydettiği 8'den az olabilir
        var x3 = new HuginSahte(depts.Take(3), false);
        var h3 = new HuginOkc(x3, new HuginAyar { Ip = "10.0.0.5", Sicil = "FP00000001",
            KasiyerNo = 1, KasiyerSifre = "1234" }, depts.Take(3));
        watek(h3.Connect().Ok && h3.OpenReceipt("FIS", rcpTam).Ok, "az departmanlı cihaza bağlanılır");
        var m = h3.SellItem(Sat("POSET", 1, 1, dept: 8));
        watek(!m.Ok && m.Message.Contains("departman", StringComparison.OrdinalIgnoreCase),
            "cihazda olmayan departman anlaşılır hatayla reddedilir: " + m.Message);
        watek(h3.SellItem(Sat("EKMEK", 1, 20, dept: 1)).Ok, "reddedilen satırdan sonra satış sürer");
        h3.Subtotal();
        h3.Pay(OkcPayType.Nakit, 20);
        // A total of 20 shows the refused department-8 line never reached the receipt.
        watek(h3.CloseReceipt().Ok && SimulatorOkc.SonKapanis.Item1 == 20,
            "reddedilen satır toplama girmez: " + SimulatorOkc.SonKapanis.Item1);

        // Both grouping styles must parse to the same value: "1.234,56" and "1,234.56" both give
        // 1234.56.
        watek(P("12,50") == 12.50m && P("12.50") == 12.50m && P("1.234,56") == 1234.56m
              && P("1,234.56") == 1234.56m && P("7") == 7, "tutar biçimleri okunur");
        watek(P("NULL") is null && P("") is null && P("abc") is null, "okunamayan tutar null döner");
        var bozuk = HuginCevap.Coz("çöp");
        // An unparseable reply reports Hata −1.
        watek(!bozuk.Ok && bozuk.Hata == -1, "bozuk cevap hata sayılır");
        var lim = HuginCevap.Coz("51|2");
        watek(!lim.Ok && lim.Durum == 2 && lim.Mesaj.Contains("limit", StringComparison.OrdinalIgnoreCase),
            "hata kodu Türkçe açıklanır");

        // The check passes when no library files are missing, or when connecting fails with a
        // message that names the required DLL.
        using (var gercek = new HuginGercek())
        {
            var (okB, msgB) = gercek.Baglan(new HuginAyar { Ip = "10.0.0.5", Sicil = "X" });
            watek(HuginGercek.EksikDosyalar().Count == 0 || (!okB && msgB.Contains("Hugin.POS.CompactPrinter.FP300.dll"))
                , "kütüphane yoksa hangi dosyanın nereye konacağı söylenir");
        }

        // geri alınmasa bile temiz durak
        HuginSahte.Arizalar.Clear();
        // Leaves the shared static state of the fake at its defaults for any later caller.
        HuginSahte.SapmaKurus = 0;
        return (test, hatalar);
    }

    /// <summary>
    /// Takes the same lock that surec and the count checks use on Akis, and joins the logged call
    /// names with '&gt;'.
    /// </summary>
    internal static string Akildaki() { lock (HuginSahte.Akis) return string.Join(">", HuginSahte.Akis); }
}
