/*
 * Builds the borderless POS window over the primary screen around a PosView, adding a right-docked
 * SanalOkcPanel when Tanitim.Acik is true. A one-second timer calls view.Tick, forces the window
 * back to full screen and shows or hides GorevCubugu according to view.A.XV("taskbarHide"). Key
 * presses go to the view first. Closing by the user is refused while a document is open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OblaLin;

public class MainForm : Form
{
    readonly PosView view;
    CustomerDisplayForm? custForm;

    public MainForm(LocalConfig cfg)
    {
        // Pencere ve görev çubuğu aynı ikon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        if (OtoBaslat.Acik) OtoBaslat.Ayarla(true);
        Text = "OblaLin · Kasa " + cfg.KasaNo;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Falls back to the first screen when there is no primary screen.
        var scr = Screen.PrimaryScreen ?? Screen.AllScreens[0];
        Bounds = scr.Bounds;
        WindowState = FormWindowState.Maximized;
        BackColor = T.Bg;
        KeyPreview = true;

        view = new PosView(cfg, elleGiris: false) { Dock = DockStyle.Fill };

        // Tanıtım modunda sağda sanal ÖKC paneli gösterilir.
        if (Tanitim.Acik)
        {
            Text = "OblaLin · TANITIM";
            try { OblaLin.Okc.SimulatorOkc.Baslik = view.FisBasligi(); } catch { }
            var sp = new SanalOkcPanel
            {
                Dock = DockStyle.Right,
                Width = Math.Max(380, (int)(Bounds.Width * 0.34f)),
            };
            sp.XIstek = () => view.TanitimIslem("x");
            sp.ZIstek = () => view.TanitimIslem("z");
            sp.CekmeceIstek = () => view.TanitimIslem("cek");
            sp.CikisIstek = () => Close();
            Resize += (_, _) => sp.Width = Math.Max(380, (int)(ClientSize.Width * 0.34f));
            Controls.Add(sp);
        }

        Controls.Add(view);
        // Docking runs from back to front, so bringing the Fill view forward lets it take only the
        // space left of the panel.
        view.BringToFront();

        // The three Tick handlers run in the order they were added.
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (_, _) => { view.Tick(); };
        // Pencere ekran boyutundan saparsa yeniden tam ekran yapılır.
        timer.Tick += (_, _) => {
            try {
                if (WindowState == FormWindowState.Minimized) return;
                var sc = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).Bounds;
                if (Bounds == sc) return;
                Log.Write($"EKRAN: pencere {Bounds.Width}x{Bounds.Height} → ekran {sc.Width}x{sc.Height}, yeniden tam ekran");
                // Leaves the maximized state before setting the new bounds, then maximizes again.
                WindowState = FormWindowState.Normal;
                Bounds = sc;
                WindowState = FormWindowState.Maximized;
            } catch { }
        };
        timer.Start();
        Shown += (_, _) => {
            view.Start();
            if (cfg.CustomerDisplay) OpenCustomerDisplay();
        };

        // Açık belge varken kullanıcı kapatamaz.
        FormClosing += (_, e) => {
            // Only user-initiated closing is blocked, and closes for other reasons go ahead.
            if (view.HasOpenDoc && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                view.Toast("Açık belge var. Önce belgeyi tamamlayın, bekletin veya iptal edin.", BK.Warning, 5000);
            }
        };
        FormClosed += (_, _) => { GorevCubugu.Goster(); view.Shutdown(); };
        // Hides unless the window is minimized, view.A is null or the setting is "0". Any
        // exception is ignored.
        timer.Tick += (_, _) => { try { if (WindowState != FormWindowState.Minimized && view.A != null && view.A.XV("taskbarHide") != "0") GorevCubugu.Gizle(); else GorevCubugu.Goster(); } catch { } };
    }

    bool InText()
    {
        // Walks down nested containers to the innermost focused control.
        Control? c = ActiveControl;
        while (c is ContainerControl cc && cc.ActiveControl != null) c = cc.ActiveControl;
        return c is TextBoxBase;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+digit without Alt, from the top row (48–57) or the numpad (96–105), goes to
        // GizliTus, so Ctrl+NumPad7 gives 103 − 96 = 7. The key is consumed only when GizliTus
        // returns true.
        if ((keyData & Keys.Control) != 0 && (keyData & Keys.Alt) == 0){var k = keyData & Keys.KeyCode;int n=(int)k>=48&&(int)k<=57?(int)k-48:(int)k>=96&&(int)k<=105?(int)k-96:-1;if(n>=0&&view.GizliTus(n))return true;}
        if ((keyData & (Keys.Alt | Keys.Control)) == 0)
        {
            var code = keyData & Keys.KeyCode;
            if (view.HandleKey(code, InText())) return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        if (view.HandleChar(e.KeyChar, InText())) e.Handled = true;
        base.OnKeyPress(e);
    }

    public void OpenCustomerDisplay()
    {
        try
        {
            // Closing the old form fires its handler, which nulls the field before the new form is
            // assigned.
            custForm?.Close();
            custForm = new CustomerDisplayForm(view.A);
            custForm.FormClosed += (_, _) => custForm = null;
            custForm.Show();
            view.CustomerDisplay = custForm;
        }
        catch (Exception ex)
        {
            view.Toast("Müşteri ekranı açılamadı: " + ex.Message, BK.Danger, 3500);
        }
    }
}
