/*
 * Holds helper types for PosView. Small predicate and counter objects carry the values a callback
 * needs. Button handler objects bind a key or index to a PosView action and run it through Guard.
 * SinirTesti drives boundary scenarios against the view and reports failing checks through d.H.
 * The file also defines a message filter that runs an action on left-button and pointer-down
 * messages. Finally, it defines the update prompt sheet, whose buttons close it once and invoke at
 * most one of the two callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using OblaLin.Okc;

namespace OblaLin
{
    public partial class PosView : Control
    {
        private sealed partial class YolListesi
        {
            /// <summary>
            /// True when x.path is absent from yollar under ordinal, case-insensitive comparison.
            /// </summary>
            internal bool ListedeYok((string path, DateTime mtime, int y) x)
            {
                return !Enumerable.Contains(yollar, x.path, StringComparer.OrdinalIgnoreCase);
            }
        }

        private sealed class YolSirasi
        {
            /// <summary>
            /// Index into liste.yollar. SiradakiYol indexes the list directly, so i must stay
            /// within range.
            /// </summary>
            public int i;
            public YolListesi liste;
            internal bool SiradakiYol((string path, DateTime mtime, int y) x)
            {
                return string.Equals(x.path, liste.yollar[i], StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class EBelgeKontrol
        {
            public int dene;
            public SimDurum d;
            public PosView view;
            /// <summary>
            /// Counts every check in dene, passed or not. Only a failed check reaches d.H, with
            /// "e-belge: " prefixed to the label and veri passed along unchanged.
            /// </summary>
            internal void Dogrula(bool kosul, string ad, string m, object veri = null)
            {
                int dene = this.dene;
                this.dene = dene + 1;
                if (!kosul)
                {
                    d.H(0, "e-belge: " + ad, m, veri);
                }
            }

            /// <summary>
            /// True only for a product with a positive first price whose department has a positive
            /// Vat.
            /// </summary>
            internal bool KdvliFiyatli(Product p)
            {
                if (p.Prices[0] <= 0m)
                {
                    return false;
                }

                // A product whose Dept matches no entry in view.A.Depts gets a rate of 20, so it
                // still counts as positive.
                return (Enumerable.FirstOrDefault(view.A.Depts, (Dept x) => x.No == p.Dept)?.Vat ?? 20m) > 0m;
            }
        }

        private sealed class UrunReyonu
        {
            public Product p;
            internal bool ReyonUyar(Dept x)
            {
                // Matches the department whose No equals the captured product's Dept.
                return x.No == p.Dept;
            }
        }

        private sealed class KdvGrubu
        {
            public KeyValuePair<decimal, decimal> g;
            internal bool AyniOran(JsonNode l)
            {
                // Compares the Tax_Perc of the line's first lineTaxes element with g.Key. A line
                // without lineTaxes, or with an empty array, throws instead of returning false.
                return l["lineTaxes"][0]["Tax_Perc"].GetValue<decimal>() == g.Key;
            }
        }

        private sealed class HarfSuzgeci
        {
            public string izinli;
            internal bool Disinda(char ch)
            {
                // True for any character not found in izinli.
                return !izinli.Contains(ch);
            }
        }

        private sealed class CikisSayaci
        {
            public int cikis;
            internal void Say()
            {
                cikis++;
            }
        }

        /// <summary>
        /// The three Evet methods all add to evet, and the three Hayir methods all add to hayir.
        /// </summary>
        private sealed class EvetHayirSayaci
        {
            public int evet;
            public int hayir;
            internal void EvetSay()
            {
                evet++;
            }

            internal void HayirSay()
            {
                hayir++;
            }

            internal void EvetSay2()
            {
                evet++;
            }

            internal void HayirSay2()
            {
                hayir++;
            }

            internal void EvetSay3()
            {
                evet++;
            }

            internal void HayirSay3()
            {
                hayir++;
            }
        }

        /// <summary>
        /// Each scenario method builds a basket through the view's ordinary entry points and checks
        /// the outcome. Dene wraps a scenario with reset, closing and cleanup, and counts attempts
        /// in dene.
        /// </summary>
        private sealed class SinirTesti
        {
            public PosView view;
            public int dene;
            public SimDurum d;
            public Random r;
            internal Product Urun(string kod)
            {
                // First throws when no product has the given code. Dene catches that and reports
                // it as a program error for the scenario.
                return view.products.First((Product p) => p.Code == kod);
            }

            /// <summary>
            /// Runs one scenario. It resets sheets, prompt, buffer, pending state, simulation and
            /// any visible alert, invokes kur, then closes the sale through SimKapat with payment
            /// path yol. With kapanmali false, an empty basket is accepted silently and nothing is
            /// closed.
            /// </summary>
            internal void Dene(string ad, Action kur, string yol = "nakit", bool kapanmali = true)
            {
                int dene = this.dene;
                this.dene = dene + 1;
                string icindenToken = "sınır: " + ad;
                try
                {
                    view.CloseAllSheets();
                    view.prompt = null;
                    view.buf = "";
                    view.ClearPend();
                    view.SimTemizle();
                    if (view.alertCard.Visible)
                    {
                        view.HideAlert();
                    }
                    kur();
                    // A prompt left open by the scenario is dropped, so closing starts from plain
                    // input.
                    if (view.prompt != null)
                    {
                        view.prompt = null;
                        view.buf = "";
                    }
                    // A null cur and a cur with no Live entries are both treated as an empty
                    // basket.
                    if (view.cur == null || !view.cur.Live.Any())
                    {
                        if (kapanmali)
                        {
                            d.H(0, icindenToken, "Sepet boş kaldı (ürün girilemedi)");
                        }
                        return;
                    }
                    if (kapanmali)
                    {
                        view.SimKapat(0, icindenToken, d, r, yol);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including an unknown product code, becomes a failure for this
                    // scenario instead of propagating out of Dene.
                    d.H(0, icindenToken, "Program hatası: " + ex.Message);
                }
                finally
                {
                    // Runs after a return or an exception as well, so the next scenario starts
                    // with no alert, sheet, prompt or buffered input.
                    if (view.alertCard.Visible)
                    {
                        view.HideAlert();
                    }
                    view.SimTemizle();
                    view.CloseAllSheets();
                    view.prompt = null;
                    view.buf = "";
                }
            }

            internal void TekUrun()
            {
                view.AddProduct(Urun("SNR0001"), 1);
            }

            internal void CokAdet()
            {
                view.AddProduct(Urun("SNR0001"), 999);
            }

            internal void UcAdet()
            {
                view.AddProduct(Urun("SNR0002"), 3);
            }

            internal void Tartili40()
            {
                view.AddProduct(Urun("SNR0003"), 0.040m);
            }

            internal void Tartili333()
            {
                view.AddProduct(Urun("SNR0003"), 0.333m);
            }

            internal void Tartili41()
            {
                view.AddProduct(Urun("SNR0004"), 0.041m);
            }

            internal void MiktarBirlestirme()
            {
                int m = 1;
                view.AddProduct(Urun("SNR0002"), m);
                view.AddProduct(Urun("SNR0002"), m);
                // The one-line check applies only when view.A.O("mergeQty") is true; two adds of
                // the same product must then leave exactly one live line.
                if (view.A.O("mergeQty") && view.cur.Live.Count() != 1)
                {
                    d.H(0, "sınır: miktar birleştirme", $"İki okutma tek satırda birleşmedi ({view.cur.Live.Count()} satır)");
                }
            }

            internal void OndalikliAdet()
            {
                int k = 1;
                view.AddProduct(Urun("SNR0002"), 1.5m);
                // Reports a 1.5-quantity live line only when view.A.O("decimalQty") is false. A
                // whole unit is added afterwards, so the basket is not empty even if the
                // fractional entry was refused.
                if (!view.A.O("decimalQty") && view.cur != null && view.cur.Live.Any((Entry e) => e.Qty == 1.5m))
                {
                    d.H(0, "sınır: ondalıklı adet", "Adetli ürüne 1,5 adet girildi");
                }
                view.AddProduct(Urun("SNR0002"), k);
            }

            internal void SatirIndirimi()
            {
                view.AddProduct(Urun("SNR0002"), 1);
                // Selects the last entry whose K is "I" and puts 33 in buf before Adjust(-1). The
                // other line-discount scenarios use the same order of sel, then buf, then Adjust.
                view.sel = view.cur.Entries.FindLastIndex((Entry e) => e.K == "I");
                view.buf = "33";
                view.Adjust(-1, keepAlert: true);
            }

            internal void CiftIndirim()
            {
                // Two successive adjustments, 10 and then 50, hit the same selected line; only the
                // first passes keepAlert.
                view.AddProduct(Urun("SNR0002"), 3);
                view.sel = view.cur.Entries.FindLastIndex((Entry e) => e.K == "I");
                view.buf = "10";
                view.Adjust(-1, keepAlert: true);
                view.buf = "50";
                view.Adjust(-1);
            }

            internal void BuyukIndirim()
            {
                view.AddProduct(Urun("SNR0002"), 1);
                view.sel = view.cur.Entries.FindLastIndex((Entry e) => e.K == "I");
                view.buf = "40";
                view.Adjust(-1);
                // After a 40 adjustment on one unit, any entry with K "A" is reported. The message
                // gives the item's price as 33,33.
                if (view.cur.Entries.Any((Entry e) => e.K == "A"))
                {
                    d.H(0, "sınır: büyük indirim", "33,33'lük ürüne 40 TL indirim girildi");
                }
                if (view.alertCard.Visible)
                {
                    view.HideAlert();
                }
            }

            internal void AraToplamIndirimi()
            {
                int l = 1;
                view.AddProduct(Urun("SNR0006"), l);
                view.AddProduct(Urun("SNR0007"), l);
                view.AddProduct(Urun("SNR0002"), l);
                view.SubTotal();
                // The buffer holds a comma decimal with three fractional digits, applied after
                // SubTotal instead of to a selected line.
                view.buf = "33,333";
                view.Adjust(-1, keepAlert: true);
            }

            internal void SonSatirIndirimi()
            {
                int l = 1;
                view.AddProduct(Urun("SNR0006"), l);
                view.AddProduct(Urun("SNR0007"), l);
                view.sel = view.cur.Entries.FindLastIndex((Entry e) => e.K == "I");
                view.buf = "50";
                view.Adjust(-1);
            }

            internal void IndirimliSatirIptali()
            {
                int q = 1;
                view.AddProduct(Urun("SNR0006"), q);
                view.AddProduct(Urun("SNR0007"), q);
                view.sel = view.cur.Entries.FindLastIndex((Entry e) => e.K == "I");
                view.buf = "30";
                view.Adjust(-1);
                // The selection is taken again after Adjust, then the last "I" entry is voided.
                // Any "A" entry still present is reported.
                view.sel = view.cur.Entries.FindLastIndex((Entry e) => e.K == "I");
                view.VoidLine();
                if (view.cur.Entries.Any((Entry e) => e.K == "A"))
                {
                    d.H(0, "sınır: indirimli satır iptali", "İptal edilen satırın indirimi belgede kaldı");
                }
            }

            internal void AraToplamIndirimiIptal()
            {
                int w = 1;
                view.AddProduct(Urun("SNR0006"), w);
                view.AddProduct(Urun("SNR0007"), w);
                view.SubTotal();
                view.buf = "150";
                view.Adjust(-1);
                // After a 150 adjustment at subtotal, voids the first "I" entry whose X is false.
                view.sel = view.cur.Entries.FindIndex((Entry e) => e.K == "I" && !e.X);
                view.VoidLine();
                if (view.alertCard.Visible)
                {
                    view.HideAlert();
                }
                // A missing basket counts as 0. A negative total is reported, and any total of 0
                // or less resets the basket and adds one unit, so Dene still has a sale to close.
                decimal d2 = view.cur?.Calc().Total ?? 0m;
                if (d2 < 0m)
                {
                    d.H(0, "sınır: ara toplam indirimi + iptal", $"Belge eksiye düştü: {d2}");
                }
                if (d2 <= 0m)
                {
                    view.SimTemizle();
                    view.AddProduct(Urun("SNR0002"), w);
                }
            }

            internal void TeraziBarkodu()
            {
                view.yoksayTick = 0L;
                view.BarkodGeldi("2800123002503");
                // Passes only when the last live line's Qty is 0.25. A null basket yields a null
                // quantity, which fails the comparison and is reported.
                if (view.cur?.Live.LastOrDefault()?.Qty != 0.25m)
                {
                    d.H(0, "sınır: terazi barkodu", $"Gramaj yanlış okundu: {view.cur?.Live.LastOrDefault()?.Qty}");
                }
            }

            internal void Ean8()
            {
                view.yoksayTick = 0L;
                view.BarkodGeldi("12345670");
                if (view.cur?.Live.LastOrDefault()?.Code != "12345670")
                {
                    d.H(0, "sınır: EAN-8", "EAN-8 barkodlu ürün bulunamadı");
                }
            }

            internal void UpcA()
            {
                view.yoksayTick = 0L;
                view.BarkodGeldi("0036000291452");
                // The scanned value has one more leading 0 than the expected code, so the lookup
                // must match without it.
                if (view.cur?.Live.LastOrDefault()?.Code != "036000291452")
                {
                    d.H(0, "sınır: UPC-A", "Başına 0 eklenmiş UPC-A bulunamadı");
                }
            }

            internal void BosluklluBarkod()
            {
                view.yoksayTick = 0L;
                // The trailing space and CR/LF go through BarkodOkuyucu.Temizle first, and the
                // result must match the plain 8-digit code.
                view.BarkodGeldi(BarkodOkuyucu.Temizle("12345670 \r\n"));
                if (view.cur?.Live.LastOrDefault()?.Code != "12345670")
                {
                    d.H(0, "sınır: boşluklu barkod", "Sonunda boşluk olan barkod bulunamadı");
                }
            }

            internal void IkiAdet()
            {
                view.AddProduct(Urun("SNR0002"), 2);
            }

            internal void DortAdet()
            {
                view.AddProduct(Urun("SNR0002"), 4);
            }

            internal void TekAdet()
            {
                view.AddProduct(Urun("SNR0002"), 1);
            }

            internal void KartlaFazlaOdeme()
            {
                view.AddProduct(Urun("SNR0002"), 1);
                decimal d2 = view.cur.Calc().Total;
                // Records the violation count before paying, so only violations added by this
                // payment are counted.
                int ihlalOnce = SimulatorOkc.Ihlaller.Count;
                // Pays 5 more than the total by card; a total of 10 would be paid as 15.
                view.Pay("BANK", "KART", d2 + 5m, 0, "", atla: false);
                view.SimBekle();
                if (view.alertCard.Visible)
                {
                    view.HideAlert();
                }
                if (SimulatorOkc.Ihlaller.Count > ihlalOnce)
                {
                    d.H(0, "sınır: kartla fazla ödeme", "Kalan tutardan fazla kart ödemesi ÖKC'ye gönderildi");
                }
                // If the overpayment left the sale open, it is closed here through SimKapat on the
                // default path.
                if (view.cur != null)
                {
                    view.SimKapat(0, "sınır: kartla fazla ödeme", d, r);
                }
            }
        }

        private sealed class BankaTusu
        {
            public int idx;
            public PosView view;
            internal void Tiklandi(object s, EventArgs e)
            {
                view.Guard(Calistir);
            }

            /// <summary>
            /// In order mode idx selects an order key; otherwise it selects a bank payment.
            /// </summary>
            internal void Calistir()
            {
                if (view.SiparisModu)
                {
                    view.SiparisTusu(idx);
                }
                else
                {
                    view.BankPay(idx);
                }
            }

            internal void FareBasildi(object s, MouseEventArgs e)
            {
                // A right click reassigns the credit key at idx through view.Service. This happens
                // only when view.user is set and the view is not in order mode.
                if (e.Button == MouseButtons.Right && view.user != null && !view.SiparisModu)
                {
                    view.Service(TusAta);
                }
            }

            internal void TusAta()
            {
                view.KrediTusuAta(idx);
            }
        }

        private sealed class SatirTusu
        {
            public string key;
            public Btn b;
            public PosView view;
            internal void Tiklandi(object s, EventArgs e)
            {
                view.Guard(Calistir);
            }

            internal void Calistir()
            {
                view.LineAction(key, b);
            }
        }

        private sealed class TusBasma
        {
            public string k;
            public PosView view;
            internal void Tiklandi(object s, EventArgs e)
            {
                view.Guard(Calistir);
            }

            internal void Calistir()
            {
                view.Key(k);
            }
        }

        /// <summary>
        /// Behaves exactly like TusBasma: k goes to view.Key through Guard.
        /// </summary>
        private sealed class EkTusBasma
        {
            public string k;
            public PosView view;
            internal void Tiklandi(object s, EventArgs e)
            {
                view.Guard(Calistir);
            }

            internal void Calistir()
            {
                view.Key(k);
            }
        }

        private struct GirisTuslari
        {
            public Btn enter;
            public Btn clr;
            public PosView view;
        }

        private struct IzgaraOlcusu
        {
            public int pad;
            public float cw;
            public int gap;
            public float ch;
        }

        private struct KrediKodlari
        {
            public Encoding enc;
            public SortedDictionary<string, long> krdKod;
        }
    }

    /// <summary>Herhangi bir pencere/kontrol/Sheet içindeki dokunma ve tıklamaları ana forma duyurur.</summary>
    internal sealed class DokunmaDinleyici : IMessageFilter
    {
        private readonly Action _a;
        public DokunmaDinleyici(Action a) { _a = a; }

        /// <summary>
        /// Runs the action for WM_LBUTTONDOWN and WM_POINTERDOWN seen by the thread's message loop.
        /// Exceptions are logged and swallowed. Returning false lets every message still reach its
        /// normal target.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == 0x0201 || m.Msg == 0x0246) // WM_LBUTTONDOWN | WM_POINTERDOWN
                try { _a(); } catch (Exception ex) { Log.Sessiz(ex); }
            return false;
        }
    }

    /// <summary>Güncelleme onay sorusu: üstte büyük başlık ve bilgi satırı, altta yan yana iki kutu,
    /// aralarında 24 piksel boşluk. Esc soruyu kapatır = "Sonra", Enter güncellemeyi seçer.
    /// Anlaşmanız yoksa (destek ve güncelleme süresi bitmiş) açıklama yazılır ve kutu tek kalır.</summary>
    public class GuncelSoruSheet : Sheet
    {
        private readonly Btn _evet;
        private readonly Btn _sonra;
        private readonly string _tarih;
        private readonly Action _hayir;
        /// <summary>
        /// Set by the first of Evet or Sonra to run, so repeated clicks or a key plus a click close
        /// the sheet and invoke a callback only once.
        /// </summary>
        private bool _secildi;
        private readonly bool _anlasma;
        private readonly Action _evetAct;

        public GuncelSoruSheet(string tarih, bool zSonrasi, Action evet, Action hayir, bool anlasma = true)
            : base("Yeni Sürüm Hazır")
        {
            _anlasma = anlasma;
            Area = SheetArea.All;
            HideClose = true;
            BackColor = T.Bg;
            _tarih = tarih ?? "";
            _hayir = hayir;
            _evet = new Btn("Şimdi Güncelle", BK.Custom)
            {
                Sub = "program indirilir, kendini yeniler ve yeniden açılır (1–3 dakika)",
                CustomBack = T.C("#15803D"), FontPx = 24f, SubPx = 14f
            };
            _sonra = new Btn(zSonrasi ? "Güncelleme yapma" : "Sonra", BK.Secondary)
            {
                Sub = zSonrasi ? "bir sonraki açılışta yeniden sorulur" : "gün sonunda, Z raporundan sonra yeniden sorulur",
                FontPx = 24f, SubPx = 14f
            };
            _evetAct = evet;
            _evet.Click += (s, e) => Evet();
            _sonra.Click += (s, e) => Sonra();
            // Without an agreement, only one button remains as an acknowledgment. Evet also falls
            // back to Sonra, so Enter only dismisses.
            if (!anlasma)
            {
                _evet.Visible = false;
                _sonra.Text = "Tamam";
                _sonra.Sub = "program şimdiki sürümüyle çalışmaya devam eder";
            }
            Controls.Add(_evet);
            Controls.Add(_sonra);
        }

        /// <summary>Güncelleme ve destek anlaşması var mı.</summary>
        public bool AnlasmaVar => _anlasma;

        private void Evet()
        {
            if (!_anlasma)
            {
                Sonra();
                return;
            }

            if (_secildi)
            {
                return;
            }

            _secildi = true;
            // Close runs before the callback, so the sheet is already gone when the chosen action
            // starts.
            Close();
            _evetAct?.Invoke();
        }

        private void Sonra()
        {
            if (_secildi)
            {
                return;
            }

            _secildi = true;
            Close();
            _hayir?.Invoke();
        }

        public void Sec(bool guncelle)
        {
            if (guncelle)
            {
                Evet();
            }
            else
            {
                Sonra();
            }
        }

        public Rectangle EvetAlan => _evet.Bounds;
        public Rectangle SonraAlan => _sonra.Bounds;

        protected override void LayoutBody(Rectangle r)
        {
            // Width is the smaller of T.P(460f) and half of what remains after the T.P(80f) margin
            // and the gap. Height is a quarter of the sheet clamped between T.P(96f) and
            // T.P(170f). It is then shortened so the buttons end T.P(40f) above the bottom.
            int gap = T.P(24f);
            int w = Math.Min(T.P(460f), (Width - T.P(80f) - gap) / 2);
            int h = Math.Min(T.P(170f), Math.Max(T.P(96f), Height / 4));
            int x = (Width - (2 * w + gap)) / 2;
            int y = Height / 2 + T.P(44f);
            h = Math.Min(h, Height - y - T.P(40f));
            if (!_anlasma)
            {
                // Single-button mode centres _sonra horizontally, with the same size and top.
                _sonra.SetBounds((Width - w) / 2, y, w, h);
                return;
            }

            _evet.SetBounds(x, y, w, h);
            _sonra.SetBounds(x + w + gap, y, w, h);
        }

        public override bool HandleKey(Keys k)
        {
            if (k == Keys.Escape)
            {
                Sonra();
                return true;
            }

            if (k == Keys.Enter)
            {
                Sec(true);
                return true;
            }

            // Every key is reported as handled, so keys other than Escape and Enter are swallowed
            // while the sheet is open.
            return true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            T.Hq(g);
            StringFormat sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            // Text rows are placed above the vertical middle, clear of the buttons that start
            // T.P(44f) below it.
            int my = Height / 2;
            using (SolidBrush yazi = new SolidBrush(T.Text))
            using (SolidBrush soluk = new SolidBrush(T.Muted))
            using (SolidBrush mavi = new SolidBrush(T.Blue))
            {
                g.DrawString(L.T("YENİ SÜRÜM HAZIR"), T.F(40f, FontStyle.Bold), mavi,
                    new RectangleF(0f, my - T.P(210f), Width, T.P(70f)), sf);
                // The date row is drawn only when non-empty; the constructor turns a null date
                // into an empty string.
                if (_tarih.Length > 0)
                {
                    g.DrawString(L.T(_tarih), T.F(18f), soluk,
                        new RectangleF(0f, my - T.P(140f), Width, T.P(36f)), sf);
                }

                if (_anlasma)
                {
                    g.DrawString(L.T("Programı şimdi güncellemek istiyor musunuz?"), T.F(24f, FontStyle.Bold), yazi,
                        new RectangleF(0f, my - T.P(92f), Width, T.P(56f)), sf);
                    using SolidBrush yesil = new SolidBrush(T.Green);
                    g.DrawString(L.T("Güncelleme ve destek anlaşması kapsamında ücretsiz güncelleyebilirsiniz."), T.F(17f, FontStyle.Bold), yesil,
                        new RectangleF(T.P(20f), my - T.P(34f), Width - T.P(40f), T.P(48f)), sf);
                }
                else
                {
                    using SolidBrush kirmizi = new SolidBrush(T.Red);
                    g.DrawString(L.T("Güncelleme ve destek anlaşmanız yok ya da süresi bitmiş."), T.F(24f, FontStyle.Bold), kirmizi,
                        new RectangleF(T.P(20f), my - T.P(92f), Width - T.P(40f), T.P(56f)), sf);
                    g.DrawString(L.T("Bu sürüme geçmek için lütfen OblaLin'ı arayın."), T.F(20f, FontStyle.Bold), yazi,
                        new RectangleF(T.P(20f), my - T.P(34f), Width - T.P(40f), T.P(48f)), sf);
                }
            }
        }
    }
}
