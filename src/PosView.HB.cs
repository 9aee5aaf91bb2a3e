// KASA — Hızlı Bilişim e-Fatura mükellef listesi, Cari kartında adres/vergi dairesi sorgusu, Düzenle, Fatura müşterisi
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using OblaLin.Okc;

namespace OblaLin
{
    public partial class PosView
    {
        // ======================= Kredi tuşları: kredi adı + POS banka + yemek kartı =======================
        private void KrediTusuAta(int i)
        {
            // b is the settings entry for key i, and the save callback changes it in place.
            // A.Banks therefore already holds the edits when SaveSettings writes it.
            var b = A.Banks[i];
            // The first option has an empty value, which stores no bank code on the key. The toast
            // then reports it as a key without payment.
            var opts = new List<(string, string)> { ("", "— Banka seçilmedi (ödemesiz) —") };
            opts.AddRange(Bkm.Bankalar.Select(x => (x, x)));
            // A stored BKM code that Bkm.Bankalar does not contain is appended as its own option,
            // so opening and saving the form keeps it. For example, a stored "XYZ" shows up last
            // as "XYZ".
            if(!string.IsNullOrEmpty(b.BkmNo) && !Bkm.Bankalar.Contains(b.BkmNo)) opts.Add((b.BkmNo, b.BkmNo));
            // The name box strips the leading "number - " prefix that saving adds, so a label of
            // "3 - BONUS" opens as "BONUS" and is not prefixed twice.
            var fs = new FormSheet($"Kredi tuşu atama  ·  {i + 1}. tuş", new List<Fld>
            {
                new Fld{ Key="ad", Label="Kredi Adı (tuşta yazar)", Value=System.Text.RegularExpressions.Regex.Replace(b.Label ?? "", @"^\d+\s*-\s*", "") },
                new Fld{ Key="bkm", Label="Banka (BKM)", Type=FT.Select, Opts=opts, Value=b.BkmNo ?? "" },
                new Fld{ Key="ticket", Label="Yemek Kartı (Ticket)", Type=FT.Check, Value=b.Ticket ? "1" : "0" },
                new Fld{ Key="renk", Label="Tuş Rengi", Type=FT.Color, Value=b.Color ?? "" },
            }, v =>
            {
                // The name is trimmed and passed through Fmt.Up. A returned string is shown as the
                // error, and returning null ends the save.
                var ad = Fmt.Up((v.GetValueOrDefault("ad") ?? "").Trim());
                if(ad.Length == 0) return "Kredi adı boş olamaz.";
                // The label is rebuilt with the 1-based key position. For example, key index 0
                // with name BONUS becomes "1 - BONUS".
                b.Label = $"{i + 1} - {ad}";
                b.BkmNo = (v.GetValueOrDefault("bkm") ?? "").Trim();
                // The ticket flag is also forced on when Bkm.YemekKarti reports the chosen bank
                // code. For such a bank, clearing the checkbox has no effect.
                b.Ticket = v.GetValueOrDefault("ticket") == "1" || Bkm.YemekKarti(b.BkmNo);
                // The colour is replaced only when the form returns a non-empty value.
                if((v.GetValueOrDefault("renk") ?? "").Length > 0) b.Color = v["renk"]; // renk korunur; seçilmezse eski hali kalsın
                try { Repo.SaveSettings(A); } catch(Exception ex) { return "Kaydedilemedi: " + ex.Message; }
                // An InposOkc device gets per-key arrays rebuilt from every entry of A.Banks in
                // order. Index k of BankBkm and BankTicket therefore describes key k, and a
                // missing code becomes "".
                if(okc is InposOkc io)
                {
                    io.BankBkm = A.Banks.Select(x => x.BkmNo ?? "").ToArray();
                    io.BankTicket = A.Banks.Select(x => x.Ticket).ToArray();
                }
                RenderCart();
                this.Toast($"{i + 1}. kredi tuşu kaydedildi: {ad}" + (b.BkmNo.Length > 0 ? " · " + b.BkmNo : " · banka yok (ödemesiz)"), BK.Success);
                return null;
            }, "Kaydet", true);
            ShowSheet(fs);
        }

