/*
 * Turns groups of choices into a menu sheet where each group becomes a titled card and each choice
 * a button in a grid. The constructor creates every button once and keeps it paired with its
 * Choice in _gruplar; Yerles recomputes the card rectangles and button bounds on each layout pass.
 * Mouse clicks and typed numbers both end in Sec, which closes on a choice with no action, asks
 * for a confirming tap when Confirm is set, or runs the action through Calistir. Typed digits
 * collect in _yazilan until Enter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>Modern menü: RaporMerkezSheet'in kart + MBtn düzeninde, her grup bir kart (ikon + başlık),
/// her seçenek bir MBtn. buyuk: ikon üstte iri karolar; değilse ikon solda alçak satır tuşları.
/// Seçeneğin numarası yazılıp ENTER'a basılınca da çalışır (ChoiceSheet gibi).</summary>
public class ModernMenuSheet : ModernSheet
{
    /// <summary>
    /// Each group keeps its icon, title and the buttons paired with their choices, so layout and
    /// number lookup both walk the groups in the order they were given.
    /// </summary>
    private readonly List<(string Ikon, string Baslik, List<(Choice c, MBtn b)> Ogeler)> _gruplar = new();
    private readonly bool _buyuk;
    private readonly float _tileW, _tileH;
    /// <summary>
    /// Digits typed since the last Enter; every Enter clears it, whether or not a choice matched.
    /// </summary>
    private string _yazilan = "";

    public ModernMenuSheet(string title, string ikon, string alt, List<(string Ikon, string Baslik, List<Choice> Ogeler)> gruplar,
        bool buyuk, float tileW, float tileH) : base(title, ikon, alt)
    {
        _buyuk = buyuk; _tileW = tileW; _tileH = tileH;
        foreach (var (gIkon, gBaslik, ogeler) in gruplar)
        {
            var l = new List<(Choice, MBtn)>();
            foreach (var c in ogeler)
            {
                var b = new MBtn(c.Text, Tur(c), c.Ikon)
                {
                    Sub = c.Sub ?? "", Yer = buyuk ? MY.UstOrta : MY.Sol, Selected = c.Selected, Enabled = !c.Disabled,
                    FontPx = buyuk ? 16.5f : 15f, SubPx = 11.5f, IkonPx = buyuk ? 24f : 19f, Radius = 12f, Zemin = Mo.Kart,
                };
                var cc = c;
                // Clicks go through Sec, so a click and a typed number behave the same way.
                b.Click += (s, e) => Sec(cc, b);
                l.Add((c, b));
                Controls.Add(b);
            }
            _gruplar.Add((gIkon, gBaslik, l));
        }
    }

    /// <summary>Seçeneğin türü: Ton önce gelir, sonra Kind (Primary mavi, Danger kırmızı, Violet koyu).</summary>
    private static MT Tur(Choice c) => (c.Ton ?? "") switch
    {
        "turuncu" => MT.Turuncu,
        "turkuaz" => MT.Teal,
        "kirmizi" => MT.Kirmizi,
        _ => c.Kind switch
        {
            BK.Primary => MT.Mavi,
            BK.Danger => MT.KirmiziDolu,
            BK.Violet => MT.Koyu,
            _ => MT.Kart,
        },
    };

    /// <summary>
    /// A choice without an action only closes the sheet; a Confirm choice runs only after the
    /// button's confirming second tap.
    /// </summary>
    private void Sec(Choice c, MBtn b)
    {
        if (c.Act == null) { Close(); return; }
        if (c.Confirm) { b.OnayliTik(() => Calistir(c)); return; }
        Calistir(c);
    }

    private void Calistir(Choice c)
    {
        // Eylem başka bir sheet açabilir; bu yüzden önce kapanılır.
        if (!c.KeepOpen) Close();
        Safe(c.Act);
    }

    protected override void Yerles(Rectangle r)
    {
        // Kartlar is rebuilt on every layout pass, so cards from an earlier size do not remain.
        Kartlar.Clear();
        int kp = T.P(16), bas = T.P(46), bos = T.P(10), kartBos = T.P(14);
        int tw = T.P(_tileW);
        int ic = r.Width - 2 * kp;
        // Column count is how many tiles plus gaps fit, at least 1; e.g. inner width 500, tile
        // 150, gap 10 gives (500 + 10) / (150 + 10) = 3 columns.
        int sutun = Math.Max(1, (ic + bos) / Math.Max(1, tw + bos));
        // Karolar sığmazsa yükseklikleri orantılı küçülür (en az %60).
        int satirTop = _gruplar.Sum(g => (g.Ogeler.Count + sutun - 1) / sutun);
        // Fixed height is each card's header and bottom padding, the gaps between cards, and the
        // gaps between rows inside the cards.
        int sabit = _gruplar.Count * (bas + kp) + (_gruplar.Count - 1) * kartBos + Math.Max(0, satirTop - _gruplar.Count) * bos;
        int th = T.P(_tileH);
        // When tiles do not fit, their height becomes the remaining height shared by all rows, but
        // never below 60% of the set height; e.g. height 100 with 300 px left for 5 rows gives
        // max(60, 60) = 60, so the content can still overflow.
        if (satirTop > 0 && sabit + satirTop * th > r.Height)
            th = Math.Max((int)(th * .6f), (r.Height - sabit) / satirTop);
        // Tile width is stretched to fill the inner width exactly, so tiles can be wider than the
        // requested tile width.
        int w = (ic - bos * (sutun - 1)) / sutun;
        int y = r.Y;
        foreach (var (gIkon, gBaslik, ogeler) in _gruplar)
        {
            int satir = (ogeler.Count + sutun - 1) / sutun;
            int kh = bas + satir * th + Math.Max(0, satir - 1) * bos + kp;
            Kartlar.Add((new Rectangle(r.X, y, r.Width, kh), gIkon, gBaslik));
            // Choices fill row by row: index i goes to column i % sutun and row i / sutun.
            for (int i = 0; i < ogeler.Count; i++)
                ogeler[i].b.SetBounds(r.X + kp + i % sutun * (w + bos), y + bas + i / sutun * (th + bos), w, th);
            y += kh + kartBos;
        }
    }

    public override bool HandleChar(char ch)
    {
        // Only digits are taken; any other character returns false and is left to the caller.
        if (char.IsDigit(ch)) { _yazilan += ch; return true; }
        return false;
    }

    public override bool HandleKey(Keys k)
    {
        if (k == Keys.Enter)
        {
            // The buffered text is compared with each enabled choice's No as a string, so "05"
            // does not match 5; Enter is consumed even when nothing matches.
            string no = _yazilan; _yazilan = "";
            foreach (var g in _gruplar)
                foreach (var (c, b) in g.Ogeler)
                    if (c.No > 0 && c.No.ToString() == no && b.Enabled) { Sec(c, b); return true; }
            return true;
        }
        return base.HandleKey(k);
    }
}
