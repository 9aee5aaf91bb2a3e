// e-Belge entegratörünün (Hızlı Bilişim REST servisi, EBelge.HizliIstemci ve EfMukellef.Guncelle'nin konuştuğu)
// yerine geçen küçük HTTP sunucusu. Gerçek servis burada yok. Yalnız 127.0.0.1'de dinler.
//   mono EBelgeEntegratoru.exe [port=8768] [--apikey K] [--secret S] [--kullanici U] [--parola P]
//        [--vkn V] [--unvan "Firma"] [--gb urn:mail:…] [--kontor 100] [--islem-sn 2] [--mukellefler mukellefler.tsv]
// Adres: http://127.0.0.1:<port>/HizliApi/RestApi/ — program buna ayar entServis ile yöneltilir.
// Yöntemler: UtilEncrypt (kullanıcı/parolayı SecretKey ile AES'le şifreler), Login (şifreli bilgileri çözer, denetler,
// HMAC imzalı JWT biçimli oturum anahtarı ve hesap bilgileri verir; diğer her yöntem bu anahtarı ister, yoksa 401),
// SendInvoiceModel (denetler, UUID/LocalId ile saklar, aynı LocalId "sistemde mevcut", her gönderim bir kontör;
// kontör bitince "kontör yetersiz"; IsPreview saklamaz), GetDocumentListGUID (belge --islem-sn boyunca işleniyor,
// sonra iletildi), GetDocumentFile (saklanan faturadan PDF), GetCreditCount (kalan kontör), GetGibUserList,
// MukellefBilgisiSorgulama, GetGibUserFile (hepsi mükellef dosyasından; sonuncusu XML'in zip'i).
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EBelgeEntegratoru;

public sealed class Ayar
{
    public string ApiKey = "DENEME-APIKEY", SecretKey = "DENEME-SECRET", Kullanici = "deneme", Parola = "deneme123";
    public string Vkn = "1111111111", Unvan = "DENEME MARKET LTD. ŞTİ.", Gb = "urn:mail:defaultgb@deneme.com.tr";
    public int Kontor = 100;
    public int IslemSn = 2;
    public string MukellefDosya = "";
}

public sealed class Sunucu : IDisposable
{
    sealed class Mukellef { public string Vkn = "", Unvan = "", Alias = "", VergiDairesi = "", Il = "", Ilce = "", Mahalle = "", Cadde = "", Kapi = ""; }
    sealed class Belge { public int AppType; public string Uuid = "", LocalId = ""; public DateTime Alindi; public JsonNode Model = null!; }

    private readonly HttpListener dinleyici = new();
    private readonly Ayar ayar;
    private readonly byte[] tokenGizli = new byte[32];
    private readonly List<Mukellef> mukellefler = new();
    private readonly Dictionary<string, Belge> belgeler = new(StringComparer.OrdinalIgnoreCase);   // UUID → belge
    private readonly Dictionary<string, string> yerelNo = new(StringComparer.OrdinalIgnoreCase);   // LocalId → UUID
    private readonly object kilit = new();
    private int kontor;
    public string Adres { get; }

    public Sunucu(int port, Ayar ayar)
    {
        this.ayar = ayar;
        kontor = ayar.Kontor;
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(tokenGizli);
        if (ayar.MukellefDosya.Length > 0)
            foreach (var satir in File.ReadAllLines(ayar.MukellefDosya, Encoding.UTF8))
            {
                if (satir.Trim().Length == 0 || satir.StartsWith("#")) continue;
                var p = satir.Split('\t');
                string A(int i) => i < p.Length ? p[i].Trim() : "";
                mukellefler.Add(new Mukellef { Vkn = A(0), Unvan = A(1), Alias = A(2), VergiDairesi = A(3), Il = A(4), Ilce = A(5), Mahalle = A(6), Cadde = A(7), Kapi = A(8) });
            }
        dinleyici.Prefixes.Add("http://127.0.0.1:" + port + "/");
        dinleyici.Start();
        Adres = "http://127.0.0.1:" + port + "/HizliApi/RestApi/";
        Task.Run(Dongu);
    }

    private async Task Dongu()
    {
        while (dinleyici.IsListening)
        {
            HttpListenerContext b;
            try { b = await dinleyici.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Cevapla(b));
        }
    }