        // ======================= Ödeme menüsü (kredi dışındakiler + banka kart tuşları) =======================
        private void CreditMenu()
        {
            // SiparisEngel can block payment entirely, and that check runs before the cart checks.
            if(SiparisEngel()) return;
            // A document with no live lines opens no payment menu.
            if(cur == null || !cur.Live.Any()) { this.Toast("Sepette ürün yok."); return; }
            // The remaining amount is computed once for the title only, and each payment path
            // recomputes it itself.
            var rem = cur.Calc().Remain;
            var diger = new List<Choice>
            {
                new Choice("Veresiye (açık hesap)", () =>
                {
                    // Open-account payment needs a customer on the document. If none is set,
                    // ChooseCustomer runs first and receives Pay as its continuation.
                    if(!cur.CustId.HasValue) ChooseCustomer(() => Pay("VERESIYE", "VERESİYE"));
                    else Pay("VERESIYE", "VERESİYE");
                }, "müşteri bakiyesine yazılır"),
                new Choice("Hediye Çeki", () => GiftPay(null), "çek kodu ile"),
                new Choice("Puan Harcama", PointPay, "müşteri puanı"),
                new Choice("Yemek Kartı", () => Pay("YEMEK", "YEMEK KARTI")),
                new Choice("Havale / EFT", () => Pay("HAVALE", "HAVALE/EFT"))
            };
            // Each bank key becomes one choice. The lambda captures the index i, so BankPay gets
            // the key position, and the button colour comes from T.C(b.Color).
            var banka = A.Banks.Select((b, i) => new Choice(b.Label, () => BankPay(i), "kart") { Back = T.C(b.Color) }).ToList();
            ShowSheet(new ChoiceSheet("Ödeme · Kalan " + T.Money(rem), new List<(string Group, List<Choice> Items)>
            {
                ("Diğer Ödeme Şekilleri", diger), ("Kart", banka)
            }));
        }

        // ---------- Hediye çeki ----------
        private void GiftPay(string code)
        {
            // Both paths need a current document.
            if(cur == null) { this.Toast("Önce ürün okutun."); return; }
            // With no code, a form collects one. Its validator repeats the lookup and balance
            // checks so errors stay in the form, and then it re-enters GiftPay with the found
            // code.
            if(code == null) // kod girilecek açılır pencere
            {
                ShowSheet(new FormSheet("Hediye Çeki", new List<Fld> { new Fld { Key = "c", Label = "Çek Kodu", Type = FT.Num } }, v =>
                {
                    if(string.IsNullOrWhiteSpace(v["c"])) return "Çek kodu girin";
                    var gg = Repo.FindGift(v["c"].Trim());
                    if(gg == null) return "Çek bulunamadı";
                    if(gg.Balance <= 0) return "Çek kullanılmış";
                    // BeginInvoke queues the re-entry, so GiftPay with the code runs after this
                    // validator has returned null.
                    BeginInvoke(new Action(() => GiftPay(gg.Code))); return null;
                }, "Kullan", true));
                return;
            }
            // The lookup is repeated because GiftPay can also be called directly with a code that
            // skipped the form.
            var g = Repo.FindGift(code.Trim());
            if(g == null) { this.Toast("Hediye çeki bulunamadı."); return; }
            if(g.Balance <= 0) { this.Toast("Hediye çeki kullanılmış."); return; }
            // One gift code can be applied to a document only once. A payment whose type is HEDIYE
            // and whose Ref equals the code blocks it.
            if(cur.Payments.Any(p => p.Type == "HEDIYE" && p.Ref == g.Code))
            { this.Toast("Bu çek bu belgede zaten kullanıldı."); return; }
            var rem = cur.Calc().Remain;
            // The amount used is capped at what remains. For example, a balance of 150 with 100
            // remaining pays 100, and with the giftWarn option on, a warning says 50 will go
            // unused.
            var kullanilan = Math.Min(g.Balance, rem);
            if(A.O("giftWarn") && g.Balance > rem) // sessiz para kaybı engeli
                this.Toast("Çekin " + T.Money(g.Balance - rem) + " kısmı kullanılmayacak.", BK.Warning, 5000);
            // The code is passed as the payment reference, which is what the duplicate check above
            // matches against.
            Pay("HEDIYE", "HEDİYE ÇEKİ " + g.Code, kullanilan, -1, g.Code);
        }

