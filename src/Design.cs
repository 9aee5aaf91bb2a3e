/*
 * Captures theme, hand, tile image and group, key, bank and product colors into a JSON snapshot,
 * saves it under a timestamped name in a folder beside the executable, lists saved snapshots
 * newest first and reloads one. Load replaces null collections with empty ones so ApplyTo can loop
 * without null checks. ApplyTo writes the colors into the settings object and config, sends
 * product colors through Repo, and returns the summed Repo results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace OblaLin;

/// <summary>Görünüm dizaynı — tema, el, döşeme resmi, grup/tuş/banka/ürün renkleri;
/// <c>Disari\\</c> klasörüne kaydedilip başka kasaya aktarılabilir.</summary>
public class Design
{
    public int Version = 1;
    public string Created = "";
    public string Kasa = "";
    public string Theme = "";
    public string Hand = "";
    public string TileImage = "";
    public List<string> GroupColors = new(); // 6 grup sekmesi
    public Dictionary<string, string> KeyColors = new();
    public List<string> BankColors = new();
    public Dictionary<string, string> ProductColors = new(); // kod → renk

    public static string Dir => Path.Combine(AppContext.BaseDirectory, "Disari");

    public static Design From(Ayarlar a, string theme, string hand, string tileImage, string kasa, IEnumerable<Product> products)
    {
        // Bank colors stay positional, with null stored as "", so entry i matches bank i. Products
        // without code or color are skipped, and for a duplicated code the first product's color
        // wins.
        return new Design
        {
            Created = DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
            Kasa = kasa,
            Theme = theme,
            Hand = hand,
            TileImage = tileImage,
            GroupColors = a.GroupColors.ToList(),
            KeyColors = new Dictionary<string, string>(a.KeyColors),
            BankColors = a.Banks.Select(b => b.Color ?? "").ToList(),
            ProductColors = products.Where(p => !string.IsNullOrEmpty(p.Code) && !string.IsNullOrEmpty(p.Color))
                                    .GroupBy(p => p.Code).ToDictionary(g => g.Key, g => g.First().Color),
        };
    }

    public string Save()
    {
        Directory.CreateDirectory(Dir);
        // The timestamp has one-second resolution, so two saves for the same Kasa within one
        // second target the same file.
        var p = Path.Combine(Dir, $"DIZAYN_{Kasa}_{DateTime.Now:yyyyMMdd_HHmmss}.json");
        // UTF8Encoding(true) writes a byte order mark before the JSON.
        File.WriteAllText(p, JsonSerializer.Serialize(this, J.Pretty), new System.Text.UTF8Encoding(true));
        return p;
    }

    /// <summary>
    /// A missing folder yields an empty list rather than an exception.
    /// </summary>
    public static List<string> Files() =>
        Directory.Exists(Dir) ? Directory.GetFiles(Dir, "DIZAYN*.json").OrderByDescending(File.GetLastWriteTime).ToList() : new List<string>();

    public static Design Load(string path)
    {
        var d = J.D<Design>(File.ReadAllText(path)) ?? throw new Exception("Dizayn dosyası okunamadı");
        d.GroupColors ??= new List<string>();
        d.KeyColors ??= new Dictionary<string, string>();
        d.BankColors ??= new List<string>();
        d.ProductColors ??= new Dictionary<string, string>();
        return d;
    }

    /// <summary>Dizayndaki renkleri hedef konfigürasyona+veritabanına uygular, değiştirilen ürün sayısı.</summary>
    public int ApplyTo(Ayarlar a, LocalConfig cfg)
    {
        a.Normalize();
        // At most six group colors are copied. A shorter list leaves the remaining entries
        // untouched, and a null entry becomes "".
        for (var i = 0; i < Math.Min(6, GroupColors.Count); i++) a.GroupColors[i] = GroupColors[i] ?? "";
        // Key colors are replaced wholesale, not merged.
        a.KeyColors = new Dictionary<string, string>(KeyColors);
        // An empty bank color keeps that bank's current color.
        for (var i = 0; i < Math.Min(a.Banks.Count, BankColors.Count); i++) if (!string.IsNullOrEmpty(BankColors[i])) a.Banks[i].Color = BankColors[i];
        // Empty values leave the existing config settings unchanged.
        if (!string.IsNullOrEmpty(Theme)) cfg.Theme = Theme;
        if (!string.IsNullOrEmpty(Hand)) cfg.Hand = Hand;
        if (!string.IsNullOrEmpty(TileImage)) cfg.TileImage = TileImage;
        var n = 0;
        foreach (var (code, renk) in ProductColors) n += Repo.SetProductColor(code, renk);
        return n;
    }
}
