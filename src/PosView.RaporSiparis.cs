/*
 * Builds the reports hub and runs the restaurant order-mode buttons for the sales screen.
 * ReportMenu puts report cards into five sections, and RaporCalistir later runs whichever preview
 * or print delegate each card holds. The order-mode methods share cur, aktifMasa, masaHesap and
 * the bekleyen buffers. While no receipt exists, a table note or person count goes into those
 * buffers instead of onto the receipt. SiparisTuslari relabels the bottom buttons whenever
 * SiparisModu flips. Porsiyon, the note forms and the person prompt change the open receipt, call
 * SaveCur and then redraw the cart.
 */
using System.Text;
using System.Text.RegularExpressions;
using InposExt.Printers.ReportPrinter.Parameters;
using OblaLin.Okc;

namespace OblaLin;

public partial class PosView : Control
{
    public readonly LocalConfig cfg;
    public Ayarlar A;
    /// <summary>
    /// Report printing and the title lookup work only when this device is an InposOkc; with any
    /// other device those cards get no print action.
    /// </summary>
    IOkcDevice? okc;
    Cashier? user;
    /// <summary>
    /// Typed keypad input; KisiSayisi empties it before opening its prompt.
    /// </summary>
    string buf = "";
    Receipt? cur;                        // AÇIK SATIŞ fişi
    Doc? done;                           // son kaydedilmiş belge (null → henüz başlanmamış)
    /// <summary>
    /// -1 means no selection. SeciliUrun points it at the last product line when the stored index
    /// is out of range or does not name a live product.
    /// </summary>
    int sel = -1;                        // seçili sepet satırı
    PromptState? prompt;                 // ENTER soran şerit
    readonly Btn btnMasa;                // masalar ekranı
    readonly Btn btnSub;                 // ARA TOPLAM — sipariş modunda ADİSYON NOTU
    readonly Btn btnCash;
    readonly Btn[] btnBank;
    readonly Btn btnOther;
    /// <summary>
    /// Passed to RaporMerkezSheet and then reset to 0, so a chosen section applies to one opening
    /// only.
    /// </summary>
    internal int raporIlkBolum;           // Raporlar açılınca seçilecek bölüm
    /// <summary>
    /// Static, so one title read covers every PosView. UnvanOku sets it before trying and clears it
    /// only when the read throws.
    /// </summary>
    static bool unvanDenendi;             // Z verisinden unvan tek seferlik okunur
    int? aktifMasa;                      // adisyondayken masa id'si
    string aktifMasaAd = "";
    /// <summary>
    /// Set by HesapAl. It switches SiparisModu off, so the payment buttons act as payments again.
    /// </summary>
    bool masaHesap;                      // HESAP ALINDI → ödeme bekleniyor
    /// <summary>
    /// Used in place of cur.MasaNot while the table has no receipt; SiparisTuslari and AdisyonNotu
    /// read and write it.
    /// </summary>
    string bekleyenNot = "";             // masa seçilmeden yazılan not için tampon
    int bekleyenKisi;                    // masa seçilmeden girilen kişi sayısı
    /// <summary>
    /// Remembers which layout the buttons were last built for, so SiparisTuslari can spot a mode
    /// change and restore the normal labels once.
    /// </summary>
    bool siparisTusAktif;                // sipariş düzeninde alt sıra bu modda kuruldu mu
    /// <summary>
    /// Pipe-separated default product notes; HazirNotlar falls back to it when the urunNotlari
    /// setting is missing or blank.
    /// </summary>
    internal const string HazirNotlarOn =
        "Yemekle gelsin|Sonra gelsin|Sıcak olsun|Soğuk olsun|Az pişmiş|Orta pişmiş|İyi pişmiş|"
        + "Acılı|Acısız|Soğansız|Sarımsaksız|Tuzsuz|Buzlu|Buzsuz|Şekersiz|Paket";
    /// <summary>
    /// K is the quantity a portion sets. The array order is the order shown in the chooser, which
    /// is why 0.75 comes before 0.66. Matching is by exact decimal value, so 0.33 stands for a
    /// third.
    /// </summary>
    internal static readonly (decimal K, string Ad)[] Porsiyonlar =
        [(0.25m, "Çeyrek"), (0.33m, "Üçte Bir"), (0.5m, "Yarım"), (0.75m, "Dörtte Üç"),
         (0.66m, "Üçte İki"), (1.5m, "Bir Buçuk"), (2, "İki"), (3, "Üç")];

    /// <summary>
    /// Every Repo query in this file is scoped to this register number.
    /// </summary>
    string Kasa => cfg.KasaNo;
    // RestoranMod PosView.MasaMenusu.cs'de: ModDegistir ve ayarlar "calismaModu" anahtarını yazar.

