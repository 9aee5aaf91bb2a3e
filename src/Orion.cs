using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace OblaLin;

/// <summary>
/// Orion arka ofis veri alışverişi. Orion (ya da merkezden gelen POS Online dosyası) DATA klasörüne dosyayı bırakır,
/// MESAJ klasörüne MESAJ.&lt;kasa&gt; dosyasını komut + "00000000000" olarak yazar; kasa komutun dosyasını içeri alır.
/// Dosyalar kod sayfası 1254, virgül ayraçlı:
///   URUN.DAT  (1070)  barkod,ad,fiyat(0.00),departman,birim(KG/ADET),plu[,stok kodu]
///   REYON.DAT (1260)  barkod,reyon adı (30'a tamamlanmış)[,reyon no]  → hızlı tuş reyonu (TBL_PM_STOK.GRUP, A.Groups)
/// </summary>
public static class Orion
{
    /// <summary>Komut kodu → dosya. Sonu "0" olan komutlar kasaya MESAJ ile bildirilir.</summary>
    public static readonly Dictionary<string, (string Dosya, string X)> Commands = new()
    {
        ["1070"] = ("URUN.DAT", "Ürünler"),
        ["1260"] = ("REYON.DAT", "Reyonlar"),
    };

    /// <summary>3 haneli kasa kimliği: ayar orionKasaId, boşsa kasa kodu.</summary>
    public static string Kasa3(Ayarlar a, LocalConfig cfg)
    {
        var k = (string.IsNullOrWhiteSpace(a.XV("orionKasaId")) ? cfg.KasaNo : a.XV("orionKasaId")).Trim();
        return k.Length >= 3 ? k : k.PadLeft(3, '0');
    }

    /// <summary>Orion DATA klasörü: ayar dataDir, boşsa programın DATA klasörü.</summary>
    public static string DataDir(Ayarlar a) =>
        string.IsNullOrWhiteSpace(a.XV("dataDir")) ? Klasorler.Data : a.XV("dataDir").Trim();

    /// <summary>MESAJ klasörü: ayar msgDir, boşsa DATA klasörü.</summary>
    public static string MsgDir(Ayarlar a) =>
        string.IsNullOrWhiteSpace(a.XV("msgDir")) ? DataDir(a) : a.XV("msgDir").Trim();

    static Encoding Kod => Encoding.GetEncoding(1254);
    static readonly StringComparer Ayni = StringComparer.Create(new CultureInfo("tr-TR"), true);

    /// <summary>
    /// Yeni bir MESAJ.&lt;kasa&gt; varsa (son işlenenden sonra yazılmışsa) komutunu döner ve cfg.OrionLastMsg'e işler
    /// (kaydetmek çağırana kalır); yoksa null.
    /// </summary>
    public static string? Mesaj(Ayarlar a, LocalConfig cfg)
    {
        var yol = Path.Combine(MsgDir(a), $"MESAJ.{Kasa3(a, cfg)}");
        if (!File.Exists(yol)) return null;
        var t = File.GetLastWriteTime(yol);
        if (t <= cfg.OrionLastMsg) return null;
        string metin;
        try { metin = File.ReadAllText(yol, Kod).Trim(); }
        catch (IOException) { return null; }   // yazılırken yakalandı; sonraki turda
        cfg.OrionLastMsg = t;
        var kod = metin.Length >= 4 ? metin.Substring(0, 4) : metin;
        return Commands.ContainsKey(kod) ? kod : null;
    }

    /// <summary>Komutun dosyasını DATA klasöründen içeri alır; sonucu yazı olarak döner, dosya yoksa FileNotFoundException atar.</summary>
    public static string Al(string kod, Ayarlar a, List<string> rapor)
    {
        if (!Commands.TryGetValue(kod, out var k)) return "Bilinmeyen Orion komutu: " + kod;
        var dosya = Path.Combine(DataDir(a), k.Dosya);
        if (!File.Exists(dosya)) throw new FileNotFoundException($"{k.Dosya} bulunamadı: {dosya}");
        if (kod == "1070")
        {
            var (eklenen, guncellenen) = ImportUrun(dosya, rapor);
            return $"Orion ürünleri: {eklenen} yeni, {guncellenen} güncellendi" + (rapor.Count > 0 ? $" · {rapor.Count} uyarı" : "");
        }
        var r = ImportReyon(dosya, a, rapor);
        return $"Orion reyonları: {r.Atanan} ürün atandı, {r.Yeni} yeni tuş, {r.AdDegisen} ad değişti, {r.Cikarilan} çıkarıldı"
            + (r.Elle > 0 ? $", {r.Elle} elle verilmiş korundu" : "") + (r.Bulunamayan > 0 ? $", {r.Bulunamayan} barkod bulunamadı" : "");
    }

