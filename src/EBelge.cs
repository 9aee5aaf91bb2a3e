/*
 * Queues sales invoices as e-Fatura or e-Arşiv documents, sends them to an integrator REST
 * service, tracks their tax-authority status and offers helpers for numbering, validation and
 * taxpayer lookup. Kuyruga builds the request body with Model and Satirlar, checks it with Denetle
 * and writes it with Yaz as a JSON file into a status folder (XML, GIDEN_BELGE or HATALI_BELGE)
 * under Kok. BekleyenleriGonder and Gonder later post that body and move the file according to the
 * result. Authenticated calls go through HizliIstemci, which takes a bearer token from Token;
 * Token caches it in shared static fields under a lock, and the client retries once with a fresh
 * token when it is rejected. Taxpayer lookups share a 12-hour in-memory cache, and credit state
 * lives in static fields that sends and KontorYenile update.
 */
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Globalization;

namespace OblaLin;

/// <summary>
/// e-Fatura / e-Arşiv — ENTEGRATÖR ÜZERİNDEN.
/// OblaLin doğrudan GİB'e bağlanmaz. Fatura verisi yerel kuyruğa alınır (kasa kapanmaz) ve
/// Hızlı Bilişim REST servisine gönderilir; Hızlı GİB'e OblaLin adına iletir.
/// </summary>
public static partial class EBelge
{
    /// <summary>
    /// Integrator name compared with the "integrator" value; Aktif, BaglantiEksikleri and
    /// KontorMetni all require this exact string.
    /// </summary>
    public const string Hizli = "Hızlı Bilişim";

    /// <summary>
    /// Folder names double as status values: Liste copies the folder name into Kayit.Durum, and Kok
    /// treats a configured folder with this name as a child of the root.
    /// </summary>
    public const string Bekleyen = "XML";
    public const string Gonderilen = "GIDEN_BELGE";
    public const string Hatali = "HATALI_BELGE";

    /// <summary>
    /// Process-wide switch; when set, Aktif is false and Api, Sifrele, HesapGetir and the HTTP
    /// layer refuse to do network work.
    /// </summary>
    public static bool AgYasak;

    /// <summary>
    /// True only when the code is not blocked, the integrator matches, the trimmed username is
    /// non-empty and the password is non-empty. Unlike BaglantiEksikleri, this does not check the
    /// ApiKey or the encryption flag.
    /// </summary>
    public static bool Aktif(Ayarlar a)
        => !AgYasak && !Tanitim.Acik && a.XV("integrator") == Hizli && a.XV("entKullanici").Trim().Length > 0 && a.XV("entParola").Length > 0;

    /// <summary>
    /// Builds the list of reasons why login cannot go ahead; Token throws with these reasons
    /// joined, and KontorMetni shows the first one.
    /// </summary>
    public static List<string> BaglantiEksikleri(Ayarlar a)
    {
        var l = new List<string>();
        // A different integrator returns at once with that single reason, because every later
        // check applies only to this integrator.
        if (a.XV("integrator") != Hizli) { l.Add("Entegratör «Hızlı Bilişim» seçilmemiş"); return l; }
        if (ApiKey(a).Length == 0) l.Add("ApiKey girilmemiş (Hızlı Bilişim'in OblaLin'a verdiği anahtar)");
        // The encryption flag is checked only when both credentials exist; entSifreli must be
        // exactly "1", and the message wording depends on whether keys are embedded.
        if (a.XV("entKullanici").Trim().Length == 0 || a.XV("entParola").Length == 0)
            l.Add("Kullanıcı adı / parola girilmemiş");
        else if (a.XV("entSifreli") != "1")
            l.Add(AnahtarGomulu
                ? "Kullanıcı adı ve parola henüz doğrulanmadı: Ayarlar › e-Belge'de yeniden yazıp Kaydet'e basın (internet gerekir)"
                : "Kullanıcı adı ve parola şifrelenmemiş («SecretKey ile Şifrele» düğmesi)");
        return l;
    }

    /// <summary>
    /// The embedded key takes precedence over the trimmed entApiKey value whenever
    /// GomuluAnahtar.Var is true.
    /// </summary>
    public static string ApiKey(Ayarlar a) => GomuluAnahtar.Var ? GomuluAnahtar.ApiKey : a.XV("entApiKey").Trim();

    public static bool AnahtarGomulu => GomuluAnahtar.Var;

    public static (bool ok, string kul, string sif, string mesaj) SifreleGomulu(Ayarlar a, string kul, string sif)
    {
        // Without embedded keys this fails with a fixed message and makes no network call.
        if (!GomuluAnahtar.Var) return (false, "", "", "Bu sürümde anahtarlar gömülü değil.");
        return Sifrele(a, GomuluAnahtar.SecretKey, kul, sif);
    }

    /// <summary>1. adım (Hızlı): kullanıcı adı + parola, SecretKey ile şifrelenir. Şifreli değer döner.</summary>
    public static (bool ok, string kul, string sif, string mesaj) Sifrele(Ayarlar a, string secretKey, string kul, string sif)
    {
        // Blocked modes return a failure tuple instead of throwing, so callers can show the
        // message directly.
        if (AgYasak || Tanitim.Acik) return (false, "", "", "Tanıtım / test modunda e-Belge kapalı");
        try
        {
            // Sends the trimmed secret key, the trimmed username and the untrimmed password to
            // UtilEncrypt with a 20-second limit and no token; Ham keeps the response body out of
            // the trace.
            string yaniti = HizliIstemci.Ham(Adres(a), "UtilEncrypt", new JsonObject
            {
                ["secretKey"] = secretKey.Trim(), ["username"] = kul.Trim(), ["password"] = sif
            }.ToJsonString(), 20);
            JsonNode yanit;
            // A body that is not JSON becomes a failure carrying the first 200 characters of the
            // raw text.
            try { yanit = JsonNode.Parse(yaniti); } catch { return (false, "", "", "Beklenmeyen yanıt: " + Kes(yaniti, 200)); }
            // Degerler searches the whole tree case-insensitively, so the encrypted fields are
            // found at any nesting depth; the first non-empty match is taken.
            string eKul = Degerler(yanit, "username").FirstOrDefault(x => x.Length > 0);
            string eSif = Degerler(yanit, "password").FirstOrDefault(x => x.Length > 0);
            // If either value is missing, the first non-empty Message from the response is
            // returned, or a fixed hint about the secret key when there is none.
            if (string.IsNullOrEmpty(eKul) || string.IsNullOrEmpty(eSif))
                return (false, "", "", Degerler(yanit, "Message").FirstOrDefault(x => x.Length > 0) ?? "Hızlı şifrelenmiş kullanıcı adı / parola döndürmedi (SecretKey'i kontrol edin).");
            return (true, eKul, eSif, "Kullanıcı adı ve parola şifrelendi.");
        }
        catch (Exception ex) { return (false, "", "", Kisa(ex)); }
    }

    static string token = "";                       // Login oturum anahtarı; her isteğe "Authorization: Bearer …"
    static string tokenAnahtar = "";                // Adres+ApiKey+kullanıcı+parola değiştiyse yeniden alınır
    /// <summary>
    /// Time the cached token was obtained; Token reuses the token only while it is less than 12
    /// hours old.
    /// </summary>
    static DateTime tokenTs;
    /// <summary>
    /// Serialises Token, so concurrent requests cannot log in twice or read a half-updated cache.
    /// </summary>
    static readonly object tokenKilit = new();

    /// <summary>Oturum anahtarını döndürür; 12 saat boyunca ya da bağlantı bilgileri değişene kadar saklanır.</summary>
    static string Token(Ayarlar a, int sn, bool yenile = false)
    {
        // Cache key joins the address, API key, trimmed username and password with "|". Changing
        // any of them makes the cached token stale; for example, switching entOrtam changes Adres
        // and forces a new Login.
        string anahtar = Adres(a) + "|" + ApiKey(a) + "|" + a.XV("entKullanici").Trim() + "|" + a.XV("entParola");
        lock (tokenKilit)
        {
            // Reuse needs a non-empty token, a matching key and an age under 12 hours. yenile=true
            // skips all three checks, which HizliIstemci uses after a rejection.
            if (!yenile && token.Length > 0 && tokenAnahtar == anahtar && DateTime.Now - tokenTs < TimeSpan.FromHours(12))
                return token;
            // Missing settings are raised as one exception before any network call, so callers
            // report them the same way as login failures.
            var eksik = BaglantiEksikleri(a);
            if (eksik.Count > 0)
                throw new InvalidOperationException(string.Join(" · ", eksik));
            // Login is sent without a token; its response body is parsed twice, once for the token
            // and once below for account details.
            string yaniti = HizliIstemci.Ham(Adres(a), "Login", new JsonObject
            {
                ["apiKey"] = ApiKey(a),
                ["username"] = a.XV("entKullanici").Trim(),
                ["password"] = a.XV("entParola")
            }.ToJsonString(), sn);
            // TokenCoz accepts both a bare token and a JSON envelope that contains one.
            string t = TokenCoz(yaniti);
            if (t.Length == 0)
            {
                string mesaj = "";
                // Reading Message is best effort; a parse error is passed to Log.Sessiz and the
                // generic hint is used instead.
                try { mesaj = Degerler(JsonNode.Parse(yaniti), "Message").FirstOrDefault(x => x.Length > 0) ?? ""; } catch (Exception ex) { Log.Sessiz(ex, "Token"); }
                throw new InvalidOperationException("Hızlı girişi başarısız: " + (mesaj.Length > 0 ? mesaj : "yanıtta oturum anahtarı yok (ApiKey / kullanıcı bilgilerini kontrol edin)"));
            }
            // The cache fields change only after a token was found, so a failed login leaves the
            // previous token and key as they were.
            token = t; tokenAnahtar = anahtar; tokenTs = DateTime.Now;
            // Giriş yanıtı firma bilgilerini de taşır; Hesap'a alınır.
            try
            {
                // Each listed field takes its first non-empty value anywhere in the response that
                // is not the literal text "null", trimmed. Absent fields become empty strings, so
                // every listed key is present.
                var n = JsonNode.Parse(yaniti);
                var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var ad in new[] { "VknTckn", "MusteriAdi", "eFaturaGb", "eIrsaliyeGb", "Telefon", "Email", "WebSitesi",
                                           "VergiDairesi", "Il", "Ilce", "Adres" })
                    h[ad] = (Degerler(n, ad).FirstOrDefault(x => x.Length > 0 && x != "null") ?? "").Trim();
                // A new dictionary replaces the old one instead of being filled in place, so
                // HesapVal readers see either the old set or the new set.
                Hesap = h;
            }
            catch { Hesap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
            return token;
        }
    }

