/*
 * Handles the sales screen's work on the open receipt `cur`: adding products, editing the basket,
 * holding and recalling sales, cancelling, and moving lines to the fiscal device (ÖKC). A product
 * reaches `AddProduct` from a tile, a scanned code or a numeric prompt. Its quantity comes from,
 * in order, an explicit argument, the pending quantity, the scale, or a prompt; checks run before
 * the line is merged or appended. Entries use `K`: "I" is an item, "A" is an adjustment tied to
 * the item before it unless `Sub`, and "S" is a subtotal marker. A voided item keeps its place
 * with `X` set. Most changes finish with `SaveCur` then `RenderCart`, and `sel`, `buf` and the
 * pending fields are shared state.
 */
using System.IO.Ports;
using System.Windows.Forms;
using OblaLin.Okc;

namespace OblaLin;

// ================================================================== POS EKRANI

public partial class PosView : Control
{
    /// <summary>Fiş limitine yaklaşıldığında bir kez uyarır: müşteriye faturalı vereceğini söyle yoksa fiş olmaz.</summary>
    void FisLimitYakin(decimal toplam)
    {
        // Warns only for "FIS" documents, only with a positive limit and the option on, and only
        // once per receipt object, by comparing it with `limitUyarilan`.
        if (cur is not { Type: "FIS" } || A.FisLimit <= 0 || !A.O("fisLimitWarn")
            || ReferenceEquals(limitUyarilan, cur)) return;
        // Belge tamamlanınca değil, fiş limitine ayarlanan oranda (varsayılan %90) yaklaşınca uyar.
        var esik = A.FisLimit * Math.Clamp(A.XI("fisLimitOran", 90), 10, 99) / 100m;
        // With a limit of 5000 and the default ratio of 90, the threshold is 4500, so totals from
        // 4500 to 5000 warn. A ratio outside 10–99 is clamped first, so 5 becomes 10. Totals above
        // the limit are left to `FisLimitiAsildi`.
        if (toplam < esik || toplam > A.FisLimit) return;
        // Keeping the receipt reference silences later additions until a new `Receipt` object is
        // in use.
        limitUyarilan = cur;
        Toast($"Fiş limitine yaklaşıldı: {T.Money(toplam)} / {T.Money(A.FisLimit)}. " +
              "Limit aşılırsa fiş kesilemez; müşteriye faturalı satış sorulabilir.", BK.Warning, 6000);
        HataSesiCal();
    }

    /// <summary>Belge limiti aştı mı?</summary>
    bool FisLimitiAsildi() =>
        cur is { Type: "FIS" } && A.FisLimit > 0 && cur.Calc().Total > A.FisLimit;

    /// <summary>
    /// True means the caller must stop. Once a payment is recorded or the ÖKC receipt is open, item
    /// edits are refused and only a toast is shown.
    /// </summary>
    bool Busy()
    {
        if (cur is { Payments.Count: > 0 } || cur is { OkcOpen: true })
        {
            Toast("Ödeme başladı; belgeyi tamamlayın veya iptal edin.", BK.Warning, 3500);
            return true;
        }
        return false;
    }

    /// <summary>Her ürün işlemi için: cur yoksa yeni satışa başla — satıcı ürüne önce basabilir.</summary>
    bool EnsureCur()
    {
        // Always returns true. A new receipt gets the default document type, the current time and
        // the logged-in cashier's name, or "" when there is no user.
        if (cur is not null) return true;
        // Clears the last completed document and the stored weight so a new sale starts without
        // them.
        done = null;
        weight = 0;
        cur = new Receipt { Type = A.DefDoc, Ts = DateTime.Now, Cashier = user?.Name ?? "" };
        return true;
    }

    // --- satış eylemleri ---
    void TileClick(Btn b)
    {
        if (b.Data is not Product p) return;
        // While a prompt is open, a tile press never starts a sale. Either the prompt takes the
        // product, or the operator gets a hint.
        if (prompt is not null)
        {
            var pr = prompt;
            if (pr.OnProduct is { } cb)
            {
                prompt = null;
                promptYazilan = buf; // yazılan değer geri çağrıda okunur
                buf = "";
                cb(p);
                return; // prompt tamamlandı
            }
            Toast($"{pr.Title} — önce değeri girip ENTER'a basın ya da C/ESC ile vazgeçin.", BK.Info, 2500);
            return; // buf'a girmesin, ekrandaki soru yanlış anlaşılmasın
        }
        // Ürüne basmadan önce miktar yazıldıysa ürüne uygula
        if (buf.Length > 0)
        {
            // Text typed before a product press is read as its quantity. Text that is not numeric,
            // or not above zero, is dropped without a message.
            var txt = TakeBuf();
            RenderDisp();
            if (Fmt.TryNum(txt, out var qty0) && qty0 > 0) pendQty = qty0;
        }
        AddProduct(p);
        // Clearing the search box returns the grid to normal browsing after a product is added
        // from a search.
        if (search.Length > 0) searchBox.Box.Text = "";
        // groupStay kapalıysa ilk gruba dönülür
        var first = A.Groups.FirstOrDefault(g => g != ".") ?? "";
        if (!A.O("groupStay") && group != first)
        {
            group = first;
            page = 0;
            RenderPills();
            RenderGrid();
        }
    }