    void ReportMenu()
    {
        // ipz is null when the device is not an InposOkc; cards that need the register can then
        // only preview.
        var ipz = okc as InposOkc;
        // The title is read on the thread pool without awaiting, so the menu opens at once; after
        // the first attempt this line is skipped.
        if (ipz != null && !unvanDenendi) _ = Task.Run(() => UnvanOku(ipz));
        // One shared scope object gives the preview and print delegates the device and this view.
        var r = new RaporKapsam { ip = ipz, View = this };
        // The X preview calls ZText with false and number 0. The Z preview calls it with true and
        // LastZ + 1, the number the next Z report will get.
        var GunSonuR = new List<RaporOge>
        {
            new() { Ikon = "sayfa", Ad = "X Raporu", Alt = "bilgi amaçlı, kapatmaz", Yetki = Yetki.XRapor,
                Not = "«Belge Görüntüle»: programın X raporu burada görünür (kağıt çıkmaz).\n«Yazarkasadan Yazdır»: yazarkasadan X raporu alır.",
                Yerel = v => (null, Reports.ZText(A, Kasa, false, 0, Repo.OpenDocs(Kasa), Repo.OpenMoves(Kasa), Repo.OpenCancels(Kasa)), true),
                YazdirDogrudan = p => XReport() },
            new() { Ikon = "fis", Ad = "Z Raporu", Alt = "yazarkasa + program gün sonu", Yetki = Yetki.ZRapor,
                Not = "«Belge Görüntüle»: gün sonu önizlemesi (kağıt çıkmaz, gün kapanmaz).\n\n«Z RAPORU AL»: yazarkasadan Z raporunu alır ve günü kapatır.\nGeri alınamaz; düğme ikinci basışta çalışır.",
                Yerel = v => (null, Reports.ZText(A, Kasa, true, Repo.LastZ(Kasa) + 1, Repo.OpenDocs(Kasa), Repo.OpenMoves(Kasa), Repo.OpenCancels(Kasa)), true),
                YazdirAd = "Z RAPORU AL", YazdirOnayli = true,
                YazdirDogrudan = p => ZReport() },
            new() { Ikon = "hesap", Ad = "Kasiyer Hesap Alım", Alt = "sayım ve kasa teslim föyü",
                Ac = HesapAlimAc }
        };
        // In Yerel, bad dates return the error tuple (text, "", false). Dar returns null instead,
        // and supplies the narrow text used for register printing.
        var SatisR = new List<RaporOge>
        {
            new() { Ikon = "liste", Ad = "Satış Adetleri", Alt = "ürün bazında", Yetki = Yetki.RaporSatisAdet, Tarih = true, Etiket = ["İlk Tarih", "Son Tarih"],
                Not = "Tarihe dokunup takvimden günü seçin, sonra «Belge Görüntüle»ye basın.",
                Yerel = tr =>
                {
                    // The end date is inclusive: SatisAdetleri adds a day itself, and the text
                    // gets d2 + 1 as its end.
                    if (!tr[0].TryParseDate(out var d1)) return ("Birinci tarihi geçersiz.", "", false);
                    if (!tr[1].TryParseDate(out var d2)) return ("İkinci tarihi geçersiz.", "", false);
                    return (null, SatisAdetMetni(SatisAdetleri(d1, d2), d1, d2.AddDays(1), false), true);
                },
                Dar = tr => { if (!tr[0].TryParseDate(out var d1) || !tr[1].TryParseDate(out var d2)) return null;
                    return SatisAdetMetni(SatisAdetleri(d1, d2), d1, d2.AddDays(1), false); } },
            new() { Ikon = "takvim", Ad = "Aylık Mali Rapor", Alt = "gün gün ciro ve KDV", Tarih = true, Etiket = ["Ay (içinden bir gün seçin)"],
                Not = "Raporu istediğiniz aydan herhangi bir güne dokunun,\nsonra «Belge Görüntüle»ye basın.",
                Yerel = tr =>
                {
                    if (!tr[0].TryParseDate(out var d)) return ("Tarihi geçersiz.", "", false);
                    return (null, AyMetni(d, false), true);
                },
                Dar = tr => tr[0].TryParseDate(out var d) ? AyMetni(d, false) : null },
            new() { Ikon = "katman", Ad = "Belge Listesi", Alt = "tüm belgeler", Ac = () => DocList(false) },
            new() { Ikon = "etiket", Ad = "Promosyonlu Ürünler", Alt = "rapor", Yerel = v => (null, "PROMOSYONLU ÜRÜNLER\n\nTanımlı promosyon yok.\n", true) },
        };
        // Goruntule and Yazdir return four-value tuples that Birlestir merges into the panel.
        // ZKopyasi and IkiZArasi get false for a preview and true plus the panel text for
        // printing.
        var MaliR = new List<RaporOge>
        {
            new() { Ikon = "veritabani", Ad = "Z Kopyası", Alt = "Z numarasına göre", Yetki = Yetki.ZRapor, Etiket = ["Z No"],
                Not = "Z numarasını girip «Belge Görüntüle»ye basın:\nrapor yazarkasadan okunur, kağıt çıkmaz.\n\n«Yazarkasadan Yazdır» kopyayı yazarkasadan basar.",
                Goruntule = tr => int.TryParse(tr[0], out var zNo) ? Raporlar.ZKopyasi(ipz, zNo, false) : ("Geçerli bir Z numarası girin.", "", null, false),
                Yazdir = (tr, m) => int.TryParse(tr[0], out var zNo) ? Raporlar.ZKopyasi(ipz, zNo, true, m) : ("Geçerli bir Z numarası girin.", "", null, false) },
            new() { Ikon = "fis", Ad = "Fiş Kopyası", Alt = "belge listesinden", Ac = () => DocList(false) },
            new() { Ikon = "degis", Ad = "İki Z Arası", Alt = "mali bellek raporu", Yetki = Yetki.ZRapor, Etiket = ["İlk Z No", "Son Z No"],
                Not = "Numaraları girip «Belge Görüntüle»ye basın:\nönizleme kağıt çıkarmadan burada görünür.\n\n«Yazarkasadan Yazdır» resmî raporu yazarkasadan basar.",
                Goruntule = tr => int.TryParse(tr[0], out var ilk) && int.TryParse(tr[1], out var son) ? Raporlar.IkiZArasi(ipz, ilk, son, false) : ("Geçerli Z numaraları girin.", "", null, false),
                Yazdir = (tr, m) => int.TryParse(tr[0], out var ilk) && int.TryParse(tr[1], out var son) ? Raporlar.IkiZArasi(ipz, ilk, son, true, m) : ("Geçerli Z numaraları girin.", "", null, false) },
            new() { Ikon = "takvim", Ad = "İki Tarih Arası", Alt = "mali bellek raporu", Yetki = Yetki.ZRapor, Tarih = true, Etiket = ["İlk Tarih", "Son Tarih"],
                Not = "Tarihe dokunup takvimden günü seçin, sonra «Belge Görüntüle»ye basın.\nÖnizleme kağıt çıkarmadan burada görünür.\n\n«Yazarkasadan Yazdır» resmî raporu yazarkasadan basar.\nZ raporu alınmamış günler yazarkasaya gönderilmez.",
                Goruntule = r.ZOnIzleme,
                Yazdir = r.MaliBellekYazdir },
        };
        // Register printing is not added to these cards; the print button rewrites the Hr / Hi
        // files instead.
        var HareketlerR = new List<RaporOge>
        {
            new() { Ikon = "degis", Ad = "Hareket Dosyası", Alt = "Hr / Hi dosyaları", Yetki = Yetki.RaporSatisAdet, Tarih = true, Etiket = ["İlk Tarih", "Son Tarih"], TermalYok = true,
                Not = "Tarihleri seçin.\n\n«Belge Görüntüle»: o günlerde kaç belge olduğunu ve klasördeki mevcut dosyaları gösterir (hiçbir şey değişmez).\n\n«Dosyaları Tekrar Oluştur»: Hr / Hi dosyalarını veritabanındaki kayıtlardan yeniden yazar. O günlere ait eski dosyalar önce HAREKET\\YDK\\ klasörüne zip olarak yedeklenir.",
                Yerel = tr =>
                {
                    // The parsed dates are only used to check the input; the raw texts are passed
                    // on to HareketOnIzleme.
                    if (!tr[0].TryParseDate(out var d1)) return ("Birinci tarihi geçersiz.", "", false);
                    if (!tr[1].TryParseDate(out var d2)) return ("İkinci tarihi geçersiz.", "", false);
                    return r.HareketOnIzleme(tr);
                },
                YazdirAd = "Dosyaları Tekrar Oluştur", YazdirIkon = "yenile",
                YazdirDogrudan = r.HareketOlustur },
            new() { Ikon = "belge", Ad = "e-Arşiv Dosyası", Alt = "faturaların listesi", Tarih = true, Etiket = ["İlk Tarih", "Son Tarih"], TermalYok = true,
                Not = "Tarihleri seçin.\n\n«Belge Görüntüle»: o aralıktaki faturaları listeler.\n\n«Dosyaları Tekrar Oluştur»: fatura listesini dosyaya yazar; dosyanın yeri ekranın altında bildirilir.",
                Yerel = tr =>
                {
                    // Same check as above; EArsivOnIzleme receives the unparsed date texts.
                    if (!tr[0].TryParseDate(out var d1)) return ("Birinci tarihi geçersiz.", "", false);
                    if (!tr[1].TryParseDate(out var d2)) return ("İkinci tarihi geçersiz.", "", false);
                    return r.EArsivOnIzleme(tr);
                },
                YazdirAd = "Dosyaları Tekrar Oluştur", YazdirIkon = "yenile",
                YazdirDogrudan = r.EArsivDosya },
        };
        // The bank card prints nothing without an InposOkc; its Yazdir then returns empty values.
        var IslemlerR = new List<RaporOge>
        {
            new() { Ikon = "kart", Ad = "POS İşlemleri", Alt = "Z alınmamış kart işlemleri", Not = "«Belge Görüntüle»: son Z raporundan bu yana kartla alınan tüm ödemeleri listeler.", Yerel = r.PosIslemleri },
            new() { Ikon = "yazarkasa", Ad = "Banka Uygulaması", Alt = "gün sonu, slip tekrarı", TermalYok = true,
                Not = "POS gün sonu raporu, gün sonu tekrarı ve slip tekrarı yazarkasanın kendi banka uygulamasından alınır.\n\n«Banka Uygulamasını Aç»a basın: yazarkasada banka menüsü açılır; işlemi cihazın ekranından seçin.",
                Yerel = _ => (null, "POS gün sonu raporu, gün sonu tekrarı ve slip tekrarı\nyazarkasanın kendi banka uygulamasından alınır.\n\n«Banka Uygulamasını Aç»a basın: yazarkasada banka menüsü\naçılır; işlemi cihazın ekranından seçin.", false),
                YazdirAd = "Banka Uygulamasını Aç", YazdirIkon = "kart",
                Yazdir = (tr, m) => ipz == null
                    ? ("", "", null, false)
                    : r.BankaUygulamasi(tr, m) },
        };
        // Any card that only has an on-screen view gets a print action here, and only when the
        // register is an InposOkc. It prints the narrow Dar text if the card has one, otherwise
        // the preview text now on screen, fitted to 32 columns; with nothing viewed yet it asks for
        // the document to be viewed first (RaporBelgeKapsam). Cards with their own Yazdir,
        // YazdirDogrudan or Ac keep them, and MaliR and HareketlerR are left out of this loop.
        if (ipz != null)
            foreach (var o in GunSonuR.Concat(SatisR).Concat(IslemlerR))
                if (o.Yerel != null && o.Yazdir == null && o.YazdirDogrudan == null && o.Ac == null)
                    o.Yazdir = new RaporBelgeKapsam { Oge = o, Rapor = r }.YazarkasadaBas;
        // Sections are (icon, title, cards) tuples. RaporCalistir runs a card, and the two
        // permission callbacks come from the shared scope.
        ShowSheet(new RaporMerkezSheet("Raporlar",
        [
                ("takvim", "Gün Sonu", GunSonuR),
                ("sepet", "Satış", SatisR),
                ("belge", "Mali Bellek Raporu", MaliR),
                ("degis", "Hareketler", HareketlerR),
                ("kart", "Banka Raporları", IslemlerR),
        ], RaporCalistir, r.YetkiIle, r.YetkiVar, raporIlkBolum));
        // Reset so the next opening starts at the first section unless a caller sets it again.
        raporIlkBolum = 0;
    }

