/*
 * Holds the register's menu actions: picking a product image, printing documents, taking the Z
 * report, date-range and monthly reports, a CSV export of movements, the operations menu, and
 * cash, collection and gift-voucher dialogs. Most dialogs are FormSheet callbacks that return an
 * error text to keep the form open, or null to accept; after success they open the next sheet
 * through BeginInvoke. RangeThen writes the shared _allKasa field just before it runs
 * SalesQtyReport or MoveFile, and both read it. ZReport may first send pending e-documents on a
 * background task, guarded by the ebGonderiliyor flag, and then calls ZReportCore on the UI
 * thread.
 */
namespace OblaLin;

using OblaLin.Okc;

public partial class PosView
{
    // --- Menüler (riskli kalemlere erişim yetki kodu ister) --

    private void UrunResmiSec(FormSheet fs)
    {
        // ad is the image folder from settings; a relative "img" value is resolved against it, and
        // UrunResmiAl copies new images into it.
        var ad = ImageCache.Folder(cfg);
        using var dlg = new OpenFileDialog
        {
            Title = L.T("Ürün Resmi Seçin"),
            Filter = "Resimler (*.jpg;*.jpeg;*.png;*.bmp;*.gif)|*.jpg;*.jpeg;*.png;*.bmp;*.gif"
                + "|Tüm dosyalar (*.*)|*.*",
            CheckFileExists = true,
        };
        // Pre-selecting the file is best effort: any path error from the stored value is logged
        // quietly, and the dialog opens with its defaults.
        try
        {
            // The stored value may be wrapped in quotes, so spaces and quotes are trimmed; for
            // example "\"logo.png\"" becomes logo.png, then the image folder path plus logo.png.
            var secili = fs.Get("img").Trim().Trim('"');
            if (secili.Length > 0 && !Path.IsPathRooted(secili)) secili = Path.Combine(ad, secili);
            if (secili.Length > 0 && File.Exists(secili))
            {
                // If the current image exists, the dialog opens in its folder with the file
                // selected; otherwise it opens in the image folder when that folder exists.
                dlg.InitialDirectory = Path.GetDirectoryName(secili);
                dlg.FileName = Path.GetFileName(secili);
            }
            else if (Directory.Exists(ad)) dlg.InitialDirectory = ad;
        }
        catch (Exception e) { Log.Sessiz(e, nameof(UrunResmiSec)); }
        // Cancelling leaves the form's img value unchanged.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // Stores the relative name from UrunResmiAl, or the chosen full path when copying failed.
        fs.Set("img", UrunResmiAl(dlg.FileName, ad));
    }

    // Resmi resim klasörüne kopyalar, göreli dosya adını döndürür.
    internal static string UrunResmiAl(string secilen, string klasor)
    {
        try
        {
            // Both paths are made full, and the folder loses its trailing separator, so the folder
            // comparison works with or without a trailing slash and ignores case.
            var tam = Path.GetFullPath(secilen);
            var kok = Path.GetFullPath(klasor).TrimEnd(Path.DirectorySeparatorChar);
            // Only a file lying directly in the image folder is used in place; a file in a
            // subfolder does not match and is copied.
            if (string.Equals(Path.GetDirectoryName(tam)?.TrimEnd(Path.DirectorySeparatorChar),
                    kok, StringComparison.OrdinalIgnoreCase))
                return Path.GetFileName(tam); // zaten klasörün içinde
            Directory.CreateDirectory(kok);
            var ad = Path.GetFileName(tam);
            var hedef = Path.Combine(kok, ad);
            var i = 2;
            // A same-named file with different content gets a numbered name: if logo.png differs,
            // logo-2.png is tried, then logo-3.png. The loop stops at the first free name or at a
            // file identical to the source.
            while (File.Exists(hedef) && !DosyaAyni(tam, hedef))
            {
                ad = Path.GetFileNameWithoutExtension(tam) + "-" + i
                     + Path.GetExtension(tam);
                hedef = Path.Combine(kok, ad);
                i++;
            }
            // Copies only when the target name is free; an identical existing file is reused, and
            // its name is returned without copying.
            if (!File.Exists(hedef)) File.Copy(tam, hedef);
            return ad;
        }
        catch (Exception e)
        {
            Log.Write("Ürün resmi kopyalanamadı: " + e.Message);
            return secilen; // kopya olmadıysa seçilenle devam: hiç bulunamamaktan iyi
        }
    }

