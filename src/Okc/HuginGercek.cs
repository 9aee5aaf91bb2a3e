/*
 * Drives a Hugin fiscal printer by loading its vendor assemblies at run time and calling the
 * CompactPrinter class only through reflection. Baglan checks the files and settings, creates the
 * printer object, caches its public methods by name, opens a TCP socket, pairs by passing a filled
 * DeviceInfo to Connect, and then hands the socket to SetCommObject. After that, Cagir is the
 * single entry point: it picks the overload whose parameter types match the arguments exactly and
 * returns the result as text. Kapat drops the socket and the printer object.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace OblaLin.Okc;

/// <summary>Hugin yazarkasa kütüphaneleri üzerinden çalışan yazıcı; IP adresinden çalışır, yan uygulamaya ihtiyacı yoktur.</summary>
public class HuginGercek : IHuginYazici
{
    /// <summary>
    /// Every file must be present in Klasor before Baglan goes on. Only the first one is loaded as
    /// the printer assembly; Hugin.Common.dll is loaded later by name.
    /// </summary>
    public static readonly string[] Dosyalar =
        { "Hugin.POS.CompactPrinter.FP300.dll", "Hugin.Common.dll", "Hugin.GMPCommon.dll", "Hugin.ExDevice.DiffieHellman.dll" };
    public static string Klasor => Path.Combine(AppContext.BaseDirectory, "OKC", "HUGIN");

    public static List<string> EksikDosyalar() => Dosyalar.Where(d => !File.Exists(Path.Combine(Klasor, d))).ToList();

    private object? _yazici;
    private Type? _tip;
    private Socket? _soket;
    /// <summary>
    /// Holds the printer type's public instance methods, grouped by name and rebuilt on every
    /// Baglan. Callers then choose an overload by its parameters.
    /// </summary>
    private readonly Dictionary<string, MethodInfo[]> _metodlar = new();

    /// <summary>
    /// Needs both a printer object and a socket that still reports Connected. Kapat clears both.
    /// </summary>
    public bool Bagli => _yazici != null && (_soket?.Connected ?? false);

    /// <summary>
    /// Sets a writable property, or failing that a public field, passing null as the target when
    /// the member is static. Throws MissingMemberException when neither exists, so a changed
    /// library shows up at connect time.
    /// </summary>
    private static void Ata(object nesne, string ad, object? deger)
    {
        var t = nesne.GetType();
        var p = t.GetProperty(ad, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        if (p != null && p.CanWrite) { p.SetValue(p.GetSetMethod()!.IsStatic ? null : nesne, deger); return; }
        var f = t.GetField(ad, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        if (f != null) { f.SetValue(f.IsStatic ? null : nesne, deger); return; }
        throw new MissingMemberException($"Hugin kütüphanesinde «{ad}» alanı bulunamadı (kütüphane sürümü farklı olabilir).");
    }

    private static object? Oku(object nesne, string ad)
    {
        var t = nesne.GetType();
        var p = t.GetProperty(ad, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        if (p != null) return p.GetValue(p.GetGetMethod()!.IsStatic ? null : nesne);
        return t.GetField(ad, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)?.GetValue(nesne);
    }

    /// <summary>Yazıcının görebileceği yerel arayüz adresi (TCP soket açmadan; UDP trick).</summary>
    private static IPAddress YerelIp(string hedef)
    {
        try
        {
            // Connecting a UDP socket sends nothing; it only makes the OS pick the local interface
            // that routes to the target, so the port is immaterial. Any failure gives the loopback
            // address.
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Connect(hedef, 9);
            return ((IPEndPoint)s.LocalEndPoint!).Address;
        }
        catch { return IPAddress.Loopback; }
    }

    /// <summary>
    /// Returns (false, message) for missing files or settings, a connect that does not finish
    /// within 5 seconds, or a Connect call that returns false. Load, reflection and socket errors
    /// propagate, and a pairing exception is rethrown after Kapat.
    /// </summary>
    public (bool ok, string mesaj) Baglan(HuginAyar a)
    {
        var eksik = EksikDosyalar();
        if (eksik.Count > 0)
            return (false, $"Hugin yazarkasa kütüphaneleri bulunamadı. Hugin'den alınan şu dosyalar «{Klasor}» klasörüne konmalı: {string.Join(", ", eksik)}");
        if (string.IsNullOrWhiteSpace(a.Ip))
            return (false, "Hugin yazarkasanın IP adresi girilmemiş (Ayarlar › Yazarkasa).");
        if (string.IsNullOrWhiteSpace(a.Sicil))
            return (false, "Yazarkasa sicil no girilmemiş (Ayarlar › Yazarkasa).");

        Kapat();
        var gmp = Assembly.LoadFrom(Path.Combine(Klasor, Dosyalar[0]));
        _tip = gmp.GetType("Hugin.POS.CompactPrinter.FP300.CompactPrinter")
               ?? gmp.GetExportedTypes().FirstOrDefault(t => t.Name == "CompactPrinter")
               ?? throw new TypeLoadException("Hugin kütüphanesinde CompactPrinter sınıfı bulunamadı.");
        _yazici = Activator.CreateInstance(_tip)!;
        _metodlar.Clear();
        foreach (var g in _tip.GetMethods(BindingFlags.Public | BindingFlags.Instance).GroupBy(m => m.Name))
            _metodlar[g.Key] = g.ToArray();

        Ata(_yazici, "FiscalRegisterNo", a.Sicil.Trim());
        try { Ata(_yazici, "LogDirectory", Klasorler.LogGmp3); } catch { }

        _soket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        { ReceiveTimeout = 4500, SendTimeout = 4500 };
        // BeginConnect with a 5000 ms wait bounds the connect time. The 4500 ms socket timeouts
        // bound each later send and receive.
        var sonuc = _soket.BeginConnect(a.Ip.Trim(), a.Port, null, null);
        if (!sonuc.AsyncWaitHandle.WaitOne(5000))
        {
            Kapat();
            return (false, $"Hugin yazarkasaya ulaşılamadı ({a.Ip}:{a.Port}). Cihaz açık ve ağa bağlı mı?");
        }
        _soket.EndConnect(sonuc);

        // Eşleşme için cihaz bizi tanımlamalı
        var common = Assembly.LoadFrom(Path.Combine(Klasor, "Hugin.Common.dll"));
        var devInfo = Activator.CreateInstance(common.GetType("Hugin.Common.DeviceInfo")
            ?? throw new TypeLoadException("Hugin.Common.DeviceInfo bulunamadı."))!;
        Ata(devInfo, "IP", YerelIp(a.Ip.Trim()));
        var ipProt = common.GetType("Hugin.Common.IPProtocol");
        if (ipProt != null) Ata(devInfo, "IPProtocol", Enum.Parse(ipProt, "IPV4"));
        Ata(devInfo, "Brand", "OBLALIN");
        Ata(devInfo, "Model", "OBLALIN KASA");
        Ata(devInfo, "Port", a.Port);
        // The register number is left-padded with zeros to eight characters, e.g. 1234 becomes
        // 00001234. Longer values stay as they are.
        Ata(devInfo, "TerminalNo", a.Sicil.Trim().PadLeft(8, '0'));
        Ata(devInfo, "Version", "2.1");
        // Uses the first eight hex characters of the SHA-256 of the machine name, so the serial
        // stays the same across restarts on one computer.
        var serial = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..8];
        Ata(devInfo, "SerialNum", serial);

        bool baglandi;
        // Picks the two-parameter Connect overload. An exception closes the socket before
        // rethrowing, so nothing stays half open.
        try { baglandi = (bool)_metodlar["Connect"].First(m => m.GetParameters().Length == 2).Invoke(_yazici, new object[] { _soket, devInfo })!; }
        catch { Kapat(); throw; }
        if (!baglandi)
        {
            Kapat();
            return (false, "Hugin yazarkasa ile eşleşilemedi. İlk eşleşmede cihaz servis konumunda ve «harici cihaz eşleme» başlatılmış olmalıdır.");
        }

        // Belge komutları bu soket üzerinden
        try
        {
            // Buffer sizes are copied only when the library reports a positive int. Any failure in
            // this block is only logged, and Baglan still reports success.
            if (Oku(_yazici, "PrinterBufferSize") is int buf && buf > 0)
            {
                _soket.SendBufferSize = buf;
                _soket.ReceiveBufferSize = buf;
            }
            _metodlar["SetCommObject"].First(m => m.GetParameters().Length == 1).Invoke(_yazici, new object[] { _soket });
        }
        catch (Exception ex) { Log.Sessiz(ex); }
        return (true, "");
    }

    /// <summary>CompactPrinter metodu parametre sayısına göre bulunarak çağrılır; dönen metin olduğu gibi verilir.</summary>
    public string Cagir(string komut, params object[] p)
    {
        if (_yazici == null) throw new InvalidOperationException("Hugin yazarkasaya bağlı değil.");
        if (!_metodlar.TryGetValue(komut, out var uygunlar))
            throw new MissingMethodException($"Hugin kütüphanesinde «{komut}» komutu yok.");
        p ??= Array.Empty<object>();
        var m = uygunlar.FirstOrDefault(x =>
        {
            var pr = x.GetParameters();
            if (pr.Length != p.Length) return false;
            for (int i = 0; i < pr.Length; i++)
                if (p[i] == null ? pr[i].ParameterType.IsValueType : pr[i].ParameterType != p[i].GetType()) return false;
            return true;
        })
        ?? throw new MissingMethodException($"Hugin kütüphanesinde «{komut}» komutunun {p.Length} parametreli uygun sürümü yok.");
        // A null result becomes an empty string; other values are converted using current-culture
        // formatting.
        return Convert.ToString(m.Invoke(_yazici, p)) ?? "";
    }

    private void Kapat()
    {
        try { _soket?.Close(); } catch (Exception ex) { Log.Sessiz(ex); }
        _soket = null;
        _yazici = null;
    }

    public void Dispose() => Kapat();
}