    private void Cevapla(HttpListenerContext b)
    {
        // Yöntem adı yolun son parçasıdır: ".../Login", ".../SendInvoiceModel/", ".../GetGibUserList/?…".
        string yontem = (b.Request.Url?.AbsolutePath ?? "").TrimEnd('/').Split('/').Last();
        int kod = 200;
        try
        {
            string govde;
            using (var r = new StreamReader(b.Request.InputStream, Encoding.UTF8)) govde = r.ReadToEnd();
            var sorgu = b.Request.QueryString;
            if (yontem is not ("Login" or "UtilEncrypt") && !TokenGecerli(b.Request.Headers["Authorization"]))
            {
                kod = 401;
                Yaz(b, kod, "application/json; charset=utf-8", "{\"IsSucceeded\":false,\"Message\":\"token geçersiz ya da süresi dolmuş\"}");
            }
            else if (yontem == "GetGibUserFile")
            {
                if (sorgu["Type"] != "PK_Yeni_Format") { kod = 400; Yaz(b, kod, "application/json; charset=utf-8", Json(new JsonObject { ["IsSucceeded"] = false, ["Message"] = "Type desteklenmiyor" })); }
                else Yaz(b, kod, "application/zip", MukellefZip());
            }
            else
            {
                JsonNode? cevap;
                (kod, cevap) = Isle(yontem, b.Request.HttpMethod, sorgu, govde);
                Yaz(b, kod, "application/json; charset=utf-8", Json(cevap));
            }
        }
        catch (Exception ex)
        {
            kod = 500;
            Console.WriteLine("hata: " + ex);
            try { Yaz(b, kod, "application/json; charset=utf-8", Json(new JsonObject { ["IsSucceeded"] = false, ["Message"] = "Sunucu hatası: " + ex.Message })); } catch { }
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {b.Request.HttpMethod} {b.Request.Url?.PathAndQuery} → {kod}");
    }

    private static string Json(JsonNode? n) => n?.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) ?? "null";

    private static void Yaz(HttpListenerContext b, int kod, string tur, string metin) => Yaz(b, kod, tur, Encoding.UTF8.GetBytes(metin));

    private static void Yaz(HttpListenerContext b, int kod, string tur, byte[] bayt)
    {
        b.Response.StatusCode = kod;
        b.Response.ContentType = tur;
        b.Response.ContentLength64 = bayt.Length;
        b.Response.OutputStream.Write(bayt, 0, bayt.Length);
        b.Response.Close();
    }

    static JsonObject Hata(string mesaj) => new() { ["IsSucceeded"] = false, ["Message"] = mesaj };

