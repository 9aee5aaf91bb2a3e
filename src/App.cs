/*
 * Registers the program under the current user's Windows Run key and sends the till's product list
 * to a QR menu server as JSON. Yuk turns products into payload rows, Gonder posts them through
 * Istek after Tanit adds identity fields, and on success stores a SHA-256 hash of the payload in
 * sonOzet. DegistiyseGonder compares a fresh hash with sonOzet and sends only on change, in the
 * background, guarded by the calisiyor flag. SonDurum, sonOzet, calisiyor and the single
 * HttpClient are static state shared by every caller. Denetle runs self-checks, optionally against
 * a live server, and returns a text report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaLin
{
    /// <summary>
    /// Windows açılışında başlat: geçerli kullanıcının Run anahtarındaki kayıt.
    /// </summary>
    public static class OtoBaslat
    {
        /// <summary>
        /// Values under this HKCU path are started by Windows at user logon; Ad is the value name
        /// the program owns there.
        /// </summary>
        const string Anahtar = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Ad = "OblaLin";

        /// <summary>
        /// The executable path is wrapped in quotes so a path containing spaces is read as one
        /// command, and Ayarla compares against this exact quoted form.
        /// </summary>
        static string Komut => "\"" + Application.ExecutablePath + "\"";

        /// <summary>Anahtarda bu kopya kayıtlı mı.</summary>
        public static bool Acik
        {
            get
            {
                try
                {
                    using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Anahtar);
                    // Any non-empty string value counts as on; the stored path is not compared
                    // with Komut here, and a missing key or read error gives false.
                    return k?.GetValue(Ad) is string s && s.Length > 0;
                }
                catch { return false; }
            }
        }

        /// <summary>Anahtarı günceller. Yalnız değiştiğinde yazar ve günlüğe geçirir.</summary>
        public static void Ayarla(bool ac)
        {
            // Registry failures are logged and swallowed, so callers never see an exception from
            // this method.
            try
            {
                // CreateSubKey opens the key or creates it, so k is usable for both turning on and
                // turning off.
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Anahtar, writable: true);
                if (ac)
                {
                    // The value is written only when it differs ignoring case, so calling
                    // Ayarla(true) repeatedly neither rewrites the registry nor adds log lines.
                    if (!string.Equals(k.GetValue(Ad) as string, Komut, StringComparison.OrdinalIgnoreCase))
                    {
                        k.SetValue(Ad, Komut);
                        Log.Write("Windows açılışında başlat: açıldı " + Komut);
                    }
                }
                else if (k.GetValue(Ad) != null)
                {
                    // Deletion happens only when a value exists; throwOnMissingValue false also
                    // covers the value disappearing between the check and the delete.
                    k.DeleteValue(Ad, throwOnMissingValue: false);
                    Log.Write("Windows açılışında başlat: kapatıldı");
                }
            }
            catch (Exception ex) { Log.Write("Windows açılışında başlat ayarlanamadı: " + ex.Message); }
        }
    }

    /// <summary>
    /// QR Menü senkronu. Kasadaki ürün, barkod, grup ve fiyat bilgisi JSON olarak QR Menü sunucusuna gider;
    /// müşteriler QR kodu okuttuğunda menüyü telefondan görür.
    /// </summary>
    public static class QrMenuSenk
    {
        /// <summary>
        /// Either flag blocks all server traffic; Istek and DegistiyseGonder test this before doing
        /// anything else.
        /// </summary>
        public static bool AgYasak => EBelge.AgYasak || Tanitim.Acik;

        /// <summary>Son gönderimin saati ve sonucu.</summary>
        public static string SonDurum { get; private set; } = "";

        /// <summary>
        /// One client is reused for every request, including Denetle's page fetch, and each call
        /// waits at most 30 seconds.
        /// </summary>
        static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// 0 when idle, 1 while a background send runs; only changed through Interlocked.Exchange.
        /// </summary>
        static int calisiyor;
        /// <summary>
        /// Hash of the last payload the server accepted; an empty value makes the next automatic
        /// check send again.
        /// </summary>
        static string sonOzet = "";

        /// <summary>
        /// 16 karakterlik, dörder karakterlik gruplara tireyle ayrılmış rastgele bağlantı kodu üretir.
        /// </summary>
        public static string KodUret()
        {
            // The alphabet has 32 symbols, and RandomNumberGenerator.GetInt32 picks each one
            // uniformly from a cryptographic source.
            const string KARAKTERLER = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var s = new System.Text.StringBuilder();
            for (int i = 0; i < 16; i++)
            {
                // Karışan harf/rakam çıkarıldı; müşteri panele aynı kodu el ile yazınca eşleşir.
                if (i > 0 && i % 4 == 0) s.Append('-');
                // A dash goes in before positions 4, 8 and 12, giving 19 characters such as
                // "ABCD-EFGH-JKLM-NPQR"; KodSade strips them back to 16.
                s.Append(KARAKTERLER[System.Security.Cryptography.RandomNumberGenerator.GetInt32(KARAKTERLER.Length)]);
            }
            return s.ToString();
        }

        /// <summary>Ayraçlardan arındırılmış kod; istekte bu gider.</summary>
        public static string KodSade(string k) =>
            new string((k ?? "").ToUpperInvariant().Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')).ToArray());

        /// <summary>Gönderim yapılsın mı: kod tam ve geçerli adres var mı.</summary>
        public static bool Tanimli(Ayarlar a) => KodSade(a.XV("qrMenuKod")).Length == 16 && Adres(a).Length > 0;

        /// <summary>
        /// Ayarlardaki sunucu adresi; sondaki "/" ve "/api.php" ayıklanır. http:// veya https:// ile başlamıyorsa boş döner.
        /// </summary>
        public static string Adres(Ayarlar a)
        {
            var b = (a.XV("qrMenuAdres") ?? "").Trim().TrimEnd('/');
            if (b.EndsWith("/api.php", StringComparison.OrdinalIgnoreCase)) b = b.Substring(0, b.Length - 8);
            // A value without a scheme, such as "qrmenu.example", yields an empty string, which
            // makes Tanimli false and Istek refuse to send.
            if (!b.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !b.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return "";
            return b;
        }

        /// <summary>
        /// Kasada adlar büyük harfle tutulduğu için menüde düzgün yazılsın: "IZGARA KÖFTE" → "Izgara Köfte".
        /// Hem grup adı hem ürün adı için aynı düzeltme geçerli.
        ///
        /// İçinde küçük harf olan ("Türk kahvesi") adlara dokunulmaz; rakam içeren kelimeler (1ADET, "0,5L")
        /// olduğu gibi bırakılır.
        /// </summary>
        public static string MenuYazi(string s)
        {
            // Splitting with RemoveEmptyEntries trims and collapses spaces: "  ÇAY   BARDAK "
            // becomes "ÇAY BARDAK" before any casing decision.
            s = string.Join(" ", (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // A single lowercase letter anywhere keeps the whole text as written, apart from the
            // space cleanup above.
            if (s.Length == 0 || s.Any(char.IsLower)) return s;                         // zaten düzgün
            // Turkish casing matters: lowering "ZGARA" gives "zgara" and keeps the leading "I", so
            // "IZGARA" becomes "Izgara", while "İÇECEKLER" becomes "İçecekler"; a word containing
            // a digit, like "0,5L", is copied unchanged.
            var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            // İlk harf Türkçe kurala göre büyütülür (i → İ), geri kalanı Türkçe kurala göre küçültülür.
            return string.Join(" ", s.Split(' ').Select(w => w.Any(char.IsDigit)
                ? w
                : char.ToUpper(w[0], tr) + w[1..].ToLower(tr)));
        }

        /// <summary>
        /// Kasa → gönderilecek yük. Yalnız hızlı satış grubuna konmuş, adı olan ürünler gider; grup adı menüde
        /// kategori olur. Barkodu olmayan ürün kendi numarasıyla (k = "ID12") gider. Aynı anahtar ikinci kez
        /// gelirse atlanır. Fiyat kuruş olarak gider.
        /// </summary>
        public static List<Dictionary<string, object>> Yuk(IEnumerable<Product> urunler)
        {
            // Rows keep the input order, and each row carries the keys k, ad, fiyat and kat.
            var l = new List<Dictionary<string, object>>();
            var gorulen = new HashSet<string>();                  // tekrarlar atlanır
            foreach (var p in urunler ?? Enumerable.Empty<Product>())
            {
                // Products with a blank group or blank name are dropped before a key is claimed,
                // so they never block a later product with the same barcode.
                if (string.IsNullOrWhiteSpace(p.Group) || string.IsNullOrWhiteSpace(p.Name)) continue;
                // The trimmed barcode is the key; without one the key is "ID" plus the product Id,
                // for example "ID4".
                var kod = string.IsNullOrWhiteSpace(p.Code) ? "ID" + p.Id : p.Code.Trim();
                // HashSet.Add returns false for a key already seen, so the first product with a
                // barcode wins and later ones are skipped.
                if (!gorulen.Add(kod)) continue;
                // Only the first price is sent; a missing or empty price array sends 0.
                var fiyat = p.Prices != null && p.Prices.Length > 0 ? p.Prices[0] : 0m;
                // Negative prices become 0, then the price is multiplied by 100 and rounded away
                // from zero: 45.5 gives 4550 and 0.125 gives 13.
                l.Add(new Dictionary<string, object>
                {
                    ["k"] = kod, ["ad"] = MenuYazi(p.Name),
                    ["fiyat"] = (long)Math.Round(Math.Max(0m, fiyat) * 100, MidpointRounding.AwayFromZero),
                    ["kat"] = MenuYazi(p.Group)
                });
            }
            return l;
        }

        // --- ağ ---
        static (bool ok, string mesaj, JsonElement json) Istek(Ayarlar a, string islem, object govde)
        {
            // The block check comes before the address check, so a blocked mode reports that
            // reason even when no address is set.
            if (AgYasak) return (false, "Bu modda QR Menü'ye bağlanılmaz.", default);
            var adres = Adres(a);
            if (adres.Length == 0) return (false, "QR Menü sunucu adresi tanımlı değil (Ayarlar › Entegrasyon › QR Menü).", default);
            try
            {
                using var c = new System.Net.Http.StringContent(JsonSerializer.Serialize(govde), System.Text.Encoding.UTF8, "application/json");
                // The call blocks the current thread until the response arrives or the 30-second
                // timeout fires.
                using var r = http.PostAsync($"{adres}/api.php?i={islem}", c).GetAwaiter().GetResult();
                // The body is parsed whatever the HTTP status; a non-JSON reply throws
                // JsonException and gets the "not understood" message below.
                using var doc = JsonDocument.Parse(r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                // Clone keeps the root element usable after the JsonDocument is disposed at the
                // end of this block.
                var kok = doc.RootElement.Clone();
                // Success needs an "ok" property that is literally true; a missing property or a
                // value like 1 counts as failure.
                bool ok = kok.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                var mesaj = kok.TryGetProperty("mesaj", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
                // On failure the server's own "mesaj" is preferred; otherwise the status code goes
                // into the text, for example "(500)".
                return (ok, ok ? "" : (mesaj.Length > 0 ? mesaj : $"QR Menü sunucusu isteği kabul etmedi ({(int)r.StatusCode})."), kok);
            }
            catch (JsonException)
            {
                return (false, "QR Menü sunucusunun cevabı anlaşılamadı. Sunucu adresini kontrol edin.", default);
            }
            catch (Exception ex)
            {
                // Connection errors and timeouts land here; the inner exception message, when
                // present, is usually the more specific one and is what gets logged.
                Log.Write("QR MENÜ: sunucuya ulaşılamadı: " + (ex.InnerException?.Message ?? ex.Message));
                return (false, "QR Menü sunucusuna ulaşılamadı. İnternet bağlantısını ve sunucu adresini kontrol edin.", default);
            }
        }

        /// <summary>Bağlantıyı sınar; başarılıysa sunucudaki işletme adını döner.</summary>
        public static (bool ok, string mesaj) Sina(Ayarlar a)
        {
            // The code is checked locally, so an incomplete code never reaches the network.
            if (KodSade(a.XV("qrMenuKod")).Length != 16) return (false, "Bağlantı kodu yok. Önce kodu üretin.");
            var (ok, mesaj, kok) = Istek(a, "durum", Tanit(a, new Dictionary<string, object> { ["kod"] = KodSade(a.XV("qrMenuKod")) }));
            if (!ok) return (false, mesaj);
            // The "isletme" property is read only on success; if absent, the message ends after
            // "Bağlantı tamam: ".
            return (true, "Bağlantı tamam: " + (kok.TryGetProperty("isletme", out var e) ? e.GetString() : ""));
        }

        /// <summary>Ürünleri sunucuya gönderir; sonucu ve eklenen/değişen/silinen sayılarını döner.</summary>
        public static (bool ok, string mesaj) Gonder(Ayarlar a, IEnumerable<Product> urunler)
        {
            if (KodSade(a.XV("qrMenuKod")).Length != 16) return (false, "Bağlantı kodu yok. Önce kodu üretip QR Menü paneline yazın.");
            var yuk = Yuk(urunler);
            // An empty payload returns early without a request, so sonOzet and SonDurum stay
            // unchanged.
            if (yuk.Count == 0)
                return (false, "Hızlı satış gruplarında ürün yok. QR Menü'ye, bir hızlı satış grubuna (reyona) konmuş ürünler gider; grup adı menüde kategori olur.");
            // The 3000-row limit is checked on the built payload, after blanks and duplicates are
            // removed.
            if (yuk.Count > 3000)
                return (false, "Hızlı satış gruplarında " + yuk.Count + " ürün var; QR Menü'ye en çok 3000 ürün gönderilebilir.");
            var (ok, mesaj, kok) = Istek(a, "urunler", Tanit(a, new Dictionary<string, object>
            {
                ["kod"] = KodSade(a.XV("qrMenuKod")), ["kaynak"] = "OBLALIN", ["urunler"] = yuk
            }));
            // Reads a numeric count from the reply, with 0 when the property is missing or not a
            // number.
            int S(string ad) => kok.TryGetProperty(ad, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;
            if (!ok)
            {
                // A failed send updates SonDurum but leaves sonOzet, so DegistiyseGonder decides
                // separately whether to clear it.
                SonDurum = DateTime.Now.ToString("HH:mm") + " gönderilemedi: " + mesaj;
                return (false, mesaj);
            }
            // Manual sends also store the hash, so an automatic check right after a manual send
            // finds nothing new.
            sonOzet = Ozet(yuk);
            // A first send of three products reads "3 ürün gönderildi (3 yeni, 0 değişen, 0
            // silinen)."
            var sonuc = yuk.Count + " ürün gönderildi (" + S("eklenen") + " yeni, " + S("guncellenen") + " değişen, " + S("silinen") + " silinen).";
            SonDurum = DateTime.Now.ToString("HH:mm") + " " + sonuc;
            return (true, sonuc);
        }

        /// <summary>İsteğe firma adını, kasa numarasını ve sürümü ekler. Firma adı geçerli lisanstaki müşteri
        /// adıdır; yoksa ayarlardaki ilk mesaj satırı kullanılır.</summary>
        static Dictionary<string, object> Tanit(Ayarlar a, Dictionary<string, object> g)
        {
            string firma = "";
            // Any exception while reading the license is ignored, so the name simply stays empty.
            try { var d = CevrimiciLisans.Durum; if (d.Var && d.Gecerli) firma = d.Musteri; } catch { }
            // With no name from the license, the trimmed Msg1 setting is used, or an empty string.
            if (firma.Length == 0) firma = (a.Msg1 ?? "").Trim();
            // The passed dictionary itself is filled and returned, so callers build the body
            // inline.
            g["firma"] = firma;
            g["kasa"] = CevrimiciLisans.KasaNoOku;
            g["surum"] = "2.1";
            return g;
        }

        /// <summary>
        /// The hash covers the serialized rows in order, so any change to a key, name, price,
        /// category or row order gives a different value.
        /// </summary>
        static string Ozet(List<Dictionary<string, object>> yuk) =>
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(yuk))));

        /// <summary>
        /// Otomatik gönderim: ürünlerin özeti son başarılı gönderimden farklıysa arka planda gönderir. Aynı anda
        /// yalnız bir gönderim çalışır. Gönderim başarısız olursa özet sıfırlanır, sonraki denemede yeniden gönderilir.
        /// </summary>
        public static void DegistiyseGonder(Ayarlar a, List<Product> urunler,
            Action<bool, string> bildir)
        {
            // All three conditions must hold; otherwise the call returns silently without
            // notifying bildir.
            if (AgYasak || !a.O("qrMenuAuto") || !Tanimli(a)) return;
            // The list is copied so that later additions or removals in the caller's list do not
            // reach the background send.
            var kopya = urunler.ToList();
            string ozet;
            // The hash is computed on the calling thread; if building it throws, this round is
            // skipped silently.
            try { ozet = Ozet(Yuk(kopya)); }
            catch { return; }
            // An unchanged payload since the last successful send needs no request.
            if (ozet == sonOzet) return;
            // Exchange returns the old value: if a send is already running, this call is dropped,
            // and since sonOzet is not updated the change is sent on a later call.
            if (Interlocked.Exchange(ref calisiyor, 1) == 1) return;
            Task.Run(() =>
            {
                try
                {
                    // Gonder itself stores sonOzet on success.
                    var (ok, mesaj) = Gonder(a, kopya);
                    if (!ok) sonOzet = "";                   // gönderilemedi, sonraki denemede yeniden denensin
                    // The callback runs on the thread-pool thread, not on the caller's thread.
                    bildir?.Invoke(ok, mesaj);
                }
                catch (Exception ex) { Log.Write("QR MENÜ: otomatik gönderim hatası: " + ex.Message); }
                finally { Interlocked.Exchange(ref calisiyor, 0); }
            });
        }

        // --- Denetle (otomatik) ---
        //
        // Sunucu adresi ve bağlantı kodu parametreyle verilir; verilmezse sunucu testleri atlanır.

        public static string Denetle(string adres = null, string kod = null, string masaAdresi = null)
        {
            // n counts every check and hata only the failed ones; her writes a line just for
            // failures.
            int n = 0, hata = 0;
            var sb = new System.Text.StringBuilder();
            void her(string ad, bool ok, string ek = "") { n++; if (!ok) { hata++; sb.AppendLine("  HATA: " + ad + (ek.Length > 0 ? " → " + ek : "")); } }

            // Each test product has three prices, of which Yuk uses only the first.
            static Product U(int id, string ad, string barkod, string grup, decimal fiyat) =>
                new Product { Id = id, Name = ad, Code = barkod, Group = grup, Prices = new[] { fiyat, 0m, 0m } };

            // Expected result: products 1, 2 and 4 pass, while 3 has no group, 5 repeats barcode
            // 869001 and 6 has a blank name.
            var urunler = new[]
            {
                U(1, "ADANA KEBAP", "869001", "IZGARALAR", 420m),
                U(2, "AYRAN", "869002", "İÇECEKLER", 45.5m),
                U(3, "POŞET", "869003", "", 0.25m),                         // grupsuz: atlanır
                U(4, "TAVUK ŞİŞ", "", "IZGARALAR", 380m),                      // barkodsuz: ID4 ile gider
                U(5, "KOPYA", "869001", "IZGARALAR", 1m),                 // mükerrer barkod: atlanır
                U(6, "  ", "869006", "IZGARALAR", 1m),                   // adsız: atlanır
            };
            // Rows come out in input order: Adana Kebap (42000), Ayran (4550), then ID4.
            var y = Yuk(urunler);
            her("yalnız hızlı satış grubundaki ürünler gider; grupsuz, adsız ve yinelenen barkod atlanır",
                y.Count == 3, y.Count.ToString());
            her("fiyat kuruşa çevrilir (45,5 → 4550)", y.Count == 3 && (long)y[1]["fiyat"] == 4550 && (long)y[0]["fiyat"] == 42000);
            her("barkodu olmayan ürün kimliğiyle gider", y.Count == 3 && (string)y[2]["k"] == "ID4");
            her("ad ve grup başlık yazımıyla gider",
                y.Count == 3 && (string)y[0]["ad"] == "Adana Kebap" && (string)y[0]["kat"] == "Izgaralar",
                y.Count == 3 ? (string)y[0]["ad"] + " / " + (string)y[0]["kat"] : "");
            her("büyük harfli adlar Türkçe kuralla düzeltilir; karışık yazılan ve rakamlı sözcük korunur",
                MenuYazi("IZGARA KÖFTE") == "Izgara Köfte" && MenuYazi("TAVUK ŞİŞ") == "Tavuk Şiş"
                && MenuYazi("İÇECEKLER") == "İçecekler" && MenuYazi("Türk kahvesi") == "Türk kahvesi"
                && MenuYazi("SU 0,5L") == "Su 0,5L" && MenuYazi("  ÇAY   BARDAK ") == "Çay Bardak",
                MenuYazi("IZGARA KÖFTE") + " / " + MenuYazi("TAVUK ŞİŞ") + " / " + MenuYazi("İÇECEKLER"));
            var k = KodUret();
            // 19 characters means 16 code characters plus 3 dashes, and a second call must give a
            // different code.
            her("bağlantı kodu 16 karakter, dörtlü gruplar halinde üretilir", k.Length == 19 && KodSade(k).Length == 16 && KodUret() != k, k);
            var a = Ayarlar.Default();
            // X is made non-null so the checks below can set entries on it.
            if (a.X == null) a.X = new();
            // Kodsuz istek QR Menü sunucusuna hiç gitmemeli
            her("kod yokken gönderim yapılmaz", Gonder(a, urunler) is (false, _) && !Tanimli(a));
            a.X["qrMenuKod"] = k;
            a.X["qrMenuAdres"] = "qrmenu.example";
            her("https ile başlamayan adres kabul edilmez", Adres(a) == "" && !Tanimli(a));
            a.X["qrMenuAdres"] = "https://qrmenu.example/api.php";
            her("adresin sonundaki /api.php ayıklanır", Adres(a) == "https://qrmenu.example");

            // Gerçek sunucuya karşı sınama: tanımsız kod reddedilir, tanınan kodda kayıt
            var ag = EBelge.AgYasak;
            if (!string.IsNullOrWhiteSpace(adres) && !string.IsNullOrWhiteSpace(kod))
            {
                EBelge.AgYasak = false;
                try
                {
                    // A well-formed code the server does not know must be refused with a message
                    // containing "tanınmadı".
                    a.X["qrMenuAdres"] = adres; a.X["qrMenuKod"] = "AAAA-BBBB-CCCC-DDDD";
                    var r1 = Gonder(a, urunler);
                    her("SUNUCU: tanınmayan bağlantı kodu reddedilir", !r1.ok && r1.mesaj.Contains("tanınmadı"), r1.mesaj);
                    a.X["qrMenuKod"] = kod;
                    var r2 = Sina(a);
                    // Expects the server's business name for the given code to contain "Örnek".
                    her("SUNUCU: bağlantı sınanır, işletme adı döner", r2.ok && r2.mesaj.Contains("Örnek"), r2.mesaj);
                    var r3 = Gonder(a, urunler);
                    her("SUNUCU: ürünler gönderilir (3 yeni)", r3.ok && r3.mesaj.Contains("3 yeni"), r3.mesaj);
                    // ikinci tur: değişen fiyat güncellenir, kasadan kalkan silinir
                    urunler[0].Prices[0] = 450m; urunler = urunler.Where(u => u.Id != 2).ToArray();
                    var r4 = Gonder(a, urunler);
                    her("SUNUCU: fiyatı değişen güncellenir, kasadan kalkan silinir", r4.ok && r4.mesaj.Contains("1 değişen") && r4.mesaj.Contains("1 silinen"), r4.mesaj);
                    // Sending the same list again must report zero in every count.
                    var r5 = Gonder(a, urunler);
                    her("SUNUCU: değişiklik yokken hiçbir şey değişmez", r5.ok && r5.mesaj.Contains("0 yeni, 0 değişen, 0 silinen"), r5.mesaj);
                    if (!string.IsNullOrWhiteSpace(masaAdresi))
                    {
                        // müşterinin gördüğü menü sayfası
                        var masa = http.GetStringAsync(masaAdresi).GetAwaiter().GetResult();
                        // The fetched menu page must show the new price formatted as "₺450,00" and
                        // must no longer list Ayran.
                        her("SUNUCU: müşteri menüsünde kasadan gelen ürün ve yeni fiyat görünür",
                            masa.Contains("Adana Kebap") && masa.Contains("₺450,00") && masa.Contains("Tavuk Şiş") && !masa.Contains("Ayran"), masa.Length + " karakter");
                    }
                    // Nothing listens on port 9 locally, so the request fails to connect and must
                    // return the "ulaşılamadı" message.
                    a.X["qrMenuAdres"] = "http://127.0.0.1:9";                                  // kapalı port
                    var r6 = Gonder(a, urunler);
                    her("SUNUCU: sunucuya ulaşılamazsa anlaşılır mesaj döner, çökmez", !r6.ok && r6.mesaj.Contains("ulaşılamadı"), r6.mesaj);
                }
                catch (Exception ex) { hata++; sb.AppendLine("  HATA: SUNUCU testi çöktü → " + ex); }
                finally { EBelge.AgYasak = ag; }
            }

            // The block is switched on for the final check whether or not the server checks ran,
            // then set back to the saved value.
            EBelge.AgYasak = true;                                              // test/tanıtım modunda ağa çıkılmaz
            a.X["qrMenuAdres"] = "https://qrmenu.example";
            a.X["qrMenuKod"] = k;
            var r = Gonder(a, urunler);
            her("test ve tanıtım modunda ağa çıkılmaz", !r.ok && r.mesaj.Contains("bağlanılmaz"), r.mesaj);
            EBelge.AgYasak = ag;

            // The summary line is inserted at the top only after all checks, since n and hata are
            // known only then.
            sb.Insert(0, $"QR MENÜ BAĞLANTISI: {n} kontrol, {hata} hata" + (string.IsNullOrWhiteSpace(adres) ? " (sunucusuz)" : " (sunucuya karşı)") + "\n");
            return sb.ToString();
        }
    }
}
