/*
 * Reads weight from a serial scale and barcodes from scanner-scales. A protocol chosen by key
 * decides the port defaults and any query command. Open configures the port, sends its data to
 * Feed through DataReceived, and starts a 300 ms timer that writes the query. Feed buffers the
 * incoming text, splits it into frames and passes each one to Parse. Parse either raises Barkod or
 * updates Kg, Stable and LastRead, which run on the port's event thread and are read by callers.
 * Ok treats the scale as live only if a reading came in within 3 seconds. Dispose stops the timer
 * before closing the port.
 */
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace OblaLin;

// ============================================================
//  TERAZI OKUMA
// ============================================================

/// <summary>Bir terazi/okuyucu protokolünün tanımı.</summary>
public record ScaleProto(
    string Key,         // ayarlara yazılan sabit kod
    string Name,        // listede görünen
    string? Query,      // port açılınca yollanan komut (null = sürekli gönderen cihaz)
    bool Handshake,     // true → ACK (0x06) gelince DC1 gönderilir
    string DefSettings, // varsayılan "bps,parite,bit,stop"
    string Note);       // tek satır açıklama

public sealed class ScaleReader : IDisposable
{
    /// <summary>
    /// Desteklenen terazi protokolleri. GENEL-SORGU boş sorgu taşır:
    /// komut kullanıcının "terazi sorgu komutu" alanından alınır.
    /// </summary>
    public static readonly ScaleProto[] Protocols = new[]
    {
        new ScaleProto("GENEL-SUREKLI","Genel · sürekli gönderim",null,false,"9600,n,8,1",
            "Terazi ağırlığı kendiliğinden gönderir"),
        new ScaleProto("GENEL-SORGU","Genel · sorgulu (komut ayarda)","",false,"9600,n,8,1",
            "Ayardaki sorgu komutu gönderilir"),
        new ScaleProto("BIZERBA-CZTM","BIZERBA CZTM","\u0004\u0005",false,"9600,o,7,1",
            "EOT+ENQ sorgusu, gram cevabı"),
        new ScaleProto("BIZERBA-DIALOG","BIZERBA Dialog 06","\u0004\u0005",false,"9600,o,7,1",""),
        new ScaleProto("CAS-SUREKLI","CAS (PD-II / ER / SW) · sürekli",null,false,"9600,n,8,1",
            "ST,GS,+001.235kg"),
        new ScaleProto("CAS-ECR","CAS ECR (ENQ/ACK/DC1)","\u0005",true,"9600,n,8,1",""),
        new ScaleProto("DIBAL","DIBAL (G / K serisi ECR)","\u0005",true,"9600,n,8,1",""),
        new ScaleProto("METTLER-8217","METTLER TOLEDO 8217","W",false,"9600,e,7,1",
            "W sorgusu"),
        new ScaleProto("METTLER-SICS","METTLER TOLEDO MT-SICS","SI\r\n",false,"9600,n,8,1",
            "S S 1.235 kg"),
        new ScaleProto("DIGI","DIGI (DS / SM serisi)","W\r",false,"9600,n,8,1",""),
        new ScaleProto("AVERY","AVERY BERKEL","W\r",false,"9600,n,8,1",""),
        new ScaleProto("BAYKON","BAYKON (BX / BS serisi)",null,false,"9600,n,8,1","sürekli"),
        new ScaleProto("TESAN","TESAN / AKSA / CAMRY (sürekli)",null,false,"9600,n,8,1",""),
        new ScaleProto("MAGELLAN","DATALOGIC MAGELLAN (scanner-scale)","S11\r",false,"9600,o,7,1",
            "S11 sorgusu"),
        new ScaleProto("NCR","NCR 7874 / 7878 (scanner-scale)","S11\r",false,"9600,o,7,1","S11 sorgusu")
    };

    /// <summary>
    /// The key match ignores case. An unknown key falls back to the first protocol, which sends
    /// continuously.
    /// </summary>
    public static ScaleProto Proto(string key)
        => Protocols.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Protocols[0];

    private SerialPort? _port;
    private System.Threading.Timer? _poll;
    private readonly LocalConfig _cfg;
    private readonly ScaleProto _p;
    private readonly bool _log;

    /// <summary>continuous=true → sorgu gönderilmez; açık port terazinin akışını
    /// kesmeden izlenebilir.</summary>
    public ScaleReader(LocalConfig cfg, bool simulate = false, bool continuous = false, bool log = true)
    {
        _cfg = cfg; Simulated = simulate; _log = log; _p = Proto(cfg.ScaleType);
        // `with` makes a copy without the query, so Open starts no polling timer and only listens.
        if (continuous && _p.Query != null) _p = _p with { Query = null };
        // In simulation mode the weight is fixed and stable, Open does nothing, and Ok is always
        // true.
        if (simulate) { Kg = 1.235m; Stable = true; LastRead = DateTime.Now; }
    }