        // ---------- Puan harcama ----------
        private void PointPay()
        {
            if(cur == null) { this.Toast("Önce ürün okutun."); return; }
            if(!cur.CustId.HasValue)
            {
                // Without a customer, the selection list opens and PointPay runs again once a
                // customer is attached.
                ChooseCustomer(() => PointPay());
                return;
            }
            var cu = Repo.GetCustomer(cur.CustId.Value);
            // If the customer record is not found, the method returns without any message.
            if(cu == null) return;
            // Points already applied in this document are subtracted, so repeated point payments
            // cannot spend the same points twice.
            var harcanan = cur.Payments.Where(p => p.Type == "PUAN").Sum(p => p.Amount);
            // Spendable value is points times PointTL, and a zero rate counts as 1. For example,
            // 42 points at 0.5 give 21.00, and with 5 already spent, 16.00 remain.
            var kullanilir = Fmt.R2(cu.Points * (A.PointTL == 0 ? 1 : A.PointTL)) - harcanan;
            if(kullanilir <= 0) { this.Toast("Müşterinin harcanabilir puanı yok."); return; }
            // The payment is further capped by the remaining amount of the document.
            Pay("PUAN", "PUAN", Math.Min(kullanilir, cur.Calc().Remain));
        }

        // ======================= Cariler ekranı ve vergi no'dan otomatik getirme =======================

        /// <summary>
        /// Cariler ekranının satırları: test modunda örnek kayıtlar, canlıda cari kartı listesi.
        /// </summary>
        internal IEnumerable<object> CariSatirlar(Func<Customer, bool> suz = null)
        {
            List<Customer> k;
            // Test mode uses the three demo customers and a taxpayer set holding only the demo
            // company's 10-digit number, so one row shows as green and one as grey.
            if(TestMode)
            {
                k = DemoCustomers().Cast<Customer>().ToList();
                cariMuk = new HashSet<string> { "1234567890" };
                cariListeVar = true;
            }
            else
            {
                k = Repo.Customers();
                // cariMuk and cariListeVar are shared with CariRenk, so every row load refreshes
                // the colouring state. Any error leaves an empty set and no list, which makes
                // every row uncoloured.
                try
                {
                    // The taxpayer list counts as present only when Durum reports a count above
                    // zero.
                    cariListeVar = EfMukellef.Durum().Item2 > 0;
                    cariMuk = cariListeVar ? EfMukellef.CariMukellefleri() : new HashSet<string>();
                }
                catch { cariMuk = new HashSet<string>(); cariListeVar = false; }
            }
            // The optional filter is applied lazily over the loaded list.
            IEnumerable<Customer> src = suz != null ? k.Where(suz) : k;
            return src.Cast<object>();
        }

        /// <summary>
        /// There are three outcomes. Color.Empty is returned for a non-customer, when no list is
        /// present, or when the number is not 10 or 11 digits. A grey mix is returned for a number
        /// missing from the list, and a green mix for a number found in it.
        /// </summary>
        internal Color CariRenk(object o)
        {
            if(!(o is Customer c) || !cariListeVar) return Color.Empty;
            var no = (c.TaxNo ?? "").Trim();
            bool numara = no.Length == 10 || no.Length == 11; // TC no 11 hane, vergi no 10
            if(!numara || !no.All(char.IsDigit)) return Color.Empty; // sayı değil (serbest metin) vb. — renk yok
            if(!cariMuk.Contains(no)) return T.Mix(T.Surface, T.Muted, 0.24f); // mükellef listesinde yok
            return T.Mix(T.Surface, T.Green, 0.26f);
        }

