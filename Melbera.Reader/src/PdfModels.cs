/*
 * Immutable records holding PDF link data, OCR run totals and OCR progress reports.
 */
using System.Windows;

namespace Melbera.Reader;

public sealed record PdfLink(Rect Bounds, string Target, string Label, int? DestinationPage = null);

public sealed record OcrSummary(
    int RecognizedPages,
    int SkippedPages,
    int WordCount,
    double Confidence)
{
    /// <summary>
    /// Outside the positional constructor, so set via an initializer and zero when omitted.
    /// </summary>
    public int AlreadyRecognizedPages { get; init; }

    public int ExistingTextPages { get; init; }
}

public sealed record OcrProgress(int CompletedPages, int TotalPages, int? PageNumber, string Stage);