    /// <summary>URUN.DAT: satırlar ürüne çevrilir, Repo.UpsertProducts ile barkoda göre eklenir / güncellenir.</summary>
    public static (int Eklenen, int Guncellenen) ImportUrun(string dosya, List<string> rapor)
    {
        var list = new List<Product>();
        int satir = 0;
        foreach (var s in File.ReadAllLines(dosya, Kod))
        {
            satir++;
            if (s.Trim().Length == 0) continue;
            var p = s.Split(',').Select(x => x.Trim()).ToArray();
            if (p.Length < 6 || p[0].Length == 0 || p[1].Length == 0
                || !decimal.TryParse(p[2], NumberStyles.Number, CultureInfo.InvariantCulture, out var fiyat) || fiyat < 0
                || !int.TryParse(p[3], out var dept))
            {
                if (rapor.Count < 50) rapor.Add($"URUN.DAT {satir}. satır okunamadı: {s}");
                continue;
            }
            list.Add(new Product
            {
                Code = p[0], Name = p[1], Prices = new[] { fiyat, fiyat, fiyat }, Dept = dept,
                Unit = p[4].StartsWith("K", StringComparison.OrdinalIgnoreCase) ? "KG" : "ADET",
                Plu = p[5], StokKodu = p.Length > 6 ? p[6] : ""
            });
        }
        // Aynı barkod dosyada iki kez varsa sonuncusu geçerli.
        list = list.GroupBy(x => x.Code, Ayni).Select(g => g.Last()).ToList();
        return Repo.UpsertProducts(list);
    }

    public sealed class ReyonSonucu
    {
        public int Atanan, Yeni, AdDegisen, Cikarilan, Elle, Bulunamayan;
    }

