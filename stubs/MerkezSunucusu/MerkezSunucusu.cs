// POS Online merkez sunucusunun (Senk.MerkezIstemci ve SenkServis'in konuştuğu) yerine geçen küçük HTTPS sunucusu.
// Gerçek merkez burada yok. Yalnız 127.0.0.1'de, kendi ürettiği (veri klasöründe saklanan) sertifikayla TLS 1.2 konuşur;
// kasa sertifikayı zincirle değil SHA-256 parmak iziyle doğrular. Açılışta veri klasörüne BAGLANTI_KODU.txt yazar:
// "PMO1." + base64url(adres|parmak izi|kayıt anahtarı) — kasada Şube Bağlantısı ekranına ya da --senk-testi'ye verilir.
//   mono MerkezSunucusu.exe [port=8769] [--veri klasor] [--cs "<merkez veritabanı bağlantı metni>"]
// Bağlantı metni verilmezse OBLALIN_MERKEZ_CS okunur. Merkez veritabanı (SQL Server yerine stubs/Microsoft.Data.SqlClient):
//   TBL_M_KASA(SUBE, KASA, ANAHTAR, SURUM, MAKINE, OKCMODEL, OKCSICIL, BEKLEYEN, SONZ, KASASAATI, SONBAGLANTI)
//   TBL_M_BELGE(SUBE, KASA, FISID, TOPLAM, IPTAL, SORUN, ZAMAN, VERI) · TBL_M_OGE (alınan öğeler, Id ile tekil)
//   TBL_M_CARI(SUBE, KOD, AD, VERI) · TBL_M_DOSYA (kasalara giden dosya kuyruğu, artan ID)
// POST /api/v1/kayit (kayıt anahtarı denetlenir, kasa anahtarı verilir) · POST /api/v1/gonder (gzip gövde; öğeler sırayla
// ve Id'ye göre bir kez işlenir: BELGE, IPTAL, CARI, HR; boş liste nabızdır; anahtar tutmazsa 401) ·
// GET /api/v1/dosyalar?son=N (veri klasöründeki giden/ altına bırakılan dosyalar sıraya girer ve kasalara gider).
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace MerkezSunucusu;

public sealed class Sunucu : IDisposable
{
    private readonly TcpListener dinleyici;
    private readonly X509Certificate2 sertifika;
    private readonly string veri, cs, csDb, kayitAnahtari;
    private readonly object kilit = new();
    private volatile bool calisiyor = true;
    public string Adres { get; }
    public string ParmakIzi { get; }
    public string BaglantiKodu { get; }

    public Sunucu(int port, string veriKlasoru, string merkezCs)
    {
        veri = Path.GetFullPath(veriKlasoru);
        cs = merkezCs;
        var b = new SqlConnectionStringBuilder(cs);
        if (string.IsNullOrWhiteSpace(b.InitialCatalog)) b.InitialCatalog = "OBLALIN_MERKEZ";
        csDb = b.ConnectionString;
        Directory.CreateDirectory(Path.Combine(veri, "giden"));
        sertifika = Sertifika(Path.Combine(veri, "merkez.pfx"));
        ParmakIzi = BitConverter.ToString(SHA256.Create().ComputeHash(sertifika.RawData)).Replace("-", "");
        string anahtarDosya = Path.Combine(veri, "kayit-anahtari.txt");
        if (!File.Exists(anahtarDosya)) File.WriteAllText(anahtarDosya, RastgeleHex(16));
        kayitAnahtari = File.ReadAllText(anahtarDosya).Trim();
        VeritabaniHazirla();
        dinleyici = new TcpListener(IPAddress.Loopback, port);
        dinleyici.Start();
        Adres = "https://127.0.0.1:" + ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        BaglantiKodu = "PMO1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(Adres + "|" + ParmakIzi + "|" + kayitAnahtari))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        File.WriteAllText(Path.Combine(veri, "BAGLANTI_KODU.txt"), BaglantiKodu + "\n");
        Task.Run(Dongu);
    }

    static string RastgeleHex(int n)
    {
        var b = new byte[n];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return BitConverter.ToString(b).Replace("-", "");
    }

