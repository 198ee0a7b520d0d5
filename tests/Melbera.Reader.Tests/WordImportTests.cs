using System.IO.Compression;
using System.Text;
using UglyToad.PdfPig;

namespace Melbera.Reader.Tests;

public class WordImportTests
{
    /// <summary>
    /// Every test renders a PDF, so the graphics runtime is set up once before the first test runs.
    /// </summary>
    static WordImportTests() => PdfGraphicsRuntime.EnsureInitialized();

    /// <summary>Converts a Word file as DocumentSource does, in a temporary folder of its own.</summary>
    private static byte[] Word(string path)
    {
        var directory = Directory.CreateTempSubdirectory("melbera-test");
        // The folder is removed recursively even when conversion throws.
        try { return WordImport.ToPdf(path, directory.FullName); } finally { directory.Delete(true); }
    }

    private static string[] Pages(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // Each page becomes its words joined by single spaces, so assertions ignore line breaks
        // and layout.
        return [.. document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text)))];
    }

    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    [Fact]
    public void DocxGivesItsTextInOrder()
    {
        // The archive holds only word/document.xml, so conversion is expected to work from that
        // part alone.
        var path = Path.Combine(Path.GetTempPath(), $"melbera-{Guid.NewGuid():N}.docx");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("""
                <w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>
                <w:p><w:r><w:t>Verbale di riunione</w:t></w:r></w:p>
                <w:p><w:r><w:t xml:space="preserve">Decisione </w:t></w:r><w:r><w:rPr><w:b/></w:rPr><w:t>approvata</w:t></w:r><w:r><w:t xml:space="preserve"> all’unanimità.</w:t></w:r></w:p>
                <w:tbl><w:tr><w:tc><w:p><w:r><w:t>Voce</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>Importo</w:t></w:r></w:p></w:tc></w:tr></w:tbl>
                <w:p><w:r><w:t>Fine</w:t></w:r></w:p>
                </w:body></w:document>
                """);
        try
        {
            var pdf = Word(path);
            Assert.Equal(["Verbale di riunione Decisione approvata all’unanimità. Voce Importo Fine"], Pages(pdf));
            using var document = PdfDocument.Open(pdf);
            // Every letter of the bold run must use a font whose name contains "Bold".
            Assert.All(document.GetPage(1).GetWords().Single(word => word.Text == "approvata").Letters, letter => Assert.Contains("Bold", letter.FontName));
        }
        finally { File.Delete(path); }
    }

    /// <summary>The text box is stored twice, as a shape and as its fallback; the second section starts without a page break.</summary>
    [Fact]
    public void DocxLeavesTextBoxesOutAndKeepsAContinuousSectionOnThePage()
    {
        var path = Path.Combine(Path.GetTempPath(), $"melbera-{Guid.NewGuid():N}.docx");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("""
                <w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main" xmlns:mc="http://schemas.openxmlformats.org/markup-compatibility/2006"
                  xmlns:wps="http://schemas.microsoft.com/office/word/2010/wordprocessingShape" xmlns:v="urn:schemas-microsoft-com:vml"><w:body>
                <w:p><w:r><w:t xml:space="preserve">Prima </w:t></w:r><w:r><mc:AlternateContent>
                  <mc:Choice Requires="wps"><w:drawing><wps:wsp><wps:txbx><w:txbxContent><w:p><w:r><w:t>Casella</w:t></w:r></w:p></w:txbxContent></wps:txbx></wps:wsp></w:drawing></mc:Choice>
                  <mc:Fallback><w:pict><v:shape><v:textbox><w:txbxContent><w:p><w:r><w:t>Casella</w:t></w:r></w:p></w:txbxContent></v:textbox></v:shape></w:pict></mc:Fallback>
                </mc:AlternateContent></w:r><w:r><w:t>Dopo</w:t></w:r></w:p>
                <w:p><w:pPr><w:sectPr/></w:pPr></w:p>
                <w:p><w:r><w:t>Seguito</w:t></w:r></w:p>
                <w:sectPr><w:type w:val="continuous"/></w:sectPr>
                </w:body></w:document>
                """);
        // "Casella" must appear in neither form, and all three words stay on one page.
        try { Assert.Equal(["Prima Dopo Seguito"], Pages(Word(path))); }
        finally { File.Delete(path); }
    }

    /// <summary>compressed.doc is sample.doc (from LibreOffice) with its first two paragraphs moved to a code page 1252 piece.</summary>
    [Theory]
    [InlineData("sample.doc")]
    [InlineData("compressed.doc")]
    public void DocGivesItsTextWithoutFieldCodes(string name) =>
        Assert.Equal(["Relazione trimestrale Il fatturato è cresciuto del 12% a Forlì. Dettagli su il sito aggiornato."], Pages(Word(Data(name))));

    [Fact]
    public void DamagedOrProtectedWordIsRefusedInItalian()
    {
        var damaged = Path.Combine(Path.GetTempPath(), $"melbera-{Guid.NewGuid():N}.docx");
        // The bytes begin with the zip signature, so the file passes as an archive and fails only
        // when read, which exercises the damaged-document message.
        File.WriteAllBytes(damaged, Encoding.ASCII.GetBytes("PK\x03\x04 non è un archivio"));
        try { Assert.StartsWith("Impossibile leggere il documento Word.", Assert.Throws<InvalidDataException>(() => Word(damaged)).Message); }
        finally { File.Delete(damaged); }
        // Only the end is checked, since the message may carry a leading part.
        Assert.EndsWith("Il DOC è protetto da password e non può essere aperto.", Assert.Throws<InvalidDataException>(() => Word(Data("protected.doc"))).Message);
    }

    [Theory]
    [InlineData(65001)]
    [InlineData(1252)]
    public void TextGivesItsTextAndFormFeedStartsAPage(int codePage)
    {
        // Code page 1252 is available only after this provider is registered; without it
        // GetEncoding throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var path = Path.GetTempFileName();
        // The CRLF only separates words in the joined page text, while the form feed yields a
        // second page: two strings expected.
        File.WriteAllBytes(path, Encoding.GetEncoding(codePage).GetBytes("Perché così?\r\nÈ già fatto.\fSeconda pagina"));
        try { Assert.Equal(["Perché così? È già fatto.", "Seconda pagina"], Pages(TextDocuments.ToPdf(TextDocuments.Read(path)))); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void TextWithNulBytesIsRefused()
    {
        var path = Path.GetTempFileName();
        // UTF-16 puts a zero byte after each ASCII letter, so "testo" must be refused as binary.
        File.WriteAllBytes(path, Encoding.Unicode.GetBytes("testo"));
        try { Assert.StartsWith("Il file TXT contiene dati binari", Assert.Throws<InvalidDataException>(() => TextDocuments.Read(path)).Message); }
        finally { File.Delete(path); }
    }
}