    /// <summary>Yazarkasanın son Z verisinden unvanı bir kez okuyup önbelleğe alır.
    /// Programda unvan girilmişse ya da yazarkasa yoksa/cevapsızsa sessiz kalır.</summary>
    void UnvanOku(InposOkc? ip)
    {
        // The title is not read when there is no register, when the read was already tried, or
        // when a firm title is already set in the settings.
        if (ip == null || unvanDenendi || A.FirmVal("unvan").Trim().Length > 0) return;
        unvanDenendi = true;                    // tek deneme; her rapor menüsü açılışında yazarkasayı yoklama
        try
        {
            // Gives up quietly when AlinmisSonZ reports a problem or when no Z report has been
            // taken yet.
            var (zNo, gonderme) = AlinmisSonZ(ip);
            if (gonderme != null || zNo <= 0) return;
            var r = ip.ZVerisi(zNo);
            if (!r.Ok) return;
            // The header lines are stored statically, and the first one serves as the title; an
            // empty header gives an empty title.
            Ayarlar.OkcBaslik = Ayarlar.BaslikAyikla(MbMetin(r));
            Ayarlar.OkcUnvan = Ayarlar.OkcBaslik.FirstOrDefault() ?? "";
        }
        catch { unvanDenendi = false; }         // geçici hata → sonraki açılışta yeniden dene
    }


