/*
 * Holds the management screens of the point-of-sale control: the product and customer editors, the
 * service list shown inside the settings sheet, report and archive exports, password change,
 * database maintenance and QR menu linking. Forms collect strings keyed by field name, and a save
 * delegate checks them and returns an error text or null. Database, network and QR jobs run on the
 * thread pool and post their result back as a toast through UI or BeginInvoke. OpenSettings must
 * set SettingsSheet.ServisIslemleri before it builds the sheet. Its Saved handler reloads the
 * settings, rebuilds the fiscal device link and refreshes the screen.
 */
using OblaLin.Okc;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace OblaLin;

public partial class PosView : Control
{
    private void EditProduct(Product? p, Action after)
    {
        // The empty value is the "no shortcut" choice. Each group name follows it once, and the
        // "." entry is left out.
        List<ValueTuple<string, string>> groupOpts = new List<ValueTuple<string, string>> { new ValueTuple<string, string>("", "(kısayol yok)") };
        groupOpts.AddRange(from g in A.Groups.Where((string g) => g != ".").Distinct()
                           select new ValueTuple<string, string>(g, g));
        // Each Key is the name the save delegate reads back from v. The slot field shows the
        // stored zero-based slot plus one, so slot 4 appears as "5".
        List<Fld> fs = new List<Fld>
        {
            new Fld
            {
                Key = "name",
                Label = "Stok Adı",
                Value = p?.Name ?? ""
            },
            new Fld
            {
                Key = "code",
                Label = "Barkod / PLU",
                Value = p?.Code ?? ""
            },
            new Fld
            {
                Key = "unit",
                Label = "Birim",
                Type = FT.Select,
                Opts = new List<ValueTuple<string, string>>
                {
                    new ValueTuple<string, string>("ADET", "Adet"),
                    new ValueTuple<string, string>("KG", "Kilogram")
                },
                Value = (p?.Unit ?? "ADET")
            },
            new Fld
            {
                Key = "dept",
                Label = "Departman (KDV)",
                Type = FT.Select,
                Opts = A.Depts.Select((Dept d) => new ValueTuple<string, string>($"{d.No}", $"{d.No} · {d.Name}")).ToList(),
                Value = $"{p?.Dept ?? 3}"
            },
            new Fld
            {
                Key = "p1",
                Label = "Fiyat 1 (₺)",
                Type = FT.Num,
                Value = ((p == null) ? "" : Fmt.F2(p.Prices[0]))
            },
            new Fld
            {
                Key = "p2",
                Label = "Fiyat 2 (₺)",
                Type = FT.Num,
                Value = ((p == null) ? "" : Fmt.F2(p.Prices[1]))
            },
            new Fld
            {
                Key = "p3",
                Label = "Fiyat 3 (₺)",
                Type = FT.Num,
                Value = ((p == null) ? "" : Fmt.F2(p.Prices[2]))
            },
            new Fld
            {
                Key = "group",
                Label = "Kısayol Grubu",
                Type = FT.Select,
                Opts = groupOpts,
                Value = (p?.Group ?? "")
            },
            new Fld
            {
                Key = "slot",
                Label = "Kısayol Sırası",
                Type = FT.Num,
                Value = (p?.Slot is int slot) ? (slot + 1).ToString() : "",
                Hint = "boş = ilk boş yer"
            },
            new Fld
            {
                Key = "stock",
                Label = "Stok",
                Type = FT.Num,
                Value = ((p?.Stock.HasValue == true) ? Fmt.Q(p.Stock.Value, "KG") : ""),
                Hint = "boş = stok takibi yok"
            },
            new Fld
            {
                Key = "img",
                Label = "Resim",
                Value = p?.Image ?? "",
                Hint = "boş = barkod.jpg / .png",
                Tus = "…",
                TusAct = UrunResmiSec
            },
            new Fld
            {
                Key = "color",
                Label = "Kart Rengi",
                Type = FT.Color,
                Auto = true,
                Value = p?.Color ?? ""
            }
        };
        // The delegate returns an error string that keeps the form open, or null on success. Only
        // then does closeOnOk close the form, after the caller's after() callback has run.
        ShowSheet(new FormSheet((p == null) ? "Yeni ürün" : ("Ürün · " + p.Name), fs, delegate(Dictionary<string, string> v)
        {
            // The name is trimmed and passed through Norm.Kes with 40, then upper-cased with the
            // current culture, so the casing follows the machine's culture rules.
            string ad = Norm.Kes(v["name"].Trim(), 40).ToUpper(CultureInfo.CurrentCulture);

            if (ad.Length < 2)
            {
                return Tr.TX("TR_ad2");
            }
            var codeV = v["code"].Trim();
            // An empty code skips the duplicate check. The product being edited is excluded by
            // reference, so it can keep its own code.
            if (codeV.Length > 0 && products.Any((candidate) => candidate != p && candidate.Code == codeV))
            {
                return "Bu barkod/PLU başka bir ürüne ait; aynı kodu kullanamazsınız.";
            }
            // Price 1 is required and must parse.
            if (!F(v["p1"], out var fiyat1))
            {
                return "Fiyat 1 geçersiz";
            }
            // The parse results for prices 2 and 3 are not checked, so whatever Fmt.TryNum writes
            // to the out value is stored.
            F(v["p2"], out var fiyat2);
            F(v["p3"], out var fiyat3);
            // The group is trimmed, passed through Norm.Kes with 12 and upper-cased. A non-empty
            // result must already be in A.Groups.
            string grup = Norm.Kes(v["group"].Trim(), 12).ToUpper(CultureInfo.CurrentCulture);
            if (grup.Length > 0 && !A.Groups.Contains(grup))
            {
                return "Bilinmeyen grup";
            }

            int sira;
            if (!IsNull(v["slot"]))
            {
                // Users enter 1–12. Non-integers, 0 and 13 are rejected.
                if (!M(v["slot"], out var girilen) || girilen < 1 || girilen > 12)
                {
                    return "Kısayol sırası 1-12 olmalı";
                }
                // Storage is zero-based: an entry of 5 is saved as slot 4.
                sira = girilen - 1;
            }
            else
            {
                // -1 means no fixed slot, whether or not a group is chosen.
                sira = -1;
            }
            // A blank stock field stores null. The hint on the form calls this "no stock
            // tracking".
            decimal? stock;
            if (IsNull(v["stock"]))
            {
                stock = null;
            }
            else
            {
                if (!F(v["stock"], out var girilenStok))
                {
                    return "Geçersiz stok";
                }
                stock = girilenStok;
            }
            // The fill action runs on a fresh copy inside Prod. A false result means the save
            // threw and the edited product was left untouched.
            if (!Prod(p, u =>
            {
                string birim;
                // Any value other than KG, compared case-insensitively, is saved as ADET.
                if (string.Equals(v["unit"], "KG", StringComparison.OrdinalIgnoreCase))
                {
                    birim = "KG";
                }
                else
                {
                    birim = "ADET";
                }
                u.Name = ad;
                u.Code = v["code"].Trim();
                // A department that does not parse as an integer falls back to 3, the same default
                // the form shows for a new product.
                u.Dept = M(v["dept"], 3);
                u.Prices = new decimal[3] { fiyat1, fiyat2, fiyat3 };
                u.Unit = birim;
                u.Group = grup;
                u.Slot = sira;
                u.Stock = stock;
                u.Image = v["img"].Trim();
                string renk;
                // The word "auto" is kept as is; any other value is normalised by Norm.RenkKodu.
                if (string.Equals(v["color"], "auto", StringComparison.OrdinalIgnoreCase))
                {
                    renk = "auto";
                }
                else
                {
                    renk = Norm.RenkKodu(v["color"].Trim());
                }
                u.Color = renk;
            }))
            {
                return S.SHeb(S._Kw5) + ": " + Norm.Kes(v["name"].Trim(), 200);
            }
            // after() runs only once the save has succeeded. The callers pass a list reload here.
            after();
            return null;
        }, "Kaydet", closeOnOk: true));
    }

