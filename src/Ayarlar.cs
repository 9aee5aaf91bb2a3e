/*
 * Holds the till's general settings, staff and roles, banks, key groups and departments, and can
 * repair an instance whose lists are null or short. Default builds an instance and runs Normalize
 * on it, and Normalize can equally be run on any instance that came in with gaps. Lookups O, XV,
 * XB and XI read the stored dictionaries first and fall back to the defaults in Defs. Unvan
 * combines the firm record with the static header lines that BaslikAyikla pulls out of OKC output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static OblaLin.Defs;

namespace OblaLin;

/// <summary>
/// Genel ayarlar + personel listesi + banka listesi + grup adlari + departmanlar.
/// </summary>
public class Ayarlar
{
    public string Msg1 = "OblaLin", Msg2 = "HOŞ GELDİNİZ";
    public string Cd1 = "FRESH FOOD", Cd2 = "SHOP SMART";
    public string DefDoc = "FIS"; public decimal FisLimit = 12000m;
    /// <summary>Fiyat adlari</summary>
    public string[] PriceNames = { "", "", "" };
    public decimal PointTL = 1m, PointRate = 1m, RoundMax = 0m;
    public string ChangeNote = "İADE İŞLEMLERİNİZDE SATIŞ BELGENİZİ VE KREDİ KARTI SLİBİNİZİ GETİRİNİZ.";
    public string FlagsW = "27,28,29", FlagsQ = "25", FlagsA = "21";
    public string ServicePass = "9999";
    /// <summary>Parametrik secenekler</summary>
    public Dictionary<string, bool> Opt = new();
    /// <summary>
    /// The stored value wins; otherwise the matching Defs.Opts default is used, and an unknown key
    /// gives false.
    /// </summary>
    public bool O(string k) => Opt.TryGetValue(k, out var v) ? v
        : Defs.Opts.FirstOrDefault(o => o.Key == k)?.Def ?? false;

    public string CdImageFolder = "";
    /// <summary>Parametrik ek ayarlar</summary>
    public Dictionary<string, string> X = new();
    /// <summary>
    /// Returns the stored value unless it is missing or null, then the Defs.Ext default, then an
    /// empty string; X itself may be null here.
    /// </summary>
    public string XV(string k) => X != null && X.TryGetValue(k, out var v) && v != null
        ? v : Defs.Ext.FirstOrDefault(e => e.Key == k)?.Def ?? "";
    /// <summary>
    /// Only the exact text "1" counts as true, so "true" or " 1" read as false.
    /// </summary>
    public bool XB(string k) => XV(k) == "1";
    /// <summary>
    /// Parses the trimmed value from XV; if that fails, the Defs.Ext default is parsed, and only
    /// then is yoksa returned. Example: stored "abc" with default "5" gives 5.
    /// </summary>
    public int XI(string k, int yoksa) => int.TryParse(XV(k).Trim(), out int v)
        ? v : (int.TryParse(Defs.Ext.FirstOrDefault(e => e.Key == k)?.Def, out int d) ? d : yoksa);

    /// <summary>OKC'den okunan firma adi</summary>
    public static string OkcUnvan = "";
    public static string[] OkcBaslik = Array.Empty<string>();

    public Dictionary<string, string> Firm = new();
    /// <summary>
    /// A missing key and a null value both read as an empty string.
    /// </summary>
    public string FirmVal(string k) => Firm.TryGetValue(k, out var v) ? v ?? "" : "";
    /// <summary>Başlık yazısını okc çıktısından ayıklar: ilk yazı satırlarını alır,
    /// tarih/Z-No olan satırda durur.</summary>
    public static string[] BaslikAyikla(string? metin)
    {
        var list = new List<string>();
        // Null input is treated as empty, and CRLF breaks split like single newlines.
        foreach (var raw in (metin ?? "").Replace("\r", "").Split('\n'))
        {
            var l = raw.Trim();
            // Blank lines before the first kept line are skipped; a blank line after it ends the
            // header.
            if (l.Length == 0) { if (list.Count > 0) break; continue; }
            string u = l.ToUpperInvariant();
            // A rule line of dashes, equals signs or stars, a date or Z report line, or a line
            // starting with a date such as 01.02.24 ends the header.
            if (l.All(c => c == '-' || c == '=' || c == '*' || c == ' ')
                || u.StartsWith("TARİH") || u.StartsWith("TARIH")
                || u.Contains("Z NO") || u.Contains("Z RAPORU")
                || Regex.IsMatch(l, @"^\d{2}[./-]\d{2}[./-]\d{2,4}")) break;
            // Leading lines with fewer than three letters, such as a bare number, are dropped;
            // once a line is kept, this filter no longer applies.
            if (list.Count == 0 && l.Count(char.IsLetter) < 3) continue;
            list.Add(l);
            // At most eight lines are returned.
            if (list.Count == 8) break;
        }
        return list.ToArray();
    }

    /// <summary>Firma unvanı: kayıttaki unvan, yoksa OKC başlığı ya da unvanı,
    /// son çare Msg1.</summary>
    public string Unvan
    {
        get
        {
            // Order of precedence: the firm record's unvan, then the first OKC header line, then
            // OkcUnvan if it has at least three letters, then Msg1.
            var u = FirmVal("unvan").Trim();
            if (u.Length > 0) return u;
            if (OkcBaslik.Length > 0) return OkcBaslik[0];
            if (!string.IsNullOrWhiteSpace(OkcUnvan) && OkcUnvan.Count(char.IsLetter) >= 3)
                return OkcUnvan.Trim();
            string m = (Msg1 ?? "").Trim();
            // Msg1 left at its built-in value counts as no name, with case ignored, so the result
            // is empty.
            return m.Equals("OblaLin", StringComparison.OrdinalIgnoreCase) ? "" : m;
        }
    }

    public List<Cashier> Cashiers = new();
    public Dictionary<string, Role> Roles = new();
    public List<string> Plasiyer = new();
    public List<Bank> Banks = new();
    public List<string> Groups = new();
    public List<string> GroupColors = new();
    /// <summary>Tuşlara verilen renkler</summary>
    public Dictionary<string, string> KeyColors = new();
    public List<Dept> Depts = new();

    public static Ayarlar Default()
    {
        var a = new Ayarlar(); a.Normalize(); return a;
    }

    /// <summary>Eksik alanları doldurur - listeleri boş gelince de çalışsın</summary>
    public void Normalize()
    {
        // Null collections are replaced first so the count checks below cannot throw.
        Opt ??= new();
        Roles ??= new(); Cashiers ??= new(); Plasiyer ??= new(); Banks ??= new();
        Groups ??= new(); Depts ??= new(); Firm ??= new();
        // Any length other than three resets PriceNames to three blanks, and the stored names are
        // lost.
        if (PriceNames == null || PriceNames.Length != 3) PriceNames = new[] { "", "", "" };
        // Only missing option keys get their Defs default; stored choices are kept.
        foreach (var o in Defs.Opts) if (!Opt.ContainsKey(o.Key)) Opt[o.Key] = o.Def;
        // Default roles are created only when none exist: A has every permission, and R gets a
        // fixed list of permission numbers.
        if (Roles.Count == 0)
        {
            Roles["A"] = new Role { Name = "YÖNETİCİ", All = true };
            Roles["R"] = new Role { Name = "KASİYER",
                Perms = new List<int> { 7, 8, 13, 14, 15, 16, 17, 21, 24, 25, 26, 27, 28, 29, 30, 31, 32 } };
        }
        if (Cashiers.Count == 0)
        {
            Cashiers.Add(new Cashier { Name = "KASİYER 1", Pass = "1", Role = "R" });
            Cashiers.Add(new Cashier { Name = "YÖNETİCİ", Pass = "2911", Role = "A" });
        }
        // eski 'Y' (yerel) gorev kayitlari gecerli role gecirilir
        if (!Roles.ContainsKey("Y")) foreach (var c in Cashiers.Where(c => c.Role == "Y"))
        {
            // Cashiers on role Y, when no Y role exists, move to a full-permission role; A is
            // created if no full role exists and is preferred over other full roles.
            if (!Roles.Any(r => r.Value.All)) Roles["A"] = new Role { Name = "YÖNETİCİ", All = true };
            c.Role = Roles.ContainsKey("A") && Roles["A"].All ? "A" : Roles.First(r => r.Value.All).Key;
        }
        foreach (var c in Cashiers.Where(c => string.IsNullOrWhiteSpace(c.Code)))
        {
            // Each blank code gets the smallest positive number not already used as text; with
            // codes 1 and 3 taken, the next one gets 2.
            int n = 1; while (Cashiers.Any(x => x.Code == n.ToString())) n++;
            c.Code = n.ToString();
        }
        if (Plasiyer.Count == 0) { Plasiyer.Add("PLASİYER 1"); Plasiyer.Add("PLASİYER 2"); }
        while (Banks.Count < 3) Banks.Add(new Bank());
        // Each of the first three slots with an empty label is replaced by a default label and
        // colour.
        if (string.IsNullOrEmpty(Banks[0].Label)) Banks[0] = new Bank { Label = "1 - ZİRAAT BANKASI", Color = "#0a7a12" };
        if (string.IsNullOrEmpty(Banks[1].Label)) Banks[1] = new Bank { Label = "KREDİ 2", Color = "#4b1a8a" };
        else if (Banks[1].Label == "2 - İŞ BANKASI") Banks[1].Label = "KREDİ 2";
        if (string.IsNullOrEmpty(Banks[2].Label)) Banks[2] = new Bank { Label = "KREDİ 3", Color = "#7a7a00" };
        // Groups and GroupColors are padded to six entries, so six indices are always valid.
        if (Groups.Count == 0) Groups.AddRange(new[] { "HIZLI ÜRÜN", "MANAV", "MEYVELER", "ŞARKÜTERİ", ".", "." });
        while (Groups.Count < 6) Groups.Add(".");
        GroupColors ??= new List<string>(); KeyColors ??= new(); X ??= new();
        while (GroupColors.Count < 6) GroupColors.Add("");
        // The default departments, numbered 1 to 8 with their VAT rates, are added only when the
        // list is empty.
        if (Depts.Count == 0)
            Depts.AddRange(new[] {
                new Dept { No = 1, Vat = 0m, Name = "TEKEL %0" },
                new Dept { No = 2, Vat = 1m, Name = "UNLU MAMÜLLER %1" },
                new Dept { No = 3, Vat = 1m, Name = "TEMEL GIDA %1" },
                new Dept { No = 4, Vat = 1m, Name = "İÇECEKLER %1" },
                new Dept { No = 5, Vat = 10m, Name = "MUHTELİF %10" },
                new Dept { No = 6, Vat = 10m, Name = "GAZLI İÇECEKLER %10" },
                new Dept { No = 7, Vat = 20m, Name = "ALKOLLÜ İÇECEKLER %20" },
                new Dept { No = 8, Vat = 20m, Name = "HIRDAVAT %20" }});
        // Every key in Defs.FirmKeys gets at least an empty value.
        foreach (var k in Defs.FirmKeys) if (!Firm.ContainsKey(k)) Firm[k] = "";
    }

    /// <summary>Kasiyerin gorevi tum yetkilere sahip mi</summary>
    public bool TamYetkili(Cashier? c)
        => c is not null && Roles.TryGetValue(c.Role ?? "", out var r) && r.All;

    /// <summary>Kasiyerin gorevine Ayar/İzinler'den verilen yetkisi</summary>
    public bool Can(Cashier? c, int perm)
    {
        // A null cashier or an unknown role code denies everything; a null role code is looked up
        // as an empty string.
        if (c is null || !Roles.TryGetValue(c.Role ?? "", out var r)) return false;
        return r.All || r.Perms.Contains(perm);
    }

    /// <summary>
    /// An unknown number yields a new Dept with VAT 20 and name "-" that is not added to Depts, so
    /// changes to it are not kept.
    /// </summary>
    public Dept DeptOf(int no)
        => Depts.FirstOrDefault(d => d.No == no) ?? new Dept { No = no, Vat = 20, Name = "-" };
}
