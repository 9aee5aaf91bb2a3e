/*
 * Records payments on the open receipt, cancels a whole receipt, backs the customer-card form with
 * small handler objects, and times load-test steps. For fiscal receipts, AddPayment charges the
 * device before it adds the payment to cur.Payments; CancelAllFlow cancels the device receipt
 * before it logs the cancel and clears the cart state. CustomerEditor holds the state that the
 * form's handlers share. UpdateIdStatus may find a stored card for a complete id number, autofill
 * the form from it and set hedef, and Save then updates that card instead of creating a new one.
 * IdBoxGuard filters the id boxes and drives UpdateIdStatus, while TaxpayerLookup fills
 * still-empty fields from a taxpayer query. LoadTest runs each step through Measure, which appends
 * one timed line to a report.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;
using FastReport;
using OblaLin.Okc;

namespace OblaLin
{
    /// <summary>Tüm form (ekran fonksiyonları) PosView'de; bu dosyada: satış akışı, ödeme, belge iptali, cari kartı.</summary>
    public partial class PosView : Control
    {
        // ------------------------------------------------------------------ satış akışı
        // AddProduct PosView.SatisIslemleri.cs'de (tartı, izinler, limitler); miktar birleştirme ve bölüm KDV'si oraya alındı.

        // ------------------------------------------------------------------ ödeme
        /// <summary>Ödemeyi mali belgede ÖKC'ye işler ve belgeye ekler; kalan kalmazsa belgeyi kapatır.</summary>
        void AddPayment(string type, decimal a, int bank, string label, string refCode)
        {
            // If no device receipt can be ensured, nothing is recorded; the cart is only redrawn.
            if (!EnsureOkcReceipt()) { RenderCart(); return; }
            // Only fiscal document types go to the device; other types record the payment in the
            // document alone.
            if (OkcFactory.IsFiscal(cur.Type))
            {
                OkcResult r = okc.Pay(PayTypeOf(type), a, bank, label);
                // A device failure returns before cur.Payments changes, so the document and the
                // device never disagree about this payment.
                if (!r.Ok) { OkcErr(r); RenderCart(); return; }
            }
            cur.Payments.Add(new Payment { Type = type, Label = label, Amount = a, Bank = bank, Ref = refCode ?? "" });
            // The payment is persisted before the balance is checked, so it is kept whichever
            // branch follows.
            SaveCur();
            var c = cur.Calc();
            // Zero or a negative remainder both close the document, so an overpayment also ends
            // the sale here instead of showing a remaining amount.
            if (c.Remain <= decimal.Zero) { TryClose(); return; }
            SetDisp(label + " " + T.Money(a), "Kalan", T.Num(c.Remain));
            RenderCart();
        }

        // ------------------------------------------------------------------ iptal
        /// <summary>BELGE İPTALİ: açıklama sorar (ayarla kapatılabilir), açık fişi iptal eder ve iptali kaydeder.</summary>
        void CancelAllFlow()
        {
            // An empty document has nothing to cancel and never reaches the device.
            if (cur.Entries.Count == 0) { Toast("İptal edilecek kalem yok"); return; }
            // The total is read now because Iptal sets cur to null, and the cancel record needs
            // this amount.
            decimal total = cur.Calc().Total;

            // Shared by the no-note path and the note form's callback, so both cancel in the same
            // order.
            void Iptal(string note)
            {
                // Only an open device receipt is cancelled; on failure the method returns with cur
                // intact, so no cancel is logged for a receipt that is still open.
                if (cur.OkcOpen)
                {
                    OkcResult cr = okc.CancelReceipt();
                    if (!cr.Ok) { OkcErr(cr); RenderCart(); return; }
                }
                // Test mode skips both the cancel record and the movement update.
                if (!TestMode)
                {
                    // cur is passed here, before the next lines clear it.
                    Repo.AddCancel(Kasa, total, user?.Name ?? "", note, cur);
                    Hareket.Anlik(A, cfg);
                }
                // Clearing cur and then calling SaveCur persists the empty state, so the cancelled
                // document does not come back.
                cur = null;
                sel = -1;
                SaveCur();
                // Prompt, typed buffer and pending input are reset so no half-entered value
                // carries over to the next sale.
                prompt = null;
                buf = "";
                ClearPend();
                SetDisp("Belge iptal edildi", "", "");
                Toast("Belge iptal edildi.", BK.Success, 2000);
                RenderCart();
            }

            // With the cancelNoNote option the note form is skipped and an empty note is stored.
            if (A.O("cancelNoNote")) { Iptal(""); return; }
            // The callback returns null in every case, so no note is ever rejected, including an
            // empty one.
            ShowSheet(new FormSheet("İptal Açıklaması",
                new List<Fld> { new Fld { Key = "n", Label = "Açıklama" } },
                v => { Iptal(v["n"]); return null; },
                "İptal Et", true));
        }

        // ------------------------------------------------------------------ cari kartı
        /// <summary>Cari kartı formunun durumu ve olayları.</summary>
        sealed class CustomerEditor
        {
            /// <summary>
            /// When true, Save applies invoice id rules and attaches the saved card to the current
            /// document, creating one if needed.
            /// </summary>
            public bool faturaIcin;
            /// <summary>
            /// The card opened for editing. ClearAutoFill resets hedef to it, and UpdateIdStatus
            /// searches stored cards only while it is null.
            /// </summary>
            public Customer c;
            /// <summary>
            /// Compared in Save with the typed tax number; together with gTc it decides whether id
            /// validation can be skipped.
            /// </summary>
            public string gno;
            public bool gTc;
            public PosView view;
            public FormSheet fs;
            /// <summary>
            /// The card that Save writes into; a new Customer is created when this is null.
            /// UpdateIdStatus points it at a stored match.
            /// </summary>
            public Customer hedef;
            /// <summary>
            /// Runs only after a successful save.
            /// </summary>
            public Action after;
            public PickBox pbIl;
            public PickBox pbIlce;
            public TextBox tb;
            public TextBox epb;
            /// <summary>
            /// Field key mapped to the value AutoFill last wrote, used to tell untouched autofilled
            /// text from user edits.
            /// </summary>
            public Dictionary<string, string> oto;
            /// <summary>
            /// The last complete id number UpdateIdStatus acted on; autofill is redone only when
            /// this changes.
            /// </summary>
            public string sonNo;

            /// <summary>Kaydet: hata varsa kısa mesajı döner, yoksa null.</summary>
            public string Save(Dictionary<string, string> v)
            {
                string vkn = v["vkn"].Trim();
                string tc = v["tc"].Trim();
                // On a non-invoice edit that leaves the tax number equal to gno, with no TC typed
                // and gTc false, the unchanged stored number is not validated again.
                bool ayni = !faturaIcin && c != null && tc.Length == 0 && vkn == gno && !gTc;
                // An empty string means the id passed; KimlikNoHatasi is also given faturaIcin, so
                // invoice rules can differ.
                string hata = ayni ? "" : EBelge.KimlikNoHatasi(vkn, tc, faturaIcin);
                if (hata.Length > 0)
                {
                    view.SonucKart(false, vkn.Length > 0 && tc.Length == 0 ? "Vergi no hatalı" : tc.Length > 0 && vkn.Length == 0 ? "TC kimlik no hatalı" : "Vergi / TC No", hata, 0);
                    // The card shows the full text; the caller gets only its first line as the
                    // short message.
                    return hata.Split('\n')[0];
                }

                var eksik = new List<(string Key, string Label)>();
                // Either number satisfies the id requirement; the ayni case already has one
                // stored.
                if (!ayni && vkn.Length + tc.Length == 0) eksik.Add(("vkn", "Vergi no ya da TC kimlik no"));
                // Code, TC and e-mail are not in this list, so they may stay empty at this step.
                foreach (var (k, ad) in new[] { ("name", "Cari Adı / Ünvan"), ("phone", "Telefon"), ("vd", "Vergi Dairesi"), ("adres", "Adres"), ("il", "İl"), ("ilce", "İlçe") })
                    if (string.IsNullOrWhiteSpace(v[k])) eksik.Add((k, ad));
                if (eksik.Count > 0)
                {
                    view.SonucKart(false, "Eksik bilgi", "Şu alanlar boş bırakılamaz:\n" + string.Join(", ", eksik.Select(x => x.Label)) + ".", 0);
                    // Focus goes to the first missing field, following the order of the list
                    // above.
                    fs.Odak(eksik[0].Key, false);
                    if (eksik.Count != 1)
                        return eksik.Count + " alan boş: " + string.Join(", ", eksik.Select(x => x.Label));
                    return eksik[0].Label + " boş bırakılamaz";
                }

                // Returns the normalised phone and an error text; an empty error means the phone
                // is accepted.
                var (tel, telHata) = EBelge.TelefonDuzelt(v["phone"]);
                if (telHata.Length > 0)
                {
                    view.SonucKart(false, "Telefon hatalı", telHata, 0);
                    fs.Odak("phone", true);
                    return telHata.Split('\n')[0];
                }

                // The tax number takes precedence when both are typed.
                string no = vkn.Length > 0 ? vkn : tc;
                var liste = Repo.Customers();
                // hedef is set when editing or after a stored match, so only a truly new id
                // creates a new card.
                Customer cu = hedef ?? new Customer();
                if (no.Length > 0)
                {
                    // Stored numbers are compared as digits only, and blank ones and the card
                    // itself are skipped, so re-saving the same card never collides with itself.
                    var diger = liste.FirstOrDefault(x => x.Id != cu.Id && EBelge.Rakam(x.TaxNo) == no && x.TaxNo.Trim().Length > 0);
                    if (diger != null)
                    {
                        view.SonucKart(false, "Bu no başka kartta", no + " numarası «" + diger.Name + "» (cari kodu " + diger.Code + ") kartında kayıtlı.\nAynı vergi / TC no ile ikinci kart açılmaz.", 0);
                        return "Bu vergi / TC no başka cari kartta kayıtlı";
                    }
                }

                string code = v["code"].Trim();
                if (code.Length == 0)
                    code = (Math.Max(1000L, liste.Select(x => long.TryParse(x.Code, out long r) ? r : 0L).DefaultIfEmpty(0L).Max()) + 1L).ToString();
                if (liste.Any(x => x.Code == code && x.Id != cu.Id)) return "Bu cari kodu kullanılıyor";
                // Length is checked after upper-casing, on the same text that is stored.
                if (Fmt.Up(v["adres"].Trim()).Length > 60) return "Adres en çok 60 karakter olabilir";

                // Every check returns before this point, so a rejected save leaves cu unchanged.
                cu.Code = code;
                cu.Name = Fmt.Up(v["name"].Trim());
                cu.Phone = tel;
                cu.TaxNo = no;
                cu.TaxOffice = Fmt.Up(v["vd"].Trim());
                cu.Address = Fmt.Up(v["adres"].Trim());
                cu.City = Fmt.Up(v["il"].Trim());
                cu.District = Fmt.Up(v["ilce"].Trim());
                cu.Email = EBelge.EpostaKucuk(v["eposta"]);
                Repo.SaveCustomer(cu);

                // An invoice needs a document to attach the customer to, so one is ensured first.
                if (faturaIcin) view.EnsureCur();
                // Invoice saves always attach; otherwise the document is updated only when it
                // already references this card, and a zero Id never matches.
                if (view.cur != null && (faturaIcin || (view.cur.CustId == cu.Id && cu.Id != 0)))
                {
                    view.cur.CustId = cu.Id;
                    view.cur.CustName = cu.Name;
                    view.cur.CustTaxNo = cu.TaxNo;
                    // The e-document fields are emptied along with the customer fields, so values
                    // set before this save do not stay on the document.
                    view.cur.EbTip = "";
                    view.cur.EbAlias = "";
                    view.cur.EbVkn = "";
                    if (faturaIcin)
                    {
                        // Only the invoice path persists and redraws; in the other path the
                        // customer fields on cur change in memory only.
                        view.SaveCur();
                        view.SetDisp("Müşteri: " + cu.Name, "Bakiye", T.Num(cu.Balance));
                        view.RenderCart();
                    }
                }
                after?.Invoke();
                return null;
            }

            /// <summary>Boş bırakılabilen alanlar.</summary>
            public bool IsOptional(string k)
            {
                // && binds before ||, so the code field is always optional and TC is optional only
                // while a tax number is typed.
                return k == "code" || k == "tc" && fs.Get("vkn").Trim().Length > 0;
            }

            /// <summary>Seçili ile göre ilçe listesini doldurur.</summary>
            public void FillDistricts(string secili, bool bilinmeyeniKoru)
            {
                // The first option has an empty key and a prompt that depends on whether a city is
                // picked.
                var secenekler = new List<(string, string)> { ("", pbIl.Value.Length == 0 ? "Önce il seçin…" : "İlçe seçin…") };
                secenekler.AddRange(IlIlce.Ilceler(pbIl.Value).Select(x => (x, x)));
                secili = Fmt.Up(secili ?? "").Trim();
                // A district that is not in the list is either added as an extra option or
                // dropped, depending on bilinmeyeniKoru.
                if (secili.Length > 0 && !secenekler.Any(o => o.Item1 == secili))
                {
                    if (bilinmeyeniKoru) secenekler.Add((secili, secili));
                    else secili = "";
                }
                pbIlce.SetOptions(secenekler, secili);
            }

            public void CityChanged()
            {
                // Passing false drops a district that belongs to the previous city instead of
                // keeping it as an unknown option.
                FillDistricts(pbIlce.Value, false);
            }

            public void CityPicked()
            {
                // Deferred so it runs after the pick event finishes; the form may have closed
                // meanwhile, hence the disposal check.
                view.BeginInvoke((Action)(() =>
                {
                    // The district picker opens only when a city is chosen and no district is set
                    // yet.
                    if (!fs.IsDisposed && pbIl.Value.Length > 0 && pbIlce.Value.Length == 0) pbIlce.Ac();
                }));
            }

            public void DistrictPicked()
            {
                view.BeginInvoke((Action)(() =>
                {
                    if (!fs.IsDisposed) fs.Odak("eposta", true);
                }));
            }

            /// <summary>Telefon kutusunda yalnız rakam (en çok 12).</summary>
            public void PhoneChanged(object s2, EventArgs e2)
            {
                // Keeps the first 12 digits. Example: "0532 12" becomes "053212", and a caret at 7
                // is clamped to 6.
                string temiz = new string(tb.Text.Where(char.IsDigit).Take(12).ToArray());
                // Text is set only when it differs, so the TextChanged raised by the assignment
                // sees equal text and stops.
                if (temiz != tb.Text)
                {
                    int poz = tb.SelectionStart;
                    tb.Text = temiz;
                    tb.SelectionStart = Math.Min(poz, temiz.Length);
                }
            }

            /// <summary>E-posta küçük harfe çevrilir.</summary>
            public void EmailChanged(object s2, EventArgs e2)
            {
                string temiz = EBelge.EpostaKucuk(epb.Text);
                // Same rewrite-only-on-change pattern as PhoneChanged, keeping the caret within
                // the new length.
                if (temiz != epb.Text)
                {
                    int poz = epb.SelectionStart;
                    epb.Text = temiz;
                    epb.SelectionStart = Math.Min(poz, temiz.Length);
                }
            }

            /// <summary>Alanı otomatik doldurur; elle yazılmış değerin üstüne yalnız istenirse yazar.</summary>
            public void AutoFill(string k, string val, bool uzerine)
            {
                if (val == null) val = "";
                // An empty value never overwrites anything.
                if (val.Length == 0) return;
                string mevcut = fs.Get(k).Trim();
                if (mevcut.Length > 0 && !uzerine)
                {
                    // Without uzerine, a non-empty field is overwritten only while it still holds
                    // exactly what AutoFill last put there, so text typed by the user is kept.
                    if (!oto.TryGetValue(k, out string onceki) || onceki != mevcut) return;
                }
                fs.Set(k, val);
                // The value is read back after Set, so the stored value matches what a later Get
                // returns.
                oto[k] = fs.Get(k).Trim();
            }

            /// <summary>Otomatik doldurulmuş ve değiştirilmemiş alanları temizler.</summary>
            public void ClearAutoFill()
            {
                foreach (var kv in oto.ToList())
                {
                    // Only fields still equal to their autofilled value are cleared; fields the
                    // user edited keep their text.
                    if (fs.Get(kv.Key).Trim() == kv.Value) fs.Set(kv.Key, "");
                }
                oto.Clear();
                // Reset so a later save does not write into a card matched for an earlier number.
                hedef = c;
            }

            /// <summary>Vergi / TC no durumunu gösterir; tam numarada kayıtlı cariyi ve mükellefiyeti bulur.</summary>
            public void UpdateIdStatus()
            {
                // Can be called from text events after the form is gone.
                if (fs.IsDisposed) return;
                string vkn = fs.Get("vkn").Trim();
                string tc = fs.Get("tc").Trim();
                string no = "";
                InputBox kVkn = fs.Kutu("vkn");
                if (kVkn != null)
                {
                    InputBox kTc = fs.Kutu("tc");
                    if (kTc != null)
                    {
                        // A box is disabled only while it is empty and the other box has text, so
                        // exactly one id kind can be entered.
                        kVkn.Enabled = tc.Length == 0 || vkn.Length > 0;
                        kTc.Enabled = vkn.Length == 0 || tc.Length > 0;
                        kVkn.Box.PlaceholderText = kVkn.Enabled ? "" : "TC no yazıldı";
                        kTc.Box.PlaceholderText = kTc.Enabled ? "" : "vergi no yazıldı";
                        kVkn.Invalidate();
                        kTc.Invalidate();
                    }
                }

                // no stays empty unless exactly 10 tax digits or 11 TC digits are present.
                // Example: tax "12345" shows "VERGİ NO: 5 / 10 HANE" with "5 hane eksik".
                if (vkn.Length > 0 && tc.Length > 0)
                {
                    no = "";
                    fs.Rozet("YALNIZ BİRİNİ YAZIN", "Şirket: vergi no · Şahıs: TC kimlik no", T.Red);
                }
                else if (vkn.Length > 10)
                    fs.Rozet("VERGİ NO 10 HANE OLMALI", vkn.Length + " hane yazıldı, " + (vkn.Length - 10) + " hane fazla", T.Red);
                else if (tc.Length > 11)
                    fs.Rozet("TC KİMLİK NO 11 HANE OLMALI", tc.Length + " hane yazıldı, " + (tc.Length - 11) + " hane fazla", T.Red);
                else if (!vkn.All(char.IsDigit) || !tc.All(char.IsDigit))
                    fs.Rozet("YALNIZ RAKAM YAZIN", "", T.Red);
                else if (vkn.Length == 10)
                    no = vkn;
                else if (tc.Length == 11)
                    no = tc;
                else if (vkn.Length + tc.Length > 0)
                    fs.Rozet(vkn.Length > 0 ? "VERGİ NO: " + vkn.Length + " / 10 HANE" : "TC KİMLİK NO: " + tc.Length + " / 11 HANE",
                        (vkn.Length > 0 ? 10 - vkn.Length : 11 - tc.Length) + " hane eksik", T.Mix(T.Muted, T.Bg2, 0.35f));
                else
                    fs.Rozet("", "", null);

                // Typing the 11th TC digit runs the steps below once. Further changes that keep
                // the same complete number do nothing, and dropping back to an incomplete number
                // clears the autofill.
                if (no == sonNo) return;
                sonNo = no;
                ClearAutoFill();
                fs.Kutu("vkn")?.Renk(Color.Empty, Color.Empty);
                fs.Kutu("tc")?.Renk(Color.Empty, Color.Empty);
                if (no.Length == 0) return;

                Customer kayitli = null;
                // Stored cards are searched only for a new card; an edited card keeps its own
                // identity.
                if (c == null)
                {
                    try
                    {
                        kayitli = Repo.Customers().FirstOrDefault(x => x.TaxNo.Trim().Length > 0 && EBelge.Rakam(x.TaxNo) == no);
                    }
                    catch (Exception ex)
                    {
                        // A lookup error is logged without a message, and the form continues as if
                        // there were no match.
                        Log.Sessiz(ex, "EditCustomer");
                    }
                }
                if (kayitli != null)
                {
                    // Save will update this stored card, and its duplicate check skips it.
                    hedef = kayitli;
                    AutoFill("name", kayitli.Name, true);
                    AutoFill("phone", kayitli.Phone, true);
                    AutoFill("vd", kayitli.TaxOffice, true);
                    AutoFill("adres", kayitli.Address, true);
                    AutoFill("il", Fmt.Up(kayitli.City ?? "").Trim(), true);
                    AutoFill("ilce", Fmt.Up(kayitli.District ?? "").Trim(), true);
                    AutoFill("eposta", kayitli.Email, true);
                    AutoFill("code", kayitli.Code, true);
                }

                // A null result means the number is not in the taxpayer list.
                EfMukellef.Kayit mukellef = EfMukellef.Bul(no);
                string ek = kayitli != null ? " · kayıtlı müşteri, kartı güncellenir" : "";
                // A 10-digit number belongs to the tax box; an 11-digit number belongs to the TC
                // box.
                InputBox kutu = fs.Kutu(no.Length == 10 ? "vkn" : "tc");
                if (mukellef != null)
                {
                    // The list name fills in only an empty or still-autofilled name, and only when
                    // no stored card supplied one.
                    if (kayitli == null) AutoFill("name", mukellef.Unvan, false);
                    fs.Rozet("E-FATURA MÜKELLEFİ", "Bu müşteriye e-Fatura kesilir" + ek, EfYesil);
                    kutu?.Renk(T.Mix(T.Surface2, EfYesil, 0.42f), EfYesil);
                }
                else if (EfMukellef.Durum().Item2 > 0)
                {
                    fs.Rozet("E-ARŞİV FATURA", "e-Fatura mükellefi değil; e-Arşiv fatura kesilir" + ek, T.Blue);
                    kutu?.Renk(T.Mix(T.Surface2, T.Blue, 0.42f), T.Blue);
                }
                else
                {
                    fs.Rozet(kayitli != null ? "KAYITLI MÜŞTERİ" : "MÜKELLEF LİSTESİ YOK",
                        kayitli != null ? "Kartı güncellenir" : "e-Fatura / e-Arşiv ayrımı satışta sorgulanır",
                        T.Mix(T.Muted, T.Bg2, 0.35f));
                }
            }

            public void PickExisting()
            {
                // The form closes before the customer chooser opens.
                fs.Close();
                view.ChooseCustomer(null);
            }

            public void FetchFromTaxNo()
            {
                view.CariVergiNodanGetir(fs);
            }
        }

        /// <summary>Vergi / TC no kutusu: yalnız rakam, eksik hanede uyarı.</summary>
        sealed class IdBoxGuard
        {
            /// <summary>
            /// The box being guarded; enCok is its digit limit and kk is its field key, "vkn" or
            /// "tc".
            /// </summary>
            public InputBox kb;
            public int enCok;
            public string kk;
            public CustomerEditor form;

            public void TextChanged(object s2, EventArgs e2)
            {
                string temiz = new string(kb.Box.Text.Where(char.IsDigit).Take(enCok).ToArray());
                if (temiz != kb.Box.Text)
                {
                    int poz = kb.Box.SelectionStart;
                    kb.Box.Text = temiz;
                    kb.Box.SelectionStart = Math.Min(poz, temiz.Length);
                    // Returns because setting Text raises this handler again, and that second call
                    // updates the status using the cleaned text.
                    return;
                }
                try
                {
                    form.UpdateIdStatus();
                }
                catch (Exception ex)
                {
                    // Errors are logged so typing is never interrupted.
                    Log.Write("CARİ FORMU: " + ex.Message);
                }
            }

            public void Left(object s2, EventArgs e2)
            {
                int n = kb.Box.Text.Trim().Length;
                // An empty or full-length box needs no warning.
                if (n == 0 || n == enCok) return;
                // Deferred so the focus change that raised Leave finishes first.
                form.view.BeginInvoke((Action)WarnIncomplete);
            }

            void WarnIncomplete()
            {
                // Conditions are checked again at run time; no warning is shown if the form
                // closed, another sheet is on top, or an alert is already visible.
                if (form.fs.IsDisposed || form.view.TopSheet != form.fs || form.view.alertCard.Visible) return;
                int n = kb.Box.Text.Trim().Length;
                if (n == 0 || n == enCok) return;
                // Example: 7 of 10 tax digits shows "Vergi no eksik" and moves focus back to the
                // box.
                form.view.SonucKart(false, kk == "vkn" ? "Vergi no eksik" : "TC kimlik no eksik",
                    EBelge.KimlikNoHatasi(kk == "vkn" ? kb.Box.Text : "", kk == "tc" ? kb.Box.Text : "", false), 0);
                form.fs.Odak(kk, true);
            }
        }

        /// <summary>e-Fatura mükellef bilgisini sorgular, formdaki boş alanları doldurur.</summary>
        sealed class TaxpayerLookup
        {
            public Ayarlar a;
            public string no;
            public PosView view;
            public string unvan;
            public FormSheet fs;

            public void Run()
            {
                var r = EBelge.MukellefDetay(a, no, 20);
                // Controls are touched only inside this callback.
                view.UI(() =>
                {
                    // Without details the taxpayer is still reported. This runs before the
                    // disposal check, so it shows even if the form is gone.
                    if (r.Item1 == null)
                    {
                        view.SonucKart(true, "e-Fatura mükellefi", (unvan.Length > 0 ? unvan : no) + "\nBu müşteriye e-Fatura kesilir. Adres bilgisi alınamadı: " + r.Item2, 8000);
                        return;
                    }
                    if (fs.IsDisposed) return;
                    FillEmpty("name", r.Item1.Unvan);
                    FillEmpty("vd", r.Item1.VergiDairesi);
                    FillEmpty("adres", r.Item1.Adres);
                    FillEmpty("il", Fmt.Up(r.Item1.Il ?? "").Trim());
                    FillEmpty("ilce", Fmt.Up(r.Item1.Ilce ?? "").Trim());
                    view.SonucKart(true, "Bilgiler getirildi", (unvan.Length > 0 ? unvan : r.Item1.Unvan) + "\nVergi dairesi ve adres dolduruldu. Telefon kayıtlarda yok; elle yazın.", 7000);
                });
            }

            void FillEmpty(string k, string v)
            {
                // Only empty fields are filled, so anything the user typed is kept.
                if (v.Length > 0 && fs.Get(k).Trim().Length == 0) fs.Set(k, v);
            }
        }

        // ------------------------------------------------------------------ yük testi
        /// <summary>Yük testi adımları: her adımın süresi rapora yazılır.</summary>
        sealed class LoadTest
        {
            public SimDurum d;
            public StringBuilder rapor;
            public PosView view;
            public DateTime bugun;
            public DateTime eski;

            public void Measure(string ad, Func<string> job)
            {
                var sw = Stopwatch.StartNew();
                string sonuc;
                // Exceptions are caught so one failing step is reported and later steps still run.
                try
                {
                    sonuc = job();
                }
                catch (Exception ex)
                {
                    sonuc = "HATA: " + ex.Message;
                    d.H(0, "yük testi", ad + ": " + ex.Message, null);
                }
                // The name is left-aligned in 46 columns and the milliseconds are right-aligned in
                // 8 with thousands separators.
                rapor.AppendLine($"  {ad,-46} {sw.ElapsedMilliseconds,8:N0} ms   {sonuc}");
            }

            public string NextDocNo()
            {
                // Next number across sales and cancels for this register, or 1 when there are
                // none; a non-numeric register makes int.Parse throw, which Measure records.
                return Convert.ToString(Db.Scalar("SELECT ISNULL(MAX(BELGENO),0)+1 FROM TBL_PM_FIS WHERE KASANO=@k AND TUR IN ('SATIS','IPTAL')",
                    new (string, object)[] { ("@k", int.Parse(view.Kasa)) }));
            }

            public string UnreportedCount()
            {
                return Repo.ZsizKayit(view.Kasa).ToString();
            }

            public string TodayDocs()
            {
                // A one-day window starting at bugun.
                return Repo.Docs(view.Kasa, bugun, bugun.AddDays(1d), 100000, true, false).Count + " belge";
            }

            public string OldDayDocs()
            {
                return Repo.DocsBetween(view.Kasa, eski, eski.AddDays(1d), false).Count + " belge";
            }

            public string OldMonthDocs()
            {
                // Thirty days starting at eski.
                return Repo.DocsBetween(view.Kasa, eski, eski.AddDays(30d), false).Count + " belge";
            }

            public string ReportToday()
            {
                // Returns an empty result, so only the time appears in the report.
                Hareket.Uret(view.A, view.cfg, bugun, bugun);
                return "";
            }

            public string ReportOldDay()
            {
                Hareket.Uret(view.A, view.cfg, eski, eski);
                return "";
            }

            public string ArchiveOld()
            {
                // Cutoff is 900 days before bugun, and the returned count is formatted with
                // thousands separators.
                return Repo.SatislariArsivle(bugun.AddDays(-900d), null).ToString("N0") + " belge silindi";
            }
        }
    }
}
