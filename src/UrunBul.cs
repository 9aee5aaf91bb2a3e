namespace OblaLin;

/// <summary>Okutulan ya da yazılan koddan ürün: barkod, PLU, terazi etiketi.
/// Terazi etiketi (13 hane): 2 hane bayrak + 5 hane ürün kodu + 5 hane değer + kontrol hanesi;
/// ürün, bayraklı 7 haneli kodla, 5 haneli kodla ya da PLU ile bulunur;
/// bayrak FlagsW ise değer gram, FlagsQ ise adet, FlagsA ise kuruş tutardır.</summary>
public static class UrunBul
{
    public static (Product? p, decimal? q) Bul(Dictionary<string, Product> byCode, Ayarlar a, string code)
    {
        code = (code ?? "").Trim();
        if (code.Length == 0) return (null, null);
        if (byCode.TryGetValue(code, out var p)) return (p, null);
        // Okuyucunun eklediği baştaki sıfırlar (ayar: barkodOnEk)
        var onEk = a.XV("barkodOnEk");
        foreach (var kes in onEk switch { "YOK" => new string[0], "BAŞTAKİ 0'I SİL" => new[] { "0" }, "BAŞTAKİ 00'I SİL" => new[] { "00" }, _ => new[] { "00", "0" } })
            if (code.Length > kes.Length + 1 && code.StartsWith(kes) && byCode.TryGetValue(code[kes.Length..], out p)) return (p, null);
        if (Plu(byCode, code) is { } pp) return (pp, null);
        // Terazi etiketi
        if (code.Length == 13 && code.All(char.IsDigit))
        {
            string bayrak = code[..2], urun = code.Substring(2, 5);
            bool Var(string l) => (l ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Any(x => x.Trim() == bayrak);
            bool w = Var(a.FlagsW), q = Var(a.FlagsQ), t = Var(a.FlagsA);
            if (w || q || t)
            {
                // Ürün kodu bayrakla birlikte (7 hane), yalnız 5 hane ya da PLU olarak tanımlı olabilir
                var u = byCode.TryGetValue(code[..7], out var k) ? k : byCode.TryGetValue(urun, out k) ? k
                        : byCode.TryGetValue(urun.TrimStart('0'), out k) ? k : Plu(byCode, urun) ?? Plu(byCode, urun.TrimStart('0'));
                if (u == null) return (null, null);
                decimal deger = int.Parse(code.Substring(7, 5));
                if (w) return (u, Fmt.R3(deger / 1000m));
                if (q) return (u, deger);
                var fiyat = u.Prices[0];
                return fiyat > 0 ? (u, Fmt.R3(deger / 100m / fiyat)) : (u, null);
            }
        }
        return (null, null);
    }

    static Product? Plu(Dictionary<string, Product> byCode, string plu)
        => plu.Length == 0 ? null : byCode.Values.FirstOrDefault(x => x.Plu == plu);
}