    /// <summary>Rapor/önizleme metnini unvan, sicil no ve «MALİ DEĞERİ YOKTUR» satırıyla yazarkasada basar.</summary>
    OkcResult YazarkasaMetinBas(InposOkc ip, string dar)
    {
        // Called here synchronously so the title can be filled before printing; it does nothing if
        // the read was already tried.
        UnvanOku(ip);
        var uy = A.Unvan;
        // The title block is left out entirely when no title is known.
        var u = uy.Trim().Length > 0 ? " \n\u0001" + Fmt.Up(uy.Trim()) + "\n" : "";
        // The register number line appears only when cfg.OkcSicil is not blank; it is trimmed and
        // upper-cased.
        var son = "\n" + (string.IsNullOrWhiteSpace(cfg.OkcSicil) ? "" : "\u0002"
            + cfg.OkcSicil.Trim().ToUpperInvariant() + "\n") + "\u0001MALİ DEĞERİ YOKTUR\n";
        // The order is title, body, register number, then the closing line. A null body counts as
        // empty, and trailing blank lines of the body are cut.
        return ip.MetinBas(u + (dar ?? "").TrimEnd() + "\n" + son);
    }

    /// <summary>Kasiyer Hesap Alım: açık belgeler + kasa hareketleri → sayım sheet'i.
    /// Yazdırma yazarkasada, arka planda yapılır.</summary>
    void HesapAlimAc()
    {
        // Only this cashier's open documents and cash moves are counted, matched by name.
        var k = new KasaTeslimKapsam { View = this, ip = okc as InposOkc, kasiyer = user?.Name ?? "" };
        // KasiyerinBelgesi and KasiyerinHareketi keep only records matching the cashier name; with
        // no user logged in that name is "".
        var belgeler = Repo.OpenDocs(Kasa).Where(k.KasiyerinBelgesi).ToList();
        k.moves = Repo.OpenMoves(Kasa).Where(k.KasiyerinHareketi).ToList();
        // No cancel list is passed, so cancels do not enter this summary.
        var s = Reports.Summarize(belgeler, k.moves, []);
        // A leading number and dash are removed from bank labels, e.g. "2 - Kart" becomes "Kart";
        // labels left empty are dropped.
        var bankalar = A.Banks.Select(b => Regex.Replace(b.Label ?? "", @"^\s*\d+\s*-\s*", "").Trim())
            .Where(x => x.Length > 0).ToArray();
        // The four move totals go to the sheet in a fixed order: cash in, cash out, collection,
        // payment. The register print action is given only when an InposOkc is present.
        ShowSheet(new HesapAlimSheet(k.kasiyer, Kasa, bankalar, [k.TipToplami("KASA GİRİŞ"), k.TipToplami("KASA ÇIKIŞ"), k.TipToplami("TAHSİLAT"), k.TipToplami("ÖDEME")],
            Fmt.R2(s.Returns), Fmt.R2(s.Sales), k.Yazdir, k.ip == null ? null : k.YazarkasadaBas));
    }

