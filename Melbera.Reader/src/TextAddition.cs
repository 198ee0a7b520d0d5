/*
 * Describes a text or stamp item placed on a page. Measure rotates the unrotated size from
 * RawMeasure and returns the size of the resulting bounds.
 */
namespace Melbera.Reader;

public sealed record TextAddition(int Page, double X, double Y, string Text, double Size, string Color, string Font = "Arial")
{
    /// <summary>
    /// A `with` copy keeps this Id; only newly constructed records get a new one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public StampDefinition? Stamp { get; init; }
    public double StampWidth { get; init; } = 164.40944881889766;
    public double Rotation { get; init; }
    public System.Windows.Size Measure() =>
        ObjectRotation.Bounds(RawMeasure(), Rotation).Size;

    public System.Windows.Size RawMeasure()
    {
        // When a stamp is set, its layout alone determines the size and Text is not measured.
        if (Stamp is not null)
        {
            StampLayout layout = StampArtwork.Layout(Stamp, StampWidth, Font);
            return new(layout.Width, layout.Height);
        }
        // CR characters are removed so that a CRLF pair splits into one line, not two.
        string[] lines = Text.Replace("\r", "").Split('\n');
        double width = lines.Max(line => new System.Windows.Media.FormattedText(
            line, System.Globalization.CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(Font), Size,
            System.Windows.Media.Brushes.Black, 1).WidthIncludingTrailingWhitespace);
        // The height allows 1.25 × Size per line, so 3 lines at size 12 give 45; the width never
        // drops below 4.
        return new(Math.Max(4, width), lines.Length * Size * 1.25);
    }
}
