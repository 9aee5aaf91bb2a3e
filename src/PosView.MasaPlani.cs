/*
 * Manages the restaurant table plan: resizing, adding and renaming sections, editing and deleting
 * tables, previewing a table's bill, and opening, syncing and releasing the table whose receipt is
 * on screen. The on-screen table lives in shared fields: aktifMasa, aktifMasaAd, cur,
 * masaCurVardi, masaAcilisVeri, bekleyenNot and bekleyenKisi. MasaAc claims a table through
 * Repo.MasaAl for this device, MasaIzle writes the changed receipt back with Repo.MasaGuncelle,
 * and MasayiBirak or MasayaKaydet hand it back with Repo.MasaBirak. Forms check their input, call
 * Repo, and on success queue the screen refresh with BeginInvoke. Most form callbacks turn
 * exceptions into returned messages.
 */
using System.Text;
using System.Text.RegularExpressions;
using InposExt;

namespace OblaLin;

public partial class PosView
{
    /// <summary>Bölümdeki masa sayısını n'ye getirir: eksikse bölümün ad düzenine göre yeni masalar ekler,
    /// fazlaysa boş ve kilitsiz masaları sondan siler. Başarıda boş metin, aksi hâlde hata metni döner.</summary>
    internal static string MasaSayisiAyarla(string bolum, int n)
    {
        // All tables are read once; the full list picks this section's tables and is also used to
        // keep new names unique across every section.
        var mevcut = Repo.Masalar();
        var bolumMasalari = (from m in mevcut where MasaSheet.BolumAdi(m) == bolum select m).ToList();
        // New tables copy the stored section value of an existing table so they group exactly like
        // it; with no tables yet, the display name "Masalar" maps to an empty stored section.
        string bolumDeger = bolumMasalari.FirstOrDefault()?.Bolum ?? (bolum == "Masalar" ? "" : bolum);
        // When n equals the current count, control falls to the shrink branch with fazla = 0,
        // which deletes nothing and returns "".
        if (n > bolumMasalari.Count)
        {
            var onEk = bolum == "Masalar" ? "Masa" : bolum;
            // Splits a name into a prefix and a trailing number: "Bahçe 12" gives "Bahçe" and
            // "12", "Masa5" gives "Masa" and "5"; names without a trailing number are ignored.
            var sayilar = (from m in bolumMasalari select Regex.Match(m.Ad, @"^(.*?)\s*(\d+)$"))
                          .Where(x => x.Success).ToList();
            int son = 0;
            if (sayilar.Count > 0)
            {
                // The most frequent prefix wins, and son becomes its highest number. Example:
                // Bahçe 1, Bahçe 2, Bahçe 7, Teras 3 gives prefix Bahçe and son 7, so new tables
                // start at Bahçe 8. On a tie, the prefix grouped first wins because the ordering
                // is stable. A digit run too large for int parses as 0.
                onEk = sayilar.GroupBy(x => x.Groups[1].Value.Trim()).OrderByDescending(g => g.Count()).First().Key;
                son = sayilar.Where(x => x.Groups[1].Value.Trim() == onEk)
                             .Max(x => int.TryParse(x.Groups[2].Value, out var k) ? k : 0);
            }
            // Used names from all sections are compared case-insensitively in the current culture;
            // newly added names go into the set so one run never repeats a name.
            var dolu = new HashSet<string>(from m in mevcut select m.Ad, StringComparer.CurrentCultureIgnoreCase);
            int eksik = n - bolumMasalari.Count;
            while (eksik > 0)
            {
                son++;
                // Trim covers an empty prefix, for example when names are bare numbers: "" + " " +
                // 8 becomes "8".
                var ad = (onEk + " " + son).Trim();
                // A taken name is skipped without reducing eksik, so the counter keeps climbing
                // until enough free names are found.
                if (dolu.Contains(ad)) continue;
                dolu.Add(ad);
                Repo.MasaEkle(ad, bolumDeger);
                eksik--;
            }
            return "";
        }
        int fazla = bolumMasalari.Count - n;
        // Only empty tables with no lock text can be removed, starting from the highest Sira and
        // then the highest Id, so the last tables in the plan go first.
        var silinebilir = (from m in bolumMasalari where !m.Dolu && m.Kilit.Length == 0 orderby m.Sira descending, m.Id descending select m).ToList();
        var hedefler = silinebilir.Take(fazla).ToList();
        // All or nothing: if too few tables can be removed, none are deleted. Example: 10 tables
        // with 3 occupied and n = 2 gives fazla 8 but only 7 removable, so the message reports 3
        // occupied and a minimum of 3.
        if (hedefler.Count < fazla)
            return "Bölümde " + (bolumMasalari.Count - silinebilir.Count) + " masa dolu ya da açık; en az " + (bolumMasalari.Count - hedefler.Count) + " masa kalabilir. Önce dolu masaların hesabını kapatın.";
        foreach (var h in hedefler) Repo.MasaSil(h.Id);
        return "";
    }

