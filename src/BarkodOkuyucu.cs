using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace OblaLin;

/// <summary>
/// Seri portlu BARKOD OKUYUCU (terazinin yanındaki ikinci cihaz için).
///
/// Gelen veri CR/LF ile ya da kısa bir sessizlikten sonra tek okuma
/// olarak bitirilir ve temizlenip Okundu olayıyla bildirilir.
/// </summary>
public sealed class BarkodOkuyucu : IDisposable
{
    public string Port { get; }
    public event Action<string>? Okundu;

    SerialPort? _port;
    int _logSayisi;
    readonly StringBuilder _buf = new();
    readonly System.Threading.Timer _bosluk;
    readonly object _kilit = new();

    public string Hata { get; private set; } = "";

    /// <summary>Son okumanın zamanı. Sayaç bu noktadan işler — hiç
    /// okutulmadıysa gösterge çalışarak yanıltıcı durmasın.</summary>
    public DateTime SonOkuma { get; private set; } = DateTime.Now;

    public BarkodOkuyucu(string port, string ayar)
    {
        Port = port;
        // The timer starts stopped and is armed only by incoming data, so that Bitir runs after
        // 150 ms of silence.
        _bosluk = new System.Threading.Timer(_ => Bitir(), null,
            Timeout.Infinite, Timeout.Infinite);
        try
        {
            // Ör. "9600,n,8,1".
            var (baud, par, bits, stop) = ScaleReader.ParseSettings(
                string.IsNullOrWhiteSpace(ayar) ? "9600,n,8,1" : ayar);

            _port = new SerialPort(port, baud, par, bits, stop)
            {
                Encoding = Encoding.Latin1,   // byte'ları olduğu gibi
                ReadTimeout = 500,
                // USB-serial çeviriciler hat yoksa veriyi tutuyor.
                DtrEnable = true,
                RtsEnable = true
            };

            // DataReceived runs on a thread-pool thread, and the timer callback runs on another
            // thread, so _buf is only touched under _kilit.
            _port.DataReceived += (_, _) =>
            {
                try
                {
                    string ham = _port.ReadExisting();
                    // Only the first five raw chunks are logged, with control characters shown as
                    // '·' so that CR/LF stay visible on one line.
                    if (_logSayisi < 5) { _logSayisi++;
                        Log.Write($"BARKOD {Port}: «{new string(ham.Select(c => c < 32 ? '·' : c).ToArray())}»"); }
                    lock (_kilit)
                    {
                        // Bazı okuyucular CR/LF ile ayırmaz,
                        // belli süre (150 ms) susunca biter.
                        foreach (char c in ham)
                        {
                            // Bitir takes _kilit again on the same thread, which Monitor allows
                            // because it is re-entrant.
                            if (c == '\r' || c == '\n') Bitir();
                            else _buf.Append(c);
                        }
                    }
                    // Every chunk pushes the 150 ms deadline forward. After a CR-terminated read
                    // the timer still fires, but it finds an empty buffer and raises nothing.
                    _bosluk.Change(150, Timeout.Infinite);
                }
                catch (Exception ex) { Hata = ex.Message; }
            };
            _port.Open();
            _port.MonoVeriOlayi();
            Log.Write($"BARKOD: {port} açıldı ({ayar})");
        }
        catch (Exception ex)
        {
            // With _port null, Acik reports false and Uyandir does nothing, while Hata keeps the
            // reason.
            Hata = port + " açılamadı: " + ex.Message;
            Log.Write("BARKOD: " + Hata);
            try { _port?.Dispose(); } catch { }
            _port = null;
        }
    }

    public bool Acik => _port?.IsOpen == true;

    /// <summary>Okuyucuyu canlandır: DTR/RTS kısa süre düşürülüp
    /// yeniden kaldırılır, komut verilmişse ardından gönderilir
    /// (\r, \n ve \xNN gösterimleri çözülür).</summary>
    public void Uyandir(string komut)
    {
        if (_port?.IsOpen != true) return;
        try
        {
            _port.DtrEnable = false;
            _port.RtsEnable = false;
            // DTR and RTS stay low for 60 ms before they are raised again.
            Thread.Sleep(60);
            _port.DtrEnable = true;
            _port.RtsEnable = true;
            if (!string.IsNullOrEmpty(komut))
            {
                // For example, the text "\x1B\r" is sent as character 27 followed by a real CR.
                string duz = komut.Replace("\\r", "\r").Replace("\\n", "\n");
                string cozulmus = Regex.Replace(duz, @"\\x([0-9A-Fa-f]{2})",
                    m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                _port.Write(cozulmus);
            }
            Log.Write("BARKOD " + Port + ": uyandırma gönderildi (DTR/RTS" +
                (string.IsNullOrEmpty(komut) ? "" : " + «" + komut.Replace("\r", "").Replace("\n", " ") + "»") + ")");
        }
        catch (Exception ex) { Hata = ex.Message; }
    }

    void Bitir()
    {
        string s;
        lock (_kilit) { s = _buf.ToString(); _buf.Clear(); }
        var temiz = Temizle(s);
        // Empty results are dropped, and a throwing subscriber is ignored so it cannot stop later
        // reads.
        if (temiz.Length > 0) { SonOkuma = DateTime.Now;
            try { Okundu?.Invoke(temiz); } catch { } }
    }

    /// <summary>Önek + yardımcı kod temizliği.</summary>
    public static string Temizle(string? s)
    {
        // For example, "S08FF123" gives "123", "S08B3456" gives "456" and "S08A12" gives "12". A
        // bare "S08" is returned unchanged.
        var t = new string((s ?? "").Where(c => c >= 32 && c != 127).ToArray()).Trim();
        // "S08" önekli okumalarda önek atılır; ardından gelen "FF" ya da
        // "B"+rakam iki karakter, tek "A"/"E"/"F" ise bir karakter kırpılır.
        if (t.StartsWith("S08", StringComparison.OrdinalIgnoreCase) && t.Length > 3)
        {
            t = t.Substring(3);
            if (t.StartsWith("FF") || (t.Length > 1 && t[0] == 'B' && char.IsDigit(t[1])))
                t = t.Substring(2);
            else if (t.Length > 0 && (t[0] == 'A' || t[0] == 'E' || t[0] == 'F'))
                t = t.Substring(1);
        }
        return t.Trim();
    }

    public void Dispose()
    {
        // The timer is disposed before the port, so no late Bitir is queued against a closed port.
        try { _bosluk.Dispose(); } catch { }
        try { if (_port?.IsOpen == true) _port.Close(); _port?.Dispose(); } catch { }
    }
}
