/*
 * Sends raw bytes to a printer, picking the transport from the target string. The checks run in
 * order: serial port, IP address, file or device path, then a printer name or the default printer.
 * That last case uses the Windows spooler, or lp on other systems. Every branch returns null on
 * success or an error text, and any exception becomes its message.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace OblaLin;

/// <summary>Fiş yazıcısına ham bayt (ESC/POS) gönderir: çekmece açma komutu gibi.
/// Hedef: null = varsayılan yazıcı; "COMn" seri port; "ip:port" ağ yazıcısı (port yoksa 9100);
/// dosya/aygıt yolu; ya da yazıcı adı. Başarıda null, değilse nedeni döner.</summary>
public static class HamYazici
{
    public static string? Gonder(string? hedef, byte[] veri)
    {
        try
        {
            hedef = hedef?.Trim();
            // Only COM followed by at least one digit is treated as a port. The port opens at 9600
            // baud with a 2-second write timeout.
            if (!string.IsNullOrEmpty(hedef) && hedef.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && hedef[3..].All(char.IsDigit) && hedef.Length > 3)
            {
                using var sp = new SerialPort(hedef, 9600) { WriteTimeout = 2000 };
                sp.Open();
                sp.Write(veri, 0, veri.Length);
                return null;
            }
            if (!string.IsNullOrEmpty(hedef) && System.Net.IPAddress.TryParse(hedef.Split(':')[0], out _))
            {
                var p = hedef.Split(':');
                using var tc = new TcpClient();
                if (!tc.ConnectAsync(p[0], p.Length > 1 ? int.Parse(p[1]) : 9100).Wait(3000)) return "Yazıcıya bağlanılamadı: " + hedef;
                tc.GetStream().Write(veri, 0, veri.Length);
                return null;
            }
            // Targets starting with /, \\ or LPT are written as a file.
            if (!string.IsNullOrEmpty(hedef) && (hedef.StartsWith("/") || hedef.StartsWith(@"\\") || hedef.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)))
            {
                File.WriteAllBytes(hedef, veri);
                return null;
            }
            return Environment.OSVersion.Platform == PlatformID.Win32NT ? Windows(hedef, veri) : Lp(hedef, veri);
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Windows yazdırma kuyruğuna RAW belge.</summary>
    static string? Windows(string? ad, byte[] veri)
    {
        // Without a name the default printer is used; if none is set, an error is returned.
        if (string.IsNullOrEmpty(ad))
        {
            var ps = new System.Drawing.Printing.PrinterSettings();
            if (!ps.IsValid) return "Varsayılan yazıcı yok";
            ad = ps.PrinterName;
        }
        if (!OpenPrinter(ad, out var h, IntPtr.Zero)) return "Yazıcı açılamadı: " + ad;
        // The calls follow the spooler order: start document, start page, write, end page, end
        // document. ClosePrinter runs on every path after a successful open.
        try
        {
            var di = new DOCINFOA { pDocName = "OblaLin", pDataType = "RAW" };
            if (!StartDocPrinter(h, 1, di)) return "Yazıcı belgeyi almadı: " + ad;
            StartPagePrinter(h);
            // WritePrinter takes an unmanaged pointer, so the bytes are copied into a block that
            // is freed afterwards.
            var mem = Marshal.AllocCoTaskMem(veri.Length);
            try { Marshal.Copy(veri, 0, mem, veri.Length); WritePrinter(h, mem, veri.Length, out _); }
            finally { Marshal.FreeCoTaskMem(mem); }
            EndPagePrinter(h);
            EndDocPrinter(h);
            return null;
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>Windows dışında CUPS: lp -o raw.</summary>
    static string? Lp(string? ad, byte[] veri)
    {
        // -d is added only for a named printer; -o raw passes the bytes to the printer unchanged.
        var psi = new ProcessStartInfo("lp", (string.IsNullOrEmpty(ad) ? "" : "-d \"" + ad + "\" ") + "-o raw")
        { RedirectStandardInput = true, RedirectStandardError = true, UseShellExecute = false };
        using var p = Process.Start(psi)!;
        p.StandardInput.BaseStream.Write(veri, 0, veri.Length);
        // Closing standard input tells lp that the data has ended.
        p.StandardInput.Close();
        var hata = p.StandardError.ReadToEnd();
        p.WaitForExit(5000);
        return p.ExitCode == 0 ? null : (hata.Trim().Length > 0 ? hata.Trim() : "lp çıkış kodu " + p.ExitCode);
    }

    /// <summary>
    /// The field order must match the level-1 document info structure that StartDocPrinter
    /// receives.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    class DOCINFOA { public string? pDocName; public string? pOutputFile; public string? pDataType; }
    [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)] static extern bool OpenPrinter(string n, out IntPtr h, IntPtr d);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr h);
    [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)] static extern bool StartDocPrinter(IntPtr h, int l, [In] DOCINFOA di);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool EndPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool WritePrinter(IntPtr h, IntPtr b, int n, out int yazilan);
}
