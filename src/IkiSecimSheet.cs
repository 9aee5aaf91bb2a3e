/*
 * Shows a full-screen choice between two coloured buttons, with a red title, a question and a
 * detail line painted centred above them. Both clicks go through Sec, which accepts only the first
 * choice, closes the sheet and then runs the matching action. Every key is swallowed, so one of
 * the buttons is the only way out. BirAlan and IkiAlan expose the laid-out button rectangles.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OblaLin
{
    // Tam ekran, kapatma düğmesi olmayan iki seçenekli onay ekranı; seçilen düğmenin
    // eylemi ekran kapandıktan sonra bir kez çalışır.
    public class IkiSecimSheet : Sheet
    {
        private readonly Btn _bir;
        private readonly Btn _iki;
        private readonly string _baslik;
        private readonly string _soru;
        private readonly string _ayrinti;
        private readonly Action _birAct;
        private readonly Action _ikiAct;
        /// <summary>
        /// Guards Sec so that a double click or a later call cannot close again or run a second
        /// action.
        /// </summary>
        private bool _secildi;

        public IkiSecimSheet(string baslik,
                             string soru, string ayrinti,
                             string birAd, string birAlt, string ikiAd, string ikiAlt,
                             Action bir, Action iki)
            : base(baslik)
        {
            Area = SheetArea.All;
            HideClose = true;
            BackColor = T.Bg;
            _baslik = baslik ?? "";
            _soru = soru ?? "";
            _ayrinti = ayrinti ?? "";
            _birAct = bir;
            _ikiAct = iki;
            _bir = new Btn(birAd, BK.Custom) { Sub = birAlt, CustomBack = T.C("#15803D"), FontPx = 24, SubPx = 14 };
            _iki = new Btn(ikiAd, BK.Custom) { Sub = ikiAlt, CustomBack = T.C("#B45309"), FontPx = 24, SubPx = 14 };
            _bir.Click += (s, e) => Sec(true);
            _iki.Click += (s, e) => Sec(false);
            Controls.Add(_bir);
            Controls.Add(_iki);
        }

        public void Sec(bool birinci)
        {
            if (_secildi) return;
            _secildi = true;
            // The sheet is closed before the chosen action runs; a null action just closes it.
            Close();
            var cb = birinci ? _birAct : _ikiAct;
            cb?.Invoke();
        }

        public Rectangle BirAlan => _bir.Bounds;
        public Rectangle IkiAlan => _iki.Bounds;

        protected override void LayoutBody(Rectangle r)
        {
            int bosluk = T.P(24);
            // Each button is half of the width after an 80-pixel margin and the gap, capped at 460
            // scaled pixels.
            int en = Math.Min(T.P(460), (Width - T.P(80) - bosluk) / 2);
            int hbtn = Math.Min(T.P(170), Math.Max(T.P(96), Height / 4));
            int sol = (Width - (2 * en + bosluk)) / 2;
            int yB = Height / 2 + T.P(60);
            // Keeps 40 pixels below the buttons; e.g. at scale 1 with Height 800, the height is
            // min(200, 170) = 170, yB is 460, and the 300 pixels left keep 170.
            hbtn = Math.Min(hbtn, Height - yB - T.P(40));
            _bir.SetBounds(sol, yB, en, hbtn);
            _iki.SetBounds(sol + en + bosluk, yB, en, hbtn);
        }

        // Tuşlar yutulur — iki düğmeden biri seçilmeden çıkılmaz.
        public override bool HandleKey(Keys k) => true;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            T.Hq(g);
            var cs = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // The title, question and detail blocks sit at fixed offsets above the vertical
            // centre, and the buttons start 60 pixels below it.
            int orta = Height / 2;
            using (SolidBrush bY = new SolidBrush(T.Text), bsK = new SolidBrush(T.Muted), bKI = new SolidBrush(T.Red))
            {
                g.DrawString(L.T(_baslik).ToUpper(Fmt.Tr), T.F(38, FontStyle.Bold, "Segoe UI"), bKI,
                    new RectangleF(0, orta - T.P(230), Width, T.P(70)), cs);
                g.DrawString(L.T(_soru), T.F(23, FontStyle.Bold, "Segoe UI"), bY,
                    new RectangleF(T.P(30), orta - T.P(150), Width - T.P(60), T.P(100)), cs);
                g.DrawString(L.T(_ayrinti), T.F(17), bsK,
                    new RectangleF(T.P(30), orta - T.P(44), Width - T.P(60), T.P(84)), cs);
            }
        }
    }
}
