/*
 * Adds a note to the ready-made product notes kept in the settings, and saves the settings only
 * when the note is new.
 */
namespace OblaLin;

public static partial class Repo
{
    /// <summary>Ürün notunu hazır notlara (ayar urunNotlari, '|' ayraçlı) kalıcı olarak ekler; varsa eklemez.</summary>
    public static void HazirNotEkle(string not)
    {
        var a = Ay;
        // When the setting is missing or blank, the default list is used, so the first note added
        // keeps the defaults with it.
        var kaynak = a.X != null && a.X.TryGetValue("urunNotlari", out var s) && !string.IsNullOrWhiteSpace(s) ? s : PosView.HazirNotlarOn;
        var l = kaynak.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
        // The pipe is the separator, so it becomes a space ("az|tuzlu" becomes "az tuzlu");
        // duplicates are checked ignoring case.
        not = (not ?? "").Trim().Replace("|", " ");
        if (not.Length == 0 || l.Any(x => string.Equals(x, not, StringComparison.CurrentCultureIgnoreCase))) return;
        l.Add(not);
        a.X ??= new Dictionary<string, string>();
        a.X["urunNotlari"] = string.Join("|", l);
        SaveSettings(a);
    }
}
