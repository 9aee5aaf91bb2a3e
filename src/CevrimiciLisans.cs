/*
 * Checks a till's license key against a remote server and answers whether sales and named modules
 * are allowed. Dogrula posts the key and device code, checks the signed answer through
 * Degerlendir, and stores it in a five-line file sealed with a device-keyed HMAC. Yenile rereads
 * that file, re-evaluates it against the current clock and caches the result, which Durum serves
 * for up to 60 seconds. Baslat runs a timer that calls Yenile every 30 minutes and asks the server
 * again once the last success is old enough. When no online record exists, SatisEngeli and the
 * info texts fall back to the older machine-bound license handled through Lisans.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace OblaLin;

/// <summary>
/// Çevrimiçi lisans sistemi.
///
/// Lisans anahtara bağlıdır. Kasa anahtarı sunucuya gönderip doğrulatır, gelen cevabı
/// gömülü genel anahtarla denetler ve cihazda HMAC ile korunan bir kayda yazar. Kayıt
/// belirli aralıklarla yeniden okunur; çevrimdışı süre, bilgisayar saatinin geri alınması
/// ve modül bitiş tarihleri bu kayda göre değerlendirilir.
/// </summary>
public static class CevrimiciLisans
{
    /// <summary>
    /// Lisans cevaplarının imzasını doğrulayan gömülü genel anahtar (P-256,
    /// SubjectPublicKeyInfo).
    /// </summary>
    public const string GomuluAcikAnahtar =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEg+liBK+oVonVx+jT8xvLstWJRr3G\n" +
        "njZYyW7UEcBvly93OgP+7WhfwDuUuccjPVQf+3OKK+VEpvJxfl4NqWkmGg==\n" +
        "-----END PUBLIC KEY-----\n";

    /// <summary>
    /// Public key passed to Degerlendir by Yenile and Dogrula; Etkin is false while it is blank.
    /// </summary>
    public static string AcikAnahtarPem = GomuluAcikAnahtar;
    /// <summary>Sunucu adresi; OBLALIN_LISANS_SUNUCU yalnız adresi değiştirir (örn. bu makinedeki stubs/LisansSunucusu).</summary>
    public static string Sunucu = Environment.GetEnvironmentVariable("OBLALIN_LISANS_SUNUCU") is { Length: > 0 } adres ? adres : "https://lisans.example/api.php";
    /// <summary>
    /// Record file under the common application data folder; KayitYaz writes a ".yeni" copy beside
    /// it and moves that over it.
    /// </summary>
    public static string Dosya = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaLin", "LISANS.CEV");
    public static string KasaNo = "";
    public static string CihazKoduTest;                                // yalnız test için; boşsa gerçek cihaz kodu
    /// <summary>
    /// Appended to the Ayrinti text when non-empty.
    /// </summary>
    public static string SonIslem = "";

    /// <summary>
    /// Also false while Tanitim.Acik is set, which disables the timer, Dogrula and the sales check.
    /// </summary>
    public static bool Etkin => !string.IsNullOrWhiteSpace(AcikAnahtarPem) && !Tanitim.Acik;
    /// <summary>
    /// Only a null CihazKoduTest falls back to the real device code; any other value, including an
    /// empty string, is used as is.
    /// </summary>
    public static string Cihaz => CihazKoduTest ?? Lisans.CihazKodu();

    /// <summary>
    /// Serializes record file reads and writes in Yenile and Dogrula.
    /// </summary>
    private static readonly object kilit = new();
    /// <summary>
    /// One shared client; its 20-second timeout surfaces as TaskCanceledException, which Dogrula
    /// turns into its own timeout message.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Last result of Yenile, served by Durum while durumZamani is under 60 seconds old.
    /// </summary>
    private static LisansDurumu durum;
    private static DateTime durumZamani = DateTime.MinValue;
    /// <summary>
    /// Set only after a server answer is saved; MinValue makes the first timer tick exceed any
    /// threshold.
    /// </summary>
    private static DateTime sonBasariliDogrulama = DateTime.MinValue;
    /// <summary>
    /// Non-null once Baslat has run, so a second call starts no second timer.
    /// </summary>
    private static System.Threading.Timer zamanlayici;
    /// <summary>
    /// Time of the last machine-bound license check; MinValue forces EskiLisansGecerli to check
    /// again.
    /// </summary>
    private static DateTime eskiBakis = DateTime.MinValue;
    private static bool eskiGecerli;

    /// <summary>Açıkken satış engeli denetimi yapılmaz.</summary>
    public static bool DenetimModu;

    /// <summary>Verinin imzası verilen genel anahtarla (ECDsa ya da RSA) doğrulanıyor mu.</summary>
    public static bool ImzaDogru(byte[] veri, byte[] imza, string pem)
    {
        // Missing key, data or signature, or an empty signature, counts as unverified without
        // trying either algorithm.
        if (string.IsNullOrWhiteSpace(pem) || veri == null || imza == null || imza.Length == 0) return false;
        try
        {
            // ECDSA is tried first with a DER-encoded signature; if importing or verifying throws,
            // for example because the PEM holds an RSA key, the error is logged quietly and RSA is
            // tried. A valid EC key with a wrong signature returns false here without reaching
            // RSA.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            return ecdsa.VerifyData(veri, imza, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) { Log.Sessiz(ex); }
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            // PKCS#1 v1.5 padding over SHA-256; any exception counts as unverified.
            return rsa.VerifyData(veri, imza, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>
    /// Text without an offset is taken as UTC and the result has UTC kind; an empty or malformed
    /// string throws, which Degerlendir reports as an unreadable record.
    /// </summary>
    private static DateTime UtcOku(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>Sunucunun gönderdiği JSON lisans izninden LisansIzni nesnesini çıkartır.</summary>
    public static LisansIzni Ayristir(byte[] veri)
    {
        // Invalid JSON throws here; Degerlendir catches it.
        using var belge = JsonDocument.Parse(veri);
        JsonElement kok = belge.RootElement;

        // Returns "" for a missing or non-string property, so absent text fields never become
        // null.
        string S(string ad)
        {
            return kok.TryGetProperty(ad, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
        }

        var izin = new LisansIzni
        {
            Musteri = S("musteri"),
            Anahtar = S("anahtar"),
            Cihaz = S("cihaz"),
            Tur = S("tur"),
            Satis = kok.TryGetProperty("satis", out JsonElement s) && s.ValueKind == JsonValueKind.True,
            Durum = S("durum"),
            Mesaj = S("mesaj")
        };
        // Non-string array items are skipped.
        if (kok.TryGetProperty("moduller", out JsonElement mk) && mk.ValueKind == JsonValueKind.Array)
            foreach (JsonElement m in mk.EnumerateArray())
                if (m.ValueKind == JsonValueKind.String) izin.Moduller.Add(m.GetString() ?? "");
        // Expects an object keyed by module name, each holding "bitis" as yyyy-MM-dd; entries
        // without a readable date are not added, so that module has no end date.
        if (kok.TryGetProperty("modulAyrinti", out JsonElement ak) && ak.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty mp in ak.EnumerateObject())
            {
                if (mp.Value.ValueKind != JsonValueKind.Object) continue;
                if (mp.Value.TryGetProperty("bitis", out JsonElement be) && be.ValueKind == JsonValueKind.String
                    && DateTime.TryParseExact(be.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                    izin.ModulBitis[mp.Name] = d;
            }
        // Bitis stays unset when the date is missing or malformed; Ayrinti then shows the license
        // as open-ended.
        if (DateTime.TryParseExact(S("bitis"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime bitis)) izin.Bitis = bitis;
        // GetInt32 throws for a non-integer number, which fails the whole parse.
        if (kok.TryGetProperty("kalanGun", out JsonElement kg) && kg.ValueKind == JsonValueKind.Number) izin.KalanGun = kg.GetInt32();
        // Both timestamps are required; a missing one throws and the record counts as unreadable.
        izin.SunucuZamani = UtcOku(S("sunucuZamani"));
        izin.IzinBitis = UtcOku(S("izinBitis"));
        return izin;
    }

    /// <summary>Verilen sunucu cevabını kasanın gömülü anahtarıyla denetler ve ne olduğunu özetler.</summary>
    public static LisansDurumu Degerlendir(string veriB64, string imzaB64, string pem, string cihaz, DateTime simdiUtc, DateTime sonKullanimUtc)
    {
        // Var marks that a record existed, so even a rejected record stops the fallback to the
        // machine-bound license in SatisEngeli.
        var d = new LisansDurumu { Var = true };
        byte[] veri, imza;
        try
        {
            veri = Convert.FromBase64String(veriB64 ?? "");
            imza = Convert.FromBase64String(imzaB64 ?? "");
        }
        catch
        {
            d.Durum = "GECERSIZ";
            d.Mesaj = "Lisans kaydı bozuk. Lisans anahtarını yeniden girin.";
            return d;
        }
        // The signature covers the raw decoded bytes and is checked before anything is parsed.
        if (!ImzaDogru(veri, imza, pem))
        {
            d.Durum = "GECERSIZ";
            d.Mesaj = "Lisans kaydının imzası doğrulanamadı. Lisans anahtarını yeniden girin.";
            return d;
        }
        LisansIzni izin;
        try { izin = Ayristir(veri); }
        catch
        {
            d.Durum = "GECERSIZ";
            d.Mesaj = "Lisans kaydı okunamadı. Lisans anahtarını yeniden girin.";
            return d;
        }

        d.Izin = izin;
        d.Musteri = izin.Musteri;
        d.Anahtar = izin.Anahtar;
        d.Bitis = izin.Bitis;
        d.KalanGun = izin.KalanGun;

        // Device codes are compared after Sade, so "ab-12 cd" matches "AB12CD"; the type must be
        // exactly "KASA".
        if (Sade(izin.Cihaz) != Sade(cihaz) || izin.Tur != "KASA")
        {
            d.Durum = "GECERSIZ";
            d.Mesaj = "Bu lisans kaydı başka bir cihaza ait. Lisans anahtarını bu kasada yeniden girin.";
            return d;
        }

        // From here the record stays Gecerli even when later checks stop sales; d.Satis is set
        // true only after all three checks pass.
        d.Gecerli = true;
        d.Durum = izin.Durum;
        // Remaining offline days as a fraction: IzinBitis 5 days 12 hours ahead gives 5.5, a past
        // IzinBitis gives 0.
        d.CevrimdisiKalanGun = Math.Max(0, (izin.IzinBitis - simdiUtc).TotalDays);

        // 1) Saat geri alındıysa (sunucu zamanından ya da son kullanımdan bir günden fazla geride).
        if (simdiUtc < izin.SunucuZamani.AddDays(-1)
            || (sonKullanimUtc != DateTime.MinValue && simdiUtc < sonKullanimUtc.AddDays(-1)))
        { d.Durum = "SAAT_GERI"; d.Mesaj = "Bilgisayarın tarihi geri alınmış görünüyor. Tarih ve saat ayarını düzeltin."; return d; }
        // 2) SATIŞ YASAĞI
        if (!izin.Satis)
        {
            // Durum keeps the server's value here; the server message is preferred when present.
            d.Mesaj = izin.Mesaj.Length > 0 ? izin.Mesaj : "Lisansınız durduruldu. Lütfen OblaLin ile iletişime geçin.";
            return d;
        }
        // 3) Çevrimdışı çalışma süresi dolmuş
        if (simdiUtc > izin.IzinBitis)
        {
            // Max keeps the day count at least 1: server time 1 March and now 8 March reports 7
            // days.
            d.Durum = "DOGRULAMA_GEREKLI";
            d.Mesaj = "Lisans " + Math.Max(1, (int)(simdiUtc - izin.SunucuZamani).TotalDays) + " gündür doğrulanamadı. Kasayı internete bağlayın; bağlantı gelince kendiliğinden açılır.";
            return d;
        }

        d.Satis = true;
        d.Mesaj = izin.Mesaj;
        // Modüller bitiş tarihlerine göre (Türkiye saatiyle bugün) kapanır; süresiz modüller kalır.
        DateTime bugun = simdiUtc.AddHours(3).Date;
        foreach (string m in izin.Moduller)
        {
            if (izin.ModulBitis.TryGetValue(m, out DateTime? bitis) && bitis.HasValue && bugun > bitis.Value) continue;
            d.Moduller.Add(m);
        }
        // Warns only when the server sent no message, under 2 offline days remain and the last
        // server time is over 24 hours old.
        if (d.Mesaj.Length == 0 && d.CevrimdisiKalanGun < 2 && (simdiUtc - izin.SunucuZamani).TotalHours > 24)
            d.Mesaj = "Lisans " + (int)(simdiUtc - izin.SunucuZamani).TotalDays
                      + " gündür doğrulanamadı. Kasayı internete bağlayın; aksi halde satış duracaktır.";
        return d;
    }

    /// <summary>
    /// Keeps letters and digits and upper-cases them; null becomes "".
    /// </summary>
    private static string Sade(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// In-memory form of the five-line file: key, base64 data, base64 signature, last-use ticks,
    /// HMAC hex.
    /// </summary>
    private sealed class Kayit
    {
        public string Anahtar = "";
        public string Veri = "";
        public string Imza = "";
        public DateTime SonKullanim = DateTime.MinValue;
    }

    /// <summary>Cihaza bağlı HMAC: defterdeki kayıt ve en son zaman elle değiştirilemez.</summary>
    private static string Ozet(Kayit k, string cihaz)
    {
        // The HMAC key is derived from the device code, so a file copied to another device fails
        // the check in KayitOku.
        byte[] anahtar = SHA256.HashData(Encoding.UTF8.GetBytes("PMCEV|" + Sade(cihaz)));
        // Fields are joined with newlines, and last use is included, so moving it back in the file
        // breaks the HMAC.
        byte[] is_ = Encoding.UTF8.GetBytes(k.Anahtar + "\n" + k.Veri + "\n" + k.Imza
            + "\n" + k.SonKullanim.Ticks.ToString());
        using var h = new HMACSHA256(anahtar);
        return Convert.ToHexString(h.ComputeHash(is_));
    }

    private static Kayit KayitOku(string cihaz)
    {
        try
        {
            // A missing, short, unparsable or mismatching file gives null, which Yenile treats as
            // no record.
            if (!File.Exists(Dosya)) return null;
            string[] s = File.ReadAllLines(Dosya);
            if (s.Length < 5) return null;
            var k = new Kayit
            {
                Anahtar = s[0], Veri = s[1], Imza = s[2],
                SonKullanim = new DateTime(long.Parse(s[3], CultureInfo.InvariantCulture), DateTimeKind.Utc)
            };
            // Constant-time comparison of the hex digests; Trim tolerates trailing whitespace on
            // the fifth line.
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Ozet(k, cihaz)),
                                                          Encoding.ASCII.GetBytes(s[4].Trim())) ? k : null;
        }
        catch { return null; }
    }

    private static void KayitYaz(Kayit k, string cihaz)
    {
        try
        {
            // Writing a temporary file and moving it over the old one means an interrupted write
            // leaves the previous record intact.
            Directory.CreateDirectory(Path.GetDirectoryName(Dosya));
            string gecici = Dosya + ".yeni";
            File.WriteAllLines(gecici, new[] { k.Anahtar, k.Veri, k.Imza,
                                               k.SonKullanim.Ticks.ToString(CultureInfo.InvariantCulture), Ozet(k, cihaz) });
            // Failures are only logged; callers see the old record on the next read.
            File.Move(gecici, Dosya, true);
        }
        catch (Exception ex) { Log.Write("LİSANS kaydı yazılamadı: " + ex.Message); }
    }

    /// <summary>Kayıtlı lisansı bu cihazın bilgileriyle yeniden denetler. Süre burada uzamaz;
    /// yalnız geçerli kayıtta son kullanım zamanı ileri alınır.</summary>
    public static LisansDurumu Yenile(DateTime? simdiUtc = null)
    {
        lock (kilit)
        {
            // The optional time lets the record be evaluated at any given moment.
            DateTime simdi = simdiUtc ?? DateTime.UtcNow;
            string cihaz = Cihaz;
            Kayit k = KayitOku(cihaz);
            LisansDurumu d;
            if (k == null || k.Veri.Length == 0)
            {
                d = new LisansDurumu();
            }
            else
            {
                d = Degerlendir(k.Veri, k.Imza, AcikAnahtarPem, cihaz, simdi, k.SonKullanim);
                // Last use only moves forward for a valid record outside SAAT_GERI and at most
                // every 10 minutes: last use 12:00 and now 12:05 writes nothing, 12:11 writes.
                if (d.Gecerli && d.Durum != "SAAT_GERI" && simdi > k.SonKullanim.AddMinutes(10))
                {
                    k.SonKullanim = simdi;
                    KayitYaz(k, cihaz);
                }
            }
            durum = d;
            // Cache age is measured on the real clock even when simdiUtc was passed in.
            durumZamani = DateTime.UtcNow;
            return d;
        }
    }

    /// <summary>Lisans durumunu önbellekten verir; önbellek 60 saniyeden eskiyse kayıt yeniden okunur.</summary>
    public static LisansDurumu Durum
    {
        get
        {
            LisansDurumu d = durum;
            // Read without the lock; a stale or missing cache calls Yenile, which takes it.
            if (d != null && (DateTime.UtcNow - durumZamani).TotalSeconds < 60) return d;
            return Yenile();
        }
    }

    public static bool ModulAcik(string modul)
    {
        LisansDurumu d = Durum;
        // Requires a record, open sales and the module in the list already filtered by end dates.
        return d.Var && d.Satis && d.Moduller.Contains(modul);
    }

    /// <summary>Anahtarı büyük harfe çevirir; 20 harf/rakam varsa XXXXX-XXXXX-XXXXX-XXXXX biçimine getirir.</summary>
    public static string AnahtarDuzelt(string s)
    {
        // Only ASCII letters and digits survive: " abcde fghij-klmno pqrst " becomes
        // "ABCDE-FGHIJ-KLMNO-PQRST"; any other length returns the trimmed upper-case input, which
        // then fails the pattern in Dogrula.
        string t = new string((s ?? "").ToUpperInvariant()
            .Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')).ToArray());
        if (t.Length != 20) return (s ?? "").Trim().ToUpperInvariant();
        return string.Join("-", Enumerable.Range(0, 4).Select(i => t.Substring(i * 5, 5)));
    }

    /// <summary>Anahtarı sunucuya doğrulatıp kaydeder. (ok, mesaj, agHatasi) — agHatasi sunucuya
    /// ulaşılamadığını ya da cevabın anlaşılamadığını bildirir.</summary>
    public static (bool ok, string mesaj, bool agHatasi) Dogrula(string anahtar)
    {
        if (!Etkin)
            return (false, "Çevrimiçi lisans bu sürümde açık değil.", false);
        anahtar = AnahtarDuzelt(anahtar);
        if (!Regex.IsMatch(anahtar, "^[A-Z0-9]{5}(-[A-Z0-9]{5}){3}$"))
            return (false, "Lisans anahtarı 20 karakterdir: XXXXX-XXXXX-XXXXX-XXXXX", false);

        string cihaz = Cihaz;
        string ham;
        try
        {
            // Sözleşme kabul defterindeki son satır sunucuya gönderilir; yoksa boş geçilir.
            string kabul = "";
            try
            {
                // Up to 120 characters of the last line are sent.
                string def = Path.Combine(Klasorler.Data, "SOZLESME_KABUL.txt");
                if (File.Exists(def))
                    kabul = (File.ReadLines(def).LastOrDefault() ?? "").Trim();
            }
            catch (Exception ex) { Log.Sessiz(ex); }
            var govde = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["anahtar"] = anahtar, ["cihaz"] = cihaz, ["tur"] = "KASA",
                ["ad"] = Environment.MachineName, ["kasaNo"] = KasaNo ?? "",
                ["surum"] = "2.1", ["sozlesme"] = kabul.Length > 120 ? kabul[..120] : kabul
            });
            using var icerik = new StringContent(govde, Encoding.UTF8, "application/json");
            using HttpResponseMessage yanit = http.PostAsync(Sunucu + "?i=dogrula", icerik).GetAwaiter().GetResult();
            // The status code is not checked; an error body with "ok" not true is handled below
            // like any refusal.
            ham = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Write("LİSANS sunucusuna ulaşılamadı: " + (ex.InnerException?.Message ?? ex.Message));
            // SSL failures are searched through the whole inner exception chain and take
            // precedence over the timeout message.
            bool ssl = false, zaman = ex is TaskCanceledException;
            for (Exception bak = ex; bak != null; bak = bak.InnerException)
                if (bak is AuthenticationException) ssl = true;
            if (ssl)
                return (false, "Lisans sunucusunun güvenlik sertifikası (SSL) geçerli değil; güvenli bağlantı kurulamadı. Sorun bu bilgisayarda değil, sunucudadır: OblaLin'a haber verin.", true);
            if (zaman)
                return (false, "Lisans sunucusu 20 saniyede cevap vermedi. İnternet bağlantısını kontrol edip yeniden deneyin.", true);
            return (false, "Lisans sunucusuna ulaşılamadı. İnternet bağlantısını kontrol edin.", true);
        }

        try
        {
            using var belge = JsonDocument.Parse(ham);
            JsonElement kok = belge.RootElement;
            // Anything but a JSON true "ok" is a refusal; a non-string "mesaj" throws and ends in
            // the parse-error branch.
            if (!(kok.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind == JsonValueKind.True))
                return (false, kok.TryGetProperty("mesaj", out JsonElement m) ? m.GetString() ?? "Lisans doğrulanamadı." : "Lisans doğrulanamadı.", false);

            // GetProperty throws if "veri" or "imza" is missing, which is reported as an
            // unreadable answer.
            string veriB64 = kok.GetProperty("veri").GetString() ?? "";
            string imzaB64 = kok.GetProperty("imza").GetString() ?? "";
            // Last use is MinValue, so only the server-time clock test applies.
            LisansDurumu d = Degerlendir(veriB64, imzaB64, AcikAnahtarPem, cihaz, DateTime.UtcNow, DateTime.MinValue);
            // SAAT_GERI and stopped-sales answers are still saved; Yenile then reports their
            // state.
            if (!d.Gecerli && d.Durum != "SAAT_GERI")
                return (false, "Sunucudan gelen cevabın imzası doğrulanamadı. Lisans kaydedilmedi.", false);
            if (d.Izin != null && d.Izin.Anahtar != anahtar)
                return (false, "Sunucudan gelen cevap başka bir lisansa ait. Lisans kaydedilmedi.", false);

            lock (kilit)
            {
                Kayit eski = KayitOku(cihaz);
                // A future last use from an older record is kept, so saving a new answer never
                // moves the rollback reference backwards.
                KayitYaz(new Kayit { Anahtar = anahtar, Veri = veriB64, Imza = imzaB64,
                    SonKullanim = eski != null && eski.SonKullanim > DateTime.UtcNow ? eski.SonKullanim : DateTime.UtcNow }, cihaz);
                sonBasariliDogrulama = DateTime.UtcNow;
            }
            // Rereads the file just written; if writing failed, the result reflects the older
            // record. Success is returned even when sales are closed, with that message.
            d = Yenile();
            return (true, d.Satis ? (d.Mesaj.Length > 0 ? d.Mesaj : "Lisans doğrulandı: " + d.Musteri) : d.Mesaj, false);
        }
        catch (Exception ex)
        {
            Log.Write("LİSANS cevabı okunamadı: " + ex.Message);
            // A malformed answer is flagged like a network error so callers may retry.
            return (false, "Lisans sunucusunun cevabı anlaşılamadı. Daha sonra tekrar deneyin.", true);
        }
    }

    /// <summary>Kasa çalışırken lisansı yaşatır: her 30 dakikada bir kayıt yeniden okunur; son başarılı
    /// doğrulamadan bu yana 6 saat (satış kapalıysa ya da çevrimdışı süre 3 günden azsa 0,4 saat)
    /// geçtiyse anahtar sunucuya yeniden doğrulatılır.</summary>
    public static void Baslat(string kasaNo)
    {
        // KasaNo is updated even when the timer is already running.
        KasaNo = kasaNo ?? "";
        if (!Etkin || zamanlayici != null) return;
        // First tick after 5 seconds, then every 30 minutes on a pool thread; Dogrula blocks that
        // thread while waiting for the server.
        zamanlayici = new System.Threading.Timer(_ =>
        {
            try
            {
                LisansDurumu d = Yenile();
                // Without a stored key there is nothing to send to the server.
                if (!d.Var || d.Anahtar.Length == 0) return;
                // Example: 2.5 offline days left makes it urgent with a 0.4-hour (24-minute)
                // limit, so each 30-minute tick contacts the server; failures leave
                // sonBasariliDogrulama unchanged and retry next tick.
                bool acil = !d.Satis || d.CevrimdisiKalanGun < 3;
                if ((DateTime.UtcNow - sonBasariliDogrulama).TotalHours >= (acil ? 0.4 : 6))
                    Dogrula(d.Anahtar);
            }
            catch (Exception ex) { Log.Write("LİSANS arka plan: " + ex.Message); }
        }, null, 5000, 1800000);
    }

    /// <summary>Kasa no (arka plan sorgularında kullanılır).</summary>
    public static string KasaNoOku => KasaNo ?? "";

    /// <summary>Eski (bilgisayara bağlı) LISANS.CEV dosyasını yeniden okutur (Lisans Bilgileri
    /// penceresi açılırken).</summary>
    public static void EskiLisansYenile() => eskiBakis = DateTime.MinValue;

    /// <summary>Eski (bilgisayara bağlı) lisans metnini okur, bu cihazın koduna ait olduğunu denetler ve
    /// kaydeder. Dönüş: (hata, lisans) — hata doluysa lisans kaydedilmemiştir.</summary>
    public static (string hata, LisansBilgi lisans) EskiAnahtarKaydet(string metin)
    {
        // On a null result, neden carries the reason returned to the caller.
        LisansBilgi l = Lisans.AnahtarOku(metin, out string neden);
        if (l == null) return (neden, null);
        string cihaz = Lisans.CihazKodu();
        // Device codes are compared ignoring hyphens and letter case.
        if (!string.Equals((l.CihazKodu ?? "").Replace("-", ""), cihaz.Replace("-", ""), StringComparison.OrdinalIgnoreCase))
            return ("Bu lisans başka bir cihaz için üretilmiş (lisanstaki cihaz kodu: " + l.CihazKodu
                + "). Bu bilgisayarın cihaz kodu: " + cihaz
                + ". Lisans üreticide «Cihaz Kodu» alanına bu kodu yazıp yeniden üretin.", null);
        l.CihazKodu = cihaz;
        // The machine-bound license works in local time, unlike the online record.
        l.SonKullanim = DateTime.Now;
        string hata = Lisans.Dogrula(l, cihaz, DateTime.Now);
        if (hata != "") return (hata, null);
        string mp = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaLin");
        // A failed copy in the common data folder is only logged; only a failed write in the
        // program folder is reported.
        try { System.IO.Directory.CreateDirectory(mp); Lisans.Kaydet(mp, l); } catch (Exception ex) { Log.Sessiz(ex); }
        try { Lisans.Kaydet(AppContext.BaseDirectory, l); }
        catch (Exception ex) { return ("Lisans dosyası yazılamadı: " + ex.Message, null); }
        // Clears the cache so the next EskiLisansGecerli reads the new file.
        EskiLisansYenile();
        return ("", l);
    }

    /// <summary>Eski (bilgisayara bağlı) lisans geçerli mi; sonuç 10 dakika önbellekte tutulur.</summary>
    public static bool EskiLisansGecerli()
    {
        if ((DateTime.UtcNow - eskiBakis).TotalMinutes < 10) return eskiGecerli;
        bool ok = false;
        try
        {
            string cihaz = Lisans.CihazKodu();
            // The common data folder is checked before the program folder; the first valid license
            // ends the search.
            foreach (string yol in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaLin"), AppContext.BaseDirectory })
            {
                LisansBilgi l = Lisans.Oku(yol, cihaz);
                if (l != null && Lisans.Dogrula(l, cihaz, DateTime.Now) == "") { ok = true; break; }
            }
        }
        catch (Exception ex) { Log.Sessiz(ex); }
        // The result, including false after an exception, is cached for 10 minutes.
        eskiGecerli = ok; eskiBakis = DateTime.UtcNow;
        return ok;
    }

    /// <summary>Satış engeli var mı? (boş = satışa izin var).</summary>
    public static string SatisEngeli()
    {
        // An empty string allows the sale; a disabled system or DenetimModu always allows it.
        if (!Etkin || DenetimModu) return "";
        LisansDurumu d = Durum;
        // Any online record, even an invalid one, decides alone; the machine-bound license is
        // consulted only when there is none.
        if (d.Var) return d.Satis ? "" : (d.Mesaj.Length > 0 ? d.Mesaj : "Lisans geçerli değil. Lütfen OblaLin ile iletişime geçin.");
        // Çevrimiçi lisans yoksa eski (bilgisayara bağlı) lisansa bakılır.
        if (EskiLisansGecerli()) return "";
        return "Bu kasada lisans yok. Ayarlar › Servis › Lisans Bilgileri bölümünden lisans anahtarını girin.";
    }

    /// <summary>Giriş ekranındaki bilgi: lisans yoksa satış engelini, varsa lisans mesajını verir.</summary>
    public static string GirisMesaji()
    {
        if (!Etkin) return "";
        LisansDurumu d = Durum;
        // With no record this may still be "" when the machine-bound license is valid.
        if (!d.Var) return SatisEngeli();
        return d.Mesaj;
    }

    /// <summary>E-belge iznini çevrimiçi lisanstan verir; modül açık değilse eski lisans denetlenir.</summary>
    public static string EbelgeIzin(string eskiAnahtar)
    {
        // Falls back to Lisans.EbelgeDogrula with the local date when the EBELGE module is not
        // open.
        if (Etkin && ModulAcik("EBELGE")) return "";
        return Lisans.EbelgeDogrula(eskiAnahtar, Lisans.CihazKodu(), DateTime.Today);
    }

    /// <summary>Lisans Bilgileri penceresindeki ayrıntı metni.</summary>
    public static string Ayrinti()
    {
        LisansDurumu d = Durum;
        var s = new StringBuilder();
        if (!d.Var)
            s.Append(EskiLisansGecerli() ? "Bu kasa eski (bilgisayara bağlı) lisansla çalışıyor. Lisans anahtarı girildiğinde çevrimiçi lisansa geçer."
                                        : "Bu kasada lisans yok. Yeni satış başlatılamaz; lisans anahtarını girin.");
        else if (!d.Gecerli) s.Append("Lisans anahtarı: " + d.Anahtar + "\nDurum: GEÇERSİZ · " + d.Mesaj);
        else
        {
            s.Append("Firma: " + d.Musteri);
            s.Append("\nLisans anahtarı: " + d.Anahtar);
            // "NORMAL" or an empty server status is not shown.
            s.Append("\nDurum: " + (d.Satis ? "satış açık" : "SATIŞ KAPALI")
                + (d.Durum is "NORMAL" or "" ? "" : " · " + d.Durum)
                + (d.Mesaj.Length > 0 ? " · " + d.Mesaj : ""));
            // A negative KalanGun reads as already expired: -3 gives "3 gün önce doldu".
            s.Append("\nLisans bitişi: " + (d.Bitis.HasValue ? d.Bitis.Value.ToString("dd.MM.yyyy")
                + (d.KalanGun.HasValue ? d.KalanGun.Value >= 0 ? " (" + d.KalanGun.Value + " gün kaldı)" : " (" + -d.KalanGun.Value + " gün önce doldu)" : "") : "süresiz"));
            // Whole days only: 4.8 remaining days shows as 4.
            s.Append("\nİnternetsiz çalışma: " + (d.CevrimdisiKalanGun > 0 ? Math.Floor(d.CevrimdisiKalanGun) + " gün daha (internet varken kendiliğinden yenilenir)" : "süre doldu; internete bağlanıp «Lisansı Şimdi Doğrula»ya basın"));
            if (d.Moduller.Count > 0)
                s.Append("\nModüller: " + string.Join(", ", d.Moduller.OrderBy(x => x).Select(m =>
                    m + (d.Izin != null && d.Izin.ModulBitis.TryGetValue(m, out DateTime? b2) && b2.HasValue ? " (" + b2.Value.ToString("dd.MM.yyyy") + ")" : ""))));
        }
        if (SonIslem.Length > 0) s.Append("\n\nSon işlem: " + SonIslem);
        return s.ToString();
    }

    /// <summary>Lisans durumunu tek satırda özetler.</summary>
    public static string Ozet()
    {
        // Calls Yenile directly, bypassing the 60-second cache that Ayrinti uses.
        LisansDurumu d = Yenile();                              // kesin gerçek durum
        if (!d.Var)
            return EskiLisansGecerli() ? "Bu kasa eski (bilgisayara bağlı) lisansla çalışıyor. Lisans anahtarı girildiğinde çevrimiçi lisansa geçer." : "Bu kasada lisans yok.";
        if (!d.Gecerli) return d.Mesaj;
        string s = d.Musteri + " · " + d.Anahtar + " · " + (d.Satis ? "satış açık" : "SATIŞ KAPALI");
        s += d.Bitis.HasValue ? " · bitiş " + d.Bitis.Value.ToString("dd.MM.yyyy") : " · süresiz";
        // Remaining offline days are shown only while sales are open.
        if (d.Satis) s += " · internetsiz " + Math.Floor(d.CevrimdisiKalanGun) + " gün daha çalışır";
        if (d.Moduller.Count > 0) s += " · modüller: " + string.Join(", ", d.Moduller);
        if (d.Mesaj.Length > 0) s += " · " + d.Mesaj;
        return s;
    }
}
