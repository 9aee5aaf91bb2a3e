/*
 * Runs an automated test of the online license check and returns how many checks ran along with
 * the names of those that failed; the local `ag` helper records each check. The static settings of
 * CevrimiciLisans are saved first and restored in the finally block, because the steps overwrite
 * them in sequence and the rest of the program shares them. The first part signs permit payloads
 * with a fresh P-256 key and evaluates them against fixed "now" values without touching any file.
 * The second part writes state files into a temporary folder and reads them back through Yenile
 * and the query methods. When a server address and a sample JSON file are given, a third part runs
 * license, update-signature, service-login and taxpayer-list checks against the real server; an
 * exception becomes one more failure instead of propagating.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaLin;

// Çevrimiçi lisansın otomatik sınanması; sunucu ve örnek dosyası verilirse
// sunucuyla uçtan uca da denenir.
public static class CevrimiciLisansTest
{
    /// <summary>
    /// Gecen is the total number of checks run, passed or not, because n rises on every ag call;
    /// Hatalar holds only the failed ones. Both parameters are optional, and leaving either one
    /// null or missing skips the whole server section.
    /// </summary>
    public static (int Gecen, List<string> Hatalar) Calistir(string? sunucu = null, string? ornekDosya = null)
    {
        int n = 0; var h = new List<string>();
        // Each call counts one check, and only a false ok adds an entry: the check name, followed
        // by " → " and the detail when ek is non-empty. For example, ag("x", false, "3") adds "x →
        // 3", and ag("x", false) adds just "x".
        void ag(string ad, bool ok, string ek = "")
        { n++; if (!ok) h.Add(ad + (ek.Length > 0 ? " → " + ek : "")); }

        // These four backups are written back in finally, because later steps replace the key, the
        // file path, the server address and the device code on the shared static class.
        string pemYedegi = CevrimiciLisans.AcikAnahtarPem;
        string dosyaYedegi = CevrimiciLisans.Dosya;
        string sunucuYedegi = CevrimiciLisans.Sunucu;
        string? cihazYedegi = CevrimiciLisans.CihazKoduTest;
        // A Guid in "N" format gives 32 hex digits without dashes, so every run gets its own empty
        // folder for state and queue files, and the folder is deleted at the end.
        string klasor = Path.Combine(Path.GetTempPath(), "pmlis_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        try
        {
            // ── Sahte sunucu anahtarıyla ──
            using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // This public key plays the trusted server key. The Degerlendir helper passes it
            // whenever no other key is given, so only signatures made with ec verify.
            string pem = ec.ExportSubjectPublicKeyInfoPem();
            // t0 is the fixed server time in every default permit, and izinBitis is t0 plus 7
            // days. Every offline-time check below is an offset from t0.
            var t0 = new DateTime(2026, 11, 25, 9, 0, 0, DateTimeKind.Utc);

            (string veri, string imza) Izin(Action<Dictionary<string, object?>>? degistir = null,
                ECDsa? anahtar = null)
            {
                // The baseline permit is valid for this device and the KASA type. It has three
                // modules, and only two of them carry per-module detail, one without an end date
                // and one with one.
                var v = new Dictionary<string, object?>
                {
                    ["v"] = 2, ["musteri"] = "Deneme Market", ["anahtar"] = "AAAAA-BBBBB-CCCCC-DDDDD",
                    ["cihaz"] = "A1B2-C3D4-E5F6-0718", ["tur"] = "KASA",
                    ["durum"] = "NORMAL", ["satis"] = true,
                    ["moduller"] = new[] { "MARKET", "EBELGE", "YEMEKSEPETI" },
                    // modül süresi: MARKET süresiz, YEMEKSEPETI 2026-11-27'ye kadar
                    ["modulAyrinti"] = new Dictionary<string, object?>
                    {
                        ["MARKET"] = new Dictionary<string, object?>
                        {
                            ["adet"] = 0, ["bitis"] = null, ["acik"] = true
                        },
                        ["YEMEKSEPETI"] = new Dictionary<string, object?>
                        {
                            ["adet"] = 0, ["bitis"] = "2026-11-27", ["acik"] = true
                        }
                    },
                    ["mesaj"] = "", ["bitis"] = "2027-11-25", ["kalanGun"] = 365,
                    ["kasaAdet"] = 1,
                    ["sunucuZamani"] = Agf(t0), ["izinBitis"] = Agf(t0.AddDays(7)),
                    ["alg"] = "ES256"
                };
                // The mutation runs before serialization, so the signature covers the modified
                // content. A case built this way is validly signed, and any rejection must come
                // from the content itself.
                degistir?.Invoke(v);
                // The exact UTF-8 bytes of the JSON are signed and then base64-encoded. The
                // verifier therefore checks the same byte sequence, and any textual edit to the
                // decoded payload breaks the signature.
                byte[] veri = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(v));
                // The signature is produced in DER sequence form rather than the fixed-length r||s
                // form. The default key is ec, and passing anahtar simulates a server signing with
                // a different key.
                byte[] imza = (anahtar ?? ec).SignData(veri, HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence);
                return (Convert.ToBase64String(veri), Convert.ToBase64String(imza));
            }
            // Doğrulamayı belirli bir "şimdi" ile çalıştırır (dosyaya dokunmadan).
            LisansDurumu Degerlendir((string veri, string imza) izin, DateTime simdi,
                DateTime? son = null, string c = "A1B2-C3D4-E5F6-0718", string? p = null)
                => CevrimiciLisans.Degerlendir(izin.veri, izin.imza, p ?? pem, c, simdi, son ?? DateTime.MinValue);

            // ── Doğrulama (dosyaya dokunmadan) ──
            var i = Izin();
            // One hour after server time falls well inside the 7-day window, so every flag of a
            // healthy permit should be set.
            var d = Degerlendir(i, t0.AddHours(1));
            ag("geçerli izin kabul edilir",
                d.Var && d.Gecerli && d.Satis && d.Durum == "NORMAL" && d.Musteri == "Deneme Market");
            ag("modüller okunur", d.Moduller.SetEquals(new[] { "MARKET", "EBELGE", "YEMEKSEPETI" }),
               string.Join(",", d.Moduller));
            // The remaining offline time is izinBitis minus now: 7 days minus 1 hour is about
            // 6.958 days, which falls inside the (6.9, 7.0] range.
            ag("internetsiz kalan süre 7 güne yakın",
               d.CevrimdisiKalanGun > 6.9 && d.CevrimdisiKalanGun <= 7.0, d.CevrimdisiKalanGun.ToString());

            // İçeriği değiştirilmiş izin — imza tutmaz
            string veriBozuk = Encoding.UTF8.GetString(Convert.FromBase64String(i.veri)).Replace(
                "\"MARKET\",", "\"MARKET\",\"RESTORAN\",");
            // Adding a module name to the decoded JSON changes the signed bytes while reusing the
            // old signature. Rejection must also clear the module list, not just the flags.
            d = Degerlendir((Convert.ToBase64String(Encoding.UTF8.GetBytes(veriBozuk)), i.imza), t0.AddHours(1));
            ag("içeriği değiştirilen izin reddedilir", !d.Gecerli && !d.Satis && d.Moduller.Count == 0);

            // Süreyi elle uzatma hilesi
            string veriUzatilmis = Encoding.UTF8.GetString(Convert.FromBase64String(i.veri))
                .Replace(Agf(t0.AddDays(7)), Agf(t0.AddDays(700)));
            // Only the izinBitis text is pushed 700 days ahead, and the result is evaluated on day
            // 30, which lies outside the real window. The signature check alone must reject it.
            d = Degerlendir((Convert.ToBase64String(Encoding.UTF8.GetBytes(veriUzatilmis)), i.imza), t0.AddDays(30));
            ag("izin süresi elle uzatılamaz", !d.Gecerli && !d.Satis);

            // Başka anahtarla imzalanmış (sahte sunucu)
            using var sahte = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The payload is freshly signed with an unrelated key while the trusted key stays ec's
            // PEM.
            d = Degerlendir(Izin(anahtar: sahte), t0.AddHours(1));
            ag("başka anahtarla imzalanan izin reddedilir", !d.Gecerli && !d.Satis);
            // An empty signature string has to be handled as a rejection.
            d = Degerlendir((i.veri, ""), t0.AddHours(1));
            ag("imzasız izin reddedilir", !d.Gecerli && !d.Satis);
            // "bozuk!!" is not valid base64, so decoding it would throw; the expectation is a
            // plain rejection instead of an exception.
            d = Degerlendir((i.veri, "bozuk!!"), t0.AddHours(1));
            ag("bozuk imza çökertmez, reddedilir", !d.Gecerli && !d.Satis);
            // The signature is intact, but the device code passed differs from the payload's cihaz
            // value.
            d = Degerlendir(i, t0.AddHours(1), c: "FFFF-EEEE-DDDD-CCCC");
            ag("başka bilgisayarın izni reddedilir", !d.Gecerli && !d.Satis);
            // The permit is validly signed but for a different device type, so the type check
            // rather than the signature must reject it.
            d = Degerlendir(Izin(v => v["tur"] = "GARSON"), t0.AddHours(1));
            ag("telefon için verilen izin kasada geçmez", !d.Gecerli && !d.Satis);
            // `p ?? pem` only replaces null, so this empty string reaches Degerlendir as the key,
            // and no permit may pass with an empty key.
            d = Degerlendir(i, t0.AddHours(1), p: "");
            ag("açık anahtar yoksa hiçbir izin geçmez", !d.Gecerli && !d.Satis);

            // ── Sunucu RSA ile de imzalayabilir ──
            using (var rsa = RSA.Create(2048))
            {
                // The same decoded payload bytes are re-signed with RSA using SHA-256 and PKCS#1
                // v1.5 padding.
                byte[] veriBayt = Convert.FromBase64String(i.veri);
                byte[] imzaRsa = rsa.SignData(veriBayt, HashAlgorithmName.SHA256,
                                              RSASignaturePadding.Pkcs1);
                // The shared class is called directly here, because the local helper would
                // substitute ec's PEM. Degerlendir must therefore accept an RSA key from the PEM
                // as well as an EC one.
                d = CevrimiciLisans.Degerlendir(i.veri, Convert.ToBase64String(imzaRsa),
                    rsa.ExportSubjectPublicKeyInfoPem(), "A1B2-C3D4-E5F6-0718",
                    t0.AddHours(1), DateTime.MinValue);
                ag("RSA imzalı izin de doğrulanır (sunucu EC üretemezse)", d.Gecerli && d.Satis);
            }

            // ── İnternetsiz süre ve saat oyunları ──
            d = Degerlendir(i, t0.AddDays(6.9));
            // At 6.9 days only about 0.1 days of offline time remain, so sales continue with a
            // warning.
            ag("6,9 gün internetsiz: satış açık", d.Satis);
            ag("süre azalınca kasiyer uyarılır", d.Mesaj.Contains("doğrulanamadı"), d.Mesaj);
            d = Degerlendir(i, t0.AddDays(3));
            // At 3 days, 4 days remain, which is far enough from the limit that no message is
            // produced.
            ag("3 gün internetsiz: uyarı yok", d.Satis && d.Mesaj.Length == 0, d.Mesaj);
            // Just past izinBitis, the permit stays valid (Gecerli) but sales stop with
            // DOGRULAMA_GEREKLI, which asks for an online check.
            d = Degerlendir(i, t0.AddDays(7.01));
            ag("7 günden sonra internetsiz satış durur",
               !d.Satis && d.Gecerli && d.Durum == "DOGRULAMA_GEREKLI" && d.Mesaj.Length > 0);
            // A clock 3 hours behind server time is tolerated as ordinary drift.
            d = Degerlendir(i, t0.AddHours(-3));
            ag("saat farkı (3 saat geri) sorun olmaz", d.Satis);
            // A clock 2 days behind the signed server time is treated as a clock set back, giving
            // SAAT_GERI.
            d = Degerlendir(i, t0.AddDays(-2));
            ag("tarih sunucu saatinin 2 gün gerisine alınırsa satış durur",
               !d.Satis && d.Durum == "SAAT_GERI");

            // Süre dolduktan sonra tarihi geri alma
            d = Degerlendir(i, t0.AddDays(5), son: t0.AddDays(8));
            ag("süre dolduktan sonra tarihi geri almak işe yaramaz",
               !d.Satis && d.Durum == "SAAT_GERI");

            // Yarım günlük (normal) saat düzeltmesi geri alma sayılmamalı
            d = Degerlendir(i, t0.AddDays(5), son: t0.AddDays(5.5));
            ag("yarım günlük saat düzeltmesi geri alma sayılmaz", d.Satis);

            // ── Sunucunun bildirdiği durumlar ──
            var durdurma = Izin(v =>
            {
                v["durum"] = "DURDURULDU";
                v["satis"] = false;
                v["moduller"] = Array.Empty<string>();
                v["mesaj"] = "Lisansınız durduruldu.";
                v["izinBitis"] = Agf(t0);
            });
            d = Degerlendir(durdurma, t0.AddMinutes(5));
            ag("durdurulan lisansta satış kapalı, mesaj gösterilir",
                d.Gecerli && !d.Satis && d.Durum == "DURDURULDU"
                && d.Mesaj == "Lisansınız durduruldu." && d.Moduller.Count == 0);

            // KISITLI leaves satis true from the baseline and narrows the module list to one
            // entry.
            var kisitli = Izin(v =>
            {
                v["durum"] = "KISITLI";
                v["moduller"] = new[] { "MARKET" };
                v["mesaj"] = "Ek modüller kapatıldı.";
            });
            d = Degerlendir(kisitli, t0.AddHours(1));
            ag("kısıtlı lisansta satış açık, yalnız temel modül",
               d.Satis && d.Durum == "KISITLI"
               && d.Moduller.SetEquals(new[] { "MARKET" })
               && d.Mesaj.Length > 0);

            // UYARI only adds a message; sales and modules stay as in the baseline.
            var uyari = Izin(v =>
            {
                v["durum"] = "UYARI";
                v["mesaj"] = "Ödemeniz gecikti.";
            });
            d = Degerlendir(uyari, t0.AddHours(1));
            ag("uyarı kademesinde satış açık, mesaj var",
                d.Satis && d.Durum == "UYARI" && d.Mesaj == "Ödemeniz gecikti.");

            // Like the stop case, with its own status and message; the check only looks at the
            // blocked sale and the message text.
            var engelli = Izin(v =>
            {
                v["durum"] = "CIHAZ_ENGELLI";
                v["satis"] = false;
                v["moduller"] = Array.Empty<string>();
                v["mesaj"] = "Bu cihazın kullanım yetkisi kaldırıldı.";
                v["izinBitis"] = Agf(t0);
            });
            d = Degerlendir(engelli, t0.AddMinutes(5));
            ag("engellenen kasada satış kapalı", !d.Satis && d.Mesaj.Contains("yetkisi"));

            // 20:00 UTC is still the module's end day in UTC+3 local time, so the dated module
            // stays open.
            d = Degerlendir(i, new DateTime(2026, 11, 27, 20, 0, 0, DateTimeKind.Utc));
            ag("modül bitiş gününde açık", d.Moduller.Contains("YEMEKSEPETI"));
            // 21:30 UTC is already past midnight in UTC+3, so the dated module closes. The undated
            // module and sales continue.
            d = Degerlendir(i, new DateTime(2026, 11, 27, 21, 30, 0, DateTimeKind.Utc));
            ag("modül bitişin ertesi günü (TR saatiyle) kapanır, satış sürer",
               d.Satis && !d.Moduller.Contains("YEMEKSEPETI") && d.Moduller.Contains("MARKET"));

            // modulAyrinti arrives as an empty JSON array instead of an object. The parser must
            // accept it and keep all three modules, since no per-module end date applies.
            var bos = Izin(v => v["modulAyrinti"] = Array.Empty<object>());
            d = Degerlendir(bos, t0.AddHours(1));
            ag("modül ayrıntısı boş dizi gelse de izin okunur",
               d.Satis && d.Moduller.Count == 3);

            // ── Durum dosyası akışı ──
            CevrimiciLisans.AcikAnahtarPem = pem;
            CevrimiciLisans.CihazKoduTest = "A1B2-C3D4-E5F6-0718";
            CevrimiciLisans.Dosya = Path.Combine(klasor, "LISANS.CEV");
            // With no state file present, Yenile reports Var false, meaning no online license at
            // all.
            ag("kayıt yokken çevrimiçi lisans yok sayılır",
               !CevrimiciLisans.Yenile(t0).Var);

            // Kaydı elle yaz (aynı algoritma: ozet)
            void Yaz(string veri, string imza, long ticks, string ozet)
                => File.WriteAllLines(CevrimiciLisans.Dosya, new[] { "AAAAA-BBBBB-CCCCC-DDDDD", veri, imza, ticks.ToString(), ozet });
            // This recomputes the tag stored as the file's fifth line. The device code is reduced
            // to letters and digits and uppercased, so "A1B2-C3D4-E5F6-0718" becomes
            // "A1B2C3D4E5F60718". Its SHA-256 after the "PMCEV|" prefix becomes the HMAC-SHA256
            // key over the key, payload, signature and ticks lines, and the result is returned as
            // uppercase hex.
            string OzetHesapla(string veri, string imza, long ticks, string en)
            {
                string ev = new(en.Where(char.IsLetterOrDigit).ToArray());
                byte[] gizli = SHA256.HashData(Encoding.UTF8.GetBytes("PMCEV|" + ev.ToUpperInvariant()));
                return Convert.ToHexString(HMACSHA256.HashData(gizli, Encoding.UTF8.GetBytes(
                    "AAAAA-BBBBB-CCCCC-DDDDD\n" + veri + "\n" + imza + "\n" + ticks.ToString())));
            }
            // These times use the real clock, because the calls to Yenile() that follow take no
            // explicit time. The permit is issued a minute ago, lasts 7 days and has an empty
            // module-detail object.
            var iz = Izin(v =>
            {
                v["sunucuZamani"] = Agf(DateTime.UtcNow.AddMinutes(-1));
                v["izinBitis"] = Agf(DateTime.UtcNow.AddDays(7));
                v["modulAyrinti"] = new Dictionary<string, object?>();
            });
            // A last-seen time one minute in the past keeps the check from reading the stored
            // state as a clock that moved back.
            long ticks = DateTime.UtcNow.AddMinutes(-1).Ticks;
            Yaz(iz.veri, iz.imza, ticks, OzetHesapla(iz.veri, iz.imza, ticks, "A1B2-C3D4-E5F6-0718"));
            // Yenile() reloads the state from the file; the later queries are made after it.
            var y = CevrimiciLisans.Yenile();
            ag("kayıtlı izin okunur, satış açık", y.Var && y.Gecerli && y.Satis, y.Durum + " " + y.Mesaj);
            // An empty string from SatisEngeli means nothing blocks a sale; otherwise it holds the
            // reason.
            ag("satış engeli yok", CevrimiciLisans.SatisEngeli() == "", CevrimiciLisans.SatisEngeli());
            ag("modül sorusu doğru cevaplanır",
               CevrimiciLisans.ModulAcik("EBELGE") && !CevrimiciLisans.ModulAcik("RESTORAN"));
            // EbelgeIzin returns an empty string when invoice sales are allowed, here because the
            // EBELGE module is open.
            ag("e-Belge modülü açıksa faturalı satışa izin verilir",
               CevrimiciLisans.EbelgeIzin("") == "");
            ag("ayar ekranı özeti müşteri adını gösterir",
               CevrimiciLisans.Ozet().Contains("Deneme Market"));

            // Kaydı elle değiştirmek (imza tutmaz)
            Yaz(iz.veri, iz.imza, ticks + 5, OzetHesapla(iz.veri, iz.imza, ticks, "A1B2-C3D4-E5F6-0718"));
            ag("kayıt dosyası elle değiştirilirse yok sayılır",
               !CevrimiciLisans.Yenile().Var);
            // Başka bilgisayara kopya
            Yaz(iz.veri, iz.imza, ticks, OzetHesapla(iz.veri, iz.imza, ticks, "FFFF-EEEE-DDDD-CCCC"));
            ag("başka bilgisayardan kopyalanan kayıt dosyası yok sayılır",
               !CevrimiciLisans.Yenile().Var);
            // A one-line file lacks the expected lines and must be read as "no license" without
            // throwing.
            File.WriteAllText(CevrimiciLisans.Dosya, "bozuk");
            ag("bozuk kayıt dosyası çökertmez", !CevrimiciLisans.Yenile().Var);

            // Satış engelleyen izin
            var engel = Izin(v =>
            {
                v["durum"] = "DURDURULDU"; v["satis"] = false;
                v["moduller"] = Array.Empty<string>();
                v["mesaj"] = "Lisansınız durduruldu.";
                v["sunucuZamani"] = Agf(DateTime.UtcNow.AddMinutes(-1));
                v["izinBitis"] = Agf(DateTime.UtcNow.AddMinutes(-1));
            });
            Yaz(engel.veri, engel.imza, ticks, OzetHesapla(engel.veri, engel.imza, ticks, "A1B2-C3D4-E5F6-0718"));
            // Yenile runs before the queries so that SatisEngeli and ModulAcik reflect the newly
            // written stop permit.
            CevrimiciLisans.Yenile();
            ag("durdurulan lisansta satış engeli mesajı döner",
               CevrimiciLisans.SatisEngeli() == "Lisansınız durduruldu.", CevrimiciLisans.SatisEngeli());
            ag("durdurulan lisansta modül kapalı", !CevrimiciLisans.ModulAcik("MARKET"));

            // Anahtar yazımı
            ag("anahtar yazımı düzeltilir",
               CevrimiciLisans.AnahtarDuzelt(" aaaaa bbbbb-ccccc ddddd ") == "AAAAA-BBBBB-CCCCC-DDDDD");
            // Biçimi bozuk anahtar sunucuya gitmeden reddedilir
            var gecersiz = CevrimiciLisans.Dogrula("KISA-ANAHTAR");
            ag("biçimi bozuk anahtar sunucuya gitmeden reddedilir",
               !gecersiz.ok && !gecersiz.agHatasi);

            // Açık anahtar gömülmemişken (kurulumda değiştirilmemiş exe)
            // lisans bölümü kapalı olmalı: satış serbest, giriş mesajı yok.
            File.Delete(CevrimiciLisans.Dosya);
            // With an empty public key the license section turns off entirely: Etkin is false, and
            // SatisEngeli and GirisMesaji return empty strings.
            CevrimiciLisans.AcikAnahtarPem = "";
            ag("açık anahtar gömülmemişken lisans bölümü kapalı, satış serbest",
               !CevrimiciLisans.Etkin && CevrimiciLisans.SatisEngeli() == "" && CevrimiciLisans.GirisMesaji() == "");
            // The test key is put back, and Yenile reloads the state before the network checks.
            CevrimiciLisans.AcikAnahtarPem = pem; CevrimiciLisans.Yenile();

            // Sunucuya ulaşılamazsa düzgün hata döner (çökmez)
            CevrimiciLisans.Sunucu = "http://127.0.0.1:9/api.php";
            // The port is unreachable, so Dogrula must return a network error (agHatasi true)
            // rather than throw.
            var hata = CevrimiciLisans.Dogrula("AAAAA-BBBBB-CCCCC-DDDDD");
            ag("sunucuya ulaşılamazsa ağ hatası döner, çökmez",
                !hata.ok && hata.agHatasi, hata.mesaj);

            // ── Sunucuyla uçtan uca ──
            if (!string.IsNullOrWhiteSpace(sunucu) && File.Exists(ornekDosya ?? ""))
            {
                // The sample JSON supplies the server's PEM, the license keys for each scenario
                // and, optionally, the update, service and taxpayer data.
                using var ornek = JsonDocument.Parse(File.ReadAllText(ornekDosya!));
                // Al returns a string property and throws if the property is absent. Each optional
                // block below is therefore guarded by TryGetProperty.
                string Al(string ad) => ornek.RootElement.GetProperty(ad).GetString() ?? "";
                // The commit is 40 hex characters and Sha256 is 64. The signed fields come from
                // the sample, so only a version matching what the server signed verifies.
                Guncelleme.Surum SurumOrnek() => new Guncelleme.Surum
                {
                    Commit = string.Concat(Enumerable.Repeat("ab", 20)),
                    Tarih = "2026-12-01 10:00",
                    Boyut = 105000000,
                    Sha256 = string.Concat(Enumerable.Repeat("cd", 32)),
                    ImzaVeri = Al("surumVeri"),
                    Imza = Al("surumImza"),
                };

                // From here on, every call goes to the real server and trusts its key. The state
                // file is deleted so the first Dogrula starts from nothing.
                CevrimiciLisans.Sunucu = sunucu;
                CevrimiciLisans.AcikAnahtarPem = Al("pem");
                CevrimiciLisans.KasaNo = "001";
                File.Delete(CevrimiciLisans.Dosya);

                // The key is sent lowercased with spaces instead of dashes, so Dogrula has to
                // normalize it before the server accepts it.
                var r1 = CevrimiciLisans.Dogrula(Al("normal").ToLowerInvariant().Replace("-", " "));
                ag("SUNUCU: geçerli anahtar doğrulanır (PHP imzası .NET'te tutar)", r1.ok, r1.mesaj);
                var s = CevrimiciLisans.Yenile();
                ag("SUNUCU: izin kaydedilir, satış açık",
                   s.Var && s.Gecerli && s.Satis && s.Durum == "NORMAL", s.Durum + " " + s.Mesaj);
                // The expected set leaves out the module the server reports as expired, alongside
                // a message naming it.
                ag("SUNUCU: modüller gelir; süresi dolan Yemeksepeti kapalı",
                   s.Moduller.SetEquals(new[] { "MARKET", "EBELGE", "GARSON", "GETIR" }), string.Join(",", s.Moduller));
                // The upper bound of 7.01 allows for the time between the server signing the
                // response and this read.
                ag("SUNUCU: internetsiz çalışma 7 gün",
                    s.CevrimdisiKalanGun > 6.9 && s.CevrimdisiKalanGun <= 7.01, s.CevrimdisiKalanGun.ToString());
                ag("SUNUCU: süresi dolan modül kasiyere bildirilir",
                   s.Mesaj.Contains("Yemeksepeti"), s.Mesaj);
                ag("SUNUCU: müşteri adı Türkçe karakterle doğru gelir",
                   s.Musteri == "Örnek normal", s.Musteri);
                var r2 = CevrimiciLisans.Dogrula(Al("normal"));
                ag("SUNUCU: aynı kasa ikinci kez doğrulanır", r2.ok, r2.mesaj);
                // An unknown key fails without a network error, and Satis from the saved state
                // stays true. A rejected verification must not overwrite the earlier file.
                var r3 = CevrimiciLisans.Dogrula(Al("yok"));
                ag("SUNUCU: kayıtsız anahtar reddedilir, eski kayıt bozulmaz",
                   !r3.ok && !r3.agHatasi && CevrimiciLisans.Yenile().Satis, r3.mesaj);
                // A license whose register limit is full is rejected, and the stored key stays the
                // normal one.
                var r4 = CevrimiciLisans.Dogrula(Al("dolu"));
                ag("SUNUCU: kasa sınırı dolu lisans reddedilir",
                   !r4.ok && r4.mesaj.Contains("dolu") && CevrimiciLisans.Yenile().Anahtar == Al("normal"), r4.mesaj);
                // Each successful Dogrula replaces the saved permit, so Yenile here reads the
                // warning-tier response.
                var r5 = CevrimiciLisans.Dogrula(Al("uyari"));
                s = CevrimiciLisans.Yenile();
                ag("SUNUCU: uyarı kademesi: satış açık, mesaj var",
                   r5.ok && s.Satis && s.Durum == "UYARI" && s.Mesaj.Length > 0, s.Durum + " " + s.Mesaj);
                var r6 = CevrimiciLisans.Dogrula(Al("kisitli"));
                s = CevrimiciLisans.Yenile();
                ag("SUNUCU: kısıtlı kademe: satış açık, yalnız Market",
                   r6.ok && s.Satis && s.Durum == "KISITLI" && s.Moduller.SetEquals(new[] { "MARKET" }),
                   s.Durum + " " + string.Join(",", s.Moduller));
                ag("SUNUCU: kısıtlı kademede e-Belge modülü kapalı",
                   !CevrimiciLisans.ModulAcik("EBELGE"));
                // This license carries a shorter offline limit, so the remaining time must fall in
                // (1.9, 2.01] days instead of 7.
                var r7 = CevrimiciLisans.Dogrula(Al("kisaizin"));
                s = CevrimiciLisans.Yenile();
                ag("SUNUCU: müşteriye özel internetsiz süre (2 gün) uygulanır",
                   r7.ok && s.CevrimdisiKalanGun > 1.9 && s.CevrimdisiKalanGun <= 2.01, s.CevrimdisiKalanGun.ToString());

                // ── Güncelleme imzası ──
                if (ornek.RootElement.TryGetProperty("surumVeri", out _))
                {
                    ag("GÜNCELLEME İMZASI: lisans sunucusunun imzaladığı sürüm kabul edilir",
                       Guncelleme.ImzaHatasi(SurumOrnek()) == "", Guncelleme.ImzaHatasi(SurumOrnek()));
                    var kurcalanmis = SurumOrnek();
                    // Only the file hash changes, so the signed version data no longer describes
                    // this build.
                    kurcalanmis.Sha256 = string.Concat(Enumerable.Repeat("ef", 32));
                    ag("GÜNCELLEME İMZASI: exe değiştirilmişse (özet başka) kurulmaz",
                       Guncelleme.ImzaHatasi(kurcalanmis).Contains("bu sürüme ait değil"),
                       Guncelleme.ImzaHatasi(kurcalanmis));
                    var imzasiz = SurumOrnek();
                    imzasiz.Imza = ""; imzasiz.ImzaVeri = "";
                    ag("GÜNCELLEME İMZASI: imzasız sürüm kurulmaz",
                       Guncelleme.ImzaHatasi(imzasiz).Contains("imzalı değil"),
                       Guncelleme.ImzaHatasi(imzasiz));
                    // An overload of ImzaHatasi takes an explicit PEM; an unrelated key must fail
                    // verification.
                    using (var baska = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                        ag("GÜNCELLEME İMZASI: başka anahtarla imzalanmış sürüm kurulmaz",
                           Guncelleme.ImzaHatasi(SurumOrnek(), baska.ExportSubjectPublicKeyInfoPem())
                               .Contains("doğrulanamadı"));
                    // surum.txt'de imza satırları da okunur
                    var cozulen = Guncelleme.Coz("commit=" + string.Concat(Enumerable.Repeat("ab", 20))
                        + "\ntarih=2026-12-01 10:00 UTC\nboyut=105000000\nsha256=" + string.Concat(Enumerable.Repeat("cd", 32))
                        + "\nimzaveri=" + Al("surumVeri") + "\nimza=" + Al("surumImza"));
                    ag("GÜNCELLEME İMZASI: surum.txt içindeki imza satırları okunur",
                       cozulen != null && Guncelleme.ImzaHatasi(cozulen) == "",
                       cozulen == null ? "çözülemedi" : Guncelleme.ImzaHatasi(cozulen));
                }

                // ── Servis girişi ──
                if (ornek.RootElement.TryGetProperty("servisGizli", out _))
                {
                    // The queue path is redirected into the temp folder and restored in finally,
                    // together with the server address.
                    string kuyrukYedegi = ServisGiris.KuyrukDosya;
                    ServisGiris.KuyrukDosya = Path.Combine(klasor, "servis-kuyruk.txt");
                    try
                    {
                        // adim is the current TOTP step: Unix seconds divided by 30.
                        long adim = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
                        // TotpKod is checked against two fixed step and expected-code pairs before
                        // it is used to build codes for the server.
                        ag("SERVİS: kod üretimi RFC 6238 örneğiyle aynı",
                           ServisGiris.TotpKod("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", 1) == "287082"
                           && ServisGiris.TotpKod("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", 37037036) == "081804");
                        // The expected format is the fixed prefix "2911" followed by a two-digit
                        // day and a two-digit month.
                        ag("SERVİS: günün şifresi 2911 + gün + ay",
                           ServisGiris.GununSifresi(new DateTime(2026, 11, 29)) == "29112911"
                           && ServisGiris.GununSifresi(new DateTime(2026, 12, 1)) == "29110112");
                        // A code 400 steps ahead (12,000 seconds) is a wrong code that counts as a
                        // failed attempt (Say true).
                        var g = ServisGiris.Dene(ServisGiris.TotpKod(Al("servisGizli"), adim + 400));
                        ag("SERVİS: yanlış kodla giriş verilmez",
                           !g.Ok && g.Say && g.Mesaj.Contains("yanlış"), g.Mesaj);
                        // A 4-digit entry is rejected locally with a message about the 6-digit
                        // length.
                        g = ServisGiris.Dene("1234");
                        ag("SERVİS: eksik haneli kod sunucuya gitmeden reddedilir",
                           !g.Ok && g.Mesaj.Contains("6 haneli"), g.Mesaj);
                        // A correct code from the inactive staff secret must still be refused by
                        // the server.
                        g = ServisGiris.Dene(ServisGiris.TotpKod(Al("servisPasifGizli"), adim));
                        ag("SERVİS: pasif (işten ayrılan) personel doğru kodla da giremez", !g.Ok, g.Mesaj);
                        // While the server is reachable, the daily password is refused and not
                        // counted as a wrong attempt.
                        g = ServisGiris.Dene(ServisGiris.GununSifresi(null));
                        ag("SERVİS: internet varken günün şifresi geçmez (yanlış deneme de sayılmaz)",
                           !g.Ok && !g.Say && g.Mesaj.Contains("internete bağlı"), g.Mesaj);
                        // The current-step code succeeds online and returns the staff name.
                        // Reusing the same code must then fail.
                        string kod = ServisGiris.TotpKod(Al("servisGizli"), adim);
                        g = ServisGiris.Dene(kod);
                        ag("SERVİS: yalnız 6 haneli kodla giriş verilir, personelin adı gelir (PHP imzası .NET'te tutar)",
                           g.Ok && !g.Cevrimdisi && g.Personel == "Deneme Teknisyen", g.Mesaj + " " + g.Personel);
                        g = ServisGiris.Dene(kod);
                        ag("SERVİS: aynı kod ikinci kez geçmez", !g.Ok, g.Mesaj);
                        using (var baska = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                        {
                            string pemOnce = CevrimiciLisans.AcikAnahtarPem;
                            // The trusted key is swapped only for this one call and restored right
                            // after, so the server's signed acceptance fails to verify and the
                            // login is refused.
                            CevrimiciLisans.AcikAnahtarPem = baska.ExportSubjectPublicKeyInfoPem();
                            g = ServisGiris.Dene(ServisGiris.TotpKod(Al("servisGizli"), adim + 1));
                            CevrimiciLisans.AcikAnahtarPem = pemOnce;
                            ag("SERVİS: imzası tutmayan kabul cevabı kasayı açmaz",
                               !g.Ok && g.Mesaj.Contains("imza"), g.Mesaj);
                        }
                        // KodSart is true while the server is reachable and has active staff.
                        ag("SERVİS: aktif personel varken personel kodu şart", ServisGiris.KodSart());
                        // Pointing at an unreachable address switches every following service call
                        // to offline behavior.
                        CevrimiciLisans.Sunucu = "http://127.0.0.1:9/api.php";
                        // Offline, a 6-digit code cannot be checked; it is not counted, and the
                        // message points to the daily password.
                        g = ServisGiris.Dene("123456");
                        ag("SERVİS: sunucuya ulaşılamazsa personel kodu geçmez, yanlış deneme sayılmaz",
                           !g.Ok && !g.Say && g.Mesaj.Contains("günün şifresi"), g.Mesaj);
                        // Offline, only the daily password for the current day is accepted.
                        g = ServisGiris.Dene(ServisGiris.GununSifresi(DateTime.Today.AddDays(1)));
                        ag("SERVİS: internetsizken yarının şifresi geçmez", !g.Ok, g.Mesaj);
                        // The offline login succeeds and writes exactly one queue line for later
                        // reporting.
                        g = ServisGiris.Dene(ServisGiris.GununSifresi(null));
                        ag("SERVİS: internetsizken günün şifresi geçer ve giriş kaydedilir",
                           g.Ok && g.Cevrimdisi && File.Exists(ServisGiris.KuyrukDosya)
                           && File.ReadAllLines(ServisGiris.KuyrukDosya).Length == 1, g.Mesaj);
                        ag("SERVİS: sunucu yokken personel kodu şart değil", !ServisGiris.KodSart());
                        // While unreachable, BekleyenleriBildir reports 0 sent and keeps the queue
                        // file.
                        ag("SERVİS: sunucu yokken bildirim beklemede kalır",
                           ServisGiris.BekleyenleriBildir() == 0 && File.Exists(ServisGiris.KuyrukDosya));
                        CevrimiciLisans.Sunucu = sunucu;
                        // With the server back, the one queued login is sent and the queue file
                        // removed.
                        ag("SERVİS: internet gelince internetsiz giriş sunucuya bildirilir, kayıt silinir",
                           ServisGiris.BekleyenleriBildir() == 1 && !File.Exists(ServisGiris.KuyrukDosya));
                    }
                    finally
                    {
                        ServisGiris.KuyrukDosya = kuyrukYedegi;
                        CevrimiciLisans.Sunucu = sunucu;
                    }
                }

                // ── e-Belge mükellef listesi ──
                if (ornek.RootElement.TryGetProperty("mkSurum2", out _))
                {
                    string surum1 = Al("mkSurum1");
                    string surum2 = Al("mkSurum2");
                    // A separate temp folder for downloads, deleted in the inner finally.
                    string mkKlasor = Path.Combine(Path.GetTempPath(), "pm-mk-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(mkKlasor);
                    try
                    {
                        // An empty local version asks for everything, so the server answers with
                        // the "tam" path, one file and 402 records.
                        var cevap = EfMukellef.SunucuSor(Al("normal"), "");
                        ag("MÜKELLEF: listesi olmayan kasaya tam liste verilir",
                           cevap.Ok && cevap.Hazir && cevap.Yol == "tam" && cevap.Dosyalar.Count == 1
                           && cevap.Surum == surum2 && cevap.Adet == 402,
                           cevap.Hata + " " + cevap.Yol + " " + cevap.Adet.ToString());
                        string tamYol = Path.Combine(mkKlasor, "tam.gz");
                        // The download runs only when exactly one file was offered; otherwise a
                        // failure tuple carries the reason into the next check.
                        var (tamIndi, tamHata) = cevap.Dosyalar.Count == 1
                            ? EfMukellef.SunucuIndir(Al("normal"), cevap.Dosyalar[0], tamYol, null)
                            : (false, "dosya yok");
                        List<EfMukellef.Kayit> kayitlar = tamIndi
                            ? EfMukellef.TamOku(tamYol).ToList()
                            : new List<EfMukellef.Kayit>();
                        ag("MÜKELLEF: tam dosya iner, özeti tutar, 402 kayıt okunur",
                           tamIndi && kayitlar.Count == 402, tamHata + " " + kayitlar.Count.ToString());
                        ag("MÜKELLEF: ünvan Türkçe büyük harfle, etiket aynen gelir",
                           kayitlar.Any(x => x.Vkn == "1234567801" && x.Unvan == "ÖRNEK GIDA SANAYİ A.Ş."
                                             && x.Alias == "urn:mail:defaultpk@ornek.com")
                           && kayitlar.Any(x => x.Vkn == "3000000002" && x.Unvan == "YENİ İKİ A.Ş."));
                        cevap = EfMukellef.SunucuSor(Al("normal"), surum2);
                        ag("MÜKELLEF: güncel kasaya dosya verilmez",
                           cevap.Ok && cevap.Yol == "guncel" && cevap.Dosyalar.Count == 0, cevap.Yol);
                        cevap = EfMukellef.SunucuSor(Al("normal"), surum1);
                        ag("MÜKELLEF: bir gün geride kalan kasaya yalnız fark dosyası verilir",
                           cevap.Ok && cevap.Yol == "fark" && cevap.Dosyalar.Count == 1 && cevap.Dosyalar[0].Surum == surum2,
                           cevap.Yol + " " + cevap.Dosyalar.Count.ToString());
                        string farkYol = Path.Combine(mkKlasor, "fark.gz");
                        var (farkIndi, farkHata) = cevap.Dosyalar.Count == 1
                            ? EfMukellef.SunucuIndir(Al("normal"), cevap.Dosyalar[0], farkYol, null)
                            : (false, "dosya yok");
                        // FarkOku yields (flag, record) pairs. According to the assertion, a true
                        // flag marks a deleted entry and a false flag an added or changed one.
                        var farklar = farkIndi
                            ? EfMukellef.FarkOku(farkYol).ToList()
                            : new List<(bool, EfMukellef.Kayit)>();
                        ag("MÜKELLEF: fark dosyası: 3 eklenen / değişen, 1 silinen",
                           farkIndi && farklar.Count == 4
                           && farklar.Count(x => x.Item1) == 1
                           && farklar.Any(x => x.Item1 && x.Item2.Vkn == "2000000010")
                           && farklar.Any(x => !x.Item1 && x.Item2.Vkn == "2000000005"
                                               && x.Item2.Unvan == "DENEME FİRMA 5 YENİ ÜNVAN"),
                           farkHata + " " + farklar.Count.ToString());
                        // `with` copies the descriptor and replaces only Sha256 with a hash that
                        // doesn't match the file, so SunucuIndir must reject the download. If no
                        // file was offered, (true, "") makes this check fail.
                        var (bozukIndi, bozukHata) = cevap.Dosyalar.Count == 1
                            ? EfMukellef.SunucuIndir(Al("normal"), cevap.Dosyalar[0] with { Sha256 = new string('0', 64) },
                                Path.Combine(mkKlasor, "b.gz"), null)
                            : (true, "");
                        ag("MÜKELLEF: özeti tutmayan dosya reddedilir",
                           !bozukIndi && bozukHata.Contains("bozuk"), bozukHata);
                        // The restricted license has no e-Belge module, and the server's error
                        // says so.
                        cevap = EfMukellef.SunucuSor(Al("kisitli"), "");
                        ag("MÜKELLEF: e-Belge modülü kapalı lisansa liste verilmez",
                           !cevap.Ok && cevap.Hata.Contains("e-Belge"), cevap.Hata);
                        cevap = EfMukellef.SunucuSor(Al("yok"), "");
                        ag("MÜKELLEF: kayıtsız anahtara liste verilmez", !cevap.Ok, cevap.Hata);
                        // This descriptor is built by hand from the version name, with size 0 and
                        // an empty hash; the unknown key must still be refused the download.
                        var (yokIndi, yokHata) = EfMukellef.SunucuIndir(Al("yok"),
                            new EfMukellef.SunucuDosya("tam-" + surum2 + ".txt.gz", 0, "", surum2),
                            Path.Combine(mkKlasor, "y.gz"), null);
                        ag("MÜKELLEF: kayıtsız anahtarla dosya indirilemez", !yokIndi, yokHata);
                    }
                    finally
                    {
                        try { Directory.Delete(mkKlasor, true); } catch { }
                    }
                }

                // The stop response is signed and saved like any other, so Yenile reports a valid
                // permit with sales off and a non-empty block reason.
                var r8 = CevrimiciLisans.Dogrula(Al("durduruldu"));
                s = CevrimiciLisans.Yenile();
                ag("SUNUCU: durdurulan lisans: imzalı cevap kaydedilir, satış kapalı",
                   s.Var && s.Gecerli && !s.Satis && s.Durum == "DURDURULDU" && CevrimiciLisans.SatisEngeli().Length > 0,
                   s.Durum + " " + s.Mesaj);
                // The local test key replaces the server's key, so the next genuine response fails
                // verification with an "imza" message.
                CevrimiciLisans.AcikAnahtarPem = pem;
                var r9 = CevrimiciLisans.Dogrula(Al("normal"));
                ag("SUNUCU: programdaki açık anahtar sunucununkiyle aynı değilse cevap kabul edilmez",
                   !r9.ok && r9.mesaj.Contains("imza"), r9.mesaj);
            }
        }
        catch (Exception ex)
        {
            // The full exception text is recorded as one failure, and the checks after the
            // throwing one do not run.
            h.Add("TEST ÇÖKTÜ: " + ex);
        }
        finally
        {
            // Settings are restored even after a crash, so the rest of the program sees its
            // original key, file, server and device code.
            CevrimiciLisans.AcikAnahtarPem = pemYedegi;
            CevrimiciLisans.Dosya = dosyaYedegi;
            CevrimiciLisans.Sunucu = sunucuYedegi;
            CevrimiciLisans.CihazKoduTest = cihazYedegi;
            try { Directory.Delete(klasor, true); } catch { }
            // Yenile reloads the state from the restored file so that no test permit lingers in
            // the shared state; its errors are ignored.
            try { CevrimiciLisans.Yenile(); } catch { }
        }
        return (n, h);
    }

    /// <summary>
    /// This writes the time as is with a literal Z and no conversion, so callers pass UTC values.
    /// Its output is also the search text for the Replace that extends the permit, so both must use
    /// this same format.
    /// </summary>
    internal static string Agf(DateTime x) => x.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}
