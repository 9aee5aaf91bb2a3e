/*
 * Runs the program's update, QR menu and e-document clients against local servers that each test
 * starts on a free loopback port, pointing each client at its server through settings. BosPort and
 * GeciciKlasor supply the port and a unique temp folder. EntegratorAyari, Fatura and Entegrator
 * build the settings, a queued invoice and the integrator server that the three integrator tests
 * share. Each test disposes its server and deletes its folder, and the update test also restores
 * Guncelleme.Kok.
 */
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>
/// Programın uzak hizmet istemcileri, stubs/ altındaki yerine geçen sunuculara (127.0.0.1) karşı: güncelleme sitesi,
/// QR Menü sunucusu, e-Belge entegratörü. Her sunucu testin içinde boş bir portta açılır; program ona kendi ayarıyla
/// (Guncelleme.Kok, qrMenuAdres, entServis) yöneltilir. Dosyalar geçici klasöre yazılır.
/// </summary>
[Collection("CevrimiciLisans")]
public class UzakHizmetTestleri
{
    static int BosPort()
    {
        // Binding to port 0 lets the OS choose a free port; the listener is stopped at once so
        // that a test server can open the returned port.
        var t = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        t.Start();
        int p = ((System.Net.IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return p;
    }

    static string GeciciKlasor()
    {
        // A new Guid per call keeps the folders of separate tests and runs apart.
        string k = Path.Combine(Path.GetTempPath(), "uzak-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(k);
        return k;
    }

    [Fact]
    public void Guncelleme_sitesi_yeni_surumu_onerir_ama_imzasini_reddeder()
    {
        // Kok is static, so its previous value is kept here and put back in finally.
        string klasor = GeciciKlasor(), kok = Guncelleme.Kok;
        try
        {
            // Sitedeki derleme: 1 MB'tan büyük, MZ başlıklı bir dosya (surum.txt bundan hesaplanır).
            var exe = new byte[1200000];
            // Seed 3 gives the same bytes on every run; the first two bytes are then overwritten
            // with the MZ header, and 1,200,000 bytes keeps the file above 1 MB.
            new Random(3).NextBytes(exe);
            exe[0] = (byte)'M'; exe[1] = (byte)'Z';
            string yol = Path.Combine(klasor, "yeni.exe");
            File.WriteAllBytes(yol, exe);
            using var site = new GuncellemeSitesi.Site(yol, BosPort());
            Guncelleme.Kok = site.Kok;
            var s = Guncelleme.Sor();
            Assert.NotNull(s);
            Assert.Equal(1200000, s!.Boyut);
            // The size reported by the site must equal the file length, and Yeni must treat the
            // offered build as newer.
            Assert.True(Guncelleme.Yeni(s));
            // Site kendi anahtarıyla imzalıyor: gömülü anahtarla doğrulanmaz (Indir'in ilk adımı; indirme başlamaz).
            Assert.Contains("imzası doğrulanamadı", Guncelleme.ImzaHatasi(s));
        }
        finally { Guncelleme.Kok = kok; Directory.Delete(klasor, true); }
    }

    [Fact]
    public void Qr_menu_testi_sunucuya_karsi_hatasiz()
    {
        int port = BosPort();
        using var s = new QrMenuSunucusu.Sunucu(port, new Dictionary<string, string> { ["QRKD-1234-ABCD-5678"] = "Örnek Lokanta" });
        string ozet = QrMenuSenk.Denetle(s.Adres, "QRKD-1234-ABCD-5678", s.Adres + "/menu/QRKD1234ABCD5678");
        // The summary is expected to report 17 checks with 0 errors; the menu address uses the
        // same key without its dashes.
        Assert.StartsWith("QR MENÜ BAĞLANTISI: 17 kontrol, 0 hata (sunucuya karşı)", ozet);
    }

    /// <summary>Program ayarları entegratöre yöneltilmiş, kullanıcı bilgileri SecretKey ile şifrelenmiş; kayıtlar geçici klasörde.</summary>
    static Ayarlar EntegratorAyari(string adres, string klasor)
    {
        var a = Ayarlar.Default();
        // X may be null in the defaults, so it is created before the integrator keys are set.
        a.X ??= new();
        a.X["xmlDir"] = klasor;
        a.X["integrator"] = EBelge.Hizli;
        a.X["entServis"] = adres;
        a.X["entApiKey"] = "DENEME-APIKEY";
        a.X["entGB"] = "urn:mail:defaultgb@deneme.com.tr";
        // Sifrele returns the encrypted user name and password, which are stored in place of the
        // plain values, with entSifreli set to 1.
        var (ok, kul, sif, mesaj) = EBelge.Sifrele(a, "DENEME-SECRET", "deneme", "deneme123");
        Assert.True(ok, mesaj);
        a.X["entKullanici"] = kul;
        a.X["entParola"] = sif;
        a.X["entSifreli"] = "1";
        return a;
    }

    static EBelge.Kayit Fatura(Ayarlar a, string tip, string vkn, string alias, string no)
    {
        // The line total 2 × 420 = 840 matches both the payment and the document Total.
        var rc = new Receipt { Type = "FATURA", EbTip = tip, EbAlias = alias, EbNo = no, CustName = "ALICI", CustTaxNo = vkn,
                               EbEttn = Guid.NewGuid().ToString().ToUpperInvariant() };
        rc.Entries.Add(new Entry { Name = "ADANA KEBAP", Qty = 2, Price = 420m, Vat = 10 });
        rc.Payments.Add(new Payment { Amount = 840m });
        var d = new Doc { Kasa = "001", No = 5, Ts = DateTime.Now, Total = 840m, Rc = rc, Cashier = "KASİYER" };
        return EBelge.Kuyruga(a, d, new Customer { Name = "ALICI FİRMA", TaxNo = vkn });
    }

    /// <summary>
    /// IslemSn = 1 pairs with the 1100 ms sleep in the first integrator test, and Kontor 100 is
    /// what that test counts down from.
    /// </summary>
    static EBelgeEntegratoru.Sunucu Entegrator(int port, int kontor = 100) => new(port, new EBelgeEntegratoru.Ayar
    {
        Kontor = kontor, IslemSn = 1,
        MukellefDosya = Path.Combine(AppContext.BaseDirectory, "mukellefler.tsv"),
    });

    [Fact]
    public void Fatura_entegratore_gider_durumu_gelir_pdf_acilir()
    {
        string klasor = GeciciKlasor();
        try
        {
            using var s = Entegrator(BosPort());
            var a = EntegratorAyari(s.Adres, klasor);
            // The taxpayer list is expected to mark 1234567801 as a registered user, which is why
            // an EFATURA with a recipient alias is built for it.
            Assert.True(EBelge.MukellefCanli(a, "1234567801").mukellef);
            var k = Fatura(a, "EFATURA", "1234567801", "urn:mail:defaultpk@ornek.com", "PEF2026000000001");
            Assert.Equal("", k.Hata);
            Assert.True(EBelge.Gonder(a, k).ok);
            // Aynı belge ikinci kez: entegratör "sistemde mevcut" der, program gönderilmiş sayar.
            Assert.Contains("Zaten gönderilmiş", EBelge.Gonder(a, k).mesaj);
            // The duplicate send added no second record, so exactly one document awaits a status
            // query.
            var bekleyen = EBelge.DurumuBekleyenler(a);
            Assert.Single(bekleyen);
            // Waits just over IslemSn (1 s) so that the server has finished processing when the
            // status is queried.
            Thread.Sleep(1100);
            var r = EBelge.DurumSorgula(a, bekleyen);
            Assert.True(r.ok && r.guncellenen == 1, r.hata);
            var gonderilen = EBelge.Liste(a).Single();
            Assert.Equal("GİB'E İLETİLDİ", EBelge.DurumYazi(gonderilen));
            var (pdfOk, pdf) = EBelge.BelgePdf(a, gonderilen);
            Assert.True(pdfOk, pdf);
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
            Assert.True(EBelge.KontorYenile(a).ok);
            // One invoice used one credit: 100 − 1 = 99.
            Assert.Equal(99, EBelge.KontorKalan);
        }
        finally { Directory.Delete(klasor, true); }
    }

    [Fact]
    public void Kontor_bitince_fatura_bekleyende_kalir()
    {
        string klasor = GeciciKlasor();
        try
        {
            // With zero credits the send fails and the record stays Bekleyen; KontorYenile still
            // succeeds and then reports KontorBitti.
            using var s = Entegrator(BosPort(), kontor: 0);
            var a = EntegratorAyari(s.Adres, klasor);
            var k = Fatura(a, "EARSIV", "5000000004", "", "PEA2026000000001");
            var (ok, mesaj) = EBelge.Gonder(a, k);
            Assert.False(ok);
            Assert.StartsWith("Kontörünüz bitmiştir", mesaj);
            Assert.Equal(EBelge.Bekleyen, EBelge.Liste(a).Single().Durum);
            Assert.True(EBelge.KontorYenile(a).ok);
            Assert.True(EBelge.KontorBitti);
        }
        finally { Directory.Delete(klasor, true); }
    }

    [Fact]
    public void Oturum_anahtari_reddedilince_yeniden_giris_yapilir()
    {
        string klasor = GeciciKlasor();
        try
        {
            int port = BosPort();
            Ayarlar a;
            // Both servers use the same port so that the saved settings still point at the second
            // one; the first is disposed before the second opens.
            using (var s = Entegrator(port))
            {
                a = EntegratorAyari(s.Adres, klasor);
                Assert.True(EBelge.KontorYenile(a).ok);        // oturum anahtarı alındı ve saklandı
            }
            // Entegratör yeniden açıldı: saklanan anahtarı tanımaz (HTTP 401); program bir kez yeniden girip sorar.
            using (var s = Entegrator(port, kontor: 7))
            {
                var (ok, mesaj) = EBelge.KontorYenile(a);
                Assert.True(ok, mesaj);
                // 7 can only come from the second server, so the retried request reached it after
                // logging in again.
                Assert.Equal(7, EBelge.KontorKalan);
            }
        }
        finally { Directory.Delete(klasor, true); }
    }
}
