/*
 * Previews, edits and test-prints the print design of one document kind. Yenile renders the design
 * file against sample data and hands the first page to the nested Onizleme control; BilgiYaz then
 * rewrites the info text and enables the buttons that need an existing file. A 1.5-second timer
 * compares the file's last write time with sonYazma, the value Yenile stored, so saving in the
 * external designer refreshes the preview with no call back from it. TasarimciAc writes a default
 * design when none exists and awaits FrBelge.TasarimciIndir when no designer path is found,
 * showing progress on its button.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OblaLin
{
    /// <summary>
    /// Belge dizaynı sayfası: PRINT klasöründeki FastReport dizaynını (.frx) örnek bir belgeyle önizler, tasarımcıyı açar
    /// (kurulu değilse önce indirir), deneme çıktısı alır. Dizayn dosyası yoksa belge düz yazı olarak basılır.
    /// </summary>
    public class DizaynSheet : Sheet
    {
        readonly string key, baslik;
        readonly Ayarlar a;
        readonly Label bilgi;
        readonly Onizleme onz;
        readonly List<Btn> tuslar = new();
        readonly Btn bTasarim, bYenile, bDeneme, bHazir, bKaldir;
        /// <summary>
        /// Polls the design file every 1500 ms; it is started only after the first Yenile has
        /// stored sonYazma, and stopped in Dispose.
        /// </summary>
        readonly System.Windows.Forms.Timer izle = new() { Interval = 1500 };
        System.DateTime sonYazma;   // son önizleme anındaki dizayn dosyası yazma zamanı; zaman yoklaması bu bilgi ile bunu karşılaştırır
        bool iniyor;                // tasarımcı indiriliyor; bu sürede tekrar başlatılmaz
        /// <summary>
        /// SonSayfa, SonBoyut and SonHata record the last Yenile: page count and first-page size on
        /// success, error text on a render failure, and 0, Size.Empty and "" otherwise.
        /// </summary>
        public int SonSayfa;
        public System.Drawing.Size SonBoyut;
        public string SonHata;

        /// <summary>Dizayn dosyalarının klasörü (PRINT).</summary>
        public static string Klasor => FrBelge.Klasor;

        /// <summary>key: FrBelge.Turler anahtarı (fis, fatura, adisyon…); baslik: sayfa başlığı.</summary>
        public DizaynSheet(string key, string baslik, Ayarlar a) : base(baslik)
        {
            this.key = key; this.baslik = baslik; this.a = a;
            bilgi = new Label { AutoSize = false, ForeColor = T.Text, BackColor = T.Bg2, Font = T.F(13.5f), UseMnemonic = false };
            onz = new Onizleme();
            Controls.Add(bilgi);
            Controls.Add(onz);
            // Each button runs its action through Safe and is added to tuslar, whose order
            // LayoutBody uses to stack the buttons top to bottom.
            Btn Tus(string yazi, BK tur, Action act)
            {
                var b = new Btn(yazi, tur) { FontPx = 15f };
                b.Click += (s, e) => Safe(act);
                tuslar.Add(b);
                Controls.Add(b);
                return b;
            }
            bTasarim = Tus("Tasarımcıda Aç", BK.Primary, TasarimciAc);
            bYenile = Tus("Önizlemeyi Yenile", BK.Secondary, () => Yenile(true));
            bDeneme = Tus("Deneme Çıktısı Al", BK.Secondary, Deneme);
            bHazir = Tus("Hazır Dizayna Dön", BK.Secondary, () => { FrBelge.VarsayilanYaz(key, a); Yenile(true); });
            // Deleting goes through Arming.Click with the button itself; after removal,
            // Yenile(false) shows the no-design text without a notification.
            bKaldir = Tus("Dizaynı Kaldır (düz yazıya dön)", BK.Danger, () => Arming.Click(bKaldir, () => { File.Delete(FrBelge.Yol(key)); Yenile(false); }));
            // Tasarımcıda kaydedilen dizayn, dosyanın yazma zamanı değişince önizlemeye yansır.
            izle.Tick += (s, e) =>
            {
                System.DateTime t;
                // A failing check skips only this tick. A missing file maps to DateTime.MinValue,
                // the same value Yenile stores, so an absent file does not refresh every tick,
                // while deleting it changes the value and refreshes once.
                try { t = FrBelge.Var(key) ? File.GetLastWriteTimeUtc(FrBelge.Yol(key)) : System.DateTime.MinValue; } catch { return; }
                if (t != sonYazma) Yenile(true);
            };
            Yenile(false);
            izle.Start();
        }

        /// <summary>
        /// Rebuilds the preview; bildir only controls the short notice after a successful render,
        /// so the timer and the refresh and default buttons pass true while internal calls pass
        /// false.
        /// </summary>
        public void Yenile(bool bildir)
        {
            bool dizayn = FrBelge.Var(key);
            // Stored before rendering so the timer compares against this refresh; if the read
            // throws, the previous value stays in place.
            try { sonYazma = dizayn ? File.GetLastWriteTimeUtc(FrBelge.Yol(key)) : System.DateTime.MinValue; } catch { }

            SonSayfa = 0; SonBoyut = System.Drawing.Size.Empty; SonHata = "";
            if (!dizayn) onz.Goster(null, "Bu belge için dizayn yok.\nŞu an düz yazı olarak basılıyor.\n\n«Tasarımcıda Aç» ya da «Hazır Dizayna Dön» ile dizayn oluşturulur.");
            else
            {
                // A non-null yHata selects the error branch; otherwise sayfalar is used as the
                // rendered page list.
                var sayfalar = FrBelge.Sayfalar(key, FrBelge.OrnekVeri(key, a), out var yHata);
                if (yHata != null) { SonHata = yHata; onz.Goster(null, yHata + "\n\nDizayn dosyası bozuksa «Hazır Dizayna Dön» ile yenilenir."); }
                else
                {
                    SonSayfa = sayfalar.Count;
                    SonBoyut = sayfalar[0].Size;
                    for (int i = 1; i < sayfalar.Count; i++) sayfalar[i].Dispose();   // yalnız ilk sayfa gösterilir
                    // Goster takes ownership of sayfalar[0] and disposes the bitmap it replaces;
                    // with 3 pages the caption reads "1. sayfa (toplam 3 sayfa)", with one page it
                    // is empty so Onizleme reserves no caption strip.
                    onz.Goster(sayfalar[0], sayfalar.Count > 1 ? "1. sayfa (toplam " + sayfalar.Count + " sayfa)" : "");
                    if (bildir) Host?.MiniBildirim("Önizleme yenilendi.", true, 2000);
                }
            }
            BilgiYaz();
        }

        /// <summary>
        /// Reads file existence and the designer path anew on each call, so it can follow a
        /// download or a deletion; test print, delete and refresh are enabled only with a design
        /// file, while the open button stays enabled because it creates one itself.
        /// </summary>
        void BilgiYaz()
        {
            bool dizayn = FrBelge.Var(key);
            bool tasarimci = FrBelge.TasarimciYolu() != null;
            bilgi.Text = L.T("Dizayn Dosyası") + ": PRINT\\" + key + ".frx  ·  "
                + (dizayn ? L.T("var, belge bu dizaynla basılır") : L.T("yok, belge düz yazı olarak basılır")) + "\n"
                + L.T("Tasarımcı (FastReport Designer, ücretsiz)") + ": "
                + (tasarimci ? L.T("kurulu") : L.T("kurulu değil; «Tasarımcıda Aç» ilk seferde internetten indirir (yaklaşık 20 MB)")) + "\n\n"
                + L.T("Nasıl çalışır: «Tasarımcıda Aç» ile dizaynı düzenleyip tasarımcıda Kaydet'e basın; sağdaki önizleme kendiliğinden yenilenir. Önizleme örnek bir belgeyle hazırlanır.") + "\n\n"
                + L.T("Alanlar dört tablodadır: Belge, Satirlar, Kdvler, Odemeler (ör. [Belge.ToplamYazi], [Satirlar.Ad]). Hepsi tasarımcının «Veri» penceresinde listelenir; sürükleyip bırakmak yeterlidir.");
            bDeneme.Enabled = dizayn;
            bKaldir.Enabled = dizayn;
            bYenile.Enabled = dizayn;
        }

        /// <summary>
        /// async void lets the click return while the download runs; iniyor makes a second click
        /// return at once until the await finishes.
        /// </summary>
        async void TasarimciAc()
        {
            if (iniyor) return;
            try
            {
                // A missing design is written first so the designer has a file to open, and the
                // preview shows it right away.
                if (!FrBelge.Var(key))
                {
                    FrBelge.VarsayilanYaz(key, a);
                    Yenile(false);
                }
                if (FrBelge.TasarimciYolu() == null)
                {
                    iniyor = true;
                    // The caption is saved to restore later; Ilerleme overwrites it with a
                    // percentage meanwhile.
                    var eskiMetin = bTasarim.Text;
                    bTasarim.Text = "Tasarımcı indiriliyor…";
                    bTasarim.Invalidate();
                    var indirmeHatasi = await FrBelge.TasarimciIndir(Ilerleme);
                    iniyor = false;
                    // The sheet can be closed during the await, so its controls are not touched
                    // after disposal.
                    if (IsDisposed) return;
                    bTasarim.Text = eskiMetin;
                    bTasarim.Invalidate();
                    // Called on failure too, so the designer line matches the state after the
                    // attempt.
                    BilgiYaz();
                    if (indirmeHatasi != null)
                    {
                        Host?.SonucKart(false, "Tasarımcı indirilemedi", indirmeHatasi + "\nElle kurmak için: https://github.com/FastReports/FastReport/releases adresinden FastReport.Community zip dosyasını indirip içindekileri PRINT\\Designer klasörüne açın.", 0);
                        return;
                    }
                }
                var acmaHatasi = FrBelge.TasarimciAc(key);
                if (acmaHatasi != null) { Host?.SonucKart(false, "Tasarımcı açılamadı", acmaHatasi, 0); return; }
                Host?.Toast("Tasarımcı açıldı. Dizaynı kaydedince önizleme burada yenilenir.", BK.Success, 6000);
                try
                {
                    var form = FindForm();   // tam ekran / en üstteki kasa penceresi tasarımcıyı örtmesin
                    // Only a topmost or borderless window is minimized; any exception here is
                    // ignored so the success toast stands.
                    if (form != null && (form.TopMost || form.FormBorderStyle == FormBorderStyle.None)) form.WindowState = FormWindowState.Minimized;
                }
                catch { }
            }
            catch (Exception ex) { iniyor = false; ShowError("Tasarımcı açılamadı: " + ex.Message); }
        }

        /// <summary>
        /// Prints the sample document through the design using the printer setting from
        /// a.XV(FrBelge.YaziciAyar(key)); a non-null return is treated as the error text.
        /// </summary>
        void Deneme()
        {
            var hata = FrBelge.Yazdir(key, FrBelge.OrnekVeri(key, a), a.XV(FrBelge.YaziciAyar(key)));
            if (hata != null) { Host?.SonucKart(false, "Deneme çıktısı alınamadı", hata, 0); return; }
            Host?.Toast("Deneme çıktısı yazıcıya gönderildi.", BK.Success, 3500);
        }

        /// <summary>
        /// A left column of width 0.42 × r.Width, held between T.P(300) and T.P(470), holds the
        /// label and the buttons; e.g. r.Width 1000 gives 420 when that lies inside the bounds. The
        /// preview fills the rest to the right after gap g.
        /// </summary>
        protected override void LayoutBody(Rectangle r)
        {
            int g = T.P(14), pY = T.PM(52, 46), aralik = T.P(8);
            int bilgiEn = Math.Max(T.P(300), Math.Min(T.P(470), (int)(r.Width * 0.42f)));
            int dikeyOye = tuslar.Count * (pY + aralik);
            // Each button needs pY plus aralik, so the label ends that total plus g above the
            // bottom, but is never shorter than T.P(120).
            int panelY = Math.Max(T.P(120), r.Height - dikeyOye - g);
            bilgi.SetBounds(r.X, r.Y, bilgiEn, panelY);
            int y = r.Y + panelY + g;
            foreach (var b in tuslar) { b.SetBounds(r.X, y, bilgiEn, pY); y += pY + aralik; }
            onz.SetBounds(r.X + bilgiEn + g, r.Y, r.Width - bilgiEn - g, r.Height);
        }
        protected override void Dispose(bool disposing)
        {
            // The timer stops first so no tick refreshes a disposed sheet; Goster(null, "")
            // disposes the held preview bitmap.
            if (disposing) { izle.Stop(); izle.Dispose(); onz.Goster(null, ""); }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Progress may arrive off the UI thread, so the caption update is marshalled with
        /// BeginInvoke; exceptions from it, such as on a closed sheet, are swallowed.
        /// </summary>
        void Ilerleme(int yz) { try { BeginInvoke(new Action(() => { if (!IsDisposed) { bTasarim.Text = "Tasarımcı indiriliyor  %" + yz; bTasarim.Invalidate(); } })); } catch { } }

        /// <summary>Dizaynın ilk sayfasını ya da bir bilgi yazısını gösterir.</summary>
        class Onizleme : Control
        {
            /// <summary>
            /// Owned by this control: each Goster disposes the bitmap it replaces.
            /// </summary>
            Bitmap resim;
            string yazi = "";

            public Onizleme()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = T.Bg2;
            }

            public void Goster(Bitmap b, string metin)
            {
                // The old bitmap is disposed only after the new one is stored, so resim does not
                // refer to a disposed image.
                var eski = resim;
                resim = b;
                yazi = metin ?? "";
                eski?.Dispose();
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(T.Bg2);
                T.Hq(g);
                int kenar = T.P(14);
                // A T.P(26) caption strip is reserved only when there is both an image and text.
                int altyazi = resim != null && yazi.Length > 0 ? T.P(26) : 0;
                if (resim == null)
                {
                    TextRenderer.DrawText(g, L.T(yazi), T.F(14f, FontStyle.Regular, "Segoe UI"), new Rectangle(kenar, kenar, Width - 2 * kenar, Height - 2 * kenar), T.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                    return;
                }
                // Fit scale keeps the aspect ratio; with kenar 14 and altyazi 26, a 400×1200 page
                // in a 600×700 control gives min(572/400, 646/1200) = 0.538.
                float olcek = Math.Min((Width - 2f * kenar) / resim.Width, (Height - 2f * kenar - altyazi) / resim.Height);
                olcek = Math.Min(olcek, 1.6f * T.P(100) / 100f * 96f / FrBelge.Dpi * 2f);   // küçük fişler aşırı büyütülmesin
                int en = Math.Max(1, (int)(resim.Width * olcek));
                int boy = Math.Max(1, (int)(resim.Height * olcek));
                // Centred horizontally and pinned to the top margin; the shadow is the same
                // rectangle offset right and down and is drawn first.
                var alan = new Rectangle((Width - en) / 2, kenar, en, boy);
                using (var golge = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                    g.FillRectangle(golge, alan.X + T.P(4), alan.Y + T.P(5), alan.Width, alan.Height);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(resim, alan);
                if (altyazi > 0)
                    TextRenderer.DrawText(g, L.T(yazi), T.F(12f, FontStyle.Regular, "Segoe UI"), new Rectangle(0, Height - altyazi, Width, altyazi), T.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
