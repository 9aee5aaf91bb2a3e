/*
 * Drives an İnPOS fiscal cash register directly through the inposext.dll library. It prepares the
 * native library from embedded resources or known folders, checks a per-machine licence, and
 * connects using the register's sicil number, the application number and the port from cfg.
 * Connect, Exchange, Kes and the pairing task take the kilit lock before they touch the device;
 * BaglanKilitli expects its caller to hold that lock already. Pairing runs on a background task,
 * while Komut("DURUM") reads volatile status fields so the panel can poll without waiting behind a
 * sale. Exchange passes each Req to SatisAkisi, which cancels any open sale and waits for the
 * register to be Ready. It then either runs a report or print request, or builds a receipt or
 * invoice from items, discount and payments and waits for printing to finish.
 */
using System.Diagnostics;

using System.Net.Sockets;

using System.Reflection;

using System.Text;

using System.Text.RegularExpressions;

using Inpos;



namespace OblaLin.Okc;
using InposExt = Inpos.InposExt; // InposExt aynı zamanda rapor yazıcı kütüphanesinin ad alanı



/// <summary>

/// İnPOS .NET kütüphanesiyle (inposext.dll) doğrudan bağlanır; ayrı arabirim penceresine gerek kalmaz.

/// </summary>

public class InposDirectOkc : InposOkc

{

    /// <summary>
    /// Holds the sicil, application number, device port and computer IP used by connecting and
    /// pairing; the AYAR command rewrites and saves these.
    /// </summary>
    private readonly LocalConfig cfg;

    /// <summary>
    /// Timeout in milliseconds passed to most state, sale, payment and cancel calls.
    /// </summary>
    private const uint ZamanAsimiMs = 5000;

    /// <summary>
    /// bagli becomes true only after a successful Initialize, and baglaniyor is true only while
    /// BaglanKilitli runs. Both are volatile because DURUM reads them from other threads without
    /// taking the lock.
    /// </summary>
    private volatile bool bagli, baglaniyor;

    /// <summary>
    /// Set by Kes and cleared by BAGLAN, by AYAR and by a successful connection; within this class
    /// it is only reported through DURUM.
    /// </summary>
    private volatile bool kesik; // kullanıcı bağlantıyı kesti — kendiliğinden yeniden bağlanma

    /// <summary>
    /// While esliyor is true, Connect and Exchange refuse work instead of waiting on the lock.
    /// EslemeDurdur sets eslemeIptal, and the pairing loop checks it at the start of each attempt.
    /// </summary>
    private volatile bool esliyor, eslemeIptal;

    /// <summary>
    /// Pairing outcome shown by DURUM: 1 listening, 2 succeeded, 3 failed, 0 stopped by the user
    /// (also the value before any pairing). It keeps its last value until the next pairing starts.
    /// </summary>
    private volatile int esKod;

    /// <summary>
    /// Deadline of the pairing countdown, in DateTime ticks. It is written and read through
    /// Interlocked because a 64-bit value is not read atomically in a 32-bit process, and the
    /// 32-bit native dll needs one.
    /// </summary>
    private long esBitisTick;

    /// <summary>
    /// Returned whenever paper-out is detected, and raised through CihazUyarisi while a receipt
    /// waits for a roll change.
    /// </summary>
    private const string KagitMesaji = "Yazıcıda kağıt yok!\nRuloyu değiştirdikten sonra kasada GİRİŞ tuşuna basın.";

    private static bool duvarDenendi;

    /// <summary>
    /// Static, so once a netsh run succeeds, later pairings in the same process skip the firewall
    /// step.
    /// </summary>
    private static bool duvarTamam;

    /// <summary>
    /// receipt and totals are filled by reference by SaleState and WaitReceiptData. The receipt
    /// number, Z number and ERU number returned for a sale are read from receipt, which is reset
    /// before each sale starts.
    /// </summary>
    private InposSaleReceipt receipt;

    private InposEcrSaleTotals totals;

    /// <summary>
    /// Static. After one text print times out, every later text print fails at once until the
    /// program restarts.
    /// </summary>
    private static volatile bool metinTakildi;

    /// <summary>Lisansın şu anki hali.</summary>

    public LisansBilgi? Lisans { get; private set; }

    /// <summary>Kütüphane çağrıları birbirine girmesin diye her temastan önce bu kilit alınır.</summary>

    private readonly object kilit = new();

    /// <summary>
    /// esMesaj, sonBaslik and sonMesaj are display texts read by DURUM. The pairing task,
    /// connecting and disconnecting overwrite them.
    /// </summary>
    private volatile string esMesaj = "";

    private volatile string sonBaslik = "Bağlantı bekleniyor";

    private volatile string sonMesaj = "";

    /// <summary>Son lisans okuma/doğrulama hatası metni (lisans yoksa açıklayıcı).</summary>

    public string LisansHata { get; private set; } = "Lisans bulunamadı.";

    /// <summary>Bu bilgisayarın cihaz kodu; bayi lisansı bu numaraya göre üretir.</summary>

    public string CihazKodu { get; private set; } = "";

    /// <summary>
    /// Each value is the section's multiplier divided by 100 with integer division, so 1800 becomes
    /// 18. The string is cleared when any section read fails and is reported only while connected.
    /// </summary>
    private string deptOzet = ""; // departmanlar okundu: "1:100;2:1800;..."

    /// <summary>
    /// The base class receives a loopback address and port 1, and only the timeout comes from
    /// settings; this class talks to the device through inposext.dll using cfg's port and IP.
    /// </summary>
    public InposDirectOkc(LocalConfig cfg) : base("127.0.0.1", 1, cfg.ArabirimTimeoutMs)

    {

        this.cfg = cfg;

        // The device code must be set before LisansYukle, because reading and validating the
        // licence both take it. If computing it fails, it stays "" and loading still proceeds.
        try { CihazKodu = OblaLin.Lisans.CihazKodu(); } catch (Exception ex) { Trace("CİHAZ KODU: " + ex.Message); }

        LisansYukle();

    }



    /// <summary>
    /// A blank model gives "İnPOS M530 (doğrudan)"; otherwise "InPOS" is removed from the model
    /// text and the rest is trimmed, so "InPOS M530" also gives "İnPOS M530 (doğrudan)".
    /// </summary>
    public override string Name

        => "İnPOS " + (string.IsNullOrWhiteSpace(cfg.OkcModel) ? "M530" : cfg.OkcModel.Replace("InPOS", "").Trim()) + " (doğrudan)";



    /// <summary>Lisans dosyaları: C:\ProgramData\OblaLin.</summary>

    public static string LisansKlasoru()

    {

        // A failure to create the folder is only logged and the path is still returned, so the
        // later read or write reports its own error.
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaLin");

        try { Directory.CreateDirectory(d); } catch (Exception ex0) { Log.Sessiz(ex0, "LisansKlasoru"); }

        return d;

    }



    /// <summary>
    /// Looks in the common data folder first; the application folder is only a fallback. LisansHata
    /// is recomputed every time, and an empty string means the licence is valid, which is what
    /// LisansGecerli tests.
    /// </summary>
    public void LisansYukle()

    {

        this.Lisans = OblaLin.Lisans.Oku(LisansKlasoru(), CihazKodu);

        // Eski kurulumlar lisans dosyasını uygulama klasöründe tutuyordu; oradan okunup ProgramData'ya kopyalanır.

        if (this.Lisans == null)

        {

            this.Lisans = OblaLin.Lisans.Oku(AppContext.BaseDirectory, CihazKodu);

            if (this.Lisans != null) { try { OblaLin.Lisans.Kaydet(LisansKlasoru(), this.Lisans); } catch (Exception ex) { Log.Sessiz(ex, "LisansYukle"); } }

        }

        // Validation also runs when no licence was found, so LisansHata always carries the current
        // reason text.
        LisansHata = OblaLin.Lisans.Dogrula(this.Lisans, CihazKodu, DateTime.Now);

    }



    /// <summary>Lisans etkin mi.</summary>

    public bool LisansGecerli => LisansHata == "";

    /// <summary>Bayinin girdiği lisansı doğrular; iyiyse kaydeder, bellekteki haline koyar.</summary>

    public string LisansGir(LisansBilgi b)

