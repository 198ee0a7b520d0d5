/*
 * Converts a PDF snapshot into a .docx package, written page by page straight into a zip archive
 * at the destination path. For each page it embeds optional vector artwork as one page-sized
 * picture, adds the tables that FindTables detects, and places the remaining words as absolutely
 * positioned frame paragraphs grouped into lines and segments. It then anchors every page image
 * and ends the page with a section sized to the page. When OcrWordLayout.Create returns a layout,
 * that layout supplies word filtering, line grouping, sizes, baselines and cleaned images in place
 * of the PDF's own letter data. The package parts are written after all pages, and media numbering
 * and relationships build up across pages.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Melbera.Reader;

public static partial class WordExport
{
    public static void WriteDocx(byte[] snapshot, string destination)
    {
        // This runs before the destination archive is created, so any exception it raises leaves
        // no file at the destination.
        PdfPermissions.DemandContentCopy(snapshot);
        using var source = PdfDocument.Open(snapshot);
        using var zip = ZipFile.Open(destination, ZipArchiveMode.Create);
        var body = new XElement(W + "body");
        var relationships = new XElement(XName.Get("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships"));
        var nextMedia = 0;
        // Passed by ref to OcrWordLayout.Create, so the counter carries on across pages.
        var nextObject = 1;
        for (var index = 0; index < source.NumberOfPages; index++)
        {
            var page = source.GetPage(index + 1);
            Section(page.Width, page.Height);
            var words = PdfText.Words(page).Where(word => !string.IsNullOrWhiteSpace(word.Text)).ToArray();
            var images = page.GetImages().ToArray();
            // A null result means the page goes through the plain text path; every later "ocr is
            // not null" branch depends on this value.
            var ocr = OcrWordLayout.Create(page, words, images, ref nextObject);
            if (ocr is not null) words = words.Where(ocr.Keep).ToArray();
            var tables = FindTables(page, words, ocr?.Rules(page));
            var artwork = VectorArtwork(page, tables);
            if (artwork is not null)
            {
                var number = ++nextMedia;
                var mediaId = $"image{number}";
                using (var stream = zip.CreateEntry($"word/media/{mediaId}.png").Open())
                    stream.Write(artwork);
                relationships.Add(new XElement(relationships.Name.Namespace + "Relationship",
                    new XAttribute("Id", mediaId), new XAttribute("Type", R.NamespaceName + "/image"),
                    new XAttribute("Target", $"media/{mediaId}.png")));
                // OOXML measures drawings in EMUs, 12700 per point; an A4 width of 595 pt becomes
                // 7,556,500.
                var width = (long)Math.Round(page.Width * 12700d);
                var height = (long)Math.Round(page.Height * 12700d);
                var drawing = new XElement(P + "pic",
                    new XElement(P + "nvPicPr", new XElement(P + "cNvPr", new XAttribute("id", number),
                        new XAttribute("name", "Disegni della pagina")), new XElement(P + "cNvPicPr")),
                    new XElement(P + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", mediaId)),
                        new XElement(A + "stretch", new XElement(A + "fillRect"))),
                    new XElement(P + "spPr", new XElement(A + "xfrm", new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                        new XElement(A + "ext", new XAttribute("cx", width), new XAttribute("cy", height))),
                        new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))));
                body.Add(AnchorParagraph(Anchor(number, 0, 0, width, height,
                    new XElement(A + "graphic", new XElement(A + "graphicData", new XAttribute("uri", P.NamespaceName), drawing)), true)));
            }
            foreach (var table in tables) body.Add(BuildTable(page, table, ocr));
            // Words inside a table are dropped here because BuildTable has already emitted them;
            // the rest are ordered top to bottom (PDF y grows upward) and then left to right.
            var free = words.Where(word => !tables.Any(table => table.Contains(word, page.Height)))
                .OrderByDescending(word => word.BoundingBox.Bottom).ThenBy(word => word.BoundingBox.Left);
            var lines = new List<List<Word>>();
            foreach (var word in free)
            {
                var line = lines.LastOrDefault();
                // A word joins the current line when its bottom lies within max(2, 35% of its
                // height) of the line's first word; for a 10 pt tall word the tolerance is 3.5, so
                // bottoms of 700 and 702.5 share a line.
                if (line is null || Math.Abs(line[0].BoundingBox.Bottom - word.BoundingBox.Bottom) > Math.Max(2, word.BoundingBox.Height * .35)) lines.Add([word]);
                else line.Add(word);
            }

            // With an OCR layout, its own line grouping replaces the one built just above.
            if (ocr is not null) lines = OcrWordLayout.Lines(free);
            foreach (var lineWords in lines)
            {
                var segments = new List<List<Word>>();
                foreach (var word in lineWords.OrderBy(word => word.BoundingBox.Left))
                {
                    var segment = segments.LastOrDefault();
                    // A horizontal gap wider than max(9, font size) starts a new segment, and each
                    // segment becomes its own frame; with a 12 pt font, a 15 pt gap splits the
                    // line and an 8 pt gap does not.
                    if (segment is null || word.BoundingBox.Left - segment[^1].BoundingBox.Right >
                        Math.Max(9, ocr?.Size(word) ?? word.Letters.Max(l => l.PointSize))) segments.Add([word]);
                    else segment.Add(word);
                }
                foreach (var segment in segments)
                {
                    var letters = segment.SelectMany(word => word.Letters).ToArray();
                    var size = Math.Max(1, ocr is null ? letters.Max(letter => letter.PointSize) : segment.Max(ocr.Size));
                    var left = segment.Min(word => word.BoundingBox.Left);
                    var baseline = ocr is null ? letters.Average(letter => letter.StartBaseLine.Y) : page.Height - ocr.BaselineFromTop(segment, page.Height);
                    // Converts the bottom-up baseline to a top-down frame origin raised by about
                    // one ascent; page height 842, baseline 700 and size 12 give top = 842 − 700 −
                    // 11.4 = 130.6 pt, or 2612 twips.
                    var top = Math.Max(0, page.Height - baseline - size * .95);
                    // Padding of 1.5 × size on PDF text keeps Word's wider font metrics from
                    // wrapping the frame; OCR segments get only 2 pt.
                    var frameWidth = Math.Max(1, segment.Max(word => word.BoundingBox.Right) - left + (ocr is null ? size * 1.5 : 2));
                    var paragraph = new XElement(W + "p", new XElement(W + "pPr",
                        new XElement(W + "framePr", new XAttribute(W + "w", Twips(frameWidth)), new XAttribute(W + "h", Twips(size * 1.4)),
                            new XAttribute(W + "x", Twips(left)), new XAttribute(W + "y", Twips(top)), new XAttribute(W + "hAnchor", "page"),
                            new XAttribute(W + "vAnchor", "page"), new XAttribute(W + "wrap", "none"), new XAttribute(W + "hRule", "atLeast")),
                        new XElement(W + "spacing", new XAttribute(W + "before", 0), new XAttribute(W + "after", 0),
                            new XAttribute(W + "line", Twips(size * 1.2)), new XAttribute(W + "lineRule", "exact"))));
                    if (ocr is not null)
                    {
                        // OCR text is written by the layout itself, so the per-letter run building
                        // below is skipped.
                        ocr.AppendWords(paragraph, segment);
                        body.Add(paragraph);
                        continue;
                    }
                    foreach (var word in segment)
                    {
                        var run = new List<Letter>();
                        foreach (var letter in word.Letters)
                        {
                            // A new run starts each time font, size, weight, slant or color
                            // changes within a word, so a word with one bold letter yields several
                            // runs.
                            if (run.Count > 0 && FormatKey(letter) != FormatKey(run[0]))
                            {
                                paragraph.Add(Run(run, false));
                                run.Clear();
                            }
                            run.Add(letter);
                        }
                        // Only the final run of a word carries the trailing space, and the last
                        // word of the segment gets none.
                        if (run.Count > 0) paragraph.Add(Run(run, word != segment[^1]));
                    }
                    body.Add(paragraph);
                }
            }

            foreach (var image in images)
            {
                var format = "png";
                // The image bytes are chosen in order: a cleaned scan from the OCR layout, then a
                // PNG conversion, then the raw stream, which is kept only if it starts with the
                // JPEG marker 0xFF 0xD8; anything else aborts the whole export.
                var imageData = ocr?.CleanImage(image, tables, page.Height);
                var isCleanedScan = imageData is not null;
                if (imageData is null && !image.TryGetPng(out imageData))
                {
                    imageData = image.RawMemory.ToArray();
                    if (imageData.Length < 2 || imageData[0] != 0xff || imageData[1] != 0xd8)
                        throw new InvalidOperationException("Una delle immagini PDF non è convertibile in Word. Usa Esporta Adobe PDF per conservarne l’aspetto completo.");
                    format = "jpg";
                }

                var number = ++nextMedia;
                var mediaId = $"image{number}";
                using (var stream = zip.CreateEntry($"word/media/{mediaId}.{format}").Open())
                    stream.Write(imageData);
                relationships.Add(new XElement(relationships.Name.Namespace + "Relationship",
                    new XAttribute("Id", mediaId), new XAttribute("Type", R.NamespaceName + "/image"),
                    new XAttribute("Target", $"media/{mediaId}.{format}")));
                var width = Math.Max(1.0, image.Bounds.Width);
                var height = Math.Max(1.0, image.Bounds.Height);
                var cx = (long)(width * 12700);
                var cy = (long)(height * 12700);
                var topEdgeX = image.Bounds.TopRight.X - image.Bounds.TopLeft.X;
                var topEdgeY = image.Bounds.TopRight.Y - image.Bounds.TopLeft.Y;
                var leftEdgeX = image.Bounds.BottomLeft.X - image.Bounds.TopLeft.X;
                var leftEdgeY = image.Bounds.BottomLeft.Y - image.Bounds.TopLeft.Y;
                // The sign of the cross product of the top and left edges shows the image's
                // orientation; an upright image in y-up space has top edge (w, 0) and left edge
                // (0, −h), giving −wh, so no flip, while a vertically mirrored placement gives a
                // positive value.
                var flipV = topEdgeX * leftEdgeY - topEdgeY * leftEdgeX > 0;
                var picture = new XElement(P + "pic",
                    new XElement(P + "nvPicPr", new XElement(P + "cNvPr", new XAttribute("id", number), new XAttribute("name", mediaId)), new XElement(P + "cNvPicPr")),
                    new XElement(P + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", mediaId)), new XElement(A + "stretch", new XElement(A + "fillRect"))),
                    new XElement(P + "spPr", new XElement(A + "xfrm", new XAttribute("rot", (int)Math.Round(-image.Bounds.Rotation * 60000)), new XAttribute("flipV", flipV ? 1 : 0),
                        new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                        new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))));
                // The offset is the centroid minus half the size, so a rotated picture stays
                // centred where the PDF placed it; y is flipped to top-down.
                var x = image.Bounds.Centroid.X - width / 2;
                var y = page.Height - image.Bounds.Centroid.Y - height / 2;
                // The first and last entries of a table's X and Y arrays serve as its outer edges,
                // compared with the centroid in top-down coordinates.
                var inTable = tables.Any(table => image.Bounds.Centroid.X >= table.X[0] && image.Bounds.Centroid.X <= table.X[^1] &&
                    page.Height - image.Bounds.Centroid.Y >= table.Y[0] && page.Height - image.Bounds.Centroid.Y <= table.Y[^1]);
                // The last Anchor argument is true for cleaned scans and for images outside every
                // table, and false for other images whose centre falls inside a table.
                body.Add(AnchorParagraph(Anchor(number, x, y, cx, cy,
                    new XElement(A + "graphic", new XElement(A + "graphicData", new XAttribute("uri", P.NamespaceName), picture)), isCleanedScan || !inTable)));
            }

            var section = Section(page.Width, page.Height);
            // In WordprocessingML the final section properties sit directly in the body, while
            // every earlier page's section must be carried by a section break.
            if (index == source.NumberOfPages - 1) body.Add(section);
            else body.Add(SectionBreak(section));
        }
        relationships.Add(new XElement(relationships.Name.Namespace + "Relationship", new XAttribute("Id", "settings"),
            new XAttribute("Type", R.NamespaceName + "/settings"), new XAttribute("Target", "settings.xml")));
        // Each call adds one zip entry, and the archive only allows entries to be written while it
        // is open in Create mode, so these parts are written before the archive is disposed.
        void Xml(string name, XElement root)
        {
            using var stream = zip.CreateEntry(name).Open();
            new XDocument(root).Save(stream);
        }
        var types = (XNamespace)"http://schemas.openxmlformats.org/package/2006/content-types";
        // The png and jpg defaults cover every media entry written above, since those are the only
        // extensions used.
        Xml("[Content_Types].xml", new XElement(types + "Types",
            new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(types + "Default", new XAttribute("Extension", "png"), new XAttribute("ContentType", "image/png")),
            new XElement(types + "Default", new XAttribute("Extension", "jpg"), new XAttribute("ContentType", "image/jpeg")),
            new XElement(types + "Override", new XAttribute("PartName", "/word/document.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")),
            new XElement(types + "Override", new XAttribute("PartName", "/word/settings.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.settings+xml"))));
        Xml("_rels/.rels", new XElement(relationships.Name,
            new XElement(relationships.Name.Namespace + "Relationship", new XAttribute("Id", "document"), new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "word/document.xml"))));
        Xml("word/document.xml", new XElement(W + "document",
            new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R), new XAttribute(XNamespace.Xmlns + "a", A),
            new XAttribute(XNamespace.Xmlns + "pic", P), new XAttribute(XNamespace.Xmlns + "wp", D), body));
        Xml("word/_rels/document.xml.rels", relationships);
        // Stops Word from recompressing the embedded page images.
        Xml("word/settings.xml", new XElement(W + "settings", new XElement(W + "doNotAutoCompressPictures")));
    }

    /// <summary>
    /// "ABCDEF+ArialMT-Bold" loses the six-letter subset prefix, then the style suffix, maps to
    /// "Arial", and is looked up as "ARIAL" in FontFamilies, with the cleaned name as the fallback;
    /// a null font name starts as "Arial".
    /// </summary>
    static string FontName(Letter letter)
    {
        var name = Regex.Replace(letter.FontName ?? "Arial", @"^[A-Z]{6}\+", "");
        name = Regex.Replace(name, @"[-,](BoldItalic|BoldOblique|Bold|Italic|Oblique|Regular|Roman).*?$", "", RegexOptions.IgnoreCase);
        name = name switch { "ArialMT" => "Arial", "TimesNewRomanPSMT" or "TimesNewRomanPS" => "Times New Roman", "CourierNewPSMT" or "CourierNewPS" => "Courier New", _ => name };
        return FontFamilies.Value.GetValueOrDefault(Regex.Replace(name, @"[^A-Za-z0-9]", "").ToUpperInvariant(), name);
    }

    /// <summary>
    /// Each channel is scaled to 0–255 and written as two hex digits, so 0.5 becomes "80"; a color
    /// that cannot be converted to RGB falls back to black.
    /// </summary>
    static string Color(Letter letter)
    {
        static string Byte(double value) => ((int)Math.Clamp(Math.Round(value * 255), 0, 255)).ToString("X2");
        try { var rgb = letter.Color.ToRGBValues(); return Byte(rgb.Item1) + Byte(rgb.Item2) + Byte(rgb.Item3); }
        catch (NotSupportedException) { return "000000"; }
    }

    /// <summary>
    /// The name test also treats Black and Heavy weights as bold, for fonts whose details do not
    /// set the flag.
    /// </summary>
    static bool Bold(Letter letter) => letter.FontDetails.IsBold ||
        Regex.IsMatch(letter.FontName ?? "", "Bold|Black|Heavy", RegexOptions.IgnoreCase);

    static bool Italic(Letter letter) => letter.FontDetails.IsItalic ||
        Regex.IsMatch(letter.FontName ?? "", "Italic|Oblique", RegexOptions.IgnoreCase);

    /// <summary>
    /// Letters share a run only if this whole string matches, and the point size is compared at
    /// full precision, so 11.99 and 12 give separate runs.
    /// </summary>
    static string FormatKey(Letter letter) =>
        FontName(letter) + "|" + letter.PointSize + "|" + Bold(letter) + "|" + Italic(letter) + "|" + Color(letter);

    /// <summary>
    /// All letters in the list share one FormatKey, so the first letter's properties describe the
    /// run; the size is stored in half-points clamped to 1–144 pt, so 10.5 pt becomes 21.
    /// </summary>
    static XElement Run(List<Letter> letters, bool space)
    {
        var first = letters[0];
        var font = FontName(first);
        var properties = new XElement(W + "rPr",
            new XElement(W + "rFonts", new XAttribute(W + "ascii", font), new XAttribute(W + "hAnsi", font)),
            new XElement(W + "sz", new XAttribute(W + "val", (int)Math.Clamp(Math.Round(first.PointSize * 2), 2, 288))),
            new XElement(W + "color", new XAttribute(W + "val", Color(first))));
        if (Bold(first)) properties.Add(new XElement(W + "b"));
        if (Italic(first)) properties.Add(new XElement(W + "i"));
        var text = XmlText(string.Concat(letters.Select(item => item.Value)));
        return new XElement(W + "r", properties, new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text + (space ? " " : "")));
    }

    /// <summary>
    /// Twenty twips per point, so 72.3 pt gives 1446; results are clamped to ±31680, that is ±1584
    /// pt.
    /// </summary>
    static int Twips(double points) => (int)Math.Clamp(Math.Round(points * 20), -31680, 31680);
}