    internal void BolumEkleForm(bool duzen)
    {
        // The callback returns BolumEkle's message unchanged, and an empty string means success.
        // The new section's table screen then opens through BeginInvoke, so it runs after the
        // callback has returned.
        ShowSheet(new FormSheet("Bölüm Ekle", new List<Fld>
        {
            new() { Key = "ad", Label = "Bölüm adı (örn. Bahçe, Balkon, Teras, Üst Kat)" },
            new() { Key = "n", Label = "Bu bölümde kaç masa olsun?", Value = "6" },
        }, v =>
        {
            var ad = (v["ad"] ?? "").Trim();
            var hata = BolumEkle(ad, (v["n"] ?? "").Trim());
            if (hata.Length > 0) return hata;
            BeginInvoke(new Action(() => MasaEkrani(ad, duzen)));
            return "";
        }, "Bölümü Ekle", true));
    }

    internal static string BolumEkle(string ad, string sayi)
    {
        // Checks run in order: name length 1–40, no '=' or ';', then a table count of 1–200. The
        // first failure's text is returned.
        if (ad.Length == 0 || ad.Length > 40) return "Bölüm adı 1 ile 40 karakter arasında olmalı.";
        if (ad.Contains('=') || ad.Contains(';')) return "Bölüm adında = ve ; kullanılamaz.";
        if (!int.TryParse(sayi, out var n) || n < 1 || n > 200) return "Masa sayısı 1 ile 200 arasında olmalı (masasız bölüm olmaz).";
        try
        {
            // Sections exist only through their tables, so a duplicate is any table whose section
            // display name matches case-insensitively.
            if (Repo.Masalar().Any(m => string.Equals(MasaSheet.BolumAdi(m), ad, StringComparison.CurrentCultureIgnoreCase)))
                return "«" + ad + "» adında bir bölüm zaten var. Masa sayısını değiştirmek için bölüm tuşuna sağ tıklayın.";
            // The new section has no tables yet, so MasaSayisiAyarla takes its grow branch with
            // the section name as prefix; "Teras" with 3 creates Teras 1, Teras 2 and Teras 3,
            // skipping any name already used.
            return MasaSayisiAyarla(ad, n);
        }
        catch (Exception ex) { return "Bölüm eklenemedi: " + ex.Message; }
    }

