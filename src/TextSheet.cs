/*
 * Shows read-only text in a centered monospace box with a slim custom scrollbar, plus footer
 * buttons to copy, print, run extra actions and close. The scrollbar reads and sets the TextBox's
 * scroll position through Get/Set delegates that send window messages, and a timer keeps it in
 * sync. PrintText is static and can be used without the sheet. It prints line by line across pages
 * to the printer named by the static Printer field or an argument.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OblaLin;

public class TextSheet : Sheet
{
    /// <summary>
    /// Shared by every caller of PrintText that passes no printer.
    /// </summary>
    public static string Printer = "KASA";
    private readonly TextBox _tb;
    private readonly string _text;
    [DllImport("user32.dll")]
    private static extern int SendMessage(IntPtr h, int msg, int w, int l);
    private readonly SlimScroll _bar = new SlimScroll();

    /// <summary>
    /// Polls every 450 ms to resync the scrollbar; it is disposed along with the sheet.
    /// </summary>
    private readonly System.Windows.Forms.Timer _senk = new System.Windows.Forms.Timer { Interval = 450 };
    public TextSheet(string title, string text, List<(string text, Action act)> extra = null) : base(title)
    {
        _text = text ?? "";
        _tb = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = T.Surface,
            ForeColor = T.Text,
            ScrollBars = ScrollBars.None,
            WordWrap = false,
            Text = _text.Replace("\r", "").Replace("\n", "\r\n")
        };
        Controls.Add(_tb);
        Controls.Add(_bar);

        _bar.Get = () =>
        {
            // Reports all zeros until the TextBox has a window handle.
            if (!_tb.IsHandleCreated) return (0, 0, 0);
            // Total is the zero-based index of the last line plus 2, and view is how many
            // font-height lines fit in the box.
            int total = _tb.GetLineFromCharIndex(Math.Max(0, _tb.TextLength - 1)) + 2;
            int first = SendMessage(_tb.Handle, 0x00CE, 0, 0);
            int view = Math.Max(1, _tb.ClientSize.Height / Math.Max(1, _tb.Font.Height));
            return (first, total, view);
        };
        _bar.Set = v =>
        {
            if (!_tb.IsHandleCreated) return;
            // Scrolls by the difference between the wanted top line v and the current one, which
            // is read with message 0x00CE.
            int d = v - SendMessage(_tb.Handle, 0x00CE, 0, 0);
            SendMessage(_tb.Handle, 0x00B6, 0, d);
        };
        // Only syncs while the sheet is attached and visible.
        _senk.Tick += (_, _) => { if (Parent != null && Visible) _bar.Sync(); };
        _senk.Start();

        AddFoot("📋  Kopyala", BK.Secondary, () =>
        {
            try { Clipboard.SetText(_text); Host?.Toast("Panoya kopyalandı.", BK.Success); }
            catch (Exception ex) { ShowError(ex.Message); }
        }, w: 150);

        AddFoot("🖨  Yazdır", BK.Secondary, () =>
        {
            // Passing null makes PrintText use the static Printer setting.
            var hata = PrintText(_text, null);
            if (hata == null) Host?.Toast("Varsayılan yazıcıya gönderildi.", BK.Success);
            else ShowError(hata);
        }, w: 150);

        if (extra != null)
            foreach (var e in extra)
            {
                var act = e.act;
                AddFoot(e.text, BK.Secondary, act, w: 190);
            }
        // Closes the sheet.
        AddFoot("Tamam", BK.Primary, Close, close: true, w: 150);
    }

    /// <summary>Metni yazıcıya basar. printer verilmezse Printer alanı kullanılır;
    /// "KASA" = Windows varsayılanı, "YOK" = yazdırma kapalı. Hata olursa nedenini döner.</summary>
    public static string PrintText(string text, string printer = null)
    {
        // A null argument falls back to the static field.
        printer ??= Printer;
        if (string.Equals(printer, "YOK", StringComparison.OrdinalIgnoreCase)) return "Yazıcı ayarı: yazdırma kapalı (YOK).";
        try
        {
            var lines = (text ?? "").Replace("\r", "").Split('\n');
            // idx lives outside the PrintPage handler, so each page continues from where the last
            // one stopped.
            int idx = 0;
            using var doc = new PrintDocument();
            doc.DocumentName = "OblaLin";
            doc.PrintController = new StandardPrintController();
            // "KASA" (any case) or a blank name keeps the system default printer.
            if (!string.IsNullOrWhiteSpace(printer) && !string.Equals(printer, "KASA", StringComparison.OrdinalIgnoreCase))
                doc.PrinterSettings.PrinterName = printer;
            using var font = new Font("Consolas", 9f);
            doc.PrintPage += (s, e) =>
            {
                float y = e.MarginBounds.Top;
                var h = font.GetHeight(e.Graphics);
                // Lines are printed while another fits above the bottom margin; HasMorePages asks
                // for a further page while any remain.
                while (idx < lines.Length && y + h < e.MarginBounds.Bottom)
                {
                    e.Graphics.DrawString(lines[idx++], font, Brushes.Black, e.MarginBounds.Left, y);
                    y += h;
                }
                e.HasMorePages = idx < lines.Length;
            };
            // Checked after setup so the message can name the printer that was chosen.
            if (!doc.PrinterSettings.IsValid)
                return "Yazıcı bulunamadı: " + (string.IsNullOrWhiteSpace(printer) || printer == "KASA" ? "Windows varsayılan yazıcısı" : printer);
            doc.Print();
            // Null means success; failures come back as message text instead of exceptions.
            return null;
        }
        catch (Exception ex) { return "Yazdırılamadı: " + ex.Message; }
    }

    protected override void LayoutBody(Rectangle r)
    {
        // The box is at most 760 scaled units wide and centered in the body.
        int w = Math.Min(r.Width, T.P(760));
        _tb.Font = T.Mono(14f);
        _tb.SetBounds(r.X + (r.Width - w) / 2, r.Y, w, r.Height);
        _bar.SetBounds(_tb.Right + T.P(8), r.Y + T.P(2), _bar.Width, r.Height - T.P(4));
        _bar.Sync();
    }

    protected override void Dispose(bool disposing) { if (disposing) _senk.Dispose(); base.Dispose(disposing); }

    protected override void OnPaintBackground(PaintEventArgs e) { /* kart zemin formunun üstünde */ }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var kart = _tb.Bounds;
        // A rounded card is drawn slightly larger than the text box, around it.
        kart.Inflate(T.P(14), T.P(10));
        T.FillRound(e.Graphics, T.Surface, kart, T.P(12));
        T.DrawRound(e.Graphics, T.Border, kart, T.P(12), 1f);
    }

    public override bool HandleKey(Keys k)
    {
        // Enter closes the sheet instead of reaching the text box.
        if (k == Keys.Enter) { Close(); return true; }
        return base.HandleKey(k);
    }
}
