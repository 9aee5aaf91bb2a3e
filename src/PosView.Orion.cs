namespace OblaLin;

public partial class PosView
{
    bool orionBusy;
    DateTime orionChecked;

    /// <summary>
    /// Orion verisini alır. Otomatikte (manuel=false) MESAJ.&lt;kasa&gt; dosyası izlenir, yeni komut geldiyse işlenir;
    /// servis menüsünden verilen komut (1070 ürün, 1260 reyon) doğrudan işlenir. İş arka planda yürür.
    /// </summary>
    void OrionPoll(bool manuel, string kod = "")
    {
        if (orionBusy) return;
        if (kod.Length == 0)
        {
            try { kod = Orion.Mesaj(A, cfg) ?? ""; } catch (Exception ex) { Log.Sessiz(ex); return; }
            if (kod.Length > 0) lock (cfg) cfg.Save();
            if (kod.Length == 0) return;
        }
        orionBusy = true;
        var a = A;
        if (manuel) Toast(Orion.Commands.TryGetValue(kod, out var k) ? k.Dosya + " alınıyor…" : kod, BK.Info, 2500);
        Task.Run(() =>
        {
            string sonuc; bool ok = true;
            try { sonuc = Orion.Al(kod, a, new List<string>()); }
            catch (Exception ex) { sonuc = "Orion aktarımı başarısız: " + ex.Message; ok = false; }
            Log.Write("ORION: " + sonuc);
            BeginInvoke(() =>
            {
                orionBusy = false;
                A = Repo.LoadSettings();
                LoadProducts(); RenderGrid();
                Toast(sonuc, ok ? BK.Success : BK.Danger, 6000);
            });
        });
    }
}