    private void BolumAdForm(string bolum, bool duzen)
    {
        ShowSheet(new FormSheet(bolum + " · bölüm adı", new List<Fld>
        {
            new() { Key = "ad", Label = "Bölümün Yeni Adı", Value = bolum == "Masalar" ? "" : bolum },
        }, v =>
        {
            var yeni = (v["ad"] ?? "").Trim();
            if (yeni.Length == 0 || yeni.Length > 40) return "Bölüm adı 1 ile 40 karakter arasında olmalı.";
            if (yeni.Contains('=') || yeni.Contains(';')) return "Bölüm adında = ve ; kullanılamaz.";
            try
            {
                // A change that differs only in letter case from the current name skips the
                // duplicate check, so that rename is allowed.
                if (!string.Equals(yeni, bolum, StringComparison.CurrentCultureIgnoreCase)
                    && Repo.Masalar().Any(m => string.Equals(MasaSheet.BolumAdi(m), yeni, StringComparison.CurrentCultureIgnoreCase)))
                    return "Bu adda bir bölüm zaten var.";
                // "Masalar" is the display name for tables stored with an empty section, so the
                // rename is applied to the empty value.
                Repo.BolumAdDegistir(bolum == "Masalar" ? "" : bolum, yeni);
                // bölüm tuşunun rengi de ad ile birlikte taşınıyor
                var renkler = BolumRenkleri();
                // The button color is keyed by section name: the old key is cleared and the color
                // rewritten under the new name, and only when a color was set.
                var eski = renkler.TryGetValue(bolum, out var r) ? r : "";
                if (eski.Length > 0) { BolumRengiYaz(bolum, ""); BolumRengiYaz(yeni, eski); }
                // cihazın seçili bölümü eski addaysa yeni ada taşınır
                if (string.Equals(cfg.MasaBolum, bolum, StringComparison.CurrentCultureIgnoreCase))
                {
                    cfg.MasaBolum = yeni;
                    cfg.Save();
                }
            }
            catch (Exception ex) { return "Bölüm adı değiştirilemedi: " + ex.Message; }
            BeginInvoke(new Action(() => MasaEkrani(yeni, duzen)));
            return "";
        }, "Kaydet", true));
    }

    internal void MasaDuzenMenu(Masa m)
    {
        // One choice per entry in MasaRenkleri, each painted in its own color, with the table's
        // current color marked as selected; picking one saves it and redraws the plan.
        var renkSatiri = (from r in MasaRenkleri
                          select new Choice(r.Ad, () =>
                          {
                              Repo.MasaRenk(m.Id, r.Renk);
                              MasaPlaniYenile();
                          }, "", 0) { Back = T.C(r.Renk), Selected = m.Renk == r.Renk }).ToList();
        // "Renksiz" stores an empty color, and it shows as selected when the table has no color,
        // whether null or empty.
        renkSatiri.Add(new("Renksiz", () => { Repo.MasaRenk(m.Id, ""); MasaPlaniYenile(); }, "", 0)
        { Kind = BK.Secondary, Selected = string.IsNullOrEmpty(m.Renk) });
        var eylemler = new List<Choice>
        {
            new("Adını ya da Bölümünü Değiştir", () => BeginInvoke(new Action(() => MasaAdForm(m))), m.Ad + "  ·  " + MasaSheet.BolumAdi(m), 0) { Kind = BK.Secondary },
        };
        // Delete is offered only for a table that is not occupied. Repo.MasaSil's bool result
        // picks the message, and Confirm asks for the double tap named in the hint.
        if (!m.Dolu) eylemler.Add(new("Masayı Sil", () =>
        {
            Toast(Repo.MasaSil(m.Id) ? m.Ad + " silindi." : m.Ad + " silinemedi (dolu olabilir).", BK.Info);
            MasaPlaniYenile();
        }, "iki kez dokunun", 0) { Kind = BK.Secondary, Confirm = true });
        ShowSheet(new ChoiceSheet(m.Ad, new List<(string, List<Choice>)>
        { ("Renk", renkSatiri), ("", eylemler) }, 150, 70, false));
    }

    private void MasaAdForm(Masa m)
    {
        ShowSheet(new FormSheet(m.Ad, new List<Fld>
        {
            new() { Key = "ad", Label = "Masa Adı", Value = m.Ad },
            new() { Key = "bolum", Label = "Bölüm (örn. Salon, İç Mekân, Balkon, Bahçe)", Value = m.Bolum },
        }, v =>
        {
            var ad = (v["ad"] ?? "").Trim();
            var bolum = (v["bolum"] ?? "").Trim();
            if (ad.Length == 0) return "Masa adı boş olamaz.";
            if (ad.Length > 40 || bolum.Length > 40) return "Ad ve bölüm en çok 40 karakter olabilir.";
            try
            {
                // Table names must be unique across all sections, ignoring case and the table
                // itself; the section is free text and may be left empty.
                if (Repo.Masalar().Any(x => x.Id != m.Id && string.Equals(x.Ad, ad, StringComparison.CurrentCultureIgnoreCase)))
                    return "Bu adda bir masa zaten var.";
                Repo.MasaAdDegistir(m.Id, ad, bolum);
            }
            catch (Exception ex) { return "Kaydedilemedi: " + ex.Message; }
            BeginInvoke(new Action(MasaPlaniYenile));
            return "";
        }, "Kaydet", true));
    }

