/*
 * Handles tables in restaurant mode for the point-of-sale view. It covers notes on the active
 * table's products, dropping an unsaved table order, the menu for an occupied table, moving and
 * merging tickets, switching between restaurant and market mode, and colours and defaults for
 * table sections. A table's ticket is taken with Repo.MasaAl under this till's device name. It is
 * handed back with Repo.MasaBirak, either with the ticket to store or with null to empty the
 * table. Menus are Choice lists shown in sheets, and many actions finish by reopening the table
 * plan through MasaEkrani. Where a new sheet must open only after the current tap has been
 * handled, the call goes through BeginInvoke. Shared state such as aktifMasa, cur, A and cfg is
 * read and reset here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace OblaLin
{
    public partial class PosView : Control
    {
        /// <summary>Masadayken seçili ürüne not yazar.</summary>
        private void UrunNotu()
        {
            // Notes are edited only while a table is active; outside a table the call does
            // nothing.
            if (!aktifMasa.HasValue)
            {
                return;
            }
            var e = SeciliUrun();
            if (e == null)
            {
                Toast("Önce ürün ekleyin; not seçili ürüne yazılır.", BK.Info, 4000);
                return;
            }
            // Splits the stored note on commas into trimmed, non-empty parts, so "az tuzlu, acılı"
            // gives two parts. This list is used only to decide which ready-made note buttons are
            // highlighted.
            var secili = (e.Not ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            var hazirlar = HazirNotlar().Select(n => new Choice("✓  " + n, () =>
            {
                // Reads e.Not again when the button is tapped instead of reusing secili, so the
                // toggle works on the note as it stands at that moment.
                var mevcut = (e.Not ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                // With the note "az tuzlu, acılı", tapping "acılı" leaves "az tuzlu". Tapping
                // "soğansız" instead gives "az tuzlu, acılı, soğansız".
                if (mevcut.Remove(n)) // zaten seçiliyse kaldır (çoklu seçim)
                {
                    // Removing the last part leaves an empty string, which is stored as null so
                    // the product carries no note.
                    e.Not = string.Join(", ", mevcut); if (e.Not.Length == 0) e.Not = null;
                }
                else
                {
                    e.Not = string.Join(", ", mevcut.Concat(new[] { n }).ToList());
                }
                // Saves and redraws the cart, then closes the sheet and rebuilds it by calling
                // UrunNotu again. This recomputes secili, so the Primary highlighting matches the
                // new note.
                SaveCur();
                RenderCart();
                CloseSheet();
                UrunNotu();
            }, null, 0) { Kind = secili.Contains(n) ? BK.Primary : BK.Secondary }).ToList();
            // Tamam has no action of its own; its subtitle previews the note, cut to the first 40
            // characters plus "…" when it is longer. The custom-note form stores the trimmed text,
            // or null when it is empty. Adding a ready-made note only extends the list through
            // Repo.HazirNotEkle and leaves this product untouched. An empty entry returns an error
            // text, while an empty return means the form was accepted.
            var aksiyon = new List<Choice>
            {
                new Choice("✓  Tamam", () => { }, string.IsNullOrEmpty(e.Not) ? "not yok" : (e.Not.Length > 40 ? e.Not.Substring(0, 40) + "…" : e.Not), 0) { Back = T.C("#15803D") },
                new Choice("✎  Özel Not Yaz", () => { CloseSheet(); ShowTextForm("Özel Not",
                    new List<Fld> { new Fld { Key = "note", Label = "Özel Not (ürüne işlenir)", Value = e.Not } },
                    v => { var n = v["note"].Trim(); e.Not = n.Length == 0 ? null : n; SaveCur(); RenderCart(); return ""; }); }, "klavyeyle yazın", 0) { Kind = BK.Secondary },
                new Choice("➕  Hazır Not Ekle", () => { CloseSheet(); ShowTextForm("Yeni Not",
                    new List<Fld> { new Fld { Key = "n", Label = "Not", Value = "" } },
                    v => { var not = v["n"].Trim(); if (not.Length == 0) return "Not boş olamaz."; Repo.HazirNotEkle(not); return ""; }); }, "listeye kalıcı olarak eklenir", 0) { Kind = BK.Secondary },
                new Choice("Notu Sil", () => { e.Not = null; SaveCur(); RenderCart(); CloseSheet(); }, "", 0) { Kind = BK.Secondary }
            };
            ShowSheet(new ChoiceSheet(e.Name + " · ürün notu", new List<(string, List<Choice>)>
            {
                ("Hazır notlar (dokununca eklenir, yeniden dokununca kalkar)", hazirlar), ("", aksiyon)
            }, 190f, 64f, false));
        }

        /// <summary>
        /// Drops the order on the active table without saving it. The call is refused while Busy(),
        /// or once the ticket has OkcOpen set or holds any payment.
        /// </summary>
        private void SiparisVazgec()
        {
            if (!aktifMasa.HasValue || Busy())
            {
                return;
            }
            if (cur != null && (cur.OkcOpen || cur.Payments.Count > 0))
            {
                Toast("Ödemesi başlamış adisyonda vazgeçilemez.", BK.Warning, 5000);
                return;
            }
            // The id and name are captured before the state below is cleared; the name is still
            // needed for the display line at the end.
            int masaId = aktifMasa.Value;
            string masa = aktifMasaAd;
            try
            {
                // When data was stored at opening, it is passed back as a Receipt to MasaBirak, so
                // the table is released with that ticket rather than the edited cart. Null is
                // passed when nothing was stored.
                var acilis = masaAcilisVeri == null ? null : J.D<Receipt>(masaAcilisVeri);
                Repo.MasaBirak(masaId, acilis);
            }
            catch (Exception ex)
            {
                // On failure no state is reset, so the table stays active with its cart.
                Toast("Vazgeçilemedi: " + ex.Message, BK.Danger, 3500); return;
            }
            // Resets the table, cart, selection and input state, saves the now-empty current sale,
            // and returns to the table plan.
            aktifMasa = null;
            masaCurVardi = false;
            aktifMasaAd = "";
            masaHesap = false;
            masaAcilisVeri = null;
            bekleyenNot = "";
            bekleyenKisi = 0;
            cur = null;
            sel = -1;
            prompt = null;
            buf = "";
            ClearPend();
            SaveCur();
            SetDisp(masa, "Değişiklikler kaydedilmedi", "");
            RenderCart();
            MasaEkrani();
        }
        /// <summary>Masa tuşu: başka bir dolu masa menüyü açar; boş ya da aktif masa açılır.</summary>
        internal void MasaTikla(Masa m, MasaSheet plan)
        {
            // Ekranda masasız bir satış varken dokunulan masa, o satışın yazılacağı masadır.
            bool baskaMasaGidecek = cur != null && cur.Entries.Count > 0 && !aktifMasa.HasValue;
            // With a cart of items and no active table, tapping an occupied table opens it instead
            // of showing the menu, so the sale is written there. Tapping the active table also
            // opens it directly.
            if (m.Dolu && !baskaMasaGidecek && aktifMasa != m.Id)
            {
                MasaMenu(m, plan);
                return;
            }
            // The plan is closed before MasaAc opens the table.
            plan.Close();
            MasaAc(m);
        }

        /// <summary>Dolu masaya dokununca: hesap al, sipariş ekle, taşı, birleştir ya da iptal et.</summary>
        internal void MasaMenu(Masa m, MasaSheet plan)
        {
            decimal toplam = 0;
            // The total falls back to 0 when the ticket is missing or Calc throws, so the menu
            // still opens.
            try { toplam = m.Adisyon?.Calc().Total ?? 0m; } catch { }
            // The first two choices close sheets with CloseSheet(true) before opening the table;
            // Hesap Al passes true to MasaAc. Printing and status leave this menu open.
            var sec = new List<Choice>
            {
                new Choice("Sipariş Ekle / Düzelt", () => { CloseSheet(true); MasaAc(m); }, "ürün ekle, çıkar, not yaz", 0) { Back = T.C("#0F9D8A") },
                new Choice("Hesap Al", () => { CloseSheet(true); MasaAc(m, true); }, T.Money(toplam) + " · ödeme ekranı", 0) { Back = T.C("#15803D") },
                new Choice("Hesap Yazdır", () => { MasaHesapGoster(m); }, "hesap dökümü (mali değeri yok)", 0) { Back = T.C("#4D7C0F") },
                new Choice("Adisyon Durumu", () => { MasaDurum(m); }, "garson, sipariş ve hesap zamanları", 0) { Back = T.C("#7C3AED") },
                new Choice("Masa Taşı", () => MasaTasiHedef(m), "adisyonu boş bir masaya al", 0) { Back = T.C("#1D4ED8") },
                new Choice("Adisyon Birleştir", () => MasaBirlestirSec(m), "başka masayla birleştir; adisyonun duracağı masayı siz seçin", 0) { Back = T.C("#BE185D") },
                new Choice("Adisyonu İptal Et", () => MasaIptal(m), "yetki ve açıklama istenir", 0) { Back = T.C("#B91C1C") },
                new Choice("Vazgeç", () => { }, "masa planına dön", 0) { Kind = BK.Secondary }
            };
            ShowSheet(new ChoiceSheet(m.Ad + "  ·  " + T.Money(toplam), new List<(string, List<Choice>)>
            {
                ("", sec)
            }, 230f, 84f, false));
        }
        /// <summary>
        /// Lists empty tables as destinations for table k's ticket, grouped by section.
        /// </summary>
        private void MasaTasiHedef(Masa k)
        {
            List<Masa> boslar;
            // The active table is excluded even when it is not flagged as occupied.
            try { boslar = Repo.Masalar().Where(x => !x.Dolu && x.Id != aktifMasa).ToList(); }
            catch (Exception ex) { Toast("Masalar okunamadı: " + ex.Message, BK.Danger, 3500); return; }
            if (boslar.Count == 0) { Toast("Taşınacak boş masa yok.", BK.Info, 3500); return; }
            var grup = BolumBolum(boslar, h => new Choice(h.Ad, () =>
            {
                try
                {
                    // A false result from MasaTasi is reported as the table being open on another
                    // device or the target having filled.
                    bool ok = Repo.MasaTasi(k.Id, h.Id);
                    if (ok)
                    {
                        // Taşınan adisyona yeni masanın kimliği ve taşıma notu yazılır.
                        var hedef = Repo.MasaAl(h.Id, MasaCihaz);
                        // The moved ticket is taken again under this till's name and released with
                        // the target's id and name and a note such as "Masa 4 → Bahçe 2". If
                        // taking fails or the ticket is null, the move stands without this stamp.
                        if (hedef.Item1 && hedef.Item2 != null)
                        {
                            hedef.Item2.MasaId = h.Id;
                            hedef.Item2.MasaAd = h.Ad;
                            hedef.Item2.MasaDegisim = DateTime.Now;
                            hedef.Item2.MasaDegisimNot = k.Ad + " → " + h.Ad;
                            Repo.MasaBirak(h.Id, hedef.Item2);
                        }
                    }
                    Toast(ok ? k.Ad + " → " + h.Ad + " taşındı." : "Taşınamadı: masa başka cihazda açık ya da hedef dolmuş.",
                        BK.Info, 5000);
                }
                catch (Exception ex) { Toast("Taşınamadı: " + ex.Message, BK.Danger, 3500); }
                // The plan reopens on the target's section whether or not the move worked.
                MasaEkrani(MasaSheet.BolumAdi(h), false);
            }, "", 0) { Kind = BK.Tile });
            ShowSheet(new ChoiceSheet(k.Ad + " hangi masaya taşınsın?", grup, 170f, 86f, false));
        }

        /// <summary>Masaları bölüm bölüm tuşlara çevirir.</summary>
        private static List<(string Baslik, List<Choice> Tuslar)> BolumBolum(IEnumerable<Masa> masalar, Func<Masa, Choice> tus)
        {
            // Groups tables by section name in order of first appearance, giving headers such as
            // "Salon · boş masalar". Because of that suffix, this helper is used only for lists of
            // empty tables.
            return masalar.GroupBy(MasaSheet.BolumAdi).Select(g => (Baslik: g.Key + " · boş masalar", Tuslar: g.Select(tus).ToList())).ToList();
        }

        private void MasaBirlestirSec(Masa k)
        {
            List<Masa> masalar;
            try { masalar = Repo.Masalar(); }
            catch (Exception ex) { Toast("Masalar okunamadı: " + ex.Message, BK.Danger, 3500); return; }
            // Candidates are occupied tables other than k and the active table.
            var hedefler = masalar.Where(x => x.Dolu && x.Id != k.Id && x.Id != aktifMasa).ToList();
            if (hedefler.Count == 0) { Toast("Birleştirilecek başka dolu masa yok.", BK.Info, 3500); return; }
            // Önce birleşilecek dolu masa seçilir; adisyonun hangi masada duracağı sonraki adımda seçilir.
            var bolumlu = hedefler.GroupBy(MasaSheet.BolumAdi).Select(g => (Baslik: g.Key, Tuslar: g.Select(h =>
                new Choice(h.Ad, () =>
                {
                    // Seçim olayı bittikten sonra hedef seçimini aç.
                    BeginInvoke(new Action(() => MasaBirlestirHedefSec(k, h)));
                }, T.Money((h.Adisyon?.Calc().Total ?? 0m)), 0) { Kind = BK.Tile }).ToList())).ToList();
            // Each tile shows the other table's total. Tapping it posts MasaBirlestirHedefSec with
            // BeginInvoke, so the next sheet opens after this tap's handling has finished.
            ShowSheet(new ChoiceSheet(k.Ad + " hangi masayla birleşsin?", bolumlu, 170f, 86f, false));
        }
        private void MasaBirlestirHedefSec(Masa a, Masa b)
        {
            List<Masa> bos;
            // Empty tables other than a and b are offered as a third place for the merged ticket.
            try { bos = Repo.Masalar().Where(x => !x.Dolu && x.Id != a.Id && x.Id != b.Id).ToList(); }
            catch (Exception ex) { Toast("Masalar okunamadı: " + ex.Message, BK.Danger, 3500); return; }
            // A missing ticket counts as 0, so 120.00 + 85.50 shows 205.50 in the title.
            decimal toplam = (a.Adisyon?.Calc().Total ?? 0m) + (b.Adisyon?.Calc().Total ?? 0m);
            // Sonuç (ya da neden birleşmediği) bildirilir ve plan hedefin bölümüyle yeniden açılır.
            var k = new MasaBirlestirKapsam { View = this, a = a, b = b, toplam = toplam };
            // Both tables of the pair are marked Selected, and each subtitle names the table that
            // will be emptied. The chosen table is passed to k.Birlestir.
            var hedef = new List<(string Baslik, List<Choice> Tuslar)>
            {
                ("Birleşen masalardan biri", new List<Choice>
                {
                    new Choice(a.Ad, () => k.Birlestir(a), b.Ad + " boşalır", 0) { Kind = BK.Tile, Selected = true },
                    new Choice(b.Ad, () => k.Birlestir(b), a.Ad + " boşalır", 0) { Kind = BK.Tile, Selected = true }
                })
            };
            // Boş masa seçmek adisyonu oraya alır ve her iki açık masayı boşaltır.
            hedef.AddRange(BolumBolum(bos, x => new Choice(x.Ad,
                () => k.Birlestir(x), "İki masa da boşalır; adisyon " + x.Ad + " masasında toplanır", 0) { Kind = BK.Tile }));
            ShowSheet(new ChoiceSheet(a.Ad + " + " + b.Ad + " (" + T.Money(toplam) + ") hangi masada dursun?", hedef, 170f, 86f, false));
        }

        /// <summary>
        /// Merges tables a and b and leaves the result on hedef. It returns an empty string on
        /// success and a message otherwise.
        /// </summary>
        internal static string MasaBirlestirHedefe(int a, int b, int hedef, string cihaz)
        {
            if (a == b) return "Masa kendisiyle birleştirilemez.";
            // When the target is one of the pair, the other table is merged into it. For example,
            // a=3, b=5, hedef=3 calls MasaBirlestir(5, 3).
            if (hedef == a || hedef == b) return MasaBirlestir(hedef == a ? b : a, hedef, cihaz);
            var masalar = Repo.Masalar();
            var h = masalar.FirstOrDefault(x => x.Id == hedef);
            if (h == null) return "Hedef masa bulunamadı.";
            // An occupied third table is refused before anything changes.
            if (h.Dolu) return h.Ad + " dolu. Birleşen adisyon iki masadan birine ya da boş bir masaya konabilir.";
            // Names are read before the merge for the final note; a table that is not found gives
            // "".
            var adA = masalar.FirstOrDefault(x => x.Id == a)?.Ad ?? "";
            var adB = masalar.FirstOrDefault(x => x.Id == b)?.Ad ?? "";
            // For a third table, a is merged into b first and b is then moved. For example, a=3,
            // b=5, hedef=9 merges 3 into 5 and moves 5 to 9.
            string sonuc = MasaBirlestir(a, b, cihaz);
            if (sonuc.Length > 0) return sonuc;
            // If the move fails the merge stays done, and the message says the ticket remains on
            // b.
            if (!Repo.MasaTasi(b, hedef))
                return "Masalar birleşti ama adisyon " + h.Ad + " masasına alınamadı (masa başka cihazda açık ya da dolmuş). Birleşen adisyon " + adB + " masasında duruyor.";
            // The ticket on the new table is stamped with a note such as "Masa 3 + Masa 5 → Masa
            // 9".
            var y = Repo.MasaAl(hedef, cihaz);
            if (y.Item1 && y.Item2 != null)
            {
                y.Item2.MasaId = hedef;
                y.Item2.MasaAd = h.Ad;
                y.Item2.MasaDegisim = DateTime.Now;
                y.Item2.MasaDegisimNot = adA + " + " + adB + " → " + h.Ad;
                Repo.MasaBirak(hedef, y.Item2);
            }
            return "";
        }
        /// <summary>Kaynak adisyonu hedef adisyonuna alıp kaynak masayı boşaltır.</summary>
        internal static string MasaBirlestir(int kaynak, int hedef, string cihaz)
        {
            if (kaynak == hedef) return "Masa kendisiyle birleştirilemez.";
            // The first item says whether the table could be taken. When it could not, a non-empty
            // third item is reported as the device holding it, and an empty one as the table not
            // being found.
            var k = Repo.MasaAl(kaynak, cihaz);
            if (!k.Item1) return "Kaynak masa şu an " + (k.Item3.Length > 0 ? k.Item3 + " üzerinde açık." : "bulunamadı.");
            var h = Repo.MasaAl(hedef, cihaz);
            // The source, already taken, is released unchanged before returning, so a failed
            // target does not leave the source held.
            if (!h.Item1) { Repo.MasaBirak(kaynak, k.Item2); return "Hedef masa şu an " + (h.Item3.Length > 0 ? h.Item3 + " üzerinde açık." : "bulunamadı."); }
            // The checks run in order: source empty, target empty (pointing to Masa Taşı instead),
            // then OkcOpen or any payment on either ticket.
            string uyari = k.Item2 == null ? "Kaynak masa boş." : h.Item2 == null ? "Hedef masa boş; birleştirme yerine «Masa Taşı» kullanın."
                : ((k.Item2.OkcOpen || k.Item2.Payments.Count > 0 || h.Item2.OkcOpen || h.Item2.Payments.Count > 0) ? "Ödemesi başlamış adisyon birleştirilemez." : "");
            // Both tables are released unchanged when any check fails.
            if (uyari.Length > 0) { Repo.MasaBirak(kaynak, k.Item2); Repo.MasaBirak(hedef, h.Item2); return uyari; }
            // Source entries are appended to the target, except those whose K is "S".
            foreach (var e in k.Item2.Entries)
            {
                if (e.K != "S")
                    h.Item2.Entries.Add(e);
            }
            // Guest counts are added, so 2 + 3 gives 5. The source's table note is joined as
            // "Pencere · Doğum günü".
            h.Item2.Kisi += k.Item2.Kisi;
            // Kaynak masanın notu hedefin notuna eklenir.
            if (k.Item2.MasaNot.Length > 0)
                h.Item2.MasaNot = h.Item2.MasaNot.Length > 0 ? h.Item2.MasaNot + " · " + k.Item2.MasaNot : k.Item2.MasaNot;
            // SiparisAdet is reset to the merged entry count; 4 target entries plus 3 copied
            // entries gives 7.
            h.Item2.SiparisAdet = h.Item2.Entries.Count;
            h.Item2.MasaDegisim = DateTime.Now;
            // The note uses the source's table name, or "Masa" when that name is empty.
            h.Item2.MasaDegisimNot = (k.Item2.MasaAd.Length > 0 ? k.Item2.MasaAd : "Masa") + " ile birleştirildi";
            // Birleşen adisyonun hesap yazdırma işareti sıfırlanır.
            h.Item2.HesapYazdirma = null;
            h.Item2.HesapYazdiran = "";
            // The target is stored with the merged ticket, then the source is released with null,
            // which leaves it empty.
            Repo.MasaBirak(hedef, h.Item2);
            Repo.MasaBirak(kaynak, null);
            return "";
        }

        /// <summary>
        /// Restaurant mode holds only when the calismaModu value is exactly "RESTORAN"; any other
        /// value counts as market mode.
        /// </summary>
        internal bool RestoranMod => A.XV("calismaModu") == "RESTORAN";

        /// <summary>Masa kayıtlarında bu kasayı gösteren cihaz adı.</summary>
        private string MasaCihaz => "KASA " + Kasa;

        /// <summary>
        /// Toggles between restaurant and market mode; an unfinished sale blocks either direction.
        /// </summary>
        private void ModDegistir()
        {
            if (cur != null && cur.Entries.Count > 0)
            {
                Toast("Önce açık satışı tamamlayın ya da iptal edin.", BK.Warning, 5000); return;
            }
            bool hedef = !RestoranMod;
            // Only the switch to restaurant mode is checked against the online licence, and only
            // when licensing is enabled and a licence state exists.
            if (hedef && CevrimiciLisans.Etkin && CevrimiciLisans.Durum.Var && !CevrimiciLisans.ModulAcik("RESTORAN"))
            {
                Toast("Lisansınızda Restoran modülü açık değil. OblaLin ile iletişime geçin.", BK.Warning, 7000); return;
            }
            try
            {
                // Leaving restaurant mode is refused while any table is occupied.
                if (!hedef && Repo.MasaDoluSayisi() > 0)
                {
                    Toast("Açık masa varken market moduna geçilemez. Önce masaların hesabını kapatın.", BK.Warning, 7000);
                    return;
                }
                // The settings dictionary is created when missing before the mode is written and
                // saved.
                A.X = A.X ?? new Dictionary<string, string>();
                A.X["calismaModu"] = hedef ? "RESTORAN" : "MARKET";
                Repo.SaveSettings(A);
                if (hedef)
                {
                    // Table defaults are prepared after saving when entering restaurant mode;
                    // MasaEkrani repeats this call each time the plan opens.
                    Repo.MasaVarsayilan();
                }
            }
            catch (Exception ex)
            {
                Toast("Mod değiştirilemedi: " + ex.Message, BK.Danger, 3500); return;
            }
            // View state is cleared only after a successful switch; a failure returns earlier with
            // nothing changed.
            aktifMasa = null;
            masaCurVardi = false;
            CloseAllSheets();
            RenderAll();
            Toast(hedef ? "Restoran modu açıldı. «Beklet» tuşu adisyonu masaya kaydeder." : "Market modu açıldı.", BK.Success, 5000);
            if (hedef)
            {
                MasaEkrani();
            }
        }

        internal int? AktifMasaId { get { return aktifMasa; } }
        internal string MasaCihazAdi { get { return MasaCihaz; } }

        /// <summary>
        /// Opens the plan on the stored section without edit mode.
        /// </summary>
        internal void MasaEkrani()
        {
            MasaEkrani(null, false);
        }

        /// <summary>
        /// Masalar penceresini açar. Önceden açık olanlar kapatılır; aynı anda yalnızca bir
        /// Masalar penceresi açık kalır.
        /// </summary>
        internal void MasaEkrani(string acBolum, bool duzen)
        {
            try
            {
                Repo.MasaVarsayilan();
                // With a cart of items and no active table, the title asks which table the sale
                // should be written to.
                bool bekleyen = cur != null && cur.Entries.Count > 0;
                // ToList takes a snapshot, so the loop is not affected if CloseSheet removes
                // entries from sheets.
                foreach (var s in sheets.OfType<MasaSheet>().ToList())
                {
                    CloseSheet(s);
                }
                // The local default section takes priority; when it is blank, the last-used
                // section is used.
                string bolum = string.IsNullOrWhiteSpace(cfg.MasaBolum) ? cfg.MasaSonBolum : cfg.MasaBolum;
                var paket = new MasaSheet(bekleyen && !aktifMasa.HasValue
                    ? "Ekrandaki satış hangi masaya yazılsın?" : "Masalar", this, bolum);
                ShowSheet(paket);
                // A given acBolum overrides that section, and duzen opens the plan in edit mode.
                if (!string.IsNullOrEmpty(acBolum)) paket.BolumSec(acBolum);
                if (duzen) paket.DuzenAc(true);
            }
            catch (Exception ex)
            {
                Toast("Masalar okunamadı: " + ex.Message, BK.Danger, 3500);
            }
        }

        /// <summary>Açık masa planını yeniler; açık plan yoksa yenisini açar.</summary>
        private void MasaPlaniYenile()
        {
            // The newest open plan is reloaded in place; if no plan is open, a new one is opened.
            var acik = sheets.OfType<MasaSheet>().LastOrDefault();
            if (acik == null)
            {
                MasaEkrani();
                return;
            }
            try { acik.Yukle(); }
            catch (Exception ex) { Toast("Masalar okunamadı: " + ex.Message, BK.Danger, 3500); }
        }

        // ---------------------------------------------------------------- masa bölümleri

        // Bölüm renkleri yerel ayar dosyasında değil, paylaşılan ayarlarda «bölüm=renk;...» biçiminde saklanır.

        private Dictionary<string, string> BolumRenkleri()
        {
            // Section names are compared ignoring case under the current culture, so "Bahçe" and
            // "bahçe" share one colour.
            var d = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            // "Bahçe=#15803D;Salon=#1D4ED8" gives two entries; empty segments are skipped.
            foreach (var par in A.XV("masaBolumRenk").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting on the last "=" and requiring i > 0 skips "=#fff" (empty name) and any
                // segment with no "=".
                int i = par.LastIndexOf('=');
                if (i > 0) d[par.Substring(0, i)] = par.Substring(i + 1);
            }
            return d;
        }

        /// <summary>Bir bölüm tuşunun özel rengi; yoksa ya da okunamazsa null.</summary>
        internal Color? MasaBolumRengi(string bolum)
        {
            // A null section is looked up as "", and a missing or empty value gives null.
            if (!BolumRenkleri().TryGetValue(bolum ?? "", out var hex) || hex.Length == 0) return null;
            // If T.C throws on the stored text, the result is null and the button simply has no
            // colour.
            try { return T.C(hex); }
            catch { return null; }
        }

        private void BolumRengiYaz(string bolum, string hex)
        {
            var d = BolumRenkleri();
            // An empty hex removes the entry, which is how "Renksiz" clears a colour.
            if (string.IsNullOrEmpty(hex)) d.Remove(bolum); else d[bolum] = hex;
            A.X = A.X ?? new Dictionary<string, string>();
            // ";" and "=" in section names are replaced by spaces before joining, so the stored
            // string splits back the same way BolumRenkleri reads it.
            A.X["masaBolumRenk"] = string.Join(";", d.Select(k => k.Key.Replace(";", " ").Replace("=", " ") + "=" + k.Value));
            Repo.SaveSettings(A);
        }

        internal void MasaBolumMenu(string bolum, bool duzen)
        {
            // Each preset colour saves and then reopens the plan on the same section and mode.
            var renkler = MasaRenkleri.Select(r => new Choice(r.Ad, () =>
            {
                BolumRengiYaz(bolum, r.Renk); MasaEkrani(bolum, duzen);
            }, "", 0) { Back = T.C(r.Renk) }).ToList();
            // "Renksiz" is marked Selected when the section has no readable colour.
            renkler.Add(new Choice("Renksiz", () => { BolumRengiYaz(bolum, ""); MasaEkrani(bolum, duzen); }, "", 0)
            { Kind = BK.Secondary, Selected = !MasaBolumRengi(bolum).HasValue });

            // vars is true when this section is the local default, compared ignoring case; tapping
            // the button toggles it.
            bool vars = string.Equals(cfg.MasaBolum, bolum, StringComparison.CurrentCultureIgnoreCase);
            int sayi = 0;
            // The table count falls back to 0 when the tables cannot be read.
            try { sayi = Repo.Masalar().Count(m => MasaSheet.BolumAdi(m) == bolum); } catch { }
            var ayar = new List<Choice>
            {
                new Choice(vars ? "Varsayılan bölüm: AÇIK" : "Varsayılan bölüm: KAPALI", () =>
                {
                    // Varsayılan bölüm yerel ayar dosyasına yazılır.
                    cfg.MasaBolum = vars ? "" : bolum;
                    // A save failure is reported, but the plan still reopens.
                    try { cfg.Save(); } catch (Exception ex) { Toast("Ayar kaydedilemedi: " + ex.Message, BK.Danger, 3500); }
                    MasaEkrani(bolum, duzen);
                }, vars ? "bu ekran bu bölümle açılıyor; kapatmak için dokunun" : "bu ekran bu bölümle açılsın", 0)
                { Kind = BK.Secondary, Selected = vars },
                new Choice("Masa sayısı: " + sayi, () => BeginInvoke(new Action(() => MasaSayisiForm(bolum, duzen))),
                    "bölümdeki masa sayısını değiştir", 0) { Kind = BK.Secondary },
                new Choice("Bölüm Adını Değiştir", () => BeginInvoke(new Action(() => BolumAdForm(bolum, duzen))), bolum, 0)
                { Kind = BK.Secondary }
            };
            ShowSheet(new ChoiceSheet(bolum + " bölümü",
                new List<(string, List<Choice>)> { ("Bölüm Tuşu Rengi", renkler), ("Ayarlar", ayar) }, 190f, 74f, false));
        }
        private void MasaSayisiForm(string bolum, bool duzen)
        {
            int mevcut = Repo.Masalar().Count(m => MasaSheet.BolumAdi(m) == bolum);
            ShowSheet(new FormSheet(bolum + " · masa sayısı", new List<Fld>
            {
                new Fld { Key = "n", Label = "Bu bölümde kaç masa olsun? (şu an " + mevcut + ")", Value = mevcut.ToString() }
            }, v =>
            {
                int n;
                // Accepts 0 to 200 after trimming, with a null value treated as empty. For
                // example, " 12 " is accepted and "250" is rejected.
                if (!int.TryParse((v["n"] ?? "").Trim(), out n) || n < 0 || n > 200) return "0 ile 200 arasında bir sayı yazın.";
                // A non-empty result from MasaSayisiAyarla, or an exception's text, is returned as
                // the form's error.
                try { string sonuc = MasaSayisiAyarla(bolum, n); if (sonuc.Length > 0) return sonuc; }
                catch (Exception ex) { return "Masa sayısı değiştirilemedi: " + ex.Message; }
                // The plan reopens through BeginInvoke after the form has been handled. A count of
                // 0 opens the plan with no section chosen.
                BeginInvoke(new Action(() => MasaEkrani(n == 0 ? null : bolum, duzen)));
                // Bölüm boşaldıysa Masalar ekranı bölüm seçilmeden açılır.
                return "";
            }, "Kaydet", true));
        }
    }
}
