namespace Melbera.Reader;

/// <summary>Visible text and arbitrary image bounds in unrotated PDF points.</summary>
public readonly record struct PageTextBounds(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;

    /// <summary>
    /// Edges are inclusive, so touching bounds count as containing and intersecting.
    /// </summary>
    public bool Contains(double x, double y) => x >= Left && x <= Right && y >= Top && y <= Bottom;
    public bool Intersects(PageTextBounds other) => other.Right >= Left && other.Left <= Right && other.Bottom >= Top && other.Top <= Bottom;

    /// <summary>Transform unrotated PDF point bounds to the displayed clockwise page rotation.</summary>
    public PageTextBounds Rotate(double pageWidth, double pageHeight, int degrees) => ((degrees % 360 + 360) % 360) switch
    {
        90 => new(pageHeight - Bottom, Left, Height, Width),
        180 => new(pageWidth - Right, pageHeight - Bottom, Width, Height),
        270 => new(Top, pageWidth - Right, Height, Width),
        _ => this,
    };
}

public sealed record PositionedText(string Text, PageTextBounds Bounds);
