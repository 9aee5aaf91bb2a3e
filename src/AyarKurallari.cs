using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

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

    /// <summary>Ekranda değiştirilen alanları (açılıştaki kopyaya göre) hedefe yazar. Ekran açıkken başka yerden
    /// yapılan değişiklikler (servis işlemleri, senkron) kalır; sözlüklerde yalnız değişen anahtarlar yazılır.</summary>
    public static void Aktar<TA>(TA ilk, TA duzenlenen, TA hedef)
    {
        static string S(object? o, Type t) => JsonSerializer.Serialize(o, t, J.O);
        foreach (FieldInfo f in typeof(TA).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (f.IsDefined(typeof(JsonIgnoreAttribute))) continue;
            object? i = f.GetValue(ilk), d = f.GetValue(duzenlenen);
            if (S(i, f.FieldType) == S(d, f.FieldType)) continue;
            if (i is IDictionary di && d is IDictionary dd && f.GetValue(hedef) is IDictionary dh)
            {
                foreach (var k in di.Keys.Cast<object>().Concat(dd.Keys.Cast<object>()).Distinct().ToList())
                {
                    object? vi = di.Contains(k) ? di[k] : null, vd = dd.Contains(k) ? dd[k] : null;
                    if (JsonSerializer.Serialize(vi, J.O) == JsonSerializer.Serialize(vd, J.O)) continue;
                    if (dd.Contains(k)) dh[k] = vd; else dh.Remove(k);
                }
            }
            else f.SetValue(hedef, d);
        }
    }
}
