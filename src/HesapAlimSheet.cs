/*
 * Runs a cashier's cash-count screen. The user enters the coin total, banknote counts, four cash
 * movements and an amount for each bank, mostly through an on-screen keypad. Every text change
 * repaints the screen, so the cash, card and payment totals and the difference against the Z
 * report net of refunds stay current. The computed properties chain from Sayilan through
 * NakitToplam and KrediToplam into OdemeToplam and Fark. The painted summary and the handover slip
 * both read these properties at the moment they are drawn or printed. Yerles rebuilds the cards,
 * text items and lines on each layout, IcerikCiz paints them, and Foy renders the same figures as
 * fixed-width text for the thermal or cash-register callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace OblaLin
{
    // Kasiyer hesap alım ekranı: bozuk para, kupür adetleri, kasa hareketleri ve banka
    // tutarları girilir; toplamlar iade ve Z raporuyla karşılaştırılıp fark gösterilir.
    // Kasa teslim föyü termal yazıcıdan ya da yazarkasadan basılır.
    public class HesapAlimSheet : ModernSheet
    {
        /// <summary>
        /// Banknote values in TL; index i pairs with _adet[i], so this order sets the row order
        /// both on screen and on the slip.
        /// </summary>
        private static readonly int[] Kupur = { 5, 10, 20, 50, 100, 200 };
        /// <summary>
        /// Labels for _hareket by index: entries 0 and 2 are subtracted from the counted cash in
        /// NakitToplam, and entries 1 and 3 are added.
        /// </summary>
        private static readonly string[] HareketAd = { "Kasa Girişi", "Kasa Çıkışı", "Tahsilat", "Ödeme" };
        private readonly string _kasiyer;
        private readonly string _kasa;
        private readonly string[] _bankalar;
        private readonly decimal _iade;
        private readonly decimal _z;
        private readonly Func<string, string> _termal;                  // null ya da hata
        /// <summary>
        /// Takes the slip text and a completion callback with a message and a success flag; when it
        /// is null the register button is hidden and the thermal button takes the full width.
        /// </summary>
        private readonly Action<string, Action<string, bool>> _yazarkasa;
        private readonly MGiris _bozuk = new MGiris();
        private readonly MGiris[] _adet = new MGiris[Kupur.Length];
        private readonly MGiris[] _hareket = new MGiris[4];
        private readonly MGiris[] _banka;
        private readonly MBtn _termalBtn;
        private readonly MBtn _okcBtn;
        private readonly List<MBtn> _tus = new List<MBtn>();
        /// <summary>
        /// Box that the keypad writes into, set whenever an input box gains focus; while it is
        /// null, Tus falls back to the coin box.
        /// </summary>
        private TextBox _hedef;
        /// <summary>
        /// Text items rebuilt by Yerles; the text and colour are delegates, so values are re-read
        /// on every paint without a new layout.
        /// </summary>
        private readonly List<(Rectangle r, Func<string> t, float px, bool kalin, bool sag, Func<Color> renk)> _yazilar
            = new List<(Rectangle r, Func<string> t, float px, bool kalin, bool sag, Func<Color> renk)>();
        private readonly List<(int x1, int x2, int y)> _cizgiler = new List<(int x1, int x2, int y)>();

        public HesapAlimSheet(string kasiyer, string kasa, string[] bankalar,
                              decimal[] hareketler, decimal iade, decimal z, Func<string, string> termal,
                              Action<string, Action<string, bool>> yazarkasa)
            : base("Kasiyer Hesap Alımı", "hesap", "Kasiyer: " + kasiyer + "  ·  Kasa " + kasa)
        {
            KartBant = true;
            _kasiyer = kasiyer ?? "";
            _kasa = kasa ?? "";
            _bankalar = bankalar ?? Array.Empty<string>();
            _iade = iade;
            _z = z;
            _termal = termal;
            _yazarkasa = yazarkasa;
            Ham(_bozuk, "");                                             // boş başlar — tuşla gelir
            for (int i = 0; i < _adet.Length; i++) _adet[i] = Ham(new MGiris(), "");
            // Nonzero preloaded movement amounts are shown with a decimal comma, and zero or
            // missing entries stay blank; if Fmt.F2 gives "150.00", the box shows "150,00".
            for (int i = 0; i < 4; i++)
                _hareket[i] = Ham(new MGiris(),
                    hareketler != null && i < hareketler.Length && hareketler[i] != 0
                        ? Fmt.F2(hareketler[i]).Replace('.', ',') : "");
            _banka = new MGiris[_bankalar.Length];
            for (int i = 0; i < _banka.Length; i++) _banka[i] = Ham(new MGiris(), "");

            // Three rows of digits in 7-8-9 order, then comma, zero and backspace; Yerles places
            // buttons by list index, so this order is the grid order.
            foreach (string k in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", ",", "0", "⌫" })
            {
                MBtn b = k == "⌫" ? new MBtn("", MT.Acik, "sil") { IkonPx = 24f }
                                  : new MBtn(k, MT.Koyu, "") { FontPx = 26f };
                b.Yer = MY.Orta;
                // The lambda captures the per-iteration foreach variable, so each button sends its
                // own key.
                b.Click += (s, e) => Tus(k);
                _tus.Add(b);
                Controls.Add(b);
            }
            _termalBtn = new MBtn("Termal Yazdır", MT.Kart, "yazici") { Yer = MY.Orta, FontPx = 16.5f, IkonPx = 20f, Radius = 12f };
            // The thermal slip is 40 columns wide; a null result is treated as success, and any
            // other string is shown as the error. A null _termal also yields null and therefore
            // shows the toast.
            _termalBtn.Click += (s, e) => Safe(() =>
            {
                    string h = _termal?.Invoke(Foy(40, false));
                    if (h == null) Host?.Toast("Kasa teslim föyü yazıcıya gönderildi.", BK.Success, 3500);
                    else ShowError(h);
            });
            Controls.Add(_termalBtn);
            _okcBtn = new MBtn("Yazarkasadan Yazdır", MT.Teal, "yazarkasa")
                { Yer = MY.Orta, FontPx = 16.5f, IkonPx = 20f, Radius = 12f, Visible = yazarkasa != null };
            _okcBtn.Click += (s, e) => Safe(() =>
            {
                Error = "";
                // Both print buttons stay disabled until the register callback reports back, so a
                // second job cannot start while one is pending.
                _okcBtn.Enabled = _termalBtn.Enabled = false;
                Invalidate();
                // The register slip is 32 columns wide, and okc=true prefixes the title with the
                // \x01 character instead of centring it.
                _yazarkasa(Foy(32, true), (mesaj, tamam) =>
                {
                    if (IsDisposed) return;                             // formu kapandıysa sessizce
                    // Buttons are re-enabled on both success and failure before the result is
                    // shown.
                    _okcBtn.Enabled = _termalBtn.Enabled = true;
                    if (tamam) Host?.Toast(mesaj, BK.Success, 3500);
                    else ShowError(mesaj);
                });
            });
            Controls.Add(_okcBtn);
        }

        /// <summary>
        /// Applies one keypad key to the target box, then leaves the caret at the end with nothing
        /// selected.
        /// </summary>
        private void Tus(string k)
        {
            var t = _hedef ?? _bozuk.Box;
            if (k == "⌫")
            {
                // Tümü seçiliyse hepsi silinir, değilse son karakter.
                if (t.SelectionLength > 0 && t.SelectionLength == t.Text.Length) t.Text = "";
                else if (t.Text.Length > 0) t.Text = t.Text.Substring(0, t.Text.Length - 1);
            }
            else
            {
                // A fully selected value, as left by the Enter handler in Ham, is replaced by the
                // first key instead of being appended to.
                if (t.SelectionLength > 0 && t.SelectionLength == t.Text.Length) t.Text = "";
                if (k == ",")           // tek virgül; boşsa "0,"
                    { if (!t.Text.Contains(',')) t.Text += t.Text.Length == 0 ? "0," : ","; }
                else t.Text += k;
            }
            // Focusing can raise Enter, which selects all text; the next two lines clear that
            // selection so the following key appends.
            if (!t.Focused) t.Focus();
            t.SelectionLength = 0;
            t.SelectionStart = t.Text.Length;
        }

        /// <summary>
        /// Empty or unparseable text counts as 0, so a half-typed value still lets the totals
        /// compute.
        /// </summary>
        private static decimal Sayi(MGiris g) => Fmt.TryNum(g.Box.Text.Trim(), out var d) ? d : 0m;

        /// <summary>
        /// Counts must parse as a positive whole number; negatives, zero and text like "2,5" all
        /// count as 0.
        /// </summary>
        private static int Adet(MGiris g)
            => int.TryParse(g.Box.Text.Trim(), out var d) && d > 0 ? d : 0;

        /// <summary>
        /// Example: coins 12,50 plus three 20s and one 100 gives 12,50 + 60 + 100 = 172,50.
        /// </summary>
        private decimal Sayilan
            => Sayi(_bozuk) + Enumerable.Range(0, Kupur.Length).Sum(i => (decimal)Adet(_adet[i]) * Kupur[i]);

        // Nakit toplam = kasa sayımı - kasa girişi + kasa çıkışı - tahsilat + ödeme
        private decimal NakitToplam => Sayilan - Sayi(_hareket[0]) + Sayi(_hareket[1]) - Sayi(_hareket[2]) + Sayi(_hareket[3]);

        /// <summary>
        /// Sum of every bank box; 0 when no banks are defined.
        /// </summary>
        private decimal KrediToplam => _banka.Sum(Sayi);

        /// <summary>
        /// This total is compared in Fark against the Z report minus refunds; e.g. 1000 against Z
        /// 1200 with refunds 150 gives 1000 - 1050 = -50.
        /// </summary>
        private decimal OdemeToplam => NakitToplam + KrediToplam;

        // Fark = ödeme toplamı - (z - iade)
        private decimal Fark => Fmt.R2(OdemeToplam - (_z - _iade));

        /// <summary>
        /// Builds the slip as W-column text lines from the current box values, so it reflects what
        /// was typed when the button was clicked.
        /// </summary>
        private string Foy(int W, bool okc)
        {
            // Columns are a left-aligned description of W-18, a right-aligned count of 6 and a
            // right-aligned amount of 12; at W=40 that is 22+6+12, and at W=32 it is 14+6+12.
            string Satir(string ad, string adet, decimal tutar)
                => Fmt.Pad(ad, W - 18, false) + Fmt.Pad(adet, 6, true) + Fmt.Pad(Fmt.F2(tutar), 12, true);
            var t = DateTime.Now;
            string cizgi = new string('-', W);
            var f = new StringBuilder();
            f.AppendLine(okc ? "\x01KASA TESLİM FÖYÜ" : Fmt.Center("KASA TESLİM FÖYÜ"));
            f.AppendLine(cizgi);
            f.AppendLine("BELGE TARİHİ : " + Fmt.D(t) + " " + t.ToString("HH:mm"));
            f.AppendLine("KASA NO      : " + _kasa);
            // The cashier name is cut to W-15 characters so that it fits after the 15-character
            // label.
            f.AppendLine("KASİYER      : " + (_kasiyer.Length > W - 15 ? _kasiyer.Substring(0, W - 15) : _kasiyer));
            f.AppendLine(cizgi);
            f.AppendLine(Fmt.Pad("AÇIKLAMA", W - 18, false) + Fmt.Pad("ADET", 6, true) + Fmt.Pad("TUTAR", 12, true));
            f.AppendLine(cizgi);
            f.AppendLine(Satir("BOZUK PARA", "", Sayi(_bozuk)));
            for (int i = 0; i < Kupur.Length; i++)
                f.AppendLine(Satir(Kupur[i] + " TL", Adet(_adet[i]).ToString(), (decimal)Adet(_adet[i]) * Kupur[i]));
            for (int i = 0; i < 4; i++)
                f.AppendLine(Satir(Fmt.Up(HareketAd[i]), "", Sayi(_hareket[i])));
            f.AppendLine(cizgi);
            f.AppendLine(Satir("NAKİT TOPLAM", "", NakitToplam));
            f.AppendLine(cizgi);
            for (int i = 0; i < _banka.Length; i++)
                f.AppendLine(Satir(_bankalar[i].Length > W - 18 ? _bankalar[i].Substring(0, W - 18) : _bankalar[i], "", Sayi(_banka[i])));
            f.AppendLine(Satir("KREDİ TOPLAMI", "", KrediToplam));
            f.AppendLine(cizgi);
            f.AppendLine(Satir("ÖDEME TOPLAMI", "", OdemeToplam));
            f.AppendLine(Satir("İADE TOPLAMI", "", _iade));
            f.AppendLine(Satir("Z RAPORU", "", _z));
            f.AppendLine(cizgi);
            f.AppendLine(Satir("FARK TUTARI", "", Fark));
            f.AppendLine(cizgi);
            // İmza alanı: üç boş satır + imza başlıkları
            f.AppendLine(" ");
            f.AppendLine(" ");
            f.AppendLine(" ");
            const string imza1 = "MAĞAZA MÜDÜRÜ";
            const string imza2 = "KASİYER";
            // Pushes the two titles to opposite edges; at W=40 the gap is 40-13-7 = 20 spaces, and
            // it is never fewer than one.
            f.AppendLine(imza1 + new string(' ', Math.Max(1, W - imza1.Length - imza2.Length)) + imza2);
            // Each "İMZA" is 4 characters, so W-8 spaces make the line exactly W wide.
            f.AppendLine("İMZA" + new string(' ', Math.Max(1, W - 8)) + "İMZA");
            f.AppendLine(" ");
            f.AppendLine(" ");
            return f.ToString();
        }

        /// <summary>
        /// Lays out three columns: the cash card on the left, the bank and summary cards stacked in
        /// the middle, and the keypad and print buttons on the right. The lists are cleared first
        /// because each call adds every item again.
        /// </summary>
        protected override void Yerles(Rectangle r)
        {
            Kartlar.Clear();
            _yazilar.Clear();
            _cizgiler.Clear();
            r = new Rectangle(r.X, r.Y + T.P(6), r.Width, r.Height - T.P(10));
            int bosluk = T.P(14), iki = T.P(16), dusuk = T.P(54), satA = T.P(16);
            // The left and middle columns each take 33% of the width minus two gaps; the right
            // column gets the remainder.
            int w1 = (r.Width - 2 * bosluk) * 33 / 100, w2 = (r.Width - 2 * bosluk) * 33 / 100;
            int w3 = r.Width - 2 * bosluk - w1 - w2, x1 = r.X, x2 = x1 + w1 + bosluk, x3 = x2 + w2 + bosluk;

            int adetSatiri = 11;
            // Eleven rows share the cash card (coins, six banknotes, four movements), with row
            // height clamped between 34 and 50 scaled pixels.
            int m = Math.Max(T.P(34f), Math.Min(T.P(50f), (r.Height - dusuk - iki - satA) / adetSatiri));
            int giriyY = m - T.P(6);

            // Cash card height is the header, eleven rows, the separator band and half the inner
            // padding.
            int s1 = dusuk + adetSatiri * m + satA + iki / 2;
            Kartlar.Add((new Rectangle(x1, r.Y, w1, s1), "para", "Nakit Sayımı"));
            int y = r.Y + dusuk, gx = x1 + iki, gw = w1 - 2 * iki;
            int bGiris = Math.Min(T.P(150), gw * 45 / 100), bAd = Math.Min(T.P(84), gw * 28 / 100);
            Ciz(new Rectangle(gx, y, gw - bGiris - T.P(8), m), () => "Bozuk Para", 15.5f, true);
            _bozuk.SetBounds(gx + gw - bGiris, y + (m - giriyY) / 2, bGiris, giriyY); y += m;
            for (int i = 0; i < Kupur.Length; i++)
            {
                int idx = i;
                _adet[i].SetBounds(gx, y + (m - giriyY) / 2, bAd, giriyY);
                Ciz(new Rectangle(gx + bAd + T.P(14), y, T.P(96), m), () => "×  " + Kupur[idx] + " TL", 15.5f, true);
                Ciz(new Rectangle(gx + bAd + T.P(100), y, gw - bAd - T.P(100), m),
                    () => Fmt.F2((decimal)Adet(_adet[idx]) * Kupur[idx]), 16, false, true, () => Mo.Soluk);
                y += m;
            }
            _cizgiler.Add((gx, gx + gw, y + satA / 2)); y += satA;
            for (int i = 0; i < 4; i++)
            {
                int idx = i;
                Ciz(new Rectangle(gx, y, gw - bGiris - T.P(8), m), () => HareketAd[idx], 15.5f, true);
                _hareket[i].SetBounds(gx + gw - bGiris, y + (m - giriyY) / 2, bGiris, giriyY); y += m;
            }

            // Kredi/banka — banka adedi arttıkça kart büyür
            int s2 = dusuk + Math.Max(1, _banka.Length) * m + iki / 2;
            Kartlar.Add((new Rectangle(x2, r.Y, w2, s2), "kart", "Kredi Kartı / Banka"));
            y = r.Y + dusuk; gx = x2 + iki; gw = w2 - 2 * iki;
            // With no banks, a placeholder line fills the card's single minimum row.
            if (_banka.Length == 0)
                Ciz(new Rectangle(gx, y, gw, m), () => "Tanımlı banka yok", 13.5f, false, false, () => Mo.Soluk);
            for (int i = 0; i < _banka.Length; i++)
            {
                int idx = i;
                Ciz(new Rectangle(gx, y, gw - bGiris - T.P(8), m), () => _bankalar[idx], 15.5f, true);
                _banka[i].SetBounds(gx + gw - bGiris, y + (m - giriyY) / 2, bGiris, giriyY); y += m;
            }

            // The summary card starts below the bank card plus one gap, so more banks push it
            // down.
            int s3 = r.Y + s2 + bosluk;
            // Özet kartı
            int orh = Math.Max(T.P(30), Math.Min(T.P(46), (r.Bottom - s3 - dusuk - iki - T.P(30)) / 6));
            // Summary card height is capped by the space left to the bottom of the area.
            int s4 = s3 + Math.Min(r.Bottom - s3, dusuk + (6 * orh + iki + T.P(24)));
            Kartlar.Add((new Rectangle(x2, s3, w2, s4 - s3), "liste", "Özet"));
            y = s3 + dusuk; gx = x2 + iki; gw = w2 - 2 * iki;
            void Ciz(Rectangle rr, Func<string> t, float px = 14.5f, bool kalin = true, bool sag = false, Func<Color> renk = null)
                => _yazilar.Add((rr, t, px, kalin, sag, renk ?? (() => Mo.Yazi)));
            // Ozet captures y by reference, so each call advances the shared row cursor by orh.
            void Ozet(string ad, Func<decimal> deger, bool buyuk = false, Func<Color> renk = null)
            {
                Ciz(new Rectangle(gx, y, gw / 2, orh), () => ad, buyuk ? 18.5f : 15.5f);
                Ciz(new Rectangle(gx + gw / 2, y, gw / 2, orh), () => Fmt.F2(deger()), buyuk ? 23f : 16.5f, true, true, renk);
                y += orh;
            }
            Ozet("Nakit Toplam", () => NakitToplam);
            Ozet("Kredi Toplamı", () => KrediToplam);
            Ozet("Ödeme Toplamı", () => OdemeToplam);
            Ozet("İade Toplamı", () => _iade);
            Ozet("Z Raporu", () => _z);
            _cizgiler.Add((gx, gx + gw, y + T.P(8))); y += T.P(16);
            // Zero is drawn green, a shortage red, and a surplus amber.
            Ozet("Fark Tutarı", () => Fark, true,
                () => Fark == 0 ? T.C("#128A3E") : (Fark < 0 ? Mo.Kirmizi : T.C("#B36B00")));

            // Sağ: altta yazdırma düğmeleri, üstte tuş takımı
            int alt = T.PM(58f, 50), bosY = T.P(10);
            int yB = r.Bottom - alt;
            bool cs = _yazarkasa != null;
            // If the summary card ends above the button row, the buttons extend left into the
            // middle column, but no further than its centre or 150 scaled pixels left of the
            // keypad.
            int tx = s4 < yB - T.P(8) ? Math.Max(x2 + w2 / 2, x3 - T.P(150)) : x3;
            int tw = r.Right - tx, bGenis = cs ? (tw - bosY) * 44 / 100 : tw;
            _termalBtn.SetBounds(tx, yB, bGenis, alt);
            if (cs) _okcBtn.SetBounds(tx + bGenis + bosY, yB, tw - bGenis - bosY, alt);
            // Key height splits the space above the buttons into four rows, clamped to 44–96
            // scaled pixels.
            int tus = Math.Max(T.P(44), Math.Min(T.P(96), (yB - T.P(16) - r.Y - 3 * bosY) / 4));
            int wT = (w3 - 2 * bosY) / 3;
            // i % 3 gives the column and i / 3 the row.
            for (int i = 0; i < 12; i++)
                _tus[i].SetBounds(x3 + i % 3 * (wT + bosY), r.Y + i / 3 * (tus + bosY), wT, tus);

            if (_hedef == null && !_bozuk.Box.Focused) _bozuk.Box.Focus();   // hedef yoksa imleç bozuk para kutusunda
        }

        /// <summary>
        /// Draws the separators, then every text item, calling its text and colour delegates so the
        /// current values appear.
        /// </summary>
        protected override void IcerikCiz(Graphics g)
        {
            using var kalem = new Pen(Mo.Cizgi);
            foreach (var z in _cizgiler) g.DrawLine(kalem, z.x1, z.y, z.x2, z.y);
            foreach (var k in _yazilar)
                TextRenderer.DrawText(g, L.T(k.t()), T.F(k.px, k.kalin ? FontStyle.Bold : FontStyle.Regular),
                    k.r, k.renk(), (k.sag ? TextFormatFlags.Right : TextFormatFlags.Left)
                        | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                        | TextFormatFlags.NoPadding
                        | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Prepares an input box: Enter makes it the keypad target and selects all of it, and every
        /// text change repaints the screen so the totals follow.
        /// </summary>
        private MGiris Ham(MGiris g, string ilk = "")
        {
            g.YaziPx = 18;
            g.Box.Text = ilk;
            var kutu = g.Box;
            kutu.Enter += (s, e) => { _hedef = kutu; kutu.SelectAll(); };   // tüm değer seçili — tuşla üzerine, geri silinir
            kutu.TextChanged += (s, e) => Invalidate();
            Controls.Add(g);
            return g;
        }
    }
}