    /// <summary>Satış raporunun veri tarafı — doğrudan dönem belgelerinden.</summary>
    Dictionary<string, (decimal Adet, decimal Tutar, string? Birim)> SatisAdetleri(DateTime d1, DateTime d2)
    {
        // Keyed by product name, so lines with the same name merge; the unit kept is the one from
        // the last line added.
        var agg = new Dictionary<string, (decimal Adet, decimal Tutar, string? Birim)>();
        // The end is passed as d2 + 1 day, so d2 counts in full.
        foreach (var d in Repo.DocsBetween(Kasa, d1, d2.AddDays(1), false))
            foreach (var e in d.Rc.Live)
            {
                var c = agg.TryGetValue(e.Name, out var v) ? v : default;
                // d.Sign scales each line, so a document with Sign -1 subtracts: a sale of 3 and a
                // return of 1 give 2.
                agg[e.Name] = (c.Adet + d.Sign * e.Qty, c.Tutar + d.Sign * e.LineTotal, e.Unit);
            }
        return agg;
    }

    /// <summary>Metni 32 karakterlik yazarkasa satırlarına uyarlar.</summary>
    static string Dar32(string metin)
    {
        // Each input line is handled by the first rule that fits. Rules cover short lines, rule
        // lines, centered titles, label–value pairs, and finally plain 32-column wrapping.
        var sb = new StringBuilder();
        foreach (var ham in (metin ?? "").Replace("\r", "").Split('\n'))
        {
            // Trailing spaces are dropped first, so they never count toward the 32 columns.
            var r = ham.TrimEnd();
            // Lines of 32 or fewer characters that do not start with a space are kept unchanged,
            // empty ones included.
            if (r.Length <= 32 && !(r.Length > 0 && r[0] == ' ')) { sb.AppendLine(r); continue; }
            var t = r.Trim();
            // A line made only of '-', '=' or '*' becomes 32 copies of its first character,
            // whatever its length.
            if (t.Length > 0 && t.All(c => c is '-' or '=' or '*')) { sb.AppendLine(new string(t[0], 32)); continue; }
            // A short indented line with no double space is treated as a title and centered. For
            // example, "  TOPLAM" (6 characters) gets (32 − 6) / 2 = 13 leading spaces.
            if (r.Length > 0 && r[0] == ' ' && t.Length <= 32 && !t.Contains("  "))
            { sb.AppendLine(new string(' ', (32 - t.Length) / 2) + t); continue; }
            // The first group is greedy, so the split happens at the last run of two or more
            // spaces. This keeps the amount on the right even when the label itself has gaps.
            var m = Regex.Match(t, @"^(.*\S)\s{2,}(\S.*)$");
            if (m.Success)
            {
                // Gaps inside the label are collapsed to single spaces, e.g. "NAKİT   SATIŞ"
                // becomes "NAKİT SATIŞ".
                var sol = Regex.Replace(m.Groups[1].Value, @"\s{2,}", " ");
                var sag = m.Groups[2].Value;
                // If label, one space and value fit in 32 columns, the padding between them pushes
                // the value to the right edge.
                if (sol.Length + 1 + sag.Length <= 32)
                    sb.AppendLine(sol + new string(' ', 32 - sol.Length - sag.Length) + sag);
                else
                {                                                              // her parça kendi satırında, sağ taraf sağa dayalı
                    // Otherwise the label and the value each take a line, and each is cut to 32
                    // characters.
                    sb.AppendLine(sol.Length > 32 ? sol[..32] : sol);
                    sb.AppendLine(new string(' ', Math.Max(0, 32 - sag.Length)) + (sag.Length > 32 ? sag[..32] : sag));
                }
            }
            else for (var i = 0; i < t.Length; i += 32) sb.AppendLine(t.Substring(i, Math.Min(32, t.Length - i)));
        }
        return sb.ToString();
    }

