using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace OblaLin;

/// <summary>
/// Orion hareket dosyaları: Hr{ddMMyy}.{kasa} satışlar, Hi{ddMMyy}.{kasa} iptaller (iptal edilen belgeler ve sepet
/// iptalleri). Her gün veritabanındaki belgelerden baştan yazılır; kod sayfası 1254, satır sonu CRLF.
/// Satır: 1,&lt;sıra&gt;,&lt;kasa&gt;,&lt;TİP&gt;,&lt;alan 12&gt;,&lt;alan 12&gt; — sıra dosya boyunca 1'den artar, tutarlar kuruş
/// ("Noktalı format" seçeneğinde 0.00). Bir belge:
///   FIS|FAT  ddMMyyHHmmss               belge no(6) + ÖKC fiş no(6)
///   KSY      kasiyer kodu               kasiyer adı                 (programa özel; moveNoSpecial ile yazılmaz)
///   SAT      PLU / barkod               departman(2) + tutar(10)    her kalem (iptal edilen kalem de)
///   MIK      PLU / barkod               miktar (binde)
///   IPT      PLU / barkod               departman(2) + tutar(10)    fiş içinde iptal edilen kalem
///   IND|ART  "SNS "/"TOP " + kalem      tutar                       satır / ara toplam indirimi, arttırımı
///   TOP      ara toplam                 belge toplamı (iade eksi)
///   NAK      NAKIT                      net nakit (para üstü düşülmüş)
///   KRD      kredi kodu (2 hane)        tutar                       Repo.KrediKodu
///   KDV      oran(2) + matrah(10)       vergi                       matrah + vergi toplamı = |TOP|
///   SON      kalem sayısı               belge no
/// </summary>
public static class Hareket
{
    /// <summary>Hareket klasörü: ayar moveDir, boşsa DATA\HAREKET.</summary>
    public static string Klasor(Ayarlar a) =>
        string.IsNullOrWhiteSpace(a.XV("moveDir")) ? Klasorler.Hareket : a.XV("moveDir").Trim();

    static Encoding Kod => Encoding.GetEncoding(1254);
    static readonly object Kilit = new();

    /// <summary>Bugünün dosyalarını her satış / iptalden sonra yeniden yazar; hata satışı durdurmaz.</summary>
    public static void Anlik(Ayarlar a, LocalConfig cfg)
    {
        try { Uret(a, cfg, DateTime.Today, DateTime.Today); }
        catch (Exception ex) { Log.Write("HAREKET: " + ex.Message); }
    }

    /// <summary>bas..son günlerinin (ikisi dahil) Hr / Hi dosyalarını yazar; belgesi olmayan günün dosyası silinir.</summary>
    public static string Uret(Ayarlar a, LocalConfig cfg, DateTime bas, DateTime son)
    {
        if (Tanitim.Acik) return "Tanıtım modunda hareket dosyası yazılmaz.";   // kasanın dosyaları değişmez
        string dir = Klasor(a), kasa3 = Orion.Kasa3(a, cfg);
        Directory.CreateDirectory(dir);
        var sb = new StringBuilder();
        for (var g = bas.Date; g <= son.Date && (g - bas.Date).TotalDays <= 400; g = g.AddDays(1))
        {
            var docs = Repo.Docs(cfg.KasaNo, g, g.AddDays(1), 100000, true, false);
            var satis = docs.Where(d => !d.Cancelled).ToList();
            var iptal = docs.Where(d => d.Cancelled).Concat(Repo.SepetIptalleri(cfg.KasaNo, g, g.AddDays(1))).OrderBy(d => d.Ts).ToList();
            string hr = Path.Combine(dir, $"Hr{g:ddMMyy}.{kasa3}"), hi = Path.Combine(dir, $"Hi{g:ddMMyy}.{kasa3}");
            // Satış sonrası (arayüz) ile POS Online (arka plan) aynı günü aynı anda yazabilir.
            lock (Kilit)
            {
                Yaz(hr, Satirlar(a, kasa3, satis, true));
                Yaz(hi, Satirlar(a, kasa3, iptal, false));
            }
            if (satis.Count + iptal.Count > 0)
                sb.AppendLine($"{Path.GetFileName(hr)}: {satis.Count} belge · {Path.GetFileName(hi)}: {iptal.Count} iptal");
        }
        return sb.Length == 0 ? "Bu günlerde belge yok." : sb.Append("Klasör: " + dir).ToString();
    }

