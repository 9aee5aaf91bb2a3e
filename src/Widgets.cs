/*
 * Implements a choice field and the drop-down list it can open. PickBox holds the options and the
 * current value, shown either as a row of pill buttons or as one button that opens a chooser.
 * Picks made by the user raise Changed and then Secildi, while Sec raises only Changed. With Liste
 * set, the chooser is a DropList placed inside the nearest Sheet ancestor; otherwise it is a
 * ChoiceSheet on the host found by FindHost. DropList lists the options in a QuietPanel and closes
 * after a pick, or after a press outside both itself and its owner.
 */
namespace OblaLin;

/// <summary>Çok seçenekli alan.
/// ≤4 seçenek: yan yana kapsüller (tek dokunuş).
/// 5+ ya da `Liste=true`: açılır seçim (listede aşağı açılan liste, yoksa seçim sayfası).</summary>
public class PickBox : Control
{
    /// <summary>
    /// Raised on value changes from Sec and from user picks; Secildi is raised only for user picks.
    /// </summary>
    public event Action? Changed;
    public event Action? Secildi;
    /// <summary>Başka kodla seçim: önce var mı, sonra yüz güncellenir + Changed.</summary>
    public void Sec(string v)
    {
        // If v matches an option, it is selected. An empty v that matches nothing falls back to
        // the first option. An unknown non-empty v is appended as an option with itself as the
        // text, and the whole control is rebuilt.
        v ??= "";
        if (!_opts.Any(o => o.Value == v))
        {
            if (v.Length == 0) v = _opts.Count > 0 ? _opts[0].Value : "";
            else
            {
                // seçenek yoksa listeye ekle
                var lst = _opts.ToList();
                lst.Add((v, v));
                SetOptions(lst, v);
                Changed?.Invoke();
                return;
            }
        }
        // Reselecting the current value raises no event.
        if (_value == v) return;
        _value = v;
        Refresh2();
        Changed?.Invoke();
    }

    /// <summary>Açık aşağı açılan liste (yoksa null).</summary>
    public DropList? Acik => _acik is { IsDisposed: false } ? _acik : null;
    /// <summary>Verilen değer seçenekler arasında mı.</summary>
    public bool Var(string v) => _opts.Any(o => o.Value == v);
    /// <summary>
    /// Read by SetOptions and Open, so a change to the layout mode takes effect only at the next
    /// SetOptions call.
    /// </summary>
    public bool Liste;
    private DropList? _acik;
    public void Ac() => Open();
    private List<(string Value, string Text)> _opts = new();
    private string _value = "";
    private readonly List<Btn> _segs = new();
    private Btn? _drop;
    public string Title = "Seçin";

