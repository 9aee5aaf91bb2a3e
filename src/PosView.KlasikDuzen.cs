/*
 * Lays out the classic keypad variant of the sales screen and keeps its banner, weight line, total
 * and ten hold indicators current. It also provides the sheets for editing product groups,
 * shortcut slots, document type and e-document submissions. The three placement methods size
 * controls from the rectangle they are given and hide them while coverRight is set. The render
 * methods do nothing until klasikKuruldu is set. KlasikMesajSure and KlasikMesajKapat share
 * kMesajTimer and kMesajSon, so a plain message returns to the idle display about two seconds
 * later unless input is pending.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace OblaLin;

public partial class PosView : Control
{
    /// <summary>
    /// Places keys on an 8-column by 5-row grid inside rKeys. Cells are laid out from the top-left
    /// padding. Column 7 from row 2 down is left to btnSub and btnCash.
    /// </summary>
    void LayoutKeysKlasik()
    {
        int pad = T.P(3), gap = T.P(4);
        int wk = rKeys.Width - 2 * pad, hk = rKeys.Height - 2 * pad;
        // Eight columns share the width less seven gaps; e.g. wk=400, gap=4 gives (400-28)/8 =
        // 46.5 px per cell.
        float cw = (wk - 7 * gap) / 8f;
        float ch = (hk - 4 * gap) / 5f;

        // All digit keys, and any function keys held in keyCard, are hidden first, so only the
        // keys An places below end up visible.
        foreach (var nk in NumKeys)
            keys[nk.Item1].Visible = false;
        foreach (var fk in FuncKeys)
            if (keyCard.Contains(funcs[fk.Item1]))
                funcs[fk.Item1].Visible = false;

        // Argument order is column, row, row span, column span. A span of n covers n cells plus
        // the n-1 gaps between them. For example, cw=46.5, gap=4, cs=2 gives 46.5*2+4+0.5 = 97 px.
        // Row offsets and sizes are rounded, column offsets truncated.
        void An(Btn t, int c, float r, float rs, int cs)
        {
            t.Bounds = new Rectangle(pad + (int)(c * (cw + gap)), pad + (int)(r * (ch + gap) + 0.5f),
                (int)(cs * cw + (cs - 1) * gap + 0.5f),
                (int)(rs * ch + (rs - 1) * gap + 0.5f));
            // Yukarıda gizlenen tuşlar yerleşince görünür olur (derlenmiş ikizi Yerlestir gibi).
            t.Visible = true; t.Radius = 0f;
        }

        An(funcs["dsc"],0,0,1,1);  An(funcs["dtl"],1,0,1,1);  An(funcs["x"],2,0,1,1);  An(funcs["look"],3,0,1,1); An(funcs["cust"],4,0,1,1);
        An(kEk["belge"],5,0,1,1);  An(btnBank[0],6,0,1,1);    An(btnOther,7,0,1,1);
        // Digit rows sit one grid row below what KeyRow returns, leaving row 0 for the function
        // row.
        int r1 = KeyRow(7)+1, r2 = KeyRow(4)+1, r3 = KeyRow(1)+1;
        An(keys["7"],0,r1,1,1);   An(keys["8"],1,r1,1,1);   An(keys["9"],2,r1,1,1);   An(kEk["up"],3,1,1,1);   An(funcs["void"],4,1,1,1);   An(kEk["lfiyat"],5,1,1,1);   An(btnBank[1],6,1,1,1);   An(funcs["drawer"],7,1,1,1);
        An(keys["4"],0,r2,1,1);   An(keys["5"],1,r2,1,1);   An(keys["6"],2,r2,1,1);   An(kEk["down"],3,2,1,1); An(funcs["ebelge"],4,2,1,1); An(funcs["qvoid"],5,2,1,1); An(btnBank[2],6,2,1,1);
        // Enter has a row span of 2, so it covers column 3 in rows 3 and 4; that is why column 3
        // is skipped in the last row.
        An(keys["1"],0,r3,1,1);   An(keys["2"],1,r3,1,1);   An(keys["3"],2,r3,1,1);   An(keys["enter"],3,3,2,1); An(funcs["hold"],4,3,1,1); An(funcs["cancel"],5,3,1,1);  An(kEk["rapor"],6,3,1,1);
        // Belge iptal kısayol şeridine taşındığından boş kalan yerde TEKRAR durur.
        An(funcs["repeat"],5,3,1,1);
        An(keys["bs"],0,4,1,1);   An(keys["0"],1,4,1,1);    An(keys["."],2,4,1,1);    An(kEk["pl"],4,4,1,1); An(funcs["stock"],5,4,1,1); An(kEk["islem"],6,4,1,1);

        // kx is the left edge of column 7, and kw runs to the right padding, so rounding leftovers
        // land in this column. by is the top of row 2.
        int kx = pad + (int)(7 * (cw + gap));
        int kw = pad + wk - kx;
        int by = pad + (int)(2 * (ch + gap));
        // btnSub gets half of the height below row 2 minus one gap, and btnCash gets the rest;
        // e.g. bh=151, gap=4 gives 73 and 74.
        int bh = pad + hk - by, sg = gap, hff = (bh - sg)/2;
        btnSub.SetBounds(kx, by, kw, hff);
        btnCash.SetBounds(kx, by+hff+sg, kw, bh-hff-sg);
        btnSub.Radius = btnCash.Radius = btnOther.Radius = 0;
        // Each label in KlasikMetin is applied by key to both the function and the digit
        // dictionaries. The bs key keeps its current text while armKey is set.
        foreach (var (key,txt) in KlasikMetin)
        {
            if (funcs.TryGetValue(key, out var f)) { f.Text = txt; f.Style = FontStyle.Bold; }
            if (key == "bs" && armKey != null) continue;
            if (keys.TryGetValue(key, out var k)) { k.Text = txt; k.Style = FontStyle.Bold; if (key == "bs" || key == "enter") k.FontPx = 16; }
        }
        btnSub.Text = "ARA TOPLAM"; btnOther.Text = "KREDİ MENÜSÜ";
        KlasikRenkUygula();
        foreach (var b in new[] { btnSub, btnCash, btnOther }.Concat(btnBank))
            b.Style = FontStyle.Bold;
    }

    /// <summary>
    /// Splits width w across the shortcut controls in equal shares of the cols weights. The last
    /// control takes whatever remains up to x+w. For example, with w=700, gap=5 and seven controls,
    /// each gets (700-30)/7 = 95, and the last gets 700-6*100 = 100. There can be at most as many
    /// controls as cols has entries.
    /// </summary>
    void KlasikKisayolYerlestir(int x, int y, int w, int h, int gap)
    {
        var kr = KlasikKisayollar().ToList();
        float[] cols = { 1, 1, 1, 1, 1, 1, 1 };
        btnOkc.Mini = true;
        btnClean.Kind = BK.Custom; btnClean.CustomBack = T.C("#E6E6E6"); btnClean.Radius = 0;
        float sum = cols.Sum();
        int cx = x;
        for (int i = 0; i < kr.Count; i++)
        {
            var ctl = kr[i];
            // A control is added to this view only if it is not already a child.
            if (ctl.Parent != this) Controls.Add(ctl);
            int ww = (i == kr.Count - 1) ? x + w - cx : (int)((w - (kr.Count-1)*gap) * cols[i] / sum);
            ctl.SetBounds(cx, y, ww, h);
            cx += ww + gap;
            // Hidden while coverRight is set but still positioned, so it appears in place once
            // that clears.
            ctl.Visible = !coverRight;
            if (ctl is Btn b) { b.Radius = 0; b.Style = FontStyle.Bold; b.FontPx = 13; }
        }
        btnRemote.Text = "UZAK DESTEK";
    }

    /// <summary>
    /// Colours the marker under each of the ten hold buttons. The first colour marks the active
    /// slot, the second a slot holding a receipt, and the third an empty one.
    /// </summary>
    void RenderAskiKlasik()
    {
        if (!klasikKuruldu) return;
        // With no current receipt or an empty one, no slot can be active, so the active index is
        // reset to -1.
        if (cur == null || cur.Entries.Count == 0) kAktifAski = -1;
        for (int i = 0; i < 10; i++)
        {
            // held and kAski must both have at least ten entries. A slot counts as active only
            // when the current receipt has entries.
            bool dolu = held[i] != null, aktif = kAktifAski == i && cur != null && cur.Entries.Count > 0;
            kAski[i].CustomBack = T.C("#E6E6E6");
            kAski[i].Sub = "■";
            kAski[i].SubColor = aktif ? T.C("#FFC400") : dolu ? T.C("#E8102E") : T.C("#7A7A7A");
            kAski[i].Invalidate();
        }
    }

    void KlasikAskiYerlestir(int x, int y, int w, int h)
    {
        // Two columns of five rows. The right column takes w-col-pad, so an odd pixel goes there;
        // e.g. w=202, pad=3 gives 99 and 100.
        int pad = T.P(3), col = (w - pad) / 2, ch = (h - 4 * pad) / 5;
        for (int i = 0; i < 10; i++)
        {
            kAski[i].SetBounds(x + (i % 2) * (col + pad), y + (i / 2) * (ch + pad), i % 2 == 0 ? col : w - col - pad, ch);
            kAski[i].Visible = !coverRight;
        }
        // Colours are refreshed right after placing, so new buttons never show stale markers.
        RenderAskiKlasik();
    }

    /// <summary>
    /// The banner text is chosen in this order. A prompt comes first, shown as its top text plus
    /// its value with trailing underscores trimmed. Otherwise the typed buffer is shown. Otherwise
    /// dTop is used, unless it is blank or equals A.Msg1, in which case the operation name is
    /// shown.
    /// </summary>
    void RenderKlasikEkran()
    {
        if (!klasikKuruldu || !T.Klasik) return;
        string duyuru = display.Prompting
            ? (display.TopText + "\n" + (display.Value ?? "").Trim().TrimEnd('_')).Trim()
            : buf.Length > 0 ? buf
            : string.IsNullOrWhiteSpace(dTop) || dTop == A.Msg1 ? KlasikIslemAdi() : dTop;
        kBaslik.Metin = Fmt.Up(duyuru);
        bool tartiOk = ScaleOn && scale != null && scale.Ok;
        // The weight line is shown only while ScaleOn is set: the weight in kg to three decimals,
        // or the connection failure text. The upper line shows protocol and port only when the
        // scale is on but not ok.
        kDeger.Metin = ScaleOn && scale != null
            ? tartiOk ? scale.Kg.ToString("0.000", Fmt.Inv) + " kg" : "Teraziye Bağlantı Kurulamadı"
            : "";
        kDeger.Ust = tartiOk || !ScaleOn ? "" : ScaleReader.Proto(cfg.ScaleType).Name + " · " + cfg.ScalePort;
        kBaslik.Invalidate(); kDeger.Invalidate();
    }

    string KlasikIslemAdi()
    {
        // Once a sale is completed (done set), the default document type is named instead of the
        // current receipt's type. Unknown types fall back to FİŞLİ SATIŞ.
        var dok = (done != null ? null : cur?.Type) ?? A.DefDoc;
        return dok switch { "FATURA" => "FATURALI SATIŞ", "IADE" => "İADE İŞLEMİ",
            "IRSALIYE" => "İRSALİYELİ SATIŞ", _ => "FİŞLİ SATIŞ" };
    }

    // Ayraç duyurusu en çok 2 sn kalır; ardından banner varsayılana döner.
    void KlasikMesajSure()
    {
        if (!T.Klasik) return;
        // A message equal to the selected line's name is not timed out.
        bool sepettePromos = cur != null && sel >= 0 && sel < cur.Entries.Count && cur.Entries[sel].Name == dTop;
        // Any pending prompt, armed key, typed digits, closing or pending quantity, void or price
        // change cancels the timeout and forgets the last message.
        if (prompt != null || armKey != null || buf.Length > 0 || closing || pendQty != null || pendVoid != null || pendPrice != null || sepettePromos || string.IsNullOrWhiteSpace(dTop) || dTop == A.Msg1) { kMesajTimer?.Stop(); kMesajSon = null; return; }
        // Messages are keyed by top, left and value text. The same message with a running timer
        // returns early, so repeated renders do not extend the two seconds.
        if (kMesajSon == dTop + "|" + dLeft + "|" + dValue && kMesajTimer?.Enabled == true) return;
        kMesajSon = dTop + "|" + dLeft + "|" + dValue;
        // The timer is created once. The handler is removed before it is added, so it is attached
        // only once however often this runs.
        kMesajTimer ??= new System.Windows.Forms.Timer { Interval = 2000 };
        kMesajTimer.Tick -= KlasikMesajKapat; kMesajTimer.Tick += KlasikMesajKapat;
        // Stop then Start restarts the countdown for a new message.
        kMesajTimer.Stop(); kMesajTimer.Start();
    }
    void KlasikMesajKapat(object? s, EventArgs e)
    {
        // Stopping makes the timer fire once per message.
        if (s is System.Windows.Forms.Timer t) t.Stop();
        kMesajSon = null;
        // Returns to the idle display only if nothing became pending during the wait.
        if (prompt == null && armKey == null && buf.Length == 0 && !closing && pendQty == null && pendVoid == null && pendPrice == null) IdleDisp();
    }

    /// <summary>
    /// gi is a zero-based group index, and "." marks a closed group. Both lists are padded first,
    /// so any gi can be edited.
    /// </summary>
    void ReyonDuzenle(int gi)
    {
        while (A.Groups.Count <= gi) A.Groups.Add("."); while (A.GroupColors.Count <= gi) A.GroupColors.Add("");
        var eski = A.Groups[gi]; FormSheet? fs = null;
        // fs is declared before the sheet is built, so the action lambdas below can close it.
        fs = new FormSheet($"{gi + 1}. reyon", new() {
            new() { Key="ad", Label="Reyon Adı", Value = eski == "." ? "" : eski, Hint="boş = reyon kapalı" },
            new() { Key="renk", Label="Renk", Type=FT.Color, Auto=true, Value = A.GroupColors[gi] ?? "" },
        }, v => {
            var ad = Fmt.Up((v["ad"] ?? "").Trim());
            // Names are uppercased and must be unique among the other indexes; blank names skip
            // this check.
            if (ad.Length > 0 && A.Groups.Where((g, i) => i != gi).Contains(ad)) return "Bu adla başka bir reyon var";
            // A group can be closed by blanking its name only when no loaded product still belongs
            // to it.
            if (ad.Length == 0 && eski != "." && products.Any(p => p.Group == eski)) return "Bu reyonda ürün var; önce ürünleri kaldırın ya da reyona ad verin";
            var ny = ad.Length == 0 ? "." : ad;
            // A rename rewrites GRUP on the stock rows; closing sets it to NULL.
            if (eski != "." && ny != eski) Db.Exec("UPDATE TBL_PM_STOK SET GRUP=@n WHERE GRUP=@o", ("@n", (object?)(ny == "." ? null : ny)), ("@o", eski));
            A.Groups[gi] = ny; A.GroupColors[gi] = v["renk"] ?? ""; Repo.SaveSettings(A);
            // The group currently shown follows the rename or becomes none.
            if (group == eski) group = ny == "." ? "" : ny;
            LoadProducts(); page = 0; RenderPills(); RenderGrid();
            this.Toast(ny == "." ? "Reyon kapatıldı." : ny + " kaydedildi.", BK.Success, 2000);
            return null;
        }, "Kaydet", true);
        int adet = eski == "." ? 0 : products.Count(p => p.Group == eski);
        // Delete clears GRUP and SIRA for the group's rows and removes the name from the
        // pipe-separated orionReyonlar setting; e.g. "A|B|C" without B becomes "A|C".
        if (eski != ".") fs.AddArmed("Reyonu Sil", () => {
            int n = Db.Exec("UPDATE TBL_PM_STOK SET GRUP=NULL, SIRA=NULL WHERE GRUP=@g", ("@g", eski));
            A.Groups[gi] = "."; A.GroupColors[gi] = "";
            A.X ??= new Dictionary<string, string>();
            if (A.X.TryGetValue("orionReyonlar", out var orReyon) && orReyon != null)
                A.X["orionReyonlar"] = string.Join("|", orReyon.Split('|', StringSplitOptions.RemoveEmptyEntries).Where(x => x != eski));
            Repo.SaveSettings(A);
            if (group == eski) group = "";
            fs!.Close(); LoadProducts(); page = 0; RenderPills(); RenderGrid();
            this.Toast(eski + " reyonu silindi" + (n > 0 ? $", {n} ürünün reyon ataması temizlendi (stok kartları duruyor)." : "."), BK.Success, 5000);
        }, 260);
        // Offered only when loaded products are in the group. It clears their assignment but keeps
        // the group name.
        if (adet > 0) fs.AddArmed($"Reyondaki ürünleri sil ({adet})", () => {
            Db.Exec("UPDATE TBL_PM_STOK SET GRUP=NULL, SIRA=NULL WHERE GRUP=@g", ("@g", eski));
            fs!.Close(); LoadProducts(); page = 0; RenderGrid();
            this.Toast($"{eski}: {adet} ürün kısayoldan kaldırıldı (stok kartları duruyor).", BK.Success, 4000);
        }, 260);
        ShowSheet(fs);
    }

    void RenderKlasikToplam(Receipt? rc, CalcResult c)
    {
        if (!klasikKuruldu || !T.Klasik) return;
        // The upper line shows the document name, plus the customer name when one is set. The main
        // line shows change only for a completed sale with a positive change amount, otherwise the
        // total.
        kToplam.Ust = Defs.DocName(rc?.Type ?? A.DefDoc).ToUpperInvariant() + (string.IsNullOrEmpty(rc?.CustName) ? "" : "  ·  " + rc!.CustName);
        kToplam.Metin = done != null && done.Change > 0
            ? "PARA ÜSTÜ : " + done.Change.ToString("N2", Fmt.Tr)
            : "TOPLAM : " + c.Total.ToString("N2", Fmt.Tr);
        kToplam.Invalidate();
        RenderAskiKlasik();
    }

    /// <summary>
    /// Maps slot index to product for the current group. Products are sorted by Slot (null last),
    /// then Name. The first product claiming a non-negative slot keeps it, and the rest fill the
    /// lowest free indexes. For example, A:0, B:0, D:2, C:null gives 0→A, 2→D, then B→1, C→3. The
    /// filled indexes are not saved.
    /// </summary>
    Dictionary<int, Product> KisayolYerleri()
    {
        var yer = new Dictionary<int, Product>();
        var tasinacak = new List<Product>();
        foreach (var p in products.Where(p => p.Group == group)
            .OrderBy(p => p.Slot ?? int.MaxValue).ThenBy(p => p.Name))
        {
            if (p.Slot is int s and >= 0 && !yer.ContainsKey(s)) yer[s] = p; else tasinacak.Add(p);
        }
        int at = 0;
        foreach (var p in tasinacak)
        { while (yer.ContainsKey(at)) at++; yer[at] = p; }
        return yer;
    }

    void KisayolSagTik(Btn b)
    {
        // Tag carries the slot index only when a group is chosen; otherwise the user is asked to
        // pick one.
        if (b.Tag is not int yer) { this.Toast("Kısayola ürün atamak için soldan bir grup seçin.", BK.Info, 3500); return; }
        // The group is captured now, so actions run later still use the group shown when the menu
        // opened.
        var mevcut = b.Data as Product; var grp = group;
        T.Strip(
            new Choice("✎  Etiketi değiştir", () => {
                // Kısayolun etiketi, o yere atanmış ürünün adı ve rengidir.
                if (mevcut == null) { this.Toast("Bu yer boş; önce ürün atayın.", BK.Info, 2500); return; }
                FormSheet? fs = null;
                fs = new FormSheet($"{grp} · {yer + 1}. kısayol · etiket", new() {
                    new() { Key="ad", Label="Etiket", Value=mevcut.Name, Hint="kısayolda ve fişte görünen ürün adı" },
                    new() { Key="renk", Label="Etiket rengi", Type=FT.Color,
                            Value=string.IsNullOrWhiteSpace(mevcut.Color)?"(otomatik)":mevcut.Color },
                }, v => {
                    var ad = (v["ad"] ?? "").Trim();
                    if (ad.Length == 0) return "Etiket boş bırakılamaz.";
                    var secilen = (v["renk"] ?? "").Trim();
                    mevcut.Name = ad;
                    // The "(otomatik)" choice is stored as an empty colour.
                    mevcut.Color = string.Equals(secilen,"(otomatik)",StringComparison.OrdinalIgnoreCase)?"":secilen;
                    Repo.SaveProduct(mevcut);
                    fs!.Close(); LoadProducts(); RenderGrid();
                    this.Toast("Kısayol etiketi kaydedildi.", BK.Success, 2200);
                    return null;
                }, "KAYDET", true); fs.KlavyeAcik(); ShowSheet(fs); }, "✎  Düzenle"),
            new Choice(mevcut != null ? "↺  Mevcut ürünü değiştir" : "☰  Ürün ata", () => KisayolUrunSec(grp, yer, mevcut)),
            new Choice("↶  Yerini boşalt", () => {
                if (mevcut == null) { this.Toast("Bu yer zaten boş.", BK.Info, 2000); return; }
                // Only Group is cleared; Slot keeps its old value.
                mevcut.Group = ""; Repo.SaveProduct(mevcut); RenderGrid();
                this.Toast("Kısayol boşaltıldı.", BK.Success, 2200); }),
            new Choice("✕  İptal", () => { }, null, BK.Secondary));
    }

    /// <summary>
    /// Assigns a product to slot yer of group grp. The slot's previous product, if different, loses
    /// both its Group and its Slot. The chosen product is moved from any other slot, and the toast
    /// says where it came from.
    /// </summary>
    void KisayolUrunSec(string grp, int yer, Product? eski)
    {
        var ls = new ListSheet($"{grp} · {yer+1}. kısayola ürün", new()
        {
            new("Ürün", x => ((Product)x).Name, 4.2f),
            new("Barkod", x => ((Product)x).Code, 2.2f),
            new("Fiyat", x => T.Num(PriceOf((Product)x)), 1.2f, true),
            new("KDV", x => "%" + A.DeptOf(((Product)x).Dept).Vat.ToString("0.##"), 0.8f, true),
            new("Şu An", x => string.IsNullOrEmpty(((Product)x).Group) ? "" : ((Product)x).Group + " #" + (((Product)x).Slot + 1), 1.6f),
        }, () => products, (o, sh) => {
            if (o is not Product p) return;
            sh.Close();
            if (eski != null && eski.Id != p.Id) { eski.Group = ""; eski.Slot = null; Repo.SaveProduct(eski); }
            // Slots are shown 1-based, so Slot 0 reads as #1.
            var nerede = !string.IsNullOrEmpty(p.Group) && (p.Group != grp || p.Slot != yer) ? " (" + p.Group + " #" + (p.Slot + 1) + " yerinden taşındı)" : "";
            p.Group = grp; p.Slot = yer; Repo.SaveProduct(p); RenderGrid();
            this.Toast($"{p.Name} → {grp} {yer + 1}. kısayol{nerede}", BK.Success, 3000);
        }, "Ata", null, "");
        ShowSheet(ls); ls.KlavyeAcik();
    }

    void BelgeMenu()
    {
        // The type of the current receipt, or the default, is highlighted Primary in the type
        // list. Cancel is disabled when there is no current receipt.
        var curT = cur?.Type ?? A.DefDoc;
        Choice Tip(string v, string ad, string alt, string ikon)
            => new Choice(ad, () => SetDocType(v), alt) { Ikon = ikon, Kind = v == curT ? BK.Primary : BK.Secondary };
        ShowSheet(new ModernMenuSheet("Belge", "belge",
            "Belge türü ve belge işlemleri",
            new() {
                ("katman", "Belge Tipi", new() { Tip("FIS", "Fiş", "ÖKC mali fiş", "fis"),
                    Tip("FATURA", "Fatura", "müşteri gerekir · ÖKC'ye gider", "belge"),
                    Tip("IADE", "İade", "ÖKC'ye gönderilmez", "gerial"),
                    Tip("IRSALIYE", "İrsaliye", "ÖKC'ye gönderilmez", "kamyon") }),
                ("ayar", "Belge İşlemleri", new() {
                    new Choice("Son Belgeyi Göster", ShowLastDoc, "yazdır / kopyala") { Ikon = "yazici" },
                    new Choice("Bugünün Belgeleri", () => DocList(true), "") { Ikon = "takvim" },
                    new Choice("Tüm Belgeler", () => DocList(false), "") { Ikon = "katman" },
                    new Choice("e-Belge Gönderimleri", EBelgeListesi, "Hızlı Bilişim · gönderilen / hatalı") { Ikon = "belge" },
                    new Choice("Belgeyi İptal Et", CancelDoc, "") { Kind = BK.Danger, Disabled = cur == null, Ikon = "carpidaire" },
                }),
            },
            true, 230, 150));
    }

    void EbFaturaGoster(EBelge.Kayit k, Sheet sh)
    {
        // Only sent records can be fetched; others get a card saying why they were not sent.
        if (k.Durum != "GIDEN_BELGE") { SonucKart(false, "Fatura gönderilmemiş", EBelge.NedenGonderilmedi(A, k), 0); return; }
        if (!EBelge.Aktif(A)) { sh.ShowError("Ayarlar › e-Belge › Entegratör bilgilerini girin"); return; }
        this.Toast(k.No + " Hızlı Bilişim'den getiriliyor…", BK.Info, 2500);
        // The fetch runs off the UI thread and any exception becomes (false, message). r.d is the
        // file path on success, or the error text otherwise. Results return through UI before
        // touching controls.
        Task.Run(() => { (bool ok, string d) r; try { r = EBelge.BelgePdf(A, k); } catch (Exception e) { r = (false, e.Message); }
            UI(() => { if (!r.ok) { SonucKart(false, "Fatura gösterilemedi", r.d, 0); return; }
                try { GorevCubugu.Goster(); Process.Start(new ProcessStartInfo(r.d) { UseShellExecute = true }); this.Toast(k.No + " açıldı (PDF). Dosya: " + r.d, BK.Success, 8000); }
                catch (Exception e) { SonucKart(false, "PDF açılamadı", "Dosya indirildi ama açılamadı: " + e.Message + "\n" + r.d, 0); } }); });
    }

    void EBelgeListesi()
    {
        // The detail text shows the GİB status only for sent records; a status below zero is
        // reported as not yet queried.
        var ls = new ListSheet("e-Belge Gönderimleri", new()
        {
            new("No", x => ((EBelge.Kayit)x).No, 1.9f),
            new("Tür", x => ((EBelge.Kayit)x).Tip == "EFATURA" ? "e-Fatura" : "e-Arşiv", 0.9f),
            new("Tarih", x => Fmt.D(((EBelge.Kayit)x).Ts) + " " + ((EBelge.Kayit)x).Ts.ToString("HH:mm"), 1.5f),
            new("Müşteri", x => ((EBelge.Kayit)x).Cari, 2f),
            new("Tutar", x => T.Num(((EBelge.Kayit)x).Tutar), 1f, true),
            new("Durum", x => GibDurumYazi((EBelge.Kayit)x), 2.1f),
        }, () => EBelge.Liste(A).Cast<object>(), null, "", x => { var k = (EBelge.Kayit)x; return
            $"FATURA NO : {k.No}\nTÜR       : {(k.Tip == "EFATURA" ? "e-Fatura" : "e-Arşiv")}\nETTN      : {k.Ettn}\nTARİH     : {k.Ts:dd/MM/yyyy HH:mm}\nMÜŞTERİ   : {k.Cari}\nVERGİ/TC  : {k.Vkn}\nTUTAR     : {k.Tutar:N2} TL\nKASA/BELGE: {k.Kasa} / {k.BelgeNo:D6}\n\nDURUM     : {GibDurumYazi(k)}\nDENEME    : {k.Deneme}" +
            (k.Deneme > 0 ? " (son: " + k.SonDeneme.ToString("dd/MM HH:mm") + ")" : "") +
            (k.Durum == "GIDEN_BELGE" ? (k.GibDurum < 0 ? "\n\nGİB DURUMU: henüz sorulmadı («GİB Durumu» tuşu)"
                    : "\n\nGİB DURUMU: " + k.GibDurum + " · " + k.GibAciklama + (k.ZarfDurum > 0 ? "\nZARF      : " + k.ZarfDurum + " · " + k.ZarfAciklama : "") + "\nSORGU     : " + k.GibTs.ToString("dd/MM HH:mm")) : "") +
            (k.Hata.Length > 0 ? "\n\nHIZLI YANITI:\n" + k.Hata : ""); }, "");
        ls.Area = SheetArea.Full;
        ls.AddAction("↻  Gönder", BK.Primary, (o, sh) => {
            if (o is not EBelge.Kayit k) return;
            // An already sent record is refused, so it cannot be submitted twice from this action.
            if (k.Durum == "GIDEN_BELGE") { sh.ShowError("Bu fatura zaten gönderildi"); return; }
            if (!EBelge.Aktif(A)) { sh.ShowError("Ayarlar › e-Belge › Entegratör bilgilerini girin"); return; }
            EBelgeIsi(sh, k.No + " gönderiliyor…", () => EBelge.Gonder(A, k), true);
        }, 150);
        ls.AddAction("Tümünü Gönder", BK.Secondary, (o, sh) => {
            if (!EBelge.Aktif(A)) { sh.ShowError("Ayarlar › e-Belge › Entegratör bilgilerini girin"); return; }
            // Reported as success only when none failed. The last send error is appended when some
            // did.
            EBelgeIsi(sh, "Bekleyen ve hatalı faturalar gönderiliyor…", () =>
            { var (gonden, gonderilemedi) = EBelge.BekleyenleriGonder(A, true, false, false); return (gonderilemedi == 0, "Gönderilen: " + gonden + " · gönderilemeyen: " + gonderilemedi + (gonderilemedi > 0 && EBelge.SonGonderimHatasi.Length > 0 ? "\nSon neden: " + EBelge.SonGonderimHatasi : "")); }, true); }, 170);
        ls.AddAction("📄  Faturayı Göster", BK.Primary, (o, sh) => { if (o is EBelge.Kayit k) EbFaturaGoster(k, sh); }, 190);
        ls.AddAction("🔄  GİB Durumu", BK.Secondary, (o, sh) => {
            var list = EBelge.DurumuBekleyenler(A, 7);
            // The selected sent record is added to the status query if the pending list does not
            // already hold it.
            if (o is EBelge.Kayit k && k.Durum == "GIDEN_BELGE" && !list.Any(x => x.No == k.No)) list.Add(k);
            DurumSor(sh, list, true); }, 160);
        ls.AddAction("👁  Önizle", BK.Secondary, (o, sh) => {
            if (o is not EBelge.Kayit k) return;
            if (!EBelge.Aktif(A)) { sh.ShowError("Ayarlar › e-Belge › Entegratör bilgilerini girin"); return; }
            EBelgeIsi(sh, k.No + " Hızlı'da denetleniyor (GİB'e gönderilmez)…", () => EBelge.Onizle(A, k), false); }, 140);
        ls.AddAction("📂  Klasör", BK.Secondary, (o, sh) => {
            try { Process.Start(new ProcessStartInfo("explorer.exe", EBelge.Kok(A)) { UseShellExecute = true }); } catch (Exception e) { sh.ShowError(e.Message); } }, 130);
        ShowSheet(ls);
        // A status query is started as soon as the list is shown.
        DurumSor(ls, EBelge.DurumuBekleyenler(A, 7), false);
    }

    void GibSorunKart(List<EBelge.Kayit>? l)
    {
        // Shows nothing for a null or empty list. Otherwise it reports the first record's GİB
        // explanation, adding the count when there are several.
        if (l == null || l.Count == 0) return;
        var k = l[0];
        SonucKart(false, "GİB faturayı kabul etmedi", (l.Count == 1 ? k.No : l.Count + " fatura (ilki " + k.No + ")") + ": " + k.GibAciklama +
            (k.ZarfDurum > 0 ? " · zarf " + k.ZarfDurum + " " + k.ZarfAciklama : "") + "\nE-Belge tuşuyla açılan ekranda faturayı seçip ayrıntısına bakın; gerekirse servisi arayın.", 0);
    }

    void SetDocType(string v)
    {
        // Switching to IADE runs SetDocType_ only through Perm; other types apply directly.
        if (v == "IADE") { Perm(11, () => SetDocType_(v)); return; }
        SetDocType_(v);
    }
}