    /// <summary>Masanın hesap dökümünü gösterir (masayı kapatmaz). Masa başka cihazda açıksa uyarır.</summary>
    internal void MasaHesapGoster(Masa m)
    {
        Receipt? rc;
        // The on-screen table's receipt is taken from cur directly; any other table must first be
        // claimed for this device, which fails and names the owner when another device holds it.
        bool ekranda = aktifMasa == m.Id && cur != null;
        if (ekranda) rc = cur;
        else
        {
            var (ok, ara, owner) = Repo.MasaAl(m.Id, MasaCihaz);
            if (!ok) { Toast(m.Ad + " şu an " + owner + " üzerinde açık; hesap oradan yazdırılabilir.", BK.Warning, 6000); return; }
            rc = ara;
            // A claimed table with no receipt is released right away with null, and nothing is
            // shown.
            if (rc == null) { Repo.MasaBirak(m.Id, null); Toast(m.Ad + " boş.", BK.Info); return; }
        }
        // Records who requested the bill and when. The on-screen receipt is saved locally; a
        // claimed one is written back and released in the same MasaBirak call. MasaIzle clears
        // these marks when new items are added.
        rc!.HesapYazdiran = user?.Name ?? "";
        rc.HesapYazdirma = DateTime.Now;
        if (ekranda) SaveCur(); else Repo.MasaBirak(m.Id, rc);
        // adisyon dizaynı varsa dizaynla yazdırma eylemi de sunulur
        List<(string, Action)>? eylem = null;
        // The designed print action is offered only when an "adisyon" design exists; otherwise the
        // sheet shows the plain text alone.
        if (FrBelge.Var("adisyon"))
            eylem = new List<(string, Action)> { ("🖨  Dizaynla Yazdır", () =>
            {
                // Builds a Doc from the receipt with the current time and user. A non-null return
                // from FrBelge.Yazdir is treated as an error text and shown in a result card.
                var d = new Doc { No = 0, Kasa = Kasa, Ts = DateTime.Now, Cashier = user?.Name ?? "", Rc = rc!, Total = rc!.Calc().Total };
                var hata1 = FrBelge.Yazdir("adisyon", FrBelge.Veri(d, A, m.Ad), A.XV("prnFis"));
                if (hata1 != null) SonucKart(false, "Adisyon yazdırılamadı", hata1);
                else Toast("Adisyon yazıcıya gönderildi.", BK.Success, 3500);
            }) };
        ShowSheet(new TextSheet(m.Ad + " hesabı", MasaHesapMetni(m.Ad, rc!), eylem));
    }