    public PickBox(IEnumerable<(string Value, string Text)> opts, string value)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = T.Bg2;
        SetOptions(opts, value);
    }

    /// <summary>
    /// The setter does not check the value against the options and raises no event.
    /// </summary>
    public string Value { get => _value; set { _value = value ?? ""; Refresh2(); } }
    /// <summary>
    /// An unknown value yields the default tuple, whose null Text becomes an empty string.
    /// </summary>
    public string ValueText => _opts.FirstOrDefault(o => o.Value == _value).Text ?? "";
    public override string Text { get => ValueText; set { } }

    public void SetOptions(IEnumerable<(string Value, string Text)> opts, string value)
    {
        _opts = opts.ToList();
        // A value that is not in the list falls back to the first option, or to an empty string
        // when there are no options.
        _value = _opts.Any(o => o.Value == value) ? value : (_opts.Count > 0 ? _opts[0].Value : "");
        // Existing buttons are removed and disposed so that repeated calls do not pile up
        // controls.
        foreach (var s in _segs) { Controls.Remove(s); s.Dispose(); }
        _segs.Clear();
        if (_drop != null) { Controls.Remove(_drop); _drop.Dispose(); _drop = null; }

        // Up to four options without Liste become pills; anything else gets a single drop-down
        // button.
        if (_opts.Count <= 4 && !Liste)
        {
            // Kapsül: her seçenek için bir düğme, eşit genişlikte yan yana.
            foreach (var (v, t) in _opts)
            {
                var b = new Btn(t, BK.Pill) { FontPx = 14, Data = v, Radius = 10f };
                var vv = v;
                b.Click += (_, _) => { _value = vv; Refresh2(); Changed?.Invoke(); Secildi?.Invoke(); };
                _segs.Add(b);
                Controls.Add(b);
            }
        }
        else
        {
            _drop = new Btn("", BK.Secondary) { FontPx = 15, Style = FontStyle.Regular, Align = ContentAlignment.MiddleLeft, Ellipsis = true };
            _drop.Click += (_, _) => Open();
            Controls.Add(_drop);
        }
        Refresh2();
        PerformLayout();
    }

    private void Refresh2()
    {
        // Each pill's Data holds its option value; only the matching pill is marked selected.
        foreach (var b in _segs) { b.Selected = (string?)b.Data == _value; b.Invalidate(); }
        if (_drop != null) { _drop.Text = ValueText + "   ▾"; _drop.Invalidate(); }
    }

    private PosView? FindHost()
    {
        // Walks up the parents and stops at the first match: a Sheet with a Host yields that Host,
        // and a PosView yields itself.
        for (Control? c = Parent; c != null; c = c.Parent)
        {
            if (c is Sheet s && s.Host != null) return s.Host;
            if (c is PosView v) return v;
        }
        return null;
    }

    private void Open()
    {
        if (Liste)
        {
            // Toggle: aynı ok'a ikinci basış açık listeyi kapatır.
            if (Acik != null) { _acik!.Kapat(); _acik = null; return; }
            // Aşağı açılan seçim listesi — içinde bulunulan sayfaya eklenir.
            Control? host = this; while (host != null && host is not Sheet) host = host.Parent;
            // With no Sheet ancestor, control falls through to the sheet chooser below.
            if (host != null)
            {
                var panel = new DropList(_opts, _value, v =>
                {
                    _acik = null;
                    _value = v; Refresh2(); Changed?.Invoke(); Secildi?.Invoke();
                }, this);
                // The field's bounds are translated into the host's client coordinates.
                var r = host.RectangleToClient(RectangleToScreen(ClientRectangle));
                int sH = panel.SatirH;
                int asagi = host.ClientSize.Height - r.Bottom - T.P(8f);
                int yukari = r.Top - T.P(8f);
                // The list is sized for at most nine rows plus 2 for the frame; further rows
                // scroll.
                int doy = Math.Min(_opts.Count, 9) * sH + 2;
                // Altta yeterli yer yoksa ve üstte daha çok yer varsa yukarı aç.
                bool asagiSigar = asagi >= Math.Min(doy, 4 * sH) || asagi >= yukari;
                // With rows of 44 and 12 options, doy is 398. If 150 pixels are free below and 300
                // above, 150 is less than both min(398, 176) and 300. The list then opens upward
                // with height 300, ending 2 pixels above the field.
                int oH = Math.Max(sH + 2, Math.Min(doy, asagiSigar ? asagi : yukari));
                host.Controls.Add(panel);
                panel.SetBounds(r.X, asagiSigar ? r.Bottom + 2 : r.Top - oH - 2,
                    Math.Max(r.Width, T.P(220f)), oH);
                panel.BringToFront();
                // Called after SetBounds because row widths depend on the list's Width.
                panel.Diz();
                _acik = panel;
                return;
            }
        }
        var host2 = FindHost();
        // Without a PosView host, nothing opens.
        if (host2 == null) return;
        var items = _opts.Select(o => { var v = o.Value; return new Choice(o.Text, () => { _value = v; Refresh2(); Changed?.Invoke(); Secildi?.Invoke(); }) { Selected = o.Value == _value }; }).ToList();
        host2.ShowSheet(new ChoiceSheet(Title, new() { ("", items) }, 200, 60));
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (_drop != null) { _drop.SetBounds(0, 0, Width, Height); return; }
        if (_segs.Count == 0) return;
        // For example, with Width 300, a gap of 6 and four pills, w is 70. The pills start at 0,
        // 76, 152 and 228, and the last one takes the remaining 72.
        int gap = T.P(6f), w = (Width - gap * (_segs.Count - 1)) / _segs.Count;
        for (int i = 0; i < _segs.Count; i++) _segs[i].SetBounds(i * (w + gap), 0, i == _segs.Count - 1 ? Width - i * (w + gap) : w, Height);
    }
}

