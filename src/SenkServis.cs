/*
 * Runs a background loop that sends queued records from `Kuyruk` to a central server through
 * `MerkezIstemci`, then downloads any files the server holds beyond the last saved file id.
 * `Baslat` and `Kaydol` create the single `Aktif` instance and its thread. `Dongu` calls `Tur`
 * repeatedly and backs off on errors, and `Simdi` and `HrYenidenGonder` wake it early through a
 * shared `AutoResetEvent`. Each `Tur` first regenerates the Hr/Hi files and queues those whose
 * hash changed, then sends the queue in chunks together with a status heartbeat, and finally pulls
 * new files. Credentials and download progress (`MerkezSonDosya`) live in `LocalConfig`, which is
 * saved under a lock on the config object.
 */
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using OblaLin.Senk;
using Microsoft.Data.SqlClient;

namespace OblaLin;

/// <summary>POS-ONLINE: bu kasa merkeze belge, durum ve Hr gönderir; merkezden
/// gelen dosyaları indirip kendi OKC'sine iletir.
/// Ağ kopunca her şey yerelde kalır; bağlantı gelince kaldığı yerden devam eder.</summary>
public class SenkServis
{
    /// <summary>
    /// Only one service is kept at a time, because `Baslat` and `Kapat` stop the current instance
    /// and replace or clear it.
    /// </summary>
    public static SenkServis? Aktif { get; private set; }
    public DateTime SonBasari { get; private set; } = DateTime.MinValue;
    public DateTime SonGonderim { get; private set; } = DateTime.MinValue;
    public string SonHata { get; private set; } = "";
    public int ToplamGonderilen { get; private set; }
    public string SonDosya { get; private set; } = "";

    private readonly LocalConfig cfg;
    private readonly Func<Ayarlar> ayarlar;
    private readonly CancellationTokenSource dur = new();
    /// <summary>
    /// Maps each generated file name to the SHA-256 hex of the content last queued for it, so an
    /// unchanged Hr/Hi file is not queued again. It is locked because `HrYenidenGonder` clears it
    /// from another thread.
    /// </summary>
    private readonly Dictionary<string, string> hrOzet = new();
    /// <summary>
    /// `MinValue` makes the first round send a heartbeat and regenerate Hr straight away.
    /// </summary>
    private DateTime sonNabiz = DateTime.MinValue, sonHr = DateTime.MinValue;

    private SenkServis(LocalConfig c, Func<Ayarlar> a) { cfg = c; ayarlar = a; }

    /// <summary>
    /// The sync counts as configured only when the address, the key and the branch code are all
    /// non-blank.
    /// </summary>
    public static bool Tanimli(LocalConfig c) =>
        !string.IsNullOrWhiteSpace(c.MerkezAdres) && !string.IsNullOrWhiteSpace(c.KasaAnahtari) && !string.IsNullOrWhiteSpace(c.SubeKodu);

    public static void Baslat(LocalConfig c, Func<Ayarlar> a)
    {
        Aktif?.Durdur();
        Aktif = null;
        // `Kuyruk.Acik` follows the configuration, so with no configuration no thread is started
        // and `Aktif` stays null.
        Kuyruk.Acik = Tanimli(c);
        if (!Kuyruk.Acik) return;
        Aktif = new SenkServis(c, a);
        // The thread is a background thread, so it does not keep the process alive on exit.
        new Thread(Aktif.Dongu) { IsBackground = true, Name = "POS Online" }.Start();
        Log.Write($"POS ONLINE: başladı · şube {c.SubeKodu} · {c.MerkezAdres}");
    }

    /// <summary>
    /// Cancellation is only checked between rounds and chunks, and this method does not set `uyan`.
    /// A waiting loop therefore sleeps until its timeout or the next wake-up before it exits.
    /// </summary>
    public void Durdur() { try { dur.Cancel(); } catch { } }

    readonly AutoResetEvent uyan = new(false);

    /// <summary>Bekleyen belge anında kuyruktan gönderilsin — ödemeyi bekletme.</summary>
    public void Simdi() { sonNabiz = DateTime.MinValue; uyan.Set(); }

