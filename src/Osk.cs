using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>Ekran klavyesi. Tuşlar odak almaz; yazı kapsamdaki odaklı metin kutusuna
/// (ya da açıkça verilen <see cref="Hedef"/>e) gider. Tam düzen Türkçe Q, dar düzen sayı takımıdır.
/// ENTER, fiziksel ENTER tuşunun izlediği komut tuşu yoluna verilir.</summary>
public class Osk : Control
{
    private readonly Control? _kapsam;
    private readonly bool _tam;
    private readonly Action<TextBox, string> _yaz;
    private readonly Action<TextBox> _sil;
    private readonly Func<bool> _shiftF, _capsF;
    private readonly bool _acikHedef;
    private TextBox? _hedef, _son;
    private bool _shift;
    private readonly List<List<(Btn b, string id, float w)>> _satirlar = new();

    private static readonly string[][] TamDuzen =
    {
        new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "⌫" },
        new[] { "Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P", "Ğ", "Ü" },
        new[] { "A", "S", "D", "F", "G", "H", "J", "K", "L", "Ş", "İ", "," },
        new[] { "⇧", "Z", "X", "C", "V", "B", "N", "M", "Ö", "Ç", ".", "-" },
        new[] { "@", "BOŞLUK", "/", "ENTER" },
    };

    private static readonly string[][] SayiDuzen =
    {
        new[] { "7", "8", "9", "⌫" },
        new[] { "4", "5", "6", "C" },
        new[] { "1", "2", "3", "-" },
        new[] { "0", ",", "ENTER" },
    };

    /// <summary>Kapsamdaki odaklı metin kutusuna yazar; full=false sayı takımıdır.</summary>
    public Osk(Control scope, bool full)
        : this(InputBox.Set, InputBox.Back, InputBox.Shift, InputBox.CapsLock, full)
    {
        _kapsam = scope;
        _acikHedef = false;
    }

    /// <summary>Açık hedefli klavye: yazılar <see cref="Hedef"/> kutusuna verilen işlevlerle gider.</summary>
    public Osk(Action<TextBox, string> set, Action<TextBox> back, Func<bool> shift, Func<bool> caps)
        : this(set, back, shift, caps, true)
    {
        _acikHedef = true;
    }

    private Osk(Action<TextBox, string> set, Action<TextBox> back, Func<bool> shift, Func<bool> caps, bool full)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        BackColor = T.Bg2;
        _yaz = set; _sil = back; _shiftF = shift; _capsF = caps;
        _tam = full;
        foreach (var satir in full ? TamDuzen : SayiDuzen)
        {
            var liste = new List<(Btn, string, float)>();
            foreach (var id in satir)
            {
                var b = new Btn(id, id == "ENTER" ? BK.Primary : id.Length > 1 || id == "⌫" || id == "⇧" || (id == "C" && !full) ? BK.Secondary : BK.Key)
                { FontPx = id.Length > 1 ? 15f : 20f };
                var k = id;
                b.Click += (s, e) => Bas(k);
                float w = id == "BOŞLUK" ? 6f : id == "ENTER" ? (full ? 2.5f : 2f) : id == "⌫" && full ? 1.6f : id == "⇧" ? 1.4f : 1f;
                liste.Add((b, id, w));
                Controls.Add(b);
            }
            _satirlar.Add(liste);
        }
        Yenile();
    }

    /// <summary>Açık hedef (null: klavye bağlı değil). Kapsamlı klavyede son yazılan kutuyu gösterir.</summary>
    public TextBox? Hedef
    {
        get => _acikHedef ? _hedef : _son;
        set { if (_acikHedef) _hedef = value; else _son = value; Yenile(); }
    }

    /// <summary>Satır sayısı kadar dokunmatik tuş yüksekliği (tam düzen 5, sayı takımı 4 satır).</summary>
    public int PreferredHeight => _satirlar.Count * T.PM(54f, 44) + (_satirlar.Count - 1) * T.P(6f) + T.P(8f);

    private bool Buyuk => _shift ^ (_shiftF?.Invoke() ?? false) ^ (_capsF?.Invoke() ?? false);

    /// <summary>Harf yüzlerini büyük/küçük duruma göre, tuşların açıklığını hedefe göre yeniler.</summary>
    public void Yenile()
    {
        bool buyuk = Buyuk;
        bool acik = !_acikHedef || _hedef != null;
        foreach (var satir in _satirlar)
            foreach (var (b, id, _) in satir)
            {
                if (id.Length == 1 && char.IsLetter(id[0]))
                    b.Text = buyuk ? id : Fmt.Lo(id);
                if (id == "⇧") { b.Selected = _shift; b.Kind = _shift ? BK.Primary : BK.Secondary; }
                b.Enabled = acik;
                b.Invalidate();
            }
    }

    /// <summary>Yazının gideceği kutu: açık hedef, yoksa kapsamdaki odaklı kutu, o da yoksa son kullanılan.</summary>
    private TextBox? Kutu()
    {
        if (_acikHedef) return _hedef;
        var odakli = Kutular(_kapsam).FirstOrDefault(t => t.Focused);
        if (odakli != null) _son = odakli;
        if (_son != null && (_son.IsDisposed || !Icinde(_son))) _son = null;
        return _son ?? Kutular(_kapsam).FirstOrDefault(t => t.Enabled && t.Visible && !t.ReadOnly);
    }

    private bool Icinde(Control c)
    {
        for (var p = c.Parent; p != null; p = p.Parent) if (p == _kapsam) return true;
        return false;
    }

    private static IEnumerable<TextBox> Kutular(Control? c)
    {
        if (c == null) yield break;
        foreach (Control x in c.Controls)
        {
            if (x is TextBox t) yield return t;
            foreach (var y in Kutular(x)) yield return y;
        }
    }

    private void Bas(string id)
    {
        if (id == "⇧") { _shift = !_shift; Yenile(); return; }
        var t = Kutu();
        if (id == "ENTER")
        {
            // ENTER, fiziksel tuşun yolundan (ProcessCmdKey → form → görünüm → sheet.HandleKey)
            // gönderilir: FormSheet sonraki alana geçer ya da kaydeder, ListSheet seçer.
            // Kimse almazsa çok satırlı kutuya yeni satır yazılır.
            var m = Message.Create(IsHandleCreated ? Handle : IntPtr.Zero, 0x0100, (IntPtr)(int)Keys.Enter, IntPtr.Zero);
            if (!PreProcessMessage(ref m) && t != null && !t.IsDisposed && t.Multiline) _yaz(t, "\r\n");
            return;
        }
        if (t == null || t.IsDisposed) return;
        switch (id)
        {
            case "⌫": _sil(t); break;
            case "C" when !_tam: t.Text = ""; break;
            case "BOŞLUK": _yaz(t, " "); break;
            default:
                string s = id.Length == 1 && char.IsLetter(id[0]) ? (Buyuk ? id : Fmt.Lo(id)) : id;
                _yaz(t, s);
                // Shift tek harf içindir.
                if (_shift && char.IsLetter(id[0])) { _shift = false; Yenile(); }
                break;
        }
        if (!t.Focused && t.CanFocus) t.Focus();
        t.SelectionLength = 0;
        t.SelectionStart = t.TextLength > t.SelectionStart ? t.SelectionStart : t.TextLength;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (_satirlar.Count == 0 || Width < 10 || Height < 10) return;
        // Dar alanda (ör. RaporSheet'in sol paneli) tuş araları daralır, tuşlar yer kazanır.
        int bos = Math.Max(2, Math.Min(T.P(6f), Width / 150)), ust = T.P(4f);
        int h = Math.Max(10, (Height - ust * 2 - bos * (_satirlar.Count - 1)) / _satirlar.Count);
        // Tüm satırlar en geniş satırın birim genişliğiyle dizilir, kısa satırlar ortalanır.
        float birimSay = _satirlar.Max(s => s.Sum(x => x.w));
        int enCok = _satirlar.Max(s => s.Count);
        float birim = (Width - bos * (enCok - 1)) / birimSay;
        int y = ust;
        foreach (var satir in _satirlar)
        {
            float genislik = satir.Sum(x => x.w) * birim + bos * (satir.Count - 1);
            float x = Math.Max(0, (Width - genislik) / 2f);
            foreach (var (b, id, w) in satir)
            {
                int bw = (int)(w * birim);
                // Dar tuşta yazı tuş genişliğine göre küçülür (Btn'in iç boşluğu sabittir).
                b.FontPx = id.Length > 1 ? 15f : Math.Min(_tam ? 18f : 22f, Math.Max(9f, bw / T.S * .42f));
                b.SetBounds((int)x, y, bw, h);
                x += bw + bos;
            }
            y += h + bos;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
    }
}