        /// <summary>
        /// The subtitle shows the filtered count. The colour legend is appended only while a
        /// taxpayer list is present, matching when CariRenk colours anything.
        /// </summary>
        private string CariAltBaslik(int tum, int suz)
        {
            return suz + " kayıt" + (cariListeVar ? "  ·  yeşil: e-Fatura mükellefi  ·  gri: e-Arşiv  ·  renksiz: vergi / TC no yok" : "");
        }

        private void CariRenklendir(ListSheet ls)
        {
            // Reload runs after both hooks are set, so the first drawn rows already use the colour
            // and subtitle.
            ls.Grid.RowBack = CariRenk; ls.AltBaslik = CariAltBaslik; ls.Reload();
        }

        // ======================= Müşteri seçme =======================

        private void ChooseCustomer(Action after = null)
        {
            // The selection sheet is built inside the callback handed to Perm with the
            // customer-select authority.
            Perm(Autho.UYEYI_SECTIRME, () =>
            {
                // The row source calls CariSatirlar on every load, so each reload also refreshes
                // the taxpayer set used for colouring.
                var sheet = new ListSheet("Müşteri Seç", CustCols, () => CariSatirlar(), (o, sh) =>
                {
                    var c = (Customer)o; sh.Close();
                    // EnsureCur comes first because cur may still be null. Id, name and tax number
                    // are copied onto the document, and SaveCur persists them.
                    EnsureCur(); cur.CustId = c.Id; cur.CustName = c.Name; cur.CustTaxNo = c.TaxNo; SaveCur();
                    SetDisp("Müşteri: " + c.Name, "Bakiye", T.Num(c.Balance));
                    // The continuation runs last, after the customer is attached. Open-account and
                    // point payments rely on this order.
                    RenderCart(); after?.Invoke();
                }, "Seç");
                CariRenklendir(sheet);
                // sh.Reload is passed as the continuation, so the list refreshes after the editor
                // saves.
                sheet.AddAction("➕  Yeni Müşteri", BK.Secondary, (o, sh) => EditCustomer(null, sh.Reload), 170);
                sheet.AddAction("✎  Düzenle", BK.Secondary, (o, sh) => { if(o is Customer c) EditCustomer(c, sh.Reload); }, 140);
                sheet.AddAction("🔎  e-Fatura Mükellefleri", BK.Secondary, (o, sh) => MukellefListesi(sh.Reload), 230);
                // The remove action appears only when the document already has a customer. It
                // clears all three copied fields and saves the document.
                if(cur?.CustId.HasValue == true)
                    sheet.AddAction("Müşteriyi Kaldır", BK.Danger, (o, sh) =>
                    { cur.CustId = null; cur.CustName = ""; cur.CustTaxNo = ""; SaveCur(); sh.Close(); RenderCart(); }, 170);
                ShowSheet(sheet);
            });
        }

        // Deneme modunda örnek müşteri kayıtları.
        private IEnumerable<object> DemoCustomers() => new[]
        {
            new Customer{ Id=1, Code="1001", Name="PERAKENDE MÜŞTERİ"},
            new Customer{ Id=2, Code="1002", Name="AHMET YILMAZ", Phone="05000000000", Balance=1250.5m, Points=42, TaxNo="12345678901"},
            new Customer{ Id=3, Code="1003", Name="KARDEŞLER GIDA SANAYİ VE TİCARET LİMİTED ŞİRKETİ", Phone="02420000000", Balance=0, Points=0, TaxNo="1234567890"},
        };

        // ======================= Cari kartı: Düzenle / Ekle =======================

        private void FaturaMusterisi()
        {
            // The editor opens with no record, no continuation and invoice mode on.
            Perm(Autho.UYEYI_SECTIRME, () => EditCustomer(null, null, faturaIcin: true));
        }

