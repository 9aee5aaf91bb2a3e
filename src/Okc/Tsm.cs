/*
 * Checks whether one or two hosts accept TCP connections on the configured ports and, when none
 * answers, scans a fixed list of alternative ports to suggest one. Dene parses the port text, runs
 * the local probe function once per distinct host, and joins the per-host messages. Acik makes
 * each time-bounded connect attempt. Only a TCP handshake is attempted and no data is exchanged.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace OblaLin.Okc;

/// <summary>TSM erişilemezse: hangi porta çevirince erişildiğini bulur.</summary>
public static class Tsm
{
    /// <summary>TSM'in çalıştığı olası portlar.</summary>
    static readonly int[] Adaylar = { 443, 8443, 80, 5000, 7060, 9000, 9999, 20001, 4059, 1024 };

    /// <summary>
    /// Returns true only if the connect completes within timeoutMs; any exception, including a
    /// refused or faulted connect, yields false.
    /// </summary>
    static bool Acik(string ip, int port, int timeoutMs)
    {
        try
        {
            using var tc = new TcpClient();
            var t = tc.ConnectAsync(ip, port);
            // Observes the exception of a faulted connect, so a failure that arrives after Wait
            // has timed out and the client has been disposed is still observed.
            t.ContinueWith(x => { var _ = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            // Wait returns false on timeout; on a faulted task it throws AggregateException, which
            // the catch turns into false.
            return t.Wait(timeoutMs) && tc.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// Her iki IP için TSM erişimi. Girilen port kapalıysa adayları tarar (TSM'e bağlanmadan — sadece TCP).
    /// </summary>
    public static string Dene(string ip1, string ip2, string portStr, int timeoutMs = 4000)
    {
        // Splits on commas or semicolons and keeps valid, distinct ports in input order; for
        // example "443; 80,abc,443,70000" gives [443, 80].
        var portlar = (portStr ?? "").Split(',', ';')
            .Select(x => int.TryParse(x.Trim(), out var p) && p > 0 && p < 65536 ? p : 0)
            .Where(p => p > 0).Distinct().ToList();
        // Empty, null or all-invalid input falls back to 5000.
        if (portlar.Count == 0) portlar.Add(5000);

        // Returns null for a blank IP so the caller can drop it. Otherwise it reports the first
        // configured port that answers, or the outcome of the candidate scan.
        string fdf(string ad, string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return null;
            ip = ip.Trim();
            foreach (var p in portlar)
            {
                var sw = Stopwatch.StartNew();
                if (Acik(ip, p, timeoutMs))
                    return $"{ad} {ip}:{p} tamam ({sw.ElapsedMilliseconds} ms)";
            }
            // With the default port 5000, nine candidates remain. They are probed up to eight at a
            // time with a fixed 1500 ms timeout, and open ones are sorted ascending.
            var adaylar = Adaylar.Where(p => !portlar.Contains(p)).ToArray();
            var acik = adaylar.AsParallel().WithDegreeOfParallelism(Math.Min(8, adaylar.Length))
                .Where(p => Acik(ip, p, 1500)).OrderBy(p => p).ToList();
            var denenen = string.Join(",", portlar);
            return acik.Count > 0
                ? $"{ad} {ip}:{denenen} erişilemedi — açık port bulundu: {string.Join(", ", acik)}. TSM portunu buna çevirin"
                : $"{ad} {ip}:{denenen} erişilemedi (aday portlar da kapalı — internet/güvenlik duvarını kontrol edin)";
        }

        var r1 = fdf("TSM1", ip1);
        // Identical addresses, compared after trimming and ignoring case, are probed only once.
        // Two nulls also count as equal.
        var p2 = string.Equals(ip1?.Trim(), ip2?.Trim(), StringComparison.OrdinalIgnoreCase) ? null : fdf("TSM2", ip2);
        var l = new List<string> { r1, p2 }.Where(x => x != null).ToList();
        // If both hosts were blank, a single message is returned instead of an empty string.
        return l.Count > 0 ? string.Join("  ·  ", l) : "TSM IP girilmemiş";
    }
}