    // Boyut + içerik aynıyken aynı dosya say.
    private static bool DosyaAyni(string a, string b)
    {
        try
        {
            // Lengths are compared first, so files of different size are never read. Equal-size
            // files are read fully and compared byte by byte. Any read error counts as different,
            // so the caller moves on to the next numbered name.
            var ad = new FileInfo(a);
            var bd = new FileInfo(b);
            return ad.Length == bd.Length
                   && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
        }
        catch { return false; }
    }

    // Dizayn varsa FastReport ile basılır; dizayn hatasında düz yazı çizimiyle basılır.
    internal string BelgeYazdir(Doc d)
    {
        // The document type picks the settings key for the printer: for example "IADE" gives
        // "prnIade". Unknown types use the receipt key.
        var tur = d.Type switch
        {
            "FATURA" => "prnFatura",
            "IADE" => "prnIade",
            "IRSALIYE" => "prnIrsaliye",
            _ => "prnFis",
        };
        // This settings value is passed as the print target to both the design path and the
        // plain-text path.
        var yol = A.XV(tur);
        var anahtar = FrBelge.Anahtar(d.Type);
        // With a design, a null result means printed. Errors that do not start with "Dizayn" are
        // returned as they are, with no fallback; only design errors fall through to plain-text
        // printing.
        if (FrBelge.Var(anahtar))
        {
            var hata = FrBelge.Yazdir(anahtar, FrBelge.Veri(d, A, ""), yol);
            if (hata == null || !hata.StartsWith("Dizayn"))
                return hata;
            Log.Write($"DİZAYN ({anahtar}): {hata} · düz yazı basılıyor");
        }
        // Returns the plain-text printer's result, built from Reports.DocText.
        return TextSheet.PrintText(Reports.DocText(d, A), yol);
    }

    private void ZReport()
    {
        // A press while a send is already running is ignored; the Z is taken when that send ends.
        // The pre-send step is skipped in test mode, when e-documents are off, when automatic
        // sending is set to "0", or when nothing is pending; in every such case the Z report is
        // tried at once.
        if (ebGonderiliyor)
        {
            this.Toast("E-belge gönderimi sürüyor; Z raporu bitince alınır.", BK.Info, 3500);
            return;
        }
        if (TestMode || !EBelge.Aktif(A)
            || A.XV("entOtomatik") == "0" || EBelge.GonderilmeyenSayisi(A) == 0)
        {
            ZReportCore(false);
            return;
        }
        // Açık belge varken gönderim yapılmaz; Z raporu doğrudan denenir.
        if (cur is { Entries.Count: > 0 })
        {
            ZReportCore(false);
            return;
        }
        // The settings reference is taken once here; the background task and its UI callback use
        // ayar rather than reading A again.
        var ayar = A;
        var sayi = EBelge.GonderilmeyenSayisi(ayar);
        // This flag is set before the task starts so a second press of the Z key while sending
        // is ignored instead of starting another send or taking a Z.
        ebGonderiliyor = true;
        // Open sheets are closed before the progress card is shown, so no input can be made during
        // the send.
        CloseAllSheets();
        ShowUpdateCard(sayi + " fatura Hızlı Bilişim'e yeniden gönderiliyor. Lütfen bekleyin.");
        updCard.Baslik = "Z RAPORU ÖNCESİ E-BELGE";
        updCard.Renk = T.Blue;
        updCard.BarMetin = "Gönderiliyor…";
        updCard.S2 = "Bitince Z raporu kendiliğinden alınır.";
        updCard.Invalidate();
        // Sending runs off the UI thread. An exception is logged and leaves sonuc at (0, 0), so
        // the UI callback still runs and clears the flag.
        Task.Run(() =>
        {
            var sonuc = (Sayi: 0, Kuyrukta: 0);
            try { sonuc = EBelge.BekleyenleriGonder(ayar, true, true, true); }
            catch (Exception e) { Log.Write("Z öncesi e-Belge gönderimi: " + e.Message); }
            // Back on the UI thread, the flag is cleared and the card hidden before ZReportCore
            // runs. The Z report is therefore attempted whatever the sending result was.
            UI(() =>
            {
                ebGonderiliyor = false;
                HideUpdateCard();
                ZReportCore(false);
                // Pending invoices are counted again after the Z attempt. If any remain, a failure
                // card with the last error is shown with duration 0. If all were sent and some
                // went out, a success card shows for 5000 ms. If nothing was sent and nothing
                // remains, no card is shown.
                var kalan = EBelge.GonderilmeyenSayisi(ayar);
                if (kalan > 0)
                {
                    SonucKart(false, $"Gönderilemeyen fatura var",
                        kalan + " fatura Hızlı Bilişim'e gönderilemedi."
                        + (EBelge.SonGonderimHatasi.Length > 0 ? " Son neden: " + EBelge.SonGonderimHatasi : "")
                        + "\nFaturalar kasada kayıtlı; program yeniden deneyecek. E-Belge tuşuyla açılan ekrandan da gönderebilirsiniz.", 0);
                }
                else if (sonuc.Sayi > 0)
                {
                    SonucKart(true, "Faturalar gönderildi",
                        sonuc.Sayi + " bekleyen fatura Z raporundan önce Hızlı Bilişim'e gönderildi.", 5000);
                }
            });
        });
    }

