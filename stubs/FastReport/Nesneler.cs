// FastReport yerine geçen kitaplığın nesne modeli: sayfa, bantlar, metin nesnesi, kenarlık, hizalar, birimler.
// Yalnız programın çağırdığı üyeler; ölçüler FastReport'taki gibi 96 dpi piksel, kağıt ölçüleri mm.
using System.Collections.ObjectModel;
using System.Drawing;
using FastReport.Data;

namespace FastReport
{
    /// <summary>Rapordaki her nesnenin tabanı: ad ve üst nesne.</summary>
    public abstract class Base
    {
        public string Name { get; set; } = "";
        public Base Parent { get; internal set; }

        /// <summary>Sınıf adından ("Text", "Data", "Page"…) rapor içinde eşsiz bir ad verir: Text1, Text2…</summary>
        public void CreateUniqueName()
        {
            var kok = GetType().Name;
            foreach (var son in new[] { "Object", "Band" }) if (kok.EndsWith(son) && kok != son) kok = kok.Substring(0, kok.Length - son.Length);
            if (kok == "ReportPage") kok = "Page";
            Base ust = this;
            while (ust.Parent != null) ust = ust.Parent;
            var adlar = new HashSet<string>(ust.Tumu().Where(b => b != this).Select(b => b.Name));
            var i = 1;
            while (adlar.Contains(kok + i)) i++;
            Name = kok + i;
        }

        /// <summary>Bu nesne ve altındakiler.</summary>
        internal virtual IEnumerable<Base> Tumu() { yield return this; }
    }

    /// <summary>Eklenen nesnenin üstünü kendi sahibine bağlayan liste.</summary>
    public class NesneListesi<T> : Collection<T> where T : Base
    {
        readonly Base sahip;
        internal NesneListesi(Base sahip) { this.sahip = sahip; }
        protected override void InsertItem(int index, T item) { item.Parent = sahip; base.InsertItem(index, item); }
    }

    public abstract class ComponentBase : Base
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public RectangleF Bounds
        {
            get => new RectangleF(Left, Top, Width, Height);
            set { Left = value.Left; Top = value.Top; Width = value.Width; Height = value.Height; }
        }
    }

    /// <summary>
    /// This enum has no Justify member, which the real HorzAlign has.
    /// </summary>
    public enum HorzAlign { Left, Center, Right }

    [Flags]
    public enum BorderLines { None = 0, Left = 1, Right = 2, Top = 4, Bottom = 8, All = 15 }

    public enum PageRange { All, Current, PageNumbers }

    /// <summary>
    /// Only Lines is kept here, while the real Border also carries colour, width and style.
    /// </summary>
    public class Border
    {
        public BorderLines Lines { get; set; }
    }

    public class TextObject : ComponentBase
    {
        public string Text { get; set; } = "";
        public Font Font { get; set; } = new Font("Arial", 10f);
        public HorzAlign HorzAlign { get; set; }
        public bool CanGrow { get; set; }
        public bool CanShrink { get; set; }
        public bool WordWrap { get; set; } = true;
        public Border Border { get; } = new Border();
    }

    public abstract class BandBase : ComponentBase
    {
        /// <summary>
        /// Bands hold only TextObject items here, while the real band holds any report component,
        /// such as pictures and lines.
        /// </summary>
        public NesneListesi<TextObject> Objects { get; }
        public bool CanGrow { get; set; }
        public bool CanShrink { get; set; }
        protected BandBase() { Objects = new NesneListesi<TextObject>(this); }
        internal override IEnumerable<Base> Tumu() => base.Tumu().Concat(Objects);
    }

    public class ReportTitleBand : BandBase { }
    public class ReportSummaryBand : BandBase { }
    public class DataHeaderBand : BandBase
    {
        public bool RepeatOnEveryPage { get; set; }
    }

    /// <summary>Bağlı tablonun her satırı için bir kez basılır; kaynağı yoksa bir kez.</summary>
    public class DataBand : BandBase
    {
        DataHeaderBand header;
        public DataSourceBase DataSource { get; set; }
        public DataHeaderBand Header
        {
            get => header;
            set { header = value; if (value != null) value.Parent = this; }
        }
        internal override IEnumerable<Base> Tumu() => header == null ? base.Tumu() : base.Tumu().Concat(header.Tumu());
    }

    public class ReportPage : Base
    {
        ReportTitleBand title;
        ReportSummaryBand summary;
        public float PaperWidth { get; set; } = 210f;
        public float PaperHeight { get; set; } = 297f;
        public float LeftMargin { get; set; } = 10f;
        public float RightMargin { get; set; } = 10f;
        public float TopMargin { get; set; } = 10f;
        public float BottomMargin { get; set; } = 10f;
        public bool UnlimitedHeight { get; set; }
        public NesneListesi<BandBase> Bands { get; }
        public ReportTitleBand ReportTitle { get => title; set { title = value; if (value != null) value.Parent = this; } }
        public ReportSummaryBand ReportSummary { get => summary; set { summary = value; if (value != null) value.Parent = this; } }
        public ReportPage() { Bands = new NesneListesi<BandBase>(this); }

        internal override IEnumerable<Base> Tumu()
        {
            var l = base.Tumu();
            if (title != null) l = l.Concat(title.Tumu());
            l = l.Concat(Bands.SelectMany(b => b.Tumu()));
            return summary == null ? l : l.Concat(summary.Tumu());
        }
    }
}

namespace FastReport.Data
{
    /// <summary>Kayıtlı bir tabloya adıyla bağlanan veri kaynağı; tablo Prepare anında adından bulunur.</summary>
    public class DataSourceBase
    {
        public string Name { get; }
        public DataSourceBase(string name) { Name = name; }
    }
}

namespace FastReport.Utils
{
    public static class Units
    {
        /// <summary>1 mm'nin 96 dpi piksel karşılığı.</summary>
        public const float Millimeters = 3.78f;
    }
}