        private void EditCustomer(Customer c, Action after, Customer taslak = null, bool faturaIcin = false)
        {
            // Form state lives on the CustomerEditor instance, and this method only builds the
            // form and wires its handlers to that instance.
            var kart = new CustomerEditor { faturaIcin = faturaIcin, c = c, view = this, after = after };
            var gercek = c ?? taslak; // taslak, Hızlı Bilişim listesinden gelen hazır bilgi (adres dahil)
            kart.hedef = c;            // yalnızca kayıtlı cari düzenleniyor mu
            kart.oto = new Dictionary<string, string>(); // sorgudan gelip kutuya kilitlenen değerler
            // The starting identity number comes from the record, or from the draft when there is
            // no record.
            kart.gno = (gercek?.TaxNo ?? "").Trim();
            kart.sonNo = null;
            // An 11-digit value that is all digits counts as a TC number and goes to the TC box.
            // For example, "12345678901" fills TC and "1234567890" fills the tax number box.
            kart.gTc = EBelge.Rakam(kart.gno).Length == 11 && kart.gno.All(char.IsDigit);
            kart.fs = new FormSheet(faturaIcin ? "Fatura müşterisi" : c == null ? "Yeni müşteri" : "Müşteri düzenle",
            new List<Fld>
            {
                new Fld{ Key="vkn", Label="Vergi No (10 hane)", Value = kart.gTc ? "" : kart.gno, Type=FT.Num },
                new Fld{ Key="tc", Label="TC Kimlik No (11 hane)", Value = kart.gTc ? kart.gno : "", Type=FT.Num },
                new Fld{ Key="_rozet", Label="", Type=FT.Info, Value="", Span=2 },
                new Fld{ Key="name", Label="Cari Adı / Ünvan", Value = gercek?.Name ?? "", Span=2 },
                new Fld{ Key="phone", Label="Telefon", Value = gercek?.Phone ?? "", Hint="05XXXXXXXXX" },
                new Fld{ Key="vd", Label="Vergi Dairesi", Value = gercek?.TaxOffice ?? "" },
                new Fld{ Key="adres", Label="Adres (mahalle, cadde, no)", Value = gercek?.Address ?? "", Span=2 },
                new Fld{ Key="il", Label="İl", Type=FT.Select },
                new Fld{ Key="ilce", Label="İlçe", Type=FT.Select },
                new Fld{ Key="eposta", Label="E-Posta (zorunlu değil)", Value = gercek?.Email ?? "", Span=2 },
                new Fld{ Key="code", Label="Cari Kodu", Value = gercek?.Code ?? "", Hint="boşsa kendiliğinden verilir" }
            }, kart.Save, "Kaydet", true) { Sutun = 4, Area = SheetArea.Full, EnterIlerler = true };
            // Pressing Enter moves to the next field (EnterIlerler) and skips fields for which
            // kart.IsOptional returns true.
            kart.fs.EnterAtla = kart.IsOptional;
            // The picker references are kept on kart for FillDistricts and the selection handlers.
            var pbIl = kart.pbIl = kart.fs.Secim("il");
            var pbIlce = kart.pbIlce = kart.fs.Secim("ilce");
            pbIl.Liste = pbIlce.Liste = true;
            pbIl.Title = "İl Seçin";
            pbIlce.Title = "İlçe Seçin";
            {
                // The stored city is uppercased. If IlIlce.Iller does not contain it, it is
                // appended as its own option so it stays selected instead of being lost.
                var il0 = Fmt.Up(gercek?.City ?? "").Trim();
                var iller = new List<(string, string)> { ("", "İl seçin…") };
                iller.AddRange(IlIlce.Iller.Select(x => (x, x)));
                if(il0.Length > 0 && !iller.Any(o => o.Item1 == il0)) iller.Add((il0, il0));
                pbIl.SetOptions(iller, il0);
            }
            // Districts for the preselected city are filled before the city handlers are attached.
            kart.FillDistricts(gercek?.District, true);
            pbIl.Changed += kart.CityChanged;
            pbIl.Secildi += kart.CityPicked;
            pbIlce.Secildi += kart.DistrictPicked;
            foreach(var key in new[] { "name", "vd", "adres" })
            {
                var bx = kart.fs.Kutu(key)?.Box;
                if(bx != null)
                {
                    // This uppercases live input and puts the caret back, clamped to the new
                    // length. Setting Text raises TextChanged again, but that second pass finds
                    // the text unchanged and stops.
                    bx.TextChanged += (s2, e2) =>
                    {
                        var t = Fmt.Up(bx.Text);
                        if(t != bx.Text) { var p = bx.SelectionStart; bx.Text = t; bx.SelectionStart = Math.Min(p, t.Length); }
                    };
                }
            }
            kart.tb = kart.fs.Kutu("phone")?.Box;
            if(kart.tb != null) kart.tb.TextChanged += kart.PhoneChanged;
            // Loaded values are also passed through Fmt.Up, so existing records look the same as
            // freshly typed text.
            foreach(var key in new[] { "name", "vd", "adres" })
                kart.fs.Set(key, Fmt.Up(kart.fs.Get(key)));
            kart.epb = kart.fs.Kutu("eposta")?.Box;
            if(kart.epb != null) kart.epb.TextChanged += kart.EmailChanged;
            // The starting e-mail goes through EBelge.EpostaKucuk, which EmailChanged handles for
            // later edits.
            kart.fs.Set("eposta", EBelge.EpostaKucuk(kart.fs.Get("eposta")));
            foreach(var key in new[] { "vkn", "tc" })
            {
                // Each identity box gets its own guard. The length limit is 10 for the tax number
                // box and 11 for the TC box, and it is also set as MaxLength.
                var vk = new IdBoxGuard { form = kart };
                var kb = kart.fs.Kutu(key);
                if(kb != null)
                {
                    vk.kb = kb;
                    vk.enCok = key == "vkn" ? 10 : 11;
                    vk.kk = key;
                    kb.Box.MaxLength = vk.enCok;
                    kb.Box.TextChanged += vk.TextChanged;
                    kb.Box.Leave += vk.Left;
                }
            }
            // UpdateIdStatus runs once after all wiring, so the status reflects the loaded number
            // before any edit.
            kart.UpdateIdStatus();
            // Picking from saved customers is offered only in invoice mode, and fetching by tax
            // number only while e-documents are active.
            if(faturaIcin)
                kart.fs.AddIslem("👥  Kayıtlı Müşterilerden Seç", kart.PickExisting, 280);
            if(EBelge.Aktif(A))
                kart.fs.AddIslem("🔎  Vergi No'dan Getir", kart.FetchFromTaxNo, 230);
            ShowSheet(kart.fs);
        }

