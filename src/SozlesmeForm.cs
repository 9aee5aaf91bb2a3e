/*
 * Shows the license agreement read from an embedded resource and records acceptance. The accept
 * button is enabled only while the check toggle is on. Its click appends a record through
 * KabulYaz, sets Kabul and closes the form; the exit button closes with Kabul false. KabulEdilmis
 * looks for a record of the current Surum, so a new Surum makes the form ask again.
 */
using System.Drawing;
using System.Reflection;
using System.Security.Cryptography;

namespace OblaLin;

/// <summary>İlk kurulumda lisans ve kullanım sözleşmesi.
/// Kabul edilmeden kuruluma geçilmez; her kabul SOZLESME_KABUL.txt dosyasına sürüm, zaman, bilgisayar, kullanıcı ve metin özetiyle eklenir.</summary>
public class SozlesmeForm : Form
{
    /// <summary>
    /// Set only by the accept button; the caller reads it after the form closes.
    /// </summary>
    public bool Kabul;
    bool isaret;
    public const string Surum = "2026-11";

    public static string Metin()
    {
        var asm = Assembly.GetExecutingAssembly();
        // First throws if no resource name ends with sozlesme.txt.
        var ad = asm.GetManifestResourceNames().First(x => x.EndsWith("sozlesme.txt", StringComparison.OrdinalIgnoreCase));
        using var s = new StreamReader(asm.GetManifestResourceStream(ad)!, System.Text.Encoding.UTF8);
        // Line endings are converted to CRLF, so the shown text and the text hashed in KabulYaz
        // match whatever endings the resource used.
        return s.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    static string KabulDosya => Path.Combine(Klasorler.Data, "SOZLESME_KABUL.txt");
    public static bool KabulEdilmis()
    {
        // The trailing semicolon stops a longer version that merely begins with Surum from
        // matching. Any read error counts as not accepted.
        try { return File.Exists(KabulDosya) && File.ReadAllLines(KabulDosya).Any(x => x.StartsWith("SURUM=" + Surum + ";")); }
        catch { return false; }
    }

    public static void KabulYaz()
    {
        Directory.CreateDirectory(Klasorler.Data);
        // Hashes the converted text as UTF-8, so each record identifies which text was accepted.
        var ozet = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Metin()));
        // Appends rather than overwrites, so each acceptance adds its own line; ZAMAN is local
        // time.
        File.AppendAllText(KabulDosya,
            $"SURUM={Surum};ZAMAN={DateTime.Now:yyyy-MM-dd HH:mm:ss};BILGISAYAR={Environment.MachineName};" +
            $"KULLANICI={Environment.UserDomainName}\\{Environment.UserName};METIN_SHA256={Convert.ToHexString(ozet)}{Environment.NewLine}");
        Log.Write("SÖZLEŞME kabul edildi · sürüm " + Surum);
    }

    public SozlesmeForm()
    {
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Text = "OblaLin · Lisans ve Kullanım Sözleşmesi";
        AutoScaleMode = AutoScaleMode.None;
        WindowState = FormWindowState.Maximized;
        BackColor = T.Bg2;
        KeyPreview = true;
        // P/PM ölçeklemesi 1366×768 temel çözünürlüğüne göre kurulur.
        T.SetScale(1366, 768);

        var kutu = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, ForeColor = Color.Black,
            TabStop = false, Text = Metin()
        };
        kutu.Select(0, 0);

        var onay = new Btn("☐  Sözleşmeyi Okudum, Kabul Ediyorum", BK.Secondary) { FontPx = 16f, Style = FontStyle.Bold };
        var devam = new Btn("Kabul Ediyorum, Kuruluma Geç  ▶", BK.Primary) { FontPx = 16f, Style = FontStyle.Bold, Enabled = false };
        var cik = new Btn("Kabul Etmiyorum (çık)", BK.Ghost) { FontPx = 15f };

        onay.Click += (_, _) =>
        {
            isaret = !isaret;
            onay.Text = (isaret ? "☑" : "☐") + "  Sözleşmeyi Okudum, Kabul Ediyorum";
            onay.Kind = isaret ? BK.Success : BK.Ghost;
            devam.Enabled = isaret;
            onay.Invalidate(); devam.Invalidate();
        };
        devam.Click += (_, _) =>
        {
            if (!isaret) return;
            // A failed write is only logged; the form still reports acceptance and closes.
            try { KabulYaz(); }
            catch (Exception ex) { Log.Write("SÖZLEŞME kaydı yazılamadı: " + ex.Message); }
            Kabul = true;
            Close();
        };
        cik.Click += (_, _) => Close();

        void Duzen()
        {
            int w = Math.Min(ClientSize.Width - T.P(60f), T.P(1100f));
            int sol = (ClientSize.Width - w) / 2;
            int tt = T.P(110f), dVy = T.P(56f), altY = ClientSize.Height - T.P(28f) - dVy;
            kutu.Font = T.F(14.5f);
            kutu.SetBounds(sol, tt, w, altY - T.P(18f) - tt);
            int gap = T.P(14f), devamW = T.P(360f), cikW = T.P(230f);
            // The check toggle gets the width left over after the two buttons and their two gaps.
            onay.SetBounds(sol, altY, w - devamW - cikW - 2 * gap, dVy);
            cik.SetBounds(sol + w - devamW - gap - cikW, altY, cikW, dVy);
            devam.SetBounds(sol + w - devamW, altY, devamW, dVy);
            // Tag carries the heading position for OnPaint; only its X, Y and Width are used.
            Tag = new Rectangle(sol, T.P(24f), w, 0);
            Invalidate();
        }
        Resize += (_, _) => Duzen();
        Load += (_, _) => Duzen();

        Controls.AddRange(new Control[] { kutu, onay, devam, cik });
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Before Duzen first runs, Tag holds no rectangle, so no heading is drawn.
        if (Tag is not Rectangle sr) return;
        var g = e.Graphics; T.Hq(g);
        TextRenderer.DrawText(g, "Lisans ve Kullanım Sözleşmesi", T.F(28f, FontStyle.Bold), new Point(sr.X, sr.Y), T.Text, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, "Kuruluma geçmeden önce sözleşmeyi okuyun. Kabul ettiğinizde tarih, bilgisayar ve kullanıcı adı kaydedilir.",
            T.F(15f), new Rectangle(sr.X, sr.Y + T.P(46f), sr.Width, T.P(30f)), T.Muted, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }
}
