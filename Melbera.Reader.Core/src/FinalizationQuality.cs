/*
 * Two fixed presets pair a DPI with caps on the longest side and on the total pixel count, plus a
 * display label. FromDpi maps a DPI to one of them, and Pixels passes a page size with the
 * preset's DPI and caps to PdfPixelSizing.AtDpi.
 */
namespace Melbera.Reader;

public sealed record FinalizationQuality
{
    public static FinalizationQuality Standard { get; } = new(300, 8192, 32_000_000, "Standard · 300 DPI");
    public static FinalizationQuality High { get; } = new(600, 12000, 80_000_000, "Alta qualità · 600 DPI (consigliata)");

    /// <summary>
    /// The constructor is private, so Standard and High are the only instances and FromDpi can
    /// return them directly.
    /// </summary>
    private FinalizationQuality(int dpi, int maxDimension, long maxPixels, string label)
    {
        Dpi = dpi;
        MaxDimension = maxDimension;
        MaxPixels = maxPixels;
        Label = label;
    }

    public int Dpi { get; }
    public int MaxDimension { get; }
    public long MaxPixels { get; }
    public string Label { get; }

    /// <summary>
    /// Only 300 and 600 are accepted; any other value, such as 450, throws instead of picking the
    /// nearer preset.
    /// </summary>
    public static FinalizationQuality FromDpi(int dpi) => dpi switch
    {
        300 => Standard,
        600 => High,
        _ => throw new ArgumentOutOfRangeException(nameof(dpi), "Scegli 300 o 600 DPI."),
    };

    public (int Width, int Height) Pixels(double width, double height) =>
        PdfPixelSizing.AtDpi(width, height, Dpi, MaxDimension, MaxPixels);

    public override string ToString() => Label;
}
