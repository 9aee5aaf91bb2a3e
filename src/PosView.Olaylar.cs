/*
 * Wires the sales screen's controls to their actions, routing most handlers through Guard. In
 * SiparisModu the subtotal, cash and credit buttons act on the table order instead of the sale.
 * Search text and page number are shared state that the search and paging handlers update before
 * redrawing with RenderGrid. e-Belge work and GİB status queries run on a background task and then
 * reload the open list sheet and show a result card. The rest is static tables for key captions,
 * colours and columns, plus helpers that pad 32-column text lines, parse dates and ranges, write
 * gzip text and audit a comma-separated receipt file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaLin
{
    /// <summary>
    /// Satış ekranı: ürün araması, tuş ızgarası ve fonksiyon tuşları.
    /// </summary>
    public partial class PosView : Control
    {
        bool KeySoundEnabled() => A != null && A.O("keySound");

        Ayarlar GetAyarlar() => A;
        void OnCleanMode(object? s, EventArgs e) => CleanMode();
        /// <summary>
        /// A zero or negative total sets Oran to -1 and the percentage to 0, so nothing is divided
        /// by zero. For example, 250 of 1000 records gives Oran 0.25 and "%25", and the integer
        /// percentage truncates. Nothing is updated while updCard is hidden.
        /// </summary>
        void OnUpdateProgress(int n0, int t0) => UI(() => { if (!updCard.Visible) return;
            updCard.Oran = t0 > 0 ? (float)n0 / t0 : -1; updCard.BarMetin = $"{n0:N0} / {t0:N0} kayıt  ·  %{(t0 > 0 ? n0 * 100 / t0 : 0)}"; updCard.Invalidate(); });
        /// <summary>
        /// A null message means the register is finishing the receipt, so the alert is hidden and a
        /// wait message is shown. Any other message opens a danger alert with duration 0 and extra
        /// lines warning that payment was already taken.
        /// </summary>
        void OnOkcMessage(string? m) => UI(() => {
            if (m == null) { HideAlert(); SetDisp("Fiş tamamlanıyor", "Lütfen bekleyin", "…"); return; }
            ShowAlert("ÖKC: " + m, BK.Danger, 0);
            alertCard.S2 = "Ödeme alındı, fiş kasada kesildi — ödemeyi TEKRAR YAPMAYIN."; alertCard.S3 = "Bu kart, kasa fişi tamamlayınca kendiliğinden kapanır"; alertCard.Invalidate();
        });
        void OnRemoteClick(object? s, EventArgs e) => Remote();
        void OnReportsClick(object? s, EventArgs e) => Guard(ReportMenu);
        void OnOpsClick(object? s, EventArgs e) => Guard(OpsMenu);
        void OnKasaClick(object? s, EventArgs e) => KasaPaneli();
        void OnBelgeClick(object? s, EventArgs e) => Guard(BelgeMenu);
        void OnCustClick(object? s, EventArgs e) => Guard(CustButton);
        void OnHeldClick(object? s, EventArgs e) => Guard(HeldMenu);
        void OnMasaClick(object? s, EventArgs e) => Guard(MasaTusu);
        void OnLineClick(int i) => Guard(() => LineClick(i));
        /// <summary>
        /// These three buttons have two meanings. In SiparisModu they act on the table order (note,
        /// save, guest count); otherwise they run subtotal, cash payment and the credit menu.
        /// </summary>
        void OnSubClick(object? s, EventArgs e) => Guard(() => { if (SiparisModu) AdisyonNotu(); else Key("sub"); });
        void OnCashClick(object? s, EventArgs e) => Guard(() => { if (SiparisModu) MasayaKaydet(); else Pay("NAKIT", "NAKİT", null, -1, "", false); });  // Adisyon: KAYDET · Kasa: NAKİT
        void OnCreditClick(object? s, EventArgs e) => Guard(() => { if (SiparisModu) KisiSayisi(); else CreditMenu(); });
        /// <summary>
        /// The trimmed text is compared with the stored search, so an unchanged query (for example
        /// one with only added trailing spaces) does not redraw. A new query resets page to 0
        /// because the old page index belongs to the previous results.
        /// </summary>
        void OnSearchChanged(object? s, EventArgs e) { var q = searchBox.Box.Text.Trim(); if (q == search) return; search = q; page = 0; RenderGrid(); }
        /// <summary>
        /// Only a left click opens product search, and only with a signed-in user or in TestMode.
        /// </summary>
        void OnGridMouse(object? s, MouseEventArgs e) { if (e.Button == MouseButtons.Left && (user != null || TestMode)) Guard(UrunArama); }
        /// <summary>
        /// page never goes below zero here.
        /// </summary>
        void OnPrevPage(object? s, EventArgs e) { if (page > 0) { page--; RenderGrid(); } }
        void OnNextPage(object? s, EventArgs e) { page++; RenderGrid(); }
        void OnParaKapat(object? s, EventArgs e) => ParaKapat();
        void OnParaKapatAlt(object? s, EventArgs e) => ParaKapat();
        void OnAlertClick(object? s, EventArgs e) => HideAlert();
        /// <summary>
        /// The flag is set before PlaceLockCard runs, so the placement already sees the card as
        /// dismissed.
        /// </summary>
        void DismissLockCard() { lockDismissed = true; PlaceLockCard(); Toast("Kilit kartı kapatıldı. Satış, bağlantı kurulunca açılır; menüler kullanılabilir.", BK.Info, 4000); }
        /// <summary>
        /// Yields depth-first, each child before its own descendants, so a control tree of any
        /// depth is flattened through nested iterators.
        /// </summary>
        internal static IEnumerable<Control> AllControls(Control c) { foreach (Control ch in c.Controls) { yield return ch; foreach (var d in AllControls(ch)) yield return d; } }
        /// Denetimi ızgaradaki sütun/satır konumuna yerleştirir.
        static void Yerlestir(Control? b, int col, float row, [Optional, DefaultParameterValue(1f)] float rs, [Optional, DefaultParameterValue(1)] int cs, ref IzgaraOlcusu a)
        { if (b == null) return; int x = a.pad + (int)(col * (a.cw + a.gap)), y = a.pad + (int)(row * (a.ch + a.gap));
            // Spanned cells include the gaps between them. With pad 4, cw 100 and gap 6, column 2
            // starts at x = 4 + 2·106 = 216, and a two-column span is 2·100 + 6 = 206 wide.
            // Fractional rows and row spans are truncated to int only after scaling. Btn controls
            // get square corners.
            int w = (int)(cs * a.cw + (cs - 1) * a.gap), h = (int)(rs * a.ch + (rs - 1) * a.gap); b.SetBounds(x, y, w, h); b.Visible = true; if (b is Btn bb) bb.Radius = 0f; }
        internal static string GibDurumYazi(EBelge.Kayit k) => EBelge.DurumYazi(k);
        void DurumSor(ListSheet sh, List<EBelge.Kayit> hangi, bool elle)
        {
            // In TestMode, or when e-Belge is inactive, nothing is queried. The error and
            // empty-list messages appear only for a manual request (elle), so automatic calls stay
            // silent.
            if (TestMode || !EBelge.Aktif(A)) { if (elle) sh.ShowError("Ayarlar › e-Belge › Entegratör bilgilerini girin"); return; }
            if (hangi.Count == 0) { if (elle) SonucKart(true, "GİB durumu", "Durumu sorulacak gönderilmiş fatura yok.\nGönderilen faturaların hepsi GİB'e iletilmiş görünüyor.", 5000); return; }
            // A is read into a local before the task starts, so the background query uses that
            // settings object.
            var a = A;
            Task.Run(() =>
            {
                var (ok, mesaj, toplam, yeni) = EBelge.DurumSorgula(a, hangi);
                UI(() =>
                {
                    // The sheet may have been closed while the query ran, so it is reloaded only
                    // if not disposed. Newly found problems take precedence over a failure
                    // message, and a failure is shown only for manual requests.
                    if (!sh.IsDisposed) sh.Reload();
                    if (yeni.Count > 0) GibSorunKart(yeni);
                    else if (!ok && elle) SonucKart(false, "GİB durumu alınamadı", mesaj, 0);
                });
            });
        }
        void EBelgeIsi(ListSheet sh, string bekle, Func<(bool ok, string m)> is_, bool gonderim = false)
        {
            // The waiting toast appears immediately, before the work starts on a background task.
            Toast(bekle, BK.Info, 2500);
            Task.Run(() =>
            {
                (bool ok, string m) r;
                // An exception becomes a failed result carrying its message, so the continuation
                // always runs and reports it.
                try { r = is_(); } catch (Exception e) { r = (false, e.Message); }
                UI(() =>
                {
                    if (!sh.IsDisposed) sh.Reload();
                    // Running out of credit is checked before the generic failure card. A
                    // successful send is followed by a non-manual status query, which shows
                    // nothing when there is nothing to report.
                    if (!r.ok && EBelge.KontorBitti) KontorBittiUyar();
                    else if (!r.ok) SonucKart(false, "İşlem yapılamadı", r.m, 0);
                    else if (gonderim) DurumSor(sh, EBelge.DurumuBekleyenler(A, 7), false);  // ardına DURUM SOR
                    else SonucKart(true, "Tamam", r.m, 6000);
                });
            });
        }
        /// "başlangıç-bitiş" aralığı: 0 &lt; a ≤ b ≤ 65535
        internal static bool AralikOku(string[] v, out int a, out int b) { b = 0; return int.TryParse(v[0], out a) && int.TryParse(v[1], out b) && a > 0 && b >= a && b <= 65535; }
        /// 6 ya da 8 haneli tarih: ddMMyy / ddMMyyyy
        internal static bool TarihOku(string s, out DateTime d) { var ham = new string((s ?? "").Where(char.IsDigit).ToArray());
            // Non-digit characters are removed first, so separators do not matter. Exactly six
            // digits use the two-digit-year pattern, and any other length is tried as ddMMyyyy, so
            // seven digits fail.
            return DateTime.TryParseExact(ham, ham.Length == 6 ? "ddMMyy" : "ddMMyyyy", null, DateTimeStyles.None, out d); }
        /// <summary>
        /// Only the message part is filled; the other parts are null and false.
        /// </summary>
        internal static (string? a, string? b, Func<Okc.OkcResult>? c, bool d) RaporYok() => ("Bu rapor yalnız İnPOS yazarkasa bağlıyken alınır", null, null, false);
        /// <summary>
        /// Fits a left and a right text into one 32-character line. If they fit, spaces fill the
        /// gap: 5 + 5 characters get 22 spaces. Otherwise the left text is cut to leave one space
        /// before the right: 30 + 5 becomes 26 + 1 + 5. A right text of 32 or more characters keeps
        /// only a space before it.
        /// </summary>
        internal static string Satir32(string l, string r) => l.Length + r.Length < 32 ? l + new string(' ', 32 - l.Length - r.Length) + r : l[..Math.Max(0, 32 - r.Length - 1)] + " " + r;
        /// <summary>
        /// Unlike Satir32 this never truncates; at least one space separates the parts, so a long
        /// pair gives a line over 32 characters.
        /// </summary>
        internal static string SatirAra(string l, string r) => l + new string(' ', Math.Max(1, 32 - l.Length - r.Length)) + r;
        /// <summary>
        /// b is assigned first because &amp;&amp; may skip the second RTarih call. An end date
        /// before the start fails.
        /// </summary>
        internal static bool TarihAraligi(string[] v, out DateTime a, out DateTime b) { b = default; return RTarih(v[0], out a) && RTarih(v[1], out b) && b >= a; }
        /// <summary>
        /// Zero or negative quantities are ignored. Otherwise any pending entry is cleared before
        /// the quantity is stored as pendVoid, and the display shows it with up to three decimals
        /// and no trailing zeros.
        /// </summary>
        void VoidMiktar(decimal v) { if (v <= 0) return; ClearPend(); pendVoid = Fmt.R3(v); SetDisp("İPTAL · " + v.ToString("0.###", Fmt.Tr), "iptal edilecek ürünü okutun", ""); }
        static readonly string[] GeciciUst =
            ["Belge iptal edildi", "Bekletmeye alındı", "Geri alındı", "Ürün iptal", "Ürün bulunamadı",
             "Belge tipi", "Fiyat Tipi", "Plasiyer", "X RAPORU", "Z RAPORU", "Lisans kaydedildi", "ÖKC hatası"];
        static readonly string[] GeciciSol = ["Adisyon kaydedildi", "Masa boş bırakıldı", "Değişiklikler kaydedilmedi"];
        static readonly string ArabirimName = "InposArabirim";
        /// <summary>
        /// The decimal key "." is not in this set, though NumKeys has it.
        /// </summary>
        static readonly HashSet<string> RakamTuslari = ["0","1","2","3","4","5","6","7","8","9","00","bs","clr","enter"];
        static readonly Dictionary<string, string> KlasikRenk = new()
        {
            ["x"] = "#FF0A3C", ["look"] = "#0B5E6E", ["cust"] = "#2B2BE8", ["dsc"] = "#3A3A3A", ["dtl"] = "#3A3A3A",
            ["fdeg"] = "#2B2BE8", ["hold"] = "#2B2BE8", ["repeat"] = "#2B2BE8", ["ebelge"] = "#1279B5", ["amount"] = "#2B2BE8",
            ["void"] = "#FF0A3C", ["cancel"] = "#0A0A73", ["price"] = "#0A0A73", ["drawer"] = "#B8860B", ["qvoid"] = "#FF0A3C",
            ["stock"] = "#0B7A6E", ["docs"] = "#1279B5", ["plasiyer"] = "#2B2BE8", ["enter"] = "#FF0A3C", ["subbtn"] = "#0B4A36",
            ["cash"] = "#FF1F4B", ["other"] = "#3A3A3A", ["reports"] = "#2B2B2B", ["ops"] = "#2B2B2B", ["remote"] = "#E6E6E6"
        };
        static readonly Dictionary<string, string> KlasikMetin = new()
        {
            ["dsc"] = "-%", ["dtl"] = "-TL", ["x"] = "X", ["look"] = "FİYAT GÖR", ["cust"] = "MÜŞTERİ",
            ["void"] = "İPTAL", ["repeat"] = "TEKRAR", ["ebelge"] = "E-BELGE", ["qvoid"] = "MİKTAR İPTAL",
            ["hold"] = "BEKLETME", ["drawer"] = "ÇEKMECE AÇ", ["cancel"] = "BELGE İPTAL", ["price"] = "FİYAT TİPİ",
            ["stock"] = "STOK LİSTESİ", ["docs"] = "BELGE LİSTESİ", ["bs"] = "<- SİL", ["."] = ".", ["enter"] = "ENTER"
        };
        // Porsiyonlar PosView.RaporSiparis.cs'de (K/Ad): PorsiyonAd/PorsiyonUygula o tabloya göre.
        static readonly (string Ad, string Renk)[] MasaRenkleri =
            [("Sarı", "#FDE68A"), ("Yeşil", "#BBF7D0"), ("Mavi", "#BFDBFE"), ("Pembe", "#FBCFE8"),
             ("Mor", "#DDD6FE"), ("Turuncu", "#FED7AA"), ("Turkuaz", "#99F6E4"), ("Gri", "#D1D5DB")];
        /// <summary>
        /// Each entry pairs a key code with its caption; the "." key is captioned with a comma.
        /// </summary>
        static readonly (string k, string e)[] NumKeys =
        {
            ("7", "7"), ("8", "8"), ("9", "9"), ("bs", "⌫"),
            ("4", "4"), ("5", "5"), ("6", "6"), ("clr", "C"),
            ("1", "1"), ("2", "2"), ("3", "3"), ("enter", "ENTER"),
            ("0", "0"), ("00", "00"), (".", ",")
        };
        internal static readonly (string k, string e)[] FuncKeys =
        {
            ("x", "Miktar ×"), ("look", "Fiyat Gör"), ("cust", "Müşteri"), ("dsc", "İndirim %"), ("dtl", "İndirim ₺"),
            ("fdeg", "Fiyat Değiştir"), ("void", "Satır İptal"), ("cancel", "Belge İptal"), ("qvoid", "İptal"), ("pl", "Plasiyer"),
            ("stock", "Stok Listesi"), ("drawer", "Çekmece Aç"), ("price", "Fiyat Tipi"), ("ebelge", "e-Belge"), ("docs", "Belge Listesi"),
            ("repeat", "Tekrar")
        };
        /// <summary>
        /// Each accessor casts its row to Customer, so rows of any other type throw. Only the
        /// numeric Bakiye and Puan columns pass true, and their values go through T.Num.
        /// </summary>
        static readonly List<GCol> CustCols = new()
        {
            new GCol("Cari Kodu", o => ((Customer)o).Code, 1.2f, false),
            new GCol("Cari Adı", o => ((Customer)o).Name, 4f, false),
            new GCol("Telefon", o => ((Customer)o).Phone, 1.6f, false),
            new GCol("Bakiye", o => T.Num(((Customer)o).Balance), 1.3f, true),
            new GCol("Puan", o => T.Num(((Customer)o).Points), 1f, true)
        };
        class PromptState
        {
            public string Title = ""; public bool Mask; public Action<string>? OnEnter; public Action? OnCancel;
            public Action<Product>? OnProduct; public decimal? EnCok;
            public bool Tasti, MiktarOnay, Kilit;
        }
        sealed class SimDurum
        {
            public decimal ZToplam; public int ZAdet;
            public decimal GunToplam, GunNakit, GunKart, GunVeresiye; public int GunAdet, GunIptal, GunSatirIptal;
            public int Tamam, Istisna;
            public readonly List<string> Hatalar = new();
            public readonly Dictionary<string, int> Senaryo = new(), Uyari = new();
            public readonly List<double> Sure = new();
            /// <summary>
            /// Keeps at most 400 entries and drops later errors. Each entry reads "#customer
            /// [scenario] message", and optional data text from J.S has its newlines replaced by
            /// spaces so it stays on one indented line.
            /// </summary>
            public void H(int musteri, string sen, string m, object? veri = null)
            { if (Hatalar.Count < 400) Hatalar.Add($"#{musteri} [{sen}] {m}{(veri != null ? "\n      " + J.S(veri).Replace("\n", " ") : "")}"); }
        }
        static readonly Color EfYesil = T.C("#15803D");
        record Hit(Product P, decimal? Q);
        public static string SimOkcTipi = "SIMULATOR";
        internal static void GzipYaz(string dosya, IEnumerable<string> satirlar)
        {
            // File.Create overwrites an existing file. The using declarations dispose in reverse
            // order, flushing the writer, then the gzip stream, then the file.
            using var fs = File.Create(dosya);
            using var gz = new GZipStream(fs, CompressionLevel.Fastest);
            // Writes UTF-8 without a byte order mark and uses "\n" line endings whatever the
            // platform.
            using var w = new StreamWriter(gz, new UTF8Encoding(false)) { NewLine = "\n" };
            foreach (var s in satirlar) w.WriteLine(s);
        }
        internal static void KartCiz(LockCard k)
        {
            // Bitmap needs a positive size, so a zero-sized card still gets a 1×1 bitmap.
            using var bmp = new Bitmap(Math.Max(1, k.Width), Math.Max(1, k.Height));
            k.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
        }
        /// Sayı okunamazsa long.MinValue
        internal static long SayiOku(string s) => long.TryParse(s.Trim(), out long v) ? v : long.MinValue;
        /// <summary>
        /// Audits a comma-separated receipt file line by line. Per-receipt values are summed
        /// between a FIS or FAT line and its SON line, and notes are added on mismatches. Amounts
        /// are integers in hundredths and are shown divided by 100. With odemeli set, payment
        /// checks run and KRD amounts are also summed per trimmed code into a.krdKod.
        /// </summary>
        static (int fis, long toplam, long nakit, long kredi, string uyari) DosyaDenetle(string yol, bool odemeli, ref KrediKodlari a)
        {
            int fis = 0, bozuk = 0; long t = 0, n = 0, krd = 0, od = 0, kdvI = 0, sat = 0, iptC = 0, topT = 0, ind = 0; string fisId = "";
            int sira = 1; var n2 = new List<string>();
            // Lines are read with a.enc, and empty lines are skipped without being counted.
            foreach (var sx in File.ReadAllLines(yol, a.enc))
            {
                if (sx.Length == 0) continue;
                // A valid line has six fields, with "1" first and 12-character fourth and fifth
                // fields. Anything else counts as malformed, and its text is noted only while
                // fewer than five notes exist.
                var p = sx.Split(','); if (p.Length != 6 || p[0] != "1" || p[4].Length != 12 || p[5].Length != 12)
                { bozuk++; if (n2.Count < 5) n2.Add("biçim: " + sx); continue; }
                // sira grows by one for every well-formed line whether or not it matched, so after
                // one gap each later line also differs. With numbers 1, 3, 4, both 3 and 4 are
                // reported.
                if (int.TryParse(p[1], out int sn) && sn != sira && n2.Count < 5) n2.Add($"sıra {sn} (beklenen {sira})"); sira++;
                switch (p[3])
                {
                    // A new receipt takes the first six characters of field five as its id and
                    // resets the per-receipt sums. The file totals t, n and krd carry on across
                    // receipts.
                    case "FIS" or "FAT": fis++; fisId = p[5][..6]; iptC = sat = kdvI = od = topT = 0; ind = 0; break;
                    case "IND": ind += SayiOku(p[5]); if (!p[4].StartsWith("SNS ") && !p[4].StartsWith("TOP ") && n2.Count < 12) n2.Add("IND biçimi: " + sx); break;
                    // SAT and IPT amounts skip the first two characters of field five.
                    case "SAT": sat += SayiOku(p[5][2..]); break;
                    case "IPT": iptC += SayiOku(p[5][2..]); break;
                    case "TOP": topT = SayiOku(p[5]); t += topT; break;
                    case "NAK": od += SayiOku(p[5]); n += SayiOku(p[5]); break;
                    case "KRD": od += SayiOku(p[5]); krd += SayiOku(p[5]); if (odemeli) a.krdKod[p[4].Trim()] = a.krdKod.GetValueOrDefault(p[4].Trim()) + SayiOku(p[5]); break;
                    // Adds field four without its first two characters to field five, giving base
                    // plus tax.
                    case "KDV":   kdvI += SayiOku(p[4][2..]) + SayiOku(p[5]); break;
                    // Totals are compared by magnitude, so negative receipts pass. Sales 1000,
                    // voids 200 and discount 50 leave 750, which exceeds a total of 700 and is
                    // noted. Payments and VAT must each equal the total exactly, and these notes
                    // stop at 12.
                    case "SON":
                        if (odemeli && sat - iptC - ind > Math.Abs(topT) && n2.Count < 12) n2.Add($"fiş {fisId}: satış−iptal−indirim {(sat - iptC - ind) / 100m:N2} > toplam {topT / 100m:N2} (indirim satırı eksik)");
                        if (odemeli && od != Math.Abs(topT) && n2.Count < 12) n2.Add($"fiş {fisId}: ödeme {od / 100m:N2} ≠ toplam {topT / 100m:N2}");
                        if (kdvI != Math.Abs(topT) && n2.Count < 12) n2.Add($"fiş {fisId}: KDV matrah+vergi {kdvI / 100m:N2} ≠ toplam {topT / 100m:N2}"); break;
                    default: continue;
                }
            }
            // The warning starts with the malformed-line count when it is nonzero, followed by all
            // notes joined with " · ".
            return (fis, t, n, krd, (bozuk > 0 ? bozuk + " satır biçim dışı. " : "") + string.Join(" · ", n2));
        }
    }
}
