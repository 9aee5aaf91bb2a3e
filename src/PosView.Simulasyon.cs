/*
 * Two load-simulation checks append their findings to a shared report builder. SimYukOlc times a
 * fixed series of database and file operations through a LoadTest helper, then summarises the
 * per-customer sale durations recorded after the load. SimEBelge builds a sample e-archive invoice
 * from the loaded products and runs it through the e-document model and send check. It then
 * compares the invoice's payable total and per-rate VAT with the receipt's own calculation. Failed
 * checks go through the helper objects, and an exception in the e-document check is recorded on
 * the simulation state.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace OblaLin;

public partial class PosView
{
    /// <summary>Yük altında ölçüm: çoğaltılmış veritabanında belge numarası, sorgular, hareket
    /// dosyası ve arşivleme süreleri; yükten sonraki müşterilerin satış süresi.</summary>
    void SimYukOlc(SimDurum d, StringBuilder rapor, int adet)
    {
        // eski is fixed at thirty days before today, so the old-day and old-month measurements and
        // the label two lines below all use the same date.
        var lt = new LoadTest { d = d, rapor = rapor, view = this, bugun = DateTime.Today, eski = DateTime.Today.AddDays(-30) };
        rapor.AppendLine();
        rapor.AppendLine("YÜK ALTINDA ÖLÇÜM");
        // Each Measure call runs the given LoadTest method under its label, so the report lines
        // follow the order of these calls.
        lt.Measure("Sonraki belge numarası", lt.NextDocNo);
        lt.Measure("Z'siz kayıt sayısı", lt.UnreportedCount);
        lt.Measure("Bugünün belgeleri", lt.TodayDocs);
        lt.Measure($"Eski gün belgeleri ({lt.eski:dd.MM.yyyy})", lt.OldDayDocs);
        lt.Measure("Eski ayın belgeleri (30 gün)", lt.OldMonthDocs);
        lt.Measure("Hareket dosyası (bugün)", lt.ReportToday);
        lt.Measure("Hareket dosyası (eski gün)", lt.ReportOldDay);
        lt.Measure("900 günden eski satışların arşivi", lt.ArchiveOld);
        // Yükten sonraki müşteriler: SimYukle'deki ÖNCE ölçümüyle karşılaştırılır
        var sonra = d.Sure.Skip(adet).OrderBy(x => x).ToList();
        // d.Sure holds one duration per customer; the first adet entries are skipped and the rest
        // are sorted. The 95th percentile is then a plain index: with 20 values, (int)(20 * 0.95)
        // = 19, the last element. The Count check keeps Average and the indexing off an empty
        // list.
        if (sonra.Count > 0)
            rapor.AppendLine($"  Müşteri başına süre (SONRA, {sonra.Count} müşteri): ortalama {sonra.Average():N0} ms · %95 {sonra[(int)(sonra.Count * 0.95)]:N0} ms · en uzun {sonra[sonra.Count - 1]:N0} ms");
    }

    /// <summary>e-Belge denetimi: ürünlerin KDV bölümü tanımlı mı, örnek faturanın modeli gönderim
    /// denetiminden geçiyor mu, satırların KDV'si belgenin KDV dilimleriyle tutuyor mu.</summary>
    void SimEBelge(SimDurum d, StringBuilder rapor)
    {
        var k = new EBelgeKontrol { d = d, view = this };
        try
        {
            // Picks the first priced product of each distinct VAT rate, at most four, so the
            // sample invoice spans several VAT brackets.
            var urunler = products.Where(k.KdvliFiyatli).GroupBy(p => A.DeptOf(p.Dept).Vat).Select(g => g.First()).Take(4).ToList();
            k.Dogrula(urunler.Count > 0, "ürün", "KDV'li fiyatlı ürün yok");
            // Faturaya giren ürünün KDV bölümü tanımlı olmalı (yoksa oran varsayılandır)
            foreach (var p in urunler)
                k.Dogrula(A.Depts.Any(new UrunReyonu { p = p }.ReyonUyar), "reyon", $"{p.Name}: KDV bölümü ({p.Dept}) tanımlı değil");
            // With no products, the failure is already recorded by the first check and no invoice
            // is built.
            if (urunler.Count == 0) return;
            var rc = new Receipt { Type = "FATURA", EbTip = "EARSIV", CustName = "SİMÜLASYON MÜŞTERİ", CustTaxNo = "11111111111" };
            for (int i = 0; i < urunler.Count; i++)
            {
                var p = urunler[i];
                // Weighed products (unit KG) get 0.75; the others get i + 1, so line quantities
                // differ: the first product gets 1, the second 2.
                rc.Entries.Add(new Entry { Pid = p.Id, Code = p.Code, Name = p.Name, Unit = p.Unit, Dept = p.Dept, Vat = A.DeptOf(p.Dept).Vat, Price = p.Prices[0], Qty = p.Unit == "KG" ? 0.75m : i + 1 });
            }
            // Ara toplama indirim: KDV dilimlerine oranlanarak dağılmalı
            var ara = rc.Calc().Total;
            // The discount is 10% of the pre-discount total, rounded to two places and added as a
            // negative subtotal entry; a total of 200.00 gives -20.00. Calc runs again on the next
            // line so that the totals include it.
            rc.Entries.Add(new Entry { K = "A", Amt = -Fmt.R2(ara * 0.1m), Sub = true, Lbl = "İndirim %10 (ara toplam)" });
            var c = rc.Calc();
            // A single payment equal to the discounted total leaves the receipt fully paid.
            rc.Payments.Add(new Payment { Amount = c.Total });
            var doc = new Doc { No = 1, Ts = DateTime.Now, Rc = rc, Total = c.Total, Vat = c.Vat, Kasa = Kasa, Cashier = "SİMÜLASYON" };
            var cari = new Customer { Name = rc.CustName, TaxNo = rc.CustTaxNo, City = "ANKARA", District = "ÇANKAYA", Address = "ATATÜRK BULVARI 1" };
            var model = EBelge.Model(A, doc, cari, true);
            var hata = EBelge.Denetle(model.ToJsonString());
            k.Dogrula(hata == "", "denetim", "Örnek fatura gönderim denetiminden geçmedi: " + hata);
            // The null-forgiving reads assume these JSON keys exist; a missing key throws, and the
            // catch below records it as a failed test.
            var satirlar = model["InvoiceModel"]!["invoiceLines"]!.AsArray();
            decimal odenecek = model["InvoiceModel"]!["invoiceheader"]!["PayableAmount"]!.GetValue<decimal>();
            // The payable amount on the invoice may differ from the receipt total by at most one
            // kuruş.
            k.Dogrula(Math.Abs(odenecek - c.Total) <= 0.01m, "toplam", $"Ödenecek {odenecek:N2} · belge {c.Total:N2}", new { satir = satirlar.Count });
            foreach (var g in c.VatBy)
            {
                var kg = new KdvGrubu { g = g };
                // AyniOran selects the invoice lines carrying this VAT rate; their line taxes are
                // summed and allowed two kuruş of drift from the receipt's per-rate VAT.
                var ayni = satirlar.Where(kg.AyniOran).ToList();
                decimal kdv = ayni.Sum(l => l!["lineTaxes"]![0]!["Tax_Amnt"]!.GetValue<decimal>());
                k.Dogrula(ayni.Count > 0, "kdv dilimi", $"%{g.Key:0.##} KDV dilimi faturada yok");
                k.Dogrula(Math.Abs(kdv - g.Value) <= 0.02m, "kdv tutarı", $"%{g.Key:0.##} KDV: faturada {kdv:N2} · belgede {g.Value:N2}");
            }
            // The summary reports k.dene beside the line count and the payable amount.
            rapor.AppendLine($"e-Belge: {k.dene} denetim · {satirlar.Count} satırlı örnek fatura · toplam {odenecek:N2}");
        }
        catch (Exception ex) { d.H(0, "e-belge", "Test hataya düştü: " + ex.Message); }
    }
}
