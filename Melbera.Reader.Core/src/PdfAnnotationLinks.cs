using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Melbera.Reader;

public sealed record PdfAnnotationLink(PageTextBounds Bounds, string Target, string Label, int? DestinationPage);

/// <summary>Link annotations of a page: web and mail addresses, and pages of the same document.</summary>
public static class PdfAnnotationLinks
{
    /// <summary>
    /// Bounds are in the visible page of basis (the rendered size, which includes the page's own
    /// /Rotate), turned clockwise by angle. Internal links whose page mapDestination drops, and
    /// actions other than URI and GoTo, are left out.
    /// </summary>
    public static IEnumerable<PdfAnnotationLink> Read(PdfDocument pdf, int page, (double Width, double Height) basis, int angle, Func<int, int?> mapDestination)
    {
        var source = pdf.Pages[page];
        var box = source.EffectiveCropBoxReadOnly;
        double left = Math.Min(box.X1, box.X2), top = Math.Max(box.Y1, box.Y2), width = Math.Abs(box.X2 - box.X1), height = Math.Abs(box.Y2 - box.Y1);
        int rotate = (source.Rotate % 360 + 360) % 360;
        // Points become basis units once the page's own rotation is applied: a 612 × 792 pt page
        // with /Rotate 90 is shown 1056 × 816.
        double scaleX = basis.Width / (rotate is 90 or 270 ? height : width), scaleY = basis.Height / (rotate is 90 or 270 ? width : height);
        var annotations = source.Elements.GetArray("/Annots");
        for (int i = 0; i < (annotations?.Elements.Count ?? 0); i++)
        {
            var annotation = annotations!.Elements.GetDictionary(i);
            if (annotation?.Elements.GetName("/Subtype") != "/Link") continue;
            var action = annotation.Elements.GetDictionary("/A");
            string? target = action?.Elements.GetName("/S") == "/URI" ? action.Elements.GetString("/URI") : null;
            int? destination = null;
            if (target is null)
            {
                var item = action is null ? annotation.Elements.GetValue("/Dest") : action.Elements.GetName("/S") == "/GoTo" ? action.Elements.GetValue("/D") : null;
                if (PageIndex(pdf, item) is not int index || mapDestination(index) is not int shown) continue;
                destination = shown;
            }
            else if (target.Length == 0) continue;
            var rect = annotation.Elements.GetRectangle("/Rect");
            var raw = new PageTextBounds(Math.Min(rect.X1, rect.X2) - left, top - Math.Max(rect.Y1, rect.Y2), Math.Abs(rect.X2 - rect.X1), Math.Abs(rect.Y2 - rect.Y1)).Rotate(width, height, rotate);
            var bounds = new PageTextBounds(raw.Left * scaleX, raw.Top * scaleY, raw.Width * scaleX, raw.Height * scaleY).Rotate(basis.Width, basis.Height, angle);
            yield return new PdfAnnotationLink(bounds, target ?? "", "Collegamento nel PDF", destination);
        }
    }

    /// <summary>
    /// The page of an explicit destination ([page /XYZ …] or a dictionary with /D) or of a named
    /// one, looked up in the catalog's /Dests dictionary or its /Names /Dests tree.
    /// </summary>
    static int? PageIndex(PdfDocument pdf, PdfItem? destination)
    {
        var catalog = pdf.Internals.Catalog;
        if (destination is PdfName name) destination = catalog.Elements.GetDictionary("/Dests")?.Elements.GetValue(name.Value);
        else if (destination is PdfString text) destination = Named(catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/Dests"), text.Value, 0);
        if (destination is PdfDictionary wrapped) destination = wrapped.Elements.GetValue("/D");
        if (destination is not PdfArray array || array.Elements.Count == 0 || array.Elements[0] is not PdfReference page) return null;
        for (int i = 0; i < pdf.PageCount; i++) if (pdf.Pages[i].Reference?.ObjectID == page.ObjectID) return i;
        return null;
    }

    static PdfItem? Named(PdfDictionary? node, string name, int depth)
    {
        if (node is null || depth > 32) return null;
        var names = node.Elements.GetArray("/Names");
        for (int i = 0; i + 1 < (names?.Elements.Count ?? 0); i += 2)
            if (names!.Elements.GetString(i) == name) return names.Elements[i + 1] is PdfReference value ? value.Value : names.Elements[i + 1];
        var kids = node.Elements.GetArray("/Kids");
        for (int i = 0; i < (kids?.Elements.Count ?? 0); i++)
            if (Named(kids!.Elements.GetDictionary(i), name, depth + 1) is { } found) return found;
        return null;
    }
}
