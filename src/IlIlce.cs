using System.IO;
using System.Text;

namespace OblaLin;

/// <summary>
/// İller ve ilçeleri (cari kartındaki il / ilçe seçimi). Liste programla gelen Veri/IlIlce.txt
/// kaynağından okunur; adlar büyük harfle yazılıdır (Fmt.Up ile karşılaştırılır).
/// </summary>
public static class IlIlce
{
    static readonly Lazy<List<(string Il, string[] Ilceler)>> liste = new(Oku);

    static List<(string Il, string[] Ilceler)> Oku()
    {
        var l = new List<(string, string[])>();
        using var s = typeof(IlIlce).Assembly.GetManifestResourceStream("OblaLin.IlIlce.txt");
        using var r = new StreamReader(s!, Encoding.UTF8);
        string? satir;
        while ((satir = r.ReadLine()) != null)
        {
            if (satir.Length == 0 || satir[0] == '#') continue;
            var p = satir.Split(';');   // plaka;İL;İLÇE,İLÇE,…
            l.Add((p[1], p[2].Split(',')));
        }
        return l;
    }

    /// <summary>İller, plaka sırasıyla.</summary>
    public static IEnumerable<string> Iller => liste.Value.Select(x => x.Il);

    /// <summary>İlin ilçeleri; bilinmeyen ya da boş il için boş liste.</summary>
    public static IEnumerable<string> Ilceler(string il)
    {
        il = Fmt.Up(il).Trim();
        return liste.Value.FirstOrDefault(x => x.Il == il).Ilceler ?? Array.Empty<string>();
    }
}
