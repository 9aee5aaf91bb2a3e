/*
 * Declares a disposable connection contract with a connected flag, a setup call that reports
 * success and a message, and a string command call.
 */
namespace OblaLin.Okc;

public interface IHuginYazici : IDisposable
{
    bool Bagli { get; }
    (bool ok, string mesaj) Baglan(HuginAyar a);
    string Cagir(string komut, params object[] p);
}
