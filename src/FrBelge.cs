/*
 * Turns a stored sales document and the firm settings into a FastReport data set, renders a
 * PRINT\<key>.frx template into 203 dpi PNG page images for preview, and sends those same images
 * to a Windows printer. Veri builds four tables (Belge, Satirlar, Kdvler, Odemeler). Both the
 * sample-data path (OrnekBelge → OrnekVeri → VarsayilanYaz) and real documents feed those tables
 * to Sayfalar, and Yazdir prints whatever Sayfalar returns. Default templates are generated in
 * code as either an 80 mm roll layout or an A4 layout, chosen by the Turler table. The remaining
 * methods locate, download, unpack and launch the FastReport community designer under
 * PRINT\Designer so the templates can be edited.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FastReport;
using FastReport.Export.Image;
using FastReport.Utils;

namespace OblaLin;

// =====================================================================
// FATURA / FİŞ BASKISI — FastReport.OpenSource — V2.0
// ---------------------------------------------------------------------
// Şablon: <Kurulum>\PRINT\{fis,fatura,iade,irsaliye,adisyon}.frx
// Veri: belge, firma, satırlar, KDV kırılımı, ödemeler, yalnız yazıyla.
// Önizleme: FastReport → PNG sayfa görüntüleri.
// Baskı: yazıcı sürücüsüne aynı görüntülerden (203 dpi) basılır.
// =====================================================================
public static class FrBelge
{
    /// <summary>
    /// Pixel density shared by the PNG export in Sayfalar and by Yazdir, which divides pixel sizes
    /// by it to get hundredths of an inch; changing it in only one place would print pages at the
    /// wrong physical size.
    /// </summary>
    public const int Dpi = 203;

    /// <summary>FastReport.OpenSource sürümler sayfası (yalnız bağlantı).</summary>
    public const string TasarimciSayfa = "https://github.com/FastReports/FastReport/releases";

    /// <summary>
    /// Templates live next to the executable, so the path depends on the install directory and not
    /// on the current working directory.
    /// </summary>
    public static string Klasor => Path.Combine(AppContext.BaseDirectory, "PRINT");
    public static string Yol(string key) => Path.Combine(Klasor, key + ".frx");
    public static bool Var(string key) => File.Exists(Yol(key));

    // ---------------------------------------------------------------------
    /// <summary>Belge tipi → şablon anahtarı.</summary>
    public static string Anahtar(string belgeTipi)
    {
        // Any other document type, including null, falls back to the roll "fis" template;
        // "adisyon" is never returned here and must be requested by key directly.
        switch (belgeTipi)
        {
            case "FATURA": return "fatura";
            case "IADE": return "iade";
            case "IRSALIYE": return "irsaliye";
            default: return "fis";
        }
    }

    /// <summary>
    /// One entry per template key: display name, whether it uses the roll layout (RuloKur) rather
    /// than A4 (A4Kur), and the settings name of the printer to use.
    /// </summary>
    public static readonly (string Anahtar, string Ad, bool Rulo, string YaziciAyar)[] Turler =
    {
        ("fis", "Fiş / bilgi fişi", true, "prnFis"),
        ("fatura", "Fatura", false, "prnFatura"),
        ("iade", "İade", true, "prnIade"),
        ("irsaliye", "İrsaliye", false, "prnIrsaliye"),
        ("adisyon", "Adisyon (restoran hesap dökümü)", true, "prnFis"),
    };

    /// <summary>
    /// For an unknown key FirstOrDefault yields a default tuple whose Rulo is false, so the second
    /// clause is what makes unknown keys count as roll templates; known keys return their table
    /// value.
    /// </summary>
    public static bool Rulo(string key) =>
        Turler.FirstOrDefault(t => t.Anahtar == key).Rulo || !Turler.Any(t => t.Anahtar == key);

    /// <summary>
    /// An unknown key gives a default tuple with a null YaziciAyar, which the null-coalescing turns
    /// into the receipt printer setting.
    /// </summary>
    public static string YaziciAyar(string key) =>
        Turler.FirstOrDefault(t => t.Anahtar == key).YaziciAyar ?? "prnFis";

    // ---------- millî format yardımcıları -----------------------------
    private static string P(decimal d) { return T.Num(d); }
    private static string M(decimal q, string unit)
    {
        // Weighed items keep three decimals (1.42 KG prints as 1.420 in the Fmt.Tr style), while
        // other units drop trailing zeros (2 prints as 2, 0.5 as 0.5).
        return unit == "KG" ? q.ToString("0.000", Fmt.Tr) : q.ToString("0.###", Fmt.Tr);
    }

    // ---------- FastReport veri kümesi (Belge / Satirlar / Kdvler / Odemeler) ----
    /// <summary>
    /// Belgeyi ve ayarları FastReport veri kümesine çevirir. Metin alanları
    /// Fmt.Tr biçimiyle üretilir; dizayn yalnız gösterir, hesaplamaya karışmaz.
    /// </summary>
    public static System.Data.DataSet Veri(Doc d, Ayarlar a, string masa = "")
    {
        // The set is named "Data" and each table name (Belge, Satirlar, Kdvler, Odemeler) is what
        // template expressions such as [Belge.ToplamYazi] bind to, so renaming a table or column
        // breaks existing .frx files.
        var ds = new System.Data.DataSet("Data");

        // A document without a receipt gets an empty one, so every later field resolves to blanks
        // and zeros instead of throwing; totals come once from Calc and are reused for every
        // amount below.
        var rc = d.Rc ?? new Receipt();
        var hesap = rc.Calc();

        // ---- Belge başlığı tablosu ---------------------------------------------
        var belge = new System.Data.DataTable("Belge");
        // Most header fields are preformatted strings so the template only displays text; the
        // decimal and int columns beside them expose the raw numbers to template expressions.
        foreach (var c in new[] { "Firma", "FirmaAdres", "FirmaIlIlce", "FirmaVergiDairesi", "FirmaVergiNo", "FirmaTelefon", "Baslik", "BelgeAdi", "BelgeNo", "OkcNo",
                "Tarih", "Saat", "Kasa", "Kasiyer", "Plasiyer",
                "EBelgeTipi", "EBelgeNo", "Ettn", "Musteri", "MusteriVergiNo", "MusteriVergiDairesi", "MusteriAdres", "MusteriTelefon", "Masa", "Not",
                "Iptal", "EkBilgi",
                "AraToplamYazi", "ToplamKdvYazi", "ToplamYazi", "OdenenYazi", "ParaUstuYazi", "ParaUstuSatiri", "ToplamYaziyla",
                "AltBilgi" })
            belge.Columns.Add(c, typeof(string));
        foreach (var c in new[] { "AraToplam", "ToplamKdv", "Toplam", "Odenen", "ParaUstu" }) belge.Columns.Add(c, typeof(decimal));
        foreach (var c in new[] { "KalemSayisi", "Kisi" }) belge.Columns.Add(c, typeof(int));

        // ---- Firma başlığı: ünvan ayarı boşsa ÖKC başlık satırları, değilse
        //      ünvan, adres, il/ilçe, vergi dairesi, vergi no ve telefon.
        var sirketler = new List<string>();
        var firmaAdres = "";
        var firmaIlIlce = "";
        var firmaVD = "";
        var firmaVKN = "";
        var firmaTel = "";
        // When no title is configured and the fiscal register header lines exist, those lines
        // become the firm block and the first non-blank one becomes Firma; address, tax and phone
        // fields then stay empty.
        var unvan = a.FirmVal("unvan").Trim();
        if (unvan.Length == 0 && Ayarlar.OkcBaslik.Length > 0)
        {
            sirketler.AddRange(Ayarlar.OkcBaslik.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
            unvan = sirketler.FirstOrDefault() ?? "";
        }
        else
        {
            // In this branch the title comes from a.Unvan, not from the "unvan" firm value tested
            // above.
            unvan = (a.Unvan ?? "").Trim();
            firmaAdres = (a.FirmVal("adres") + " " + a.FirmVal("binaNo")).Trim();
            firmaIlIlce = string.Join(" / ", new[] { a.FirmVal("ilce").Trim(), a.FirmVal("il").Trim() }.Where(x => x.Length > 0));
            firmaVD = a.FirmVal("vergiDairesi").Trim();
            firmaVKN = a.FirmVal("vergiNo").Trim();
            firmaTel = a.FirmVal("tel").Trim();
            // Only non-empty parts are kept, so missing settings leave no blank lines in Baslik; a
            // tax office of "KADIKÖY" becomes "KADIKÖY VD", while one already ending in VD or V.D.
            // is kept as typed.
            foreach (var li in new[] { unvan, firmaAdres, firmaIlIlce,
                firmaVD.Length == 0 ? "" : (firmaVD.ToUpperInvariant().EndsWith("VD") || firmaVD.ToUpperInvariant().EndsWith("V.D.") ? firmaVD : firmaVD + " VD"),
                firmaVKN,
                firmaTel.Length > 0 ? "TEL: " + firmaTel : "" })
                if (li.Length > 0) sirketler.Add(li);
        }

        // ---- Cari + ek bilgiler ------------------------------------------
        Customer cust = null;
        // A failed customer lookup is swallowed; cust stays null and every customer field below
        // falls back to an empty string.
        try { if (rc.CustId is int cid) cust = Repo.GetCustomer(cid); } catch { }
        // Address, then district and city joined by " / ", skipping blank parts; for example "Main
        // St" plus an empty district and city "Ankara" gives "Main St Ankara".
        var custAdres = cust == null ? "" : string.Join(" ", new[] { cust.Address, string.Join(" / ", new[] { cust.District, cust.City }.Where(x => !string.IsNullOrWhiteSpace(x))) }.Where(x => !string.IsNullOrWhiteSpace(x)));
        var ek = new List<string>();
        if (!string.IsNullOrEmpty(d.OkcNo)) ek.Add("ÖKC FİŞ NO: " + d.OkcNo);
        if (!string.IsNullOrEmpty(rc.EbNo))
        {
            // Any e-document type other than EFATURA is labelled as e-archive, and the ETTN line
            // is only added when an e-document number exists.
            ek.Add((rc.EbTip == "EFATURA" ? "E-FATURA NO: " : "E-ARŞİV NO: ") + rc.EbNo);
            if (!string.IsNullOrEmpty(rc.EbEttn)) ek.Add("ETTN: " + rc.EbEttn);
        }
        // The table line appears only when a table name is passed, and the guest count only when
        // it is positive.
        if (masa.Length > 0) ek.Add("MASA: " + masa + (rc.Kisi > 0 ? "   KİŞİ: " + rc.Kisi : ""));
        if (!string.IsNullOrEmpty(rc.CustName)) ek.Add("CARİ: " + rc.CustName);
        if (!string.IsNullOrEmpty(rc.CustTaxNo)) ek.Add("VKN/TCKN: " + rc.CustTaxNo);
        if (!string.IsNullOrEmpty(rc.Pl)) ek.Add("PLASİYER: " + rc.Pl);
        if (!string.IsNullOrEmpty(rc.MasaNot)) ek.Add("NOT: " + rc.MasaNot);
        if (d.Cancelled) ek.Add("*** İPTAL EDİLMİŞ BELGE ***");

        // ---- Ödemeler toplamı ---------------------------------------------
        var odenen = rc.Payments.Sum(p => p.Amount);

        // ---- Belge satırı ---------------------------------------------------
        var b0 = belge.NewRow();
        b0["Firma"] = unvan;
        b0["FirmaAdres"] = firmaAdres;
        b0["FirmaIlIlce"] = firmaIlIlce;
        b0["FirmaVergiDairesi"] = firmaVD;
        b0["FirmaVergiNo"] = firmaVKN;
        b0["FirmaTelefon"] = firmaTel;
        b0["Baslik"] = string.Join("\n", sirketler);
        // An unnumbered document printed for a table is titled ADİSYON; everything else takes its
        // name from the document type.
        b0["BelgeAdi"] = (masa.Length > 0 && d.No == 0) ? "ADİSYON" : Defs.DocName(d.Type);
        // A zero number prints as blank rather than as a padded zero.
        b0["BelgeNo"] = d.No > 0 ? Fmt.No6(d.No) : "";
        b0["OkcNo"] = d.OkcNo ?? "";
        b0["Tarih"] = d.Ts.ToString("dd.MM.yyyy");
        b0["Saat"] = d.Ts.ToString("HH:mm");
        b0["Kasa"] = d.Kasa ?? "";
        b0["Kasiyer"] = d.Cashier ?? "";
        b0["Plasiyer"] = rc.Pl ?? "";
        b0["EBelgeTipi"] = string.IsNullOrEmpty(rc.EbNo) ? "" : (rc.EbTip == "EFATURA" ? "e-Fatura" : "e-Arşiv Fatura");
        b0["EBelgeNo"] = rc.EbNo ?? "";
        b0["Ettn"] = rc.EbEttn ?? "";
        b0["Musteri"] = rc.CustName ?? "";
        b0["MusteriVergiNo"] = rc.CustTaxNo ?? "";
        b0["MusteriVergiDairesi"] = cust?.TaxOffice ?? "";
        b0["MusteriAdres"] = custAdres;
        b0["MusteriTelefon"] = cust?.Phone ?? "";
        b0["Masa"] = masa;
        b0["Kisi"] = rc.Kisi;
        b0["Not"] = rc.MasaNot ?? "";
        b0["Iptal"] = d.Cancelled ? "İPTAL EDİLMİŞ BELGE" : "";
        b0["EkBilgi"] = string.Join("\n", ek);
        // Item count is taken from rc.Live, not from the Satirlar rows built below, so the two
        // counts are not tied together.
        b0["KalemSayisi"] = rc.Live.Count();
        // The subtotal is derived rather than read: a total of 120 with 20 VAT gives 100.
        b0["AraToplam"] = hesap.Total - hesap.Vat;
        b0["ToplamKdv"] = hesap.Vat;
        b0["Toplam"] = hesap.Total;
        b0["Odenen"] = odenen;
        b0["ParaUstu"] = d.Change;
        b0["AraToplamYazi"] = P(hesap.Total - hesap.Vat);
        b0["ToplamKdvYazi"] = P(hesap.Vat);
        b0["ToplamYazi"] = P(hesap.Total);
        b0["OdenenYazi"] = P(odenen);
        b0["ParaUstuYazi"] = P(d.Change);
        // A ready-made change line that stays empty when there is no change, so the roll template
        // can print it without its own condition.
        b0["ParaUstuSatiri"] = d.Change > 0m ? ("PARA ÜSTÜ: " + P(d.Change)) : "";
        string yaziIle = "";
        // If the amount-in-words conversion throws, the field is left empty instead of failing the
        // whole data set.
        try { yaziIle = EBelge.YaziIle(hesap.Total); } catch { }
        b0["ToplamYaziyla"] = yaziIle;
        // Wrapped in a filter so a blank footer setting yields an empty string rather than a
        // whitespace line.
        b0["AltBilgi"] = string.Join("\n", new[] { a.FirmVal("altBilgi") }
                                            .Where(x => !string.IsNullOrWhiteSpace(x)));
        belge.Rows.Add(b0);
        ds.Tables.Add(belge);

        // ---- Satırlar ------------------------------------------------------
        var satirlar = new System.Data.DataTable("Satirlar");
        foreach (var c in new[] { "Kod", "Ad", "MiktarYazi", "Birim", "FiyatYazi", "KdvYazi", "TutarYazi", "Detay", "Not", "Porsiyon" })
            satirlar.Columns.Add(c, typeof(string));
        foreach (var c in new[] { "Miktar", "Fiyat", "KdvOrani", "Tutar" }) satirlar.Columns.Add(c, typeof(decimal));
        satirlar.Columns.Add("Sira", typeof(int));
        // One counter serves both item rows and amount rows, so Sira runs 1, 2, 3… across the
        // printed lines in entry order; entries of any other kind, and items marked X, are skipped
        // and take no number.
        var sira = 0;
        foreach (var e in rc.Entries)
        {
            // Ürün satırları (X işaretli olanlar belgeye dökülmez)
            if (e.K == "I" && !e.X)
            {
                var r = satirlar.NewRow();
                // Every unit other than KG is shown as AD, and the quantity formatting in M
                // follows the same KG test.
                var birim = e.Unit == "KG" ? "KG" : "AD";
                r["Sira"] = ++sira;
                r["Kod"] = e.Code ?? "";
                r["Ad"] = e.Name ?? "";
                r["Miktar"] = e.Qty;
                r["MiktarYazi"] = M(e.Qty, e.Unit);
                r["Birim"] = birim;
                r["Fiyat"] = e.Price;
                r["FiyatYazi"] = P(e.Price);
                r["KdvOrani"] = e.Vat;
                r["KdvYazi"] = "%" + e.Vat.ToString("0.##", Fmt.Tr);
                r["Tutar"] = e.LineTotal;
                r["TutarYazi"] = P(e.LineTotal);
                r["Detay"] = M(e.Qty, e.Unit) + " " + birim + " x " + P(e.Price) + "   %" + e.Vat.ToString("0.##", Fmt.Tr);
                r["Not"] = e.Not ?? "";
                r["Porsiyon"] = PosView.PorsiyonAd(e);
                satirlar.Rows.Add(r);
            }
            else if (e.K == "A")
            {
                // Tutar satırı (Entry.Lbl / Entry.Amt)
                var r = satirlar.NewRow();
                r["Sira"] = ++sira;
                r["Kod"] = "";
                r["Ad"] = e.Lbl ?? "";
                // Amount rows have no quantity, price or VAT of their own; they carry quantity 1
                // and zero VAT so numeric template expressions still work, and the amount appears
                // only as Tutar.
                r["Miktar"] = 1m;
                r["MiktarYazi"] = "";
                r["Birim"] = "";
                r["Fiyat"] = e.Amt;
                r["FiyatYazi"] = "";
                r["KdvOrani"] = 0m;
                r["KdvYazi"] = "";
                r["Tutar"] = e.Amt;
                r["TutarYazi"] = P(e.Amt);
                r["Detay"] = "";
                r["Not"] = "";
                r["Porsiyon"] = "";
                satirlar.Rows.Add(r);
            }
        }
        ds.Tables.Add(satirlar);

        // ---- KDV kırılımı ----------------------------------------------------
        var kdvler = new System.Data.DataTable("Kdvler");
        kdvler.Columns.Add("OranYazi", typeof(string));
        kdvler.Columns.Add("KdvYazi", typeof(string));
        kdvler.Columns.Add("Oran", typeof(decimal));
        kdvler.Columns.Add("Kdv", typeof(decimal));
        // One row per VAT rate reported by Calc, in its enumeration order, with the rate shown as
        // "%" plus the rate (20 gives "%20").
        foreach (var kv in hesap.VatBy)
            kdvler.Rows.Add("%" + kv.Key.ToString("0.##", Fmt.Tr), P(kv.Value), kv.Key, kv.Value);
        ds.Tables.Add(kdvler);

        // ---- Ödemeler ---------------------------------------------------------
        var odemeler = new System.Data.DataTable("Odemeler");
        odemeler.Columns.Add("Ad", typeof(string));
        odemeler.Columns.Add("TutarYazi", typeof(string));
        odemeler.Columns.Add("Tutar", typeof(decimal));
        // Payments are listed individually; their sum is the Odenen value in the Belge table.
        foreach (var p in rc.Payments)
            odemeler.Rows.Add(p.Label ?? "", P(p.Amount), p.Amount);
        ds.Tables.Add(odemeler);

        return ds;
    }

    /// <summary>Örnek belge (dizayn önizleme ve varsayılan şablon için).</summary>
    public static Doc OrnekBelge(string key)
    {
        // Sample document with fixed items, parties and timestamp, used so a template preview and
        // a generated default template always show the same content; any key not listed maps to a
        // plain receipt.
        var rc = new Receipt
        {
            Type = key switch { "fatura" => "FATURA", "iade" => "IADE", "irsaliye" => "IRSALIYE", _ => "FIS" },
            Ts = new DateTime(2026, 11, 29, 14, 35, 0)
        };
        // Local helper appending an item row; the default unit "ADET" is not KG, so those rows
        // print as AD.
        void al(string kod, string ad, decimal mik, decimal fiy, decimal kdv, string birim = "ADET", string not = "") =>
            rc.Entries.Add(new Entry { K = "I", Code = kod, Name = ad, Qty = mik, Price = fiy, Vat = kdv, Unit = birim, Not = not });
        al("8690000000017", "EKMEK 250 G", 2m, 15.00m, 1);
        al("8690000000024", "SÜT 1 L TAM YAĞLI", 1m, 42.50m, 1);
        al("2800010", "DOMATES", 1.42m, 57.75m, 1, "KG");
        al("8690000000031", "DETERJAN 4 KG ÇAMAŞIR MAKİNESİ İÇİN RENKLİLER", 1m, 289.90m, 20);
        // The table receipt sample also gets a line note, a half-portion quantity, a guest count
        // and a table note so those fields appear in the layout.
        if (key == "adisyon") { rc.Entries[0].Not = "Yemekle gelsin"; rc.Entries[1].Qty = 0.5m; rc.Kisi = 4; rc.MasaNot = "Pencere kenarı"; }
        if (key == "fatura" || key == "irsaliye")
        {
            rc.CustName = "ÖRNEK GIDA SANAYİ VE TİCARET LTD. ŞTİ.";
            rc.CustTaxNo = "1234567890";
        }
        if (key == "fatura")
        {
            rc.EbTip = "EARSIV";
            rc.EbNo = "PMA2026000000123";
            rc.EbEttn = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
        }
        // Cash is rounded up to the next multiple of 50 and the difference becomes change: a total
        // of 437.43 yields a 450 payment and 12.57 change; table receipts and delivery notes get
        // no payment at all.
        var t = rc.Calc().Total;
        decimal remain = 0m;
        if (key != "adisyon" && key != "irsaliye")
        {
            // nakit ödeme 50'nin katına yukarı yuvarlanır, fazlası para üstü
            var nakit = Math.Ceiling(t / 50m) * 50m;
            rc.Payments.Add(new Payment { Type = "NAKIT", Label = "NAKİT", Amount = nakit });
            remain = nakit - t;
        }
        // The sample table receipt gets number 0, which together with the table name passed by
        // OrnekVeri makes Veri title it ADİSYON.
        return new Doc
        {
            No = key == "adisyon" ? 0 : 124,
            Kasa = "001",
            Ts = rc.Ts,
            Cashier = "ÖRNEK KASİYER",
            Total = t,
            Vat = rc.Calc().Vat,
            Change = remain,
            Rc = rc
        };
    }

    public static System.Data.DataSet OrnekVeri(string key, Ayarlar a)
    {
        var d = OrnekBelge(key);
        // Only the table receipt is given a table name, so only it fills Masa and the table line
        // in EkBilgi.
        return Veri(d, a, key == "adisyon" ? "Masa 3" : "");
    }

    // =================================================================
    // VARSAYILAN ŞABLONLAR
    // ---------------------------------------------------------------
    /// <summary>PRINT\ altına varsayılan .frx şablonunu yazar.</summary>
    public static void VarsayilanYaz(string key, Ayarlar a)
    {
        // Creates PRINT if needed; an existing template with the same key is overwritten by Save.
        Directory.CreateDirectory(Klasor);
        using (var rep = new Report())
        {
            // Data must be registered before the layout is built because RuloKur and A4Kur look up
            // the Satirlar and Odemeler sources by name to bind their bands.
            rep.RegisterData(OrnekVeri(key, a), true);
            // The layout follows the Turler flag, so unknown keys get the roll layout.
            if (Rulo(key)) RuloKur(rep, key); else A4Kur(rep, key);
            rep.Save(Yol(key));
        }
    }

    // Dizaynlar bantlara mm koordinatıyla yerleştirilen metin objeleriyle kurulur.
    private static float mm => Units.Millimeters;
    private static TextObject Yazi(BandBase bant, string metin, float x, float y, float w, float h,
        float pt = 9f, System.Drawing.FontStyle st = System.Drawing.FontStyle.Regular,
        HorzAlign hiza = HorzAlign.Left, bool buyur = false, bool kucul = false)
    {
        var t = new TextObject();
        // All positions and sizes are passed in millimetres and scaled by Units.Millimeters into
        // FastReport's internal units.
        t.Bounds = new RectangleF(x * mm, y * mm, w * mm, h * mm);
        t.Text = metin;
        t.Font = new System.Drawing.Font("Arial", pt, st);
        t.HorzAlign = hiza;
        t.CanGrow = buyur;
        t.CanShrink = kucul;
        t.WordWrap = true;
        bant.Objects.Add(t);
        // The unique name is assigned once the object has been added to the band.
        t.CreateUniqueName();
        return t;
    }
    private static void Cizgi(BandBase bant, float y, float w)
    {
        var c = new TextObject();
        // An empty 1.2 mm text object showing only its top border, used as a horizontal rule of
        // the given width.
        c.Bounds = new RectangleF(0, y * mm, w * mm, 1.2f * mm);
        c.Text = "";
        c.Border.Lines = BorderLines.Top;
        bant.Objects.Add(c);
        c.CreateUniqueName();
    }

    /// <summary>
    /// 80 mm termal şerit; sayfa yüksekliği sınırsızdır.
    /// </summary>
    private static void RuloKur(Report rep, string key)
    {
        // 80 mm paper minus 4 mm margins on both sides leaves 72 mm, which is the full-width value
        // used throughout this layout; unlimited height lets the page grow with the number of
        // lines.
        var sp = new ReportPage { PaperWidth = 80f, PaperHeight = 297f, LeftMargin = 4, RightMargin = 4, TopMargin = 2, BottomMargin = 2, UnlimitedHeight = true };
        rep.Pages.Add(sp);
        sp.CreateUniqueName();
        // Üstte belge başlığı: firma, belge adı ve numarası, kasa, tarih,
        // kasiyer ve ek bilgiler.
        var baslik = new ReportTitleBand { Height = 34 * mm, CanGrow = true, CanShrink = true };
        sp.ReportTitle = baslik;
        baslik.CreateUniqueName();
        // Header lines are joined with newlines in Veri, so this one box grows to show however
        // many firm lines exist.
        Yazi(baslik, "[Belge.Baslik]", 0, 0, 72, 8, 10f, System.Drawing.FontStyle.Bold, HorzAlign.Center, true, true);
        Cizgi(baslik, 9f, 72);
        // The left 44 mm carries the document title and the right 28 mm the till, together filling
        // the 72 mm width.
        Yazi(baslik, key == "adisyon" ? "ADİSYON   [Belge.Masa]" : "[Belge.BelgeAdi] NO: [Belge.BelgeNo]", 0, 10.5f, 44, 5, 10f, System.Drawing.FontStyle.Bold);
        Yazi(baslik, "KASA: [Belge.Kasa]", 44, 10.5f, 28, 5, 9f, System.Drawing.FontStyle.Regular, HorzAlign.Right);
        Yazi(baslik, "TARİH: [Belge.Tarih]   SAAT: [Belge.Saat]", 0, 15.5f, 72, 4.5f);
        Yazi(baslik, "KASİYER: [Belge.Kasiyer]", 0, 20f, 72, 4.5f);
        Yazi(baslik, "[Belge.EkBilgi]", 0, 24.5f, 72, 4.5f, 9f, System.Drawing.FontStyle.Regular, HorzAlign.Left, true, true);
        Cizgi(baslik, 30.5f, 72);
        // Satır bandı: metinler gerektiği kadar büyür.
        var s = new DataBand { Height = 9.5f * mm, CanGrow = true, CanShrink = true };
        sp.Bands.Add(s);
        s.CreateUniqueName();
        // Binding to Satirlar makes this band repeat once per item or amount row; item name and
        // line total share the first line and the detail text sits under it.
        s.DataSource = rep.GetDataSource("Satirlar");
        Yazi(s, "[Satirlar.Ad]", 0, 0, 50, 4.5f, 9f, System.Drawing.FontStyle.Bold, HorzAlign.Left, true);
        Yazi(s, "[Satirlar.TutarYazi]", 50, 0, 22, 4.5f, 9f, System.Drawing.FontStyle.Bold, HorzAlign.Right);
        Yazi(s, key == "adisyon" ? "[Satirlar.Detay]   [Satirlar.Porsiyon]   [Satirlar.Not]" : "[Satirlar.Detay]", 0, 4.5f, 72, 4, 8f, System.Drawing.FontStyle.Regular, HorzAlign.Left, true, true);
        // Toplamlar
        var t = new DataBand { Height = 14 * mm };
        sp.Bands.Add(t);
        t.CreateUniqueName();
        // This band has no data source, so it is printed once after the item rows and carries the
        // VAT and grand totals from Belge.
        Cizgi(t, .5f, 72);
        Yazi(t, "TOPKDV", 0, 1.5f, 36, 4.5f);
        Yazi(t, "[Belge.ToplamKdvYazi]", 36, 1.5f, 36, 4.5f, 9f, System.Drawing.FontStyle.Regular, HorzAlign.Right);
        Yazi(t, "TOPLAM", 0, 6.5f, 30, 7f, 14f, System.Drawing.FontStyle.Bold);
        Yazi(t, "[Belge.ToplamYazi]", 30, 6.5f, 42, 7f, 14f, System.Drawing.FontStyle.Bold, HorzAlign.Right);
        // Table receipts have no payments in the sample data, so the payment list band is only
        // built for the other roll templates.
        if (key != "adisyon")
        {
            var o = new DataBand { Height = 4.8f * mm };
            sp.Bands.Add(o);
            o.CreateUniqueName();
            o.DataSource = rep.GetDataSource("Odemeler");
            Yazi(o, "[Odemeler.Ad]", 0, 0, 40, 4.5f);
            Yazi(o, "[Odemeler.TutarYazi]", 40, 0, 32, 4.5f, 9f, System.Drawing.FontStyle.Regular, HorzAlign.Right);
        }
        // Alt kısım: para üstü + bilgi satırı + alt bilgi + boş satır
        var rs = new ReportSummaryBand { Height = 22 * mm, CanGrow = true, CanShrink = true };
        sp.ReportSummary = rs;
        rs.CreateUniqueName();
        // Empty when there is no change; CanShrink lets the box collapse in that case.
        Yazi(rs, "[Belge.ParaUstuSatiri]", 0, 0, 72, 4.5f, 9f, System.Drawing.FontStyle.Bold, HorzAlign.Right, false, true);
        Cizgi(rs, 5.5f, 72);
        Yazi(rs, key == "adisyon" ? "MALİ DEĞERİ YOKTUR · HESAP DÖKÜMÜDÜR" : "MALİ DEĞERİ YOKTUR · BİLGİ FİŞİDİR", 0, 7f, 72, 4.5f, 8f, System.Drawing.FontStyle.Regular, HorzAlign.Center);
        Yazi(rs, "[Belge.AltBilgi]", 0, 11.5f, 72, 4.5f, 9f, System.Drawing.FontStyle.Regular, HorzAlign.Center, true, true);
        // A single-space box that keeps 6 mm of blank paper at the end of the roll.
        Yazi(rs, " ", 0, 16f, 72, 6f);
    }

    /// <summary>A4 fatura / irsaliye.</summary>
    private static void A4Kur(Report rep, string key)
    {
        // A4 with 10 mm margins leaves 190 mm, matching both the column widths below
        // (30+74+18+12+22+12+22 = 190) and the 190 mm rules and footer.
        var sp = new ReportPage { PaperWidth = 210f, PaperHeight = 297f, LeftMargin = 10, RightMargin = 10, TopMargin = 10, BottomMargin = 10 };
        rep.Pages.Add(sp);
        sp.CreateUniqueName();
        // ÜST: firma (sol) / belge adı no tarih (sağ)
        var baslik = new ReportTitleBand { Height = 62 * mm, CanGrow = true };
        sp.ReportTitle = baslik;
        baslik.CreateUniqueName();
        Yazi(baslik, "[Belge.Baslik]", 0, 0, 105, 26, 10f, System.Drawing.FontStyle.Bold, HorzAlign.Left, true);
        Yazi(baslik, "[Belge.BelgeAdi]", 115, 0, 75, 10, 20f, System.Drawing.FontStyle.Bold, HorzAlign.Right);
        Yazi(baslik, "No: [Belge.BelgeNo]\nTarih: [Belge.Tarih]  [Belge.Saat]\nKasa: [Belge.Kasa]   Kasiyer: [Belge.Kasiyer]\n[Belge.EBelgeTipi] [Belge.EBelgeNo]\n[Belge.Ettn]", 115, 11, 75, 24, 9f, System.Drawing.FontStyle.Regular, HorzAlign.Right, true);
        // The customer block is framed on all sides; CanGrow lets long addresses push the box
        // down.
        var cari = Yazi(baslik, "SAYIN\n[Belge.Musteri]\n[Belge.MusteriAdres]\nVergi dairesi: [Belge.MusteriVergiDairesi]   Vergi / TC no: [Belge.MusteriVergiNo]", 0, 36, 120, 22, 10f, System.Drawing.FontStyle.Regular, HorzAlign.Left, true);
        // Tüm kutu sınırları
        cari.Border.Lines = BorderLines.All;
        // Satır tablosu: başlık bandı her sayfada tekrarlanır.
        var kolonlar = new[] {
            ("Kod", "[Satirlar.Kod]", 30f, HorzAlign.Left),
            ("Ürün / hizmet", "[Satirlar.Ad]", 74f, HorzAlign.Left),
            ("Miktar", "[Satirlar.MiktarYazi]", 18f, HorzAlign.Right),
            ("Birim", "[Satirlar.Birim]", 12f, HorzAlign.Center),
            ("Fiyat", "[Satirlar.FiyatYazi]", 22f, HorzAlign.Right),
            ("KDV", "[Satirlar.KdvYazi]", 12f, HorzAlign.Right),
            ("Tutar", "[Satirlar.TutarYazi]", 22f, HorzAlign.Right),
        };

        // One band row per Satirlar record, 6 mm high unless the name column grows.
        var satir = new DataBand { Height = 6 * mm, CanGrow = true };
        sp.Bands.Add(satir);
        satir.CreateUniqueName();
        satir.DataSource = rep.GetDataSource("Satirlar");
        // The column header repeats on every page, so multi-page invoices keep their captions.
        var baslikBant = new DataHeaderBand { Height = 7 * mm, RepeatOnEveryPage = true };
        satir.Header = baslikBant;
        baslikBant.CreateUniqueName();

        // Columns are laid left to right, each header and data cell starting where the previous
        // column ended.
        float x = 0;
        foreach (var (ad, alan, genislik, hiza) in kolonlar)
        {
            Yazi(baslikBant, ad, x, 0, genislik, 6.5f, 9f, System.Drawing.FontStyle.Bold, hiza)
                .Border.Lines = BorderLines.Top | BorderLines.Bottom;
            // Only the product name column may grow, so long names wrap into extra lines while the
            // other cells keep one line.
            Yazi(satir, alan, x, .5f, genislik, 5, 9f, System.Drawing.FontStyle.Regular, hiza, alan.Contains(".Ad]"))
                .Border.Lines = BorderLines.None;
            x += genislik;
        }
        // Toplamlar
        var t = new DataBand { Height = 30 * mm };
        sp.Bands.Add(t);
        t.CreateUniqueName();
        // Totals band with no data source, printed once after the lines: amount in words on the
        // left, subtotal, VAT and grand total in a right-hand block from 118 mm.
        Cizgi(t, 1f, 190);
        Yazi(t, "Yalnız: [Belge.ToplamYaziyla]", 0, 3, 115, 12, 9f,
             System.Drawing.FontStyle.Italic, HorzAlign.Left, true);
        Yazi(t, "Ara toplam", 118, 3, 42, 5.5f, 10f, System.Drawing.FontStyle.Regular, HorzAlign.Left);
        Yazi(t, "[Belge.AraToplamYazi]", 160, 3, 30, 5.5f, 10f, System.Drawing.FontStyle.Regular, HorzAlign.Right);
        Yazi(t, "Toplam KDV", 118, 9, 42, 5.5f, 10f, System.Drawing.FontStyle.Regular, HorzAlign.Left);
        Yazi(t, "[Belge.ToplamKdvYazi]", 160, 9, 30, 5.5f, 10f, System.Drawing.FontStyle.Regular, HorzAlign.Right);
        var gl = Yazi(t, "GENEL TOPLAM", 118, 16, 42, 8, 11f, System.Drawing.FontStyle.Bold, HorzAlign.Left);
        var gv = Yazi(t, "[Belge.ToplamYazi]", 160, 16, 30, 8, 11f, System.Drawing.FontStyle.Bold, HorzAlign.Right);
        gl.Border.Lines = BorderLines.Top;
        gv.Border.Lines = BorderLines.Top;
        // Alt kısım
        var sm = new ReportSummaryBand { Height = 14 * mm, CanGrow = true };
        sp.ReportSummary = sm;
        sm.CreateUniqueName();
        // Delivery notes print fixed handover signature captions instead of the configured footer.
        var altBilgi = key == "irsaliye"
            ? "Teslim eden                                                         Teslim alan"
            : "[Belge.AltBilgi]";
        Yazi(sm, altBilgi, 0, 4, 190, 6, 9f, System.Drawing.FontStyle.Regular, HorzAlign.Center, true);
    }

    // =================================================================
    // ÖNİZLEME — sayfaları PNG görüntüye çevir.
    // =================================================================
    /// <summary>Şablonlu belgenin sayfa görüntüleri (hata olursa boş liste).</summary>
    public static List<Bitmap> Sayfalar(string key, System.Data.DataSet veri, out string hata)
    {
        // The caller owns the returned bitmaps and must dispose them; on any failure the list is
        // empty and hata carries the message.
        var liste = new List<Bitmap>();
        hata = null;
        try
        {
            // A missing template is reported, not thrown.
            if (!Var(key)) { hata = "Dizayn dosyası yok: PRINT\\" + key + ".frx"; return liste; }
            using (var rep = new Report())
            {
                rep.Load(Yol(key));
                // Registering the tables enables them in the loaded report so its expressions can
                // resolve [Belge.*], [Satirlar.*] and the others.
                rep.RegisterData(veri, true);
                if (!rep.Prepare()) { hata = "Dizayn hazırlanamadı."; return liste; }
                // A prepared report can come out with zero pages, which is treated as an error so
                // callers never print nothing silently.
                var sayfa = rep.PreparedPages?.Count ?? 0;
                if (sayfa == 0) { hata = "Dizayn boş çıktı verdi (hiç sayfa yok)."; return liste; }
                for (var i = 1; i <= sayfa; i++)
                {
                    // Each page is exported on its own by page number at the shared resolution,
                    // giving one PNG per page.
                    var img = new ImageExport { ImageFormat = ImageExportFormat.Png, Resolution = Dpi, PageRange = PageRange.PageNumbers, PageNumbers = i.ToString() };
                    using (img)
                    using (var ms = new MemoryStream())
                    {
                        // Pixels are decoded from a copied Bitmap so the stream can be closed
                        // while the image stays valid.
                        rep.Export(img, ms);
                        ms.Position = 0;
                        // Image.FromStream akışa bağlı kalır; akış kapanacağı için Bitmap kopyası alınır.
                        using (var gecici = Image.FromStream(ms)) liste.Add(new Bitmap(gecici));
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Bitmaps already produced are released so a mid-export failure leaks nothing and
            // returns an empty list.
            foreach (var b in liste) b.Dispose();
            liste.Clear();
            // TargetInvocationException gibi sarmalayıcıları aş; sebebi göster.
            var sebep = e;
            while (sebep.InnerException != null) sebep = sebep.InnerException;
            // Only the innermost exception message is kept, with line breaks flattened so it fits
            // on one line.
            hata = "Dizayn hatası: " + sebep.Message.Replace("\r", " ").Replace("\n", " ");
        }
        return liste;
    }

    // =================================================================
    // BASKI — 203 dpi sayfa görüntülerini yazıcıya bas.
    // =================================================================
    /// <summary>Şablonla yazdırır. null → başarı, aksi halde mesaj.</summary>
    public static string Yazdir(string key, System.Data.DataSet veri, string yazici)
    {
        // "YOK" → yazdırma kapalı; bilgi mesajı döner.
        if (string.Equals(yazici, "YOK", StringComparison.OrdinalIgnoreCase))
            return "Yazıcı ayarı: yazdırma kapalı (YOK).";
        // Printing uses exactly the preview images, so the printout matches what was previewed; a
        // template error stops here before any printer is touched.
        var sayfalar = Sayfalar(key, veri, out var hata);
        if (hata != null) return hata;
        try
        {
            using PrintDocument pd = new PrintDocument { DocumentName = "OblaLin " + key, PrintController = new StandardPrintController() };
            // A blank value or "KASA" leaves the Windows default printer selected; any other value
            // is taken as a printer name.
            if (!string.IsNullOrWhiteSpace(yazici) && !string.Equals(yazici, "KASA", StringComparison.OrdinalIgnoreCase))
                pd.PrinterSettings.PrinterName = yazici;
            // The message names whichever printer was actually tried.
            if (!pd.PrinterSettings.IsValid)
                return "Yazıcı bulunamadı: " + (string.IsNullOrWhiteSpace(yazici) || yazici == "KASA" ? "Windows varsayılan yazıcısı" : yazici);
            // Zero margins with origin at the paper edge let the image be drawn from the physical
            // top-left corner.
            pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            pd.OriginAtMargins = false;
            if (Rulo(key) && sayfalar.Count == 1)
            {
                // For a single roll page the paper is sized to the image: a 640-pixel-wide image
                // is ceil(640*100/203) = 316 hundredths of an inch wide, and the height gets 10
                // extra hundredths; drivers that reject the size are ignored.
                try { pd.DefaultPageSettings.PaperSize = new PaperSize("OblaLin fiş", (int)Math.Ceiling(sayfalar[0].Width * 100f / Dpi), (int)Math.Ceiling(sayfalar[0].Height * 100f / Dpi) + 10); } catch { }
            }
            // Handler state shared across PrintPage calls: si is the current image, y0 the pixel
            // row reached within it.
            var si = 0;
            var y0 = 0f; // geçerli sayfada basılmış kısım (px)
            pd.PrintPage += (s, e) =>
            {
                // Each call draws the next slice of the current image, so one tall image can be
                // spread over several physical pages.
                var b = sayfalar[si];
                var pa = e.PageSettings.PrintableArea;
                // sayfa genişliği 1/100 inç cinsine; kağıdı aşıyorsa ölçekle
                var genMm = b.Width * 100f / Dpi;
                // Despite the mm suffix, genMm holds the image width in hundredths of an inch; if
                // it exceeds the printable width, everything is scaled down by oran, and printable
                // areas of 10 or less are treated as unknown.
                var oran = pa.Width > 10 && genMm > pa.Width ? pa.Width / genMm : 1f;
                // Number of image pixel rows that fit in the printable height after scaling: 1100
                // hundredths at oran 1 is 1100*203/100 = 2233 rows; with no usable height the
                // whole image is one window.
                var pencereMm = pa.Height > 10 ? pa.Height / oran * Dpi / 100f : b.Height;
                // Rows drawn on this page: a 3000-row image prints 2233 rows, then the remaining
                // 767 on the next page.
                var aralik = Math.Min(b.Height - y0, pencereMm);
                // Nearest-neighbour sampling keeps the pixel edges without smoothing when the
                // image is scaled.
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                e.Graphics.DrawImage(b,
                    new RectangleF(0, 0, genMm * oran, aralik * 100f / Dpi * oran),
                    new RectangleF(0, y0, b.Width, aralik), GraphicsUnit.Pixel);
                y0 += aralik;
                // Within one pixel of the bottom counts as finished, so rounding does not leave an
                // extra near-empty page; the slice position resets for the next image.
                if (y0 >= b.Height - 1) { si++; y0 = 0; }
                // Pages keep coming until every image has been fully drawn.
                e.HasMorePages = si < sayfalar.Count;
            };
            // The standard print controller shows no progress dialog; the bitmaps are disposed in
            // finally once printing returns.
            pd.Print();
            return null;
        }
        catch (Exception e) { return "Yazdırılamadı: " + e.Message; }
        finally { foreach (var b in sayfalar) b.Dispose(); }
    }

    // =================================================================
    // DİZAYN — FastReport.OpenSource Designer
    // ---------------------------------------------------------------
    // FastReport.Community*.zip paketi GitHub sürümlerinden indirilip
    // PRINT\Designer\ altına açılır.
    // =================================================================

    /// <summary> Designer paketinin açılacağı klasör: PRINT\Designer </summary>
    public static string TasarimciKlasor => Path.Combine(Klasor, "Designer");

    /// <summary>Kurulu Designer exe'si; yoksa null.</summary>
    public static string TasarimciYolu()
    {
        // Any file system error is treated the same as not installed.
        try
        {
            if (!Directory.Exists(TasarimciKlasor)) return null;
            // The archive layout may nest the executable, so all subfolders are searched and the
            // first match wins.
            return Directory.EnumerateFiles(TasarimciKlasor, "Designer.exe",
                    SearchOption.AllDirectories)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// GitHub sürümlerinde tasarımcı paketini arar; adres, ad ve boyutu döner.
    /// Başarısızlıkta yalnız Hata alanı doludur.
    /// </summary>
    public static async Task<(string Url, string Ad, long Boyut, string Hata)> TasarimciBul()
    {
        try
        {
            // GitHub's API requires a User-Agent header, hence the fixed product token on each
            // client.
            using var hc = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            hc.DefaultRequestHeaders.UserAgent.ParseAdd("OblaLin");
            // Only the latest 15 releases are scanned, in the order the API returns them.
            var json = await hc.GetStringAsync(
                "https://api.github.com/repos/FastReports/FastReport/releases?per_page=15").ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            foreach (var rel in doc.RootElement.EnumerateArray())
            {
                if (!rel.TryGetProperty("assets", out var assets)) continue;
                foreach (var a in assets.EnumerateArray())
                {
                    // The first asset anywhere in those releases whose name starts with
                    // FastReport.Community and ends in .zip is returned with its download address
                    // and size.
                    var ad = a.GetProperty("name").GetString() ?? "";
                    // FastReport.Community*.zip paketi aranır
                    if (ad.StartsWith("FastReport.Community", StringComparison.OrdinalIgnoreCase)
                        && ad.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        return (a.GetProperty("browser_download_url").GetString(), ad, a.GetProperty("size").GetInt64(), null);
                }
            }
            // Reached when no release carries a matching package.
            return (null, null, 0, "Sürümler arasında tasarımcı paketi (FastReport.Community*.zip) bulunamadı.");
        }
        catch (Exception e) { return (null, null, 0, "İndirme adresi alınamadı: " + e.Message); }
    }

    /// <summary>
    /// Designer ZIP'ini indirip <see cref="TasarimciKlasor"/> altına çıkartır.
    /// <paramref name="ilerleme"/> %0-%100 rakamı verir; hata varsa mesaj döner.
    /// </summary>
    public static async Task<string> TasarimciIndir(Action<int> ilerleme)
    {
        // A fixed temp file name, overwritten on each download and deleted in finally whatever the
        // outcome.
        var tmp = Path.Combine(Path.GetTempPath(), "oblalin-fr-designer.zip");
        try
        {
            // The search already returns errors as text, which is passed straight back.
            var (url, ad, boyut, hata) = await TasarimciBul();
            if (hata != null) return hata;
            using var hc = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            hc.DefaultRequestHeaders.UserAgent.ParseAdd("OblaLin");
            using var resp = await hc.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // Headers are read before the body, so a missing Content-Length falls back to the
            // asset size from the release listing.
            var toplam = resp.Content.Headers.ContentLength ?? boyut;
            var inen = 0L;
            await using var kaynak = await resp.Content.ReadAsStreamAsync();
            await using var hedef = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
            var buf = new byte[81920];
            int n, sonYuzde = -1;
            while ((n = await kaynak.ReadAsync(buf)) > 0)
            {
                await hedef.WriteAsync(buf.AsMemory(0, n));
                inen += n;
                // Integer percentage of bytes received; with no known size it stays 0.
                var yuzde = toplam > 0 ? (int)(inen * 100 / toplam) : 0;
                // The callback only fires when the percentage changes, so large downloads report
                // at most about 101 updates instead of one per buffer.
                if (yuzde != sonYuzde) { sonYuzde = yuzde; ilerleme?.Invoke(yuzde); }
            }
            // Both streams are closed explicitly so the zip file is complete and released before
            // extraction opens it.
            await hedef.DisposeAsync();
            await kaynak.DisposeAsync();
            Directory.CreateDirectory(TasarimciKlasor);
            // Existing designer files are overwritten, so a re-download replaces an older install
            // in place.
            ZipFile.ExtractToDirectory(tmp, TasarimciKlasor, overwriteFiles: true);
            // Success is judged by finding Designer.exe after extraction, not by the download
            // alone.
            return TasarimciYolu() == null
                ? "Paket açıldı ama içinde Designer.exe bulunamadı (" + ad + ")."
                : null;
        }
        catch (Exception e) { return "Tasarımcı indirilemedi: " + e.Message; }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// Kurulu FastReport.OpenSource Designer'ı şablon dosyasıyla açar. Hata varsa mesaj döner.
    /// </summary>
    public static string TasarimciAc(string key)
    {
        try
        {
            var exe = TasarimciYolu();
            if (exe == null) return "Tasarımcı kurulu değil.";
            // The template path is quoted so folders with spaces reach the designer as one
            // argument, and the designer runs from its own folder.
            Process.Start(new ProcessStartInfo(exe, "\"" + Yol(key) + "\"")
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe),
            });
            return null;
        }
        catch (Exception e) { return "Tasarımcı açılamadı: " + e.Message; }
    }
}
