/*
 * Renders the POS screens for many combinations of theme, scenario and size into PNG files and
 * writes rapor.txt listing the layout problems found in each. Run first builds the full row list,
 * then for each row sets cfg, builds a PosView, lets TestSetup put it into the named state, lays
 * it out, draws it and any visible overlay controls into one bitmap, and passes the view to Check.
 * After the rows it draws the customer display and the simulated register panel, redraws the
 * screens in English to collect text that has no translation, writes the report, and dumps Inpos
 * member signatures. cfg is shared by every row and keeps the previous row's values, so each row
 * sets every value it depends on before it builds its view.
 */
namespace OblaLin;

using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Text;
using System.Linq;
using WF = System.Windows.Forms;

/// <summary>
/// Her ekran/tema/boyut kombinasyonu için bir görüntü alan geliştirici aracı.
/// Görüntüler bir klasöre yazılır; taşma/sığmama denetimi rapor.txt'ye döker.
/// </summary>
public static partial class ScreenTest
{
    /// <summary>
    /// Width, height and interface zoom for each size; Z goes to cfg.UiZoom, and any value other
    /// than 1 adds a _z suffix to the file name. Only the satis and resim rows use all twelve
    /// entries.
    /// </summary>
    readonly static (int W, int H, float Z)[] AllSizes =
    {
        (1366,768,1f),(1024,768,1f),(1920,1080,1f),(1280,800,1f),(1440,900,1f),(1600,900,1f),(1280,1024,1f),(2560,1440,1f),(800,600,1f),(1366,768,1.25f),(1920,1080,1.25f),(1024,768,0.9f)
    };
    /// <summary>
    /// The three sizes most rows use; the first loop gives these to every scenario except satis.
    /// </summary>
    readonly static (int W, int H, float Z)[] MainSizes = { (1366, 768, 1f), (1024, 768, 1f), (1920, 1080, 1f) };
    /// <summary>
    /// Scenario names that reach PosView.TestSetup through the first loop: satis gets all 12 sizes
    /// and each of the other 13 gets the 3 main sizes, which makes 51 rows.
    /// </summary>
    static readonly string[] Scenarios =
    {
        "satis","odeme","arama","giris","islemler","musteri","ayarlar","yetkiler","onay","rapor","urun","sayi-girisi","bos","reyon-cok"
    };

