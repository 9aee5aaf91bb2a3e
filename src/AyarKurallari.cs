using System;
using System.Linq;
using System.Reflection;

namespace OblaLin;

/// <summary>Ayarlar ekranının kaydetme kuralları: kaydetmeden önceki denetim, ek ayar yazımı
/// ve yerel ayarların (oblalin.json) kopyadan asıl nesneye aktarılması.</summary>
public static class AyarKurallari
{
    /// <summary>Kaydetmeden önce: kasiyer adı ve şifresi dolu, şifre yalnız rakam; en fazla 8 departman,
    /// departman numaraları tekrar etmez. Boş metin = kaydedilebilir.</summary>
    public static string Denetle(Ayarlar a)
    {
        foreach (var c in a.Cashiers)
        {
            if (string.IsNullOrWhiteSpace(c.Name)) return "Kasiyer adı boş olamaz";
            // Şifre giriş ekranının tuş takımından girilir; harfli şifre girilemez.
            if (string.IsNullOrEmpty(c.Pass) || !c.Pass.All(char.IsDigit)) return c.Name + ": şifre yalnızca rakam olabilir";
            if (!a.Roles.ContainsKey(c.Role ?? "")) return c.Name + ": yetki tipi seçilmemiş";
        }
        if (a.Depts.Count > 8) return "En fazla 8 departman tanımlanabilir";
        if (a.Depts.GroupBy(d => d.No).Any(g => g.Count() > 1)) return "Departman numarası tekrar ediyor";
        return "";
    }

    /// <summary>Ek ayarı yazar. e-Belge kullanıcı adı ya da parolası değişince şifrelenmiş sayılmaz:
    /// kaydederken yeniden şifrelenir (entSifreli).</summary>
    public static void XYaz(Ayarlar a, string key, string deger)
    {
        a.X ??= new();
        if (a.XV(key) == deger) return;
        a.X[key] = deger;
        if (key is "entKullanici" or "entParola") a.X["entSifreli"] = "0";
    }

    /// <summary>Ekranda düzenlenen kopyadaki yerel ayarları, programın kullandığı nesneye aktarır.</summary>
    public static void Aktar(LocalConfig kaynak, LocalConfig hedef)
    {
        foreach (FieldInfo f in typeof(LocalConfig).GetFields(BindingFlags.Public | BindingFlags.Instance))
            if (!f.IsDefined(typeof(System.Text.Json.Serialization.JsonIgnoreAttribute)))
                f.SetValue(hedef, f.GetValue(kaynak));
    }
}
