/*
 * Measures the on-page size of a text addition. A stamp takes its size from the stamp layout, and
 * plain text from its widest line and its number of lines. Measure then enlarges that box to the
 * bounds of the item's rotation.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Melbera.Reader;

public static class TextAdditionRendering
{
    public static Size Measure(this TextAddition item) =>
        ObjectRotation.Bounds(item.RawMeasure(), item.Rotation).Size;

    public static Size RawMeasure(this TextAddition item)
    {
        if (item.Stamp is { } stamp)
        {
            StampLayout layout = StampArtwork.Layout(stamp, item.StampWidth, item.Font);
            return new Size(layout.Width, layout.Height);
        }

        // Removing carriage returns makes a CRLF break count as one line, and empty text still
        // gives one line.
        string[] lines = item.Text.Replace("\r", "").Split('\n');
        double width = lines.Max(line => new FormattedText(
                line, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(item.Font), item.Size, Brushes.Black, 1).WidthIncludingTrailingWhitespace);
        // For example, three lines at size 12 are 45 high. Width never drops below 4, so empty
        // text still has a width.
        return new Size(Math.Max(4, width), lines.Length * item.Size * 1.25);
    }
}
