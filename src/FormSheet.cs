/*
 * Builds an input sheet from a list of Fld descriptions and turns each field into a label plus an
 * editing control. The controls are a pick box, an on/off toggle, a date picker, a colour swatch
 * panel, an info label or a text box. The controls are stored by field key, and Get, Set, Values,
 * Odak and EnterHedef all look them up there. LayoutBody places them in a single labelled column,
 * or in a grid when Sutun is above 1, with the on-screen keyboard, if any, at the bottom. OnLayout
 * then narrows fields that have a side button. Save gathers Values(), passes them to the save
 * callback, and shows the returned error or closes the sheet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OblaLin;

/// Alanları etiketleriyle (tek sütun ya da ızgara) gösteren, kaydetme butonlu sheet.
/// İsteğe bağlı ekran klavyesi ve ENTER ile alanlar arası ilerleme içerir.
public class FormSheet : Sheet
{
    /// <summary>
    /// Seventeen swatch colours for FT.Color fields. When a field has Auto set, an empty entry is
    /// placed in front of them and becomes the "Varsayılan" button.
    /// </summary>
    public static readonly string[] Palette = { "#111111", "#3a3a3a", "#0a7a12", "#16a34a", "#0d9488", "#0891b2", "#2563eb",
        "#4b1a8a", "#7c3aed", "#db2777", "#dc2626", "#ea580c", "#d97706", "#7a7a00", "#78350f", "#334155", "#64748b" };

    /// <summary>
    /// Kept in the caller's order. Grid packing, ENTER navigation and Values all walk this list.
    /// </summary>
    private readonly List<Fld> _fields;
    private readonly Func<Dictionary<string, string>, string> _onSave;
    private readonly Panel _body;
    private Osk _osk;
    private readonly bool _closeOnOk;
    /// <summary>
    /// Editing control per field key. With duplicate keys the later field replaces the earlier
    /// entry, although both controls are still added to the body.
    /// </summary>
    private readonly Dictionary<string, Control> _ctl = new Dictionary<string, Control>();
    private readonly Dictionary<string, Label> _lbl = new Dictionary<string, Label>();
    /// <summary>
    /// Optional side buttons, only for fields with a non-empty Tus text.
    /// </summary>
    private readonly Dictionary<string, Btn> _tus = new Dictionary<string, Btn>();
    /// <summary>
    /// Any value above 1 switches LayoutBody to grid mode, and also caps the keyboard height so the
    /// grid still fits.
    /// </summary>
    public int Sutun = 1;
    /// <summary>
    /// Holds the last badge title passed to Rozet. It is emptied when the badge is cleared.
    /// </summary>
    public string RozetYazi = "";
    /// <summary>
    /// Set by IzgaraDiz: the number of grid rows, and the bottom edge of the last row inside the
    /// body.
    /// </summary>
    public int IzgaraSatir;
    public int IzgaraAlt;

    public FormSheet(string title, List<Fld> fields, Func<Dictionary<string, string>, string> onSave, string saveText = "Kaydet", bool keyboard = true, bool closeOnOk = true) : base(title)
    {
        _closeOnOk = closeOnOk;
        _fields = fields;
        _onSave = onSave;
        _body = new QuietPanel { BackColor = T.Bg2 };
        Controls.Add(_body);
        foreach (var f in fields)
        {
            var l = new Label { Text = L.T(f.Label), AutoSize = false, ForeColor = T.Text, BackColor = T.Bg2, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            _lbl[f.Key] = l; _body.Controls.Add(l);
            Control c;
            switch (f.Type)
            {
                case FT.Select:
                    c = new PickBox(f.Opts ?? new List<(string, string)>(), f.Value) { Title = f.Label };
                    break;
                case FT.Check:
                    // Tek button: tıkla → AÇIK ↔ KAPALI. Uzun "1/0" select'in yerine.
                    var tg = new Btn("", BK.Pill) { Selected = f.Value == "1" || f.Value == "True", FontPx = 14f };
                    // Selected is the value that Values reports as "1"/"0". The caption only
                    // mirrors it, so Get returns "AÇIK"/"KAPALI" for this control.
                    tg.Text = tg.Selected ? "AÇIK" : "KAPALI";
                    tg.Click += (s, e) => { tg.Selected = !tg.Selected; tg.Text = tg.Selected ? "AÇIK" : "KAPALI"; tg.Invalidate(); };
                    c = tg;
                    break;
                case FT.Date:
                case FT.Month:
                    var dp = new DateTimePicker
                    {
                        Format = DateTimePickerFormat.Custom,
                        CustomFormat = f.Type == FT.Month ? "MM.yyyy" : "dd.MM.yyyy",
                        ShowUpDown = f.Type == FT.Month   // ay: yukarı/aşağı oklarıyla seçilir
                    };
                    // An unparsable or empty value leaves the picker at its initial value, and
                    // Values will report that date.
                    if (DateTime.TryParse(f.Value, out var dv)) dp.Value = dv;
                    c = dp;
                    break;
                case FT.Color:
                    // Tag holds the selected hex string. Values reads it back, and a swatch click
                    // replaces it.
                    var pal = new FlowLayoutPanel { BackColor = T.Bg2, Tag = f.Value, Margin = new Padding(0) };
                    foreach (var hx in (f.Auto ? new[] { "" }.Concat(Palette) : Palette))
                    {
                        // The empty entry is the default button. It is selected when f.Value
                        // matches it, and selection for all swatches is decided by
                        // case-insensitive comparison with f.Value.
                        var sw = new Btn(hx == "" ? "Varsayılan" : "", hx == "" ? BK.Squar : BK.Plain) { FontPx = 11f, CustomBack = T.C(hx), Radius = 8f, Selected = string.Equals(hx, f.Value, StringComparison.OrdinalIgnoreCase), Data = hx, Margin = new Padding(2) };
                        sw.Paint += (s, e) => { if (sw.Selected) T.DrawRound(e.Graphics, T.Text, new RectangleF(1, 1, sw.Width - 3, sw.Height - 3), T.P(8), Math.Max(2, T.P(3))); };
                        // Only one swatch stays selected: the clicked one. All others in the panel
                        // are cleared and repainted.
                        sw.Click += (s, e) => { pal.Tag = sw.Data; foreach (Control x2 in pal.Controls) if (x2 is Btn b2) { b2.Selected = b2 == sw; b2.Invalidate(); } };
                        pal.Controls.Add(sw);
                    }
                    c = pal;
                    break;
                case FT.Info:
                    c = new Label { Text = f.Value, ForeColor = T.Muted, BackColor = T.Bg2, AutoSize = false, UseMnemonic = false };
                    break;
                default:
                    var box = new InputBox("", f.Type == FT.Password, f.Type == FT.Multi);
                    box.Box.Text = f.Value ?? "";
                    if (f.Type == FT.Num) box.Box.TextAlign = HorizontalAlignment.Right;
                    if (f.Hint.Length > 0) box.Box.PlaceholderText = f.Hint;
                    c = box;
                    break;
            }
            // A disabled field still gets its control. EnterHedef and the keyboard checks skip it.
            c.Enabled = !f.Disabled;
            _ctl[f.Key] = c;
            _body.Controls.Add(c);
            if (f.Tus.Length > 0)
            {
                var tb = new Btn(f.Tus, BK.Secondary) { FontPx = 16f };
                var ff = f;
                // Exceptions from the side action are shown on the sheet instead of leaving the
                // click handler.
                tb.Click += (s, e) => { try { ff.TusAct?.Invoke(this); } catch (Exception ex) { ShowError(ex.Message); } };
                _tus[f.Key] = tb;
                _body.Controls.Add(tb);
            }
        }
        // Save goes through the same path as ENTER and Kaydet.
        AddFoot("Vazgeç", BK.Secondary, Close, true, 140f);
        AddFoot(saveText, BK.Primary, Save, true, 170f);
        // The keyboard is created only when at least one enabled Text, Password, Num or Multi
        // field exists. Otherwise _osk stays null and LayoutBody gives the body the full height.
        bool metinKutusu = fields.Any(f => (f.Type == FT.Text || f.Type == FT.Password || f.Type == FT.Num || f.Type == FT.Multi) && !f.Disabled);
        if (keyboard && metinKutusu)
        {
            // The flag is false only when every enabled non-Info field is Num or Password. A
            // single enabled Select, Check, Date or Color field makes it true. LayoutBody uses the
            // same test to make the keyboard narrow.
            bool hepsiTam = fields.Where(f => !f.Disabled && f.Type != FT.Info).All(f => f.Type == FT.Num || f.Type == FT.Password);
            _osk = new Osk(_body, !hepsiTam);
            Controls.Add(_osk);
        }
    }

    /// Alanın yanındaki yardımcı tuşu döndürür (yoksa null).
    public Btn YanTus(string key) => _tus.TryGetValue(key, out var b) ? b : null;
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Runs after the body has been laid out. It takes the side button's room from the field's
        // right edge. Example, with T.P returning its argument: a field 500 wide and 46 high gives
        // s = 54, and since 500 ≥ 162 the field shrinks to 440 and the button sits 6 to its right.
        foreach (var p in _tus)
        {
            if (!_ctl.TryGetValue(p.Key, out var c)) continue;
            int s = Math.Max(T.P(54f), c.Height + T.P(8f));
            int bos = T.P(6f);
            // dar alanda yardımcı tuş gizlenir, alan tam genişlikte kalır
            bool sigar = c.Width >= s * 3;
            // A field narrower than three button widths keeps its full width and the button is
            // hidden.
            p.Value.Visible = sigar && c.Visible;
            if (!sigar) continue;
            c.Width -= s + bos;
            p.Value.SetBounds(c.Right + bos, c.Top, s, c.Height);
            (c as InputBox)?.PerformLayout();
        }
    }
    public string Get(string key)
    {
        if (!_ctl.TryGetValue(key, out var c)) return "";
        // This reads the raw control. Values gives the normalised forms, such as "1"/"0" and
        // yyyy-MM-dd.
        return c is InputBox ib ? ib.Box.Text : c is PickBox pb ? pb.Value : c.Text;
    }
    public void Set(string key, string val)
    {
        // Unknown keys are ignored. Null is written as "". For a PickBox the value goes through
        // Sec instead of setting text.
        if (!_ctl.TryGetValue(key, out var c)) return;
        if (c is InputBox ib) ib.Box.Text = val ?? "";
        else if (c is PickBox pb) pb.Sec(val ?? "");
        else c.Text = val ?? "";
    }
    public PickBox Secim(string key) => _ctl.TryGetValue(key, out var c) ? c as PickBox : null;
    public void Kaydet() => Save();  // dışarıdan tam kaydetme akışı

    /// Dışarıdan alana odaklan. Seçim kutusunun listesi yalnızca listeyiAc ise açılır.
    public void Odak(string key, bool listeyiAc = true)
    {
        // Only text boxes receive focus and a full selection. A PickBox opens its list only when
        // listeyiAc is true, and any other control is left alone.
        if (!_ctl.TryGetValue(key, out var c)) return;
        if (c is InputBox ib) { ib.Box.Focus(); ib.Box.SelectAll(); }
        else if (c is PickBox pb && listeyiAc) pb.Ac();
    }

    /// Verilen alandan sonra GELEN odaklanabilir (giriş veya seçim kutusu) alanı bul.
    /// Pasif alan atlanır, dolu bir seçim kutusu atlanır. "" = başka alan yok, kaydet.
    public string EnterHedef(string simdi)
    {
        // If the key is not found, FindIndex returns -1, so the search starts at the first field.
        // The loop skips disabled fields and controls other than text or pick boxes. It also skips
        // pick boxes that already have a value and fields for which EnterAtla returns true. An
        // empty result tells HandleKey to save.
        int i = _fields.FindIndex(f => f.Key == simdi) + 1;
        for (; i < _fields.Count; i++)
        {
            var f = _fields[i];
            var c = _ctl[f.Key];
            if (f.Disabled || !c.Enabled) continue;
            if (!(c is InputBox || c is PickBox)) continue;
            if (c is PickBox pb && pb.Value.Length > 0) continue;
            if (EnterAtla?.Invoke(f.Key) == true) continue;
            return f.Key;
        }
        return "";
    }

    /// true ise ENTER sonraki alana ilerler, son alanda kaydeder.
    public bool EnterIlerler;
    /// <summary>
    /// Asked for each candidate in EnterHedef. A null delegate skips nothing.
    /// </summary>
    public Func<string, bool> EnterAtla;     // true → alan ENTER akışında atlanır (ör. baskı sayısı)
    public Osk Klavye => _osk;
    public FormSheet KlavyeAcik()
    {
        // Does nothing when no keyboard was created. It returns the sheet so calls can be chained.
        if (_osk != null) _osk.Visible = true;
        return this;
    }
    public InputBox Kutu(string key) => _ctl.TryGetValue(key, out var c) ? c as InputBox : null;

    /// "_rozet" anahtarlı etikete renkli rozet yazar; boş başlık rozeti temizler.
    public void Rozet(string baslik, string alt = "", Color? renk = null)
    {
        // Works only when a field with key "_rozet" produced a Label, which is the case for an
        // FT.Info field.
        if (!_ctl.TryGetValue("_rozet", out var c) || !(c is Label l)) return;
        RozetYazi = baslik ?? "";
        // A null or empty title clears the text and restores the body colour.
        if (RozetYazi.Length == 0)
        {
            l.Text = "";
            l.BackColor = T.Bg2;   // hayalet şerit kalmasın
            return;
        }
        l.Text = L.T(baslik) + (string.IsNullOrEmpty(alt) ? "" : "\n" + L.T(alt));
        l.BackColor = renk ?? T.Blue;
        l.ForeColor = Color.White;
        l.TextAlign = ContentAlignment.MiddleCenter;
        l.AutoEllipsis = true;
    }

    int IzgaraGerek(int gen)
    {
        // Column count is Sutun capped by how many 215-wide columns fit, but never below 1.
        // Example with T.P as identity: width 700 gives 692/215 = 3 columns.
        int cl = Math.Max(1, Math.Min(Sutun, (gen - T.P(8f)) / T.P(215f)));
        int satir = 0;
        int so = 0;
        foreach (var f in _fields)
        {
            int w = Math.Min(cl, Math.Max(1, f.Span));
            // Mirrors the row packing in IzgaraDiz. Spans 1,2,1,1 in 3 columns give two rows: the
            // first row holds 1+2, and the third field starts a new row because 3+1 > 3.
            if (so + w > cl || satir == 0) { satir++; so = 0; }
            so += w;
        }
        // Each row is a 20-high label plus the minimum control height. Gaps of 8 go between rows,
        // plus a 4 margin. LayoutBody uses this to decide how much height the keyboard may take.
        return satir * (T.P(20f) + T.PM(38f, 34)) + (satir - 1) * T.P(8f) + T.P(4f);
    }

    /// Alanları sütunlara yerleştirir; etiket alanın üstünde durur, Span kadar sütun kaplar.
    void IzgaraDiz(int gen, int yuk)
    {
        // Span is clamped to 1..cl, so a field never overflows a row. A row is closed only when
        // the next field would not fit.
        int cl = Math.Max(1, Math.Min(Sutun, (gen - T.P(8f)) / T.P(215f)));
        int ksb = T.P(12f);
        int bosD = T.P(8f);
        // Example, with T.P as identity: width 700 and 3 columns give (700-8-24)/3 = 222 per
        // column. A span-2 field is then 2·222+12 = 456 wide.
        int gen1 = (gen - T.P(8f) - ksb * (cl - 1)) / cl;   // tüm sütunlar aynı genişlikte
        var satirlar = new List<List<Fld>>();
        var bir = new List<Fld>();
        int so = 0;
        foreach (var f in _fields)
        {
            int w = Math.Min(cl, Math.Max(1, f.Span));
            if (so + w > cl) { satirlar.Add(bir); bir = new List<Fld>(); so = 0; }
            bir.Add(f); so += w;
        }
        if (bir.Count > 0) satirlar.Add(bir);
        IzgaraSatir = satirlar.Count;
        int et = T.P(20f);
        int ko = et + T.PM(38f, 34);
        int ksYk = et + T.PM(52f, 46);
        // Row height divides the available height evenly among the rows. It is clamped between
        // label plus minimum control height and label plus the larger control height, so rows
        // neither squash nor stretch without limit.
        int ksjk = Math.Max(ko, Math.Min(ksYk, (yuk - bosD * (satirlar.Count - 1)) / Math.Max(1, satirlar.Count)));
        int y = 0;
        foreach (var sat in satirlar)
        {
            int x = 0;
            foreach (var f in sat)
            {
                int w = Math.Min(cl, Math.Max(1, f.Span));
                int gs = gen1 * w + ksb * (w - 1);
                var l = _lbl[f.Key];
                var c = _ctl[f.Key];
                // A field with an empty label hides its label and uses the whole row height for a
                // bold control.
                if (f.Label.Length == 0)
                {
                    l.Visible = false;
                    c.Font = T.F(14.5f, FontStyle.Bold);
                    c.SetBounds(x, y + T.P(4f), gs, ksjk - T.P(4f));
                }
                else
                {
                    l.Visible = true;
                    l.Font = T.F(12.5f, FontStyle.Bold);
                    l.ForeColor = T.Muted;
                    l.TextAlign = ContentAlignment.MiddleLeft;
                    l.SetBounds(x, y, gs, et);
                    c.Font = T.F(15f);
                    c.SetBounds(x, y + et, gs, ksjk - et);
                }
                (c as InputBox)?.PerformLayout();
                x += gs + ksb;
            }
            y += ksjk + bosD;
        }
        IzgaraAlt = y - bosD;
    }
    public int GovdeYukseklik => _body.Height;

    public Btn AddIslem(string text, Action act, float w = 230f) => AddFoot(text, BK.Secondary, act, false, w);

    /// Tehlikeli işlem tuşu; tıklama Arming üzerinden onaylanarak çalışır.
    public Btn AddArmed(string text, Action act, float w = 260f)
    {
        // b is declared first so the lambda captures the variable. The lambda runs on click, after
        // AddFoot has assigned it, so Arming receives the real button.
        Btn b = null;
        b = AddFoot(text, BK.Danger, () => Arming.Click(b, act), false, w);
        return b;
    }
    public Dictionary<string, string> Values()
    {
        var d = new Dictionary<string, string>();
        foreach (var f in _fields)
        {
            var c = _ctl[f.Key];
            // Checks go in order: PickBox value, toggle as "1"/"0", date as yyyy-MM-dd (Month
            // fields also include a day), swatch Tag, text box text, and finally plain Text for
            // Info labels.
            d[f.Key] = c is PickBox pb ? pb.Value
                : c is Btn tb ? (tb.Selected ? "1" : "0")
                : c is DateTimePicker dp ? dp.Value.ToString("yyyy-MM-dd")
                : c is FlowLayoutPanel pl ? pl.Tag as string ?? ""
                : c is InputBox ib ? ib.Box.Text
                : c.Text;
        }
        return d;
    }
    void Save() { Safe(SaveCore); }
    void SaveCore()
    {
        // The callback returns an error text. If there is no callback, or it returns null or an
        // empty string, the save counts as successful.
        var hata = _onSave?.Invoke(Values());
        if (!string.IsNullOrEmpty(hata)) { ShowError(hata); return; }
        // With closeOnOk false the sheet stays open after a successful save.
        if (_closeOnOk) Close();
    }

    protected override void LayoutBody(Rectangle r)
    {
        int bos = T.P(10f);
        int yuk = r.Bottom;
        // Keyboard height is its preferred height, limited to half the area but given at least
        // 150. In grid mode it is further limited so the grid fits above it, though not below 170.
        if (_osk is Osk osk)
        {
            int ys = Math.Min(osk.PreferredHeight, Math.Max(T.P(150f), r.Height / 2));
            if (Sutun > 1) ys = Math.Min(ys, Math.Max(T.P(170f), r.Height - bos - IzgaraGerek(r.Width)));
            // yalnız sayı/şifre alanları varsa klavye dar ve ortada
            int osw = _fields.Where(f => !f.Disabled && f.Type != FT.Info).All(f => f.Type == FT.Num || f.Type == FT.Password)
                ? Math.Min(r.Width, T.P(420f)) : r.Width;
            // The keyboard is anchored to the bottom of the area and centred horizontally. The
            // body takes what remains above it, with a minimum of 60.
            _osk.SetBounds(r.X + (r.Width - osw) / 2, yuk - ys, osw, ys);
            yuk -= ys + bos;
        }
        _body.SetBounds(r.X, r.Y, r.Width, Math.Max(T.P(60f), yuk - r.Y));
        if (Sutun > 1)
        {
            IzgaraDiz(_body.Width, _body.Height);
            return;
        }
        // Label column is at most 240 and at most a third of the width. Field width keeps room for
        // a vertical scroll bar and is capped at 640.
        int lblW = Math.Min(T.P(240f), r.Width / 3);
        int fldW = Math.Min(r.Width - lblW - T.P(14f) - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth, T.P(640f));   // ScrollBox dikey kaydırma çubuğu için tampon
        int y = 0;
        foreach (var f in _fields)
        {
            int cols = 0, kt = 0;
            if (_ctl[f.Key] is FlowLayoutPanel tgp)
            {
                // adet counts the default button twice because it is two squares wide.
                int adet = Math.Max(1, tgp.Controls.Count + (f.Auto ? 1 : 0));   // "Varsayılan" butonu iki kare kaplar
                cols = Math.Max(1, Math.Min(adet, (fldW + 4) / (T.PM(38f, 40) + 4)));
                kt = Math.Max(40, Math.Min(T.P(40f), (fldW - cols * 4) / cols));
                // Columns are recomputed with the final square size kt. Example: 18 swatch buttons
                // with Auto, fldW 400 and kt 40 give adet 19 and cols = 404/44 = 9. That yields h
                // = (19+8)/9 = 3 rows of 44, plus 4, which is 136.
                cols = Math.Max(1, Math.Min(adet, (fldW + 4) / (kt + 4)));
            }
            // Info height follows the wrapped text measured at field width, with a minimum of 40.
            // Multi gets a tall box, and all other types get one standard row.
            int h = kt > 0 ? ((_ctl[f.Key].Controls.Count + (f.Auto ? 1 : 0) + cols - 1) / cols * (kt + 4) + T.P(4f))
                : f.Type == FT.Multi ? T.PM(110f, 90)
                : f.Type == FT.Info ? Math.Max(T.P(40f), TextRenderer.MeasureText(f.Value ?? "", T.F(13.5f), new Size(fldW, int.MaxValue), TextFormatFlags.WordBreak).Height + T.P(8f))
                : T.PM(46f, 46);
            var l = _lbl[f.Key];
            l.Font = T.F(14.5f, FontStyle.Bold);
            // The label is never taller than one standard row, so for tall fields it lines up with
            // the top.
            l.SetBounds(0, y, lblW, Math.Min(h, T.PM(46f, 46)));
            var c = _ctl[f.Key];
            c.Font = T.F(15f);
            if (c is FlowLayoutPanel pan)
            {
                // Renk kareleri eşit boyutta; "Varsayılan" butonu iki kare genişliğinde
                foreach (Control p in pan.Controls)
                {
                    bool cb = p is Btn b2 && b2.Data as string == "";
                    p.Size = new Size(cb ? 2 * kt + 4 : kt, kt);
                    p.Margin = new Padding(0, 0, 4, 4);
                }
                pan.SetBounds(lblW + T.P(10f), y + T.P(2f), fldW, h);
            }
            else if (c is Btn)
            {
                // The toggle keeps a fixed width and does not stretch to the field column.
                c.SetBounds(lblW + T.P(10f), y + 2, T.PM(130f, 110), h - 4);
            }
            else if (c is DateTimePicker dpk)
            {
                // The date picker keeps its preferred height and is centred vertically in the row.
                c.SetBounds(lblW + T.P(10f), y + (h - dpk.PreferredSize.Height) / 2, fldW, dpk.PreferredSize.Height);
            }
            else c.SetBounds(lblW + T.P(10f), y + 1, fldW, h - 2);
            if (c is InputBox cib) cib.PerformLayout();   // yan tuş yerleşimi için iç düzeni yenile
            y += h + bos;
        }
    }

    /// ENTER: EnterIlerler ise odaklı giriş alanından sonraki alana geçer, başka alan yoksa kaydeder;
    /// değilse çok satırlı metin kutusu dışında doğrudan kaydeder.
    public override bool HandleKey(Keys k)
    {
        // In advancing mode ENTER moves on even from a multi-line box. When no text box has focus,
        // cur is null and the sheet saves.
        if (k == Keys.Enter && EnterIlerler)
        {
            var cur = _fields.FirstOrDefault(f => _ctl[f.Key] is InputBox b && b.Box.Focused)?.Key;
            var hedef = cur == null ? "" : EnterHedef(cur);
            if (hedef.Length > 0) { Odak(hedef); return true; }
            Save(); return true;
        }
        // Without advancing mode ENTER saves unless a multi-line text box has focus. A focused
        // pick box or button does not count, so ENTER saves from them.
        if (k == Keys.Enter)
        {
            // Çok satırlı kutuda ENTER yeni satır içindir, kaydetmez.
            if (!(ActiveFocused() is TextBox tb && tb.Multiline)) { Save(); return true; }
        }
        return base.HandleKey(k);
    }
    Control ActiveFocused()
    {
        // Looks only at text boxes inside InputBox controls, and returns null otherwise.
        foreach (var c in _ctl.Values) if (c is InputBox b && b.Box.Focused) return b.Box;
        return null;
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!Visible) return;
        // Focusing is posted for later so it runs after the show completes. The IsDisposed check
        // covers a sheet closed before the posted call runs.
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed) return;
            var ib = _ctl.Values.OfType<InputBox>().FirstOrDefault(x => x.Enabled);
            if (ib != null) { ib.Box.Focus(); ib.Box.SelectAll(); }
        }));
    }

    /// <summary>
    /// A value/text pair. ToString returns the text so list controls display it.
    /// </summary>
    private class Item
    {
        public string V;
        public string Tx;
        public Item(string v, string t) { V = v; Tx = t; }
        public override string ToString() => Tx;
    }
}