        // ======================= Hızlı Bilişim mükellef listesi =======================

        private void MukellefListesi(Action after)
        {
            // Durum returns the list timestamp and record count, and both are kept for the
            // subtitle.
            var d = EfMukellef.Durum();
            var ts = d.Item1;
            var n = d.Item2;
            // With an empty list, demo modes and unconfigured e-documents each stop with a
            // message. Otherwise a download starts and reopens this sheet when it succeeds.
            if(n == 0)
            {
                if(TestMode || Tanitim.Acik)
                { SonucKart(false, "Liste yok", "Deneme / tanıtım modunda e-Fatura mükellef listesi indirilmez."); return; }
                if(!EBelge.Aktif(A))
                { SonucKart(false, "Liste yok", "e-Fatura mükellef listesi Hızlı Bilişim'den indirilir.\nÖnce Ayarlar › e-Belge › Entegratör bilgilerini girin."); return; }
                MukellefListesiIndir(() => MukellefListesi(after)); return;
            }
            // ls is declared before the sheet so the row source can read the search box. Before it
            // is assigned, the row source searches with an empty string, and results are capped at
            // 300.
            ListSheet ls = null;
            var sheet = new ListSheet("e-Fatura Mükellefleri", new List<GCol>
            {
                new GCol("Vergi / TC No", x => ((EfMukellef.Kayit)x).Vkn, 1.1f),
                new GCol("Ünvan", x => ((EfMukellef.Kayit)x).Unvan, 4f),
                new GCol("Posta Kutusu Etiketi", x => ((EfMukellef.Kayit)x).Alias, 2.4f),
            }, () => EfMukellef.Ara(ls?.Search.Box.Text ?? "", 300).Cast<object>(), (o, sh) =>
            {
                var k = (EfMukellef.Kayit)o;
                // An existing card is matched on digits-only tax number and opened instead of
                // creating a duplicate.
                var mevcut = Repo.Customers().FirstOrDefault(x => EBelge.Rakam(x.TaxNo) == k.Vkn);
                sh.Close();
                if(mevcut != null) { this.Toast("Bu vergi no ile cari kart zaten var: " + mevcut.Name, BK.Info, 5000); EditCustomer(mevcut, after); return; }
                var taslak = new Customer { Name = k.Unvan, TaxNo = k.Vkn };
                // The remote address lookup is skipped in test or demo mode, when the turmobKey
                // setting is blank, or while e-documents are inactive. In those cases the draft
                // opens with only name and number.
                if(TestMode || Tanitim.Acik || A.XV("turmobKey").Trim().Length == 0 || !EBelge.Aktif(A))
                { EditCustomer(null, after, taslak); return; }
                // Settings are copied to a local before the background task so the task uses that
                // reference.
                var a = A;
                this.Toast("Adres ve vergi dairesi sorgulanıyor…", BK.Info, 2500);
                Task.Run(() =>
                {
                    // On success the lookup's tax office, address, district and city are copied
                    // into the draft on the UI thread. On failure a warning is shown, but the
                    // editor still opens.
                    var (det, err) = EBelge.MukellefDetay(a, k.Vkn, 20);
                    UI(() =>
                    {
                        if(det != null) { taslak.TaxOffice = det.VergiDairesi; taslak.Address = det.Adres; taslak.District = det.Ilce; taslak.City = det.Il; }
                        else this.Toast("Adres bilgisi alınamadı: " + err + " — elle yazın.", BK.Warning, 7000);
                        EditCustomer(null, after, taslak);
                    });
                });
            }, "Cari Kartı Aç");
            sheet.Area = SheetArea.Full;
            // Typing waits 450 ms before the list searches again.
            sheet.AramaGecikmeMs = 450;
            ls = sheet;
            ls.Search.Box.PlaceholderText = "Ünvan ya da vergi no yazın…";
            // The subtitle reports the total, the update time and the result count. It switches to
            // a narrow-your-search hint at 300, which matches the cap passed to Ara, and adds a
            // settings hint while the key is blank.
            ls.AltBaslik = (tum, suz) => n.ToString("N0") + " mükellef · güncelleme " + ts.ToString("dd.MM.yyyy HH:mm") + (suz >= 300 ? " · ilk 300 sonuç (aramayı daraltın)" : " · " + suz + " sonuç") + (A.XV("turmobKey").Trim().Length == 0 ? " · adres ve vergi dairesi için Ayarlar › e-Belge'ye mali müşavir anahtarı girin" : "");
            ls.AddAction("⟳  Listeyi Güncelle", BK.Secondary, (o, sh) => { sh.Close(); MukellefListesiIndir(() => MukellefListesi(after)); }, 200);
            ShowSheet(sheet);
            // The on-screen keyboard opens only after the sheet is shown.
            ls.KlavyeAcik();
        }

