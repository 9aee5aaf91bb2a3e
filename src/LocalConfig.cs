using System;
using System.IO;
using System.Text.Json;

namespace OblaLin;

/// <summary>
/// oblalin.json -- OblaLin'ı kasaya bağlayan yerel bilgiler.
/// Program klasöründen okunur.
/// </summary>
public class LocalConfig
{
    /// <summary>Öz denetimin kendi ayarı: kasanın oblalin.json'una hiç yazılmaz.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool Deneme;
    // OblaLin'ı kasaya bağlayan temel bilgiler
    public string ConnectionString = @"Server=.\SQLEXPRESS;Database=OBLALIN;Trusted_Connection=True;TrustServerCertificate=True";
    public string KasaNo = "001";
    public string SubeKodu = "";
    public string MerkezAdres = "";
    public string MerkezParmakIzi = "";
    public string KasaAnahtari = "";
    public long MerkezSonDosya = 0;

    /// <summary>Hangi ÖKC</summary>
    public string OkcType = "SIMULATOR";

    /// <summary>Arabirim bağlantısı</summary>
    public string ArabirimIp = "127.0.0.1";
    public int ArabirimPort = 6666;
    /// <summary>
    /// This is in milliseconds, so 330000 is 5.5 minutes.
    /// </summary>
    public int ArabirimTimeoutMs = 330000;

    public DateTime OrionLastMsg = DateTime.MinValue;

    /// <summary>Arabirim.exe dosyasının yolu</summary>
    public string ArabirimPath = "";
    public string OkcModel = "İnPOS M530";
    public string OkcUygulamaNo = "";
    public string OkcCihazPort = "59000";

    public string OkcBilgisayarIp = "";
    public string OkcBaglanti = "GMP3";
    public string TsmIp1 = "195.155.135.18";
    public string TsmIp2 = "195.155.135.18";
    public string TsmPort = "5000";
    public int OkcFaturaSlip = 1;
    public string OkcSicil = "";     // ÖKC sicil
    public string OkcIp = "";
    public int OkcKasiyerNo = 1;
    public string OkcKasiyerSifre = "";

    /// <summary>Tartı bağlantısı</summary>
    public bool ScaleEnabled;
    public string ScalePort = "COM1";
    public string ScaleType = "GENEL-SUREKLI";
    public string ScaleSettings = "9600,n,8,1";
    public int ScaleMaxKg = 30;
    public string ScaleQuery = "W";

    public bool CustomerDisplay;

    /// <summary>Fatura yazdırma tipi</summary>
    public string InvoiceType = "3";

    public double UiZoom = 1.0;

    /// <summary>Arayüz dili</summary>
    public string Lang = "TR";

    /// <summary>Masa planı</summary>
    public string MasaBolum = "";
    public string MasaSonBolum = "";

    public string Theme = "GECE";
    public string Hand = "SAG";
    public string TileImage = "KAPLA";
    public string ImageDir = "";
    public string RemoteToolPath = @"C:\Program Files (x86)\AnyDesk\AnyDesk.exe";
    public string PosAppPath = "";

    /// <summary>
    /// The file sits next to the executable, so each installation folder has its own settings.
    /// </summary>
    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "oblalin.json");

    public static LocalConfig Load()
    {
        try
        {
            // A missing file ends in a new default config written back to disk. An unreadable
            // file or malformed JSON gives defaults without overwriting the file. A file that
            // parses to null gives defaults but is not rewritten.
            if (File.Exists(FilePath))
                return J.D<LocalConfig>(File.ReadAllText(FilePath)) ?? new LocalConfig();
        }
        catch (Exception ex)
        {
            /* bozuksa varsayılan */
            Log.Write($"oblalin.json okunamadı: {ex.Message}");
            return new LocalConfig();
        }
        var cfg = new LocalConfig();
        cfg.Save();
        return cfg;
    }

    public void Save()
    {
        // In Tanitim mode nothing is written, so Load creates defaults on every start there.
        if (Tanitim.Acik || Deneme) return;   // tanıtım modunda ve öz denetimin ayarıyla dosya yazılmaz
        // A write failure is only logged, so callers cannot tell whether the settings were saved.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, J.Pretty)); }
        catch (Exception ex) { Log.Write($"oblalin.json yazılamadı: {ex.Message}"); }
    }
}
