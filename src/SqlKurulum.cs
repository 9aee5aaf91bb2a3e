/*
 * Detects, discovers and installs SQL Server Express and SQL Server Management Studio on Windows.
 * Local detection reads the value names under the SQL Server "Instance Names\SQL" registry key in
 * both registry views. Network discovery adds servers that answer a UDP broadcast to port 1434;
 * TarayiciCevabi parses their replies. Kur downloads the Express package, checks its signature
 * with ImzaDurumu, and writes a cmd script. It runs the script elevated and polls a status file
 * the script overwrites with ADIM, HATA or BITTI lines. After the script exits, Kur waits for the
 * SSMS installer and judges the result from that file, the registry and the SSMS folder.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

namespace OblaLin;

/// <summary>
/// POS MARKT'a gömülü SQL Server Express + SSMS kurulumu.
/// Kurulum tek sefer yönetici izni gerektirir; uygulama kendi iznini
/// böyle alıyorsa bu kolay olur, ama müşteri makinesinde Windows sorar.
/// Tüm adımlar arka planda, pencere görünmez.
/// </summary>
public static class SqlKurulum
{
    /// <summary>Microsoft resmi SQL Server 2022 Express indirme adresi (Core paketi)</summary>
    private const string DogrudanAdres = "https://download.microsoft.com/download/3/8/d/38de7036-2433-4207-8eae-06e247e17b25/SQLEXPR_x64_ENU.exe";

    /// <summary>
    /// Instance name passed to setup as /INSTANCENAME. It also forms the "NT Service\MSSQL$"
    /// account that is granted modify rights on the backup folder.
    /// </summary>
    public const string Ornek = "SQLEXPRESS";

    // ------------------------------------------------------------------
    // imza doğrulama — indirilen her dosya Microsoft imzası aranarak kurulur.
    // İnternet üzerinden indirilen yöneticili kurulum dosyası için olmazsa olmaz.
    // ------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        /// <summary>
        /// Field order and types follow the native WINTRUST_FILE_INFO layout. The Unicode charset
        /// with LPWStr marshals the path as a UTF-16 pointer, so ImzaDurumu frees that string with
        /// DestroyStructure.
        /// </summary>
        public uint   cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        /// <summary>
        /// hFile and pgKnownSubject stay zero, so only the path identifies the file to check.
        /// </summary>
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Sequential layout; every field must stay in native order, because cbStruct tells
    /// WinVerifyTrust how large this block is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint   cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint   dwUIChoice;
        public uint   fdwRevocationChecks;
        public uint   dwUnionChoice;
        /// <summary>
        /// Points to an unmanaged copy of WINTRUST_FILE_INFO, since the native union member is a
        /// pointer rather than an embedded struct.
        /// </summary>
        public IntPtr pFile;
        /// <summary>
        /// A state action of 0 keeps no verification state, so hWVTStateData never needs a closing
        /// call.
        /// </summary>
        public uint   dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint   dwProvFlags;
        public uint   dwUIContextFlags;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Returns 0 when the file's signature verifies. Any other value is treated as failure, and
    /// ImzaDurumu prints it in hex.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// <summary>Sunucunun kurulu olup olmadığı — Microsoft kayıt defteri anahtarına bakar,
    /// ağ taraması yapmaz (ağ taramasıyla karışıyordu).</summary>
    public static bool YerelSqlVar()
    {
        // Both views are read because a 32-bit process would otherwise see only the redirected
        // WOW64 branch. The first view that has at least one instance value returns true. Errors
        // such as access denied are swallowed and the next view is tried.
        foreach (RegistryView gorunum in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey taban = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, gorunum);
                using RegistryKey? anahtar = taban.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (anahtar != null && anahtar.GetValueNames().Length > 0) return true;
            }
            catch { }
        }
        // Reached when neither view has the key, or the key exists but has no values.
        return false;
    }

    /// <summary>
    /// Kurulumdan sonra bağlantı ekranının önereceği sunucular.
    /// İki yoldan: aynı makinede kurulu olanlar (Instance Names kayıt defteri)
    /// ve ağda paylaşılanlar (SQL Server Browser'a UDP yayını — 1434).
    /// </summary>
    public static List<(string ad, string aciklama)> SunuculariBul()
    {
        // Ekle skips names already present, compared case-insensitively, so the first description
        // wins. An instance seen in both registry views, or a server answering twice, is listed
        // once.
        var liste = new List<(string ad, string aciklama)>();

        void Ekle(string ad, string aciklama)
        {
            if (!liste.Any(x => string.Equals(x.ad, ad, StringComparison.OrdinalIgnoreCase)))
                liste.Add((ad, aciklama));
        }

        foreach (RegistryView gorunum in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey taban = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, gorunum);
                using RegistryKey? anahtar = taban.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                // Each value name under this key is an instance name. The default instance
                // MSSQLSERVER becomes ".", and a named one such as SQLEXPRESS becomes
                // ".\SQLEXPRESS".
                if (anahtar == null) continue;
                foreach (string ornek in anahtar.GetValueNames())
                    Ekle(string.Equals(ornek, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : ".\\" + ornek, "Bu Bilgisayar");
            }
            catch { }
        }

        try
        {
            // Any failure to create or send on the socket is caught by the outer catch, so the
            // method returns only the registry entries.
            using var udp = new UdpClient { EnableBroadcast = true };
            // Each Receive waits at most 400 ms; a timed-out Receive throws SocketException, which
            // the inner catch absorbs. With no replies, the loop makes about four empty receives
            // before the 1500 ms window ends.
            udp.Client.ReceiveTimeout = 400;
            // One single-byte request goes to the broadcast address on port 1434; replies from
            // Browser services that answer are collected until the deadline.
            udp.Send(new byte[] { 2 }, 1, new IPEndPoint(IPAddress.Broadcast, 1434));
            DateTime bitis = DateTime.Now.AddMilliseconds(1500);
            string makine = Environment.MachineName;
            while (DateTime.Now < bitis)
            {
                try
                {
                    var uzak = new IPEndPoint(IPAddress.Any, 0);
                    byte[] cevap = udp.Receive(ref uzak);
                    // Replies of 3 bytes or fewer are ignored. The first three bytes are skipped,
                    // and the rest is decoded as ASCII text.
                    if (cevap.Length < 4) continue;
                    foreach (var (sunucu, ornek, surum) in TarayiciCevabi(Encoding.ASCII.GetString(cevap, 3, cevap.Length - 3)))
                    {
                        // Replies naming this machine are skipped, because the registry pass
                        // already listed its instances under "." names.
                        if (string.Equals(sunucu, makine, StringComparison.OrdinalIgnoreCase)) continue;
                        // A default instance is named by server alone; others become
                        // server\instance. The description carries the sender's IP address and the
                        // version when the reply had one.
                        Ekle(string.Equals(ornek, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? sunucu : sunucu + "\\" + ornek,
                             "Ağda · " + uzak.Address + (surum.Length > 0 ? " · sürüm " + surum : ""));
                    }
                }
                catch (SocketException) { }
            }
        }
        catch { }

        return liste;
    }

    /// <summary>SQL Server Management Studio kurulu mu? (klasöre bakar)</summary>
    public static bool SsmsVar() => SsmsYolu() != null;

    /// <summary>SQL Server Browser cevabını ("ServerName;...;InstanceName;...;Version;...;;") sunucu/örnek/sürüm listesine çevir</summary>
    public static List<(string sunucu, string ornek, string surum)> TarayiciCevabi(string metin)
    {
        var sonuc = new List<(string sunucu, string ornek, string surum)>();
        // Records are separated by ";;", and inside a record keys and values alternate. For
        // example, "ServerName;PC1;InstanceName;SQLEXPRESS;Version;16.0;;" gives one entry (PC1,
        // SQLEXPRESS, 16.0). Null input is treated as empty and yields an empty list.
        foreach (string parca in (metin ?? "").Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] alanlar = parca.Split(';');
            string sunucu = "", ornek = "", surum = "";
            // Stepping by two with i + 1 < Length guarantees each key has a value; a trailing key
            // without a value, and any unknown keys, are ignored.
            for (int i = 0; i + 1 < alanlar.Length; i += 2)
            {
                if (alanlar[i].Equals("ServerName", StringComparison.OrdinalIgnoreCase)) sunucu = alanlar[i + 1];
                else if (alanlar[i].Equals("InstanceName", StringComparison.OrdinalIgnoreCase)) ornek = alanlar[i + 1];
                else if (alanlar[i].Equals("Version", StringComparison.OrdinalIgnoreCase)) surum = alanlar[i + 1];
            }
            // Records lacking a server or an instance name are dropped; the version may stay
            // empty.
            if (sunucu.Length > 0 && ornek.Length > 0)
                sonuc.Add((sunucu, ornek, surum));
        }
        return sonuc;
    }

    /// <summary>SSMS'in kurulu olduğu yeri bul</summary>
    public static string? SsmsYolu()
    {
        // In a 32-bit process ProgramFiles points at the x86 folder, so ProgramW6432 is added to
        // reach the 64-bit Program Files as well.
        var kokler = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        kokler.Add(Environment.GetEnvironmentVariable("ProgramW6432") ?? "");
        // Empty entries are removed and duplicates collapsed case-insensitively, so each root
        // folder is searched once.
        foreach (var kok in kokler.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!Directory.Exists(kok)) continue;
                // SSMS bazen sürüm klasörünün içine bir alt klasöre daha kuruluyor
                foreach (var dizin in Directory.GetDirectories(kok, "Microsoft SQL Server Management Studio*"))
                {
                    // Candidates are the matched folder itself plus its direct subfolders. The
                    // first one holding Common7\IDE\Ssms.exe wins.
                    var adaylar = new List<string> { dizin };
                    // If listing subfolders fails, only the matched folder itself is checked.
                    try { adaylar.AddRange(Directory.GetDirectories(dizin)); } catch { }
                    foreach (var aday in adaylar)
                    {
                        var yol = Path.Combine(aday, "Common7", "IDE", "Ssms.exe");
                        if (File.Exists(yol)) return yol;
                    }
                }
            }
            catch { }
        }
        // Null when no root contains Ssms.exe; SsmsVar and Kur's SSMS wait both rely on this.
        return null;
    }


    // ------------------------------------------------------------------
    // kurulum
    // ------------------------------------------------------------------

    private static bool Yonetici()
    {
        // True when the current token is in the Administrators role. Any failure gives false,
        // which makes Kur request elevation through the "runas" verb.
        try
        {
            using var kimlik = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(kimlik)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>Programın içindeki gömülü dosyayı çıkart</summary>
    private static string Cikar(string kaynakAdi, string hedef)
    {
        // Manifest resource names carry a namespace or folder prefix, so the first name ending
        // with kaynakAdi is used. If none matches, an InvalidOperationException is thrown and
        // handled by the caller's catch.
        var kendi = Assembly.GetExecutingAssembly();
        var kayit = kendi.GetManifestResourceNames()
            .FirstOrDefault(x => x.EndsWith(kaynakAdi, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Kurulum dosyası programın içinde bulunamadı: " + kaynakAdi);
        using var akim = kendi.GetManifestResourceStream(kayit)!;
        // File.Create overwrites any existing file at the target path.
        using var dosya = File.Create(hedef);
        akim.CopyTo(dosya);
        return hedef;
    }

    /// <summary>
    /// Microsoft'un doğrudan indirme adresinden dosyayı indir; 90 sn veri gelmezse vazgeç.
    /// </summary>
    private static bool Indir(string adres, string hedef, Action<string> durum, Action<string> gunluk)
    {
        try
        {
            // The client timeout is infinite because the package is large; stalls are detected per
            // read with the 90-second wait below instead.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            using var istek = http.GetAsync(adres, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            if (!istek.IsSuccessStatusCode)
            {
                gunluk("doğrudan indirme: HTTP " + (int)istek.StatusCode);
                return false;
            }
            // -1 when the server sends no Content-Length; progress then shows only megabytes and
            // the final length check is skipped.
            long toplam = istek.Content.Headers.ContentLength ?? -1;
            long alinan = 0;
            using (var akim = istek.Content.ReadAsStream())
            using (var yaz = File.Create(hedef))
            {
                var bufer = new byte[128 * 1024];
                DateTime son = DateTime.MinValue;
                while (true)
                {
                    var okumaGorevi = akim.ReadAsync(bufer, 0, bufer.Length);
                    // A read that produces nothing for 90 seconds abandons the download and leaves
                    // a partial file; Kur deletes it before trying SSEI.
                    if (!okumaGorevi.Wait(TimeSpan.FromSeconds(90)))
                    {
                        gunluk("doğrudan indirme: 90 sn veri gelmedi");
                        return false;
                    }
                    int okunan = okumaGorevi.Result;
                    // A zero-byte read means the stream has ended.
                    if (okunan <= 0) break;
                    yaz.Write(bufer, 0, okunan);
                    alinan += okunan;
                    // Progress is reported at most every 700 ms, and because son starts at
                    // MinValue the first chunk reports at once. For example, 52428800 of 262144000
                    // bytes shows "%20 (50 / 250 MB)".
                    if ((DateTime.Now - son).TotalMilliseconds > 700)
                    {
                        son   = DateTime.Now;
                        durum("SQL Server 2022 Express indiriliyor…  " +
                              (toplam > 0 ? $"%{alinan * 100 / toplam}  ({alinan / 1048576} / {toplam / 1048576} MB)"
                                          : $"{alinan / 1048576} MB"));
                    }
                }
            }
            gunluk($"doğrudan indirme: {alinan / 1048576} MB");
            // Success requires more than 100 MB and, when the length is known, exactly that many
            // bytes. A small error page served with status 200 therefore still counts as failure.
            return alinan > 100 * 1048576L && (toplam < 0 || alinan == toplam);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred, since HttpClient often wraps the
            // underlying socket or IO error.
            gunluk("doğrudan indirme: " + (ex.InnerException ?? ex).Message);
            return false;
        }
    }

    /// <summary>Dosya Microsoft tarafından imzalanmış mı (WinVerifyTrust + sertifika konusu "O=Microsoft Corporation")</summary>
    public static bool MicrosoftImzali(string dosya) => ImzaDurumu(dosya).gecerli;

    /// <summary>İmzanın geçerliliği + imzacının adı</summary>
    public static (bool gecerli, string konu) ImzaDurumu(string dosya)
    {
        // Two checks must both pass: WinVerifyTrust must accept the file's signature, and the
        // signer certificate's subject must contain "O=Microsoft Corporation". konu carries the
        // subject or a failure reason for the log.
        IntPtr dosyaPtr = IntPtr.Zero;
        try
        {
            var info = new WINTRUST_FILE_INFO
            {
                cbStruct      = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = dosya,
            };
            // The file-info struct is copied into unmanaged memory because WINTRUST_DATA refers to
            // it by pointer.
            dosyaPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(info, dosyaPtr, false);

            var veri = new WINTRUST_DATA
            {
                cbStruct        = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice      = 2,   // WTD_UI_NONE
                dwUnionChoice   = 1,   // WTD_CHOICE_FILE
                pFile           = dosyaPtr,
                dwProvFlags     = 0x10,       // WTD_REVOCATION_CHECK_NONE
                dwStateAction   = 0,
            };
            Guid eylem = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   // WINTRUST_ACTION_GENERIC_VERIFY_V2

            // A window handle of -1 together with WTD_UI_NONE keeps the check from showing any
            // dialog.
            int durum = WinVerifyTrust(new IntPtr(-1), ref eylem, ref veri);
            if (durum != 0) return (false, $"imza geçersiz (0x{durum:X8})");

            // Reads the signer certificate embedded in the file's Authenticode signature.
            using var sertifika = X509Certificate.CreateFromSignedFile(dosya);
            string konu = sertifika.Subject ?? "";
            // The subject is returned even when it lacks the Microsoft organization, so the log
            // shows who signed the file.
            return (konu.Contains("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase), konu);
        }
        catch (Exception ex)
        {
            return (false, "imza okunamadı: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including exceptions. DestroyStructure releases the marshalled
            // path string, then FreeHGlobal frees the block itself.
            if (dosyaPtr != IntPtr.Zero)
            {
                try { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(dosyaPtr); } catch { }
                Marshal.FreeHGlobal(dosyaPtr);
            }
        }
    }

    /// <summary>
    /// İnternetten indirme — POS MARKT'a gömülü SQL2022-SSEI-Expr.exe /ACTION=Download.
    /// Microsoft'un kendi indiricisidir; SQLEXPR_x64_ENU.exe'yi indirir.
    /// </summary>
    /// <returns>İndirilen SQLEXPR_x64_ENU.exe'nin yolu, olmadı null</returns>
    private static string? SseiIleIndir(string cache, Action<string> durum, Action<string> gunluk)
    {
        try
        {
            // The embedded SSEI downloader is extracted into the cache folder, which Kur's script
            // later cleans up.
            string ssei = Cikar("SQL2022-SSEI-Expr.exe", Path.Combine(cache, "SQL2022-SSEI-Expr.exe"));
            string medya = Path.Combine(cache, "medya");
            // Asks the downloader for the Core media in cache\medya, quietly and without a window.
            var ssi = new ProcessStartInfo(ssei, "/ACTION=Download /MEDIAPATH=\"" + medya + "\" /MEDIATYPE=Core /QUIET")
            {
                UseShellExecute = false,
                CreateNoWindow  = true,
                WorkingDirectory = cache,
            };
            using var surec = Process.Start(ssi)!;
            DateTime baslangic = DateTime.Now;
            // Waits in 2-second slices so the elapsed time can be shown. After 25 minutes the
            // whole process tree is killed and null is returned.
            while (!surec.WaitForExit(2000))
            {
                var gecen = DateTime.Now - baslangic;
                durum($"SQL Server 2022 Express indiriliyor (Microsoft indiricisi)…   ({(int)gecen.TotalMinutes} dk {gecen.Seconds:D2} sn)");
                if (gecen.TotalMinutes > 25)
                {
                    try { surec.Kill(true); } catch { }
                    gunluk("SSEI: 25 dakikada bitmedi, durduruldu");
                    return null;
                }
            }
            // The exit code is only logged. Success is judged by the first SQLEXPR*.exe found in
            // medya, or null when the folder or file is missing.
            gunluk($"SSEI çıkış kodu {surec.ExitCode}");
            return Directory.Exists(medya)
                ? (Directory.GetFiles(medya, "SQLEXPR*.exe").FirstOrDefault())
                : null;
        }
        catch (Exception ex)
        {
            gunluk("SSEI: " + ex.Message);
            return null;
        }
    }

    /// <summary>Betiğe yazılan değerde % karakteri cmd.exe tarafından açılmasın</summary>
    private static string BetikKacis(string? s) => (s ?? "").Replace("%", "%%");

    /// <returns>(başarı, ayrıntı). HATA satırları kurulum.log'a yazılır.</returns>
    public static (bool ok, string mesaj) Kur(bool sql, bool ssms, Action<string> durum, int zamanAsimiDk = 90)
    {
        // Nothing selected counts as success without touching disk.
        if (!sql && !ssms) return (true, "Kurulacak bir şey yok.");

        // The cache folder is state shared with the script: it holds the installer files, kur.cmd,
        // durum.txt, sqltamam.txt and uyari.txt.
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaLin", "Kurulum");
        string log   = Path.Combine(Klasorler.LogSql, "KURULUM_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
        // The script overwrites this file with one line whose first word is ADIM (current step),
        // HATA (error) or BITTI (done).
        string durumDosyasi = Path.Combine(cache, "durum.txt");

        // Write errors are swallowed so logging problems cannot stop the install.
        void Gunluk(string m)
        {
            try { File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine); } catch { }
        }

        // Marker written by the script after SQL setup succeeded; it is consulted only when the
        // overall wait times out.
        bool sqlTamamVar() => File.Exists(Path.Combine(cache, "sqltamam.txt"));

        try
        {
            // Wiping the cache first keeps status files from an earlier run from being read as
            // this run's result.
            if (Directory.Exists(cache)) { try { Directory.Delete(cache, true); } catch { } }
            Directory.CreateDirectory(cache);
            Directory.CreateDirectory(Klasorler.LogSql);
            Directory.CreateDirectory(Klasorler.Yedek);

            Gunluk($"BAŞLADI · sql={sql} ssms={ssms}");

            // ---- dosyaları hazırla (pencere sonra görünmez olacak, şimdi hazırla) ----
            string? sqlExe = null;
            if (sql)
            {
                // Microsoft'un doğrudan indirme adresi
                durum("SQL Server 2022 Express indiriliyor…");
                sqlExe = Path.Combine(cache, "SQLEXPR_x64_ENU.exe");
                // The direct download is tried first; on failure its partial file is deleted and
                // the SSEI downloader is used instead.
                if (!Indir(DogrudanAdres, sqlExe, durum, Gunluk))
                {
                    // Microsoft'un adresi değişmişse/engelse: SSEI indiricisi yedek
                    try { File.Delete(sqlExe); } catch { }
                    sqlExe = SseiIleIndir(cache, durum, Gunluk);
                }
                // Both download routes failed; the cache is removed and the method stops before
                // any elevation is requested.
                if (sqlExe == null || !File.Exists(sqlExe))
                {
                    try { Directory.Delete(cache, true); } catch { }
                    return (false, "SQL Server indirilemedi. İnternet bağlantısını kontrol edip tekrar deneyin.\nAyrıntı: " + log);
                }

                // indirilen dosya gerçekten Microsoft'tan mı? — yönetici olarak çalışacak
                // bir kurulum dosyasını imzasız kabul etmek olmaz
                durum("İndirilen dosyanın Microsoft imzası doğrulanıyor…");
                // The check runs before the file is handed to the elevated script, and the run
                // stops when it fails.
                var imza = ImzaDurumu(sqlExe);
                if (!imza.gecerli)
                {
                    Gunluk("imza doğrulanamadı: " + imza.konu);
                    try { Directory.Delete(cache, true); } catch { }
                    return (false, "İndirilen SQL Server dosyasının Microsoft imzası doğrulanamadı; güvenlik nedeniyle kurulmadı.\nAyrıntı: " + log);
                }
                Gunluk($"imza geçerli · {imza.konu} · {new FileInfo(sqlExe).Length / 1048576} MB");
            }
            if (ssms)
            {
                // The SSMS bootstrapper is embedded in the program, extracted and checked the same
                // way.
                string ssmsExe = Cikar("vs_SSMS.exe", Path.Combine(cache, "vs_SSMS.exe"));
                if (!MicrosoftImzali(ssmsExe))
                {
                    Gunluk("SSMS indiricisinin imzası doğrulanamadı; SSMS atlandı");
                    // A bad SSMS signature only drops SSMS; SQL installation continues when it was
                    // requested.
                    ssms = false;
                    try { File.Delete(ssmsExe); } catch { }
                    // When SSMS was the only thing requested, the run ends here with a failure.
                    if (!sql) return (false, "SSMS indiricisinin imzası doğrulanamadı.");
                }
            }

            string kullanici = Environment.UserDomainName + "\\" + Environment.UserName;

            // ---- kurulum betiği (yönetici olarak çalışacak) ----
            var bat = new StringBuilder();
            bat.AppendLine("@echo off");
            // Code page 65001 makes cmd read the UTF-8 script correctly when paths contain
            // non-ASCII letters.
            bat.AppendLine("chcp 65001 >nul");
            // C and L hold the cache and log paths, with % doubled so cmd does not expand it.
            bat.AppendLine($"set \"C={BetikKacis(cache)}\"");
            bat.AppendLine($"set \"L={BetikKacis(log)}\"");
            bat.AppendLine("echo [%time%] yonetici betigi basladi >> \"%L%\"");

            if (sql)
            {
                // A single > overwrites durum.txt, so the file always holds only the latest step
                // for the polling loop.
                bat.AppendLine("echo ADIM SQL Server kurulum dosyalari aciliyor... > \"%C%\\durum.txt\"");
                // Quietly unpacks the self-extracting package into cache\sql.
                bat.AppendLine($"\"{BetikKacis(sqlExe)}\" /q /x:\"%C%\\sql\" >> \"%L%\" 2>&1");
                bat.AppendLine("echo [%time%] acma cikis kodu %errorlevel% >> \"%L%\"");
                // A missing setup.exe writes HATA and jumps to :son, skipping the BITTI line.
                bat.AppendLine("if not exist \"%C%\\sql\\setup.exe\" ( echo HATA SQL Server kurulum dosyalari acilamadi. > \"%C%\\durum.txt\" & goto son )");
                bat.AppendLine("echo ADIM SQL Server 2022 Express kuruluyor (5-15 dakika surebilir)... > \"%C%\\durum.txt\"");
                // The Browser service is set to start automatically, so the instance can answer
                // the port 1434 broadcast that SunuculariBul sends.
                bat.AppendLine("\"%C%\\sql\\setup.exe\" /Q /IACCEPTSQLSERVERLICENSETERMS /ACTION=Install /FEATURES=SQLEngine " +
                               $"/INSTANCENAME={Ornek} /SQLCOLLATION=Turkish_CI_AS " +
                               $"/SQLSYSADMINACCOUNTS=\"{BetikKacis(kullanici)}\" /TCPENABLED=1 /NPENABLED=1 /UPDATEENABLED=False " +
                              "/SQLSVCSTARTUPTYPE=Automatic /BROWSERSVCSTARTUPTYPE=Automatic >> \"%L%\" 2>&1");
                // The exit code is saved into SQLKOD straight away, so later commands cannot
                // change it before it is tested.
                bat.AppendLine("set SQLKOD=%errorlevel%");
                bat.AppendLine("echo [%time%] sql kurulum cikis kodu %SQLKOD% >> \"%L%\"");
                // Codes 0 and 3010 are accepted. Any other code appends setup's Summary.txt to the
                // log, writes HATA and jumps to :son. The ^( ^) escapes keep the parentheses from
                // closing the block.
                bat.AppendLine("if not \"%SQLKOD%\"==\"0\" if not \"%SQLKOD%\"==\"3010\" ( type \"%ProgramFiles%\\Microsoft SQL Server\\160\\Setup Bootstrap\\Log\\Summary.txt\" >> \"%L%\" 2>nul & echo HATA SQL Server kurulamadi ^(kod %SQLKOD%^). > \"%C%\\durum.txt\" & goto son )");
                // yedek klasörüne SQL Server servisinin yazma izni
                bat.AppendLine($"icacls \"{BetikKacis(Klasorler.Yedek.TrimEnd('\\'))}\" /grant \"NT Service\\MSSQL${Ornek}\":(OI)(CI)M >> \"%L%\" 2>&1");
                // Written only after setup succeeded and the backup folder permission command ran.
                bat.AppendLine("echo TAMAM > \"%C%\\sqltamam.txt\"");
                // The extracted files and the downloaded packages are removed once SQL is
                // installed.
                bat.AppendLine("rd /s /q \"%C%\\sql\" 2>nul");
                bat.AppendLine("rd /s /q \"%C%\\medya\" 2>nul");
                bat.AppendLine("del /q \"%C%\\SQLEXPR_x64_ENU.exe\" \"%C%\\SQL2022-SSEI-Expr.exe\" 2>nul");
            }

            if (ssms)
            {
                bat.AppendLine("echo ADIM SQL Server Management Studio indirilip kuruluyor (10-30 dakika surebilir)... > \"%C%\\durum.txt\"");
                // Resmi komut satırı indirici (bootstrapper) --wait ile kurulum bitince çıkıyor
                bat.AppendLine("\"%C%\\vs_SSMS.exe\" --quiet --norestart --wait >> \"%L%\" 2>&1");
                // Saved immediately, for the same reason as SQLKOD.
                bat.AppendLine("set SSMSKOD=%errorlevel%");
                bat.AppendLine("echo [%time%] ssms kurulum cikis kodu %SSMSKOD% >> \"%L%\"");
                // The diagnostic listings go to the log only and do not affect the result.
                bat.AppendLine("echo --- SSMS teshis >> \"%L%\"");
                bat.AppendLine("dir /b \"%ProgramFiles%\\Microsoft SQL Server Management Studio*\" >> \"%L%\" 2>&1");
                bat.AppendLine("dir /b \"%ProgramFiles(x86)%\\Microsoft Visual Studio\\Installer\" >> \"%L%\" 2>&1");
                bat.AppendLine("\"%ProgramFiles(x86)%\\Microsoft Visual Studio\\Installer\\vswhere.exe\" -products * -all -prerelease -property installationPath >> \"%L%\" 2>&1");
                bat.AppendLine("echo --- teshis sonu >> \"%L%\"");
                // An SSMS failure only adds a line to uyari.txt; the script still reaches BITTI.
                bat.AppendLine("if not \"%SSMSKOD%\"==\"0\" if not \"%SSMSKOD%\"==\"3010\" ( echo UYARI SSMS kurulamadi ^(kod %SSMSKOD%^) >> \"%C%\\uyari.txt\" )");
                bat.AppendLine("del /q \"%C%\\vs_SSMS.exe\" 2>nul");
            }

            // Reached only when no HATA line jumped to :son, so BITTI in durum.txt means every SQL
            // step passed.
            bat.AppendLine("echo BITTI > \"%C%\\durum.txt\"");
            bat.AppendLine(":son");
            bat.AppendLine("echo [%time%] betik bitti >> \"%L%\"");

            string betik = Path.Combine(cache, "kur.cmd");
            // Written without a BOM, because cmd would read a BOM as part of the first command.
            File.WriteAllText(betik, bat.ToString(), new UTF8Encoding(false));  // chcp 65001 ile UTF-8 okunur

            durum("Yönetici izni bekleniyor: Windows sorarsa «Evet» deyin…");
            // The script path is quoted, so a cache path with spaces still works.
            var psi = new ProcessStartInfo("cmd.exe", "/c \"" + betik + "\"")
            {
                WindowStyle      = ProcessWindowStyle.Hidden,
                WorkingDirectory = cache,
            };

            // An already elevated process starts cmd directly and hidden. Otherwise ShellExecute
            // with "runas" triggers the UAC prompt, and the Verb only takes effect with
            // UseShellExecute.
            if (Yonetici())
            {
                psi.UseShellExecute = false;
                psi.CreateNoWindow  = true;
            }
            else
            {
                psi.UseShellExecute = true;
                psi.Verb            = "runas";
            }

            Process surecKurulum;
            try
            {
                // Declining the UAC prompt surfaces as Win32Exception.
                surecKurulum = Process.Start(psi)!;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // İptal edildi
                try { Directory.Delete(cache, true); } catch { }
                return (false, "Yönetici izni verilmedi; kurulum başlatılamadı. Kurulum için Windows'un sorusuna «Evet» demek gerekir.");
            }

            // ---- beklerken ekrana ne yapıldığını yaz ----
            DateTime basla = DateTime.Now;
            string sonAdim = "";
            // Polls every 1.5 seconds. Only ADIM lines change the displayed step, and read errors
            // are ignored because the script may be rewriting the file.
            while (!surecKurulum.WaitForExit(1500))
            {
                try
                {
                    string d = File.ReadAllText(durumDosyasi).Trim();
                    if (d.StartsWith("ADIM ") && d != sonAdim)
                    {
                        sonAdim = d;
                    }
                }
                catch { }
                var gecen = DateTime.Now - basla;
                if (sonAdim.Length > 0)
                    durum(Turkce(sonAdim.Substring(5)) + $"   ({(int)gecen.TotalMinutes} dk {gecen.Seconds:D2} sn)");
                // On timeout the script's process tree is killed, and the result depends on
                // whether SQL got far enough.
                if (gecen.TotalMinutes > zamanAsimiDk)
                {
                    try { surecKurulum.Kill(true); } catch { }
                    Gunluk($"zaman aşımı ({zamanAsimiDk} dk) · son adım: {sonAdim}");
                    // SQL Server zaten kuruluysa devam - sadece SSMS takıldıysa
                    bool sqlKurulduSonra = !sql ? true : (sqlTamamVar() && YerelSqlVar());
                    try { Directory.Delete(cache, true); } catch { }
                    if (sqlKurulduSonra && sql)
                        return (true, "SQL Server 2022 Express kuruldu. SSMS kurulumu süresinde bitmedi; kurulum ekranından sonra tekrar denenebilir.");
                    return (false, $"Kurulum {zamanAsimiDk} dakikada bitmedi ve durduruldu. Ayrıntı: {log}");
                }
            }

            // True when SSMS was not requested, so the wait below is skipped.
            bool ssmsYolVar() => !ssms || SsmsVar();

            // SSMS kurulumunun gerçekten bitmesini BEKLİYORUZ:
            // vs_ süreçleri çıkınca + SSMS klasörü oluşunca biter.
            bool ssmsVar = ssmsYolVar();
            // The script can exit before the SSMS installer finishes. The loop stops when Ssms.exe
            // appears, when none of the listed processes has run for over 25 seconds in a row, or
            // when the overall timeout passes. It polls every 3 seconds.
            if (ssms && !ssmsVar)
            {
                string[] kurulumSurecleri = { "vs_setup_bootstrapper", "vs_installer", "vs_installershell", "vs_installerservice", "setup" };
                DateTime surecYokOldu = DateTime.MinValue;
                while (true)
                {
                    if (SsmsVar()) { ssmsVar = true; break; }
                    var calisan = kurulumSurecleri.Where(k => { try { return Process.GetProcessesByName(k).Length > 0; } catch { return false; } }).ToArray();
                    if (calisan.Length == 0)
                    {
                        if (surecYokOldu == DateTime.MinValue) surecYokOldu = DateTime.Now;
                        else if ((DateTime.Now - surecYokOldu).TotalSeconds > 25) break;
                    }
                    else surecYokOldu = DateTime.MinValue;
                    var gecenSs = DateTime.Now - basla;
                    durum($"SQL Server Management Studio kuruluyor (10-30 dakika sürebilir)…   ({(int)gecenSs.TotalMinutes} dk {gecenSs.Seconds:D2} sn)");
                    if (gecenSs.TotalMinutes > zamanAsimiDk) { Gunluk("SSMS beklemesi zaman aşımı · çalışan: " + string.Join(",", calisan)); break; }
                    System.Threading.Thread.Sleep(3000);
                }
                Gunluk("SSMS bekleme sonucu: " + (ssmsVar ? "kuruldu" : "kurulmadı") + $" · toplam {(int)(DateTime.Now - basla).TotalMinutes} dk");
            }

            // The status and warning files are read before the cache is deleted, since they live
            // inside it.
            string durum2 = "";
            try { durum2 = File.ReadAllText(durumDosyasi).Trim(); } catch { }
            string uyari = "";
            try { uyari = File.Exists(Path.Combine(cache, "uyari.txt")) ? File.ReadAllText(Path.Combine(cache, "uyari.txt")).Trim() : ""; } catch { }

            try { Directory.Delete(cache, true); } catch { }

            // The script reported a failed step; its message is shown with Turkish letters
            // restored.
            if (durum2.StartsWith("HATA "))
                return (false, Turkce(durum2.Substring(5)) + "\nAyrıntı: " + log);
            // No BITTI line, for example because the script stopped early, is treated as an
            // incomplete install.
            if (!durum2.StartsWith("BITTI"))
                return (false, "Kurulum tamamlanamadı. Ayrıntı: " + log);

            // Even after BITTI, SQL success is confirmed against the registry instance key.
            if (sql && !YerelSqlVar())
                return (false, "Kurulum bitti ama SQL Server bulunamadı. Ayrıntı: " + log);
            // In an SSMS-only run a missing SSMS is a failure. With SQL, it only changes the
            // success message.
            if (!sql && ssms && !ssmsVar)
                return (false, "SSMS kurulamadı. Ayrıntı: " + log);

            // The success is recorded through Log.Sql, with any SSMS warning appended.
            Log.Sql("KURULUM tamamlandı" + (uyari.Length > 0 ? " · " + uyari : ""));
            return (true,
                (sql ? "SQL Server 2022 Express kuruldu. " : "") +
                (ssms ? (ssmsVar ? "SSMS kuruldu. " : "SSMS kurulamadı; kurulum ekranındaki SSMS düğmesiyle sonra tekrar denenebilir. ") : ""));
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are logged with their full text, and only the short message is
            // returned.
            Gunluk("HATA " + ex);
            return (false, "Kurulum başlatılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Restores Turkish letters in the ASCII-only messages that the script writes to durum.txt.
    /// </summary>
    private static string Turkce(string s) => s
        .Replace("indiriliyor", "indiriliyor").Replace("yaklasik", "yaklaşık")
        .Replace("aciliyor", "açılıyor").Replace("dosyalari", "dosyaları")
        .Replace("surebilir", "sürebilir").Replace("Indirilen", "İndirilen")
        .Replace("Internet baglantisini", "İnternet bağlantısını").Replace("acilamadi", "açılamadı")
        .Replace("kurulamadi", "kurulamadı");
}
