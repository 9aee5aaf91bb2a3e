using System;
using System.Drawing;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>Tema renkli, yuvarlatılmış metin alanı (MGiris'in T renkli eşi): solda isteğe bağlı
/// simge, sağda temizleme (✕) işareti, boş kutuda ipucu yazısı.</summary>
public class InputBox : Control
{
    public readonly TextBox Box;
    public float FontPx = 16f;
    public string Icon = "";
    /// <summary>✕ işaretine basılınca çalışır; verilmezse kutu boşaltılır.</summary>
    public Action? Clear;
    private readonly Label _ipucu;
    private Color _zemin = Color.Empty, _cizgi = Color.Empty;
    private Font? _yazi;
    private Rectangle _sil;

    public InputBox(string hint = "", bool password = false, bool multi = false)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Box = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = T.Surface,
            ForeColor = T.Text,
            Multiline = multi,
            AcceptsReturn = multi,
            WordWrap = multi,
            ScrollBars = multi ? ScrollBars.Vertical : ScrollBars.None,
            // Mono'da Multiline ataması maskeyi siler; maske ondan sonra verilir.
            UseSystemPasswordChar = password,
        };
        Box.PlaceholderText = hint ?? "";
        // İpucu kutunun üstünde duran soluk bir etikettir; yalnız kutu boşken görünür.
        _ipucu = new Label { AutoSize = false, UseMnemonic = false, ForeColor = T.Faint, BackColor = T.Surface, Cursor = Cursors.IBeam, Visible = false };
        _ipucu.Click += (s, e) => Box.Focus();
        Controls.Add(_ipucu);
        Controls.Add(Box);
        Box.Enter += (s, e) => Invalidate();
        Box.Leave += (s, e) => Invalidate();
        Box.TextChanged += (s, e) => { IpucuGoster(); Invalidate(_sil); };
        Click += (s, e) => Box.Focus();
    }

    /// <summary>Çağıranın verdiği yazı tipi (ör. RowLine, FormSheet) FontPx'in önüne geçer.</summary>
    public override Font Font
    {
        get => base.Font;
        set { base.Font = value; _yazi = value; }
    }

    /// <summary>Özel dolgu ve kenar rengi; Color.Empty tema rengine döner.</summary>
    public void Renk(Color fill, Color border)
    {
        _zemin = fill;
        _cizgi = border;
        Invalidate();
    }

    private Color Zemin => !Enabled ? T.Mix(T.Surface, T.Bg, .45f) : _zemin.IsEmpty ? T.Surface : _zemin;

    private bool SilVar => Box.Text.Length > 0 && Enabled && !Box.ReadOnly && !Box.Multiline;

    private void IpucuGoster()
    {
        string s = Box.PlaceholderText;
        bool goster = s.Length > 0 && Box.Text.Length == 0;
        if (_ipucu.Text != L.T(s)) _ipucu.Text = L.T(s);
        if (_ipucu.Visible != goster) _ipucu.Visible = goster;
        if (goster) _ipucu.BringToFront();
    }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        Box.Font = _yazi ?? T.F(FontPx);
        _ipucu.Font = Box.Font;
        int yan = T.P(FontPx < 20f ? 10f : 14f);
        int sol = yan + (Icon.Length > 0 ? Math.Min(Height, T.P(34f)) - T.P(4f) : 0);
        // Sağda ✕ için kare bir alan ayrılır (tek satırlı kutuda).
        int silW = Box.Multiline ? 0 : Math.Min(Height, T.P(40f));
        _sil = new Rectangle(Width - silW - T.P(2f), 0, silW, Height);
        int w = Math.Max(10, Width - sol - yan - silW);
        if (Box.Multiline)
            Box.SetBounds(sol, T.P(8f), w, Math.Max(10, Height - T.P(16f)));
        else
        {
            int ph = Box.PreferredHeight;
            Box.SetBounds(sol, Math.Max(2, (Height - ph) / 2), w, ph);
        }
        // Etiket imleç görünsün diye kutunun iki piksel içinden başlar.
        _ipucu.TextAlign = Box.TextAlign == HorizontalAlignment.Right ? ContentAlignment.MiddleRight
            : Box.TextAlign == HorizontalAlignment.Center ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
        _ipucu.SetBounds(Box.Left + 2, Box.Top, Math.Max(1, Box.Width - 4), Box.Multiline ? Box.Font.Height + 2 : Box.Height);
        IpucuGoster();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? T.Bg2);
        T.Hq(g);
        var zemin = Zemin;
        if (Box.BackColor != zemin) Box.BackColor = zemin;
        if (_ipucu.BackColor != zemin) _ipucu.BackColor = zemin;
        IpucuGoster();
        var r = new RectangleF(1f, 1f, Width - 2.5f, Height - 2.5f);
        float rad = Math.Min(T.P(10f), Height / 2f);
        T.FillRound(g, zemin, r, rad);
        bool odak = Box.Focused;
        var cizgi = odak ? T.Accent : _cizgi.IsEmpty ? T.Border : _cizgi;
        if (!Enabled) cizgi = T.Mix(cizgi, T.Bg, .5f);
        T.DrawRound(g, cizgi, r, rad, odak ? Math.Max(1.5f, T.P(2f)) : 1f);
        if (Icon.Length > 0)
        {
            int isz = Math.Min(Height, T.P(34f));
            T.Text1(g, Icon, T.F(FontPx * 1.15f, FontStyle.Bold), T.Muted,
                new Rectangle(T.P(8f), 0, isz, Height), TextFormatFlags.HorizontalCenter);
        }
        if (SilVar && _sil.Width > 0)
            T.Text1(g, "✕", T.F(FontPx * .9f, FontStyle.Bold), T.Muted, _sil, TextFormatFlags.HorizontalCenter);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || !SilVar || !_sil.Contains(e.Location)) return;
        if (Clear != null) Clear();
        else Box.Text = "";
        Box.Focus();
    }

    // ===== Ekran klavyesinin (Osk) açık hedefli kurucusuna verilen yardımcılar =====

    /// <summary>Yazıyı imlecin olduğu yere koyar; seçili metin varsa onun yerine geçer.</summary>
    public static void Set(TextBox t, string s)
    {
        if (t == null || t.ReadOnly || !t.Enabled) return;
        int p = Math.Min(t.SelectionStart, t.TextLength);
        int n = Math.Min(t.SelectionLength, t.TextLength - p);
        string yeni = t.Text.Remove(p, n).Insert(p, s ?? "");
        // MaxLength aşılırsa tuş yok sayılır.
        if (t.MaxLength > 0 && yeni.Length > t.MaxLength) return;
        t.Text = yeni;
        t.SelectionStart = p + (s ?? "").Length;
        t.SelectionLength = 0;
    }

    /// <summary>Geri silme: seçim varsa seçimi, yoksa imlecin solundaki harfi siler.</summary>
    public static void Back(TextBox t)
    {
        if (t == null || t.ReadOnly || !t.Enabled) return;
        int p = Math.Min(t.SelectionStart, t.TextLength);
        int n = Math.Min(t.SelectionLength, t.TextLength - p);
        if (n == 0)
        {
            if (p == 0) return;
            p--; n = 1;
        }
        t.Text = t.Text.Remove(p, n);
        t.SelectionStart = p;
        t.SelectionLength = 0;
    }

    /// <summary>Fiziksel klavyede Shift basılı mı.</summary>
    public static bool Shift() => (ModifierKeys & Keys.Shift) != 0;

    /// <summary>Büyük harf kilidi açık mı (okunamazsa kapalı sayılır).</summary>
    public static bool CapsLock()
    {
        try { return IsKeyLocked(Keys.CapsLock); }
        catch { return false; }
    }
}
