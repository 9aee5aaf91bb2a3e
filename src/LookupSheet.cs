using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>İki aşamalı onay: ilk basış butonu kurar, 4 sn içinde ikinci basış işlemi çalıştırır.</summary>
public static class Arming
{
    /// <summary>
    /// Two-step confirmation. The first call sets Armed and starts a 4000 ms timer that disarms the
    /// button again. A call made while Armed is still set clears the flag and runs act. Each arming
    /// creates its own timer.
    /// </summary>
    public static void Click(Btn b, Action act)
    {
        if (b.Armed)
        {
            // Armed is cleared before act runs, so the button is already disarmed even if act
            // throws.
            b.Armed = false;
            b.Invalidate();
            act();
            return;
        }
        b.Armed = true;
        b.Invalidate();
        // A WinForms timer raises Tick on the UI thread, so the handler can touch the button
        // directly.
        var t = new System.Windows.Forms.Timer { Interval = 4000 };
        t.Tick += (s, e) =>
        {
            // The timer stops and disposes itself on its first tick, which makes it a one-shot.
            t.Stop();
            t.Dispose();
            // The button may have been disposed within the 4 seconds, for example when its panel
            // was closed. In that case its state is left alone.
            if (!b.IsDisposed)
            {
                b.Armed = false;
                b.Invalidate();
            }
        };
        t.Start();
    }
}

/// <summary>Başlık, kapat butonu ve alt buton şeridi olan panel.</summary>
public class Sheet : Control
{
    /// <summary>
    /// When true, OnPaint keeps Error out of the header. It also hides the subtitle while an error
    /// is set.
    /// </summary>
    public bool HataKartta;
    public SheetArea Area;
    public Action Closed;
    public PosView Host;
    protected readonly Btn CloseBtn;
    protected bool HideClose;
    /// <summary>
    /// When positive, footer buttons are fitted into this width, and the right-hand group ends at
    /// pad + FootGenislik instead of the right edge.
    /// </summary>
    protected int FootGenislik;

    protected int HeadH => T.PM(66f, 58);

    /// <summary>
    /// With no footer buttons the height is 0. OnLayout then skips the footer, and the body reaches
    /// down to the bottom padding.
    /// </summary>
    protected int FootH => FootLeft.Count + FootRight.Count <= 0 ? 0 : T.PM(52f, 44);

    public string Title = "";
    public string Subtitle = "";
    public string Error = "";
    protected readonly List<Btn> FootLeft = new List<Btn>();
    protected readonly List<Btn> FootRight = new List<Btn>();