    {

        // Before validation, the entered licence is bound to this machine's device code and
        // stamped with the current time, so both values are saved with it.
        b.CihazKodu = CihazKodu;

        b.SonKullanim = DateTime.Now;

        string hata = OblaLin.Lisans.Dogrula(b, CihazKodu, DateTime.Now);

        if (hata != "") { return hata; }

        // A failure to write to the common folder is only logged. A failure to write to the
        // application folder rejects the entry and leaves the in-memory licence unchanged.
        try { OblaLin.Lisans.Kaydet(LisansKlasoru(), b); } catch (Exception ex) { Log.Sessiz(ex, "LisansGir"); }

        try { OblaLin.Lisans.Kaydet(AppContext.BaseDirectory, b); }

        catch (Exception ex) { return "LISANS.TH yazılamadı: " + ex.Message; }

        this.Lisans = b;

        LisansHata = "";

        Trace("LİSANS etkinleştirildi: " + b.FirmaAdi + " → " + b.Bitis.ToString("dd.MM.yyyy"));

        return "";

    }



    /// <summary>
    /// Refreshes the last-use time of a valid licence and writes it to the application folder only.
    /// It runs after connecting, after a Z report and after a completed sale, and swallows errors
    /// so a finished sale is never reported as failed because of it.
    /// </summary>
    private void LisansDamga()

    {

        try

        {

            if (this.Lisans == null || !LisansGecerli) { return; }

            this.Lisans.SonKullanim = DateTime.Now;

            OblaLin.Lisans.Kaydet(AppContext.BaseDirectory, this.Lisans);

        }

        catch (Exception ex) { Log.Sessiz(ex, "LisansDamga"); }

    }



    /// <summary>
    /// A configured IP always wins; otherwise the first IPv4 address of this host's DNS entry is
    /// used. It returns "" if there is none or the lookup throws. This address is passed to
    /// Initialize and shown to the user for entry on the register.
    /// </summary>
    private string BilgisayarIp()

    {

        if (!string.IsNullOrWhiteSpace(cfg.OkcBilgisayarIp)) { return cfg.OkcBilgisayarIp!.Trim(); }

        try

        {

            foreach (var adres in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)

            {

                if (adres.AddressFamily == AddressFamily.InterNetwork) { return adres.ToString(); }

            }

        }

        catch (Exception ex) { Log.Sessiz(ex, "BilgisayarIp"); }

        return "";

    }



    /// <summary>Gömülü kütüphaneleri (gmp3.app.*.gz) uygulama klasörüne açar; aynı boyuttakiler atlanır.</summary>

    private static bool GomuluCikar()

    {

        // Any exception ends the whole loop and returns false. NativeHazirla ignores the result
        // and checks for the dll file afterwards instead.
        bool tamam = true;

        try

        {

            var exe = Assembly.GetExecutingAssembly();

            foreach (var ad in exe.GetManifestResourceNames())

            {

                int i = ad.IndexOf("gmp3.app.", StringComparison.OrdinalIgnoreCase);

                if (i < 0 || !ad.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) { continue; }

                // The file name is the text between the prefix and ".gz": for
                // "X.gmp3.app.inposext.dll.gz", start i+9 skips "gmp3.app." and the length drops 3
                // more for ".gz", giving "inposext.dll".
                string isim = ad.Substring(i + 9, ad.Length - i - 9 - 3);

                string hedef = Path.Combine(AppContext.BaseDirectory, isim);

                using var akim = exe.GetManifestResourceStream(ad);

                if (akim == null) { continue; }

                using var gz = new System.IO.Compression.GZipStream(akim, System.IO.Compression.CompressionMode.Decompress);

                using var bellek = new MemoryStream();

                gz.CopyTo(bellek);

                // The resource is fully decompressed in memory before the comparison. An existing
                // file with the same byte length is treated as current and is not rewritten.
                if (File.Exists(hedef) && new FileInfo(hedef).Length == bellek.Length) { continue; }

                File.WriteAllBytes(hedef, bellek.ToArray());

                Trace("Kütüphane açıldı: " + isim);

            }

        }

        catch (Exception ex) { Trace("Kütüphane açılamadı: " + ex.Message); tamam = false; }

        return tamam;

    }



    /// <summary>Gömülü Visual C++ kurulumlarını Surucu klasörüne çıkarır.</summary>

    public static string VcKurulumlariCikar()

    {

        // Returns the folder path on success, or "HATA: " plus the message; the caller puts either
        // one into its error text.
        try

        {

            var dizin = Path.Combine(AppContext.BaseDirectory, "Surucu");

            Directory.CreateDirectory(dizin);

            var exe = Assembly.GetExecutingAssembly();

            foreach (var ad in exe.GetManifestResourceNames())

            {

                int i = ad.IndexOf("gmp3.vc.", StringComparison.OrdinalIgnoreCase);

                if (i < 0 || !ad.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) { continue; }

                // Same slicing as for the application files, but the prefix "gmp3.vc." is 8
                // characters. Any existing file is skipped whatever its size, and the data is
                // streamed straight to disk.
                string isim = ad.Substring(i + 8, ad.Length - i - 8 - 3);

                string hedef = Path.Combine(dizin, isim);

                if (File.Exists(hedef)) { continue; }

                using var akim = exe.GetManifestResourceStream(ad)!;

                using var gz = new System.IO.Compression.GZipStream(akim, System.IO.Compression.CompressionMode.Decompress);

                using var dosya = File.Create(hedef);

                gz.CopyTo(dosya);

            }

            return dizin;

        }

        catch (Exception ex) { return "HATA: " + ex.Message; }

    }



    /// <summary>inposext.dll uygulama klasöründe yoksa bilinen arabirim klasörlerinden kopyalar.</summary>

    private static string NativeHazirla()

