/*
 * Runs a customer-facing display form that moves between three states: idle, sale and a staff
 * login page. When idle it shows either an advertisement slideshow read from a folder or two
 * configured text lines. When a receipt with live lines arrives, the screen splits into a sales
 * panel, an optional slide area and a bottom band. ShowReceipt, GirisEkrani and the two timers
 * switch state through _idle, and each switch ends in Yerlestir, which lays out the controls
 * scaled by _k against a 1080-pixel-high design. ReklamResmi paints each slide, and CdGiris paints
 * the login page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OblaLin;

public class CustomerDisplayForm : Form
{
    readonly Label _l1, _l2, _total, _change, _fx;
    readonly PictureBox _pic;
    readonly CdList _list;
    readonly CdBant _bant;
    readonly CdSatis _satis;
    readonly CdGiris _giris;
    readonly System.Windows.Forms.Timer _timer;   // resim slaydı + klasör yokla
    readonly System.Windows.Forms.Timer _done = new System.Windows.Forms.Timer { Interval = 8000 }; // fiş gösterim süresi
    /// <summary>
    /// _images feeds the slideshow and _imagesSatis comes from the SATIS subfolder, which is
    /// preferred during a sale; when the root folder has no images, _images becomes the same list
    /// as _imagesSatis.
    /// </summary>
    List<string> _images = new(), _imagesSatis = new();
    /// <summary>
    /// Only ever increases and is taken modulo the current list length, so it stays valid when the
    /// list shrinks; it is reset to 0 only when the folder path changes.
    /// </summary>
    int _imgIdx = 0;
    /// <summary>
    /// Chooses the layout branch in Yerlestir and the slide list in NextImage, so it must be set
    /// before either is called.
    /// </summary>
    bool _idle = true;
    Ayarlar _a = null!;
    /// <summary>
    /// For example, a full 1080-high screen gives 1.0 and the 540-high preview window gives 0.5;
    /// every size in Yerlestir and Fnt is multiplied by it.
    /// </summary>
    float _k; // design scale (1080 height = 1.0)
    /// <summary>
    /// MinValue makes the first timer tick rescan the folder immediately.
    /// </summary>
    DateTime _resimOkuma = DateTime.MinValue;
    /// <summary>
    /// Compared on every scan; a different path resets the slide index and is logged once.
    /// </summary>
    string _resimKlasor = "";

    public CustomerDisplayForm(Ayarlar a)
    {
        // Reklam sayfası ana formun simgesini miras alır (pencere başlığı, göreve geçiş).
        try { this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        _a = a;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = T.Bar;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.Manual;
        // Ayarlarda seçilen monitör yoksa (veya yalnızca tek monitör varsa) ikincil
        // monitör, o da yoksa birincil monitörde çerçeveli önizleme penceresinde aç.
        var hedef = int.TryParse(a.XV("cdMonitor"), out int mn) && mn >= 1 && mn <= Screen.AllScreens.Length
            ? Screen.AllScreens[mn - 1]
            : Screen.AllScreens.FirstOrDefault(s => !s.Primary) ?? Screen.PrimaryScreen;
        var scr = hedef;
        // The bounds first cover the whole target screen; on the primary screen they are replaced
        // below by a bordered preview window.
        Bounds = scr.Bounds;
        if (scr.Primary)
        {
            // Tek monitörde içini doldurmadan açılış testi: başlık çubuğu ve pencere
            // çerçevesiyle, kullanılabilir alanın içinde 960x540 önizleme penceresi.
            Size = new Size(960, 540);
            // On a 1920x1080 primary screen at the origin this gives (940, 500), which keeps the
            // window 20 px from the right edge and 40 px from the bottom.
            Location = new Point(scr.Bounds.Right - 960 - 20, scr.Bounds.Bottom - 540 - 40);
            FormBorderStyle = FormBorderStyle.SizableToolWindow; // başlık çubuğu (TopMost değil)
            Text = "Müşteri Ekranı";
        }
        // Computed from the final height, so the preview window gets 0.5; it must be set before
        // CdList is constructed with it.
        _k = Height / 1080f;

        _l1 = new Label { ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
        _l2 = new Label { ForeColor = T.C("#94A3B8"), TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
        _total = new Label { ForeColor = T.C("#5EEAD4"), TextAlign = ContentAlignment.MiddleCenter };
        _fx = new Label { ForeColor = T.C("#94A3B8"), TextAlign = ContentAlignment.MiddleCenter };
        _change = new Label { ForeColor = T.C("#FDE68A"), TextAlign = ContentAlignment.MiddleCenter };
        _pic = new ReklamResmi { BackColor = Color.Black };
        _list = new CdList(_k) { Visible = false };
        _bant = new CdBant();
        _satis = new CdSatis { Visible = false };
        _giris = new CdGiris { Visible = false };
        // Added before the other controls, so it sits lowest in the z-order until GirisEkrani
        // brings it to front.
        Controls.Add(_giris);
        Controls.AddRange(new Control[] { _l1, _l2, _list, _fx, _total, _change, _pic, _bant, _satis });

        // Slides are read before the timer starts and before Idle, so the first Idle can already
        // show an image.
        ResimleriOku();
        _timer = new System.Windows.Forms.Timer { Interval = 6000 };
        _timer.Tick += (s, e) =>
        {
            // The timer fires every 6 s, but the folder is rescanned at most once every 30 s.
            if ((DateTime.Now - _resimOkuma).TotalSeconds >= 30)
            {
                int once = _images.Count;
                ResimleriOku();
                // Relayout is needed only when the list switches between empty and non-empty,
                // because that decides whether the picture box or the text labels and a full-width
                // sales panel are used.
                if ((once == 0) != (_images.Count == 0))
                {
                    if (_pic.Image == null) NextImage();
                    Yerlestir();
                }
            }
            // After any rescan, the slide advances only while the picture box is on screen.
            if (_pic.Visible && _images.Count > 0) NextImage();
        };
        _timer.Start();
        // Runs once: it stops itself and then returns to the idle screen.
        _done.Tick += (s, e) => { _done.Stop(); Idle(); };
        // The 0.2 floor keeps fonts and sizes from collapsing when the window is shrunk; an open
        // login page is stretched again to cover the client area.
        Resize += (s, e) => { _k = Math.Max(0.2f, Height / 1080f); Yerlestir(); if (_giris.Visible) _giris.Bounds = ClientRectangle; };
        // The current image is disposed here because NextImage disposes only the image it
        // replaces.
        FormClosed += (s, e) => { _timer.Stop(); _done.Stop(); _pic.Image?.Dispose(); };
        Idle();
    }

    // Reklam slaytlarının okunduğu klasör: ayardaki klasör (görsel seçici),
    // yoksa/boşsa exe yanındaki REKLAM klasörü, o da yoksa eski sabit yol.
    public static string ReklamKlasoru(Ayarlar a)
    {
        // A configured folder is used as soon as it is non-blank, even if it does not exist;
        // ResimleriOku then finds no images in it.
        if (!string.IsNullOrWhiteSpace(a?.CdImageFolder)) return a.CdImageFolder.Trim();
        string yaninda = Path.Combine(AppContext.BaseDirectory, "REKLAM");
        try
        {
            // The REKLAM folder beside the executable is chosen only if it holds at least one file
            // whose lowercase extension appears in the string; any enumeration error falls through
            // to Klasorler.ReklamSlide.
            if (Directory.Exists(yaninda) && Directory.EnumerateFiles(yaninda).Any(f =>
                    ".jpg.jpeg.png.bmp.gif".Contains(Path.GetExtension(f).ToLowerInvariant())))
                return yaninda;
        }
        catch { }
        return Klasorler.ReklamSlide;
    }

    void ResimleriOku()
    {
        // Returns the image files sorted by path, or an empty list when the folder does not exist.
        List<string> Oku(string d) => !Directory.Exists(d) ? [] : Directory.GetFiles(d)
            .Where(c => new[] { ".jpg", ".jpeg", ".jfif", ".png", ".bmp", ".gif" }.Contains(Path.GetExtension(c).ToLowerInvariant()))
            .OrderBy(e => e).ToList();
        // The timestamp is set before reading, so a failed scan also waits the full 30 s before
        // retrying.
        _resimOkuma = DateTime.Now;
        try
        {
            string klasor = ReklamKlasoru(_a);
            if (klasor != _resimKlasor)
            {
                _resimKlasor = klasor;
                _imgIdx = 0;
                Log.Write("MÜŞTERİ EKRANI: reklam klasörü " + klasor + (Directory.Exists(klasor) ? "" : " (klasör yok)"));
            }
            _images = Oku(klasor);
            _imagesSatis = Oku(Path.Combine(klasor, "SATIS"));
            if (_images.Count == 0) _images = _imagesSatis;
        }
        catch (Exception e) { _images = new(); _imagesSatis = new(); Log.Write("MÜŞTERİ EKRANI: reklam klasörü okunamadı: " + e.Message); }
    }

    void Yerlestir()
    {
        int W = ClientSize.Width, H = ClientSize.Height;
        // Does nothing for a tiny client area, such as a minimized window.
        if (W < 50 || H < 50) return;
        int F(float v) => (int)(v * _k);
        // Every sales-only label is hidden first, so each branch only has to show what it needs.
        _list.Visible = _total.Visible = _fx.Visible = _change.Visible = false;
        if (_idle)
        {
            _bant.Visible = false; _satis.Visible = false;
            bool slayt = _images.Count > 0;
            _pic.Visible = slayt;
            if (slayt) _pic.Bounds = new Rectangle(0, 0, W, H);
            _l1.Visible = !slayt; _l2.Visible = !slayt;
            if (!slayt)
            {
                _l1.Font = Fnt(56, true); _l2.Font = Fnt(34, false);
                _l1.Bounds = new Rectangle(0, H / 2 - F(130), W, F(120));
                _l2.Bounds = new Rectangle(0, H / 2, W, F(80));
            }
        }
        else
        {
            _l1.Visible = _l2.Visible = false;
            // The band takes 9% of the height with a 40 px minimum; at a height of 1080 that is 97
            // px.
            int bantH = Math.Max(40, (int)(H * 0.09f));
            bool slayt = _images.Count > 0;
            // With slides, the sales panel takes 38% of the width: at a width of 1920 it gets 729
            // px and the picture gets 1191 px. Without slides it takes the full width.
            int satisW = slayt ? (int)(W * 0.38f) : W;
            _bant.Ayarla(_a, satisW, ReklamKlasoru(_a), _k);
            _bant.Bounds = new Rectangle(0, H - bantH, W, bantH);
            _bant.Visible = true;
            _satis.Bounds = new Rectangle(0, 0, satisW, H - bantH);
            _satis.K = _k; _satis.Visible = true;
            _pic.Visible = slayt;
            if (slayt) _pic.Bounds = new Rectangle(satisW, 0, W - satisW, H - bantH);
            // Both are brought to front so they draw over the picture box.
            _satis.BringToFront();
            _bant.BringToFront();
        }
    }

    /// <summary>
    /// Sizes are in pixels, scaled by _k, with an 8 px minimum; for example, 56 at _k 0.5 gives 28
    /// px.
    /// </summary>
    Font Fnt(float px, bool bold) => new("Segoe UI", Math.Max(8f, px * _k), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);

    void NextImage()
    {
        // During a sale, images from the SATIS subfolder are preferred when any exist.
        var liste = !_idle && _imagesSatis.Count > 0 ? _imagesSatis : _images;
        if (liste.Count == 0) { _pic.Image = null; return; }
        try
        {
            // For example, with 3 images and _imgIdx at 4, file index 1 is shown and _imgIdx
            // becomes 5.
            string f = liste[_imgIdx++ % liste.Count];
            var eski = _pic.Image;
            // Loading from an in-memory copy keeps the file from being locked
            // while it is displayed.
            _pic.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(f)));
            // The old image is disposed only after the new one is assigned; if loading fails, the
            // old image stays on screen.
            eski?.Dispose();
        }
        catch { }
    }

    void Idle()
    {
        if (IsDisposed) return;
        // Records whether the form was in the sale state, so that leaving a sale swaps the SATIS
        // slide for one from the idle list.
        bool eskiIdle = !_idle;
        _idle = true;
        _l1.Text = _a.Cd1;
        _l2.Text = _a.Cd2;
        if (_pic.Image == null || (eskiIdle && _imagesSatis.Count > 0)) NextImage();
        Yerlestir();
    }

    string Fx(decimal tl)
    {
        // Returns empty when the total is not positive, no settings are loaded, or showFx is off.
        if (tl <= 0 || _a == null || !_a.O("showFx")) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var (kod, semb) in new[] { ("USD", "$"), ("EUR", "€"), ("GBP", "£") })
        {
            // Each rate is read from the setting named kur plus the currency code using invariant
            // parsing; a missing or non-positive rate skips that currency. For example, a total of
            // 1000 with kurUSD 40 adds 25 after the dollar sign.
            if (!decimal.TryParse(_a.XV("kur" + kod), System.Globalization.NumberStyles.Any, Fmt.Inv, out decimal kur) || kur <= 0) continue;
            if (sb.Length > 0) sb.Append("      ");
            sb.Append(semb).Append(' ').Append(T.Num(Math.Round(tl / kur, 2)));
        }
        return sb.ToString();
    }

    // Müşteri ekranını Personel Giriş ekranına alır (POS "show_image" akışı).
    public void GirisEkrani(bool acik, Ayarlar a)
    {
        if (IsDisposed) return;
        _a = a;
        _giris.Ayarla(a);
        // The page is shown only when it is requested and cdGiris equals GIRIS.
        bool goster = acik && a.XV("cdGiris") == "GIRIS";
        if (goster)
        {
            // Stopping the receipt timer keeps a pending return to idle from firing while the
            // login page is up.
            _done.Stop();
            Idle();   // bekleme ekranından arka plan/tebrik resmini hazırla
        }
        _giris.Visible = goster;
        if (goster)
        {
            _giris.Bounds = ClientRectangle;
            _giris.BringToFront();
            _giris.Invalidate();
        }
    }

    // OnReceipt/ShowReceipt: null → bekleme (yerelleştirilmiş mesajlar), aksi halde alışveriş ekranı.
    public void ShowReceipt(Receipt? rc, Doc? done, Ayarlar a)
    {
        _giris.Visible = false; // bir fiş geldiyse giriş ekranı çoktan geçilmiş olmalı
        if (IsDisposed) return;
        // When the folder path has changed, the list is rescanned and the current image is
        // dropped, so the next NextImage loads from the new folder.
        if (ReklamKlasoru(a) != _resimKlasor) { _a = a; ResimleriOku(); _pic.Image?.Dispose(); _pic.Image = null; }
        _a = a;
        // A null receipt, or one without live lines, sends the display back to idle.
        if (rc == null || !rc.Live.Any()) { _done.Stop(); Idle(); return; }
        bool eskiIdle = _idle;
        _idle = false;
        _done.Stop();
        // Only on the switch from idle to sale does the slide change to the SATIS list.
        if (eskiIdle && _imagesSatis.Count > 0) NextImage(); // alışveriş anında "Lütfen bekleyiniz.." sayfası
        var rs = rc.Calc();
        // The last argument shows the change once a payment is finished and the change is
        // positive, shows the remaining amount during a partial payment with no finished document,
        // and otherwise passes an empty label and zero.
        _satis.Set(rc, rs, Fx(rs.Total),
            done != null && done.Change > 0 ? (L.T("PARA ÜSTÜ"), done.Change)
            : done == null && rs.Paid > 0 ? (L.T("KALAN"), rs.Remain)
            : ("", 0m));
        if (_pic.Image == null) NextImage();
        Yerlestir();
        // The timer was stopped above, so the 8 s countdown always runs from the most recent
        // finished receipt.
        if (done != null) _done.Start();  // ödeme bitti → birkaç saniye sonra "Lütfen bekleyiniz.."
    }
}

// Müşteri Ekranı Personel Giriş sayfası (POS "show_image"): arka plan görseli + başlık + mesajlar.
public class CdGiris : Control
{
    /// <summary>
    /// Stays null until Ayarla is called; OnPaint then draws only the background colour.
    /// </summary>
    Ayarlar _a = null!;
    public CdGiris() { DoubleBuffered = true; BackColor = T.Bar; SetStyle(ControlStyles.ResizeRedraw, true); }
    public void Ayarla(Ayarlar a) { _a = a; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; T.Hq(g);
        var r = ClientRectangle;
        g.Clear(T.Bar);
        if (_a == null || r.Width < 50 || r.Height < 50) return;
        // The scale comes from the control's own height with a 0.3 floor; at a height of 1080 the
        // side margin is 110 px, the title sits at y 370, and the two messages at 540 and 610.
        float k = Math.Max(0.3f, r.Height / 1080f);
        int P(float v) => (int)(v * k);
        Font F(float px, bool b) => new("Segoe UI", px * k, b ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        bool fotoVar = GirisCizim.Foto(g, _a.XV("girisResim"), r);
        // The darkening gradient is painted only when GirisCizim.Foto reports that it drew a
        // photo.
        if (fotoVar)
            using (var gr = new System.Drawing.Drawing2D.LinearGradientBrush(r, Color.FromArgb(110, 0, 0, 0), Color.FromArgb(200, 0, 0, 0), 90f))
                g.FillRectangle(gr, r);
        int px_ = P(110);
        int baslikY = r.Height / 2 - P(170);
        using (var fb = F(110, true))
            GirisCizim.Baslik(g, _a.XV("girisBaslik"), fb, new Point(px_, baslikY), r.Width - 2 * px_);
        using (var f1 = F(46, true)) TextRenderer.DrawText(g, L.T(_a.Msg1 ?? ""), f1, new Rectangle(px_, baslikY + P(170), r.Width - 2 * px_, P(64)), Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        using (var f2 = F(32, false)) TextRenderer.DrawText(g, L.T(_a.Msg2 ?? ""), f2, new Rectangle(px_, baslikY + P(240), r.Width - 2 * px_, P(48)), T.C("#CBD5E1"), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
    }
}

// İlk görsel: arka plan olarak bulanıklaştırılmış, üstüne orantı korunarak tam görsel (siyah şeritlerle).
public class ReklamResmi : PictureBox
{
    /// <summary>
    /// A tiny copy of the current image, stretched to give a blurred background, together with the
    /// image it was made from; it is rebuilt whenever Image refers to a different object.
    /// </summary>
    Bitmap? _bulanik;
    Image? _bulanikKaynak;

    public ReklamResmi() { SizeMode = PictureBoxSizeMode.Zoom; DoubleBuffered = true; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var img = Image;
        if (img == null || Width <= 0 || Height <= 0) { base.OnPaint(e); return; }
        float orantiOran = (float)img.Width / img.Height;
        float kabOran = (float)Width / Height;
        var g = e.Graphics;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // The blurred path is used when the aspect ratios differ by more than 20%. A 4:3 image in
        // a 16:9 box gives 0.75 and takes it; a 16:10 image gives 0.9 and is cropped to fill
        // instead.
        if (Math.Abs(orantiOran / kabOran - 1f) > 0.2f)
        {
            // farklı oranda: arka plan bulanık doldurulsun, üstüne orantı korunarak tam görsel
            if (_bulanik == null || _bulanikKaynak != img)
            {
                _bulanik?.Dispose();
                _bulanikKaynak = img;
                // The copy is 24 px wide with a proportional height of at least 1 px (24x18 for
                // 4:3); stretching it back up produces the blur.
                _bulanik = new Bitmap(24, (int)Math.Max(1f, 24f / orantiOran));
                using var bg = Graphics.FromImage(_bulanik);
                bg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                bg.DrawImage(img, 0, 0, _bulanik.Width, _bulanik.Height);
            }
            // The larger ratio makes the background cover the whole box, and the overflow is
            // centred.
            float ol = Math.Max((float)Width / _bulanik.Width, (float)Height / _bulanik.Height);
            float gw = _bulanik.Width * ol, gh = _bulanik.Height * ol;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.DrawImage(_bulanik, (Width - gw) / 2f, (Height - gh) / 2f, gw, gh);
            using var fill = new SolidBrush(Color.FromArgb(110, 0, 0, 0));
            g.FillRectangle(fill, 0, 0, Width, Height);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // The smaller ratio keeps the whole image visible on top of the background.
            float s = Math.Min((float)Width / img.Width, (float)Height / img.Height);
            float w = img.Width * s, h = img.Height * s;
            g.DrawImage(img, (Width - w) / 2f, (Height - h) / 2f, w, h);
        }
        else
        {
            // neredeyse aynı oran: siyah şerit olmasın diye ortalanıp kırpılarak dolsun
            g.Clear(BackColor);
            // A wider image is trimmed at the sides, a taller one at the top and bottom. For
            // example, a 1600x900 image in a 1.6 box uses a 1440-wide source starting at x 80.
            RectangleF src = orantiOran > kabOran
                ? new RectangleF((img.Width - img.Height * kabOran) / 2f, 0, img.Height * kabOran, img.Height)
                : new RectangleF(0, (img.Height - img.Width / kabOran) / 2f, img.Width, img.Width / kabOran);
            g.DrawImage(img, new RectangleF(0, 0, Width, Height), src, GraphicsUnit.Pixel);
        }
    }
}
