using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Melbera.Reader;

/// <summary>
/// Draws text boxes, stamps and signatures onto their pages. Unless flattened, each page's drawing
/// is a content stream marked as the editable layer, with the page resources it added, and all
/// additions are stored as JSON in the catalog, so that PdfEditableLayers can take them off again.
/// </summary>
public static class PdfObjectWriter
{
    public static void Append(PdfDocument pdf, IReadOnlyCollection<TextAddition> targeted, List<TextAddition> all, bool flatten,
        Func<int, (double Width, double Height)> pageSize, Func<int, string?> restriction, Func<TextAddition, XPoint> origin,
        Func<StampDefinition, double, string, StampLayout> layout)
    {
        // Items on a restricted page are neither drawn nor stored.
        var stored = all.Where(item => restriction(item.Page) == null).ToArray();
        var (key, version) = PdfEditableFormat.SelectVersion(stored.Any(i => i.Stamp != null), stored.Any(i => i.Rotation != 0), stored.Any(i => i.Rotation % 90 != 0));
        foreach (var items in targeted.Where(item => restriction(item.Page) == null).GroupBy(item => item.Page))
        {
            var page = pdf.Pages[items.Key];
            var before = ResourceNames(page);
            using (var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
            {
                graphics.MultiplyTransform(VisiblePageTransform(page, pageSize(items.Key), graphics.PageSize.Height));
                foreach (var item in items) Draw(graphics, item, origin(item), layout);
            }
            if (flatten) continue;
            // XGraphics appends its drawing as the last content stream of the page.
            var layer = page.Contents.Elements.GetDictionary(page.Contents.Elements.Count - 1)!;
            layer.Elements.SetString(PdfEditableFormat.LayerKey, version);
            var added = new PdfDictionary(pdf);
            foreach (var (category, names) in ResourceNames(page))
                if (names.Except(before.GetValueOrDefault(category, [])).ToArray() is { Length: > 0 } fresh)
                    added.Elements[category] = new PdfArray(pdf, fresh.Select(name => new PdfName(name)).ToArray());
            layer.Elements[PdfEditableFormat.ResourceNamesKey] = added;
        }
        if (!flatten && stored.Length > 0) pdf.Internals.Catalog.Elements.SetString(key, PdfEditableFormat.WriteObjects(stored));
    }

    /// <summary>
    /// Maps the page as it is shown (its /Rotate applied; points from the top left, y down) onto
    /// the XGraphics space of the PDF page, whose y axis XGraphics flips with pageHeightPt.
    /// rasterBasis is the shown size in WPF pixels, 96 per inch.
    /// </summary>
    public static XMatrix VisiblePageTransform(PdfPage page, (double Width, double Height) rasterBasis, double pageHeightPt)
    {
        var box = page.EffectiveCropBoxReadOnly;
        int angle = (page.Rotate % 360 + 360) % 360;
        // Shown points per box unit, 1 unless the renderer scaled the page.
        double k = (angle is 90 or 270 ? box.Height : box.Width) / (rasterBasis.Width * 72 / 96), h = pageHeightPt;
        return angle switch
        {
            90 => new XMatrix(0, -k, k, 0, box.X1, h - box.Y1),
            180 => new XMatrix(-k, 0, 0, -k, box.X2, h - box.Y1),
            270 => new XMatrix(0, k, -k, 0, box.X2, h - box.Y2),
            _ => new XMatrix(k, 0, 0, k, box.X1, h - box.Y2),
        };
    }

    /// <summary>
    /// X and Y are the top left of the turned item's bounds; origin moves from there to where the
    /// unturned content starts.
    /// </summary>
    static void Draw(XGraphics graphics, TextAddition item, XPoint origin, Func<StampDefinition, double, string, StampLayout> layout)
    {
        var state = graphics.Save();
        graphics.TranslateTransform(item.X + origin.X, item.Y + origin.Y);
        graphics.RotateTransform(item.Rotation);
        int rgb = Convert.ToInt32(item.Color[1..], 16);
        var brush = new XSolidBrush(XColor.FromArgb(rgb >> 16, (rgb >> 8) & 255, rgb & 255));
        if (item.Stamp is { } stamp)
        {
            var artwork = layout(stamp, item.StampWidth, item.Font);
            if (stamp.IsImage)
            {
                using var image = XImage.FromStream(new MemoryStream(stamp.ReadPngBytes()));
                graphics.DrawImage(image, 0, 0, artwork.Width, artwork.Height);
            }
            // Stamp lines are centred; Y is the top of each line.
            else foreach (var line in artwork.Lines)
            {
                var font = new XFont(item.Font, line.FontSize, line.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                graphics.DrawString(line.Text, font, brush, (artwork.Width - graphics.MeasureString(line.Text, font).Width) / 2, line.Y, XStringFormats.TopLeft);
            }
        }
        else
        {
            var font = new XFont(item.Font, item.Size);
            // Lines are 1.25 × the size apart, with the baseline placed in each line as WPF does
            // for a fixed line height.
            double height = item.Size * 1.25, baseline = height * font.CellAscent / font.CellSpace;
            string[] lines = item.Text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
                graphics.DrawString(lines[i], font, brush, 0, i * height + baseline, XStringFormats.BaseLineLeft);
        }
        graphics.Restore(state);
    }

    static Dictionary<string, string[]> ResourceNames(PdfPage page) => page.Resources.Elements.Keys
        .Where(category => page.Resources.Elements.GetDictionary(category) != null)
        .ToDictionary(category => category, category => page.Resources.Elements.GetDictionary(category)!.Elements.Keys.ToArray());
}
