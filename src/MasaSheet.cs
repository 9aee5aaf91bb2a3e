/*
 * Draws the tables of one section at a time on a fixed-column grid, with every section shown as a
 * tab across the header. It also turns mouse input into section switches, long-press menus, an
 * info card and, in edit mode, drag-and-drop moves. Yukle reads the tables from Repo and picks the
 * active section. Every paint calls Yerlestir, which rebuilds the tab, tile, badge and cell maps
 * that the hit tests and Birak read afterwards. OnMouseDown records the press state and OnMouseUp
 * consumes and clears it, then either writes positions or a section through Repo and reloads, or
 * passes the click to the host view. A five-second timer reloads the data unless a drag or an info
 * card is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OblaLin;

// 8 sütunlu grid, yatay kaydırma yok; tüm bölümler üstte sekme, seçili olan büyük.
// Düzenle modunda masa sürüklenebilir; sekmenin içine bırakınca o bölüme taşınır.
public class MasaSheet : Sheet
{
    /// <summary>
    /// Yerlestir divides the grid width by this count, and only stored positions with X below it
    /// are kept.
    /// </summary>
    public const int Sutun = 8;

    readonly PosView pv;
    readonly string varsayilan;
    /// <summary>
    /// Holds the tables of every section; bolumler is rebuilt from it as distinct section names in
    /// first-seen order.
    /// </summary>
    List<Masa> masalar = new();
    List<string> bolumler = new();
    public string Bolum { get; private set; }
    public bool Duzen { get; private set; }
    Rectangle govde; // başlık altından alta kadar
    Rectangle izgara;
    /// <summary>
    /// satir is recomputed by each layout and used by hit testing. The cell sizes stay zero until a
    /// layout with a positive width has run.
    /// </summary>
    int satir = 5, hucreW, hucreH;
    /// <summary>
    /// These geometry caches are cleared and refilled on every Yerlestir call and are keyed by
    /// table Id. soru gets entries only for occupied tables.
    /// </summary>
    readonly List<(Rectangle r, string b)> sekmeR = new();
    readonly Dictionary<int, Rectangle> karo = new();
    readonly Dictionary<int, Rectangle> soru = new();
    readonly Dictionary<int, Point> konum = new();
    /// <summary>
    /// basilan is the table under the press. surukle is set to the same table only in edit mode.
    /// suruklendi turns true once the pointer passes the move threshold.
    /// </summary>
    Masa basilan, surukle; Point basNokta, simdiNokta; bool suruklendi;
    /// <summary>
    /// bilgiKart and bilgiTus are written while the card is painted and read by the next mouse
    /// press.
    /// </summary>
    Masa bilgi; Rectangle bilgiKart, bilgiTus;
    readonly Btn duzenBtn;
    readonly System.Windows.Forms.Timer yenile = new() { Interval = 5000 };
    readonly string ustYazi;

    // Sekmenin üzerindeyken uzun basılırsa o bölümün menüsü açılır.
    readonly System.Windows.Forms.Timer uzunBas = new() { Interval = 650 };
    /// <summary>
    /// Cleared by the tick or by the mouse release, so one press opens the menu at most once.
    /// </summary>
    string basiliSekme;

    public MasaSheet(string title, PosView host, string varsayilanBolum) : base("")
    {
        // A null default becomes empty, so comparing it with section names never involves null.
        pv = host; varsayilan = varsayilanBolum ?? "";
        // The title "Masalar" gets no caption. Any other non-null title is drawn above the grid
        // and reserves a band there in Yerlestir.
        ustYazi = title == "Masalar" ? "" : title ?? "";
        Area = SheetArea.All;
        uzunBas.Tick += (_, _) =>
        {
            uzunBas.Stop();
            // The tab name is read and cleared before the menu opens, so a later tick with no new
            // press does nothing.
            var b = basiliSekme; basiliSekme = null;
            if (b != null) Safe(() => pv.MasaBolumMenu(b, Duzen));
        };
        // Selling without a table only closes the sheet.
        AddFoot("Masasız Satış", BK.Info, Close, force: false, w: 170);
        AddFoot("Masa Taşı", BK.Violet, () => { Close(); pv.MasaTasiSec(); }, force: false, w: 150);
        AddFoot("Masa Ekle", BK.Success, () => pv.MasaEkleForm(Bolum), force: false, w: 150);
        AddFoot("Bölüm Ekle", BK.Primary, () => pv.BolumEkleForm(Duzen), force: false, w: 150);
        // Toggling only changes the mode and the button text; positions are written at each drop
        // by Birak. Clearing bilgi closes any open card.
        duzenBtn = AddFoot("Düzenle", BK.Warning, () =>
        {
            Duzen = !Duzen;
            bilgi = null;
            DugmeYazilari();
            Invalidate();
        }, w: 170);
        yenile.Tick += (_, _) =>
        {
            // Skipped during a drag or while a card is open, so a reload cannot swap masalar and
            // the tile geometry under the user. Any exception is ignored and the next tick tries
            // again.
            if (surukle == null && bilgi == null && Visible)
                try
                {
                    Yukle();
                }
                catch
                {
                }
        };
        Yukle();
        yenile.Start();
    }

    void DugmeYazilari()
    {
        duzenBtn.Text = Duzen ? "Kaydet" : "Düzenle";
        duzenBtn.Invalidate();
    }

    public void Yukle()
    {
        masalar = Repo.Masalar();
        // Seçili bölüm artık yoksa varsayılana, o da yoksa ilk bölüme dönülür.
        bolumler = masalar.Select(BolumAdi).Distinct().ToList();
        // With no tables, a single "Salon" tab is shown, so the tab row and the empty-section
        // message still render.
        if (bolumler.Count == 0) bolumler.Add("Salon");
        if (Bolum == null || !bolumler.Contains(Bolum))
            Bolum = bolumler.Contains(varsayilan) ? varsayilan : bolumler[0];
        Invalidate();
    }

    /// <summary>
    /// Unknown names are ignored and the current section stays.
    /// </summary>
    public void BolumSec(string b)
    {
        if (bolumler.Contains(b))
        {
            Bolum = b;
            bilgi = null;
            Invalidate();
        }
    }

    /// <summary>
    /// Blank sections map to "Masalar", and other names are trimmed, so " Bar " and "Bar" share one
    /// tab. BolumeTasi stores "Masalar" back as empty.
    /// </summary>
    public static string BolumAdi(Masa m) => string.IsNullOrWhiteSpace(m.Bolum) ? "Masalar" : m.Bolum.Trim();

    public void BilgiGoster(int masaId)
    {
        // An unknown id leaves bilgi null, which hides the card.
        bilgi = masalar.FirstOrDefault(m => m.Id == masaId);
        Invalidate();
    }

    public void DuzenAc(bool acik)
    {
        Duzen = acik;
        DugmeYazilari();
        Invalidate();
    }

    protected override void LayoutBody(Rectangle r)
    {
        // Only the body rectangle is stored; the layout itself runs on the next paint.
        govde = r;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            yenile.Dispose();
            uzunBas.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Returns a new list in masalar order on each call, so placement and hit testing see a stable
    /// order.
    /// </summary>
    List<Masa> Buradakiler() => masalar.Where(m => BolumAdi(m) == Bolum).ToList();

    // --------------------------------------------------------------- yerleşim
    void Yerlestir()
    {
        // The maps are cleared first, so a zero-width body leaves them empty and the hit tests
        // find nothing.
        konum.Clear(); karo.Clear(); soru.Clear(); sekmeR.Clear();
        if (govde.Width <= 0) return;
        int sh = T.PM(44, 40), st = Math.Max(T.P(4), (HeadH - T.P(8) - sh) / 2);
        int x0 = govde.Left, xMax = CloseBtn.Left - T.P(12);
        Font sf = T.F(15, FontStyle.Bold);
        // Each tab takes the larger of 110 units or its text width plus 34, followed by an 8-unit
        // gap.
        int toplam = bolumler.Sum(b => Math.Max(T.P(110), T.Measure((b == varsayilan ? "★ " : "") + b.ToUpper(Fmt.Tr), sf).Width + T.P(34)) + T.P(8));
        // When the tabs overflow the space before the close button, widths and gaps shrink
        // proportionally. Example: 1000 needed with 800 free gives 0.8, so a 200-wide tab becomes
        // 160.
        float olcek = toplam > xMax - x0 ? (float)(xMax - x0) / toplam : 1;
        foreach (var b in bolumler)
        {
            var u = (b == varsayilan ? "★ " : "") + b.ToUpper(Fmt.Tr);
            int w = (int)(Math.Max(T.P(110), T.Measure(u, sf).Width + T.P(34)) * olcek);
            sekmeR.Add((new Rectangle(x0, st, w, sh), b));
            x0 += w + (int)(T.P(8) * olcek);
        }
        // Izgara, varsa üst yazı bandının altındaki gövde.
        int bas = Duzen || ustYazi.Length > 0 ? T.P(30) : 0;
        izgara = new Rectangle(govde.Left, govde.Top + bas, govde.Width, govde.Height - bas);
        hucreW = izgara.Width / Sutun;

        var b2 = Buradakiler();
        var dolu = new HashSet<Point>();
        // A stored position is kept only inside 8 columns and rows 0–39. dolu.Add fails on a cell
        // that is already taken, so a second table claiming that cell falls back to automatic
        // placement.
        foreach (var m in b2)
            if (m.KX is int cx && m.KY is int cy && cx >= 0 && cx < Sutun && cy >= 0 && cy < 40 && dolu.Add(new Point(cx, cy)))
                konum[m.Id] = new Point(cx, cy);
        // k scans cells row by row and never resets. Example: k = 10 is column 2, row 1, and each
        // unplaced table takes the next free cell after the previous one.
        int k = 0;
        foreach (var m in b2)
        {
            if (konum.ContainsKey(m.Id)) continue;
            while (dolu.Contains(new Point(k % Sutun, k / Sutun))) k++;
            var p = new Point(k % Sutun, k / Sutun);
            dolu.Add(p); konum[m.Id] = p;
        }
        // En az 5 satır; düzenle modunda (8 satıra kadar) bir boş satır eklenir.
        satir = Math.Max(5, konum.Count == 0 ? 5 : konum.Values.Max(p => p.Y) + 1);
        // Edit mode adds one spare row below the last only while under 8. Example: 5 becomes 6,
        // but 8 or 10 stay unchanged.
        if (Duzen) satir = Math.Max(satir, Math.Min(8, satir + 1));

        // Cell height is the grid height shared among the rows, capped at 118 units.
        hucreH = Math.Min(izgara.Height / satir, T.P(118));
        int ic = T.P(5);
        foreach (var m in b2)
        {
            var p = konum[m.Id];
            var r = new Rectangle(izgara.Left + p.X * hucreW + ic, izgara.Top + p.Y * hucreH + ic,
                hucreW - 2 * ic, hucreH - 2 * ic);
            karo[m.Id] = r;
            if (m.Dolu)
            {
                // The badge is a square in the tile's top-right corner, no taller than half the
                // tile.
                int b = Math.Min(T.PM(34, 30), r.Height / 2);
                soru[m.Id] = new Rectangle(r.Right - b - T.P(4), r.Top + T.P(4), b, b);
            }
        }
    }

    // ------------------------------------------------------------------ çizim
    static string Zaman(DateTime? t) => t == null ? "—" : t.Value.Date == DateTime.Today ? t.Value.ToString("HH:mm") : t.Value.ToString("dd.MM HH:mm");
    /// <summary>
    /// Under a minute returns "yeni". Example: 95 minutes gives "1 sa 35 dk" and 45 minutes gives
    /// "45 dk".
    /// </summary>
    static string Sure(TimeSpan t)
    {
        if (t.TotalMinutes < 1) return "yeni";
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} sa {t.Minutes} dk" : $"{(int)t.TotalMinutes} dk";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // The layout runs on each paint, so the geometry follows the current data, size and mode.
        Yerlestir();

        // Bölüm sekmeleri
        foreach (var (r, b) in sekmeR)
        {
            bool aktif = b == Bolum;
            // Bölüm rengi: varsa sekmenin arka planı; seçili olan kalın çerçeveli.
            var bolRenk = pv.MasaBolumRengi(b);
            var dolgu = bolRenk ?? (aktif ? T.Accent : T.Surface);
            // On a section-colored tab, the text is white or near-black depending on how dark the
            // fill is.
            var yazi = bolRenk != null ? (T.IsDark(dolgu) ? Color.White : Color.FromArgb(20, 22, 26))
                                       : (aktif ? T.OnAccent : T.Text);
            T.FillRound(g, dolgu, r, T.P(10));
            // A colored active tab gets a thick border because its fill cannot show selection. An
            // uncolored active tab relies on the accent fill.
            if (aktif && bolRenk != null) T.DrawRound(g, T.Text, r, T.P(10), Math.Max(3, T.P(3)));
            else if (!aktif) T.DrawRound(g, T.Border, r, T.P(10));
            T.Text1(g, (b == varsayilan ? "★ " : "") + b.ToUpper(Fmt.Tr), T.F(aktif ? 15.5f : 14.5f, FontStyle.Bold), yazi, r,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        if (Duzen || ustYazi.Length > 0)
            T.Text1(g, Duzen
                    ? "Masayı sürükleyip kareye bırakın; başka bölüme almak için bölüm tuşunun üstüne bırakın. Masaya dokununca renk, ad, silme. Bölüm ayarları: bölüm tuşuna sağ tık / basılı tut."
                    : ustYazi,
                T.F(Duzen ? 13.5f : 15, Duzen ? FontStyle.Regular : FontStyle.Bold),
                Duzen ? T.Muted : T.Text,
                new Rectangle(govde.Left, izgara.Top - T.P(30), govde.Width, T.P(26)), TextFormatFlags.Left | TextFormatFlags.EndEllipsis);

        // Dashed outlines are drawn only on free cells, showing where a table can be dropped.
        if (Duzen)
        {
            using var gridPen = new Pen(T.Border) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            for (int y = 0; y < satir; y++)
                for (int x = 0; x < Sutun; x++)
                    if (!konum.Values.Contains(new Point(x, y)))
                        g.DrawRectangle(gridPen, izgara.Left + x * hucreW + T.P(5), izgara.Top + y * hucreH + T.P(5),
                            hucreW - T.P(10), hucreH - T.P(10));
        }

        var list = Buradakiler();
        if (list.Count == 0)
            T.Text1(g, "Bu bölümde masa yok. «Masa Ekle» ile ekleyin.", T.F(16, FontStyle.Regular), T.Muted, izgara,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        // Once a drag has started, the dragged tile is skipped at its own cell and drawn last, so
        // it sits on top.
        foreach (var m in list)
            if (m != surukle || !suruklendi) KaroCiz(g, m, karo[m.Id], false);

        if (surukle != null && suruklendi && karo.TryGetValue(surukle.Id, out var orj))
        {
            var h = HucreBul(simdiNokta);
            if (h != null)
                T.DrawRound(g, T.Accent, new Rectangle(izgara.Left + h.Value.X * hucreW + T.P(3),
                    izgara.Top + h.Value.Y * hucreH + T.P(3), hucreW - T.P(6), hucreH - T.P(6)), T.P(12), 3);
            // The dragged tile follows the pointer by its offset from the press point.
            var r = orj; r.Offset(simdiNokta.X - basNokta.X, simdiNokta.Y - basNokta.Y);
            KaroCiz(g, surukle, r, true);
        }

        // The card is drawn last, over a translucent overlay that covers the whole control.
        if (bilgi != null) BilgiCiz(g);
    }

    void KaroCiz(Graphics g, Masa m, Rectangle r, bool tasiniyor)
    {
        Color renk = T.Surface;
        if (!string.IsNullOrEmpty(m.Renk))
            try { renk = T.C(m.Renk); } catch { }
        Color yazi = !string.IsNullOrEmpty(m.Renk) ? (T.IsDark(renk) ? Color.White : Color.FromArgb(20, 22, 26)) : T.Text;
        Color alt = !string.IsNullOrEmpty(m.Renk) ? T.Mix(yazi, renk, 0.25f) : T.Muted;

        T.FillRound(g, renk, r, T.P(12));
        bool aktif = pv.AktifMasaId == m.Id;
        // Occupied tables and the one the host reports as active get a thick accent border.
        if (m.Dolu || aktif) T.DrawRound(g, T.Accent, r, T.P(12), Math.Max(3, T.P(3)));
        else T.DrawRound(g, T.Border, r, T.P(12));
        if (tasiniyor) T.DrawRound(g, T.AccentDark, r, T.P(12), Math.Max(3, T.P(4)));

        int pad = T.P(10);
        // The name area is narrowed by the badge width so the text does not run under the badge.
        int sorgu = soru.ContainsKey(m.Id) ? T.PM(34, 30) + T.P(4) : 0;
        T.Text1(g, m.Ad, T.F(16.5f, FontStyle.Bold), yazi,
            new Rectangle(r.Left + pad, r.Top + T.P(6), r.Width - 2 * pad - sorgu, T.P(28)), TextFormatFlags.Left);

        string durum, detay = "";
        if (aktif) durum = "Şu an ekranda";
        else if (!m.Dolu) durum = "Boş";
        else
        {
            durum = T.Money(m.Adisyon.Calc().Total);
            detay = m.Acilis != null ? Sure(DateTime.Now - m.Acilis.Value) : "";
            // Later assignments override earlier ones. A lock held by another device wins over a
            // printed bill, which wins over elapsed time.
            if (m.Adisyon.HesapYazdirma != null) detay = "Hesap yazdırıldı";
            if (m.Kilit.Length > 0 && m.Kilit != pv.MasaCihazAdi) detay = m.Kilit + " üzerinde";
        }
        int h = T.P(22);
        // Status and detail get separate lines only when a detail exists and the tile is at least
        // 84 units tall; otherwise they are joined on one line.
        if (detay.Length > 0 && r.Height >= T.P(84))
        {
            T.Text1(g, durum, T.F(15, FontStyle.Bold), yazi, new Rectangle(r.Left + pad, r.Bottom - T.P(6) - 2 * h, r.Width - 2 * pad, h), TextFormatFlags.Left);
            T.Text1(g, detay, T.F(12.5f), alt, new Rectangle(r.Left + pad, r.Bottom - T.P(6) - h, r.Width - 2 * pad, h), TextFormatFlags.Left);
        }
        else
            T.Text1(g, detay.Length > 0 ? durum + "  ·  " + detay : durum, T.F(m.Dolu ? 14 : 13, m.Dolu ? FontStyle.Bold : FontStyle.Regular),
                m.Dolu ? yazi : alt, new Rectangle(r.Left + pad, r.Bottom - T.P(6) - h, r.Width - 2 * pad, h), TextFormatFlags.Left);

        // The badge is hidden while dragging and in edit mode, matching OnMouseUp, which checks it
        // only outside edit mode.
        if (!tasiniyor && !Duzen && soru.TryGetValue(m.Id, out var q))
        {
            T.FillRound(g, T.Mix(renk, yazi, 0.12f), q, q.Height / 2f);
            T.Text1(g, "?", T.F(16, FontStyle.Bold), yazi, q, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    void BilgiCiz(Graphics g)
    {
        using (var pen = new SolidBrush(Color.FromArgb(110, 0, 0, 0))) g.FillRectangle(pen, ClientRectangle);
        // A table without a receipt uses an empty Receipt, so every row shows its fallback text.
        var t = bilgi.Adisyon ?? new Receipt();
        var satirlar = new List<(string, string)>
        {
            ("Tutar", T.Money(t.Calc().Total) + "  (" + t.Live.Count() + " kalem)"),
            ("Kişi Sayısı", t.Kisi > 0 ? t.Kisi.ToString() : "Girilmedi"),
            ("Adisyon Notu", t.MasaNot.Length > 0 ? t.MasaNot : "Yok"),
            ("Siparişi Alan", Bos(t.SiparisGarson.Length > 0 ? t.SiparisGarson : t.Cashier)),
            ("İlk Sipariş", Zaman(t.IlkSiparis ?? bilgi.Acilis)),
            ("Son Sipariş", Zaman(t.SonSiparis) + (t.SonSiparisGarson.Length > 0 && t.SonSiparisGarson != t.SiparisGarson ? "  (" + t.SonSiparisGarson + ")" : "")),
            ("Masa Değişikliği", t.MasaDegisim != null ? Zaman(t.MasaDegisim) + "  (" + t.MasaDegisimNot + ")" : "Yok"),
            ("Hesabı Yazdıran", t.HesapYazdirma != null ? Bos(t.HesapYazdiran) : "Henüz yazdırılmadı"),
            ("Hesap Yazdırılma", Zaman(t.HesapYazdirma)),
            ("Hesabı Alan", "Hesap henüz alınmadı"),
        };
        int w = Math.Min(Width - T.P(40), T.P(560)), rh = T.PM(40, 34), bm = T.P(64), fh = T.PM(52, 46);
        // Card height grows with the row count, and the card is centered with its top kept at
        // least 10 units down.
        int h = bm + satirlar.Count * rh + fh + T.P(44);
        bilgiKart = new Rectangle((Width - w) / 2, Math.Max(T.P(10), (Height - h) / 2), w, h);
        T.FillRound(g, T.Surface, bilgiKart, T.P(16));
        T.DrawRound(g, T.Border, bilgiKart, T.P(16));
        int x = bilgiKart.Left + T.P(24), y = bilgiKart.Top + T.P(14);
        T.Text1(g, bilgi.Ad + "  ·  " + BolumAdi(bilgi), T.F(21, FontStyle.Bold), T.Text,
            new Rectangle(x, y, w - T.P(48), T.P(40)), TextFormatFlags.Left);
        y = bilgiKart.Top + bm;
        using (var pen = new Pen(T.Border))
            foreach (var (k, v) in satirlar)
            {
                g.DrawLine(pen, x, y, bilgiKart.Right - T.P(24), y);
                T.Text1(g, k, T.F(14), T.Muted, new Rectangle(x, y, T.P(170), rh), TextFormatFlags.Left);
                T.Text1(g, v, T.F(15, FontStyle.Bold), T.Text, new Rectangle(x + T.P(176), y, w - T.P(48) - T.P(176), rh), TextFormatFlags.Left);
                y += rh;
            }
        // Stored so that OnMouseDown can tell a press on the button from a press that closes the
        // card.
        bilgiTus = new Rectangle(x, y + T.P(14), T.P(220), fh);
        T.FillRound(g, T.Accent, bilgiTus, T.P(10));
        T.Text1(g, "Hesabı Yazdır", T.F(15.5f, FontStyle.Bold), T.OnAccent, bilgiTus,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        T.Text1(g, "Kapatmak için boş bir yere dokunun", T.F(13), T.Muted,
            new Rectangle(bilgiTus.Right + T.P(16), bilgiTus.Top, bilgiKart.Right - T.P(24) - bilgiTus.Right - T.P(16), fh),
            TextFormatFlags.Left);
    }

    static string Bos(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

    // ------------------------------------------------------------ fare etkileşimi
    Point? HucreBul(Point p)
    {
        if (hucreW <= 0 || hucreH <= 0 || !izgara.Contains(p)) return null;
        // Integer division picks the cell. Example: with 100-wide cells, a point 250 right of the
        // grid's edge is column 2.
        int x = (p.X - izgara.Left) / hucreW, y = (p.Y - izgara.Top) / hucreH;
        // Points below the last row in use are rejected, so drops under it are not accepted.
        if (x < 0 || x >= Sutun || y < 0 || y >= satir) return null;
        return new Point(x, y);
    }

    Masa MasaBul(Point p)
    {
        // The first tile containing the point wins.
        foreach (var m in Buradakiler())
            if (karo.TryGetValue(m.Id, out var r) && r.Contains(p)) return m;
        return null;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (bilgi != null)
        {
            // Any press closes the card. Only a press on the button opens the bill, using the copy
            // mm because bilgi is already cleared.
            var mm = bilgi; bool tus = bilgiTus.Contains(e.Location); bilgi = null; Invalidate();
            if (tus) Safe(() => pv.MasaHesapGoster(mm));
            return;
        }
        foreach (var (r, b) in sekmeR)
            if (r.Contains(e.Location))
            {
                // A tab press selects the section at once. A right click opens its menu, and any
                // other button restarts the 650 ms long-press timer for this press.
                Bolum = b; Invalidate();
                if (e.Button == MouseButtons.Right) Safe(() => pv.MasaBolumMenu(b, Duzen));
                else { basiliSekme = b; uzunBas.Stop(); uzunBas.Start(); }
                return;
            }
        basilan = MasaBul(e.Location);
        basNokta = simdiNokta = e.Location;
        suruklendi = false;
        // Dragging is possible only in edit mode. Capture keeps mouse events coming while the
        // pointer leaves the control.
        surukle = Duzen ? basilan : null;
        if (surukle != null) Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (surukle == null) return;
        simdiNokta = e.Location;
        // Movement of 10 units or less counts as a tap, not a drag.
        if (!suruklendi && (Math.Abs(e.X - basNokta.X) > T.P(10) || Math.Abs(e.Y - basNokta.Y) > T.P(10))) suruklendi = true;
        if (suruklendi) Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Releasing cancels a pending long press, so a press shorter than 650 ms opens no menu.
        uzunBas.Stop();
        basiliSekme = null;
        Capture = false;
        // The press state is copied and cleared first, so nothing stays in drag mode whatever the
        // following calls do.
        var m = basilan; var tasinan = surukle; bool bsurukle = suruklendi;
        basilan = null; surukle = null; suruklendi = false;
        if (m == null) return;
        if (tasinan != null && bsurukle)
        {
            // A drop on a tab takes precedence over a drop on the grid.
            foreach (var (r, b) in sekmeR)
                if (r.Contains(e.Location)) { Safe(() => BolumeTasi(tasinan, b)); return; }
            var h = HucreBul(e.Location);
            Safe(() => Birak(tasinan, h));
            return;
        }
        // Press and release must land on the same tile, otherwise the click is dropped.
        if (MasaBul(e.Location) != m) { Invalidate(); return; }
        if (Duzen) { Safe(() => pv.MasaDuzenMenu(m)); return; }
        if (soru.TryGetValue(m.Id, out var q) && q.Contains(e.Location)) { bilgi = m; Invalidate(); return; }
        pv.MasaTikla(m, this);
    }

    public void BolumeTasi(Masa m, string bolum)
    {
        // Dropping onto the table's own section writes nothing.
        if (BolumAdi(m) == bolum) { Invalidate(); return; }
        Repo.MasaAdDegistir(m.Id, m.Ad, bolum == "Masalar" ? "" : bolum);
        // The view switches to the target section before reloading, so the moved table stays in
        // view.
        Bolum = bolum;
        Yukle();
        pv.Toast($"{m.Ad} → {bolum} bölümüne alındı.", BK.Success, 3000);
    }

    public void Birak(Masa m, Point? hedef)
    {
        // A drop outside the grid, or onto the table's own cell, writes nothing.
        if (hedef == null || !konum.TryGetValue(m.Id, out var orj) || hedef.Value == orj) { Invalidate(); return; }
        // Positions placed automatically are first saved for the whole section, so the swap works
        // against the layout the user sees.
        foreach (var x in Buradakiler())
            if (konum.TryGetValue(x.Id, out var p) && (x.KX != p.X || x.KY != p.Y))
                Repo.MasaKonum(x.Id, p.X, p.Y);
        var yer = Buradakiler().FirstOrDefault(x => x.Id != m.Id && konum.TryGetValue(x.Id, out var p) && p == hedef.Value);
        // Example: A at (0,0) dropped on (2,1) where B sits moves B to (0,0) and A to (2,1). An
        // empty target moves only A.
        if (yer != null) Repo.MasaKonum(yer.Id, orj.X, orj.Y);
        Repo.MasaKonum(m.Id, hedef.Value.X, hedef.Value.Y);
        Yukle();
    }

    /// <summary>Masanın ızgaradaki güncel konumu; yerleşimde yoksa null.</summary>
    public Point? KonumOku(int masaId)
    {
        // The layout is rebuilt first because konum may be stale. A zero-width body leaves konum
        // empty, so this returns null.
        Yerlestir();
        return konum.TryGetValue(masaId, out var p) ? p : null;
    }

    /// <summary>
    /// Rebuilds the layout before counting, so the count reflects the current sections and width.
    /// </summary>
    public int SekmeSayisi { get { Yerlestir(); return sekmeR.Count; } }
}
