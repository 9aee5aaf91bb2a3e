// FastReport yerine geçen kitaplığın dizayn dosyası: raporu .frx benzeri XML olarak yazar ve geri okur
// (Report > ReportPage > bantlar > TextObject; öznitelik adları FastReport'unkiler gibi).
using System.Drawing;
using System.Globalization;
using System.Xml.Linq;

namespace FastReport
{
    internal static class Frx
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Yaz(Report r, string dosya)
        {
            var kok = new XElement("Report", new XAttribute("ReportInfo.Created", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss", Inv)));
            foreach (var p in r.Pages)
            {
                var pe = new XElement("ReportPage", Oz("Name", p.Name), Oz("PaperWidth", p.PaperWidth), Oz("PaperHeight", p.PaperHeight),
                    Oz("LeftMargin", p.LeftMargin), Oz("RightMargin", p.RightMargin), Oz("TopMargin", p.TopMargin), Oz("BottomMargin", p.BottomMargin),
                    Oz("UnlimitedHeight", p.UnlimitedHeight));
                if (p.ReportTitle != null) pe.Add(Bant(p.ReportTitle));
                foreach (var b in p.Bands) pe.Add(Bant(b));
                if (p.ReportSummary != null) pe.Add(Bant(p.ReportSummary));
                kok.Add(pe);
            }
            new XDocument(new XDeclaration("1.0", "utf-8", null), kok).Save(dosya);
        }

        static XAttribute Oz(string ad, object deger) =>
            new XAttribute(ad, deger is float f ? f.ToString("0.###", Inv) : deger is bool b ? (b ? "true" : "false") : deger.ToString());

        static XElement Bant(BandBase b)
        {
            var e = new XElement(b.GetType().Name, Oz("Name", b.Name), Oz("Height", b.Height), Oz("CanGrow", b.CanGrow), Oz("CanShrink", b.CanShrink));
            if (b is DataBand d)
            {
                if (d.DataSource != null) e.Add(Oz("DataSource", d.DataSource.Name));
                if (d.Header != null) e.Add(Bant(d.Header));
            }
            if (b is DataHeaderBand h) e.Add(Oz("RepeatOnEveryPage", h.RepeatOnEveryPage));
            foreach (var o in b.Objects)
                e.Add(new XElement("TextObject", Oz("Name", o.Name), Oz("Left", o.Left), Oz("Top", o.Top), Oz("Width", o.Width), Oz("Height", o.Height),
                    Oz("Border.Lines", o.Border.Lines), Oz("CanGrow", o.CanGrow), Oz("CanShrink", o.CanShrink), Oz("Text", o.Text ?? ""),
                    Oz("HorzAlign", o.HorzAlign), Oz("WordWrap", o.WordWrap), Oz("Font", Yazi(o.Font))));
            return e;
        }

        /// <summary>FastReport biçimi: "Arial, 9pt, style=Bold, Italic".</summary>
        static string Yazi(Font f) =>
            (string.IsNullOrEmpty(f.OriginalFontName) ? f.Name : f.OriginalFontName) + ", " + f.SizeInPoints.ToString("0.##", Inv) + "pt"
            + (f.Style == FontStyle.Regular ? "" : ", style=" + f.Style);

        static Font Yazi(string s)
        {
            var p = s.Split(new[] { ',' }, 3);
            var boy = p.Length > 1 ? float.Parse(p[1].Trim().Replace("pt", ""), Inv) : 10f;
            var stil = p.Length > 2 && p[2].Trim().StartsWith("style=") ? (FontStyle)Enum.Parse(typeof(FontStyle), p[2].Trim().Substring(6)) : FontStyle.Regular;
            return new Font(p[0].Trim(), boy, stil);
        }

        public static void Oku(Report r, string dosya)
        {
            var kok = XDocument.Load(dosya).Root;
            if (kok == null || kok.Name.LocalName != "Report") throw new Exception("Dizayn dosyası rapor değil: " + dosya);
            foreach (var pe in kok.Elements("ReportPage"))
            {
                var p = new ReportPage
                {
                    Name = S(pe, "Name"), PaperWidth = F(pe, "PaperWidth", 210), PaperHeight = F(pe, "PaperHeight", 297),
                    LeftMargin = F(pe, "LeftMargin", 10), RightMargin = F(pe, "RightMargin", 10),
                    TopMargin = F(pe, "TopMargin", 10), BottomMargin = F(pe, "BottomMargin", 10), UnlimitedHeight = B(pe, "UnlimitedHeight"),
                };
                r.Pages.Add(p);
                foreach (var be in pe.Elements())
                {
                    var b = Bant(be);
                    if (b is ReportTitleBand t) p.ReportTitle = t;
                    else if (b is ReportSummaryBand s) p.ReportSummary = s;
                    else if (b != null) p.Bands.Add(b);
                }
            }
        }

        static BandBase Bant(XElement e)
        {
            BandBase b;
            switch (e.Name.LocalName)
            {
                case "ReportTitleBand": b = new ReportTitleBand(); break;
                case "ReportSummaryBand": b = new ReportSummaryBand(); break;
                case "DataHeaderBand": b = new DataHeaderBand { RepeatOnEveryPage = B(e, "RepeatOnEveryPage") }; break;
                case "DataBand":
                    var d = new DataBand();
                    if (e.Attribute("DataSource") != null) d.DataSource = new Data.DataSourceBase(S(e, "DataSource"));
                    d.Header = e.Elements("DataHeaderBand").Select(h => (DataHeaderBand)Bant(h)).FirstOrDefault();
                    b = d;
                    break;
                // Any element other than these four band types gives null here, and Oku then drops
                // it; inside a band only TextObject children are read. Page headers, page footers,
                // pictures and other objects in a design file are therefore lost, whereas
                // FastReport itself loads those band and object types as well.
                default: return null;
            }
            b.Name = S(e, "Name"); b.Height = F(e, "Height", 0); b.CanGrow = B(e, "CanGrow"); b.CanShrink = B(e, "CanShrink");
            foreach (var oe in e.Elements("TextObject"))
            {
                var o = new TextObject
                {
                    Name = S(oe, "Name"), Left = F(oe, "Left", 0), Top = F(oe, "Top", 0), Width = F(oe, "Width", 0), Height = F(oe, "Height", 0),
                    Text = S(oe, "Text"), CanGrow = B(oe, "CanGrow"), CanShrink = B(oe, "CanShrink"), WordWrap = S(oe, "WordWrap") != "false",
                    HorzAlign = (HorzAlign)Enum.Parse(typeof(HorzAlign), S(oe, "HorzAlign", "Left")),
                };
                if (oe.Attribute("Font") != null) o.Font = Yazi(S(oe, "Font"));
                o.Border.Lines = (BorderLines)Enum.Parse(typeof(BorderLines), S(oe, "Border.Lines", "None"));
                b.Objects.Add(o);
            }
            return b;
        }

        static string S(XElement e, string ad, string vars = "") => (string)e.Attribute(ad) ?? vars;
        static float F(XElement e, string ad, float vars) => e.Attribute(ad) == null ? vars : float.Parse(S(e, ad), Inv);
        static bool B(XElement e, string ad) => S(e, ad) == "true";
    }
}
