/*
 * Adds register-report screens to the POS view, along with a few smaller actions: showing the last
 * document, the price-level menu, the receipt header lines and the X report. Each report screen
 * builds a pair of callbacks for preview and print. Each callback returns an error message, or a
 * title plus a job to run on the register. MbEkran runs that job through MbCalistir, which allows
 * one request at a time on a background task and returns to the UI thread to show the text or a
 * toast. Previews read Z data from the register and parse it with ZOzet and MbOnIzleme, while
 * print jobs send the register's own print commands.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Net.Http;
using System.Security.Cryptography;
using OblaLin.Okc;

namespace OblaLin {
// ============================================================
//  POS EKRANI
// ============================================================
public partial class PosView : Control {

    // Son belge (bu oturumda kesilen ya da kayıtlı son belge)
    void ShowLastDoc() {
        // The document cut in this session wins; in TestMode there is no fallback to the
        // repository, so nothing is shown until a document has been cut.
        var d = done ?? (TestMode ? null : Repo.LastDoc(Kasa));
        if (d == null) { this.Toast("Kayıtlı belge yok.", BK.Info, 3500); return; }
        ShowSheet(new TextSheet("Belge " + Fmt.No6(d.No), Reports.DocText(d, A), null));
    }

    // Fiyat tipi ve fiyatlı ürün satışı menüsü
    void PriceMenu() {
        // A null or empty price name becomes an empty subtitle rather than null.
        string Ad(int i) => string.IsNullOrEmpty(A.PriceNames[i]) ? "" : A.PriceNames[i];
        ShowSheet(new ChoiceSheet("Fiyat", new List<(string, List<Choice>)> {
            ("Fiyat Tipi", new List<Choice> {
                new Choice("1. fiyat", () => SetLevel(1), Ad(0), 0) { Selected = level == 1 },
                new Choice("2. fiyat", () => SetLevel(2), Ad(1), 0) { Selected = level == 2 },
                new Choice("3. fiyat", () => SetLevel(3), Ad(2), 0) { Selected = level == 3 } }),
            ("Satış", new List<Choice> {
                new Choice("Fiyatlı Ürün Satışı", () => Perm(9, () =>
                    AskNum("Satış Fiyatı (₺)", v => {
                        // The entered amount (capped at 9999999) is kept in pendPrice for the next
                        // product pick, as the display prompt tells the cashier.
                        pendPrice = v;
                        SetDisp("Fiyatlı satış " + T.Money(v), "ürün seçin", "");
                    }, "", 9999999m)), "sonraki ürün bu fiyattan", 0) })
        }, 230f, 78f, false));
    }

    /// <summary>
    /// The grid is re-rendered before the display update, so product tiles show the new price level
    /// when its name appears.
    /// </summary>
    void SetLevel(int l) {
        level = l;
        RenderGrid();
        SetDisp("Fiyat Tipi", LevelName(), "");
    }

    // ---------------- MALİ BELLEK RAPORU ----------------
    // Bağlı yazarkasa İnPOS değilse mali bellek raporları alınamaz
    InposOkc InposKasa() {
        // Any other register type returns null after the warning toast, so callers only need a
        // null check.
        if (okc is InposOkc ip) return ip;
        this.Toast("Mali bellek raporları yalnız İnPOS yazarkasa bağlıyken alınır.", BK.Warning, 5000);
        return null;
    }

    // Yazarkasa isteği arka planda çalıştırılır; aynı anda yalnız bir istek
    void MbCalistir(string ne, Func<OkcResult> istek, Action<OkcResult> bitince) {
        // The flag is read and set on the UI thread and cleared only inside the UI callback, so a
        // second request made while one is running is refused rather than queued.
        if (mbCalisiyor) { this.Toast("Yazarkasa işlemi sürüyor, lütfen bekleyin.", BK.Warning, 2500); return; }
        mbCalisiyor = true;
        UseWaitCursor = true;
        this.Toast(ne + " yazarkasadan isteniyor…", BK.Info, 60000);
        Task.Run(() => {
            OkcResult r;
            // Exceptions from the job, including parse errors inside it, become a failed result
            // instead of ending the background task.
            try { r = istek(); }
            catch (Exception ex) { r = OkcResult.Fail(ex.Message); }
            UI(() => {
                mbCalisiyor = false;
                UseWaitCursor = false;
                this.Toast("", BK.Info, 1);
                // An exception in the completion handler is shown as a danger toast that has no
                // timeout.
                try { bitince(r); }
                catch (Exception ex) { this.Toast(ex.Message, BK.Danger, 0); }
            });
        });
    }

    // Otomatik rapor verisi tek metne indirgenir;
    // alt alta yığılmasın diye art arda gelen boş satırlar teke düşürülür
    static string MbMetin(OkcResult r) {
        // CRLF and lone CR are normalised to LF first, so the blank-line regex only has to handle
        // one line ending.
        string m = string.IsNullOrWhiteSpace(r.Veri)
            ? "Yazarkasa bu aralık için veri döndürmedi."
            : r.Veri.Replace("\r\n", "\n").Replace("\r", "\n");
        // Three or more line breaks separated only by spaces or tabs collapse to one blank line;
        // for example, "a\n\n\n\nb" becomes "a\n\nb", while "a\n\nb" is left unchanged.
        return Regex.Replace(m, @"\n[ \t]*\n([ \t]*\n)+", "\n\n");
    }

    // Mali bellek raporu ekranı: önce kağıt çıkarmadan GÖRÜNTÜLE, sonra isteyen YAZDIR.
    // goruntule(değerler, ekran) ve yazdir(değerler, ekran) bir (hata, baslik, hazirla, hazir)
    // döndürür: hata doluysa gösterilir, yoksa hazirla yazarkasada çalıştırılır.
    void MbEkran(string baslik, string[] etiketler, string[] ilk,
                 Func<string[], RaporSheet, (string hata, string baslik, Func<OkcResult> hazirla, bool hazir)> goruntule,
                 Func<string[], RaporSheet, (string hata, string baslik, Func<OkcResult> hazirla, bool hazir)> yazdir,
                 string not = "", bool tarih = false) {
        // A non-null error never reaches the register. When hazir is true the returned text is
        // shown in the sheet; otherwise the result's Veri is only flashed as a success toast.
        void Isle((string hata, string baslik, Func<OkcResult> hazirla, bool hazir) k, RaporSheet s) {
            if (k.hata != null) { this.Toast(k.hata, BK.Warning, 3500); return; }
            MbCalistir(k.baslik, k.hazirla, r => {
                if (!r.Ok) this.Toast(r.Message, BK.Danger, 0);
                else if (k.hazir) s.Goster(MbMetin(r), true);
                else this.Toast(r.Veri, BK.Success, 4000);
            });
        }
        // Both buttons pass the sheet itself along, so print callbacks can read text that was
        // previewed earlier (s.Metin).
        ShowSheet(new RaporSheet(baslik, not,
            (v, s) => Isle(goruntule(v, s), s),
            (v, s) => Isle(yazdir(v, s), s),
            etiketler, null, tarih));
    }

    // Son alınmış Z raporu numarası; bundan büyük Z isteyenin raporu henüz alınmamış demektir
    static (int sonZ, OkcResult hata) AlinmisSonZ(InposOkc ip) {
        // GuncelZ reports the Z that is currently open, so the last Z actually taken is one less;
        // for example, 42 gives 41, and 1 or less means none has been taken yet.
        var r = ip.GuncelZ();
        if (!r.Ok) return (0, r);
        if (!int.TryParse(r.Veri, out int guncel))
            return (0, OkcResult.Fail("Yazarkasanın Z numarası okunamadı."));
        if (guncel <= 1)
            return (0, OkcResult.Fail("Yazarkasada henüz alınmış Z raporu yok."));
        return (guncel - 1, null);
    }

    // Tarih aralığındaki Z numaraları Z raporu başlığındaki gün olarak bulunur.
    // Z raporu alınmamış günler asla yazdırılmaz: hiç Z günü aralıkta yoksa
    // yazarkasaya komut gönderilmeden hata döner.
    static (List<(int z, DateTime? gun, string devir, string kdv)> zler, OkcResult hata) TarihtekiZler(InposOkc ip, DateTime d1, DateTime d2) {
        var (sonZ, hata) = AlinmisSonZ(ip);
        if (hata != null) return (null, hata);

        var zler = new List<(int z, DateTime? gun, string devir, string kdv)>();
        // The walk goes backwards from the last Z and reads at most 150 reports. Reports without a
        // readable date are skipped, and the loop stops at the first one dated before d1. For
        // example, with sonZ=50 and a range covering Z 47–48, Z 50 and 49 are passed over, 48 and
        // then 47 are inserted, and Z 46 breaks the loop.
        for (int z = sonZ, say = 0; z >= 1 && say < 150; z--, say++) {
            var r = ip.ZVerisi(z);
            if (!r.Ok) return (null, r);
            var ozet = ZOzet(MbMetin(r));
            if (!ozet.gun.HasValue) continue;
            if (ozet.gun.Value.Date < d1.Date) break;
            if (ozet.gun.Value.Date <= d2.Date) zler.Insert(0, (z, ozet.gun, ozet.devir, ozet.kdv));
        }
        // An empty result returns an error before any print command, so days without a Z report
        // are never sent to the register.
        if (zler.Count == 0)
            return (null, OkcResult.Fail(Fmt.D(d1) + " – " + Fmt.D(d2) + " aralığında alınmış Z raporu yok.\n" +
                "Z raporu alınmamış günün mali bellek raporu alınamaz; yazarkasaya gönderilmedi."));
        return (zler, null);
    }

    // Z Kopyası
    void MbZKopya() {
        // InposKasa has already shown its warning when it returns null.
        var ip = InposKasa(); if (ip == null) return;
        // Text that isn't a number shows the prompt; range checks happen inside ZKopyasi.
        MbEkran("Z Kopyası", new[] { "Z No" }, null,
            (v, s) => int.TryParse(v[0], out int z) ? Raporlar.ZKopyasi(ip, z, false) : ("Z numarasını girin", null, null, false),
            (v, s) => int.TryParse(v[0], out int z) ? Raporlar.ZKopyasi(ip, z, true, s.Metin) : ("Z numarasını girin", null, null, false));
    }

    // Rapor merkezinin ve Mb* ekranlarının ortak yazarkasa raporları: (hata, başlık, yazarkasa işi, metin gösterilsin)
    internal static class Raporlar {
        // Z Kopyası: yazdir=false önizleme (kağıt çıkmaz), true ise metin'deki (ya da okunan) Z'nin kopyası basılır
        internal static (string, string, Func<OkcResult>, bool) ZKopyasi(InposOkc ip, int z, bool yazdir, string metin = "") {
            if (ip == null) return RaporYok();
            // Z numbers outside 1–65535 are rejected before any register call.
            if (z <= 0 || z > 65535) return ("Z numarasını girin", null, null, false);
            if (!yazdir)
                return (null, "Z " + z + " kopyası yazarkasadan okunuyor", () => {
                    // The preview checks the last Z first, so an untaken Z gives a clear message
                    // instead of whatever ZVerisi would return.
                    var (sonZ, hata) = AlinmisSonZ(ip);
                    if (hata != null) return hata;
                    if (z > sonZ) return OkcResult.Fail($"Z {z} henüz alınmamış. Yazarkasada alınmış son Z raporu: {sonZ}.");
                    return ip.ZVerisi(z);
                }, true);
            // The previewed text comes from the UI thread, before the background task runs. If
            // nothing has been previewed, it is empty and the report is fetched from the
            // register instead.
            metin ??= ""; // önce görüntülenen rapordan (doğrulanmış EKÜ / belge); yoksa yazarkasadan
            return (null, "Z " + z + " kopyası yazarkasadan yazdırılıyor", () => {
                if (metin.Length == 0) {
                    var (sonZ, hata) = AlinmisSonZ(ip);
                    if (hata != null) return hata;
                    if (z > sonZ) return OkcResult.Fail($"Z {z} henüz alınmamış. Yazarkasada alınmış son Z raporu: {sonZ}.");
                    var raporu = ip.ZVerisi(z);
                    if (!raporu.Ok) return raporu;
                    // The fetched text is assigned to the captured variable, so the EKÜ and
                    // document number parsing below works the same way as it does for previewed
                    // text.
                    metin = MbMetin(raporu);
                }
                // The \S stands for any single non-space character after "Fi" and "EK". For
                // example, a line such as "Fi? No : 0042" yields 42.
                var fiMatch = Regex.Match(metin, @"Fi\S\s*No\s*:\s*(\d+)", RegexOptions.IgnoreCase);
                var ekMatch = Regex.Match(metin, @"EK\S\s*No\s*:\s*(\d+)", RegexOptions.IgnoreCase);
                // Son belge / EKÜ numarası Z raporunda bulunursa kopya doğrudan istenen Z'den basılır
                if (fiMatch.Success && ekMatch.Success
                    && uint.TryParse(fiMatch.Groups[1].Value, out uint belgeNo)
                    && uint.TryParse(ekMatch.Groups[1].Value, out uint eruNo) && belgeNo > 0 && eruNo > 0) {
                    // The copy is requested with the EKÜ number, the requested Z and the document
                    // number read from the report text.
                    var r = ip.FisKopya(eruNo, (uint)z, belgeNo);
                    if (!r.Ok && !r.Message.Contains("InvalidOperation")) return r; // yazılmış gibi dönebiliyor: teşhis edilemeyene güven
                    // Failures whose message contains "InvalidOperation" also end up here and are
                    // reported as printed.
                    return new OkcResult { Ok = true, Veri = $"Z KOPYASI YAZARKASADAN YAZDIRILDI (EKÜ {eruNo} · Z {z} · belge {belgeNo})" };
                }
                // This also covers numbers that are zero or don't fit a uint.
                return OkcResult.Fail("Z raporunun EKÜ ve belge numarası rapor metninden okunamadı; kopya basılamadı.");
            }, false);
        }

        // İki Z Arası: yazdir=false programda derlenen önizleme (en çok 100 Z), true ise resmî rapor yazarkasadan
        internal static (string, string, Func<OkcResult>, bool) IkiZArasi(InposOkc ip, int z1, int z2, bool yazdir, string metin = "") {
            if (ip == null) return RaporYok();
            // This requires 1 ≤ z1 ≤ z2 ≤ 65535.
            if (z1 <= 0 || z2 < z1 || z2 > 65535) return ("Z numaralarını girin (ilk ≤ son)", null, null, false);
            if (!yazdir) {
                // The difference must be at most 99: Z 1–100 (100 reports) is allowed, while 1–101
                // is refused.
                if (z2 - z1 >= 100) return ("Önizleme en çok 100 Z içindir; daha geniş aralığı doğrudan «Yazarkasadan Yazdır» ile alın", null, null, false);
                return (null, $"Z {z1} – {z2} önizlemesi hazırlanıyor (kağıt çıkmaz)", () => {
                    var (sonZ, hata) = AlinmisSonZ(ip);
                    if (hata != null) return hata;
                    if (z1 > sonZ) return OkcResult.Fail($"Z {z1} henüz alınmamış. Yazarkasada alınmış son Z raporu: {sonZ}.");
                    var liste = new List<(int, DateTime?, string, string)>();
                    // The upper end is clamped to the last Z taken, so untaken Z numbers are left
                    // out of the list even though the title still shows the requested z2.
                    for (int z = z1; z <= Math.Min(z2, sonZ); z++) {
                        var r = ip.ZVerisi(z);
                        if (!r.Ok) return r;
                        var o = ZOzet(MbMetin(r));
                        liste.Add((z, o.gun, o.devir, o.kdv));
                    }
                    // The summary is built on the background task and returned as Veri, which Isle
                    // shows in the sheet.
                    return new OkcResult { Ok = true, Veri = MbOnIzleme($"Z {z1} – {z2}", liste) };
                }, true);
            }
            return (null, $"Mali bellek raporu (Z {z1} – {z2}) yazarkasadan yazdırılıyor", () => {
                var (sonZ, hata) = AlinmisSonZ(ip);
                if (hata != null) return hata;
                // Only the start is checked; the end is clamped on the next line, so a range
                // reaching past the last Z prints up to sonZ.
                if (z1 > sonZ) return OkcResult.Fail($"Z {z1} henüz alınmamış. Yazarkasada alınmış son Z raporu: {sonZ}.\nYazarkasaya gönderilmedi.");
                return ip.MaliBellekZ(z1, Math.Min(z2, sonZ));
            }, true);
        }
    }

    // Z raporu otomatik verisinden gün ve toplam satış/KDV ayıklanır
    static (DateTime? gun, string devir, string kdv) ZOzet(string metin) {
        // Multiline makes ^ match at each line start, so every pattern is anchored to the start of
        // a report line.
        const RegexOptions rx = RegexOptions.IgnoreCase | RegexOptions.Multiline;
        string Sayi(string desen) {
            // After the label, the pattern skips any non-digit characters on the same line, then
            // an optional '*', then takes an amount with dot grouping and two comma decimals; for
            // example, "*1.234,56" gives "1.234,56".
            var m = Regex.Match(metin, desen + @"[^\d\n]*\*?\s*([\d.]+,\d{2})", rx);
            return m.Success ? m.Groups[1].Value : null;
        }
        // The day is the first line that starts with a dd.MM.yyyy date; if there is none, gun
        // stays null and TarihtekiZler skips that Z.
        var g = Regex.Match(metin, @"^\s*(\d{2}\.\d{2}\.\d{4})", rx);
        DateTime? gun = g.Success && DateTime.TryParseExact(g.Groups[1].Value, "dd.MM.yyyy", null, DateTimeStyles.None, out var d) ? d : null;
        // A second label is tried when the first is missing, and "?" marks an amount that could
        // not be found.
        string devir = Sayi(@"^\s*Br\S+t\b")
            ?? Sayi(@"^\s*NET\s+C\S+RO")
            ?? "?";
        string kdv = Sayi(@"^\s*TOP(LAM)?\s*KDV")
            ?? Sayi(@"^\s*KDV\s+TOPLAM")
            ?? "?";
        return (gun, devir, kdv);
    }

    // Mali bellek raporu önizlemesi: seçilen Z raporlarının günlük devirlerini toplayan
    // programda hazırlanan rapor metni
    static string MbOnIzleme(string baslik, List<(int z, DateTime? gun, string devir, string kdv)> l) {
        var b = new StringBuilder();
        b.AppendLine("MALİ BELLEK RAPORU · ÖN İZLEME");
        b.AppendLine(baslik);
        b.AppendLine("(Z verilerinden programda derlendi;");
        b.AppendLine(" resmî rapor «Yazarkasadan Yazdır» ile alınır)");
        b.AppendLine();
        decimal devirT = 0, kdvT = 0;
        foreach (var z in l) {
            b.AppendLine($"Z {z.z:0000}   {(z.gun.HasValue ? Fmt.D(z.gun.Value) : "")}");
            // An 18-character label plus a 12-character amount gives a 30-character row, matching
            // the 30-dash rule below.
            b.AppendLine("TOPLAM SATIŞ".PadRight(18) + ("*" + z.devir).PadLeft(12));
            b.AppendLine("TOPLAM KDV".PadRight(18) + ("*" + z.kdv).PadLeft(12));
            b.AppendLine();
            // A "?" or unparsable amount is still printed on its row but adds nothing to the
            // total.
            if (decimal.TryParse(z.devir, NumberStyles.Number, Fmt.Tr, out var d)) devirT += d;
            if (decimal.TryParse(z.kdv, NumberStyles.Number, Fmt.Tr, out var k)) kdvT += k;
        }
        b.AppendLine(new string('-', 30));
        b.AppendLine("TOPLAM".PadRight(18) + ("*" + devirT.ToString("N2", Fmt.Tr)).PadLeft(12));
        b.AppendLine("KDV".PadRight(18) + ("*" + kdvT.ToString("N2", Fmt.Tr)).PadLeft(12));
        return b.ToString();
    }

    // İki Z Arası
    void MbIkiZ() {
        var ip = InposKasa(); if (ip == null) return;
        MbEkran("Mali Bellek · İki Z Arası", new[] { "İlk Z No", "Son Z No" }, null,
            (v, s) => AralikOku(v, out int z1, out int z2) ? Raporlar.IkiZArasi(ip, z1, z2, false) : ("Z numaralarını girin (ilk ≤ son)", null, null, false),
            (v, s) => AralikOku(v, out int z1, out int z2) ? Raporlar.IkiZArasi(ip, z1, z2, true) : ("Z numaralarını girin (ilk ≤ son)", null, null, false),
            "Numaraları girip «Belge Görüntüle»ye basın: önizleme\nkağıt çıkarmadan burada görünür.\n\n«Yazarkasadan Yazdır» resmî raporu yazarkasadan basar.");
    }

    // İki Tarih Arası
    void MbIkiTarih() {
        var ip = InposKasa(); if (ip == null) return;
        MbEkran("Mali Bellek · İki Tarih Arası", new[] { "İlk Tarih", "Son Tarih" }, null,
            (v, s) => {
                // An unreadable date and a reversed range both get the same message.
                if (!TarihOku(v[0], out DateTime d1) || !TarihOku(v[1], out DateTime d2) || d2 < d1) return ("Son tarih ilk tarihten önce olamaz", null, null, false);
                return (null, Fmt.D(d1) + " – " + Fmt.D(d2) + " önizlemesi hazırlanıyor (kağıt çıkmaz)", () => {
                    var (zler, hata) = TarihtekiZler(ip, d1, d2);
                    if (hata != null) return hata;
                    return new OkcResult { Ok = true, Veri = MbOnIzleme(Fmt.D(d1) + " – " + Fmt.D(d2), zler) };
                }, true);
            },
            (v, s) => {
                if (!TarihOku(v[0], out DateTime d1) || !TarihOku(v[1], out DateTime d2) || d2 < d1) return ("Son tarih ilk tarihten önce olamaz", null, null, false);
                return (null, $"Mali bellek raporu ({Fmt.D(d1)} – {Fmt.D(d2)}) yazarkasadan yazdırılıyor", () => {
                    var (zler, hata) = TarihtekiZler(ip, d1, d2);
                    // When hata is non-null, the ?? operator doesn't evaluate the right side, so
                    // zler is never indexed while null. Otherwise the first and last items are the
                    // lowest and highest Z in the range.
                    return hata ?? ip.MaliBellekZ(zler[0].z, zler[^1].z);
                }, true);
            },
            "Tarihe dokunup takvimden günü seçin, sonra «Belge Görüntüle»ye basın:\n" +
            "önizleme kağıt çıkarmadan burada görünür.\n\n" +
            "«Yazarkasadan Yazdır» resmî raporu yazarkasadan basar.\n" +
            "Z raporu alınmamış günler yazarkasaya gönderilmez.", true);
    }

    // Belge Kopyası: son satış fişinin EKÜ / Z / belge bilgileriyle
    void MbFisKopya() {
        var ip = InposKasa(); if (ip == null) return;
        // From the fetched documents, the last one that carries an EKÜ number pre-fills the form.
        // With none, the fields default to EKÜ 1 with empty Z and document number.
        var son = Repo.Docs(Kasa, null, null, 50, true, false).LastOrDefault(d => d.Rc.OkcEru != 0);
        MbEkran("Belge Kopyası (EKÜ)", new[] { "EKÜ No", "Z No", "Belge Sıra No" },
            new[] { (son?.Rc.OkcEru ?? 1).ToString(), son?.Rc.OkcZ.ToString() ?? "", "" },
            (v, s) => (null, "EKÜ " + v[0] + " · Z " + v[1] + " · belge " + v[2] + " yazarkasadan okunuyor",
                () => ip.FisVerisi(uint.Parse(v[0]), uint.Parse(v[1]), uint.Parse(v[2])), true),
            (v, s) => (null, "EKÜ " + v[0] + " · Z " + v[1] + " · belge " + v[2] + " yazarkasadan yazdırılıyor",
                () => ip.FisKopya(uint.Parse(v[0]), uint.Parse(v[1]), uint.Parse(v[2])), false));
    }

    // Son N Satış Fişi: her fiş için, saklanan EKÜ/Z bilgileriyle yazarkasa yazdırma komutu
    void MbSonN() {
        ShowSheet(new FormSheet("Son N Satış Fişi", new List<Fld> {
            new Fld{ Key="n", Label="Kaç Fiş", Type=FT.Num, Value="3" } },
            v => {
                // Only 1–20 is accepted; returning null lets the form close and starts the copies.
                if (!int.TryParse(v["n"], out int n) || n <= 0 || n > 20) return "1 – 20 arası bir sayı girin";
                MbSonFisler(n); return null;
            }, "Yazdır", true));
    }
    void MbSonFisler(int n) {
        var ip = InposKasa(); if (ip == null) return;
        // Aktarılmış eski fişler de dahil: bilgisi olmayanlar sessizce atlanır
        var fisler = Repo.Docs(Kasa, null, null, 300, true, false)
            .Where(d => d.Rc.OkcEru > 0 && d.Rc.OkcZ > 0 && uint.TryParse(d.OkcNo, out var bno) && bno != 0)
            .ToList();
        // n = 0 limits the copies to the last 50 documents of the register's current Z.
        if (n == 0) { // bugünün tüm Z'si
            var guncel = ip.GuncelZ();
            if (!guncel.Ok || !uint.TryParse(guncel.Veri, out uint zBugun))
                { this.Toast(guncel.Ok ? "Yazarkasanın Z numarası okunamadı." : guncel.Message, BK.Danger, 0); return; }
            fisler = fisler.Where(d => d.Rc.OkcZ == zBugun).TakeLast(50).ToList();
        } else fisler = fisler.TakeLast(n).ToList();
        // An empty list returns before any register call.
        if (fisler.Count == 0)
            { this.Toast("Kopyası alınacak fiş yok (yalnız bu sürümle kesilen fişlerin Z / EKÜ numarası kayıtlıdır).", BK.Warning, 6000); return; }
        MbCalistir(fisler.Count + " fiş kopyası",
            () => {
                int basilan = 0;
                // Printing stops at the first failure, and the message reports how many copies
                // were printed before it.
                foreach (var d in fisler) {
                    var r = ip.FisKopya(d.Rc.OkcEru, d.Rc.OkcZ, uint.Parse(d.OkcNo));
                    if (!r.Ok) return OkcResult.Fail($"{basilan} fiş basıldı; fiş {d.OkcNo} basılamadı: {r.Message}");
                    basilan++;
                }
                return new OkcResult { Ok = true, Veri = basilan.ToString() };
            },
            r => { if (!r.Ok) this.Toast(r.Message, BK.Danger, 0);
                   else this.Toast(r.Veri + " fiş kopyası yazarkasadan basıldı.", BK.Success, 4000); });
    }

    // Rapor yazıcısı tanımlıysa metni oraya basar; hata metni ya da null döner
    string RaporYazdir(string metin) {
        // A printer value of "YOK" (in any case) means there is no report printer; null then
        // counts as success rather than an error.
        if (string.Equals(A.XV("prnRapor"), "YOK", StringComparison.OrdinalIgnoreCase)) return null;
        return TextSheet.PrintText(metin, A.XV("prnRapor"));
    }

    // Tanıtım ekranından gelen işlemler
    public void TanitimIslem(string ne) {
        // A cashier must be logged in; unknown action names are ignored.
        if (user == null) { this.Toast("Önce kasiyer girişi yapın.", BK.Info, 3500); return; }
        switch (ne) {
            case "x": Guard(XReport); break;
            case "z": Guard(ZReport); break;
            case "cek": Guard(Drawer); break;
        }
    }

    // Fiş başlığı: firma bilgileri 32 karakterlik satırlara bölünür
    public string[] FisBasligi() {
        var l = new List<string>();
        void Ekle(string t) {
            t = (t ?? "").Trim();
            if (t.Length == 0) return;
            string satir = "";
            foreach (var kelime in t.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
                // A word that would push the line past 32 characters starts a new line; for
                // example, a 30-character line plus a 3-letter word needs 34, so the word wraps.
                if (satir.Length + kelime.Length + 1 > 32 && satir.Length > 0) { l.Add(satir); satir = ""; }
                // A word longer than 32 characters always starts a line and is cut to its first 32
                // characters.
                satir = satir.Length == 0 ? (kelime.Length > 32 ? kelime.Substring(0, 32) : kelime) : satir + " " + kelime;
            }
            if (satir.Length > 0) l.Add(satir);
        }
        // A placeholder name is used when no company title is set.
        Ekle(A.FirmVal("unvan").Length > 0 ? A.FirmVal("unvan") : "TANITIM MARKET");
        Ekle((A.FirmVal("adres") + " " + A.FirmVal("binaNo")).Trim());
        Ekle((A.FirmVal("ilce") + (A.FirmVal("il").Length > 0 ? " / " + A.FirmVal("il") : "")).Trim());
        string vd = A.FirmVal("vergiDairesi");
        string vn = A.FirmVal("vergiNo");
        // The tax line is added only when the tax office or number is set; " V.D. " follows the
        // office name only when there is one.
        if (vd.Length + vn.Length > 0) Ekle((vd.Length > 0 ? vd + " V.D. " : "") + vn);
        return l.ToArray();
    }

    // X raporu: yazarkasadan alınır, rapor metni rapor yazıcısından da basılır
    void XReport() {
        // The report text is built from the open documents, moves and cancels before the register
        // call.
        string metin = Reports.ZText(A, Kasa, false, 0, Repo.OpenDocs(Kasa), Repo.OpenMoves(Kasa), Repo.OpenCancels(Kasa));
        var r = okc.XReport();
        // The text goes to the report printer even when the register's X report failed; the
        // register failure takes precedence in the toast.
        string hata = RaporYazdir(metin);
        if (!r.Ok) this.Toast("ÖKC X raporu alınamadı: " + r.Message, BK.Danger, 0);
        else if (hata != null) this.Toast("X raporu yazarkasadan alındı; rapor yazıcısından basılamadı: " + hata, BK.Warning, 8000);
        else this.Toast("X raporu alındı.", BK.Success, 3500);
        // The customer display shows the X report title whatever the outcome.
        SetDisp("X RAPORU", "", "");
    }
}
}
