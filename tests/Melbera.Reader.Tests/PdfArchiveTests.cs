using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Melbera.Reader.Tests;

public sealed class PdfArchiveTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("melbera-archive-").FullName;
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Two pages of 96 × 48 units rendered as 1 × 2 Bgr32 pixels, red above blue, as PdfWorkspace
    /// hands them over.
    /// </summary>
    async Task<byte[]> VisualCopy(PdfArchiveProfile profile, List<(int Done, int Total)>? steps = null)
    {
        var path = Path.Combine(folder, "visiva.pdf");
        await PdfArchive.WriteVisualCopyAsync(path, profile, 2, _ => (96, 48),
            _ => Task.FromResult((1, 2, 4, new byte[] { 0, 0, 255, 0, 255, 0, 0, 0 })), steps is null ? null : new Progress(steps));
        return File.ReadAllBytes(path);
    }

    sealed class Progress(List<(int Done, int Total)> steps) : IProgress<(int Done, int Total)> { public void Report((int Done, int Total) value) => steps.Add(value); }

    static string Xmp(PdfDocument pdf) => Encoding.UTF8.GetString(pdf.Internals.Catalog.Elements.GetDictionary("/Metadata")!.Stream.UnfilteredValue);

    [Fact]
    public async Task VisualCopyIsAPdfAOfTheRenderedPages()
    {
        var steps = new List<(int Done, int Total)>();
        using var pdf = PdfReader.Open(new MemoryStream(await VisualCopy(PdfArchiveProfile.PdfA2b, steps)), PdfDocumentOpenMode.Import);
        Assert.Equal("PDF/A-2b", PdfArchive.Label(PdfArchiveProfile.PdfA2b));
        Assert.Equal([(1, 2), (2, 2)], steps);
        Assert.Contains("<pdfaid:part>2</pdfaid:part>", Xmp(pdf));
        Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", Xmp(pdf));
        var intent = pdf.Internals.Catalog.Elements.GetArray("/OutputIntents")!.Elements.GetDictionary(0)!;
        Assert.Equal("/GTS_PDFA1", intent.Elements.GetName("/S"));
        Assert.Equal(3, intent.Elements.GetDictionary("/DestOutputProfile")!.Elements.GetInteger("/N"));
        Assert.Equal(2, pdf.PageCount);
        Assert.Equal(72, pdf.Pages[1].Width.Point, 3);
        // The image holds the pixels in RGB order, top row first.
        var image = pdf.Pages[0].Resources.Elements.GetDictionary("/XObject")!.Elements.Values.OfType<PdfSharp.Pdf.Advanced.PdfReference>().Single().Value as PdfDictionary;
        Assert.Equal(new byte[] { 255, 0, 0, 0, 0, 255 }, image!.Stream.UnfilteredValue);
    }

    [Fact]
    public async Task StandardCopyDropsThePdfAIdentification()
    {
        var archive = await VisualCopy(PdfArchiveProfile.PdfA1b);
        var path = Path.Combine(folder, "standard.pdf");
        await PdfArchive.WriteStandardCopyAsync(path, archive, archive);
        var bytes = File.ReadAllBytes(path);
        Assert.Equal(-1, bytes.AsSpan().IndexOf("pdfaid"u8));
        using (var pdf = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import)) Assert.Equal(2, pdf.PageCount);
        await Assert.ThrowsAsync<InvalidOperationException>(() => PdfArchive.WriteStandardCopyAsync(path, bytes, bytes));
    }

    [Fact]
    public async Task VisualCopyOfCopyProtectedContentIsRefused()
    {
        using var pdf = new PdfDocument();
        pdf.AddPage();
        pdf.SecuritySettings.OwnerPassword = "proprietario";
        pdf.SecuritySettings.PermitExtractContent = false;
        using var stream = new MemoryStream(); pdf.Save(stream, false);
        var open = await VisualCopy(PdfArchiveProfile.PdfA1b);
        Assert.Throws<InvalidOperationException>(() => PdfArchive.DemandVisualConversion(stream.ToArray(), open));
        PdfArchive.DemandVisualConversion(open, open);
    }
}