    private (int, JsonNode?) Isle(string yontem, string metot, System.Collections.Specialized.NameValueCollection sorgu, string govde)
    {
        JsonNode? g = null;
        if (metot == "POST")
            try { g = JsonNode.Parse(govde); } catch { return (400, Hata("İstek gövdesi JSON değil")); }
        string S(string ad) => g is JsonObject o && o[ad] is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";
        switch (yontem)
        {
            case "UtilEncrypt":
                if (S("secretKey") != ayar.SecretKey) return (200, Hata("SecretKey hatalı"));
                if (S("username").Length == 0 || S("password").Length == 0) return (200, Hata("Kullanıcı adı ve parola gerekli"));
                return (200, new JsonObject { ["IsSucceeded"] = true, ["Message"] = "", ["username"] = Sifrele(S("username")), ["password"] = Sifrele(S("password")) });

            case "Login":
                if (S("apiKey") != ayar.ApiKey) return (200, Hata("ApiKey tanınmadı"));
                if (Coz(S("username")) != ayar.Kullanici || Coz(S("password")) != ayar.Parola)
                    return (200, Hata("Kullanıcı adı veya şifre hatalı"));
                return (200, new JsonObject
                {
                    ["IsSucceeded"] = true, ["Message"] = "Giriş başarılı", ["token"] = TokenUret(ayar.Kullanici),
                    ["VknTckn"] = ayar.Vkn, ["MusteriAdi"] = ayar.Unvan, ["eFaturaGb"] = ayar.Gb, ["eIrsaliyeGb"] = "",
                    ["Telefon"] = "", ["Email"] = "", ["WebSitesi"] = "", ["VergiDairesi"] = "", ["Il"] = "", ["Ilce"] = "", ["Adres"] = "",
                });

            case "GetCreditCount":
                lock (kilit) return (200, new JsonObject { ["IsSucceeded"] = true, ["Message"] = "", ["remainCredit"] = kontor });

            case "GetGibUserList":
            {
                string no = sorgu["Identifier"] ?? "";
                var m = mukellefler.FirstOrDefault(x => x.Vkn == no && x.Alias.Length > 0);
                var liste = new JsonArray();
                if (m != null)
                    liste.Add(new JsonObject { ["Identifier"] = m.Vkn, ["Title"] = m.Unvan, ["Alias"] = m.Alias, ["Type"] = "PK", ["AppType"] = 1 });
                return (200, new JsonObject { ["IsSucceeded"] = true, ["Message"] = "", ["users"] = liste });
            }

            case "MukellefBilgisiSorgulama":
            {
                if (S("meslekMensubuKey").Length == 0) return (200, Hata("Meslek mensubu anahtarı gerekli"));
                var m = mukellefler.FirstOrDefault(x => x.Vkn == S("vknTckn"));
                if (m == null) return (200, Hata("Kayıt bulunamadı"));
                return (200, new JsonObject
                {
                    ["IsSucceeded"] = true, ["Message"] = "",
                    ["data"] = new JsonObject
                    {
                        ["unvan"] = m.Vkn.Length == 10 ? m.Unvan : "", ["ad"] = m.Vkn.Length == 11 && m.Unvan.LastIndexOf(' ') > 0 ? m.Unvan.Substring(0, m.Unvan.LastIndexOf(' ')) : "",
                        ["soyad"] = m.Vkn.Length == 11 ? m.Unvan.Split(' ').Last() : "",
                        ["vergiDairesiAdi"] = m.VergiDairesi, ["ilAdi"] = m.Il, ["ilceAdi"] = m.Ilce,
                        ["mahalleSemt"] = m.Mahalle, ["caddeSokak"] = m.Cadde, ["disKapiNo"] = m.Kapi, ["icKapiNo"] = "", ["koy"] = "",
                    }
                });
            }

            case "SendInvoiceModel":
                if (g is not JsonArray dizi || dizi.Count == 0) return (200, Hata("Fatura listesi (dizi) bekleniyor"));
                var sonuclar = new JsonArray();
                foreach (var f in dizi) sonuclar.Add(FaturaAl(f));
                return (200, sonuclar);

            case "GetDocumentListGUID":
            {
                int tur = g?["AppType"] is JsonValue tv && tv.TryGetValue(out int t) ? t : 0;
                if (tur != 2 && tur != 3) return (200, Hata("AppType 2 (e-Fatura) ya da 3 (e-Arşiv) olmalı"));
                var liste = new JsonArray();
                lock (kilit)
                    foreach (var u in (g?["GUIDList"] as JsonArray ?? new JsonArray()).Select(x => x?.ToString() ?? ""))
                    {
                        if (!belgeler.TryGetValue(u, out var b) || (b.AppType == 1 ? 2 : 3) != tur) continue;
                        bool bitti = DateTime.Now - b.Alindi >= TimeSpan.FromSeconds(ayar.IslemSn);
                        liste.Add(new JsonObject
                        {
                            ["UUID"] = b.Uuid,
                            ["Status"] = bitti ? (b.AppType == 1 ? 6 : 7) : 3,
                            ["StatusExp"] = bitti ? (b.AppType == 1 ? "Alıcıya iletildi" : "GİB'e raporlandı") : "İşleniyor",
                            ["EnvelopeStatus"] = bitti ? 1300 : 1000,
                            ["EnvelopeExp"] = bitti ? "Başarıyla tamamlandı" : "Kuyrukta",
                        });
                    }
                return (200, new JsonObject { ["IsSucceeded"] = true, ["Message"] = "", ["documents"] = liste });
            }

            case "GetDocumentFile":
            {
                Belge? b;
                lock (kilit) belgeler.TryGetValue(sorgu["Uuid"] ?? "", out b);
                if (b == null) return (200, Hata("Belge bulunamadı"));
                if (sorgu["Tur"] != "PDF") return (200, Hata("Yalnız PDF verilir"));
                return (200, new JsonObject { ["IsSucceeded"] = true, ["Message"] = "", ["DocumentFile"] = Convert.ToBase64String(Pdf(b)) });
            }

            default:
                return (404, Hata("Bilinmeyen yöntem: " + yontem));
        }
    }