    /// <summary>
    /// Returns 0 even when problems are found, so the counts appear only in rapor.txt; outDir is
    /// created if it is missing.
    /// </summary>
    public static int Run(LocalConfig cfg, string outDir)
    {
        Directory.CreateDirectory(outDir);
        var rep = new StringBuilder();
        rep.AppendLine("OblaLin ekran testi  " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        rep.AppendLine("Ölçü: genişlik x yükseklik @ arayüz ölçeği  ·  S = hesaplanan ölçek");
        rep.AppendLine(new string('=', 70));
        // toplam counts saved images; sorun counts every issue from the rows, plus one for each
        // failed customer display or register block.
        int toplam = 0, sorun = 0;

        // tüm senaryo x boyut x tema kombinasyonları
        var rows = new List<(string Tema, string Ek, (int W, int H, float Z) B)>();
        // Each row is (theme, scenario, size). The scenario string also sets cfg values later on,
        // so prefixes and suffixes such as solel, dil-, terazi and resim change what is drawn.
        foreach (var ek in Scenarios)
            foreach (var b in ek == "satis" ? AllSizes : MainSizes)
                rows.Add(("GECE", ek, b));
        // Sol el yerleşimi
        foreach (var b in MainSizes) rows.Add(("GECE", "solel", b));
        foreach (var ek in new[] { "solel-odeme", "solel-islemler", "solel-musteri" })
            rows.Add(("GECE", ek, (1366, 768, 1f)));
        // Gece teması dışındakiler
        foreach (var tema in new[] { "GRAFIT", "ACIK" })
            foreach (var ek in new[] { "satis", "odeme", "islemler", "ayarlar", "giris" })
                rows.Add((tema, ek, (1366, 768, 1f)));
        // Resimli karolar – tüm boyutlar
        foreach (var b in AllSizes) rows.Add(("GECE", "resim", b));
        foreach (var b in MainSizes) rows.Add(("GECE", "resim-ust", b));
        rows.Add(("GECE", "solel-resim", (1366, 768, 1f)));
        // Renkli işaretleme
        foreach (var b in MainSizes) { rows.Add(("GECE", "renkli", b)); rows.Add(("GECE", "renkli-resim", b)); }
        rows.Add(("ACIK", "renkli", (1366, 768, 1f)));
        // Klasik arayüz – geniş, dar ve 1920 genişlikte taşma denetimi
        foreach (var b in new[] { (1366, 768, 1f), (1024, 768, 1f), (1920, 1080, 1f) })
            rows.Add(("KLASIK", "satis", b));
        rows.Add(("KLASIK", "terazi", (1366, 768, 1f)));
        foreach (var ek in new[] { "onay", "sayi-girisi", "odeme", "giris", "islemler", "stok", "musteri", "rapor", "raporlar", "ayarlar", "bos" })
            rows.Add(("KLASIK", ek, (1366, 768, 1f)));
        rows.Add(("GECE", "raporlar", (1024, 768, 1f)));
        // Fatura müşteri akışı (standart / klasik)
        foreach (var b in MainSizes) rows.Add(("GECE", "fatura-musteri", b));
        rows.Add(("KLASIK", "fatura-musteri", (1024, 768, 1f)));
        rows.Add(("GECE", "guncel-soru", (1366, 768, 1f)));
        rows.Add(("GECE", "yarim-fis", (1366, 768, 1f)));
        rows.Add(("GECE", "yarim-fis", (1024, 768, 1f)));
        rows.Add(("GECE", "servis-giris", (1366, 768, 1f)));          // tam servis girişi
        rows.Add(("GECE", "servis-giris-hata", (1366, 768, 1f)));      // doğrulama hatası görünür halde
        rows.Add(("GECE", "servis-giris-hata", (1024, 768, 1f)));      // küçük boyutta hata satırı
        foreach (var ek in new[] { "dizayn-fis", "dizayn-fatura", "dizayn-adisyon" })
            rows.Add(("GECE", ek, (1366, 768, 1f)));                  // grafik dizayn ekranları
        rows.Add(("GECE", "guncel-soru", (1024, 768, 1f)));
        rows.Add(("GECE", "guncel-soru-yok", (1366, 768, 1f)));
        rows.Add(("GECE", "kart-uzun", (1366, 768, 1f)));
        rows.Add(("GECE", "kart-guncel", (1024, 768, 1f)));
        rows.Add(("GECE", "fatura-musteri-il", (1366, 768, 1f)));     // fatura müşterisi İl listesi açık
        rows.Add(("GECE", "fatura-musteri-il", (1024, 768, 1f)));
        foreach (var ek in new[] { "raporlar-mb", "raporlar-satis", "raporlar-hareket", "raporlar-banka",
            "belge", "hesap", "ayar-ebelge" })
            rows.Add(("KLASIK", ek, (1366, 768, 1f)));
        rows.Add(("GECE", "raporlar-mb", (1024, 768, 1f)));
        rows.Add(("KLASIK", "raporlar-ikiz", (1366, 768, 1f)));
        // Restoran hizmet modu ekranları
        rows.Add(("KLASIK", "restoran-masalar", (1366, 768, 1f)));
        rows.Add(("KLASIK", "restoran-masalar", (1024, 768, 1f)));
        rows.Add(("KLASIK", "restoran-bilgi", (1366, 768, 1f)));
        // Lisans ekranı
        rows.Add(("KLASIK", "ayar-lisans", (1366, 768, 1f)));
        rows.Add(("KLASIK", "restoran-duzen", (1366, 768, 1f)));
        rows.Add(("GECE", "restoran-masalar", (1920, 1080, 1f)));
        rows.Add(("GECE", "restoran-menu", (1366, 768, 1f)));
        rows.Add(("GECE", "restoran-siparis", (1366, 768, 1f)));
        rows.Add(("KLASIK", "restoran-siparis", (1366, 768, 1f)));
        foreach (var ek in new[] { "restoran-porsiyonlu", "restoran-kisi", "restoran-urunnot", "restoran-porsiyon" })
            rows.Add(("GECE", ek, (1366, 768, 1f)));
        rows.Add(("GECE", "restoran-kisi", (1024, 768, 1f)));
        rows.Add(("KLASIK", "raporlar-ikiz", (1920, 1080, 1f)));
        rows.Add(("KLASIK", "raporlar-satis", (1920, 1080, 1f)));
        rows.Add(("GECE", "hesap", (1024, 768, 1f)));
        foreach (var b in new[] { (1366, 768, 1f), (1024, 768, 1f), (1920, 1080, 1f) })
            rows.Add(("GECE", "belgeler", b));
        rows.Add(("KLASIK", "belgeler", (1366, 768, 1f)));
        foreach (var b in new[] { (1366, 768, 1f), (1920, 1080, 1f) })
        {
            rows.Add(("GECE", "ayar-bildirim", b));
            rows.Add(("GECE", "ayar-ara", b));
        }
        foreach (var ek in new[] { "ayar-teraziopt", "ayar-cekmece", "ayar-kisayol" })
            rows.Add(("GECE", ek, (1366, 768, 1f)));
        foreach (var b in new[] { (1366, 768, 1f), (1920, 1080, 1f) })
            rows.Add(("GECE", "ebelge-liste", b));
        rows.Add(("GECE", "ayar-ebelge", (1366, 768, 1f)));
        foreach (var b in MainSizes)
            rows.Add(("GECE", "terazi", b));
        rows.Add(("GECE", "solel-terazi", (1366, 768, 1f)));
        rows.Add(("GECE", "servis", (1366, 768, 1f)));
        foreach (var b in MainSizes)
        {
            rows.Add(("GECE", "kasa-baglaniyor", b));
            rows.Add(("GECE", "kasa-yok", b));
        }
        rows.Add(("GECE", "kasa-bagli", (1366, 768, 1f)));
        foreach (var b in MainSizes)
            rows.Add(("GECE", "kasa-panel", b));
        foreach (var b in MainSizes)
            rows.Add(("GECE", "kilit", b));
        rows.Add(("GECE", "kasa-panel-esle", (1366, 768, 1f)));
        rows.Add(("ACIK", "kasa-panel", (1366, 768, 1f)));
        rows.Add(("GECE", "stok", (1366, 768, 1f)));
        foreach (var dk in new[] { "en", "ru" })
        {
            rows.Add(("GECE", "dil-" + dk, (1366, 768, 1f)));
            rows.Add(("GECE", "dil-" + dk + "-islemler", (1366, 768, 1f)));
            rows.Add(("GECE", "dil-" + dk, (1024, 768, 1f)));
        }
        rows.Add(("GECE", "dil-en-servis", (1366, 768, 1f)));
        rows.Add(("GECE", "ayar-terazi", (1366, 768, 1f)));
        rows.Add(("GECE", "ayar-entegrasyon", (1366, 768, 1f)));
        rows.Add(("GECE", "ayar-secenek", (1366, 768, 1f)));
        rows.Add(("GECE", "ayar-firma", (1366, 768, 1f)));
        rows.Add(("GECE", "ayar-departman", (1366, 768, 1f)));
        rows.Add(("GECE", "ayar-veritabani", (1366, 768, 1f)));
        rows.Add(("GECE", "ayar-yollar", (1366, 768, 1f)));
        rows.Add(("GECE", "ayar-renk", (1366, 768, 1f)));
        rows.Add(("GECE", "ayar-renk", (1024, 768, 1f)));
        foreach (var tema in new[] { "GRAFIT", "ACIK" })
        {
            rows.Add((tema, "resim", (1366, 768, 1f)));
            rows.Add((tema, "resim-ust", (1366, 768, 1f)));
        }
        // When OBLALIN_RESIM is set and not empty, it overrides the image folder for every row.
        // The report line shows the folder and marks it "(YOK)" if it does not exist.
        string kop = Environment.GetEnvironmentVariable("OBLALIN_RESIM");
        if (!string.IsNullOrEmpty(kop)) cfg.ImageDir = kop;
        // Folder is read after the override, so the report shows the folder actually used for the
        // rows.
        rep.AppendLine("Resim klasörü: " + ImageCache.Folder(cfg) + (Directory.Exists(ImageCache.Folder(cfg)) ? "" : "  (YOK)"));

        foreach (var sc in rows)
        {
            var (tema, ek, b) = sc;
            var (w, h, z) = b;
            T.Apply(tema);
            // GECE adds no prefix and a zoom of 1 adds no suffix: (GRAFIT, satis, 1366x768 @1)
            // gives tema-grafit_satis_1366x768, and (GECE, satis, 1366x768 @1.25) gives
            // satis_1366x768_z125.
            string ad = (tema == "GECE" ? "" : "tema-" + tema.ToLowerInvariant() + "_") + $"{ek}_{w}x{h}" + (z != 1f ? $"_z{(int)(z * 100)}" : "");
            var issues = new List<string>();
            try
            {
                cfg.UiZoom = z;
                // Any name starting with solel, for example solel-odeme or solel-resim, selects
                // SOL; every other name resets to SAG.
                cfg.Hand = ek.StartsWith("solel") ? "SOL" : "SAG";
                // True for terazi, solel-terazi, ayar-terazi and every dil- row, and false
                // otherwise, so no earlier row's value carries over.
                cfg.ScaleEnabled = ek.EndsWith("terazi") || ek.StartsWith("dil-");
                // The two characters after dil- become the code: dil-en-servis gives EN and dil-ru
                // gives RU. A dil- name shorter than six characters would throw here and be
                // reported as a failed row.
                L.Code = ek.StartsWith("dil-") ? ek.Substring(4, 2).ToUpperInvariant() : "TR";
                // resim-ust gives UST; resim, solel-resim and renkli-resim end with resim and give
                // KAPLA; everything else gives YOK.
                cfg.TileImage = ek.EndsWith("resim-ust") ? "UST" : (ek.EndsWith("resim") ? "KAPLA" : "YOK");
                // The using disposes the view at the end of each row, even when a later step
                // throws.
                using var view = new PosView(cfg, seed: true);
                view.Size = new Size(w, h);
                // CreateControl on the view and CreateAll on its tree give every control a handle
                // before layout and TestSetup run.
                view.CreateControl();
                CreateAll(view);
                view.PerformLayout();
                // TestSetup gets the raw scenario name after the first layout pass.
                view.TestSetup(ek);
                // yerleşim bir kez daha uygulansın
                for (var gecis = 0; gecis < 3; gecis++) { System.Windows.Forms.Application.DoEvents(); view.PerformLayout(); }
                // Repeated so that any child controls added since the first pass also get handles
                // before drawing and before the PointToScreen call below.
                CreateAll(view);
                // Doğrudan çizim: Screen kopyalama (çok ekranda) her kombinasyonda ana ekranın
                // üzerine çizilip durumu bozuyordu; DrawToBitmap sessiz ve etkileşim almıyor.
                using var bmp = new Bitmap(w, h);
                // The overlays below are painted onto this bitmap in the order lock card, toast,
                // drop lists, so a later one covers an earlier one where they overlap.
                Ciz(view, bmp, new Rectangle(0, 0, w, h));
                // kilit kartı açıksa üzerine çiz
                var lc = view.Controls.OfType<LockCard>().FirstOrDefault(t => t.Visible);
                if (lc != null && lc.Width > 0)
                {
                    using var lcBmp = new Bitmap(lc.Width, lc.Height);
                    Ciz(lc, lcBmp, new Rectangle(0, 0, lcBmp.Width, lcBmp.Height));
                    using var g2 = Graphics.FromImage(bmp);
                    g2.DrawImage(lcBmp, lc.Location);
                }
                // geçici bildirim
                var tos = view.Controls.OfType<Toast>().FirstOrDefault(t => t.Visible);
                // A toast with zero width or height is skipped, because a Bitmap cannot have a
                // zero dimension.
                if (tos != null && tos.Width > 0 && tos.Height > 0)
                {
                    using var tosBmp = new Bitmap(tos.Width, tos.Height);
                    Ciz(tos, tosBmp, new Rectangle(0, 0, tosBmp.Width, tosBmp.Height));
                    using var g3 = Graphics.FromImage(bmp);
                    g3.DrawImage(tosBmp, tos.Location);
                }
                // açılır liste: formun üzerinde çıkar
                foreach (var sc4 in view.Controls.OfType<Sheet>())
                foreach (var lst in sc4.Controls.OfType<DropList>().Where(x => x.Visible && x.Width > 0 && x.Height > 0))
                {
                    using var ldBmp = new Bitmap(lst.Width, lst.Height);
                    Ciz(lst, ldBmp, new Rectangle(0, 0, ldBmp.Width, ldBmp.Height));
                    using var gLd = Graphics.FromImage(bmp);
                    gLd.DrawImage(ldBmp, view.PointToClient(lst.PointToScreen(Point.Empty)));
                }
                // Saved before Check runs, so the image is kept and counted whatever the check
                // finds.
                bmp.Save(Path.Combine(outDir, ad + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                toplam++;
                Check(view, issues);
                // The name is padded to 34 columns, and S prints T.S with two decimals as read
                // after this row was drawn.
                rep.AppendLine($"{ad,-34} S={T.S:0.00}  sorun: {issues.Count}");
            }
            catch (Exception ex)
            {
                // On a failure the row gets one HATA issue holding the exception type, its message
                // and the first line of the stack trace; no image is counted.
                issues.Add($"HATA: {ex.GetType().Name}: {ex.Message} @ {ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}");
                rep.AppendLine($"{ad,-34} ÇİZİLEMEDİ");
            }
            // Repeated issues are printed once and at most 40 per row, but sorun still adds the
            // full count, duplicates included.
            foreach (var iss in issues.Distinct().Take(40)) rep.AppendLine("    - " + iss);
            sorun += issues.Count;
        }

        // müşteri ekranı, reklam yayını, sanal yazarkasa
        try
        {
            // A temp folder holding one generated 1080x1080 image is set as CdImageFolder, so the
            // customer display has an image to show that does not depend on local files.
            string reklamKlasor = Path.Combine(Path.GetTempPath(), "oblalin_reklam_testi");
            Directory.CreateDirectory(reklamKlasor);
            using (var rekBmp = new System.Drawing.Bitmap(1080, 1080))
            using (var g = System.Drawing.Graphics.FromImage(rekBmp))
            {
                g.Clear(System.Drawing.Color.OrangeRed);
                g.FillEllipse(System.Drawing.Brushes.Gold, 220, 220, 640, 640);
                rekBmp.Save(Path.Combine(reklamKlasor, "reklam1.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            // The loaded settings are changed only in memory here; nothing below saves them.
            var ayM = Repo.LoadSettings();
            ayM.CdImageFolder = reklamKlasor;
            // Firm can be null in loaded settings, so it is created before the four demo entries
            // are written.
            if (ayM.Firm == null) ayM.Firm = new Dictionary<string, string>();
            ayM.Firm["unvan"] = "DEMO MARKET A.Ş.";
            ayM.Firm["tel"] = "0000 000 00 00";
            ayM.Firm["ilce"] = "MERKEZ";
            ayM.Firm["il"] = "ÖRNEKŞEHİR";
            // Two passes, one empty and one with a receipt; each pass builds and disposes its own
            // form.
            foreach (var (ad, sat) in new[] { ("musteri-ekrani-bos", false), ("musteri-ekrani-satis", true) })
            using (var cd = new CustomerDisplayForm(ayM))
            {
                cd.StartPosition = WF.FormStartPosition.Manual;
                // The form is placed at -5000,-5000 with no border, well outside the usual desktop
                // area. Show is still called so the form gets a handle and lays itself out before
                // it is drawn.
                cd.Location = new Point(-5000, -5000);
                cd.FormBorderStyle = WF.FormBorderStyle.None;
                cd.Size = new Size(1366, 768);
                cd.Show();
                System.Windows.Forms.Application.DoEvents();
                if (sat)
                {
                    // Three demo lines with mixed units and VAT rates; the 0.5 KG line gives a
                    // fractional quantity.
                    var r2 = new Receipt { Type = "FIS" };
                    r2.Entries.Add(new Entry { K = "I", Name = "BEYAZ YUMURTA ADET", Qty = 1, Price = 8, Unit = "ADET", Vat = 1 });
                    r2.Entries.Add(new Entry { K = "I", Name = "PARLIAMENT NIGHT BLUE PACK", Qty = 2, Price = 130, Unit = "ADET", Vat = 20 });
                    r2.Entries.Add(new Entry { K = "I", Name = "KAYA TUZU IRI (KG)", Qty = 0.5m, Price = 25, Unit = "KG", Vat = 1 });
                    cd.ShowReceipt(r2, null, ayM);
                }
                System.Windows.Forms.Application.DoEvents();
                // Drawn at ClientSize, which with no border set matches the 1366x768 size above.
                using var cdBmp = new Bitmap(cd.ClientSize.Width, cd.ClientSize.Height);
                Ciz(cd, cdBmp, new Rectangle(0, 0, cdBmp.Width, cdBmp.Height));
                cdBmp.Save(Path.Combine(outDir, ad + "_1366x768.png"), System.Drawing.Imaging.ImageFormat.Png);
                toplam++;
                rep.AppendLine($"{ad + "_1366x768",-34} müşteri ekranı");
                cd.Close();
            }
        }
        catch (Exception ex) { rep.AppendLine("müşteri ekranı ÇİZİLEMEDİ: " + ex.Message + " @ " + ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim()); sorun++; }
        try
        {
            // Static header lines, assigned before any SimulatorOkc is created in the loop below.
            OblaLin.Okc.SimulatorOkc.Baslik = new[] {
                "DEMO MARKET A.Ş.", "PERAKENDE MAĞAZASI",
                "ÖRNEK MAH. 1 SK. NO:1", "MERKEZ / ÖRNEKŞEHİR", "MERKEZ V.D. 0000000000" };
            // Five renders of the same receipt: tanitim-z also runs a Z report, and the three rows
            // with a menu value end on that TestEkran screen.
            foreach (var (ad, z0, menu) in new[] {
                ("tanitim-fis", false, ""), ("tanitim-z", true, ""), ("tanitim-menu", false, "ana"),
                ("tanitim-isyeri", false, "isyeri"), ("tanitim-kart", false, "kart") })
            {
                var f = new WF.Form();
                f.StartPosition = WF.FormStartPosition.Manual;
                f.Location = new Point(-5000, -5000);
                f.FormBorderStyle = WF.FormBorderStyle.None;
                f.Size = new Size(560, 1000);
                using (f)
                {
                    var panel = new SanalOkcPanel { Dock = WF.DockStyle.Fill };
                    f.Controls.Add(panel);
                    f.Show();
                    WF.Application.DoEvents();
                    // Each pass uses its own SimulatorOkc instance for the same sequence of calls.
                    var okc = new OblaLin.Okc.SimulatorOkc();
                    okc.OpenReceipt("FIS", new Receipt { Type = "FIS", Cashier = "KASİYER DEMO" });
                    okc.SellItem(new Entry { K = "I", Name = "BEYAZ YUMURTA ADET", Qty = 6, Price = 8, Unit = "ADET", Vat = 1 });
                    okc.SellItem(new Entry { K = "I", Name = "EZİNE PEYNİRİ (KG)", Qty = 0.455m, Price = 545, Unit = "KG", Vat = 1 });
                    okc.Adjust(new Entry { K = "A", Amt = -10 });
                    okc.SellItem(new Entry { K = "I", Name = "PARLIAMENT NIGHT BLUE", Qty = 1, Price = 130, Unit = "ADET", Vat = 20 });
                    okc.Subtotal();
                    // Expected receipt total: 6 × 8 = 48, plus 0.455 × 545 = 247.975 rounded by
                    // Fmt.R2, minus the 10 adjustment, plus 130. It is computed here only to size
                    // the cash payment.
                    decimal tur = Fmt.R2(48m + Fmt.R2(247.975m) - 10m + 130m);
                    okc.Pay(OblaLin.Okc.OkcPayType.KrediKarti, 200, 0, "ZİRAAT");
                    // The cash payment covers what is left after the 200 card payment plus 50
                    // more, so the total paid is 50 above the receipt total.
                    okc.Pay(OblaLin.Okc.OkcPayType.Nakit, tur - 200 + 50, -1, "NAKİT");
                    okc.CloseReceipt();
                    if (z0) okc.ZReport();
                    WF.Application.DoEvents();
                    // Bitir is called only after the receipt is closed and messages have been
                    // pumped, and TestEkran only after Bitir.
                    panel.Bitir();
                    if (menu.Length > 0) panel.TestEkran(menu);
                    WF.Application.DoEvents();
                    using var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
                    // The whole 560x1000 form is drawn; the panel fills it through Dock.
                    Ciz(f, bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    bmp.Save(Path.Combine(outDir, ad + "_560x1000.png"), System.Drawing.Imaging.ImageFormat.Png);
                    toplam++;
                    rep.AppendLine($"{ad + "_560x1000",-34} sanal yazarkasa");
                    f.Close();
                }
            }
        }
        catch (Exception ex) { rep.AppendLine("sanal yazarkasa ÇİZİLEMEDİ: " + ex.Message + " @ " + ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim()); sorun++; }

        // Çeviri kapsamı: ekranları tekrar İngilizce çizer, kalan Türkçe yazıları toplar
        try
        {
            L.EksikTopla = true;
            // L.Eksik is cleared under a lock before any English redraw, so nothing left from
            // earlier drawing is written to the file.
            lock (L.Eksik) L.Eksik.Clear();
            // Each distinct scenario name used above except the dil- ones, drawn once in GECE at
            // 1366x768, plus five KLASIK screens.
            var test = rows.Select(r => r.Ek).Distinct().Where(x => !x.StartsWith("dil-")).Select(x => ("GECE", x)).ToList();
            foreach (var x in new[] { "satis", "islemler", "odeme", "restoran-masalar", "restoran-menu" }) test.Add(("KLASIK", x));
            foreach (var (tema, ek) in test)
            {
                try
                {
                    // Each screen resets every view setting (code EN, zoom 1, right hand),
                    // whatever the last row left in cfg.
                    T.Apply(tema); L.Code = "EN"; cfg.UiZoom = 1d; cfg.Hand = "SAG";
                    // Tile images are turned off, and ScaleEnabled follows only the terazi suffix,
                    // because no dil- names are drawn here.
                    cfg.ScaleEnabled = ek.EndsWith("terazi"); cfg.TileImage = "YOK";
                    using var view = new PosView(cfg, seed: true);
                    view.Size = new Size(1366, 768);
                    view.CreateControl();
                    CreateAll(view);
                    view.PerformLayout();
                    view.TestSetup(ek);
                    for (var gecis = 0; gecis < 3; gecis++) { System.Windows.Forms.Application.DoEvents(); view.PerformLayout(); }
                    CreateAll(view);
                    // This bitmap is drawn but never saved.
                    using var bmp = new Bitmap(1366, 768);
                    Ciz(view, bmp, new Rectangle(0, 0, 1366, 768));
                }
                catch (Exception ex) { rep.AppendLine("çeviri denetimi: " + ek + " çizilemedi: " + ex.Message); }
            }
            L.EksikTopla = false;
            T.Apply("GECE");
            string[] eksik;
            // Copied under the same lock and sorted by Turkish culture rules, with case kept
            // significant.
            lock (L.Eksik) eksik = L.Eksik.OrderBy(x => x, StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), false)).ToArray();
            // Written as UTF-8 without a byte order mark; rapor.txt below is written with one.
            File.WriteAllLines(Path.Combine(outDir, "ceviri-eksik.txt"), eksik, new UTF8Encoding(false));
            rep.AppendLine($"ÇEVİRİ DENETİMİ: {test.Count} ekran İngilizce çizildi, çevirisi olmayan {eksik.Length} yazı (ceviri-eksik.txt)");
        }
        catch (Exception ex) { rep.AppendLine("çeviri denetimi yapılamadı: " + ex.Message); }
        // Placed outside the try, so Code is back to TR even when the coverage check fails.
        L.Code = "TR";
        rep.AppendLine(new string('=', 70));
        rep.AppendLine($"Toplam görüntü: {toplam}   Toplam sorun: {sorun}");
        // Written before the Inpos dump, so a failure there does not lose the report.
        File.WriteAllText(Path.Combine(outDir, "rapor.txt"), rep.ToString(), new UTF8Encoding(true));

        // inpos kitaplığının bu sürümündeki üyelerin imzaları dosyaya yazılır
        try
        {
            var im = new StringBuilder();
            var tip = typeof(Inpos.InposExt);
            // Public methods declared on InposExt itself, sorted by name, one line each with the
            // return type name and the full names of the parameter types.
            foreach (var m in tip.GetMethods().Where(m => m.DeclaringType == tip).OrderBy(m => m.Name))
                im.AppendLine(m.ReturnType.Name + " " + m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.FullName + " " + p.Name)) + ")");
            // The other types in the Inpos namespace of the same assembly, skipping names that
            // start with '<'. Enums list their names; other types list public fields and then
            // public properties.
            foreach (var tt in typeof(Inpos.InposExt).Assembly.GetTypes().Where(t => t.Namespace == "Inpos" && t != typeof(Inpos.InposExt) && !t.Name.StartsWith("<")))
                im.AppendLine("TYPE " + tt.FullName + (tt.IsEnum ? " = " + string.Join(",", Enum.GetNames(tt))
                    : " { " + string.Join("; ", tt.GetFields().Select(f => f.FieldType.Name + " " + f.Name).Concat(tt.GetProperties().Select(f => f.PropertyType.Name + " " + f.Name))) + " }"));
            File.WriteAllText(Path.Combine(outDir, "inpos-imza.txt"), im.ToString());
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(outDir, "inpos-imza.txt"), ex.ToString()); }
        return 0;
    }

    /// <summary>
    /// Walks the child tree depth first; a control that already has a handle is not created again,
    /// but its children are still visited.
    /// </summary>
    static void CreateAll(WF.Control c)
    {
        foreach (WF.Control ch in c.Controls)
        {
            if (!ch.IsHandleCreated) ch.CreateControl();
            CreateAll(ch);
        }
    }

    /// <summary>
    /// Checks every control from c up to the top. A hidden control counts only if it has a parent,
    /// so a parentless top control's Visible flag does not hide its descendants, while c itself
    /// must still be Visible. For example, a visible button inside a hidden Sheet gives false.
    /// </summary>
    static bool Shown(WF.Control c)
    {
        for (var k = c; k != null; k = k.Parent)
            if (!k.Visible && k.Parent != null) return false;        // üst kapsayıcılardan biri gizli
        return c.Visible;
    }

    /// <summary>
    /// An IFitCheck control uses its own FitName; any other control uses its type name plus its
    /// text in brackets with line breaks flattened, so a Label with text "A\r\nB" becomes Label[A
    /// B].
    /// </summary>
    static string Name(WF.Control c) => c is IFitCheck f ? f.FitName
        : c.GetType().Name + (string.IsNullOrEmpty(c.Text) ? "" : "[" + c.Text.Replace("\n", " ").Replace("\r", "") + "]");

    /// <summary>
    /// Adds one text to issues for each finding, so one control can give several; a zero or
    /// negative size ends the checks for that control.
    /// </summary>
    static void Check(PosView view, List<string> issues)
    {
        foreach (var c in view.AllControls())
        {
            if (!Shown(c)) continue;
            if (c.Parent == null) continue;
            // Under an AutoScroll parent only the horizontal span is checked: the rectangle starts
            // at int.MinValue / 2 with a height of int.MaxValue, so any realistic Top or Bottom
            // falls inside it.
            Rectangle p = c.Parent is WF.ScrollableControl sc0 && sc0.AutoScroll
                ? new Rectangle(0, int.MinValue / 2, c.Parent.ClientSize.Width, int.MaxValue)   // kaydırmalı pane kapsayıcı
                : c.Parent.ClientRectangle;
            var r = c.Bounds;
            if (r.Width <= 0 || r.Height <= 0) { issues.Add($"Görünmez boyut: {Name(c)} {r.Width}x{r.Height}"); continue; }
            // One pixel of tolerance on each edge: a parent 200 wide accepts a Right of 201 but
            // reports 202.
            if (r.Left < p.Left - 1 || r.Top < p.Top - 1 || r.Right > p.Right + 1 || r.Bottom > p.Bottom + 1)
                issues.Add($"Sığmıyor: {Name(c)} {r} > {c.Parent.GetType().Name} {c.Parent.ClientSize.Width}x{c.Parent.ClientSize.Height}");
            if (c is IFitCheck f && f.Overflow) issues.Add($"Yazı taşıyor: {f.FitName} ({r.Width}x{r.Height})");
            // A non-Ghost Btn under 34 px in either dimension is reported, unless its parent is a
            // TileGrid with more than 6 columns or it is a TGL button at least 60 wide and 30
            // high. A 64x32 TGL button passes; a plain 64x32 button is reported.
            if (c is Btn b && b.Kind != BK.Ghost)
            {
                // Geniş kare ızgaralarda (7+ sütun) karo dar düşüyor — bilinen sınırlılık
                if (r.Height < 34 || r.Width < 34)
                {
                    if (!(b.Parent is TileGrid g && g.Cols > 6))
                        if (!(Equals(b.Data, "TGL") && r.Height >= 30 && r.Width >= 60))   // Açık/Kapalı değiştirici
                            issues.Add($"Küçük dokunma alanı: {Name(c)} {r.Width}x{r.Height}");
                }
            }
            // Applies only to labels with text and no AutoEllipsis. The needed height is measured
            // with word wrap at the label's current width, and anything more than 2 px over the
            // height is reported, so 40 px needed in a 37 px label is reported.
            if (c is WF.Label lab && !lab.AutoEllipsis && lab.Text.Length > 0)
            {
                var need = WF.TextRenderer.MeasureText(lab.Text, lab.Font,
                    new Size(r.Width, int.MaxValue), WF.TextFormatFlags.WordBreak);
                if (need.Height > r.Height + 2)
                    issues.Add($"Etiket kesiliyor: {Name(c)} gereken {need.Height}px, alan {r.Height}px");
            }
        }
    }
}
