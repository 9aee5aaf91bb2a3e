/*
 * Custom-drawn panel that mirrors the simulator fiscal device. It subscribes to SimulatorOkc's
 * static Basildi, Ekran and Akis events, moves each one onto the UI thread and stores the state it
 * carries: the LCD lines, the open document's item board and the printed paper lines. Paper lines
 * wait in a queue that a 35 ms timer moves onto the visible roll a few at a time, so receipts
 * appear to print. OnLayout works out the LCD, board, roll and button rectangles from that state,
 * and OnPaint draws from them. Dispose removes the static subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OblaLin.Okc;

namespace OblaLin;

/// <summary>Tanıtım modunda sağdaki sanal yazarkasa: üstte iki satırlık cihaz ekranı
/// (SimulatorOkc.Ekran), altında açık belgenin ürün tahtası (SimulatorOkc.Akis), ortada basılan
/// kâğıt rulosu (SimulatorOkc.Basildi; satırlar kısa aralıklarla "basılır") ve altta açma-kapama (O),
/// X / Z / çekmece / çıkış tuşları.</summary>
public class SanalOkcPanel : Control
{
    /// <summary>
    /// Set by the owner; when a delegate is null its button does nothing.
    /// </summary>
    public Action? XIstek, ZIstek, CekmeceIstek, CikisIstek;

    private string _ilk = "Kasa bekleniyor...", _alt = "";
    private string[]? _ekranSayfa;
    /// <summary>
    /// _kagit holds the lines already on the roll, capped at EnCokSatir, and _bekleyen holds the
    /// lines still waiting for the timer.
    /// </summary>
    private readonly List<(string metin, bool kalin, bool buyuk, bool orta)> _kagit = new();
    private readonly Queue<(string metin, bool kalin, bool buyuk, bool orta)> _bekleyen = new();
    private List<(string ad, decimal tutar)> _tahta = new();
    private decimal _toplam, _odenen;
    private bool _tahtaAcik;
    /// <summary>
    /// Number of lines scrolled back from the newest one; 0 shows the bottom of the roll.
    /// </summary>
    private int _geri;
    private readonly System.Windows.Forms.Timer _bas = new System.Windows.Forms.Timer { Interval = 35 };
    private readonly List<Btn> _tuslar = new();
    private Rectangle _lcd, _tahtaR, _rulo;
    /// <summary>
    /// Once the roll exceeds this many lines, the oldest lines are dropped.
    /// </summary>
    private const int EnCokSatir = 2000;

    public SanalOkcPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = T.C("#1F2329");
        // The tag k chooses each button's action: 0 X report, 1 Z report, 2 drawer, 3 exit, 4
        // power. The array order is also the left-to-right order of the buttons in OnLayout.
        foreach (var (ad, k) in new[] { ("O", 4), ("X RAPORU", 0), ("Z RAPORU", 1), ("ÇEKMECE", 2), ("ÇIKIŞ", 3) })
        {
            var b = new Btn(ad, k == 4 ? BK.Success : k == 1 ? BK.Warning : k == 3 ? BK.Danger : BK.Secondary) { FontPx = 14f };
            int kk = k;
            // Yeşil O tuşu sanal yazarkasayı kapatıp açar; satış ekranı kapalıyken satışı kilitler.
            if (kk == 4) b.Click += (s, e) => { SimulatorOkc.Kapali = !SimulatorOkc.Kapali; Ekran(SimulatorOkc.Kapali ? "YAZARKASA KAPALI" : "YAZARKASA AÇIK", ""); };
            else b.Click += (s, e) => (kk == 0 ? XIstek : kk == 1 ? ZIstek : kk == 2 ? CekmeceIstek : CikisIstek)?.Invoke();
            _tuslar.Add(b);
            Controls.Add(b);
        }
        // Each tick moves three lines, which is roughly 85 lines per second at a 35 ms interval.
        _bas.Tick += (s, e) => Ilerle(3);
        SimulatorOkc.Basildi += Basildi;
        SimulatorOkc.Ekran += Ekran;
        SimulatorOkc.Akis += Akis;
    }

    /// <summary>Olaylar cihaz iş parçacığından da gelebilir; çizim hep arayüz iş parçacığında yapılır.</summary>
    private void UI(Action a)
    {
        // Events that arrive after disposal are dropped. If BeginInvoke fails because the window
        // handle is gone, the call is swallowed so the device thread carries on.
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(a); } catch (InvalidOperationException) { } }
        else a();
    }

    private void Basildi(Kagit k) => UI(() =>
    {
        // Art arda basılan kâğıtlar arasında yırtma çizgisi.
        if (_kagit.Count > 0 || _bekleyen.Count > 0) _bekleyen.Enqueue(("- - - - - - - - - - - - - - - -", false, false, true));
        foreach (var s in k.Satirlar) _bekleyen.Enqueue(s);
        // A new print resets the scroll so the fresh output is visible.
        _geri = 0;
        _bas.Start();
    });

    private void Ekran(string ilk, string alt) => UI(() =>
    {
        // Any test page opened by TestEkran is dropped so the two status lines show again.
        _ekranSayfa = null;
        _ilk = ilk ?? ""; _alt = alt ?? "";
        Invalidate(_lcd);
    });

    private void Akis(string asama, List<(string ad, decimal tutar)> kalemler, decimal toplam, decimal odenen, string banka) => UI(() =>
    {
        // A null item list becomes an empty one, so the Count reads in layout and paint have a
        // list to work on.
        _tahta = kalemler ?? new();
        _toplam = toplam; _odenen = odenen;
        // Belge kapanınca ya da iptal olunca tahta kalkar, kâğıt rulosu büyür.
        _tahtaAcik = asama != "kapandi" && asama != "iptal";
        // The board's height depends on whether it is open and how many items it has, so the
        // rectangles are recomputed.
        PerformLayout();
    });

    private void Ilerle(int n)
    {
        // Moves up to n waiting lines onto the roll; Bitir passes int.MaxValue to move them all.
        for (int i = 0; i < n && _bekleyen.Count > 0; i++) _kagit.Add(_bekleyen.Dequeue());
        // Keeps the newest 2000 lines: with 2003 lines, the first three are removed.
        if (_kagit.Count > EnCokSatir) _kagit.RemoveRange(0, _kagit.Count - EnCokSatir);
        // The timer stops once the queue is empty; the next Basildi starts it again.
        if (_bekleyen.Count == 0) _bas.Stop();
        Invalidate(_rulo);
    }

    /// <summary>Bekleyen kâğıt satırlarını bir kerede basar (ekran görüntüsünden önce).</summary>
    public void Bitir()
    {
        // Refresh paints synchronously, unlike Invalidate, so the control already shows every line
        // when this returns.
        Ilerle(int.MaxValue);
        Refresh();
    }

    /// <summary>Cihaz ekranında bir sayfa açar: "ana" menü, "isyeri" başlığı, "kart" kartlı ödeme.</summary>
    public void TestEkran(string ne)
    {
        // Any other name gives null, which returns the LCD to the two status lines.
        _ekranSayfa = ne switch
        {
            "ana" => new[] { "ANA MENÜ", "1 SATIŞ", "2 RAPORLAR", "3 ÇEKMECE", "4 SERVİS" },
            "isyeri" => new[] { "İŞYERİ BİLGİLERİ" }.Concat(SimulatorOkc.Baslik.Where(x => !string.IsNullOrWhiteSpace(x))).ToArray(),
            "kart" => new[] { "KREDİ KARTI", "TUTAR " + T.Num(_toplam > 0 ? _toplam : 0), "KARTI OKUTUN", "VEYA TEMASSIZ YAKLAŞTIRIN" },
            _ => null,
        };
        // The LCD height depends on the page's line count, so layout runs before painting.
        PerformLayout();
        Refresh();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Below 50 px in either direction the previous rectangles are kept.
        if (Width < 50 || Height < 50) return;
        // Scale relative to a 420 x 760 design size, using the tighter axis and never below 0.5:
        // an 840 x 760 panel gives min(2, 1) = 1.
        float k = Math.Max(.5f, Math.Min(Width / 420f, Height / 760f));
        int P(float v) => (int)(v * k);
        int pad = P(14), bh = P(48), bos = P(8);
        // A five-line page gives 28 + 26 * 5 = 158 design pixels; the two status lines use 84.
        int lcdH = P(_ekranSayfa != null ? 28 + 26 * _ekranSayfa.Length : 84);
        _lcd = new Rectangle(pad, pad, Width - 2 * pad, lcdH);
        int y = _lcd.Bottom + bos;
        // The board gets 40 + 24 design pixels per item, counting at least one item, capped at a
        // third of the remaining height; it is 0 when the board is closed.
        int tahtaH = _tahtaAcik ? Math.Min(P(40 + 24 * Math.Max(1, _tahta.Count)), (Height - y) / 3) : 0;
        _tahtaR = new Rectangle(pad, y, Width - 2 * pad, tahtaH);
        if (tahtaH > 0) y += tahtaH + bos;
        int ty = Height - pad - bh;
        // The roll fills the space between the board and the buttons, inset by 10 design pixels on
        // each side and at least 10 px tall.
        _rulo = new Rectangle(pad + P(10), y, Width - 2 * pad - P(20), Math.Max(10, ty - bos - y));
        // The buttons share the width equally after the gaps between them.
        int tw = (Width - 2 * pad - bos * (_tuslar.Count - 1)) / _tuslar.Count;
        for (int i = 0; i < _tuslar.Count; i++) _tuslar[i].SetBounds(pad + i * (tw + bos), ty, tw, bh);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        T.Hq(g);
        // The same scale formula as in OnLayout, so the drawn sizes match the computed rectangles.
        float k = Math.Max(.5f, Math.Min(Width / 420f, Height / 760f));
        // Cihaz ekranı: yeşil zemin üstüne koyu yazı.
        T.FillRound(g, T.C("#0E1A10"), _lcd, 8f * k);
        var ic = Rectangle.Inflate(_lcd, -(int)(8 * k), -(int)(6 * k));
        T.FillRound(g, T.C("#9DBA5A"), ic, 4f * k);
        var lcdYazi = T.C("#1B2A0E");
        using (var fl = new Font("Courier New", Math.Max(8f, 19f * k), FontStyle.Bold, GraphicsUnit.Pixel))
        {
            // Each line gets an equal share of the inner LCD height; only a test page's first
            // line, its title, is centred.
            var satirlar = _ekranSayfa ?? new[] { _ilk, _alt };
            int sh = ic.Height / Math.Max(1, satirlar.Length);
            for (int i = 0; i < satirlar.Length; i++)
                using (var sf = new StringFormat(StringFormatFlags.NoWrap)
                       { Alignment = _ekranSayfa != null && i == 0 ? StringAlignment.Center : StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                using (var fir = new SolidBrush(lcdYazi))
                    g.DrawString(satirlar[i], fl, fir, new RectangleF(ic.X + 8 * k, ic.Y + i * sh, ic.Width - 16 * k, sh), sf);
        }
        // Açık belgenin ürün tahtası.
        if (_tahtaR.Height > 0)
        {
            T.FillRound(g, T.C("#2A3038"), _tahtaR, 8f * k);
            using var ft = new Font("Segoe UI", Math.Max(8f, 14f * k), FontStyle.Regular, GraphicsUnit.Pixel);
            using var fb = new Font("Segoe UI", Math.Max(8f, 15f * k), FontStyle.Bold, GraphicsUnit.Pixel);
            int sh = (int)(24 * k), x = _tahtaR.X + (int)(10 * k), w = _tahtaR.Width - (int)(20 * k);
            // Rows that fit after 36 design pixels are kept for the total line; Skip shows the
            // newest items: with 10 items and room for 4, items 7 to 10 are drawn.
            int sigan = Math.Max(0, (_tahtaR.Height - (int)(36 * k)) / sh);
            int y = _tahtaR.Y + (int)(6 * k);
            foreach (var (ad, tutar) in _tahta.Skip(Math.Max(0, _tahta.Count - sigan)))
            {
                TextRenderer.DrawText(g, ad, ft, new Rectangle(x, y, w, sh), T.C("#CBD5E1"), T.LeftEndVC);
                TextRenderer.DrawText(g, T.Num(tutar), ft, new Rectangle(x, y, w, sh), T.C("#CBD5E1"), T.RightVC);
                y += sh;
            }
            var ty = new Rectangle(x, _tahtaR.Bottom - (int)(30 * k), w, (int)(26 * k));
            TextRenderer.DrawText(g, "TOPLAM " + T.Num(_toplam) + (_odenen > 0 ? "   ÖDENEN " + T.Num(_odenen) : ""), fb, ty, Color.White, T.RightVC);
        }
        // Kâğıt rulosu: en son basılan satırlar altta; tekerlekle geriye bakılır.
        using (var b = new SolidBrush(T.C("#FAFAF5"))) g.FillRectangle(b, _rulo);
        // 32 sütunluk satır rulonun %80'ini kaplar; büyük satır (TOPLAM) 1,2 katı olup yine sığar.
        float px = Math.Max(7f, Math.Min(16f * k, (_rulo.Width - 16 * k) * .8f / (32 * .6f)));
        using var fn = new Font("Courier New", px, FontStyle.Regular, GraphicsUnit.Pixel);
        using var fk = new Font("Courier New", px, FontStyle.Bold, GraphicsUnit.Pixel);
        using var fy = new Font("Courier New", px * 1.2f, FontStyle.Bold, GraphicsUnit.Pixel);
        // Clipping keeps paper lines from drawing outside the roll rectangle.
        g.SetClip(_rulo);
        // Alttan yukarı sığan satırlar bulunur, sonra yukarıdan aşağı çizilir.
        int son = Math.Max(0, _kagit.Count - _geri), ilk = son, kalan = _rulo.Height - (int)(8 * k);
        while (ilk > 0 && kalan - Yuk(_kagit[ilk - 1]) >= 0) kalan -= Yuk(_kagit[--ilk]);
        int ry = _rulo.Y + kalan;
        // A line's height is its font's height plus 2, so large lines take more room.
        int Yuk((string metin, bool kalin, bool buyuk, bool orta) s) => (s.buyuk ? fy : fn).Height + 2;
        for (int i = ilk; i < son; i++)
        {
            var (metin, kalin, buyuk, orta) = _kagit[i];
            var f = buyuk ? fy : kalin ? fk : fn;
            // Sola yaslı satırlar da 32 sütunluk blok olarak rulonun ortasına gelir.
            int bw = TextRenderer.MeasureText(new string('0', 32), f, Size.Empty, TextFormatFlags.NoPadding).Width;
            int bx = _rulo.X + Math.Max((int)(8 * k), (_rulo.Width - bw) / 2);
            // Büyük harf noktaları (Ö, Ü, İ) satır kutusunun üstüne taşar; kırpılmasın diye NoClip.
            using (var sf = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.NoClip) { Alignment = orta ? StringAlignment.Center : StringAlignment.Near })
            using (var fir = new SolidBrush(T.C("#1A1A1A")))
                g.DrawString(metin, f, fir, new RectangleF(bx, ry, Math.Min(bw + 2, _rulo.Right - bx), Yuk(_kagit[i])), sf);
            ry += Yuk(_kagit[i]);
        }
        g.ResetClip();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel-up scrolls back three lines per notch. The value is clamped to 0 through Count -
        // 1, so at least one line stays drawn.
        _geri = Math.Max(0, Math.Min(_kagit.Count - 1, _geri + Math.Sign(e.Delta) * 3));
        Invalidate(_rulo);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Olaylar statik: abonelik kalırsa kapanan panel bellekte ve olay zincirinde kalır.
            SimulatorOkc.Basildi -= Basildi;
            SimulatorOkc.Ekran -= Ekran;
            SimulatorOkc.Akis -= Akis;
            // The print timer is released together with the panel.
            _bas.Dispose();
        }
        base.Dispose(disposing);
    }
}