    /// <summary>
    /// With skipOkc true, the device step is replaced by an empty success result.
    /// </summary>
    private void ZReportCore(bool skipOkc)
    {
        // Three checks run in order before any device call: open restaurant tables (skipped in
        // test mode), held documents when the zBlockHeld option is on, and a current document with
        // entries. Each failed check shows a toast and returns.
        if (RestoranMod && !TestMode && Repo.MasaDoluSayisi() > 0)
        {
            this.Toast("Açık masa var. Gün sonundan önce masaların hesabını kapatın.",
                  BK.Warning, 6000);
            return;
        }
        if (A.O("zBlockHeld") && held.Any(h => h != null))
        {
            this.Toast("Bekleyen belge var. Önce bekleyen belgeleri kapatın.", BK.Warning, 6000);
            return;
        }
        if (cur is { Entries.Count: > 0 })
        {
            this.Toast("Açık belge var. Önce belgeyi kapatın.", BK.Warning, 3500); return;
        }
        // Z raporu önce ÖKC'den alınır; alınamazsa program gün sonu kapatılmaz.
        var r = skipOkc ? OkcResult.Success("") : okc.ZReport();
        // On device failure nothing is recorded; RenderTop refreshes the header.
        if (!r.Ok)
        {
            this.Toast("ÖKC Z raporu alınamadı: " + r.Message
                  + " — Program gün sonu kapatılmadı. Bağlantıyı düzeltip tekrar deneyin.",
                  BK.Danger, 0);
            RenderTop();
            return;
        }
        // The Z number is the register's last Z plus one; for example, last 41 gives 42. The text
        // is built from the open documents, moves and cancels, then passed to CloseZ.
        var no = Repo.LastZ(Kasa) + 1;
        var text = Reports.ZText(A, Kasa, true, no, Repo.OpenDocs(Kasa),
                                 Repo.OpenMoves(Kasa), Repo.OpenCancels(Kasa));
        // The device's own Z number is appended only when it returned one; with skipOkc it is
        // empty.
        if (r.Ok && !string.IsNullOrEmpty(r.ZNo))
            text += "\nÖKC Z NO: " + r.ZNo;
        // The Z is recorded before printing, so a print failure only produces a warning that
        // points to Z repeat.
        Repo.CloseZ(Kasa, no, text, user?.Name ?? "");
        var yazdirmaHatasi = RaporYazdir(text);
        if (yazdirmaHatasi != null)
            this.Toast($"Z raporu {no} alındı; rapor yazıcısından basılamadı: {yazdirmaHatasi}"
                  + " — Z raporu tekrarından yeniden yazdırabilirsiniz.", BK.Warning, 10000);
        else
            this.Toast($"Z raporu {no} alındı.", BK.Success, 5000);
        RenderAll();
        SetDisp("Z RAPORU " + no, "", "");
        // Z raporu kapanırken e-Fatura mükellef listesi de gerekiyorsa arka planda yenilenir.
        if (!TestMode) EfMukellef.GerekirseGuncelle(A, r => { if (r.Ok) UI(() => this.Toast($"e-Fatura mükellef listesi güncellendi: {r.Adet:N0} mükellef.", BK.Success, 5000)); else Log.Write("e-Fatura mükellef listesi güncellenemedi: " + r.Mesaj); });
        // Z sonrası güncelleme denetlenir.
        if (!TestMode) GuncellemeBak(true);
    }

