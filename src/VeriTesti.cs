/*
 * Runs an end-to-end check against a live MSSQL database and writes the results to a text report.
 * It reads settings, products, customers and past documents, then writes test sales, cancels, a
 * cash move, held baskets, a cash export, a Z close, products and a customer, reading each one
 * back. Every check goes through Kontrol, which counts failures. The checks run in a fixed order
 * because later steps rely on earlier ones: the Z close, for example, must empty the open
 * documents created above.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Data.SqlClient;

namespace OblaLin;

/// <summary>
/// Veri hareketleri + AKTİF VERİTABANI okuma/yazma doğrulaması. MSSQL gerekir.
/// Yazar: veri-raporu.txt . ÇIKIŞ KODU: 0 = tüm kontroller geçti, 1 = hatalı.
/// </summary>
public static class VeriTesti
{
    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise. An exception stops the remaining steps,
    /// but the report is still written.
    /// </summary>
    public static int Run(string cs, string outDir)
    {
        // Compared with the customer balance after the 10m top-up further down.
        var gunSayisi = 10;
        Directory.CreateDirectory(outDir);
        var sb = new StringBuilder();
        int hata = 0;
        void Y(string s) => sb.AppendLine(s);
        // Each failed check adds one to hata and writes a [HATA] line instead of [TAMAM].
        void Kontrol(bool ok, string ne) { if (!ok) hata++; Y((ok ? "  [TAMAM] " : "  [HATA]  ") + ne); }

        var sw = Stopwatch.StartNew();
        try
        {
            // Init must run before any Repo or Db call below.
            Db.Init(cs);
            Y($"Init: {sw.ElapsedMilliseconds} ms");
            var a = Repo.LoadSettings();
            Y("Kasiyerler: " + string.Join(", ", a.Cashiers.Select(c => $"{c.Code}:{c.Name}({c.Role})")));
            Y("Yetki tipleri: " + string.Join(", ", a.Roles.Select(r => r.Key + "=" + (r.Value.All ? "TÜMÜ" : r.Value.Perms.Count.ToString()))));
            Y("Departmanlar: " + string.Join(", ", a.Depts.Select(d => $"{d.No}:%{d.Vat}")));

            sw.Restart();
            var urun = Repo.Products();
            Y($"Ürün: {urun.Count} ({sw.ElapsedMilliseconds} ms) · örnek: {string.Join(" | ", urun.Take(3).Select(p => $"{p.Plu} {p.Code} {p.Name} {p.Prices[0]} {p.Unit}"))}");
            var cari = Repo.Customers();
            Y($"Cari: {cari.Count}");

            // Geçmiş belgeler: parçalardan toplam eşleşmeli
            sw.Restart();
            // Only the non-cancelled documents from this read are checked for consistency.
            var eski = Repo.Docs(null, null, null, 30000, true, false);
            Y($"\nGeçmiş belge: {eski.Count} ({sw.ElapsedMilliseconds} ms)");
            int tutarsiz = 0; var ilkler = new List<string>();
            foreach (var d in eski.Where(d => !d.Cancelled))
            {
                var h = d.Rc.Calc();
                // A document passes when its recalculated total is within 0.005 of the stored
                // total. If it has payments, they must also cover the total with the same
                // tolerance. Documents without payments skip the payment test.
                bool satirlarTamam = Math.Abs(h.Total - d.Total) <= 0.005m && (d.Rc.Payments.Count == 0 || h.Paid + 0.005m >= h.Total);
                if (!satirlarTamam) { tutarsiz++; if (ilkler.Count < 8) ilkler.Add($"#{d.Id} no {d.No} {d.Type} tutar {d.Total} hesap {h.Total} ödenen {h.Paid} satır {d.Rc.Entries.Count}"); }
            }
            // Binde bire kadar tutarsız belge kabul edilir.
            Kontrol(tutarsiz <= Math.Max(0, eski.Count / 1000), $"Geçmiş belgelerde satır toplamı = belge tutarı (tutarsız {tutarsiz} / {eski.Count})");
            foreach (var s in ilkler) Y("      " + s);
            // Takes the three latest calendar days of non-cancelled documents. Each total is
            // multiplied by its Sign before summing.
            var son = eski.Where(d => !d.Cancelled).GroupBy(d => d.Ts.Date).OrderByDescending(g => g.Key).Take(3)
                .Select(g => $"{g.Key:dd.MM.yyyy}: {g.Count()} belge {g.Sum(d => d.Total * d.Sign):N2}");
            Y("  Son günler: " + string.Join(" · ", son));
            Y("  İptal belgesi: " + eski.Count(d => d.Cancelled));

            // --- Yeni satış ---
            var p1 = urun.FirstOrDefault(p => p.Unit == "ADET" && p.Prices[0] > 0)
                   ?? new Product { Name = "TEST", Code = "999", Prices = new[] { 10m, 10m, 10m }, Dept = 3 };
            // Falls back to p1 when no second product with a positive price and a different code
            // exists, so the sale below always has products.
            Product p2 = urun.Skip(1).FirstOrDefault(p => p.Prices[0] > 0 && p.Code != p1.Code) ?? p1;
            var rc = new Receipt { Cashier = a.Cashiers[0].Name };
            // Builds an item line at price level 0, taking the VAT rate from the product's
            // department.
            Entry Item(Product p, decimal q) => new() { K = "I", Pid = p.Id, Plu = p.Plu, Name = p.Name, Code = p.Code, Unit = p.Unit, Dept = p.Dept, Vat = a.DeptOf(p.Dept).Vat, Price = p.Prices[0], Qty = q };
            rc.Entries.Add(Item(p1, 2));
            rc.Entries.Add(new() { K = "A", Amt = -1m, Lbl = "İNDİRİM" });
            // This line is marked with X. The check further down expects exactly one IPT detail
            // row for it.
            var iptal = Item(p2, 1); iptal.X = true;
            rc.Entries.Add(iptal);
            rc.Entries.Add(Item(p2, 3));
            rc.Entries.Add(new() { K = "S" });
            rc.Entries.Add(new() { K = "A", Amt = -2m, Sub = true, Lbl = "ARA İNDİRİM" });
            // The total is taken before payments are added, so the cash amount can be derived from
            // it.
            decimal toplam = rc.Calc().Total;
            rc.Payments.Add(new Payment { Type = "BANK", Label = a.Banks[0].Label, Bank = 0, Amount = 5m });
            // Cash covers the rest plus 0.75. For example, a total of 40 gives a bank payment of 5
            // and cash of 35.75, so the expected change is 0.75.
            rc.Payments.Add(new Payment { Type = "NAKIT", Label = "NAKİT", Amount = toplam - 5m + 0.75m });
            var doc = Repo.SaveDoc(rc, a, "001", rc.Cashier, "0042");
            Y($"\nYeni satış: id {doc.Id} no {doc.No} toplam {doc.Total} kdv {doc.Vat} para üstü {doc.Change}");
            // First throws if the new document is missing from this read, and the catch below then
            // counts it as a failure.
            var geri = Repo.Docs("001", null, null, 5, true, false).First(d => d.Id == doc.Id);
            Kontrol(geri.Total == doc.Total && geri.Rc.Entries.Count == rc.Entries.Count && geri.Change == 0.75m, "Satış birebir geri okundu");

            var odm = Db.Query("SELECT KREDINO, TUTAR FROM TBL_FIS_ODEME WHERE FISID=@f", r => (Db.I(r, "KREDINO"), Convert.ToDecimal(r["TUTAR"])), ("@f", (int)doc.Id));
            // Requires the stored payment rows to add up to the document total, not to the 0.75
            // overpayment.
            Kontrol(Math.Abs(odm.Sum(x => x.Item2) - doc.Total) < 0.01m, "TBL_FIS_ODEME toplamı = belge tutarı (" + string.Join(", ", odm.Select(x => $"{x.Item1}:{x.Item2}")) + ")");
            var det = Db.Query("SELECT TIP, MIKTAR, INDTUTAR FROM TBL_FIS_DETAY WHERE FISID=@f ORDER BY SATIRNO", r => $"{Db.S(r, "TIP")} {r["MIKTAR"]} ind {r["INDTUTAR"]}", ("@f", (int)doc.Id));
            Y("  Detay: " + string.Join(" | ", det));
            Kontrol(det.Count(x => x.StartsWith("IPT")) == 1, "İptal edilen ürün SAT + IPT olarak yazıldı");
            var log = Db.Query("SELECT TIP, ACIKLAMA FROM TBL_FIS_LOG WHERE FISID=@f ORDER BY ID", r => Db.S(r, "TIP") + " " + Db.S(r, "ACIKLAMA"), ("@f", (int)doc.Id));
            Y("  Fiş görüntüsü:\n" + string.Join("\n", log.Select(l => "      " + l)));
            var kdv = Db.Query("SELECT KDV, KDVTUTAR, TUTAR FROM TBL_FIS_KDV WHERE FISID=@f", r => $"%{r["KDV"]}: {r["KDVTUTAR"]} / {r["TUTAR"]}", ("@f", (int)doc.Id));
            Y("  KDV: " + string.Join(" · ", kdv));

            // --- İptal edilen belge ---
            var rc2 = new Receipt { Cashier = a.Cashiers[0].Name };
            rc2.Entries.Add(Item(p1, 1)); rc2.Payments.Add(new Payment { Type = "NAKIT", Amount = p1.Prices[0] });
            var doc2 = Repo.SaveDoc(rc2, a, "001", rc2.Cashier, "");
            // This document is cancelled straight after saving, so it must not appear among the
            // open documents checked below.
            Repo.CancelDoc(doc2, a, "001", rc2.Cashier);

            // --- Sepet iptalleri ---
            var rc3 = new Receipt { Cashier = a.Cashiers[0].Name };
            rc3.Entries.Add(Item(p2, 2));
            // Records a basket cancel using the computed total of rc3.
            Repo.AddCancel("001", rc3.Calc().Total, rc3.Cashier, "SEPET İPTAL", rc3);

            // --- Kasa hareketi + açık kayıtlar ---
            Repo.AddMove("001", new CashMove { Type = "KASA GİRİŞ", Amount = 100, Note = "TEST", Cashier = rc.Cashier });
            var acik = Repo.OpenDocs("001");
            Kontrol(acik.Any(d => d.Id == doc.Id) && !acik.Any(d => d.Id == doc2.Id), $"Açık belgeler: {acik.Count} (iptal edilen hariç)");
            // Requires at least two open cancel records for till 001.
            Kontrol(Repo.OpenCancels("001").Count >= 2, $"Açık iptaller: {Repo.OpenCancels("001").Count}");
            Kontrol(Repo.OpenMoves("001").Any(m => m.Amount == 100), "Kasa hareketi okundu");

            // --- Sepet iptalleri (gün aralığı) ---
            string safeKasa = "001"; DateTime gunHi = DateTime.Today;
            // Queries the range from today up to tomorrow, so today's basket cancel must be found.
            Kontrol(Repo.SepetIptalleri(safeKasa, gunHi, gunHi.AddDays(1)).Count >= 1, "Sepet iptali Hi için okundu");

            // --- Askı ---
            Repo.SaveHeld("001", 0, rc3);
            Repo.SaveHeld("001", -1, rc2);
            var held = Repo.LoadHeld("001", out var wr);
            // Besides the loaded data, this checks that TBL_BEKLETME_MAIN holds at least one row.
            Kontrol(held[0] != null && wr != null && !(Convert.ToInt32(Db.Scalar(
                "SELECT COUNT(*) FROM TBL_BEKLETME_MAIN")) < 1), "Askı (TBL_BEKLETME_MAIN/DETAY) yazıldı ve okundu");
            // Clears the held baskets and then saves an empty -1 slot, so held data does not carry
            // over to the next run.
            Repo.ClearHeld("001");
            Repo.SaveHeld("001", -1, null);

            // --- Kasa aktarımı (çalışma dizinine) ---
            a.X["moveDir"] = Path.Combine(outDir, "HAREKET");
            var mesaj = Hareket.Uret(a, new LocalConfig { KasaNo = "001" }, DateTime.Today, DateTime.Today);
            Y("\n" + mesaj);
            foreach (var f in Directory.GetFiles(a.X["moveDir"]))
                Y($"--- {Path.GetFileName(f)}\n" + string.Join("\n", File.ReadAllLines(f, Encoding.Latin1).Take(40)));

            // --- Z kapatma ---
            int z = Repo.LastZ("001") + 1;
            Repo.CloseZ("001", z, "TEST Z", rc.Cashier);
            Kontrol(Repo.OpenDocs("001").Count == 0 && Repo.LastZ("001") == z, $"Z {z} kapandı, açık belge kalmadı");
            Y("Aylık: " + string.Join(" · ", Repo.MonthDays(DateTime.Today, "001", true).Select(x => $"{x.Item1:dd}:{x.Item2}/{x.Item3:N2}")));

            // --- Ürün: Orion aktarımı (toplu ekle/güncelle) + SQL yaz-oku ---
            int urunSayi = Repo.Products().Count;
            var gelen = new List<Product>
            {
                new() { Code = p1.Code, Plu = p1.Plu, Name = p1.Name, Prices = new[] { p1.Prices[0] + 1, 0m, 0m }, Dept = p1.Dept, Unit = p1.Unit },
                new() { Code = "ORT" + (DateTime.Now.Ticks % 10_000_000), Plu = "123456", Name = "ORİON TEST ÜRÜNÜ", Prices = new[] { 9.9m, 0m, 0m }, Dept = a.Depts[0].No }
            };
            // One item reuses p1's code and should count as an update with its price raised by 1.
            // The other is new, so the product count must grow by exactly one.
            var (eklenen, guncellenen) = Repo.UpsertProducts(gelen, null);
            var yeniUrun = Repo.Products();
            Kontrol(eklenen == 1 && guncellenen == 1 && yeniUrun.Count == urunSayi + 1
                 && yeniUrun.First(x => x.Code == p1.Code).Prices[0] == p1.Prices[0] + 1
                 && yeniUrun.Any(x => x.Plu == "123456" && x.Name == "ORİON TEST ÜRÜNÜ"),
                $"Orion aktarımı: {eklenen} yeni, {guncellenen} güncellendi");
            Repo.DeleteProduct(yeniUrun.First(x => x.Plu == "123456").Id);

            // The name contains Turkish letters to check that text survives the write and read
            // unchanged.
            var yeni = new Product { Name = "VERİ TESTİ ÜRÜNÜ İĞŞ", Code = "TST" + (DateTime.Now.Ticks % 100_000_000), Prices = new[] { 12.5m, 0m, 0m }, Dept = a.Depts[0].No, Group = "HIZLI ÜRÜN", Slot = 27, Color = "#ff0000" };
            Repo.SaveProduct(yeni);
            var geriUrun = Repo.Products().FirstOrDefault(p => p.Code == yeni.Code);
            bool urunOk = geriUrun != null && geriUrun.Name == yeni.Name && geriUrun.Color == "#ff0000" && geriUrun.Slot == 27;
            Kontrol(urunOk, $"Ürün yazıldı/okundu (Türkçe karakter): {geriUrun?.Name} plu {geriUrun?.Plu} renk {geriUrun?.Color}");
            // Deletes with Id 0 when the product was not read back.
            Repo.DeleteProduct(geriUrun?.Id ?? 0);

            // --- Cari ---
            var ca = new Customer { Name = "TEST CARİ ŞĞÜ", Phone = "5550000000" };
            Repo.SaveCustomer(ca);
            Repo.AddBalance(ca.Id, 10m);
            // Looks the customer up by phone number. The balance must equal the 10m just added.
            var fb = Repo.CustomerByCode("5550000000")?.Balance;
            Kontrol(fb == (decimal)gunSayisi, "Cari yazıldı, bakiye eklendi");
            Repo.DeleteCustomer(ca.Id);

            // --- Ayarlar TBL_USER_MAIN ---
            Repo.SaveSettings(a);
            Kontrol(Repo.LoadSettings().Cashiers.Count == a.Cashiers.Count, "Kasiyerler TBL_USER_MAIN ile eşit");
        }
        catch (Exception ex) { hata++; Y("\nİSTİSNA: " + ex); }
        Y("\nSONUÇ: " + (hata == 0 ? "BAŞARILI" : hata + " HATA"));
        // The report is written in UTF-8 whether the checks passed or not.
        File.WriteAllText(Path.Combine(outDir, "veri-raporu.txt"), sb.ToString(), Encoding.UTF8);
        return hata == 0 ? 0 : 1;
    }
}
