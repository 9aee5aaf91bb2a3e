/*
 * Builds a sheet of choice tiles grouped into sections, arranges them in a grid that adapts to the
 * available width, and runs the action of the tile that is picked. The constructor turns each
 * Choice into a Btn once and stores the (Choice, Btn) pairs per section in _sections, which both
 * layout and painting read. LayoutBody uses one of three modes: tabbed (only the active section is
 * shown), carded (each section sits in a rounded card and tile height shrinks to fit), or plain
 * stacked rows under section headers. The Paint handler draws headers or cards at positions from
 * the last layout, so painting depends on layout having run first. Typing digits and then pressing
 * Enter picks the choice with that number.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>
/// Describes one entry; No above zero lets it be picked by typing its number, and a null Act makes
/// picking it just close the sheet.
/// </summary>
public class Choice
{
    public string Text = "", Sub = "";
    public Action Act;
    public int No;
    /// <summary>İki dokunuşla onayla.</summary>
    public bool Confirm;
    /// <summary>
    /// When set, Run leaves the sheet open while the action runs.
    /// </summary>
    public bool KeepOpen;
    /// <summary>Listede işaretli duran satırı vurgula (örn. ödeme yöntemi)</summary>
    public bool Selected;
    /// <summary>Dokunulamaz ve soluk gösterilir</summary>
    public bool Disabled;
    /// <summary>Varsa düğüm ölçüsü/stili (Primary, Danger vb.)</summary>
    public BK Kind = BK.Tile;
    /// <summary>Zemin rengi verilirse Kind'ı ezer (örn. ödeme yöntemi renkleri)</summary>
    public Color Back = Color.Empty;
    /// <summary>
    /// A non-empty Ikon puts the icon and three spaces before the label and also changes how the
    /// number is joined to the text.
    /// </summary>
    public string Ikon = "", Ton = "";
    public Choice() { }
    public Choice(string text, Action act, string sub = "", int no = 0) { Text = text; Act = act; Sub = sub; No = no; }
    public Choice(string text, Action act, string sub, BK kind) : this(text, act, sub) { Kind = kind; }
}

public class ChoiceSheet : Sheet
{
    private readonly Panel _body;
    /// <summary>
    /// Sections keep their input order; empty ones stay in the list but layout and painting skip
    /// them.
    /// </summary>
    private readonly List<(string section, List<(Choice c, Btn b)> items)> _sections = new();
    /// <summary>
    /// Digits build up here and are cleared only when Enter is pressed.
    /// </summary>
    private string _typed = "";
    private readonly float _minW, _tileH;
    private readonly bool _sekmeli;
    private readonly List<Btn> _sekmeler = new List<Btn>();
    /// <summary>
    /// Index of the visible tab's section; starts at 0 to match the first tab being selected.
    /// </summary>
    private int _aktif;
    public bool SolMenu;  // Sekmeleri dar dikey bir kenar çubuğunda göster
    public bool Kartli;   // Grupları hafif zeminli kartların içinde göster
    /// <summary>
    /// One rectangle per non-empty section, filled by LayoutBody in Kartli mode and read in the
    /// same order by the Paint handler.
    /// </summary>
    private readonly List<Rectangle> _kartlar = new List<Rectangle>();

    public ChoiceSheet(string title, List<(string section, List<Choice> items)> sections, float minTileW = 230, float tileH = 78, bool sekmeli = false) : base(title)
    {
        _minW = minTileW; _tileH = tileH; _sekmeli = sekmeli;
        _body = new QuietPanel { BackColor = T.Bg2 };
        Controls.Add(_body);
        for (int i = 0; i < sections.Count; i++)
        {
            var (sec, items) = sections[i];
            var row = new List<(Choice, Btn)>();
            foreach (var c in items)
            {
                // Label example: Ikon "★", No 3, Text "Pay" gives "★   3 - Pay", and without the
                // icon gives "3  ·  Pay". A custom Back forces the Tile style, and only a plain
                // Tile without Back is left-aligned.
                var btn = new Btn(
                    (c.Ikon.Length > 0 ? c.Ikon + "   " : "") +
                    (c.No > 0
                        ? c.Ikon.Length > 0 ? $"{c.No} - {c.Text}" : $"{c.No}  ·  {c.Text}"
                        : c.Text),
                    c.Back.IsEmpty ? c.Kind : BK.Tile)
                { Sub = c.Sub, CustomBack = c.Back, Tint = c.Back, Selected = c.Selected, FontPx = 15.5f, SubPx = 12.5f,
                    Align = c.Kind == BK.Tile && c.Back.IsEmpty ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter,
                    Enabled = !c.Disabled };
                var cc = c;
                btn.Click += (s, e) => Pick(cc, btn);
                row.Add((cc, btn));
                _body.Controls.Add(btn);
            }
            _sections.Add((sec, row));
        }
        // Sekmeler gövdenin içinde durur
        if (_sekmeli)
            for (int i = 0; i < _sections.Count; i++)
            {
                int idx = i;
                var b = new Btn(Fmt.Baslik(_sections[i].section), BK.Pill)
                { FontPx = 14.5f, Style = FontStyle.Bold, Selected = i == 0 };
                // Picking a tab updates every tab's selected look and runs layout again, so only
                // that section's tiles are shown.
                b.Click += (s, e) =>
                {
                    _aktif = idx;
                    for (int k = 0; k < _sekmeler.Count; k++) { _sekmeler[k].Selected = k == idx; _sekmeler[k].Invalidate(); }
                    PerformLayout();
                };
                _sekmeler.Add(b);
                _body.Controls.Add(b);
            }

        _body.Paint += (s, e) =>
        {
            // In tabbed mode the tab buttons name the sections, so nothing extra is drawn.
            if (_sekmeli) return;
            if (Kartli)
            {
                var g = e.Graphics; g.Clear(T.Bg2); T.Hq(g);
                int ki = 0;
                foreach (var (section, items) in _sections)
                {
                    // Before the first layout _kartlar is empty and nothing is drawn; otherwise ki
                    // walks the non-empty sections in the same order LayoutBody used.
                    if (items.Count == 0 || ki >= _kartlar.Count) continue;
                    var kart = _kartlar[ki++];
                    T.FillRound(g, _body.BackColor, kart, T.P(14));
                    T.DrawRound(g, T.Border, kart, T.P(14), 1f);
                    TextRenderer.DrawText(g, L.T(section).ToUpper(Fmt.Tr), T.F(15, FontStyle.Bold),
                        new Rectangle(kart.X + T.P(14), kart.Y + T.P(6), kart.Width - T.P(28), T.P(28)),
                        T.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                }
                return;
            }
            // Plain mode: the header is drawn in the 30-unit gap that LayoutBody reserves above
            // each named section's first tile.
            foreach (var (section, items) in _sections)
            {
                if (string.IsNullOrEmpty(section) || items.Count == 0) continue;
                var first = items[0].b;
                TextRenderer.DrawText(e.Graphics, L.T(section).ToUpper(Fmt.Tr), T.F(12.5f, FontStyle.Bold),
                    new Rectangle(0, first.Top - T.P(28), _body.Width, T.P(24)), T.Muted,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
        };
    }

    void Pick(Choice c, Btn b)
    {
        // A null action closes the sheet even when Confirm is set.
        if (c.Act == null) { Close(); return; }
        if (c.Confirm)
        {
            // Confirm choices pass the button and Run to Arming.Click instead of running now.
            Arming.Click(b, () => Run(c));
            return;
        }
        Run(c);
    }

    void Run(Choice c)
    {
        // The sheet closes before the action runs unless KeepOpen is set, and the action runs
        // through Safe.
        if (!c.KeepOpen) Close();
        Safe(c.Act);
    }

    protected override void LayoutBody(Rectangle r)
    {
        _body.SetBounds(r.X, r.Y, r.Width, r.Height);
        int g = T.P(12);
        // Example at scale 1: w=1000, g=12, minW=230 gives (1012)/242 = 4 columns, each
        // (1000-36)/4 = 241 wide. There is at least one column even when the area is narrow.
        int w = _body.ClientSize.Width - T.P(4), cols = Math.Max(1, (w + g) / (T.P(_minW) + g));
        int tw = (w - g * (cols - 1)) / cols, th = T.P(_tileH), y = 0;
        if (_sekmeli)
        {
            // Sekmeler üstte yatay; SolMenu açıksa dar bir kenar çubuğunda dikey durur
            int sh = T.PM(48f, 42), sw = Math.Min(T.P(230), (w - g * (_sekmeler.Count - 1)) / Math.Max(1, _sekmeler.Count));
            int ox = 0;
            if (SolMenu)
            {
                // The side menu takes a quarter of the width, capped at 230. Tiles move right past
                // it, and the column count is worked out again for the width that remains.
                int mw = Math.Min(T.P(230), w / 4), mh = T.PM(52f, 44), gap = T.P(6);
                for (int i = 0; i < _sekmeler.Count; i++)
                {
                    _sekmeler[i].SetBounds(0, i * (mh + gap), mw, mh);
                    _sekmeler[i].Align = ContentAlignment.MiddleLeft;
                }
                ox = mw + T.P(18);
                y = 0;
                // Sağdaki alan sekme çubuğu kadar daralır
                int w2 = w - ox;
                cols = Math.Max(1, (w2 + g) / (T.P(_minW) + g));
                tw = (w2 - g * (cols - 1)) / cols;
            }
            else
            {
                for (int i = 0; i < _sekmeler.Count; i++)
                    _sekmeler[i].SetBounds(i * (sw + g), 0, sw, sh);
                y = sh + T.P(16);
            }
            for (int si = 0; si < _sections.Count; si++)
            {
                var items = _sections[si].items;
                for (int i = 0; i < items.Count; i++)
                {
                    var btn = items[i].b;
                    // Tiles of inactive sections are hidden; only the active section's tiles are
                    // positioned.
                    btn.Visible = si == _aktif;
                    if (si != _aktif) continue;
                    btn.SetBounds(ox + (i % cols) * (tw + g), y + (i / cols) * (th + g), tw, th);
                }
            }
            _body.Invalidate();
            return;
        }
        if (Kartli)
        {
            // Hafif zeminli, yuvarlatılmış başlı kartlar
            var z = T.Mix(T.Surface, T.Bg2, 0.45f);
            // Only assigns when the color differs. Paint fills the cards with this color over a
            // Bg2 clear.
            if (_body.BackColor != z) _body.BackColor = z;
            int bx = T.P(12), bt = T.P(36), ky = T.P(10), agp = T.P(8);
            int kw = _body.ClientSize.Width - 2 * bx;
            cols = Math.Max(1, (kw + agp) / (T.P(_minW) + agp));
            tw = (kw - agp * (cols - 1)) / cols;
            var dolular = _sections.Where(x => x.items.Count > 0).ToList();
            int toplamS = dolular.Sum(x => (x.items.Count + cols - 1) / cols);
            int sabit = dolular.Count * (bt + bx) + (dolular.Count - 1) * ky;
            // The fixed height is each card's header band plus bottom padding, plus the gaps
            // between cards; the rest is split across all tile rows. Example at scale 1: sections
            // of 5 and 2 items with 4 columns give 3 rows and fixed height 2*(36+12)+10 = 106.
            // With height 600 this gives (600-106)/3-8 = 156, then min(78, 156) = 78, never below
            // 44.
            th = Math.Max(T.P(44), Math.Min(th, (_body.ClientSize.Height - sabit) / Math.Max(1, toplamS) - agp));
            _kartlar.Clear();
            foreach (var (section, items) in dolular)
            {
                int rows = (items.Count + cols - 1) / cols;
                // Card height is the header band, the rows with gaps only between them, and bottom
                // padding.
                int kh = bt + rows * (th + agp) - agp + bx;
                _kartlar.Add(new Rectangle(0, y, _body.ClientSize.Width - 1, kh));
                for (int i = 0; i < items.Count; i++)
                    items[i].b.SetBounds(bx + (i % cols) * (tw + agp), y + bt + (i / cols) * (th + agp), tw, th);
                y += kh + ky;
            }
            _body.Invalidate();
            return;
        }
        foreach (var (section, items) in _sections)
        {
            if (items.Count == 0) continue;
            // Named sections get 30 units of room for the header the Paint handler draws; unnamed
            // ones get none.
            if (!string.IsNullOrEmpty(section)) y += T.P(30);
            for (int i = 0; i < items.Count; i++)
            {
                int col = i % cols, row = i / cols;
                items[i].b.SetBounds(col * (tw + g), y + row * (th + g), tw, th);
            }
            // Rounds up so a partly filled last row still takes room: 5 items in 4 columns take 2
            // rows.
            int rw = (items.Count + cols - 1) / cols;
            y += rw * (th + g) + T.P(8);
        }
        _body.Invalidate();
    }

    public override bool HandleChar(char ch)
    {
        // Only digits are collected and marked handled; other characters go on to other handlers.
        if (char.IsDigit(ch)) { _typed += ch; return true; }
        return false;
    }

    public override bool HandleKey(Keys k)
    {
        if (k == Keys.Enter)
        {
            // Enter always clears the buffer and is always consumed, whether or not a choice
            // matches. Matching compares strings, so "012" does not match 12; the first enabled
            // match in section order wins.
            string no = _typed; _typed = "";
            foreach (var (_, items) in _sections)
                foreach (var (c, b) in items)
                    if (c.No > 0 && c.No.ToString() == no && b.Enabled) { Pick(c, b); return true; }
            return true;
        }
        return base.HandleKey(k);
    }
}