    private static string MasaHesapMetni(string masa, Receipt rc)
    {
        // Centers by left-padding to the fixed width Fmt.W; text that is already W or longer is
        // returned unchanged.
        string Orta(string t) => t.Length < Fmt.W ? new string(' ', (Fmt.W - t.Length) / 2) + t : t;
        var b = new StringBuilder();
        b.AppendLine(Orta("HESAP DÖKÜMÜ")).AppendLine(Orta(masa));
        b.AppendLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm") + (rc.SiparisGarson.Length > 0 ? "   Garson: " + rc.SiparisGarson : ""));
        if (rc.Kisi > 0) b.AppendLine("Kişi sayısı: " + rc.Kisi);
        if (rc.MasaNot.Length > 0) b.AppendLine("Not: " + rc.MasaNot);
        b.AppendLine(Fmt.Line);
        foreach (var e in rc.Live)
        {
            // Item names are cut to 26 characters and padded so each amount ends at column W.
            var ad = e.Name.Length > 26 ? e.Name[..26] : e.Name;
            var tot = T.Num(e.LineTotal);
            b.AppendLine(ad.PadRight(Fmt.W - tot.Length) + tot);
            // The quantity × unit price line is printed only when the quantity is not 1; unit "KG"
            // gets "kg", every other unit "ad".
            if (e.Qty != 1) b.AppendLine("  " + Fmt.Q(e.Qty, e.Unit) + (e.Unit == "KG" ? " kg" : " ad") + " × " + T.Num(e.Price));
            var por = PorsiyonAd(e); if (por is { Length: > 0 }) b.AppendLine("  " + por);
            // Line notes are cut to 33 characters.
            if (!string.IsNullOrEmpty(e.Not)) b.AppendLine("  Not: " + (e.Not.Length > 33 ? e.Not[..33] : e.Not));
        }
        b.AppendLine(Fmt.Line);
        var c = rc.Calc(); var tot2 = T.Num(c.Total);
        // Subtotal and discount lines appear only when Calc's Items and Total differ; the discount
        // is printed as Total − Items, so Items 500 and Total 450 print −50.
        if (c.Items != c.Total)
        {
            var ara = T.Num(c.Items); b.AppendLine("Ara toplam".PadRight(Fmt.W - ara.Length) + ara);
            var ind = T.Num(c.Total - c.Items); b.AppendLine("İndirim".PadRight(Fmt.W - ind.Length) + ind);
        }
        b.AppendLine("TOPLAM".PadRight(Fmt.W - tot2.Length) + tot2);
        b.AppendLine().AppendLine(Orta("Mali değeri yoktur.")).AppendLine(Orta("Fişinizi ödeme sırasında alınız."));
        return b.ToString();
    }

    /// <summary>
    /// Under a minute gives "yeni", under an hour whole minutes, otherwise hours and leftover
    /// minutes: 95 minutes gives "1 sa 35 dk". A negative span also gives "yeni".
    /// </summary>
    private static string SureYaz(TimeSpan t) => t.TotalMinutes < 1 ? "yeni" : t.TotalHours < 1 ? ((int)t.TotalMinutes) + " dk" : ((int)t.TotalHours) + " sa " + t.Minutes + " dk";