    void AddProduct(Product? p, decimal? qty = null, decimal? price = null)
    {
        if (p is null || Busy()) return;
        if (SalesLocked) { LockToast(); return; }
        // Müşteri ya da plasiyer seçimi boş bir belge açabilir: denetim belgenin ilk ürününde de yapılır.
        if ((cur is null || !cur.Entries.Any(e => e.K == "I")) && !TestMode && CevrimiciLisans.SatisEngeli() is { Length: > 0 } eng)
        { ShowAlert(eng, BK.Danger, 0); return; }
        // A pending quantity void takes over the product press, so a scan after QtyVoid cancels
        // instead of sells.
        if (pendVoid != null) { QtyVoidUygula(p); return; } // Miktar İptali beklerken ürüne basıyor
        // When a customer is required, an empty receipt is opened and the same call is replayed as
        // the callback. Because `cur` is then set, the replay passes this check.
        if (cur is null && A.O("custRequired") && !TestMode)
        {
            EnsureCur();
            ChooseCustomer(() => AddProduct(p, qty, price));
            return;
        }
        EnsureCur();
        // Same replay pattern as the customer check: once a sales rep is chosen, AddProduct runs
        // again with the same arguments.
        if (A.O("plasiyerCheck") && string.IsNullOrEmpty(cur!.Pl) && !TestMode)
            { ChoosePlasiyer(() => AddProduct(p, qty, price)); return; }
        // Price precedence: the explicit argument, then the pending price, then the price level's
        // price for the product.
        var pr = price ?? pendPrice ?? PriceOf(p);
        decimal? q = qty ?? pendQty;
        // The scale is read only when no quantity was given, the product is sold by KG, and the
        // scale reports a positive weight.
        if (q == null && p.Unit == "KG" && scale is { Ok: true, Kg: > 0 })
        {
            if (!scale.Stable)
            { Toast("Terazi sabitlenmedi, ürünü bekletip tekrar basın.", BK.Warning, 3500); return; }
            // Aynı gramaj ikinci kez okunursa ayrı kalem için yeniden tartılmalı.
            if (!A.O("scaleSameWeight") && lastScaleKg == scale.Kg)
            { Toast("Teraziden aynı gramaj tekrar okundu. Ürünü değiştirin.", BK.Warning, 3500); return; }
            // `lastScaleKg` keeps the reading so the same weight read twice can be caught on the
            // next item.
            q = scale.Kg;
            lastScaleKg = scale.Kg;
        }
        else if (q == null && p.Unit == "KG" && scale is { Ok: true } && !A.O("scaleManualNoBarcode"))
        { Toast("Ürünü teraziye koyun (elle gramaj girişi kapalı).", BK.Warning, 3500); return; }
        // Asks for kilos under permission 32. The callback calls AddProduct again with that
        // quantity and the captured price, so the scale branch is skipped the second time.
        if (q == null && p.Unit == "KG")
        {
            // Tartılı ürün kilo girilmeden kalemlenmez.
            var (pp, ppr) = (p, pr);
            Perm(32, () => AskNum($"{p.Name} · {T.Num(pr)}/KG  ·  Kilolu Satış", d =>
            { if (d > 0) AddProduct(pp, d, ppr); }));
            return;
        }
        // Piece products without a quantity default to 1. A zero or negative quantity only clears
        // the pending values.
        var qq = q ?? 1m;
        if (qq <= 0) { ClearPend(); return; }

        // Büyük rakamlar okutulan barkodun miktar sanıldığının belirtisi.
        var kisi = p.Unit == "KG" ? 999m : 9999m;
        // Limits are 999 kg and 9999 pieces. A scanned barcode typed into the buffer would produce
        // a quantity such as 8690000000000, which is stopped here.
        if (qq > kisi)
        {
            Toast($"Miktar çok büyük ({Fmt.Q(qq, p.Unit)}). " +
                  $"{(p.Unit == "KG" ? "En çok 999 kg" : "En çok 9.999 adet")} girilebilir — okutulan barkod miktar sanılmış olabilir.",
                  BK.Danger, 0);
            ClearPend();
            buf = ""; RenderDisp();
            return;
        }
        // Pieces must be whole, so 1.5 is refused unless the `decimalQty` option is on.
        if (p.Unit != "KG" && qq != Math.Truncate(qq) && !A.O("decimalQty"))
        { Toast("Adetli üründe ondalıklı miktar girilemez.", BK.Warning, 3500); ClearPend(); return; }
        // The price is rounded to 2 decimals before the zero-amount check and before storing, so
        // the stored line matches what was checked.
        pr = Fmt.R2(pr);
        // Tartılı üründe en az gramaj (minGram, varsayılan 40)
        if (p.Unit == "KG")
        {
            // A non-numeric `minGram` setting falls back to 40, meaning 0.040 kg, so 0.035 kg is
            // refused. A setting of 0 or below turns the check off.
            int min = int.TryParse(A.XV("minGram"), out var m) ? m : 40;
            if (min > 0 && qq < min / 1000m)
            {
                Toast($"Tartılı üründe en az {min} gram satılabilir ({Fmt.F3(qq)} kg girildi): {p.Name}",
                      BK.Warning, 3500);
                ClearPend(); buf = ""; RenderDisp();
                return;
            }
        }
        // Tutar 0,00'a yuvarlanıyorsa bu miktarla satılamaz.
        if (pr > 0 && Fmt.R2(Fmt.R3(qq) * pr) == 0)
        {
            // Example: 0.001 kg at 2.00 gives 0.002, which rounds to 0.00, so the line is refused.
            // Lines priced at zero are handled by the next step instead.
            Toast($"Tutar 0,00 çıkıyor ({Fmt.Q(qq, p.Unit)} × {T.Num(pr)}). Bu miktarla satılamaz.", BK.Warning, 3500);
            ClearPend();
            return;
        }
        // A zero-price line needs permission 12. `Add` is a local function, so `Perm` can run it
        // later with the same `p`, `pr` and `qq`.
        if (pr == 0) { Perm(12, Add); return; }
        Add();

        // Either merges into the last line or appends a new one, then refreshes the selection, the
        // display, the cart and the limit warning.
        void Add()
        {
            // aynı ürün aynı fiyatla arka arkaya eklenirse yeni satır açılmaz, son satırın miktarı artar
            var son = cur!.Entries.Count > 0 ? cur.Entries[^1] : null;
            Entry e;
            // Merges only when the very last entry is a live item of the same product, price and
            // sales rep, with no note, and a KG or whole quantity. Any adjustment or subtotal
            // after it forces a new line.
            if (A.O("mergeQty") && son is { K: "I", X: false } && son.Pid == p.Id && son.Price == pr
                && (son.Pl ?? "") == (cur.Pl ?? "") && string.IsNullOrEmpty(son.Not)
                && (son.Unit == "KG" || son.Qty == Math.Truncate(son.Qty)))
            { e = son; e.Qty = Fmt.R3(e.Qty + qq); }
            else
            {
                // VAT is copied from the product's department when the line is created; later
                // changes to the department do not touch existing lines.
                e = new Entry { K = "I", Pid = p.Id, Plu = p.Plu ?? "", Code = p.Code, Name = p.Name, Unit = p.Unit, Dept = p.Dept,
                                Vat = A.DeptOf(p.Dept).Vat, Price = pr, Qty = qq, Pl = cur.Pl ?? "" };
                cur.Entries.Add(e);
            }
            // `lastAdd` stores the quantity added now, not the merged total, so Repeat adds the
            // same step again.
            sel = cur.Entries.IndexOf(e);
            lastAdd = (p.Id, qq, pr);
            // The pending quantity and price are consumed here, so they apply to one product only.
            ClearPend();
            SaveCur();
            SetDisp(p.Name, $"{Fmt.Q(e.Qty, p.Unit)} × {T.Num(pr)}", T.Num(e.LineTotal));
            RenderCart();
            FisLimitYakin(cur.Calc().Total);
        }
    }

