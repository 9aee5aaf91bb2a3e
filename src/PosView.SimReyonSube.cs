/*
 * Runs two simulation checks and backs the branch-connection screens. SimReyon writes a department
 * file into a temp folder and imports it twice through Orion.ImportReyon, the second time with
 * renamed departments and one code fewer. After each import it checks product counts per GRUP in
 * TBL_PM_STOK and the saved group buttons. SimHareket generates today's Hr/Hi movement files,
 * parses them through DosyaDenetle and compares fiş counts and amounts with the day totals in
 * SimDurum. SubeBaglantisi shows the connection status sheet when sync is configured and otherwise
 * falls back to the SubeBaglan registration form.
 */
using System.Text;

namespace OblaLin;

public partial class PosView
{
    void SimReyon(SimDurum d, StringBuilder rapor)
    {
        string klasor = Path.Combine(Path.GetTempPath(), "oblalin_reyon_testi");
        Directory.CreateDirectory(klasor);
        string dosya = Path.Combine(klasor, "REYON.DAT");
        // Takes up to 30 codes of products that have a code but no group. With fewer than 30, the
        // expected counts of 20 and 10 cannot be reached and the checks below report it.
        var kodlar = products.Where(p => p.Code.Length > 0 && string.IsNullOrEmpty(p.Group))
            .Select(p => p.Code).Take(30).ToList();
        // Counts rows in the database itself rather than the in-memory product list, so it sees
        // what the import actually wrote.
        int Say(string g) => Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM TBL_PM_STOK WHERE GRUP=@g", ("@g", g)));
        var cikti = Encoding.GetEncoding(1254);
        // The first 20 lines carry the name padded to 30 characters plus a trailing ",7"; the rest
        // have no third field. For example, 30 codes give 20 + 10 lines, or 20 + 9 when
        // bdenBiriCikar is set, so one product drops out of the second department.
        void Yaz(string aAd, string bAd, bool bdenBiriCikar)
        {
            File.WriteAllLines(dosya,
                kodlar.Take(20).Select(b => $"{b},{aAd,-30},7")
                .Concat(kodlar.Skip(20).Take(bdenBiriCikar ? 9 : 10).Select(b => $"{b},{bAd,-30}")), cikti);
        }
        // Shared by both imports, so messages from the first import still appear in later failure
        // texts.
        var rapor2 = new List<string>();

        // 1) İlk alım: iki reyon oluşsun
        Yaz("SİM SİGARA", "SİM İÇECEK", false);
        // A is reloaded after each import so the group checks read the saved settings, not the
        // object that was passed in.
        var s = Orion.ImportReyon(dosya, A, rapor2);
        A = Repo.LoadSettings();
        // On a mismatch, lists each of the first 20 codes whose group is not SİM SİGARA, showing
        // "(boş)" for a null group and "(kayıt yok)" for a missing row.
        if (Say("SİM SİGARA") != 20 || Say("SİM İÇECEK") != 10)
            d.H(0, "reyon", $"İlk alım: SİGARA {Say("SİM SİGARA")} (20 olmalı), İÇECEK {Say("SİM İÇECEK")} (10 olmalı) · {string.Join(" ", kodlar.Take(20).Select(b => b + "=" + (Db.Scalar("SELECT ISNULL(GRUP,'(boş)') FROM TBL_PM_STOK WHERE BARKOD=@b", ("@b", b)) ?? "(kayıt yok)")).Where(x => !x.EndsWith("SİM SİGARA")))} · {string.Join(" / ", rapor2)} · elle {s.Elle} yok {s.Bulunamayan}");

        // 2) Reyon adları değişince
        int ilkH = A.Groups.Count(g => g != ".");
        // ilkH is the button count taken before the rename, skipping "." entries. The rename must
        // keep that count unchanged.
        Yaz("SİM TÜTÜN", "SİM MEŞRUBAT", true);
        var s2 = Orion.ImportReyon(dosya, A, rapor2);
        A = Repo.LoadSettings();
        if (A.Groups.Contains("SİM SİGARA") || A.Groups.Contains("SİM İÇECEK"))
            d.H(0, "reyon", "Ad değişince eski reyon tuşu kaldı: " + string.Join(", ", A.Groups.ToList()));
        // The 20 lines with the ",7" field must all move to the new name.
        if (Say("SİM TÜTÜN") != 20)
            d.H(0, "reyon", $"Numaralı reyonun adı değişince ürünleri taşınmadı: TÜTÜN {Say("SİM TÜTÜN")} (20 olmalı)");
        // Only 9 of the former 10 lines are written, so 9 is expected.
        if (Say("SİM MEŞRUBAT") != 9)
            d.H(0, "reyon", $"Numarasız reyonun adı değişince: MEŞRUBAT {Say("SİM MEŞRUBAT")} (9 olmalı)");
        if (A.Groups.Count(g => g != ".") != ilkH)
            d.H(0, "reyon", $"Ad değişince reyon tuşu sayısı değişti: {ilkH} → {A.Groups.Count(g => g != ".")}");
        rapor.AppendLine($"Reyon: ilk alım {s.Atanan} ürün / {s.Yeni} yeni tuş · ad değişikliği {s2.AdDegisen}, çıkarılan {s2.Cikarilan}, yeni tuş {s2.Yeni} · tuşlar: {string.Join(", ", A.Groups.Where(g => g != "."))}");
        // Groups changed in the database, so the product list is reloaded.
        LoadProducts();
    }

