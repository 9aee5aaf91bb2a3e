/*
 * Exercises the static theme state in T through a rendered control, scale values and formatting
 * helpers. Each test that changes the theme, zoom or scale restores GECE, zoom 1 and 1366×768 in
 * finally, so the tests, which run one at a time, start from the same state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using OblaLin;
using Xunit;

// T durağandır (tema, ölçek) ve Mono WinForms denetimleri tek iş parçacığında ister: testler sırayla koşar.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaLin.Tests;

/// <summary>Ekranların dayandığı tema kuralları: tema değişimi, 1366×768 ölçeği, biçimler.</summary>
public class TemaTestleri
{
    [Fact]
    public void Tema_secilince_denetim_o_paletle_cizilir()
    {
        try
        {
            // Loops over the four named themes; each iteration applies the theme before setting
            // the scale, then renders a 300×200 SummaryView off-screen.
            foreach (var tema in new[] { "GECE", "GRAFIT", "ACIK", "KLASIK" })
            {
                T.Apply(tema);
                T.SetScale(1366, 768);
                using var v = new SummaryView { Size = new Size(300, 200), Total = 12.5m, Items = 12.5m };
                using var bmp = new Bitmap(300, 200);
                v.DrawToBitmap(bmp, new Rectangle(0, 0, 300, 200));
                // The centre pixel (150,100) is expected to equal Surface, so the control's
                // background must follow the active palette rather than a fixed colour.
                Assert.Equal(T.Surface.ToArgb(), bmp.GetPixel(150, 100).ToArgb());
                Assert.Equal(tema == "GECE" || tema == "GRAFIT", T.Dark);
                Assert.Equal(tema == "KLASIK", T.Klasik);
                Assert.True(T.IsDark(T.Bar), tema + ": üst çubuğa beyaz yazılır, Bar koyu kalmalı");
            }
            // Bg is captured under KLASIK, the last theme in the loop; an unknown name is then
            // expected to fall back to GECE and change Bg.
            var acik = T.Bg;
            T.Apply("yok-boyle-tema");
            Assert.Equal("GECE", T.ThemeName);
            Assert.NotEqual(acik, T.Bg);
        }
        finally { T.Apply("GECE"); }
    }

    [Fact]
    public void Olcek_1366x768_tabanindan_kisa_kenara_gore()
    {
        try
        {
            T.SetScale(1366, 768);
            Assert.Equal(10, T.P(10f));
            T.SetScale(2732, 768);                    // geniş ekran: kısa kenar (yükseklik) belirler
            Assert.Equal(10, T.P(10f));
            // 683×384 is half the base on both sides, so 10 is expected to become 5.
            T.SetScale(683, 384);
            Assert.Equal(5, T.P(10f));
            Assert.Equal(40, T.PM(38f, 40));          // dokunma hedefi tabanın altına inmez
            // Zoom is set before SetScale and is expected to multiply on top of the scale: 10 ×
            // 1.5 = 15.
            T.Zoom = 1.5f;
            T.SetScale(1366, 768);
            Assert.Equal(15, T.P(10f));
            Assert.Equal(24f, T.F(16f).Size, 1);      // yazı da ölçekle büyür: 16 px × 1.5
        }
        finally { T.Zoom = 1f; T.SetScale(1366, 768); }
    }

    [Fact]
    public void Tutar_ve_renk_bicimleri()
    {
        // 1234.565 is expected to round up to two decimals, with a dot between thousands and a
        // comma before the decimals.
        Assert.Equal("1.234,57", T.Num(1234.565m));
        Assert.Equal("₺0,50", T.Money(0.5m));
        Assert.Equal("-₺5,00", T.Money(-5m));
        Assert.Equal("2", Fmt.Q(2m));
        Assert.Equal("1.500", Fmt.Q(1.5m, "KG"));
        // An empty string is expected to give Color.Empty rather than throw, while the malformed
        // value below must throw.
        Assert.Equal(Color.Empty, T.C(""));
        Assert.Equal(Color.FromArgb(0x38, 0xBD, 0xF8).ToArgb(), T.C("#38BDF8").ToArgb());
        bool atti = false;
        try { T.C("#renk-degil"); } catch (Exception) { atti = true; }
        Assert.True(atti, "okunamayan renk hata atmalı (çağıranlar try ile sarar)");
    }

    [Fact]
    public void Yaricapi_sifir_yol_ve_sigmayan_yazi()
    {
        using (var yol = T.Round(new RectangleF(0, 0, 40, 20), 0f))   // Klasik: Radius = 0
            Assert.Equal(new RectangleF(0, 0, 40, 20), yol.GetBounds());
        using var bmp = new Bitmap(200, 40);
        using var g = Graphics.FromImage(bmp);
        // Text1 is expected to return true when the text fits the rectangle and false for the 60
        // px wide box below.
        Assert.True(T.Text1(g, "Kısa", T.F(14f), T.Text, new Rectangle(0, 0, 200, 40)));
        Assert.False(T.Text1(g, "Bu yazı kutuya asla sığmayacak kadar uzun", T.F(14f), T.Text, new Rectangle(0, 0, 60, 40)));
    }
}