    Hit? FindByCode(string code)
    {
        // The lookup returns a product and a quantity; when no product is found, the result is
        // null.
        var (pp, q) = UrunBul.Bul(byCode, A, code);
        return pp is not null ? new Hit(pp, q) : null;
    }

    /// <summary>Barkod bulunmayınca durumu açık yazar.</summary>
    void NotFound(string code)
    {
        SetDisp("Ürün bulunamadı", code, "");
        HataSesiCal();
        if (A.O("notFoundPopup")) Toast("Ürün bulunamadı: " + code, BK.Danger, 4000);
    }

    /// <summary>
    /// An empty ENTER tries to close the receipt only when payments exist and nothing remains to
    /// pay. Otherwise the typed text is looked up as a code.
    /// </summary>
    void DoEnter()
    {
        var txt = TakeBuf();
        if (txt.Length == 0)
        {
            if (cur is { Payments.Count: > 0 } && cur.Calc().Remain <= 0) TryClose();
            RenderDisp();
            return;
        }
        var h = FindByCode(txt);
        if (h is not null) AddProduct(h.P, h.Q);
        else NotFound(txt);
        RenderDisp();
    }

    void SetQty()
    {
        AskNum("Miktar", q =>
        {
            // A positive value becomes the pending quantity for the next product press; anything
            // else just redraws the display.
            if (q > 0) { pendQty = q; SetDisp("Miktar", $"{Fmt.Q(q, "KG")} ×", "ürün seçin"); }
            else RenderDisp();
        }, "", 9999);
    }