    public Sheet(string title)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = T.Bg2;
        Title = Fmt.Baslik(title);
        CloseBtn = new Btn("✕  Kapat", BK.Secondary) { FontPx = 14f };
        CloseBtn.Click += (s, e) => Close();
        Controls.Add(CloseBtn);
    }

    public void Close()
    {
        Host?.CloseSheet(this);
    }

    /// <summary>
    /// Host is read before a runs, so a later toast still uses that host even if a changes Host. If
    /// the sheet has no Parent after the failure, the message goes to an 8000 ms toast instead of
    /// the header.
    /// </summary>
    protected void Safe(Action a)
    {
        var host = Host;
        try
        {
            a();
        }
        catch (Exception ex)
        {
            Log.Write("PANEL HATASI (" + Title + "): " + ex);
            // The inner exception's message is preferred, because it is usually the specific
            // cause.
            var msg = ex.InnerException?.Message ?? ex.Message;
            if (Parent != null)
                ShowError(msg);
            else
                host?.Toast(msg, BK.Danger, 8000);
        }
    }

    /// <summary>
    /// The button's width is stored in Tag as a float, and OnLayout reads it back as the preferred
    /// width. The side is chosen as force, else close, else right. For example, close: false puts
    /// the button on the left.
    /// </summary>
    protected Btn AddFoot(string text, BK kind, Action act, bool right = true, float w = 160f, bool? force = null, bool? close = null)
    {
        right = force ?? close ?? right;   // force:/close: bazı çağrılarda right'ın adıdır
        var b = new Btn(text, kind) { FontPx = 15f, Tag = w };
        // Every footer action runs through Safe, so exceptions become a visible error instead of
        // escaping the click handler.
        b.Click += (s, e) => Safe(act);
        (right ? FootRight : FootLeft).Add(b);
        Controls.Add(b);
        return b;
    }

    public void ShowError(string msg)
    {
        Error = msg ?? "";
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Nothing is laid out while the sheet is detached.
        if (Parent == null) return;
        int pad = T.P(20f);
        CloseBtn.Visible = !HideClose;
        // The close button sits at the top right, vertically centred in the header and raised by
        // T.P(4f).
        CloseBtn.SetBounds(Width - pad - T.PM(116f, 100), (HeadH - T.PM(40f, 40)) / 2 - T.P(4f), T.PM(116f, 100), T.PM(40f, 40));
        int footY = Height - pad - FootH;
        if (FootH > 0)
        {
            int gap = T.P(10f);
            // toplam is the sum of the Tag widths times T.S, plus one gap per button. When it
            // exceeds the available width, oran shrinks every button by the same factor. For
            // example, with Tags 140 and 170, T.S of 1 and a gap of 10, toplam is 330. With 300
            // available, oran is about 0.909, giving widths 127 and 154.
            float toplam = FootLeft.Concat(FootRight).Sum(b => (float)b.Tag) * T.S + gap * (FootLeft.Count + FootRight.Count);
            float oran = Math.Min(1f, (FootGenislik > 0 ? FootGenislik : Width - 2 * pad) / Math.Max(1f, toplam));
            int x = pad;
            foreach (var b in FootLeft)
            {
                int w = (int)((float)b.Tag * T.S * oran);
                b.SetBounds(x, footY, w, FootH);
                x += w + gap;
            }
            // Right-hand buttons are placed from the right edge leftward, so the first one added
            // ends up rightmost.
            x = FootGenislik > 0 ? pad + FootGenislik : Width - pad;
            foreach (var b in FootRight)
            {
                int w = (int)((float)b.Tag * T.S * oran);
                x -= w;
                b.SetBounds(x, footY, w, FootH);
                x -= gap;
            }
        }
        // The body starts under the header. When a footer exists, the body stops T.P(12f) above
        // it.
        var body = new Rectangle(pad, HeadH, Width - 2 * pad, Height - HeadH - pad - (FootH > 0 ? FootH + T.P(12f) : 0));
        LayoutBody(body);
    }

    protected virtual void LayoutBody(Rectangle r)
    {
    }

    /// <summary>
    /// Returns true when the key was consumed. The base class handles only Escape, which closes the
    /// sheet.
    /// </summary>
    public virtual bool HandleKey(Keys k)
    {
        if (k == Keys.Escape)
        {
            Close();
            return true;
        }
        return false;
    }

    public virtual bool HandleChar(char c) => false;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        T.Hq(g);
        int pad = T.P(20f);
        var font = T.F(22f, FontStyle.Bold, "Segoe UI");
        // The title width is clamped to leave T.P(130f) at the right for the close button.
        int titleW = Math.Min(T.Measure(Title, font).Width, Width - 2 * pad - T.P(130f));
        T.Text1(g, L.T(Title), font, T.Text, new Rectangle(pad, 0, titleW, HeadH - T.P(4f)), TextFormatFlags.Default);
        int x = pad + titleW + T.P(14f);
        int w = Width - pad - T.P(130f) - x;
        // Error takes the header slot only when HataKartta is off and at least T.P(60f) of width
        // remains. Otherwise the subtitle may be drawn, but not while an error is set under
        // HataKartta.
        if (Error.Length > 0 && !HataKartta && w > T.P(60f))
        {
            T.Text1(g, "⚠ " + Error, T.F(14f, FontStyle.Bold, "Segoe UI"), T.Red, new Rectangle(x, 0, w, HeadH - T.P(4f)), TextFormatFlags.Default);
        }
        else if (Subtitle.Length > 0 && w > T.P(60f))
        {
            if (!HataKartta || Error.Length <= 0)
                T.Text1(g, Subtitle, T.F(14f, FontStyle.Regular, "Segoe UI"), T.Muted, new Rectangle(x, 0, w, HeadH - T.P(4f)), TextFormatFlags.Default);
        }
        using (var pen = new Pen(T.Border))
        {
            // The separator line is drawn T.P(8f) above the bottom of the header.
            g.DrawLine(pen, pad, HeadH - T.P(8f), Width - pad, HeadH - T.P(8f));
        }
    }
}

/// <summary>Aramalı liste paneli; isteğe bağlı sağda detay.</summary>
public class ListSheet : Sheet
{
    public readonly InputBox Search;
    public readonly GridList Grid;
    private Control _detail;
    /// <summary>
    /// Called on every Reload. A null result is treated as an empty list.
    /// </summary>
    private readonly Func<IEnumerable<object>> _rows;
    private readonly Func<object, string> _detailF;
    private readonly Action<object, ListSheet> _onOk;
    private Osk _osk;
    private readonly Btn _kb;
    /// <summary>
    /// A value of 0 or less refilters on every keystroke. A positive value refilters only after
    /// typing pauses for that many milliseconds.
    /// </summary>
    public int AramaGecikmeMs;
    private System.Windows.Forms.Timer _aramaT;
    /// <summary>
    /// Receives the total row count and the filtered row count, and returns the subtitle text.
    /// </summary>
    public Func<int, int, string> AltBaslik;

