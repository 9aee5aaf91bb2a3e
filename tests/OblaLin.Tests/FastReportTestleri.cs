/*
 * Runs the install-time sample receipt through FrDeneme.Calistir and checks the images it writes
 * in a temporary folder. The test checks that the report text has no error and that the receipt
 * was drawn. It then compares the filled expression render with the plain-text render byte for
 * byte. GeciciKlasor gives each run its own folder, which the test deletes at the end. Pikseller
 * turns a bitmap into raw ARGB bytes, so the two renders can be compared with one equality
 * assertion.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>FastReport'tan geçen işler: kurulum testinin örnek fişi, belge dizaynlarının yazılıp okunması ve çizilmesi.</summary>
public partial class FastReportTestleri
{
    static string GeciciKlasor()
    {
        // A new GUID in the folder name keeps repeated or parallel runs from sharing files.
        var k = Path.Combine(Path.GetTempPath(), "oblalin-fr-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(k);
        return k;
    }

    static byte[] Pikseller(Bitmap b)
    {
        // Locking both images as Format32bppArgb gives them the same byte layout, whatever format
        // each PNG was loaded in. That layout is 4 bytes per pixel, with rows padded to Stride. So
        // equal arrays mean equal pixels.
        var v = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try { var d = new byte[v.Stride * v.Height]; Marshal.Copy(v.Scan0, d, 0, d.Length); return d; }
        finally { b.UnlockBits(v); }
    }

    [Fact]
    public void Kurulum_testinin_ornek_fisi_resme_cizilir_ve_ifade_doldurulur()
    {
        var k = GeciciKlasor();
        try
        {
            var rapor = FrDeneme.Calistir(Path.Combine(k, "fr-ornek.png"));
            Assert.DoesNotContain("HATA", rapor);
            Assert.Contains("hazırlama tamam", rapor);
            using var ifadeli = new Bitmap(Path.Combine(k, "fr-ornek.png"));
            using var duz = new Bitmap(Path.Combine(k, "fr-ornek-duz.png"));
            Assert.Equal(new Size(640, 880), ifadeli.Size);   // 80 × 110 mm, 203 dpi
            var p = Pikseller(ifadeli);
            Assert.Contains(p, x => x < 128);                  // yazı çizilmiş
            // "TOPLAM  [Toplam] TL" parametreyle dolunca düz fişteki "TOPLAM  60,00 TL" ile aynı resmi verir.
            Assert.Equal(Pikseller(duz), p);
        }
        finally { Directory.Delete(k, true); }
    }
}
