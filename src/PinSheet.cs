/*
 * A PIN or password entry sheet with a twelve-key on-screen keypad. It also takes digits, Enter,
 * Backspace and Esc from the keyboard. Each entry goes through _check and, when that returns null
 * and Uzun is set, through Uzun on a background task; Sonuc then either reports the error or
 * closes the sheet and hands the result to ok. Failed attempts are counted per Title in a static
 * table shared by every instance, which starts a 30-second lockout with a live countdown. In
 * branded mode the sheet paints a side panel with a cover-cropped photo, a title and the date.
 * GirisCizim does that drawing and caches the photo and the embedded logo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaLin
{
    /// <summary>Şifre / PIN ekranı. check(pin) null veya PinHata dönerse giriş reddedilir; başka bir değer ok'a geçer.</summary>
    public class PinSheet : Sheet
    {
        /// <summary>
        /// Runs synchronously on submit. A null result is handed to Uzun when Uzun is set;
        /// otherwise null counts as a wrong PIN.
        /// </summary>
        private readonly Func<string, object> _check;
        private readonly Action<object> _ok;
        public bool Branded;
        /// <summary>İsteğe bağlı çıkış butonu.</summary>
        private Btn _cikis;
        /// <summary>
        /// Only the first non-null value creates the exit button; later assignments, and null, are
        /// ignored. The click goes through Arming.Click with the given action.
        /// </summary>
        public Action Cikis
        {
            set
            {
                if (value == null || _cikis != null) return;
                _cikis = new Btn("⏻  Çıkış", BK.Secondary) { FontPx = 16 };
                _cikis.Click += (s, e) => Arming.Click(_cikis, value);
                Controls.Add(_cikis);
                PerformLayout();
            }
        }
        /// <summary>Çıkış butonunun bulunduğu dikdörtgen.</summary>
        public Rectangle CikisAlan => _cikis?.Bounds ?? Rectangle.Empty;
        /// <summary>Son tuşun (onay) bulunduğu dikdörtgen.</summary>
        public Rectangle SonTusAlan => _keys[_keys.Count - 1].Bounds;
        /// <summary>
        /// Slow second-stage check, used only when _check returns null. It runs off the UI thread
        /// with the same PIN.
        /// </summary>
        public Func<string, object> Uzun;
        /// <summary>
        /// Consulted only in branded mode. LayoutBody accepts its value only between T.P(240) and
        /// Width - T.P(200) and treats anything else as zero.
        /// </summary>
        public Func<int> SolGenislik;
        /// <summary>
        /// True while Uzun is running; Press and Submit ignore all input until the result is
        /// marshalled back.
        /// </summary>
        private bool _mesgul;

        private string _pin = "";
        private readonly List<Btn> _keys = new List<Btn>();

        /// <summary>true (varsayilan): hesap makinesi duzeni, 7-8-9 ust sirada. false: telefon duzeni, 1-2-3 ust sirada.</summary>
        public static bool HesapSirasi = true;

        public string Brand1 = "";
        public string Brand2 = "";
        public string Baslik = "";
        public string Resim = "";
        /// <summary>
        /// Fixed code length. Zero means free length, capped at 12 digits by Press and shown with
        /// at least four dots.
        /// </summary>
        public int Hane;
        public string Message = "";

        /// <summary>
        /// Static, so every PinSheet with the same Title shares one counter. n is the number of
        /// failures; kilit is the lockout end, DateTime.MinValue when not locked.
        /// </summary>
        private static readonly Dictionary<string, (int n, DateTime kilit)> _yanlis = new Dictionary<string, (int, DateTime)>();
        private System.Windows.Forms.Timer _say;

        public PinSheet(string title, string message, Func<string, object> check, Action<object> ok, bool branded = false, bool digit = false)
            : base(title)
        {
            // Requesting the digit lock always forces branded mode.
            branded |= digit;                            // tuş kilidi (digit:) markalı girişle açılır
            _check = check; _ok = ok;
            Branded = branded;
            Message = message;
            HataKartta = true;
            if (branded)
            {
                CloseBtn.Visible = false;                // markalı girişte kapatma düğmesi yok
                HideClose = true;
                Area = SheetArea.All;
            }
            // Keys are laid out in reading order: LayoutBody puts entry i in column i % 3, row i /
            // 3, so both arrays must keep ✓ as the twelfth entry.
            string[] sira = HesapSirasi ? new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", "⌫", "0", "✓" }
                : new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "⌫", "0", "✓" };
            foreach (var k in sira)
            {
                var tus = new Btn(k, k == "✓" ? BK.Primary : k == "⌫" ? BK.Secondary : BK.Default)
                { FontPx = 24, SubPx = 10.5f };
                Btn.SayiTusu(tus, k);
                var key = k;
                tus.Click += (s, e) => Press(key);
                _keys.Add(tus);
                Controls.Add(tus);
            }
        }

        private void Press(string k)
        {
            if (_mesgul) return;
            // Digits beyond the length limit are silently dropped. Any key press, backspace
            // included, also clears the current error text.
            if (k == "⌫") { if (_pin.Length > 0) _pin = _pin.Substring(0, _pin.Length - 1); }
            else if (k == "✓") { Submit(); return; }
            else if (_pin.Length < (Hane > 0 ? Hane : 12)) _pin += k;
            Error = "";
            Invalidate();
        }

        /// <summary>
        /// The timer is created once per sheet and reused. Every 500 ms it rewrites the countdown
        /// from the shared table and stops itself once the lockout has passed.
        /// </summary>
        private void SayacBaslat()
        {
            if (_say == null)
            {
                _say = new System.Windows.Forms.Timer { Interval = 500 };
                _say.Tick += (s, e) =>
                {
                    // A missing Title yields kilit = DateTime.MinValue, so the remaining time is
                    // negative and the timer stops.
                    var kalan = _yanlis.GetValueOrDefault(Title).kilit - DateTime.Now;
                    if (kalan.TotalSeconds > 0) Error = "5 yanlış deneme — " + (int)Math.Ceiling(kalan.TotalSeconds) + " sn bekleyin";
                    else { _say.Stop(); Error = ""; }
                    Invalidate();
                };
                Disposed += (s, e) => { _say.Stop(); _say.Dispose(); };
            }
            _say.Start();
        }

        private void Submit()
        {
            if (_mesgul) return;
            // Length is checked before the lockout, so an empty or short code never triggers or
            // reports the lockout.
            if (_pin.Length == 0) { Error = Hane > 0 ? Hane + " haneli kodu girin" : "Şifre girin"; Invalidate(); return; }
            if (Hane > 0 && _pin.Length != Hane) { Error = "Kod " + Hane + " haneli olmalı"; Invalidate(); return; }
            var kilit = _yanlis.GetValueOrDefault(Title);
            // While locked, the entry is discarded without calling _check, so locked attempts
            // never reach the checker or the counter.
            if (kilit.kilit > DateTime.Now)
            {
                _pin = "";
                Error = "5 yanlış deneme — " + (int)Math.Ceiling((kilit.kilit - DateTime.Now).TotalSeconds) + " sn bekleyin";
                SayacBaslat();
                Invalidate();
                return;
            }
            // The PIN is copied before _pin is cleared, because the background call still needs
            // it.
            var pin = _pin;
            var sonuc = _check(pin);
            _pin = "";
            if (sonuc == null && Uzun != null)
            {
                // uzun doğrulama arka planda çalışır — arayüz "doğrulanıyor" gösterir
                _mesgul = true;
                Error = "Doğrulanıyor…";
                Invalidate();
                var u = Uzun;
                // Any exception from Uzun becomes a PinHata with Say false, so it is shown but not
                // counted as a wrong PIN. The result returns to the UI thread via BeginInvoke, and
                // failures there, such as a destroyed handle, are swallowed.
                Task.Run(() =>
                {
                    object r;
                    try { r = u(pin); }
                    catch (Exception ex) { r = new PinHata("Doğrulanamadı: " + ex.Message, false); }
                    try { if (!IsDisposed) BeginInvoke(new Action(() => { _mesgul = false; Sonuc(r); })); } catch { }
                });
                return;
            }
            Sonuc(sonuc);
        }

        // form kapatılmışsa sonucu işleme
        private void Sonuc(object r)
        {
            // A result that arrives after the sheet was closed or detached is dropped.
            if (IsDisposed || Parent == null) return;
            if (r is PinHata kh && !kh.Say)
            {
                Error = kh.Mesaj;                          // yanlış PIN sayılmaz; sayaca/kilide girmez
                Invalidate();
                System.Media.SystemSounds.Hand.Play();
                return;
            }
            if (r == null || r is PinHata)
            {
                // Example: after four failures the entry holds n = 4. The fifth makes n = 5, so
                // the entry becomes (0, now + 30 s), the lockout message is shown and the
                // countdown starts. Once it expires, n is back at 0 and five more failures are
                // needed.
                var ky = _yanlis.GetValueOrDefault(Title);
                ky.n++;
                _yanlis[Title] = ky.n >= 5 ? (0, DateTime.Now.AddSeconds(30)) : (ky.n, DateTime.MinValue);
                Error = ky.n < 5 ? ((r as PinHata)?.Mesaj ?? "Hatalı şifre") : "5 yanlış deneme — 30 sn bekleyin";
                if (ky.n >= 5) SayacBaslat();
                Invalidate();
                System.Media.SystemSounds.Hand.Play();
                return;
            }
            // Success clears the counter for this Title. The sheet is closed before ok runs.
            _yanlis.Remove(Title);
            Close();
            Safe(() => _ok(r));
        }

        public override bool HandleChar(char c)
        {
            // char.IsDigit also accepts non-ASCII Unicode digits, which are appended as they are.
            if (char.IsDigit(c)) { Press(c.ToString()); return true; }
            return false;
        }

        public override bool HandleKey(Keys k)
        {
            if (k == Keys.Enter) { Submit(); return true; }
            if (k == Keys.Back) { Press("⌫"); return true; }
            // Esc: markalı girişte yalnız kodu siler; aksi halde normal kapatma akışı
            if (k == Keys.Escape && Branded) { _pin = ""; Invalidate(); return true; }
            return base.HandleKey(k);
        }

        /// <summary>
        /// The passed rectangle is ignored; the card is placed within the whole control. Taking T.P
        /// as identity with Width 1280 in branded mode: w = 400 and the card x is 640 + (640 - 400)
        /// / 2 = 760. If SolGenislik returns 600, w stays 400 and x = (600 - 400) / 2 = 100.
        /// </summary>
        protected override void LayoutBody(Rectangle r)
        {
            var alan = new Rectangle(0, 0, Width, Height);
            int w = Math.Min(T.P(Uzun != null && !Branded ? 470 : 400), alan.Width - T.P(40));
            int h = Math.Min(T.P(600), alan.Height - T.P(40));
            // branded + geniş: kart sağ yarının ortasına gelir; aksi halde tam orta
            int iki = Branded && Width > T.P(900) ? Width / 2 + (Width / 2 - w) / 2 : (Width - w) / 2;
            _solW = Branded ? Math.Max(0, SolGenislik?.Invoke() ?? 0) : 0;
            if (_solW > T.P(240) && _solW < Width - T.P(200))
            {
                w = Math.Min(w, _solW - T.P(16));
                iki = (_solW - w) / 2;
            }
            else _solW = 0;
            _card = new Rectangle(iki, (Height - h) / 2 + (Branded ? 0 : T.P(20)), w, h);
            int pad = T.P(24), gap = T.P(10);
            int kY = _card.Y + T.P(190);
            int cikisH = _cikis != null ? T.PM(52, 46) : 0;
            if (_cikis != null) _cikis.SetBounds(_card.X + pad, _card.Bottom - pad - cikisH, _card.Width - 2 * pad, cikisH);
            // Key height splits the space below kY into four rows, minus three gaps, the bottom
            // padding and, if present, the exit button plus one gap. With a 600-high card at y 0:
            // (600 - 24 - 190 - 30) / 4 = 89, and kw = (400 - 48 - 20) / 3 = 110.
            int ks = (_card.Bottom - pad - kY - 3 * gap - (cikisH > 0 ? cikisH + gap : 0)) / 4;
            int kw = (_card.Width - 2 * pad - 2 * gap) / 3;
            for (int i = 0; i < 12; i++)
                _keys[i].SetBounds(_card.X + pad + (i % 3) * (kw + gap), kY + (i / 3) * (ks + gap), kw, ks);
        }

        private Rectangle _card;
        private int _solW;                                  // kartı sola oturtan genişlik (0 = oturtma yok)

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The side panel is painted only when branded and wider than T.P(900); otherwise the
            // card sits on the base background.
            if (!Branded) base.OnPaint(e);                  // tekil yol bozulmaz
            else
            {   // markalı giriş: görsel panel, başlık ve tarih
                g.Clear(T.Bg2);
                T.Hq(g);
                if (Width > T.P(900))
                {
                    using (var bant = new SolidBrush(T.Bar))
                    {
                        // With a left width the panel covers the remainder to its right. Without
                        // one it covers the left half, from 0 to Width / 2, since FillRectangle
                        // takes a width, not a right edge.
                        int x0 = _solW > 0 ? _solW : 0;
                        int x1 = _solW > 0 ? Width - _solW : Width / 2;
                        g.FillRectangle(bant, x0, 0, x1, Height);
                        var foto = new Rectangle(x0, 0, x1, Height);
                        if (GirisCizim.Foto(g, Resim, foto))
                        {
                            // The darkening gradient is drawn only when a photo was actually
                            // drawn, so the plain bar colour is never dimmed.
                            using (var ust = new LinearGradientBrush(foto,
                                Color.FromArgb(150, 0, 0, 0), Color.FromArgb(215, 0, 0, 0), 90f))
                                g.FillRectangle(ust, foto);
                        }
                        int bx = x0 + T.P(60), by = Height / 2 - T.P(120);
                        GirisCizim.Baslik(g, Baslik, T.F(54f, FontStyle.Bold, "Segoe UI"),
                            new Point(bx, by), x1 - T.P(120));
                        T.Text1(g, Brand1, T.F(22f, FontStyle.Bold, "Segoe UI"), Color.White,
                            new Rectangle(bx, by + T.P(90), x1 - T.P(120), T.P(34)));
                        T.Text1(g, Brand2, T.F(16f), T.Faint,
                            new Rectangle(bx, by + T.P(126), x1 - T.P(120), T.P(26)));
                        T.Text1(g, DateTime.Now.ToString("dd MMMM yyyy, dddd", Fmt.Tr), T.F(15f), T.Faint,
                            new Rectangle(bx, Height - T.P(80), x1 - T.P(120), T.P(26)));
                        T.Text1(g, "OblaLin v2.1", T.F(12f), T.Muted,
                            new Rectangle(bx, Height - T.P(50), x1 - T.P(120), T.P(20)));
                    }
                }
            }
            T.FillRound(g, T.Surface, _card, T.P(18));
            T.DrawRound(g, T.Border, _card, T.P(18), 1f);
            int pad = T.P(24);
            T.Text1(g, L.T(Branded ? "Kasiyer Girişi" : Title), T.F(22f, FontStyle.Bold, "Segoe UI"), T.Text,
                new Rectangle(_card.X + pad, _card.Y + T.P(22), _card.Width - 2 * pad, T.P(32)));
            // An error replaces the message. It is drawn in muted colour while validation is
            // running and in red otherwise.
            string mesaj = Error.Length > 0 ? Error : Message;
            var mRect = new Rectangle(_card.X + pad, _card.Y + T.P(58), _card.Width - 2 * pad, T.P(24));
            var mRenk = Error.Length > 0 ? (_mesgul ? T.Muted : T.Red) : T.Muted;
            var mFont = T.F(14f);
            // satıra sığmıyorsa daha küçük yazıyla, kelime sonunda kırpılarak çizilir
            if (g.MeasureString(mesaj, mFont).Width <= mRect.Width)
                T.Text1(g, mesaj, mFont, mRenk, mRect);
            else using (var rb = new SolidBrush(mRenk))
            using (var rf = new StringFormat { Trimming = StringTrimming.EllipsisWord })
                g.DrawString(L.T(mesaj), T.F(12.5f), rb, new RectangleF(mRect.X, mRect.Y - T.P(4), mRect.Width, T.P(60)), rf);

            // Example: Hane = 0 with six digits typed gives six dots, total width 6*16 + 5*14 =
            // 166, centred in the card. Filled dots mark the typed digits.
            int n = Hane > 0 ? Hane : Math.Max(4, _pin.Length);
            int r0 = T.P(16), gp = T.P(14);
            int tot = n * r0 + (n - 1) * gp;
            int x = _card.X + (_card.Width - tot) / 2;
            int y = _card.Y + T.P(118);
            for (int i = 0; i < n; i++)
            {
                var rect = new RectangleF(x + i * (r0 + gp), y, r0, r0);
                if (i < _pin.Length) T.FillRound(g, T.Accent, rect, r0 / 2f);
                else T.DrawRound(g, T.Faint, rect, r0 / 2f, Math.Max(1.5f, T.P(2f)));
            }
        }
    }

    /// <summary>
    /// Static drawing helpers with process-wide caches: one decoded photo keyed by path and write
    /// time, plus the logo.
    /// </summary>
    public static class GirisCizim
    {
        private static System.Drawing.Image _img;
        private static string _yol = "";
        private static DateTime _zaman;

        private static System.Drawing.Image _logo;
        private static bool _logoDenendi;
        /// <summary>Gömülü logo.png'yi bir kez yükleyip önbellekler; yoksa null.</summary>
        public static System.Drawing.Image Logo
        {
            get
            {
                // The load is attempted only once. A missing or unreadable resource leaves null
                // for the rest of the run.
                if (_logoDenendi) return _logo;
                _logoDenendi = true;
                try
                {
                    var asm = typeof(GirisCizim).Assembly;
                    var ad = asm.GetManifestResourceNames().FirstOrDefault(
                        n => n.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase));
                    if (ad != null) using (var s = asm.GetManifestResourceStream(ad))
                        _logo = new System.Drawing.Bitmap(System.Drawing.Image.FromStream(s));
                }
                catch { }
                return _logo;
            }
        }

        /// <summary>r'i kesip doldurur (center-crop). Dosya yoksa veya açılamazsa false.</summary>
        public static bool Foto(System.Drawing.Graphics g, string yol, System.Drawing.Rectangle r)
        {
            yol = (yol ?? "").Trim();
            try
            {
                // A missing file returns false without logging.
                if (yol.Length == 0 || !System.IO.File.Exists(yol)) return false;
                var d = System.IO.File.GetLastWriteTime(yol);
                // The file is decoded again only when the path or its last write time changes. The
                // Bitmap copy means the file is not held open after loading.
                if (_img == null || yol != _yol || d != _zaman)
                {
                    _img?.Dispose(); _img = null;
                    // dosya değiştiyse yeniden oku
                    using (var f = new System.IO.FileStream(yol, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        using (var t = System.Drawing.Image.FromStream(f)) _img = new System.Drawing.Bitmap(t);
                        _yol = yol; _zaman = d;
                    }
                }
                // cover: alanı doldur, fazlayı kırp
                float s = Math.Max((float)r.Width / _img.Width, (float)r.Height / _img.Height);
                float w = _img.Width * s, h = _img.Height * s;
                // Save and Restore keep the clip and interpolation mode from leaking into later
                // drawing on the same Graphics.
                var dur = g.Save();
                g.SetClip(r);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(_img, r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
                g.Restore(dur);
                return true;
            }
            catch (Exception ex) { if (yol != _yol) { _yol = yol; Log.Write("Giriş fotoğrafı açılamadı: " + ex.Message); } return false; }
        }

        /// <summary>Başlığı beyaz çizer, maxW'ye sığana dek küçültür. Boş başlıkta logo (varsa) ve "POS" + "Markt" çizilir.</summary>
        public static void Baslik(System.Drawing.Graphics g, string metin, System.Drawing.Font f,
            System.Drawing.Point p, int maxW)
        {
            metin = (metin ?? "").Trim();
            if (metin.Length == 0)
            {
                // The logo is sized to 0.92 of the measured text height and nudged down 0.04 of
                // it. The text then starts 1.12 heights to the right, leaving a gap.
                if (Logo != null)
                {
                    // logo yazı yüksekliğine göre boyutlanır, metin logonun sağına kayar
                    int ascCh = System.Windows.Forms.TextRenderer.MeasureText(g, "POS", f, System.Drawing.Size.Empty, System.Windows.Forms.TextFormatFlags.NoPadding).Height;
                    float logoY = p.Y + ascCh * 0.04f;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(Logo, p.X, logoY, ascCh * 0.92f, ascCh * 0.92f);
                    p = new System.Drawing.Point(p.X + (int)(ascCh * 1.12f), p.Y);  // metin logonun sağına
                }
                // The second word is drawn right after the measured width of the first, in
                // T.Brand2 colour. NoPadding keeps the two words flush.
                System.Windows.Forms.TextRenderer.DrawText(g, "POS", f, p, System.Drawing.Color.White, System.Windows.Forms.TextFormatFlags.NoPadding);
                int posW = System.Windows.Forms.TextRenderer.MeasureText(g, "POS", f, System.Drawing.Size.Empty, System.Windows.Forms.TextFormatFlags.NoPadding).Width;
                System.Windows.Forms.TextRenderer.DrawText(g, "Markt", f, new System.Drawing.Point(p.X + posW, p.Y), T.Brand2, System.Windows.Forms.TextFormatFlags.NoPadding);
                return;
            }
            var ff = f; float size = f.Size;
            // The font shrinks by 10% per step until the text fits maxW or the size reaches 12 or
            // below, for example 54, 48.6, 43.7. Intermediate fonts are disposed; the caller's
            // font is never disposed.
            while (size > 12 && System.Windows.Forms.TextRenderer.MeasureText(g, metin, ff, System.Drawing.Size.Empty, System.Windows.Forms.TextFormatFlags.NoPadding).Width > maxW)
            { if (!ReferenceEquals(ff, f)) ff.Dispose(); size *= 0.9f; ff = new System.Drawing.Font(f.FontFamily, size, f.Style, f.Unit); }
            System.Windows.Forms.TextRenderer.DrawText(g, L.T(metin), ff, p, System.Drawing.Color.White, System.Windows.Forms.TextFormatFlags.NoPadding);
            if (!ReferenceEquals(ff, f)) ff.Dispose();
        }
    }
}
