namespace Melbera.Reader.Tests;

public class PdfPermissionsTests
{
    [Fact]
    public void CopyForbiddenByTheAuthorIsRefused()
    {
        var locked = PdfEditableLayersTests.Document(1, pdf => { pdf.SecuritySettings.OwnerPassword = "autore"; pdf.SecuritySettings.PermitExtractContent = false; });
        Assert.False(PdfPermissions.AllowsContentCopy(locked));
        var refused = Assert.Throws<InvalidOperationException>(() => PdfPermissions.DemandContentCopy(locked));
        Assert.Equal("Il PDF non consente la copia o l’estrazione dei contenuti.", refused.Message);
        Assert.True(PdfPermissions.AllowsContentCopy(PdfEditableLayersTests.Document(1)));
    }
}
