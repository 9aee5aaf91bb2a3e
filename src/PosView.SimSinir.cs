/*
 * Runs boundary cases against the live POS screen after seeding ten SNR products. Cases run either
 * through SinirTesti.Dene or inline, with inline ones bumping t.dene themselves. Each case starts
 * from SimTemizle and hides any alert it raises, and failures go to d.H. Settings in A.X are
 * changed temporarily and restored afterwards. The summary line counts only errors added since the
 * run began.
 */
using System.Text;

namespace OblaLin;

public partial class PosView
{
    void SimSinir(SimDurum d, StringBuilder rapor)
    {
        // Quantities passed to AddProduct. For example, Faturali on SNR0005 gives 2 × 9999,99 =
        // 19999,98.
        const int Adet = 1, Faturali = 2;
        // Taken first so the summary counts only this run's errors.
        int ilkHata = d.Hatalar.Count;
        var notlar = new List<string>();
        // A fixed seed of 42 makes the random choices in the cases repeat from run to run.
        var t = new SinirTesti { view = this, d = d, r = new Random(42) };

        // Clears sheets, the pending prompt and the input buffer so leftovers cannot feed into the
        // first case.
        CloseAllSheets(); prompt = null; buf = "";
        SimTemizle();
        // All three price levels are equal, so the cases give the same amount whichever level is
        // active.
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
        // Products must be saved and reloaded before Urun and barcode lookups can find them.
        Repo.UpsertProducts(sinir);
        LoadProducts();

        // ── 1) Birim fiyatı küçüklüğü ────────────────────────────────────────────────────────────
        t.Dene("1 kuruşluk ürün", t.TekUrun);
        t.Dene("1 kuruş × 999 adet", t.CokAdet);
        t.Dene("33,33 × 3 (99,99)", t.UcAdet);
        t.Dene("545 TL/kg × 40 gram (en az)", t.Tartili40);
        t.Dene("545 TL/kg × 0,333 kg", t.Tartili333);
        // 0,99 × 0,041 = 0,04059, which must round to 0,04 and still be accepted.
        t.Dene("0,99 TL/kg × 41 gram (0,0406 → 0,04)", t.Tartili41);

        // 0,99 × 0,004 = 0,00396 rounds to 0,00, and a zero-amount line must not be added.
        t.dene++; SimTemizle();
        AddProduct(t.Urun("SNR0004"), 0.004m);
        if (cur != null && cur.Live.Any()) d.H(0, "sınır: 0,00 tutarlı satır", "0,99 TL/kg × 4 gram (0,00 TL) satıra girdi; ÖKC sıfır tutarlı satırı kabul etmez", null);
        if (alertCard.Visible) HideAlert();
        SimTemizle();

        // ── 3) Miktar / gramaj ───────────────────────────────────────────────────────────────────
        t.Dene("Aynı ürün art arda (miktar birleşmeli)", t.MiktarBirlestirme);
        t.Dene("Ondalıklı miktar adetli üründe reddedilmeli", t.OndalikliAdet);

        // ── 4) İndirim sınırları ─────────────────────────────────────────────────────────────────
        t.Dene("Satıra %33 indirim (33,33)", t.SatirIndirimi);
        t.Dene("Satıra iki indirim üst üste", t.CiftIndirim);
        t.Dene("Satıra tutarından büyük indirim reddedilmeli", t.BuyukIndirim);

        // ── 5) KDV matrahının dağılımı ───────────────────────────────────────────────────────────
        t.Dene("Ara toplama %33,333 indirim, karışık KDV", t.AraToplamIndirimi);
        t.Dene("Karışık KDV, %20'lik ürüne satır indirimi (KDV dağılımı)", t.SonSatirIndirimi);

        // ── 6) Geri alma altında indirim ─────────────────────────────────────────────────────────
        t.Dene("İndirimli satır iptal edilince indirimi de kalkmalı", t.IndirimliSatirIptali);
        t.Dene("Ara toplam indiriminden sonra satır iptali (belge eksiye düşmemeli)", t.AraToplamIndirimiIptal);

        // ── 7) Barkod ufak tefek farklılıkları ───────────────────────────────────────────────────
        t.Dene("Terazi barkodu 28 + 00123 + 00250 (0,250 kg)", t.TeraziBarkodu);
        t.Dene("EAN-8 barkod", t.Ean8);
        t.Dene("UPC-A, okuyucu başına 0 ekleyerek gönderiyor", t.UpcA);
        t.Dene("Barkod sonunda boşluk / satır sonu", t.BosluklluBarkod);

        // ── 8) Minimum 40 gram tartılı satış ─────────────────────────────────────────────────────
        t.dene++; SimTemizle();
        // 39 g is below the 40 g minimum and must be refused.
        AddProduct(t.Urun("SNR0004"), 0.039m);
        if (alertCard.Visible) HideAlert();
        if (cur != null && cur.Live.Any()) d.H(0, "sınır: en az gramaj", "39 gram tartılı satış girildi (en az 40 g)", null);
        // 545 × 0,040 = 21,80 at exactly 40 g must be accepted.
        AddProduct(t.Urun("SNR0003"), 0.040m);
        if (alertCard.Visible) HideAlert();
        if (cur == null || !cur.Live.Any()) d.H(0, "sınır: en az gramaj", "40 gram tartılı satış girilemedi", null);
        SimTemizle();

        // ── Ayar / lisans ödünleri: el okuyucu farkları ve e-Belge lisansı ──────────────────────
        t.dene++; string eskiOnEk = A.XV("barkodOnEk");
        A.X["barkodOnEk"] = "BAŞTAKİ 00'I SİL"; SimTemizle(); yoksayTick = 0; BarkodGeldi("0012345670");
        if (alertCard.Visible) HideAlert();
        // With the strip-00 setting, "0012345670" must resolve to the EAN-8 product 12345670.
        if ((cur?.Live.LastOrDefault()?.Code) != "12345670")
            d.H(0, "sınır: ön ek 00", "Başına 00 eklenmiş barkod bulunamadı (ayar: baştaki 00'ı sil)", null);
        A.X["barkodOnEk"] = "YOK"; SimTemizle(); yoksayTick = 0; BarkodGeldi("0012345670");
        if (alertCard.Visible) HideAlert();
        // With the prefix setting off, the same scan must find nothing.
        if (cur != null && cur.Live.Any()) d.H(0, "sınır: ön ek kapalı", "Ön ek ayarı YOK iken 00'lı barkod ürünü buldu", null);
        A.X["barkodOnEk"] = eskiOnEk; SimTemizle();

        t.dene++;
        string ekCihaz = Lisans.CihazKodu();
        // EbelgeDogrula returns an empty string for a valid key. Only this device's key expiring
        // in 30 days should pass; another device's key, an expired key and a made-up key must all
        // be refused.
        if (Lisans.EbelgeDogrula(Lisans.EbelgeKodUret(ekCihaz, DateTime.Today.AddDays(30)), ekCihaz, DateTime.Today) != "")
            d.H(0, "sınır: e-Belge lisansı", "Geçerli anahtar kabul edilmedi", null);
        if (Lisans.EbelgeDogrula(Lisans.EbelgeKodUret("BASKACIHAZ123", DateTime.Today.AddDays(30)), ekCihaz, DateTime.Today) == "")
            d.H(0, "sınır: e-Belge lisansı", "Başka cihazın anahtarı kabul edildi", null);
        if (Lisans.EbelgeDogrula(Lisans.EbelgeKodUret(ekCihaz, DateTime.Today.AddDays(-1)), ekCihaz, DateTime.Today) == "")
            d.H(0, "sınır: e-Belge lisansı", "Süresi dolmuş anahtar kabul edildi", null);
        if (Lisans.EbelgeDogrula("EB1.20991231.000000000000", ekCihaz, DateTime.Today) == "")
            d.H(0, "sınır: e-Belge lisansı", "Uydurma anahtar kabul edildi", null);
        // The licence is emptied so that switching to FATURA must fail, and it is restored after
        // the check.
        string tutarhml = A.XV("ebLisans"); A.X["ebLisans"] = ""; SimTemizle();
        AddProduct(t.Urun("SNR0002"), Adet); SetDocType("FATURA"); if (alertCard.Visible) HideAlert(); CloseAllSheets();
        if (cur != null && cur.Type == "FATURA") d.H(0, "sınır: e-Belge lisansı", "Lisans yokken faturalı satışa geçilebildi", null);
        A.X["ebLisans"] = tutarhml; SimTemizle();

        // ── 9) Genel ─────────────────────────────────────────────────────────────────────────────
        t.dene++; SimTemizle(); AddProduct(t.Urun("SNR0002"), Adet); buf = "5"; Adjust(1); if (prompt != null) SubmitPrompt();
        if (alertCard.Visible) HideAlert();
        if (cur != null && cur!.Entries.Any(e => e.K == "A" && e.Amt > 0))
            d.H(0, "sınır: arttırım", "Arttırım girilebildi (kaldırılmıştı)", null);
        buf = ""; prompt = null; SimTemizle();

        // 10) Çok ödemeli senaryolar: kart, parçalı ödeme, nakitte para üstü.
        t.Dene("Kartla tam ödeme", t.TekAdet, "kart");
        t.Dene("Parçalı nakit + kart", t.IkiAdet, "parcali");
        t.Dene("Nakitte para üstü", t.DortAdet, "nakit-ustu");
        // Card payment above the total must not reach the register; the case closes itself.
        t.Dene("Kartla fazla ödeme reddedilmeli", t.KartlaFazlaOdeme, kapanmali: false);

        // ── 11) Fiş limiti üzerinde ödeme → faturalı satışa güvenli geçiş ───────────────────────
        t.dene++; SimTemizle(); AddProduct(t.Urun("SNR0005"), Faturali);
        if (alertCard.Visible) HideAlert();
        decimal limit = cur?.Calc().Total ?? 0;
        // The case only runs when a fiş limit is set and the total exceeds it; otherwise it is
        // skipped but still counted.
        if (A.FisLimit > 0 && limit > A.FisLimit)
        {
            // Item3 of the last closing is taken before paying; if it changes, a receipt was
            // closed.
            int beforeFrame = Okc.SimulatorOkc.SonKapanis.Item3;
            Pay("NAKIT", "NAKİT");
            SimBekle();
            if (alertCard.Visible) HideAlert();
            // Fails if the document is gone or a receipt closed. Otherwise a ChoiceSheet asking
            // about the switch must be on top.
            if (cur == null || Okc.SimulatorOkc.SonKapanis.Item3 != beforeFrame)
                d.H(0, "sınır: fiş limiti", $"Fiş limiti ({A.FisLimit:N2}) üstünde {limit:N2} TL'lik FİŞ kesildi", null);
            else if (TopSheet is not ChoiceSheet)
                d.H(0, "sınır: fiş limiti", "Limit aşılınca «faturalı satışa geçilsin mi» sorusu çıkmadı", null);
            CloseAllSheets();
            // EnsureOkcReceipt must also refuse the over-limit document.
            if (cur != null && EnsureOkcReceipt())
                d.H(0, "sınır: fiş limiti", "Limit üstü fiş ÖKC'ye gönderilebildi (EnsureOkcReceipt)", null);
            CloseAllSheets(); if (alertCard.Visible) HideAlert();
        }
        SimTemizle();

        rapor.AppendLine($"Sınır durumları: {t.dene} vaka · {(d.Hatalar.Count != ilkHata ? (d.Hatalar.Count - ilkHata) + " HATA" : "hata yok")}");
        foreach (string n in notlar) rapor.AppendLine("  not: " + n);
    }
}
