/*
 * Runs a full-screen price checker. A code typed or scanned into a text box is looked up in
 * products loaded from Repo, and the form shows the name, the price and, for weighed labels, the
 * quantity and amount. Bekle is the idle state: it stops the timer, reloads the product table and
 * shows the prompt. Goster shows a result and restarts a 10-second timer whose tick returns to
 * Bekle. Denetle drives a test instance through the same methods, saves a screenshot of each state
 * and returns a text report.
 */
using System.Drawing;
using System.Text;

namespace OblaLin;

/// <summary>Fiyat gör ekranı (--fiyat-gor): okutulan ya da yazılan barkodun ürün adını ve fiyatını
/// gösterir; terazi etiketinde tartılan miktarı ve tutarı da yazar. Bir süre işlem olmazsa bekleme
/// yazısına döner. Ürünler kasanın barkod kurallarıyla bulunur (UrunBul).</summary>
public class FiyatGorForm : Form
{
    readonly Ayarlar A;
    /// <summary>
    /// Rebuilt by Yukle on every Bekle; lookups pass it to UrunBul.Bul together with the settings
    /// in A.
    /// </summary>
    Dictionary<string, Product> byCode = new();
    readonly TextBox kutu;
    readonly Label lBaslik, lAd, lFiyat, lBilgi;
    /// <summary>
    /// Each Goster restarts this timer, so a result stays visible for 10 seconds after the last
    /// scan.
    /// </summary>
    readonly System.Windows.Forms.Timer bekleme = new() { Interval = 10000 };

    public FiyatGorForm()
    {
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Text = "OblaLin · Fiyat Gör";
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Covers the primary screen, or the first screen when no primary screen is reported.
        Bounds = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).Bounds;
        WindowState = FormWindowState.Maximized;
        BackColor = T.Bg;
        T.SetScale(1366, 768);
        A = Repo.LoadSettings();