    /// <summary>Saat değişince Hr hemen yeniden üretilip merkeze yollansın
    /// (doğru tarih gitsin diye bekletme).</summary>
    public void HrYenidenGonder()
    {
        // Clearing the stored hashes makes the regenerated files be queued even when their content
        // is identical.
        lock (hrOzet) hrOzet.Clear();
        Kuyruk.HrKirli = true;
        // Resetting `sonHr` together with `HrKirli` satisfies the dirty branch of `Tur`'s
        // condition on the very next round.
        sonHr = DateTime.MinValue;
        uyan.Set();
    }

    /// <summary>Merkezden dosya indirildikten sonra çağrılır.</summary>
    public Action? DosyaGeldi;

    /// <summary>
    /// A fresh client is built for each round, and `Tur` disposes it through its `using`.
    /// </summary>
    MerkezIstemci Istemci() => new(cfg.MerkezAdres, cfg.MerkezParmakIzi, 30)
    { Sube = cfg.SubeKodu, Kasa = cfg.KasaNo, KasaAnahtari = cfg.KasaAnahtari };

    Durum DurumBilgisi(int bekleyen)
    {
        int z = 0;
        // A failure in `LastZ` leaves `SonZ` at 0 rather than failing the whole status. `OkcModel`
        // reports "Simülatör" unless `OkcType` is "INPOS".
        try { z = Repo.LastZ(cfg.KasaNo); } catch { }
        return new Durum
        {
            Surum = "2.1", Makine = Environment.MachineName, Bekleyen = bekleyen,
            OkcModel = cfg.OkcType == "INPOS" ? cfg.OkcModel : "Simülatör",
            OkcSicil = cfg.OkcSicil ?? "", SonZ = z, KasaSaati = DateTime.Now,
        };
    }

    void Dongu()
    {
        // This is the delay between rounds in milliseconds, reset to 5 s after any successful
        // round.
        int bekle = 5000;
        while (!dur.IsCancellationRequested)
        {
            try { Tur(); bekle = 5000; }
            catch (SenkHatasi ex) when (ex.AnahtarGecersiz)
            {
                SonHata = ex.Message; Log.Write($"POS ONLINE: {ex.Message}");
                // An invalid key switches to a fixed 60 s wait instead of the doubling backoff.
                bekle = 60000; // anahtar yanlış; sık denemenin anlamı yok
            }
            catch (Exception ex)
            {
                var m = (ex as AggregateException)?.InnerException?.Message ?? ex.Message;
                if (ex is HttpRequestException || ex.InnerException is HttpRequestException)
                    m = $"Merkeze ulaşılamadı: {m}";
                // A message is logged only when it differs from the previous one, so a long outage
                // produces a single log line.
                if (m != SonHata) Log.Write($"POS ONLINE: {m}");
                SonHata = m;
                // The delay doubles on each consecutive failure, capped at 60 s: 5, 10, 20, 40,
                // 60, 60 seconds.
                bekle = Math.Min(bekle * 2, 60000);
            }
            // `WaitOne` returns early when `Simdi` or `HrYenidenGonder` sets the event.
            uyan.WaitOne(bekle);
        }
    }