    {

        // Extraction runs first, so an embedded dll takes precedence over the folder search. The
        // search order is C:\InposArabirim, a sibling folder of the application, then
        // InposArabirim under Program Files (x86), Program Files and the Desktop. The first
        // successful copy wins, and a failed copy moves on to the next folder.
        string hedef = Path.Combine(AppContext.BaseDirectory, "inposext.dll");

        GomuluCikar();

        if (File.Exists(hedef)) { return ""; }

        var klasorler = new List<string> { "C:\\InposArabirim", Path.Combine(AppContext.BaseDirectory, "..", "InposArabirim") };

        foreach (string kok in new[]

        {

            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),

            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),

            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)

        })

        {

            if (!string.IsNullOrEmpty(kok)) { klasorler.Add(Path.Combine(kok, "InposArabirim")); }

        }

        foreach (string klasor in klasorler)

        {

            try

            {

                string kaynak = Path.Combine(klasor, "inposext.dll");

                if (!File.Exists(kaynak)) { continue; }

                File.Copy(kaynak, hedef, true);

                Trace("inposext.dll kopyalandı: " + klasor);

                return "";

            }

            catch (Exception ex) { Trace("inposext.dll kopyalanamadı: " + ex.Message); }

        }

        return "inposext.dll bulunamadı. İnPOS kütüphanesini (inposext.dll) OblaLin.exe'nin yanına kopyalayın.";

    }



    /// <summary>
    /// Calls CheckPrinterPaper through reflection, so it works with whatever signature the loaded
    /// library exposes. It reports paper missing when the return value or any out value prints as
    /// "NoPrinterPaper", or when a by-ref parameter exists and any argument came back as false. Any
    /// exception returns false, so an unknown state counts as paper present.
    /// </summary>
    private static bool KagitYok()

    {

        try

        {

            MethodInfo? yontem = typeof(InposExt).GetMethod("CheckPrinterPaper");

            if (yontem == null) { return false; }

            ParameterInfo[] prm = yontem.GetParameters();

            object?[] args = new object?[prm.Length];

            for (int i = 0; i < prm.Length; i++)

            {

                Type tip = prm[i].ParameterType.IsByRef ? prm[i].ParameterType.GetElementType()! : prm[i].ParameterType;

                // int or uint parameters receive 3000, other value types their default, and
                // reference types null. Invoke writes by-ref results back into args, which the
                // next step inspects.
                args[i] = tip == typeof(int) || tip == typeof(uint) ? Convert.ChangeType(3000, tip) : tip.IsValueType ? Activator.CreateInstance(tip) : null;

            }

            string cevap = yontem.Invoke(null, args)?.ToString() + " " + string.Join(" ", args.Select(a => a?.ToString() ?? ""));

            return cevap.Contains("NoPrinterPaper")

                || prm.Any(p => p.ParameterType.IsByRef) && args.Any(a => a is bool deger && !deger);

        }

        catch { return false; }

    }



    /// <summary>
    /// Raised with KagitMesaji when paper runs out during a receipt, and with null when that wait
    /// ends, so subscribers can show and then clear a warning. It is static and shared by all
    /// instances.
    /// </summary>
    public static event Action<string?>? CihazUyarisi;



    private static string HataMetni(string baslik, InposExtError err)

    {

        // InvalidEcrState counts as paper-out only when KagitYok confirms it by contacting the
        // device, so callers should already hold the lock.
        if (err.ToString().Contains("NoPrinterPaper") || err.ToString().Contains("InvalidEcrState") && KagitYok()) { return KagitMesaji; }

        string detay = "";

        try

        {

            InposExtErrorDetail d = InposExt.ErrorDetail();

            if (d != InposExtErrorDetail.NoError) { detay = "\nHata Detayı: " + (int)d + " (" + d + ")"; }

        }

        catch (Exception ex) { Log.Sessiz(ex, "HataMetni"); }

        // Produces the title, then "<number> (<name>)" of the error, then a "Hata Detayı" line
        // when ErrorDetail is not NoError.
        return baslik + (int)err + " (" + err + ")" + detay;

    }



    /// <summary>
    /// Runs before every reconnect and between pairing attempts, so each Initialize starts from a
    /// closed library; a CloseAll failure is only logged.
    /// </summary>
    private static void KapatSessiz()

    {

        try { InposExt.CloseAll(); } catch (Exception ex) { Log.Sessiz(ex, "KapatSessiz"); }

    }



    /// <summary>
    /// The caller must hold kilit. Sicil, application number, port, native library and licence are
    /// all checked before any device contact, and the first failing check returns its message.
    /// </summary>
    private OkcResult BaglanKilitli()

    {

        string sicil = (cfg.OkcSicil ?? "").Trim().ToUpperInvariant();

        string? sicilHatasi = SicilHatasi(sicil);

        if (sicilHatasi != null && sicilHatasi.Length > 0) { return OkcResult.Fail(sicilHatasi); }

        if (!uint.TryParse((cfg.OkcUygulamaNo ?? "").Trim(), out uint uygNo) || uygNo == 0)

            return OkcResult.Fail("Uygulama no geçerli değil. Kasa paneli > Cihaz Ayarları'ndan İnPOS uygulama numaranızı girin.");

        // A missing, empty or non-numeric port quietly falls back to 59000; for example "" fails
        // TryParse and becomes 59000.
        if (!ushort.TryParse((cfg.OkcCihazPort ?? "59000").Trim(), out ushort port)) { port = 59000; }



        string kaynak = NativeHazirla();

        if (kaynak != "") { return OkcResult.Fail(kaynak); }

        if (!LisansGecerli)

        {

            // The licence is reloaded once, so a licence file placed after startup is picked up
            // without a restart.
            LisansYukle();

            if (!LisansGecerli) { return OkcResult.Fail("Lisans etkin değil: " + LisansHata + "\nKasa paneli > Lisans bölümünden lisansı girin."); }

        }



        baglaniyor = true;

        sonBaslik = "Bağlantı sağlanıyor...";

        try

        {

            string ip = BilgisayarIp();



            // Only Timeout leads to another attempt, up to three with a 2000 ms timeout each. Any
            // other error closes the library and returns at once.
            for (int deneme = 1; deneme <= 3; deneme++)

            {

                sonMesaj = $"Deneme {deneme}/3 · {ip} : {port}";

                Trace($"BAĞLANTI deneme {deneme}/3  ip={ip} port={port} sicil={sicil}");

                InposExtError err;

                try { err = InposExt.Initialize(uygNo, sicil, ip, port, 2000); }

                catch (DllNotFoundException)

                {

                    // A missing native dependency is reported as DllNotFoundException; the Visual
                    // C++ installers are extracted so the user can install them.
                    string yol = VcKurulumlariCikar();

                    return OkcResult.Fail("İnPOS kütüphanesi yüklenemedi. Visual C++ 2010 ve 2013 (x86) bileşenleri gerekli; kurulumları " + yol + " klasörüne çıkarıldı, ikisini de kurup programı yeniden başlatın.");

                }

                catch (BadImageFormatException) { return OkcResult.Fail("inposext.dll 32 bit değil ya da bozuk."); }



                if (err == InposExtError.Success)

                {

                    // The connection counts as established even if BlockEcrKeys fails.
                    try { InposExt.BlockEcrKeys(); } catch (Exception ex) { Log.Sessiz(ex, "BaglanKilitli"); }

                    bagli = true; _lastOk = true; kesik = false;

                    // Departments are read while still holding the caller's lock, before the
                    // status text reports the connection.
                    DepartmanlariOku();

                    sonBaslik = "Kasa bağlı";

                    sonMesaj = "Sicil: " + sicil;

                    Trace("BAĞLANDI " + sicil);

                    LisansDamga();

                    return OkcResult.Success("");

                }

                if (err != InposExtError.Timeout)

                {

                    KapatSessiz();

                    var deger = HataMetni("Hata: ", err);

                    sonBaslik = "Bağlantı yok";

                    sonMesaj = deger;

                    return OkcResult.Fail(deger + "\nKasa açık, aynı ağda ve eşli mi? Gerekirse eşleştirmeyi yeniden yapın.");

                }

                KapatSessiz();

            }

            sonBaslik = "Bağlantı yok";

            sonMesaj = "Kasa bulunamadı. Kasa açık, aynı ağda ve eşli mi?";

            return OkcResult.Fail("Cihaz bağlantısı sağlanamadı. Kasa açık, aynı ağda ve eşli mi?");

        }

        finally { baglaniyor = false; if (!bagli) { _lastOk = false; } }

    }



    /// <summary>
    /// Returns at once during pairing, because the pairing task can hold kilit for more than 90
    /// seconds. When already connected, a state query serves as a health check; if it fails or
    /// throws, the library is closed and the connection is rebuilt from scratch.
    /// </summary>
    public override OkcResult Connect()

    {

        if (esliyor) { return OkcResult.Fail("Eşleştirme sürüyor; bitince bağlanılır."); }

        lock (kilit)

        {

            if (bagli)

            {

                // Sağlık denetimi: kasa penceresi gitmişse/ağ düşmüşse her şeyi temizle, yeniden kur

                try { if (InposExt.EcrState(ZamanAsimiMs, out _) == InposExtError.Success) { _lastOk = true; return OkcResult.Success(""); } } catch (Exception ex) { Log.Sessiz(ex, "Connect"); }

                bagli = false;

                KapatSessiz();

            }

            return BaglanKilitli();

        }

    }



    /// <summary>
    /// A status query goes through Connect, so it may reconnect.
    /// </summary>
    public override OkcResult Status() => Connect();



    /// <summary>Bağlantıyı el ile kes.</summary>

    public void Kes()

    {

        lock (kilit)

        {

            KapatSessiz();

            bagli = false; _lastOk = false; kesik = true;

            sonBaslik = "Bağlantı kesildi"; sonMesaj = "";

        }

        Trace("BAĞLANTI KESİLDİ (istekle)");

    }



    /// <summary>
    /// Runs without the lock and only closes the library and clears bagli.
    /// </summary>
    public override void Dispose() { KapatSessiz(); bagli = false; }



    /// <summary>
    /// Adds two inbound allow rules through netsh, one for this executable and one for the TCP
    /// port. duvarTamam is overwritten by each command's exit code, so it ends up reflecting the
    /// port rule. If netsh has not exited within 8 s, reading ExitCode throws and the exception is
    /// only logged.
    /// </summary>
    private static void GuvenlikDuvari(int port)

    {

        if (duvarTamam) { return; }

        duvarDenendi = true;

        try

        {

            string exe = Process.GetCurrentProcess().MainModule?.FileName ?? "";

            string[] komutlar = new[]

            {

                "advfirewall firewall add rule name=\"OblaLin GMP3\" dir=in action=allow program=\"" + exe + "\" enable=yes",

                $"advfirewall firewall add rule name=\"OblaLin GMP3 Port\" dir=in action=allow protocol=TCP localport={port}"

            };

            foreach (string komut in komutlar)

            {

                var psi = new ProcessStartInfo("netsh", komut) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };

                using var p = Process.Start(psi)!;

                p.WaitForExit(8000);

                duvarTamam = p.ExitCode == 0;

            }

            Log.Write("GÜVENLİK DUVARI kuralı: " + (duvarTamam ? "eklendi" : "eklenemedi (yönetici gerekir)"));

        }

        catch (Exception ex) { Log.Write("GÜVENLİK DUVARI: " + ex.Message); }

    }



    /// <summary>
    /// Returns "" for a valid sicil. The input is trimmed and upper-cased, and only "SD" plus ten
    /// digits or "T" plus ten digits is accepted. " sd0024364640 " passes, while "SDO024364640"
    /// with a letter O fails.
    /// </summary>
    public static string SicilHatasi(string? sicil)

    {

        sicil = (sicil ?? "").Trim().ToUpperInvariant();

        if (Regex.IsMatch(sicil, "^(SD\\d{10}|T\\d{10})$")) { return ""; }

        return "Sicil no «" + sicil + "» geçersiz. Biçim SD + 10 rakam olmalı (örn. SD0024364640). Kasanın arkasındaki S/N etiketinden ya da kasada Servis'e girerken ekranda yazan sicilden birebir okuyun; O harfi değil 0 (sıfır).";

    }



    /// <summary>Eşleme: kasanın sicili ile uygulama numaranızı bir kez kasa tarafından kabul ettirir.</summary>

    public string EslemeBaslat()

    {

        // The native library, application number, sicil and port are checked in that order, and
        // the first failure is returned before any pairing state changes.
        if (esliyor) { return "Eşleme zaten sürüyor."; }

        var hata = NativeHazirla();

        if (hata != "") { return hata; }

        if (!uint.TryParse((cfg.OkcUygulamaNo ?? "").Trim(), out uint uygNo) || uygNo == 0)

            return "Önce Cihaz Ayarları'ndan uygulama numarasını girin.";

        string sicil = (cfg.OkcSicil ?? "").Trim().ToUpperInvariant();

        string? sicilHatasi = SicilHatasi(sicil);

        if (sicilHatasi != null && sicilHatasi.Length > 0) { return sicilHatasi; }

        if (!ushort.TryParse((cfg.OkcCihazPort ?? "59000").Trim(), out ushort port)) { port = 59000; }



        // The firewall rule is attempted before the port test.
        GuvenlikDuvari(port);

        // Binds the port on all interfaces and releases it at once; if binding throws, another
        // program holds the port and pairing could not use it.
        try { var dinleyici = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port); dinleyici.Start(); dinleyici.Stop(); }

        catch { return $"{port} portu bu bilgisayarda başka bir programca kullanılıyor (arabirim açık olabilir). O programı kapatın ya da farklı port seçin."; }



        // esKod 1, esMesaj and a 90-second deadline start the countdown that DURUM reports to the
        // panel.
        esliyor = true; eslemeIptal = false;

        esKod = 1; esMesaj = $"OblaLin dinliyor. ŞİMDİ kasada IP {BilgisayarIp()} · port {port} · uygulama no {cfg.OkcUygulamaNo} girip OK/GİRİŞ'e basın."

            + (duvarTamam ? "" : "  ·  DİKKAT: güvenlik duvarı kuralı eklenemedi — kasada 2014 hatası alırsanız OblaLin'ı bir kez YÖNETİCİ olarak çalıştırın.");

        System.Threading.Interlocked.Exchange(ref esBitisTick, DateTime.Now.AddSeconds(90).Ticks);

        string ip = BilgisayarIp();

        // Eski eşleşme dosyaları yedeklenip silinir; eşleme sırasında yeniden üretilir.

        string keyYol = Path.Combine(AppContext.BaseDirectory, "client.key");

        // client.key and client.crt are backed up as ".eski" and deleted.
        foreach (var ad in new[] { "client.key", "client.crt" })

        {

            string yol = Path.Combine(AppContext.BaseDirectory, ad);

            try

            {

                if (File.Exists(yol)) { File.Copy(yol, yol + ".eski", true); File.Delete(yol); InposOkc.Trace("Eski eşleşme dosyası temizlendi: " + ad); }

            }

            catch (Exception ex) { InposOkc.Trace($"{ad} temizlenemedi: {ex.Message}"); }

        }

        // Read after the deletion, so it is normally DateTime.MinValue and any newly written
        // client.key counts as fresh. If the deletion failed, the old timestamp becomes the
        // baseline.
        var eskiKey = File.Exists(keyYol) ? File.GetLastWriteTime(keyYol) : DateTime.MinValue;

        Trace($"EŞLEME başladı  ip={ip} port={port} uygulamaNo={uygNo}");

        // The task holds kilit for the whole pairing loop. Connect and Exchange check esliyor
        // first, and DURUM skips its health check while pairing, so none of them block on it.
        Task.Run(() =>

        {

            var sonuc = InposExtError.NotConnected;

            string ek = "";

            try

            {

                lock (kilit)

                {

                    KapatSessiz(); bagli = false; _lastOk = false;

                    var son = DateTime.Now.AddSeconds(90);

                    // Attempts stop on cancel, on the 90 s deadline, on an exception, on Success,
                    // on a freshly written client.key, on a detail containing "Pairing" but not
                    // "PairingConnection", or on any result other than IncorrectSicilNo,
                    // TcpSocketError or Timeout. There is a 300 ms pause between tries.
                    while (!eslemeIptal && DateTime.Now < son)

                    {

                        try { sonuc = InposExt.Initialize(uygNo, sicil, ip, port, 30000); }

                        catch (Exception ex) { ek = ex.Message; break; }

                        if (sonuc == InposExtError.Success) { break; }

                        // ek keeps the last error detail name, or "" when the detail is NoError;
                        // it feeds both the progress text and the final failure message.
                        try { var d = InposExt.ErrorDetail(); ek = d == InposExtErrorDetail.NoError ? "" : d.ToString(); } catch (Exception ex) { Log.Sessiz(ex, "EslemeBaslat"); }

                        if (ek.Length > 0) { esMesaj = "Bekleniyor… son durum: " + ek; Trace("EŞLEME deneme: " + sonuc + " / " + ek); }

                        KapatSessiz();

                        // client.key yeni yazıldıysa veya kabul satırı çıktıysa eşleme oldu.

                        if ((File.Exists(keyYol) && File.GetLastWriteTime(keyYol) > eskiKey) || (ek.Contains("Pairing") && !ek.Contains("PairingConnection"))) { break; }

                        if (sonuc != InposExtError.IncorrectSicilNo && sonuc != InposExtError.TcpSocketError && sonuc != InposExtError.Timeout) break;

                        System.Threading.Thread.Sleep(300);

                    }

                    KapatSessiz();

                }

            }

            catch (Exception ex) { ek = ex.Message; }

            // Success needs either a Success result or a client.key newer than the baseline. A
            // loop ended only by a "Pairing" detail therefore ends as a failure unless the key
            // file changed.
            bool eslesti = File.Exists(keyYol) && File.GetLastWriteTime(keyYol) > eskiKey;

            // A stop request is reported as stopped only when pairing did not also succeed in the
            // meantime.
            if (eslemeIptal && sonuc != InposExtError.Success && !eslesti)

            {

                esKod = 0; esMesaj = "Eşleme durduruldu. İstediğiniz zaman yeniden başlatabilirsiniz.";

                Trace("EŞLEME durduruldu.");

            }

            else if (sonuc == InposExtError.Success || eslesti)

            {

                esKod = 2; esMesaj = "Eşleme başarılı. Bu bilgisayar kasaya tanıtıldı.";

                Trace("EŞLEME BAŞARILI.");

                // Eşleme kasa penceresini kapatıyor; arka planda yeniden bağlan ki uygulamayı yeniden

                // başlatmadan satışa geçilsin (yoksa "Cihaz bağlantısı kapalı" diye takılıyordu).

                lock (kilit) { BaglanKilitli(); }

            }

            else

            {

                esKod = 3; esMesaj = "Eşleme tamamlanamadı" + (ek == "" ? "." : " (" + ek + ").")

                    + $" Kontrol: 1) Sicil {sicil} kasanınkiyle birebir aynı mı? 2) Kasaya girilen uygulama no {uygNo}, IP {ip}, port {port} mu? 3) Önce burada Başlat, sonra kasada OK.";

                Trace("EŞLEME BAŞARISIZ: " + sonuc + " " + ek);

            }

            // Cleared last, after the reconnect attempt, so Connect and Exchange keep refusing
            // until that attempt is done.
            esliyor = false;

        });

        return "";

    }



    /// <summary>
    /// Only sets a flag; the loop notices it after the current Initialize returns, which can take
    /// up to 30 s.
    /// </summary>
    public void EslemeDurdur() => eslemeIptal = true;



    /// <summary>
    /// Queries sections 1 to 8 with one reused item. The first failing section clears the summary
    /// and stops, so deptOzet is either complete or empty.
    /// </summary>
    private void DepartmanlariOku()

    {

        try

        {

            var sb = new StringBuilder();

            var dep = new InposEcrSaleItem();

            for (byte i = 1; i <= 8; i++)

            {

                dep.section = i;

                var err = InposExt.SectionData(3000, ref dep);

                if (err != InposExtError.Success) { deptOzet = ""; return; }

                if (sb.Length > 0) { sb.Append(';'); }

                sb.Append(i).Append(':').Append(dep.multiplier / 100);

            }

            deptOzet = sb.ToString();

            Trace("Departmanlar okundu: " + deptOzet);

        }

        catch (Exception ex) { deptOzet = ""; Trace("Departman okunamadı: " + ex.Message); }

    }



    /// <summary>
    /// Command names are case-insensitive; an unknown or null command gives "Bilinmeyen komut."
    /// </summary>
    public override ArbDurum Komut(string komut, int timeoutMs = 6000, Dictionary<string, string>? alanlar = null)

    {

        switch ((komut ?? "").ToUpperInvariant())

        {

            case "DURUM":

                try

                {

                    // The health check runs only when connected, not pairing, and the lock can be
                    // taken within 50 ms. This way panel polling never waits behind a sale or a
                    // pairing. A failed check drops the connection.
                    if (bagli && !esliyor && System.Threading.Monitor.TryEnter(kilit, 50))

                    {

                        try

                        {

                            try

                            {

                                if (InposExt.EcrState(3000, out _) != InposExtError.Success) { bagli = false; _lastOk = false; KapatSessiz(); }

                            }

                            catch { bagli = false; _lastOk = false; }

                        }

                        finally { System.Threading.Monitor.Exit(kilit); }

                    }

                    int kalan = 0;

                    long bitis = System.Threading.Interlocked.Read(ref esBitisTick);

                    // Whole seconds left of pairing, truncated: 42.7 s left reports 42. It is 0
                    // outside pairing or after the deadline.
                    if (esliyor && bitis > DateTime.Now.Ticks) { kalan = (int)((bitis - DateTime.Now.Ticks) / TimeSpan.TicksPerSecond); }

                    // esli is true when connected or when a client.key exists. lisansGun is the
                    // whole number of days to expiry, never below 0.
                    return new ArbDurum

                    {

                        ok = true, bagli = bagli, baglaniyor = baglaniyor, kesik = kesik, esleme = esliyor,

                        esli = bagli || File.Exists(Path.Combine(AppContext.BaseDirectory, "client.key")),

                        deptler = bagli ? deptOzet : "",

                        esKod = esKod,

                        esMesaj = esMesaj,

                        esKalan = kalan,

                        sicil = (cfg.OkcSicil ?? "").ToUpperInvariant(),

                        ip = BilgisayarIp(),

                        cihazPort = cfg.OkcCihazPort ?? "59000",

                        uygulamaNo = cfg.OkcUygulamaNo ?? "",

                        lisans = LisansGecerli,

                        lisansGun = this.Lisans != null ? Math.Max(0, (int)(this.Lisans.Bitis - DateTime.Now).TotalDays) : 0,

                        lisansHata = LisansHata,

                        baslik = sonBaslik,

                        mesaj = sonMesaj

                    };

                }

                catch (Exception ex)

                {

                    Log.Write("DURUM HATASI: " + ex);

                    // Even after an exception the reply has ok=true, with the basic fields and the
                    // exception message as the text.
                    return new ArbDurum

                    {

                        ok = true, bagli = bagli, baglaniyor = baglaniyor, kesik = kesik, esleme = esliyor,

                        esli = bagli || File.Exists(Path.Combine(AppContext.BaseDirectory, "client.key")),

                        sicil = (cfg.OkcSicil ?? "").ToUpperInvariant(),

                        cihazPort = cfg.OkcCihazPort ?? "59000",

                        uygulamaNo = cfg.OkcUygulamaNo ?? "",

                        lisans = LisansGecerli,

                        lisansHata = LisansHata,

                        baslik = "Durum okunamadı",

                        mesaj = ex.Message

                    };

                }

            case "BAGLAN":

            {

                // Clears the manual-disconnect flag, then calls Connect, which may wait for the
                // lock while a sale is running.
                kesik = false;

                var sonuc = Connect();

                return new ArbDurum { ok = sonuc.Ok, mesaj = sonuc.Ok ? "Kasa bağlandı." : sonuc.Message };

            }

            case "KES":

                Kes();

                return new ArbDurum { ok = true, mesaj = "Bağlantı kesildi." };

            case "ESLE":

            {

                string hata = EslemeBaslat();

                return new ArbDurum { ok = hata == "", mesaj = hata == "" ? "Eşleme başlatıldı. Kasada Uygulama Eşle ekranında GİRİŞ'e basın." : hata };

            }

            case "ESLEDURDUR":

                EslemeDurdur();

                return new ArbDurum { ok = true };

            case "GOSTER":

                return new ArbDurum { ok = false, mesaj = "Doğrudan bağlantıda ayrı arabirim penceresi yoktur; her şey bu paneldedir." };

            case "AYAR":

            {

                // All fields are checked before any setting is changed, so a rejected request
                // leaves cfg untouched. An empty Ip is stored as "" so BilgisayarIp detects the
                // address.
                if (alanlar == null) { return new ArbDurum { ok = false, mesaj = "Alanlar boş." }; }

                string sicil = (alanlar.GetValueOrDefault("Sicil") ?? "").Trim().ToUpperInvariant();

                string? sicilHatasi = SicilHatasi(sicil);

                if (sicilHatasi != null && sicilHatasi.Length > 0) { return new ArbDurum { ok = false, mesaj = sicilHatasi }; }

                if (!uint.TryParse((alanlar.GetValueOrDefault("UygulamaNo") ?? "").Trim(), out uint uygNo) || uygNo == 0)

                    return new ArbDurum { ok = false, mesaj = "Uygulama no sayı olmalı." };

                if (!ushort.TryParse((alanlar.GetValueOrDefault("CihazPort") ?? "").Trim(), out ushort port))

                    return new ArbDurum { ok = false, mesaj = "Cihaz portu 1-65535 arası olmalı." };

                cfg.OkcSicil = sicil;

                cfg.OkcUygulamaNo = uygNo.ToString();

                cfg.OkcCihazPort = port.ToString();

                cfg.OkcBilgisayarIp = (alanlar.GetValueOrDefault("Ip") ?? "").Trim();

                try { cfg.Save(); }

                catch (Exception ex) { return new ArbDurum { ok = false, mesaj = "Kaydedilemedi: " + ex.Message }; }

                // After saving, the old connection is closed and a new one starts in the
                // background. The reply returns before that connection finishes, and its result
                // shows up through DURUM.
                Kes();

                kesik = false;

                Task.Run<OkcResult>(Connect);

                return new ArbDurum { ok = true, mesaj = "Kaydedildi, yeniden bağlanılıyor." };

            }

            default:

                return new ArbDurum { ok = false, mesaj = "Bilinmeyen komut." };

        }

    }



    /// <summary>
    /// A Timeout clears bagli, so the next Exchange reconnects; other errors keep the connection
    /// and only return their text.
    /// </summary>
    private OkcResult Durum(out InposEcrState st)

    {

        InposExtError err = InposExt.EcrState(ZamanAsimiMs, out st);

        if (err == InposExtError.Success) { return OkcResult.Success(""); }

        if (err == InposExtError.Timeout)

        {

            bagli = false; _lastOk = false;

            return OkcResult.Fail("Yazarkasa bağlantısı sağlanamadı!");

        }

        return OkcResult.Fail(HataMetni("Yazarkasa durumu sorgulanamadı. Hata: ", err));

    }



    private OkcResult SatisDurumu(out InposEcrSaleState ss)

    {

        // Refreshes the shared totals and receipt; on success the message carries the current
        // receipt number.
        InposExtError err = InposExt.SaleState(ZamanAsimiMs, out ss, ref totals, ref receipt);

        if (err != InposExtError.Success) { return OkcResult.Fail(HataMetni("Hata: ", err)); }

        return OkcResult.Success(receipt.receiptNo.ToString());

    }



    /// <summary>
    /// Runs before each sale to clear a leftover one and after every failed step. A failure is only
    /// logged, since the original error matters more to the caller.
    /// </summary>
    private void SatisIptalSessiz()

    {

        try { InposExt.CancelSale(ZamanAsimiMs); }

        catch (Exception ex) { Log.Write("İnPOS: cihazdaki satış iptal edilemedi (cihazda açık fiş kalmış olabilir): " + ex.Message); }

    }



    /// <summary>
    /// Amounts and quantity are cast to the library's types as they are. The local totals are
    /// discarded; SaleState later fills the shared ones.
    /// </summary>
    private OkcResult UrunGonder(Urun u)

    {

        var toplam = default(InposEcrSaleTotals);

        var kalem = new InposEcrSaleItem

        {

            name = u.UrunAdi ?? "",

            unitPrice = (ulong)u.Fiyat,

            multiplier = (uint)u.Miktar,

            discountRate = u.IndirimYuzdesi,

            discountAmount = (ulong)u.IndirimTutari,

            section = (byte)u.Departman

        };

        // The unit comes from the first two lowercase letters of Birim, padded with spaces. "Adet"
        // gives "ad" and Piece, and "GR" gives Gram. A null Birim becomes "  ", and any
        // unrecognised text maps to Kilogram.
        kalem.unit = (u.Birim + "  ").ToLowerInvariant().Substring(0, 2) switch

        {

            "ad" => Unit.Piece,

            "gr" => Unit.Gram,

            "li" => Unit.Liter,

            "me" => Unit.Meter,

            _ => Unit.Kilogram

        };

        InposExtError err = InposExt.AddSaleItem(ZamanAsimiMs, ref kalem, ref toplam);

        if (err != InposExtError.Success) { return OkcResult.Fail(HataMetni("Satış kalem(ler)i eklenemedi. Hata: ", err)); }

        return OkcResult.Success("");

    }



    private OkcResult OdemeGonder(Odeme o)

    {

        // KrediNo 0 means cash, and IsTicket means a ticket. A positive KrediNo with an empty
        // BkmNo means Other. Everything else is a credit card, including a negative KrediNo.
        PaymentType tip = o.KrediNo == 0 ? PaymentType.Cash

            : o.IsTicket ? PaymentType.Ticket

            : o.KrediNo > 0 && string.IsNullOrEmpty(o.BkmNo) ? PaymentType.Other

            : PaymentType.CreditCard;

        InposExtError err = InposExt.AddPayment(tip, (ulong)o.Tutar);

        if (err != InposExtError.Success) { return OkcResult.Fail(HataMetni("Ödeme bilgisi gönderme başarısız. Hata: ", err)); }

        InposEcrSaleState durum = InposEcrSaleState.PaymentInProgress;

        // Polls SaleState without a pause until the payment leaves PaymentInProgress or reaches
        // PaymentFailed or None. Poll errors do not fail the payment; SatisAkisi checks the final
        // state itself.
        while (durum == InposEcrSaleState.PaymentInProgress)

        {

            SatisDurumu(out durum);

            if (durum == InposEcrSaleState.PaymentFailed || durum == InposEcrSaleState.None) { break; }

        }

        return OkcResult.Success("");

    }



    /// <summary>
    /// Polls once a second while kosul holds and returns the last state, with r set to the last
    /// query's result. maks 0 means no limit. Because sayac starts at 1, maks 10 allows at most
    /// nine polls, about nine seconds.
    /// </summary>
    private InposEcrState Bekle(InposEcrState st, ref OkcResult r, Func<InposEcrState, bool> kosul, int maks)

    {

        int sayac = 1;

        while (kosul(st))

        {

            r = Durum(out st);

            System.Threading.Thread.Sleep(1000);

            if (maks > 0 && ++sayac == maks) { break; }

        }

        return st;

    }



    /// <summary>
    /// Refuses during pairing, reconnects first when disconnected, and runs the whole request under
    /// kilit. An unexpected exception cancels any open sale before the failure is reported.
    /// </summary>
    protected override OkcResult Exchange(Req req, int timeoutMs)

    {

        if (esliyor) { return OkcResult.Fail("Eşleştirme sürüyor; bitince tekrar deneyin."); }

        lock (kilit)

        {

            if (!bagli)

            {

                OkcResult baglanti = BaglanKilitli();

                if (!baglanti.Ok) { return baglanti; }

            }

            try

            {

                OkcResult sonuc = SatisAkisi(req);

                if (sonuc.Ok) { _lastOk = true; }

                Trace((sonuc.Ok ? "TAMAM " : "HATA ") + req.BelgeTipi + " → " + sonuc.Message);

                return sonuc;

            }

            catch (DllNotFoundException) { return OkcResult.Fail("inposext.dll yüklenemedi."); }

            catch (Exception ex)

            {

                Trace("SATIŞ HATASI: " + ex);

                SatisIptalSessiz();

                return OkcResult.Fail("Yazarkasa hatası: " + ex.Message);

            }

        }

    }



    /// <summary>UTF-8 baytları 1254 olarak okunmuş metni (Ã, Ä, Å içerenler) düzeltir; olmazsa aynen döner.</summary>

    private static string Utf8Duzelt(string s)

    {

        if (string.IsNullOrEmpty(s) || !s.Contains('Ã') && !s.Contains('Ä') && !s.Contains('Å')) { return s; }

        try

        {

            Encoding tr = Encoding.GetEncoding(1254);

            var baytlar = new List<byte>(s.Length);

            foreach (char c in s)

            {

                // Characters below 0xA0 are taken as their own byte. A character that 1254 cannot
                // map is kept as a raw byte when below 256; a higher one aborts the repair.
                if (c < 0xA0) { baytlar.Add((byte)c); continue; }

                byte[] b = tr.GetBytes(new[] { c });

                if (b.Length != 1 || b[0] == (byte)'?' && c != '?')

                {

                    if (c < 256) { baytlar.Add((byte)c); continue; }

                    return s;

                }

                baytlar.Add(b[0]);

            }

            return new UTF8Encoding(false, true).GetString(baytlar.ToArray());

        }

        catch { return s; }

    }



    private OkcResult RaporIstegi(Req req)

    {

        // Turns a library result into OkcResult. The text has trailing NUL characters trimmed and
        // its encoding repaired, and it is returned in Veri.
        OkcResult Sonuc(InposExtError err, string? veri, string ne)

        {

            if (err != InposExtError.Success) { return OkcResult.Fail(HataMetni(ne + " alınamadı. Hata : ", err)); }

            return new OkcResult { Ok = true, Veri = Utf8Duzelt((veri ?? "").TrimEnd('\0')) };

        }

        // DateTimeOffset uses the local offset for an unspecified DateTime, so the epoch value
        // matches local calendar time.
        uint Ep(DateTime t) => (uint)new DateTimeOffset(t).ToUnixTimeSeconds();



        // FisNo carries the parameters separated by '|': a Z number for ZD, a Z range for FZ, and
        // a yyyyMMdd start and end date for FD.
        string[] p = (req.FisNo ?? "").Split('|');

        string veri = "";

        // Buffer size for the library's report text; it goes in as capacity and comes back as the
        // byte count.
        int boy = 65536;

        switch (req.BelgeTipi)

        {

            case "CZ":

                return Sonuc(InposExt.CurrentZ(15000, out uint zNo), zNo.ToString(), "Z numarası");

            case "ZD":

                return Sonuc(InposExt.ZData(60000, ushort.Parse(p[0]), out veri, ref boy), veri, "Z raporu verisi");

            case "FZ":

                return Sonuc(InposExt.FMDataZNo(90000, ushort.Parse(p[0]), ushort.Parse(p[1]), out veri, ref boy), veri, "Mali bellek raporu");

            case "FD":

            {

                DateTime bas = DateTime.ParseExact(p[0], "yyyyMMdd", null);

                DateTime bit = DateTime.ParseExact(p[1], "yyyyMMdd", null);

                // The same date range is tried in four encodings. The epoch form widens the end to
                // the last second of the end day; the others are the digits of each date format
                // read as a number.
                var bicimler = new (string Ad, uint Bas, uint Bit)[]

                {

                    ("epoch", Ep(bas), Ep(bit.AddDays(1).AddSeconds(-1))),

                    ("yyyyMMdd", uint.Parse(p[0]), uint.Parse(p[1])),

                    ("ddMMyyyy", uint.Parse(bas.ToString("ddMMyyyy")), uint.Parse(bit.ToString("ddMMyyyy"))),

                    ("ddMMyy", uint.Parse(bas.ToString("ddMMyy")), uint.Parse(bit.ToString("ddMMyy")))

                };

                InposExtError err = InposExtError.Success;

                foreach (var (ad, ilk, son) in bicimler)

                {

                    veri = "";

                    boy = 65536;

                    err = InposExt.FMDataDate(90000, ilk, son, out veri, ref boy);

                    Trace($"FMDataDate biçim {ad} ({ilk}-{son}) → {err}, {boy} bayt");

                    // The first encoding that succeeds with data wins. NoData moves on to the next
                    // encoding, and any other error stops the search.
                    if (err == InposExtError.Success && boy > 0) { return Sonuc(err, veri, "Mali bellek raporu"); }

                    if (err != InposExtError.Success && err != InposExtError.NoData) { break; }

                }

                // A search that ended with Success but no data is reported as NoData.
                return Sonuc(err == InposExtError.Success ? InposExtError.NoData : err, "", "Mali bellek raporu");

            }

        }

        if (metinTakildi)

        {

            return OkcResult.Fail("Yazarkasa metin yazdırma isteğine cevap vermedi; program yeniden başlatılana kadar tekrar denenmeyecek.\nBelgeyi «Termal Yazdır» ile basabilirsiniz.");

        }

        // Any other request type that reaches here prints CariAdi as free text on the register's
        // printer.
        string metin = req.CariAdi ?? "";

        // The printing runs on a separate task limited to 40 s. After a timeout the task is not
        // stopped, and metinTakildi blocks later text prints.
        Task<OkcResult> is_ = Task.Run(() => MetinBasAdimlari(metin));

        if (!is_.Wait(40000))

        {

            metinTakildi = true;

            Trace("METİN BASMA: 40 sn içinde cevap gelmedi (son adım yukarıdaki satırda). İstek bırakıldı.");

            return OkcResult.Fail("Yazarkasa metin yazdırma isteğine 40 saniyede cevap vermedi.\nBelgeyi «Termal Yazdır» ile basabilirsiniz.");

        }

        return is_.Result;

    }



    /// <summary>
    /// Sends the text line by line, adds four blank lines and ends with PrinterSlip. The first line
    /// that fails stops the print with that line's error. The result of setting the encoding is
    /// only traced.
    /// </summary>
    private OkcResult MetinBasAdimlari(string metin)

    {

        try

        {

            Trace("METİN BASMA başladı");

            InposExtError kodlama = InposExt.PrinterSetEncoding("UTF-8");

            Trace("PrinterSetEncoding(UTF-8) → " + kodlama);

            var utf8 = new UTF8Encoding(false);

            int satir = 0;

            TextFormat bicim;

            foreach (string ham in metin.Replace("\r", "").Split('\n'))

            {

                string s = ham;

                bicim = new TextFormat { alignment = Alignment.Left, bold = false, small = false };

                if (s.Length > 0 && s[0] == '\u0001')

                {

                    s = s.Substring(1).Trim();

                    bicim = new TextFormat { alignment = Alignment.Center, bold = true, small = false };

                }

                else if (s.Length > 0 && s[0] == '\u0002')

                {

                    s = s.Substring(1).Trim();

                    bicim = new TextFormat { alignment = Alignment.Center, bold = false, small = false };

                }

                byte[] bayt = utf8.GetBytes(s + "\n");

                // The buffer is one byte longer than the UTF-8 text, so it ends in a zero byte.
                byte[] tampon = new byte[bayt.Length + 1];

                Buffer.BlockCopy(bayt, 0, tampon, 0, bayt.Length);

                if (satir == 0) { Trace($"PrinterAddText satır 0 gönderiliyor ({bayt.Length} bayt)"); }

                InposExtError err = InposExt.PrinterAddText(tampon, ref bicim);

                if (satir == 0) { Trace("PrinterAddText satır 0 → " + err); }

                if (err != InposExtError.Success)

                {

                    Trace($"PrinterAddText satır {satir} → {err}");

                    return OkcResult.Fail(HataMetni("Yazarkasa yazıcısına metin gönderilemedi. Hata : ", err));

                }

                satir++;

            }

            bicim = new TextFormat { alignment = Alignment.Left, bold = false, small = false };

            for (int i = 0; i < 4; i++) { InposExt.PrinterAddText(new byte[] { 0x20, 0x0A, 0x00 }, ref bicim); }

            Trace($"PrinterAddText: {satir} satır + 4 boş satır eklendi; PrinterSlip gönderiliyor");

            InposExtError slip = InposExt.PrinterSlip(30000, false);

            Trace("PrinterSlip → " + slip);

            return slip == InposExtError.Success ? OkcResult.Success("") : OkcResult.Fail(HataMetni("Yazarkasadan yazdırılamadı. Hata : ", slip));

        }

        catch (Exception ex)

        {

            Trace("METİN BASMA istisna: " + ex);

            return OkcResult.Fail("Yazarkasa hatası: " + ex.Message);

        }

    }



    /// <summary>
    /// Cancels any leftover sale and makes sure the register is Ready. It then handles the bank
    /// app, report, copy, X and Z requests directly. Types "0" to "3" become a receipt or invoice:
    /// items, discount, payments, then waiting for printing to end.
    /// </summary>
    private OkcResult SatisAkisi(Req req)

    {

        string fisNo = "";

        SatisIptalSessiz();

        OkcResult r = Durum(out InposEcrState durum);

        // When the register asks for a cashier login, one Login is attempted, then the state is
        // checked up to ten times, 500 ms apart.
        if (r.Ok && durum == InposEcrState.LoginRequired)

        {

            InposExtError giris = InposExtError.Success;

            try { giris = InposExt.Login(20000); } catch (Exception ex) { Trace("Login istisna: " + ex.Message); }

            Trace("Kasiyer oturumu açma (Login) → " + giris);

            for (int i = 0; i < 10; i++)

            {

                r = Durum(out durum);

                if (!r.Ok || durum != InposEcrState.LoginRequired) { break; }

                System.Threading.Thread.Sleep(500);

            }

        }

        if (durum != InposEcrState.Ready)

        {

            // A failed state query returns its own message first; paper-out takes priority over
            // the generic Busy text.
            if (!r.Ok) { return r; }

            if (durum == InposEcrState.Busy && KagitYok()) { return OkcResult.Fail(KagitMesaji); }

            if (durum == InposEcrState.LoginRequired)

                return OkcResult.Fail("Yazarkasada kasiyer girişi yapılmamış; oturum bilgisayardan açılamadı.\nYazarkasadan kasiyer girişi yapın, sonra tekrar deneyin.");

            if (durum == InposEcrState.Busy)

                return OkcResult.Fail("Yazarkasada kasiyer girişi yapılmamış olabilir.\nYazarkasadan kasiyer girişi yapıp tekrar deneyin. Önceki fiş kesilmiş olabilir; kasanın son fişini kontrol edin.");

            return OkcResult.Fail("Yazarkasa hazır değil (" + durum + ").\nKasadaki işlemi bitirip ana menüye dönün, sonra tekrar deneyin.");

        }

        if (req.BelgeTipi == "EFT")

        {

            InposExtError eft = InposExt.OpenEFTPOSApplication(30000);

            Trace("OpenEFTPOSApplication → " + eft);

            if (eft != InposExtError.Success) { return OkcResult.Fail(HataMetni("Banka uygulaması açılamadı. Hata : ", eft)); }

            return OkcResult.Success("");

        }

        if (req.BelgeTipi is "CZ" or "ZD" or "FZ" or "FD" or "Y") { return RaporIstegi(req); }

        if (req.BelgeTipi == "K")

        {

            string[] p = (req.FisNo ?? "").Split('|');

            // FisNo must be exactly three numbers separated by '|': EKÜ number, Z number and
            // receipt number.
            if (p.Length != 3 || !uint.TryParse(p[0], out uint ekuNo) || !uint.TryParse(p[1], out uint zNo) || !uint.TryParse(p[2], out uint kopyaFisNo))

                return OkcResult.Fail("Fiş kopyası için EKÜ / Z / fiş numarası eksik.");

            InposExtError kopya = InposExt.PrintERUCopy(60000, ekuNo, zNo, kopyaFisNo);

            if (kopya != InposExtError.Success) { return OkcResult.Fail(HataMetni("Fiş kopyası alınamadı. Hata : ", kopya)); }

            return OkcResult.Success("");

        }

        if (req.BelgeTipi == "X")

        {

            InposExtError x = InposExt.XReport();

            if (x != InposExtError.Success) { return OkcResult.Fail(HataMetni("Hata : ", x)); }

            return OkcResult.Success("");

        }

        if (req.BelgeTipi == "Z")

        {

            InposExtError z = InposExt.ZReport();

            if (z != InposExtError.Success) { return OkcResult.Fail(HataMetni("Hata : ", z)); }

            LisansDamga();

            return OkcResult.Success("");

        }

        // "0" is a plain receipt, and "1" to "3" are invoice types that become InvoiceType 0 to 2
        // further down.
        if (req.BelgeTipi is not ("0" or "1" or "2" or "3")) { return OkcResult.Fail("Bilinmeyen belge tipi: " + req.BelgeTipi); }

        if (req.Notlar.Count > 0)

        {

            // The first note's text is sent as the cashier name before the sale starts.
            InposExtError kasiyer = InposExt.SetCashierName(ZamanAsimiMs, req.Notlar[0].Note);

            if (kasiyer != InposExtError.Success) { return OkcResult.Fail(HataMetni("Kasiyer adı değiştirilemedi. Hata: ", kasiyer)); }

        }

        // Cleared so the receipt number read later cannot come from an earlier sale.
        receipt = default;

        InposExtError err = req.BelgeTipi == "0" ? InposExt.StartSale(ZamanAsimiMs) : InposExt.StartSaleWithInvoice(ZamanAsimiMs);

        if (err != InposExtError.Success) { return OkcResult.Fail(HataMetni("Satış başlatılamadı. Hata: ", err)); }

        foreach (Urun u in req.Urunler)

        {

            // Only items whose barcode is exactly "" are skipped.
            if (u.Barkod == "") { continue; }

            r = UrunGonder(u);

            if (!r.Ok) { SatisIptalSessiz(); return r; }

        }

        if (req.IndirimTutari > 0)

        {

            // A discount on the whole sale goes as an extra zero-price, zero-quantity item in
            // section 1 that carries only the discount amount.
            r = UrunGonder(new Urun { Barkod = "0", Birim = "adet", Fiyat = 0, IndirimTutari = req.IndirimTutari, Miktar = 0, UrunAdi = "", Departman = 1 });

            if (!r.Ok) { SatisIptalSessiz(); return r; }

        }

        // Called only to fill receipt, so the receipt number is captured before payments; its
        // result is ignored.
        SatisDurumu(out InposEcrSaleState satis);

        fisNo = receipt.receiptNo.ToString();

        foreach (Odeme o in req.Odemeler)

        {

            r = OdemeGonder(o);

            if (!r.Ok) { SatisIptalSessiz(); return r; }

        }

        r = SatisDurumu(out satis);

        if (satis == InposEcrSaleState.PaymentFailed) { SatisIptalSessiz(); return OkcResult.Fail("Ödeme alınamadı!"); }

        // The sale counts as finished when the register shows SaleEnding, Ready or InvoiceWaiting.
        Func<InposEcrState, bool> bitmedi = s => s != InposEcrState.SaleEnding && s != InposEcrState.Ready && s != InposEcrState.InvoiceWaiting;

        if (req.BelgeTipi != "0")

        {

            r = Durum(out durum);

            // Waits through Printing with no limit, then for up to about nine seconds more. An
            // invoice can be ended only once the register reaches InvoiceWaiting.
            durum = Bekle(durum, ref r, s => s == InposEcrState.Printing, 0);

            if (bitmedi(durum)) { durum = Bekle(durum, ref r, s => s != InposEcrState.SaleEnding, 10); }

            if (r.Ok && durum != InposEcrState.InvoiceWaiting)

            {

                SatisIptalSessiz();

                return OkcResult.Fail("Satış tamamlanamadı... Ecr State: " + durum);

            }

            string? musteriNo = req.VknTckn;

            // A customer number that is missing or not 10 to 11 characters is replaced by the
            // default eleven-digit number. An 11-character number is sent as TCKN and a
            // 10-character one as VKN.
            if (musteriNo == null || musteriNo.Length < 10 || musteriNo.Length > 11) { musteriNo = "11111111111"; }

            var fatura = new InposInvoiceData

            {

                invoiceType = (InvoiceType)(Convert.ToInt32(req.BelgeTipi) - 1),

                noType = musteriNo.Length == 11 ? CustomerNoType.Tckn : CustomerNoType.Vkn,

                slipCount = (uint)Math.Max(1, cfg.OkcFaturaSlip),

                printDeliveryNote = 0,

                invoiceNo = req.FisNo,

                customerNo = musteriNo

            };

            err = InposExt.EndSaleWithInvoice(ref fatura);

            if (err != InposExtError.Success)

            {

                SatisIptalSessiz();

                return OkcResult.Fail(HataMetni("Faturalı satış sonlandırma komutu gönderilemedi. Hata: ", err));

            }

        }

        else

        {

            // Waits up to 300 s for the receipt data and ignores the call's result; the state
            // checks below decide the outcome.
            InposExt.WaitReceiptData(300000, ref receipt, ref totals);

            r = Durum(out durum);

            durum = Bekle(durum, ref r, s => s == InposEcrState.Printing, 0);

            if (bitmedi(durum))

            {

                // If the register is Busy because paper ran out, the sale is not cancelled. The
                // state is polled every second for up to 15 minutes until it becomes Ready, with
                // subscribers warned meanwhile.
                if (durum == InposEcrState.Busy && InposExt.CheckPrinterPaper(ZamanAsimiMs) == InposExtError.NoPrinterPaper)

                {

                    Trace("Fiş yazdırılırken kağıt bitti; kasada rulo değişimi bekleniyor (fiş no " + fisNo + ").");

                    CihazUyarisi?.Invoke(KagitMesaji);

                    DateTime son = DateTime.Now.AddMinutes(15);

                    while (DateTime.Now < son)

                    {

                        System.Threading.Thread.Sleep(1000);

                        r = Durum(out durum);

                        if (r.Ok && durum == InposEcrState.Ready) { break; }

                    }

                    CihazUyarisi?.Invoke(null);

                    if (durum == InposEcrState.Ready)

                    {

                        Trace("Rulo değiştirildi, fiş tamamlandı (fiş no " + fisNo + ").");

                        LisansDamga();

                        return new OkcResult { Ok = true, FisNo = fisNo, FisZ = receipt.zNo, FisEru = receipt.eruNo };

                    }

                    return OkcResult.Fail("Kağıt yok uyarısı 15 dakikada kapatılmadı. FİŞ KASADA KESİLMİŞ OLABİLİR — tekrar göndermeden önce kasanın son fişini kontrol edin.");

                }

                durum = Bekle(durum, ref r, s => s != InposEcrState.SaleEnding, 10);

            }

            // A failed state query is returned as it is, without cancelling, since the receipt may
            // already be printed.
            if (!r.Ok) { return r; }

            if (r.Ok && durum != InposEcrState.Ready)

            {

                SatisIptalSessiz();

                return OkcResult.Fail("Satış tamamlanamadı! EcrState: " + durum);

            }

        }

        // The result carries the receipt number captured before payments and the Z and ERU numbers
        // from the last receipt data read.
        LisansDamga();

        return new OkcResult { Ok = true, FisNo = fisNo, FisZ = receipt.zNo, FisEru = receipt.eruNo };

    }

}
