// Uyum: .NET 5+ üyelerinin net48/Mono karşılıkları (C# 14 extension üyeleri); çağıran satırlar yazıldığı gibi kalır.
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring this type lets init accessors and records compile for net48.
    /// </summary>
    internal static class IsExternalInit { }
}

namespace OblaLin
{
    internal static class Uyum
    {
        extension(Convert)
        {
            // BitConverter gives "AB-CD"; dropping the dashes leaves uppercase "ABCD".
            public static string ToHexString(byte[] b) => BitConverter.ToString(b).Replace("-", "");
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] b) { using var h = SHA256.Create(); return h.ComputeHash(b); }
            public static byte[] HashData(Stream s) { using var h = SHA256.Create(); return h.ComputeHash(s); }
        }

        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] data) { using var h = new HMACSHA256(key); return h.ComputeHash(data); }
        }

        extension(RandomNumberGenerator)
        {
            public static byte[] GetBytes(int n) { var b = new byte[n]; using var r = RandomNumberGenerator.Create(); r.GetBytes(b); return b; }
        }

        extension(Encoding)
        {
            // Code page 28591 is ISO-8859-1.
            public static Encoding Latin1 => Encoding.GetEncoding(28591);
        }

        extension(Environment)
        {
            /// <summary>Programın kendi exe'si (mono ikilisi değil): yeniden başlatma ve güncelleme bunu kullanır.</summary>
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
            public static int ProcessId => Process.GetCurrentProcess().Id;
            // Divides by ticks per millisecond; for example, a Frequency of 10,000,000 gives a
            // divisor of 10,000.
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(File)
        {
            public static void Move(string kaynak, string hedef, bool overwrite)
            {
                if (overwrite && File.Exists(hedef)) File.Delete(hedef);
                File.Move(kaynak, hedef);
            }
        }

        extension(HttpClient c)
        {
            // This blocks the calling thread until the request completes. GetResult rethrows the
            // original exception, not an AggregateException.
            public HttpResponseMessage Send(HttpRequestMessage r, CancellationToken ct = default)
                => c.SendAsync(r, ct).GetAwaiter().GetResult();
            public HttpResponseMessage Send(HttpRequestMessage r, HttpCompletionOption o, CancellationToken ct = default)
                => c.SendAsync(r, o, ct).GetAwaiter().GetResult();
        }

        extension(HttpContent c)
        {
            public Stream ReadAsStream(CancellationToken ct = default) => c.ReadAsStreamAsync().GetAwaiter().GetResult();
        }

        extension(HttpRequestException e)
        {
            /// <summary>.NET 5+ HTTP durumu; Mono'nun HttpRequestException'ında yok, HttpDurumHatasi taşır.</summary>
            public System.Net.HttpStatusCode? StatusCode => (e as HttpDurumHatasi)?.Durum;
        }

        extension(Process p)
        {
            /// <summary>Mono süreç ağacını bilmez: yalnız sürecin kendisi kapanır.</summary>
            public void Kill(bool entireProcessTree) => p.Kill();
        }

        extension(ZipFile)
        {
            public static void ExtractToDirectory(string zip, string hedef, bool overwriteFiles)
            {
                using var z = ZipFile.OpenRead(zip);
                foreach (var e in z.Entries)
                {
                    var yol = Path.GetFullPath(Path.Combine(hedef, e.FullName));
                    // An entry with an empty Name is a directory entry: it is created, not
                    // extracted.
                    if (e.Name.Length == 0) { Directory.CreateDirectory(yol); continue; }
                    // The parent folder is created first because a file entry may come before its
                    // directory entry, or have none.
                    Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
                    e.ExtractToFile(yol, overwriteFiles);
                }
            }
        }

        extension<TSource>(IEnumerable<TSource> kaynak)
        {
            public IEnumerable<TSource[]> Chunk(int boy)
            {
                var parca = new List<TSource>(boy);
                // The array is copied before Clear, so each yielded chunk stays intact. The last
                // chunk may be shorter than boy.
                foreach (var x in kaynak) { parca.Add(x); if (parca.Count == boy) { yield return parca.ToArray(); parca.Clear(); } }
                if (parca.Count > 0) yield return parca.ToArray();
            }
        }

        /// <summary>
        /// Weak keys let a collected TextBox drop its hint, so the table does not keep boxes alive.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> _ipucu = new();

        extension(TextBox t)
        {
            /// <summary>Mono'nun TextBox'ında yok: metin saklanır; InputBox boş kutuda ipucu olarak gösterir.</summary>
            public string PlaceholderText
            {
                get => _ipucu.TryGetValue(t, out var s) ? s : "";
                // Remove comes before Add because Add throws for an existing key. A null value is
                // stored as "".
                set { _ipucu.Remove(t); _ipucu.Add(t, value ?? ""); }
            }
        }

        /// <summary>
        /// Allows foreach (var (k, v) in dict) on net48.
        /// </summary>
        public static void Deconstruct<K, V>(this KeyValuePair<K, V> kv, out K key, out V value) { key = kv.Key; value = kv.Value; }
    }
}

namespace OblaLin
{
    /// <summary>.NET 5+ HttpRequestException(mesaj, iç, durum) kurucusunun net48 karşılığı.</summary>
    public sealed class HttpDurumHatasi(string mesaj, Exception? ic, System.Net.HttpStatusCode? durum) : HttpRequestException(mesaj, ic)
    {
        public System.Net.HttpStatusCode? Durum { get; } = durum;
    }
}

namespace OblaLin
{
    /// <summary>.NET 6+ derleyicisinin ürettiği sınıfın net48 karşılığı.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            // This must run before any control is created. False makes controls draw text through
            // GDI, the same path TextRenderer uses.
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}

namespace OblaLin
{
    /// <summary>Mono'nun SerialPort'u DataReceived olayını hiç kaldırmaz (veri gelse de): açık port yoklanır, bekleyen
    /// bayt varsa olay .NET Framework'teki gibi ayrı bir iş parçacığında kaldırılır.</summary>
    internal static class SeriUyum
    {
        extension(System.IO.Ports.SerialPort p)
        {
            public void MonoVeriOlayi()
            {
                // Any runtime without the Mono.Runtime type returns here, so the polling thread
                // only ever starts on Mono.
                if (Type.GetType("Mono.Runtime") == null) return;   // .NET Framework olayı kendisi kaldırır
                const BindingFlags ic = BindingFlags.NonPublic | BindingFlags.Instance;
                var olay = typeof(System.IO.Ports.SerialPort).GetMethod("OnDataReceived", ic, null, new[] { typeof(System.IO.Ports.SerialDataReceivedEventArgs) }, null);
                var arg = Activator.CreateInstance(typeof(System.IO.Ports.SerialDataReceivedEventArgs), ic, null, new object[] { System.IO.Ports.SerialData.Chars }, null);
                // If the private method or constructor is not found, nothing polls and no event is
                // raised.
                if (olay == null || arg == null) return;
                new Thread(() =>
                {
                    // Call this after Open. If the port is not open yet, the thread ends at once
                    // and the event is never raised.
                    while (p.IsOpen)
                    {
                        // While unread bytes remain, the event fires again every 20 ms, so
                        // handlers must drain the buffer. Exceptions are swallowed so a handler
                        // error or a port closing mid-read does not end the loop.
                        try { if (p.BytesToRead > 0) olay.Invoke(p, new[] { arg }); } catch { }
                        Thread.Sleep(20);
                    }
                }) { IsBackground = true, Name = "SeriPortVeri" }.Start();
            }
        }
    }
}