    // --- sepet düzenleme: ürün, indirim, ara toplam ---
    /// <summary>Seçili satır: önce seçili, yoksa son satış satırı (satış aşamasında son ürün varsayılır).</summary>
    Entry? SelItem()
    {
        // A valid `sel` pointing at a live item is kept. Otherwise the backward scan picks the
        // last live item and also moves `sel` there.
        if (cur is null) return null;
        if (sel >= 0 && sel < cur.Entries.Count
            && cur.Entries[sel].K == "I" && !cur.Entries[sel].X) return cur.Entries[sel];
        for (int i = cur.Entries.Count - 1; i >= 0; i--)   // yoksa son ürün
            if (cur.Entries[i].K == "I" && !cur.Entries[i].X) { sel = i; return cur.Entries[i]; }
        return null;
    }

    bool LastIsSub()
    {
        if (cur == null) return false;
        // Voided items are skipped when finding the last entry. A subtotal followed only by voided
        // items still counts as the last entry.
        var son = cur.Entries.LastOrDefault(e => e.K != "I" || !e.X);
        return son != null && son.K == "S";
    }

    void Adjust(int sign, bool isPct = false, bool keepAlert = false)
    {
        if (cur == null || !cur.Live.Any())
        { buf = ""; Toast("Sepette ürün yok.", BK.Warning, 3500); RenderDisp(); return; }
        if (Busy()) return;
        var sub = LastIsSub();
        // Only the negative sign goes on to the prompt below.
        if (sign > 0) return;
        // The permission code depends on sign and target: 2 for a discount on the subtotal, 1 on
        // an item, and 4 or 3 for the other sign.
        int hak = sign < 0 ? sub ? 2 : 1 : sub ? 4 : 3;
        var title = $"{(sign < 0 ? "İndirim " : "Arttırım ")}{(isPct ? "%" : "₺")}{(sub ? " · ara toplama" : " · seçili ürüne")}";
        Perm(hak, () => AskNum(title,
            v =>
        {
            if (v <= 0) return;
            // Üst sınır: ara toplam ya da ürünün kalan tutarı
            decimal base_;
            // For a subtotal target, the cap is the running total at the last entry.
            if (sub) base_ = cur.RunAt(cur.Entries.Count - 1);
            else
            {   // seçili ürün + ürüne bağlı indirim/arttırım satırları
                var e = SelItem();
                if (e == null) return;
                base_ = e.LineTotal;
                // The item's cap includes the adjustments right after it. A 50.00 line that
                // already has −10.00 gives a cap of 40.00, so a 45 discount is refused.
                for (int i = cur.Entries.IndexOf(e) + 1;
                     i < cur.Entries.Count && cur.Entries[i].K == "A" && !cur.Entries[i].Sub; i++)
                    base_ += cur.Entries[i].Amt;
            }
            // Percentages above 100 and amounts above the cap are refused before anything is
            // inserted.
            if (sign < 0 && (isPct ? v > 100 : v > base_))
            {
                IdleDisp();
                var msg = isPct ? "%100'den büyük indirim yapılamaz."
                    : (sub ? "Belge tutarından büyük indirim yapılamaz."
                           : "Ürün tutarından büyük indirim yapılamaz.")
                      + $"\n{(sub ? "Belge tutarı" : "Ürünün kalan tutarı")}: {T.Money(base_)} · girilen indirim: {T.Money(v)}"
                      + (sub ? "" : "\nBelgenin tamamına indirim için önce ARA TOPLAM'a, sonra -TL'ye basın.");
                Toast(msg, BK.Danger, 0);
                return;
            }
            // The sign is applied, so discounts are stored negative. With a cap of 40.00 and 25%,
            // the amount is −10.00.
            var amt = Fmt.R2(sign * (isPct ? base_ * Math.Min(v, 100) / 100 : (sign < 0 ? Math.Min(v, base_) : v)));
            var lbl = (sign < 0 ? "İndirim" : "Arttırım") + (isPct ? $" %{Fmt.Q(v, "ADET")}" : "") + (sub ? " (ara toplam)" : "");
            // Subtotal adjustments go at the end with `Sub` set. Item adjustments go right after
            // `sel`, which keeps them inside that item's attached run.
            int insertAt = sub ? cur.Entries.Count : sel + 1;
            cur.Entries.Insert(insertAt,
                new Entry { K = "A", Amt = amt, Lbl = lbl, Sub = sub });
            SetDisp(lbl, "", T.Num(amt));
            SaveCur();
            RenderCart();
        }, "", 9999999));
    }

