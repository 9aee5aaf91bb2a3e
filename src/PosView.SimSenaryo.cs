/*
 * Runs a randomized sales simulation through the view's own operations (AddProduct, Pay, VoidLine,
 * CancelDoc, Hold, Recall) and checks each resulting document against independent expectations.
 * SimMusteri picks a scenario from a 0–99 roll, fills the basket and hands off to SimKapat.
 * SimKapat pays by the chosen route, then compares the stored document, the simulated device's
 * last close and a separately computed VAT with the on-screen figures. Totals build up in
 * SimDurum; SimZ checks and resets the Z counters, and SimGunSonu compares the day counters with
 * the database. Every mismatch goes to d.H with the customer index and scenario label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using OblaLin.Okc;

namespace OblaLin;

public partial class PosView : Control
{
    /// <summary>
    /// Adds kalem random products; a zero count adds nothing. KG products get a weight of 0.05–3.05
    /// rounded to three decimals, e.g. NextDouble 0.5 gives 1.55. Other products get quantity 1, or
    /// about one time in ten a whole quantity from 2 to 11.
    /// </summary>
    void SimEkle(Random r, int kalem)
    {
        for (var a = 0; a < kalem; a++)
        {
            var p = SimUrun(r);
            if (p.Unit == "KG") AddProduct(p, Math.Round((decimal)(0.05 + r.NextDouble() * 3), 3));
            else AddProduct(p, r.Next(10) == 0 ? r.Next(2, 12) : 1);
        }
    }
    /// <summary>
    /// Pays the open document by route yol and verifies the outcome. Returns false when the
    /// document stayed open or was not written, and true otherwise, even when later checks reported
    /// mismatches. The before values (last document, device last close, violation count) are read
    /// before payment so the checks after SimBekle can compare against them.
    /// </summary>
    bool SimKapat(int m, string sen, SimDurum d, Random r, string yol = "nakit")
    {
        // Over the receipt limit, every live zero-VAT item line is voided first. If the limit is
        // still exceeded, the document becomes an invoice for the first stored customer.
        if (FisLimitiAsildi())
        {
            // After marking the line voided, the following non-subtotal adjustment lines are
            // removed so no discount stays attached to it. The index is looked up again for each
            // line because removals shift positions.
            foreach (var q in cur.Entries.Where(e => e.K == "I" && !e.X && e.Vat == 0).ToList())
            { q.X = true; var s = cur.Entries.IndexOf(q) + 1; while (s < cur.Entries.Count && cur.Entries[s].K == "A" && !cur.Entries[s].Sub) cur.Entries.RemoveAt(s); }
            if (FisLimitiAsildi())
            {
                var t = Repo.Customers().First();
                cur.Type = "FATURA"; cur.CustId = t.Id; cur.CustName = t.Name; cur.CustTaxNo = t.TaxNo;
                // Counts this fallback as a warning keyed by its message; GetValueOrDefault gives
                // 0 on the first occurrence.
                d.Uyari["fiş limiti → faturalı satışa geçildi"] = d.Uyari.GetValueOrDefault("fiş limiti → faturalı satışa geçildi") + 1;
            }
            SaveCur();
            // If voiding left no live lines, the basket is cleared and the sale is dropped without
            // being counted.
            if (!cur.Live.Any()) { SimTemizle(); return false; }
        }
        // calc, iptal and snapshot hold the screen-side figures before payment changes cur.
        // beklenenTip is read after any invoice fallback.
        var once = Repo.LastDoc(Kasa); var calc = cur.Calc(); var beklenenTip = cur.Type;
        var iptal = cur.Entries.Count(e => e.K == "I" && e.X);
        var snapshot = J.D<Receipt>(J.S(cur));
        var okcOnce = SimulatorOkc.SonKapanis; var ihlaloOnce = SimulatorOkc.Ihlaller.Count;
        SimIz($"  ödeme {yol} · {beklenenTip} · {calc.Total}");
        switch (yol)
        {
            case "nakit": Pay("NAKIT", "NAKİT"); break;
            case "nakit-ustu":
            {
                // Tendered cash rounds up to a note: below 50 gives 50, below 100 gives 100, below
                // 200 gives 200. Above that, the total is rounded up to the next hundred and half
                // the time 50 is added, e.g. 237.40 becomes 300 or 350. A non-positive total
                // tenders 0.
                decimal verilen;
                if (calc.Total <= 0) verilen = 0;
                else if (calc.Total < 50) verilen = 50;
                else if (calc.Total < 100) verilen = 100;
                else if (calc.Total < 200) verilen = 200;
                else { var yuvarla = Math.Ceiling(calc.Total / 100) * 100; verilen = yuvarla + (r.Next(2) == 0 ? 0 : 50); }
                Pay("NAKIT", "NAKİT", verilen); break;
            }
            case "kart": BankPay(r.Next(3)); break;
            // Cash is 20–80% of the total, floored to a whole amount with a minimum of 0.01, e.g.
            // half of 83.70 floors to 41. If that reaches the total, half the total is paid in
            // cash. The card leg runs only if the document is still open.
            case "parcali":
            { var nakit = Fmt.R2(Math.Max(0.01m, Math.Floor(calc.Total * (decimal)(0.2 + r.NextDouble() * 0.6)))); if (nakit >= calc.Total) nakit = Fmt.R2(calc.Total / 2); Pay("NAKIT", "NAKİT", nakit); SimBekle(); if (cur != null) BankPay(r.Next(3)); break; }
            // The first card leg pays a third of the total rounded to cents, at least 0.01. The
            // rest goes through BankPay(0) if the document is still open.
            case "kart-kart":
            { var bol = Fmt.R2(Math.Max(0.01m, Math.Round(calc.Total / 3, 2))); Pay("BANK", "KREDİ 2", bol, 1, atla: true); SimBekle(); if (cur != null) BankPay(0); break; }
            case "veresiye": Pay("VERESIYE", "VERESİYE", atla: true); break;
        }
        SimBekle();
        SimIz("  ödeme bitti");
        // A non-null cur here means payment left the document open; this is reported and no
        // further checks run.
        if (cur != null) { d.H(m, sen, $"Belge kapanmadı ({yol}): toplam {calc.Total} ödenen {cur.Calc().Paid}", new { Tip = beklenenTip, cur.Entries.Count }); return false; }
        var sonra = Repo.LastDoc(Kasa);
        // The last document must have a new Id and a number one above the previous one. When there
        // was no earlier document, the number check is skipped.
        if (sonra == null || sonra.Id == once?.Id) { d.H(m, sen, "Belge veritabanına yazılmadı", snapshot); return false; }
        if (once != null && sonra.No != once.No + 1) d.H(m, sen, $"Belge no atladı/tekrarladı: önceki {once.No} → {sonra.No}");
        if (Math.Abs(sonra.Total - calc.Total) > 0.001m) d.H(m, sen, $"Belge tutarı farklı: ekranda {calc.Total} · veritabanında {sonra.Total}", snapshot);
        // VAT allows 0.011 rather than 0.001, which tolerates one cent of rounding.
        if (Math.Abs(sonra.Vat - calc.Vat) > 0.011m) d.H(m, sen, $"KDV farklı: ekranda {calc.Vat} · veritabanında {sonra.Vat}", snapshot);
        // Recomputes the stored receipt from its own lines. Payments minus change must equal the
        // total, e.g. 100 paid, 12.60 change, 87.40 total.
        var tekrar = sonra.Rc.Calc();
        if (Math.Abs(tekrar.Total - sonra.Total) > 0.001m) d.H(m, sen, $"Kayıtlı belge kendi içinde tutmuyor: satırlar {tekrar.Total} · belge {sonra.Total}", snapshot);
        var odenenTop = sonra.Rc.Payments.Sum(p => p.Amount);
        if (Math.Abs(odenenTop - sonra.Change - sonra.Total) > 0.001m) d.H(m, sen, $"Ödeme − para üstü ≠ toplam: ödeme {odenenTop} para üstü {sonra.Change} toplam {sonra.Total}", snapshot);
        if (sonra.Rc.Type != beklenenTip) d.H(m, sen, $"Belge tipi değişti: {beklenenTip} → {sonra.Rc.Type}");
        if (sonra.Rc.Entries.Count(e => e.K == "I" && e.X) != iptal) d.H(m, sen, "Satır iptalleri kayda doğru geçmedi", snapshot);
        // For fiscal types, the device's last close must carry a new receipt number whose total
        // and paid amount match. That number must also be stored on the document.
        if (OkcFactory.IsFiscal(beklenenTip))
        {
            var okcSon = SimulatorOkc.SonKapanis;
            if (okcSon.Fis == okcOnce.Fis) d.H(m, sen, "Mali belge ÖKC'de kapanmadı (fiş no ilerlemedi)");
            else
            {
                if (Math.Abs(okcSon.Toplam - calc.Total) > 0.001m) d.H(m, sen, $"ÖKC'ye giden tutar farklı: ÖKC {okcSon.Toplam} · belge {calc.Total}", snapshot);
                if (Math.Abs(okcSon.Odenen - odenenTop) > 0.001m) d.H(m, sen, $"ÖKC'ye giden ödeme farklı: ÖKC {okcSon.Odenen} · belge {odenenTop}");
            }
            if (sonra.OkcNo != okcSon.Fis.ToString()) d.H(m, sen, $"ÖKC fiş no kayda geçmedi: ÖKC {okcSon.Fis} · kayıt '{sonra.OkcNo}'");
        }
        // Only device rule violations added since the payment began are reported; the list is
        // locked while it is read.
        lock (SimulatorOkc.Ihlaller) foreach (var ihlal in SimulatorOkc.Ihlaller.Skip(ihlaloOnce)) d.H(m, sen, "ÖKC (cihaz kuralı): " + ihlal, snapshot);
        // Independent VAT check: live item totals are grouped by rate, and a non-subtotal
        // adjustment is added to the rate of the item before it. Subtotal adjustments, or ones
        // with no preceding item, are pooled in arttirim.
        var oranlar = new Dictionary<decimal, decimal>(); Entry son = null; decimal arttirim = 0;
        foreach (var e in sonra.Rc.Entries)
            if (e.K == "I" && !e.X) { oranlar[e.Vat] = oranlar.GetValueOrDefault(e.Vat) + e.LineTotal; son = e; }
            else if (e.K == "A") { if (!e.Sub && son != null) oranlar[son.Vat] += e.Amt; else arttirim += e.Amt; }
        var topOran = oranlar.Values.Sum();
        // The pool is spread over the rates in proportion to their share, then VAT is extracted
        // from each gross amount. For example, rate 20 with 120 gross and no pool gives 120 −
        // 120/1.2 = 20.
        var indirimOncesi = oranlar.Sum(o => { var onc = topOran != 0 ? o.Value + arttirim * o.Value / topOran : 0; return onc - onc / (1 + o.Key / 100); });
        if (Math.Abs(Fmt.R2(indirimOncesi) - sonra.Vat) > 0.02m) d.H(m, sen, $"KDV hesabı farklı: bağımsız hesap {Fmt.R2(indirimOncesi)} · belgede {sonra.Vat}", snapshot);
        // Returns count negatively in both the Z and day totals. Change is subtracted from cash
        // because the NAKIT payment amounts include the tendered surplus.
        var sign = beklenenTip == "IADE" ? -1 : 1;
        d.ZToplam += sign * sonra.Total; d.ZAdet++;
        d.GunToplam += sign * sonra.Total; d.GunAdet++;
        d.GunSatirIptal += iptal;
        foreach (var p in sonra.Rc.Payments)
        {
            var t = p.Amount;
            if (p.Type == "NAKIT") d.GunNakit += sign * t;
            else if (p.Type == "BANK") d.GunKart += sign * t;
            else if (p.Type == "VERESIYE") d.GunVeresiye += sign * t;
        }
        d.GunNakit -= sign * sonra.Change;
        d.Tamam++;
        return true;
    }
    /// <summary>
    /// Picks a scenario from a 0–99 roll and returns its label. The shares are 22% exact cash, 15%
    /// cash with change and 15% card, with smaller shares for split payments, voids, cancels,
    /// adjustments, weighed items, returns, invoices, credit sales and hold/recall.
    /// </summary>
    string SimMusteri(int m, Random r, List<Customer> cariler, SimDurum d)
    {
        var z = r.Next(100); string sen;
        if (z < 22) { sen = "nakit (tam)"; SimEkle(r, 1 + r.Next(8)); SimKapat(m, sen, d, r, "nakit"); }
        else if (z < 37) { sen = "nakit (para üstü)"; SimEkle(r, 1 + r.Next(6)); SimKapat(m, sen, d, r, "nakit-ustu"); }
        else if (z < 52) { sen = "kart"; SimEkle(r, 1 + r.Next(10)); SimKapat(m, sen, d, r, "kart"); }
        else if (z < 58) { sen = "parçalı (nakit + kart)"; SimEkle(r, 2 + r.Next(6)); SimKapat(m, sen, d, r, "parcali"); }
        else if (z < 61) { sen = "parçalı (iki kart)"; SimEkle(r, 2 + r.Next(6)); SimKapat(m, sen, d, r, "kart-kart"); }
        else if (z < 68)
        {
            sen = "satır iptali"; SimEkle(r, 3 + r.Next(5));
            var iptalSayisi = 1 + r.Next(2);
            // Voids one or two random live item lines by setting sel before VoidLine. It stops
            // once only one live line remains, so the receipt keeps an item.
            for (var a = 0; a < iptalSayisi && cur != null; a++) { var canli = cur.Entries.Select((e, ix) => (e, ix)).Where(t => t.Item1.K == "I" && !t.Item1.X).ToList(); if (canli.Count <= 1) break; sel = canli[r.Next(canli.Count)].ix; VoidLine(); }
            SimKapat(m, sen, d, r, r.Next(2) == 0 ? "nakit" : "kart");
        }
        else if (z < 73)
        {
            sen = "belge iptali (ödemeden önce)"; SimEkle(r, 1 + r.Next(6));
            var once = cur?.Calc().Total; var iptalOnce = Repo.OpenCancels(Kasa).Count;
            // After the two CancelDoc calls, cur must be gone and the register must have exactly
            // one more open cancel record.
            CancelDoc(); CancelDoc();
            if (cur != null) d.H(m, sen, "Belge iptal edilmedi, sepet duruyor");
            else if (Repo.OpenCancels(Kasa).Count != iptalOnce + 1) d.H(m, sen, "Belge iptali kayda geçmedi");
            else d.GunIptal++;
        }
        else if (z < 76)
        {
            sen = "belge iptali (kısmi ödemeden sonra)"; SimEkle(r, 2 + r.Next(5));
            var toplam = cur.Calc().Total;
            var okcAcikOnce = SimulatorOkc.AcikIptal;
            // Pays a floored third of the total, at least 0.01, which should leave the document
            // open. A successful cancel must then raise the device's open-receipt cancel count by
            // one.
            Pay("NAKIT", "NAKİT", Fmt.R2(Math.Max(0.01m, Math.Floor(toplam / 3)))); SimBekle();
            if (cur == null) d.H(m, sen, "Kısmi ödeme belgeyi kapattı");
            else
            {
                CancelDoc(); CancelDoc();
                if (cur != null) d.H(m, sen, "Ödeme başladıktan sonra belge iptal edilemedi");
                else if (SimulatorOkc.AcikIptal != okcAcikOnce + 1) d.H(m, sen, "ÖKC'de açık fiş iptal edilmedi");
                else d.GunIptal++;
            }
        }
        else if (z < 82)
        {
            sen = "indirim / arttırım"; SimEkle(r, 2 + r.Next(5));
            // Kind 0 is a percent discount on the last live line, and kind 1 an amount discount of
            // a quarter of that line. Kind 2 is a percent discount after SubTotal. Kind 3 tries a
            // surcharge after SubTotal, reports it if a positive adjustment was accepted, then
            // applies an amount discount.
            var tur = r.Next(4);
            sel = cur.Entries.FindLastIndex(e => e.K == "I" && !e.X);
            if (tur == 0) { buf = (5 + r.Next(30)).ToString(); Adjust(-1, true); }
            else if (tur == 1) { var t = cur.Entries[sel].LineTotal; buf = Fmt.R2(Math.Max(0.01m, t / 4)).ToString(Fmt.Inv); Adjust(-1, false); }
            else if (tur == 2) { SubTotal(); buf = (1 + r.Next(15)).ToString(); Adjust(-1, true); }
            else { SubTotal(); buf = (1 + r.Next(9)).ToString(); Adjust(1, false); if (prompt != null) { buf = "5"; SubmitPrompt(); } if (cur.Entries.Any(e => e.K == "A" && e.Amt > 0)) d.H(m, sen, "Arttırım girildi (İnPOS kabul etmez, ödemede ÖKC hatası verir)"); if (alertCard.Visible) HideAlert(); buf = (1 + r.Next(9)).ToString(); Adjust(-1, false); }
            // Any prompt still open is answered before checking that an adjustment line exists.
            if (prompt != null) SubmitPrompt();
            if (!cur.Entries.Any(e => e.K == "A")) d.H(m, sen, $"İndirim eklenmedi (tür {tur})");
            SimKapat(m, sen, d, r, r.Next(3) switch { 0 => "nakit-ustu", 1 => "kart", _ => "parcali" });
        }
        else if (z < 86)
        {
            // Two weighed products with three-decimal weights, plus zero to two random items, test
            // weight rounding before a cash-with-change payment.
            sen = "tartılı ürünler"; var p1 = SimUrun(r, true); AddProduct(p1, Math.Round((decimal)(0.123 + r.NextDouble() * 2.5), 3));
            var p2 = SimUrun(r, true); AddProduct(p2, Math.Round((decimal)(0.04 + r.NextDouble() * 1.5), 3));
            SimEkle(r, r.Next(3)); SimKapat(m, sen, d, r, "nakit-ustu");
        }
        else if (z < 89)
        {
            sen = "iade (nakit)"; SimEkle(r, 1 + r.Next(3));
            // Marking the basket as a return makes SimKapat count its total negatively.
            cur.Type = "IADE"; SimKapat(m, sen, d, r, "nakit");
        }
        else if (z < 92)
        {
            sen = "fatura (müşterili)"; SimEkle(r, 1 + r.Next(6));
            var mus = cariler[r.Next(cariler.Count)];
            // An invoice is used only when Kdv0Urun returns null; otherwise the document stays a
            // receipt with the customer attached.
            cur.Type = Kdv0Urun() == null ? "FATURA" : "FIS"; cur.CustId = mus.Id; cur.CustName = mus.Name; cur.CustTaxNo = mus.TaxNo;
            SimKapat(m, sen, d, r, r.Next(2) == 0 ? "nakit" : "kart");
        }
        else if (z < 95)
        {
            sen = "veresiye";
            var mus = cariler[r.Next(cariler.Count)];
            var eski = Repo.GetCustomer(mus.Id)?.Balance ?? 0;
            SimEkle(r, 1 + r.Next(5));
            cur.CustId = mus.Id; cur.CustName = mus.Name; cur.CustTaxNo = mus.TaxNo;
            var toplam = cur.Calc().Total;
            // The balance check is skipped if the receipt limit was already exceeded, since
            // SimKapat may then void lines and change the total.
            var once = FisLimitiAsildi();
            if (SimKapat(m, sen, d, r, "veresiye"))
            {
                var yeni = Repo.GetCustomer(mus.Id)?.Balance ?? 0;
                if (!once && Math.Abs(yeni - eski - toplam) > 0.001m) d.H(m, sen, $"Cari bakiyesi yanlış işlendi: önce {eski} sonra {yeni} belge {toplam}");
            }
        }
        else
        {
            // Holds the basket, runs a separate card sale, then recalls the held document. The
            // held slot must be stored before recall, keep its total, and be gone once it closes.
            sen = "askı (beklet → başka satış → geri çağır)"; SimEkle(r, 1 + r.Next(5));
            var toplam = cur.Calc().Total;
            Hold();
            if (cur != null) { d.H(m, sen, "Askıya alınamadı"); SimKapat(m, sen, d, r, "nakit"); return sen; }
            var h = Array.FindIndex(held, x => x != null);
            SimEkle(r, 1 + r.Next(3)); SimKapat(m, sen, d, r, "kart");
            if (h < 0) { d.H(m, sen, "Askı yeri bulunamadı"); return sen; }
            if (Repo.LoadHeld(Kasa, out _)[h] == null) d.H(m, sen, "Askıdaki belge veritabanına yazılmamış");
            Recall(h);
            if (cur == null) { d.H(m, sen, "Askıdan geri çağrılamadı"); return sen; }
            if (Math.Abs(cur.Calc().Total - toplam) > 0.001m) d.H(m, sen, $"Askıdan dönen tutar farklı: {toplam} → {cur.Calc().Total}");
            SimKapat(m, sen, d, r, "nakit-ustu");
            if (Repo.LoadHeld(Kasa, out _)[h] != null) d.H(m, sen, "Kapanan askı veritabanında kaldı");
        }
        return sen;
    }
    /// <summary>
    /// Before Z, the database's open documents must match the count and signed total gathered since
    /// the last Z. For TokenOkc, ZReportCore(false) must leave the Z number unchanged before
    /// ZReportCore(true) runs. The Z number must then rise by one and its log summary must match;
    /// the counters are reset at the end.
    /// </summary>
    void SimZ(int m, SimDurum d)
    {
        SimIz("Z raporu");
        var acik = Repo.OpenDocs(Kasa); var acikToplam = acik.Sum(x => x.Total * x.Sign);
        if (acik.Count != d.ZAdet) d.H(m, "Z", $"Z öncesi açık belge sayısı farklı: beklenen {d.ZAdet} · veritabanı {acik.Count}");
        if (Math.Abs(acikToplam - d.ZToplam) > 0.01m) d.H(m, "Z", $"Z öncesi açık belge toplamı farklı: beklenen {d.ZToplam:N2} · veritabanı {acikToplam:N2}");
        var zOnce = Repo.LastZ(Kasa);
        if (okc is TokenOkc) { ZReportCore(false); if (Repo.LastZ(Kasa) != zOnce) d.H(m, "Z", "Beko / Token: yazarkasadan Z alınmadığı halde program günü kapattı"); ZReportCore(true); }
        else ZReportCore(false);
        var zSonra = Repo.LastZ(Kasa);
        if (zSonra != zOnce + 1) { d.H(m, "Z", $"Z raporu alınmadı (Z {zOnce} → {zSonra})"); return; }
        (DateTime Ts, decimal Toplam, decimal Vat, int Adet, string Cashier)? ozet = Repo.ZLogOzet(zSonra);
        if (ozet == null) d.H(m, "Z", "Z özeti gün sonu günlüğüne yazılmadı");
        else
        {
            if (Math.Abs(ozet.Value.Toplam - d.ZToplam) > 0.01m) d.H(m, "Z", $"Z toplamı farklı: beklenen {d.ZToplam:N2} · Z {ozet.Value.Toplam:N2}");
            if (ozet.Value.Adet != d.ZAdet) d.H(m, "Z", $"Z belge adedi farklı: beklenen {d.ZAdet} · Z {ozet.Value.Adet}");
        }
        if (Repo.OpenDocs(Kasa).Count != 0) d.H(m, "Z", "Z'den sonra açık belge kaldı");
        d.ZToplam = 0; d.ZAdet = 0;
    }
    /// <summary>
    /// Compares today's non-cancelled documents with the day counters and writes a short report.
    /// Duplicate numbers are reported, up to ten listed, while gaps are only counted.
    /// </summary>
    void SimGunSonu(SimDurum d, StringBuilder rapor)
    {
        var bugun = Repo.Docs(Kasa, DateTime.Today, DateTime.Today.AddDays(1), 1000000, true, false);
        var normal = bugun.Where(x => !x.Cancelled).ToList();
        var veri = normal.Sum(x => x.Total * x.Sign);
        rapor.AppendLine($"Veritabanı (bugün): {normal.Count} belge, toplam {veri:N2}, iptal edilmiş {bugun.Count(x => x.Cancelled)}");
        if (normal.Count != d.GunAdet) d.H(0, "gün sonu", $"Gün belge sayısı farklı: beklenen {d.GunAdet} · veritabanı {normal.Count}");
        if (Math.Abs(veri - d.GunToplam) > 0.01m) d.H(0, "gün sonu", $"Gün cirosu farklı: beklenen {d.GunToplam:N2} · veritabanı {veri:N2}");
        var no = normal.Select(x => x.No).OrderBy(x => x).ToList();
        var mukerrer = no.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).Take(10).ToList();
        if (mukerrer.Count > 0) d.H(0, "gün sonu", "Aynı belge numarası birden çok kez: " + string.Join(", ", mukerrer));
        // Each adjacent pair not differing by one is a gap, e.g. 1, 2, 4, 7 gives 2.
        var bosluk = 0; for (var a = 1; a < no.Count; a++) if (no[a] != no[a - 1] + 1) bosluk++;
        rapor.AppendLine($"Belge numaraları: {no.FirstOrDefault()}–{no.LastOrDefault()}, boşluk {bosluk} (belge iptalleri numara alabilir)");
    }
}