    public decimal Kg { get; private set; }
    public bool Stable { get; private set; }
    public DateTime LastRead { get; private set; }
    public string Error { get; private set; } = "";
    public bool Simulated { get; }
    public bool Ok => Simulated || (_port?.IsOpen == true && (DateTime.Now - LastRead).TotalSeconds < 3);
    public string ProtoName => _p.Name;

    /// <summary>Okutucu scanner-scale terazilerde barkod S08 ile gelir.</summary>
    public event Action<string>? Barkod;

    /// <summary>
    /// Parses "bps,parity,bits,stop". For example, "9600,o,7,1" gives 9600, Odd, 7 bits and one
    /// stop bit. Missing or invalid parts become 9600, None, 8 and One. Only "2" selects two stop
    /// bits.
    /// </summary>
    public static (int bps, Parity par, int bits, StopBits stop) ParseSettings(string s)
    {
        var p = (s ?? "").Split(',').Select(x => x.Trim()).ToArray();
        int bps = p.Length > 0 && int.TryParse(p[0], out var b) ? b : 9600;
        var par = p.Length > 1 ? p[1].ToLowerInvariant() switch
        {
            "e" => System.IO.Ports.Parity.Even, "o" => System.IO.Ports.Parity.Odd,
            "m" => System.IO.Ports.Parity.Mark, "s" => System.IO.Ports.Parity.Space,
            _ => System.IO.Ports.Parity.None } : System.IO.Ports.Parity.None;
        int bits = p.Length > 2 && int.TryParse(p[2], out var bi) ? bi : 8;
        var stop = p.Length > 3 && p[3] == "2" ? StopBits.Two : StopBits.One;
        return (bps, par, bits, stop);
    }

    public void Open()
    {
        if (Simulated) return;
        try
        {
            // A blank setting falls back to the protocol's own default.
            var (bps, par, bits, stop) = ParseSettings(string.IsNullOrWhiteSpace(_cfg.ScaleSettings) ? _p.DefSettings : _cfg.ScaleSettings);
            _port = new SerialPort(_cfg.ScalePort, bps, par, bits, stop)
            {
                ReadTimeout = 500, WriteTimeout = 500, Encoding = Encoding.Latin1
            };
            // Exceptions in the event handler are stored in Error rather than thrown on the port's
            // thread.
            _port.DataReceived += (_, _) => { try { Feed(_port.ReadExisting()); } catch (Exception ex) { Error = ex.Message; } };
            _port.Open();
            _port.MonoVeriOlayi();
            Error = "";
            // A protocol with an empty query uses the configured command, or "W" if none is set.
            // Regex.Unescape turns escapes typed in settings, such as \r, into control characters.
            // A null query means the device sends on its own, so no timer is created.
            var q = _p.Query == "" ? Regex.Unescape(string.IsNullOrEmpty(_cfg.ScaleQuery) ? "W" : _cfg.ScaleQuery) : _p.Query;
            if (q != null)
            {
                // 300 ms'de bir sorgu yollar.
                _poll = new System.Threading.Timer(_ => { try { if (_port?.IsOpen == true) _port.Write(q); } catch { } },
                    null, 0, 300);
            }
            Trace("AÇILDI " + _cfg.ScalePort + " " + _p.Name);
        }
        catch (Exception ex)
        {
            // On failure _port may stay assigned but closed, so Ok reports false.
            Error = ex.Message;
            Log.Write("Terazi açılamadı (" + _cfg.ScalePort + "): " + ex.Message);
        }
    }

    /// <summary>
    /// Holds incomplete text between DataReceived calls. Feed accesses it under a lock.
    /// </summary>
    private readonly StringBuilder _buf = new();

