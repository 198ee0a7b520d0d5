/*
 * Converts a page size to bitmap pixel dimensions at a DPI, shrinking so neither side exceeds
 * maxDimension and the area stays within maxPixels.
 */
namespace Melbera.Reader;

public static class PdfPixelSizing
{
    public static (int Width, int Height) AtDpi(double width, double height, double dpi,
        int maxDimension, long maxPixels)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (!double.IsFinite(dpi) || dpi is < 72 or > 600)
            throw new ArgumentOutOfRangeException(nameof(dpi));
        if (maxDimension is < 256 or > 16_384 || maxPixels is < 65_536 or > 100_000_000)
            throw new ArgumentOutOfRangeException(nameof(maxDimension));
        // E.g. 612×792 at dpi 144, maxDimension 4096, maxPixels 10,000,000: 1.5, 5.17, 4.54, so
        // scale 1.5.
        double scale = Math.Min(dpi / 96.0, Math.Min(maxDimension / Math.Max(width, height), Math.Sqrt(maxPixels / (width * height))));
        // Floors each side, keeping at least 1: 918×1188.
        return (Math.Max(1, (int)Math.Floor(width * scale)), Math.Max(1, (int)Math.Floor(height * scale)));
    }
}
