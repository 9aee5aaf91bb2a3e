/*
 * Draws a string as seven-segment digits inside a rectangle, aligned to its right and bottom
 * edges. Draw sizes every glyph from the rectangle height and shrinks all sizes by one factor when
 * the string is too wide. It then walks the characters left to right, asks Seg for each of the
 * seven segment polygons, and fills each one with the lit or unlit brush according to Map. Dots
 * and commas become small squares that take less width than a digit.
 */
using System.Drawing;

namespace OblaLin;

/// <summary>7-segment LED hanelerini sağa yaslı çizer.</summary>
public static class SevenSeg
{
    /// <summary>
    /// Lit segments for each character. Any character not listed, including letters, is drawn with
    /// all seven segments unlit.
    /// </summary>
    static readonly Dictionary<char, string> Map = new()
    {
        ['0'] = "abcdef", ['1'] = "bc", ['2'] = "abged", ['3'] = "abgcd", ['4'] = "fgbc",
        ['5'] = "afgcd", ['6'] = "afgedc", ['7'] = "abc", ['8'] = "abcdefg", ['9'] = "abcdfg",
        ['-'] = "g", [' '] = ""
    };

    /// <summary>
    /// Returns a six-point hexagon for one segment of a glyph whose box is x, y, w, h with stroke
    /// t. The value b shortens each segment so that neighbours don't touch. Any letter other than
    /// a, b, d, e, f or g yields the lower-right segment.
    /// </summary>
    static PointF[] Seg(char s, float x, float y, float w, float h, float t)
    {
        var b = t * .18f;
        float mid = y + h / 2;
        PointF[] H(float x1, float x2, float yc) =>
        [
            new(x1, yc), new(x1 + t / 2, yc - t / 2), new(x2 - t / 2, yc - t / 2),
            new(x2, yc), new(x2 - t / 2, yc + t / 2), new(x1 + t / 2, yc + t / 2)
        ];
        PointF[] V(float xc, float y1, float y2) =>
        [
            new(xc, y1), new(xc + t / 2, y1 + t / 2), new(xc + t / 2, y2 - t / 2),
            new(xc, y2), new(xc - t / 2, y2 - t / 2), new(xc - t / 2, y1 + t / 2)
        ];
        return s switch
        {
            'a' => H(x + t / 2 + b, x + w - t / 2 - b, y + t / 2),
            'g' => H(x + t / 2 + b, x + w - t / 2 - b, mid),
            'd' => H(x + t / 2 + b, x + w - t / 2 - b, y + h - t / 2),
            'f' => V(x + t / 2, y + t / 2 + b, mid - b),
            'b' => V(x + w - t / 2, y + t / 2 + b, mid - b),
            'e' => V(x + t / 2, mid + b, y + h - t / 2 - b),
            _ => V(x + w - t / 2, mid + b, y + h - t / 2 - b)   // 'c'
        };
    }

    /// <summary>Örn. "666,00" — nokta da virgül olarak çizilir.</summary>
    public static void Draw(Graphics g, string text, Rectangle r, Color on, Color off)
    {
        if (r.Width <= 0 || r.Height <= 0)
        {
            return;
        }
        // Dots are turned into commas so both decimal styles draw the same square. Text with no
        // characters draws nothing.
        var arr = text.Replace('.', ',').ToCharArray();
        int digits = arr.Count(c => c != ',');
        int commas = arr.Length - digits;
        float h = r.Height;
        float dw = h * .52f, t = h * .12f, cw = h * .13f, sw = cw * 1.6f;
        // With height 100, a digit is 52 wide, the gap is 12 and a comma advances 24.4. "6,00" has
        // three digits and one comma, so the total is 156 + 24 + 24.4 = 204.4, and a rectangle 150
        // wide scales every size by about 0.73.
        float total = digits * dw + (digits - 1) * t + commas * (sw + t * .3f);
        if (total > r.Width)
        {   // sığmıyorsa oranı koruyarak daralt
            float k = r.Width / total;
            h *= k; dw *= k; t *= k; cw *= k; sw *= k; total = r.Width;
        }
        // Starting at Right minus total right-aligns the string, and Bottom minus h keeps the
        // possibly shrunken glyphs on the bottom edge.
        float x = r.Right - total, y = r.Bottom - h;
        using SolidBrush su = new(on), ss = new(off);
        foreach (char ch in arr)
        {
            if (ch == ',')
            {
                g.FillRectangle(su, x + t * .15f, y + h - cw, cw, cw);
                x += sw + t * .3f;
            }
            else
            {
                string on2 = Map.TryGetValue(ch, out var m) ? m : "";
                foreach (char s in "abcdefg")
                {
                    g.FillPolygon(on2.Contains(s) ? su : ss, Seg(s, x, y, dw, h, t));
                }
                x += dw + t;
            }
        }
    }
}