    /// <summary>Masa: adisyonu veri tabanından alır, ekranda açar. Başka cihazda açıksa uyarır. Dolu masanın
    /// adisyonunun üstüne sessizce kayıt YOK: önce ekrandaki satışı boş bir masaya yaz ya da bitir, sonra aç.</summary>
    internal void MasaAc(Masa m)
    {
        if (Busy()) return;
        // Reopening the table already on screen does nothing.
        if (aktifMasa == m.Id) return;
        bool ekrandaKalem = cur != null && cur.Entries.Count > 0;
        // Items rung up with no table open are never written over an occupied table; an empty
        // table instead takes those items over, as handled further down.
        if (ekrandaKalem && aktifMasa == null && m.Dolu)
        {
            Toast(m.Ad + " dolu. Ekrandaki satışı boş bir masaya yazın ya da önce tamamlayın.", BK.Warning, 6000);
            return;
        }
        try
        {
            // The previous table's name, total and fill state are kept so the display can be
            // restored if the new table can't be claimed.
            var oncekiAd = aktifMasaAd; var oncekiToplam = cur?.Calc().Total ?? 0m; bool birakildi = aktifMasa != null, oncekiDolu = ekrandaKalem;
            if (aktifMasa != null) { MasayiBirak(); ekrandaKalem = false; }   // yazılmamış adisyon AÇIK bırakılmaz
            var (ok, ara, owner) = Repo.MasaAl(m.Id, MasaCihaz);
            // An empty owner means the table was not found; otherwise another device holds it. Any
            // table released above is still shown as saved or left empty.
            if (!ok)
            {
                Toast((owner.Length > 0 ? m.Ad + " şu an " + owner + " üzerinde açık." : m.Ad + " bulunamadı."), BK.Warning, 6000);
                if (birakildi)
                {
                    SaveCur();
                    SetDisp(oncekiAd, oncekiDolu ? "Adisyon kaydedildi" : "Masa boş bırakıldı", oncekiDolu ? T.Num(oncekiToplam) : "");
                    RenderCart();
                }
                return;
            }
            // Pending note and guest count belong to the table being left, so they are reset here.
            aktifMasa = m.Id; aktifMasaAd = m.Ad; masaHesap = false; bekleyenNot = ""; bekleyenKisi = 0;
            // sabit bölüm seçili değilse son açılan masanın bölümü hatırlanır
            var acBolum = MasaSheet.BolumAdi(m);
            // The last opened section is remembered only when no fixed section is set, and a
            // failure to save that setting is ignored.
            if (string.IsNullOrWhiteSpace(cfg.MasaBolum) && !string.Equals(cfg.MasaSonBolum, acBolum, StringComparison.CurrentCultureIgnoreCase))
            { cfg.MasaSonBolum = acBolum; try { cfg.Save(); } catch { } }
            // çıkınca eski hâle dönsün diye açılıştaki hâl saklanır
            masaAcilisVeri = ara != null ? J.S(ara) : (ekrandaKalem && cur != null ? J.S(cur) : null);
            // Carried-over items stay in cur and mark the table as holding a receipt; otherwise
            // cur is replaced by the stored receipt, which may be null, and done is cleared.
            if (ekrandaKalem && ara == null) masaCurVardi = true;     // boş masaya yazılan hazır adisyon ATLANMAZ
            else { cur = ara; masaCurVardi = ara != null; done = null; }
            if (cur != null) { cur.MasaId = m.Id; cur.MasaAd = m.Ad; }
            // The selection points at the last entry, or is -1 when there is no receipt.
            sel = cur == null ? -1 : cur.Entries.Count - 1;
        }
        catch (Exception ex) { Toast("Masa açılamadı: " + ex.Message, BK.Danger); return; }
        SaveCur();
        SetDisp(m.Ad, cur != null ? cur.Live.Count() + " kalem" : "Boş masa · ürün ekleyin", cur == null ? "" : T.Num(cur.Calc().Total));
        RenderCart();
    }

    /// <summary>Ekrandaki masayı veri tabanına bırakır (kasada başka iş açar, masaya dönülür).</summary>
    private void MasayiBirak()
    {
        if (aktifMasa == null) return;
        var id = aktifMasa.Value;
        // A receipt with no entries is released as null, so the table is stored as empty.
        var adisyon = cur != null && cur.Entries.Count > 0 ? cur : null;
        if (adisyon != null) { adisyon.MasaId = id; adisyon.MasaAd = aktifMasaAd; }
        Repo.MasaBirak(id, adisyon);
        // Every per-table field is reset, and cur is cleared; callers that need the old name or
        // total must read them before this call.
        aktifMasa = null; masaCurVardi = false; aktifMasaAd = ""; masaHesap = false; masaAcilisVeri = null; bekleyenNot = ""; bekleyenKisi = 0;
        cur = null; sel = -1;
    }

    private void MasayaKaydet() => MasayaKaydet(false);

    /// <summary>Ekrandaki adisyonu masaya kaydedip masayı bırakır; istenirse ya da ayar açıksa masa planına döner.</summary>
    private void MasayaKaydet(bool planiAc)
    {
        if (Busy()) return;
        // With no table open, this only shows the table plan.
        if (aktifMasa == null) { MasaEkrani(); return; }
        // Name, total and fill state are captured first because MasayiBirak clears cur and the
        // table fields.
        var ad = aktifMasaAd; var tot = cur?.Calc().Total ?? 0m; var doluydu = cur != null && cur.Entries.Count > 0;
        try { MasayiBirak(); }
        catch (Exception ex) { Toast("Adisyon masaya kaydedilemedi: " + ex.Message, BK.Danger); return; }
        SaveCur();
        SetDisp(ad, doluydu ? "Adisyon kaydedildi" : "Masa boş bırakıldı", doluydu ? T.Num(tot) : "");
        RenderCart();
        // The plan opens when asked or when the "masaOnce" option is set; otherwise a toast
        // confirms the save.
        if (planiAc || A.O("masaOnce")) { MasaEkrani(); return; }
        Toast(doluydu ? ad + " adisyonu kaydedildi." : ad + " boş bırakıldı.", BK.Success, 3000);
    }

