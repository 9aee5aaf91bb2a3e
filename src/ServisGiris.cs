using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace OblaLin;

/// <summary>
/// SERVİS GİRİŞİ: kasiyer ekranındaki "Şifre" kutusundan yapılan giriş.
///  - Günün şifresi yalnızca kasa internetsizken ya da kod üretebilen personel yokken geçer;
///    bu girişler kuyruğa yazılır ve sonra sunucuya bildirilir.
///  - Personelin telefonundaki 6 haneli kod sunucuya sorulur; sunucunun imzalı cevabı
///    açık anahtarla doğrulanır, nonce ve cihaz tutarsa giriş verilir.
/// </summary>
public static class ServisGiris
{
    /// <summary>
    /// One shared client for all requests. The 8-second timeout bounds how long the synchronous
    /// calls in Sor can block the caller.
    /// </summary>
    private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    public static string KuyrukDosya = System.IO.Path.Combine(Klasorler.Data, "SERVIS_INTERNETSIZ.txt");
    private static readonly object kilit = new object();

    /// <summary>Günün şifresi: sabit önek ve günün ddMM'si.</summary>
    public static string GununSifresi(DateTime? gun = null)
    {
        // For 5 March this gives "2911" + "0503" = "29110503".
        return "2911" + (gun ?? DateTime.Today).ToString("ddMM");
    }

    /// <summary>Her deneme için rastgele üretilen nonce.</summary>
    private static string Nonce() =>
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

    private static Dictionary<string, object> Kimlik()
    {
        string anahtar = "";
        try { anahtar = CevrimiciLisans.Durum.Anahtar ?? ""; } catch (Exception ex) { Log.Sessiz(ex, "Kimlik"); }
        return new()
        {
            ["cihaz"] = CevrimiciLisans.Cihaz,
            ["anahtar"] = anahtar,
            ["ad"] = Environment.MachineName,
            ["kasaNo"] = CevrimiciLisans.KasaNoOku,
            ["surum"] = "2.1",
        };
    }

