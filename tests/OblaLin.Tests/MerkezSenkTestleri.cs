/*
 * Runs the sync self-check end to end against an in-process central server. Both the register and
 * central databases get a random SENK_ name, and the temp SQL folder is created when none is
 * configured. The register's oblalin.json is replaced by a minimal file for the run. SenkTesti.Run
 * must return 0, write a success line and leave that file unchanged. The finally block stops any
 * active sync service, restores or deletes oblalin.json, and removes the temp folder and every
 * database file with the prefix.
 */
using OblaLin;
using Xunit;

namespace OblaLin.Tests;

/// <summary>POS Online: --senk-testi'nin çağırdığı SenkTesti.Run, stubs/MerkezSunucusu'na (HTTPS, parmak izi) karşı.
/// Kasa ve merkez veritabanları SQL stand-in'inin geçici klasöründe, bu testin kendi adlarıyla.</summary>
[Collection("Veri")]
public class MerkezSenkTestleri
{
    [Fact]
    public void Senk_testi_kaydolur_belge_ve_iptal_merkezde_islenir()
    {
        string kok = Environment.GetEnvironmentVariable("OBLALIN_SQL_KLASOR") ?? "";
        // When the variable is unset, it is set for this process to a fresh temp folder, and kok
        // then drives the cleanup in finally.
        if (kok == "") Environment.SetEnvironmentVariable("OBLALIN_SQL_KLASOR", kok = Path.Combine(Path.GetTempPath(), "oblalin-sql-" + Guid.NewGuid().ToString("N")));
        string ad = "SENK_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string Cs(string db) => @"Server=.\SQLEXPRESS;Database=" + db + ";Trusted_Connection=True;TrustServerCertificate=True";
        string klasor = Path.Combine(Path.GetTempPath(), "senk-test-" + Guid.NewGuid().ToString("N"));
        // Kasanın kendi ayar dosyası: öz denetimin ayarları (merkez, şube, kasa anahtarı) üzerine yazılmamalı.
        string json = Path.Combine(AppContext.BaseDirectory, "oblalin.json");
        string? eski = File.Exists(json) ? File.ReadAllText(json) : null;
        File.WriteAllText(json, "{\"KasaNo\":\"005\"}");
        try
        {
            // Declared with using inside try, the server is disposed at the end of the try block,
            // before finally runs.
            using var merkez = new MerkezSunucusu.Sunucu(0, klasor, Cs(ad + "_MERKEZ"));
            Db.Init(Cs(ad));
            string sonuc = Path.Combine(klasor, "sonuc.txt");
            int kod = SenkTesti.Run(Path.Combine(klasor, "BAGLANTI_KODU.txt"), sonuc, Cs(ad + "_MERKEZ"));
            // The report text is the failure message, so a nonzero exit code shows what went
            // wrong.
            Assert.True(kod == 0, File.ReadAllText(sonuc));
            Assert.Contains("SONUÇ: BAŞARILI", File.ReadAllText(sonuc));
            // The file must still hold exactly what was written before the run.
            Assert.Equal("{\"KasaNo\":\"005\"}", File.ReadAllText(json));
        }
        finally
        {
            SenkServis.Aktif?.Durdur();
            if (eski != null) File.WriteAllText(json, eski); else File.Delete(json);
            try { Directory.Delete(klasor, true); } catch { }
            foreach (var f in Directory.GetFiles(kok, ad + "*", SearchOption.AllDirectories)) File.Delete(f);
        }
    }
}