    /// <summary>Tek rapor kartı: yazdırma ya da önizleme.</summary>
    void RaporCalistir(RaporOge o, RaporPanel p, bool yazdir)
    {
        // Degerler holds the card's input fields in the order of its Etiket list.
        var tr = p.Degerler;
        if (yazdir)
        {
            // YazdirDogrudan takes priority over Yazdir; a card with neither does nothing on
            // print.
            if (o.YazdirDogrudan != null) o.YazdirDogrudan(p);
            else if (o.Yazdir != null) Birlestir(p, o.Yazdir(tr, p.Metin));
            return;
        }
        // For previews, Yerel wins over Goruntule. Its error goes to ShowError; otherwise the text
        // is shown, with the third value passed as the list flag.
        if (o.Yerel != null) { var (hata, metin, liste) = o.Yerel(tr); if (hata != null) p.ShowError(hata); else p.Goster(metin, liste); }
        else if (o.Goruntule != null) Birlestir(p, o.Goruntule(tr));
    }

    /// <summary>Masada, hesap alınmamış ve ödemesi başlamamış satış → sipariş düzeni.</summary>
    internal bool SiparisModu => RestoranMod && aktifMasa != null && !masaHesap && done == null
        && (cur == null || cur.Payments.Count == 0 && !cur.OkcOpen);

    /// <summary>
    /// Order mode holds only in restaurant mode, at a table, before the bill is taken, with no
    /// saved document, and while the receipt has no payments and is not open on the register. This
    /// returns true and shows a hint in that case, so the caller can stop a payment action.
    /// </summary>
    bool SiparisEngel()
    {
        if (!SiparisModu) return false;
        Toast(aktifMasaAd + " sipariş ekranında. Ödeme almak için KAYDET'e basıp masalar ekranında masaya dokunun ve «Hesap Al»ı seçin.", BK.Info, 6000);
        return true;
    }

    void SiparisTuslari()
    {
        // Read before siparisTusAktif changes, so a layout pass is triggered only when the mode
        // really flips.
        var degisti = SiparisModu != siparisTusAktif;
        if (SiparisModu)
        {
            siparisTusAktif = true;
            var not = cur?.MasaNot ?? bekleyenNot;
            var kisi = cur?.Kisi ?? bekleyenKisi;
            btnSub.Text = "ADİSYON NOTU";
            // The note subtitle is hidden in the classic theme; notes longer than 34 characters
            // are cut and end with "…".
            btnSub.Sub = T.Klasik || not.Length == 0 ? "" : not.Length > 34 ? not[..34] + "…" : not;
            btnCash.Text = "KAYDET";
            btnCash.Sub = "";
            btnOther.Text = kisi > 0 ? "KİŞİ: " + kisi : "KİŞİ SAYISI";
            // The first three bank buttons are repurposed, so btnBank needs at least three entries
            // in order mode.
            btnBank[0].Text = "VAZGEÇ";
            btnBank[0].CustomBack = T.C("#B4232F");
            btnBank[1].Text = "PORSİYON";
            btnBank[1].CustomBack = T.C("#B45309");
            btnBank[2].Text = "ÜRÜN NOTU";
            btnBank[2].CustomBack = T.C("#6D28D9");
        }
        else if (siparisTusAktif)
        {
            // Only the subtotal, cash and other buttons get their labels back here.
            siparisTusAktif = false;
            btnSub.Text = "ARA TOPLAM";
            btnSub.Sub = "";
            btnCash.Text = "NAKİT";
            btnOther.Text = T.Klasik ? "KREDİ MENÜSÜ" : "Diğer Ödeme";
        }
        // LayoutCart runs only when the mode flipped or when the table button's visibility no
        // longer matches restaurant mode outside the classic theme.
        if (degisti || btnMasa.Visible != (RestoranMod && !T.Klasik)) LayoutCart();
        btnMasa.Selected = aktifMasa != null;
        btnMasa.Text = aktifMasa != null ? "▦  " + aktifMasaAd : "▦  Masalar";
    }

