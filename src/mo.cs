/*
 * Keeps a catalog of line-art icons, each written as a compact string of drawing commands on a 24
 * by 24 grid, and draws any of them scaled and centered into a caller's rectangle. It also holds
 * shared palette colors and helpers that paint backgrounds, soft shadows and rounded fills. The
 * name constants are the catalog's lookup keys, and several names share one key so they draw the
 * same icon. IkonCiz parses an entry command by command on every call and maps grid units to
 * pixels. ZeminBoya lets a control repaint its parent's background beneath itself when the parent
 * implements IZemin.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OblaLin
{
    /// <summary>Ortak ikon katalogu, renkler ve zemin cizimleri. Ikon adlari _simge tablosundaki anahtarlardir.</summary>
    public static class Mo
    {
        #region Dugum adi sabitleri
        /// <summary>
        /// Values are keys into _simge, not display text. Several pairs share a string (Paket and
        /// Kutu, Cikis and KullaniciDegis, Gonder and Kamyon and others), so those names draw the
        /// same icon.
        /// </summary>
        public const string Takvim = "takvim";
        public const string Sepet = "sepet";
        public const string Belge = "belge";
        public const string Izgara = "izgara";
        public const string Yazici = "yazici";
        public const string Goz = "goz";
        public const string Carpi = "carpi";
        public const string Kopya = "kopya";
        public const string Degis = "degis";
        public const string KartOdeme = "kart";
        public const string Indir = "indir";
        public const string Yukle = "yukle";
        public const string Kisi = "kisi";
        public const string Kisiler = "kisiler";
        public const string Yildiz = "yildiz";
        public const string Paket = "kutu";
        public const string Kutu = "kutu";
        public const string Anahtar = "anahtar";
        public const string Ayar = "ayar";
        public const string Kilit = "kilit";
        public const string KullaniciDegis = "cikis";
        public const string Cikis = "cikis";
        public const string Kulaklik = "kulaklik";
        public const string Yenile = "yenile";
        public const string Guc = "guc";
        public const string Ekran = "ekran";
        public const string GeriAl = "gerial";
        public const string HesapMak = "hesap";
        public const string Asagi = "asagi";
        public const string Liste = "liste";
        public const string Grafik = "grafik";
        public const string Madde = "liste"; // bir listenin maddesi
        public const string Sayfa = "sayfa";
        public const string Etiket = "etiket";
        public const string Bilgisayar = "dizustu";
        public const string Dizustu = "dizustu";
        public const string Klasor = "klasor";
        public const string Tik = "tik";
        public const string Sol = "sol";
        public const string Sag = "sag";
        public const string Sil = "sil";
        public const string Kitaplik = "katman";
        public const string Katman = "katman";
        public const string Gecmis = "gecmis";
        public const string Gonder = "kamyon";
        public const string Kamyon = "kamyon";
        public const string Banka = "cuzdan";
        public const string Cuzdan = "cuzdan";
        public const string Hediye = "hediye";
        public const string Veritabani = "veritabani";
        public const string Fis = "fis";
        public const string Yazarkasa = "yazarkasa";
        public const string Kasa = "kasa";
        public const string Para = "para";
        public const string ParaCikis = "paracikis";
        public const string Cekmece = "cekmece";
        public const string Bilet = "bilet";
        public const string BiletTik = "bilettik";
        public const string Banknot = "banknot";
        public const string CarpiDaire = "carpidaire";
        #endregion

        #region Katalogtan ikon cizme
        /// <summary>
        /// Returns true whatever the name; IkonCiz itself returns without drawing for a name that
        /// has no entry.
        /// </summary>
        public static bool IkonVar { get { return true; } }

        /// <summary>
        /// Each entry is semicolon-separated commands; the first token picks the shape and the rest
        /// are invariant-culture numbers in grid units. L polyline, P closed polygon, R x y w h
        /// radius, C cx cy r, E cx cy rx ry, A cx cy r start sweep, EA cx cy rx ry start sweep, B
        /// four bezier points, T cx cy inner outer count. Only one of each pair of aliased names
        /// can appear here: the initializer adds keys one by one, and a repeated key throws during
        /// type initialization.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _simge
            = new System.Collections.Generic.Dictionary<string, string>
        {
            { Takvim, "R 3 5 18 16 2.5;L 3 10 21 10;L 8 3 8 7;L 16 3 16 7" },
            { Sepet, "L 2 4 5 4 7.5 15 18.5 15 21 7.5 6 7.5;C 9 19.5 1.4;C 17.5 19.5 1.4" },
            { Belge, "R 5 3 14 18 2.5;L 9 8.5 15 8.5;L 9 12 15 12;L 9 15.5 13 15.5" },
            { Izgara, "R 4 4 6.5 6.5 1.3;R 13.5 4 6.5 6.5 1.3;R 4 13.5 6.5 6.5 1.3;R 13.5 13.5 6.5 6.5 1.3" },
            { Veritabani, "E 12 6 7 3;L 5 6 5 18;L 19 6 19 18;EA 12 12 7 3 0 180;EA 12 18 7 3 0 180" },
            { Fis, "P 6 3 18 3 18 21 16 19.5 14 21 12 19.5 10 21 8 19.5 6 21;L 9 8 15 8;L 9 12 15 12" },
            { Degis, "L 4 8 20 8;L 16 4 20 8 16 12;L 20 16 4 16;L 8 12 4 16 8 20" },
            { Goz, "B 2 12 6 5 18 5 22 12;B 2 12 6 19 18 19 22 12;C 12 12 3" },
            { Yazici, "L 7 9 7 3 17 3 17 9;R 3 9 18 8 2;R 7 14 10 7 1" },
            { Yazarkasa, "R 7 3 10 7 1.2;R 4 10 16 11 2;L 10 6.5 14 6.5;C 8.5 14 .5;C 12 14 .5;C 15.5 14 .5;L 8.5 17.5 15.5 17.5" },
            { Carpi, "L 6 6 18 18;L 18 6 6 18" },
            { Sil, "P 9 5 21 5 21 19 9 19 3 12;L 12.5 9.5 17 14.5;L 17 9.5 12.5 14.5" },
            { Grafik, "L 6 20 6 13;L 12 20 12 5;L 18 20 18 10" },
            { Kasa, "R 3 12 18 8 2;L 6 12 7.5 6 16.5 6 18 12;L 9 16 15 16;L 10.5 9 13.5 9" },
            { Para, "E 12 6 6.5 2.6;L 5.5 6 5.5 18;L 18.5 6 18.5 18;EA 12 10 6.5 2.6 0 180;EA 12 14 6.5 2.6 0 180;EA 12 18 6.5 2.6 0 180" },
            { ParaCikis, "E 10 6 6.5 2.6;L 3.5 6 3.5 18;L 16.5 6 16.5 11;EA 10 10 6.5 2.6 0 180;EA 10 14 6.5 2.6 60 120;EA 10 18 6.5 2.6 75 105;C 18 17 4;L 16 17 20 17" },
            { KartOdeme, "R 3 6 18 13 2.5;L 3 10.5 21 10.5;L 7 15 10.5 15" },
            { Cuzdan, "R 3 7 18 13 2.5;L 6 7 15.5 3.5 17 7;R 15 11.5 6 4 1.5" },
            { Cekmece, "P 3 13 6 5 18 5 21 13 21 19 3 19;L 3 13 8 13 9 16 15 16 16 13 21 13" },
            { Asagi, "L 12 4 12 15;L 7 10.5 12 15.5 17 10.5;L 5 20 19 20" },
            { Bilet, "R 3 7 18 10 2;L 9 7.5 9 9;L 9 11 9 13;L 9 15 9 16.5" },
            { BiletTik, "R 3 7 18 10 2;L 8.5 12 11 14.5 15.5 9.5" },
            { Banknot, "R 3 7 16 9 1.5;C 11 11.5 2;L 6.5 19.5 21 19.5 21 10.5" },
            { Yildiz, "P 12 3 14.8 8.8 21 9.6 16.5 14 17.6 20.3 12 17.3 6.4 20.3 7.5 14 3 9.6 9.2 8.8" },
            { Hediye, "R 4 9 16 4 1;L 6 13 6 20 18 20 18 13;L 12 9 12 20;B 12 9 9 3 4.5 5 8 9;B 12 9 15 3 19.5 5 16 9" },
            { Kisi, "C 12 8 4;B 4 20.5 4 14 20 14 20 20.5" },
            { Kisiler, "C 9 8 3.5;B 2.5 20 2.5 14.5 15.5 14.5 15.5 20;C 17.5 9 2.7;B 17.5 13.5 20 13.5 21.5 16 21.5 19" },
            { Anahtar, "A 16 8 4.3 110 285;L 13 11 5.5 18.5;C 5 19 .6" },
            { Kutu, "P 12 3 20 7.5 20 16.5 12 21 4 16.5 4 7.5;L 4 7.5 12 12 20 7.5;L 12 12 12 21" },
            { Katman, "P 12 3 21 8 12 13 3 8;L 3 12.5 12 17.5 21 12.5;L 3 16.5 12 21.5 21 16.5" },
            { GeriAl, "L 8 5 3.5 9.5 8 14;L 3.5 9.5 14.5 9.5;A 14.5 14.5 5 -90 180;L 14.5 19.5 9 19.5" },
            { Dizustu, "R 5 5 14 10 1.5;L 2.5 19 21.5 19" },
            { Ayar, "C 12 12 3;C 12 12 6.8;T 12 12 6.8 9.6 8" },
            { Ekran, "R 3 4 18 12 2;L 12 16 12 20;L 8 20 16 20" },
            { Kilit, "R 5 11 14 10 2;A 12 8.5 4 180 180;L 8 8.5 8 11;L 16 8.5 16 11;C 12 16 .8" },
            { Cikis, "L 10 4 5 4 5 20 10 20;L 10 12 21 12;L 17 8 21 12 17 16" },
            { Kulaklik, "A 12 12 8 180 180;R 3 12 4 6 1.5;R 17 12 4 6 1.5;B 19 18 19 21 16 21 13.5 21" },
            { Yenile, "A 12 12 8 -50 300;L 20.5 3.5 20.5 8.5 15.5 8.5" },
            { Guc, "A 12 13 7.5 -60 300;L 12 3 12 12" },
            { Kamyon, "R 2 7 11 9 1;L 13 10 18 10 21.5 13.5 21.5 16 13 16;C 7 17.5 1.8;C 17 17.5 1.8" },
            { CarpiDaire, "C 12 12 9;L 9 9 15 15;L 15 9 9 15" },
            { Tik, "L 5 12.5 10 17 19 7.5" },
            { Gecmis, "A 12 12 8.5 -150 320;L 12 7.5 12 12 15 14;L 3 5 4.5 9 8.5 8" },
            { HesapMak, "R 5 3 14 18 2;R 8 6 8 3.5 .6;C 9 13 .5;C 12 13 .5;C 15 13 .5;C 9 17 .5;C 12 17 .5;C 15 17 .5" },
            { Liste, "L 8 7 20 7;L 8 12 20 12;L 8 17 20 17;C 4.5 7 .5;C 4.5 12 .5;C 4.5 17 .5" },
            { Yukle, "L 12 16 12 4;L 7 9 12 4 17 9;L 4 16 4 20 20 20 20 16" },
            { Indir, "L 12 4 12 16;L 7 11 12 16 17 11;L 4 16 4 20 20 20 20 16" },
            { Klasor, "P 3 6 9 6 11 8.5 21 8.5 21 19 3 19" },
            { Etiket, "P 3 3 11 3 21 13 13 21 3 11;C 7.5 7.5 1.2" },
            { Sayfa, "P 6 3 14 3 19 8 19 21 6 21;L 14 3 14 8 19 8" },
            { Kopya, "R 8 8 12 13 2;L 15 4.5 5 4.5 5 15" },
            { Sol, "L 14.5 6 8.5 12 14.5 18" },
            { Sag, "L 9.5 6 15.5 12 9.5 18" },
        };

        /// <summary>ad'in simgesini 24x24 koordinatli cizim dizgesinden kutu icine, ortalanip olceklenerek cizer.</summary>
        public static void IkonCiz(Graphics g, string ad, RectangleF kutu, Color renk, float kalin = 1.8f)
        {
            string data;
            // A null, empty or unknown name draws nothing and throws nothing.
            if (string.IsNullOrEmpty(ad) || !_simge.TryGetValue(ad, out data)) return;
            // The scale fits the grid into the shorter side: a 48x32 box gives k = 32/24 ≈ 1.33.
            float k = Math.Min(kutu.Width, kutu.Height) / 24f;
            // A zero-width or zero-height box gives k = 0, so nothing is drawn.
            if (k <= 0f) return;
            // Centers the scaled square in the leftover space: for that 48x32 box at the origin,
            // ox = (48 − 32)/2 = 8 and oy = 0.
            float ox = kutu.X + (kutu.Width - 24f * k) / 2f, oy = kutu.Y + (kutu.Height - 24f * k) / 2f;
            // These local functions map grid coordinates to pixels; widths, heights and radii are
            // multiplied by k directly instead.
            float X(float m) { return ox + m * k; }
            float Y(float n) { return oy + n * k; }
            // Invariant culture keeps "2.5" parsing as two and a half even where the current
            // culture uses a comma for decimals.
            var cu = System.Globalization.CultureInfo.InvariantCulture;
            // The caller's smoothing mode is restored after all commands are drawn.
            var eskiK = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Stroke width grows with the scale but never drops below 1.25 px: the default 1.8 at
            // k = 0.5 would be 0.9, so 1.25 is used.
            using (var p = new Pen(renk, Math.Max(1.25f, kalin * k)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                foreach (string cm in data.Split(';'))
                {
                    // Repeated spaces are tolerated, and a command with no numbers is skipped; a
                    // token that is not a number makes float.Parse throw.
                    string[] e = cm.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (e.Length < 2) continue;
                    float[] a = new float[e.Length - 1];
                    for (int i = 1; i < e.Length; i++) a[i - 1] = float.Parse(e[i], cu);
                    switch (e[0])
                    {
                        // Values are read as x,y pairs and an odd trailing value is ignored. P
                        // joins the last point back to the first, while L leaves the path open.
                        case "L": case "P":
                            {
                                var n = a.Length / 2;
                                var nokta = new PointF[n];
                                for (int i = 0; i < n; i++) nokta[i] = new PointF(X(a[2 * i]), Y(a[2 * i + 1]));
                                // A single point cannot form a line, so it is silently dropped.
                                if (n >= 2)
                                { if (e[0] == "P") g.DrawPolygon(p, nokta); else g.DrawLines(p, nokta); }
                                break;
                            }
                        // Rectangle position and size are scaled, and so is the corner radius; the
                        // path is disposed right after stroking.
                        case "R":
                            { using (var q = T.Round(new RectangleF(X(a[0]), Y(a[1]), a[2] * k, a[3] * k), a[4] * k)) g.DrawPath(p, q); break; }
                        case "C":
                            {
                                // A radius under one grid unit becomes a filled dot whose radius
                                // is the larger of 1.9·r·k and 0.6 of the pen width. For r = .5, k
                                // = 1 and the default pen: max(0.95, 1.08) = 1.08 px, so the dot
                                // is 2.16 px wide. Larger radii are stroked as circles.
                                if (a[2] < 1f)
                                {
                                    using (var f = new SolidBrush(renk))
                                    {
                                        // cap is already in pixels, so it is subtracted after X
                                        // and Y rather than inside them.
                                        var cap = Math.Max(a[2] * k * 1.9f, p.Width * 0.6f);
                                        g.FillEllipse(f, X(a[0]) - cap, Y(a[1]) - cap, 2 * cap, 2 * cap);
                                    }
                                }
                                else g.DrawEllipse(p, X(a[0] - a[2]), Y(a[1] - a[2]), 2 * a[2] * k, 2 * a[2] * k);
                                break;
                            }
                        // The bounding box starts at the center minus each radius, so rx and ry
                        // can differ.
                        case "E": g.DrawEllipse(p, X(a[0] - a[2]), Y(a[1] - a[3]), 2 * a[2] * k, 2 * a[3] * k); break;
                        // Angles are in degrees and are not scaled. Sweeps run clockwise on
                        // screen, so Kilit's start 180 with sweep 180 passes through 270 and draws
                        // the upper half, the lock's shackle.
                        case "A": g.DrawArc(p, X(a[0] - a[2]), Y(a[1] - a[2]), 2 * a[2] * k, 2 * a[2] * k, a[3], a[4]); break;
                        // Like A but with separate radii; a start of 0 with a sweep of 180 draws
                        // the lower half, giving the front rims of the stacked disks in Veritabani
                        // and Para.
                        case "EA": g.DrawArc(p, X(a[0] - a[2]), Y(a[1] - a[3]), 2 * a[2] * k, 2 * a[3] * k, a[4], a[5]); break;
                        // Needs exactly eight numbers: start point, two control points, end point.
                        case "B": g.DrawBezier(p, X(a[0]), Y(a[1]), X(a[2]), Y(a[3]), X(a[4]), Y(a[5]), X(a[6]), Y(a[7])); break;
                        case "T":
                            {
                                // Draws count evenly spaced rays from the inner to the outer
                                // radius, starting on the +x axis. Ayar's "T 12 12 6.8 9.6 8"
                                // gives eight teeth 45 degrees apart.
                                for (int i = 0; i < (int)a[4]; i++)
                                {
                                    var ac = 2 * Math.PI * i / a[4];
                                    g.DrawLine(p, X(a[0] + a[2] * (float)Math.Cos(ac)), Y(a[1] + a[2] * (float)Math.Sin(ac)), X(a[0] + a[3] * (float)Math.Cos(ac)), Y(a[1] + a[3] * (float)Math.Sin(ac)));
                                }
                                break;
                            }
                    }
                }
                // Command letters not handled by the switch fall through without drawing.
                g.SmoothingMode = eskiK;
            }
        }
        #endregion

        #region Ortak renkler ve cizim
        /// <summary>
        /// Palette values are created once when the class is first used; readonly stops callers
        /// from reassigning them.
        /// </summary>
        public static readonly Color Bg = T.C("#EDF2F9");
        public static readonly Color Ust = T.C("#F7FAFE");
        public static readonly Color Kart = T.C("#F6F9FD");
        public static readonly Color Beyaz = Color.White;
        public static readonly Color Cizgi = T.C("#D9E2EE");
        public static readonly Color Yazi = T.C("#12213D");
        public static readonly Color Soluk = T.C("#5A6A84");
        public static readonly Color Mavi = T.C("#2A6CF0");
        public static readonly Color Mavi2 = T.C("#0E46C2");
        public static readonly Color SeciliZemin = T.C("#DCEBFF");
        public static readonly Color SeciliCizgi = T.C("#3B9BF5");
        public static readonly Color Koyu = T.C("#2B323E");
        public static readonly Color Koyu2 = T.C("#1D232D");
        public static readonly Color Acik = T.C("#E6EBF2");
        public static readonly Color Turuncu = T.C("#FF8A1F");
        public static readonly Color Turuncu2 = T.C("#EE6A00");
        public static readonly Color Teal = T.C("#14B3B0");
        public static readonly Color Teal2 = T.C("#0B8F96");
        public static readonly Color KirmiziZemin = T.C("#FDE3E6");
        public static readonly Color Kirmizi = T.C("#D0182B");
        public static readonly Color MenuZemin = T.C("#EEF2F8");

        /// <summary>Dikey gecisli zemin ve uzerine yari saydam dalga desenleri cizer.</summary>
        public static void Desen(Graphics g, int w, int h)
        {
            // Surfaces smaller than 2 px in either direction are left untouched.
            if (w < 2 || h < 2) return;
            // The brush rectangle reaches one pixel above and below the fill, so the top and
            // bottom rows stay inside the gradient instead of catching its tiled repeat. 90
            // degrees runs the gradient from top to bottom.
            using (var d = new LinearGradientBrush(new Rectangle(0, -1, w, h + 2), T.C("#F6F9FE"), T.C("#E7EEF8"), 90f)) g.FillRectangle(d, 0, 0, w, h);
            // Each array holds five points as fractions of width and height: four bezier points,
            // then the end of a straight line, so the waves stretch with the surface. This first
            // one curves from (.30w, 0) to the right edge at .22h, then runs up to the top-right
            // corner.
            Ale(Color.FromArgb(120, Color.White), new[] { .30f, 0f, .50f, .16f, .78f, .02f, 1f, .22f, 1f, 0f });
            Ale(Color.FromArgb(70, T.C("#D6E4FA")), new[] { .58f, 0f, .70f, .09f, .88f, .03f, 1f, .12f, 1f, 0f });
            Ale(Color.FromArgb(90, Color.White), new[] { 0f, .52f, .22f, .60f, .42f, .84f, .62f, 1f, 0f, 1f });
            Ale(Color.FromArgb(60, T.C("#DEE9FA")), new[] { .55f, 1f, .70f, .78f, .88f, .80f, 1f, .62f, 1f, 1f });

            // Captures g, w and h from the enclosing call, so it only works inside Desen.
            void Ale(Color c, float[] v)
            {
                using (var yol = new GraphicsPath())
                {
                    yol.AddBezier(v[0] * w, v[1] * h, v[2] * w, v[3] * h, v[4] * w, v[5] * h, v[6] * w, v[7] * h);
                    yol.AddLine(v[6] * w, v[7] * h, v[8] * w, v[9] * h);
                    // Closing the figure adds the last side back to the bezier start, making a
                    // fillable area.
                    yol.CloseFigure();
                    using (var f = new SolidBrush(c)) g.FillPath(f, yol);
                }
            }
        }

        /// <summary>Ust eleman IZemin ise onun zeminini kontrolun altina cizer, degilse duz renkle temizler.</summary>
        public static void ZeminBoya(Graphics g, Control c, Color duz)
        {
            // A parent that is null or not an IZemin falls to the plain Clear with duz.
            var z = c.Parent as IZemin;
            if (z != null)
            {
                var d = g.Save();
                // Shifting by the control's own position makes the parent's drawing land under
                // this control. For a child at Left 10, Top 20, the parent's pixel (10, 20) lands
                // at the child's (0, 0).
                g.TranslateTransform(-c.Left, -c.Top);
                z.ZeminCiz(g);
                // Restore undoes the translation and any other state change ZeminCiz made, so
                // later drawing uses the control's own coordinates again.
                g.Restore(d);
            }
            else g.Clear(duz);
        }

        /// <summary>
        /// Stacks four very faint rounded fills, from the widest offset (i = 4) in to i = 1, so
        /// their overlap darkens toward the shape. At i = 4 the layer is shifted 1.6 left and 4.4
        /// down, grows 3.2 wider and 2 taller, and has a radius 4 larger. Since the width grows by
        /// twice the left shift, each layer stays centered horizontally.
        /// </summary>
        public static void Golge(Graphics g, RectangleF r, float rad)
        {
            for (int i = 4; i >= 1; i--)
                using (var p = T.Round(new RectangleF(r.X - i * .4f, r.Y + i * 1.1f, r.Width + i * .8f, r.Height + i * .5f), rad + i))
                using (var f = new SolidBrush(Color.FromArgb(9, 30, 50, 90)))
                    g.FillPath(f, p);
        }

        /// <summary>
        /// Fills a rounded rectangle with a solid color when both colors match, otherwise with a
        /// vertical gradient from c1 at the top to c2 at the bottom.
        /// </summary>
        public static void Dolgu(Graphics g, RectangleF r, float rad, Color c1, Color c2)
        {
            using (var p = T.Round(r, rad))
            {
                if (c1 == c2) { using (var f = new SolidBrush(c1)) g.FillPath(f, p); }
                else
                {
                    // As in Desen, the brush is one pixel taller at each end so the top and bottom
                    // edges keep c1 and c2 rather than a wrapped color.
                    using (var br = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), c1, c2, 90f))
                    {
                        g.FillPath(br, p);
                    }
                }
            }
        }
        #endregion
    }
}