    private void ZRepeat()
    {
        // Stored Z texts are shown as they were saved, not rebuilt from current data.
        var liste = Repo.ZList(Kasa);
        if (liste.Count == 0) { this.Toast("Kayıtlı Z raporu yok.", BK.Info, 3500); return; }
        var sheet = new ListSheet("Z Raporu Tekrarı", new List<GCol>
        {
            new("Z No", x => ((ZRec)x).No.ToString(), 1),
            new("Tarih", x => Fmt.D(((ZRec)x).Ts) + " " + Fmt.T(((ZRec)x).Ts), 3),
        }, () => liste,
           (o, sh) => ShowSheet(new TextSheet("Z Raporu " + ((ZRec)o).No,
                                              ((ZRec)o).Text)), "Göster",
           x => ((ZRec)x).Text, "");
        sheet.Area = SheetArea.Full;
        ShowSheet(sheet);
    }

    // Tarih aralığı sorar; seçilince verilen raporu çalıştırır.
    private void RangeThen(string title, Action<DateTime, DateTime> run)
    {
        // Both dates default to today; the check box controls whether all registers are included.
        ShowSheet(new FormSheet(title, new List<Fld>
        {
            new() { Key = "a", Label = "İlk Tarih", Type = FT.Date,
                    Value = DateTime.Today.ToString("yyyy-MM-dd") },
            new() { Key = "b", Label = "Son Tarih", Type = FT.Date,
                    Value = DateTime.Today.ToString("yyyy-MM-dd") },
            new() { Key = "all", Label = "Tüm Kasalar", Type = FT.Check, Value = "0" },
        }, v =>
        {
            // _allKasa is set before the date check, so it changes even when the form rejects the
            // range.
            _allKasa = v["all"] == "1";
            var a = DateTime.Parse(v["a"]);
            // One day is added to the end date so the range excludes b. Today to today gives
            // [today, tomorrow), and b <= a only when the end date is earlier than the start.
            var b = DateTime.Parse(v["b"]).AddDays(1);
            if (b <= a) return "Son tarih ilk tarihten önce olamaz";
            // The report runs after the form callback returns, wrapped in Guard.
            BeginInvoke(() => Guard(() => run(a, b)));
            return null;
        }, "Göster", true));
    }

    // Satış adetleri raporu: iptaller düşülür, satır sırası tutara göre.
    private void SalesQtyReport(DateTime a, DateTime b)
    {
        // Documents are read from a, inclusive, up to b, exclusive. d.Sign makes sign-negative
        // documents subtract: a sale of 3 and a sign -1 document with 1 of the same product give
        // 2.
        var docs = Repo.DocsBetween(Kasa, a, b, _allKasa);
        var map = new Dictionary<string, (decimal Qty, decimal Tot, string Unit)>();
        foreach (var d in docs)
            foreach (var e in d.Rc.Live)
            {
                // New names start from the default tuple (0, 0, null). Entries are merged by name
                // only, and the unit of the last entry seen is kept.
                map.TryGetValue(e.Name, out var x);
                map[e.Name] = (x.Qty + d.Sign * e.Qty, x.Tot + d.Sign * e.LineTotal, e.Unit);
            }
        ShowSheet(new TextSheet("Satış Adetleri", SatisAdetMetni(map, a, b, _allKasa)));
    }

