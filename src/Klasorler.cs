using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace OblaLin {
public static class Klasorler {
    /// <summary>Kök (exe klasörü).</summary>
    public static string Kok => AppContext.BaseDirectory;

    /// <summary>Alt klasörü parçalardan oluştur (Path.Combine ile — ayraç her ortamda doğru).</summary>
    private static string K(params string[] p) =>
        System.IO.Path.Combine(new[] { Kok }.Concat(p).ToArray());

    public static string ReklamSlide  => K("REKLAM", "SLIDE");
    public static string ReklamLogin  => K("REKLAM", "LOGIN");
    public static string ReklamPlu    => K("REKLAM", "PLU");
    public static string Data         => K("DATA");
    public static string Sayim        => K("DATA", "SAYIM");
    public static string Hareket      => K("DATA", "HAREKET");

    // LOG nesne bazlı ayrık: her tür kendi alt klasöründe.
    public static string LogPos    => K("LOG", "POS");
    public static string LogGmp3   => K("LOG", "GMP3");
    public static string LogGmulog => K("LOG", "GMULOG");
    public static string LogImppro => K("LOG", "IMPPRO");
    public static string LogEBelge => K("LOG", "E-BELGE");
    public static string LogTerazi => K("LOG", "TERAZI");
    public static string LogSql    => K("LOG", "SQL");
    public static string Yedek        => K("YDK");
    public static string Print        => K("PRINT");
    public static string EBelge       => K("E-BELGE");
    public static string Ico          => K("ICO");

    /// <summary>
    /// Rebuilt on every access, and E-BELGE is created only through its subfolders from EBelgeAlt,
    /// so an empty EBelgeAlt would leave it uncreated.
    /// </summary>
    private static string[] Hepsi => new[] {
        ReklamSlide, ReklamLogin, ReklamPlu, Data, Sayim, Hareket,
        LogPos, LogGmp3, LogGmulog, LogImppro, LogEBelge, LogTerazi, LogSql,
        Yedek, Print, Ico
    }.Concat(EBelgeAlt.Select(x => Path.Combine(EBelge, x))).ToArray();

    /// <summary>E-belge alt klasörleri.</summary>
    public static readonly string[] EBelgeAlt = { "XML", "GIDEN_BELGE", "HATALI_BELGE", "PDF", "DESIGN", "LOG" };

    /// <summary>Tüm çalışma klasörlerini oluştur (yoksa).</summary>
    public static void Hazirla() {
        foreach (var d in Hepsi) {
            // Each folder is tried separately, so one failure does not stop the rest from being
            // created.
            try { Directory.CreateDirectory(d); } catch { }
        }
        // OblaLin ikonu — yoksa ICO klasörüne yazılır.
        try {
            string ico = Path.Combine(Ico, "oblalin.ico");
            // An existing icon is never overwritten, so replacing the exe does not refresh it.
            if (!File.Exists(ico)) {
                string exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe)) {
                    using var icon = Icon.ExtractAssociatedIcon(exe); // exe'den kopyala
                    using var fs = File.Create(ico);
                    // The file is created before the null check, so a null icon leaves an empty
                    // oblalin.ico.
                    icon?.Save(fs);
                }
            }
        } catch { }

        // KÖKTE kalan eski log dosyalarını tür klasörlerine TAŞI (bir kere, sessizce)
        try {
            // On a case-insensitive file system this is the same folder as LOG. GetFiles returns
            // only top-level files, so the type subfolders are not scanned.
            string eski = Path.Combine(Kok, "Log");
            if (Directory.Exists(eski)) {
                foreach (var f in Directory.GetFiles(eski)) {
                    var ad = Path.GetFileName(f);
                    // TERAZI_*.txt → LOG\TERAZI, diğerleri → LOG\POS (operasyon)
                    string hedef = ad.StartsWith("TERAZI_", StringComparison.OrdinalIgnoreCase)
                        ? LogTerazi : LogPos;
                    // A file whose name already exists in the target stays where it is. A failed
                    // move is skipped, and the remaining files are still processed.
                    try { if (!File.Exists(Path.Combine(hedef, ad)))
                              File.Move(f, Path.Combine(hedef, ad)); } catch { }
                }
            }
        } catch { }
    }

    /// <summary>Uygulamanın (exe) masaüstü kısayolunu oluşturur / günceller.</summary>
    public static void MasaustuKisayolu() {
        try {
            string exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)
                || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;
            string masa = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(masa) || !Directory.Exists(masa)) return;
            // Tanıtım ve gerçek kurulumda farklı kısayol — ikisi yan yana durabilir.
            string ad = Tanitim.Acik ? "OblaLin Tanıtım" : "OblaLin";
            string kisayol = Path.Combine(masa, ad + ".lnk");
            // WScript.Shell üzerinden .lnk yaz (COM — gerçek .lnk ikili biçimi).
            var tip = Type.GetTypeFromProgID("WScript.Shell");
            if (tip == null) return;
            // The COM object is late-bound through dynamic, so member names are only checked at
            // run time.
            dynamic sh = Activator.CreateInstance(tip)!;
            try {
                dynamic lnk = sh.CreateShortcut(kisayol);
                // Zaten doğru hedefe işaret ediyorsa dokunma
                string mevcut = File.Exists(kisayol) ? (string)lnk.TargetPath : "";
                // If the target already matches, the working folder, icon and description are left
                // as they are.
                if (string.Equals(mevcut, exe, StringComparison.OrdinalIgnoreCase))
                    return;
                lnk.TargetPath = exe;
                // exe KENDİ klasöründe çalışmalı.
                lnk.WorkingDirectory = Path.GetDirectoryName(exe);
                // The ",0" suffix selects the first icon inside the exe.
                lnk.IconLocation = exe + ",0";
                lnk.Description = Tanitim.Acik
                    ? "OblaLin tanıtım (sanal yazarkasa)"
                    : "OblaLin Hızlı Satış Programı";
                lnk.Save();
                Log.Write($"Masaüstü kısayolu {(mevcut.Length > 0 ? "güncellendi" : "oluşturuldu")}: {kisayol}");
            } finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sh); }
        } catch (Exception ex) {
            Log.Write($"Masaüstü kısayolu oluşturulamadı: {ex.Message}");
        }
    }

    /// <summary>Log klasörlerinde belirtilen günden (varsayılan 90) eski dosyaları siler.
    /// Silinen dosya sayısını döner. Hata olursa patlamaz.</summary>
    public static int EskiGunlukleriSil(int gun = 90) {
        int sayim = 0;
        foreach (var klasor in new[] { LogPos, LogGmp3, LogGmulog, LogImppro, LogEBelge, LogTerazi, LogSql }) {
            try {
                if (!Directory.Exists(klasor)) continue;
                foreach (var f in Directory.GetFiles(klasor)) {
                    // The cutoff is local time. With gun=90, run on 1 June, files last written
                    // before about 3 March are deleted. With gun=0 or a negative value, every file
                    // is deleted. Only top-level files are checked.
                    if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-gun)) {
                        // sayim counts only the deletes that succeeded.
                        try { File.Delete(f); sayim++; } catch { }
                    }
                }
            } catch { }
        }
        return sayim;
    }
}
}
