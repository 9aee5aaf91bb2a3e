using System;
using System.Windows.Forms;

namespace OblaLin;

/// <summary>T'nin Choice'a bağlı parçası (ChoiceSheet derlemeye girince girer).</summary>
public static partial class T
{
    /// <summary>Sağ tık / uzun basış için seçenek menüsü, imlecin yerinde.</summary>
    public static void Strip(params Choice[] items)
    {
        var m = new ContextMenuStrip { Font = F(15f) };
        foreach (var c in items)
        {
            var ch = c;
            var it = new ToolStripMenuItem(L.T(ch.Text)) { Enabled = !ch.Disabled };
            it.Click += (s, e) => ch.Act?.Invoke();
            m.Items.Add(it);
        }
        m.Closed += (s, e) => m.BeginInvoke(new Action(m.Dispose));
        m.Show(Cursor.Position);
    }
}