    // Satış adetleri metni (b hariç); rapor merkezi de SatisAdetleri verisiyle bunu kullanır.
    private string SatisAdetMetni(Dictionary<string, (decimal Qty, decimal Tot, string Unit)> map, DateTime a, DateTime b, bool tum)
    {
        var st = new System.Text.StringBuilder();
        st.AppendLine("SATIŞ ADETLERİ RAPORU");
        // b minus one day shows the last included day, reversing RangeThen's extra day.
        st.AppendLine($"{Fmt.D(a)} - {Fmt.D(b.AddDays(-1))}  {(tum ? "TÜM KASALAR" : "KASA " + Kasa)}");
        st.AppendLine(Fmt.Line);
        // Rows are ordered by signed total, highest first, in 22/7/11-wide columns.
        foreach (var kv in map.OrderByDescending(x => x.Value.Tot))
            st.AppendLine(Fmt.Pad(kv.Key, 22) + Fmt.Pad(Fmt.Q(kv.Value.Qty, kv.Value.Unit), 7, true)
                          + Fmt.Pad(Fmt.F2(kv.Value.Tot), 11, true));
        st.AppendLine(Fmt.Line);
        st.AppendLine(Fmt.LR("TOPLAM", Fmt.F2(map.Values.Sum(x => x.Tot))));
        return st.ToString();
    }

    // Aylık mali rapor: günlük belge sayısı, tutar ve KDV.
    private void MonthReport()
    {
        ShowSheet(new FormSheet("Aylık Mali Rapor", new List<Fld>
        {
            new() { Key = "m", Label = "Ay", Type = FT.Month, Value = DateTime.Today.ToString("yyyy-MM-dd") },
            new() { Key = "all", Label = "Tüm Kasalar", Type = FT.Check, Value = "0" },
        }, v =>
        {
            // The text is built inside the form callback; only showing the sheet is deferred.
            var text = AyMetni(DateTime.Parse(v["m"]), v["all"] == "1");
            BeginInvoke(() => ShowSheet(new TextSheet("Aylık Mali Rapor", text)));
            return null;
        }, "Göster", true));
    }

    // Aylık mali rapor metni: m'nin ayındaki günler; rapor merkezi de bunu kullanır.
    private string AyMetni(DateTime m, bool allK)
    {
        // Each day tuple holds date, document count, amount and VAT, in the order of the header
        // columns; the totals sum the last two.
        var days = Repo.MonthDays(m, Kasa, allK);
        var st = new System.Text.StringBuilder();
        st.AppendLine($"AYLIK MALİ RAPOR - {m:MM.yyyy}");
        st.AppendLine(Fmt.Line);
        st.AppendLine(Fmt.Pad("GÜN", 12) + Fmt.Pad("BELGE", 6, true)
                      + Fmt.Pad("TUTAR", 12, true) + Fmt.Pad("KDV", 10, true));
        foreach (var k in days)
            st.AppendLine(Fmt.Pad(Fmt.D(k.Item1), 12) + Fmt.Pad(k.Item2.ToString(), 6, true)
                          + Fmt.Pad(Fmt.F2(k.Item3), 12, true) + Fmt.Pad(Fmt.F2(k.Item4), 10, true));
        st.AppendLine(Fmt.Line);
        st.AppendLine(Fmt.LR("TOPLAM", Fmt.F2(days.Sum(x => x.Item3))));
        st.AppendLine(Fmt.LR("TOPLAM KDV", Fmt.F2(days.Sum(x => x.Item4))));
        return st.ToString();
    }

