/*
 * Shared helpers. J wraps System.Text.Json with options that include public fields, which the
 * model classes use instead of properties. Fmt rounds, parses and formats amounts, and pads text
 * into a 40-column receipt layout using invariant and Turkish cultures.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;

namespace OblaLin
{
    // ---------- JSON ----------
    public static class J
    {
        public static readonly System.Text.Json.JsonSerializerOptions O = new System.Text.Json.JsonSerializerOptions
        { IncludeFields = true, WriteIndented = false };
        public static readonly System.Text.Json.JsonSerializerOptions Pretty = new System.Text.Json.JsonSerializerOptions
        { IncludeFields = true, WriteIndented = true };
        /// <summary>
        /// Serializes by runtime type, so a derived object keeps its extra fields; a null argument
        /// throws at GetType.
        /// </summary>
        public static string S(object o) => System.Text.Json.JsonSerializer.Serialize(o, o.GetType(), O);
        public static T D<T>(string s) => System.Text.Json.JsonSerializer.Deserialize<T>(s, O);
        /// <summary>
        /// Deep copy through a JSON round trip; JsonIgnore members such as LineTotal, Live and Sign
        /// are not copied but recomputed on the clone.
        /// </summary>
        public static T Clone<T>(T o) => D<T>(S(o));
    }

    // ---------- Tutar / format yardımcıları ----------
    public static class Fmt
    {
        public const int W = 40; // fiş genişliği
        public static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        public static readonly System.Globalization.CultureInfo Tr = new System.Globalization.CultureInfo("tr-TR");
        /// <summary>"altın gram" → "Altın Gram": küçük harfle başlayan sözcüklerin baş harfi büyütülür
        /// (Türkçe kültürü), ilk sözcük dışındaki kısa bağlaçlar küçük kalır — geri kalanı verinin kendi yazımı olduğu gibi.</summary>
        static readonly System.Collections.Generic.HashSet<string> kucukKalan =
            new System.Collections.Generic.HashSet<string>{ "ve","ile","veya","için","de","da","ya" };
        /// <summary>
        /// Splits on single spaces, so repeated spaces become empty parts and come back unchanged.
        /// Only words starting in lower case change, e.g. "altın ve gram" gives "Altın ve Gram" and
        /// "ve altın" gives "Ve Altın"; a word with "-" as its second character is left alone.
        /// </summary>
        public static string Baslik(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var kul = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            var par = s.Split(' ');
            for (int i = 0; i < par.Length; i++)
            {
                var k = par[i];
                if (k.Length == 0) continue;
                if (!char.IsLower(k[0])) continue;                    // zaten büyükse dokunma
                // İLK sözcük her zaman büyük; "ve/ile" gibi bağlaçlar küçük kalır
                if (i > 0 && kucukKalan.Contains(k)) continue;
                if (k.Length > 1 && k[1] == '-') continue;
                par[i] = char.ToUpper(k[0], kul) + k.Substring(1);
            }
            return string.Join(" ", par);
        }
        /// <summary>
        /// AwayFromZero gives 2.345 → 2.35 and -2.345 → -2.35, where the default banker's rounding
        /// would give 2.34.
        /// </summary>
        public static decimal R2(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);
        public static decimal R3(decimal d) => Math.Round(d, 3, MidpointRounding.AwayFromZero);
        public static string F2(decimal d) => R2(d).ToString("0.00", Inv);
        public static string F3(decimal d) => R3(d).ToString("0.000", Inv);
        public static string Q(decimal q, string unit = "")   // KG ise 3 hane, değilse gerekirse
        {
            if (unit == "KG") return F3(q);
            // Whole amounts print without decimals (3 → "3") and fractions with three (2.5 →
            // "2.500"); KG always gets three decimals.
            return q == Math.Truncate(q) ? ((long)q).ToString(Inv) : F3(q);
        }
        public static string Up(string s) => (s ?? "").ToUpper(Tr);
        public static string Lo(string s) => (s ?? "").ToLower(Tr);
        public static string No6(int n) => n.ToString("000000");
        public static string D(DateTime t) => t.ToString("dd/MM/yyyy", Inv);
        public static string T(DateTime t) => t.ToString("HH:mm:ss", Inv);
        public static bool TryNum(string s, out decimal v)
        {
            // Commas become dots so "12,50" parses as 12.5; "1.234,5" turns into "1.234.5" and
            // fails.
            s = (s ?? "").Trim().Replace(',', '.');
            return decimal.TryParse(s, System.Globalization.NumberStyles.Number, Inv, out v);
        }
        public static string Pad(string s, int n, bool right = false)
        {
            s ??= "";
            // Text is cut to n first, then padded, so the result is always exactly n characters;
            // right=true right-aligns.
            if (s.Length > n) s = s.Substring(0, n);
            return right ? s.PadLeft(n) : s.PadRight(n);
        }
        public static string LR(string l, string r)   // sola L, sağa R, 40 kolon
        {
            // The left text gets 26 columns and the right 14, each cut to fit, for a fixed
            // 40-column line.
            return Pad(l, W - 14, false) + Pad(r, 14, true);
        }
        public static string Center(string t)
        {
            // Integer division rounds the left margin down; text longer than W gets no margin and
            // is not cut, and no trailing spaces are added.
            int pad = Math.Max(0, (W - (t ?? "").Length) / 2);
            return new string(' ', pad) + t;
        }
        public static string Line => new string('-', W);
    }
}