    static void Yaz(string yol, List<string> satirlar)
    {
        if (satirlar.Count == 0) { if (File.Exists(yol)) File.Delete(yol); return; }
        // Önce geçici dosyaya, sonra yerine: okuyan taraf yarım dosya görmez.
        File.WriteAllText(yol + ".tmp", string.Join("\r\n", satirlar) + "\r\n", Kod);
        if (File.Exists(yol)) File.Delete(yol);
        File.Move(yol + ".tmp", yol);
    }

    /// <summary>Belgelerin dosya satırları; odemeli=false (Hi) ödeme satırı yazmaz.</summary>
    internal static List<string> Satirlar(Ayarlar a, string kasa3, List<Doc> docs, bool odemeli)
    {
        bool nokta = a.O("moveDotFormat"), ozelYok = a.O("moveNoSpecial");
        var l = new List<string>();
        void S(string tip, string f4, string f5) => l.Add($"1,{l.Count + 1},{kasa3},{tip},{f4},{f5}");
        string T(decimal d) => nokta ? Fmt.F2(d) : ((long)Fmt.R2(d * 100)).ToString(Fmt.Inv);
        string N(string s) => Kes(s, 12).PadLeft(12);
        string M(string s) => Kes(s, 12).PadRight(12);
        string Dp(int dept) => (Math.Abs(dept) % 100).ToString("D2");
        foreach (var d in docs)
        {
            var rc = d.Rc; var calc = rc.Calc();
            int sign = d.Sign < 0 ? -1 : 1;
            string no = Fmt.No6(d.No), okc = new string((d.OkcNo ?? "").Where(char.IsDigit).ToArray());
            S(rc.Type == "FATURA" ? "FAT" : "FIS", d.Ts.ToString("ddMMyyHHmmss", Fmt.Inv), no + Kes(okc.PadLeft(6, '0'), 6, true));
            if (!ozelYok)
            {
                var ks = a.Cashiers.FirstOrDefault(c => string.Equals(c.Name, d.Cashier, StringComparison.OrdinalIgnoreCase));
                S("KSY", M(ks?.Code ?? ""), M(d.Cashier));
            }
            Entry? son = null; int kalem = 0;
            foreach (var e in rc.Entries)
            {
                if (e.K == "I")
                {
                    son = e; string kod = N(KalemKodu(e));
                    S("SAT", kod, Dp(e.Dept) + T(e.LineTotal).PadLeft(10));
                    S("MIK", kod, N(nokta ? Fmt.F3(e.Qty) : ((long)Fmt.R3(e.Qty * 1000)).ToString(Fmt.Inv)));
                    if (e.X) S("IPT", kod, Dp(e.Dept) + T(e.LineTotal).PadLeft(10)); else kalem++;
                }
                else if (e.K == "A" && e.Amt != 0)
                    S(e.Amt < 0 ? "IND" : "ART", (e.Sub || son == null ? "TOP " : "SNS ") + Kes(e.Sub || son == null ? "" : KalemKodu(son), 8).PadLeft(8),
                        N(T(Math.Abs(e.Amt))));
            }
            S("TOP", N(T(calc.Items)), N(T(sign * calc.Total)));
            if (odemeli)
                foreach (var (p, n) in Repo.NetOdemeler(rc, calc.Total))
                {
                    if (p.Type == "NAKIT") S("NAK", M("NAKIT"), N(T(n)));
                    else S("KRD", M(Repo.KrediKodu(p.Type, p.Bank).ToString("D2")), N(T(n)));
                }
            // KDV dilimleri: kalem brütleri belge toplamına oranlanır (Repo.KdvYaz gibi); kuruş farkı son dilime.
            var dilim = rc.Live.GroupBy(e => e.Vat).OrderBy(x => x.Key).ToList();
            decimal oran = calc.Items != 0 ? calc.Total / calc.Items : 0, kalan = calc.Total;
            for (int i = 0; i < dilim.Count; i++)
            {
                var th = i == dilim.Count - 1 ? kalan : Fmt.R2(dilim[i].Sum(e => e.LineTotal) * oran);
                kalan -= th;
                var kt = calc.VatBy.TryGetValue(dilim[i].Key, out var v) ? v : Fmt.R2(th - th / (1m + dilim[i].Key / 100m));
                S("KDV", Dp((int)dilim[i].Key) + T(th - kt).PadLeft(10), N(T(kt)));
            }
            S("SON", N(kalem.ToString()), N(no));
        }
        return l;
    }

