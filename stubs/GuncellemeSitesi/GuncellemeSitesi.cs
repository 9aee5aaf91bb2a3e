// Güncelleme sitesinin yerine geçen küçük HTTP sunucusu (Guncelleme.Kok'taki site burada yok). Yalnız 127.0.0.1'de dinler.
// Verilen derlemeyi "oblalin.exe" olarak sunar; "surum.txt"yi her istekte ondan hesaplar: boyut, sha256, tarih (dosyanın
// yazıldığı UTC dakika), commit (dosyanın SHA-1'i). İmza: projenin gizli anahtarı burada yoktur; site açılışta kendi
// P-256 anahtarını üretir ve {tur:"SURUM",commit,boyut,sha256} verisini onunla imzalar. Programın denetimi bu imzayı
// reddetmelidir ("imzası doğrulanamadı"); --imzasiz ile imza satırları hiç yazılmaz ("imzalı değil").
// Program buna OBLALIN_GUNCELLEME_KOK ile yöneltilir (sonunda '/' olan adres).
//   mono GuncellemeSitesi.exe <exe> [port=8766] [--imzasiz]   →   http://127.0.0.1:<port>/ver/pos/
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace GuncellemeSitesi;

public sealed class Site : IDisposable
{
    private readonly HttpListener dinleyici = new();
    private readonly string exe;
    private readonly bool imzasiz;
    private readonly AsymmetricKeyParameter gizli;
    public string Kok { get; }

    public Site(string exe, int port, bool imzasiz = false)
    {
        this.exe = Path.GetFullPath(exe);
        this.imzasiz = imzasiz;
        var g = new ECKeyPairGenerator("ECDSA");
        g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        gizli = g.GenerateKeyPair().Private;
        dinleyici.Prefixes.Add("http://127.0.0.1:" + port + "/");
        dinleyici.Start();
        Kok = "http://127.0.0.1:" + port + "/ver/pos/";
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

    /// <summary>surum.txt: sunulan dosyadan hesaplanır.</summary>
    public string SurumMetni()
    {
        byte[] dosya = File.ReadAllBytes(exe);
        string Hex(byte[] x) => BitConverter.ToString(x).Replace("-", "").ToLowerInvariant();
        string sha256, commit;
        using (var h = SHA256.Create()) sha256 = Hex(h.ComputeHash(dosya));
        using (var h = SHA1.Create()) commit = Hex(h.ComputeHash(dosya));
        var s = new StringBuilder();
        s.Append("commit=").Append(commit).Append('\n');
        s.Append("tarih=").Append(File.GetLastWriteTimeUtc(exe).ToString("yyyy-MM-dd HH:mm")).Append(" UTC\n");
        s.Append("boyut=").Append(dosya.Length).Append('\n');
        s.Append("sha256=").Append(sha256).Append('\n');
        if (!imzasiz)
        {
            byte[] veri = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { tur = "SURUM", commit, boyut = dosya.Length, sha256 }));
            var imzaci = SignerUtilities.GetSigner("SHA-256withECDSA");
            imzaci.Init(true, gizli);
            imzaci.BlockUpdate(veri, 0, veri.Length);
            s.Append("imzaveri=").Append(Convert.ToBase64String(veri)).Append('\n');
            s.Append("imza=").Append(Convert.ToBase64String(imzaci.GenerateSignature())).Append('\n');
        }
        return s.ToString();
    }

    private void Cevapla(HttpListenerContext b)
    {
        string yol = b.Request.Url?.AbsolutePath ?? "";
        int kod = 200;
        try
        {
            if (b.Request.HttpMethod != "GET") { kod = 405; Yaz(b, kod, "text/plain", Encoding.UTF8.GetBytes("Yalnız GET.")); }
            else if (yol == "/ver/pos/surum.txt") Yaz(b, kod, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(SurumMetni()));
            else if (yol == "/ver/pos/oblalin.exe")
            {
                b.Response.StatusCode = kod;
                b.Response.ContentType = "application/octet-stream";
                using var fs = File.OpenRead(exe);
                b.Response.ContentLength64 = fs.Length;
                fs.CopyTo(b.Response.OutputStream);
                b.Response.Close();
            }
            else { kod = 404; Yaz(b, kod, "text/plain", Encoding.UTF8.GetBytes("Bulunamadı: " + yol)); }
        }
        catch (Exception ex) { kod = 500; Console.WriteLine("cevap yazılamadı: " + ex.Message); try { b.Response.Abort(); } catch { } }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {b.Request.HttpMethod} {yol} → {kod}");
    }

    private static void Yaz(HttpListenerContext b, int kod, string tur, byte[] bayt)
    {
        b.Response.StatusCode = kod;
        b.Response.ContentType = tur;
        b.Response.ContentLength64 = bayt.Length;
        b.Response.OutputStream.Write(bayt, 0, bayt.Length);
        b.Response.Close();
    }

    public void Dispose() { try { dinleyici.Stop(); dinleyici.Close(); } catch { } }

    public static int Main(string[] args)
    {
        var sira = args.Where(a => !a.StartsWith("--")).ToArray();
        if (sira.Length == 0 || !File.Exists(sira[0])) { Console.Error.WriteLine("kullanım: GuncellemeSitesi.exe <exe> [port=8766] [--imzasiz]"); return 2; }
        int port = sira.Length > 1 && int.TryParse(sira[1], out var p) ? p : 8766;
        using var s = new Site(sira[0], port, args.Contains("--imzasiz"));
        Console.WriteLine("Güncelleme sitesi (" + (args.Contains("--imzasiz") ? "imzasız" : "kendi anahtarıyla imzalar") + "): " + s.Kok + " · " + sira[0]);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
