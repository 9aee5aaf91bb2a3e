/*
 * Declares a disposable hub contract: connect by name, query device details, send basket and
 * payment JSON for integer results, and raise incoming events.
 */
namespace OblaLin.Okc;

public interface ITokenHub : IDisposable
{
    bool Bagli { get; }
    string MaliNo { get; }
    (bool, string) Baglan(string firma);
    string FiscalInfo();
    int ActiveDeviceIndex();
    int SendBasket(string json);
    int SendPayment(string json);
    event Action<int, string> Gelen;
}