    /// <summary>Kendi imzalı RSA sertifikası; ilk açılışta üretilip PFX olarak saklanır, parmak izi sabit kalır.</summary>
    static X509Certificate2 Sertifika(string pfx)
    {
        if (!File.Exists(pfx))
        {
            var g = new RsaKeyPairGenerator();
            g.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var cift = g.GenerateKeyPair();
            var u = new X509V3CertificateGenerator();
            var ad = new X509Name("CN=127.0.0.1, O=POS Online Merkez (yerel)");
            u.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            u.SetIssuerDN(ad); u.SetSubjectDN(ad);
            u.SetNotBefore(DateTime.UtcNow.AddDays(-1)); u.SetNotAfter(DateTime.UtcNow.AddYears(10));
            u.SetPublicKey(cift.Public);
            var sertifika = u.Generate(new Asn1SignatureFactory("SHA256WITHRSA", cift.Private));
            var depo = new Pkcs12StoreBuilder().Build();
            depo.SetKeyEntry("merkez", new AsymmetricKeyEntry(cift.Private), new[] { new X509CertificateEntry(sertifika) });
            using var fs = File.Create(pfx);
            depo.Save(fs, "merkez".ToCharArray(), new SecureRandom());
        }
        return new X509Certificate2(File.ReadAllBytes(pfx), "merkez", X509KeyStorageFlags.Exportable);
    }