    // CSV Excel'de Türkçe karışmasın: UTF-8 BOM. Klasör ayarlı değilse
    // program klasöründeki Disari klasörüne yazılır.
    private void MoveFile(DateTime a, DateTime b)
    {
        // One semicolon-separated CRLF row is written per live entry, with quantity and total
        // signed by d.Sign. Semicolons in product names become commas so the columns don't shift.
        var docs = Repo.DocsBetween(Kasa, a, b, _allKasa);
        var st = new System.Text.StringBuilder("KASA;BELGE_NO;TIP;TARIH;SAAT;BARKOD;URUN;MIKTAR;BIRIM;"
                                        + "FIYAT;KDV;TUTAR;CARI;KASIYER;OKC_FIS\r\n");
        foreach (var d in docs)
            foreach (var e in d.Rc.Live)
                st.Append(string.Join(";", d.Kasa, Fmt.No6(d.No), d.Type, Fmt.D(d.Ts), Fmt.T(d.Ts),
                    e.Code, e.Name.Replace(";", ","), Fmt.F3(d.Sign * e.Qty), e.Unit, Fmt.F2(e.Price),
                    Fmt.Q(e.Vat, "ADET"), Fmt.F2(d.Sign * e.LineTotal), d.Rc.CustName, d.Cashier, d.OkcNo)).Append("\r\n");
        // A blank moveDir setting falls back to Disari under the application folder.
        var dir = string.IsNullOrWhiteSpace(A.XV("moveDir"))
            ? Path.Combine(AppContext.BaseDirectory, "Disari")
            : A.XV("moveDir");
        Directory.CreateDirectory(dir);
        // The name uses this register's number even when all registers are included, and the
        // inclusive last day; a file of the same name is overwritten.
        var path = Path.Combine(dir, $"HAREKET_{Kasa}_{a:yyyyMMdd}_{b.AddDays(-1):yyyyMMdd}.csv");
        File.WriteAllText(path, st.ToString(), new System.Text.UTF8Encoding(true));
        this.Toast("Hareket dosyası kaydedildi: " + path, BK.Success, 8000);
    }

    private void OpsMenu()
    {
        // Three groups; cash in, cash out, payment, restart and closing the register go through
        // Perm with a permission number, while collection, gift and point items do not.
        ShowSheet(new ModernMenuSheet("İşlemler", "izgara", "", new List<(string, string, List<Choice>)>
        {
            ("kasa", "KASA", new List<Choice>
            {
                new("Kasa Girişi", () => Perm(15, () => CashMoveDlg("KASA GİRİŞ", 1)), "kasaya para ekle", 1)
                { Ikon = "para" },
                new("Kasa Çıkışı", () => Perm(16, () => CashMoveDlg("KASA ÇIKIŞ", -1)), "kasadan para al", 2)
                { Ikon = "paracikis" },
                new("Tahsilat", Collect, "veresiye tahsilatı", 3) { Ikon = "kart" },
                new("Ödeme", () => Perm(16, () => CashMoveDlg("ÖDEME", -1)), "masraf / tedarikçi", 4)
                { Ikon = "cuzdan" },
                new("Çekmece Aç", Drawer, "", 5) { Ikon = "cekmece", Ton = "turuncu" },
                new("Servis Menüsü", () => ServisGir(ServiceMenu),
                    serviceMode ? "servis modu AÇIK" : "servis personeli girişi", 6)
                { Kind = BK.Violet, Ikon = "anahtar" },
            }),
            ("kisiler", "MÜŞTERİ VE ÇEKLER", new List<Choice>
            {
                new("Hediye Çeki Oluştur", GiftCreate, "", 7) { Ikon = "bilet" },
                new("Hediye Çeki Kullan", () => GiftPay(null), "", 8) { Ikon = "bilettik" },
                new("Alışveriş Çekleri", GiftList, "gör / kullan", 9) { Ikon = "banknot" },
                new("Puan Harcama", PointPay, "", 10) { Ikon = "yildiz" },
                new("Puan Transferi", PointTransfer, "", 11) { Ikon = "degis" },
                new("Hediye Değişim Kartı", ExchangeCard, "son belge için", 12) { Ikon = "hediye" },
                new("Ürünler", () => Service(ProductManager), "stok kartları, kısayollar", 13)
                { Ikon = "kutu" },
                new("Müşteriler", () => Service(CustomerManager), "cari kartlar", 14) { Ikon = "kisiler" },
                new("Sayım", () => Service(CountStock), "stok sayımı", 15) { Ikon = "katman" },
                new("İade İşlemi", BelgeMenu, "belge tipi: iade", 16) { Ikon = "gerial" },
                new("Aşağı Yuvarlama", RoundDown, "kuruşları indirim yap", 17) { Ikon = "asagi" },
            }),
            ("kisi", "OTURUM", new List<Choice>
            {
                new("Tuş Kilidi", Lock, "şifreyle aç", 18) { Ikon = "kilit" },
                new("Kasiyer Çıkışı", Logout, "", 19) { Ikon = "cikis" },
                new("Uzak Destek", Remote, "", 20) { Ikon = "kulaklik" },
                new("Programı Yeniden Başlat", () => Perm(23, RestartApp), "", 21)
                { Ikon = "yenile", Ton = "turkuaz" },
                new("Programdan Çık", ExitProg, "", 22)
                { Confirm = true, Kind = BK.Danger, Ikon = "guc" },
                new("Kasayı Kapat", () => Perm(21, CloseRegister), "bilgisayarı kapatır", 23)
                { Confirm = true, Ikon = "guc", Ton = "kirmizi" },
            }),
        }, false, 205, 66));
    }