    // Ürün kartı alanlarının okunması: boş alan, tutar ve tam sayı.
    static bool IsNull(string s) => string.IsNullOrWhiteSpace(s);
    /// <summary>
    /// Amounts go through Fmt.TryNum. Integers are parsed with the invariant culture after
    /// trimming, and null is treated as empty.
    /// </summary>
    static bool F(string s, out decimal v) => Fmt.TryNum(s, out v);
    static bool M(string s, out int v) => int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
    /// <summary>
    /// This overload returns the fallback value whenever parsing fails.
    /// </summary>
    static int M(string s, int varsayilan) => M(s, out var v) ? v : varsayilan;

    /// <summary>Yeni (p null) ya da düzenlenen ürünü doldurur ve kaydeder; kaydedilemezse false.</summary>
    bool Prod(Product? p, Action<Product> doldur)
    {
        // Kayıt başarısız olursa listedeki ürün değişmesin diye kopya doldurulur.
        var q = new Product { Id = p?.Id ?? 0, Plu = p?.Plu ?? "", StokKodu = p?.StokKodu ?? "" };
        // Only Id, Plu and StokKodu carry over from the original. Every other field must be set by
        // doldur, or it keeps the new Product's default.
        doldur(q);
        // Any exception from the save is logged through Log.Sessiz and turned into false, so the
        // form shows a message instead of crashing.
        try { Repo.SaveProduct(q); }
        catch (Exception ex) { Log.Sessiz(ex, "EditProduct"); return false; }
        return true;
    }

