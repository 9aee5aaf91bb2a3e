// FastReport yerine geçen kitaplığın Report sınıfı: veri ve parametre kaydı, Save/Load (Frx.cs),
// Prepare (bantları sayfalara dizer, [Tablo.Alan] ve [Parametre] ifadelerini doldurur) ve Export.
using System.Data;
using System.Drawing;
using System.Text.RegularExpressions;
using FastReport.Data;
using FastReport.Export;
using FastReport.Preview;
using FastReport.Utils;

namespace FastReport
{
    public class Report : Base, IDisposable
    {
        readonly Dictionary<string, DataTable> tablolar = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, DataSourceBase> kaynaklar = new Dictionary<string, DataSourceBase>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, object> parametreler = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public NesneListesi<ReportPage> Pages { get; }
        public PreparedPages PreparedPages { get; private set; }

        public Report() { Pages = new NesneListesi<ReportPage>(this); }
        internal override IEnumerable<Base> Tumu() => base.Tumu().Concat(Pages.SelectMany(p => p.Tumu()));

        /// <summary>Kümedeki her tabloyu adıyla kaydeder; ifadeler ve DataBand kaynakları bu adlarla bulunur.</summary>
        public void RegisterData(DataSet data, bool enabled)
        {
            // The enabled argument is never read, so every table in the set can be used whatever
            // its value, while the real library leaves the tables disabled when it is false.
            foreach (DataTable t in data.Tables) tablolar[t.TableName] = t;
        }

        /// <summary>Kayıtlı tablonun veri kaynağı; kayıtlı değilse null.</summary>
        public DataSourceBase GetDataSource(string alias)
        {
            if (!tablolar.ContainsKey(alias)) return null;
            if (!kaynaklar.TryGetValue(alias, out var k)) kaynaklar[alias] = k = new DataSourceBase(alias);
            return k;
        }

        public void SetParameterValue(string complexName, object value) => parametreler[complexName] = value;

        public void Save(string fileName) => Frx.Yaz(this, fileName);

        public void Load(string fileName)
        {
            Pages.Clear();
            PreparedPages = null;
            Frx.Oku(this, fileName);
        }

        public bool Prepare()
        {
            var hazir = new PreparedPages();
            foreach (var p in Pages) Diz(p, hazir.Sayfalar);
            PreparedPages = hazir;
            return true;
        }

        public void Export(ExportBase export, Stream stream)
        {
            if (PreparedPages == null) Prepare();
            export.Export(this, stream);
        }

        public void Export(ExportBase export, string fileName)
        {
            using (var fs = File.Create(fileName)) Export(export, fs);
        }

        /// <summary>
        /// Dispose does nothing here, while the real report frees the objects it owns.
        /// </summary>
        public void Dispose() { }

        // ---------- Prepare: bantları sayfaya dizme ----------------------------------
        /// <summary>
        /// Başlık, her DataBand (başlığı, sonra tablosunun her satırı; kaynağı yoksa bir kez), özet sırasıyla basılır.
        /// Sınırsız yükseklikte tek sayfa içeriğe göre boylanır; değilse sığmayan bant yeni sayfaya geçer ve
        /// RepeatOnEveryPage başlığı orada yinelenir.
        /// </summary>
        void Diz(ReportPage p, List<HazirSayfa> sayfalar)
        {
            float mm = Units.Millimeters, x0 = p.LeftMargin * mm, y0 = p.TopMargin * mm;
            float sinir = (p.PaperHeight - p.BottomMargin) * mm;
            HazirSayfa sayfa = null;
            DataHeaderBand tekrar = null;
            float y = 0;
            bool bos = true;

            void YeniSayfa()
            {
                sayfa = new HazirSayfa { Genislik = p.PaperWidth * mm, Yukseklik = p.PaperHeight * mm };
                sayfalar.Add(sayfa);
                y = y0;
                if (tekrar != null) Bas(tekrar, null, 0);
                bos = true;
            }
            void Bas(BandBase b, DataTable tablo, int satir)
            {
                var (nesneler, yuk) = Olc(b, tablo, satir);
                if (!p.UnlimitedHeight && !bos && y + yuk > sinir) YeniSayfa();
                foreach (var n in nesneler) { n.Alan.Offset(x0, y); sayfa.Nesneler.Add(n); }
                y += yuk;
                bos = false;
            }

            YeniSayfa();
            if (p.ReportTitle != null) Bas(p.ReportTitle, null, 0);
            foreach (var b in p.Bands)
            {
                if (!(b is DataBand d)) { Bas(b, null, 0); continue; }
                DataTable tablo = null;
                if (d.DataSource != null && !tablolar.TryGetValue(d.DataSource.Name, out tablo))
                    throw new Exception(d.Name + ": veri kaynağı kayıtlı değil: " + d.DataSource.Name);
                var adet = tablo?.Rows.Count ?? 1;
                if (adet == 0) continue;
                if (d.Header != null) Bas(d.Header, tablo, 0);
                tekrar = d.Header != null && d.Header.RepeatOnEveryPage ? d.Header : null;
                for (var i = 0; i < adet; i++) Bas(d, tablo, i);
                tekrar = null;
            }
            if (p.ReportSummary != null) Bas(p.ReportSummary, null, 0);
            if (p.UnlimitedHeight) sayfa.Yukseklik = y + p.BottomMargin * mm;
        }