/// <summary>Çok seçenekli alanın aşağı açılan listesi.
///  · Kısa tıklama seçer; sürükleme listeyi kaydırır.
///  · Liste ya da sahibi dışına yapılan basış, ileti süzgeciyle yakalanıp listeyi kapatır.</summary>
public class DropList : Control, IMessageFilter
{
    private readonly QuietPanel _p;
    private readonly Action<string>? _pick;
    private readonly Control? _sahip;
    private readonly string _secili;
    /// <summary>
    /// Guards against closing twice across Kapat, Dispose and the message filter.
    /// </summary>
    private bool _kapandi;
    /// <summary>Satır yüksekliği — listenin boyunu ve kayma hesaplarını bu verir.</summary>
    public int SatirH => T.PM(44f, 40);
    public int Adet => _rows.Count;
    private readonly List<Label> _rows = new();
    public DropList(List<(string Value, string Text)> opts, string? secili,
        Action<string>? pick, Control? sahip)
    {
        _pick = pick;
        _sahip = sahip;
        _secili = secili ?? "";
        BackColor = T.Accent;
        // The one-pixel padding over the accent back colour shows as a frame around the docked
        // inner panel.
        Padding = new Padding(1);
        _p = new QuietPanel { BackColor = T.Surface, Dock = DockStyle.Fill };
        Controls.Add(_p);
        foreach (var (v, t) in opts)
        {
            bool secim = v == _secili;
            var lbl = new Label
            {
                Text = "   " + t, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false, Tag = v, Cursor = Cursors.Hand,
                Font = T.F(15f, secim ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = secim ? T.OnAccent : T.Text,
                BackColor = secim ? T.Accent : T.Surface,
            };
            // Basış ile bırakış arası kısa ise tıklama sayılır; uzun hareket kaydırmadır.
            Point bas = Point.Empty;
            lbl.MouseDown += (_, e) => bas = lbl.PointToScreen(e.Location);
            lbl.MouseUp += (_, e) =>
            {
                var p = lbl.PointToScreen(e.Location);
                if (Math.Abs(p.Y - bas.Y) < T.P(8f) && Math.Abs(p.X - bas.X) < T.P(8f)) Sec((string)lbl.Tag!);
            };
            // Adding a Label to the QuietPanel hooks its drag scrolling, so the same row both
            // scrolls and clicks.
            _rows.Add(lbl);
            _p.Controls.Add(lbl); // sarmalayıcı konteynere
        }
        // The filter stays registered until Kapat or Dispose removes it.
        Application.AddMessageFilter(this);
    }

    /// <summary>Satırları yerleştir + seçili satırı görünür alana kaydır.</summary>
    public void Diz()
    {
        // Rows are narrower than the inner area, leaving a strip on the right.
        int sH = SatirH, gW = Math.Max(10, Width - 2 - T.P(12f));
        for (int i = 0; i < _rows.Count; i++) _rows[i].SetBounds(0, i * sH, gW, sH);
        int si = _rows.FindIndex(x => (string)x.Tag! == _secili);
        // The selected row is scrolled to third from the top. For example, index 5 with rows of 44
        // gives offset 132; indices 0 to 2 need no scroll.
        if (si > 2) _p.Dikey = (si - 2) * sH;
    }

    public void Sec(string v)
    {
        // The callback is copied before closing and invoked afterwards, so the list is already
        // removed when the owner reacts.
        var cb = _pick;
        Kapat();
        cb?.Invoke(v);
    }

    /// <summary>Kendi kendine kapanış + abonelik iadesi (tek nokta).</summary>
    public void Kapat()
    {
        if (_kapandi) return;
        _kapandi = true;
        Application.RemoveMessageFilter(this);
        Parent?.Controls.Remove(this);
        Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_kapandi)
        {
            _kapandi = true;
            Application.RemoveMessageFilter(this);
        }
        base.Dispose(disposing);
    }

    public bool PreFilterMessage(ref Message m)
    {
        // The filter never consumes a message; a press is always delivered normally.
        if (_kapandi || IsDisposed || !IsHandleCreated) return false;
        // sol / sağ / orta tuş basışı, işaretçi (dokunma) basışı
        if (m.Msg is 0x0201 or 0x0204 or 0x0207 or 0x0246)
        {
            var c = Cursor.Position;
            // A press on the owner does not close the list here; the owner's own Open toggle
            // handles it.
            bool iceride = RectangleToScreen(ClientRectangle).Contains(c)
                           || (_sahip != null && !_sahip.IsDisposed
                               && _sahip.RectangleToScreen(_sahip.ClientRectangle).Contains(c));
            // Closing is deferred with BeginInvoke so that controls are not removed during message
            // filtering; any failure to post it is ignored.
            if (!iceride)
                try { BeginInvoke(new Action(Kapat)); } catch { }
        }
        return false;
    }
}
