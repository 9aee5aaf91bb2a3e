/*
 * Opens a non-modal, topmost window that shows a saved document as the text Reports.DocText
 * produces. Its Print button sends that same text to the printer configured for the document's
 * type, and its Close button closes the window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>Kaydedilmiş belgenin düz yazı görünümü; Yazdır belgeyi türüne göre ayarlı yazıcıya basar.</summary>
public static class PrintDocView
{
    public static void Show(Doc d, Ayarlar a)
    {
        var f = new Form { Text = Defs.DocName(d.Type) + " " + Fmt.No6(d.No), StartPosition = FormStartPosition.CenterScreen,
                           Size = new Size(520, 720), FormBorderStyle = FormBorderStyle.FixedToolWindow, TopMost = true };
        var tb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                               Font = new Font("Consolas", 10f), Text = Reports.DocText(d, a).Replace("\n", "\r\n") };
        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
        var kapat = new Button { Text = "Kapat", Width = 110, Height = 34 };
        var yazdir = new Button { Text = "Yazdır", Width = 110, Height = 34 };
        kapat.Click += (_, _) => f.Close();
        yazdir.Click += (_, _) =>
        {
            // The document type chooses the printer setting key, and any other type uses prnFis. A
            // non-null result is an error message, shown while the window stays open; success
            // closes the window.
            var hata = TextSheet.PrintText(tb.Text.Replace("\r", ""), a.XV(d.Type switch { "FATURA" => "prnFatura", "IADE" => "prnIade", "IRSALIYE" => "prnIrsaliye", _ => "prnFis" }));
            if (hata != null) MessageBox.Show(f, hata, "Yazdır"); else f.Close();
        };
        // The panel flows right to left, so Close sits at the far right and Print to its left.
        alt.Controls.AddRange(new Control[] { kapat, yazdir });
        // The fill TextBox is added before the bottom panel, so the panel claims its strip at the
        // bottom and the text ends above the buttons.
        f.Controls.Add(tb);
        f.Controls.Add(alt);
        f.Show();
    }
}