    /// <summary>
    /// The title is chosen from type, and the same type string is stored as the move type. The
    /// amount must be positive; the sign is applied before rounding, so 12.345 out is stored as
    /// R2(-12.345). The drawer is opened after recording.
    /// </summary>
    private void CashMoveDlg(string type, int sign) => ShowSheet(new FormSheet(
        type == "KASA GİRİŞ" ? "Kasa Girişi" : type == "KASA ÇIKIŞ" ? "Kasa Çıkışı" : "Ödeme",
        new List<Fld> { new() { Key = "a", Label = "Tutar (₺)", Type = FT.Num },
                        new() { Key = "n", Label = "Açıklama" } },
        v =>
        {
            if (!Fmt.TryNum(v["a"], out var am) || am <= 0) return "Tutar girin";
            Repo.AddMove(Kasa, new CashMove
            {
                Type = type, Amount = Fmt.R2(sign * am), Note = v["n"], Cashier = user?.Name ?? ""
            });
            CekmeceAc();
            this.Toast(type + ": " + T.Money(am) + " kaydedildi.", BK.Success, 3500);
            return null;
        }, "Kaydet", true));

    // Ödeme şekli: nakit + kayıtlı bankalar.
    private List<(string, string)> PayOpts()
    {
        // Cash comes first, then each bank label, used as both value and text; the chosen value
        // becomes the move's PayLabel.
        var o = new List<(string, string)> { ("NAKİT", "Nakit") };
        foreach (var b in A.Banks) o.Add((b.Label, b.Label));
        return o;
    }