        /// <summary>
        /// Bandın nesnelerini doldurup ölçer (bant içi koordinatlar) ve bandın yüksekliğini verir. Büyüyen ya da
        /// küçülen nesnenin altındaki (yatayda çakışan) nesneler aynı miktar kayar.
        /// </summary>
        (List<HazirNesne>, float) Olc(BandBase b, DataTable tablo, int satir)
        {
            var l = new List<HazirNesne>();
            foreach (var o in b.Objects.OrderBy(o => o.Top))
            {
                var metin = Doldur(o, tablo, satir);
                var h = o.Height;
                if (o.CanGrow || o.CanShrink)
                {
                    var olcu = metin.Length == 0 ? 0f : Cizici.Yukseklik(o, metin);
                    if (o.CanGrow && olcu > h || o.CanShrink && olcu < h) h = olcu;
                }
                var ustler = l.Where(u => u.Kaynak.Top + u.Kaynak.Height <= o.Top + 0.01f
                                          && u.Kaynak.Left < o.Left + o.Width && o.Left < u.Kaynak.Left + u.Kaynak.Width).ToList();
                var kay = ustler.Count == 0 ? 0f : ustler.Max(u => u.Alan.Bottom - (u.Kaynak.Top + u.Kaynak.Height));
                l.Add(new HazirNesne { Kaynak = o, Metin = metin, Alan = new RectangleF(o.Left, o.Top + kay, o.Width, h) });
            }
            var yuk = b.Height;
            if (l.Count > 0)
            {
                yuk += l.Max(n => n.Alan.Bottom) - l.Max(n => n.Kaynak.Top + n.Kaynak.Height);
                if (!b.CanGrow) yuk = Math.Min(yuk, b.Height);
                if (!b.CanShrink) yuk = Math.Max(yuk, b.Height);
            }
            return (l, Math.Max(0f, yuk));
        }

        static readonly Regex Ifade = new Regex(@"\[([^\[\]]+)\]");

        /// <summary>
        /// [Tablo.Alan]: bandın kendi tablosundaysa o anki satır, başka tabloda ilk satır; [Ad]: parametre.
        /// Bilinmeyen ifade FastReport'taki gibi hata verir.
        /// </summary>
        string Doldur(TextObject o, DataTable tablo, int satir)
        {
            // Only [Table.Column] and [Parameter] are recognised, while the real library compiles
            // bracketed text as a full expression, so calculations or formats that work there
            // throw here.
            return Ifade.Replace(o.Text ?? "", m =>
            {
                var ad = m.Groups[1].Value.Trim();
                var nokta = ad.IndexOf('.');
                if (nokta > 0 && tablolar.TryGetValue(ad.Substring(0, nokta), out var t))
                {
                    var alan = ad.Substring(nokta + 1);
                    if (!t.Columns.Contains(alan)) throw new Exception(o.Name + ": alan yok: [" + ad + "]");
                    var i = t == tablo ? satir : 0;
                    return i < t.Rows.Count ? Convert.ToString(t.Rows[i][alan]) : "";
                }
                if (parametreler.TryGetValue(ad, out var v)) return Convert.ToString(v);
                throw new Exception(o.Name + ": tanımsız ifade: [" + ad + "]");
            });
        }
    }

    /// <summary>Hazır sayfadaki bir metin: doldurulmuş yazı ve sayfadaki yeri (96 dpi piksel).</summary>
    internal class HazirNesne
    {
        public TextObject Kaynak;
        public string Metin;
        public RectangleF Alan;
    }

    internal class HazirSayfa
    {
        public float Genislik, Yukseklik;
        public readonly List<HazirNesne> Nesneler = new List<HazirNesne>();
    }
}

namespace FastReport.Preview
{
    public class PreparedPages
    {
        internal readonly List<HazirSayfa> Sayfalar = new List<HazirSayfa>();
        public int Count => Sayfalar.Count;
    }
}
