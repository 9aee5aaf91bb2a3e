using System.IO;
using System.Media;

namespace OblaLin;

/// <summary>Kısa uyarı sesleri: bellekte üretilen 16 bit PCM WAV, çalma işi arka planda.
/// Ses seviyesi TusSesi.Seviye'dir (ayar: sesSeviye).</summary>
static class Ses
{
    /// <summary>Art arda tonlar: (frekans Hz, süre ms); frekans 0 ise sessizlik.</summary>
    public static byte[] Ton(params (int hz, int ms)[] tonlar)
    {
        const int oran = 22050;
        var ornek = new List<short>();
        float seviye = Math.Clamp(TusSesi.Seviye, 0f, 2f) * 0.35f;
        foreach (var (hz, ms) in tonlar)
        {
            int n = oran * ms / 1000;
            for (int i = 0; i < n; i++)
            {
                // Tıkırtı olmasın diye sona doğru sönümlenir
                double zarf = Math.Min(1.0, i / 60.0) * (1.0 - (double)i / n);
                double v = hz == 0 ? 0 : Math.Sin(2 * Math.PI * hz * i / oran) * zarf * seviye;
                ornek.Add((short)(Math.Clamp(v, -1, 1) * short.MaxValue));
            }
        }
        using var ms2 = new MemoryStream();
        using var w = new BinaryWriter(ms2);
        int veri = ornek.Count * 2;
        w.Write("RIFF"u8.ToArray()); w.Write(36 + veri); w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(oran); w.Write(oran * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(veri);
        foreach (var s in ornek) w.Write(s);
        w.Flush();
        return ms2.ToArray();
    }

    public static void Cal(byte[] wav)
    {
        // PlaySync sesin süresince iş parçacığını tutar: havuzdan alınırsa art arda tuş sesleri havuzu
        // doldurur, ÖKC kapanışı gibi Task.Run işleri sıra bekler. Her ses kendi iş parçacığında çalar.
        Task.Factory.StartNew(() =>
        {
            try { using var p = new SoundPlayer(new MemoryStream(wav)); p.PlaySync(); }
            catch (Exception ex) { Log.Sessiz(ex); }
        }, TaskCreationOptions.LongRunning);
    }
}

public static class TusSesi
{
    public static float Seviye = 1f;
    public static byte[] Uret() => Ses.Ton((1900, 28));
    public static void Cal() => Ses.Cal(Uret());
}

public static class HataSesi
{
    public static void Cal() => Ses.Cal(Ses.Ton((440, 160), (0, 60), (330, 260)));
}

public static class KasaSesi
{
    public static void Cal() => Ses.Cal(Ses.Ton((1320, 70), (1760, 260)));
}

public static class OdemeSesi
{
    public static void Cal() => Ses.Cal(Ses.Ton((880, 110), (1320, 180)));
}