    /// <summary>
    /// Maps the repurposed bank buttons: 0 cancels, 1 picks a portion, and any other index opens
    /// product notes.
    /// </summary>
    void SiparisTusu(int i)
    {
        if (i == 0) SiparisVazgec();
        else if (i == 1) Porsiyon();
        else UrunNotu();
    }

    void MasaTusu()
    {
        // At a table the button saves the order to the table, passing true; otherwise it opens the
        // tables screen.
        if (aktifMasa != null) MasayaKaydet(true);
        else MasaEkrani();
    }

    void HesapAl()
    {
        if (aktifMasa == null) return;
        // Only live lines count; a receipt holding only removed lines counts as empty.
        if (cur == null || !cur.Live.Any()) { Toast("Masada ürün yok.", BK.Info, 3500); return; }
        // Ends order mode, so the cash and bank buttons take payment again.
        masaHesap = true;
        SetDisp(aktifMasaAd + " · hesap", cur.Live.Count() + " kalem", T.Num(cur.Calc().Total));
        RenderCart();
        Toast(aktifMasaAd + ": ödeme türünü seçin. Vazgeçmek için «Masalar» tuşuna basın.", BK.Info, 5000);
    }

    void AdisyonNotu()
    {
        if (aktifMasa == null) return;
        ShowSheet(new FormSheet(aktifMasaAd + " · adisyon notu",
            new List<Fld> { new() { Key = "n", Label = "Not (örn. soğansız, pencere kenarı, doğum günü)", Value = cur?.MasaNot ?? bekleyenNot } },
            v =>
            {
                // The form treats a non-empty return as an error message and "" as success; the
                // 200-character check runs on the trimmed note.
                var not = (v["n"] ?? "").Trim();
                if (not.Length > 200) return "Not en çok 200 karakter olabilir.";
                if (cur != null) { cur.MasaNot = not; SaveCur(); }
                else bekleyenNot = not;
                // Posted with BeginInvoke so the cart redraws after the form callback has
                // finished.
                BeginInvoke(new Action(RenderCart));
                return "";
            }, "Kaydet", true));
    }

    void KisiSayisi()
    {
        if (aktifMasa == null) return;
        // The buffer and pending input are cleared so the prompt starts from an empty entry.
        buf = "";
        ClearPend();
        prompt = new PromptState
        {
            Title = aktifMasaAd + " · kaç kişi? Sayıyı yazıp ENTER",
            Kilit = true,
            OnEnter = s =>
            {
                s = (s ?? "").Trim();
                // An empty entry only redraws the cart and keeps the old count.
                if (s.Length == 0) { RenderCart(); return; }
                // The allowed range is 0–500; 0 is accepted. Bad input shows a warning and reopens
                // the prompt through BeginInvoke.
                if (!int.TryParse(s, out var kisi) || kisi < 0 || kisi > 500)
                {
                    Toast("Kişi sayısı 0 ile 500 arasında olmalı; yeniden girin.", BK.Warning, 4000);
                    BeginInvoke(new Action(KisiSayisi));
                    return;
                }
                // The count goes onto the receipt and is saved; without a receipt it waits in
                // bekleyenKisi.
                if (cur != null) { cur.Kisi = kisi; SaveCur(); }
                else bekleyenKisi = kisi;
                RenderCart();
            },
            OnCancel = () => RenderCart()
        };
        // Redraws the display so the new prompt strip appears.
        RenderDisp();
    }

