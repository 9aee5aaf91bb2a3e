using OblaLin.Okc;
using Xunit;

namespace OblaLin.Tests;

public class OkcTestleri
{
    [Fact]
    public void Hugin_kurulum_testi_gecer()
    {
        var (n, h) = HuginTest.Calistir();
        Assert.True(h.Count == 0, n + " kontrol: " + string.Join(" | ", h));
    }

    [Fact]
    public void Token_kurulum_testi_gecer()
    {
        var (n, h) = TokenTest.Calistir();
        Assert.True(h.Count == 0, n + " kontrol: " + string.Join(" | ", h));
    }
}