    /// <summary>Kalemin dosyadaki kodu: PLU rakamları, yoksa barkod.</summary>
    static string KalemKodu(Entry e)
    {
        var plu = new string((e.Plu ?? "").Where(char.IsDigit).ToArray()).TrimStart('0');
        return (plu.Length > 0 ? plu : (e.Code ?? "")).Replace(",", " ");
    }

    static string Kes(string s, int n, bool sondan = false)
    {
        s = (s ?? "").Replace(",", " ");
        return s.Length <= n ? s : sondan ? s.Substring(s.Length - n) : s.Substring(0, n);
    }

    /// <summary>Aralıktaki günlerin klasörde var olan Hr / Hi dosyaları.</summary>
    public static List<string> Mevcutlar(Ayarlar a, LocalConfig cfg, DateTime bas, DateTime son)
    {
        string dir = Klasor(a), kasa3 = Orion.Kasa3(a, cfg);
        var l = new List<string>();
        for (var g = bas.Date; g <= son.Date && (g - bas.Date).TotalDays <= 400; g = g.AddDays(1))
            foreach (var on in new[] { "Hr", "Hi" })
            {
                var yol = Path.Combine(dir, $"{on}{g:ddMMyy}.{kasa3}");
                if (File.Exists(yol)) l.Add(yol);
            }
        return l;
    }

    /// <summary>Var olan dosyaları HAREKET\YDK\ altına zip olarak yedekler, sonra veritabanından yeniden yazar.</summary>
    public static string TekrarOlustur(Ayarlar a, LocalConfig cfg, DateTime bas, DateTime son)
    {
        if (Tanitim.Acik) return Uret(a, cfg, bas, son);   // tanıtımda yedek de alınmaz
        var mev = Mevcutlar(a, cfg, bas, son);
        string yedek = "";
        if (mev.Count > 0)
        {
            var ydk = Path.Combine(Klasor(a), "YDK");
            Directory.CreateDirectory(ydk);
            yedek = Path.Combine(ydk, $"HAREKET_{bas:yyyyMMdd}_{son:yyyyMMdd}_{DateTime.Now:yyyyMMddHHmmss}.zip");
            using var fs = File.Create(yedek);
            using var z = new ZipArchive(fs, ZipArchiveMode.Create);
            foreach (var f in mev)
            {
                using var hedef = z.CreateEntry(Path.GetFileName(f)).Open();
                using var kaynak = File.OpenRead(f);
                kaynak.CopyTo(hedef);
            }
        }
        var mesaj = Uret(a, cfg, bas, son);
        return (yedek.Length > 0 ? $"Eski dosyalar ({mev.Count}) yedeklendi: {yedek}\n" : "") + mesaj;
    }
}
