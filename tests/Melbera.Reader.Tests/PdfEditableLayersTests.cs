using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Melbera.Reader.Tests;

public class PdfEditableLayersTests
{
    /// <summary>A 1 × 1 PNG.</summary>
    internal const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
    internal static readonly Action<TextAddition, int> Validate = (item, count) => item.ValidateFields(count);
    internal static readonly Action<TextAddition[]> Fonts = _ => { };

    /// <summary>Letter pages, each with the line "Pagina n".</summary>
    internal static byte[] Document(int pages, Action<PdfDocument>? change = null)
    {
        PdfGraphicsRuntime.EnsureInitialized();
        using var pdf = new PdfDocument();
        for (int i = 0; i < pages; i++)
        {
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(612); page.Height = XUnit.FromPoint(792);
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawString($"Pagina {i + 1}", new XFont("Arial", 12), XBrushes.Black, 50, 50);
        }
        change?.Invoke(pdf);
        return Save(pdf);
    }

    internal static byte[] Save(PdfDocument pdf)
    {
        using var output = new MemoryStream();
        pdf.Save(output, false);
        return output.ToArray();
    }

    internal static string[] Words(byte[] pdf, int page = 1)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        return PdfText.Words(document.GetPage(page)).Select(w => w.Text).Where(text => text.Trim().Length > 0).ToArray();
    }

    /// <summary>As BuildPageOutput calls it, on letter pages shown at 816 × 1056 px.</summary>
    static byte[] Append(byte[] clean, TextAddition[] items, bool flatten = false, Func<int, string?>? restriction = null, (double, double)? shown = null)
    {
        using var pdf = PdfReader.Open(new MemoryStream(clean), PdfDocumentOpenMode.Modify);
        PdfObjectWriter.Append(pdf, items, [.. items], flatten, _ => shown ?? (816, 1056), restriction ?? (_ => null),
            item => { var turned = RotationGeometry.Bounds(100, 20, item.Rotation); return new XPoint(turned.MinimumX, turned.MinimumY); },
            (stamp, width, font) => stamp.IsImage ? new StampLayout(width, width, []) : StampLayout.MeasureText(stamp, width, (text, scale, bold) => text.Length * scale * .5));
        return Save(pdf);
    }

    [Fact]
    public void SavedAdditionsComeBackOffTheBackground()
    {
        var stamp = new StampDefinition { Name = "Timbro", Company = "Rossi Srl", Address = "Via Roma 1", PostalCode = "00100", City = "Roma", Province = "RM", VatNumber = "01234567890" };
        var logo = new StampDefinition { Name = "Logo", ImagePng = Png };
        TextAddition[] items =
        [
            new(0, 72, 72, "Prima riga\nseconda riga", 12, "#C00000"),
            new(0, 200, 300, "Inclinata", 14, "#000000", "Times New Roman") { Rotation = 30 },
            new(1, 100, 400, stamp.DisplayText, 12, "#17233B") { Stamp = stamp },
            new(1, 300, 500, "Logo", 12, "#000000") { Stamp = logo, StampWidth = 60 },
        ];
        var saved = Append(Document(2), items);
        Assert.Contains("Inclinata", Words(saved));
        Assert.Contains("Rossi", Words(saved, 2));

        var (background, read, reason, signed, allowsCopy, access, workingCopy) = PdfEditableLayers.Prepare(saved, Validate, Fonts);
        Assert.Equal(items, read);
        Assert.Equal((null, false, true, false), (reason, signed, allowsCopy, workingCopy));
        Assert.True(access is [null, null]);
        // The background carries neither the stored additions nor their drawing and resources.
        Assert.Same(background, PdfEditableLayers.Read(background, Validate, Fonts).Bytes);
        Assert.Equal(["Pagina", "1"], Words(background));
        using var pdf = PdfReader.Open(new MemoryStream(background), PdfDocumentOpenMode.Import);
        Assert.All(pdf.Pages.Cast<PdfPage>(), page => Assert.Equal(["/F0"], page.Resources.Elements.GetDictionary("/Font")!.Elements.Keys));
        Assert.Null(pdf.Pages[1].Resources.Elements.GetDictionary("/XObject")?.Elements.Keys.FirstOrDefault());
    }

    [Fact]
    public void FlattenedTextIsDrawnWithoutLayer()
    {
        var flat = Append(Document(1), [new(0, 72, 72, "Definitivo", 12, "#000000")], flatten: true);
        Assert.Contains("Definitivo", Words(flat));
        Assert.Same(flat, PdfEditableLayers.Read(flat, Validate, Fonts).Bytes);
    }

    [Fact]
    public void RestrictedPageIsNotDrawnOn()
    {
        TextAddition[] items = [new(0, 72, 72, "Libera", 12, "#000000"), new(1, 72, 72, "Vietata", 12, "#000000")];
        var saved = Append(Document(2), items, restriction: page => page == 1 ? "Pagina in sola lettura" : null);
        Assert.Equal(["Pagina", "2"], Words(saved, 2));
        Assert.Equal([items[0]], PdfEditableLayers.Read(saved, Validate, Fonts).Additions);
    }

    [Fact]
    public void LayerOfNewerReaderStaysAndLocksItsPage()
    {
        var saved = Append(Document(2), [new(1, 72, 72, "Futuro", 12, "#000000")]);
        using var pdf = PdfReader.Open(new MemoryStream(saved), PdfDocumentOpenMode.Modify);
        var catalog = pdf.Internals.Catalog.Elements;
        catalog.SetString("/MelberaReaderObjectsV5", catalog.GetString(PdfEditableFormat.CatalogKeys[0]));
        catalog.Remove(PdfEditableFormat.CatalogKeys[0]);
        var contents = pdf.Pages[1].Contents.Elements;
        contents.GetDictionary(contents.Count - 1)!.Elements.SetString(PdfEditableFormat.LayerKey, "v5");

        var (background, read, reason, _, _, access, _) = PdfEditableLayers.Prepare(Save(pdf), Validate, Fonts);
        Assert.Empty(read);
        Assert.Null(reason);
        Assert.Null(access![0]);
        Assert.Contains("versione più recente", access[1]);
        Assert.Contains("Futuro", Words(background, 2));
    }

    [Fact]
    public void InvalidLayerOpensReadOnlyAsDrawn()
    {
        var saved = Append(Document(1), [new(0, 72, 72, "Casella", 12, "#000000")]);
        var prepared = PdfEditableLayers.Prepare(saved, Validate, _ => throw new InvalidDataException("Il font «Arial» non è installato."));
        Assert.Equal((saved, "Il font «Arial» non è installato."), (prepared.Background, prepared.ReadOnlyReason));
        Assert.Empty(prepared.Items);
    }

    [Fact]
    public void TextLandsWhereItIsShownOnATurnedPage()
    {
        var turned = Document(1, pdf => { pdf.Pages[0].MediaBox = new PdfRectangle(new XPoint(10, 20), new XPoint(622, 812)); pdf.Pages[0].Rotate = 90; });
        var saved = Append(turned, [new(0, 200, 300, "Girata", 14, "#000000")], shown: (1056, 816));
        using var document = UglyToad.PdfPig.PdfDocument.Open(saved);
        var page = document.GetPage(1);
        // PdfPig reports the shown page, 792 × 612 pt, with y up. An empty crop box left by the
        // writer would move everything off it.
        var word = PdfText.Words(page).Single(w => w.Text == "Girata");
        Assert.Equal(200, word.BoundingBox.Left, 1);
        Assert.InRange(page.Height - word.BoundingBox.Bottom, 300, 300 + 14 * 1.25);
    }
}