    void SimHareket(SimDurum d, StringBuilder rapor)
    {
        // Generates the file for today as both start and end date; the returned text goes straight
        // into the report.
        string kayit = Hareket.Uret(A, cfg, DateTime.Today, DateTime.Today);
        rapor.AppendLine("Orion: " + kayit);
        string kas = Orion.Kasa3(A, cfg);
        // File names follow HrddMMyy.kas and HiddMMyy.kas, where kas comes from Kasa3.
        string hr = Path.Combine(Hareket.Klasor(A), $"Hr{DateTime.Today:ddMMyy}.{kas}");
        string hi = Path.Combine(Hareket.Klasor(A), $"Hi{DateTime.Today:ddMMyy}.{kas}");
        if (!File.Exists(hr)) { d.H(0, "Orion", "Hr dosyası oluşmadı: " + hr); return; }
        // The code-pages provider must be registered before GetEncoding(1254) can succeed on .NET
        // Core.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); var enc = Encoding.GetEncoding(1254);
        var krdKod = new SortedDictionary<string, long>();
        // kk is passed by ref into DosyaDenetle, which fills krdKod with credit amounts per code.
        var kk = new KrediKodlari { enc = enc, krdKod = krdKod };
        (int, long, long, long, string) Hara3(string yol, bool odemeli) => DosyaDenetle(yol, odemeli, ref kk);
        // Returns fiş count, total, cash, credit and an error text. Amounts are in kuruş, hence
        // every division by 100.
        var (fis, top, nak, krd, hat) = Hara3(hr, true);
        rapor.AppendLine($"Hr: {fis} fiş · toplam {top / 100m:N2} · nakit {nak / 100m:N2} · kredi {krd / 100m:N2}");
        rapor.AppendLine("Hr kredi kodlarına göre: " + string.Join(" · ", krdKod.Select(k => $"{k.Key}: {k.Value / 100m:N2}")));
        // Formats the code to two digits, e.g. 3 → "03", to match the keys in krdKod.
        string veresiyeKod = Repo.KrediKodu("VERESIYE", -1).ToString("D2");
        if (Math.Abs(krdKod.GetValueOrDefault(veresiyeKod) / 100m - d.GunVeresiye) > 0.01m)
            d.H(0, "Orion Hr", $"Veresiye {veresiyeKod} kodlu KRD satırına yazılmadı: beklenen {d.GunVeresiye:N2} · Hr {krdKod.GetValueOrDefault(veresiyeKod) / 100m:N2}");
        if (hat.Length > 0) d.H(0, "Orion Hr", hat);
        if (Math.Abs((decimal)top / 100 - d.GunToplam) > 0.01m)
            d.H(0, "Orion Hr", $"Hr toplamı farklı: beklenen {d.GunToplam:N2} · Hr {top / 100m:N2}");
        if (fis != d.GunAdet) d.H(0, "Orion Hr", $"Hr fiş sayısı farklı: beklenen {d.GunAdet} · Hr {fis}");
        // A payment mismatch is only noted in the report, not raised as an error.
        if (Math.Abs((decimal)nak / 100 + (decimal)krd / 100 - (d.GunNakit + d.GunKart + d.GunVeresiye)) > 0.01m)
            rapor.AppendLine($"  not: Hr ödemeleri {(nak + krd) / 100m:N2} · beklenen nakit+kart+veresiye {d.GunNakit + d.GunKart + d.GunVeresiye:N2} (iade ve veresiyenin Hr'de nasıl yazıldığına bakın)");

        // The Hi file is read without payments; it is only required when the day had
        // cancellations.
        if (File.Exists(hi))
        {
            var (n, t, _, _, h) = Hara3(hi, false);
            rapor.AppendLine($"Hi: {n} iptal belgesi · toplam {t / 100m:N2}");
            if (h.Length > 0) d.H(0, "Orion Hi", h);
            if (n != d.GunIptal) { d.H(0, "Orion Hi", $"Hi iptal sayısı farklı: beklenen {d.GunIptal} · Hi {n}"); return; }
        }
        else if (d.GunIptal > 0) d.H(0, "Orion Hi", "İptal olduğu halde Hi dosyası oluşmadı");
    }

