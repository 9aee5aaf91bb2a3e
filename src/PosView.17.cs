using System.Text;

namespace OblaLin;

public partial class PosView
{
    /// <summary>
    /// Runs boundary-case sales through the fiscal-device simulator and records each mismatch via
    /// d.H; the report line counts only errors added during this run.
    /// </summary>
    void SimSinir(SimDurum d, StringBuilder rapor)
    {
        // Adet and Faturali are quantities passed to AddProduct, not document-type codes.
        const int Adet = 1, Faturali = 2;
        // ilkHata snapshots the error count so the summary reports only this routine's new errors.
        int dene = 0, ilkHata = d.Hatalar.Count;
        var notlar = new List<string>();
        // One case: reset, run the setup, pay with tip, then compare the printed receipt to the
        // last entry. bekleneni says whether the pay button is expected to respond.
        void Vaka(string ad, Action beklenen, string tip, bool bekleneni = true)
        {
            dene++; SimTemizle(); beklenen();
            string bilgi = $"{ad}{(string.IsNullOrEmpty(cur?.Note) ? "" : " — dönen: " + cur!.Note)}";
            // A non-empty Son after setup means the app raised a message; it is logged but the
            // case still goes on to payment.
            if (Son.Length > 0) d.H(0, tip, $"{bilgi} — {Son}", Baglam(Son));
            bool btn = ClickPayButton(tip);
            if (btn != bekleneni) d.H(0, tip, bekleneni
                ? $"{ad}: ödeme butonu tıklanmadı" + (btn ? " · fiş slipsiz kapanmış" : "")
                : $"{ad}: olmaması gerekirken ödeme butonu tıklandı", Baglam());
            Entry? a = cur?.Entries.LastOrDefault();
            // Nothing to check against the printout if no receipt or no line was produced.
            if (cur == null || a == null) return;
            string bicim = "en " + a.Weigh + " gram";
            // A negative Re flips the quantity sign so returns compare against a negative count;
            // only KG lines with a weight are treated as weighed.
            var (tutar, para, kapali, gonderilen, sorun) = d.YaziliFis((a.Re < 0 ? -1 : 1) * a.Count, a.Unit == "KG" && a.Weigh > 0, bicim);
            string sapt = "";
            // Checks run from most to least basic and only the first failure is kept, so a zero
            // total hides any later amount mismatch.
            if (tutar is (0 or null)) sapt = "0 TL'lik fiş"; else if (para == 0) sapt = "hiç para yazmadı";
            else if (Math.Abs((tutar ?? 0) - a.Total) > 0.02m) sapt = $"ÖKC tutarı {tutar:N2}, beklenen {a.Total:N2}";
            else if (Math.Abs((decimal)(para ?? 0) + (tutar ?? 0) - a.Total) > 0.02m) sapt = $"para {para:N2} + yazılan {tutar:N2} ≠ beklenen {a.Total:N2}";
            else if (gonderilen != null && Math.Abs((decimal)gonderilen.Tutar / 100 - a.Total) > 0.02m) sapt = $"gönderilen {gonderilen.Aciklama} ÖKC tutarı {gonderilen.Tutar / 100m:N2}"
                + (Math.Abs((decimal)gonderilen.Miktar / ((tip == "FATURA" ? 100 : 1000) *
                    (decimal)Math.Pow(10, gonderilen.OndalikMiktar)) - a.Count) <= 0.001m ? ", miktarı doğru" : "");
            else if (gonderilen != null && gonderilen.Kod.StartsWith("0A") && AY.OnOndalik < 2 && a.Amt > 0m) sapt = "fiş limiti üstü";
            // These command codes are treated as a receipt left open; this overrides any earlier
            // finding.
            if (gonderilen != null && new[] { 0x20, 0x22, 0x24, 0x25, 0x32, 0x33, 0x34 }.Contains(gonderilen.Komut)) sapt = $"ÖKC kapanmadı: gönderilen {gonderilen.Aciklama}";
            // A problem reported by the sent frame itself takes priority over every check above.
            if (gonderilen != null && gonderilen.Sorun != "") sapt = gonderilen.Sorun;
            // Closing without a slip is always reported, with the earlier finding appended.
            if (kapali) sapt = "fiş slipsiz kapandı" + (sapt.Length > 0 ? " · " + sapt : "");
            if (sapt.Length > 0) d.H(0, tip, sapt, Baglam(sapt));
        }

        // Clears sheets, prompt and keypad buffer so leftovers from earlier tests do not feed into
        // the first case.
        CloseAllSheets(); prompt = null; buf = "";
        SimTemizle();
        // Prices sit at the edges: one kuruş, 33,33 which splits unevenly, a large per-kg price,
        // and codes shaped like scale, EAN-8 and UPC-A barcodes.
        var sinir = new List<Product> {
            new Product { Code = "SNR0001", Plu = "990101", Name = "SINIR KURUŞ", Unit = "ADET", Dept = 3, Prices = new[] { 0.01m, 0.01m, 0.01m } },
            new Product { Code = "SNR0002", Plu = "990102", Name = "SINIR 33,33", Unit = "ADET", Dept = 3, Prices = new[] { 33.33m, 33.33m, 33.33m } },
            new Product { Code = "SNR0003", Plu = "990103", Name = "SINIR KG 545", Unit = "KG", Dept = 2, Prices = new[] { 545m, 545m, 545m } },
            new Product { Code = "SNR0004", Plu = "990104", Name = "SINIR KG 0,99", Unit = "KG", Dept = 1, Prices = new[] { 0.99m, 0.99m, 0.99m } },
            new Product { Code = "SNR0005", Plu = "990105", Name = "SINIR 9999,99", Unit = "ADET", Dept = 3, Prices = new[] { 9999.99m, 9999.99m, 9999.99m } },
            new Product { Code = "SNR0006", Plu = "990106", Name = "SINIR %1 100", Unit = "ADET", Dept = 1, Prices = new[] { 100m, 100m, 100m } },
            new Product { Code = "SNR0007", Plu = "990107", Name = "SINIR %20 100", Unit = "ADET", Dept = 3, Prices = new[] { 100m, 100m, 100m } },
            new Product { Code = "2800123", Plu = "990108", Name = "SINIR TERAZİ 7,50", Unit = "KG", Dept = 1, Prices = new[] { 7.5m, 7.5m, 7.5m } },
            new Product { Code = "12345670", Plu = "990109", Name = "SINIR EAN8", Unit = "ADET", Dept = 3, Prices = new[] { 12.5m, 12.5m, 12.5m } },
            new Product { Code = "036000291452", Plu = "990110", Name = "SINIR UPC-A", Unit = "ADET", Dept = 3, Prices = new[] { 3.75m, 3.75m, 3.75m } },
        };
        // Products must be saved and reloaded before SimUrun and barcode lookups can find them.
        Repo.UpsertProducts(sinir);
        LoadProducts();

        // ── 1) Birim fiyatı küçüklüğü ────────────────────────────────────────────────────────────
        Vaka("1 kuruşluk ürün", () => { AddProduct(SimUrun("SNR0001"!), 1, null); }, "nakit");
        // 999 × 0,01 = 9,99; checks many tiny units add up without rounding drift.
        Vaka("1 kuruş × 999 adet", () => { AddProduct(SimUrun("SNR0001"!), 999, null); }, "nakit");
        Vaka("33,33 × 3 (99,99)", () => { AddProduct(SimUrun("SNR0002"!), 3, null); }, "nakit");
        // 545 × 0,040 = 21,80 at the 40 g minimum.
        Vaka("545 TL/kg × 40 gram (en az)", () => { AddProduct(SimUrun("SNR0003"!), 0.040m, null); }, "nakit");
        Vaka("545 TL/kg × 0,333 kg", () => { AddProduct(SimUrun("SNR0003"!), 0.333m, null); }, "nakit");
        // 0,99 × 0,041 = 0,04059, which must round to 0,04 and not fall to zero.
        Vaka("0,99 TL/kg × 41 gram (0,0406 → 0,04)", () => { AddProduct(SimUrun("SNR0004"!), 0.041m, null); }, "nakit");

        // Checked by hand: 0,99 × 0,004 = 0,00396 rounds to 0,00, and any line left in Live counts
        // as a failure.
        dene++; SimTemizle();
        AddProduct(SimUrun("SNR0004"!), 0.004m);
        if (cur != null && cur.Live.Any()) d.H(0, "sınır: 0,00 tutarlı satır", "0,99 TL/kg × 4 gram (0,00 TL) satıra girdi; ÖKC sıfır tutarlı satırı kabul etmez", null);
        if (alertCard.Visible) HideAlert();
        SimTemizle();

        // ── 3) Miktar / gramaj ───────────────────────────────────────────────────────────────────
        Vaka("Aynı ürün art arda (miktar birleşmeli)", () => { AddProduct(SimUrun("SNR0002"!), 2); AddProduct(SimUrun("SNR0002"!), 4); }, "nakit");
        // Adding 0,001 to a unit-counted product must be refused, leaving quantity 5.
        Vaka("Ondalıklı miktar adetli üründe reddedilmeli", () => { AddProduct(SimUrun("SNR0001"!), 5); AddProduct(SimUrun("SNR0001"!), 0.001m); }, "nakit");

        // ── 4) İndirim sınırları ─────────────────────────────────────────────────────────────────
        Vaka("Satıra %33 indirim (33,33)", () =>
        { AddProduct(SimUrun("SNR0002"!)); DiscountLine("P", "33"); }, "nakit");
        // Two 5 TL discounts on a 0,01 TL line check that stacked discounts cannot push the line
        // below zero.
        Vaka("Satıra iki indirim üst üste", () =>
        { AddProduct(SimUrun("SNR0001"!)); DiscountLine("C", "5"); DiscountLine("C", "5"); }, "nakit");
        Vaka("Satıra tutarından büyük indirim reddedilmeli", () => { AddProduct(SimUrun("SNR0002"!)); DiscountLine("C", "999"); }, "nakit");

        // ── 5) KDV matrahının dağılımı ───────────────────────────────────────────────────────────
        Vaka("Ara toplama %33,333 indirim, karışık KDV", () =>
        {
            AddProduct(SimUrun("KNR0007"!));   // 100,00  %01
            AddProduct(SimUrun("KNR0009"!));   // 100,00  %10
            AddProduct(SimUrun("KNR0005"!));   // 100,00  %20
            AddProduct(SimUrun("KNR0006"!));   //  68,00  %20
            AddProduct(SimUrun("KNR0008"!));   //  32,00  %20
            // A one-third cut on a 400,00 subtotal splits the discount over four VAT rates, so
            // each base rounds separately.
            DiscountReceipt("P", 0.33333m);
        }, "nakit");
        Vaka("Karışık KDV, %20'lik ürüne satır indirimi (KDV dağılımı)", () =>
        {
            AddProduct(SimUrun("KNR0007"!));   // 100,00  %01
            AddProduct(SimUrun("KNR0009"!));   // 100,00  %10
            AddProduct(SimUrun("KNR0005"!));   // 100,00  %20
            AddProduct(SimUrun("KNR0006"!));   //  68,00  %20
            AddProduct(SimUrun("KNR0008"!));   //  32,00  %20
            DiscountLine("C", "50");           // tutarının %50'si
        }, "nakit");

        // ── 6) Geri alma altında indirim ─────────────────────────────────────────────────────────
        Vaka("İndirimli satır iptal edilince indirimi de kalkmalı", () =>
        {
            AddProduct(SimUrun("SNR0005"!)); DiscountLine("C", "50");
            // Cancelling the discounted line must also drop its 50 TL discount before paying.
            PickItem(Div.Iptal); Pay("NAKIT", "NAKİT");
        }, "nakit");
        Vaka("Ara toplam indiriminden sonra satır iptali (belge eksiye düşmemeli)", () =>
        {
            // 0,99 × 2,50 = 2,475 TL, which cannot be shown in kuruş and forces rounding.
            AddProduct(SimUrun("SNR0004"!), 2.50m);  // 2,475 TL, %01
            AddProduct(SimUrun("SNR0005"!));          // 9999,99 TL, %20
            DiscountReceipt("P", 0.33333m);
            // After a one-third receipt discount, cancelling a line must not leave a negative
            // total.
            PickItem(Div.Iptal); Pay("NAKIT", "NAKİT");
        }, "nakit");

        // ── 7) Barkod ufak tefek farklılıkları ───────────────────────────────────────────────────
        Vaka("Terazi barkodu 28 + 00123 + 00250 (0,250 kg)", () => BarkodGeldi("0028001230025" + "0"), "nakit");
        Vaka("EAN-8 barkod", () => BarkodGeldi("12345670"), "nakit");
        // The scanner's leading 0 makes the UPC-A 13 digits; it must still match the 12-digit
        // code.
        Vaka("UPC-A, okuyucu başına 0 ekleyerek gönderiyor", () => BarkodGeldi("0036000291452"), "nakit");
        Vaka("Barkod sonunda boşluk / satır sonu", () => BarkodGeldi("12345670 \r"), "nakit");

        // ── 8) Minimum 40 gram tartılı satış ─────────────────────────────────────────────────────
        dene++; SimTemizle();
        // 39 g is one gram under the minimum, so no line may be added.
        AddProduct(SimUrun("SNR0004"!), 0.039m);
        if (alertCard.Visible) HideAlert();
        if (cur != null && cur.Live.Any()) d.H(0, "sınır: en az gramaj", "39 gram tartılı satış girildi (en az 40 g)", null);
        // Exactly 40 g must be accepted, so the minimum is inclusive.
        AddProduct(SimUrun("SNR0003"!), 0.040m);
        if (alertCard.Visible) HideAlert();
        if (cur == null || !cur.Live.Any()) d.H(0, "sınır: en az gramaj", "40 gram tartılı satış girilemedi", null);
        SimTemizle();

        // ── Ayar / lisans ödünleri: el okuyucu farkları ve e-Belge lisansı ──────────────────────
        dene++; string eskiOnEk = A.XV("barkodOnEk");
        // yoksayTick is reset so duplicate-scan suppression does not drop the test scan.
        A.X["barkodOnEk"] = "BAŞTAKİ 00'I SİL"; SimTemizle(); yoksayTick = 0; BarkodGeldi("0012345670");
        if (alertCard.Visible) HideAlert();
        if ((cur?.Live.LastOrDefault()?.Code) != "12345670")
            d.H(0, "sınır: ön ek 00", "Başına 00 eklenmiş barkod bulunamadı (ayar: baştaki 00'ı sil)", null);
        A.X["barkodOnEk"] = "YOK"; SimTemizle(); yoksayTick = 0; BarkodGeldi("0012345670");
        if (alertCard.Visible) HideAlert();
        if (cur != null && cur.Live.Any()) d.H(0, "sınır: ön ek kapalı", "Ön ek ayarı YOK iken 00'lı barkod ürünü buldu", null);
        // The saved prefix setting is put back even if the checks above logged errors.
        A.X["barkodOnEk"] = eskiOnEk; SimTemizle();

        dene++;
        string ekCihaz = Lisans.CihazKodu();
        // An empty string from EbelgeDogrula means the key is valid; every other case must return
        // a reason.
        if (Lisans.EbelgeDogrula(Lisans.EbelgeKodUret(ekCihaz, DateTime.Today.AddDays(30)), ekCihaz, DateTime.Today) != "")
            d.H(0, "sınır: e-Belge lisansı", "Geçerli anahtar kabul edilmedi", null);
        if (Lisans.EbelgeDogrula(Lisans.EbelgeKodUret("BASKACIHAZ123", DateTime.Today.AddDays(30)), ekCihaz, DateTime.Today) == "")
            d.H(0, "sınır: e-Belge lisansı", "Başka cihazın anahtarı kabul edildi", null);
        if (Lisans.EbelgeDogrula(Lisans.EbelgeKodUret(ekCihaz, DateTime.Today.AddDays(-1)), ekCihaz, DateTime.Today) == "")
            d.H(0, "sınır: e-Belge lisansı", "Süresi dolmuş anahtar kabul edildi", null);
        if (Lisans.EbelgeDogrula("EB1.20991231.000000000000", ekCihaz, DateTime.Today) == "")
            d.H(0, "sınır: e-Belge lisansı", "Uydurma anahtar kabul edildi", null);
        // The e-document licence is emptied for the test and put back afterwards.
        string tutarhml = A.XV("ebLisans"); A.X["ebLisans"] = ""; SimTemizle();
        AddProduct(SimUrun("SNR0002"!), Adet); SetDocType("FATURA"); if (alertCard.Visible) HideAlert(); CloseAllSheets();
        if (cur != null && cur.Type == "FATURA") d.H(0, "sınır: e-Belge lisansı", "Lisans yokken faturalı satışa geçilebildi", null);
        A.X["ebLisans"] = tutarhml; SimTemizle();

        // ── 9) Genel ─────────────────────────────────────────────────────────────────────────────
        dene++; SimTemizle(); AddProduct(SimUrun("SNR0002"!), Adet); buf = "5"; Adjust(1); if (prompt != null) SubmitPrompt();
        if (alertCard.Visible) HideAlert();
        if (cur != null && cur!.Entries.Any(e => e.K == "A" && e.Amt > 0))
            d.H(0, "sınır: arttırım", "Arttırım girilebildi (kaldırılmıştı)", null);
        buf = ""; prompt = null; SimTemizle();

        // 10) Çok ödemeli senaryolar: kart, parçalı ödeme, nakitte para üstü.
        Vaka("Kartla tam ödeme", () => Pay("KART", "KREDİ KARTI"), "kart");
        Vaka("Parçalı nakit + kart", () => { Pay("NAKIT", "NAKİT", 100m); Pay("KART", "KREDİ KARTI"); }, "parcali");
        Vaka("Nakitte para üstü", () => Pay("NAKIT", "NAKİT"), "nakit-ustu");
        // Card payment above the total must be refused, so the pay button is expected not to
        // respond.
        Vaka("Kartla fazla ödeme reddedilmeli", () => { AddProduct(SimUrun("SNR0002"!)); Pay("KART", "KREDİ KARTI"); SimBekle(); Pay("NAKIT", "NAKİT", 100m); }, "nakit", false);

        // ── 11) Fiş limiti üzerinde ödeme → faturalı satışa güvenli geçiş ───────────────────────
        dene++; SimTemizle(); AddProduct(SimUrun("SNR0005"!), Faturali);
        if (alertCard.Visible) HideAlert();
        // Two units of 9999,99 TL make a total of about 20 000 TL; the test runs only when this is
        // over FisLimit.
        decimal limit = cur?.Calc().Total ?? 0;
        if (A.FisLimit > 0 && limit > A.FisLimit)
        {
            // A change in the last-close frame number means a receipt was printed despite the
            // limit.
            int beforeFrame = Okc.SimulatorOkc.SonKapanis.Item3;
            Pay("NAKIT", "NAKİT");
            SimBekle();
            if (alertCard.Visible) HideAlert();
            if (cur == null || Okc.SimulatorOkc.SonKapanis.Item3 != beforeFrame)
                d.H(0, "sınır: fiş limiti", $"Fiş limiti ({A.FisLimit:N2}) üstünde {limit:N2} TL'lik FİŞ kesildi", null);
            else if (TopSheet is not ChoiceSheet)
                d.H(0, "sınır: fiş limiti", "Limit aşılınca «faturalı satışa geçilsin mi» sorusu çıkmadı", null);
            CloseAllSheets();
            // A second path to the device must also refuse a receipt above the limit.
            if (cur != null && EnsureOkcReceipt())
                d.H(0, "sınır: fiş limiti", "Limit üstü fiş ÖKC'ye gönderilebildi (EnsureOkcReceipt)", null);
            CloseAllSheets(); if (alertCard.Visible) HideAlert();
        }
        SimTemizle();

        rapor.AppendLine($"Sınır durumları: {dene} vaka · {(d.Hatalar.Count != ilkHata ? (d.Hatalar.Count - ilkHata) + " HATA" : "hata yok")}");
        foreach (string n in notlar) rapor.AppendLine("  not: " + n);
    }
}
