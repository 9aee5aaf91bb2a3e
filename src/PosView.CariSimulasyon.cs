/*
 * Looks up a customer by tax or identity number, first in a local taxpayer list and then through a
 * background remote query, and handles the cashier keys that attach a customer, set the cart or
 * line salesperson (plasiyer), and change the selected line. The second half drives the whole view
 * without a visible screen: Simulasyon seeds the database, hosts a PosView in a form placed
 * off-screen, plays many customer flows from a seeded Random, runs extra rounds, and writes a
 * report. These paths share the current cart `cur`, the selected line `sel`, the settings `A` and
 * the static trace path `simIz`. Most cart-changing actions run inside Perm callbacks and end with
 * SaveCur followed by RenderCart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OblaLin.Okc;

namespace OblaLin
{
    public partial class PosView : Control
    {
        private void CariVergiNodanGetir(FormSheet fs)
        {
            string hata = EBelge.KimlikNoHatasi(fs.Get("vkn"), fs.Get("tc"), true);
            // A non-empty message from KimlikNoHatasi means the number is invalid, so no lookup
            // runs and the message is shown on a failure card.
            if (hata.Length > 0) { SonucKart(false, "Vergi / TC No", hata, 0); return; }
            string no = EBelge.Rakam(fs.Get("vkn") + fs.Get("tc"));

            // 1. Yerel mükellef listesi — ağ yok
            var yerel = EfMukellef.Bul(no);
            // The local list is tried first; on a hit, the name field is filled only when it is
            // blank, so a name the user typed is never overwritten.
            if (yerel != null)
            {
                bool adDoldu = false;
                if (yerel.Unvan.Length > 0 && fs.Get("name").Trim().Length == 0) { fs.Set("name", yerel.Unvan); adDoldu = true; }
                // In test or demo mode, with no key under "turmobKey", or with e-documents
                // inactive, only the local result is shown on a 9-second card; otherwise
                // CariDetayDoldur is handed the number and the local title to fill the rest.
                if (TestMode || Tanitim.Acik || A.XV("turmobKey").Trim().Length == 0 || !EBelge.Aktif(A))
                    SonucKart(true, "e-Fatura mükellefi",
                        (yerel.Unvan.Length > 0 ? yerel.Unvan : no) + "\n" + (adDoldu ? "Cari adı dolduruldu. " : "") +
                        "Bu müşteriye e-Fatura kesilir.\nVergi dairesi ve adres GİB listesinde yok; kendiliğinden gelmesi için Ayarlar › e-Belge'ye mali müşavir anahtarı girin.",
                        9000);
                else CariDetayDoldur(fs, no, yerel.Unvan);
                // Returning here keeps the remote query from running after a local hit.
                return;
            }
            // 2. Yerelde yok → Hızlı Bilişim'den sor
            if (TestMode || Tanitim.Acik) { fs.ShowError("Deneme / tanıtım modunda Hızlı Bilişim sorgusu yapılmaz"); return; }
            // The settings reference is captured before the task starts, so the worker uses the
            // object that was current at the time of the click.
            var ayar = A;
            Toast("Hızlı Bilişim'den sorgulanıyor…", BK.Info, 2500);
            // The query runs on a thread-pool task, and its result is passed back through UI
            // because form fields and cards are controls that belong to the UI thread.
            Task.Run(() =>
            {
                var (efatura, unvan, vergiDairesi, hata2) = EBelge.MukellefSorgu(ayar, no, 15);
                UI(() =>
                {
                    // efatura is a nullable bool with three cases: null means the query failed and
                    // hata2 is shown, false means the number is not registered, and true means it
                    // is registered.
                    if (efatura == null) { SonucKart(false, "Sorgulanamadı", hata2, 0); return; }
                    if (efatura == false) { SonucKart(true, "e-Fatura mükellefi değil", no + " GİB e-Fatura mükellef listesinde yok.\nBu müşteriye e-Arşiv fatura kesilir; bilgilerini elle yazın.", 7000); return; }
                    bool adDoldu = false;
                    // fs.IsDisposed is checked because the sheet may have been closed while the
                    // query ran. Unlike the local path, the remote title is passed through Fmt.Up
                    // before it is stored.
                    if (!fs.IsDisposed && unvan.Length > 0 && fs.Get("name").Trim().Length == 0) { fs.Set("name", Fmt.Up(unvan)); adDoldu = true; }
                    SonucKart(true, "e-Fatura mükellefi",
                        (unvan.Length > 0 ? unvan : no) + "\n" + (adDoldu ? "Cari adı dolduruldu. " : "") + "Bu müşteriye e-Fatura kesilir. Vergi dairesi ve adres listede yok; elle yazın.", 8000);
                });
            });
        }

        void CustButton()
        {
            // Digits typed before the key are treated as a customer code; with an empty buffer,
            // the customer picker opens instead.
            if (buf.Length > 0)
            {
                var code = TakeBuf();
                // The display is redrawn right after TakeBuf so it stops showing the consumed
                // input, even if permission is then refused.
                RenderDisp();
                Perm(24, () =>
                {
                    var c = Repo.CustomerByCode(code);
                    if (c == null) { Toast("Müşteri bulunamadı: " + code, BK.Warning, 3500); return; }
                    // EnsureCur creates a cart when none exists, so a customer can be attached
                    // before any item is scanned.
                    EnsureCur();
                    cur.CustId = c.Id; cur.CustName = c.Name; cur.CustTaxNo = c.TaxNo;
                    SaveCur();
                    SetDisp("Müşteri: " + c.Name, "Bakiye", T.Num(c.Balance));
                    RenderCart();
                });
                return;
            }
            ChooseCustomer(null);
        }

        void ChoosePlasiyer(Action after = null)
        {
            Perm(17, () =>
            {
                // The first choice clears the salesperson. Each configured name is marked Selected
                // when it equals the cart's current value, and cur?.Pl copes with there being no
                // cart yet.
                var opts = new List<Choice> { new Choice("Plasiyer Yok", () => SetPl("", after)) { Kind = BK.Secondary } };
                opts.AddRange(A.Plasiyer.Select(p => new Choice(p, () => SetPl(p, after)) { Selected = cur?.Pl == p }));
                ShowSheet(new ChoiceSheet("Plasiyer Seç", new List<(string, List<Choice>)> { ("", opts) }, 230, 78));
            });
        }

        void SetPl(string pl, Action after)
        {
            Perm(30, () =>
            {
                EnsureCur();
                cur.Pl = pl;
                // plasiyeri boş ürün satırlarına sepet plasiyerini uygula
                foreach (var e in cur.Entries) if (e.K == "I" && string.IsNullOrEmpty(e.Pl)) e.Pl = pl;
                SaveCur();
                SetDisp("Plasiyer", pl == "" ? "yok" : pl, "");
                RenderCart();
                // The continuation runs last, only after permission is granted and the change is
                // saved.
                after?.Invoke();
            });
        }

        void LineClick(int i)
        {
            // Clicks are ignored when there is no cart or once `done` is set.
            if (cur == null || done != null) return;
            if (i < 0 || i >= cur.Entries.Count) return;
            // Clicking a selected non-item line again clears the selection (sel becomes -1),
            // whereas an item line stays selected. For example, with sel=3 and entry 3 of kind
            // "I", a second click keeps sel=3.
            sel = sel == i && cur.Entries[i].K != "I" ? -1 : i;  // ürün seçimi arka planda kalır
            RenderCart();
            var e = cur.Entries[i];
            // Only item lines update the display, with the suffix " kg" when Unit is "KG" and "
            // adet" otherwise.
            if (e.K == "I") SetDisp(e.Name, Fmt.Q(e.Qty, e.Unit) + (e.Unit == "KG" ? " kg" : " adet") + " × " + T.Num(e.Price), T.Num(e.LineTotal));
        }

        void LineAction(string act, Btn src = null)
        {
            var e = SelItem();
            if (e == null || done != null) return;
            // silme/plasiyer meşgulken de çalışır
            if (act != "del" && act != "pl" && Busy()) return;

            switch (act)
            {
                case "dec":
                case "inc":
                    Perm(act == "dec" ? 26 : 27, () =>
                    {
                        // KG lines step by 0.1 and all others by 1, and the sum is rounded by
                        // Fmt.R3. For example, a KG line at 0.05 decremented gives -0.05, which is
                        // ≤ 0, so the line is voided rather than stored; an ADET line at 1
                        // decremented gives 0 and is voided too.
                        var step = e.Unit == "KG" ? 0.1m : 1m;
                        var nq = Fmt.R3(e.Qty + (act == "dec" ? -step : step));
                        if (nq <= 0) { VoidLine(); return; }
                        e.Qty = nq; SaveCur(); RenderCart();
                        SetDisp(e.Name, Fmt.Q(e.Qty, e.Unit) + (e.Unit == "KG" ? " kg" : " adet"), T.Num(e.LineTotal));
                    });
                    break;
                case "del":
                    VoidLine();
                    break;
                case "pl":
                    Perm(31, () =>
                    {
                        // Same picker as the cart one, but each choice writes straight to this
                        // line's Pl and never touches the cart value.
                        var ops = new List<Choice> { new Choice("Plasiyer Yok", () => { e.Pl = ""; SaveCur(); RenderCart(); }) { Kind = BK.Secondary } };
                        ops.AddRange(A.Plasiyer.Select(p => new Choice(p, () => { e.Pl = p; SaveCur(); RenderCart(); }) { Selected = e.Pl == p }));
                        ShowSheet(new ChoiceSheet("Satır Plasiyeri · " + e.Name, new List<(string, List<Choice>)> { ("", ops) }, 230, 78));
                    });
                    break;
                case "price":
                    // Negative amounts are ignored; accepted prices are rounded to two decimals by
                    // Fmt.R2 before saving.
                    Perm(9, () => AskNum("Yeni Birim Fiyat · " + e.Name, v => { if (v >= 0) { e.Price = Fmt.R2(v); SaveCur(); RenderCart(); } }, "", 9999999));
                    break;
            }
        }

        /* ═══════════════════════════════════════════════════════════════════════
           SATIŞ SİMÜLASYONU
           Çok sayıda müşteri akışı otomat gibi oynatılır; her belge kaydedilir,
           sonunda ek turlar çalışır ve sonuçlar rapora yazılır.
           ═══════════════════════════════════════════════════════════════════════ */
        static void SimIz(string s)
        {
            // Does nothing until simIz is set, and any exception from writing is swallowed so
            // tracing can never stop a run.
            try { if (simIz != null) System.IO.File.AppendAllText(simIz, $"{DateTime.Now:HH:mm:ss.fff} {s}\n"); }
            catch { }
        }

        public static int Simulasyon(string outDir, int adet, int tohum)
        {
            // Returns 0 when the run recorded no error and 1 otherwise. Any exception escaping the
            // main block is added to Hatalar, so the report is still written and the result
            // becomes 1.
            System.IO.Directory.CreateDirectory(outDir);
            simIz = System.IO.Path.Combine(outDir, "simulasyon_iz.txt");
            // The old trace is deleted so the file holds only this run; a failed delete is
            // ignored.
            try { System.IO.File.Delete(simIz); } catch { }
            SimIz("başladı");
            var log = new StringBuilder();
            var s = new SimDurum();
            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var cs = Environment.GetEnvironmentVariable("OBLALIN_CS");
                // OBLALIN_CS overrides the configured connection string. An empty value falls
                // back to the local config.
                Db.Init(string.IsNullOrEmpty(cs) ? LocalConfig.Load().ConnectionString : cs);
                // The same tohum reproduces the same sequence of random choices for seeding and
                // for customer flows.
                var rnd = new Random(tohum);
                var (custs, urunSayisi) = SimHazirla(rnd, log);
                SimIz("hazırlık bitti");
                var cfg = new LocalConfig { KasaNo = "001", OkcType = SimOkcTipi };
                log.AppendLine("Yazarkasa sürücüsü: " + (SimOkcTipi == "SIMULATOR" ? "simülatör" : SimOkcTipi + " (sahte cihazla mantık testi)"));

                // Form ekranda değil.
                var host = new Form { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
                                      Location = new Point(-4000, -4000), Size = new Size(1366, 768) };
                using (host)
                {
                    var pv = new PosView(cfg, false) { Dock = DockStyle.Fill };
                    host.Controls.Add(pv);
                    host.Show();
                    pv.okc.Connect();          // ayardan seçili sürücü
                    pv.A = Repo.LoadSettings();
                    // First throws when no cashier has a role with All set; SimHazirla adds such a
                    // cashier earlier when none exists.
                    pv.user = pv.A.Cashiers.First(c => pv.A.Roles.TryGetValue(c.Role, out var ro) && ro.All);
                    pv.LoadProducts();
                    pv.CloseAllSheets();

                    // Kasiyerin önüne çıkan her uyarı sayılır.
                    pv.SimBildirim = (m, k) => { if (k == BK.Danger || k == BK.Warning) { var kc = m.Split('\n')[0]; kc = kc.Length > 90 ? kc.Substring(0, 90) : kc; s.Uyari[kc] = s.Uyari.GetValueOrDefault(kc) + 1; } };
                    log.AppendLine($"Kasiyer: {pv.user.Name} · ürün {pv.products.Count} · cari {custs.Count}");

                    // Henüz Z'ye girmemiş eski belgeler Z toplamına katılır.
                    var accZ = Repo.OpenDocs(pv.Kasa);
                    s.ZAdet = accZ.Count;
                    s.ZToplam = accZ.Sum(x => x.Total * x.Sign);
                    if (accZ.Count > 0) log.AppendLine($"Veritabanında Z'ye girmemiş eski belge: {accZ.Count} · toplam {s.ZToplam:N2}");

                    // SIM_YUK must parse as an integer; if it is missing or not numeric it becomes
                    // 0, and the load phase is skipped.
                    int yuk = int.TryParse(Environment.GetEnvironmentVariable("SIM_YUK"), out var y) ? y : 0;

                    // With a load value the customer count doubles. For example, adet=500 and
                    // SIM_YUK=3 give 1000 customers, and the load step runs after customer 500.
                    int toplam = yuk > 0 ? adet * 2 : adet;
                    for (int mu = 1; mu <= toplam; mu++)
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        string senaryo = "?";
                        SimIz($"müşteri {mu} başlıyor");
                        // senaryo stays "?" when SimMusteri throws before returning, so the error
                        // is filed under that key.
                        try { senaryo = pv.SimMusteri(mu, rnd, custs, s); }
                        catch (Exception ex)
                        {
                            // Only the first stack-trace line is kept, so the report stays one
                            // entry per failure.
                            s.Istisna++; s.H(mu, senaryo, "PROGRAM HATASI: " + ex.GetType().Name + ": " + ex.Message + "\n      " + ((ex.StackTrace ?? "").Split('\n').FirstOrDefault())?.Trim());
                        }
                        finally
                        {
                            // A cart still open after a customer is recorded as an error and then
                            // cancelled through SimTemizle. Prompt, buffer, pending and sheet
                            // state are reset so the next customer starts clean.
                            if (pv.cur != null) { s.H(mu, senaryo, "Müşteri bitti ama sepet açık kaldı", new { pv.cur.Type, Live = pv.cur.Live.Count(), Payments = pv.cur.Payments.Count }); pv.SimTemizle(); }
                            pv.prompt = null; pv.buf = ""; pv.ClearPend(); pv.Disarm(); pv.CloseAllSheets(); pv.HideAlert();
                        }
                        s.Sure.Add(sw.Elapsed.TotalMilliseconds);
                        SimIz($"müşteri {mu} bitti · {senaryo} · {sw.ElapsedMilliseconds} ms · hata {s.Hatalar.Count}");
                        s.Senaryo[senaryo] = s.Senaryo.GetValueOrDefault(senaryo) + 1;

                        // A Z round runs every 250 customers, after customer adet and at the last
                        // customer. For example, adet=600 with no load gives rounds at 250, 500
                        // and 600.
                        if (mu % 250 == 0 || mu == adet || mu == toplam) pv.SimZ(mu, s);
                        // Yük ölçümü gerçek akıştan SONRA — boş DB'ye bakmaz
                        if (yuk > 0 && mu == adet) pv.SimYukle(yuk, s, log, adet);
                        Application.DoEvents();     // toast/alarm zamanlayıcıları kuyrukta birikmesin
                    }
                    Thread.Sleep(1500);             // son alarm/toast zamanlayıcıları
                    // The extra rounds run in a fixed order after all customers, on the same view
                    // and state.
                    if (yuk > 0) pv.SimYukOlc(s, log, adet);
                    pv.SimGunSonu(s, log);
                    pv.SimHareket(s, log);
                    pv.SimReyon(s, log);
                    pv.SimCom(s, log);
                    pv.SimYedek(s, log);
                    pv.SimPinKlavye(s, log);
                    pv.SimSinir(s, log);
                    pv.SimEBelge(s, log);
                    host.Close();
                }
            }
            catch (Exception ex) { s.Hatalar.Add("SİMÜLASYON DURDU: " + ex); }

            // Durations are sorted so the 95th percentile can be read by index. For example, 200
            // durations give index (int)(200×0.95)=190.
            var sure = s.Sure.OrderBy(x => x).ToList();
            var rapor = new StringBuilder();
            rapor.AppendLine($"OblaLin satış simülasyonu · {DateTime.Now:dd.MM.yyyy HH:mm} · {adet} müşteri · tohum {tohum} · süre {timer.Elapsed.TotalSeconds:N0} sn");
            rapor.AppendLine(new string('=', 78));
            rapor.AppendLine($"SONUÇ: {(s.Hatalar.Count == 0 ? "HATA YOK" : s.Hatalar.Count + " HATA")} · program hatası (istisna) {s.Istisna}");
            if (sure.Count > 0)
                rapor.AppendLine($"Müşteri başına süre: ortalama {sure.Average():N0} ms · %95 {sure[(int)(sure.Count * 0.95)]:N0} ms · en uzun {sure[sure.Count - 1]:N0} ms");
            rapor.AppendLine($"Tamamlanan belge {s.GunAdet} · belge iptali {s.GunIptal} · satır iptali {s.GunSatirIptal}");
            rapor.AppendLine($"Ciro {s.GunToplam:N2} (nakit {s.GunNakit:N2} · kart {s.GunKart:N2} · veresiye {s.GunVeresiye:N2})");

            rapor.AppendLine();
            rapor.AppendLine("SENARYOLAR");
            foreach (var kv in s.Senaryo.OrderByDescending(x => x.Value)) rapor.AppendLine($"  {kv.Value,5}  {kv.Key}");

            rapor.AppendLine();
            rapor.AppendLine("HATALAR");
            if (s.Hatalar.Count == 0) rapor.AppendLine("  yok");
            foreach (var h in s.Hatalar) rapor.AppendLine("  " + h);

            rapor.AppendLine();
            rapor.AppendLine("KASİYERE GÖSTERİLEN UYARILAR (beklenen uyarılar dahil)");
            // Only the 40 most frequent warning texts are listed, highest count first.
            foreach (var kv in s.Uyari.OrderByDescending(x => x.Value).Take(40)) rapor.AppendLine($"  {kv.Value,5}  {kv.Key}");

            rapor.AppendLine();
            rapor.AppendLine("AYRINTI");
            rapor.Append(log);
            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "simulasyon.txt"), rapor.ToString(), Encoding.UTF8);
            return s.Hatalar.Count == 0 ? 0 : 1;
        }

        /// <summary>Veritabanı doğrudan hazırlanır: 3000 ürün, KG olanlar var, 1000 cari.
        /// Baskı ve onay ayarları simülasyona uygun kapatılır.</summary>
        static (List<Customer> custs, int urunSayisi) SimHazirla(Random rnd, StringBuilder rapor)
        {
            var st = Repo.LoadSettings();
            // 4 KDV'li departman
            st.Depts = new List<Dept> { new Dept{No=1,Vat=1,Name="TEMEL GIDA"}, new Dept{No=2,Vat=10,Name="GIDA"}, new Dept{No=3,Vat=20,Name="GENEL"}, new Dept{No=4,Vat=0,Name="ISTISNA"} };
            st.Banks = new List<Bank> { new Bank{Label="1 - ZİRAAT BANKASI",BkmNo="10"}, new Bank{Label="2 - KREDİ 2",BkmNo="64"}, new Bank{Label="3 - KREDİ 3",BkmNo="62"} };
            // These options are fixed for every run regardless of what was stored.
            foreach (var (k, v) in new[] { ("payConfirm", false), ("cancelNoNote", true), ("custRequired", false), ("plasiyerCheck", false), ("holdActive", true),
                                           ("showReceipt", false), ("drawerEachDoc", false), ("returnCust", false), ("zBlockHeld", true), ("mergeQty", false) })
                st.Opt[k] = v;
            // Tam yetkili kasiyer yoksa eklenir
            if (!st.Cashiers.Any(c => st.Roles.TryGetValue(c.Role, out var ro) && ro.All))
            {
                // An existing full-rights role is reused; role "A" is created only when none
                // exists.
                var rol = st.Roles.FirstOrDefault(r => r.Value.All).Key;
                if (rol == null) { rol = "A"; st.Roles[rol] = new Role { Name = "YÖNETİCİ", All = true }; }
                st.Cashiers.Add(new Cashier { Name = "SİMÜLASYON", Pass = "4321", Role = rol, Code = "0099" });
            }
            if (st.X == null) st.X = new Dictionary<string, string>();
            // Baskı kapalı.
            st.X["prnRapor"] = "YOK";
            st.X["ebLisans"] = Lisans.EbelgeKodUret(Lisans.CihazKodu(), DateTime.Today.AddYears(1));
            st.X["integrator"] = "Hızlı Bilişim"; st.X["entKullanici"] = "SIM"; st.X["entParola"] = "SIM"; st.X["entApiKey"] = "SIM"; st.X["entSifreli"] = "1";
            // Firm fields are written only when blank, so real firm data is kept.
            foreach (var (k, v) in new[] { ("unvan", "SİMÜLASYON MARKET"), ("vergiNo", "1234567890"), ("faturaSeri", "FEB"), ("arsivSeri", "AEB") })
                if (string.IsNullOrWhiteSpace(st.FirmVal(k))) st.Firm[k] = v;
            Repo.SaveSettings(st);

            var urunler = new List<Product>();
            string[] ad = { "EKMEK", "SÜT", "YOĞURT", "PEYNİR", "ZEYTİN", "DOMATES", "BİBER", "ELMA", "MUZ", "DETERJAN",
                            "ŞAMPUAN", "ÇAY", "ŞEKER", "UN", "MAKARNA", "PİRİNÇ", "SU", "KOLA", "ÇİKOLATA", "BİSKÜVİ" };
            var tekFiyat = new[] { 0.01m, 0.33m, 0.99m, 1m, 2.5m, 4.75m, 9.99m, 12.35m, 19.9m, 37.45m, 49.99m, 99.9m,
                                   149.95m, 249.5m, 499.99m, 1234.56m, 3333.33m };
            for (int i = 1; i <= 3000; i++)
            {
                // Every 7th product is sold by weight, which gives 428 KG products out of 3000.
                bool kg = i % 7 == 0;
                // One draw in four takes a fixed price from tekFiyat. Otherwise the price is
                // random up to 600 for KG or 300 for other units, plus 0.5 and rounded to two
                // places. For example, NextDouble 0.1234 on a unit item gives 37.02+0.5 = 37.52.
                decimal fiyat = rnd.Next(4) == 0 ? tekFiyat[rnd.Next(tekFiyat.Length)]
                    : Math.Round((decimal)(rnd.NextDouble() * (kg ? 600 : 300)) + 0.5m, 2);
                // For i=1, Code is "869100000001" and Plu is "100001"; all three price slots get
                // the same value.
                urunler.Add(new Product { Code = "869" + (100000000 + i), Plu = (100000 + i).ToString(),
                    Name = $"{ad[i % ad.Length]} {i}" + (kg ? " KG" : ""), Unit = kg ? "KG" : "ADET", Dept = 1 + rnd.Next(4),
                    Prices = new[] { fiyat, fiyat, fiyat } });
            }
            Repo.UpsertProducts(urunler, null);

            var custs = Repo.Customers();
            // Customers are only topped up to 1000, and existing ones are kept. Every third index
            // gets an 11-digit TaxNo and the others a 10-digit one.
            for (int i = custs.Count; i < 1000; i++)
                Repo.SaveCustomer(new Customer { Name = $"SİM MÜŞTERİ {i + 1}", Phone = "05" + rnd.Next(10000000, 99999999) + rnd.Next(10, 99),
                    TaxNo = i % 3 == 0 ? (10000000000L + rnd.Next(1, 999999999)).ToString() : (1000000000L + rnd.Next(1, 999999999)).ToString() });
            // The list is reloaded so the customers saved in this call are returned with the rest.
            custs = Repo.Customers();
            rapor.AppendLine($"Hazırlık: {urunler.Count} ürün (KG {urunler.Count(p => p.Unit == "KG")}), {custs.Count} cari, departman KDV %1/%10/%20/%0");
            return (custs, urunler.Count);
        }

        void SimBekle()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Pumps the message loop while closing is set, giving up after 15 seconds and noting
            // the timeout in the trace.
            while (closing && sw.ElapsedMilliseconds < 15000) { Application.DoEvents(); Thread.Sleep(1); }
            if (closing) SimIz("ÖKC kapanışı 15 sn'de bitmedi");
        }

        void SimTemizle()
        {
            if (cur == null) return;
            // An open receipt on the device is cancelled before the cart is dropped, and SaveCur
            // then persists the empty state.
            if (cur.OkcOpen) okc.CancelReceipt();
            cur = null; sel = -1;
            SaveCur();
        }

        Product SimUrun(Random r, bool? kg = null)
        {
            // Makes up to 50 random draws, skipping products whose unit does not match kg when a
            // filter is given and those with a zero price. After that, it falls back to the first
            // product with a positive price, whatever its unit.
            for (int t = 0; t < 50; t++)
            {
                var p = products[r.Next(products.Count)];
                if (kg != null && (p.Unit == "KG") != kg.Value) continue;
                if (PriceOf(p) > 0) return p;
            }
            return products.First(p => PriceOf(p) > 0);
        }
    }
}
