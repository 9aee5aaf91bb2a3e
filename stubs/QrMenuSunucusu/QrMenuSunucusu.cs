// QR Menü sunucusunun yerine geçen küçük HTTP sunucusu (QrMenuSenk'in konuştuğu sunucu burada yok). Yalnız 127.0.0.1.
// Bağlantı kodları ve işletme adları açılışta verilir (işletme sahibinin panele yazdığı kodun yerine):
//   mono QrMenuSunucusu.exe [port=8767] [--kod KOD=İşletme adı]... [--veri menuler.json]
// POST /api.php?i=durum    {kod,firma,kasa,surum}       → {ok:true,isletme} | {ok:false,mesaj}
// POST /api.php?i=urunler  {kod,kaynak,urunler:[{k,ad,fiyat(kuruş),kat}],…} → menüyle karşılaştırılır,
//      {ok:true,eklenen,guncellenen,silinen,mesaj}; menü bununla değiştirilir.
// GET  /menu/<kod>         müşterinin gördüğü menü sayfası (kategoriler, adlar, ₺450,00 biçiminde fiyatlar).
// --veri verilirse menüler o dosyada saklanır ve açılışta okunur. Program buna ayar qrMenuAdres ile yöneltilir.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace QrMenuSunucusu;

public sealed class Sunucu : IDisposable
{
    public sealed class Urun
    {
        public string K { get; set; } = "";
        public string Ad { get; set; } = "";
        public long Fiyat { get; set; }
        public string Kat { get; set; } = "";
    }

    public sealed class Isletme
    {
        public string Ad { get; set; } = "";
        public List<Urun> Menu { get; set; } = new();
    }

    private readonly HttpListener dinleyici = new();
    private readonly Dictionary<string, Isletme> kodlar = new();
    private readonly string? veriDosya;
    private readonly object kilit = new();
    public string Adres { get; }