    /// <summary>
    /// Opens the full-screen customer list. Editing, adding and the e-invoice taxpayer list all get
    /// ls.Reload, so the rows refresh after a change.
    /// </summary>
    private void CustomerManager()
    {
        ListSheet ls = new ListSheet("Müşteriler", CustCols, () => CariSatirlar(null), delegate (object o, ListSheet sh)
                                                                    {
                                                                        EditCustomer((Customer)o, sh.Reload);
                                                                    }, "Düzenle", null, "")
        {
            Area = SheetArea.Full
        };
        CariRenklendir(ls);
        ls.AddAction("➕  Yeni Müşteri", BK.Secondary, delegate { EditCustomer(null, ls.Reload); }, 170f);
        ls.AddAction("🔎  e-Fatura Mükellefleri", BK.Secondary, delegate { MukellefListesi(ls.Reload); }, 230f);
        // This action is added through AddArmedAction, unlike the edit and add actions. It only
        // deletes when the selected row is a Customer.
        ls.AddArmedAction("Sil", delegate (object o, ListSheet sh)
        {
            if (o is Customer c2)
            {
                // A customer whose balance is not exactly zero, positive or negative, is never
                // deleted. The error appears on the sheet instead.
                if (c2.Balance != 0m)
                {
                    sh.ShowError("Bakiyesi olan cari silinemez");
                }
                else
                {
                    Repo.DeleteCustomer(c2.Id);
                    sh.Reload();
                }
            }
        }, 120f);
        ShowSheet(ls);
    }

    private void ServiceMenu()
    {
        OpenSettings();
    }