    /// <summary>Ekrandaki masanın adisyonunu veri tabanında günceller; adisyon ekrandan kalktıysa masayı
    /// boş bırakır ve ayar açıksa masa planına dönülür.</summary>
    private void MasaIzle()
    {
        if (aktifMasa == null) return;
        var id = aktifMasa.Value;
        try
        {
            if (cur != null)
            {
                // Records that this table has held a receipt, so a later null cur is read as the
                // receipt having been removed.
                masaCurVardi = true;
                if (cur.MasaId != id) { cur.MasaId = id; cur.MasaAd = aktifMasaAd; }
                // A pending note or guest count is applied to the receipt once and then cleared.
                if (bekleyenNot.Length > 0) { cur.MasaNot = bekleyenNot; bekleyenNot = ""; }
                if (bekleyenKisi > 0) { cur.Kisi = bekleyenKisi; bekleyenKisi = 0; }
                // yeni kalem eklendiyse sipariş damgaları güncellenir
                if (cur.Entries.Count > cur.SiparisAdet)
                {
                    var sim = DateTime.Now; var gar = user?.Name ?? "";
                    cur.IlkSiparis ??= sim;
                    if (cur.SiparisGarson.Length == 0) cur.SiparisGarson = gar;
                    cur.SonSiparis = sim; cur.SonSiparisGarson = gar;
                    // yeni siparişle birlikte önceki «hesap yazdırıldı» imi silinir
                    cur.HesapYazdirma = null; cur.HesapYazdiran = "";
                }
                cur.SiparisAdet = cur.Entries.Count;
                Repo.MasaGuncelle(id, cur, MasaCihaz);
            }
            else if (masaCurVardi)
            {
                // adisyon ekrandan kalktı: masa boş bırakılır
                aktifMasa = null; masaCurVardi = false; aktifMasaAd = "";
                masaHesap = false; masaAcilisVeri = null;
                Repo.MasaBirak(id, null);
            }
        }
        catch (Exception ex) { Log.Write("RESTORAN: masa güncellenemedi: " + ex.Message); return; }
        // The plan is opened after a table closes only in restaurant mode with "masaOnce" set and
        // outside test mode.
        if (cur == null && aktifMasa == null && RestoranMod && A.O("masaOnce") && !TestMode)
            MasaPlaninaDon();
    }

    /// <summary>Masa kapatılınca masa planına döner. Para üstü kartı, açık bir sayfa ya da süren bir iş varken
    /// bir süre bekler; beklemeden sonra açık sayfa yoksa planı açar.</summary>
    private void MasaPlaninaDon()
    {
        // Any earlier return timer is stopped and disposed so only one runs at a time.
        masaDonus?.Stop(); masaDonus?.Dispose();
        int deneme = 0;
        masaDonus = new System.Windows.Forms.Timer { Interval = 1500 };
        masaDonus.Tick += (_, _) =>
        {
            deneme++;
            // The timer stops without opening anything once a sale or table is open again,
            // restaurant mode is off, or no user is signed in.
            if (cur != null || aktifMasa != null || !RestoranMod || user == null) { masaDonus.Stop(); return; }
            // The timer ticks every 1.5 s and waits while the change card, a sheet or a busy task
            // is showing, for at most 20 ticks (about 30 s). After that the plan opens only if no
            // sheet is on top.
            if ((paraKart.Visible || TopSheet != null || Busy()) && deneme < 20) return;
            masaDonus.Stop();
            if (TopSheet == null) MasaEkrani();
        };
        masaDonus.Start();
    }

