using System.Windows;

namespace Melbera.Reader;

/// <summary>
/// Quarter turns of whole pages, clockwise. Negative angles turn back, so -90 equals 270.
/// </summary>
public static class PageRotation
{
    public static int Normalize(int degrees) => (degrees % 360 + 360) % 360;

    /// <summary>
    /// Moves a rect on a page of the given size to where it lies once the page is turned; the
    /// turn itself is PageTextBounds.Rotate.
    /// </summary>
    public static Rect Bounds(Rect bounds, Size page, int degrees)
    {
        var turned = new PageTextBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height).Rotate(page.Width, page.Height, degrees);
        return new(turned.Left, turned.Top, turned.Width, turned.Height);
    }
}