    // Ham akış günlük TERAZI_yyyyMMdd.log dosyasına yazılır.
    private void Trace(string s)
    {
        // Logging failures are swallowed so they cannot disturb reading.
        if (!_log) return;
        try
        {
            var dir = Klasorler.LogTerazi; Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, $"TERAZI_{DateTime.Now:yyyyMMdd}.log"),
                DateTime.Now.ToString("HH:mm:ss.fff ") + s + "\r\n");
        }
        catch { }
    }

    private void Feed(string s)
    {
        // For handshake protocols, any ACK in the chunk triggers a DC1 write and is removed before
        // parsing.
        if (_p.Handshake && s.Contains('\u0006'))
        {
            // ACK gelince DC1 ile veri istenir.
            try { _port!.Write("\u0011"); } catch { }
            s = s.Replace("\u0006", "");
        }
        lock (_buf)
        {
            _buf.Append(s);
            // If the buffer passes 512 characters, only the last 256 are kept, which limits growth
            // from a stream with no terminators.
            if (_buf.Length > 512) _buf.Remove(0, _buf.Length - 256);
            var all = _buf.ToString();
            // CR, LF, STX, ETX, EOT and SOH all end a frame. Every piece except the last is
            // complete; the last is kept as a partial frame.
            var parts = all.Split('\r', '\n', '\u0002', '\u0003', '\u0004', '\u0001');
            for (int i = 0; i < parts.Length - 1; i++)
                if (Parse(parts[i]) && _log && DateTime.Now.Millisecond < 120)
                    Trace("OKUNDU " + Printable(parts[i]));
            _buf.Clear().Append(parts[^1]);
            // A leftover piece that ends in a unit is parsed at once and the buffer cleared, for
            // devices that send no terminator.
            if (parts[^1].Length > 0 && Regex.IsMatch(parts[^1], @"(kg|KG|g)\s*$"))
            { Parse(parts[^1]); _buf.Clear(); }
        }
    }

    private static string Printable(string s) => new(s.Select(c => c < 32 ? '·' : c).ToArray());

    /// <summary>Bir satırı yorumlar. Barkod (S08) ise Barkod olayıyla yayınlar,
    /// ağırlık (S11/ham) ise alanları günceller. true → tartım satırıydı.</summary>
    public bool Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;
        var up = line.Trim().ToUpperInvariant();

        // --- SCANNER-SCALE BARKODU: "S08" ile başlayan satır
        if (up.StartsWith("S08"))
        {
            var code = BarkodOkuyucu.Temizle(line);
            if (code.Length > 0) { try { Barkod?.Invoke(code); } catch { } }
            // Barcode lines return false and leave the weight unchanged. Exceptions from Barkod
            // handlers are swallowed.
            return false;
        }
        if (up.StartsWith("S14"))          // kararsız
        {
            Stable = false;
            // S143: ağırlık okunamadı — yakalanan ağırlık sıfırlanır.
            if (up.StartsWith("S143")) { Kg = 0m; Stable = true; }
            LastRead = DateTime.Now;
            return true;
        }
        if (up.StartsWith("S11") && up.Length > 3)  // S11 + gram
        {
            // The digits after S11 are grams: "S11 01235" gives 1235, which becomes 1.235 kg. No
            // digits, or more than six, is rejected.
            var num = new string(up.Substring(3).Where(char.IsDigit).ToArray());
            if (num.Length == 0 || num.Length > 6) return false;
            Kg = Math.Round(decimal.Parse(num, CultureInfo.InvariantCulture) / 1000m, 3);
            Stable = true;
            LastRead = DateTime.Now;
            return true;
        }
        if (up.StartsWith("S D"))            // kararsız tartım
        {
            var d = ParseNum(line);
            Stable = false;
            return d;
        }
        if (!ParseNum(line)) return false;
        // Without a status prefix, the weight is stable unless the line carries an US, ?, MOTION
        // or ",D" marker. "ST,GS,+001.235kg" is therefore stable.
        Stable = !up.Contains("US") && !up.Contains('?') && !up.Contains("MOTION") && !up.Contains(",D");
        return true;
    }

    // Son sayı + sondaki birimle yorum (g / kg); ondalık virgül noktaya çevrilir.
    private static readonly Regex Num = new(@"[-+]?\s*\d+(?:[.,]\d+)?", RegexOptions.Compiled);

    /// <summary>
    /// Sets Kg and LastRead but never Stable, which is left to Parse.
    /// </summary>
    private bool ParseNum(string line)
    {
        var all = Num.Matches(line);
        if (all.Count == 0) return false;
        // Uses the last number, so in "ST,GS,+001.235kg" the value is "+001.235" and the unit
        // "kg".
        var m = all[^1];
        var raw = m.Value.Replace(" ", "").Replace(',', '.');
        if (!decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var val)) return false;
        var unit = line.Substring(m.Index + m.Length).Trim().ToLowerInvariant();
        // With no unit, a number without a decimal point is taken as grams, so "1235" becomes
        // 1.235 kg, while "1.235" stays in kg.
        bool gram = unit.StartsWith("g") || (!unit.StartsWith("kg") && !raw.Contains('.'));
        // Negative values, raw values over 9,999,999, and results over 999 kg are rejected, and
        // the previous Kg is kept.
        if (val < 0 || val > 9999999) return false;
        var kg = Math.Round(gram ? val / 1000m : val, 3);
        if (kg > 999m) return false;
        Kg = kg;
        LastRead = DateTime.Now;
        return true;
    }

    public void Dispose()
    {
        // The timer is disposed first so no query is written to a closing port. Errors during
        // teardown are ignored.
        try { _poll?.Dispose(); } catch { }
        try { if (_port?.IsOpen == true) _port.Close(); _port?.Dispose(); } catch { }
    }
}
