/*
 * Exercises the license checks without a real license server. Signed online permits are built as
 * JSON, base64-encoded and signed with a P-256 key made for each test. They are then passed to
 * CevrimiciLisans.Degerlendir with the device code, the current time and the last recorded time.
 * Other tests cover the device-bound LisansBilgi check, the RSA path of ImzaDogru, release
 * signature checks and the built-in self-tests. ReddedenSunucuyla points the static server
 * address, license file and service queue at a local rejecting server and a temp folder, then
 * restores them in finally. Because that state is process-wide, these tests share a collection.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaLin;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace OblaLin.Tests;

/// <summary>
/// Lisans denetimleri Mono'da: imzalı izin (çevrimiçi lisans), eski (bilgisayara bağlı) lisans, servis girişi
/// ve reddeden lisans sunucusu (stubs/LisansSunucusu). İzinler testin kendi P-256 anahtarıyla imzalanır;
/// gömülü anahtar yerinde kalır, hiçbir kayıt gerçek bir yere yazılmaz.
/// </summary>
[Collection("CevrimiciLisans")]
public class LisansTestleri
{
    /// <summary>
    /// The device the permits are issued for. Tests pass a different code to reach the wrong-device
    /// path.
    /// </summary>
    const string Cihaz = "A1B2-C3D4-E5F6-0718";
    /// <summary>
    /// Reference instant. The permit's server time is this same UTC moment and its expiry is seven
    /// days later, so the hour and day offsets from T0 pick each case.
    /// </summary>
    static readonly DateTime T0 = new(2026, 11, 25, 9, 0, 0, DateTimeKind.Utc);

    sealed class TestAnahtari
    {
        readonly AsymmetricCipherKeyPair cift;
        public TestAnahtari()
        {
            // A new key pair for each instance means no test signs with the embedded key.
            var g = new ECKeyPairGenerator("ECDSA");
            g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            cift = g.GenerateKeyPair();
        }
        /// <summary>
        /// Wraps the DER SubjectPublicKeyInfo in PEM armour, the form that Degerlendir and
        /// ImzaHatasi take as the public key.
        /// </summary>
        public string Pem => "-----BEGIN PUBLIC KEY-----\n"
            + Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(cift.Public).GetDerEncoded())
            + "\n-----END PUBLIC KEY-----\n";
        /// <summary>DER (Rfc3279) ECDSA/SHA-256 imzası, sunucunun gönderdiği gibi.</summary>
        public string Imzala(string veriB64)
        {
            var s = SignerUtilities.GetSigner("SHA-256withECDSA");
            s.Init(true, cift.Private);
            // Signs the decoded JSON bytes, not the base64 text.
            byte[] v = Convert.FromBase64String(veriB64);
            s.BlockUpdate(v, 0, v.Length);
            return Convert.ToBase64String(s.GenerateSignature());
        }
    }

    /// <summary>
    /// Serializes the permit to UTF-8 JSON and then base64, the form passed as veri. The defaults
    /// give a sale-enabled permit for Cihaz, and the parameters let tests change the device or the
    /// expiry.
    /// </summary>
    static string Izin(string cihaz = Cihaz, string izinBitis = "2026-12-02T09:00:00Z")
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["musteri"] = "Deneme Market", ["anahtar"] = "AAAAA-BBBBB-CCCCC-DDDDD", ["cihaz"] = cihaz, ["tur"] = "KASA",
            ["durum"] = "NORMAL", ["satis"] = true, ["moduller"] = new[] { "MARKET", "EBELGE" }, ["mesaj"] = "",
            ["sunucuZamani"] = "2026-11-25T09:00:00Z", ["izinBitis"] = izinBitis,
        })));

    [Fact]
    public void Imzali_izin_Monoda_dogrulanir_modulleriyle()
    {
        var a = new TestAnahtari();
        string veri = Izin();
        // One hour after T0 falls inside the permit. A last recorded time of DateTime.MinValue
        // keeps the clock-rollback check from firing.
        var d = CevrimiciLisans.Degerlendir(veri, a.Imzala(veri), a.Pem, Cihaz, T0.AddHours(1), DateTime.MinValue);
        Assert.True(d.Gecerli && d.Satis, d.Durum + " " + d.Mesaj);
        Assert.Equal("Deneme Market", d.Musteri);
        Assert.True(d.Moduller.SetEquals(new[] { "MARKET", "EBELGE" }));
    }

    [Fact]
    public void Kurcalanan_ve_imzasiz_izin_reddedilir()
    {
        var a = new TestAnahtari();
        string veri = Izin(), imza = a.Imzala(veri);
        // İmza eski içeriğe ait; izin süresi elle uzatılmış.
        string uzatilmis = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(Convert.FromBase64String(veri)).Replace("2026-12-02", "2028-12-02")));
        // Three pairs that must be rejected. The first is altered content with the old signature,
        // the second an empty signature. The third is a signature over a permit with a later
        // expiry, applied to the original content.
        foreach (var (v, i) in new[] { (uzatilmis, imza), (veri, ""), (veri, a.Imzala(Izin(izinBitis: "2026-12-03T09:00:00Z"))) })
        {
            var d = CevrimiciLisans.Degerlendir(v, i, a.Pem, Cihaz, T0.AddHours(1), DateTime.MinValue);
            Assert.False(d.Gecerli || d.Satis);
            Assert.Equal("GECERSIZ", d.Durum);
            Assert.Null(d.Izin);   // imza tutmayan içerik hiç okunmaz
        }
    }

    [Fact]
    public void Baska_cihazin_izni_reddedilir()
    {
        var a = new TestAnahtari();
        string veri = Izin();
        var d = CevrimiciLisans.Degerlendir(veri, a.Imzala(veri), a.Pem, "FFFF-EEEE-DDDD-CCCC", T0.AddHours(1), DateTime.MinValue);
        Assert.False(d.Gecerli || d.Satis);
        Assert.Contains("başka bir cihaza", d.Mesaj);
    }

    [Fact]
    public void Saat_geri_alininca_ve_internetsiz_sure_dolunca_satis_durur()
    {
        var a = new TestAnahtari();
        string veri = Izin(), imza = a.Imzala(veri);
        // The current time is three days in but the last recorded time is five days in, so the
        // clock went back. The permit stays valid, yet sales stop with SAAT_GERI.
        var geri = CevrimiciLisans.Degerlendir(veri, imza, a.Pem, Cihaz, T0.AddDays(3), T0.AddDays(5));
        Assert.True(geri.Gecerli && !geri.Satis && geri.Durum == "SAAT_GERI", geri.Durum);
        // 7.01 days is just past the seven-day window. Without a new online check, sales stop with
        // DOGRULAMA_GEREKLI while the permit itself still counts as valid.
        var dolan = CevrimiciLisans.Degerlendir(veri, imza, a.Pem, Cihaz, T0.AddDays(7.01), DateTime.MinValue);
        Assert.True(dolan.Gecerli && !dolan.Satis && dolan.Durum == "DOGRULAMA_GEREKLI", dolan.Durum);
    }

    [Fact]
    public void Gomulu_anahtar_yururlukte_yabanci_imzali_izin_gecmez()
    {
        // Confirms that no earlier test left its own key installed. With the embedded key in
        // force, a permit signed by the test key must fail.
        Assert.Equal(CevrimiciLisans.GomuluAcikAnahtar, CevrimiciLisans.AcikAnahtarPem);
        Assert.True(CevrimiciLisans.Etkin);
        var a = new TestAnahtari();
        string veri = Izin();
        var d = CevrimiciLisans.Degerlendir(veri, a.Imzala(veri), CevrimiciLisans.AcikAnahtarPem, Cihaz, T0.AddHours(1), DateTime.MinValue);
        Assert.False(d.Gecerli || d.Satis);
        Assert.Contains("imzası doğrulanamadı", d.Mesaj);
    }

    [Fact]
    public void Rsa_anahtarli_PEM_ile_de_dogrulanir()
    {
        using var rsa = RSA.Create(2048);
        byte[] veri = Encoding.UTF8.GetBytes("{\"tur\":\"SURUM\"}");
        byte[] imza = rsa.SignData(veri, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The public modulus and exponent are rebuilt as a BouncyCastle RSA key to form the PEM.
        // This way ImzaDogru checks against the key that signed with PKCS#1 v1.5 and SHA-256.
        var p = rsa.ExportParameters(false);
        string pem = "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(
            new RsaKeyParameters(false, new Org.BouncyCastle.Math.BigInteger(1, p.Modulus), new Org.BouncyCastle.Math.BigInteger(1, p.Exponent))).GetDerEncoded())
            + "\n-----END PUBLIC KEY-----\n";
        Assert.True(CevrimiciLisans.ImzaDogru(veri, imza, pem));
        // Flipping a single bit of the signature must make verification fail, so the earlier true
        // result is tied to the exact bytes.
        imza[10] ^= 1;
        Assert.False(CevrimiciLisans.ImzaDogru(veri, imza, pem));
    }

    [Fact]
    public void Eski_lisans_baska_cihazda_ve_kodu_tutmazsa_reddedilir()
    {
        // The license code does not match these details, so once the device check passes, the
        // second call fails on the code comparison.
        var l = new LisansBilgi { CihazKodu = Cihaz, FirmaAdi = "DENEME", LisansKodu = "0000-0000-000000-0000",
            Baslangic = DateTime.Today.AddDays(-1), Bitis = DateTime.Today.AddDays(30) };
        // The device check comes first: on another machine the device message is returned even
        // though the code would not match either.
        Assert.Equal("Lisans bu bilgisayara ait değil.", Lisans.Dogrula(l, "FFFF-EEEE-DDDD-CCCC", DateTime.Now));
        Assert.Equal("Lisans kodu bilgilerle eşleşmiyor.", Lisans.Dogrula(l, Cihaz, DateTime.Now));
    }

    [Fact]
    public void Lisans_testi_cevrimdisi_denetimleri_hatasiz()
    {
        // --lisans-testi'nin çağırdığı yol, doğrudan: sunucusuz 42 denetim.
        var (n, hatalar) = CevrimiciLisansTest.Calistir();
        Assert.Equal(42, n);
        Assert.Empty(hatalar);
        Assert.Equal(CevrimiciLisans.GomuluAcikAnahtar, CevrimiciLisans.AcikAnahtarPem);   // test anahtarı geri kondu
    }

    [Fact]
    public void Lisans_testi_reddeden_sunucuya_karsi_sunucu_denetimlerini_hata_sayar()
    {
        // --lisans-testi <rapor> <sunucu> <ornek.json>: sunucu imzalayamaz ve anahtar tanımaz; çevrimdışı 42 denetim
        // geçer, sunucudan izin bekleyenler hata olarak raporlanır (çökmeden).
        ReddedenSunucuyla(klasor =>
        {
            string ornek = Path.Combine(klasor, "ornek.json");
            File.WriteAllText(ornek, JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["pem"] = CevrimiciLisans.GomuluAcikAnahtar, ["normal"] = "TANIN-MAYAN-00000-00001", ["yok"] = "TANIN-MAYAN-00000-00002",
                ["dolu"] = "TANIN-MAYAN-00000-00003", ["uyari"] = "TANIN-MAYAN-00000-00004", ["kisitli"] = "TANIN-MAYAN-00000-00005",
                ["kisaizin"] = "TANIN-MAYAN-00000-00006", ["durduruldu"] = "TANIN-MAYAN-00000-00007",
            }));
            // Adding the local server raises the 42 offline checks to 57, so 15 checks are online.
            // The server can neither sign nor recognise the sample keys, so 14 of those fail, each
            // prefixed SUNUCU:.
            var (n, hatalar) = CevrimiciLisansTest.Calistir(CevrimiciLisans.Sunucu, ornek);
            Assert.Equal(57, n);
            Assert.Equal(14, hatalar.Count);
            Assert.All(hatalar, h => Assert.StartsWith("SUNUCU:", h));
            Assert.Contains(hatalar, h => h.Contains("tanınmadı"));
        });
    }

    [Fact]
    public void Guncelleme_testi_hatasiz()
    {
        // --guncelleme-testi'nin çağırdığı öz denetim: surum.txt çözümü, sürüm karşılaştırması, indirilen dosyanın
        // denetimi, yer değiştirme ve geri alma (geçici klasörde, ağa çıkmadan).
        Assert.StartsWith("GÜNCELLEME: 13 kontrol, 0 hata", Guncelleme.Denetle());
    }

    [Fact]
    public void Guncelleme_imzasi_bozuk_ya_da_yoksa_kurulmaz()
    {
        var a = new TestAnahtari();
        // Hex strings of the lengths a SHA-256 digest (64 characters) and a commit hash (40
        // characters) take.
        string sha = string.Concat(Enumerable.Repeat("cd", 32)), commit = string.Concat(Enumerable.Repeat("ab", 20));
        string veri = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "{\"tur\":\"SURUM\",\"commit\":\"" + commit + "\",\"boyut\":105000000,\"sha256\":\"" + sha + "\"}"));
        // Every case uses the same signed metadata. The cases differ only in the signature, or, in
        // the last one, in the release's Sha256 field.
        Guncelleme.Surum Surum(string imza) => new() { Commit = commit, Tarih = "2026-12-01 10:00", Boyut = 105000000, Sha256 = sha, ImzaVeri = veri, Imza = imza };
        Assert.Equal("", Guncelleme.ImzaHatasi(Surum(a.Imzala(veri)), a.Pem));                                   // kendi anahtarıyla geçer
        Assert.Contains("imzası doğrulanamadı", Guncelleme.ImzaHatasi(Surum(a.Imzala(veri))));                   // gömülü anahtar yürürlükte
        Assert.Contains("imzalı değil", Guncelleme.ImzaHatasi(Surum("")));
        var baska = Surum(a.Imzala(veri));
        baska.Sha256 = string.Concat(Enumerable.Repeat("ef", 32));
        // Sha256 is changed after signing, so the release no longer agrees with the signed data
        // and gets the not-this-release error.
        Assert.Contains("bu sürüme ait değil", Guncelleme.ImzaHatasi(baska, a.Pem));
    }

    /// <summary>Reddeden lisans sunucusu ayakta; program ona yöneltilir, kayıt ve kuyruk geçici klasörde.</summary>
    static void ReddedenSunucuyla(Action<string> is_)
    {
        string klasor = Path.Combine(Path.GetTempPath(), "lisans-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        // Saves the process-wide settings so finally can put them back for other tests.
        string sunucu = CevrimiciLisans.Sunucu, dosya = CevrimiciLisans.Dosya, kuyruk = ServisGiris.KuyrukDosya;
        int port;
        { var t = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); t.Start(); port = ((System.Net.IPEndPoint)t.LocalEndpoint).Port; t.Stop(); }
        using var s = new LisansSunucusu.Sunucu(port);
        try
        {
            CevrimiciLisans.Sunucu = s.Adres;
            CevrimiciLisans.Dosya = Path.Combine(klasor, "LISANS.CEV");
            ServisGiris.KuyrukDosya = Path.Combine(klasor, "SERVIS_INTERNETSIZ.txt");
            // Yenile runs after the redirection and again after the restore, so the license state
            // follows whichever paths are in force.
            CevrimiciLisans.Yenile();
            is_(klasor);
        }
        finally
        {
            CevrimiciLisans.Sunucu = sunucu; CevrimiciLisans.Dosya = dosya; ServisGiris.KuyrukDosya = kuyruk;
            CevrimiciLisans.Yenile();
            Directory.Delete(klasor, true);
        }
    }

    [Fact]
    public void Reddeden_sunucuda_lisans_kaydedilmez_satis_engeli_kalir()
    {
        ReddedenSunucuyla(_ =>
        {
            // The key is typed in lower case with spaces. The server rejects it as unknown rather
            // than as a network error, so no license file is written and the sale block stays.
            var r = CevrimiciLisans.Dogrula("aaaaa bbbbb ccccc ddddd");
            Assert.False(r.ok);
            Assert.False(r.agHatasi);
            Assert.Contains("tanınmadı", r.mesaj);
            Assert.False(File.Exists(CevrimiciLisans.Dosya));
            Assert.False(CevrimiciLisans.Yenile().Var);
            Assert.StartsWith("Bu kasada lisans yok", CevrimiciLisans.SatisEngeli());
        });
    }

    [Fact]
    public void Reddeden_sunucu_mukellef_listesi_vermez()
    {
        ReddedenSunucuyla(klasor =>
        {
            var c = EfMukellef.SunucuSor("AAAAA-BBBBB-CCCCC-DDDDD", "");
            Assert.False(c.Ok);
            Assert.Contains("tanınmadı", c.Hata);
            // A download the server refuses must come back as an HTTP 403 message and leave no
            // file at the target path.
            var (ok, mesaj) = EfMukellef.SunucuIndir("AAAAA-BBBBB-CCCCC-DDDDD",
                new EfMukellef.SunucuDosya("tam-20261201.txt.gz", 0, "", "20261201"), Path.Combine(klasor, "tam.gz"), null);
            Assert.False(ok);
            Assert.Contains("HTTP 403", mesaj);
            Assert.False(File.Exists(Path.Combine(klasor, "tam.gz")));
        });
    }

    [Fact]
    public void Reddeden_sunucuda_servis_kodu_gecmez_gunun_sifresi_kuyruga_yazilir()
    {
        ReddedenSunucuyla(_ =>
        {
            var g = ServisGiris.Dene("123456");
            Assert.False(g.Ok);
            Assert.False(g.Say);
            Assert.Contains("servis girişi açık değil", g.Mesaj);
            // Sunucu personel bildirmediği için günün şifresi geçer; giriş bildirilene dek kuyrukta kalır.
            Assert.False(ServisGiris.KodSart());
            g = ServisGiris.Dene(ServisGiris.GununSifresi());
            Assert.True(g.Ok && g.Cevrimdisi, g.Mesaj);
            // Reporting the queued entry to a rejecting server succeeds for none, so exactly one
            // line stays in the queue file.
            Assert.Equal(0, ServisGiris.BekleyenleriBildir());
            Assert.Single(File.ReadAllLines(ServisGiris.KuyrukDosya));
        });
    }
}

/// <summary>Tanıtım programının veritabanı (SQL stand-in'inin klasöründe; diğer veri testleriyle aynı koleksiyonda, sırayla).</summary>
[Collection("Veri")]
public class TanitimTestleri
{
    [Fact]
    public void Tanitim_veritabani_ayri_yenileyince_silinir()
    {
        Assert.False(Tanitim.Acik);      // bu derleme kasanınki: TANITIM sabiti yok
        // SQL stand-in'inin klasörü süreç boyunca tek geçici klasör (diğer veri testleriyle aynı); bu test kendi adlı veritabanlarında.
        string kok = Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR") ?? "";
        // Reuses the folder other data tests set up, or creates one if this test runs first.
        if (kok == "") Environment.SetEnvironmentVariable("OBLALIN_SQL_KLASOR", kok = Path.Combine(Path.GetTempPath(), "oblalin-sql-" + Guid.NewGuid().ToString("N")));
        // A random suffix keeps this test's databases apart from every other test's.
        string kasa = "TAN_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string cs = @"Server=.\SQLEXPRESS;Database=" + kasa + ";Trusted_Connection=True;TrustServerCertificate=True";
        object Sor(string sql)
        {
            using var c = new Microsoft.Data.SqlClient.SqlConnection(new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(cs) { InitialCatalog = "master" }.ConnectionString);
            c.Open();
            using var k = new Microsoft.Data.SqlClient.SqlCommand(sql, c);
            return k.ExecuteScalar();
        }
        try
        {
            // DbHazirla returns a connection string that keeps the server and appends _TANITIM to
            // the catalog name.
            var t = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(Tanitim.DbHazirla(cs, false));
            Assert.Equal(kasa + "_TANITIM", t.InitialCatalog);
            Assert.Equal(@".\SQLEXPRESS", t.DataSource);
            Sor("CREATE DATABASE " + kasa + "_TANITIM");
            Sor("CREATE DATABASE " + kasa);
            // Both databases exist at this point. With false the demo database must survive; with
            // true it must be dropped, while the register's own database stays.
            Tanitim.DbHazirla(cs, false);
            Assert.NotEqual(DBNull.Value, Sor("SELECT DB_ID('" + kasa + "_TANITIM')"));
            Tanitim.DbHazirla(cs, true);
            Assert.Equal(DBNull.Value, Sor("SELECT DB_ID('" + kasa + "_TANITIM')"));
            Assert.NotEqual(DBNull.Value, Sor("SELECT DB_ID('" + kasa + "')"));      // kasanın veritabanına dokunulmaz
        }
        finally
        {
            // Deletes every file whose name starts with the random prefix, in any subfolder, which
            // covers both databases.
            foreach (var f in Directory.GetFiles(kok, kasa + "*", SearchOption.AllDirectories)) File.Delete(f);
        }
    }
}