    /// <summary>Login ile öğrenilen firma bilgileri.</summary>
    public static Dictionary<string, string> Hesap { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Login ile öğrenilen firma bilgisi (yoksa boş).</summary>
    public static string HesapVal(string ad) => Hesap.TryGetValue(ad, out var v) ? v ?? "" : "";

    /// <summary>Yeniden giriş yaparak hesap/firma bilgilerini tazeler.</summary>
    public static (bool ok, string mesaj) HesapGetir(Ayarlar a)
    {
        if (AgYasak || Tanitim.Acik) return (false, "Tanıtım / test modunda e-Belge gönderimi kapalı");
        // Forces a fresh Login so Hesap is refreshed even while a cached token is still valid.
        try { Token(a, 20, yenile: true); }
        catch (Exception ex) { return (false, Kisa(ex)); }
        // Login can succeed without account data; if both the VknTckn and MusteriAdi values are
        // empty, the call is reported as a failure.
        if (HesapVal("VknTckn").Length == 0 && HesapVal("MusteriAdi").Length == 0)
            return (false, "Hızlı girişi kabul etti ama firma bilgisi döndürmedi.");
        return (true, "");
    }

    /// <summary>Login yanıtından asıl oturum anahtarını çıkarır.
    /// Yanıtın kendisi JWT ise o döner; değilse JSON ağacında JWT biçimli ya da adı «token» içeren bir metin aranır
    /// («Bearer » öneki atılır).</summary>
    public static string TokenCoz(string yanit)
    {
        // A string counts as a token when it is longer than 40 characters, has exactly two dots
        // and contains only letters, digits and the characters + / = - _ . ; for example,
        // "aaa.bbb.ccc" fails on length alone.
        bool Jwt(string s) => s != null && s.Length > 40 && s.Count(d => d == '.') == 2
            && s.All(e => char.IsLetterOrDigit(e) || e is '+' or '/' or '=' or '-' or '_' or '.');
        // Whitespace and surrounding quotes are stripped first, so a response that is just a
        // quoted token string is recognised without JSON parsing.
        string ham = (yanit ?? "").Trim().Trim('"');
        if (Jwt(ham)) return ham;
        JsonNode n;
        // Parsing uses the untrimmed input; a body that is neither a bare token nor valid JSON
        // gives an empty string.
        try { n = JsonNode.Parse(yanit); } catch { return ""; }
        string bulunan = "";
        // Depth-first search. A string value qualifies if it looks like a token, or if its key
        // contains "token" and the value is longer than 20 characters.
        void Ara(JsonNode x)
        {
            // Once something is found, later branches return at once, so the first match in
            // document order is kept.
            if (bulunan.Length > 0) return;
            if (x is JsonObject o)
                foreach (var alan in o)
                {
                    if (alan.Value is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                    {
                        string s = v.GetValue<string>();
                        // A leading "Bearer " prefix (7 characters) is cut off, because Istek adds
                        // its own prefix when it builds the header.
                        if (Jwt(s) || (alan.Key.Contains("token", StringComparison.OrdinalIgnoreCase) && s.Length > 20))
                        { bulunan = s.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? s[7..] : s; return; }
                    }
                    else if (alan.Value != null) Ara(alan.Value);
                }
            else if (x is JsonArray a)
                foreach (var e in a) if (e != null) Ara(e);
        }
        Ara(n);
        return bulunan;
    }


    /// <summary>
    /// e-Belge kök klasörü. Ayarlanan klasör «XML» ile bitiyorsa bir üst klasör kök sayılır;
    /// durum klasörleri ile PDF klasörü kökte oluşur.
    /// </summary>
    public static string Kok(Ayarlar a)
    {
        // Trailing slashes and backslashes are removed so GetFileName sees the last folder name;
        // an empty setting falls back to Klasorler.EBelge.
        string d = (a.XV("xmlDir") ?? "").Trim().TrimEnd('\\', '/');
        if (d.Length == 0) return Klasorler.EBelge;
        // If the configured path ends in the XML folder, its parent becomes the root, so the
        // status and PDF folders sit beside XML rather than inside it. For example, "D:\EB\XML"
        // gives the root "D:\EB".
        if (string.Equals(Path.GetFileName(d), Bekleyen, StringComparison.OrdinalIgnoreCase))
        {
            var ust = Path.GetDirectoryName(d);
            // A bare "XML" has no parent directory and is then used as given.
            if (!string.IsNullOrEmpty(ust)) return ust;
        }
        return d;
    }

    /// <summary>Varsayılan kaynak klasörü: EBelge\XML.</summary>
    public static string VarsayilanXml => Path.Combine(Klasorler.EBelge, Bekleyen);

    /// <summary>
    /// Returns the named status folder under the root and creates it if needed, so callers can
    /// write into it directly.
    /// </summary>
    public static string Klasor(Ayarlar a, string ad)
    {
        string yol = Path.Combine(Kok(a), ad);
        Directory.CreateDirectory(yol);
        return yol;
    }

    // --- aylık günlük dosyası: LOG\MMyyyy.txt ---
    static readonly object logKilit = new();
    /// <summary>
    /// Appends one timestamped line to a monthly file in the root's LOG folder; all errors are
    /// swallowed, so logging can never break a send.
    /// </summary>
    public static void Gunluk(Ayarlar a, string mesaj)
    {
        try
        {
            lock (logKilit)
            {
                // The file name is the two-digit month followed by the four-digit year, so each
                // calendar month gets one file.
                string logYol = Path.Combine(Klasor(a, "LOG"), DateTime.Now.ToString("MMyyyy") + ".txt");
                File.AppendAllText(logYol, $"{DateTime.Now:dd/MM/yyyy HH:mm} --> {mesaj}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>
    /// Uses a separate lock from logKilit because the trace file lives in another folder and is
    /// written from the HTTP layer.
    /// </summary>
    static readonly object izKilit = new();

    /// <summary>Hızlı iletişim izi: HTTP yöntemi, yol+sorgu, durum ve yanıt özeti.
    /// LOG\E-BELGE\HIZLI_yyyyMMdd.log. Ayarlar gerekmez (bağlantı testi de yazsın).</summary>
    static void Iz(string s)
    {
        // Errors are swallowed, so a trace failure never breaks the HTTP call that is being
        // traced.
        try
        {
            lock (izKilit)
            {
                string klasor = Klasorler.LogEBelge;
                Directory.CreateDirectory(klasor);
                File.AppendAllText(Path.Combine(klasor, $"HIZLI_{DateTime.Now:yyyyMMdd}.log"),
                    DateTime.Now.ToString("HH:mm:ss ") + s + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>
    /// Keeps only digit characters, and null gives an empty string; for example, "123 456-78" gives
    /// "12345678". All identity-number length checks in this class rely on it.
    /// </summary>
    public static string Rakam(string s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Fatura kesmek için eksik alıcı alanları. (10 haneli VKN için vergi dairesi, 11 haneli TCKN için şart değil.)</summary>
    public static List<string> AliciEksikleri(Customer c)
    {
        var l = new List<string>();
        if (c == null) { l.Add("müşteri seçilmedi"); return l; }
        // The digit count decides the identity type. Ten digits are a tax number and also need a
        // tax office; eleven digits are a personal ID and do not. Any other length adds one
        // combined message.
        string no = Rakam(c.TaxNo);
        if (no.Length != 10 && no.Length != 11) l.Add("vergi no (10 hane) ya da TC kimlik no (11 hane)");
        if (string.IsNullOrWhiteSpace(c.Name)) l.Add("ad / ünvan");
        if (no.Length == 10 && string.IsNullOrWhiteSpace(c.TaxOffice)) l.Add("vergi dairesi");
        if (string.IsNullOrWhiteSpace(c.Address)) l.Add("adres");
        if (string.IsNullOrWhiteSpace(c.District)) l.Add("ilçe");
        if (string.IsNullOrWhiteSpace(c.City)) l.Add("il");
        return l;
    }

    /// <summary>e-posta için küçük harfe indir (ı ≠ i olduğu için önce bunlar düzeltilir) ve boşluk sil.</summary>
    public static string EpostaKucuk(string s)
        => (s ?? "").Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i').ToLowerInvariant().Replace(" ", "");

    /// <summary>Telefondan rakamları alır; 90 ön ekini siler, gerekirse başa 0 koyar.
    /// Sonuç 0 ile başlayan 11 hane değilse hata mesajı da döner.</summary>
    public static (string hane, string mesaj) TelefonDuzelt(string s)
    {
        // Only digits are kept, so spaces, plus signs and brackets vanish before the length
        // checks.
        string t = Rakam(s);
        // Dropping just the leading 9 keeps the 0 of "90". For example, "+90 555 123 45 67"
        // becomes 905551234567 and then 05551234567, and a 10-digit "5551234567" gets a 0 added on
        // the next line.
        if (t.Length == 12 && t.StartsWith("90")) t = t[1..];
        if (t.Length == 10 && t[0] != '0') t = "0" + t;
        // The cleaned digits are returned even on failure, so the caller can show them together
        // with the message.
        if (t.Length != 11 || t[0] != '0')
            return (t, "Telefon 11 hane olmalı ve 0 ile başlamalı.\nÖrnek: 05551234567 · " + t.Length + " hane yazıldı.");
        return (t, "");
    }

    /// <summary>Kayıt ekranında kimlik alanları için: boşluk / harf / hane sayısı hataları.</summary>
    public static string KimlikNoHatasi(string vkn, string tc, bool zorunlu)
    {
        // Checks run in a fixed order and only the first problem is returned: both numbers filled,
        // non-digits, wrong tax-number length, wrong ID length, and finally nothing filled when
        // the number is required.
        vkn = (vkn ?? "").Trim();
        tc = (tc ?? "").Trim();
        if (vkn.Length > 0 && tc.Length > 0)
            return "Vergi no ve TC kimlik no birlikte yazılamaz.\nŞirket için yalnız vergi no, şahıs için yalnız TC kimlik no yazın.";
        // All is true for an empty string, so empty fields pass here and are left to the required
        // check at the end.
        if (!vkn.All(char.IsDigit) || !tc.All(char.IsDigit))
            return "Vergi no ve TC kimlik no yalnız rakamdan oluşur.";
        // Example: a 9-digit tax number gives "9 hane yazıldı: 1 hane eksik.", and a 12-digit one
        // gives "2 hane fazla.".
        if (vkn.Length > 0 && vkn.Length != 10)
            return "Vergi no tam 10 hane olmalı.\n" + vkn.Length + " hane yazıldı: " + (vkn.Length < 10 ? (10 - vkn.Length) + " hane eksik." : (vkn.Length - 10) + " hane fazla.");
        if (tc.Length > 0 && tc.Length != 11)
            return "TC kimlik no tam 11 hane olmalı.\n" + tc.Length + " hane yazıldı: " + (tc.Length < 11 ? (11 - tc.Length) + " hane eksik." : (tc.Length - 11) + " hane fazla.");
        if (zorunlu && vkn.Length == 0 && tc.Length == 0)
            return "Fatura için vergi no (10 hane) ya da TC kimlik no (11 hane) yazın.";
        return "";
    }

    /// <summary>
    /// Cache from identity number to (alias, time stored), shared by MukellefMi, MukellefYerel,
    /// MukellefCanli and MukellefSorgu. An empty alias records a confirmed negative answer. Entries
    /// older than 12 hours are ignored but not removed, and access is locked on the dictionary
    /// itself.
    /// </summary>
    static readonly Dictionary<string, (string alias, DateTime t)> onbellek = new();

    /// <summary>Fatura kesilecek müşteri bir e-Fatura mükellefi mi (GetGibUserList)?
    /// true → e-Fatura; false → e-Arşiv; null → bilinemedi.
    /// Önce önbellek, sonra canlı sorgu; canlı sonuç önbelleğe ve veritabanına yazılır.
    /// Canlı sorgu başarısızsa veritabanındaki son sonuç, o da yoksa son 7 gün içinde indirilmiş mükellef listesi kullanılır.
    /// </summary>
    public static (bool? mukellef, string alias, string hata) MukellefMi(Ayarlar a, string vknTckn, int zamanAsimiSn = 8)
    {
        string no = Rakam(vknTckn);
        if (no.Length != 10 && no.Length != 11) return (null, "", "vergi / TC no geçersiz");

        // A cached answer younger than 12 hours returns without any network call; an empty cached
        // alias means false, not unknown.
        lock (onbellek)
            if (onbellek.TryGetValue(no, out var c) && DateTime.Now - c.t < TimeSpan.FromHours(12))
                return (c.alias.Length > 0, c.alias, "");

        try
        {
            // Queries GetGibUserList for the number and keeps only aliases that start with "urn:".
            // Api throws in blocked modes, and that sends control into the fallback chain below.
            var alias = Degerler(JsonNode.Parse(Api(a, zamanAsimiSn).Get("GetGibUserList", $"AppType=1&Type=PK&Identifier={no}")), "Alias")
                        .Where(x => x.StartsWith("urn:", StringComparison.OrdinalIgnoreCase)).ToList();
            // An alias containing "pk" is preferred, otherwise the first urn alias is used. If
            // there is none, the result is an empty string, which is still cached and stored as a
            // negative answer.
            string bu = alias.FirstOrDefault(x => x.Contains("pk", StringComparison.OrdinalIgnoreCase))
                     ?? alias.FirstOrDefault() ?? "";
            lock (onbellek) onbellek[no] = (bu, DateTime.Now);
            // A failure to store the result is logged and ignored; the live answer is returned
            // anyway.
            try { Repo.EbMukellefYaz(no, bu); } catch (Exception ex) { Log.Sessiz(ex, "MukellefMi"); }
            return (bu.Length > 0, bu, "");
        }
        catch (Exception ex)
        {
            try
            {
                // First fallback: the last answer stored through Repo. Any non-null stored value
                // is used, and an empty one counts as not a taxpayer.
                var sunucuEski = Repo.EbMukellefOku(no);
                if (sunucuEski != null)
                    return (sunucuEski.Length > 0, sunucuEski, "");
            } catch (Exception ex2) { Log.Sessiz(ex2, "MukellefMi"); }
            try {
                // Second fallback: the downloaded list, used only when it has entries and is less
                // than 7 days old. A number missing from the list counts as not a taxpayer.
                var (dosyatarih, dosyaAdet) = EfMukellef.Durum();
                if (dosyaAdet > 0 && DateTime.Now - dosyatarih < TimeSpan.FromDays(7))
                {
                    var e = EfMukellef.Bul(no);
                    return (e != null, e?.Alias ?? "", "");
                }
            }
            catch (Exception ex2) { Log.Sessiz(ex2, "MukellefMi"); }
            // When every source fails, the answer is unknown (null) and carries the error from the
            // live query.
            return (null, "", Kisa(ex));
        }
    }

    /// <summary>Canlı sorgu yapılmaz — önce önbellek, sonra son 2 gün içinde indirilmiş e-Fatura mükellef listesi.
    /// null: bilinmiyor.
    /// </summary>
    public static (bool? mukellef, string alias) MukellefYerel(string vknTckn)
    {
        // Never touches the network: the cache is tried first, then the local list only if it is
        // under 2 days old, a tighter limit than the 7 days in MukellefMi.
        string no = Rakam(vknTckn);
        if (no.Length != 10 && no.Length != 11) return (null, "");
        lock (onbellek)
            if (onbellek.TryGetValue(no, out var c) && DateTime.Now - c.t < TimeSpan.FromHours(12))
                return (c.alias.Length > 0, c.alias);
        try
        {
            var (tarih, adet) = EfMukellef.Durum();
            if (adet > 0 && DateTime.Now - tarih < TimeSpan.FromDays(2))
            {
                var e = EfMukellef.Bul(no);
                return (e != null, e?.Alias ?? "");
            }
        }
        catch (Exception ex) { Log.Write("e-Fatura mükellef listesi okunamadı: " + ex.Message); }
        // An old or empty list, or a read error, leaves the answer unknown.
        return (null, "");
    }

    /// <summary>
    /// Canlı sorgu yapar (GetGibUserList — internet ve entegratör ayarı gerekir). Sonuç önbelleğe ve veritabanına yazılır.
    /// </summary>
    public static (bool? mukellef, string alias, string hata) MukellefCanli(Ayarlar a, string vknTckn, int zamanAsimiSn = 8)
    {
        string no = Rakam(vknTckn);
        // Returns before building a client when Aktif is false, so Token's missing-settings
        // exception is never reached. Every failure here returns unknown, with no stored or list
        // fallback.
        if ((no.Length != 10 && no.Length != 11) || !Aktif(a)) return (null, "", "sorgu yapılamadı");
        try
        {
            // Uses the same alias selection as MukellefMi: urn aliases only, with those containing
            // "pk" preferred.
            var alias = Degerler(JsonNode.Parse(Api(a, zamanAsimiSn).Get("GetGibUserList", $"AppType=1&Type=PK&Identifier={no}")), "Alias")
                        .Where(x => x.StartsWith("urn:", StringComparison.OrdinalIgnoreCase)).ToList();
            string bu = alias.FirstOrDefault(x => x.Contains("pk", StringComparison.OrdinalIgnoreCase))
                     ?? alias.FirstOrDefault() ?? "";
            lock (onbellek) onbellek[no] = (bu, DateTime.Now);
            try { Repo.EbMukellefYaz(no, bu); } catch (Exception ex) { Log.Write("e-Fatura sorgu sonucu kaydedilemedi: " + ex.Message); }
            return (bu.Length > 0, bu, "");
        }
        catch (Exception ex) { return (null, "", Kisa(ex)); }
    }

    /// <summary>
    /// Müşteri kartı «E-FATURA» etiketi için canlı mükellef sorgusu; sonuç önbelleğe ve veritabanına yazılır.
    /// </summary>
    public static (bool? mukellef, string alias, string kaynak, string hata) MukellefSorgu(Ayarlar a, string vknTckn, int zamanAsimiSn = 15)
    {
        string no = Rakam(vknTckn);
        if (no.Length != 10 && no.Length != 11) return (null, "", "", "10 haneli vergi no ya da 11 haneli TC kimlik no girin");
        try
        {
            // MukellefCoz returns (alias, title). The title is returned in the second slot and the
            // chosen alias in the third, and the first slot is true when an alias exists.
            var (bu, hamAlias) = MukellefCoz(Api(a, zamanAsimiSn).Get("GetGibUserList", $"AppType=1&Type=PK&Identifier={no}"));
            lock (onbellek) onbellek[no] = (bu, DateTime.Now);
            try { Repo.EbMukellefYaz(no, bu); } catch (Exception ex) { Log.Sessiz(ex, "MukellefSorgu"); }
            return (bu.Length > 0, hamAlias, bu, "");
        }
        catch (Exception ex) { return (null, "", "", Kisa(ex)); }
    }

    /// <summary>MukellefBilgisiSorgulama ile firma unvanı, vergi dairesi ve adresini getirir (meslek mensubu anahtarı gerekir).</summary>
    public static (MukellefDetayi detay, string hata) MukellefDetay(Ayarlar a, string vknTckn, int zamanAsimiSn = 20)
    {
        // A turmobKey value is required; without it the call returns "anahtar yok" before any
        // network use.
        string no = Rakam(vknTckn), key = a.XV("turmobKey").Trim();
        if (no.Length != 10 && no.Length != 11) return (null, "Vergi no geçersiz");
        if (key.Length == 0)  return (null, "anahtar yok");
        try
        {
            // The number and key are posted as JSON to MukellefBilgisiSorgulama through the
            // token-authenticated client.
            string json = Api(a, zamanAsimiSn).Post("MukellefBilgisiSorgulama", new JsonObject { ["vknTckn"] = no, ["meslekMensubuKey"] = key }.ToJsonString());
            var m = MukellefDetayCoz(json);
            // When no detail can be extracted, the error text comes from the second value of
            // Sonuc, or "Kayıt bulunamadı" if that is empty, cut to 200 characters.
            if (m == null) { var (_, hata) = Sonuc(json); return (null, Kes(hata.Length > 0 ? hata : "Kayıt bulunamadı", 200)); }
            return (m, "");
        }
        catch (Exception ex) { return (null, Kisa(ex)); }
    }

    /// <summary>MukellefBilgisiSorgulama yanıtından unvan, vergi dairesi, adres, ilçe ve il alanlarını çıkarır;
    /// adres parçaları birleştirilir. Vergi dairesi, adres ve il yoksa null.</summary>
    public static MukellefDetayi MukellefDetayCoz(string yanit)
    {
        JsonNode n;
        // Local helper that returns the first non-blank value of a field anywhere in the response,
        // trimmed. It reads n, which is assigned on the next line before the helper is first
        // called.
        string Ilk(string ad) => Degerler(n, ad).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? "";
        try { n = JsonNode.Parse(yanit); } catch { return null; }
        // Name fallback chain: unvan, then kimlikUnvani, then ad and soyad joined with a space.
        string unvan = Ilk("unvan");
        if (unvan.Length == 0) unvan = Ilk("kimlikUnvani");
        if (unvan.Length == 0) unvan = (Ilk("ad") + " " + Ilk("soyad")).Trim();
        string vd = Ilk("vergiDairesiAdi"), il = Ilk("ilAdi"), ilce = Ilk("ilceAdi");
        string mahalle = Ilk("mahalleSemt"), cadde = Ilk("caddeSokak"), disKap = Ilk("disKapiNo"), icKap = Ilk("icKapiNo"), koy = Ilk("koy");
        var parca = new List<string>();
        // Adds " MAH." unless the neighbourhood text already ends with MAH or contains "MAH." or
        // "MAHALLE"; for example, "MERKEZ" becomes "MERKEZ MAH.".
        if (mahalle.Length > 0) parca.Add(mahalle.EndsWith("MAH", StringComparison.OrdinalIgnoreCase) || mahalle.Contains("MAH.", StringComparison.OrdinalIgnoreCase) || mahalle.Contains("MAHALLE", StringComparison.OrdinalIgnoreCase) ? mahalle : mahalle + " MAH.");
        if (koy.Length > 0) parca.Add(koy);
        if (cadde.Length > 0) parca.Add(cadde);
        // Door numbers are written as NO:12, or NO:12/3 when an inner door number exists.
        if (disKap.Length > 0) parca.Add("NO:" + disKap + (icKap.Length > 0 ? "/" + icKap : ""));
        string adres = string.Join(" ", parca);
        // No record is returned only when tax office, address and province are all empty; a name
        // alone is not enough.
        if (vd.Length == 0 && adres.Length == 0 && il.Length == 0) return null;
        return new MukellefDetayi(Fmt.Up(unvan), Fmt.Up(vd), Fmt.Up(adres), Fmt.Up(ilce), Fmt.Up(il));
    }

    /// <summary>GetGibUserList yanıtından urn: alias (pk içeren öncelikli) ve alias varsa ilk dolu Title.</summary>
    public static (string alias, string ad) MukellefCoz(string yanit)
    {
        JsonNode n;
        // Invalid JSON gives two empty strings, which callers read as not a taxpayer.
        try { n = JsonNode.Parse(yanit); } catch { return ("", ""); }
        var alias = Degerler(n, "Alias").Where(x => x.StartsWith("urn:", StringComparison.OrdinalIgnoreCase)).ToList();
        string bu = alias.FirstOrDefault(x => x.Contains("pk", StringComparison.OrdinalIgnoreCase))
                 ?? alias.FirstOrDefault() ?? "";
        // A title is looked up only when an alias was found, so non-taxpayers always get an empty
        // name.
        string ad = bu.Length == 0 ? "" : Degerler(n, "Title").FirstOrDefault(x => x.Trim().Length > 0)?.Trim() ?? "";
        return (bu, ad);
    }

    /// <summary>«XML», durum ve PDF klasörlerindeki tüm dosyalar SILINEN_{tarih} altına taşınır.
    /// Döner: taşınan belge sayısı (PDF'ler sayılmaz).</summary>
    public static int KayitlariTemizle(Ayarlar a)
    {
        string kok = Kok(a);
        if (!Directory.Exists(kok)) return 0;
        // Files are moved, not deleted, into a SILINEN_ folder stamped to the second, so each
        // clean-up gets its own folder.
        string hedef = Path.Combine(kok, "SILINEN_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        int belge = 0;
        foreach (string ad in new[] { Bekleyen, Gonderilen, Hatali, "FATURA_PDF" })
        {
            string kaynak = Path.Combine(kok, ad);
            if (!Directory.Exists(kaynak)) continue;
            // Only files directly inside each folder move; subfolders are left in place.
            foreach (string dosya in Directory.GetFiles(kaynak))
            {
                // The target folder is created only when there is a file to move, so empty source
                // folders leave no empty copies behind.
                string hd = Path.Combine(hedef, ad); Directory.CreateDirectory(hd);
                // Existing targets are overwritten. A failed move is logged and skipped without
                // stopping the rest, and PDFs are moved but not counted.
                try { File.Move(dosya, Path.Combine(hd, Path.GetFileName(dosya)), true); if (ad != "FATURA_PDF") belge++; }
                catch (Exception ex) { Log.Sessiz(ex, "KayitlariTemizle"); }
            }
        }
        // Only a non-zero count is written to the monthly log.
        if (belge > 0) Gunluk(a, $"{belge} e-Belge kaydı kasadan kaldırıldı (taşındı: {hedef})");
        return belge;
    }

    // --- numara üretimi: seri + yıl + 9 hane ---
    public static string NumaraAl(Ayarlar a, bool efatura)
    {
        string seri = Seri(a, efatura);
        int yil = DateTime.Now.Year;
        // Configured starting sequence for this invoice type. Digits are extracted first, so
        // "000125" gives 125; text with no digits leaves 0.
        int.TryParse(Rakam(a.FirmVal(efatura ? "faturaSira" : "arsivSira")), out int baslangic);
        // ebSiraYil holds the year that the configured start belongs to; when it cannot be read,
        // 2026 is assumed.
        if (!int.TryParse(a.XV("ebSiraYil"), out int yilKayitli)) yilKayitli = 2026;
        if (yil != yilKayitli) baslangic = 0;                 // yıl değiştiyse sıra 1'den başlar
        // Sıra sayacı veritabanında yıl+seri bazlı tutulur: eşzamanlı kasalar aynı numarayı alamaz.
        int sira = Repo.EbSiraAl(seri + yil, Math.Max(1, baslangic));
        // Repo.EbSiraAl is called with the series plus year as its key and the starting sequence
        // raised to at least 1; its result is the sequence used here. The number is the
        // 3-character series, the 4-digit year and a 9-digit zero-padded sequence, 16 characters
        // in all; for example, series PEA and sequence 42 give PEA, the year, then 000000042.
        return seri + yil + sira.ToString("D9");
    }

    /// <summary>Yarım kalan işlemde alınmış numarayı sayaca geri bırakır (16 haneli numaralar için).</summary>
    public static void NumaraBirak(string no)
    {
        // Only 16-character numbers are handled, matching NumaraAl: the first 7 characters (series
        // plus year) are the counter key, and the rest is the sequence handed back.
        if (string.IsNullOrEmpty(no) || no.Length != 16) return;
        // Release failures are only logged, so an aborting caller never gets an exception from
        // here.
        if (int.TryParse(no[7..], out int sira)) try { Repo.EbSiraBirak(no[..7], sira); } catch (Exception ex) { Log.Sessiz(ex, "NumaraBirak"); }
    }

    // --- seri: firma ayarından (FATURA/ARŞİV ayrı) — 3 haneli ---
    public static string Seri(Ayarlar a, bool efatura)
    {
        string s = Fmt.Up(a.FirmVal(efatura ? "faturaSeri" : "arsivSeri").Trim());
        // Harf/rakam dışı karakterler silinir; boşsa PEF (e-Fatura) / PEA (e-Arşiv) kullanılır.
        // 3 haneden kısaysa 'A' ile tamamlanır, uzunsa ilk 3 karakter alınır.
        s = new string(s.Where(char.IsLetterOrDigit).ToArray());
        if (s.Length == 0) s = efatura ? "PEF" : "PEA";
        // For example, a two-character series XY becomes XYA and ABCD becomes ABC. The fixed width
        // of 3 is what lets NumaraBirak split a number at position 7.
        return s.Length <= 3 ? s.PadRight(3, 'A') : s[..3];
    }

    // --- fatura modeli: SendInvoiceModel gövdesi: {"AppType":1|3,"LocalId":…,"InvoiceModel":{
    //     "invoiceheader":{…},"customer":{…},"customerAgent":null,"invoiceLines":[…],
    //     "additionalDocumentReferences":[…],"despatchs":null,"paymentMeans":null}}
    //     e-Fatura AppType=1 profil TEMELFATURA; e-Arşiv AppType=3 profil EARSIVFATURA

    public static JsonObject Model(Ayarlar a, Doc d, Customer c, bool onizleme = false)
    {
        Receipt rc = d.Rc;
        // EbTip sets both the application type (1 for e-Fatura, 3 for e-Arşiv) and the profile;
        // any value other than EFATURA is treated as e-Arşiv here.
        bool fatura = rc.EbTip == "EFATURA";
        int appType = fatura ? 1 : 3;
        // The customer's tax number takes precedence over the one stored on the receipt, and only
        // its digits are kept.
        string alicıVkn = Rakam(c?.TaxNo ?? rc.CustTaxNo);

        var satirlar = Satirlar(rc, d.Total);            // iskontolar satırlara dağıtılır; KDV'li toplam = d.Total
        // Header totals are sums of the per-line values that Satirlar already computed, so the
        // header always agrees with the lines.
        decimal lineExt = satirlar.Sum(x => x.net), tax = satirlar.Sum(x => x.vat);
        // A default timestamp falls back to the current time for the issue date and time.
        var ts = d.Ts == default ? DateTime.Now : d.Ts;

        // --- invoiceLines
        var lines = new JsonArray();
        // Line IDs start at 1 and follow the order returned by Satirlar.
        int sayi = 0;
        foreach (var x in satirlar)
        {
            sayi++;
            // Unit price is the net amount divided by quantity to 4 decimals, or the net amount
            // itself when quantity is zero. Units whose Fmt.Up form starts with KG are sent as
            // KGM, all others as NIU.
            lines.Add(new JsonObject
            {
                ["ID"] = sayi,
                ["Item_Name"] = Kes(x.e.Name, 200),
                ["Item_ID_Seller"] = string.IsNullOrEmpty(x.e.Code) ? null : (JsonNode)x.e.Code,
                ["Quantity_Amount"] = x.e.Qty,
                ["Quantity_Unit_User"] = Fmt.Up(x.e.Unit).StartsWith("KG") ? "KGM" : "NIU",
                ["Price_Amount"] = x.e.Qty != 0 ? Math.Round(x.net / x.e.Qty, 4) : x.net,
                ["Price_Total"] = x.net,
                ["Allowance_Amount"] = 0,
                ["Allowance_Percent"] = 0,
                ["Allowance_Reason"] = null,
                ["lineTaxes"] = new JsonArray(new JsonObject
                {
                    ["Tax_Code"] = "0015", ["Tax_Name"] = "KDV", ["Tax_Perc"] = x.e.Vat,
                    ["Tax_Base"] = x.net, ["Tax_Amnt"] = x.vat, ["Tax_Exem"] = "", ["Tax_Exem_Code"] = ""
                })
            });
        }

        // Notes hold the total in words, the till and cashier, the document number padded to six
        // digits with an optional ÖKC number, and one line per payment. Payments are formatted
        // with Turkish culture, so 1234.5 shows as 1.234,50 TL.
        var notes = new JsonArray { new JsonObject { ["Note"] = "YAZI İLE : " + YaziIle(d.Total) } };
        notes.Add(new JsonObject { ["Note"] = $"KASA NO : {d.Kasa} / KASİYER : {Fmt.Up(d.Cashier)}" });
        notes.Add(new JsonObject { ["Note"] = $"BELGE NO : {d.No:D6}" + (string.IsNullOrEmpty(d.OkcNo) ? "" : " / ÖKC FİŞ NO : " + d.OkcNo) });
        foreach (var p in rc.Payments)
            notes.Add(new JsonObject { ["Note"] = Fmt.Up(p.Label) + " : " + p.Amount.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL" });

        // --- customer
        string vkn = alicıVkn;
        string ad = Fmt.Up((c?.Name ?? rc.CustName).Trim());
        string kisiSoyad = "";
        // For an 11-digit personal ID the name is split at the last space: "X Y Z" gives first
        // name "X Y" and family name "Z". A single word leaves the family name empty.
        if (vkn.Length == 11) { int i = ad.LastIndexOf(' '); if (i > 0) { kisiSoyad = ad[(i + 1)..]; ad = ad[..i]; } }
        // PartyName is filled only for 10-digit tax numbers and the person fields only for
        // 11-digit IDs; any other length leaves all three null.
        var customer = new JsonObject
        {
            ["IdentificationID"] = vkn,
            ["PartyName"] = vkn.Length == 10 ? Kes(Fmt.Up(c?.Name ?? rc.CustName), 200) : null,
            ["Person_FirstName"] = vkn.Length == 11 ? ad : null,
            ["Person_FamilyName"] = vkn.Length == 11 ? kisiSoyad : null,
            ["TaxSchemeName"] = Fmt.Up(c?.TaxOffice ?? ""),
            ["StreetName"] = Fmt.Up(c?.Address ?? ""),
            ["CitySubdivisionName"] = Fmt.Up(c?.District ?? ""),
            ["CityName"] = Fmt.Up(c?.City ?? ""),
            ["CountryName"] = "TÜRKİYE",
            ["PostalZone"] = null,
            ["Telephone"] = c?.Phone ?? "",
            ["Telefax"] = "",
            ["ElectronicMail"] = c?.Email ?? "",
            ["WebsiteURI"] = "",
            ["customerIdentificationsOther"] = null,
        };

        // --- invoiceheader
        var invHeader = new JsonObject
        {
            ["Invoice_ID"] = rc.EbNo,
            ["UUID"] = rc.EbEttn,
            ["ProfileID"] = fatura ? "TEMELFATURA" : "EARSIVFATURA",
            ["InvoiceTypeCode"] = "SATIS",
            ["IssueDate"] = ts.ToString("yyyy-MM-dd"),
            ["IssueTime"] = ts.ToString("HH:mm:ss"),
            ["DocumentCurrencyCode"] = "TRY",
            ["CalculationRate"] = 0,
            ["LineExtensionAmount"] = lineExt,
            ["AllowanceTotalAmount"] = 0,
            ["TaxInclusiveAmount"] = lineExt + tax,
            ["PayableAmount"] = lineExt + tax,
            ["Note"] = null,
            ["Notes"] = notes,
            ["OrderReferenceId"] = null,
            ["OrderReferenceDate"] = null,
            ["IsInternetSale"] = false,
            ["XSLT_Adi"] = "general",
            ["XSLT_Doc"] = null
        };


        // --- ek belgeler: e-Arşiv için GONDERIM_SEKLI = KAGIT
        var ekBelge = fatura ? null : new JsonArray
        {
            new JsonObject
            {
                // Each e-Arşiv model gets a new random reference ID, so building the model twice
                // gives different request text.
                ["ID"] = Guid.NewGuid().ToString().ToUpperInvariant(),
                ["IssueDate"] = ts.ToString("yyyy-MM-dd"),
                ["DocumentTypeCode"] = "GONDERIM_SEKLI",
                ["DocumentType"] = "KAGIT"
            }
        };

        // Source and destination URNs are sent only for e-Fatura, and Bos turns blank values into
        // null. The receipt's EbNo serves as both LocalId and Invoice_ID.
        var model = new JsonObject
        {
            ["AppType"] = appType,
            ["LocalId"] = rc.EbNo,
            ["IsDraft"] = false,
            ["IsDraftSend"] = false,
            ["IsPreview"] = onizleme,
            ["UpdateDocument"] = false,
            ["SourceUrn"] = fatura ? Bos(a.XV("entGB")) : null,
            ["DestinationUrn"] = fatura ? Bos(rc.EbAlias) : null,
            ["DestinationIdentifier"] = vkn,
            ["InvoiceModel"] = new JsonObject
            {
                ["invoiceheader"] = invHeader,
                ["customer"] = customer,
                ["customerAgent"] = null,
                ["invoiceLines"] = lines,
                ["additionalDocumentReferences"] = ekBelge,
                ["despatchs"] = null,
                ["paymentMeans"] = null
            }
        };

        return model;
    }

    /// <summary>
    /// Fatura satırları: iskonto/kampanya satırları önceki ürün satırına eklenir, tutarlar KDV'li toplama oranlanır,
    /// yuvarlama farkı en büyük satıra yazılır; her satır için brüt, KDV'siz net ve KDV döner.
    /// </summary>
    public static List<(Entry e, decimal brut, decimal net, decimal vat)> Satirlar(Receipt rc, decimal toplam)
    {
        var hamListe = new List<(Entry e, decimal brut)>();
        decimal hamToplam = 0;
        foreach (var x in rc.Entries)
        {
            // Only entries with K "I" and X false become lines. An entry with K "A" and Sub false
            // adds its amount to the most recent line, and is ignored if no line exists yet.
            if (x.K == "I" && !x.X) { hamListe.Add((x, x.LineTotal)); hamToplam += x.LineTotal; }
            else if (x.K == "A" && !x.Sub && hamListe.Count > 0)
            { var son = hamListe[^1]; hamListe[^1] = (son.e, son.brut + x.Amt); hamToplam += x.Amt; }
        }
        decimal oran = hamToplam != 0 ? toplam / hamToplam : 0;
        var dagit = hamListe.Select(x => (x.e, brut: Fmt.R2(x.brut * oran))).ToList();
        // The remainder left after Fmt.R2 goes entirely to the largest line (the earliest one on
        // ties), so the line totals add up to toplam exactly.
        decimal fark = toplam - dagit.Sum(x => x.brut);
        if (fark != 0 && dagit.Count > 0)
        {
            int i = dagit.IndexOf(dagit.OrderByDescending(x => x.brut).First());
            dagit[i] = (dagit[i].e, dagit[i].brut + fark);
        }
        // Net is gross divided by 1 + rate/100 and passed through Fmt.R2, and VAT is gross minus
        // net, so the two always add back to gross. For example, 118 at rate 18 gives net 100 and
        // VAT 18.
        return dagit.Select(x => { decimal n = Fmt.R2(x.brut / (1 + x.e.Vat / 100)); return (x.e, x.brut, n, x.brut - n); }).ToList();
    }

    /// <summary>Gönderime uygunluk denetimi: yalnız SATIS tipi, KDV'li, istisnasız e-Fatura / e-Arşiv.
    /// Boş dönerse uygun; değilse nedeni döner.</summary>
    public static string Denetle(string istek)
    {
        JsonNode n;
        try { n = JsonNode.Parse(istek); } catch { return "fatura verisi okunamadı"; }
        // A missing AppType reads as 0 and is rejected on the next line.
        int tur = n?["AppType"]?.GetValue<int>() ?? 0;
        if (tur != 1 && tur != 3) return "yalnız e-Fatura ve e-Arşiv gönderilir";

        var fatura = n["InvoiceModel"]?["invoiceheader"];
        // Checks run in order and the first failure is returned as the reason; the profile must
        // match the type, TEMELFATURA for 1 and EARSIVFATURA for 3.
        if (fatura?["InvoiceTypeCode"]?.GetValue<string>() != "SATIS")
            return "yalnız SATIŞ tipi fatura gönderilir (istisna / iade / tevkifat kasadan gönderilmez)";
        string profil = fatura["ProfileID"]?.GetValue<string>();
        if (profil != (tur == 1 ? "TEMELFATURA" : "EARSIVFATURA")) return "fatura profili geçersiz: " + profil;

        var satirlar = n["InvoiceModel"]?["invoiceLines"]?.AsArray();
        if (satirlar == null || satirlar.Count == 0) return "faturada satır yok";
        foreach (var x in satirlar)
        {
            // A line without lineTaxes passes the tax checks, because an empty array is
            // substituted for it.
            var kdvler = x?["lineTaxes"]?.AsArray() ?? new JsonArray();
            foreach (var kdv in kdvler)
            {
                decimal oran = kdv?["Tax_Perc"]?.GetValue<decimal>() ?? 0;
                // Any tax entry at or below 0 percent, or one with an exemption code, rejects the
                // whole invoice.
                if (oran <= 0) return "%0 KDV'li satır var: istisna faturası kasadan gönderilmez (" + x?["Item_Name"] + ")";
                if (!string.IsNullOrEmpty(kdv?["Tax_Exem_Code"]?.GetValue<string>()))
                    return "istisna kodu var: istisna faturası kasadan gönderilmez";
            }
        }
        // The payable amount must be strictly positive.
        decimal pay = fatura["PayableAmount"]?.GetValue<decimal>() ?? 0;
        if (pay <= 0) return "fatura tutarı sıfır ya da eksi";
        return "";
    }

    /// <summary>Faturalı satışı gönderim kuyruğuna alır; denetimi geçmeyen belge HATALI klasörüne yazılır.</summary>
    public static Kayit Kuyruga(Ayarlar a, Doc d, Customer c)
    {
        Receipt rc = d.Rc;
        // Throws instead of returning a record for non-invoice receipts, so callers must filter
        // before calling.
        if (rc.Type != "FATURA" || (rc.EbTip != "EFATURA" && rc.EbTip != "EARSIV"))
            throw new InvalidOperationException("yalnız faturalı satış (e-Fatura / e-Arşiv) sıraya alınır");
        // The record copies identity and totals from the document. Istek is serialised once here,
        // and every later check, send and preview uses this stored text.
        var k = new Kayit { No = rc.EbNo, Tip = rc.EbTip, Ettn = rc.EbEttn, Cari = c?.Name ?? rc.CustName, Vkn = Rakam(c?.TaxNo ?? rc.CustTaxNo), Kasa = d.Kasa, DocId = d.Id, BelgeNo = d.No, Tutar = d.Total, Ts = d.Ts };
        k.Istek = Model(a, d, c).ToJsonString();
        string sorun = Denetle(k.Istek);
        // A failed check goes straight to HATALI with the "Gönderilmez: " prefix.
        // GonderilmeyenSayisi and BekleyenleriGonder use that prefix to tell permanent rejections
        // apart from send errors.
        if (sorun.Length > 0)
        {
            k.Hata = "Gönderilmez: " + sorun;
            Yaz(a, Hatali, k);
            Gunluk(a, $"{k.No} gönderilmeyecek: {sorun}");
            return k;
        }
        // A record that passes lands in the XML folder, where BekleyenleriGonder picks it up.
        Yaz(a, Bekleyen, k);
        Gunluk(a, $"{k.No} sıraya alındı ({(k.Tip == "EFATURA" ? "e-Fatura" : "e-Arşiv")}, {k.Cari}, {d.Total:N2} TL).");
        return k;
    }

    static void Yaz(Ayarlar a, string durum, Kayit k)
    {

        // Writes a .tmp file and then renames it over the target, so a reader never sees a
        // half-written JSON file.
        string dosya = Path.Combine(Klasor(a, durum), k.No + ".json");
        File.WriteAllText(dosya + ".tmp", JsonSerializer.Serialize(k, J.Pretty), Encoding.UTF8);
        // After the rename, files with the same number are deleted from the other two status
        // folders, so a record written by Yaz stays in one folder and Liste gives it one Durum.
        File.Move(dosya + ".tmp", dosya, overwrite: true);
        // diğer durum klasöründe kalmış kopya varsa sil
        foreach (var dige in new[] { Bekleyen, Gonderilen, Hatali })
            if (dige != durum)
            { string eski = Path.Combine(Kok(a), dige, k.No + ".json"); if (File.Exists(eski)) File.Delete(eski); }
    }

    public static List<Kayit> Liste(Ayarlar a)
    {
        var l = new List<Kayit>();
        // Durum is set from the folder name because that field is not serialised.
        foreach (var durum in new[] { Bekleyen, Hatali, Gonderilen })
        {
            string yol = Path.Combine(Kok(a), durum);
            if (!Directory.Exists(yol)) continue;
            // Files that cannot be read or parsed are logged and skipped.
            foreach (string f in Directory.GetFiles(yol, "*.json"))
                try { var k = JsonSerializer.Deserialize<Kayit>(File.ReadAllText(f), J.O)!; k.Durum = durum; l.Add(k); }
                catch (Exception ex) { Log.Sessiz(ex, "Liste"); }
        }
        // Sorted newest first by Ts, which is why DurumuBekleyenler's limit keeps the most recent
        // records.
        return l.OrderByDescending(x => x.Ts).ToList();
    }

    // --- Hızlı Bilişim: zarf sonucu ---

    /// <summary>Zarf durumunda hatalı sayılan kodlar: 1110–1199, 1215, 1230, 2000–2999 ve 11111.</summary>
    public static bool ZarfHatali(int z) => z >= 1110 && z < 1200 || z == 1215 || z == 1230 || z == 11111 || z >= 2000 && z < 3000;

    public static int GibSinif(Kayit k)                      // 0 = durum bilinmiyor, 1 = bekliyor, 2 = GİB kabul, 3 = sorun var
    {
        // Only sent records with a received status are classified; GibDurum -1 is the Kayit
        // default for "no status yet".
        if (k.Durum != Gonderilen || k.GibDurum < 0) return 0;
        // Belge durumu: hatalı = 2, 5, 9, 11, 18 · iletildi = 6, 7, 10, 12, 15, 16, 17 · diğerleri işleniyor
        if (k.GibDurum is 2 or 5 or 9 or 11 or 18 || ZarfHatali(k.ZarfDurum)) return 3;
        // This runs after the error check, so an error status or an envelope error wins over
        // acceptance; any other status stays class 1.
        if (k.GibDurum is 6 or 7 or 10 or 12 or 15 or 16 or 17) return 2;
        return 1;
    }

    public static string DurumYazi(Kayit k)
    {
        if (k.Durum == Hatali) return "HATALI";
        // A queued record shows the retry note once at least one attempt has been made.
        if (k.Durum != Gonderilen) return k.Deneme > 0 ? "BEKLİYOR (tekrar denenecek)" : "BEKLİYOR";
        // The description is uppercased with Turkish culture, so i becomes İ.
        string aciklama = (k.GibAciklama ?? "").Trim().ToUpper(new CultureInfo("tr-TR"));
        // An accepted record shows the fixed text for status 6 or when there is no description,
        // otherwise the description. Class 0 (no status yet) shows GÖNDERİLDİ.
        return GibSinif(k) switch
        {
            2 => k.GibDurum is 6 || aciklama.Length == 0 ? "GİB'E İLETİLDİ" : aciklama,
            3 => "GİB HATASI" + (aciklama.Length > 0 ? ": " + aciklama : ""),
            1 => aciklama.Length > 0 ? aciklama : "İŞLENİYOR",
            _ => "GÖNDERİLDİ"
        };
    }

    /// <summary>Sorgu yanıtını (documents = [{UUID, Status, StatusExp, EnvelopeStatus, EnvelopeExp}]) JSON ağacından
    /// alan adında büyük/küçük harf ayırmadan okur; ETTN'si eşleşen kayıtların durum alanlarını günceller.
    /// Döner: güncellenen kayıt sayısı.</summary>
    public static int DurumIsle(string yanit, List<Kayit> kayitlar)
    {
        JsonNode root;
        try { root = JsonNode.Parse(yanit); } catch { return 0; }
        // Case-insensitive field lookup; a missing key returns the default pair, whose Value is
        // null.
        JsonNode Al(JsonObject o, string ad) => o.FirstOrDefault(p => string.Equals(p.Key, ad, StringComparison.OrdinalIgnoreCase)).Value;
        // Reads a JSON number or a numeric string; anything else, including null or a parse
        // failure, becomes -1.
        int Sayi(JsonNode v) { try { return v == null ? -1 : v.GetValueKind() == JsonValueKind.Number ? v.GetValue<int>() : (int.TryParse(v.ToString(), out int x) ? x : -1); } catch { return -1; } }
        // Needs a top-level object with a documents array; any other shape updates nothing.
        if (root is not JsonObject obj || Al(obj, "documents") is not JsonArray belgeler) return 0;
        int guncellenen = 0;
        foreach (var d in belgeler.OfType<JsonObject>())
        {
            string uuid = (Al(d, "UUID")?.ToString() ?? "").Trim();
            // Matches on the trimmed ETTN, ignoring case; entries with unknown or empty UUIDs are
            // skipped.
            var k = kayitlar.FirstOrDefault(x => string.Equals((x.Ettn ?? "").Trim(), uuid, StringComparison.OrdinalIgnoreCase));
            if (k == null || uuid.Length == 0) continue;
            int durum = Sayi(Al(d, "Status"));
            // Entries without a readable Status leave the record untouched. GibTs is set only on a
            // real update, and DurumSorgula uses it to find the records changed in this round.
            if (durum < 0) continue;
            k.GibDurum = durum;
            k.GibAciklama = Al(d, "StatusExp")?.ToString() ?? "";
            k.ZarfDurum = Sayi(Al(d, "EnvelopeStatus"));
            k.ZarfAciklama = Al(d, "EnvelopeExp")?.ToString() ?? "";
            k.GibTs = DateTime.Now;
            guncellenen++;
        }
        return guncellenen;
    }

    /// <summary>GİB durumu sorgulanacak belgeler: gönderilmiş, sonucu gelmemiş ya da işlenmekte olan,
    /// ETTN'li ve son <paramref name="gun"/> gün içindeki belgeler — en çok 60.</summary>
    public static List<Kayit> DurumuBekleyenler(Ayarlar a, int gun = 7)
    {
        try
        {
            // Keeps sent records in class 0 or 1, with a timestamp inside the window and a
            // non-blank ETTN. Liste sorts newest first, so the 60 kept are the most recent; any
            // error gives an empty list.
            return Liste(a).Where(k => k.Durum == Gonderilen && GibSinif(k) is 0 or 1 && k.Ts > DateTime.Now.AddDays(-gun) && !string.IsNullOrWhiteSpace(k.Ettn))
                .Take(60).ToList();
        }
        catch { return []; }
    }

    /// <summary>Gönderilmiş belgelerin GİB durumunu sorgular (GetDocumentListGUID) ve kuyruk dosyalarına yazar;
    /// bu sorguda yeni hatalı olan belgeleri döndürür.</summary>
    public static (bool ok, string hata, int guncellenen, List<Kayit> yeniHatali) DurumSorgula(Ayarlar a, List<Kayit> kayitlar)
    {
        var yeniHatali = new List<Kayit>();
        int guncellenen = 0;
        // Only sent records with an ETTN are queried; an empty set succeeds without a network
        // call.
        kayitlar = kayitlar.Where(k => k.Durum == Gonderilen && !string.IsNullOrWhiteSpace(k.Ettn)).ToList();
        if (kayitlar.Count == 0) return (true, "", 0, yeniHatali);
        try
        {
            // Groups by the AppType used for status queries: 2 for e-Fatura and 3 otherwise,
            // unlike the 1 that Model uses when sending.
            foreach (var grup in kayitlar.GroupBy(k => k.Tip == "EFATURA" ? 2 : 3))
            {
                // Classes are captured before the update, so only records that move into class 3
                // in this call are reported as new.
                var once = grup.ToDictionary(k => k.No, GibSinif);
                var gidis = new JsonObject
                {
                    ["AppType"] = grup.Key,                                            // 2 = e-Fatura, 3 = e-Arşiv
                    ["GUIDList"] = new JsonArray(grup.Select(k => (JsonNode)k.Ettn.Trim()).ToArray())
                };
                string yanit = Api(a, 40).Post("GetDocumentListGUID", gidis.ToJsonString());
                int d = DurumIsle(yanit, grup.ToList());
                // If a group updates nothing and Sonuc reports failure, the whole run stops and
                // returns the counts gathered from earlier groups.
                if (d == 0 && Sonuc(yanit) is { ok: false } h) return (false, "GİB durumu alınamadı: " + Kes(h.hata, 200), guncellenen, yeniHatali);
                guncellenen += d;
                foreach (var k in grup.Where(k => k.GibTs > DateTime.Now.AddMinutes(-1)))       // bu turda güncellenenler
                {
                    Yaz(a, Gonderilen, k);
                    // Every record whose GibTs falls within the last minute is written back, and
                    // only a change into class 3 is added to the result and logged.
                    if (GibSinif(k) == 3 && once[k.No] != 3) { yeniHatali.Add(k); Gunluk(a, $"{k.No} GİB durumu: {k.GibDurum} {k.GibAciklama} · zarf {k.ZarfDurum} {k.ZarfAciklama}"); }
                }
            }
            return (true, "", guncellenen, yeniHatali);
        }
        catch (Exception ex) { return (false, "GİB durumu alınamadı: " + Kisa(ex), guncellenen, yeniHatali); }
    }

    public static int GonderilmeyenSayisi(Ayarlar a)
    {
        // Counts queued records plus failed records whose Hata does not start with "Gönderilmez",
        // that is, failures a resend may fix; a read error counts as 0.
        try { return Liste(a).Count(k => k.Durum == Bekleyen || (k.Durum == Hatali && !(k.Hata ?? "").StartsWith("Gönderilmez", StringComparison.Ordinal))); }
        catch { return 0; }
    }

    /// <summary>Gönderilmemiş bir belgenin nedenini ve yapılacak işi kullanıcıya açıklar.</summary>
    public static string NedenGonderilmedi(Ayarlar a, Kayit k)
    {
        // The stored reason is capped at 220 characters. The branches check, in order, the failed
        // folder, the connection settings, the automatic-send flag and the attempt count.
        string sebep = string.IsNullOrWhiteSpace(k.Hata) ? "" : " Neden: " + Kes(k.Hata, 220);
        if (k.Durum == Hatali)
            return $"{k.No} Hızlı Bilişim'e gönderilemedi (HATALI)." + (sebep.Length > 0 ? sebep : " Neden kaydedilmemiş.")
                 + "\nİşlemler › Belge › e-Belge Gönderimleri ekranında sorunu düzeltip «Gönder»e basın.";
        if (!Aktif(a))
            return $"{k.No} gönderilmeyi bekliyor: e-Belge bağlantı ayarı eksik.\n" +
                   "Ayarlar › e-Belge › Entegratör bölümünde kullanıcı adı ve parolayı girip Kaydet'e basın.";
        if (a.XV("entOtomatik") == "0")
            return $"{k.No} gönderilmeyi bekliyor: otomatik gönderim kapalı.\n" +
                   "İşlemler › Belge › e-Belge Gönderimleri ekranında «Gönder»e basın.";
        // Deneme 0 means no send has been attempted yet.
        if (k.Deneme == 0)
            return $"{k.No} sırada bekliyor, henüz gönderim denenmedi (bir dakika içinde kendiliğinden denenir).\n" +
                   "Beklemeden göndermek için: İşlemler › Belge › e-Belge Gönderimleri › «Gönder».";
        return $"{k.No} {k.Deneme} kez denendi, gönderilemedi (son deneme {k.SonDeneme:dd.MM HH:mm})." + sebep +
               "\nKendiliğinden yeniden denenecek. Beklemeden göndermek için: İşlemler › Belge › e-Belge Gönderimleri › «Gönder».";
    }

    // Aynı anda tek gönderim turu çalışır.
    static readonly System.Threading.SemaphoreSlim gonderKilit = new(1, 1);
    /// <summary>En son gönderim hatasının kısa açıklaması.</summary>
    public static string SonGonderimHatasi = "";

    /// <summary>Bekleyen (isteğe göre hatalı) belgeleri numara sırasıyla gönderir. Döner: gönderilen ve hatalı sayısı.</summary>
    public static (int gonderilen, int hata) BekleyenleriGonder(Ayarlar a, bool hatalilarDahil = false, bool hemen = false, bool otomatik = false)
    {
        if (!Aktif(a)) return (0, 0);
        // Wait(0) returns at once, so a second caller gets (0, 0) instead of blocking while a
        // round runs.
        if (!gonderKilit.Wait(0)) return (0, 0);     // başka bir gönderim turu sürüyor
        try
        {
            int gonderilen = 0, hata = 0;
            // Ordered by number so documents go out in numbering order; failed records join only
            // when hatalilarDahil is set.
            foreach (var k in Liste(a).Where(x => x.Durum == Bekleyen || (hatalilarDahil && x.Durum == Hatali)).OrderBy(x => x.No))
            {
                // başarısız denemeden sonra deneme sayısıyla artan bekleme (en çok 30 dakika)
                if (!hemen && k.Durum == Bekleyen && k.Deneme > 0 && DateTime.Now - k.SonDeneme < TimeSpan.FromMinutes(Math.Min(30, k.Deneme * 2))) continue;
                // otomatik turda denetimden geçmeyen belgeler yeniden denenmez
                if (otomatik && k.Durum == Hatali && (k.Hata ?? "").StartsWith("Gönderilmez", StringComparison.Ordinal)) continue;
                // Example of the backoff above: after 3 attempts a record waits 6 minutes from
                // SonDeneme, and from 15 attempts on the wait stays at 30 minutes. hemen skips the
                // wait.
                var (ok, mesaj) = Gonder(a, k);
                // Only the most recent failure text is kept in SonGonderimHatasi.
                if (ok) gonderilen++; else { hata++; SonGonderimHatasi = k.No + ": " + Kes(mesaj ?? "", 220); }

                // entegratöre bağlanılamıyorsa kalanlar denenmez
                if (!ok && (mesaj ?? "").StartsWith("Bağlantı:", StringComparison.Ordinal)) break;
            }
            return (gonderilen, hata);
        }
        finally { gonderKilit.Release(); }
    }

    /// <summary>Tek belgeyi Hızlı Bilişim'e gönderir ve sonucuna göre kuyruk klasörünü günceller.</summary>
    public static (bool ok, string mesaj) Gonder(Ayarlar a, Kayit k)
    {
        {
            // The check runs again because a record may come from HATALI or an older queue file;
            // failing it moves the record to HATALI without counting an attempt.
            var sorun = Denetle(k.Istek);
            if (sorun.Length > 0) { k.Hata = "Gönderilmez: " + sorun; Yaz(a, Hatali, k); Gunluk(a, $"{k.No} gönderilmedi: {sorun}"); return (false, k.Hata); }
        }
        // The counter and time are set before the network call, so the retry backoff also applies
        // when the call throws.
        k.Deneme++; k.SonDeneme = DateTime.Now;
        string mesaj; bool ok;
        // The endpoint takes an array, so the single stored body is wrapped in brackets.
        try { mesaj = Api(a, 40).Post("SendInvoiceModel", "[" + k.Istek + "]"); }
        catch (Exception ex) {
            // Transport errors keep the record queued with the "Bağlantı:" prefix, which also
            // stops the current BekleyenleriGonder round.
            k.Hata = "Bağlantı: " + Kisa(ex); Yaz(a, Bekleyen, k);      // bekleyende kalır — otomatik tur tekrar dener
            Gunluk(a, $"{k.No} gönderilemedi, sonra tekrar denenecek: {k.Hata}");
            return (false, k.Hata);
        }
        (ok, mesaj) = Sonuc(mesaj);
        // A failure that mentions token or Authorization keeps the record queued instead of moving
        // it to HATALI.
        if (!ok && (
            mesaj.Contains("token", StringComparison.OrdinalIgnoreCase) ||
            mesaj.Contains("Authorization", StringComparison.OrdinalIgnoreCase)))
        {
            k.Hata = "Hızlı girişi: " + mesaj; Yaz(a, Bekleyen, k);
            Gunluk(a, $"{k.No} gönderilemedi (giriş sorunu), sonra tekrar denenecek: {mesaj}");
            return (false, k.Hata);
        }
        // A "sistemde mevcut" rejection counts as success, so a document that was already accepted
        // ends up in GIDEN_BELGE.
        if (!ok && mesaj.Contains("sistemde mevcut", StringComparison.OrdinalIgnoreCase)) { ok = true; mesaj = "Zaten gönderilmiş (Hızlı: kayıt sistemde mevcut)."; }
        k.Hata = ok ? "" : mesaj;
        // A credit-related failure keeps the record queued, sets KontorBitti and sets the known
        // balance to 0.
        if (!ok && KontorMesaji(mesaj))                  // kontör bitti: belge bekleyende kalır
        { KontorBitti = true; KontorKalan = 0; Yaz(a, Bekleyen, k); Gunluk(a, $"{k.No} gönderilemedi: kontör bitti ({mesaj}). Kontör alınınca tekrar denenecek."); return (false, "Kontörünüz bitmiştir. " + mesaj); }
        // Success clears KontorBitti and lowers a known positive balance by one; an unknown (null)
        // balance stays null.
        if (ok) { KontorBitti = false; if (KontorKalan is > 0) KontorKalan = KontorKalan - 1; }
        // Any other failure moves the record to HATALI with the response text as its error.
        Yaz(a, ok ? Gonderilen : Hatali, k);
        Gunluk(a, ok ? $"{k.No} isimli fatura başarıyla gönderildi." : $"{k.No} gönderiminde hata: {mesaj}");
        return (ok, mesaj);
    }

    /// <summary>
    /// Gönderilmiş belgenin PDF'ini Hızlı Bilişim'den (GetDocumentFile) indirir; FATURA_PDF klasöründe saklanır
    /// ve daha önce indirilmişse yeniden istenmez.
    /// </summary>
    public static (bool ok, string yol) BelgePdf(Ayarlar a, Kayit k)
    {
        // For unsent records the second value is the explanation from NedenGonderilmedi instead of
        // a path.
        if (k.Durum != Gonderilen)
            return (false, NedenGonderilmedi(a, k));
        if (string.IsNullOrWhiteSpace(k.Ettn))
            return (false, "Faturanın ETTN numarası yok; görüntü istenemiyor.");

        try
        {
            string klasor = Path.Combine(Kok(a), "FATURA_PDF");
            Directory.CreateDirectory(klasor);
            // The file name keeps only letters, digits, "-" and "_" from the document number.
            string yol = Path.Combine(klasor, new string(k.No.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray()) + ".pdf");
            // An existing file over 1000 bytes is reused without a network call; a smaller file is
            // downloaded again.
            if (File.Exists(yol) && new FileInfo(yol).Length > 1000) return (true, yol);

            // Uses AppType 2 for e-Fatura and 3 otherwise, and escapes the ETTN for the query
            // string.
            string yanit = Api(a, 60).Get("GetDocumentFile", $"AppType={(k.Tip == "EFATURA" ? 2 : 3)}&Uuid={Uri.EscapeDataString(k.Ettn.Trim())}&Tur=PDF&IsDraft=false");
            var n = JsonNode.Parse(yanit);
            // IsSucceeded and DocumentFile are read only at the top level of the response.
            bool basarili = n?["IsSucceeded"]?.GetValue<bool>() ?? false;
            string belge = n?["DocumentFile"]?.GetValue<string>() ?? "";
            if (!basarili || belge.Length == 0)
                return (false, "Hızlı Bilişim faturanın görüntüsünü vermedi: " + Kes(n?["Message"]?.GetValue<string>() ?? "boş yanıt", 200) +
                    " (fatura yeni gönderildiyse bir dakika sonra yeniden deneyin)");
            // The content arrives as base64; invalid base64 throws and is reported by the catch
            // below.
            byte[] pdf = Convert.FromBase64String(belge);
            // The first four bytes must be the %PDF signature, and data shorter than 5 bytes is
            // also rejected.
            if (pdf.Length < 5 || pdf[0] != '%' || pdf[1] != 'P' || pdf[2] != 'D' || pdf[3] != 'F')
                return (false, "Hızlı Bilişim'den gelen dosya PDF değil.");
            File.WriteAllBytes(yol, pdf);
            Gunluk(a, $"{k.No} PDF indirildi ({pdf.Length / 1024} KB)");
            return (true, yol);
        }
        catch (Exception ex) { return (false, "Fatura görüntüsü alınamadı: " + Kisa(ex)); }
    }

    public static (bool ok, string yol) Onizle(Ayarlar a, Kayit k)
    {
        var sorun = Denetle(k.Istek);
        if (sorun.Length > 0) return (false, "Gönderilmez: " + sorun);
        try
        {
            // Works on a parsed copy with IsPreview set to true; the stored Istek and the record's
            // folder stay unchanged.
            var gidis = JsonNode.Parse(k.Istek).AsObject();
            gidis["IsPreview"] = true;
            var (ok, mesaj) = Sonuc(Api(a, 40).Post("SendInvoiceModel", "[" + gidis.ToJsonString() + "]"));
            Gunluk(a, $"{k.No} önizleme: {(ok ? "uygun" : "hata: " + mesaj)}");
            return (ok, ok ? "Hızlı faturayı kabul etti (önizleme, GİB'e gönderilmedi)." : mesaj);
        }
        catch (Exception ex) { return (false, "Bağlantı: " + Kisa(ex)); }
    }

    // --- kontör ---
    public static int? KontorKalan;                       // bilinen kalan kontör; her başarılı gönderimde bir azalır
    public static DateTime KontorTs;
    /// <summary>
    /// Set when a send reports missing credit or a refresh returns 0 or less; cleared by a
    /// successful send or a positive refresh.
    /// </summary>
    public static bool KontorBitti;
    /// <summary>
    /// At or below this many credits, KontorMetni switches to the warning level.
    /// </summary>
    public const int KontorAzSiniri = 50;
    /// <summary>
    /// Error text from the last refresh; cleared on success and shown by KontorMetni when no count
    /// is known.
    /// </summary>
    public static string KontorHata = "";

    /// <summary>Yanıttan kalan kontör sayısını çıkarır (düz sayı, remainCredit ya da kontör/kredi/kalan adlı alan).</summary>
    public static int? KontorCoz(string yanit)
    {
        // Depth-first search for the first scalar whose lowercased key contains kontor, kontör,
        // credit, count or kalan. Numbers and numeric strings are parsed with invariant culture
        // and truncated, so "12.9" gives 12.
        int? Ara(JsonNode x)
        {
            if (x is JsonObject o)
            {
                foreach (var p in o)
                {
                    string ad = p.Key.ToLowerInvariant();
                    if (p.Value is JsonValue v
                        && (ad.Contains("kontor") || ad.Contains("kontör") || ad.Contains("credit") || ad.Contains("count") || ad.Contains("kalan"))
                        && decimal.TryParse(v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d))
                        return (int)d;
                    if (p.Value != null && Ara(p.Value) is int alt) return alt;
                }
            }
            else if (x is JsonArray dizi)
            {
                foreach (var e in dizi)
                    if (e != null && Ara(e) is int alt) return alt;
            }
            return null;
        }
        // A bare number, quoted or not, is returned before any JSON parsing.
        if (int.TryParse((yanit ?? "").Trim().Trim('"'), out int sayi)) return sayi;
        JsonNode n;
        try { n = JsonNode.Parse(yanit); } catch { return null; }
        // A remainCredit value anywhere in the tree takes precedence over the keyword search.
        string kalan = Degerler(n, "remainCredit").FirstOrDefault();
        if (kalan != null && decimal.TryParse(kalan, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal k)) return (int)k;
        return Ara(n);
    }

    /// <summary>Kalan kontörü Hızlı'dan sorar: KontorKalan, KontorTs, KontorHata ve KontorBitti tazelenir.
    /// Dönüş: (sorgulandı mı, gösterilecek metin ya da hata).</summary>
    public static (bool ok, string mesaj) KontorYenile(Ayarlar a)
    {
        // Tried or not, the time is stamped so the 30-minute background refresh does not retry at once.
        KontorTs = DateTime.Now;
        try
        {
            // Asks GetCreditCount with AppType 1 and a 20-second limit.
            string yanit = Api(a, 20).Get("GetCreditCount", "AppType=1");
            int? kalan = KontorCoz(yanit);
            // When no count is found, the text comes from Sonuc if the call failed, or a fixed
            // text plus the first 200 characters if it claimed success.
            if (kalan is not int k)
            {
                var (ok, hata) = Sonuc(yanit);
                KontorHata = ok ? "Yanıtta kontör bilgisi yok: " + Kes(yanit, 200) : hata;
                return (false, KontorHata);
            }
            // A count of 0 or less marks credits as used up.
            KontorKalan = k; KontorBitti = k <= 0; KontorHata = "";
            return (true, KontorMetni(a).metin);
        }
        catch (Exception ex) { KontorHata = Kisa(ex); return (false, KontorHata); }
    }

    public static bool KontorMesaji(string m)
    {
        // Matches on lowercase text: "kredi" counts only together with "yeters", while any mention
        // of "credit" matches on its own.
        string s = (m ?? "").ToLowerInvariant();
        return s.Contains("kontör") || s.Contains("kontor") || (s.Contains("kredi") && s.Contains("yeters")) || s.Contains("credit");
    }

    public static bool VergiNoGecerli(string s)
    {
        // Only the number of digits is checked, not a checksum.
        int n = Rakam(s).Length;
        return n == 10 || n == 11;
    }

    /// <summary>Kontör durumu metni ve seviyesi (0 = normal, 1 = uyarı, 2 = bitti).</summary>
    public static (string metin, int seviye) KontorMetni(Ayarlar a)
    {
        if (a.XV("integrator") != Hizli) return ("—", 0);
        // "is <= 0" is false for null, so an unknown balance falls through to the later branches.
        if (KontorBitti || KontorKalan is <= 0) return ("Kontörünüz bitti", 2);
        // For example, 50 gives "50 kontör kaldı (azaldı)" at level 1, while 51 gives level 0 with
        // no note.
        if (KontorKalan is int kalan)
            return ($"{kalan:N0} kontör kaldı" + (kalan <= KontorAzSiniri ? " (azaldı)" : ""), kalan <= KontorAzSiniri ? 1 : 0);
        // Without a count, the refresh error is shown, then the first missing setting, each cut to
        // 70 characters.
        if (KontorHata.Length > 0) return ("Sorgulanamadı: " + Kes(KontorHata, 70), 1);
        var eksik = BaglantiEksikleri(a);
        if (eksik != null && eksik.Count > 0) return (Kes(eksik[0], 70), 1);
        return ("Sorgulanıyor…", 0);
    }

    /// <summary>Giriş ve kontör sorgusunu dener; sonucu kullanıcıya gösterilecek metin olarak döner.</summary>
    public static (bool ok, string mesaj) BaglantiTesti(Ayarlar a)
    {
        // Any entOrtam value other than TEST is reported as the live environment.
        string ortam = a.XV("entOrtam") == "TEST" ? "TEST" : "CANLI";
        if (AgYasak || Tanitim.Acik) return (false, "Tanıtım / test modunda e-Belge gönderimi kapalı");
        // Forces a new login so the test reflects the current settings rather than a cached token.
        try { Token(a, 20, yenile: true); }
        catch (Exception ex)
        {
            string hata = Kisa(ex);
            // Error text containing "500" gets an explanation about the environment choice or
            // service permission; other errors get a general hint to check the credentials.
            return (false, "1) Giriş: BAŞARISIZ (" + ortam + " ortamı)\n" + hata + "\n" + (hata.Contains("500")
                ? "Hızlı'nın sunucusu girişi işlerken hata verdi. Çoğunlukla: ortam yanlış seçili (anahtarlar TEST için verilmişken CANLI seçili ya da tersi) ya da bu kullanıcıya web servis yetkisi açılmamış."
                : "Kullanıcı adı, parola ve ortam (CANLI / TEST) seçimini kontrol edin."));
        }
        // The credit query runs only after a successful login; if it fails the test still counts
        // as passed, with the credit line marked unreadable.
        var (kontorOk, kontorMesaj) = KontorYenile(a);
        string hesap = HesapVal("MusteriAdi").Length > 0 || HesapVal("VknTckn").Length > 0
            ? " · hesap: " + Kes(HesapVal("MusteriAdi"), 60) + (HesapVal("VknTckn").Length > 0 ? " (" + HesapVal("VknTckn") + ")" : "")
            : "";
        string firmaNo = Rakam(a.FirmVal("vergiNo"));
        // Warns when the account's 10- or 11-digit number differs from the firm's vergiNo setting
        // after both are reduced to digits.
        string uyari = VergiNoGecerli(HesapVal("VknTckn")) && firmaNo != Rakam(HesapVal("VknTckn"))
            ? " · DİKKAT: Firma bilgileri'ndeki vergi no (" + (firmaNo.Length > 0 ? firmaNo : "boş") + ") bu hesabınkiyle aynı değil; «Firma bilgilerini Hızlı'dan al» ile düzeltin."
            : "";
        if (kontorOk)
            return (true, "1) Giriş: tamam (" + ortam + " ortamı)" + hesap + "\n2) Kontör: "
                + (KontorKalan is int kalan ? kalan.ToString("N0") + " kontör kaldı" : kontorMesaj) + uyari);
        return (true, "1) Giriş: tamam (" + ortam + " ortamı)" + hesap + "\n2) Kontör: OKUNAMADI · " + Kes(kontorMesaj, 160) + uyari);
    }

    /// <summary>Hızlı yanıtının sonucu: IsSucceeded / Succeeded / IsSuccess alanlarının hepsi true ise başarılı;
    /// Message / ErrorMessage metinleri birleştirilir.</summary>
    public static (bool ok, string hata) Sonuc(string yanit)
    {
        JsonNode n;
        try { n = JsonNode.Parse(yanit); } catch { return (false, "Beklenmeyen yanıt: " + Kes(yanit, 300)); }
        // Every success flag found anywhere in the tree is collected; Degerler lowercases
        // non-string values, so a JSON true arrives as "true".
        var basari = Degerler(n, "IsSucceeded").Concat(Degerler(n, "Succeeded")).Concat(Degerler(n, "IsSuccess")).ToList();
        string mesaj = string.Join(" · ", Degerler(n, "Message").Concat(Degerler(n, "ErrorMessage")).Where(x => x.Length > 0).Distinct());
        // A response with no success flag at all is a failure.
        if (basari.Count == 0) return (false, "Yanıtta sonuç bilgisi yok: " + Kes(yanit, 300));
        // All flags must equal "true" exactly, so one nested false, or a string "True", fails the
        // whole response.
        bool ok = basari.All(x => x == "true");
        // Success without a message gives "Gönderildi."; failure without a message gives the raw
        // body cut to 300 characters.
        return (ok, ok ? (mesaj.Length > 0 ? mesaj : "Gönderildi.") : (mesaj.Length > 0 ? mesaj : Kes(yanit, 300)));
    }

    /// <summary>JSON ağacında adı eşleşen (büyük/küçük harf ayırmadan) tüm değerler; metin olmayanlar küçük harfli JSON yazımıyla.</summary>
    static IEnumerable<string> Degerler(JsonNode n, string ad)
    {
        if (n is JsonObject o)
        {
            foreach (var alan in o)
            {
                // A matching key yields its scalar value. Matching objects or arrays yield nothing
                // themselves but are still searched below.
                if (string.Equals(alan.Key, ad, StringComparison.OrdinalIgnoreCase) && alan.Value is JsonValue v)
                    yield return v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString().ToLowerInvariant();
                // Recursion continues into every child, matched ones included, so values come out
                // depth first in document order.
                if (alan.Value != null)
                    foreach (var alt in Degerler(alan.Value, ad)) yield return alt;
            }
        }
        else if (n is JsonArray dizi)
        {
            foreach (var e in dizi)
                if (e != null)
                    foreach (var alt in Degerler(e, ad)) yield return alt;
        }
    }

    public static string Adres(Ayarlar a)
    {
        // A configured entServis takes precedence and always ends in exactly one slash; otherwise
        // entOrtam TEST selects the built-in test endpoint and any other value the live one.
        string servis = a.XV("entServis").Trim();
        return servis.Length > 0 ? servis.TrimEnd('/') + "/" : (a.XV("entOrtam") == "TEST" ? "https://econnecttest.hizliteknoloji.com.tr/HizliApi/RestApi/" : "https://econnect.hizliteknoloji.com.tr/HizliApi/RestApi/");
    }

    static HizliIstemci Api(Ayarlar a, int zamanAsimiSn = 40)
    {
        // Each call builds a new client. The token callback passes the same timeout to Token, so a
        // login triggered inside a request waits no longer than that request.
        if (AgYasak || Tanitim.Acik) throw new InvalidOperationException("Tanıtım / test modunda e-Belge gönderimi kapalı");
        return new HizliIstemci(Adres(a), zamanAsimiSn, yenile => Token(a, zamanAsimiSn, yenile));   // yenile yalnız token reddedilince true gelir
    }

    /// <summary>
    /// Hızlı Bilişim'den dosya indirir (GET yöntem/?sorgu → hedef dosya); mbIlerleme indirilen MB'ı bildirir.
    /// </summary>
    public static (bool ok, string hata) DosyaIndir(Ayarlar a, string yontem, string sorgu, string hedef, Action<int> mbIlerleme = null)
    {
        // Any exception, including HTTP status errors from the client, becomes a failure text
        // instead of being thrown.
        try { Api(a, 60).Indir(yontem, sorgu, hedef, mbIlerleme); return (true, ""); }
        catch (Exception ex) { return (false, "Hızlı Bilişim'den indirilemedi: " + Kisa(ex)); }
    }

    /// <summary>
    /// Turns blank text into null so optional JSON fields are sent as null rather than as empty
    /// strings.
    /// </summary>
    static string Bos(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Returns at most the first n characters; null gives an empty string.
    /// </summary>
    internal static string Kes(string s, int n) => (s ?? "").Length <= n ? s ?? "" : s[..n];

    /// <summary>
    /// Per-request timeouts surface as cancellation exceptions and get a fixed hint; other errors
    /// show the innermost exception's message.
    /// </summary>
    static string Kisa(Exception ex)
        => ex is TaskCanceledException or OperationCanceledException ? "zaman aşımı (internet bağlantısını kontrol edin)" : ex.GetBaseException().Message;

    static string Uclu(int n)
    {
        // Words for 0 to 999 with no spaces; a hundreds digit of 1 gives just YÜZ. For example,
        // 125 gives YÜZYİRMİBEŞ and 342 gives ÜÇYÜZKIRKİKİ.
        int yuz = n / 100, on = n / 10 % 10, bir = n % 10;
        return (yuz == 0 ? "" : (yuz == 1 ? "" : birler[yuz]) + "YÜZ") + onlar[on] + birler[bir];
    }

    /// <summary>Tutarı yazıyla yazar (ör. "YÜZYİRMİBEŞ TL, ELLİ KR").</summary>
    public static string YaziIle(decimal tutar)
    {
        string Sayi(long n)
        {
            // Zero is written as SIFIR; that case only arises for the lira part, because zero
            // kuruş is left out.
            if (n == 0) return "SIFIR";
            string[] gruplar = ["", "BİN", "MİLYON", "MİLYAR", "TRİLYON"];
            string s = ""; int gr = 0;
            while (n > 0)
            {
                int p = (int)(n % 1000);
                // Groups of three digits from the right get their scale word, and a thousands
                // group of exactly 1 says BİN alone. For example, 1500 gives BİNBEŞYÜZ and 2001
                // gives İKİBİNBİR.
                if (p != 0) s = (gr == 1 && p == 1 ? "" : Uclu(p)) + gruplar[gr] + s;
                n /= 1000; gr++;
            }
            return s;
        }
        // The sign is dropped after Fmt.R2, so negative amounts are written the same as positive
        // ones.
        tutar = Math.Abs(Fmt.R2(tutar));
        long lira = (long)Math.Floor(tutar);
        // Kuruş comes from the fractional part: 125.50 gives YÜZYİRMİBEŞ TL, ELLİ KR, and zero
        // kuruş leaves out the second part.
        int kurus = (int)Math.Round((tutar - lira) * 100);
        return Sayi(lira) + " TL" + (kurus > 0 ? ", " + Sayi(kurus) + " KR" : "");
    }

    /// <summary>
    /// The index is the digit value; position 0 is empty so zeros add no word.
    /// </summary>
    static readonly string[] birler = ["", "BİR", "İKİ", "ÜÇ", "DÖRT", "BEŞ", "ALTI", "YEDİ", "SEKİZ", "DOKUZ"];
    static readonly string[] onlar = ["", "ON", "YİRMİ", "OTUZ", "KIRK", "ELLİ", "ALTMIŞ", "YETMİŞ", "SEKSEN", "DOKSAN"];

    public record MukellefDetayi(string Unvan, string VergiDairesi, string Adres, string Ilce, string Il);

    public class Kayit
    {
        public long DocId;
        public int BelgeNo;
        public decimal Tutar;
        public DateTime Ts;
        /// <summary>
        /// Time of the last send attempt; BekleyenleriGonder measures the retry wait from it.
        /// </summary>
        public DateTime SonDeneme;
        /// <summary>
        /// Number of send attempts; Gonder raises it before each network try.
        /// </summary>
        public int Deneme;
        /// <summary>
        /// Set to the current time whenever DurumIsle stores a status.
        /// </summary>
        public DateTime GibTs;
        public string No = "";
        public string Tip = "";
        public string Ettn = "";
        public string Cari = "";
        public string Vkn = "";
        public string Kasa = "";
        public string Hata = "";
        /// <summary>
        /// Serialised model body built once at queue time; Gonder and Onizle send this text, so
        /// later changes to the receipt do not affect it.
        /// </summary>
        public string Istek = "";
        /// <summary>
        /// -1 means no status has been received yet, and GibSinif then returns 0.
        /// </summary>
        public int GibDurum = -1;
        public int ZarfDurum = -1;
        public string GibAciklama = "";
        public string ZarfAciklama = "";
        /// <summary>
        /// Kept in memory only; Liste fills it from the folder a file was read from.
        /// </summary>
        [JsonIgnore]
        public string Durum = "";
    }

    /// <summary>Hızlı Bilişim REST istemcisi: Bearer token ile istek; token reddedilirse yenilenip bir kez yinelenir.</summary>
    sealed class HizliIstemci
    {
        readonly string kok;
        readonly int sn;
        /// <summary>
        /// Token supplier; an argument of true asks for a forced fresh login.
        /// </summary>
        readonly Func<bool, string> tokenAl;
        /// <summary>
        /// One HttpClient shared by all instances with its own timeout disabled; each request gets
        /// its own cancellation deadline instead.
        /// </summary>
        static readonly HttpClient http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        public HizliIstemci(string kok, int sn, Func<bool, string> tokenAl)
        {
            this.kok = kok;
            this.sn = sn;
            this.tokenAl = tokenAl;
        }

        /// <summary>Tokensız POST (Login / UtilEncrypt); yanıt gövdesi ize yazılmaz.</summary>
        public static string Ham(string kok, string yontem, string json, int sn)
        {
            // Tokenless POST to the method name appended to the base address.
            using var istek = new HttpRequestMessage(HttpMethod.Post, kok + yontem)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            // gizli keeps the body out of the trace and records only the success flag and message.
            return Gonder(istek, sn, gizli: true);
        }

        HttpRequestMessage Istek(HttpMethod m, string yol, bool yenile)
        {
            var istek = new HttpRequestMessage(m, kok + yol);
            // The token supplier is called each time a request is built, so a cached token is
            // reused and a new login happens only when yenile is true.
            istek.Headers.TryAddWithoutValidation("Authorization", "Bearer " + tokenAl(yenile));
            istek.Headers.TryAddWithoutValidation("cache-control", "no-cache");
            return istek;
        }

        string Dene(Func<bool, HttpRequestMessage> kur)
        {
            try
            {
                // The first try uses the cached token. An HttpRequestException with status 401, or
                // a short failure body that mentions token, leads to exactly one retry with a
                // fresh login, whose result or exception is final.
                string yanit = Gonder(kur(false), sn);
                if (!TokenReddi(yanit)) return yanit;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized) { }
            return Gonder(kur(true), sn);
        }

        /// <summary>
        /// A body counts as a token rejection only if it is under 600 characters and contains both
        /// the exact text "IsSucceeded":false and the word token; longer or differently spaced
        /// bodies are not treated as rejections.
        /// </summary>
        static bool TokenReddi(string yanit)
            => yanit.Length < 600 && yanit.Contains("\"IsSucceeded\":false") && yanit.Contains("token", StringComparison.OrdinalIgnoreCase);

        static string Gonder(HttpRequestMessage r, int sn, bool gizli = false)
        {
            if (AgYasak || Tanitim.Acik) throw new InvalidOperationException("Tanıtım / test modunda e-Belge gönderimi kapalı");
            // Per-request deadline in seconds; when it expires, Send throws a cancellation
            // exception, which Kisa turns into the timeout hint.
            using var zaman = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(sn));
            HttpResponseMessage yanit;
            try { yanit = http.Send(r, zaman.Token); }
            catch (Exception ex)
            {
                // Transport failures are traced with method, path and query, then rethrown
                // unchanged.
                Iz($"{r.Method} {r.RequestUri?.AbsolutePath}{r.RequestUri?.Query} → bağlantı hatası: {ex.GetBaseException().Message}");
                throw;
            }
            using (yanit)
            using (var okuyucu = new StreamReader(yanit.Content.ReadAsStream()))
            {
                string govde = okuyucu.ReadToEnd();
                // The trace summary flattens line breaks and keeps at most 1500 characters.
                string ozet = Kes(govde.Replace("\r", " ").Replace("\n", " "), 1500);
                if (gizli)
                {
                    ozet = "(içerik yazılmadı)";
                    try
                    {
                        var n = JsonNode.Parse(govde);
                        ozet = "IsSucceeded=" + (Degerler(n, "IsSucceeded").FirstOrDefault() ?? "?") + " · " + Kes(Degerler(n, "Message").FirstOrDefault() ?? "", 300);
                    }
                    catch (Exception ex) { Log.Sessiz(ex, "Gonder"); }
                }
                Iz($"{r.Method} {r.RequestUri?.AbsolutePath}{r.RequestUri?.Query} → HTTP {(int)yanit.StatusCode} {yanit.ReasonPhrase} · {ozet}");
                // Statuses 401 and 403 become a credentials message. Any other non-success status
                // includes up to 200 characters of the body, unless the body starts with "<" like
                // markup.
                if (yanit.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    throw new HttpDurumHatasi("Kullanıcı adı veya şifre hatalı (HTTP " + (int)yanit.StatusCode + ").", null, yanit.StatusCode);
                if (!yanit.IsSuccessStatusCode)
                    throw new HttpDurumHatasi("Hızlı servisi HTTP " + (int)yanit.StatusCode + " döndü"
                        + (govde.Trim().Length > 0 && !govde.TrimStart().StartsWith("<") ? ": " + Kes(govde, 200) : ".")
                        + " Ayrıntı: LOG\\E-BELGE", null, yanit.StatusCode);
                return govde;
            }
        }

        public void Indir(string yontem, string sorgu, string hedef, Action<int> mbIlerleme)
        {
            if (AgYasak || Tanitim.Acik) throw new InvalidOperationException("Tanıtım / test modunda e-Belge gönderimi kapalı");
            // In practice the loop runs at most twice: a 401 on the first try continues with a
            // forced token refresh, and anything else either throws or returns.
            for (int deneme = 0; ; deneme++)
            {
                using var istek = Istek(HttpMethod.Get, yontem + "/?" + sorgu, deneme > 0);
                // 120 seconds covers connecting and receiving headers; ResponseHeadersRead lets
                // the body be streamed instead of buffered in memory.
                using var zaman = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(120));
                using var yanit = http.Send(istek, HttpCompletionOption.ResponseHeadersRead, zaman.Token);
                Iz($"GET {istek.RequestUri?.AbsolutePath}{istek.RequestUri?.Query} → HTTP {(int)yanit.StatusCode} {yanit.ReasonPhrase} · (dosya, {yanit.Content.Headers.ContentLength?.ToString() ?? "?"} bayt)");
                if (yanit.StatusCode == HttpStatusCode.Unauthorized && deneme == 0) continue;   // token yenilenip bir kez daha denenir
                if (!yanit.IsSuccessStatusCode)
                    throw new HttpDurumHatasi("Hızlı servisi HTTP " + (int)yanit.StatusCode + " döndü. Ayrıntı: LOG\\E-BELGE", null, yanit.StatusCode);
                using var akis = yanit.Content.ReadAsStream(zaman.Token);
                // File.Create truncates any existing target file before writing.
                using var dosya = File.Create(hedef);
                var tampon = new byte[65536];
                long toplam = 0;
                int sonMb = -1;
                while (true)
                {
                    // Each read gets a fresh 60-second deadline, so a slow but steady download
                    // continues while a stalled one is cancelled.
                    zaman.CancelAfter(TimeSpan.FromSeconds(60));
                    int okunan = akis.ReadAsync(tampon.AsMemory(0, tampon.Length), zaman.Token).AsTask().GetAwaiter().GetResult();
                    if (okunan <= 0) return;
                    dosya.Write(tampon, 0, okunan);
                    toplam += okunan;
                    // Progress uses decimal megabytes (1,000,000 bytes) and fires once per new
                    // whole value, starting with 0 after the first read.
                    int mb = (int)(toplam / 1000000);
                    if (mb != sonMb) { sonMb = mb; mbIlerleme?.Invoke(mb); }
                    // Downloads that exceed 1.5 billion bytes stop with an exception.
                    if (toplam > 1500000000) throw new InvalidDataException("Dosya beklenenden çok büyük.");
                }
            }
        }

        /// <summary>
        /// GET puts the query after "/?", for example GetCreditCount/?AppType=1.
        /// </summary>
        public string Get(string yontem, string sorgu)
            => Dene(yenile => Istek(HttpMethod.Get, yontem + "/?" + sorgu, yenile));

        /// <summary>
        /// The request, including its content, is rebuilt for each attempt, because an
        /// HttpRequestMessage cannot be sent twice.
        /// </summary>
        public string Post(string yontem, string json)
            => Dene(yenile =>
            {
                var istek = Istek(HttpMethod.Post, yontem + "/", yenile);
                istek.Content = new StringContent(json, Encoding.UTF8, "application/json");
                return istek;
            });
    }
}