    /// <summary>
    /// On success the caller owns the returned document and must dispose it. A network error,
    /// non-JSON body or reply without "ok" gives (false, null).
    /// </summary>
    private static (bool ok, JsonDocument doc) Sor(string islem, Dictionary<string, object> govde)
    {
        try
        {
            using var icerik = new StringContent(JsonSerializer.Serialize(govde), Encoding.UTF8, "application/json");
            using var cevap = http.PostAsync(CevrimiciLisans.Sunucu + "?i=" + islem, icerik).GetAwaiter().GetResult();
            var json = JsonDocument.Parse(cevap.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            // Callers read "ok" with GetProperty, which would throw if it were missing, so such
            // replies are rejected here.
            if (json.RootElement.ValueKind != JsonValueKind.Object || !json.RootElement.TryGetProperty("ok", out _))
            { json.Dispose(); return (false, null); }
            return (true, json);
        }
        catch (Exception ex)
        {
            Log.Write("SERVİS GİRİŞİ: sunucuya ulaşılamadı (" + islem + "): " + (ex.InnerException?.Message ?? ex.Message));
            return (false, null);
        }
    }

    /// <summary>
    /// Bu kasada şu an telefonundan kod üretebilen personel var mı, sunucuya sorulur.
    /// </summary>
    public static bool KodSart()
    {
        var govde = Kimlik();
        // An empty list reports nothing; the call only asks whether staff exist.
        govde["girisler"] = Array.Empty<string>();
        var (ok, doc) = Sor("servis-bildir", govde);
        if (!ok) return false;
        using (doc)
        {
            var k = doc.RootElement;
            return k.GetProperty("ok").ValueKind == JsonValueKind.True
                && k.TryGetProperty("personelVar", out var p) && p.ValueKind == JsonValueKind.True;
        }
    }

    /// <summary>
    /// Kasiyerin girdiği Şifre.
    ///  - Günün şifresi: internet yoksa ya da kod üretebilen personel yoksa geçer; yoksa telefon kodu ister.
    ///  - 6 hane: sunucuya nonce ile sorulur, imzalı cevap doğrulanır.
    /// </summary>
    public static Sonuc Dene(string girilen)
    {
        // Non-digits are dropped, so "2911-0503" matches the same as "29110503".
        var rakam = new string((girilen ?? "").Where(char.IsDigit).ToArray());
        if (rakam == GununSifresi())
        {
            // Kasa internete bağlıyken ve kod üretebilen personel varken günün şifresi geçmez.
            if (CevrimiciLisans.Etkin && KodSart())
                return new Sonuc { Say = false, Mesaj = "Kasa internete bağlı: günün şifresi geçmez. Telefondaki 6 haneli kodu yazın." };
            // Each daily-password login is queued so it can be reported once the till is back
            // online.
            KuyrugaYaz();
            Log.Write("SERVİS GİRİŞİ: internetsiz, günün şifresiyle");
            return new Sonuc { Ok = true, Cevrimdisi = true, Personel = "internetsiz giriş" };
        }
        // Any other input must be exactly six digits after stripping.
        if (rakam.Length != 6) return new Sonuc { Mesaj = "Telefondaki 6 haneli kodu yazın." };
        if (!CevrimiciLisans.Etkin) return new Sonuc { Mesaj = "Hatalı şifre" };

        // El sıkışma: kasa nonce üretir, sunucunun imzalı cevabı bu nonce'ı ve cihazı taşımalıdır;
        // başka kasa ya da önceki bir denemeyle alınmış cevap eşleşmez.
        string nonce = Nonce();
        string cihaz = CevrimiciLisans.Cihaz;
        var govde = Kimlik();
        govde["kod"] = rakam;
        govde["nonce"] = nonce;
        var (ok, doc) = Sor("servis-giris", govde);
        if (!ok) return new Sonuc { Say = false, Mesaj = "Lisans sunucusuna ulaşılamadı. İnternet yoksa kasiyer giriş ekranında günün şifresiyle girin." };
        using (doc)
        {
            var k = doc.RootElement;
            if (k.GetProperty("ok").ValueKind != JsonValueKind.True)
            {
                string hata = k.TryGetProperty("kod", out var hk) ? hk.GetString() ?? "" : "";
                string msg = k.TryGetProperty("mesaj", out var hm) ? hm.GetString() ?? "" : "";
                // Cihaz tanınmıyorsa ya da servis girişi kurulmamışsa kasiyer günün şifresine yönlendirilir.
                if (hata == "BILINMEYEN" || hata == "KURULMADI")
                    return new Sonuc { Say = false, Mesaj = "Lisans sunucusunda servis girişi açık değil. Kasiyer giriş ekranında günün şifresiyle girin." };
                // COK_ISTEK and KILIT replies clear Say; all other rejections keep it set.
                return new Sonuc { Say = hata != "COK_ISTEK" && hata != "KILIT", Mesaj = msg.Length > 0 ? msg : "Kod yanlış ya da süresi geçmiş." };
            }
            try
            {
                // A missing or malformed veri or imza throws and falls to the catch, so no login
                // is granted.
                byte[] veri = Convert.FromBase64String(k.GetProperty("veri").GetString() ?? "");
                byte[] imza = Convert.FromBase64String(k.GetProperty("imza").GetString() ?? "");
                if (!CevrimiciLisans.ImzaDogru(veri, imza, CevrimiciLisans.AcikAnahtarPem))
                    return new Sonuc { Mesaj = "Sunucu cevabının imzası doğrulanamadı. Giriş verilmedi." };
                using var cevap = JsonDocument.Parse(veri);
                var e = cevap.RootElement;
                // İmzalı fişin içindeki tur/nonce/cihaz da kasadakilerle tutmalı; aksi hâlde başka kasadan
                // ya da başka denemeden alınmış imzalı bir fiş burada geçirilebilir.
                string F(string ad) => e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                // F returns "" for absent or non-string fields, so a reply without a nonce never
                // equals the 32-character hex nonce.
                if (F("tur") != "SERVIS" || F("nonce") != nonce || F("cihaz") != cihaz)
                    return new Sonuc { Mesaj = "Sunucu cevabı bu kasaya ya da bu denemeye ait değil. Giriş verilmedi." };
                string pers = F("personel");
                if (pers.Length == 0) pers = "personel " + F("no");
                Log.Write("SERVİS GİRİŞİ: " + pers);
                // Bekleyen internetsiz girişler arka planda bildirilir.
                _ = Task.Run(() => BekleyenleriBildir());
                return new Sonuc { Ok = true, Personel = pers };
            }
            catch (Exception ex)
            {
                Log.Write("SERVİS GİRİŞİ: cevap okunamadı: " + ex.Message);
                return new Sonuc { Mesaj = "Sunucu cevabı anlaşılamadı. Giriş verilmedi." };
            }
        }
    }

    private static void KuyrugaYaz()
    {
        try
        {
            lock (kilit)
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(KuyrukDosya)!);
                // One timestamp line per login. The lock is shared with BekleyenleriBildir so
                // appends and rewrites do not interleave.
                File.AppendAllText(KuyrukDosya, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine);
            }
        }
        catch (Exception ex) { Log.Write("SERVİS GİRİŞİ: internetsiz giriş kaydı yazılamadı: " + ex.Message); }
    }

    /// <summary>
    /// Kuyruktaki internetsiz girişlerden en çok 20'sini sunucuya bildirir. Bildirilenler kuyruktan
    /// düşülür ama hepsi silinmez: bu sırada eklenen yeni girişler kaybolmasın.
    /// </summary>
    public static int BekleyenleriBildir()
    {
        try
        {
            string[] bekleyen;
            // The file is read under the lock, but the network call below runs outside it. That
            // way new logins are not blocked for up to the request timeout.
            lock (kilit)
            {
                if (!CevrimiciLisans.Etkin || !File.Exists(KuyrukDosya)) return 0;
                bekleyen = File.ReadAllLines(KuyrukDosya).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                if (bekleyen.Length == 0) { File.Delete(KuyrukDosya); return 0; }
            }

            var govde = Kimlik();
            govde["girisler"] = bekleyen.Take(20).ToArray();
            var (ok, doc) = Sor("servis-bildir", govde);
            if (!ok) return 0;
            using (doc) { if (doc.RootElement.GetProperty("ok").ValueKind != JsonValueKind.True) return 0; }

            lock (kilit)
            {
                // Bu turda bildirilenlerden sonra havuza eklenenler silinmesin.
                var kalan = File.Exists(KuyrukDosya)
                    ? File.ReadAllLines(KuyrukDosya).Select(x => x.Trim()).Where(x => x.Length > 0).Skip(Math.Min(20, bekleyen.Length)).ToArray()
                    : Array.Empty<string>();
                if (kalan.Length == 0) File.Delete(KuyrukDosya); else File.WriteAllLines(KuyrukDosya, kalan);
            }
            // Returns how many entries were reported, 0 on any failure.
            return Math.Min(20, bekleyen.Length);
        }
        catch (Exception ex)
        {
            Log.Write("SERVİS GİRİŞİ: internetsiz girişler bildirilemedi: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// RFC 6238 / 4226 TOTP: base32 gizden ve zaman adımından 6 haneli kod.
    /// </summary>
    public static string TotpKod(string base32, long adim)
    {
        const string alfabe = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bitler = new StringBuilder();
        // Characters outside the alphabet, such as '=' padding or spaces, are skipped. Leftover
        // bits that do not fill a byte are dropped: 16 characters give 80 bits, so 10 bytes.
        foreach (char ch in base32.ToUpperInvariant())
        {
            int deger = alfabe.IndexOf(ch);
            if (deger >= 0) bitler.Append(Convert.ToString(deger, 2).PadLeft(5, '0'));
        }
        var giz = new byte[bitler.Length / 8];
        for (int i = 0; i < giz.Length; i++)
            giz[i] = Convert.ToByte(bitler.ToString(i * 8, 8), 2);
        byte[] sayac = BitConverter.GetBytes(adim);
        // The counter must be an 8-byte big-endian value.
        if (BitConverter.IsLittleEndian) Array.Reverse(sayac);
        using var hmac = new HMACSHA1(giz);
        byte[] hash = hmac.ComputeHash(sayac);
        // The low 4 bits of the last byte pick offset 0–15. Offset+3 is at most 18, inside the
        // 20-byte SHA-1 hash.
        int ofset = hash[19] & 0x0F;
        // Masking the top bit keeps the 31-bit value non-negative. D6 pads with zeros, so 1234
        // becomes "001234".
        int kod = ((hash[ofset] & 0x7F) << 24 | hash[ofset + 1] << 16 | hash[ofset + 2] << 8 | hash[ofset + 3]) % 1000000;
        return kod.ToString("D6");
    }

    /// <summary>
    /// Defaults: Ok false and Say true, so a bare Sonuc with a message is a failed attempt.
    /// </summary>
    public sealed class Sonuc
    {
        public bool Ok;
        public bool Cevrimdisi;
        public bool Say = true;
        public string Personel = "";
        public string Mesaj = "";
    }
}
