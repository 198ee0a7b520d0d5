using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using UglyToad.PdfPig.Tokens;

namespace Melbera.Reader;

public static class PdfText
{
    /// <summary>
    /// The text page by page, each page's blocks in reading order: columns one after the other,
    /// lines from top to bottom.
    /// </summary>
    public static string Extract(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return string.Join("\n\n", document.GetPages().Select(page =>
            Words(page).Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToArray() is { Length: > 0 } words
                ? string.Join("\n", RecursiveXYCut.Instance.GetBlocks(words).Select(block => block.Text)) : ""));
    }

    /// <summary>Also finds words along turned lines, such as rotated text boxes.</summary>
    public static IEnumerable<Word> Words(Page page) => page.GetWords(NearestNeighbourWordExtractor.Instance);

    /// <summary>Pages that carry the invisible OCR text layer the workspace writes.</summary>
    public static bool HasOcr(Page page) =>
        page.Dictionary.TryGet(NameToken.Create("MelberaReaderOcr"), out StringToken marker) && marker.Data == "v1";
}
