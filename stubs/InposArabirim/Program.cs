// Stand-in for InposArabirim.exe, the bridge the till's ARABIRIM driver (src/Okc/InposOkc.cs) talks to over TCP.
// The real bridge sits between the till and an İnPOS register; this console program plays both and keeps the
// register's state in memory: receipts and invoices with their items, discounts and payments, the receipt / Z /
// EKÜ counters, the day's totals, the Z reports taken (fiscal memory) and the bridge status that
// {"Komut":"DURUM"} returns. It listens on 127.0.0.1 only (port from the first argument, default 6666).
// One request per connection: UTF-8 JSON without a terminator; the reply is one line ending in "\n":
// "#NNNN" (success with a number or data), "OK", or an error text. Report text lines are separated by CR so
// the reply stays a single line. What the register "prints" is written to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace InposArabirim
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 6666;
            var dinleyici = new TcpListener(IPAddress.Loopback, port);
            dinleyici.Start();
            Console.WriteLine("DINLIYOR 127.0.0.1:" + port);
            var kasa = new Kasa();
            while (true)
            {
                var c = dinleyici.AcceptTcpClient();
                new Thread(() => Hizmet(c, kasa)) { IsBackground = true }.Start();
            }
        }

        static void Hizmet(TcpClient c, Kasa kasa)
        {
            using (c)
            {
                try
                {
                    c.ReceiveTimeout = 30000;
                    var ns = c.GetStream();
                    string istek = JsonOku(ns);
                    if (istek == null) return;
                    string cevap;
                    lock (kasa) cevap = kasa.Isle(istek);
                    var b = Encoding.UTF8.GetBytes(cevap.Replace("\n", "\r") + "\n");
                    ns.Write(b, 0, b.Length);
                    ns.Flush();
                }
                catch (Exception ex) { Console.Error.WriteLine("HATA " + ex.Message); }
            }
        }

        /// <summary>İstek sonlandırıcısız gelir: tek bir JSON nesnesi tamamlanana kadar okunur.</summary>
        static string JsonOku(Stream s)
        {
            var ms = new MemoryStream();
            var buf = new byte[4096];
            int derinlik = 0; bool metin = false, kacis = false, basladi = false;
            while (true)
            {
                int n = s.Read(buf, 0, buf.Length);
                if (n <= 0) return null;
                ms.Write(buf, 0, n);
                for (int i = 0; i < n; i++)
                {
                    char ch = (char)buf[i];
                    if (metin) { if (kacis) kacis = false; else if (ch == '\\') kacis = true; else if (ch == '"') metin = false; continue; }
                    if (ch == '"') metin = true;
                    else if (ch == '{') { derinlik++; basladi = true; }
                    else if (ch == '}' && --derinlik == 0 && basladi) return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }
    }

    /// <summary>Yazarkasanın kendi tuttukları.</summary>
    public class Kasa
    {
        bool bagli = true, esli = true, esleme;
        string sicil = "SD0000000000", ip = "127.0.0.1", cihazPort = "59000", uygulamaNo = "1";
        int fisNo, zNo = 1, ekuNo = 1;
        int gFis, gFatura;
        long gToplam, gNakit, gKart, gDiger;
        readonly int[] kdv = { 1, 20, 10, 20, 10, 0, 0, 20 };   // kısım 1-8
        readonly List<(int z, DateTime t, string metin)> maliBellek = new List<(int, DateTime, string)>();
        readonly List<(int eku, int z, int fis)> ekuKayit = new List<(int, int, int)>();

        static string Para(long k) => (k / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
        static void Bas(string baslik, string metin) => Console.WriteLine("----- " + baslik + " -----\n" + metin.TrimEnd() + "\n");

        public string Isle(string json)
        {
            using (var d = JsonDocument.Parse(json))
            {
                var r = d.RootElement;
                if (r.TryGetProperty("Komut", out var k)) return Komut(k.GetString() ?? "", r);
                string tip = Al(r, "BelgeTipi");
                if (!bagli) return "Cihaz Bağlantısı yok: arabirim yazarkasaya bağlı değil.";
                switch (tip)
                {
                    case "0": case "1": case "2": case "3": return Satis(r, tip);
                    case "X": Bas("X RAPORU", GunMetni()); return "OK";
                    case "Z": return Z();
                    case "K": return Kopya(Al(r, "FisNo"));
                    case "CZ": return "#" + zNo;
                    case "ZD": return Veri(maliBellek.Where(x => x.z.ToString() == Al(r, "FisNo")));
                    case "FZ":
                    {
                        var p = Al(r, "FisNo").Split('|');
                        if (p.Length != 2 || !int.TryParse(p[0], out var z1) || !int.TryParse(p[1], out var z2)) return "Z aralığı geçersiz.";
                        return Veri(maliBellek.Where(x => x.z >= z1 && x.z <= z2));
                    }
                    case "FD":
                    {
                        var p = Al(r, "FisNo").Split('|');
                        if (p.Length != 2 || !DateTime.TryParseExact(p[0], "yyyyMMdd", null, DateTimeStyles.None, out var t1)
                            || !DateTime.TryParseExact(p[1], "yyyyMMdd", null, DateTimeStyles.None, out var t2)) return "Tarih aralığı geçersiz.";
                        return Veri(maliBellek.Where(x => x.t.Date >= t1 && x.t.Date <= t2));
                    }
                    case "EFT": Console.WriteLine("BANKA UYGULAMASI AÇILDI"); return "OK";
                    case "Y": Bas("BİLGİ", Al(r, "CariAdi")); return "OK";
                }
                return "Bilinmeyen belge tipi: " + tip;
            }
        }

        static string Al(JsonElement r, string ad) => r.TryGetProperty(ad, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()) ?? "" : "";
        static long Sayi(JsonElement r, string ad) => r.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

        static string Veri(IEnumerable<(int z, DateTime t, string metin)> kayit)
        {
            var m = string.Concat(kayit.Select(x => x.metin));
            return m.Length == 0 ? "Bu aralıkta Z raporu yok." : "#" + m.TrimEnd();
        }

        string Satis(JsonElement r, string tip)
        {
            var urunler = r.GetProperty("Urunler").EnumerateArray().ToList();
            if (urunler.Count == 0) return "Ürünsüz belge kapatılamaz.";
            var sb = new StringBuilder();
            long toplam = 0;
            foreach (var u in urunler)
            {
                string ad = Al(u, "UrunAdi");
                long miktar = Sayi(u, "Miktar"), fiyat = Sayi(u, "Fiyat"), tutar = Sayi(u, "Tutar"), ind = Sayi(u, "IndirimTutari");
                int dept = (int)Sayi(u, "Departman");
                if (string.IsNullOrWhiteSpace(ad)) return "Adı boş ürün satılamaz.";
                if (dept < 1 || dept > 8) return "«" + ad + "»: departman " + dept + " tanımlı değil.";
                if (miktar <= 0 || fiyat <= 0) return "«" + ad + "»: miktar / fiyat geçersiz.";
                if ((long)Math.Round(miktar * fiyat / 1000m, MidpointRounding.AwayFromZero) != tutar) return "«" + ad + "»: satır tutarı tutmuyor.";
                if (ind < 0 || ind >= tutar) return "«" + ad + "»: ürün indirimi geçersiz.";
                toplam += tutar - ind;
                sb.AppendLine(ad + "  %" + kdv[dept - 1] + "  *" + Para(tutar));
                if (miktar != 1000) sb.AppendLine("  " + (miktar / 1000m).ToString("0.###", CultureInfo.InvariantCulture) + " X " + Para(fiyat));
                if (ind > 0) sb.AppendLine("  İNDİRİM  -" + Para(ind));
            }
            long araInd = Sayi(r, "IndirimTutari");
            if (araInd < 0 || araInd >= toplam) return "Ara toplam indirimi geçersiz.";
            if (araInd > 0) sb.AppendLine("ARA TOPLAM İNDİRİMİ  -" + Para(araInd));
            toplam -= araInd;
            if (Sayi(r, "Tutar") != toplam) return "Belge tutarı satırlarla tutmuyor (" + Para(Sayi(r, "Tutar")) + " / " + Para(toplam) + ").";
            if (tip != "0")
            {
                var vkn = Al(r, "VknTckn");
                if (!(vkn.Length == 10 || vkn.Length == 11) || !vkn.All(char.IsDigit)) return "Fatura için VKN/TCKN 10 ya da 11 hane olmalı.";
                if (Al(r, "FisNo").Length == 0) return "Fatura numarası yok.";
            }
            long odenen = 0, nakitDisi = 0, nakit = 0, kart = 0, diger = 0;
            foreach (var o in r.GetProperty("Odemeler").EnumerateArray())
            {
                long t = Sayi(o, "Tutar"); int kredi = (int)Sayi(o, "KrediNo");
                if (t <= 0) return "Ödeme tutarı geçersiz.";
                odenen += t;
                if (kredi == 0) { nakit += t; sb.AppendLine("NAKİT  *" + Para(t)); continue; }
                nakitDisi += t;
                bool ticket = o.TryGetProperty("IsTicket", out var it) && it.GetBoolean();
                if (kredi == 9 || ticket) diger += t; else kart += t;
                sb.AppendLine((ticket ? "YEMEK KARTI" : kredi == 9 ? "DİĞER" : "KREDİ KARTI " + kredi + (Al(o, "BkmNo").Length > 0 ? " BKM " + Al(o, "BkmNo") : "")) + "  *" + Para(t));
            }
            if (nakitDisi > toplam) return "Nakit dışı ödeme belge tutarını aşıyor.";
            if (odenen < toplam) return "Ödeme eksik: " + Para(odenen) + " / " + Para(toplam);
            fisNo++;
            if (tip == "0") gFis++; else gFatura++;
            gToplam += toplam; gNakit += nakit - (odenen - toplam); gKart += kart; gDiger += diger;
            ekuKayit.Add((ekuNo, zNo, fisNo));
            var notlar = r.TryGetProperty("Notlar", out var nl) ? nl.EnumerateArray().Select(x => Al(x, "Note")).ToList() : new List<string>();
            Bas((tip == "0" ? "FİŞ" : "FATURA BİLGİ FİŞİ " + Al(r, "FisNo")) + " NO " + fisNo + " Z " + zNo,
                (notlar.Count > 0 ? "KASİYER: " + notlar[0] + "\n" : "") + (tip == "0" ? "" : Al(r, "CariAdi") + " " + Al(r, "VknTckn") + "\n")
                + sb + "TOPLAM  *" + Para(toplam) + (odenen > toplam ? "\nPARA ÜSTÜ  *" + Para(odenen - toplam) : ""));
            return "#" + fisNo.ToString("D4");
        }

        // Yazarkasanın Z verisi gibi: gün satır başında, son belge «Fiş No», ciro «NET CİRO» (PosView.ZOzet / Z kopyası okur)
        string GunMetni() =>
            DateTime.Now.ToString("dd.MM.yyyy") + "  SAAT: " + DateTime.Now.ToString("HH:mm") + "\n"
            + "Z NO: " + zNo + "  EKÜ NO: " + ekuNo + "  SİCİL: " + sicil + "\n"
            + "Fiş No: " + fisNo + "\n"
            + "FİŞ ADEDİ: " + gFis + "\nFATURA BİLGİ FİŞİ: " + gFatura + "\n"
            + "NAKİT: " + Para(gNakit) + "\nKREDİ KARTI: " + Para(gKart) + "\nDİĞER: " + Para(gDiger) + "\n"
            + "GÜNLÜK TOPLAM: " + Para(gToplam) + "\nNET CİRO  *" + Para(gToplam) + "\n";

        string Z()
        {
            var m = GunMetni();
            Bas("Z RAPORU", m);
            maliBellek.Add((zNo, DateTime.Now, m));
            int alinan = zNo;
            zNo++; fisNo = 0; gFis = gFatura = 0; gToplam = gNakit = gKart = gDiger = 0;
            return "#" + alinan;
        }

        string Kopya(string p)
        {
            var a = p.Split('|');
            if (a.Length != 3 || !int.TryParse(a[0], out var e) || !int.TryParse(a[1], out var z) || !int.TryParse(a[2], out var f)) return "Fiş kopyası için EKÜ / Z / fiş numarası eksik.";
            if (!ekuKayit.Contains((e, z, f))) return "EKÜ'de bu fiş yok.";
            Console.WriteLine("FİŞ KOPYASI EKÜ " + e + " Z " + z + " FİŞ " + f);
            return "OK";
        }

        string Komut(string komut, JsonElement r)
        {
            string mesaj = "";
            switch (komut)
            {
                case "DURUM": break;
                case "BAGLAN": bagli = true; mesaj = "Kasa bağlandı."; break;
                case "KES": bagli = false; mesaj = "Bağlantı kesildi."; break;
                case "ESLE": esleme = false; esli = true; mesaj = "Eşleşme tamam."; break;
                case "ESLEDURDUR": esleme = false; mesaj = "Eşleme durduruldu."; break;
                case "AYAR":
                    sicil = Al(r, "Sicil").Length > 0 ? Al(r, "Sicil") : sicil;
                    ip = Al(r, "Ip").Length > 0 ? Al(r, "Ip") : ip;
                    cihazPort = Al(r, "CihazPort").Length > 0 ? Al(r, "CihazPort") : cihazPort;
                    uygulamaNo = Al(r, "UygulamaNo").Length > 0 ? Al(r, "UygulamaNo") : uygulamaNo;
                    mesaj = "Ayarlar kaydedildi."; break;
                default:
                    return JsonSerializer.Serialize(new Dictionary<string, object> { ["ok"] = false, ["mesaj"] = "Bilinmeyen komut: " + komut });
            }
            return JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["ok"] = true, ["bagli"] = bagli, ["baglaniyor"] = false, ["kesik"] = !bagli, ["esleme"] = esleme,
                // stand-in'in lisansı yoktur
                ["lisans"] = false, ["esli"] = esli, ["esKod"] = esli ? 2 : 0, ["esKalan"] = 0, ["lisansGun"] = 0,
                ["deptler"] = string.Join(";", kdv.Select((v, i) => (i + 1) + ":" + v)), ["esMesaj"] = "",
                ["sicil"] = sicil, ["ip"] = ip, ["cihazPort"] = cihazPort, ["uygulamaNo"] = uygulamaNo,
                ["lisansHata"] = "Stand-in arabirimin lisansı yok.",
                ["baslik"] = bagli ? "Kasa bağlı" : "Bağlantı yok", ["mesaj"] = mesaj,
            });
        }
    }
}