    void Tur()
    {
        using var ist = Istemci();

        // --- Hr: bugün + dünkü ---
        if (Kuyruk.HrKirli && (DateTime.Now - sonHr).TotalSeconds >= 120 || (DateTime.Now - sonHr).TotalMinutes >= 30)
        {
            Kuyruk.HrKirli = false;
            sonHr = DateTime.Now;
            // Before 02:00 the previous day is regenerated too.
            HrKontrol(DateTime.Today);
            // gece yarısı sınırında dünkü satış kalmasın
            if (DateTime.Now.Hour < 2) HrKontrol(DateTime.Today.AddDays(-1));
        }

        // --- kuyruk: en fazla 200 belge / 4 MB'lık parçalar, merkez alana kadar ---
        long merkezZ = -1;
        // At most 50 chunks of up to 200 items are sent per round, so up to 10,000 items go out
        // before control returns to `Dongu`.
        for (int parca = 0; parca < 50 && !dur.IsCancellationRequested; parca++)
        {
            var al = Kuyruk.Al(200, 4000000);
            // Even with an empty queue, a request is sent at least every 60 s so that the server
            // receives the status.
            var nabiz = (DateTime.Now - sonNabiz).TotalSeconds >= 60; // çevrimiçilik bilgisi için
            if (al.Count == 0 && !nabiz) break;

            var yanit = ist.Gonder(new GonderIstek
            {
                Ogeler = al.Select(x => x.Item2).ToList(),
                Durum = DurumBilgisi(Math.Max(Kuyruk.Sayi(), 0)),
            }).GetAwaiter().GetResult();

            // A server-side error becomes an exception, so nothing is deleted from the queue and
            // `Dongu` backs off.
            if (!string.IsNullOrEmpty(yanit.Hata)) throw new Exception(yanit.Hata);
            if (yanit.Alinan.Count > 0) Kuyruk.Sil(yanit.Alinan);
            // Only ids the server acknowledged are deleted. The rest of this chunk have their
            // attempt counter raised, matched by `Item2.Id` and passed on as `Item1`.
            Kuyruk.DenemeArttir(al.Where(x => !yanit.Alinan.Contains(x.Item2.Id)).Select(x => x.Item1).ToList());

            ToplamGonderilen += yanit.Alinan.Count;
            sonNabiz = DateTime.Now;
            SonBasari = DateTime.Now;
            if (al.Count > 0) SonGonderim = DateTime.Now;
            SonHata = "";
            // This keeps the server's latest file id from the last response. It stays -1 when no
            // request was sent this round.
            merkezZ = yanit.SonDosya;
            // A chunk smaller than 200 means the queue had nothing more to give.
            if (al.Count < 200) break; // kuyruk bitti
        }

        // --- merkezden gelenler ---
        if (merkezZ > cfg.MerkezSonDosya) DosyalariAl(ist);
    }