    public Sunucu(int port, IDictionary<string, string> kodIsletme, string? veriDosya = null)
    {
        this.veriDosya = veriDosya;
        if (veriDosya != null && File.Exists(veriDosya))
            foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, Isletme>>(File.ReadAllText(veriDosya)) ?? new())
                kodlar[Sade(kv.Key)] = kv.Value;
        foreach (var kv in kodIsletme)
        {
            if (Sade(kv.Key).Length != 16) throw new ArgumentException("Bağlantı kodu 16 harf/rakam olmalı: " + kv.Key);
            if (kodlar.TryGetValue(Sade(kv.Key), out var i)) i.Ad = kv.Value;
            else kodlar[Sade(kv.Key)] = new Isletme { Ad = kv.Value };
        }
        dinleyici.Prefixes.Add("http://127.0.0.1:" + port + "/");
        dinleyici.Start();
        Adres = "http://127.0.0.1:" + port;
        Task.Run(Dongu);
    }

    private static string Sade(string k) =>
        new string((k ?? "").ToUpperInvariant().Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')).ToArray());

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
        string yol = b.Request.Url?.AbsolutePath ?? "";
        int kod = 200;
        try
        {
            if (yol.StartsWith("/menu/") && b.Request.HttpMethod == "GET")
            {
                string? sayfa = Sayfa(yol.Substring(6));
                if (sayfa == null) kod = 404;
                Yaz(b, kod, "text/html; charset=utf-8", sayfa ?? "<html><body>Menü bulunamadı.</body></html>");
            }
            else if (yol == "/api.php" && b.Request.HttpMethod == "POST")
            {
                string govde;
                using (var r = new StreamReader(b.Request.InputStream, Encoding.UTF8)) govde = r.ReadToEnd();
                object cevap;
                (kod, cevap) = Isle(b.Request.QueryString["i"] ?? "", govde);
                Yaz(b, kod, "application/json; charset=utf-8", JsonSerializer.Serialize(cevap));
            }
            else { kod = 404; Yaz(b, kod, "application/json; charset=utf-8", JsonSerializer.Serialize(new { ok = false, mesaj = "Bulunamadı: " + yol })); }
        }
        catch (Exception ex) { kod = 500; Console.WriteLine("cevap yazılamadı: " + ex.Message); try { b.Response.Abort(); } catch { } }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {b.Request.HttpMethod} {b.Request.Url?.PathAndQuery} → {kod}");
    }

    private (int, object) Isle(string islem, string govde)
    {
        JsonElement k;
        try { k = JsonDocument.Parse(govde).RootElement.Clone(); }
        catch { return (400, new { ok = false, mesaj = "İstek okunamadı (JSON değil)." }); }
        if (k.ValueKind != JsonValueKind.Object) return (400, new { ok = false, mesaj = "İstek okunamadı (JSON nesnesi değil)." });
        string kodu = k.TryGetProperty("kod", out var ke) && ke.ValueKind == JsonValueKind.String ? Sade(ke.GetString() ?? "") : "";
        lock (kilit)
        {
            if (!kodlar.TryGetValue(kodu, out var isletme))
                return (200, new { ok = false, mesaj = "Bağlantı kodu tanınmadı. Kodu QR Menü paneline yazıp kaydedin." });
            switch (islem)
            {
                case "durum":
                    return (200, new { ok = true, isletme = isletme.Ad });
                case "urunler":
                    if (!k.TryGetProperty("urunler", out var ue) || ue.ValueKind != JsonValueKind.Array)
                        return (200, new { ok = false, mesaj = "Ürün listesi yok." });
                    if (ue.GetArrayLength() > 3000) return (200, new { ok = false, mesaj = "En çok 3000 ürün alınır." });
                    var yeni = new List<Urun>();
                    var anahtarlar = new HashSet<string>();
                    foreach (var u in ue.EnumerateArray())
                    {
                        string S(string ad) => u.TryGetProperty(ad, out var e) && e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "").Trim() : "";
                        if (u.ValueKind != JsonValueKind.Object || S("k").Length == 0 || S("ad").Length == 0
                            || !u.TryGetProperty("fiyat", out var fe) || !fe.TryGetInt64(out long fiyat) || fiyat < 0)
                            return (200, new { ok = false, mesaj = "Ürün satırı eksik ya da hatalı (k, ad, fiyat)." });
                        if (!anahtarlar.Add(S("k"))) return (200, new { ok = false, mesaj = "Aynı ürün iki kez geldi: " + S("k") });
                        yeni.Add(new Urun { K = S("k"), Ad = S("ad"), Fiyat = fiyat, Kat = S("kat") });
                    }
                    var eski = isletme.Menu.ToDictionary(x => x.K);
                    int eklenen = 0, guncellenen = 0;
                    foreach (var u in yeni)
                    {
                        if (!eski.TryGetValue(u.K, out var e)) eklenen++;
                        else if (e.Ad != u.Ad || e.Fiyat != u.Fiyat || e.Kat != u.Kat) guncellenen++;
                    }
                    int silinen = eski.Keys.Count(x => !anahtarlar.Contains(x));
                    isletme.Menu = yeni;
                    Sakla();
                    return (200, new { ok = true, eklenen, guncellenen, silinen, mesaj = yeni.Count + " ürün menüde." });
                default:
                    return (200, new { ok = false, mesaj = "Bilinmeyen işlem: " + islem });
            }
        }
    }

    private void Sakla()
    {
        if (veriDosya == null) return;
        File.WriteAllText(veriDosya + ".yeni", JsonSerializer.Serialize(kodlar));
        if (File.Exists(veriDosya)) File.Delete(veriDosya);
        File.Move(veriDosya + ".yeni", veriDosya);
    }

    /// <summary>Müşterinin telefonunda açılan menü: kategorilere göre, tr-TR fiyatla.</summary>
    private string? Sayfa(string kod)
    {
        Isletme isletme;
        List<Urun> menu;
        lock (kilit)
        {
            if (!kodlar.TryGetValue(Sade(WebUtility.UrlDecode(kod)), out isletme!)) return null;
            menu = isletme.Menu.ToList();
        }
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // Yalnız HTML'nin özel karakterleri kaçırılır; Türkçe harfler olduğu gibi (UTF-8) yazılır.
        string H(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        var s = new StringBuilder("<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>")
            .Append(H(isletme.Ad)).Append("</title></head><body><h1>").Append(H(isletme.Ad)).Append("</h1>");
        foreach (var g in menu.GroupBy(u => u.Kat.Length > 0 ? u.Kat : "Diğer"))
        {
            s.Append("<h2>").Append(H(g.Key)).Append("</h2><ul>");
            foreach (var u in g)
                s.Append("<li>").Append(H(u.Ad)).Append(" <b>₺").Append((u.Fiyat / 100m).ToString("N2", tr)).Append("</b></li>");
            s.Append("</ul>");
        }
        return s.Append("</body></html>").ToString();
    }

    private static void Yaz(HttpListenerContext b, int kod, string tur, string metin)
    {
        byte[] bayt = Encoding.UTF8.GetBytes(metin);
        b.Response.StatusCode = kod;
        b.Response.ContentType = tur;
        b.Response.ContentLength64 = bayt.Length;
        b.Response.OutputStream.Write(bayt, 0, bayt.Length);
        b.Response.Close();
    }

    public void Dispose() { try { dinleyici.Stop(); dinleyici.Close(); } catch { } }

    public static int Main(string[] args)
    {
        int port = 8767;
        string? veri = null;
        var kodlar = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--kod" && i + 1 < args.Length && args[i + 1].Contains('='))
            { var p = args[++i].Split(new[] { '=' }, 2); kodlar[p[0]] = p[1]; }
            else if (args[i] == "--veri" && i + 1 < args.Length) veri = args[++i];
            else if (int.TryParse(args[i], out var n)) port = n;
        }
        using var s = new Sunucu(port, kodlar, veri);
        Console.WriteLine("QR Menü sunucusu: " + s.Adres + " · " + kodlar.Count + " bağlantı kodu · menü sayfası " + s.Adres + "/menu/<kod>");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
