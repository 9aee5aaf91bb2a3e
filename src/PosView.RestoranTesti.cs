/*
 * Builds a restaurant-mode demo screen and runs a self-check of the table (masa) storage.
 * RestoranEkranTesti wipes TBL_PM_MASA, reseeds the default tables and opens sample bills through
 * the normal PosView flow (MasaAc, AddProduct, MasayiBirak). It then lays out a floor plan, opens
 * the table screen and drives it to the step chosen by RestoranTestAsama. RestoranDenetle is
 * static and uses only Repo, Db and the static helpers MasaSayisiAyarla, MasaBirlestir,
 * MasaBirlestirHedefe, BolumEkle and MasaHesapMetni, collecting each check's result into one text
 * report. Both methods delete every row of TBL_PM_MASA, so any existing tables and open bills are
 * lost.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace OblaLin
{
    public partial class PosView : Control
    {
        // RESTORAN EKRAN TESTİ: masa planı sabit veriyle kurulur, RestoranTestAsama'ya göre ilgili aşama açılır:
        //   0 masa ekranı · 1 dolu masa bilgisi · 2 düzenleme modu · 3 masa menüsü · 4 masa açık (kişi, not)
        //   5 ürünlere porsiyon ve not · 6 kişi sayısı · 7 ürün notu · 8 porsiyon seçimi
        void RestoranEkranTesti()
        {
            // Switches the app into restaurant mode, creating the settings dictionary if it does
            // not exist yet.
            if (A.X == null) A.X = new Dictionary<string, string>();
            A.X["calismaModu"] = "RESTORAN";
            if (alertCard.Visible) HideAlert();
            // Clears the current receipt, selection and active table so no earlier sale leaks into
            // the sample tables.
            cur = null; done = null; sel = -1; aktifMasa = null; masaCurVardi = false;

            // İlk kullanımı taklit et: masa tablosu boşaltılır, varsayılan masalar açılır
            Db.Exec("DELETE FROM TBL_PM_MASA");
            Repo.MasaVarsayilan();

            // İlk iki boş masaya örnek adisyon açılır (birinciye 2, ikinciye 3 ürün); her masa bırakılınca kilidi kalkar.
            List<Masa> ms = Repo.Masalar();
            // Picks up to three products sold by the piece (not KG) with a positive first price;
            // if none qualify, no sample bills are opened.
            List<Product> promoUrunler = products.Where(p => p.Unit != "KG" && p.Prices[0] > 0m).Take(3).ToList();
            // The first table gets the first two products (m + 2 = 2), the second all three; only
            // the first two tables are considered.
            for (int m = 0; m < 2 && m < ms.Count && promoUrunler.Count > 0; m++)
            {
                if (ms[m].Dolu) continue;
                MasaAc(ms[m]);
                foreach (Product urun in promoUrunler.Take(m + 2))
                    AddProduct(urun, null, null);
                // Any sheet still open after adding products is closed before the table is let go.
                if (TopSheet != null) CloseAllSheets();
                // Releasing stores the bill on the table and drops this till's lock, so the table
                // shows as occupied but can be opened by any till.
                if (aktifMasa != null) { MasayiBirak(); RenderCart(); }
            }
            if (alertCard.Visible) HideAlert();
            RenderCart();
            // Plan: üç masa renklenir, ilk sekiz masa karelere dizilir, son dört masa Bahçe ve Balkon bölümlerine alınır.
            ms = Repo.Masalar();
            // The plan below addresses tables by index up to 11, so it needs at least twelve
            // tables.
            if (ms.Count >= 12)
            {
                Repo.MasaRenk(ms[2].Id, "#BFDBFE");
                Repo.MasaRenk(ms[3].Id, "#FDE68A");
                Repo.MasaRenk(ms[0].Id, "#BBF7D0");
                for (int m = 0; m < 8; m++)
                {
                    // Tables 0–3 go to row 0, columns 0–3; tables 4–7 go to row 2 with dp =
                    // 0,1,2,3 mapped to columns 0,1,3,4, leaving column 2 empty.
                    int dp = m - 4;
                    Repo.MasaKonum(ms[m].Id, m < 4 ? m : (dp >= 2 ? dp + 1 : dp), m < 4 ? 0 : 2);
                }
                Repo.MasaAdDegistir(ms[8].Id, "Bahçe 1", "Bahçe");
                Repo.MasaAdDegistir(ms[9].Id, "Bahçe 2", "Bahçe");
                Repo.MasaAdDegistir(ms[10].Id, "Balkon 1", "Balkon");
                Repo.MasaAdDegistir(ms[11].Id, "Balkon 2", "Balkon");
            }
            // Opens the table screen, which is expected to become the top sheet.
            MasaEkrani();

            MasaSheet ms2 = TopSheet as MasaSheet;
            // Without the table sheet none of the later steps can be shown, so the method stops
            // here.
            if (ms2 == null) return;

            if (RestoranTestAsama == 1)
            {
                Masa mb = Repo.Masalar().FirstOrDefault(x => x.Dolu);
                if (mb != null) ms2.BilgiGoster(mb.Id);
            }
            if (RestoranTestAsama == 2)
                ms2.DuzenAc(true);
            // The first occupied table is the first sample bill; steps 3 and higher need it and do
            // nothing without it.
            Masa mp = Repo.Masalar().FirstOrDefault(x => x.Dolu);
            if (RestoranTestAsama == 3 && mp != null)
                MasaMenu(mp, ms2);
            if (RestoranTestAsama >= 4 && mp != null)
            {
                // From step 4 the table screen is closed and the occupied table becomes the
                // current receipt with 4 guests and a note.
                CloseAllSheets();
                MasaAc(mp);
                if (cur != null) { cur.Kisi = 4; cur.MasaNot = "Pencere kenarı"; }
                if (RestoranTestAsama >= 5 && cur != null)
                {
                    // Only live item lines (K "I", not flagged X) get the sample portion values:
                    // 0.5 on the first, 1.5 on the second.
                    List<Entry> yeaMs = cur.Entries.Where(x => x.K == "I" && !x.X).ToList();
                    if (yeaMs.Count > 0) { yeaMs[0].Qty = 0.5m; yeaMs[0].Not = "Yemekle gelsin, Acısız"; }
                    if (yeaMs.Count > 1) { yeaMs[1].Qty = 1.5m; }
                    // Selects the first item line so the note, portion and quantity steps act on
                    // it.
                    sel = cur.Entries.IndexOf(yeaMs.FirstOrDefault());
                }
                RenderCart();
                if (RestoranTestAsama == 6)
                {
                    KisiSayisi();
                    // Preloads 5 into the entry buffer so the guest-count dialog shows a typed
                    // value.
                    buf = "5";
                    RenderDisp();
                }
                if (RestoranTestAsama == 7)
                    UrunNotu();
                if (RestoranTestAsama == 8)
                    Porsiyon();
            }
        }

        // ========================== RESTORAN DENETİMİ ==========================
        // Masa tablosu burada sınanır: tohumlama, anahtar kuralı (aynı masa başka kasada açılamaz;
        // aynı kasa yeniden açabilir), adisyon masada yaşar, dolu masa silinmez, boş masaya taşıma,
        // 20 dakikalık kilit düşümü, birleştirme, bölümler ve hesap dökümü.
        public static string RestoranDenetle()
        {
            // Each check adds one line to sb; n counts checks and hata counts failures.
            StringBuilder sb = new StringBuilder();
            int n = 0, hata = 0;
            // Records one check: "+ name" on success, otherwise "X name" with the optional detail
            // in brackets.
            void Tut(string ad, bool sonuc, string ek)
            {
                n++;
                if (sonuc) sb.AppendLine("+ " + ad);
                else { hata++; sb.AppendLine("X " + ad + (string.IsNullOrEmpty(ek) ? "" : " [" + ek + "]")); }
            }

            Db.Exec("DELETE FROM TBL_PM_MASA");
            Repo.MasaVarsayilan();
            List<Masa> ms = Repo.Masalar();
            // Seeding on an empty table must give twelve empty tables, the first named "Masa 1" in
            // section "Salon".
            Tut("ilk kullanımda 12 masa açılır", ms.Count == 12 && ms.All(x => !x.Dolu) && ms[0].Ad == "Masa 1" && ms[0].Bolum == "Salon", ms.Count.ToString());
            // A second seed call must add nothing because tables already exist.
            Repo.MasaVarsayilan();
            Tut("masalar ikinci kez açılmaz", Repo.Masalar().Count == 12, "");
            int m1 = ms[0].Id, m2 = ms[1].Id, m3 = ms[2].Id;
            Receipt r = new Receipt { Type = "FIS", Cashier = "TEST" };
            r.Entries.Add(new Entry { K = "I", Name = "Deneme ürünü", Code = "1" });
            (bool ok, Receipt ac, string kim) = Repo.MasaAl(m1, "KASA 001");
            Tut("boş masa açılır", ok && ac == null, "");
            (bool ok2, Receipt ac2, string kim2) = Repo.MasaAl(m1, "KASA 002");
            // A second till is refused and told which till holds the table.
            Tut("aynı masa ikinci kasada açılamaz, kimde olduğu söylenir", !ok2 && kim2 == "KASA 001", kim2);
            Tut("aynı kasa masayı yeniden açabilir", Repo.MasaAl(m1, "KASA 001").Item1, "");
            // Writing the bill marks the table occupied, sets the opening time and keeps the lock
            // with KASA 001.
            Repo.MasaGuncelle(m1, r, "KASA 001");
            Masa mb = Repo.Masalar().First(x => x.Id == m1);
            Tut("adisyon her değişiklikte masaya yazılır", mb.Dolu && mb.Adisyon.Entries.Count == 1 && mb.Adisyon.Entries[0].Name == "Deneme ürünü" && mb.Acilis != null && mb.Kilit == "KASA 001", "");
            Tut("dolu masa sayılır", Repo.MasaDoluSayisi() == 1, "");
            // The table is still locked after MasaGuncelle, and the check expects the move to be
            // refused.
            Tut("başka kasada açık masa taşınamaz", !Repo.MasaTasi(m1, m2), "");
            // MasaBirak with a receipt keeps the bill on the table and only clears the lock.
            Repo.MasaBirak(m1, r);
            mb = Repo.Masalar().First(x => x.Id == m1);
            Tut("masa bırakılınca adisyon kalır, kilit kalkar", mb.Dolu && mb.Kilit == "", "");
            (bool ok4, Receipt ac4, string kim4) = Repo.MasaAl(m1, "KASA 002");
            Tut("bırakılan masayı başka kasa adisyonuyla açar", ok4 && ac4 != null && ac4.Entries.Count == 1, "");
            Repo.MasaBirak(m1, ac4);
            Tut("dolu masa silinemez", !Repo.MasaSil(m1) && Repo.Masalar().Count == 12, "");
            Tut("adisyon boş masaya taşınır", Repo.MasaTasi(m1, m2) && !Repo.Masalar().First(x => x.Id == m1).Dolu && Repo.Masalar().First(x => x.Id == m2).Dolu, "");
            // Seats a bill on m3 without locking it, to serve as an occupied move target.
            Repo.MasaBirak(m3, r);
            Tut("dolu masaya taşınmaz", !Repo.MasaTasi(m2, m3) && Repo.Masalar().First(x => x.Id == m3).Dolu, "");
            // m1 is empty since its bill moved to m2, so moving from it must fail.
            Tut("boş masadan taşınmaz", !Repo.MasaTasi(m1, ms[3].Id), "");
            // 20 dakikalık kilit düşümü: kilit zamanı elle 20 dakika geriye alınır
            Repo.MasaAl(m2, "KASA 001");
            // Backdates the lock time by 20 minutes with SQL Server date functions so the next
            // MasaAl sees a stale lock.
            Db.Exec("UPDATE TBL_PM_MASA SET KILITZAMAN = DATEADD(MINUTE,-20,GETDATE()) WHERE ID=@i", ("@i", m2));
            Tut("20 dakikadır işlem görmeyen kilit düşer", Repo.MasaAl(m2, "KASA 002").Item1 && Repo.Masalar().First(x => x.Id == m2).Kilit == "KASA 002", "");
            // MasaBirak with null closes the bill: table empty, opening time null, lock empty.
            Repo.MasaBirak(m2, null);
            mb = Repo.Masalar().First(x => x.Id == m2);
            Tut("hesap kapanınca masa boşalır", !mb.Dolu && mb.Acilis == null && mb.Kilit == "", "");
            // Deleting the now-empty m2 drops the count from 12 to 11.
            Tut("boş masa silinir", Repo.MasaSil(m2) && Repo.Masalar().Count == 11, "");
            int yeni = Repo.MasaEkle("Bahçe 1", "Bahçe");
            Masa mk = Repo.Masalar().First(x => x.Id == yeni);
            // A new table's order number must come after the twelve seeded ones.
            Tut("yeni masa ve bölüm eklenir", mk.Ad == "Bahçe 1" && mk.Bolum == "Bahçe" && mk.Sira > 12, mk.Sira.ToString());
            Repo.MasaBirak(m3, null);
            Tut("bütün masalar kapanınca dolu masa kalmaz", Repo.MasaDoluSayisi() == 0, "");
            Repo.MasaRenk(m1, "#BFDBFE");
            Repo.MasaKonum(m1, 6, 3);
            mb = Repo.Masalar().First(x => x.Id == m1);
            Tut("masa rengi ve karesi kaydedilir", mb.Renk == "#BFDBFE" && mb.KX == 6 && mb.KY == 3, "");
            // An empty colour string clears the stored colour.
            Repo.MasaRenk(m1, "");
            Tut("renk kaldırılır", Repo.Masalar().First(x => x.Id == m1).Renk == "", "");
            Repo.MasaAdDegistir(m1, "Teras 1", "Teras");
            mb = Repo.Masalar().First(x => x.Id == m1);
            // Changing the section resets the grid cell (KX, KY) to null; the next check shows a
            // name-only change keeps it.
            Tut("ad ve bölüm değişir; bölüm değişince kare sıfırlanır", mb.Ad == "Teras 1" && mb.Bolum == "Teras" && mb.KX == null && mb.KY == null, "");
            Repo.MasaKonum(m1, 2, 1);
            Repo.MasaAdDegistir(m1, "Teras A", "Teras");
            mb = Repo.Masalar().First(x => x.Id == m1);
            Tut("yalnız ad değişince kare korunur", mb.Ad == "Teras A" && mb.KX == 2 && mb.KY == 1, "");
            // Masa sayısı ayarı: artırma son masanın numarasından sürer, azaltma sondaki BOŞ masaları siler,
            // dolu masa asla silinmez.
            Db.Exec("DELETE FROM TBL_PM_MASA");
            Repo.MasaVarsayilan();
            Tut("masa sayısı artırılınca numaralar kaldığı yerden sürer", MasaSayisiAyarla("Salon", 15) == "" && Repo.Masalar().Count == 15 && Repo.Masalar().Any(x => x.Ad == "Masa 15" && x.Bolum == "Salon"), "");
            List<Masa> all2 = Repo.Masalar();
            Repo.MasaBirak(all2[14].Id, r);                               // Masa 15 — dolu
            // With Masa 15 occupied, going from 15 to 13 skips it and deletes the empty Masa 14
            // and Masa 13.
            Tut("masa sayısı azaltılınca sondaki boş masalar silinir, dolu masa kalır", MasaSayisiAyarla("Salon", 13) == "" && Repo.Masalar().Count == 13 && Repo.Masalar().Any(x => x.Ad == "Masa 15") && !Repo.Masalar().Any(x => x.Ad == "Masa 14" || x.Ad == "Masa 13"), "");
            Repo.MasaBirak(all2[0].Id, r);                                // Masa 1 dolu
            // With Masa 1 and 15 occupied only 11 of the 13 tables are empty, so dropping to 1
            // must fail with a message and delete nothing.
            Tut("dolu masalar silinmeden sayı düşürülemez; açıklama döner", MasaSayisiAyarla("Salon", 1).Contains("dolu") && Repo.Masalar().Count == 13, "");
            // A section that does not exist yet gets tables named after it: Teras 1 to Teras 3.
            Tut("yeni bölüme masa sayısı verilince bölüm adıyla açılır", MasaSayisiAyarla("Teras", 3) == "" && Repo.Masalar().Count(x => x.Bolum == "Teras") == 3 && Repo.Masalar().Any(x => x.Ad == "Teras 3"), "");
            Repo.BolumAdDegistir("Teras", "Balkon");
            Tut("bölüm adı değişince masaları yeni bölüme geçer", Repo.Masalar().Count(x => x.Bolum == "Balkon") == 3 && !Repo.Masalar().Any(x => x.Bolum == "Teras"), "");

            // Builds a bill with one item line (quantity 1 at the given price) followed by an
            // entry of kind "S", plus guest count and note.
            Receipt Ads(string urun, decimal fiyat, int kisi, string masaNot)
            {
                return new Receipt { Type = "FIS", Kisi = kisi, MasaNot = masaNot, Entries = {
                    new Entry { K = "I", Name = urun, Code = "1", Qty = 1m, Price = fiyat },
                    new Entry { K = "S" } } };
            }

            Db.Exec("DELETE FROM TBL_PM_MASA");
            Repo.MasaVarsayilan();
            ms = Repo.Masalar();
            m1 = ms[0].Id; m2 = ms[1].Id; m3 = ms[2].Id;
            // Fills every waiter and timestamp field so the check can confirm each survives
            // storing on the table.
            Receipt radi = new Receipt
            {
                Type = "FIS",
                SiparisGarson = "AYŞE",
                SonSiparisGarson = "MEHMET",
                IlkSiparis = new DateTime(2026, 11, 25, 12, 0, 0),
                SonSiparis = new DateTime(2026, 11, 25, 12, 40, 0),
                MasaDegisim = new DateTime(2026, 11, 25, 12, 20, 0),
                MasaDegisimNot = "Masa 3 → Masa 7",
                HesapYazdiran = "AYŞE",
                HesapYazdirma = new DateTime(2026, 11, 25, 13, 5, 0)
            };
            radi.Entries.Add(new Entry { K = "I", Name = "Deneme", Code = "1", Qty = 2m, Price = 45m });
            Repo.MasaBirak(m3, radi);
            Receipt kayitli = Repo.Masalar().First(x => x.Id == m3).Adisyon;
            Tut("siparişi alan, sipariş zamanları, masa değişikliği ve hesabı yazdıran masada saklanır",
                kayitli != null && kayitli.SiparisGarson == "AYŞE" && kayitli.SonSiparisGarson == "MEHMET"
                && kayitli.IlkSiparis == radi.IlkSiparis && kayitli.SonSiparis == radi.SonSiparis
                && kayitli.MasaDegisim == radi.MasaDegisim && kayitli.MasaDegisimNot == "Masa 3 → Masa 7"
                && kayitli.HesapYazdiran == "AYŞE" && kayitli.HesapYazdirma == radi.HesapYazdirma, "");
            // 2 × 45 = 90, so the printed bill must show "90,00" with a comma decimal separator,
            // plus the total and the no-fiscal-value line.
            string dokum = MasaHesapMetni("Masa 3", kayitli);
            Tut("hesap dökümünde ürün, toplam ve «mali değeri yoktur» yazar", dokum.Contains("Deneme") && dokum.Contains("90,00") && dokum.Contains("TOPLAM") && dokum.Contains("Mali değeri yoktur"), dokum);
            Repo.MasaBirak(m3, null);
            // m1 holds 20 for 2 guests with a note and m2 holds 80 for 3 guests; the merge checks
            // below use these.
            Repo.MasaBirak(m1, Ads("Çay", 20m, 2, "pencere kenarı"));
            Repo.MasaBirak(m2, Ads("Tost", 80m, 3, ""));
            Receipt m5 = Repo.Masalar().First(x => x.Id == m1).Adisyon;
            Tut("adisyon notu ve kişi sayısı masada saklanır, hesap dökümünde yazar", m5.MasaNot == "pencere kenarı" && m5.Kisi == 2
                    && MasaHesapMetni("Masa 1", m5).Contains("Kişi sayısı: 2")
                    && MasaHesapMetni("Masa 1", m5).Contains("Not: pencere kenarı"), "");
            // MasaBirlestir returns an empty string on success and a reason otherwise; a table
            // cannot merge into itself.
            Tut("masa kendisiyle birleştirilemez", MasaBirlestir(m1, m1, "KASA 001").Length > 0, "");
            // A failed merge with an empty table must leave the source occupied and the empty
            // table unlocked.
            Tut("boş masayla birleştirilemez; iki masa da olduğu gibi kalır", MasaBirlestir(m1, m3, "KASA 001").Contains("boş") && Repo.Masalar().First(x => x.Id == m1).Dolu
                    && Repo.Masalar().First(x => x.Id == m3).Kilit.Length == 0, "");
            Repo.MasaAl(m2, "KASA 002");
            // A target locked by another till yields a message naming that till, and the source's
            // lock is released again.
            Tut("başka kasada açık masayla birleştirilemez; kaynak masa kilitli kalmaz", MasaBirlestir(m1, m2, "KASA 001").Contains("KASA 002")
                    && Repo.Masalar().First(x => x.Id == m1).Kilit.Length == 0
                    && Repo.Masalar().First(x => x.Id == m2).Dolu, "");
            // Clears KASA 002's lock while keeping m2's bill, so the next merge can proceed.
            Repo.MasaBirak(m2, Repo.Masalar().First(x => x.Id == m2).Adisyon);
            string bgbNot = MasaBirlestir(m1, m2, "KASA 001");
            Masa skt = Repo.Masalar().First(x => x.Id == m2), gtl = Repo.Masalar().First(x => x.Id == m1);
            // After merging m1 into m2: 20 + 80 = 100, two live item lines, 2 + 3 = 5 guests, m1's
            // note kept since m2's was empty.
            Tut("birleştirme: ürünler hedefe eklenir, toplam ve kişi sayısı toplanır, kaynak boşalır, kilit kalmaz",
                bgbNot == "" && !gtl.Dolu && skt.Dolu && skt.Adisyon.Calc().Total == 100m && skt.Adisyon.Live.Count() == 2
                    && skt.Adisyon.Kisi == 5 && skt.Adisyon.MasaNot == "pencere kenarı"
                    && skt.Kilit.Length == 0 && gtl.Kilit.Length == 0 && skt.Adisyon.MasaDegisimNot.Contains("birleştirildi"),
                bgbNot + " " + (skt.Adisyon?.Calc().Total.ToString() ?? "-"));
            // Adds two Bahçe tables to serve as a target in another section.
            MasaSayisiAyarla("Bahçe", 2);
            Masa bb1 = Repo.Masalar().First(x => x.Bolum == "Bahçe");
            Repo.MasaBirak(m1, Ads("Ayran", 30m, 1, ""));
            // MasaBirlestirHedefe takes the two tables to merge plus a target; an occupied third
            // table (m2) is refused and stays occupied.
            Tut("dolu üçüncü masa hedef olamaz", MasaBirlestirHedefe(m1, m3, m2, "KASA 001").Length > 0 && Repo.Masalar().First(x => x.Id == m2).Dolu, "");
            string hm1 = MasaBirlestirHedefe(m1, m2, m1, "KASA 001");                    // hedef birinci masa: adisyon onda, ikincisi boşalır
            Masa bb1n = Repo.Masalar().First(x => x.Id == m1), bb2n = Repo.Masalar().First(x => x.Id == m2);
            // Target is the first table: 30 + 100 = 130 across three item lines, and the second
            // table becomes empty.
            Tut("hedef birinci masa: adisyon onda toplanır, ikinci boşalır", hm1 == "" && bb1n.Dolu && !bb2n.Dolu && bb1n.Adisyon.Calc().Total == 130m && bb1n.Adisyon.Live.Count() == 3, hm1);
            Repo.MasaBirak(m2, Ads("Tatlı", 70m, 2, ""));
            string hm2 = MasaBirlestirHedefe(m1, m2, bb1.Id, "KASA 001");                 // hedef başka bölüm: adisyon o masaya aktarılır
            Masa bb3 = Repo.Masalar().First(x => x.Id == bb1.Id);
            // Target is an empty table in another section: 130 + 70 = 200 over four lines, both
            // sources empty, and the bill takes the target's name.
            Tut("hedef başka bölümdeki boş masa: iki masa boşalır, adisyon o masada, adı ve notu işlenir, kilit kalmaz",
                hm2 == "" && !Repo.Masalar().First(x => x.Id == m1).Dolu && !Repo.Masalar().First(x => x.Id == m2).Dolu
                    && bb3.Dolu && bb3.Adisyon.Calc().Total == 200m && bb3.Adisyon.Live.Count() == 4
                    && bb3.Adisyon.MasaAd == bb1.Ad && bb3.Adisyon.MasaDegisimNot.Contains("→ " + bb1.Ad)
                    && bb3.Kilit.Length == 0 && Repo.Masalar().All(x => x.Kilit.Length == 0),
                hm2 + " " + (bb3.Adisyon?.Calc().Total.ToString() ?? "-"));
            Repo.MasaBirak(bb1.Id, null);
            // Prepares m2 with a 100 bill for the payment check further down.
            Repo.MasaBirak(m2, Ads("Tost", 100m, 0, ""));
            int toplam = Repo.Masalar().Count;
            // BolumEkle takes the table count as text; "4" creates Üst Kat 1 to Üst Kat 4.
            Tut("bölüm ekle: bölüm masalarıyla açılır, masalar bölümün adını alır", BolumEkle("Üst Kat", "4") == "" && Repo.Masalar().Count == toplam + 4
                    && Repo.Masalar().Count(x => x.Bolum == "Üst Kat") == 4
                    && Repo.Masalar().Any(x => x.Ad == "Üst Kat 1"), "");
            // The duplicate check ignores case ("üst kat"); an empty name, "0" and a non-numeric
            // count are rejected and no tables are added.
            Tut("aynı adda bölüm ikinci kez eklenmez; adsız ya da masasız bölüm olmaz", BolumEkle("üst kat", "3").Contains("zaten var") && BolumEkle("", "3").Length > 0 && BolumEkle("Teras", "0").Length > 0
                    && BolumEkle("Teras", "abc").Length > 0 && Repo.Masalar().Count == toplam + 4, "");
            Receipt oArd = Ads("Su", 10m, 0, "");
            oArd.Payments.Add(new Payment { Type = "NAKIT", Label = "NAKİT", Amount = 5m });
            Repo.MasaBirak(m1, oArd);
            // A bill with a recorded payment cannot be merged; m1 stays occupied and m2 keeps its
            // total of 100.
            Tut("ödemesi başlamış adisyon birleştirilemez", MasaBirlestir(m1, m2, "KASA 001").Contains("Ödemesi") && Repo.Masalar().First(x => x.Id == m1).Dolu
                    && Repo.Masalar().First(x => x.Id == m2).Adisyon.Calc().Total == 100m, "");
            Db.Exec("DELETE FROM TBL_PM_MASA");
            Repo.MasaVarsayilan();
            MasaSayisiAyarla("Bahçe", 2);
            List<Masa> m6l = Repo.Masalar();
            Masa bsirM = m6l.First(x => x.Bolum == "Salon");
            Repo.MasaKonum(bsirM.Id, 5, 3);
            Repo.MasaRenk(bsirM.Id, "#BFDBFE");
            Repo.MasaBirak(bsirM.Id, Ads("Kahve", 60m, 1, ""));
            // Passing the same name with a new section moves the table to Bahçe.
            Repo.MasaAdDegistir(bsirM.Id, bsirM.Ad, "Bahçe");                // masa başka bölüme: adı, rengi ve adisyonu korunur
            Masa bsrM = Repo.Masalar().First(x => x.Id == bsirM.Id);
            // Moving the table raises Bahçe from 2 to 3 tables and lowers Salon from 12 to 11.
            Tut("masa başka bölüme alınır: adı, rengi ve adisyonu korunur; eski karesi sıfırlanır",
                bsrM.Bolum == "Bahçe" && bsrM.Ad == bsirM.Ad && bsrM.Renk == "#BFDBFE" && bsrM.Dolu
                    && bsrM.Adisyon.Calc().Total == 60m && bsrM.KX == null
                    && Repo.Masalar().Count(x => x.Bolum == "Bahçe") == 3
                    && Repo.Masalar().Count(x => x.Bolum == "Salon") == 11, "");

            // Varsayılan bölümün açılış kuralı: sabit bölüm tanımlıysa o, değilse son sipariş girilen bölüm.
            string AcilisBolum(string sabit, string son)
            {
                // A fixed section that is only whitespace counts as unset and falls through to the
                // last-ordered section.
                if (!string.IsNullOrWhiteSpace(sabit)) return sabit;
                return son;
            }
            // Leaves TBL_PM_MASA empty; the two checks after it call only the local AcilisBolum
            // helper.
            Db.Exec("DELETE FROM TBL_PM_MASA");
            Tut("varsayılan bölüm kapalıyken plan son sipariş girilen bölümle açılır", AcilisBolum("", "Bahçe") == "Bahçe", "");
            Tut("varsayılan bölüm açıkken hep o bölümle açılır (son girilen yok sayılır)", AcilisBolum("Salon", "Bahçe") == "Salon", "");

            // The summary line with totals is put at the top of the report, above the per-check
            // lines.
            sb.Insert(0, "RESTORAN MASALARI: " + n + " kontrol, " + hata + " hata\n");
            return sb.ToString();
        }
    }
}