    void SubeBaglantisi()
    {
        // With no sync configured, the registration form opens instead of the status sheet.
        if (!SenkServis.Tanimli(cfg)) { SubeBaglan(); return; }
        var srv = SenkServis.Aktif;
        int sayi = Kuyruk.Sayi();
        // Checked in order: no service, last error, never succeeded yet (MinValue), then the time
        // of the last success.
        string durum = srv == null ? "çalışmıyor"
            : srv.SonHata.Length > 0 ? srv.SonHata
            : srv.SonBasari == DateTime.MinValue ? "bağlanıyor…"
            : $"bağlı · son görüşme {srv.SonBasari:HH:mm:ss}";
        // Rows whose action is SubeBaglantisi reopen this sheet when tapped, which refreshes the
        // status; KeepOpen keeps the sheet in place.
        var liste = new List<Choice>
        {
            new("Durum", SubeBaglantisi, durum) { Ikon = "kamyon", KeepOpen = true },
            new("Merkezde Bekleyen", SubeBaglantisi, sayi < 0 ? "okunamadı" : sayi == 0 ? "hepsi gönderildi" : $"{sayi} kayıt gönderilecek") { KeepOpen = true },
            new("Şimdi Gönder", () => { SenkServis.Aktif?.Simdi(); Toast("Gönderim başlatıldı.", BK.Info, 3500); },
                "kuyruktakileri hemen gönderir"),
            new("Bugünün Hareketini Yeniden Gönder", () =>
                { SenkServis.Aktif?.HrYenidenGonder(); Toast("Hr / Hi dosyası yeniden üretilip gönderilecek.", BK.Info, 3500); },
                "Hr / Hi dosyası"),
            new("Başka Merkeze Bağlan", SubeBaglan, $"şube {cfg.SubeKodu} · {cfg.MerkezAdres}"),
            new("Bağlantıyı Kaldır", () => { SenkServis.Kapat(cfg); Toast("Şube bağlantısı kaldırıldı. Satışlar artık merkeze gönderilmez.", BK.Warning, 5000); },
                "satışlar merkeze gitmez") { Confirm = true, Ton = "kirmizi" },
        };
        string? son = srv?.SonDosya;
        // Inserted at index 2, between the pending count and "Şimdi Gönder".
        if (!string.IsNullOrEmpty(son)) liste.Insert(2, new("Merkezden Son Dosya", SubeBaglantisi, son) { KeepOpen = true });
        ShowSheet(new ChoiceSheet("Şube Bağlantısı (POS Online)", new List<(string, List<Choice>)> { ("Kasa " + Kasa + " · şube " + cfg.SubeKodu, liste) },
            230, 78, false));
    }

    void SubeBaglan()
    {
        ShowSheet(new FormSheet("Şube Bağlantısı", new List<Fld>
        {
            new() { Key = "bilgi", Label = "Nasıl Bağlanır", Type = FT.Info,
                Value = "Merkez bilgisayarında POS Online izleme ekranındaki (ya da BAGLANTI_KODU.txt) kodu yapıştırın." },
            new() { Key = "kod", Label = "Bağlantı kodu (PMO1. ile başlar)", Value = "" },
            new() { Key = "sube", Label = "Şube Kodu", Value = string.IsNullOrEmpty(cfg.SubeKodu) ? "" : cfg.SubeKodu, Hint = "ör. MERKEZ, SUBE01" },
        }, v => { var hata = SenkServis.Kaydol(cfg, () => A, v["kod"], v["sube"]);
            // Kaydol returns an error text or null. A non-null value is handed back to the form;
            // null means success.
            if (hata != null) return hata;
            // The toast reads cfg.SubeKodu after Kaydol has run.
            Toast($"Merkeze bağlandı · şube {cfg.SubeKodu}. Satışlar bundan sonra merkeze gönderilir.", BK.Success, 6000); return null; }, "Bağlan", true));
    }
}