    // ---- veritabanı ----
    void VeritabaniHazirla()
    {
        string db = new SqlConnectionStringBuilder(csDb).InitialCatalog;
        using (var c = new SqlConnection(new SqlConnectionStringBuilder(csDb) { InitialCatalog = "master" }.ConnectionString))
        {
            c.Open();
            using var cmd = new SqlCommand("IF DB_ID(@n) IS NULL EXEC('CREATE DATABASE [' + @n + ']')", c);
            cmd.Parameters.AddWithValue("@n", db.Replace("]", ""));
            cmd.ExecuteNonQuery();
        }
        foreach (var s in new[]
        {
            @"IF OBJECT_ID('dbo.TBL_M_KASA') IS NULL CREATE TABLE dbo.TBL_M_KASA(SUBE NVARCHAR(20) NOT NULL, KASA NVARCHAR(10) NOT NULL,
              ANAHTAR NVARCHAR(64) NOT NULL, SURUM NVARCHAR(20) NULL, MAKINE NVARCHAR(100) NULL, OKCMODEL NVARCHAR(60) NULL,
              OKCSICIL NVARCHAR(40) NULL, BEKLEYEN INT NULL, SONZ INT NULL, KASASAATI DATETIME NULL, SONBAGLANTI DATETIME NULL,
              PRIMARY KEY(SUBE, KASA))",
            @"IF OBJECT_ID('dbo.TBL_M_BELGE') IS NULL CREATE TABLE dbo.TBL_M_BELGE(SUBE NVARCHAR(20) NOT NULL, KASA NVARCHAR(10) NOT NULL,
              FISID BIGINT NOT NULL, TOPLAM DECIMAL(18,2) NOT NULL DEFAULT 0, IPTAL INT NOT NULL DEFAULT 0, SORUN NVARCHAR(200) NULL,
              ZAMAN DATETIME NULL, VERI NVARCHAR(MAX) NULL, PRIMARY KEY(SUBE, KASA, FISID))",
            @"IF OBJECT_ID('dbo.TBL_M_OGE') IS NULL CREATE TABLE dbo.TBL_M_OGE(ID NVARCHAR(40) NOT NULL PRIMARY KEY, SUBE NVARCHAR(20) NOT NULL,
              KASA NVARCHAR(10) NOT NULL, TUR NVARCHAR(10) NOT NULL, ZAMAN DATETIME NULL, ALINDI DATETIME NOT NULL, VERI NVARCHAR(MAX) NULL)",
            @"IF OBJECT_ID('dbo.TBL_M_CARI') IS NULL CREATE TABLE dbo.TBL_M_CARI(SUBE NVARCHAR(20) NOT NULL, KOD NVARCHAR(40) NOT NULL,
              AD NVARCHAR(200) NULL, VERI NVARCHAR(MAX) NULL, PRIMARY KEY(SUBE, KOD))",
            @"IF OBJECT_ID('dbo.TBL_M_DOSYA') IS NULL CREATE TABLE dbo.TBL_M_DOSYA(ID BIGINT IDENTITY(1,1) PRIMARY KEY,
              AD NVARCHAR(200) NOT NULL, ICERIK NVARCHAR(MAX) NOT NULL, ZAMAN DATETIME NOT NULL)",
        })
            Calistir(s);
    }

    SqlConnection Ac()
    {
        var c = new SqlConnection(csDb);
        c.Open();
        return c;
    }

    int Calistir(string sql, params (string, object?)[] p)
    {
        using var c = Ac();
        using var cmd = new SqlCommand(sql, c);
        foreach (var (ad, d) in p) cmd.Parameters.AddWithValue(ad, d ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    object? Deger(string sql, params (string, object?)[] p)
    {
        using var c = Ac();
        using var cmd = new SqlCommand(sql, c);
        foreach (var (ad, d) in p) cmd.Parameters.AddWithValue(ad, d ?? DBNull.Value);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    // ---- HTTP (TLS üzerinde, kalıcı bağlantı) ----
    private async Task Dongu()
    {
        while (calisiyor)
        {
            TcpClient k;
            try { k = await dinleyici.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => Baglanti(k));
        }
    }

    private void Baglanti(TcpClient k)
    {
        using (k)
        using (var ssl = new SslStream(k.GetStream(), false))
        {
            try
            {
                ssl.AuthenticateAsServer(sertifika, false, SslProtocols.Tls12, false);
                while (calisiyor)
                {
                    var istek = IstekOku(ssl);
                    if (istek == null) return;
                    var (kod, govde) = Isle(istek.Value.metot, istek.Value.yol, istek.Value.basliklar, istek.Value.govde);
                    byte[] b = Encoding.UTF8.GetBytes(govde);
                    string bas = "HTTP/1.1 " + kod + " " + (kod switch { 200 => "OK", 401 => "Unauthorized", 404 => "Not Found", _ => "Error" }) + "\r\n"
                        + "Content-Type: application/json; charset=utf-8\r\nContent-Length: " + b.Length + "\r\n\r\n";
                    byte[] hb = Encoding.ASCII.GetBytes(bas);
                    ssl.Write(hb, 0, hb.Length);
                    ssl.Write(b, 0, b.Length);
                    ssl.Flush();
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {istek.Value.metot} {istek.Value.yol} → {kod}");
                    if (string.Equals(istek.Value.basliklar.TryGetValue("connection", out var bg) ? bg : "", "close", StringComparison.OrdinalIgnoreCase)) return;
                }
            }
            catch (Exception ex) when (ex is IOException or AuthenticationException or ObjectDisposedException) { }
            catch (Exception ex) { Console.WriteLine("bağlantı hatası: " + ex.Message); }
        }
    }

    static (string metot, string yol, Dictionary<string, string> basliklar, byte[] govde)? IstekOku(Stream s)
    {
        var bas = new MemoryStream();
        int son4 = 0;
        while (true)
        {
            int b = s.ReadByte();
            if (b < 0) return null;
            bas.WriteByte((byte)b);
            son4 = (son4 << 8) | b;
            if (son4 == 0x0D0A0D0A) break;
            if (bas.Length > 65536) throw new IOException("başlık çok uzun");
        }
        var satirlar = Encoding.ASCII.GetString(bas.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
        var ilk = satirlar[0].Split(' ');
        var basliklar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var x in satirlar.Skip(1))
        {
            int i = x.IndexOf(':');
            if (i > 0) basliklar[x.Substring(0, i).Trim()] = x.Substring(i + 1).Trim();
        }
        byte[] govde = Array.Empty<byte>();
        if (basliklar.TryGetValue("content-length", out var uz) && int.TryParse(uz, out int n) && n > 0)
        {
            govde = new byte[n];
            for (int o = 0; o < n;)
            {
                int r = s.Read(govde, o, n - o);
                if (r <= 0) return null;
                o += r;
            }
        }
        else if (basliklar.TryGetValue("transfer-encoding", out var te) && te.Contains("chunked"))
        {
            var ms = new MemoryStream();
            while (true)
            {
                var sat = new StringBuilder();
                int c;
                while ((c = s.ReadByte()) >= 0 && c != '\n') if (c != '\r') sat.Append((char)c);
                int boy = Convert.ToInt32(sat.ToString().Split(';')[0].Trim(), 16);
                if (boy == 0) { s.ReadByte(); s.ReadByte(); break; }
                var parca = new byte[boy];
                for (int o = 0; o < boy;) { int r = s.Read(parca, o, boy - o); if (r <= 0) return null; o += r; }
                ms.Write(parca, 0, boy);
                s.ReadByte(); s.ReadByte();
            }
            govde = ms.ToArray();
        }
        if (basliklar.TryGetValue("content-encoding", out var ce) && ce.Contains("gzip") && govde.Length > 0)
        {
            using var gz = new GZipStream(new MemoryStream(govde), CompressionMode.Decompress);
            using var ac = new MemoryStream();
            gz.CopyTo(ac);
            govde = ac.ToArray();
        }
        return (ilk[0], ilk.Length > 1 ? ilk[1] : "/", basliklar, govde);
    }

    static string Json(object o) => JsonSerializer.Serialize(o);

    /// <summary>Alanı büyük/küçük harf ayırmadan okur (kasanın iki belge biçimi için).</summary>
    static JsonNode? Alan(JsonNode? n, params string[] adlar)
    {
        if (n is not JsonObject o) return null;
        foreach (var ad in adlar)
            foreach (var p in o)
                if (string.Equals(p.Key, ad, StringComparison.OrdinalIgnoreCase) && p.Value != null) return p.Value;
        return null;
    }

    private (int, string) Isle(string metot, string yol, Dictionary<string, string> b, byte[] govde)
    {
        string S(string ad) => b.TryGetValue(ad, out var v) ? v : "";
        string metin = Encoding.UTF8.GetString(govde);
        string path = yol.Split('?')[0];
        lock (kilit)
        {
            if (metot == "POST" && path == "/api/v1/kayit")
            {
                var i = JsonNode.Parse(metin);
                string sube = Alan(i, "Sube")?.ToString().Trim().ToUpperInvariant() ?? "", kasa = Alan(i, "Kasa")?.ToString().Trim() ?? "";
                if (Alan(i, "KayitAnahtari")?.ToString() != kayitAnahtari)
                    return (200, Json(new { KasaAnahtari = "", SubeAdi = "", Hata = "Kayıt anahtarı geçersiz: bağlantı kodunu merkezden yeniden alın." }));
                if (sube.Length == 0 || kasa.Length == 0) return (200, Json(new { KasaAnahtari = "", SubeAdi = "", Hata = "Şube ve kasa gerekli." }));
                string anahtar = RastgeleHex(16);
                Calistir("DELETE FROM TBL_M_KASA WHERE SUBE=@s AND KASA=@k", ("@s", sube), ("@k", kasa));
                Calistir("INSERT INTO TBL_M_KASA(SUBE,KASA,ANAHTAR,SONBAGLANTI) VALUES(@s,@k,@a,@t)", ("@s", sube), ("@k", kasa), ("@a", anahtar), ("@t", DateTime.Now));
                DurumYaz(sube, kasa, Alan(i, "Durum"));
                return (200, Json(new { KasaAnahtari = anahtar, SubeAdi = "Şube " + sube, Hata = "" }));
            }
            string subeB = S("X-Sube").ToUpperInvariant(), kasaB = S("X-Kasa");
            if (path is "/api/v1/gonder" or "/api/v1/dosyalar")
            {
                var kayitli = Deger("SELECT ANAHTAR FROM TBL_M_KASA WHERE SUBE=@s AND KASA=@k", ("@s", subeB), ("@k", kasaB)) as string;
                if (kayitli == null || S("X-Anahtar").Length == 0 || kayitli != S("X-Anahtar"))
                    return (401, Json(new { Hata = "Kasa anahtarı geçersiz." }));
                GidenleriAl();
            }
            if (metot == "POST" && path == "/api/v1/gonder")
            {
                var i = JsonNode.Parse(metin);
                var alinan = new List<string>();
                foreach (var oge in Alan(i, "Ogeler") as JsonArray ?? new JsonArray())
                {
                    string id = Alan(oge, "Id")?.ToString() ?? "", tur = Alan(oge, "Tur")?.ToString() ?? "", v = Alan(oge, "Veri")?.ToString() ?? "";
                    if (id.Length == 0) continue;
                    // Aynı öğe ikinci kez gelirse (kasa yanıtı alamadıysa) yeniden işlenmez, yalnız alındı sayılır.
                    if (Deger("SELECT COUNT(*) FROM TBL_M_OGE WHERE ID=@i", ("@i", id)) is object n && Convert.ToInt32(n) == 0)
                    {
                        OgeIsle(subeB, kasaB, tur, v);
                        DateTime? zaman = DateTime.TryParse(Alan(oge, "Zaman")?.ToString(), out var z) ? z : null;
                        Calistir("INSERT INTO TBL_M_OGE(ID,SUBE,KASA,TUR,ZAMAN,ALINDI,VERI) VALUES(@i,@s,@k,@t,@z,@a,@v)",
                            ("@i", id), ("@s", subeB), ("@k", kasaB), ("@t", tur), ("@z", zaman), ("@a", DateTime.Now), ("@v", v));
                    }
                    alinan.Add(id);
                }
                DurumYaz(subeB, kasaB, Alan(i, "Durum"));
                long sonDosya = Convert.ToInt64(Deger("SELECT ISNULL(MAX(ID),0) FROM TBL_M_DOSYA") ?? 0L);
                return (200, Json(new { Alinan = alinan, SonDosya = sonDosya, Hata = "" }));
            }
            if (metot == "GET" && path == "/api/v1/dosyalar")
            {
                long son = 0;
                var q = yol.Contains("?") ? yol.Substring(yol.IndexOf('?') + 1) : "";
                foreach (var p in q.Split('&')) if (p.StartsWith("son=")) long.TryParse(p.Substring(4), out son);
                var dosyalar = new List<object>();
                using (var c = Ac())
                using (var cmd = new SqlCommand("SELECT TOP 20 ID, AD, ICERIK FROM TBL_M_DOSYA WHERE ID > @s ORDER BY ID", c))
                {
                    cmd.Parameters.AddWithValue("@s", son);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) dosyalar.Add(new { Id = Convert.ToInt64(r.GetValue(0)), Ad = r.GetString(1), Icerik = r.GetString(2) });
                }
                return (200, Json(new { Dosyalar = dosyalar, Hata = "" }));
            }
            return (404, Json(new { Hata = "Bulunamadı: " + metot + " " + path }));
        }
    }

    void DurumYaz(string sube, string kasa, JsonNode? d)
    {
        int? Sayi(string ad) => int.TryParse(Alan(d, ad)?.ToString(), out var x) ? x : null;
        Calistir("UPDATE TBL_M_KASA SET SURUM=@v, MAKINE=@m, OKCMODEL=@o, OKCSICIL=@c, BEKLEYEN=@b, SONZ=@z, KASASAATI=@ks, SONBAGLANTI=@t WHERE SUBE=@s AND KASA=@k",
            ("@v", Alan(d, "Surum")?.ToString() ?? ""), ("@m", Alan(d, "Makine")?.ToString() ?? ""), ("@o", Alan(d, "OkcModel")?.ToString() ?? ""),
            ("@c", Alan(d, "OkcSicil")?.ToString() ?? ""), ("@b", Sayi("Bekleyen")), ("@z", Sayi("SonZ")),
            ("@ks", DateTime.TryParse(Alan(d, "KasaSaati")?.ToString(), out var ks) ? ks : null), ("@t", DateTime.Now), ("@s", sube), ("@k", kasa));
    }

    /// <summary>Bir öğeyi merkez tablolarına işler. Belge ve iptal iki biçimde gelir (fisId/toplam ya da Id/Total).</summary>
    void OgeIsle(string sube, string kasa, string tur, string veri)
    {
        JsonNode? v;
        try { v = JsonNode.Parse(veri); } catch { v = null; }
        long? Fis() => long.TryParse(Alan(v, "fisId", "Id")?.ToString(), out var f) ? f : null;
        switch (tur)
        {
            case "BELGE":
            {
                long? fis = Fis();
                if (fis == null) { Console.WriteLine("belge numarasız, atlandı"); return; }
                decimal? toplam = decimal.TryParse(Alan(v, "toplam", "Total")?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var t) ? t : null;
                string sorun = toplam == null ? "toplam yok" : "";
                DateTime? zaman = DateTime.TryParse(Alan(v, "saat", "Ts")?.ToString(), out var z) ? z : null;
                if (Calistir("UPDATE TBL_M_BELGE SET TOPLAM=@t, SORUN=@r, ZAMAN=@z, VERI=@v WHERE SUBE=@s AND KASA=@k AND FISID=@f",
                        ("@t", toplam ?? 0m), ("@r", sorun), ("@z", zaman), ("@v", veri), ("@s", sube), ("@k", kasa), ("@f", fis)) == 0)
                    Calistir("INSERT INTO TBL_M_BELGE(SUBE,KASA,FISID,TOPLAM,IPTAL,SORUN,ZAMAN,VERI) VALUES(@s,@k,@f,@t,@i,@r,@z,@v)",
                        ("@s", sube), ("@k", kasa), ("@f", fis), ("@t", toplam ?? 0m), ("@i", Alan(v, "Cancelled")?.ToString() == "true" ? 1 : 0),
                        ("@r", sorun), ("@z", zaman), ("@v", veri));
                break;
            }
            case "IPTAL":
            {
                long? fis = Fis();
                if (fis == null) return;
                if (Calistir("UPDATE TBL_M_BELGE SET IPTAL=1 WHERE SUBE=@s AND KASA=@k AND FISID=@f", ("@s", sube), ("@k", kasa), ("@f", fis)) == 0)
                    Calistir("INSERT INTO TBL_M_BELGE(SUBE,KASA,FISID,TOPLAM,IPTAL,SORUN,VERI) VALUES(@s,@k,@f,0,1,@r,@v)",
                        ("@s", sube), ("@k", kasa), ("@f", fis), ("@r", "iptal edilen belge merkezde yok"), ("@v", veri));
                break;
            }
            case "CARI":
            {
                string kod = Alan(v, "Code", "kod")?.ToString() ?? "";
                if (kod.Length == 0) return;
                Calistir("DELETE FROM TBL_M_CARI WHERE SUBE=@s AND KOD=@k", ("@s", sube), ("@k", kod));
                Calistir("INSERT INTO TBL_M_CARI(SUBE,KOD,AD,VERI) VALUES(@s,@k,@a,@v)", ("@s", sube), ("@k", kod), ("@a", Alan(v, "Name", "ad")?.ToString() ?? ""), ("@v", veri));
                break;
            }
            case "HR":
            {
                string ad = Path.GetFileName(Alan(v, "dosya")?.ToString() ?? "");
                if (ad.Length == 0) return;
                string klasor = Path.Combine(this.veri, "hr", new string(sube.Where(char.IsLetterOrDigit).ToArray()));
                Directory.CreateDirectory(klasor);
                File.WriteAllBytes(Path.Combine(klasor, ad), Convert.FromBase64String(Alan(v, "icerik")?.ToString() ?? ""));
                break;
            }
        }
    }

    /// <summary>giden/ klasörüne bırakılan dosyalar kuyruğa alınır (artan ID) ve giden/gonderildi/ altına taşınır.</summary>
    void GidenleriAl()
    {
        string giden = Path.Combine(veri, "giden"), bitti = Path.Combine(giden, "gonderildi");
        foreach (var f in Directory.GetFiles(giden).OrderBy(x => File.GetLastWriteTimeUtc(x)))
        {
            Calistir("INSERT INTO TBL_M_DOSYA(AD,ICERIK,ZAMAN) VALUES(@a,@i,@z)", ("@a", Path.GetFileName(f)), ("@i", Convert.ToBase64String(File.ReadAllBytes(f))), ("@z", DateTime.Now));
            Directory.CreateDirectory(bitti);
            string hedef = Path.Combine(bitti, Path.GetFileName(f));
            if (File.Exists(hedef)) File.Delete(hedef);
            File.Move(f, hedef);
        }
    }

    public void Dispose() { calisiyor = false; try { dinleyici.Stop(); } catch { } }

    public static int Main(string[] args)
    {
        int port = 8769;
        string veri = "merkez-veri", cs = Environment.GetEnvironmentVariable("OBLALIN_MERKEZ_CS") ?? "";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--veri" && i + 1 < args.Length) veri = args[++i];
            else if (args[i] == "--cs" && i + 1 < args.Length) cs = args[++i];
            else if (int.TryParse(args[i], out var p)) port = p;
        }
        if (cs.Length == 0) { Console.Error.WriteLine("Merkez veritabanı yok: --cs ya da OBLALIN_MERKEZ_CS verin."); return 2; }
        using var s = new Sunucu(port, veri, cs);
        Console.WriteLine("POS Online merkez: " + s.Adres + " · parmak izi " + s.ParmakIzi);
        Console.WriteLine("Bağlantı kodu (" + Path.Combine(Path.GetFullPath(veri), "BAGLANTI_KODU.txt") + "): " + s.BaglantiKodu);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
