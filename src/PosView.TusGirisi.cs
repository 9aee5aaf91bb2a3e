/*
 * Routes keyboard keys and typed characters for the point-of-sale view, and places the overlays
 * that cover it. HandleKey turns physical keys into short command words, and HandleChar sends
 * characters to the top sheet, the search box or the numeric buffer. Both end in Key, which edits
 * the shared buffer `buf` or dispatches a command. The same state drives everything: `buf`, the
 * open numeric `prompt`, the armed key `armKey`/`armAct`, and the `sheets` stack. Clean mode, an
 * update download, an armed key, an alert or the money card are checked first, and each either
 * swallows or dismisses input before sheets or the register see it. AskNum opens a prompt whose
 * OnEnter callback runs through SubmitPrompt on Enter, and Perm, Service and ServisGir put a PIN
 * sheet in front of an action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Point = System.Drawing.Point;
namespace OblaLin;
public partial class PosView : Control
{
    private void CleanMode()
    {
        // A second call while clean mode is active does nothing, so at most one clean window is
        // opened.
        if (CleanActive) return;
        var card = new CleanCard { Dock = DockStyle.Fill, Visible = true };
        // The card gets its backdrop from Perde over the whole client area before the window
        // appears.
        card.SetBackdrop(Perde(ClientRectangle));
        cleanForm = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Bounds = RectangleToScreen(ClientRectangle),
            ShowInTaskbar = false,
            TopMost = true,
            BackColor = T.Bg
        };
        cleanForm.Controls.Add(card);
        card.Bitti = () =>
        {
            // A failure while closing is only logged, and the field is cleared either way, so the
            // rest of the callback still restores focus and shows the toast.
            try { cleanForm?.Close(); } catch (Exception e) { Log.Sessiz(e); }
            cleanForm = null;
            FocusSearch();
            Toast("Temizlik modu kapandı.", BK.Success);
        };
        // Showing the window with the hosting form as owner ties it to that form and does not
        // block it.
        cleanForm.Show(FindForm());
        card.Focus();
    }

    private void PlaceLockCard()
    {
        // The lock card is shown only when sales are locked, it has not been dismissed, no sheet
        // is open, and a user is logged in or test mode is on. Otherwise it is hidden and the
        // control and its children are repainted.
        if (!((SalesLocked && !lockDismissed && sheets.Count == 0) && (user != null || TestMode)))
        {
            if (lockCard.Visible) { lockCard.Visible = false; Invalidate(true); }
            return;
        }
        // The card fills the band between the top bar and the status bar. For example, Height 800,
        // TopH 60 and StatusH 40 give a height of 700. On a control too small for that, the height
        // clamps to 0 and the method returns without touching visibility.
        var rect = new System.Drawing.Rectangle(0, TopH, Width, Math.Max(0, Height - TopH - StatusH));
        if (rect.Width <= 0 || rect.Height <= 0) return;
        // The card is rebuilt only when it first appears or its bounds change. It stays hidden
        // while its message is cleared and its backdrop and bounds are reset.
        if (!lockCard.Visible || lockCard.Bounds != rect)
        {
            lockCard.Visible = false;
            lockCard.Haber = "";
            lockCard.SetBackdrop(Perde(rect));
            lockCard.Bounds = rect;
            lockCard.Visible = true;
        }
        // The lock card goes above the other children, then the update card and the alert card are
        // raised over it when they are visible.
        lockCard.BringToFront();
        if (updCard.Visible) updCard.BringToFront();
        if (alertCard.Visible) alertCard.BringToFront();
        lockCard.Invalidate();
    }
    private void UpdateCover()
    {
        // Side is the largest Area among open sheets, or -1 when there are none. For example, open
        // sheets whose Areas cast to 0 and 2 give 2, which hides the cart and the top bar.
        int side = sheets.Count == 0 ? -1 : sheets.Max(x => (int)x.Area);
        coverRight = side >= 0;

        foreach (Control c in new Control[] { searchBox, btnPrev, btnNext, pageLbl, keyCard })
        {
            c.Visible = !coverRight;
        }

        foreach (var b in pills)
        {
            // Pills and tiles are only hidden here. When nothing covers the grid, RenderPills and
            // RenderGrid run again to rebuild them.
            if (coverRight) b.Visible = false;
        }

        foreach (var b in tiles)
        {
            if (coverRight) b.Visible = false;
        }
        cart.Visible = side < 0;
        top.Visible = !T.Klasik && side < 2;
        KlasikGorunum();
        if (!coverRight)
        {
            RenderPills();
            RenderGrid();
        }
        // This runs last because the lock card depends on the sheet count just updated.
        PlaceLockCard();
    }
    private void PlaceSheet(Sheet s)
    {
        // A sheet that is not a MasaSheet and not an All-area sheet uses the taller layout
        // whenever another MasaSheet is open.
        bool masaAcik = !(s is MasaSheet) && s.Area != SheetArea.All && sheets.Any(x => x is MasaSheet && x != s);
        // A MasaSheet, or a sheet opened over one, spans from the top edge down to the status bar.
        // An All-area sheet fills the whole control, and any other sheet sits between the top bar
        // and the status bar.
        s.Bounds = (s is MasaSheet || masaAcik)
            ? new System.Drawing.Rectangle(0, 0, Width, Height - StatusH)
            : s.Area == SheetArea.All
                ? new System.Drawing.Rectangle(0, 0, Width, Height)
                : new System.Drawing.Rectangle(0, TopH, Width, Height - TopH - StatusH);
    }
    public void CloseSheet(Sheet s)
    {
        // A sheet that is not in the list is ignored, so closing the same sheet twice has no
        // effect.
        if (!sheets.Remove(s)) return;
        Controls.Remove(s);
        s.Closed?.Invoke();
        // Disposal is posted to the message loop instead of running inline, and any error it
        // throws is only logged.
        BeginInvoke(() => { try { s.Dispose(); } catch (Exception e) { Log.Sessiz(e); } });
        UpdateCover();
        // Closing the last sheet returns focus to the search box and redraws the whole view.
        if (sheets.Count == 0)
        {
            FocusSearch();
            RenderAll();
        }
    }
    public void CloseAllSheets()
    {
        // The loop walks a copy because CloseSheet removes entries from sheets.
        foreach (var s in sheets.ToList()) CloseSheet(s);
    }
    /// <summary>
    /// Sheets form a stack, and the most recently added sheet receives input first.
    /// </summary>
    private Sheet TopSheet => sheets.Count > 0 ? sheets[^1] : null;
    public bool HandleKey(Keys k, bool inTextBox)
    {
        if (CleanActive) return true;
        if (guncelIniyor) return true;
        // While a key is armed, only Backspace, Enter, Escape and Delete get through. Every other
        // key is swallowed.
        if (armKey != null && k is not (Keys.Back or Keys.Enter or Keys.Escape or Keys.Delete)) return true;
        if (alertCard.Visible)
        {
            // Enter or Escape only dismisses the alert. Any other key dismisses it and then goes
            // on to be processed.
            if (k is Keys.Enter or Keys.Escape) { HideAlert(); return true; }
            HideAlert();
        }
        if (paraKart.Visible && paraKart.Durum == 1)
        {
            if (k is Keys.Enter or Keys.Escape) { ParaKapat(); return true; }
            ParaKapat();
        }
        var s = TopSheet;
        if (s != null)
        {
            if (s.HandleKey(k)) return true; // sheet'in kendi grid/nav/eylemleri (ör. MasaSheet ok tuşları)
            // When a sheet is open but focus sits in the search box, editing and caret keys (Back,
            // Space, End, Home, Left, Right, Delete) are swallowed so they cannot edit the hidden
            // box. Other keys return false for default handling.
            if (inTextBox && !s.ContainsFocus && k is Keys.Back or Keys.Space or (>= Keys.End and <= Keys.Left) or Keys.Right or Keys.Delete)
            {
                return true;
            }
            return false;
        }
        // In the search box, Escape clears non-empty text and Enter searches. Editing keys on
        // non-empty text, and caret keys on empty text, are left to the box. Back and Delete on an
        // empty box fall through to the register.
        if (inTextBox)
        {
            var bos = searchBox.Box.TextLength == 0;
            if (k == Keys.Escape && !bos) { searchBox.Box.Text = ""; return true; }
            if (k == Keys.Enter && !bos) { SearchEnter(); return true; }
            if (!bos && k is Keys.Back or (>= Keys.End and <= Keys.Left) or Keys.Right or Keys.Delete)
            {
                return false;
            }
            if (bos && k is (>= Keys.End and <= Keys.Left) or Keys.Right)
            {
                return false;
            }
        }
        // Both the numpad Add key and F5 give "sub". A key with no mapping returns false.
        var key = k switch
        {
            Keys.Enter => "enter",
            Keys.Back => "bs",
            Keys.Delete => "void",
            Keys.Up => "up",
            Keys.Down => "down",
            Keys.Add => "sub",
            Keys.Multiply => "x",
            Keys.Escape => "esc",
            Keys.F1 => "f1",
            Keys.F2 => "f2",
            Keys.F3 => "look",
            Keys.F4 => "hold",
            Keys.F5 => "sub", // Triton F5: Ara Toplam
            Keys.F6 => "dsc",
            Keys.F7 => "dtl",
            Keys.F8 => "other",
            Keys.F9 => "b0",
            Keys.F10 => "cash", // Triton F10 = NAKİT
            Keys.PageDown => "pgdn",
            Keys.PageUp => "pgup",
            _ => null
        };
        if (key == null) return false;

        // Apple handleKey — tezgâh basımdayken F12 okuyucu okutmaları
        // kuyruğa alır; basım bitince enqueue (Apple bekleyenOkutma parite)
        if (key == "enter" && closing && prompt == null && armKey == null && buf.Length > 0)
        {
            bekleyenOkutma.Enqueue(TakeBuf());
            SetDisp("Fiş yazdırılıyor…", bekleyenOkutma.Count + " ürün sırada · fiş bitince eklenecek");
            return true;
        }
        Guard(() =>
        {
            switch (key)
            {
                case "f1":
                    FocusSearch();
                    break;
                case "f2":
                    Perm(29, () => ChooseCustomer());
                    break;
                case "other":
                    CreditMenu();
                    break;
                case "b0":
                    BankPay(0);
                    break;
                case "cash":
                    Pay("NAKIT", "NAKİT", null, -1, "", false);
                    break;
                case "pgdn":
                    page++;
                    RenderGrid();
                    break;
                case "pgup":
                    // Page Up stops at page 0.
                    if (page > 0)
                    {
                        page--;
                        RenderGrid();
                    }
                    break;
                case "esc":
                    // Escape acts in order: it disarms an armed key first, then cancels a prompt,
                    // and otherwise clears the buffer and any pending values.
                    if (armKey != null) { Disarm(); IdleDisp(); }
                    else if (prompt != null) CancelPrompt();
                    else { buf = ""; ClearPend(); IdleDisp(); }
                    break;
                default:
                    Key(key);
                    break;
            }
        });
        return true;
    }
    public bool HandleChar(char ch, bool inTextBox)
    {
        if (CleanActive) return true;
        if (guncelIniyor) return true;
        // Unlike HandleKey, an armed key swallows every character.
        if (armKey != null) return true;
        if (alertCard.Visible) HideAlert();
        if (paraKart.Visible && paraKart.Durum == 1) ParaKapat();
        var s = TopSheet;
        if (s != null)
        {
            // A sheet receives characters unless a text box inside it has focus, in which case the
            // box keeps them.
            if (inTextBox && s.ContainsFocus) return false;
            s.HandleChar(ch);
            return true;
        }
        if (user == null && !TestMode) return false;
        if (SalesLocked)
        {
            // Kilitliyken he tuşuna basılış ara kutusuna düşse de yutulsun,
            // kutu halka açık kalan ara için dolmasın (Apple parite)
            if (searchBox.Box.TextLength > 0) searchBox.Box.Text = "";
            LockToast();
            return true;
        }
        // With a prompt or an armed key, digits and either decimal mark typed into the search box
        // go to the keypad buffer, with the comma stored as '.'.
        if (inTextBox && (prompt != null || armKey != null) && (char.IsDigit(ch) || ch == ',' || ch == '.'))
        {
            Key(char.IsDigit(ch) ? ch.ToString() : ".");
            return true;
        }
        // Arandaki tarama değerini tuştaki "x" ile çarpmaya gönderme (Triton
        // KeyPress parite): rakam kutudaysa değer yutulur, x tuşu baskını
        // çeker — paket kodundan sonra "*" ile miktar koymanın resmi yolu
        if (inTextBox)
        {
            var sb = searchBox.Box.Text;
            // Digits is true only for non-empty, all-digit text.
            var digits = sb.Length > 0 && sb.All(char.IsDigit);
            if (ch == '*')
            {
                if (digits || sb.Length == 0)
                {
                    if (digits)
                    {
                        // Up to six digits move into buf as the quantity. Longer digit text is
                        // dropped, though the box is still cleared. For example, "12" then '*'
                        // sets buf to "12" and sends "x".
                        buf = sb.Length <= 6 ? sb : "";
                        searchBox.Box.Text = "";
                    }
                    Key("x");
                    return true;
                }
            }
            else if (ch == '+' && sb.Length == 0)
            {
                Key("sub");
                return true;
            }
            else if (char.IsLetter(ch))
            {
                // Windows.Forms TextBox.SelectedText → insertion text
                searchBox.Box.SelectedText = Fmt.Up(ch.ToString());
                return true;
            }
            // A '*' after non-numeric text, a '+' after any text, and other characters are left to
            // the text box.
            return false;
        }
        if (char.IsDigit(ch)) Key(ch.ToString());
        else if (ch == '.' || ch == ',') Key(".");
        else if (ch == '*') Key("x");
        else if (ch == '+') Key("sub");
        else if (char.IsLetter(ch) && prompt == null && T.Klasik)
        {
            // klasik düz giriş arabelleği (Apple buffer parite) — kart
            // numaraları için; terminalde fiş okutmaları yine ayrı alana akar
            if (buf.Length < 24) { buf += Fmt.Up(ch.ToString()); RenderDisp(); }
        }
        else if (char.IsLetter(ch) && prompt == null)
        {
            // doğrudan yazılan harf (El Terminali barkodu) arama kutusuna düşer —
            // odak orada değilse yavaşlatmadan taşınsın diye başa alınır
            FocusSearch();
            // The letter is added at the end and the caret moves after it, so scanner input
            // arriving keystroke by keystroke keeps its order.
            searchBox.Box.Text += Fmt.Up(ch.ToString());
            searchBox.Box.SelectionStart = searchBox.Box.Text.Length;
        }
        else return false;
        return true;
    }
    private void SearchEnter()
    {
        // The text is trimmed, so whitespace-only input is ignored.
        var v = searchBox.Box.Text.Trim();
        if (v.Length == 0) return;
        // Apple applyFind: basım sürerken okutmalar silinmez, kuyrukta
        // bekler; basım unlock'ta eklenir
        if (closing)
        {
            searchBox.Box.Text = "";
            bekleyenOkutma.Enqueue(v);
            SetDisp("Fiş yazdırılıyor…", bekleyenOkutma.Count + " ürün sırada · fiş bitince eklenecek");
            return;
        }
        var hit = FindByCode(v);
        // When the open prompt accepts products, the prompt closes before its callback runs, and
        // the typed buffer is saved in promptYazilan.
        if (hit != null && prompt?.OnProduct != null)
        {
            searchBox.Box.Text = "";
            var p = prompt;
            prompt = null;
            promptYazilan = buf;
            buf = "";
            p.OnProduct(hit.P);
            return;
        }
        if (hit != null)
        {
            searchBox.Box.Text = "";
            Guard(() => AddProduct(hit.P, hit.Q));
            return;
        }
        // Short numeric text is handled as a keypad Enter instead of a search. For example, "12,5"
        // (4 characters) takes this path, while "1234567890" (10 characters) goes on to the
        // product search.
        if (v.Length <= 9 && v.All(c => char.IsDigit(c) || c is ',' or '.'))
        {
            Guard(() => Key("enter"));
            return;
        }
        // An empty search field gives no candidates, so the search goes straight to the "not
        // found" toast.
        List<Product> items = search.Length == 0 ? [] : GridProducts();
        if (items.Count == 1)
        {
            searchBox.Box.Text = "";
            Guard(() => AddProduct(items[0]));
            return;
        }
        // On zero matches the box is cleared. On several matches the text stays so the user can
        // pick one.
        if (items.Count == 0) searchBox.Box.Text = "";
        Toast(items.Count == 0 ? "Ürün bulunamadı: " + v : items.Count + " ürün bulundu, birini seçin.", items.Count == 0 ? BK.Warning : BK.Info);
    }
    private void Key(string k)
    {
        // Tokens of at most two digit characters, or ".", count as keypad input. Words such as
        // "b0" do not.
        if ((k.Length <= 2 && k.All(char.IsDigit)) || k == ".")
        {
            if (armKey != null) { Disarm(); IdleDisp(); }
            // The buffer is capped at 24 characters and holds at most one decimal point.
            if (buf.Length >= 24) return;
            if (k == "." && buf.Contains('.')) return;
            // Apple Key: istenen sınır aşılamaz — hata beklenmez, kutu dolmaz
            if (prompt?.EnCok is { } cap && buf + k is var deneme)
            {
                // Apple: ondalık hanesi en fazla 3 — "1,234" kabul,
                // "1,2345" iptal; ölü tuş sayacı artmaz (NumPad reset tetiklenmez)
                var nokta = deneme.IndexOf('.');
                // For example, "1.234" plus "5" gives "1.2345", with the point at index 1 and 4
                // decimals, so the key is rejected.
                if (nokta >= 0 && deneme.Length - nokta - 1 > 3) return;
                // Going over the prompt's limit marks the prompt with Tasti and drops the key.
                if (Fmt.TryNum(deneme, out var v) && v > cap) { prompt.Tasti = true; return; }
            }
            buf += k;
            RenderDisp();
        }
        else if (k == "bs")
        {
            if (armKey != null) { Disarm(); IdleDisp(); return; }
            // Backspace on an empty prompt buffer cancels the prompt. Backspace on an empty buffer
            // with no prompt clears pending quantity, price or void.
            if (prompt != null && buf.Length == 0) { CancelPrompt(); return; }
            if (buf.Length > 0) buf = buf[..^1];
            else if (pendQty != null || pendPrice != null || pendVoid != null) { ClearPend(); IdleDisp(); return; }
            RenderDisp();
        }
        else if (k == "clr")
        {
            if (armKey != null) Disarm();
            if (prompt != null) { CancelPrompt(); return; }
            buf = "";
            ClearPend();
            IdleDisp();
        }
        else if (k == "enter")
        {
            if (armKey != null && armAct != null)
            {
                // The action is copied before Disarm, so it still runs after the arm state is
                // reset.
                var a = armAct;
                Disarm();
                a();
            }
            else if (prompt != null) SubmitPrompt();
            else DoEnter();
        }
        else if (prompt != null)
        {
            // prompt açıkken dirençli kayıt tuşları (Apple parite): x →
            // miktarı uygula ve kapat; her vakada tuş yutulur
            if (k == "x" && prompt.MiktarOnay) SubmitPrompt();
        }
        else if (user != null || TestMode)
        {
            // Pressing a different command disarms the armed key. Pressing the same key again
            // leaves it armed.
            if (armKey != null && armKey != k) Disarm();
            switch (k)
            {
                case "x":
                    SetQty();
                    break;
                case "dsc":
                    Adjust(-1, true);
                    break;
                case "dtl":
                    Adjust(-1, false);
                    break;
                case "fdeg":
                    if (SelItem() == null) Toast("Önce fiyatı değişecek satırı seçin.", BK.Info);
                    else LineAction("price");
                    break;
                case "look":
                    LookPrice();
                    break;
                case "sub":
                    SubTotal();
                    break;
                case "cust":
                    CustButton();
                    break;
                case "pl":
                    if (SelItem() != null) LineAction("pl");
                    else ChoosePlasiyer();
                    break;
                case "repeat":
                    Repeat();
                    break;
                case "hold":
                    HeldMenu();
                    break;
                case "qvoid":
                    QtyVoid();
                    break;
                case "void":
                    VoidLine();
                    break;
                case "cancel":
                    CancelDoc();
                    break;
                case "price":
                    PriceMenu();
                    break;
                case "drawer":
                    Drawer();
                    break;
                case "stock":
                    StockList();
                    break;
                case "docs":
                    DocList();
                    break;
                case "ebelge":
                    EBelgeListesi();
                    break;
                case "up":
                    MoveSel(-1);
                    break;
                case "down":
                    MoveSel(+1);
                    break;
            }
        }
    }
    private void AskNum(string title, Action<decimal> cb, string init = "", decimal enCok = 9999999)
    {
        // buf dolu iken tuşla açıldıysa (Apple-parite, smoke-prompt-tus.sh):
        // tuş salt okunan displayi geçerli sanır — buf'taki sayı
        // basanın niyeti sayılsın, işlem ondan devam etsin.
        if (buf.Length > 0)
        {
            var t = TakeBuf();
            // A value already typed is used at once and no prompt opens. A cap of 9,999,999 or
            // more means no limit. For example, buf "15" with enCok 10 is dropped, and the display
            // is only redrawn.
            if (Fmt.TryNum(t, out var n) && (enCok >= 9_999_999 || n <= enCok)) { Uygula(n, t); return; }
            RenderDisp();
            return;
        }
        // EnCok is stored only for real limits, and null means uncapped.
        prompt = new PromptState
        {
            Title = title,
            EnCok = enCok < 9_999_999 ? enCok : null,
            OnEnter = Onayla
        };
        // A null init leaves the buffer empty.
        buf = init ?? "";
        RenderDisp();
        Toast(title + ": tuş takımından girip ENTER'a basın", BK.Info, 2500);
        return;

        void Uygula(decimal v, string yazilan)
        {
            promptYazilan = yazilan;
            cb(v);
        }

        void Onayla(string s)
        {
            if (s == null) return;
            // boş ENTER: init geçilmişse (indirim tutarı vb.) alanın değeri
            // korunur — Apple'daki AskDec(onEmpty:0) boş işaretini sayıya çevirir
            if (s.Length == 0 && init == null) return;
            // With the default init "", an empty Enter becomes 0. The early return only applies
            // when a caller passes null.
            if (!Fmt.TryNum(s.Length == 0 ? "0" : s, out var v)) return;
            if (prompt?.EnCok is { } cap && v > cap) return;
            cb(v);
        }
    }

    private void SubmitPrompt()
    {
        var p = prompt;
        var s = TakeBuf();
        // The prompt is cleared before the callback so the callback can open a new prompt. The
        // display is redrawn afterwards only if it did not.
        prompt = null;
        // Onay dialogları prompt kapalı iken çalışır (Apple RunModal parite)
        RenderDisp();
        p.OnEnter?.Invoke(s);
        if (prompt == null) RenderDisp();
    }
    private void CancelPrompt()
    {
        var p = prompt;
        // The prompt is cleared before OnCancel runs, and the display then returns to idle.
        prompt = null;
        buf = "";
        p?.OnCancel?.Invoke();
        IdleDisp();
    }
    private Cashier ServisKasiyeri(ServisGiris.Sonuc giris)
    {
        // A missing or failed login yields null, and no service cashier is made.
        if (giris == null || !giris.Ok) return null;
        servisKim = giris.Personel;
        // Adı Apple'daki ServisOzetView.Service/Cashier'la aynı — Z raporu,
        // EOD fatura ve satış kaydı "Fiş hangi kasiyerin adıyla kesilmiş"
        // sorgulamanda SQL'e göre eşleşmesin diye (parite koruması:
        // smoke-apple-breadth.sh)
        var gunSifresi = ServisGiris.GununSifresi();
        // The role is the first one whose All flag is set, falling back to the first role key and
        // then to "A".
        var tamRol = A.Roles.FirstOrDefault(r => r.Value.All).Key
                     ?? A.Roles.Keys.FirstOrDefault() ?? "A";
        // The cashier code is taken from the first cashier with that role, or left empty when none
        // exists.
        var k = A.Cashiers.FirstOrDefault(c => c.Role == tamRol);
        servisKasiyer = new Cashier
        {
            Name = "SERVİS",
            Pass = gunSifresi,
            Role = tamRol,
            Code = k?.Code ?? ""
        };
        return servisKasiyer;
    }

    // Apple PosView.authProceed — yetkili şifresi kutusu
    private void Perm(int n, Action act)
    {
        // Perms is read at n - 1, so n starts at 1. The PIN validator accepts any cashier's
        // password that holds permission n.
        if (A.Can(user, n) || TestMode) { act(); return; }
        ShowSheet(new PinSheet("Yetkili Şifresi", Defs.Perms[n - 1] + " için yetkili şifresi gerekiyor", v =>
            A.Cashiers.Any(c => c.Pass == v && A.Can(c, n)) ? "ok" : null, _ => act()));
    }

    // Apple PosView.authProceed(n,"service") — Triton klasik şifre parite:
    // işlemler/satır/fiyat/indirim/artı-eksi/iade ilk dokunuşta yönetici
    // şifresi ister; dükkân-geneli maske (demo/servis/zaten yetkilendirilmiş)
    private void Service(Action act)
    {
        // A successful manager PIN sets yoneticiAcik, so later calls skip the prompt until
        // ServiceExit clears it.
        if (TestMode || serviceMode || yoneticiAcik || A.TamYetkili(user)) { act(); return; }
        ShowSheet(new PinSheet("Yönetici Şifresi", "Tam yetkili kasiyerin (yönetici) şifresi gerekiyor",
            v => A.Cashiers.Any(c => c.Pass == v && A.TamYetkili(c)) ? "ok" : null,
            _ => { yoneticiAcik = true; act(); }));
    }

    // Servis akış kapısı (Apple parite: smoke-apple-service): Apple NumPad
    // klavyeli alan, biz PinSheet (6 haneli kod)
    private void ServisGir(Action act)
    {
        if (TestMode || serviceMode) { act(); return; }
        // The plain validator always rejects, so the result comes from Uzun (ServisDene). The
        // success callback casts it to ServisGiris.Sonuc. An offline login gives a warning-level
        // toast.
        ShowSheet(new PinSheet("Servis Girişi", "Telefondaki 6 haneli kodu yazın", _ => null,
            r =>
            {
                var s = (ServisGiris.Sonuc)r;
                serviceMode = true;
                servisKim = s.Personel;
                RenderTop();
                Toast("Servis modu açıldı: " + s.Personel + ". Çıkış: İşlemler → Servis Menüsü → Servis Çıkışı.",
                    s.Cevrimdisi ? BK.Warning : BK.Info, 5000);
                act();
            })
        { Uzun = ServisDene, Hane = 6 });
    }

    internal static object ServisDene(string v)
    {
        var sonuc = ServisGiris.Dene(v);
        // A successful attempt returns the Sonuc itself, and a failed one returns a PinHata with
        // its message and count.
        return sonuc.Ok ? sonuc : (object)new PinHata(sonuc.Mesaj, sonuc.Say);
    }

    internal void ServiceExit()
    {
        // Clearing both flags makes Service and ServisGir ask for a code again.
        serviceMode = false;
        yoneticiAcik = false;
        servisKim = "";
        RenderTop();
        Toast("Servis modundan çıkıldı.", BK.Success);
    }
}