    /// <summary>Kesirli adetli ürünün porsiyon adı ("Yarım porsiyon"); değilse boş.</summary>
    internal static string PorsiyonAd(Entry? e)
    {
        // Only product lines ("I") that are not weighed and have a fractional quantity get a name.
        // So 1.5 gives "Bir Buçuk porsiyon", while 2 and 3 give "" even though they are listed.
        if (e == null || e.K != "I" || e.Unit == "KG" || e.Qty == Math.Truncate(e.Qty)) return "";
        foreach (var (k, ad) in Porsiyonlar)
            if (k == e.Qty) return ad + " porsiyon";
        return "";
    }

    /// <summary>Seçili ürün satırı; yoksa sepetteki son ürün seçilir.</summary>
    Entry? SeciliUrun()
    {
        if (cur == null) return null;
        // The stored selection is used only if it is in range, is a product line, and is not
        // marked X.
        if (sel >= 0 && sel < cur.Entries.Count && cur.Entries[sel].K == "I" && !cur.Entries[sel].X) return cur.Entries[sel];
        var son = cur.Entries.LastOrDefault(x => x.K == "I" && !x.X);
        // The fallback becomes the new selection; when there is no product, sel stays as it was.
        if (son != null) sel = cur.Entries.IndexOf(son);
        return son;
    }

    internal string PorsiyonUygula(Entry? e, decimal m)
    {
        // Returns "" on success and an error text otherwise; the quantity is changed only after
        // all checks pass.
        if (e == null || e.K != "I" || e.X) return "Önce sepetten ürünü seçin.";
        if (e.Unit == "KG") return "Tartılı üründe porsiyon seçilmez; miktar teraziden gelir.";
        if (!Porsiyonlar.Any(p => p.K == m)) return "Geçersiz porsiyon.";
        // Items with price 0 skip this check. Any other item is refused when Fmt.R2 of multiplier
        // × price comes to 0, so a line can never show an amount of 0,00.
        if (e.Price > 0 && Fmt.R2(m * e.Price) == 0) return "Bu porsiyonda tutar 0,00 çıkıyor; satılamaz.";
        // The quantity is set to the multiplier itself, not multiplied with the old quantity.
        e.Qty = m;
        return "";
    }

    void Porsiyon()
    {
        if (aktifMasa == null) return;
        var e = SeciliUrun();
        if (e == null) { Toast("Önce ürün ekleyin; porsiyon seçili ürüne uygulanır.", BK.Info, 4000); return; }
        // Checked here too so a weighed item shows the hint before the chooser opens.
        if (e.Unit == "KG") { Toast("Tartılı üründe porsiyon seçilmez; miktar teraziden gelir.", BK.Info, 4000); return; }
        // Each tile runs PorsiyonUygula on the captured entry. On success it saves, redraws and
        // shows the new line on the customer display; on error only a warning appears.
        var secenekler = Porsiyonlar.Select(p => new Choice(p.Ad, () =>
        {
            var hata = PorsiyonUygula(e, p.K);
            if (hata.Length > 0) { Toast(hata, BK.Warning, 4000); return; }
            SaveCur();
            RenderCart();
            SetDisp(e.Name, p.Ad + " · " + Fmt.Q(e.Qty, "ADET") + " × " + T.Num(e.Price), T.Num(e.LineTotal));
        }, p.K.ToString("0.##", Fmt.Tr) + " porsiyon  ·  " + T.Money(Fmt.R2(p.K * e.Price)), 0)
        { Kind = BK.Tile, Selected = e.Qty == p.K }).ToList();
        // The tile whose multiplier equals the current quantity is shown as selected.
        ShowSheet(new ChoiceSheet(e.Name + " · porsiyon", [("Porsiyon Seçin", secenekler)], 210f, 96f, false));
    }

    /// <summary>Ayarlardaki ürün notları; tanımlı değilse hazır liste.</summary>
    internal List<string> HazirNotlar()
    {
        // A non-blank urunNotlari setting replaces the built-in list completely; it is not merged
        // with it.
        var kaynak = A.X != null && A.X.TryGetValue("urunNotlari", out var s) && !string.IsNullOrWhiteSpace(s) ? s : HazirNotlarOn;
        // Items are trimmed, and empties and exact duplicates are dropped; Distinct is
        // case-sensitive, so "Buzlu" and "buzlu" both stay.
        return kaynak.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
    }

    /// <summary>Virgüllü not listesinde notu ekler ya da (varsa) çıkarır.</summary>
    internal static string NotDegistir(string? mevcut, string @not)
    {
        // Works as a toggle, matched case-insensitively in the current culture. For example,
        // "Acılı, Buzlu" with "buzlu" gives "Acılı", and with "Tuzsuz" gives "Acılı, Buzlu,
        // Tuzsuz".
        var notlar = (mevcut ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        var i = notlar.FindIndex(x => string.Equals(x, @not, StringComparison.CurrentCultureIgnoreCase));
        if (i >= 0) notlar.RemoveAt(i);
        else notlar.Add(@not.Trim());
        return string.Join(", ", notlar);
    }
}
