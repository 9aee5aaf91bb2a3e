/*
 * Runs business-rule scenarios for the token driver against the simulated device and returns how
 * many checks ran and the names of the failed ones. Each scenario connects a fresh TokenOkc,
 * drives receipts through it, then inspects the static counters, last basket JSON and last closing
 * tuple that the simulator exposes. Because that state is shared, several checks compare values
 * captured just before an action, and fault tokens are queued immediately before the sale they
 * target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace OblaLin.Okc;

/// Token sürücüsünün iş kuralları IntegrationHub.dll olmadan, sahte cihazla sınanır.
public static class TokenTest
{
    public static (int n, List<string> h) Calistir()
    {
        var n = 0;
        var h = new List<string>();
        // VAT rates per section 1 to 8; section 3 is 10%, which gives the taxPercent of 1000
        // checked for the weighed item.
        var depts = new[] { 1m, 20, 10, 20, 10, 0, 0, 20 }.Select((v, i) => new Dept { No = i + 1, Vat = v, Name = "D" + (i + 1) }).ToList();
        // A discount is an entry with a negative amount; the flag marks it as a subtotal discount
        // rather than an item discount.
        Entry Ind(decimal tut, bool ara) => new() { K = "A", Amt = -tut, Sub = ara };
        var rc = new Receipt();

        void Ok(bool kosul, string ad) { n++; if (!kosul) h.Add(ad); }
        TokenOkc Baglan(IEnumerable<Dept> cihaz = null, IEnumerable<Dept> prog = null)
        {
            // Empties the fault queue so that a token left by an earlier scenario is not used by
            // the new connection.
            TokenSahte.Arizalar.Clear();
            var o = new TokenOkc(new TokenSahte(cihaz ?? depts), "OBLALIN", prog ?? depts)
            { BankBkm = ["67", "", ""], BankTicket = [false, false, true], BeklemeMs = 4000 };
            var x = o.Connect();
            n++;
            if (!x.Ok) h.Add("bağlantı: " + x.Message);
            return o;
        }
        static Entry Urun(string ad, decimal mik, decimal fiy, int dept = 2, string birim = "ADET") => new() { Name = ad, Qty = mik, Price = fiy, Dept = dept, Unit = birim, Code = "869" };
        // A 10 lira card sale used by the fault scenarios, so the only variable is the queued
        // fault.
        OkcResult Satis(TokenOkc o)
        {
            o.OpenReceipt("FIS", rc); o.SellItem(Urun("A", 1, 10)); o.Pay(OkcPayType.KrediKarti, 10, 1, "");
            return o.CloseReceipt();
        }

        // nakit satış
        var fis = Baglan();
        var once = TokenSahte.Gonderilen;
        Ok(fis.OpenReceipt("FIS", rc).Ok && fis.SellItem(Urun("EKMEK", 2, 20)).Ok && fis.SellItem(Urun("DOMATES", 1.235m, 49.90m, 3, "KG")).Ok && fis.Subtotal().Ok, "satış satırları toplanır");
        Ok(TokenSahte.Gonderilen == once, "belge kapatılmadan yazarkasaya hiçbir şey gitmez");
        Ok(fis.Pay(OkcPayType.Nakit, 200, -1, "").Ok, "nakit (para üstülü) ödeme");
        var kapanis = fis.CloseReceipt();
        Ok(kapanis.Ok && kapanis.FisNo.Length > 0 && kapanis.FisZ != 0, "belge kapanır, fiş no ve Z no döner: " + kapanis.Message);
        Ok(TokenSahte.Gonderilen == once + 1, "sepet bir kez gönderilir");
        // Amounts trace as 2 × 20 = 40.00 plus 1.235 × 49.90 = 61.6265, rounded to 61.63, giving
        // 101.63.
        Ok(SimulatorOkc.SonKapanis.Item1 == 101.63m && SimulatorOkc.SonKapanis.Item2 == 200, "cihaz toplamı 101,63; alınan 200: " + SimulatorOkc.SonKapanis);
        using (var d = JsonDocument.Parse(TokenSahte.SonSepet))
            Ok(d.RootElement.GetProperty("paymentItems")[0].GetProperty("amount").GetInt64() == 10163, "nakitte yazarkasaya belge tutarı kadar ödeme gider (para üstü programda)");
        using (var d = JsonDocument.Parse(TokenSahte.SonSepet))
        {
            var r = d.RootElement;
            var it = r.GetProperty("items")[1];
            Ok(it.GetProperty("price").GetInt64() == 4990 && it.GetProperty("quantity").GetInt64() == 1235 && it.GetProperty("sectionNo").GetInt32() == 3
                && it.GetProperty("taxPercent").GetInt32() == 1000 && it.GetProperty("unit").GetString() == "Kg", "tartılı ürün: fiyat kuruş, miktar ×1000, kısım ve vergi dilimi cihazdan");
            Ok(r.GetProperty("documentType").GetInt32() == 0 && !r.TryGetProperty("customerInfo", out _), "fişte belge tipi 0 ve müşteri bilgisi yok");
        }

        // indirimler ve parçalı ödeme
        var ikinci = Baglan();
        ikinci.OpenReceipt("FIS", rc);
        // 300 − 30 = 270, plus 3 × 35.50 = 106.50, gives 376.50; the 6.50 subtotal discount brings
        // it to 370.00.
        Ok(ikinci.SellItem(Urun("PEYNIR", 1, 300, 3)).Ok && ikinci.Adjust(Ind(30, false)).Ok && ikinci.SellItem(Urun("SUT", 3, 35.50m, 1)).Ok && ikinci.Adjust(Ind(6.50m, true)).Ok, "ürün ve ara toplam indirimi");
        // Cards take 100 + 50 + 20 = 170, so only the remaining 200 of the 500 cash goes in the
        // basket, as 20000 kuruş.
        Ok(ikinci.Pay(OkcPayType.KrediKarti, 100, 0, "YKB").Ok && ikinci.Pay(OkcPayType.KrediKarti, 50, 1, "").Ok && ikinci.Pay(OkcPayType.KrediKarti, 20, 2, "").Ok && ikinci.Pay(OkcPayType.Nakit, 500, -1, "").Ok, "dört parçalı ödeme");
        Ok(ikinci.CloseReceipt().Ok && SimulatorOkc.SonKapanis.Item1 == 370, "indirimli toplam 370,00: " + SimulatorOkc.SonKapanis.Item1);
        using (var d = JsonDocument.Parse(TokenSahte.SonSepet))
        {
            var r = d.RootElement;
            var p = r.GetProperty("paymentItems");
            Ok(p[0].GetProperty("type").GetInt32() == 3 && p[0].GetProperty("operatorId").GetInt32() == 67 && !p[1].TryGetProperty("operatorId", out _), "BKM'li kart tuşu banka uygulamasına yönlenir, BKM'siz yönlenmez");
            Ok(p[2].GetProperty("type").GetInt32() == 7 && p[3].GetProperty("type").GetInt32() == 1 && p[3].GetProperty("amount").GetInt64() == 20000, "yemek kartı tipi 7; nakit kalan tutar kadar gider");
            Ok(r.GetProperty("items")[0].GetProperty("adjust").GetProperty("totalValue").GetInt64() == 3000 && r.GetProperty("adjust").GetProperty("value").GetInt64() == 650, "indirim alanları döküman biçiminde");
        }

        // reddedilen satırlar ve iptal
        var s = Baglan(depts.Take(3));
        var t = TokenSahte.Gonderilen;
        s.OpenReceipt("FIS", rc);
        var w = s.SellItem(Urun("POSET", 1, 1, 8));
        Ok(!w.Ok && w.Message.Contains("kısım"), "cihazda olmayan kısım reddedilir: " + w.Message);
        // A quantity with four decimals cannot become a whole number after ×1000, so it is
        // expected to be refused along with zero quantity, zero price and a blank name.
        Ok(!s.SellItem(Urun("X", 0, 1)).Ok && !s.SellItem(Urun("X", 1.2345m, 1)).Ok && !s.SellItem(Urun("X", 1, 0)).Ok && !s.SellItem(Urun(" ", 1, 1)).Ok, "geçersiz miktar / fiyat / ad reddedilir");
        // A 10 discount on a 10 item equals the line amount, and a positive adjustment is a
        // surcharge; the test expects both to be refused.
        Ok(s.SellItem(Urun("A", 1, 10, 1)).Ok && !s.Adjust(Ind(10, false)).Ok && !s.Adjust(new Entry { K = "A", Amt = 1 }).Ok, "ürün tutarı kadar indirim ve arttırım reddedilir");
        Ok(!s.Pay(OkcPayType.KrediKarti, 10.01m, 1, "").Ok && !s.Pay(OkcPayType.Nakit, 0, -1, "").Ok && !s.CloseReceipt().Ok, "fazla kart ödemesi, sıfır ödeme ve ödenmemiş kapanış reddedilir");
        var iptal = SimulatorOkc.AcikIptal;
        s.Pay(OkcPayType.Nakit, 4, -1, "");
        // AcikIptal grows through the YerelIptal handler that the simulator's constructor
        // registers, and the unchanged sent count shows that nothing reached the device.
        Ok(s.CancelReceipt().Ok && SimulatorOkc.AcikIptal == iptal + 1 && TokenSahte.Gonderilen == t, "kısmi ödemeli belge programda iptal edilir, yazarkasaya gitmez");
        Ok(!s.SellItem(Urun("A", 1, 1, 1)).Ok && !s.CloseReceipt().Ok && s.CancelReceipt().Ok, "belge kapalıyken satış / kapanış reddedilir");

        // cihaz arızaları
        var red = Baglan();
        TokenSahte.Arizalar.Enqueue("RED:KART REDDEDILDI");
        var y = Satis(red);
        Ok(!y.Ok && y.Message.Contains("KART REDDEDILDI"), "yazarkasanın ret mesajı kasiyere iletilir: " + y.Message);
        var z = SimulatorOkc.SonKapanis.Item3;
        // The queue is empty again, so resending the same receipt is accepted and receives a new
        // receipt number.
        Ok(red.CloseReceipt().Ok && SimulatorOkc.SonKapanis.Item3 != z, "ret sonrası aynı belge yeniden gönderilebilir");

        var ip = Baglan();
        TokenSahte.Arizalar.Enqueue("IPTAL");
        y = Satis(ip);
        Ok(!y.Ok && y.Message.Contains("iptal"), "yazarkasada iptal edilen belge bildirilir");

        var ekran = Baglan();
        TokenSahte.Arizalar.Enqueue("EKRAN");
        y = Satis(ekran);
        Ok(!y.Ok && y.Message.Contains("satış ekranında"), "satış ekranı kapalıysa söylenir");

        var gidemedi = Baglan();
        TokenSahte.Arizalar.Enqueue("GONDERILEMEDI");
        y = Satis(gidemedi);
        Ok(!y.Ok && y.Message.Contains("gönderilemedi"), "gönderilemeyen sepet bildirilir");

        var suskun = Baglan();
        suskun.BeklemeMs = 300;
        TokenSahte.Arizalar.Enqueue("SUSKUN");
        y = Satis(suskun);
        Ok(!y.Ok && y.Message.Contains("CİHAZDAN kontrol"), "cevap gelmezse belge kapanmış sayılmaz ve cihazdan kontrol istenir");

        var baska = Baglan();
        TokenSahte.Arizalar.Enqueue("BASKA");
        z = SimulatorOkc.SonKapanis.Item3;
        y = Satis(baska);
        // Passes only if the driver ignores the earlier reply for another basket and reports the
        // number from its own reply.
        Ok(y.Ok && y.FisNo == SimulatorOkc.SonKapanis.Item3.ToString() && SimulatorOkc.SonKapanis.Item3 != z, "başka sepetin cevabı yok sayılır, kendi cevabı beklenir");

        // fatura bilgi fişleri
        var ft = Baglan();
        // Invoice type 3 is expected to produce document type 9007, and type 2 further down
        // produces 9006.
        ft.InvoiceType = "3";
        ft.PendingInvoiceNo = "PEA2026000000001";
        var ftOnce = TokenSahte.Gonderilen;
        // A two-character tax number must fail at opening, before anything is sent.
        Ok(!ft.OpenReceipt("FATURA", new Receipt { CustTaxNo = "12" }).Ok && TokenSahte.Gonderilen == ftOnce, "geçersiz vergi no ile fatura açılmaz");
        ft.OpenReceipt("FATURA", new Receipt { CustTaxNo = "12345678901" });
        ft.SellItem(Urun("A", 1, 15000));
        ft.Pay(OkcPayType.Nakit, 15000, -1, "");
        Ok(ft.CloseReceipt().Ok, "e-Arşiv bilgi fişi kapanır");
        using (var d = JsonDocument.Parse(TokenSahte.SonSepet))
        {
            var r = d.RootElement;
            Ok(r.GetProperty("documentType").GetInt32() == 9007 && r.GetProperty("customerInfo").GetProperty("taxID").GetString() == "12345678901"
                && r.GetProperty("infoReceiptInfo").GetProperty("serialNo").GetString() == "PEA2026000000001", "e-Arşiv: belge tipi 9007, vergi no ve fatura no gider");
        }
        ft.InvoiceType = "2";
        ft.OpenReceipt("FATURA", new Receipt { CustTaxNo = "1234567890" });
        ft.SellItem(Urun("A", 1, 5));
        ft.Pay(OkcPayType.Nakit, 5, -1, "");
        ft.CloseReceipt();
        using (var d = JsonDocument.Parse(TokenSahte.SonSepet))
            Ok(d.RootElement.GetProperty("documentType").GetInt32() == 9006, "e-Fatura: belge tipi 9006");

        // kısım KDV farkı
        var farkli = depts.Select(x => new Dept { No = x.No, Vat = x.No == 3 ? 20 : x.Vat }).ToList();
        // The program's section 3 rate of 20% differs from the device's 10%, which should produce
        // a warning; matching lists must produce none.
        Ok(Baglan(depts, farkli).Uyarilar.Any(u => u.Contains("3. kısım")) && Baglan().Uyarilar.Count == 0, "kısım KDV farkı uyarı olarak bildirilir");

        // raporlar ve ürün adı
        var rapor = Baglan();
        Ok(!rapor.ZReport().Ok && !rapor.XReport().Ok && rapor.ZReport().Message.Contains("cihazın kendi menüsünden") && rapor.ZReport().Message.Contains("ÖKC'siz"), "raporlar cihazdan alınır, sürücü «yaptım» demez");
        Ok(TokenOkc.UrunAdi("A\r\nB\tC").IndexOfAny(new[] { '\r', '\n', '\t' }) < 0 && TokenOkc.UrunAdi(new string('X', 90)).Length <= 40, "ürün adı temizlenir ve kısaltılır");

        using (var gercek = new TokenGercek())
        {
            var bag = gercek.Baglan("X");
            // Passes either when the library file exists or when connecting fails with a message
            // that names the missing library.
            Ok(System.IO.File.Exists(TokenGercek.Dosya) || !bag.Item1 && bag.Item2.Contains("IntegrationHub.dll"), "kütüphane yoksa nereye konacağı söylenir");
        }
        // Leaves the shared fault queue empty for any later user of the simulator.
        TokenSahte.Arizalar.Clear();
        return (n, h);
    }
}