    void VoidLine()
    {
        // The first press only clears the typed buffer; a second press voids the line.
        if (buf.Length > 0) { buf = ""; RenderDisp(); return; }  // önce yazılan değer silinir
        if (cur == null) return;
        if (cur.Payments.Count > 0 || cur.OkcOpen)
        { Toast("Ödeme başladı; satır iptal edilemez. Belgeyi iptal edebilirsiniz.", BK.Warning, 3500); return; }
        if (sel < 0 || sel >= cur.Entries.Count) return;
        var e = cur.Entries[sel];
        // The refund for an item includes its attached adjustments. An item of 100 with −20
        // attached gives 80.
        decimal refund = e.K == "I" ? e.LineTotal : e.Amt;
        if (e.K == "I")     // ürüne bağlı arttırım/indirim de düşer
            for (int i = cur.Entries.IndexOf(e) + 1;
                 i < cur.Entries.Count && cur.Entries[i].K == "A" && !cur.Entries[i].Sub; i++)
                refund += cur.Entries[i].Amt;
        // Belge eksiye düşecekse satır iptal edilmez.
        var yeniToplam = cur.Calc().Total - refund;   // iptal edilecek ürün satırı kaldırılınca kalan toplam
        // Example: a total of 30 after a −90 subtotal discount, minus a refund of 80, gives −50,
        // so the void is refused. Lines already voided skip this check.
        if (yeniToplam < 0 && !e.X)
        {
            Toast($"Bu satır iptal edilirse belge eksiye düşer ({T.Money(yeniToplam)}).\n" +
                  "Önce ara toplam indirimini iptal edin.", BK.Danger, 0);
            return;
        }
        Perm(5, () =>
        {
            if (e.K == "I")
            {
                // The voided item stays in place and its attached adjustments are removed.
                // Adjustments and subtotal markers are removed outright instead.
                e.X = true;     // iptal edilen ürün listede kalır
                int i = cur.Entries.IndexOf(e) + 1;
                while (i < cur.Entries.Count && cur.Entries[i].K == "A" && !cur.Entries[i].Sub) cur.Entries.RemoveAt(i);
                SetDisp("Ürün iptal", e.Name, T.Num(-e.LineTotal));
                iptalDispBitis = DateTime.Now.AddSeconds(2);
            }
            else cur.Entries.Remove(e);
            sel = -1;
            // Selection moves to the last entry that is not a voided item, or to −1 when there is
            // none.
            for (int i = cur.Entries.Count - 1; i >= 0; i--)
                if (cur.Entries[i].K != "I" || !cur.Entries[i].X) { sel = i; break; }
            // When nothing is live and only item lines remain, the receipt is dropped, so the next
            // product starts a fresh sale.
            if (!cur.Live.Any() && cur.Entries.All(x => x.K == "I")) { cur = null; sel = -1; }
            SaveCur();
            RenderCart();
        });
    }

    void MoveSel(int d)
    {
        if (cur == null) return;
        // Only item lines can be selected. Voided ones are included unless `hideCancelled` is on.
        var ids = cur.Entries.Select((x, i) => (x, i))
            .Where(t => t.x.K == "I" && (!t.x.X || !A.O("hideCancelled"))).Select(t => t.i).ToList();
        if (ids.Count == 0) return;
        // When `sel` is not in the list, the last item is used as the start point. The move is
        // clamped at both ends and does not wrap.
        var at = ids.IndexOf(sel);
        if (at < 0) at = ids.Count - 1;
        at = Math.Clamp(at + d, 0, ids.Count - 1);
        sel = ids[at];
        RenderCart();
        var e = cur.Entries[sel];
        SetDisp(e.Name, $"{Fmt.Q(e.Qty, e.Unit)} {(e.Unit == "KG" ? "kg" : "adet")}", T.Num(e.LineTotal));
    }

    void SubTotal()
    {
        if (cur == null || !cur.Live.Any())
        { Toast("Sepette ürün yok.", BK.Warning, 3500); return; }
        // The "S" marker is added only before payment or ÖKC opening, and not when the last entry
        // is already a subtotal, so repeated presses don't stack markers.
        if (cur.Payments.Count == 0 && !cur.OkcOpen && !LastIsSub()) { cur.Entries.Add(new Entry { K = "S" }); SaveCur(); }
        var c = cur.Calc();
        SetDisp("Ara toplam", "KDV " + T.Num(c.Vat), T.Num(c.Total));
        RenderCart();
    }

    /// <summary>Son eklenen ürünü aynı miktar ve fiyatla tekrar ekler.</summary>
    void Repeat()
    {
        // Needs permission 13. The product is looked up again by id, so a product no longer in the
        // list is skipped silently. AddProduct reruns all its checks at the stored price.
        if (lastAdd is null) { Toast("Tekrarlanacak ürün yok.", BK.Warning, 3500); return; }
        var la = lastAdd.Value;
        Perm(13, () =>
        {
            var p = products.FirstOrDefault(x => x.Id == la.id);
            if (p is not null) AddProduct(p, la.q, la.pr);
        });
    }