    void HrKontrol(DateTime gun)
    {
        var ay = ayarlar();
        // If generation fails, it is logged and nothing is queued for that day.
        try { Hareket.Uret(ay, cfg, gun, gun); }
        catch (Exception ex) { Log.Write($"POS ONLINE: Hr üretilemedi: {ex.Message}"); return; }

        var kasa3 = Orion.Kasa3(ay, cfg);
        foreach (var on in new[] { "Hr", "Hi" })
        {
            var ad = $"{on}{gun:ddMMyy}.{kasa3}";
            var yol = Path.Combine(Hareket.Klasor(ay), ad);
            if (!File.Exists(yol)) continue;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(yol); }
            catch (IOException) { continue; } // dosya yazılırken yakalandı; bir sonraki turda
            // The content hash is compared and stored under the lock before the file is queued as
            // base64 inside an "HR" item.
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            lock (hrOzet)
            {
                if (hrOzet.TryGetValue(ad, out var eski) && eski == hash) continue;
                hrOzet[ad] = hash;
            }
            Kuyruk.Ekle("HR", new { dosya = ad, icerik = Convert.ToBase64String(bytes) });
        }
    }

    void DosyalariAl(MerkezIstemci ist)
    {
        // Each call fetches up to 20 batches. Every request asks for files after `MerkezSonDosya`,
        // which advances as files are processed, so the next batch continues where the previous
        // one stopped.
        for (int parca = 0; parca < 20; parca++)
        {
            var dosyalar = ist.Dosyalar(cfg.MerkezSonDosya).GetAwaiter().GetResult().Dosyalar;
            if (dosyalar.Count == 0) break;
            var ay = ayarlar();
            foreach (var d in dosyalar)
            {
                // Only the final name component of the server's name is used, so the file lands
                // directly in `DataDir`. An entry with an empty name is not written, but its id
                // still advances.
                var ad = Path.GetFileName(d.Ad);
                if (ad.Length > 0)
                {
                    var bizim = Orion.DataDir(ay);
                    Directory.CreateDirectory(bizim);
                    var hedef = Path.Combine(bizim, ad);
                    // The data is written to a .tmp file and then moved with overwrite, so the
                    // final name never points at a partly written file.
                    File.WriteAllBytes(hedef + ".tmp", Convert.FromBase64String(d.Icerik));
                    File.Move(hedef + ".tmp", hedef, overwrite: true);
                    // This looks for a command whose key ends in "0" and whose first value matches
                    // the file name case-insensitively. When one is found, the key followed by
                    // eleven zeros is written as a MESAJ file.
                    var komut = Orion.Commands.FirstOrDefault(c => c.Key.EndsWith("0") && string.Equals(c.Value.Item1, ad, StringComparison.OrdinalIgnoreCase)).Key;
                    if (komut != null) // Command dosyası OKC'nin kendi dizinine — OKC dosyayı okuyunca işliyor
                        File.WriteAllText(Path.Combine(Orion.MsgDir(ay), $"MESAJ.{Orion.Kasa3(ay, cfg)}"), komut + "00000000000");
                    SonDosya = $"{ad} · {DateTime.Now:dd.MM HH:mm}";
                    // The size is estimated from the base64 length: 400 characters become 400*3/4
                    // = 300 bytes.
                    Log.Write($"POS ONLINE: merkezden {ad} alındı ({d.Icerik.Length * 3 / 4:N0} bayt)");
                }
                cfg.MerkezSonDosya = Math.Max(cfg.MerkezSonDosya, d.Id);
            }
            // The config is saved once per batch, after all of that batch's ids have been applied.
            lock (cfg) cfg.Save();
            // Exceptions from the callback are swallowed so they cannot interrupt the download.
            try { DosyaGeldi?.Invoke(); } catch { }
        }
    }

    /// <summary>Merkezden bağlantı kodu alınca çalışır: kasa anahtarı alınır, ayar
    /// kaydedilir, servis başlar.</summary>
    public static string? Kaydol(LocalConfig c, Func<Ayarlar> a, string kod, string sube)
    {
        // Returns null on success, or a message meant for the user.
        var k = BaglantiKodu.Coz(kod);
        if (k == null) return "Bağlantı kodu geçersiz. Merkezin izleme ekranındaki kodu (PMO1. ile başlar) eksiksiz yapıştırın.";
        // The branch code is trimmed, uppercased, reduced to letters, digits, '-' and '_', and cut
        // to 20 characters. For example, " sube-01 x" becomes "SUBE-01X".
        sube = new string((sube ?? "").Trim().ToUpperInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());
        if (sube.Length == 0) return "Şube kodunu yazın (ör. MERKEZ, SUBE01).";
        if (sube.Length > 20) sube = sube[..20];
        try
        {
            using var ist = new MerkezIstemci(k.Adres, k.ParmakIzi, 15) { Sube = sube, Kasa = c.KasaNo };
            var y = ist.Kayit(new KayitIstek
            {
                Sube = sube, Kasa = c.KasaNo, KayitAnahtari = k.KayitAnahtari,
                Durum = new Durum { Surum = "2.1", Makine = Environment.MachineName, KasaSaati = DateTime.Now },
            }).GetAwaiter().GetResult();
            // A reply that carries no error but also no key still counts as a failure.
            if (!string.IsNullOrEmpty(y.Hata) || string.IsNullOrEmpty(y.KasaAnahtari)) return string.IsNullOrEmpty(y.Hata) ? "Merkez kasa anahtarı vermedi." : y.Hata;
            // The fields are set and saved before `Baslat`, so `Tanimli` sees all three values and
            // starts the thread.
            c.MerkezAdres = k.Adres; c.MerkezParmakIzi = k.ParmakIzi; c.SubeKodu = sube; c.KasaAnahtari = y.KasaAnahtari;
            lock (c) c.Save();
            Baslat(c, a);
            Aktif?.HrYenidenGonder(); // saat/mali bilgi merkeze gitsin
            return null;
        }
        catch (SenkHatasi ex) { return ex.Message; }
        catch (Exception ex)
        {
            var m = ex.InnerException?.Message ?? ex.Message;
            // Network errors and timeouts (`TaskCanceledException`) produce a message that
            // includes the server address.
            if (ex is HttpRequestException || ex.InnerException is HttpRequestException || ex is TaskCanceledException)
                return $"Merkeze ulaşılamadı ({k.Adres}): {m}\nMerkez programı çalışıyor mu, port açık mı?";
            return $"Bağlanılamadı: {m}";
        }
    }

    /// <summary>Bağlantı kesilince kasa kendi işine döner.</summary>
    public static void Kapat(LocalConfig c)
    {
        Aktif?.Durdur();
        Aktif = null;
        Kuyruk.Acik = false;
        // `SubeKodu` is kept, but the empty key and address make `Tanimli` false for later starts.
        c.KasaAnahtari = ""; c.MerkezAdres = ""; c.MerkezParmakIzi = "";
        lock (c) c.Save();
    }
}
