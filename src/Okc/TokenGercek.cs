/*
 * Loads the IntegrationHub library from the program's OKC\TOKEN folder at run time and drives its
 * POSCommunication object only through reflection. Baglan loads the assembly, creates the instance
 * with getInstance and registers two callbacks; the device-state callback sets _bagli and _maliNo,
 * which Baglan then polls. Every other call goes through Cagir, and serial input from the library
 * is passed on to subscribers of Gelen.
 */
using System.Reflection;

namespace OblaLin.Okc;

/// <summary>Beko/Token yazarkasaya IntegrationHub.dll üzerinden bağlanan hub; kütüphane yansımayla yüklenir.</summary>
public class TokenGercek : ITokenHub
{
    public static string Klasor => Path.Combine(AppContext.BaseDirectory, "OKC", "TOKEN");
    public static string Dosya => Path.Combine(Klasor, "IntegrationHub.dll");

    private object? _hub;
    private Type? _tip;
    /// <summary>
    /// Written by the library's state callback and read by the polling loop in Baglan and by Bagli.
    /// </summary>
    private volatile bool _bagli;
    private volatile string _maliNo = "";

    public bool Bagli => _hub != null && _bagli;
    public string MaliNo => _maliNo;
    public event Action<int, string>? Gelen;

    private object? Cagir(string ad, params object[] p)
    {
        if (_hub == null) throw new InvalidOperationException("Token yazarkasaya bağlı değil.");
        // A method is picked by name and argument count only, the first match winning;
        // MethodInfo.Invoke wraps the method's own exceptions in a TargetInvocationException,
        // which is why callers unwrap InnerException.
        var m = _tip!.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => x.Name == ad && x.GetParameters().Length == p.Length)
            ?? throw new MissingMethodException($"IntegrationHub kütüphanesinde «{ad}» yok.");
        return m.Invoke(_hub, p);
    }

    /// <summary>Kütüphanenin geri çağırma metoduna bizim işleyicimiz, onun beklediği temsilci tipinde verilir.</summary>
    private void GeriCagirma(string ad, string isleyici)
    {
        var m = _tip!.GetMethod(ad) ?? throw new MissingMethodException($"IntegrationHub kütüphanesinde «{ad}» yok.");
        // The delegate type comes from the setter's first parameter; the private handler's
        // signature must fit it, or CreateDelegate throws.
        var t = m.GetParameters()[0].ParameterType;
        m.Invoke(_hub, new object[] { Delegate.CreateDelegate(t, this, GetType().GetMethod(isleyici, BindingFlags.NonPublic | BindingFlags.Instance)!) });
    }

    private void CihazDurumu(bool bagli, string maliNo) { _bagli = bagli; _maliNo = maliNo ?? ""; }
    /// <summary>
    /// Subscriber exceptions are logged here and never reach the library.
    /// </summary>
    private void SeriGelen(int tip, string json) { try { Gelen?.Invoke(tip, json); } catch (Exception ex) { Log.Sessiz(ex); } }

    public (bool, string) Baglan(string firma)
    {
        if (!File.Exists(Dosya))
            return (false, $"Token yazarkasa kütüphanesi bulunamadı. IntegrationHub.dll «{Klasor}» klasörüne konmalı.");
        // The library instance is created once; later calls only wait again for the device state.
        if (_hub == null)
        {
            var asm = Assembly.LoadFrom(Dosya);
            _tip = asm.GetType("IntegrationHub.POSCommunication")
                   ?? throw new TypeLoadException("IntegrationHub kütüphanesinde POSCommunication sınıfı bulunamadı.");
            _hub = _tip.GetMethod("getInstance", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, new object[] { firma });
            GeriCagirma("setDeviceStateCallback", nameof(CihazDurumu));
            GeriCagirma("setSerialInCallback", nameof(SeriGelen));
        }
        // Cihaz USB'den bağlandığında durum geri çağırması gelir
        for (int i = 0; i < 50 && !_bagli; i++) Thread.Sleep(100);
        if (!_bagli) return (false, "Token yazarkasa bağlı değil. Cihazın USB kablosunu ve açık olduğunu kontrol edin.");
        return (true, "");
    }

    public string FiscalInfo() => Convert.ToString(Cagir("getFiscalInfo")) ?? "";
    public int ActiveDeviceIndex() => Convert.ToInt32(Cagir("getActiveDeviceIndex"));
    /// <summary>Kütüphane 0 ile «gönderildi» der; sürücü 1 = gönderildi bekler.</summary>
    public int SendBasket(string json) => Convert.ToInt32(Cagir("sendBasket", json)) == 0 ? 1 : 0;
    public int SendPayment(string json) => Convert.ToInt32(Cagir("sendPayment", json));

    public void Dispose()
    {
        try { if (_hub != null) Cagir("deleteCommunication"); } catch (Exception ex) { Log.Sessiz(ex); }
        // State is reset even if deleteCommunication fails, so a later Baglan loads and creates a
        // new instance.
        _hub = null; _bagli = false;
    }
}