    internal void MasaEkleForm(string? bolum = null)
    {
        // With no section given, or the display name "Masalar", the form suggests "Salon".
        var varsayilanBolum = string.IsNullOrWhiteSpace(bolum) || bolum == "Masalar" ? "Salon" : bolum!;
        ShowSheet(new FormSheet("Masa Ekle", new List<Fld>
        {
            new() { Key = "ad", Label = "Masa adı (örn. Masa 13, Bahçe 2)" },
            new() { Key = "bolum", Label = "Bölüm (örn. Salon, Bahçe, Teras)", Value = varsayilanBolum },
        }, v =>
        {
            var ad = (v["ad"] ?? "").Trim();
            var bolum = (v["bolum"] ?? "").Trim();
            if (ad.Length == 0) return "Masa adı boş olamaz.";
            if (ad.Length > 40 || bolum.Length > 40) return "Ad ve bölüm en çok 40 karakter olabilir.";
            try
            {
                // Table names must be unique across all sections, ignoring case.
                if (Repo.Masalar().Any(x => string.Equals(x.Ad, ad, StringComparison.CurrentCultureIgnoreCase)))
                    return "Bu adda bir masa zaten var.";
                Repo.MasaEkle(ad, bolum);
            }
            catch (Exception ex) { return "Masa eklenemedi: " + ex.Message; }
            BeginInvoke(new Action(MasaPlaniYenile));
            return "";
        }, "Kaydet", true));
    }

    /// <summary>Sadece boş ve kilitsiz masaları silmek için seçim; dolu masalar listelenmez.</summary>
    private void MasaSilSec()
    {
        List<Masa> bostakiler;
        // Only empty tables without lock text are listed, so occupied or locked tables can't be
        // chosen here.
        try { bostakiler = Repo.Masalar().Where(m => !m.Dolu && m.Kilit.Length == 0).ToList(); }
        catch (Exception ex) { Toast("Masalar okunamadı: " + ex.Message, BK.Danger); return; }
        if (bostakiler.Count == 0) { Toast("Silinebilecek boş masa yok.", BK.Info); return; }
        var secenekler = (from m in bostakiler
                          select new Choice(m.Ad, () => { try { Toast(Repo.MasaSil(m.Id) ? m.Ad + " silindi." : m.Ad + " silinemedi (dolu olabilir).", BK.Info); } catch (Exception ex) { Toast("Silinemedi: " + ex.Message, BK.Danger); } MasaEkrani(); }, string.IsNullOrWhiteSpace(m.Bolum) ? "" : m.Bolum, 0) { Kind = BK.Tile, Confirm = true }).ToList();
        ShowSheet(new ChoiceSheet("Silinecek Masayı Seçin (iki kez dokunun)", new List<(string, List<Choice>)> { ("Boş Masalar", secenekler) }, 170, 86, false));
    }

    /// <summary>Dolu masanın siparişini boş masaya aktarmak için önce taşınacak masayı seçtirir.</summary>
    internal void MasaTasiSec()
    {
        List<Masa> tum;
        try { tum = Repo.Masalar(); }
        catch (Exception ex) { Toast("Masalar okunamadı: " + ex.Message, BK.Danger); return; }
        // The table now on screen is left out of both lists.
        var dolular = tum.Where(m => m.Dolu && m.Id != aktifMasa).ToList();
        var bostakiler = tum.Where(m => !m.Dolu && m.Id != aktifMasa).ToList();
        if (dolular.Count == 0) { Toast("Taşınacak dolu masa yok." + (aktifMasa != null ? " Ekrandaki masayı önce kaydedin." : ""), BK.Info, 5000); return; }
        if (bostakiler.Count == 0) { Toast("Taşınacak boş masa yok.", BK.Info); return; }
        // Each occupied table is shown with its total, and choosing one defers the pick of a
        // destination table to MasaTasiHedef through BeginInvoke.
        var kaynaklar = (from m in dolular
                         select new Choice(m.Ad, () => BeginInvoke(new Action(() => MasaTasiHedef(m))), T.Money(m.Adisyon.Calc().Total), 0) { Kind = BK.Tile, Selected = true }).ToList();
        ShowSheet(new ChoiceSheet("Hangi masa taşınacak?", new List<(string, List<Choice>)> { ("Dolu Masalar", kaynaklar) }, 170, 86, false));
    }
}