    /// <summary>Tek fatura: denetlenir; önizlemede yalnız denetim, yoksa saklanır ve bir kontör düşer.</summary>
    private JsonObject FaturaAl(JsonNode? f)
    {
        JsonObject Sonuc(bool ok, string mesaj, string uuid = "") => new() { ["IsSucceeded"] = ok, ["Message"] = mesaj, ["UUID"] = uuid };
        int tur = f?["AppType"] is JsonValue tv && tv.TryGetValue(out int t) ? t : 0;
        var h = f?["InvoiceModel"]?["invoiceheader"];
        string Al(JsonNode? n, string ad) => n?[ad] is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";
        string uuid = Al(h, "UUID"), no = Al(h, "Invoice_ID"), localId = Al(f, "LocalId");
        if (tur != 1 && tur != 3) return Sonuc(false, "AppType 1 (e-Fatura) ya da 3 (e-Arşiv) olmalı");
        if (!Guid.TryParse(uuid, out _)) return Sonuc(false, "UUID (ETTN) geçersiz: " + uuid);
        if (no.Length != 16 || !no.Substring(3).All(char.IsDigit)) return Sonuc(false, "Fatura numarası 16 karakter olmalı (3 harf seri + yıl + sıra): " + no, uuid);
        string profil = Al(h, "ProfileID");
        if (tur == 1 ? profil is not ("TEMELFATURA" or "TICARIFATURA") : profil != "EARSIVFATURA")
            return Sonuc(false, "Profil bu belge türüne uymuyor: " + profil, uuid);
        if (f?["InvoiceModel"]?["invoiceLines"] is not JsonArray satirlar || satirlar.Count == 0) return Sonuc(false, "Faturada satır yok", uuid);
        string alici = Al(f, "DestinationIdentifier");
        if (alici.Length is not (10 or 11)) return Sonuc(false, "Alıcı VKN/TCKN geçersiz: " + alici, uuid);
        if (tur == 1)
        {
            var m = mukellefler.FirstOrDefault(x => x.Vkn == alici);
            if (m == null || m.Alias.Length == 0) return Sonuc(false, "Alıcı e-Fatura mükellefi değil: " + alici, uuid);
            if (Al(f, "DestinationUrn") != m.Alias) return Sonuc(false, "Alıcı etiketi (PK) tutmuyor: " + Al(f, "DestinationUrn"), uuid);
        }
        bool onizleme = f?["IsPreview"] is JsonValue pv && pv.TryGetValue(out bool p) && p;
        lock (kilit)
        {
            if (belgeler.ContainsKey(uuid) || (localId.Length > 0 && yerelNo.ContainsKey(localId)))
                return Sonuc(false, "Belge (" + (localId.Length > 0 ? localId : uuid) + ") sistemde mevcut", uuid);
            if (onizleme) return Sonuc(true, "Önizleme: fatura geçerli", uuid);
            if (kontor <= 0) return Sonuc(false, "Kontör yetersiz: faturayı göndermek için kontör satın alın", uuid);
            kontor--;
            belgeler[uuid] = new Belge { AppType = tur, Uuid = uuid, LocalId = localId, Alindi = DateTime.Now, Model = f!.DeepClone() };
            if (localId.Length > 0) yerelNo[localId] = uuid;
        }
        return Sonuc(true, "Belge alındı: " + no, uuid);
    }

    // --- kimlik: SecretKey ile AES, HMAC imzalı oturum anahtarı ---
    private byte[] AesAnahtar() { using var h = SHA256.Create(); return h.ComputeHash(Encoding.UTF8.GetBytes(ayar.SecretKey)); }

    private string Sifrele(string s)
    {
        using var aes = Aes.Create();
        aes.Key = AesAnahtar(); aes.GenerateIV();
        byte[] v = Encoding.UTF8.GetBytes(s);
        using var e = aes.CreateEncryptor();
        byte[] c = e.TransformFinalBlock(v, 0, v.Length);
        return Convert.ToBase64String(aes.IV.Concat(c).ToArray());
    }

