/*
 * Sizes and fills a sales screen built from a top bar, a cart panel, a product area with group
 * buttons and a key panel, plus a status bar. OnLayout scales with T.SetScale, carves the body
 * into rCart, rProd and rKeys for the classic (T.Klasik), left-handed or default arrangement, and
 * then hands each rectangle to LayoutCart, LayoutProducts and LayoutKeys. RenderAll refreshes the
 * screen from the open receipt cur or, once a sale is saved, from done.Rc, and RenderCart relays
 * the cart whenever the line action bar or the summary height changes. GridProducts picks the
 * products to show, either by search tokens or by the selected group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace OblaLin
{
    public partial class PosView : Control
    {
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Below 50 px in either direction the pass returns early and earlier bounds stay as
            // they were.
            if (Width < 50 || Height < 50) return;
            // Scaling is set from the current size before any T.P or T.PM call in this pass.
            T.SetScale(Width, Height);
            int pad = T.P(12), topH = TopH;
            top.SetBounds(0, 0, Width, topH);
            // rx is a cursor that moves from the right edge to the left, and by centres buttons of
            // height bh inside the top bar.
            int rx = Width - T.P(14), bh = T.PM(38, 38), by = (topH - bh) / 2;
            // Each call uses up the button width plus an 8-unit gap, so btnOkc ends up rightmost
            // and btnReports leftmost, with the clock placed 150 units left of the last button.
            void place(Control c, int w) { rx -= T.P(w); c.SetBounds(rx, by, T.P(w), bh); rx -= T.P(8); }
            place(btnOkc, 210); place(btnClean, 46);
            place(btnRemote, 150); place(btnOps, 130); place(btnReports, 110);
            top.ClockLeft = rx - T.P(150);
            status.SetBounds(0, Height - StatusH, Width, StatusH);
            PlaceLockCard();
            rBody = new Rectangle(pad, topH + pad, Width - 2 * pad, Height - topH - StatusH - 2 * pad);
            int keyW = T.PM(300, 252);
            // The cart gets 34% of the body width, shrunk only if that would leave products under
            // 300 units. With T.P returning its argument, width 900, pad 12 and keyW 300: 306
            // leaves 270, so cartW = max(280, 276) = 280 and prodW = 296.
            int cartW = (int)(rBody.Width * 0.34);
            if (rBody.Width - cartW - keyW - 2 * pad < T.P(300))
                cartW = Math.Max(T.P(280), rBody.Width - keyW - 2 * pad - T.P(300));
            // prodW can still fall below 300 when the 280 floor wins.
            int prodW = rBody.Width - cartW - keyW - 2 * pad;
            // Classic mode discards the widths computed above and uses its own smaller padding and
            // proportions.
            if (T.Klasik)
            {
                // klasik: solda sepet, sağ üstte grup şeridi + ürün ızgarası, sağ altta tuş haneleri
                pad = T.P(6);
                rBody = new Rectangle(T.P(4), topH + T.P(4), Width - T.P(8), Height - topH - StatusH - T.P(8));
                cartW = (int)(rBody.Width * 0.27);
                int wx = rBody.X + cartW + pad;
                int ww = rBody.Right - wx;
                int disH = (int)(rBody.Height * 0.49);
                rCart = new Rectangle(rBody.X, rBody.Y, cartW, rBody.Height);              // sepet: solda
                rProd = new Rectangle(wx, rBody.Y, ww, disH);                              // ürün: sağ üstte
                rKeys = new Rectangle(wx, rProd.Bottom + pad, ww, rBody.Bottom - rProd.Bottom - pad); // haneler altta
            }
            else if (LeftHanded) { rCart = new(rBody.X, rBody.Y, cartW, rBody.Height); rKeys = new(rCart.Right + pad, rBody.Y, keyW, rBody.Height); rProd = new(rKeys.Right + pad, rBody.Y, prodW, rBody.Height); }
            else { rProd = new(rBody.X, rBody.Y, prodW, rBody.Height); rKeys = new(rProd.Right + pad, rBody.Y, keyW, rBody.Height); rCart = new(rKeys.Right + pad, rBody.Y, cartW, rBody.Height); }
            // Classic panels get square corners and a black key card.
            cart.Radius = keyCard.Radius = T.Klasik ? 0 : 14;
            keyCard.Fill = T.Klasik ? Color.Black : Color.Empty;
            // A control is re-added only when its parent differs, so repeated layouts leave it
            // where it is.
            void Tasi(Control c, Control panel) { if (c.Parent != panel) panel.Controls.Add(c); }
            // In classic mode the search box moves into the cart and the payment buttons into the
            // key card; otherwise the payment buttons sit in the cart.
            Tasi(display, keyCard); Tasi(searchBox, T.Klasik ? cart : this);
            foreach (Control c in new Control[] { btnSub, btnCash, btnOther }.Concat(btnBank))
                Tasi(c, T.Klasik ? keyCard : cart);
            KlasikGorunum();
            // Each sub-layout reads the rectangle set above, so all three must run after it.
            LayoutCart(); LayoutProducts(); LayoutKeys();
            foreach (var sh in sheets) PlaceSheet(sh);
            // The toast is at most 640 units wide, centred, with a height taken from
            // PreferredHeight at that width.
            int tw = Math.Min(T.P(640), Width - 2 * pad);
            toast.SetBounds((Width - tw) / 2, topH + T.P(10), tw, toast.PreferredHeight(tw));
            RenderGrid();
        }
        // Son toplam + seçili ödeme satırı + kur satırı
        private int SumH() => T.P(112) + (cur?.Payments.Count > 0 ? T.P(22) : 0) + (summary.Fx.Length > 0 ? T.P(22) : 0);
        /// <summary>
        /// Returns "" for non-positive totals or when showFx is off; otherwise each currency whose
        /// "kur" setting parses (invariant culture) to a positive rate adds its amount, e.g. 100 at
        /// a USD rate of 40 gives 2.50 through T.Num.
        /// </summary>
        private string DovizYazi(decimal tl)
        {
            if (tl <= 0 || !A.O("showFx")) return "";
            var sb = new StringBuilder();
            foreach (var (kod, sim) in new[] { ("USD", "$"), ("EUR", "€"), ("GBP", "£") })
            {
                if (decimal.TryParse(A.XV("kur" + kod), NumberStyles.Any, Fmt.Inv, out decimal k) && k > 0)
                {
                    // Six spaces separate the currencies after the first one.
                    if (sb.Length > 0) sb.Append("      ");
                    sb.Append(sim).Append(' ').Append(T.Num(Math.Round(tl / k, 2)));
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// The rows are placed from the top down (header, list, optional line bar), but the summary
        /// and payment block are measured up from the bottom, so the list takes whatever height is
        /// left.
        /// </summary>
        private void LayoutCart()
        {
            cart.SetBounds(rCart.X, rCart.Y, rCart.Width, rCart.Height);
            if (T.Klasik) { LayoutCartKlasik(); return; }
            int pad = T.P(14), gap = T.P(8), w = rCart.Width - 2 * pad;
            // hr is a third of the inner width after two gaps; document 0.8·hr, customer 1.4·hr,
            // and the hold button takes the rest so the row ends exactly at pad + w.
            int y = pad, rowH = T.PM(40, 40), hr = (w - 2 * gap) / 3;
            btnDoc.SetBounds(pad, y, (int)(hr * 0.8), rowH);
            btnCust.SetBounds(pad + (int)(hr * 0.8) + gap, y, (int)(hr * 1.4), rowH);
            btnHeld.SetBounds(btnCust.Right + gap, y, pad + w - btnCust.Right - gap, rowH);
            btnMasa.Visible = RestoranMod && !T.Klasik;
            if (btnMasa.Visible)
            {
                // In restaurant mode w3 is half of what is left, and the table button takes the
                // final remainder.
                int w1 = (int)(hr * 0.62f), w2 = (int)(hr * 1.0f), w3 = (w - w1 - w2 - 2 * gap - gap) / 2;
                btnDoc.SetBounds(pad, y, w1, rowH);
                btnCust.SetBounds(btnDoc.Right + gap, y, w2, rowH);
                btnHeld.SetBounds(btnCust.Right + gap, y, w3, rowH);
                btnMasa.SetBounds(btnHeld.Right + gap, y, pad + w - btnHeld.Right - gap, rowH);
            }
            y += rowH + gap;
            int totH = T.PM(66, 54), payH = T.PM(54, 46);
            int sumH = SumH();
            int bot = rCart.Height - pad;
            int subH = T.PM(46, 40);
            // cashY lies payH + totH + subH plus three gaps above the bottom, and the summary sits
            // directly above it.
            int cashY = bot - payH - gap - totH - gap - subH;
            int sumY = cashY - gap - sumH;
            int lineH = T.PM(48, 42);
            bool showBar = lineBar[0].Visible;
            // When the line bar shows, the list ends one bar height and gap earlier.
            int listBottom = sumY - (showBar ? lineH + gap : 0) - T.P(4);
            // The list height is floored at 40 units, so it cannot collapse or go negative.
            list.SetBounds(T.P(4), y, rCart.Width - T.P(8), Math.Max(T.P(40), listBottom - y));
            if (showBar)
            {
                // The first two line buttons weigh 0.8 and the rest 1.2, and ot sums the weights
                // of the buttons present.
                float[] oran = { 0.8f, 0.8f, 1.2f, 1.2f, 1.2f, 1.2f };
                float ot = 0;
                for (int i = 0; i < lineBar.Count && i < oran.Length; i++) ot += oran[i];
                int usable = w - gap * Math.Max(0, lineBar.Count - 1);
                int x = pad;
                for (int i = 0; i < lineBar.Count; i++)
                {
                    // The last button runs to pad + w, so rounding losses fall on it.
                    int bw = i == lineBar.Count - 1 ? pad + w - x : (int)(usable * (i < oran.Length ? oran[i] : 1.2f) / Math.Max(1f, ot));
                    lineBar[i].SetBounds(x, listBottom + T.P(2), bw, lineH);
                    x += bw + gap;
                }
            }
            summary.SetBounds(pad, sumY, w, sumH);
            // Cash takes the right quarter at full block height, and borcW is the width left for
            // the other payment buttons.
            int cashW = (int)(w * 0.25f), borcW = w - cashW - gap;
            btnCash.SetBounds(pad + borcW + gap, cashY, cashW, bot - cashY);
            // The subtotal button is at least subH tall, or 55% of the block when that is larger.
            int subnH = Math.Max(subH, (int)((bot - cashY - gap) * 0.55f));
            btnSub.SetBounds(pad, cashY, borcW, subnH);
            btnSub.FontPx = subnH > T.P(90) ? 26 : 20;
            foreach (var b in new[] { btnSub, btnCash, btnOther }.Concat(btnBank)) b.Parlak = true;
            btnCash.FontPx = SiparisModu && btnCash.Width < T.P(104) ? 17 : 22;
            // In order mode the block splits into two equal rows: subtotal (60%) with the first
            // bank button, then three columns for two bank buttons and Other.
            if (SiparisModu)
            {
                int sixH = (bot - cashY - gap) / 2;
                int payBot = cashY + sixH + gap;
                int denomH = bot - payBot;
                btnSub.SetBounds(pad, cashY, (int)((borcW - gap) * 0.6f), sixH);
                btnSub.FontPx = sixH > T.P(70) ? 19 : 16;
                btnBank[0].SetBounds(pad + (int)((borcW - gap) * 0.6f) + gap, cashY, borcW - (int)((borcW - gap) * 0.6f) - gap, sixH);
                int thirdW = (borcW - 2 * gap) / 3;
                btnBank[1].SetBounds(pad, payBot, thirdW, denomH);
                btnBank[2].SetBounds(pad + thirdW + gap, payBot, thirdW, denomH);
                btnOther.SetBounds(pad + 2 * (thirdW + gap), payBot, borcW - 2 * (thirdW + gap), denomH);
                for (int bi = 0; bi < 3; bi++) btnBank[bi].FontPx = thirdW < T.P(110) ? 13f : 16f;
            }
            else
            {
                // Otherwise four equal columns sit under the subtotal button, and Other takes the
                // width left over.
                int quadTop = cashY + subnH + gap;
                int quadH = bot - quadTop;
                int fh = (borcW - 3 * gap) / 4;
                for (int bi = 0; bi < 3; bi++)
                {
                    btnBank[bi].FontPx = fh < T.P(96) ? 11f : 14.5f;
                    btnBank[bi].SetBounds(pad + bi * (fh + gap), quadTop, fh, quadH);
                }
                btnOther.SetBounds(pad + 3 * (fh + gap), quadTop, borcW - 3 * (fh + gap), quadH);
            }
        }
        /// <summary>
        /// Classic places the page buttons, split across the group strip width, at the bottom of
        /// the product area with the page label above them; the search box is not placed here
        /// because it lives in the cart.
        /// </summary>
        private void LayoutProducts()
        {
            if (T.Klasik)
            {
                int gap = T.P(4), navH = T.PM(44, 40);
                int gw = (KlasikGrupW - gap) / 2;
                btnPrev.SetBounds(rProd.X, rProd.Bottom - navH, gw, navH);
                btnNext.SetBounds(rProd.X + gw + gap, rProd.Bottom - navH, KlasikGrupW - gw - gap, navH);
                pageLbl.SetBounds(rProd.X, rProd.Bottom - navH - T.PM(30, 26), KlasikGrupW, T.PM(28, 24));
                return;
            }
            int pad = T.P(8), rowH = T.Klasik ? T.PM(44, 40) : T.PM(50, 42), navW = T.PM(44, 40);
            int rightW = navW * 2 + T.PM(64, 56) + pad * 2;
            // Default: the search box fills the row, leaving rightW for previous, the page label
            // and next, which are aligned to the right.
            searchBox.SetBounds(rProd.X, rProd.Y, rProd.Width - rightW - pad, rowH);
            searchBox.PerformLayout();
            btnNext.SetBounds(rProd.Right - navW, rProd.Y, navW, rowH);
            pageLbl.SetBounds(btnNext.Left - pad - T.PM(64, 56), rProd.Y, T.PM(64, 56), rowH);
            btnPrev.SetBounds(pageLbl.Left - pad - navW, rProd.Y, navW, rowH);
        }
        private void LayoutKeys()
        {
            keyCard.SetBounds(rKeys.X, rKeys.Y, rKeys.Width, rKeys.Height);
            if (T.Klasik) { LayoutKeysKlasik(); return; }
            int pad = T.P(12), gap = T.P(8), w = rKeys.Width - 2 * pad;
            // The display is much taller when ScaleOn is set.
            int dispH = ScaleOn ? T.PM(150, 128) : T.PM(48, 44);
            display.SetBounds(pad, pad, w, dispH);
            int top2 = pad + dispH + gap, available = rKeys.Height - top2 - pad;
            // funcRows is the ceiling of the key count over three, e.g. 13 keys give 5 rows and so
            // a 50% number pad.
            int funcRows = (FuncKeys.Length + 2) / 3;
            // With more than four function rows the number pad gets 50% of the height instead of
            // 56%, and 40% with six rows, so the function keys keep their touch height.
            int numH = (int)(available * (funcRows > 5 ? 0.40 : funcRows > 4 ? 0.50 : 0.56));
            int funcH = available - numH - gap;
            int numW = (w - 3 * gap) / 4;
            // The number pad is a 4×4 grid of equal cells.
            int numHaneH = (numH - 3 * gap) / 4;
            // PinSheet receives the same calcKeypad flag that KeyRow reads, so both keypads follow
            // one order.
            PinSheet.HesapSirasi = A.O("calcKeypad");
            int num = 0;
            foreach (var (d, _) in NumKeys)
            {
                // Keys default to order-based positions, but digits 1–9 are placed by value: 7
                // goes to column 0 and row 2, or row 0 with the calculator order.
                int col = num % 4, row = num / 4;
                var b = keys[d];
                if (d.Length == 1 && d[0] >= '1' && d[0] <= '9')
                {
                    int n = d[0] - '0'; col = (n - 1) % 3; row = KeyRow(n);
                }
                // Enter spans column 3 in rows 2 and 3, with a height of two cells plus the gap.
                if (d == "enter")
                    b.SetBounds(pad + 3 * (numW + gap), top2 + 2 * (numHaneH + gap), numW, 2 * numHaneH + gap);
                else
                    b.SetBounds(pad + col * (numW + gap), top2 + row * (numHaneH + gap), numW, numHaneH);
                num++;
            }
            int f0 = top2 + numH + gap;
            int funcW = (w - 2 * gap) / 3;
            int funcHaneH = (funcH - (funcRows - 1) * gap) / funcRows;
            int k = 0;
            foreach (var (d, _) in FuncKeys)
            {
                // Function keys fill three columns row by row.
                funcs[d].SetBounds(pad + k % 3 * (funcW + gap), f0 + k / 3 * (funcHaneH + gap), funcW, funcHaneH);
                k++;
            }
        }
        /// <summary>
        /// Maps a digit to its pad row; with calcKeypad the rows flip, so 8 (quad 2) lands on row
        /// 0.
        /// </summary>
        private int KeyRow(int n)
        {
            int quad = (n - 1) / 3;
            return A.O("calcKeypad") ? 2 - quad : quad;
        }
        public void RenderAll() { RenderTop(); RenderCart(); RenderPills(); RenderGrid(); RenderDisp(); RenderKeys(); }

        private void RenderTop()
        {
            top.Store = A.Msg1; top.Kasa = Kasa;
            // Below 1200 px wide the clock drops the date.
            top.Clock = Width < 1200 ? DateTime.Now.ToString("HH:mm") : DateTime.Now.ToString("HH:mm  ·  dd.MM.yyyy");
            RenderOkcButton();
            top.Invalidate(); RenderStatus(); PlaceLockCard();
        }

        private void RenderCart()
        {
            // A saved sale is shown from done.Rc; its rows get Idx −1 and are never selected.
            var rc = done?.Rc ?? cur;
            var rows = new List<CartRow>();
            if (rc != null)
            {
                for (int i = 0; i < rc.Entries.Count; i++)
                {
                    var e = rc.Entries[i];
                    bool live = done == null;
                    if (e.K == "I")
                    {
                        // Cancelled lines are skipped when hideCancelled is set, and otherwise
                        // shown struck through with "(iptal)".
                        if (e.X && A.O("hideCancelled")) continue;
                        string sub = $"{Fmt.Q(e.Qty, e.Unit)} {(e.Unit == "KG" ? "kg" : "ad")} × {T.Num(e.Price)}   ·   KDV %{Fmt.Q(e.Vat, "ADET")}";
                        if (!string.IsNullOrEmpty(e.Pl)) sub += "   ·   " + e.Pl;
                        if (RestoranMod)
                        {
                            // In restaurant mode a portion name replaces the unit text in the line
                            // detail.
                            var porsiyonAdi = PorsiyonAd(e);
                            if (porsiyonAdi != null && porsiyonAdi.Length > 0)
                                sub = $"{porsiyonAdi}   ·   {e.Qty.ToString("0.###", Fmt.Tr)} ad × {T.Num(e.Price)}   ·   KDV %{Fmt.Q(e.Vat, "ADET")}" + (string.IsNullOrEmpty(e.Pl) ? "" : "   ·   " + e.Pl);
                        }
                        if (!string.IsNullOrEmpty(e.Not)) sub = "✎ " + e.Not + "   ·   " + sub; // satır açıklaması
                        rows.Add(new CartRow { Idx = live ? i : -1, Kind = 0, Title = e.Name + (e.X ? "  (iptal)" : ""), Sub = sub, Right = T.Num(e.LineTotal), Strike = e.X, Sel = live && i == sel });
                    }
                    else if (e.K == "S")
                        rows.Add(new CartRow { Idx = live ? i : -1, Kind = 1, Title = "Ara toplam", Right = T.Num(rc.RunAt(i)), Color = T.Blue });
                    else if (e.K == "A")
                        rows.Add(new CartRow { Idx = live ? i : -1, Kind = 2, Title = e.Lbl, Right = T.Num(e.Amt), Color = e.Amt < 0 ? T.Red : T.Amber, Sel = live && i == sel });
                }
                foreach (var p in rc.Payments)
                    rows.Add(new CartRow { Kind = 3, Title = "Ödeme · " + p.Label, Right = T.Num(p.Amount), Color = T.Green });
                if (done != null)
                {
                    // After saving, change appears only if positive, followed by a saved-document
                    // line that adds the ÖKC number when one exists.
                    if (done.Change > 0) rows.Add(new CartRow { Kind = 3, Title = "Para üstü", Right = T.Num(done.Change), Color = T.Green });
                    rows.Add(new CartRow { Kind = 4, Title = Defs.DocName(done.Type) + " " + Fmt.No6(done.No) + " kaydedildi" + (done.OkcNo.Length > 0 ? "  ·  ÖKC #" + done.OkcNo : ""), Color = T.Muted });
                }
            }
            // The hint shows only when there is neither an open nor a saved receipt.
            list.EmptyHint = cur == null && done == null ? (T.Klasik ? "Barkod okutun veya ürün tuşuna dokunun" : "Barkod okutun, ürün kartına dokunun veya «Ürün ara»ya basın") : "";
            list.SetRows(rows);
            var calc = rc?.Calc() ?? new CalcResult();
            summary.Fx = DovizYazi(calc.Total);
            summary.Items = calc.Items;
            // Adj is what the total differs from the items, e.g. items 100 and total 90 give −10.
            summary.Adj = Fmt.R2(calc.Total - calc.Items);
            summary.Vat = calc.Vat;
            summary.Total = calc.Total;
            // Paid reads 0 once the sale is saved.
            summary.Paid = done == null ? calc.Paid : 0;
            summary.Remain = calc.Remain;
            var liveList = rc != null ? rc.Live.ToList() : new List<Entry>();
            summary.DocLabel = liveList.Count == 0 ? "" : $"{liveList.Count} {L.T("kalem")}";
            summary.Invalidate();
            btnDoc.Text = Defs.DocName(rc?.Type ?? A.DefDoc) + "  ▾";
            btnDoc.Selected = (rc?.Type ?? A.DefDoc) != "FIS";
            btnCust.Text = string.IsNullOrEmpty(rc?.CustName) ? "👤  Müşteri" : "👤  " + rc.CustName;
            btnCust.Selected = !string.IsNullOrEmpty(rc?.CustName);
            // held may hold null slots, and only filled ones are counted.
            int nHold = held.Count(h => h != null);
            btnHeld.Text = nHold > 0 ? $"⏸  Beklet ({nHold})" : "⏸  Beklet";
            btnHeld.Selected = nHold > 0;
            decimal due = done != null ? 0 : calc.Remain;
            // The amount due appears under cash only outside classic mode and only while the open
            // receipt has live lines.
            btnCash.Sub = !T.Klasik && cur != null && cur.Live.Any() ? T.Money(due) : "";
            // Banka tuşları: banka adıyla (baştaki numara atılır)
            for (int i = 0; i < 3; i++)
            {
                var bnk = A.Banks[i];
                // A leading "number - " is dropped, so "12 - Kart" becomes "Kart".
                btnBank[i].Text = Regex.Replace(bnk.Label ?? "", @"^\d+\s*-\s*", "");
                btnBank[i].CustomBack = T.C(bnk.Color);
                btnBank[i].Sub = "";
            }
            SiparisTuslari();
            RenderKlasikToplam(rc, calc);
			// The line bar applies only to a selected, non-cancelled item line of the open
			// receipt.
			var editable = cur != null && done == null && sel >= 0 && sel < cur.Entries.Count && cur.Entries[sel].K == "I" && !cur.Entries[sel].X;
            // Showing or hiding the bar changes the list height, so the cart is laid out again;
            // otherwise it is relaid only when the summary height no longer matches.
            if (lineBar[0].Visible != editable)
            {
                foreach (var b in lineBar) b.Visible = editable;
                LayoutCart();
            }
            else if (T.Klasik ? (cur?.Payments.Count > 0) != (summary.Height > T.P(120)) : summary.Height != SumH()) LayoutCart();
            foreach (Control c in cart.Controls) c.Invalidate();
            // Müşteri ekranı: ara toplam / ödemeler / para üstü (kayıt sonrası son tutar gösterimi)
            bool atanacak = (rc != null || done != null) || DateTime.Now >= cdDoneUntil;
            if (atanacak)
                try { if (CustomerDisplay is { IsDisposed: false }) CustomerDisplay.ShowReceipt(done?.Rc ?? cur, done, A); } catch (Exception ex) { Log.Sessiz(ex); }
        }

        private void RenderPills()
        {
            // Classic uses the first six group slots, blanks included; otherwise "." and blank
            // names are dropped.
            var slots = Enumerable.Range(0, A.Groups.Count).Where(i => T.Klasik ? i < 6 : (A.Groups[i] != "." && !string.IsNullOrWhiteSpace(A.Groups[i]))).ToList();
            if (!T.Klasik)
            {
                // Reyon sırası (orionReyonNo)
                var noSet = (A.XV("orionReyonNo") is string rn ? rn : "").Split('|', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Split('=', 2)).Where(x => x.Length == 2 && int.TryParse(x[0], out _))
                    .GroupBy(x => x[1]).ToDictionary(g => g.Key, g => int.Parse(g.First()[0]));
                // Groups without a number go last, in slot order.
                slots = slots.OrderBy(i => noSet.TryGetValue(A.Groups[i], out var v) ? v : int.MaxValue).ThenBy(i => i).ToList();
            }
            var names = slots.Select(i => string.IsNullOrWhiteSpace(A.Groups[i]) ? "." : A.Groups[i]).ToList();
            // An invalid or placeholder selection falls back to the first real group, or "" if
            // there is none.
            if (group.Length == 0 || group == "." || !names.Contains(group))
                group = names.FirstOrDefault(n => n != ".") ?? "";
            const float pillFont = 14f;
            // Pill buttons are created as needed and never removed; extra ones are hidden below.
            while (pills.Count < names.Count)
            {
                var p = new Btn("", BK.Pill) { FontPx = pillFont };
                // A placeholder pill only shows a hint; any other pill selects its group, resets
                // the page and search, and redraws.
                p.Click += (_, _) => { if ((string)p.Data! == ".") { Toast("Boş reyon — sağ tıklayıp (basılı tutup) ad verin.", BK.Info, 2500); return; } group = (string)p.Data!; page = 0; searchBox.Box.Text = ""; RenderPills(); RenderGrid(); };
                // Right-click editing needs a user or test mode, and it goes through Service when
                // shortcutLock is set.
                p.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right && (user != null || TestMode) && p.Tag is int gi) Guard(() => { if (A.O("shortcutLock")) Service(() => ReyonDuzenle(gi)); else ReyonDuzenle(gi); }); };
                pills.Add(p); Controls.Add(p);
            }
            for (int i = 0; i < pills.Count; i++)
            {
                pills[i].Visible = i < names.Count && !coverRight;
                if (i >= names.Count) continue;
                int slot = slots[i];
                pills[i].Text = names[i];
                pills[i].Data = names[i];
                pills[i].Tag = slot;
                // Küme rengi klasik görünümde yalnız atanmışsa
                bool atanmis = slot < A.GroupColors.Count && !string.IsNullOrEmpty(A.GroupColors[slot]);
                // In classic mode only groups with an assigned colour are tinted.
                pills[i].Tint = names[i] == "." || (T.Klasik && !atanmis) ? Color.Empty : GroupColor(slot);
                // No pill is shown as selected while a search is active.
                pills[i].Selected = search.Length == 0 && names[i] != "." && names[i] == group;
                pills[i].Invalidate();
            }
            if (T.Klasik) // dikey grup şeridi: hepsi görünür
            {
                int gh2 = T.P(4), top = rProd.Y;
                int bottom = rProd.Bottom - T.PM(44, 40) - T.PM(34, 30);
                // Classic pills share the strip height evenly above the page controls, capped at
                // 58 units each.
                int ih = Math.Min(T.PM(58, 44), (bottom - top - gh2 * (names.Count - 1)) / Math.Max(1, names.Count));
                for (int i = 0; i < names.Count; i++)
                {
                    pills[i].SetBounds(rProd.X, top + i * (ih + gh2), KlasikGrupW, ih);
                    pills[i].Radius = 0f;
                    pills[i].FontPx = 12.5f;
                }
                return;
            }
            int gap = T.P(6), top2 = rProd.Y + T.PM(50, 42) + T.P(10), Daralt = rProd.Width;
            var vis = pills.Take(names.Count).ToList();
            // gridR is pills per row (at least 5) and colsR the number of rows; for 17 pills gridR
            // = 6 and colsR = 3.
            int gridR = Math.Max(5, (vis.Count + 2) / 3);
            int colsR = Math.Max(1, (vis.Count + gridR - 1) / gridR);
            int ih2 = colsR > 1 ? T.PM(36, 34) : T.PM(40, 40), igap = T.P(6), wCR = (Daralt - gap * (gridR - 1)) / gridR;
            for (int i = 0; i < vis.Count; i++)
            {
                // c is the row and r the column, and the last column stretches to rProd.Right.
                int c = i / gridR, r = i % gridR;
                vis[i].FontPx = 13f;
                vis[i].SetBounds(rProd.X + r * (wCR + gap), top2 + c * (ih2 + igap),
                    r == gridR - 1 ? rProd.Right - (rProd.X + r * (wCR + gap)) : wCR, ih2);
            }
            // pillBlokH records the total height of the pill rows.
            pillBlokH = colsR * ih2 + (colsR - 1) * igap;
        }

        /// <summary>
        /// Width of the classic group strip, shared by the pills, the page buttons and the page
        /// label.
        /// </summary>
        private int KlasikGrupW => T.PM(92, 84);
        private List<Product> GridProducts()
        {
            if (search.Length > 0)
            {
                string s = Fmt.Lo(search); var toks = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Rows must contain every space-separated token of the lowercased search, in name
                // or code; names starting with the first token come first. The search is trimmed as it
                // is typed (OnSearchChanged), so there is always a first token.
                return products.Where(p => { string h = Fmt.Lo(p.Name + " " + p.Code); return toks.All(t => h.Contains(t)); }).OrderBy(p => Fmt.Lo(p.Name).StartsWith(toks[0]) ? 0 : 1).ThenBy(p => p.Name).ToList();
            }
            // With no group selected and no search, the grid is empty.
            if (group.Length == 0) return new List<Product>();
            // Products without a Slot sort as 999, after every slot below that, then by name.
            return products.Where(p => p.Group == group).OrderBy(p => p.Slot ?? 999).ThenBy(p => p.Name).ToList();
        }
    }
}