    /// <summary>Fiyat gör: yazılan/okutulan barkodun ya da basılan ürünün fiyatını gösterir.</summary>
    void LookPrice()
    {
        // Needs permission 7. A typed code is looked up directly; otherwise a prompt opens.
        Perm(7, () =>
        {
            void Goster(Product p) => SetDisp("Fiyat · " + LevelName(), p.Name, T.Money(PriceOf(p)));

            if (buf.Length > 0)
            {
                var txt = TakeBuf();
                var h = FindByCode(txt);
                if (h is not null) { Goster(h.P); return; }
                SetDisp("Ürün bulunamadı", txt, "");
                HataSesiCal();
                return;
            }
            AskNum("Fiyat gör: barkod okutun / ürüne basın", v =>
            {
                var h = FindByCode(v.ToString(Fmt.Inv));
                if (h is not null) { Goster(h.P); return; }
                SetDisp("Ürün bulunamadı", "", "");
                HataSesiCal();
            }, "", 9999999);
            // After AskNum, the open prompt gets product and ENTER handlers, so a tile press or
            // raw text also shows the price instead of selling.
            if (prompt is { } fp)
            {
                fp.OnProduct = p => Goster(p);
                fp.OnEnter = s0 =>
                {
                    var h = FindByCode(s0);
                    if (h is not null) { Goster(h.P); return; }
                    SetDisp("Ürün bulunamadı", s0, "");
                    HataSesiCal();
                };
            }
        });
    }

    /// <summary>
    /// Ürün iptali: miktar yazılıp ürüne basılır ya da okutulur.
    /// Belge eksiye düşerse iptal edilmez.
    /// </summary>
    void QtyVoid()
    {
        // An empty basket clears the buffer and stops before any permission is asked.
        if (cur == null || !cur.Live.Any())
        { buf = ""; Toast("Sepette iptal edilecek ürün yok.", BK.Warning, 3500); RenderDisp(); return; }
        if (cur.Payments.Count > 0 || cur.OkcOpen)
        { Toast("Ödeme başladı; ürün iptal edilemez. Belgeyi iptal edebilirsiniz.", BK.Warning, 3500); return; }
        Perm(5, () =>
        {
            if (buf.Length > 0)
            {
                var txt = TakeBuf(); RenderDisp();
                // A valid typed quantity is used at once. Invalid text falls through to the
                // prompt.
                if (Fmt.TryNum(txt, out var v) && v > 0) { VoidMiktar(v); return; }
            }
            AskNum("İptal Edilecek Miktar", v => VoidMiktar(v), "",
                   9999);
            // A tile press on this prompt reads the value TileClick saved in `promptYazilan`. It
            // accepts values above 0 up to 9999, rounds them to 3 decimals, and applies them as
            // the pending void.
            if (prompt is { } qp) { qp.MiktarOnay = true; qp.OnProduct = p =>
            {
                RenderDisp();
                // Ürüne basınca yazılan miktar iptal edilir.
                if (Fmt.TryNum(promptYazilan, out var v) && v > 0 && v <= 9999)
                { ClearPend(); pendVoid = Fmt.R3(v); QtyVoidUygula(p); }
                else
                {
                    Toast("Önce iptal edilecek miktarı yazın, sonra ürünü okutun.", BK.Warning, 3500);
                    IdleDisp();
                }
            }; }
        });
    }