        lBaslik = new Label { TextAlign = ContentAlignment.MiddleCenter, ForeColor = T.Muted, BackColor = T.Bg, Text = "FİYAT GÖR" };
        lAd = new Label { TextAlign = ContentAlignment.MiddleCenter, ForeColor = T.Text, BackColor = T.Bg, AutoEllipsis = true };
        lFiyat = new Label { TextAlign = ContentAlignment.MiddleCenter, ForeColor = T.Green, BackColor = T.Bg };
        lBilgi = new Label { TextAlign = ContentAlignment.MiddleCenter, ForeColor = T.Muted, BackColor = T.Bg, AutoEllipsis = true };
        kutu = new TextBox { BorderStyle = BorderStyle.FixedSingle, BackColor = T.Bg2, ForeColor = T.Text, TextAlign = HorizontalAlignment.Center };
        // Okuyucu kodu yazıp ENTER gönderir; elle yazılan kod da ENTER ile aranır.
        kutu.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps Enter and Escape from reaching the box; Escape returns to the
            // idle state at once.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Goster(kutu.Text); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Bekle(); }
        };
        bekleme.Tick += (_, _) => Bekle();

        // Positions use fixed design offsets scaled by T.P against the 1366×768 base. This runs on
        // Load and on every resize, so fonts and bounds follow the window.
        void Duzen()
        {
            int w = ClientSize.Width - T.P(80f), sol = T.P(40f);
            lBaslik.Font = T.F(26f, FontStyle.Bold);
            lAd.Font = T.F(44f, FontStyle.Bold);
            lFiyat.Font = T.F(96f, FontStyle.Bold);
            lBilgi.Font = T.F(24f);
            kutu.Font = T.F(24f);
            lBaslik.SetBounds(sol, T.P(30f), w, T.P(50f));
            lAd.SetBounds(sol, T.P(150f), w, T.P(120f));
            lFiyat.SetBounds(sol, T.P(280f), w, T.P(170f));
            lBilgi.SetBounds(sol, T.P(460f), w, T.P(50f));
            kutu.SetBounds((ClientSize.Width - T.P(520f)) / 2, ClientSize.Height - T.P(110f), T.P(520f), T.P(50f));
        }
        Resize += (_, _) => Duzen();
        Load += (_, _) => Duzen();
        Shown += (_, _) => kutu.Focus();
        FormClosed += (_, _) => bekleme.Dispose();

        Controls.AddRange(new Control[] { lBaslik, lAd, lFiyat, lBilgi, kutu });
        // Calling Bekle here loads the products before the form is shown.
        Bekle();
    }

    void Yukle()
    {
        byCode = new Dictionary<string, Product>();
        // Products without a code are skipped; when two products share a code, TryAdd keeps the
        // first.
        foreach (var p in Repo.Products())
            if (!string.IsNullOrEmpty(p.Code)) byCode.TryAdd(p.Code, p);
    }

    /// <summary>Bekleme yazısı; ürünler yeniden okunur, değişen fiyatlar bir sonraki okutmada görünür.</summary>
    void Bekle()
    {
        bekleme.Stop();
        // If the reload fails, it is logged and the previous table stays in use.
        try { Yukle(); } catch (Exception ex) { Log.Sessiz(ex); }
        kutu.Clear();
        lAd.ForeColor = T.Text;
        lAd.Text = "Barkodu okutun";
        lFiyat.Text = "";
        lBilgi.Text = "ya da kodu yazıp ENTER'a basın";
    }

    /// <summary>Okutulan kodun ürününü ve fiyatını gösterir.</summary>
    internal void Goster(string kod)
    {
        kod = (kod ?? "").Trim();
        kutu.Clear();
        // Blank or whitespace input only resets to the idle screen.
        if (kod.Length == 0) { Bekle(); return; }
        var (p, q) = UrunBul.Bul(byCode, A, kod);
        if (p is null)
        {
            lAd.ForeColor = T.Red;
            lAd.Text = "Ürün bulunamadı";
            lFiyat.Text = "";
            lBilgi.Text = kod;
        }
        else
        {
            var fiyat = p.Prices[0];
            lAd.ForeColor = T.Text;
            lAd.Text = p.Name;
            // Only the first price is shown; products with unit KG show it per kilogram.
            lFiyat.Text = T.Money(fiyat) + (p.Unit == "KG" ? " /kg" : "");
            // Terazi etiketinde tartılan miktar ve tutar da yazılır.
            lBilgi.Text = q is { } m ? $"{Fmt.Q(m, p.Unit)} {(p.Unit == "KG" ? "kg" : "adet")} × {T.Money(fiyat)} = {T.Money(Fmt.R2(m * fiyat))}" : p.Code;
        }
        // Stopping and then starting restarts the full 10-second countdown.
        bekleme.Stop();
        bekleme.Start();
    }

    /// <summary>Fiyat gör öz denetimi (--fiyat-gor-testi): veritabanındaki ürünlerle bilinen barkod,
    /// terazi etiketi, bilinmeyen kod ve boş okutma denenir; her durumun ekran görüntüsü klasöre yazılır.</summary>
    public static string Denetle(string klasor)
    {
        var sb = new StringBuilder();
        int n = 0, hata = 0;
        void Tut(string ad, bool sonuc, string ek)
        {
            n++;
            if (sonuc) sb.AppendLine("+ " + ad);
            else { hata++; sb.AppendLine("X " + ad + (string.IsNullOrEmpty(ek) ? "" : " [" + ek + "]")); }
        }
        Directory.CreateDirectory(klasor);
        var a = Repo.LoadSettings();
        // Only products with a code and a positive first price are used, so the expected texts can
        // be compared.
        var urunler = Repo.Products().Where(p => p.Code.Length > 0 && p.Prices[0] > 0).ToList();
        // The piece-sold product is the first one that is not KG. The weighed product's code is
        // left-padded with zeros to 5 digits on the label.
        var adet = urunler.FirstOrDefault(p => p.Unit != "KG");
        // Terazi etiketinde ürün kodu 5 hanedir: 5 haneye kadar rakamdan oluşan kodlu tartılı ürün.
        var kg = urunler.FirstOrDefault(p => p.Unit == "KG" && p.Code.Length <= 5 && p.Code.All(char.IsDigit) && (p.Code.Length == 5 || p.Code[0] != '0'));
        // The label prefix is the first two-character entry of the comma-separated FlagsW setting.
        var bayrak = (a.FlagsW ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).FirstOrDefault(x => x.Length == 2);

        // The object initializer runs after the constructor, so this instance is a normal 1366×768
        // window rather than a maximized one.
        using var f = new FiyatGorForm { WindowState = FormWindowState.Normal, Location = new Point(0, 0), Size = new Size(1366, 768) };
        f.Show();
        Application.DoEvents();
        // Each screenshot renders the client area through ScreenTest.Ciz into a PNG. It counts as
        // a passing check when the file exists and is not empty.
        void Resim(string ad)
        {
            Application.DoEvents();
            var yol = Path.Combine(klasor, "fiyatgor-" + ad + ".png");
            using (var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            {
                ScreenTest.Ciz(f, bmp, new Rectangle(Point.Empty, f.ClientSize));
                bmp.Save(yol, System.Drawing.Imaging.ImageFormat.Png);
            }
            Tut("ekran görüntüsü " + Path.GetFileName(yol), File.Exists(yol) && new FileInfo(yol).Length > 0, "");
        }

        Tut("açılışta bekleme yazısı", f.lAd.Text == "Barkodu okutun" && f.lFiyat.Text == "", f.lAd.Text);
        Resim("bekleme");
        if (adet is null) Tut("barkodlu ürün", false, "veritabanında fiyatlı adet ürünü yok");
        else
        {
            f.Goster(adet.Code);
            Tut($"barkod {adet.Code}: ad ve fiyat", f.lAd.Text == adet.Name && f.lFiyat.Text == T.Money(adet.Prices[0]), f.lAd.Text + " · " + f.lFiyat.Text);
            Resim("urun");
        }
        if (kg is null || bayrak is null) Tut("terazi etiketi", false, kg is null ? "veritabanında 5 haneli kodlu tartılı ürün yok" : "tartılı barkod bayrağı (FlagsW) yok");
        else
        {
            // 1,250 kg; son hane EAN-13 kontrol hanesi
            var etiket = bayrak + kg.Code.PadLeft(5, '0') + "01250";
            // The label has 12 digits: 2 flag, 5 code and 5 quantity. These are weighted 1, 3, 1,
            // 3… from the left, and the check digit lifts the sum to a multiple of 10. For
            // example, a sum of 87 gives (10 − 7) % 10 = 3, and a sum of 90 gives 0.
            int t = 0;
            for (int i = 0; i < 12; i++) t += (etiket[i] - '0') * (i % 2 == 0 ? 1 : 3);
            etiket += (10 - t % 10) % 10;
            f.Goster(etiket);
            // The expected amount is 1.25 times the per-kg price, rounded with Fmt.R2 as in
            // Goster.
            var tutar = T.Money(Fmt.R2(1.25m * kg.Prices[0]));
            Tut($"terazi etiketi {etiket}: ürün, kg fiyatı, miktar ve tutar",
                f.lAd.Text == kg.Name && f.lFiyat.Text == T.Money(kg.Prices[0]) + " /kg" && f.lBilgi.Text.StartsWith(Fmt.Q(1.25m, "KG")) && f.lBilgi.Text.EndsWith(tutar),
                f.lAd.Text + " · " + f.lFiyat.Text + " · " + f.lBilgi.Text);
            Resim("terazi");
        }
        var yok = "8699999999999";
        f.Goster(yok);
        Tut("bilinmeyen kod: ürün bulunamadı", f.lAd.Text == "Ürün bulunamadı" && f.lFiyat.Text == "" && f.lBilgi.Text == yok, f.lAd.Text);
        Resim("bulunamadi");
        f.Goster("   ");
        Tut("boş okutma bekleme yazısına döner", f.lAd.Text == "Barkodu okutun" && f.lFiyat.Text == "", f.lAd.Text);
        // Okuyucu gibi: kutuya yazılıp ENTER
        if (adet is not null)
        {
            f.kutu.Text = adet.Code;
            f.kutu.Focus();
            // Invoking the protected OnKeyDown by reflection raises KeyDown, so the constructor's
            // handler runs just as it would for a real Enter key.
            var enter = typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            enter.Invoke(f.kutu, new object[] { new KeyEventArgs(Keys.Enter) });
            Tut("kutuya yazılan kod ENTER ile aranır, kutu boşalır", f.lAd.Text == adet.Name && f.kutu.Text == "", f.lAd.Text + " · '" + f.kutu.Text + "'");
        }
        f.Close();
        // The header with the check and failure counts is inserted at the top after all checks
        // have run.
        sb.Insert(0, "FİYAT GÖR: " + n + " kontrol, " + hata + " hata\n");
        return sb.ToString();
    }
}
