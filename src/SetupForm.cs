/*
 * Shows a maximized form that collects a SQL Server connection (server, database, Windows or SQL
 * login, whether to keep the password) plus a kasa value, prefilled from the connection string and
 * KasaNo stored in LocalConfig. Test only reports: it pings the server and asks master whether the
 * database exists. Try is reached from Bağlan, Enter, Veritabanı Oluştur or a finished engine
 * install; it pings, calls Db.Init, writes the connection string and KasaNo to cfg, saves, sets Ok
 * and closes. The sqlKur install runs in the background and posts progress back through
 * BeginInvoke, and the kuruluyor flag blocks a second install and closing the form meanwhile.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace OblaLin;

public class SetupForm : Form
{
    /// <summary>
    /// sunucu feeds DataSource, vt InitialCatalog, and kullanici and parola the SQL login in Cumle;
    /// kasa is stored separately as cfg.KasaNo.
    /// </summary>
    private readonly InputBox sunucu, vt, kullanici, parola, kasa;
    private readonly Btn winBtn, sqlBtn, kaydetBtn;
    private readonly Label err;
    private readonly LocalConfig cfg;
    /// <summary>
    /// sqlKimlik picks SQL login over integrated security and dims the login fields; parolaKaydet
    /// decides whether the saved string keeps the password; kuruluyor spans an install click until
    /// its result is handled on the UI thread.
    /// </summary>
    private bool sqlKimlik;
    private bool parolaKaydet = true;
    private bool kuruluyor;
    /// <summary>
    /// Set only just before Close after a successful Try, so it stays false when the form is closed
    /// any other way.
    /// </summary>
    public bool Ok;

    public SetupForm(LocalConfig c, string error)
    {
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        cfg = c;
        Text = "OblaLin · Kurulum";
        AutoScaleMode = AutoScaleMode.None;
        WindowState = FormWindowState.Maximized;
        T.SetScale(1366, 768);
        BackColor = T.Bg2;
        KeyPreview = true;

        sunucu = new InputBox(".\\SQLEXPRESS") { FontPx = 15 };
        vt = new InputBox("OBLALIN") { FontPx = 15 };
        kullanici = new InputBox("sa") { FontPx = 15 };
        parola = new InputBox("", password: true) { FontPx = 15 };
        kasa = new InputBox("001") { FontPx = 15 };
        // kasa keeps the stored value even when that is empty; unlike the fields below it gets no
        // fallback.
        kasa.Box.Text = c.KasaNo;

        try
        {
            // A stored string that the builder rejects throws and is ignored, leaving the fields
            // empty so the defaults below fill them.
            var b = new SqlConnectionStringBuilder(c.ConnectionString ?? "");
            sunucu.Box.Text = b.DataSource;
            vt.Box.Text = b.InitialCatalog;
            // SQL mode needs a non-integrated string that names a user: "User ID=sa;Password=x"
            // gives SQL mode with saving on, a user with no password turns saving off, and
            // "Integrated Security=True" gives Windows mode.
            sqlKimlik = !b.IntegratedSecurity && !string.IsNullOrEmpty(b.UserID);
            if (sqlKimlik) { kullanici.Box.Text = b.UserID; parola.Box.Text = b.Password; parolaKaydet = !string.IsNullOrEmpty(b.Password); }
        }
        catch { }
        if (sunucu.Box.Text.Trim().Length == 0) sunucu.Box.Text = ".\\SQLEXPRESS";
        if (vt.Box.Text.Trim().Length == 0) vt.Box.Text = "OBLALIN";
        if (kullanici.Box.Text.Trim().Length == 0) kullanici.Box.Text = "sa";

        err = new Label { Text = error, ForeColor = T.Red, BackColor = T.Bg2, AutoSize = false, UseMnemonic = false };
        winBtn = new Btn("Windows Oturumu", BK.Pill) { FontPx = 14, Style = FontStyle.Bold };
        sqlBtn = new Btn("SQL Server Kullanıcısı (sa)", BK.Pill) { FontPx = 14, Style = FontStyle.Bold };
        kaydetBtn = new Btn("", BK.Pill) { FontPx = 14, Style = FontStyle.Bold };
        var ok = new Btn("Bağlan", BK.Primary) { FontPx = 17 };
        var quit = new Btn("Çıkış", BK.Secondary) { FontPx = 15 };
        var local = new Btn("Bu Bilgisayardaki SQL Express", BK.Secondary) { FontPx = 14 };
        var create = new Btn("🗄  Veritabanı Oluştur", BK.Secondary) { FontPx = 15 };
        var test = new Btn("🔌  Bağlantıyı Test Et", BK.Secondary) { FontPx = 15 };
        // Both checks run once here; sqlKur is visible only when either returns false, and its
        // caption depends on which.
        bool sqlMotoru = SqlKurulum.YerelSqlVar();
        bool ssmsVar = SqlKurulum.SsmsVar();
        var sqlKur = new Btn(!sqlMotoru ? "⬇  SQL Server'ı bu bilgisayara kur (SQL 2022 Express + SSMS)" : "⬇  SQL Server Management Studio (SSMS) Kur", BK.Primary)
        { FontPx = 15, Visible = !sqlMotoru || !ssmsVar };
        if (!sqlMotoru)
        {
            // Replaces the message passed in, so these instructions are what err shows once
            // construction ends.
            error = "Bu bilgisayarda SQL Server kurulu değil. Aşağıdaki \u00abSQL Server'ı bu bilgisayara kur\u00bb düğmesine basın: SQL Server 2022 Express ve yönetim programı (SSMS) internetten indirilip kurulur (15-30 dakika, yaklaşık 2 GB boş alan), sonra veritabanı oluşturulur. Kurulumu başlatmakla Microsoft SQL Server lisans koşullarını kabul etmiş olursunuz.";
        }
        sqlKur.Click += (s, e) =>
        {
            // Guards against a click that arrives before Enabled = false takes effect; FormClosing
            // reads the same flag.
            if (kuruluyor) return;
            kuruluyor = true;
            sqlKur.Enabled = false;
            // What to install is decided at click time, not from the constructor's checks.
            var sqlGerek = !SqlKurulum.YerelSqlVar();
            var ssmsGerek = !SqlKurulum.SsmsVar();
            err.ForeColor = T.Muted;
            err.Text = "Kurulum hazırlanıyor…";
            // Kur runs on a thread-pool thread, so both UI updates here go through BeginInvoke;
            // the try/catch drops an update if the form no longer has a handle.
            Task.Run(() =>
            {
                var r = SqlKurulum.Kur(sqlGerek, ssmsGerek, m =>
                {
                    try { BeginInvoke(new Action(() => { err.ForeColor = T.Muted; err.Text = m; })); } catch { }
                }, 90);
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        kuruluyor = false;
                        sqlKur.Enabled = true;
                        // Checks again so the button hides once both checks pass.
                        sqlKur.Visible = !SqlKurulum.YerelSqlVar() || !SqlKurulum.SsmsVar();
                        err.ForeColor = r.ok ? T.Green : T.Red;
                        err.Text = (r.ok ? "✓ " : "") + r.mesaj;
                        // Only after installing the engine is the server reset to the local
                        // instance, Windows mode chosen and Try run with olustur, which on success
                        // saves and closes the form.
                        if (r.ok && sqlGerek)
                        {
                            sunucu.Box.Text = ".\\SQLEXPRESS";
                            SetMode(false);
                            Try(olustur: true);
                        }
                    }));
                }
                catch { }
            });
        };
        // This also stops the Çıkış button, which just calls Close.
        FormClosing += (s, e) =>
        {
            if (kuruluyor)
            {
                e.Cancel = true;
                err.ForeColor = T.Amber;
                err.Text = "Kurulum sürüyor; bitmeden program kapatılamaz.";
            }
        };
        winBtn.Click += (_, __) => SetMode(false);
        sqlBtn.Click += (_, __) => { SetMode(true); parola.Box.Focus(); };
        // Re-runs SetMode with the current mode only to refresh the toggle's caption and
        // highlight.
        kaydetBtn.Click += (_, __) => { parolaKaydet = !parolaKaydet; SetMode(sqlKimlik); };
        ok.Click += (_, __) => Try();
        quit.Click += (_, __) => Close();
        local.Click += (_, __) => sunucu.Box.Text = ".\\SQLEXPRESS";
        create.Click += (_, __) => Try(olustur: true);
        test.Click += (_, __) => Test();
        Controls.AddRange(new Control[] { sunucu, vt, kullanici, parola, kasa, err, winBtn, sqlBtn, kaydetBtn, ok, quit, local, create, test, sqlKur });
        // error is either the constructor argument or the not-installed message assigned above.
        err.Text = error;
        // Also gives kaydetBtn its first caption, since it was created with empty text.
        SetMode(sqlKimlik);

        // Positions every control from the current client size. Each row's top is pushed down by
        // hs, leaving room for a painted caption above it.
        void Layout2()
        {
            T.SetScale(ClientSize.Width, ClientSize.Height);
            int w = Math.Min(T.P(860), ClientSize.Width - T.P(40));
            int x = (ClientSize.Width - w) / 2;
            int top = Math.Max(T.P(16), ClientSize.Height / 2 - T.P(330));
            int gap = T.P(14), h = T.P(48);
            int hs = T.P(24);
            // Tag carries the content rectangle to OnPaint, which draws nothing until it is set;
            // only X, Y and Width are read.
            Tag = new Rectangle(x, top, w, 0);
            // Sunucu ve veritabanı yanyana
            int y0 = top + T.P(96) + hs;
            // The server field gets 58% of the shared width: with w = 860 and gap = 14, sunW = 846
            // * 58 / 100 = 490 and vt gets 860 - 490 - 14 = 356.
            int sunW = (w - gap) * 58 / 100;
            sunucu.SetBounds(x, y0, sunW, h); sunucu.PerformLayout();
            vt.SetBounds(x + sunW + gap, y0, w - sunW - gap, h); vt.PerformLayout();
            local.SetBounds(x, y0 + h + T.P(8), T.P(290), T.P(38));
            // Kimlik doğrulama yanyana
            int y1 = y0 + h + T.P(8) + T.P(38) + T.P(16) + hs;
            int half = (w - gap) / 2;
            winBtn.SetBounds(x, y1, half, h);
            sqlBtn.SetBounds(x + half + gap, y1, w - half - gap, h);
            // Kullanıcı / parola
            int y2 = y1 + h + T.P(12) + hs;
            // With w = 860 and gap = 14, third = 832 / 3 = 277, and kaydetBtn takes the rest, 860
            // - 2 * 291 = 278, so rounding never leaves a gap at the right edge.
            int third = (w - 2 * gap) / 3;
            kullanici.SetBounds(x, y2, third, h); kullanici.PerformLayout();
            parola.SetBounds(x + third + gap, y2, third, h); parola.PerformLayout();
            kaydetBtn.SetBounds(x + 2 * (third + gap), y2, w - 2 * (third + gap), h);
            int y3 = y2 + h + T.P(12) + hs;
            kasa.SetBounds(x, y3, T.P(200), h); kasa.PerformLayout();
            int yerr = y3 + h + T.P(10);
            err.Font = T.F(13.5f);
            err.SetBounds(x, yerr, w, T.P(86));
            int yb = yerr + T.P(92);
            int bh = T.P(54);
            test.SetBounds(x, yb, T.P(220), bh);
            create.SetBounds(x + T.P(220) + gap, yb, T.P(220), bh);
            ok.SetBounds(x + w - T.P(190), yb, T.P(190), bh);
            sqlKur.SetBounds(x, yb + bh + T.P(12), w, bh);
            // Çıkış sits just left of Bağlan, one gap apart, on the same row.
            quit.SetBounds(x + w - T.P(190) - gap - T.P(120), yb, T.P(120), bh);
            // Caption positions for OnPaint: each row's top minus hs. _x2 and _x3 line up the
            // VERİTABANI and PAROLA captions with their fields.
            _y = new[] { y0 - hs, y1 - hs, y2 - hs, y3 - hs };
            _x2 = x + sunW + gap;
            _x3 = x + third + gap;
            Invalidate();
        }

        Resize += (_, __) => Layout2();
        Layout2();
        // KeyPreview lets the form see Enter before the focused control, and SuppressKeyPress
        // keeps that control from also handling it.
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Try(); } };
    }

    private int[] _y = new int[4];
    private int _x2, _x3;

    /// <summary>
    /// Invalidating the form repaints the login captions, which OnPaint dims when sqlKimlik is
    /// false.
    /// </summary>
    private void SetMode(bool sql)
    {
        sqlKimlik = sql;
        winBtn.Selected = !sql; sqlBtn.Selected = sql;
        winBtn.Invalidate(); sqlBtn.Invalidate();
        kullanici.Enabled = parola.Enabled = kaydetBtn.Enabled = sql;
        kaydetBtn.Text = (parolaKaydet ? "☑" : "☐") + "  Parolayı kaydet";
        // The save toggle is highlighted only in SQL mode, whatever parolaKaydet holds, because a
        // Windows-mode string has no password to keep.
        kaydetBtn.Selected = parolaKaydet && sql; kaydetBtn.Invalidate();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Tag is not Rectangle r) return;
        var g = e.Graphics; T.Hq(g);
        TextRenderer.DrawText(g, L.T("Veritabanı bağlantısı"), T.F(28, FontStyle.Bold), new Point(r.X, r.Y), T.Text, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, L.T("OblaLin verileri SQL Server'da tutar. Veritabanı ve tablolar ilk bağlantıda otomatik oluşturulur."), T.F(15), new Rectangle(r.X, r.Y + T.P(48), r.Width, T.P(40)), T.Muted, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        var f = T.F(12.5f, FontStyle.Bold);
        // soluk draws the caption in T.Mix of the muted and background colours at 0.5, used for
        // the login rows in Windows mode.
        void Etk(string t, int x, int y, bool soluk = false) =>
            TextRenderer.DrawText(g, L.T(t), f, new Point(x, y), soluk ? T.Mix(T.Muted, T.Bg2, 0.5f) : T.Muted, TextFormatFlags.NoPadding);
        Etk("SUNUCU", r.X, _y[0]); Etk("VERİTABANI", _x2, _y[0]);
        Etk("KİMLİK DOĞRULAMA", r.X, _y[1]);
        Etk("KULLANICI ADI", r.X, _y[2], !sqlKimlik); Etk("PAROLA", _x3, _y[2], !sqlKimlik);
        Etk("KASA NO", r.X, _y[3]);
    }

    /// <summary>
    /// Builds the connection string from the fields; an empty database name falls back to OBLALIN,
    /// and parolali = false omits the password from a SQL login.
    /// </summary>
    private string Cumle(bool parolali = true)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = sunucu.Box.Text.Trim(),
            InitialCatalog = vt.Box.Text.Trim().Length > 0 ? vt.Box.Text.Trim() : "OBLALIN",
            TrustServerCertificate = true
        };
        // The password is the only field not trimmed; Windows mode sets no user at all.
        if (sqlKimlik) { b.UserID = kullanici.Box.Text.Trim(); if (parolali) b.Password = parola.Box.Text; }
        else b.IntegratedSecurity = true;
        return b.ConnectionString;
    }

    private bool AlanlarTamam()
    {
        // Only the server is required in Windows mode; SQL mode also needs a user, and an empty
        // password passes. The first failing check is shown.
        string hata =
            sunucu.Box.Text.Trim().Length == 0 ? "Sunucu adını yazın (ör. .\\SQLEXPRESS ya da 192.168.1.5\\SQLEXPRESS)." :
            (sqlKimlik && kullanici.Box.Text.Trim().Length == 0) ? "Kullanıcı adını yazın (ör. sa)." : null;
        if (hata == null) return true;
        err.ForeColor = T.Red; err.Text = hata;
        return false;
    }

    private static string SunucuHatasi(Exception ex)
    {
        // Classifies by message text: "Login failed" or "oturum", in any case, means the server
        // answered but refused the login; anything else counts as unreachable. Both keep the raw
        // message.
        if (ex.Message.Contains("Login failed", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("oturum", StringComparison.OrdinalIgnoreCase))
            return "Sunucuya ulaşıldı ama oturum açılamadı: kullanıcı adı ya da parola yanlış.\n" + ex.Message;
        return "SQL Server'a erişilemedi: " + ex.Message +
               "\nSQL Server (Express) kurulu ve çalışıyor mu? Hizmetlerden \"SQL Server (SQLEXPRESS)\" başlatılmalı; başka bilgisayardaysa ad/IP doğru olmalı.";
    }

    private void Test()
    {
        if (!AlanlarTamam()) return;
        // Refresh paints the status now, because the calls below block the UI thread.
        err.ForeColor = T.Muted; err.Text = "Bağlantı deneniyor…"; Refresh();
        string cs = Cumle();
        try { Db.PingServer(cs); }
        catch (Exception ex) { err.ForeColor = T.Red; err.Text = SunucuHatasi(ex); return; }
        try
        {
            // Connects to master with a 6-second timeout, because the target database may not
            // exist yet; DB_ID returns NULL for a missing name.
            var b = new SqlConnectionStringBuilder(cs) { ConnectTimeout = 6 };
            string vtAdi = b.InitialCatalog;
            b.InitialCatalog = "master";
            using var cn = new SqlConnection(b.ConnectionString);
            cn.Open();
            using var cm = new SqlCommand("SELECT CASE WHEN DB_ID(@a) IS NULL THEN 0 ELSE 1 END", cn);
            cm.Parameters.AddWithValue("@a", vtAdi);
            bool varMi = Convert.ToInt32(cm.ExecuteScalar()) == 1;
            err.ForeColor = T.Green;
            err.Text = "✓ Bağlantı başarılı. Sunucu: " + b.DataSource + "\n"
                     + (varMi ? "«" + vtAdi + "» veritabanı mevcut. «Bağlan» ile devam edebilirsiniz."
                             : "«" + vtAdi + "» veritabanı henüz yok; «Bağlan» ya da «Veritabanı Oluştur» ile oluşturulur.");
        }
        catch (Exception ex) { err.ForeColor = T.Red; err.Text = "Sunucuya bağlanıldı ama veritabanı denetlenemedi: " + ex.Message; }
    }

    /// <summary>
    /// Adim calls Refresh so each step's text shows before the blocking call that follows it.
    /// </summary>
    private void Try(bool olustur = false)
    {
        void Adim(string m) { err.Text = m; err.ForeColor = T.Muted; Refresh(); }
        if (!AlanlarTamam()) return;
        try
        {
            string cs = Cumle();
            Adim("1/3  SQL Server'a bağlanılıyor…");
            // Ping failures return with the SunucuHatasi text; failures in later steps fall
            // through to the outer catch.
            try { Db.PingServer(cs); }
            catch (Exception ex) { err.ForeColor = T.Red; err.Text = SunucuHatasi(ex); return; }
            Adim(olustur ? "2/3  Veritabanı oluşturuluyor…" : "2/3  Veritabanı denetleniyor (yoksa oluşturulur)…");
            Db.Init(cs);
            Adim("3/3  Tablolar hazır. Kaydediliyor…");
            // Differs from cs only when saving is off in SQL mode: user sa with password x is then
            // stored as user sa alone. In Windows mode the argument has no effect.
            cfg.ConnectionString = Cumle(parolaKaydet || !sqlKimlik);
            // A blank kasa leaves the previously stored KasaNo unchanged.
            if (kasa.Box.Text.Trim().Length > 0) cfg.KasaNo = kasa.Box.Text.Trim();
            cfg.Save();
            Ok = true; Close();
        }
        catch (Exception ex)
        {
            err.ForeColor = T.Red;
            // The permission hint is added only when the message contains "CREATE DATABASE" or
            // "permission", matched case-sensitively.
            err.Text = (ex.Message.Contains("CREATE DATABASE") || ex.Message.Contains("permission") ? "Veritabanı oluşturulamadı (yetki yok olabilir): " : "") + ex.Message;
        }
    }
}