        internal void MukellefListesiIndir(Action bitince = null)
        {
            if(TestMode || Tanitim.Acik)
            { SonucKart(false, "İndirilmedi", "Deneme / tanıtım modunda Hızlı Bilişim'e bağlanılmaz."); return; }
            if(!EBelge.Aktif(A))
            { SonucKart(false, "İndirilemedi", "Önce Ayarlar › e-Belge › Entegratör bilgilerini girin."); return; }
            // A second download is refused while one is already running.
            if(EfMukellef.Calisiyor)
            { SonucKart(true, "İndiriliyor", "e-Fatura mükellef listesi şu anda arka planda indiriliyor.\nBitince bildirim gelir; birkaç dakika sonra yeniden deneyin.", 6000); return; }
            var a = A;
            SonucKart(true, "Liste güncelleniyor", "e-Fatura mükellef listesi güncelleniyor.\nİlk seferde birkaç dakika sürebilir. Bu sırada satışa devam edebilirsiniz.", 6000);
            Task.Run(() =>
            {
                (bool Ok, string Mesaj, int Adet) r;
                // Progress toasts are throttled. son starts at MinValue, so the first message
                // always shows, and any later message within 2 seconds of the last shown one is
                // dropped.
                var son = DateTime.MinValue;
                Action<string> ist = d =>
                {
                    if(DateTime.Now - son <= TimeSpan.FromSeconds(2)) return;
                    son = DateTime.Now;
                    UI(() =>
                        this.Toast(d, BK.Info, 4000));
                };
                // The licence key is read if present. Any error is logged quietly, and the server
                // call then gets an empty key.
                var anahtar = "";
                try
                {
                    var lis = CevrimiciLisans.Durum;
                    if(lis.Var) anahtar = lis.Anahtar;
                }
                catch(Exception ex) { Log.Sessiz(ex, "MukellefListesiIndir"); }
                // The server download is used when it succeeds or when its fifth element is false.
                // Only otherwise does EfMukellef.Guncelle run with the settings.
                var dogrudan = EfMukellef.SunucudanGuncelle(anahtar, ist);
                if(dogrudan.Item1 || !dogrudan.Item5)
                    r = (dogrudan.Item1, dogrudan.Item1 ? "Lisans sunucusundan: " + dogrudan.Item2 : dogrudan.Item2, dogrudan.Item4);
                else
                    r = EfMukellef.Guncelle(a, ist);
                // The result is shown on the UI thread, and the completion callback runs only on
                // success.
                UI(() =>
                {
                    if(!r.Ok) { SonucKart(false, "Liste alınamadı", r.Mesaj); return; }
                    SonucKart(true, "Liste güncellendi", r.Mesaj, 5000);
                    bitince?.Invoke();
                });
            });
        }

