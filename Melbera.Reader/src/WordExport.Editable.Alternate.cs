/*
 * Converts a PDF snapshot into a Word package written straight into a new zip archive at the
 * destination path. Each page becomes its own section holding a page-sized picture of its vector
 * artwork, any detected tables, text frames at fixed page positions and its images as anchored
 * pictures. When an OCR layout exists for a page, it supplies the words, lines, sizes and
 * baselines in place of the native text. Media parts are written while the pages are processed,
 * and the relationship, content-type, document and settings parts follow after the last page. The
 * helpers at the end turn each PDF letter's font, size, weight, slant and colour into Word run
 * properties.
 */
namespace Melbera.Reader;

using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

public static partial class WordExport {
    public static void WriteDocx(byte[] snapshot, string destination) {
        // Word export can materialize glyph-by-glyph text and rasterize images; neither
        // may ever become a way to bypass the author's PDF permissions or page scope.
        PdfPermissions.DemandContentCopy(snapshot);
        // The permission check runs before the destination archive is created, so nothing is
        // written when it does not return.
        using var document = PdfDocument.Open(snapshot);
        // ZipFile.Open in Create mode creates a new file and fails if the destination already
        // exists.
        using var zip = ZipFile.Open(destination, ZipArchiveMode.Create);
        // Each part is written and its stream disposed before the next entry is created, because a
        // zip archive in Create mode allows only one open entry at a time.
        void Xml(string name, XElement root) {
            using var stream = zip.CreateEntry(name).Open();
            new XDocument(root).Save(stream);
        }
        XElement body = new(W + "body");
        XElement rels = new XElement(XName.Get("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships"));
        // The images counter runs across all pages, so each media part name, relationship id and
        // drawing id is unique in the package; ocrTableId is passed by reference so table
        // numbering also continues from page to page.
        int images = 0, ocrTableId = 1;
        for (int index = 0; index < document.NumberOfPages; index++) {
            // PdfPig numbers pages from 1, hence index + 1.
            Page page = document.GetPage(index + 1);
            Section(page.Width, page.Height);
            // Blank words are dropped here so they never start a line or a frame group of their
            // own.
            Word[] words = [.. PdfText.Words(page).Where(word => !string.IsNullOrWhiteSpace(word.Text))];
            IPdfImage[] pageImages = [.. page.GetImages()];
            OcrWordLayout? ocr = OcrWordLayout.Create(page, words, pageImages, ref ocrTableId);
            // Native words that the OCR layout replaces are dropped from the text.
            if (ocr is not null) words = [.. words.Where(ocr.Keep)];
            List<TableGrid> tables = FindTables(page, words, ocr?.Rules(page));
            // The page's vector artwork becomes one page-sized picture anchored at the
            // page origin, underneath the positioned text frames.
            byte[]? artwork = VectorArtwork(page, tables);
            if (artwork is not null) {
                string artworkId = "image" + (++images);
                using (var stream = zip.CreateEntry("word/media/" + artworkId + ".png").Open()) stream.Write(artwork);
                rels.Add(new XElement(rels.Name.Namespace + "Relationship",
                    new XAttribute("Id", artworkId), new XAttribute("Type", R.NamespaceName + "/image"), new XAttribute("Target", "media/" + artworkId + ".png")));
                // One point is 12700 EMU, so an A4 page of 595 by 842 points gives an extent of
                // 7556500 by 10693400.
                long artworkCx = (long)Math.Round(page.Width * 12700), artworkCy = (long)Math.Round(page.Height * 12700);
                XElement pic = new(P + "pic",
                    new XElement(P + "nvPicPr", new XElement(P + "cNvPr", new XAttribute("id", images), new XAttribute("name", "Disegni della pagina")), new XElement(P + "cNvPicPr")),
                    new XElement(P + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", artworkId)), new XElement(A + "stretch", new XElement(A + "fillRect"))),
                    new XElement(P + "spPr", new XElement(A + "xfrm", new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(A + "ext", new XAttribute("cx", artworkCx), new XAttribute("cy", artworkCy))), new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))));
                body.Add(AnchorParagraph(Anchor(images, 0, 0, artworkCx, artworkCy, new XElement(A + "graphic", new XElement(A + "graphicData", new XAttribute("uri", P.NamespaceName), pic)), true)));
            }
            // Tables go into the body before the free text, and any word a table contains is left
            // out of the text frames below.
            foreach (TableGrid table in tables) body.Add(BuildTable(page, table, ocr));
            // PDF y grows upward, so sorting by bottom descending reads from the top of the page
            // down, then left to right.
            var textWords = from word in words where !tables.Any(table => table.Contains(word, page.Height)) orderby word.BoundingBox.Bottom descending, word.BoundingBox.Left ascending select word;
            List<List<Word>> lines = [];
            foreach (var word in textWords) {
                // A word joins the current line when its bottom is within max(2, 0.35 of its
                // height) of the line's first word; with a height of 20 the tolerance is 7, so
                // bottoms 700 and 695 share a line.
                if (lines.LastOrDefault() is { } line && Math.Abs(line[0].BoundingBox.Bottom - word.BoundingBox.Bottom) <= Math.Max(2, word.BoundingBox.Height * .35)) line.Add(word);
                else lines.Add([word]);
            }
            // Vision line recognition may cross a column or table boundary, which would
            // make one OCR paragraph steal another region. Split such lines by geometry.
            if (ocr is not null) lines = OcrWordLayout.Lines(textWords);
            foreach (List<Word> line in lines) {
                // A line is split at gaps wider than its font size, so each group gets its
                // own positioned frame instead of collapsing a wide gap into one space.
                List<List<Word>> groups = [];
                foreach (Word word in line.OrderBy(item => item.BoundingBox.Left)) {
                    // The gap limit is max(9, font size): with 12-point letters a gap of 10 keeps
                    // the word in the group, while a gap of 15 starts a new one.
                    if (groups.LastOrDefault() is { } group && word.BoundingBox.Left - group[^1].BoundingBox.Right <= Math.Max(9, ocr?.Size(word)
                        ?? word.Letters.Max(letter => letter.PointSize))) group.Add(word);
                    else groups.Add([word]);
                }
                foreach (List<Word> group in groups) {
                    Letter[] groupLetters = [.. group.SelectMany(word => word.Letters)];
                    // Vision words are one cross-detector line; their largest letter
                    // height is more stable than a narrow outlier in its letter hull.
                    double fontSize = Math.Max(1, ocr is null ? groupLetters.Max(letter => letter.PointSize) : group.Max(ocr.Size));
                    double left = group.Min(word => word.BoundingBox.Left);
                    // The frame is positioned by its top edge, placed 0.95 em above the baseline.
                    double top = ocr is not null ? page.Height - ocr.BaselineFromTop(group, page.Height)
                        : groupLetters.Average(letter => letter.StartBaseLine.Y);
                    // Example: page height 842, baseline 700 and size 10 give y = 842 − 700 − 9.5
                    // = 132.5 points, which is 2650 twips from the page top.
                    double y = Math.Max(0, page.Height - top - fontSize * 0.95);
                    // Native text gets 1.5 em of extra width and OCR text 2 points, so the fonts
                    // Word substitutes are less likely to wrap; a group spanning 100 to 250 at
                    // size 10 gets a width of 165 points.
                    double width = Math.Max(1, group.Max(word => word.BoundingBox.Right) - left + (ocr is null ? fontSize * 1.5 : 2));
                    XElement box = new(W + "p", new XElement(W + "pPr",
                        new XElement(W + "framePr", new XAttribute(W + "w", Twips(width)), new XAttribute(W + "h", Twips(fontSize * 1.4)),
                            new XAttribute(W + "x", Twips(left)), new XAttribute(W + "y", Twips(y)),
                            new XAttribute(W + "hAnchor", "page"), new XAttribute(W + "vAnchor", "page"),
                            new XAttribute(W + "wrap", "none"), new XAttribute(W + "hRule", "atLeast")),
                        new XElement(W + "spacing", new XAttribute(W + "before", 0), new XAttribute(W + "after", 0),
                            new XAttribute(W + "line", Twips(fontSize * 1.2)), new XAttribute(W + "lineRule", "exact"))));
                    if (ocr is not null) ocr.AppendWords(box, group);
                    else foreach (Word word in group) {
                        List<Letter> chunk = [];
                        foreach (Letter item in word.Letters) {
                            if (chunk.Count > 0 && FormatKey(item) != FormatKey(chunk[0])) { box.Add(Run(chunk, false)); chunk.Clear(); }
                            chunk.Add(item);
                        }
                        // Only a word's last run carries the trailing space, and the group's last
                        // word gets none.
                        if (chunk.Count > 0) box.Add(Run(chunk, !ReferenceEquals(word, group[^1])));
                    }
                    body.Add(box);
                }
            }
            foreach (IPdfImage image in pageImages) {
                string extension = "png";
                // Without an OCR layout this is always null, so native pages go straight to PNG
                // conversion.
                byte[]? content = ocr?.CleanImage(image, tables, page.Height);
                bool cleanScan = content is not null;
                // An image that cannot be converted to PNG is embedded as its raw
                // stream, which must then be a JPEG.
                if (content is null && !image.TryGetPng(out content)) {
                    content = image.RawMemory.ToArray();
                    // FF D8 is the JPEG start-of-image marker; any other raw stream ends the whole
                    // export with an exception.
                    if (content.Length < 2 || content[0] != 0xFF || content[1] != 0xD8)
                        throw new InvalidOperationException("Una delle immagini PDF non è convertibile in Word. Usa Esporta Adobe PDF per conservarne l’aspetto completo.");
                    extension = "jpg";
                }
                string id = "image" + (++images), part = id + "." + extension;
                using (var stream = zip.CreateEntry("word/media/" + part).Open()) stream.Write(content);
                rels.Add(new XElement(rels.Name.Namespace + "Relationship",
                    new XAttribute("Id", id),
                    new XAttribute("Type", R.NamespaceName + "/image"),
                    new XAttribute("Target", "media/" + part)));
                // The unrotated width and height are floored at 1 point so the picture extent is
                // never zero.
                double width = Math.Max(1, image.Bounds.Width), height = Math.Max(1, image.Bounds.Height);
                long cx = (long)(width * 12700), cy = (long)(height * 12700);
                // A PDF image can be rotated or mirrored: its rotation and the orientation
                // of its corners decide Word's rotation and flip.
                double dx = image.Bounds.TopRight.X - image.Bounds.TopLeft.X;
                double dy = image.Bounds.TopRight.Y - image.Bounds.TopLeft.Y;
                double vx = image.Bounds.BottomLeft.X - image.Bounds.TopLeft.X;
                double vy = image.Bounds.BottomLeft.Y - image.Bounds.TopLeft.Y;
                // A positive corner determinant marks a mirrored image, flipped vertically in Word.
                bool flipY = dx * vy - dy * vx > 0;
                // Word's rot is in 60000ths of a degree and turns the other way from PDF's y-up
                // rotation, so 90 degrees becomes −5400000.
                XElement pic = new(P + "pic",
                    new XElement(P + "nvPicPr",
                        new XElement(P + "cNvPr", new XAttribute("id", images), new XAttribute("name", id)),
                        new XElement(P + "cNvPicPr")),
                    new XElement(P + "blipFill",
                        new XElement(A + "blip", new XAttribute(R + "embed", id)),
                        new XElement(A + "stretch", new XElement(A + "fillRect"))),
                    new XElement(P + "spPr",
                        new XElement(A + "xfrm",
                            new XAttribute("rot", (int)Math.Round(-image.Bounds.Rotation * 60000)), new XAttribute("flipV", flipY ? 1 : 0),
                            new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                            new XElement(A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                        new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))));
                // The offset is taken from the centroid minus half the unrotated size, converted
                // to top-origin y, so rotation keeps the picture centred; centroid (300,500), size
                // 200 by 100 on an 842-point page gives (200, 292).
                double offsetX = image.Bounds.Centroid.X - width / 2;
                double offsetY = page.Height - image.Bounds.Centroid.Y - height / 2;
                // An image whose centre lies inside a table grid is anchored differently,
                // unless it is a cleaned OCR scan.
                bool tableRaster = tables.Any(table => image.Bounds.Centroid.X >= table.X[0] && image.Bounds.Centroid.X <= table.X[^1] && page.Height - image.Bounds.Centroid.Y >= table.Y[0] && page.Height - image.Bounds.Centroid.Y <= table.Y[^1]);
                // The table test compares the centroid with the table grid's X and Y edges, with Y
                // measured from the page top.
                body.Add(AnchorParagraph(Anchor(images, offsetX, offsetY, cx, cy, new XElement(A + "graphic",
                    new XElement(A + "graphicData", new XAttribute("uri", P.NamespaceName), pic)), cleanScan || !tableRaster)));
            }
            // Each page ends its own section so its size is kept; the last page's
            // section properties close the body.
            XElement sectionProperties = Section(page.Width, page.Height);
            if (index == document.NumberOfPages - 1) body.Add(sectionProperties);
            else body.Add(SectionBreak(sectionProperties));
        }
        // This relationship is for the document part, so its target settings.xml resolves inside
        // the word folder.
        rels.Add(new XElement(rels.Name.Namespace + "Relationship", new XAttribute("Id", "settings"),
            new XAttribute("Type", R.NamespaceName + "/settings"), new XAttribute("Target", "settings.xml")));
        XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
        // png and jpg are registered as defaults by extension to match both kinds of media part;
        // the document and settings parts are registered by explicit override.
        Xml("[Content_Types].xml", new XElement(ct + "Types",
            new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(ct + "Default", new XAttribute("Extension", "png"), new XAttribute("ContentType", "image/png")),
            new XElement(ct + "Default", new XAttribute("Extension", "jpg"), new XAttribute("ContentType", "image/jpeg")),
            new XElement(ct + "Override", new XAttribute("PartName", "/word/document.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")),
            new XElement(ct + "Override", new XAttribute("PartName", "/word/settings.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.settings+xml"))));
        // The package-level relationship is the one that points at word/document.xml as the main
        // document.
        Xml("_rels/.rels", new XElement(rels.Name,
            new XElement(rels.Name.Namespace + "Relationship", new XAttribute("Id", "document"), new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "word/document.xml"))));
        // Declaring every prefix on the root element lets the nested drawing and picture elements
        // serialize with short prefixes.
        Xml("word/document.xml", new XElement(W + "document",
            new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R), new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "pic", P), new XAttribute(XNamespace.Xmlns + "wp", D), body));
        Xml("word/_rels/document.xml.rels", rels);
        // Keep Word from recompressing the embedded pictures.
        Xml("word/settings.xml", new XElement(W + "settings", new XElement(W + "doNotAutoCompressPictures")));
    }
    private static string FontName(Letter letter) {
        // A missing font name falls back to Arial, and a subset tag of six capitals and a plus is
        // removed, so "ABCDEF+ArialMT-Bold" becomes "ArialMT-Bold".
        string name = Regex.Replace(letter.FontName ?? "Arial", "^[A-Z]{6}\\+", "");
        // Everything from a style word after a hyphen or comma to the end is cut, so
        // "TimesNewRomanPS-BoldItalicMT" becomes "TimesNewRomanPS" and then "Times New Roman".
        name = Regex.Replace(name, @"[-,](BoldItalic|BoldOblique|Bold|Italic|Oblique|Regular|Roman).*?$", "",
            RegexOptions.IgnoreCase);
        name = name switch { "ArialMT" => "Arial", "TimesNewRomanPSMT" or "TimesNewRomanPS" => "Times New Roman",
            "CourierNewPSMT" or "CourierNewPS" => "Courier New", _ => name };
        // Look up the installed family under the normalized name; otherwise keep the
        // PDF's own family name for Word.
        return FontFamilies.Value.GetValueOrDefault(Regex.Replace(name, @"[^A-Za-z0-9]", "").ToUpperInvariant(), name);
    }
    private static string Color(Letter letter) {
        // Channels in the 0 to 1 range are scaled, rounded and clamped to two hex digits; 0.5
        // rounds to 128, giving "80".
        static string Byte(double value) => ((int)Math.Clamp(Math.Round(value * 255), 0, 255)).ToString("X2");
        // A colour space that cannot be converted to RGB falls back to black.
        try { var rgb = letter.Color.ToRGBValues(); return Byte(rgb.Item1) + Byte(rgb.Item2) + Byte(rgb.Item3); }
        catch (NotSupportedException) { return "000000"; }
    }
    /// <summary>
    /// The font's own bold flag is trusted first; otherwise the font name is searched for weight
    /// words.
    /// </summary>
    private static bool Bold(Letter letter) => letter.FontDetails.IsBold || Regex.IsMatch(letter.FontName ?? "", "Bold|Black|Heavy", RegexOptions.IgnoreCase);
    private static bool Italic(Letter letter) => letter.FontDetails.IsItalic || Regex.IsMatch(letter.FontName ?? "", "Italic|Oblique", RegexOptions.IgnoreCase);
    /// <summary>
    /// Two letters share a run only when all five properties match, because Run takes every
    /// property from the chunk's first letter.
    /// </summary>
    private static string FormatKey(Letter letter) => FontName(letter) + "|" +
        letter.PointSize + "|" + Bold(letter) + "|" + Italic(letter) + "|" + Color(letter);
    private static XElement Run(List<Letter> letters, bool space) {
        Letter first = letters[0]; string font = FontName(first);
        XElement properties = new(W + "rPr",
            new XElement(W + "rFonts", new XAttribute(W + "ascii", font), new XAttribute(W + "hAnsi", font)),
            new XElement(W + "sz", new XAttribute(W + "val", (int)Math.Clamp(Math.Round(first.PointSize * 2), 2, 288))),
            new XElement(W + "color", new XAttribute(W + "val", Color(first))));
        if (Bold(first)) properties.Add(new XElement(W + "b"));
        if (Italic(first)) properties.Add(new XElement(W + "i"));
        return new XElement(W + "r", properties,
            new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"),
                XmlText(string.Concat(letters.Select(item => item.Value))) + (space ? " " : "")));
    }
    /// <summary>
    /// Twenty twips make a point, and the clamp keeps results within ±31680 twips (1584 points).
    /// </summary>
    private static int Twips(double points) => (int)Math.Clamp(Math.Round(points * 20), -31680, 31680);
}