    /// <summary>Ürün iptalini uygular: ürüne basınca bekleyen miktar kadar satır ve bağlı indirim/arttırım düşer.</summary>
    void QtyVoidUygula(Product p)
    {
        // The pending void is consumed first, so no early return below leaves it armed.
        var qty = pendVoid ?? 0; ClearPend();
        if (cur == null || cur.Payments.Count > 0 || cur.OkcOpen)
        { Toast("Ödeme başladı; ürün iptal edilemez.", BK.Warning, 3500); return; }
        var lines = cur.Entries.Where(e => e.K == "I" && !e.X && e.Pid == p.Id).ToList();
        var have = lines.Sum(e => e.Qty);
        if (lines.Count == 0)
        { Toast("Bu ürün sepette yok, iptal edilmedi: " + p.Name, BK.Danger, 0); IdleDisp(); return; }
        // The check uses the first matching line's price. With a total of 30 and 2 × 20 = 40, the
        // void is refused.
        if (cur.Calc().Total - Fmt.R2(qty * lines[0].Price) < 0)
        {
            Toast("Bu miktar iptal edilirse belge eksiye düşer.\nÖnce ara toplam indirimini iptal edin.",
                  BK.Danger, 0);
            IdleDisp();
            return;
        }
        // Asking to void more than the basket holds of this product is refused.
        if (qty > have)
        {
            Toast($"Sepette bu üründen {Fmt.Q(have, p.Unit)} var; {qty.ToString("0.###", Fmt.Tr)} iptal edilemez: {p.Name}", BK.Danger, 0);
            IdleDisp();
            return;
        }
        // Sondaki satırlardan düşer.
        decimal left = qty, sum = 0;
        // Walks from the last line. With lines of 3 and 2 and a void of 4, the 2 is voided fully,
        // leaving 2. The 3 is split into a live 1 and a voided 2.
        for (int i = lines.Count - 1; i >= 0 && left > 0; i--)
        {
            var e = lines[i];
            if (e.Qty <= left)
            {
                left = Fmt.R3(left - e.Qty);
                sum += e.LineTotal;
                e.X = true;
                int k = cur.Entries.IndexOf(e) + 1;     // ürüne bağlı indirim/arttırım satırları da düşer
                while (k < cur.Entries.Count && cur.Entries[k].K == "A" && !cur.Entries[k].Sub)
                    cur.Entries.RemoveAt(k);
            }
            else
            {   // Miktarı bölünen satırdan ayrılan iptal parçası
                // The voided part is inserted after the kept line's attached adjustments, which
                // stay with the remaining quantity.
                var cut = new Entry { K = "I", Pid = e.Pid, Plu = e.Plu, Name = e.Name, Code = e.Code,
                    Unit = e.Unit, Dept = e.Dept, Vat = e.Vat, Price = e.Price, Qty = left, Pl = e.Pl, X = true };
                e.Qty = Fmt.R3(e.Qty - left);
                sum += cut.LineTotal;
                left = 0;
                int k = cur.Entries.IndexOf(e) + 1;
                while (k < cur.Entries.Count && cur.Entries[k].K == "A" && !cur.Entries[k].Sub) k++;
                cur.Entries.Insert(k, cut);
            }
        }
        // Selection and empty-receipt handling follow the same rules as VoidLine.
        sel = -1;
        for (int i = cur.Entries.Count - 1; i >= 0; i--)
            if (cur.Entries[i].K != "I" || !cur.Entries[i].X) { sel = i; break; }
        if (!cur.Live.Any() && cur.Entries.All(x => x.K == "I")) { cur = null; sel = -1; }
        SaveCur();
        RenderCart();
        SetDisp("Ürün iptal · " + Fmt.Q(qty, p.Unit), p.Name, T.Num(-sum));
        iptalDispBitis = DateTime.Now.AddSeconds(2);
    }

    /// <summary>Açık satışı ilk boş bekletme yerine alır.</summary>
    void Hold()
    {
        // The `holdActive` option must be on, and the receipt must have entries and no payment
        // started.
        if (!A.O("holdActive"))
        { Toast("Bekletme kapalı (Ayarlar).", BK.Warning, 3500); return; }
        if (cur == null || cur.Entries.Count == 0)
        { Toast("Bekletilecek satış yok.", BK.Warning, 3500); return; }
        if (Busy()) return;
        Perm(14, () =>
        {
            // The first empty slot is used. Permission 14 is checked before any slot is looked at.
            int i = Array.FindIndex(held, x => x == null);
            if (i < 0) { Toast("Tüm bekletme yerleri dolu.", BK.Warning, 3500); return; }
            HoldTo(i);
        });
    }

    void HoldTo(int i)
    {
        // The sale is kept in memory and, outside test mode, saved through the repository, then
        // the screen is cleared for a new sale.
        held[i] = cur;
        if (!TestMode) Repo.SaveHeld(Kasa, i, cur);
        cur = null;
        sel = -1;
        SaveCur();
        SetDisp("Bekletmeye alındı", $"Beklet {i + 1}", "");
        Toast($"Satış bekletmeye alındı (Beklet {i + 1}).", BK.Success, 2000);
        RenderCart();
    }

    void Recall(int i)
    {
        var r = held[i];
        if (r == null) return;
        // A current sale with entries blocks recall; an empty receipt object is simply replaced.
        if (cur is { Entries.Count: > 0 })
        {
            Toast("Önce mevcut satışı tamamlayın veya bekletin.", BK.Warning, 3500);
            return;
        }
        cur = r;
        done = null;
        held[i] = null;
        // Selection goes to the last entry, and the slot is freed both in memory and, outside test
        // mode, in the repository.
        sel = cur.Entries.Count - 1;
        if (!TestMode) Repo.SaveHeld(Kasa, i, null);
        SaveCur();
        SetDisp("Geri alındı", $"Beklet {i + 1}", T.Num(cur.Calc().Total));
        RenderCart();
    }

    void HeldMenu()
    {
        // Restoran modunda bekleme, masada çözülür.
        if (RestoranMod) { MasaEkrani(); return; }
        var dolu = new List<Choice>();
        // Slots 0 to 9 are listed, and only filled ones get a recall choice.
        for (int i = 0; i < 10; i++)
        {
            var idx = i;
            if (held[i] is { } r)
                dolu.Add(new Choice($"Beklet {i + 1}  ·  {T.Money(r.Calc().Total)}",
                    () => Recall(idx), $"{r.Live.Count()} kalem" +
                    (string.IsNullOrEmpty(r.CustName) ? "" : " · " + r.CustName), 0)
                { Kind = BK.Tile, Selected = true });
        }
        var yeni = new List<Choice>();
        if (cur is { Entries.Count: > 0 })
            yeni.Add(new Choice("Mevcut Satışı Beklet", Hold, "boş bekletme yerine", 0) { Kind = BK.Primary });
        // With no held sale and nothing to hold, only an info toast is shown.
        if (dolu.Count == 0 && yeni.Count == 0)
        { Toast("Bekleyen belge yok.", BK.Info, 3500); return; }
        ShowSheet(new ChoiceSheet("Bekleyen Satışlar", new()
        {
            ("Bekleyenler", dolu),
            ("", yeni)
        }, 230, 78));
    }

    void CancelDoc()
    {
        IstegiBirak();
        if (cur == null) { Toast("İptal edilecek belge yok.", BK.Info, 3500); return; }
        Perm(6, () =>
        {
            var toplam = cur.Calc().Total;
            // The cancel flow runs only after the `Arm` confirmation for the "cancel" key. If it
            // produced a finished document, that document is shown for printing, then `done` is
            // cleared.
            Arm("cancel", $"Belge iptal edilecek ({T.Money(toplam)})",
                () => {
                CancelAllFlow();
                RenderTop();
                if (done is not null) { PrintDocView.Show(done, A); done = null; }
            }, funcs["cancel"]);
        });
    }

    /// <summary>ÖKC hata mesajı: log + ekran.</summary>
    void OkcErr(OkcResult r)
    {
        // The message is logged, shown on the display and kept as a toast with duration 0, then
        // the top bar is redrawn.
        Log.Write("ÖKC HATA: " + r.Message);
        SetDisp("ÖKC hatası", "", "");
        Toast("ÖKC: " + r.Message, BK.Danger, 0);
        RenderTop();
    }

    /// <summary>Mali belge ÖKC'de açık değilse açar ve mevcut satırları aktarır.</summary>
    bool EnsureOkcReceipt()
    {
        // An open receipt or a non-fiscal document needs no action. The order that follows is:
        // limit check, connection wait, cashier fill-in, connect, open, then replay the lines.
        if (cur.OkcOpen || !OkcFactory.IsFiscal(cur.Type)) return true;
        if (FisLimitiAsildi()) { FisLimitiSor(); return false; }
        if (okcConnecting) { Toast("Kasaya bağlanılıyor, birkaç saniye bekleyin.", BK.Warning, 3500); return false; }
        if (string.IsNullOrEmpty(cur.Cashier)) cur.Cashier = user?.Name ?? "";
        if (!okc.IsConnected) { var c = ConnectOkc(); if (!c.Ok) { OkcErr(c); return false; } }
        var o = okc.OpenReceipt(cur.Type, cur);
        if (!o.Ok) { OkcErr(o); return false; }
        // mevcut satırları fiş yapısına aktar
        foreach (var e in cur.Entries)
        {
            OkcResult? r = null;
            // Voided items are not sent. Adjustments and subtotal markers are replayed in list
            // order so the device sees the same structure.
            if (e.K == "I" && !e.X) r = okc.SellItem(e);
            else if (e.K == "A") r = okc.Adjust(e);
            else if (e.K == "S") r = okc.Subtotal();
            // Any failure cancels the device receipt and leaves `OkcOpen` false, so a later call
            // starts over from the beginning.
            if (r != null && !r.Ok) { OkcErr(r); okc.CancelReceipt(); return false; }
        }
        // A final subtotal is sent unless the last entry is already one, so the device is always
        // at subtotal before payment.
        if (!LastIsSub()) { var s = okc.Subtotal(); if (!s.Ok) { OkcErr(s); okc.CancelReceipt(); return false; } }
        cur.OkcOpen = true;
        SaveCur();
        return true;
    }

    /// <summary>
    /// Unknown payment type names map to `Diger`.
    /// </summary>
    static OkcPayType PayTypeOf(string t) => t switch
    {
        "NAKIT" => OkcPayType.Nakit,
        "BANK" => OkcPayType.KrediKarti,
        "YEMEK" => OkcPayType.YemekCeki,
        _ => OkcPayType.Diger,
    };

    /// <summary>Belgede KDV'si 0 olan ürün satırı — varsa adı.</summary>
    string? Kdv0Urun() =>
        cur?.Live.FirstOrDefault(e => e.K == "I" && e.Vat == 0)?.Name;

    /// <summary>KDV'si 0 ürün için iki yönlü mesaj: ürünü fişle sat ya da ürünün KDV'sini düzelt.</summary>
    static string Kdv0Mesaj(string ad) =>
        "KDV'si %0 olan ürün faturaya yazılamaz: " + ad +
        "\nBu ürünü fişle satın ya da ürünün departmanını (KDV oranını) düzeltin.";
}
