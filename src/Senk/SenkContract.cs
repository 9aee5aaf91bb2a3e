/*
 * Defines the message shapes exchanged with a central server, a compact connection code, and an
 * HTTPS client that sends them. Coz unpacks a code into an address, a certificate fingerprint and
 * a registration key; the address and fingerprint feed the MerkezIstemci constructor. Its
 * certificate check accepts a server certificate only when the SHA-256 hash of the certificate
 * matches that fingerprint. Sube, Kasa and KasaAnahtari should be set before any call, because
 * each request copies them into headers. Bodies are serialized with SenkJson.O and
 * gzip-compressed, responses are read with the same options, and failing statuses become
 * SenkHatasi.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace OblaLin.Senk;

/// <summary>
/// These are field-only message types; they serialize only because SenkJson.O enables
/// IncludeFields.
/// </summary>
public class Oge { public string Id = ""; public string Tur = ""; public DateTime Zaman; public string Veri = ""; }

public class Durum
{
    public string Surum = ""; public string Makine = "";
    public string OkcModel = ""; public string OkcSicil = "";
    public int Bekleyen; public int SonZ; public DateTime KasaSaati;
}

/// <summary>
/// String fields default to empty and nested objects to new instances, so a freshly created message
/// serializes without nulls.
/// </summary>
public class KayitIstek { public string Sube = ""; public string Kasa = ""; public string KayitAnahtari = ""; public Durum Durum = new(); }
public class KayitYanit { public string KasaAnahtari = ""; public string SubeAdi = ""; public string Hata = ""; }
public class GonderIstek { public List<Oge> Ogeler = new(); public Durum Durum = new(); }
public class GonderYanit { public List<string> Alinan = new(); public long SonDosya; public string Hata = ""; }
public class GidenDosya { public long Id; public string Ad = ""; public string Icerik = ""; }
public class DosyaYanit { public List<GidenDosya> Dosyalar = new(); public string Hata = ""; }

/// <summary>Bağlantı kodu. "PMO1." + base64(adres|parmakIzi|anahtar).</summary>
public class BaglantiKodu
{
    public string Adres = "", ParmakIzi = "", KayitAnahtari = "";

    /// <summary>
    /// Encodes the three fields as unpadded base64url: '+' becomes '-', '/' becomes '_', and
    /// trailing '=' is dropped. The fields must not contain '|', or Coz sees more than three parts
    /// and rejects the code.
    /// </summary>
    public string Yaz() => "PMO1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(Adres + "|" + ParmakIzi + "|" + KayitAnahtari))
                            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static BaglantiKodu Coz(string kod)
    {
        kod = (kod ?? "").Trim();
        if (!kod.StartsWith("PMO1.")) return null;
        try
        {
            var b = kod.Substring(5).Replace('-', '+').Replace('_', '/');
            // Restores the padding; for example, a 22-character body gets (4 - 2) % 4 = 2 '='
            // characters, and a length that is a multiple of 4 gets none.
            b += new string('=', (4 - b.Length % 4) % 4);
            var p = Encoding.UTF8.GetString(Convert.FromBase64String(b)).Split('|');
            return p.Length == 3 && p[0].StartsWith("https://")
                ? new BaglantiKodu { Adres = p[0].TrimEnd('/'), ParmakIzi = p[1], KayitAnahtari = p[2] }
                : null;
        }
        catch { return null; }
    }
}

public static class SenkJson
{
    /// <summary>
    /// IncludeFields is required because every message type here uses public fields.
    /// Case-insensitive matching lets the server use any property-name casing.
    /// </summary>
    public static readonly JsonSerializerOptions O = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };
    public static string S<T>(T o) => JsonSerializer.Serialize(o, O);
    public static T D<T>(string s) => JsonSerializer.Deserialize<T>(s, O);

    /// <summary>
    /// Produces uppercase hex of the SHA-256 hash over the certificate's DER bytes; the constructor
    /// compares it ignoring case.
    /// </summary>
    public static string ParmakIzi(X509Certificate2 c) =>
        Convert.ToHexString(SHA256.HashData(c.RawData));

    public static byte[] Sikistir(string metin)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after gz is disposed at the end of the block, which flushes
        // the gzip footer before ToArray runs.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true))
        { var b = Encoding.UTF8.GetBytes(metin); gz.Write(b, 0, b.Length); }
        return ms.ToArray();
    }

    /// <summary>
    /// Disposing gz also closes the passed stream, because the decompressing GZipStream is created
    /// without leaveOpen.
    /// </summary>
    public static string Ac(Stream s)
    {
        using var gz = new GZipStream(s, CompressionMode.Decompress);
        using var sr = new StreamReader(gz, Encoding.UTF8);
        return sr.ReadToEnd();
    }
}

/// <summary>Kasadan merkeze konuşan istemci. TLS sertifika dizisi değil parmak izi ile doğrulanır.</summary>
public class MerkezIstemci : IDisposable
{
    private readonly HttpClient http;
    private readonly string adres;
    public string Sube = "", Kasa = "", KasaAnahtari = "";

    /// <summary>
    /// The validation callback ignores chain errors and decides solely by fingerprint equality; a
    /// null certificate is rejected.
    /// </summary>
    public MerkezIstemci(string adres, string parmakIzi, int zamanAsimiSn = 30)
    {
        this.adres = adres.TrimEnd('/');
        var h = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip,
            ServerCertificateCustomValidationCallback = (m, cert, chain, err) =>
                cert != null && string.Equals(SenkJson.ParmakIzi(cert), parmakIzi, StringComparison.OrdinalIgnoreCase),
        };
        // The timeout applies to each request, for example 30 seconds by default.
        http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(zamanAsimiSn) };
    }

    /// <summary>
    /// Paths start with '/', which is why the constructor trims trailing slashes from the address.
    /// </summary>
    private HttpRequestMessage Istek(HttpMethod m, string yol, string govde = null)
    {
        var r = new HttpRequestMessage(m, adres + yol);
        r.Headers.Add("X-Sube", Sube);
        r.Headers.Add("X-Kasa", Kasa);
        r.Headers.Add("X-Anahtar", KasaAnahtari);
        if (govde != null)
        {
            // Request bodies are always gzip-compressed and labelled with Content-Encoding gzip;
            // responses are decompressed automatically by the handler.
            var bsize = new ByteArrayContent(SenkJson.Sikistir(govde));
            bsize.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            bsize.Headers.ContentEncoding.Add("gzip");
            r.Content = bsize;
        }
        return r;
    }

    private async Task<T> Cagir<T>(HttpMethod m, string yol, object govde) where T : new()
    {
        // Serializes by runtime type so that fields of derived types are included. A null body
        // builds a request without content, as used by the GET call.
        using var r = Istek(m, yol, govde == null ? null : JsonSerializer.Serialize(govde, govde.GetType(), SenkJson.O));
        using var y = await http.SendAsync(r).ConfigureAwait(false);
        var metin = await y.Content.ReadAsStringAsync().ConfigureAwait(false);

        // 401 is checked before the generic failure so callers can detect an invalid key through
        // AnahtarGecersiz.
        if (y.StatusCode == HttpStatusCode.Unauthorized)
            throw new SenkHatasi("Merkez bu kasayı tanımadı (anahtar geçersiz). Şube Bağlantısı ekranından yeniden bağlanın.", anahtar: true);
        if (!y.IsSuccessStatusCode)
            throw new SenkHatasi($"Merkez hata verdi ({(int)y.StatusCode}): {Kisalt(metin)}");

        var sonuc = SenkJson.D<T>(metin);
        // A JSON null response yields a default-constructed T instead of null.
        return sonuc ?? new T();
    }

    /// <summary>
    /// Keeps at most the first 200 characters of an error body for the exception message.
    /// </summary>
    private static string Kisalt(string s) => string.IsNullOrEmpty(s) ? "" : s[..Math.Min(s.Length, 200)];

    public Task<KayitYanit> Kayit(KayitIstek i) => Cagir<KayitYanit>(HttpMethod.Post, "/api/v1/kayit", i);
    public Task<GonderYanit> Gonder(GonderIstek i) => Cagir<GonderYanit>(HttpMethod.Post, "/api/v1/gonder", i);
    public Task<DosyaYanit> Dosyalar(long son) => Cagir<DosyaYanit>(HttpMethod.Get, "/api/v1/dosyalar?son=" + son, null);

    public void Dispose() => http.Dispose();
}

/// <summary>
/// AnahtarGecersiz is true only for the 401 case raised in Cagir.
/// </summary>
public class SenkHatasi : Exception
{
    public bool AnahtarGecersiz;
    public SenkHatasi(string m, bool anahtar = false) : base(m) { AnahtarGecersiz = anahtar; }
}