        private void CariDetayDoldur(FormSheet fs, string no, string unvan)
        {
            // The lookup gets the form to fill and the current settings, and its Run executes on a
            // background thread after the toast.
            var sorgu = new TaxpayerLookup { no = no, view = this, unvan = unvan, fs = fs, a = A };
            this.Toast("Adres ve vergi dairesi sorgulanıyor…", BK.Info, 2500);
            Task.Run(() => sorgu.Run());
        }

        // EditCustomer ve CariDetayDoldur, bu alanların dolu ikizlerini kullanır: CustomerEditor,
        // IdBoxGuard, TaxpayerLookup (PosView.OdemeIptal.cs).
        private sealed partial class CariKartFormu
        {
            /// <summary>
            /// These fields match, by name and type, the state that EditCustomer assigns on
            /// CustomerEditor.
            /// </summary>
            public bool faturaIcin;
            public Customer c;
            public PosView pos;
            public Action after;
            public Customer hedef;
            public Dictionary<string, string> oto;
            public string gno;
            public string sonNo;
            public bool gTc;
            public FormSheet fs;
            /// <summary>
            /// The phone and e-mail boxes correspond to the editor's tb and epb references, which
            /// carry the text-change handlers.
            /// </summary>
            public TextBox telKutu;
            public TextBox epostaKutu;
        }

        private sealed partial class VergiKutusu
        {
            /// <summary>
            /// These fields match the per-box wiring EditCustomer gives IdBoxGuard: owning form,
            /// box, maximum length and field key.
            /// </summary>
            public CariKartFormu kart;
            public TextBox kutu;
            public int enCok;
            public string anahtar;
        }

        private sealed partial class CariDetaySorgusu
        {
            /// <summary>
            /// These fields match what CariDetayDoldur sets on TaxpayerLookup: number, view, title,
            /// target form and settings.
            /// </summary>
            public string no;
            public PosView pos;
            public string unvan;
            public FormSheet fs;
            public Ayarlar a;
        }
    }
}