    /// <summary>
    /// The list is built anew on each call. Subtitles such as the current mode, the QR state, the
    /// branch, the scale port and the fiscal model therefore reflect the state at the moment the
    /// settings sheet opens.
    /// </summary>
    private List<SettingsSheet.ServisOge> ServisListesi()
    {
        return new List<SettingsSheet.ServisOge>
        {
            new SettingsSheet.ServisOge(0, "Z Raporu Al", "ÖKC + program gün sonu", ZReport, ikiDokunus: true, cihaz: true),
            new SettingsSheet.ServisOge(0, "Program Z Raporu (ÖKC'siz)", "ÖKC Z'si cihazdan alındıysa", delegate
            {
                ZReportCore(skipOkc: true);
            }, ikiDokunus: true, cihaz: true),
            new SettingsSheet.ServisOge(0, "X Raporu Al", "Bilgi amaçlı, gün sonunu kapatmaz", XReport),
            new SettingsSheet.ServisOge(0, "Z Raporu Tekrarı", "Geçmiş Z raporları", ZRepeat),
            new SettingsSheet.ServisOge(0, "Z Raporu İşlemi", "Tarih aralığındaki Z'leri yazdır", delegate
            {
                RangeThen("Z Raporu İşlemi · Tarih Aralığı", ZRangePrint);
            }),
            new SettingsSheet.ServisOge(1, "Aktif Kasiyer Şifre Değiştirme", user?.Name ?? "", ChangeMyPass),
            new SettingsSheet.ServisOge(2, RestoranMod ? "Market moduna geç" : "Restoran moduna geç", RestoranMod ? "Şu an: restoran (masalar ve adisyon)" : "Şu an: market (hızlı satış)", ModDegistir, ikiDokunus: false, cihaz: true),
            new SettingsSheet.ServisOge(2, "QR Menüye Ürünleri Gönder", (QrMenuSenk.SonDurum.Length > 0) ? QrMenuSenk.SonDurum : QrMenuSenk.Tanimli(A) ? "Hızlı satış gruplarındaki ürünler" : "Önce bağlantı kodu üretin", QrMenuGonder),
            new SettingsSheet.ServisOge(2, "QR Menü Bağlantı Kodu", QrMenuSenk.Tanimli(A) ? A.XV("qrMenuKod") : "Kod yok; üretmek için basın", QrMenuKod),
            new SettingsSheet.ServisOge(2, "Şube Bağlantısı (POS Online)", SenkServis.Tanimli(cfg) ? "Şube " + cfg.SubeKodu : "Merkeze bağlı değil", SubeBaglantisi),
            new SettingsSheet.ServisOge(2, "Orion'dan Ürünleri Al", "DATA\\URUN.DAT", delegate
            {
                OrionPoll(manuel: true, "1070");
            }),
            new SettingsSheet.ServisOge(2, "Orion'dan Reyonları Al", "DATA\\REYON.DAT → hızlı tuş reyonları", delegate
            {
                OrionPoll(manuel: true, "1260");
            }),
            new SettingsSheet.ServisOge(2, "Veritabanı Log Silme ve Yedekleme", "Tam yedek + log küçültme", DbBackup),
            new SettingsSheet.ServisOge(2, "Veritabanı Hızlandırma", "İndeks onarımı", DbIndex),
            new SettingsSheet.ServisOge(2, "Güncel Sürümü İndir", "Sürüm 2.1" + ("2026-11-30 15:03".Length > 0 ? " · derleme 2026-11-30 15:03 UTC" : ""), delegate
            {
                GuncellemeElle();
            }),
            new SettingsSheet.ServisOge(2, "e-Fatura Carilerini Güncelle", "Entegratörden mükellef listesi", delegate
            {
                // An empty integrator setting and "YOK" both count as not configured. Otherwise
                // the toast only points to the integration tab.
                string entegrator = A.XV("integrator");
                Toast(entegrator == "" || entegrator == "YOK" ? "Entegratör tanımlı değil: Ayarlar > Firma ve e-Belge > Entegratör Firma." : A.XV("integrator") + " bağlantısı için kullanıcı bilgileri gerekiyor (Entegrasyon sekmesi).", BK.Info, 6000);
            }),
            new SettingsSheet.ServisOge(3, "ÖKC Bağlantı Testi", (cfg.OkcType == "INPOS") ? cfg.OkcModel + " " + cfg.OkcSicil : "Simülatör", delegate
            {
                OkcResult r0 = ConnectOkc();
                Toast(r0.Ok ? "ÖKC bağlantısı tamam: " + okc.Name : r0.Message, r0.Ok ? BK.Success : BK.Danger);
            }),
            new SettingsSheet.ServisOge(3, "TSM Bağlantı Testi", cfg.TsmIp1 + " · " + (cfg.OkcBaglanti == "TSM" ? "TSM üzerinden" : "GMP3 doğrudan"), delegate
            {
                Toast("TSM bağlantısı deneniyor…", BK.Info, 2500);
                // The TSM settings are copied into locals before Task.Run, so the background test
                // uses the values read at tap time.
                string host = cfg.TsmIp1;
                string ip = cfg.TsmIp2;
                string tsmPort = cfg.TsmPort;
                Task.Run(delegate
                {
                    string sonuc = Tsm.Dene(host, ip, tsmPort, 4000);
                    BeginInvoke(delegate ()
                    {
                        // The result text decides the toast colour: if it contains "erişilemedi"
                        // the toast is a warning, otherwise a success.
                        Toast(sonuc, sonuc.Contains("erişilemedi") ? BK.Warning : BK.Success, 8000);
                    });
                });
            }),
            new SettingsSheet.ServisOge(3, "Kasa Bağlantı Paneli", "Durum, eşleştirme, arabirim ayarları", KasaPaneli),
            new SettingsSheet.ServisOge(3, "Kasa Bağlantısını Yenile", "Arabirimi yeniden başlatır", delegate
            {
                OkcReconnect(restart: true, elle: true);
            }),
            new SettingsSheet.ServisOge(3, "Terazi Testi", cfg.ScaleEnabled ? cfg.ScalePort : "Kapalı", delegate
            {
                // The report has three cases: no scale object, a scale with a valid reading
                // (weight plus stable or moving), or a scale that sends no data, shown with its
                // port and error.
                string durum = ((scale != null) ? (scale.Ok ? $"{scale.ProtoName}: {Fmt.F3(scale.Kg)} kg {(scale.Stable ? "· sabit" : "· hareketli")}" : (scale.ProtoName + ": veri gelmiyor (" + cfg.ScalePort + ") " + scale.Error)) : "Terazi bağlantısı kapalı (Ayarlar > Kasa ve Cihaz > Terazi).");
                Toast(durum, scale?.Ok ?? false ? BK.Success : BK.Warning, 6000);
            }),
            new SettingsSheet.ServisOge(3, "Yazıcı Testi", A.XV("prnRapor"), delegate
            {
                // PrintText returns null on success. Otherwise its text becomes the warning toast.
                string? toast = TextSheet.PrintText("OblaLin yazıcı testi\n" + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "\nKasa " + Kasa + "\n", null);
                Toast(toast ?? "Test sayfası gönderildi.", (toast == null) ? BK.Success : BK.Warning);
            }),
            new SettingsSheet.ServisOge(3, "Ürünler", "Stok kartları", ProductManager),
            new SettingsSheet.ServisOge(3, "Müşteriler", "Cari kartlar", CustomerManager),
            new SettingsSheet.ServisOge(3, "Uzak Destek", "", Remote),
            new SettingsSheet.ServisOge(3, "Programı Yeniden Başlat", "", RestartApp, ikiDokunus: false, cihaz: true),
            new SettingsSheet.ServisOge(3, "Programdan Çık", "", ExitProg, ikiDokunus: true, cihaz: true),
            new SettingsSheet.ServisOge(3, "Servis Çıkışı", "Servis girişi yeniden sorulur", ServiceExit, ikiDokunus: false, cihaz: true)
        };
    }