    /// <summary>
    /// REYON.DAT: ürünler hızlı tuş reyonlarına atanır. Orion'un verdiği reyonlar ayar orionReyon'da (no=ad|...) tutulur:
    /// numaralı reyonun adı değişirse, ya da numarasız bir reyonun ürünleri dosyada artık olmayan eski bir Orion reyonundan
    /// geliyorsa, reyon yeniden adlandırılır (ürünleri ve tuşu yerinde taşınır). Orion reyonunda olup dosyada olmayan
    /// ürün reyondan çıkarılır; elle başka bir reyona konmuş ürüne dokunulmaz; ürünü kalmayan eski Orion reyonunun tuşu
    /// kaldırılır. Ayarlar kaydedilir.
    /// </summary>
    public static ReyonSonucu ImportReyon(string dosya, Ayarlar a, List<string> rapor)
    {
        var r = new ReyonSonucu();
        var satirlar = new List<(string Barkod, string Ad, string No)>();
        foreach (var s in File.ReadAllLines(dosya, Kod))
        {
            var p = s.Split(',');
            if (p.Length < 2 || p[0].Trim().Length == 0 || p[1].Trim().Length == 0) continue;
            satirlar.Add((p[0].Trim(), p[1].Trim(), p.Length > 2 ? p[2].Trim() : ""));
        }
        var yeni = new List<(string No, string Ad)>();
        var eski = (a.XV("orionReyon") ?? "").Split('|').Where(x => x.Contains('='))
            .Select(x => (No: x.Substring(0, x.IndexOf('=')), Ad: x.Substring(x.IndexOf('=') + 1))).ToList();

        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try
        {
            var stok = new HashSet<string>(Db.Query(c, tx, "SELECT BARKOD FROM TBL_STOK_MAIN", x => Db.S(x, "BARKOD").Trim()), Ayni);
            // ürünü bulunan reyonlar (dosyadaki sırayla)
            yeni = satirlar.Where(x => stok.Contains(x.Barkod)).Select(x => (x.No, x.Ad)).Distinct()
                .GroupBy(x => x.Ad, Ayni).Select(g => g.First()).ToList();
            bool Yeni(string ad) => yeni.Any(y => Ayni.Equals(y.Ad, ad));
            var grup = new Dictionary<string, string>(Ayni);
            foreach (var (bk, g) in Db.Query(c, tx, "SELECT BARKOD, GRUP FROM TBL_PM_STOK WHERE GRUP IS NOT NULL",
                x => (Db.S(x, "BARKOD").Trim(), Db.S(x, "GRUP"))))
                grup[bk] = g;

            // ad değişiklikleri: eski ad → yeni ad
            var degisen = new Dictionary<string, string>(Ayni);
            foreach (var y in yeni.Where(y => y.No.Length > 0))
            {
                var o = eski.FirstOrDefault(e => e.No == y.No);
                if (o.Ad != null && !Ayni.Equals(o.Ad, y.Ad) && !Yeni(o.Ad)) degisen[o.Ad] = y.Ad;
            }
            foreach (var y in yeni.Where(y => y.No.Length == 0 && !eski.Any(e => Ayni.Equals(e.Ad, y.Ad))))
            {
                var onceki = satirlar.Where(x => Ayni.Equals(x.Ad, y.Ad) && grup.ContainsKey(x.Barkod)).Select(x => grup[x.Barkod])
                    .GroupBy(g => g, Ayni).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
                if (onceki != null && eski.Any(e => e.No.Length == 0 && Ayni.Equals(e.Ad, onceki)) && !Yeni(onceki) && !degisen.ContainsKey(onceki))
                    degisen[onceki] = y.Ad;
            }
            foreach (var kv in degisen)
            {
                Db.Exec(c, tx, "UPDATE TBL_PM_STOK SET GRUP=@y WHERE GRUP=@e", ("@y", kv.Value), ("@e", kv.Key));
                foreach (var bk in grup.Where(x => Ayni.Equals(x.Value, kv.Key)).Select(x => x.Key).ToList()) grup[bk] = kv.Value;
                int i = a.Groups.FindIndex(g => Ayni.Equals(g, kv.Key));
                if (i >= 0) a.Groups[i] = a.Groups.Any(g => Ayni.Equals(g, kv.Value)) ? "." : kv.Value;
                rapor.Add($"Reyon adı değişti: {kv.Key} → {kv.Value}");
                r.AdDegisen++;
            }

            // Orion'un yönettiği reyonlar: eskiler (yeni adlarıyla) ve dosyadakiler
            var yonetilen = new HashSet<string>(eski.Select(e => degisen.TryGetValue(e.Ad, out var y) ? y : e.Ad).Concat(yeni.Select(y => y.Ad)), Ayni);
            var dosyada = new HashSet<string>(Ayni);
            foreach (var x in satirlar)
            {
                if (!stok.Contains(x.Barkod))
                {
                    r.Bulunamayan++;
                    if (r.Bulunamayan <= 20) rapor.Add("Reyon: barkod bulunamadı " + x.Barkod);
                    continue;
                }
                dosyada.Add(x.Barkod);
                grup.TryGetValue(x.Barkod, out var simdi);
                if (!string.IsNullOrEmpty(simdi) && !yonetilen.Contains(simdi)) { r.Elle++; continue; }
                if (!Ayni.Equals(simdi ?? "", x.Ad))
                    Db.Exec(c, tx, @"MERGE TBL_PM_STOK AS t USING (SELECT @bk AS BARKOD) AS s ON t.BARKOD=s.BARKOD
                        WHEN MATCHED THEN UPDATE SET GRUP=@g WHEN NOT MATCHED THEN INSERT(BARKOD,GRUP) VALUES(@bk,@g);",
                        ("@bk", x.Barkod), ("@g", x.Ad));
                grup[x.Barkod] = x.Ad;
                r.Atanan++;
            }
            foreach (var kv in grup.Where(x => yonetilen.Contains(x.Value) && !dosyada.Contains(x.Key)).ToList())
            {
                Db.Exec(c, tx, "UPDATE TBL_PM_STOK SET GRUP=NULL WHERE BARKOD=@bk", ("@bk", kv.Key));
                grup.Remove(kv.Key);
                r.Cikarilan++;
            }
            tx.Commit();

            // tuşlar: yeni reyon boş yere ya da sona; ürünü kalmayan eski Orion reyonu kalkar
            foreach (var y in yeni.Where(y => !a.Groups.Any(g => Ayni.Equals(g, y.Ad))))
            {
                int i = a.Groups.IndexOf(".");
                if (i >= 0) a.Groups[i] = y.Ad; else a.Groups.Add(y.Ad);
                r.Yeni++;
            }
            foreach (var ad in yonetilen.Where(g => !Yeni(g) && !grup.Values.Contains(g, Ayni)))
            {
                int i = a.Groups.FindIndex(g => Ayni.Equals(g, ad));
                if (i >= 0) a.Groups[i] = ".";
            }
        }
        catch { try { tx.Rollback(); } catch { } throw; }

        a.X ??= new Dictionary<string, string>();
        a.X["orionReyon"] = string.Join("|", yeni.Select(y => y.No + "=" + y.Ad));
        Repo.SaveSettings(a);
        return r;
    }
}
