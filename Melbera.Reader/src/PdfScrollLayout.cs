/*
 * Stacks pages vertically at one zoom level and answers which pages a scroll window touches.
 * SetZoom rebuilds the page top offsets that PageBounds, PageAt and VisiblePages all read, and the
 * constructor calls it once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
namespace Melbera.Reader;

/// <summary>
/// Virtualized scroll geometry for page-continuous PDF reading. It owns only dimensions;
/// rendering callers ask for the visible pages.
/// </summary>
public sealed class PdfScrollLayout
{
    public const double PageGap = 24;
    private readonly Size[] sizes;
    private double[] tops = [];

    public double Zoom { get; private set; }
    public int Count => sizes.Length;
    public double Width { get; private set; }
    public double Height { get; private set; }

    public PdfScrollLayout(IEnumerable<Size> sizes, double zoom)
    {
        this.sizes = sizes.ToArray();
        SetZoom(zoom);
    }

    public void SetZoom(double zoom)
    {
        Zoom = zoom;
        tops = new double[Count];
        double y = 0;
        Width = Count > 0 ? sizes.Max(s => s.Width) * zoom : 0;
        for (var i = 0; i < Count; i++)
        {
            tops[i] = y;
            y += sizes[i].Height * zoom + PageGap;
        }
        // Dropping the last gap gives the total height, and Math.Max keeps an empty document at 0
        // rather than -24.
        Height = Math.Max(0, y - PageGap);
    }

    /// <summary>
    /// Centers narrower pages: with Width 600 and a page scaled to 400 wide, x is 100.
    /// </summary>
    public Rect PageBounds(int index) =>
        new((Width - sizes[index].Width * Zoom) / 2, tops[index], sizes[index].Width * Zoom, sizes[index].Height * Zoom);

    public int PageAt(double y)
    {
        if (Count == 0) return -1;
        var found = Array.BinarySearch(tops, y);
        // A miss yields the complement of the next larger top, so ~found - 1 is the page starting
        // above y, and the clamp turns a y above the first page into 0.
        return Math.Clamp(found >= 0 ? found : ~found - 1, 0, Count - 1);
    }

    public IEnumerable<int> VisiblePages(double offset, double viewport, double overscan = 80)
    {
        if (Count == 0) yield break;
        int first = PageAt(Math.Max(0, offset - overscan));
        double bottom = offset + Math.Max(1, viewport) + overscan;
        // The tops ascend, so the loop ends at the first page starting below the window.
        for (int i = first; i < Count && tops[i] <= bottom; i++) yield return i;
    }

    /// <summary>
    /// Probes a quarter of the viewport down, capped at 80.
    /// </summary>
    public int CurrentPage(double offset, double viewport) => PageAt(offset + Math.Min(80, Math.Max(0, viewport) / 4));
}