    /// <summary>
    /// Exports the invoices of a date range to a semicolon-separated CSV file, one row per invoice.
    /// </summary>
    private void ArsivFile(DateTime a, DateTime b)
    {
        // Only FATURA documents that are not cancelled are kept. _allKasa is passed on, so the
        // query can cover every till and not just this one.
        List<Doc> list = Repo.DocsBetween(Kasa, a, b, _allKasa).Where((Doc d) => d.Type == "FATURA" && !d.Cancelled).ToList();
        if (list.Count == 0)
        {
            Toast("Bu tarih aralığında fatura yok.", BK.Info);
        }
        else
        {
            // Rows end in CRLF, and the header fixes the column order the row builder below must
            // follow.
            StringBuilder stringBuilder = new StringBuilder("SERI;BELGE_NO;TARIH;CARI;VKN_TCKN;MATRAH;KDV;TOPLAM\r\n");
            foreach (Doc item in list)
            {
                // MATRAH is derived as Total − Vat: a total of 118.00 with VAT of 18.00 gives
                // 100.00.
                stringBuilder.Append(string.Join(";", A.FirmVal("arsivSeri"), Fmt.No6(item.No), Fmt.D(item.Ts) + " " + Fmt.T(item.Ts), item.Rc.CustName, item.Rc.CustTaxNo, Fmt.F2(item.Total - item.Vat), Fmt.F2(item.Vat), Fmt.F2(item.Total))).Append("\r\n");
            }
            string xV = A.XV("xmlDir");
            // An empty xmlDir setting sends the file to a Disari folder under the program
            // directory. The folder is created if it is missing.
            string text = string.IsNullOrWhiteSpace(xV) ? Path.Combine(AppContext.BaseDirectory, "Disari") : xV;
            Directory.CreateDirectory(text);
            // The file name shows b minus one day, because b is treated as the day after the
            // range. A range whose end is day 8 is labelled up to day 7.
            string path = Path.Combine(text, $"EARSIV_{Kasa}_{a:yyyyMMdd}_{b.AddDays(-1.0):yyyyMMdd}.csv");
            // The text is written as UTF-8 with a byte-order mark.
            File.WriteAllText(path, stringBuilder.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            Toast($"{list.Count} fatura kaydedildi: {path}", BK.Success, 8000);
        }
    }

    private void ZRangePrint(DateTime a, DateTime b)
    {
        // The range is half-open, z.Ts >= a and z.Ts < b, and reports are ordered by Z number
        // before they are joined.
        List<ZRec> list = (from z in Repo.ZList(Kasa)
                           where z.Ts >= a && z.Ts < b
                           orderby z.No
                           select z).ToList();
        if (list.Count == 0)
        {
            Toast("Bu tarih aralığında Z raporu yok.", BK.Info);
        }
        else
        {
            string content = string.Join("\n\n", from z in list
                                                 select z.Text);
            // Reports are separated by a blank line. As with the CSV export, the title shows the
            // last included day, b − 1.
            ShowSheet(new TextSheet($"Z raporları · {Fmt.D(a)} – {Fmt.D(b.AddDays(-1.0))} · {list.Count} adet", content, null));
        }
    }

    /// <summary>
    /// Does nothing when no user is logged in.
    /// </summary>
    private void ChangeMyPass()
    {
        if (user != null)
        {
            ShowSheet(new FormSheet("Şifre Değiştir · " + user.Name, new List<Fld>
            {
                new Fld
                {
                    Key = "a",
                    Label = "Yeni Şifre",
                    Type = FT.Password
                },
                new Fld
                {
                    Key = "b",
                    Label = "Yeni Şifre (tekrar)",
                    Type = FT.Password
                }
            }, delegate (Dictionary<string, string> v)
            {
                // Both entries are trimmed before comparison, so surrounding spaces are never part
                // of a password.
                string p = v["a"].Trim();
                if (p.Length < 1)
                {
                    return "Şifre boş olamaz";
                }
                if (p != v["b"].Trim())
                {
                    return "Şifreler aynı değil";
                }
                // The first cashier in the settings with the same name is updated.
                Cashier? cashier3 = A.Cashiers.FirstOrDefault((Cashier c) => c.Name == user.Name);
                if (cashier3 == null)
                {
                    return "Kasiyer bulunamadı";
                }
                cashier3.Pass = p;
                // Both the settings entry and the logged-in user get the new password before the
                // settings are saved.
                user.Pass = p;
                Repo.SaveSettings(A);
                Toast("Şifre değişti.", BK.Success);
                return null;
            }, "Kaydet", closeOnOk: true));
        }
    }

    /// <summary>
    /// Opens the release page through the shell in the default handler. A failure only shows its
    /// message as a toast.
    /// </summary>
    private void OpenReleases()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://updates.example/kasa/releases/latest") { UseShellExecute = true });
            Toast("Tarayıcıda son sürüm sayfası açılıyor…", BK.Info);
        }
        catch (Exception ex)
        {
            Toast("Açılamadı: " + ex.Message, BK.Danger);
        }
    }

    /// <summary>
    /// Runs backup, log shrink and old log cleanup on the thread pool while a long info toast is
    /// shown.
    /// </summary>
    private void DbBackup()
    {
        Toast("Yedek alınıyor…", BK.Info, 20000);
        // msg and ok are locals captured by the UI callback. The first step that throws skips the
        // rest and becomes the error message.
        void bak() {
            string msg; bool ok;
            try
            {
                string text = Repo.BackupDb(null);
                Repo.ShrinkLog();
                // The count returned here is only mentioned in the message when it is above zero.
                int num = Klasorler.EskiGunlukleriSil(30);
                msg = "Yedek alındı: " + text + " · log küçültüldü" + ((num > 0) ? $" · {num} eski log silindi" : "");
                ok = true;
            }
            catch (Exception ex)
            {
                msg = "Yedekleme hatası: " + ex.Message;
                ok = false;
            }
            // The result is posted back through UI, so the toast is raised from the UI side and
            // not from the pool thread.
            UI(delegate
            {
                Toast(msg, ok ? BK.Success : BK.Danger, 10000);
            });
        }
        Task.Run(bak);
    }

    /// <summary>
    /// Same pattern as DbBackup. The message reports the table count that Repo.RebuildIndexes
    /// returns.
    /// </summary>
    private void DbIndex()
    {
        Toast("İndeksler onarılıyor…", BK.Info, 20000);
        void bak() {
            string msg; bool ok;
            try
            {
                msg = $"Veritabanı hızlandırıldı: {Repo.RebuildIndexes()} tablo";
                ok = true;
            }
            catch (Exception ex)
            {
                msg = "İndeks onarımı hatası: " + ex.Message;
                ok = false;
            }
            UI(delegate
            {
                Toast(msg, ok ? BK.Success : BK.Danger, 8000);
            });
        }
        Task.Run(bak);
    }

    private void OpenSettings()
    {
        // This static list must be set before the sheet is built, so the sheet shows the current
        // service items.
        SettingsSheet.ServisIslemleri = ServisListesi();
        SettingsSheet s = new SettingsSheet(A, cfg, user, held.Any((Receipt? h)=>h!=null));
        s.Saved = delegate
        {
            // A is replaced with a fresh load, so anything that held the old settings object reads
            // stale data from here on.
            A = Repo.LoadSettings();
            // A zoom of zero or less falls back to 1.
            T.Zoom = (cfg.UiZoom <= 0.0) ? 1f : ((float)cfg.UiZoom);
            // While a fiscal receipt is open or a connection attempt is running, the device is not
            // replaced. The new fiscal settings wait for a restart.
            if ((cur?.OkcOpen ?? false) || okcConnecting)
            {
                Toast("ÖKC ayarları açık belge kapandıktan sonra, program yeniden başlatılınca uygulanır.", BK.Info, 6000);
            }
            else
            {
                try
                {
                    // A failing Dispose is logged and does not stop the new device from being
                    // created.
                    okc?.Dispose();
                }
                catch (Exception seh)
                {
                    Log.Sessiz(seh);
                }
                // While Tanitim.Acik is true, a simulator configuration is used in place of cfg.
                okc = OkcFactory.Create(Tanitim.Acik ? new LocalConfig { OkcType = "SIMULATOR" } : cfg, A);
                OkcReconnect(restart: false, elle: false);
            }

            if (s.HeldCleared)
            {
                // Clearing held receipts resets the buffer to 10 empty slots.
                held = new Receipt?[10];
            }
            // A selected shortcut group that no longer exists is cleared, so the grid does not
            // point at a removed group.
            if (group.Length > 0 && !A.Groups.Contains(group))
            {
                group = "";
            }
            ApplyKeyColors();
            TextSheet.Printer = A.XV("prnRapor");
            StartScale();
            LoadProducts();
            PerformLayout();
            RenderAll();
            // The idle display is only restored when there is neither a current nor a finished
            // receipt on screen.
            if (cur == null && done == null)
            {
                IdleDisp();
            }
            // A custom message from the sheet is shown for 7000 ms, the default one for 3500 ms.
            Toast(s.SavedMessage ?? "Ayarlar kaydedildi.", BK.Success, (s.SavedMessage == null) ? 3500 : 7000);
            // A theme or language change restarts the program at once, unless test mode is on or a
            // document is open. The language is compared with "TR" when cfg.Lang is null.
            if (!string.Equals(cfg.Theme, T.ThemeName, StringComparison.OrdinalIgnoreCase) || !string.Equals(cfg.Lang ?? "TR", L.Code, StringComparison.OrdinalIgnoreCase))
            {
                if (!TestMode && !HasOpenDoc)
                {
                    YenidenBaslat();
                }
                else
                {
                    Toast("Yeni tema / dil, program yeniden başlatılınca uygulanır.", BK.Info, 5000);
                }
            }
        };
        s.RunZ = delegate
        {
            // Taking the Z report from the settings sheet goes through the permission check first.
            Perm(Yetki.ZRapor, ZReport);
        };
        ShowSheet(s);
    }

    private void QrMenuKod()
    {
        // A stored code counts as missing when it does not reduce to exactly 16 characters through
        // KodSade. In that case a new one is generated and saved before the sheet opens.
        bool yeni = QrMenuSenk.KodSade(A.XV("qrMenuKod")).Length != 16;
        if (yeni)
        {
            try
            {
                // X is created if it is null, so the code can be written into it.
                A.X ??= new Dictionary<string, string>();
                A.X["qrMenuKod"] = QrMenuSenk.KodUret();
                Repo.SaveSettings(A);
            }
            catch (Exception ex)
            {
                Toast("Bağlantı kodu kaydedilemedi: " + ex.Message, BK.Danger, 3500);
                return;
            }
        }

        var islem = new List<Choice>
        {
            new Choice("Bağlantıyı Sına", delegate { QrMenuArkada(() => QrMenuSenk.Sina(A)); }, "kod panelde etkinleştirildi mi") { Kind = BK.Secondary },
            new Choice("Ürünleri Şimdi Gönder", QrMenuGonder, "hızlı satış gruplarındaki ürünler") { Kind = BK.Secondary },
            new Choice("Yeni Kod Üret", delegate
            {
                try
                {
                    A.X["qrMenuKod"] = QrMenuSenk.KodUret();
                    Repo.SaveSettings(A);
                }
                catch (Exception ex) { Toast("Kod kaydedilemedi: " + ex.Message, BK.Danger, 3500); return; }
                // The sheet is reopened through BeginInvoke, so it shows the freshly saved code.
                BeginInvoke(QrMenuKod);
            }, "eski kod geçersiz olur; iki kez dokunun") { Kind = BK.Secondary, Confirm = true },
        };
        // The code itself is shown as a selected tile whose tap does nothing and keeps the sheet
        // open.
        var ustte = new List<Choice>
        {
            new Choice(A.XV("qrMenuKod"), delegate { }, "Bu kodu QR Menü panelinde Ayarlar › OBLALIN bölümüne yazıp «Bağlantıyı etkinleştir»e basın")
            { Kind = BK.Tile, Selected = true, KeepOpen = true },
        };
        ShowSheet(new ChoiceSheet("QR Menü Bağlantı Kodu",
            new List<(string, List<Choice>)>
            {
                ((yeni ? "Yeni kod üretildi" : "Bu kasanın kodu"), ustte),
                ("İşlemler", islem),
            }, 330f, 86f, false));
    }

    private void QrMenuGonder()
    {
        // Without a configured link, the code sheet opens instead of sending anything.
        if (!QrMenuSenk.Tanimli(A))
        {
            QrMenuKod();
            return;
        }
        // The product list is copied before the background job, so the upload works on a fixed
        // snapshot.
        var liste = products.ToList();
        QrMenuArkada(() => QrMenuSenk.Gonder(A, liste));
    }

    /// <summary>
    /// Runs a QR menu call on the thread pool and shows its (Ok, Mesaj) result as a toast.
    /// </summary>
    private void QrMenuArkada(Func<(bool Ok, string Mesaj)> is0)
    {
        Toast("QR Menü sunucusuna bağlanılıyor…", BK.Info, 2500);
        Task.Run(delegate
        {
            (bool Ok, string Mesaj) sonuc;
            try
            {
                sonuc = is0();
            }
            catch (Exception ex)
            {
                // An exception from the call becomes a failed result carrying its message.
                sonuc = (false, ex.Message);
            }
            // Any exception thrown by BeginInvoke itself, for example when the control can no
            // longer marshal, is swallowed.
            try
            {
                BeginInvoke(delegate ()
                {
                    // Success stays for 6000 ms, while a failure is passed a duration of 0.
                    Toast("QR Menü: " + sonuc.Mesaj,
                        sonuc.Ok ? BK.Success : BK.Danger, sonuc.Ok ? 6000 : 0);
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// All non-digits are removed first, so "dd.MM.yyyy" and "dd/MM/yyyy" both reduce to eight
    /// digits for the exact ddMMyyyy parse. Null, or any other digit count, returns false.
    /// </summary>
    internal static bool RTarih(string s, out DateTime d)
    {
        return DateTime.TryParseExact(new string((s ?? "").Where(char.IsDigit).ToArray()), "ddMMyyyy", null, DateTimeStyles.None, out d);
    }
}
