// Lisans sunucusunun yerine geçen küçük HTTP sunucusu. Gerçek sunucu burada yok; bu sunucu imza anahtarı
// taşımaz, hiçbir lisans kaydı tutmaz ve her çağrıyı sözleşmenin kendi biçiminde reddeder
// ({"ok":false,"mesaj":…}; servis girişinde "kod" da). Yalnız 127.0.0.1'de dinler.
// Program buna OBLALIN_LISANS_SUNUCU ile (ya da --lisans-testi <rapor> <adres> ile) yöneltilir.
//   mono LisansSunucusu.exe [port=8765]   →   http://127.0.0.1:<port>/api.php
// ornek.json (yanında): --lisans-testi için örnek; gömülü açık anahtar ve bu sunucunun tanımadığı anahtarlar.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LisansSunucusu;

public sealed class Sunucu : IDisposable
{
    private readonly HttpListener dinleyici = new();
    public string Adres { get; }

    public Sunucu(int port)
    {
        dinleyici.Prefixes.Add("http://127.0.0.1:" + port + "/");
        dinleyici.Start();
        Adres = "http://127.0.0.1:" + port + "/api.php";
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

    private static void Cevapla(HttpListenerContext b)
    {
        string islem = b.Request.QueryString["i"] ?? "";
        int kod = 200;
        object cevap;
        if (b.Request.HttpMethod != "POST") { kod = 405; cevap = new { ok = false, mesaj = "Yalnız POST kabul edilir." }; }
        else
        {
            string govde;
            using (var r = new StreamReader(b.Request.InputStream, Encoding.UTF8)) govde = r.ReadToEnd();
            (kod, cevap) = Isle(islem, govde);
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {b.Request.HttpMethod} ?i={islem} → {kod}");
        byte[] bayt = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cevap));
        try
        {
            b.Response.StatusCode = kod;
            b.Response.ContentType = "application/json; charset=utf-8";
            b.Response.ContentLength64 = bayt.Length;
            b.Response.OutputStream.Write(bayt, 0, bayt.Length);
            b.Response.Close();
        }
        catch (Exception ex) { Console.WriteLine("cevap yazılamadı: " + ex.Message); }
    }

    /// <summary>İsteği okur ve reddin nedenini söyler; kabul eden bir yol yoktur.</summary>
    private static (int, object) Isle(string islem, string govde)
    {
        JsonElement k;
        try { k = JsonDocument.Parse(govde).RootElement.Clone(); }
        catch { return (400, new { ok = false, mesaj = "İstek okunamadı (JSON değil)." }); }
        if (k.ValueKind != JsonValueKind.Object) return (400, new { ok = false, mesaj = "İstek okunamadı (JSON nesnesi değil)." });
        string S(string ad) => k.TryGetProperty(ad, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
        bool anahtarBicimi = Regex.IsMatch(S("anahtar"), "^[A-Z0-9]{5}(-[A-Z0-9]{5}){3}$");

        switch (islem)
        {
            case "dogrula":
                if (!anahtarBicimi) return (200, new { ok = false, mesaj = "Lisans anahtarı biçimi hatalı." });
                if (S("cihaz").Length == 0) return (200, new { ok = false, mesaj = "Cihaz kodu gönderilmedi." });
                if (S("tur") != "KASA") return (200, new { ok = false, mesaj = "Bu lisans türü (" + S("tur") + ") burada verilmez." });
                return (200, new { ok = false, mesaj = "Lisans anahtarı tanınmadı: " + S("anahtar") });
            case "servis-bildir":
                if (S("cihaz").Length == 0) return (200, new { ok = false, mesaj = "Cihaz kodu gönderilmedi." });
                int adet = k.TryGetProperty("girisler", out var g) && g.ValueKind == JsonValueKind.Array ? g.GetArrayLength() : 0;
                return (200, new { ok = false, mesaj = "Bu kasa (" + S("cihaz") + ") kayıtlı değil; " + adet + " internetsiz giriş alınmadı." });
            case "servis-giris":
                if (!Regex.IsMatch(S("kod"), "^[0-9]{6}$") || !Regex.IsMatch(S("nonce"), "^[0-9A-F]{32}$"))
                    return (200, new { ok = false, kod = "EKSIK", mesaj = "Kod ya da nonce eksik." });
                return (200, new { ok = false, kod = "BILINMEYEN", mesaj = "Bu cihaz (" + S("cihaz") + ") için servis girişi kurulmamış." });
            case "mukellef":
                if (!anahtarBicimi) return (200, new { ok = false, mesaj = "Lisans anahtarı biçimi hatalı." });
                return (200, new { ok = false, mesaj = "Lisans anahtarı tanınmadı; mükellef listesi verilmez." });
            case "mukellef-dosya":
                return (403, new { ok = false, mesaj = "Dosya verilmez: lisans anahtarı tanınmadı." });
            default:
                return (200, new { ok = false, mesaj = "Bilinmeyen işlem: " + islem });
        }
    }

    public void Dispose() { try { dinleyici.Stop(); dinleyici.Close(); } catch { } }

    public static int Main(string[] args)
    {
        int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8765;
        using var s = new Sunucu(port);
        Console.WriteLine("Lisans sunucusu (her isteği reddeder): " + s.Adres);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