    public ListSheet(string title, List<GCol> cols, Func<IEnumerable<object>> rows, Action<object, ListSheet> onOk, string okText = "Seç", Func<object, string> detail = null, string filterText = "") : base(title)
    {
        _rows = rows;
        _detailF = detail;
        _onOk = onOk;
        Search = new InputBox("Ara... (ad, kod, barkod)", false, false) { Icon = "⌕" };
        Search.Box.Text = filterText;
        // Each keystroke restarts the shared timer. Removing AramaTik before adding it keeps
        // exactly one handler attached.
        Search.Box.TextChanged += (s, e) =>
        {
            if (AramaGecikmeMs <= 0)
            {
                Reload();
                return;
            }
            _aramaT ??= new System.Windows.Forms.Timer();
            _aramaT.Stop();
            _aramaT.Interval = AramaGecikmeMs;
            _aramaT.Tick -= AramaTik;
            _aramaT.Tick += AramaTik;
            _aramaT.Start();
        };
        Grid = new GridList { Cols = cols };
        Grid.SelChanged += ShowDetail;
        Grid.Activated += Ok;
        Controls.Add(Search);
        Controls.Add(Grid);
        if (detail != null)
        {
            // The plain detail box exists only when a detail function was given. KagitGorunum can
            // later replace it.
            _detail = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = T.Surface,
                ForeColor = T.Text,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = false,
            };
            Controls.Add(_detail);
        }
        // The keyboard toggle goes on the left. The OK button is added on the right only when onOk
        // is given.
        _kb = AddFoot("⌨  Klavye", BK.Secondary, ToggleKb, false, 140f);
        if (onOk != null)
            AddFoot(okText, BK.Primary, Ok, true, 170f);
        // The first fill uses filterText, because it was already placed in the search box.
        Reload();
    }

    private void AramaTik(object s, EventArgs e)
    {
        _aramaT.Stop();
        // A tick can arrive after the sheet is disposed, so IsDisposed is checked before
        // reloading.
        if (!IsDisposed) Reload();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the debounce timer, which this class creates lazily and owns.
            try { _aramaT?.Dispose(); } catch { }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// act receives Grid.Current, which may be null.
    /// </summary>
    public Btn AddAction(string text, BK kind, Action<object, ListSheet> act, float w = 150f)
        => AddFoot(text, kind, () => act(Grid.Current, this), false, w);

    public Btn AddArmedAction(string text, Action<object, ListSheet> act, float w = 150f)
    {
        // b is declared first so the lambda can capture it. The lambda only runs on a click, after
        // the assignment. Without a selection the click does nothing. act receives the row that is
        // current at the confirming click.
        Btn b = null!;
        b = AddFoot(text, BK.Danger, () =>
        {
            if (Grid.Current != null)
                Arming.Click(b, () => act(Grid.Current, this));
        }, false, w);
        return b;
    }

    /// <summary>Detayı fiş kağıdı görünümüyle gösterir.</summary>
    public ListSheet KagitGorunum()
    {
        // Returns without changes if the paper view is already shown or there is no detail
        // function. Otherwise the text box is removed and disposed.
        if (_detail is FisKagit || _detailF == null) return this;
        if (_detail != null)
        {
            Controls.Remove(_detail);
            _detail.Dispose();
        }
        _detail = new FisKagit();
        Controls.Add(_detail);
        ShowDetail();
        PerformLayout();
        return this;
    }

    public void Adim(int n)
    {
        Grid.Step(n);
    }

    public ListSheet KlavyeAcik()
    {
        // Only opens the keyboard; it never closes one that is already visible.
        if (_osk == null || !_osk.Visible) ToggleKb();
        return this;
    }

    private void ToggleKb()
    {
        if (_osk == null)
        {
            // Created once and added hidden, so the toggle below makes it visible.
            _osk = new Osk(this, true);
            Controls.Add(_osk);
            _osk.Visible = false;
        }
        _osk.Visible = !_osk.Visible;
        _kb.Selected = _osk.Visible;
        PerformLayout();
        // Focus returns to the search box so typing keeps filtering.
        Search.Box.Focus();
    }

    public void Reload()
    {
        // Both the search text and each row's joined column texts pass through Fmt.Lo. The search
        // text is split on spaces. A row matches only if it contains every token, in any order.
        // For example, "ab 12" matches a line containing "12 ... ab".
        string aranan = Fmt.Lo(Search.Box.Text.Trim());
        string[] toks = aranan.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var tum = (_rows() ?? Enumerable.Empty<object>()).ToList();
        var suzulen = toks.Length == 0 ? tum : tum.Where(r =>
        {
            string line = Fmt.Lo(string.Join(" ", Grid.Cols.Select(c =>
            {
                // A column function that throws counts as empty text instead of dropping the row
                // or aborting the filter.
                try { return c.F(r); }
                catch { return ""; }
            })));
            return toks.All(t => line.Contains(t));
        }).ToList();
        // At most 5000 rows go to the grid, together with the current item. The subtitle counts
        // still use the full filtered list.
        Grid.SetItems(suzulen.Take(5000).ToList(), Grid.Current);
        Subtitle = AltBaslik != null ? AltBaslik(tum.Count, suzulen.Count) : suzulen.Count.ToString() + " kayıt";
        Invalidate();
    }

    private void ShowDetail()
    {
        if (_detail == null) return;
        var cur = Grid.Current;
        // \r is stripped first so that the later \n to \r\n conversion for the TextBox does not
        // double line breaks. FisKagit receives only \n.
        string metin = cur == null ? "" : (_detailF(cur) ?? "").Replace("\r", "");
        if (_detail is FisKagit kagit)
        {
            kagit.Metin = metin;
            return;
        }
        _detail.Text = metin.Replace("\n", "\r\n");
    }

    private void Ok()
    {
        var cur = Grid.Current;
        // Does nothing without a selection or a handler. Handler errors go through Safe.
        if (cur == null || _onOk == null) return;
        Safe(() => _onOk(cur, this));
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // With the paper view attached, the footer is limited to the grid's width: inner width
        // minus the 38% detail column minus the gap. For example, an inner width of 960 with a gap
        // of 12 gives 960 − 364 − 12 = 584.
        FootGenislik = _detail is FisKagit && Parent != null
            ? Width - 2 * T.P(20f) - (int)((Width - 2 * T.P(20f)) * 0.38) - T.P(12f)
            : 0;
        base.OnLayout(e);
    }

    protected override void LayoutBody(Rectangle r)
    {
        int gap = T.P(12f);
        Search.SetBounds(r.X, r.Y, r.Width, T.P(48f));
        Search.PerformLayout();
        int top = r.Y + T.P(48f) + gap;
        int bottom = r.Bottom;
        if (_osk != null && _osk.Visible)
        {
            // The keyboard's height is capped so at least T.P(160f) of the body stays above it.
            int oh = Math.Min(_osk.PreferredHeight, r.Height - T.P(160f));
            _osk.SetBounds(r.X, bottom - oh, r.Width, oh);
            bottom -= oh + gap;
        }
        // The grid keeps at least T.P(80f) of height even when space runs out.
        int h = Math.Max(T.P(80f), bottom - top);
        if (_detail != null)
        {
            int dw = (int)(r.Width * 0.38);
            Grid.SetBounds(r.X, top, r.Width - dw - gap, h);
            if (_detail is TextBox)
                _detail.Font = T.Mono(13f);
            // When the keyboard is hidden and a footer exists, the paper extends down over the
            // footer strip. OnLayout keeps footer buttons left of it through FootGenislik.
            int dh = _detail is FisKagit && (_osk == null || !_osk.Visible) && FootH > 0 ? h + FootH + T.P(12f) : h;
            _detail.SetBounds(r.Right - dw, top, dw, dh);
            return;
        }
        Grid.SetBounds(r.X, top, r.Width, h);
    }

    public override bool HandleKey(Keys k)
    {
        // Navigation keys go to the grid in steps of 1 or 10. Enter confirms. Anything else falls
        // through to Escape handling.
        switch (k)
        {
            case Keys.Enter:
                Ok();
                return true;
            case Keys.PageUp:
                Grid.Step(-10);
                return true;
            case Keys.PageDown:
                Grid.Step(10);
                return true;
            case Keys.Up:
                Grid.Step(-1);
                return true;
            case Keys.Down:
                Grid.Step(1);
                return true;
        }
        return base.HandleKey(k);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            // Focus is deferred with BeginInvoke until the visibility change has been processed.
            // The caret is then put at the end of the existing text.
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed)
                {
                    Search.Box.Focus();
                    Search.Box.SelectionStart = Search.Box.Text.Length;
                }
            }));
        }
    }
}

/// <summary>Form alanı tanımı.</summary>
public class Fld
{
    public bool Auto;
    public FT Type;
    public List<(string, string)> Opts;
    public bool Disabled;
    public Action<FormSheet> TusAct;
    /// <summary>
    /// The string fields start as empty strings and Span starts at 1, while Opts and TusAct stay
    /// null until set.
    /// </summary>
    public string Key = "";
    public string Label = "";
    public string Value = "";
    public string Hint = "";
    public int Span = 1;
    public string Tus = "";
}