    // Tahsilat: önce cari listesi (bakiyesi olanlar), sonra tutar; tutar alanı bakiyeyle dolu gelir.
    private void Collect() => ShowSheet(new ListSheet("Tahsilat · Müşteri Seçin", CustCols,
        () => Repo.Customers().Where(c => c.Balance != 0).Cast<object>(), (o, sh) =>
        {
            var c = (Customer)o;
            ShowSheet(new FormSheet("Tahsilat · " + c.Name, new List<Fld>
            {
                new() { Key = "info", Label = "Bakiye", Type = FT.Info, Value = T.Money(c.Balance) },
                new() { Key = "a", Label = "Tutar (₺)", Type = FT.Num, Value = c.Balance > 0 ? Fmt.F2(c.Balance) : "" },
                new() { Key = "t", Label = "Ödeme Şekli", Type = FT.Select, Opts = PayOpts(), Value = "NAKİT" },
            }, v =>
            {
                if (!Fmt.TryNum(v["a"], out var am) || am <= 0) return "Tutar girin";
                am = Fmt.R2(am);
                // Cash goes to Amount, any bank to Card. The remaining balance on the receipt is
                // the balance loaded with the list minus the amount, and the amount is not capped:
                // balance 100 and payment 150 print -50.
                var nakit = v["t"] == "NAKİT";
                Repo.AddBalance(c.Id, -am);
                Repo.AddMove(Kasa, new CashMove { Type = "TAHSİLAT", Amount = nakit ? am : 0,
                    Card = nakit ? 0 : am, PayLabel = v["t"], Note = c.Name, Cashier = user?.Name ?? "" });
                var now = DateTime.Now;
                var lines = $"{Fmt.Center(A.Unvan)}\n{Fmt.D(now)} {Fmt.T(now)}\nTAHSİLAT MAKBUZU\n{Fmt.Line}\nCARİ   : {c.Name}\n"
                          + $"TUTAR  : {Fmt.F2(am)} TL ({v["t"]})\nKALAN BAKİYE: {Fmt.F2(c.Balance - am)} TL\nKASİYER: {user?.Name}";
                // The customer list is closed, and the receipt is shown after the form callback
                // returns.
                sh.Close();
                BeginInvoke(() => ShowSheet(new TextSheet("Tahsilat Makbuzu", lines)));
                return null;
            }, "Tahsil Et", true));
        }, "Seç", null, ""));

    private void GiftCreate() => ShowSheet(new FormSheet("Hediye Çeki Oluştur", new List<Fld>
    {
        new() { Key = "a", Label = "Tutar (₺)", Type = FT.Num },
        new() { Key = "t", Label = "Ödeme Şekli", Type = FT.Select, Opts = PayOpts(), Value = "NAKİT" },
    }, v =>
    {
        if (!Fmt.TryNum(v["a"], out var am) || am <= 0) return "Tutar girin";
        am = Fmt.R2(am);
        // The code from CreateGift is printed on the voucher and stored as the move note; cash
        // versus card is split as in a collection.
        var code = Repo.CreateGift(am, Kasa, user?.Name ?? "");
        var nakit = v["t"] == "NAKİT";
        Repo.AddMove(Kasa, new CashMove { Type = "HEDİYE ÇEKİ SATIŞ", Amount = nakit ? am : 0,
            Card = nakit ? 0 : am, PayLabel = v["t"], Note = code, Cashier = user?.Name ?? "" });
        var text = $"{Fmt.Center(A.Unvan)}\n{new string('=', Fmt.W)}\n{Fmt.Center("HEDİYE ÇEKİ")}\n{new string('=', Fmt.W)}\n"
                   + $"ÇEK KODU : {code}\nTUTAR    : {Fmt.F2(am)} TL\nTARİH    : {Fmt.D(DateTime.Now)}\n{Fmt.Line}\n"
                   + "Bu çek alışverişlerinizde ödeme olarak\nkullanılabilir.";
        BeginInvoke(() => ShowSheet(new TextSheet("Hediye Çeki", text)));
        return null;
    }, "Oluştur", true));

    /// <summary>
    /// Choosing a voucher closes the list and passes its code to GiftPay; the menu calls GiftPay
    /// with null.
    /// </summary>
    private void GiftList() => ShowSheet(new ListSheet("Alışveriş Çekleri",
        [new GCol("Çek Kodu", x => ((Gift)x).Code, 2), new GCol("Tutar", x => T.Num(((Gift)x).Amount), 1, true),
         new GCol("Kalan", x => T.Num(((Gift)x).Balance), 1, true),
         new GCol("Tarih", x => Fmt.D(((Gift)x).Ts), 1.4f)],
        () => Repo.Gifts(), (o, sh) => { sh.Close(); GiftPay(((Gift)o).Code); }, "Bu Belgede Kullan", null, ""));
}
