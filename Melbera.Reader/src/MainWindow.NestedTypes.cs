/*
 * Supplies MainWindow's private helper types and small checks: window-button icons, the tool-panel
 * expander names, records for render, prefetch, drag and full-screen state, a drop-marker adorner
 * and a bindable thumbnail item. The predicates compare stored requests with the window's current
 * page, epoch and structure revision, so a request made before any of them changed is not reused.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
namespace Melbera.Reader;

public partial class MainWindow : Window
{
    /// <summary>
    /// One square path for maximize; two overlapping squares for restore.
    /// </summary>
    private static readonly System.Windows.Media.Geometry MaximizeGeometry = System.Windows.Media.Geometry.Parse("M4,4 L20,4 L20,20 L4,20 Z");
    private static readonly System.Windows.Media.Geometry RestoreGeometry = System.Windows.Media.Geometry.Parse("M4,8 L16,8 L16,20 L4,20 Z M8,8 L8,4 L20,4 L20,16 L16,16");
    private static readonly string[] SectionNames =
    [
        "HandExpander",
        "PagesExpander",
        "RotationExpander",
        "StampsExpander",
        "SignaturesExpander",
        "ElectronicSignatureExpander",
        "TextExpander",
        "EraserExpander",
        "CodedTextsExpander",
        "FontExpander",
        "FontSizeExpander",
        "ColorExpander",
        "TextAngleExpander",
        "EditExpander",
        "SelectExpander",
        "TableExpander",
        "OcrExpander"
    ];

    /// <summary>
    /// A cached detail render is reused only if it matches the current page, view epoch and
    /// structure revision, covers the visible rect, and has at least 99% of the requested density.
    /// For example, with 2.0 requested, 1.985 passes because it is at least 1.98.
    /// </summary>
    private bool Reusable(DetailRequest? value, double density, Rect visible) => value is not null && value.Page == pageIndex && value.Epoch == viewEpoch && value.Revision == workspace.StructureRevision && value.Density >= density * .99 && value.Bounds.Contains(visible);
    /// <summary>
    /// With no displayed section, only an item whose Tag is null counts as active.
    /// </summary>
    private bool IsActiveToolItem(MenuItem item) => Equals(item.Tag, displayedToolSection?.Name);
    /// <summary>
    /// The name must resolve to an Expander; otherwise the cast or property access throws.
    /// </summary>
    private bool IsSectionExpanded(string name) => ((Expander)FindName(name)).IsExpanded;

    private sealed record FullScreenSnapshot(
        ClientState Layout,
        WindowStyle Style,
        ResizeMode Resize,
        double MinWidth,
        double MinHeight,
        WindowChrome? Chrome);

    /// <summary>
    /// WPF has no grab cursors: the pointing hand marks hand mode and the move arrows a pan in
    /// progress.
    /// </summary>
    private static class HandCursors
    {
        public static readonly System.Windows.Input.Cursor Open = System.Windows.Input.Cursors.Hand,
            Closed = System.Windows.Input.Cursors.ScrollAll;
    }

    private sealed record PagePreview(
        Grid Surface,
        System.Windows.Controls.Image Image,
        Canvas Overlay);

    private sealed record DetailRequest(
        int Page,
        int Epoch,
        int Revision,
        double Zoom,
        Rect Bounds,
        double Density);

    private sealed record PageDrag(
        Guid Owner,
        int Page,
        int Revision);

    private sealed class ThumbnailDropAdorner(UIElement element) : Adorner(element)
    {
        public double Y { get; set; }
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            var w = AdornedElement.RenderSize.Width;
            // Keeping the upper bound at 2 or more stops Math.Clamp getting min above max. On a
            // 100-high element, a Y of 150 draws at 98.
            var y = Math.Clamp(Y, 2, Math.Max(2, AdornedElement.RenderSize.Height - 2));
            // The line starts at x 6 and ends 22 short of the right edge, never left of its start.
            dc.DrawLine(new System.Windows.Media.Pen(System.Windows.Media.Brushes.RoyalBlue, 3), new Point(6, y), new Point(Math.Max(6, w - 22), y));
            dc.DrawEllipse(System.Windows.Media.Brushes.RoyalBlue, null, new Point(6, y), 3, 3);
        }
    }

    private sealed record PrefetchRequest(int Epoch, double Zoom, int Direction, int FirstVisible, int LastVisible);

    private sealed class ThumbnailItem(int page) : System.ComponentModel.INotifyPropertyChanged
    {
        private BitmapSource? image;
        public int Page { get; } = page;
        public int Number => Page + 1;
        public BitmapSource? Image
        {
            get => image;
            set
            {
                image = value;
                // Raised on every assignment, even an unchanged value.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Image)));
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