    private string Coz(string s)
    {
        try
        {
            byte[] b = Convert.FromBase64String(s);
            using var aes = Aes.Create();
            aes.Key = AesAnahtar(); aes.IV = b.Take(16).ToArray();
            using var d = aes.CreateDecryptor();
            return Encoding.UTF8.GetString(d.TransformFinalBlock(b, 16, b.Length - 16));
        }
        catch { return ""; }
    }

    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private string TokenUret(string kullanici)
    {
        string govde = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "."
            + B64Url(Encoding.UTF8.GetBytes("{\"sub\":\"" + kullanici + "\",\"exp\":" + DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds() + "}"));
        using var h = new HMACSHA256(tokenGizli);
        return govde + "." + B64Url(h.ComputeHash(Encoding.ASCII.GetBytes(govde)));
    }

    private bool TokenGecerli(string? baslik)
    {
        if (baslik == null || !baslik.StartsWith("Bearer ")) return false;
        var p = baslik.Substring(7).Trim().Split('.');
        if (p.Length != 3) return false;
        using var h = new HMACSHA256(tokenGizli);
        if (B64Url(h.ComputeHash(Encoding.ASCII.GetBytes(p[0] + "." + p[1]))) != p[2]) return false;
        try
        {
            string y = p[1].Replace('-', '+').Replace('_', '/');
            var n = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(y.PadRight(y.Length + (4 - y.Length % 4) % 4, '='))));
            return n?["exp"]?.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch { return false; }
    }

    /// <summary>GetGibUserFile: mükelleflerin XML listesi (User/Identifier/Title/Documents/Document type=Invoice/Alias/Name) zip içinde.</summary>
    private byte[] MukellefZip()
    {
        var x = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<UserList>\n");
        string E(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        foreach (var m in mukellefler.Where(m => m.Alias.Length > 0))
            x.Append("<User><Identifier>").Append(E(m.Vkn)).Append("</Identifier><Title>").Append(E(m.Unvan))
             .Append("</Title><Type>Ozel</Type><Documents><Document type=\"Invoice\"><Alias><Name>").Append(E(m.Alias))
             .Append("</Name><CreationTime>2020-01-01T00:00:00</CreationTime></Alias></Document></Documents></User>\n");
        x.Append("</UserList>\n");
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("PK_Yeni_Format.xml").Open(), new UTF8Encoding(false)))
            w.Write(x.ToString());
        return ms.ToArray();
    }

    /// <summary>Saklanan faturadan tek sayfalık PDF (Courier; Türkçe harflerden WinAnsi'de olmayanlar Latin karşılığıyla).</summary>
    private byte[] Pdf(Belge b)
    {
        var m = b.Model["InvoiceModel"];
        var h = m?["invoiceheader"];
        var c = m?["customer"];
        string Al(JsonNode? n, string ad) => n?[ad]?.ToString() ?? "";
        var satir = new List<string>
        {
            (b.AppType == 1 ? "e-FATURA" : "e-ARSIV FATURA") + "   " + Al(h, "Invoice_ID"),
            "ETTN: " + b.Uuid,
            "Tarih: " + Al(h, "IssueDate") + " " + Al(h, "IssueTime"),
            "Satici: " + ayar.Unvan + "  VKN: " + ayar.Vkn,
            "Alici: " + (Al(c, "PartyName").Length > 0 ? Al(c, "PartyName") : (Al(c, "Person_FirstName") + " " + Al(c, "Person_FamilyName")).Trim())
                + "  VKN/TCKN: " + Al(c, "IdentificationID"),
            "Adres: " + string.Join(" ", new[] { Al(c, "StreetName"), Al(c, "CitySubdivisionName"), Al(c, "CityName") }.Where(s => s.Length > 0)),
            "",
            "Mal / Hizmet                                   Miktar        Birim fiyat         Tutar    KDV %",
        };
        foreach (var s in m?["invoiceLines"] as JsonArray ?? new JsonArray())
            satir.Add(string.Format("{0,-44} {1,8} {2,18} {3,14} {4,6}", Kes(Al(s, "Item_Name"), 44), Al(s, "Quantity_Amount"),
                Al(s, "Price_Amount"), Al(s, "Price_Total"), Al(s?["lineTaxes"]?[0], "Tax_Perc")));
        satir.Add("");
        satir.Add("Mal hizmet toplami: " + Al(h, "LineExtensionAmount") + " TL");
        satir.Add("Vergiler dahil toplam: " + Al(h, "TaxInclusiveAmount") + " TL");
        satir.Add("Odenecek tutar: " + Al(h, "PayableAmount") + " TL");
        foreach (var n in h?["Notes"] as JsonArray ?? new JsonArray()) satir.Add(Al(n, "Note"));

        var icerik = new StringBuilder("BT /F1 9 Tf 40 800 Td 13 TL\n");
        foreach (var s in satir.Take(58)) icerik.Append('(').Append(PdfMetin(s)).Append(") Tj T*\n");
        icerik.Append("ET\n");
        byte[] akis = Latin1(icerik.ToString());
        var nesneler = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            null,
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>",
        };
        using var ms = new MemoryStream();
        void Y(string s) { var x = Latin1(s); ms.Write(x, 0, x.Length); }
        Y("%PDF-1.4\n");
        var yerler = new List<long>();
        for (int i = 0; i < nesneler.Length; i++)
        {
            yerler.Add(ms.Position);
            Y((i + 1) + " 0 obj\n");
            if (nesneler[i] != null) Y(nesneler[i] + "\n");
            else { Y("<< /Length " + akis.Length + " >>\nstream\n"); ms.Write(akis, 0, akis.Length); Y("endstream\n"); }
            Y("endobj\n");
        }
        long xref = ms.Position;
        Y("xref\n0 " + (nesneler.Length + 1) + "\n0000000000 65535 f \n");
        foreach (var y in yerler) Y(y.ToString("D10") + " 00000 n \n");
        Y("trailer\n<< /Size " + (nesneler.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        return ms.ToArray();
    }

    static string Kes(string s, int n) => s.Length <= n ? s : s.Substring(0, n);

    static string PdfMetin(string s)
    {
        var t = new StringBuilder();
        foreach (char ch in s)
        {
            char k = ch switch { 'ş' => 's', 'Ş' => 'S', 'ğ' => 'g', 'Ğ' => 'G', 'ı' => 'i', 'İ' => 'I', '₺' => 'L', _ => ch };
            if (k is '(' or ')' or '\\') t.Append('\\');
            t.Append(k < 256 ? k : '?');
        }
        return t.ToString();
    }

    static byte[] Latin1(string s) => s.Select(ch => (byte)(ch < 256 ? ch : '?')).ToArray();

    public void Dispose() { try { dinleyici.Stop(); dinleyici.Close(); } catch { } }

    public static int Main(string[] args)
    {
        var a = new Ayar { MukellefDosya = Path.Combine(AppContext.BaseDirectory, "mukellefler.tsv") };
        int port = 8768;
        for (int i = 0; i < args.Length; i++)
        {
            string D() => i + 1 < args.Length ? args[++i] : "";
            switch (args[i])
            {
                case "--apikey": a.ApiKey = D(); break;
                case "--secret": a.SecretKey = D(); break;
                case "--kullanici": a.Kullanici = D(); break;
                case "--parola": a.Parola = D(); break;
                case "--vkn": a.Vkn = D(); break;
                case "--unvan": a.Unvan = D(); break;
                case "--gb": a.Gb = D(); break;
                case "--kontor": a.Kontor = int.Parse(D()); break;
                case "--islem-sn": a.IslemSn = int.Parse(D()); break;
                case "--mukellefler": a.MukellefDosya = D(); break;
                default: if (int.TryParse(args[i], out var p)) port = p; break;
            }
        }
        if (!File.Exists(a.MukellefDosya)) a.MukellefDosya = "";
        using var s = new Sunucu(port, a);
        Console.WriteLine("e-Belge entegratörü: " + s.Adres + " · ApiKey " + a.ApiKey + " · SecretKey " + a.SecretKey
            + " · kullanıcı " + a.Kullanici + " · " + a.Kontor + " kontör");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
