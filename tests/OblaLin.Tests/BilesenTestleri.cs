/*
 * Tests the interface building blocks by driving them from code: Tikla fires a control's protected
 * OnClick through reflection, and Bekle pumps the message loop so shown forms lay out and take
 * focus before state is read. The on-screen keyboard test types into whichever box holds focus.
 * The grid test counts selection changes across SetItems and Step. The language test switches
 * L.Code and restores it. The report test checks where the YAZDIR button sits beside Görüntüle,
 * with the date option both off and on.
 */
using System.Reflection;
using System.Windows.Forms;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>Arayüz yapı taşları: ekran klavyesi, liste ızgarası.</summary>
public class BilesenTestleri
{
    /// <summary>
    /// OnClick is protected on Control, so it is called by reflection; the MouseEventArgs describes
    /// a single left click.
    /// </summary>
    static void Tikla(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
        .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0) });

    static Btn Tus(Osk osk, string s) => osk.Controls.OfType<Btn>().First(b => b.Text == s);

    /// <summary>
    /// Five DoEvents passes let queued show, layout and focus messages run; the count is fixed
    /// rather than waiting for a condition.
    /// </summary>
    static void Bekle() { for (int i = 0; i < 5; i++) Application.DoEvents(); }

    [Fact]
    public void Ekran_klavyesi_odakli_kutuya_yazar()
    {
        using var f = new Form { Size = new System.Drawing.Size(900, 600) };
        var govde = new Panel { Dock = DockStyle.Top, Height = 150 };
        var ad = new InputBox("Ad") { Dock = DockStyle.Top, Height = 46 };
        var kod = new InputBox("Kod") { Dock = DockStyle.Top, Height = 46 };
        govde.Controls.Add(ad);
        govde.Controls.Add(kod);
        var osk = new Osk(govde, true) { Dock = DockStyle.Bottom, Height = 300 };
        f.Controls.Add(govde);
        f.Controls.Add(osk);
        f.Show();
        Bekle();
        // The keyboard writes to the focused box, so ad must stay empty.
        kod.Box.Focus();
        Bekle();
        // Türkçe küçük harf: I → ı; ⇧ yalnız bir harfi büyütür; ⌫ imlecin solunu siler.
        foreach (var t in new[] { "ı", "ş", "k" }) Tikla(Tus(osk, t));
        Tikla(Tus(osk, "⌫"));
        Tikla(Tus(osk, "⇧"));
        Tikla(Tus(osk, "İ"));
        Tikla(Tus(osk, "BOŞLUK"));
        Tikla(Tus(osk, "1"));
        // Traced: ı, ş and k give "ışk", ⌫ drops k, ⇧ with İ adds İ, then a space and 1 give "ışİ
        // 1".
        Assert.Equal("ışİ 1", kod.Box.Text);
        Assert.Equal("", ad.Box.Text);
        // İmleç ortadayken yazı araya girer.
        kod.Box.SelectionStart = 2;
        // With the caret at 2, between ş and İ, the a lands there: "ışaİ 1".
        Tikla(Tus(osk, "a"));
        Assert.Equal("ışaİ 1", kod.Box.Text);
        f.Close();
    }

    [Fact]
    public void Izgara_secimi_yeni_satirlarda_korur_ve_adim_uclarda_durur()
    {
        var g = new GridList { Cols = new List<GCol> { new("Ad", o => (string)o) } };
        int degisti = 0;
        g.SelChanged += () => degisti++;
        var satirlar = new List<object> { "a", "b", "c" };
        g.SetItems(satirlar, null);
        Assert.Equal("a", g.Current);
        // Step(10) on three rows stops at the last one, c, rather than wrapping or failing.
        g.Step(10);
        Assert.Equal("c", g.Current);
        g.SetItems(new List<object> { "c", "d" }, g.Current);   // süzgeç sonrası seçili satır kalır
        Assert.Equal("c", g.Current);
        // c is not in the new list, so the selection falls back to the first row.
        g.SetItems(new List<object> { "x" }, "c");              // yoksa ilk satır
        Assert.Equal("x", g.Current);
        g.SetItems(new List<object>(), g.Current);
        Assert.Null(g.Current);
        Assert.Equal(5, degisti);
    }

    [Fact]
    public void Ingilizcede_tekrar_tusu_ve_iki_satirli_onay_ayri_cevrilir()
    {
        // L.Code is shared state, so the finally puts TR back for the tests that follow.
        L.Code = "EN";
        try
        {
            Assert.Equal("Repeat", L.T("Tekrar"));
            Assert.Equal("PRESS AGAIN\nTO CONFIRM", L.T("ONAYLAMAK İÇİN\nTEKRAR BASIN"));
        }
        finally { L.Code = "TR"; }
    }

    [Fact]
    public void Rapor_ekraninda_yazdir_tusu_goruntule_yaninda_cikar()
    {
        foreach (bool tarih in new[] { false, true })
        {
            using var f = new Form { Size = new System.Drawing.Size(1200, 800) };
            var s = new RaporSheet("Z Kopyası", "", (v, r) => r.Goster("Z " + v[0], true), (v, r) => { }, new[] { "Z No" }, null, tarih)
                { Dock = DockStyle.Fill };
            f.Controls.Add(s);
            f.Show();
            Bekle();
            // Single() requires exactly one Panel among the sheet's direct children; the buttons
            // are collected before the click, so YAZDIR must already be in that panel.
            var tuslar = s.Controls.OfType<Panel>().Single().Controls.OfType<Btn>().ToList();
            var goruntule = tuslar.Single(b => b.Text == "Görüntüle");
            Tikla(goruntule);
            var yazdir = tuslar.SingleOrDefault(b => b.Text == "YAZDIR");
            Assert.NotNull(yazdir);
            // YAZDIR must be on the same row as Görüntüle without overlapping it and lie wholly
            // inside its parent; on failure, the message shows the date case and the bounds.
            Assert.True(yazdir.Visible && yazdir.Enabled && yazdir.Width > 0 && yazdir.Top == goruntule.Top
                        && !yazdir.Bounds.IntersectsWith(goruntule.Bounds) && yazdir.Parent.ClientRectangle.Contains(yazdir.Bounds), tarih + " " + yazdir.Bounds);
            f.Close();
        }
    }
}
