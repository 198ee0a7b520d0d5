namespace Melbera.Reader.Tests;

public class LinkSafetyTests
{
    [Fact]
    public void WebAddressIsAllowedWithItsDomain()
    {
        var link = LinkSafety.Analyze("https://www.Esempio.it/pagina?q=1");
        Assert.True(link.Allowed);
        Assert.Equal("www.esempio.it", link.Domain);
        Assert.Empty(link.Warnings);
    }

    [Theory]
    [InlineData("javascript:alert(1)")]
    [InlineData("https://utente:segreto@esempio.it/")]
    [InlineData("http://127.0.0.1:8080/")]
    [InlineData("https://[::1]/")]
    [InlineData("https://localhost/")]
    [InlineData("https://esempio.it/\u202Egnp.exe")]
    [InlineData("non un indirizzo")]
    public void DangerousOrLocalAddressesAreBlocked(string url)
    {
        var link = LinkSafety.Analyze(url);
        Assert.False(link.Allowed);
        Assert.False(string.IsNullOrEmpty(link.BlockReason));
    }

    [Fact]
    public void WarningsDoNotBlock()
    {
        var link = LinkSafety.Analyze("http://xn--esmpio-pya.it:8443/");
        Assert.True(link.Allowed);
        Assert.Equal(3, link.Warnings.Length);
        var mail = LinkSafety.Analyze("mailto:mario.rossi@esempio.it?subject=Ciao");
        Assert.True(mail.Allowed);
        Assert.Equal("esempio.it", mail.Domain);
        Assert.Single(mail.Warnings);
    }

    [Theory]
    [InlineData("0.0.0.0", true)]
    [InlineData("100.64.0.1", true)]
    [InlineData("169.254.10.10", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("198.18.0.1", true)]
    [InlineData("::ffff:127.0.0.1", true)]
    [InlineData("fd00::1", true)]
    [InlineData("2002:c0a8:0101::1", true)]
    [InlineData("93.184.216.34", false)]
    [InlineData("esempio.it", false)]
    public void LocalAndReservedAddressesAreRecognised(string address, bool local) =>
        Assert.Equal(local, LinkSafety.IsLocalHost(address));

    [Theory]
    [InlineData("(www.esempio.it).", "https://www.esempio.it")]
    [InlineData("https://esempio.it/a?b=1,", "https://esempio.it/a?b=1")]
    [InlineData("mario.rossi@esempio.it;", "mailto:mario.rossi@esempio.it")]
    [InlineData("esempio", null)]
    [InlineData("v.1.2.3", null)]
    [InlineData("@esempio.it", null)]
    public void PageTextWordsBecomeTargets(string word, string? target) =>
        Assert.Equal(target, LinkSafety.FindTextTarget(word));
}
