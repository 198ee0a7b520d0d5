/*
 * Turns a Word document into PDF bytes by reading the DOCX package's XML directly and laying out
 * text, images and tables with PDFsharp. A legacy .doc is first converted to a DOCX file in the
 * temporary directory, so both formats go through the same ZIP path, where size and entry limits
 * are checked before a Layout instance renders it. Layout reads styles and image relationships,
 * takes the page geometry from the first sectPr, opens the first page and walks the body blocks. A
 * shared vertical cursor moves down as it goes, and new pages start when content overflows.
 * Anchored tables, framed paragraphs and page-positioned images are drawn at fixed page
 * coordinates without moving that cursor.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Melbera.Reader;

/// <summary>Converts bounded DOC and DOCX documents into PDF using a simplified layout.</summary>
public static class WordImport
{
    public const string ReadingNotice = "Word · Layout semplificato: alcuni elementi complessi non sono supportati · L’originale è conservato";
    /// <summary>
    /// The transitional WordprocessingML namespace; ReadXml renames Strict-namespace content into
    /// it, so every lookup can use this single namespace.
    /// </summary>
    internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public static byte[] ToPdf(string path, string temporaryDirectory)
    {
        // The 50 MB limit is checked against the file size on disk before any parsing.
        if (new FileInfo(path).Length > 50_000_000) throw new InvalidDataException("Il documento Word può occupare al massimo 50 MB.");
        // Registers the code-page encodings that .NET Core lacks by default, so the conversion
        // below can decode text stored in legacy code pages.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        if (Path.GetExtension(path).Equals(".doc", StringComparison.OrdinalIgnoreCase))
        {
            var converted = Path.Combine(temporaryDirectory, "legacy.docx");
            // Every failure in this block other than running out of memory, including the
            // protection check, is rethrown as one InvalidDataException whose message appends the
            // original one.
            try
            {
                using var storage = new b2xtranslator.StructuredStorage.Reader.StructuredStorageReader(path);
                using (var prefix = storage.GetStream("WordDocument"))
                {
                    // Reads the first 12 bytes of the WordDocument stream and tests the 16-bit
                    // flags word at offset 10 against mask 0x8100. If either bit is set, the file
                    // is reported as password-protected before conversion starts. The inner using
                    // closes the stream before the converter reads the storage.
                    var header = new byte[12];
                    prefix.ReadExactly(header);
                    if ((BitConverter.ToUInt16(header, 10) & 0x8100) != 0) throw new InvalidDataException("Il DOC è protetto da password e non può essere aperto.");
                }
                var doc = new b2xtranslator.DocFileFormat.WordDocument(storage);
                var output = b2xtranslator.OpenXmlLib.WordprocessingML.WordprocessingDocument.Create(converted, b2xtranslator.OpenXmlLib.OpenXmlPackage.DocumentType.Document);
                b2xtranslator.WordprocessingMLMapping.Converter.Convert(doc, output);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { throw new InvalidDataException("Impossibile leggere il DOC. Sono supportati i documenti Word 97–2003 non protetti. " + exception.Message, exception); }
            // From here on, path names the converted DOCX, so the ZIP code below serves both
            // formats.
            path = converted;
        }

        try
        {
            using var zip = ZipFile.OpenRead(path);
            // Entry lengths are the uncompressed sizes recorded in the archive, so both limits are
            // enforced before any part is inflated.
            if (zip.Entries.Count > 5000 || zip.Entries.Sum(e => e.Length) > 150_000_000) throw new InvalidDataException("Il documento Word supera i limiti di lettura (150 MB decompressi / 5000 elementi).");
            return new Layout(zip).Render();
        }
        // Only the messages thrown here pass unchanged; a file that is no ZIP archive gets the one below.
        catch (InvalidDataException exception) when (exception.Source == typeof(WordImport).Assembly.GetName().Name) { throw; }
        catch (Exception exception) when (exception is not OutOfMemoryException) { throw new InvalidDataException("Impossibile leggere il documento Word. Verifica che sia valido e non protetto da password. " + exception.Message, exception); }
    }

    /// <summary>
    /// Returns null for an absent part, so optional parts such as styles and relationships can be
    /// treated as empty. DTDs are refused, no resolver is used, and entry size and character count
    /// are both capped at 30 million. Strict OOXML names are then rewritten into the W and R
    /// namespaces used elsewhere.
    /// </summary>
    private static XElement? ReadXml(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path);
        if (entry is null) return null;
        if (entry.Length > 30_000_000) throw new InvalidDataException("Una sezione del documento Word è troppo grande.");
        using var stream = entry.Open();
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 30_000_000 };
        using var reader = XmlReader.Create(stream, settings);
        var document = XElement.Load(reader);
        foreach (var element in document.DescendantsAndSelf())
        {
            if (element.Name.NamespaceName == "http://purl.oclc.org/ooxml/wordprocessingml/main") element.Name = W + element.Name.LocalName;
            // ToArray snapshots the attributes, because the loop adds and removes attributes on
            // the same element while iterating.
            foreach (var attribute in element.Attributes().ToArray())
            {
                var ns = attribute.Name.NamespaceName;
                if (ns is "http://purl.oclc.org/ooxml/wordprocessingml/main" or "http://purl.oclc.org/ooxml/officeDocument/relationships")
                {
                    // An attribute from the Strict main namespace becomes W-qualified and one from
                    // the Strict relationships namespace becomes R-qualified; the local name and
                    // value are kept.
                    element.SetAttributeValue((ns.EndsWith("/main", StringComparison.Ordinal) ? W : R) + attribute.Name.LocalName, attribute.Value);
                    attribute.Remove();
                }
            }
        }
        return document;
    }
    private static string? Val(XElement? parent, string child) => (string?)parent?.Element(W + child)?.Attribute(W + "val");
    /// <summary>
    /// Parses with the invariant culture and rejects NaN and infinities, so null, empty, unparsable
    /// or non-finite text yields the fallback.
    /// </summary>
    private static double Number(string? text, double fallback) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : fallback;
    /// <summary>
    /// Converts a twip attribute to points. The fallback is given in points and multiplied by 20
    /// first, so it comes back unchanged: w:w="11906" gives 595.3, and a missing attribute with
    /// fallback 72 gives 1440 / 20 = 72.
    /// </summary>
    private static double Twips(XElement? parent, string attribute, double fallback) => Number((string?)parent?.Attribute(W + attribute), fallback * 20) / 20d;
    /// <summary>
    /// Layers the given property elements in order: a child from a later element replaces an
    /// earlier child with the same name, and nulls are skipped. Children are copied, so the sources
    /// stay unchanged. With base style first and direct formatting last, the direct values win.
    /// </summary>
    private static XElement Merge(string name, params XElement?[] values)
    {
        var result = new XElement(W + name);
        foreach (var value in values.Where(v => v is not null))
            foreach (var child in value!.Elements())
            {
                result.Elements(child.Name).Remove();
                result.Add(new XElement(child));
            }
        return result;
    }

    /// <summary>
    /// Immutable run formatting, with size in points and color as six hex digits; Apply returns a
    /// new Style layered with an rPr element.
    /// </summary>
    private sealed record Style(string Font, double Size, bool Bold, bool Italic, bool Underline, string Color)
    {
        public static Style Default => new("Calibri", 11, false, false, false, "000000");
        public Style Apply(XElement? properties)
        {
            // A toggle element with no w:val, or with any value other than "0", "false" or "off",
            // turns the flag on; an absent element keeps the current value.
            bool Flag(string name, bool current) { var e = properties?.Element(W + name); return e is null ? current : (string?)e.Attribute(W + "val") is not ("0" or "false" or "off"); }
            string font = (string?)properties?.Element(W + "rFonts")?.Attribute(W + "ascii") ?? (string?)properties?.Element(W + "rFonts")?.Attribute(W + "hAnsi") ?? Font;
            string? color = Val(properties, "color");
            // w:sz is in half-points, so sz="24" gives 12 points. The fallback is doubled to
            // cancel the halving, and the result is clamped to 1..144.
            double size = Math.Clamp(Number(Val(properties, "sz"), Size * 2) / 2, 1, 144);
            var underline = properties?.Element(W + "u");
            // An underline element counts unless its w:val is "none". A color that is not exactly
            // six hex digits, such as "auto", keeps the current color.
            return new(font, size, Flag("b", Bold), Flag("i", Italic), underline is null ? Underline : (string?)underline.Attribute(W + "val") != "none", color is not null && Regex.IsMatch(color, "^[0-9A-Fa-f]{6}$") ? color : Color);
        }
        public XFont MakeFont()
        {
            var style = (Bold ? XFontStyleEx.Bold : 0) | (Italic ? XFontStyleEx.Italic : 0) | (Underline ? XFontStyleEx.Underline : 0);
            // If the named font fails with these exception types, Arial with the same size and
            // style is used.
            try { return new XFont(Font, Size, style); } catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { return new XFont("Arial", Size, style); }
        }
    }

    /// <summary>
    /// One unit of paragraph content: a text fragment, a break (Page set for a page break), or an
    /// image. An image carries its size in points, page-anchored X and Y in points, rotation in
    /// degrees and flips.
    /// </summary>
    private sealed record Token(string Text, Style Style, bool Break = false, bool Page = false,
        byte[]? Image = null, double Width = 0, double Height = 0, double? X = null, double? Y = null, double Rotation = 0, bool FlipH = false, bool FlipV = false);
    /// <summary>
    /// A token after measuring, with its font and width in points. Line holds one output line and
    /// its height, and Page on a Line requests a new page after drawing it.
    /// </summary>
    private sealed record Piece(Token Token, XFont Font, double Width);
    private sealed record Line(List<Piece> Pieces, double Height, bool Page = false);

    /// <summary>
    /// Holds the state of one render: the PDF, the current page's graphics, page size and margins
    /// in points, the cursor y, styles by id and image part paths by relationship id. Render
    /// disposes the PDF at the end, so an instance renders once.
    /// </summary>
    private sealed class Layout(ZipArchive zip)
    {
        private readonly ZipArchive zip = zip;
        private readonly PdfDocument pdf = new();
        private XGraphics? graphics;
        private readonly Dictionary<string, XElement> styles = new();
        private readonly Dictionary<string, string> images = new();
        private Style defaults = Style.Default;
        /// <summary>
        /// Defaults are an A4 page with one-inch margins, in points, until Section overrides them;
        /// y is the top of the next line on the current page.
        /// </summary>
        private double width = 595.3, height = 841.9, left = 72, right = 72, top = 72, bottom = 72, y;

        public byte[] Render()
        {
            try
            {
                var body = ReadXml(zip, "word/document.xml")?.Element(W + "body") ?? throw new InvalidDataException("DOCX non valido: manca il corpo del documento.");
                var stylesXml = ReadXml(zip, "word/styles.xml");
                if (stylesXml is not null)
                {
                    // Document defaults apply first, then the default paragraph style's rPr, which
                    // therefore overrides them for every run.
                    defaults = defaults.Apply(stylesXml.Element(W + "docDefaults")?.Element(W + "rPrDefault")?.Element(W + "rPr"));
                    foreach (var style in stylesXml.Elements(W + "style")) if ((string?)style.Attribute(W + "styleId") is { } id) styles[id] = style;
                    var normal = stylesXml.Elements(W + "style").FirstOrDefault(e => (string?)e.Attribute(W + "type") == "paragraph" && (string?)e.Attribute(W + "default") == "1");
                    if (normal is not null) defaults = defaults.Apply(Properties((string?)normal.Attribute(W + "styleId"), "rPr"));
                }
                foreach (var relationship in ReadXml(zip, "word/_rels/document.xml.rels")?.Elements() ?? [])
                {
                    var target = (string?)relationship.Attribute("Target"); var id = (string?)relationship.Attribute("Id");
                    // Keeps only internal relationships whose type ends in "/image".
                    if (id is null || target is null || (string?)relationship.Attribute("TargetMode") == "External" || ((string?)relationship.Attribute("Type"))?.EndsWith("/image", StringComparison.Ordinal) != true) continue;
                    // Targets resolve against a base URI whose path is /word/document.xml, so
                    // "media/a.png" maps to "word/media/a.png" and "../media/a.png" to
                    // "media/a.png". An absolute target on another host is dropped, and percent
                    // escapes are decoded to match ZIP entry names.
                    var uri = new Uri(new Uri("https://document.example/word/document.xml"), target);
                    if (uri.Host == "document.example") images[id] = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
                }
                // Order matters. Geometry must be set before Page creates the first page, and that
                // page must exist before Blocks, because text measurement uses its graphics. The
                // first sectPr in document order may belong to a paragraph. Graphics are disposed
                // before saving.
                Section(body.Descendants(W + "sectPr").FirstOrDefault()); Page(); Blocks(body.Elements()); graphics?.Dispose(); graphics = null;
                using var stream = new MemoryStream(); pdf.Save(stream, false); return stream.ToArray();
            }
            finally { graphics?.Dispose(); pdf.Dispose(); }
        }
        /// <summary>
        /// A missing pgSz or pgMar value keeps the current one. Each page side is clamped to
        /// 100..2000 points, and each margin to a third of the dimension it reduces.
        /// </summary>
        private void Section(XElement? section)
        {
            if (section is null) return;
            var size = section.Element(W + "pgSz"); var margin = section.Element(W + "pgMar");
            width = Math.Clamp(Twips(size, "w", width), 100, 2000); height = Math.Clamp(Twips(size, "h", height), 100, 2000);
            left = Math.Clamp(Twips(margin, "left", left), 0, width / 3); right = Math.Clamp(Twips(margin, "right", right), 0, width / 3);
            top = Math.Clamp(Twips(margin, "top", top), 0, height / 3); bottom = Math.Clamp(Twips(margin, "bottom", bottom), 0, height / 3);
        }
        /// <summary>
        /// Disposes the previous page's graphics, adds a page at the current size and resets y to
        /// the top margin. Exceeding 1000 pages aborts the render.
        /// </summary>
        private void Page()
        {
            graphics?.Dispose(); if (pdf.PageCount >= 1000) throw new InvalidDataException("Il documento supera il limite di 1000 pagine.");
            var page = pdf.AddPage(); page.Width = XUnit.FromPoint(width); page.Height = XUnit.FromPoint(height);
            graphics = XGraphics.FromPdfPage(page); y = top;
        }
        /// <summary>
        /// Breaks the page only if the space does not fit and the page already has content. On a
        /// fresh page, an oversized item is drawn anyway, so it cannot open pages endlessly.
        /// </summary>
        private void Ensure(double space) { if (y + space > height - bottom && y > top) Page(); }
        /// <summary>
        /// Walks the basedOn chain first so a derived style overrides its base. Unknown ids give
        /// null; seen stops cycles and cuts chains longer than 32 styles.
        /// </summary>
        private XElement? Properties(string? id, string name, HashSet<string>? seen = null)
        {
            if (id is null || !styles.TryGetValue(id, out var style)) return null;
            seen ??= new(); if (!seen.Add(id) || seen.Count > 32) return null;
            return Merge(name, Properties(Val(style, "basedOn"), name, seen), style.Element(W + name));
        }

        /// <summary>
        /// Body children other than paragraphs, tables and block content controls, including
        /// sectPr, are skipped.
        /// </summary>
        private void Blocks(IEnumerable<XElement> elements)
        {
            foreach (var element in elements)
            {
                if (element.Name == W + "p") Paragraph(element);
                else if (element.Name == W + "tbl") Table(element);
                else if (element.Name == W + "sdt") Blocks(element.Element(W + "sdtContent")?.Elements() ?? []);
            }
        }

        /// <summary>
        /// Uses every run under the paragraph, including runs inside hyperlinks or inserted
        /// revisions. Formatting layers defaults, the paragraph style's rPr, the run's character
        /// style and the direct rPr, in that order.
        /// </summary>
        private List<Token> Tokens(XElement paragraph)
        {
            var result = new List<Token>();
            var paragraphStyle = defaults.Apply(Properties(Val(paragraph.Element(W + "pPr"), "pStyle"), "rPr"));
            // Runs inside deleted revisions and text boxes are skipped.
            foreach (var run in paragraph.Descendants(W + "r").Where(r => !r.Ancestors(W + "del").Any() && !r.Ancestors(W + "txbxContent").Any()))
            {
                var raw = run.Element(W + "rPr");
                // A vanish element hides the run unless its w:val is "0" or "false".
                if (raw?.Element(W + "vanish") is { } vanish && (string?)vanish.Attribute(W + "val") is not ("0" or "false")) continue;
                var style = paragraphStyle.Apply(Properties(Val(raw, "rStyle"), "rPr")).Apply(raw);
                foreach (var item in run.Elements())
                {
                    // A tab becomes four spaces; br and cr become break tokens, and only
                    // type="page" marks a page break.
                    if (item.Name == W + "t") result.Add(new(item.Value, style));
                    else if (item.Name == W + "tab") result.Add(new("    ", style));
                    else if (item.Name == W + "br" || item.Name == W + "cr") result.Add(new("", style, true, (string?)item.Attribute(W + "type") == "page"));
                    else if (item.Name == W + "drawing" || item.Name == W + "pict")
                    {
                        // The relationship id comes from a DrawingML blip r:embed, or else from a
                        // VML imagedata r:id.
                        var relationship = (string?)item.Descendants().FirstOrDefault(e => e.Name.LocalName == "blip")?.Attribute(R + "embed")
                            ?? (string?)item.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("imagedata", StringComparison.OrdinalIgnoreCase))?.Attribute(R + "id");
                        // Ids not in the image map, or without a ZIP entry, produce no token.
                        if (relationship is not null && images.TryGetValue(relationship, out var part) && zip.GetEntry(part) is { } entry)
                        {
                            if (entry.Length > 30_000_000) throw new InvalidDataException("Un’immagine nel documento Word supera il limite di 30 MB.");
                            using var source = entry.Open(); using var buffer = new MemoryStream(); source.CopyTo(buffer);
                            var ext = item.Descendants().FirstOrDefault(e => e.Name.LocalName == "extent");
                            var shapeStyle = (string?)item.Descendants().FirstOrDefault(e => e.Name.LocalName == "shape")?.Attribute("style") ?? "";
                            var anchor = item.Descendants().FirstOrDefault(e => e.Name.LocalName == "anchor");
                            var transform = item.Descendants().FirstOrDefault(e => e.Name.LocalName == "xfrm");
                            // DrawingML rot is in 60,000ths of a degree, so rot="5400000" gives
                            // 90.
                            var rotation = Number((string?)transform?.Attribute("rot"), 0) / 60_000;
                            // Extent cx and cy are in EMU, 12,700 per point, so cx="1905000" gives
                            // 150 points. Without an extent, the VML shape style supplies the
                            // size, and a size of 0 later means the image's own size.
                            result.Add(new("", style, Image: buffer.ToArray(),
                                Width: ext is not null ? Number((string?)ext.Attribute("cx"), 0) / 12_700 : Dimension("width"),
                                Height: ext is not null ? Number((string?)ext.Attribute("cy"), 0) / 12_700 : Dimension("height"),
                                X: Position("positionH"), Y: Position("positionV"), Rotation: rotation,
                                FlipH: (string?)transform?.Attribute("flipH") is "1" or "true", FlipV: (string?)transform?.Attribute("flipV") is "1" or "true"));

                            // Converts a VML width or height to points, e.g. "width:2in" gives
                            // 144; with no match, the result is 0.
                            double Dimension(string property)
                            {
                                var match = Regex.Match(shapeStyle, @"(?:^|;)\s*" + property + @":\s*([\d.]+)(pt|in|cm|mm|px)", RegexOptions.IgnoreCase);
                                var unit = match.Groups[2].Value.ToLowerInvariant() switch { "in" => 72, "cm" => 28.346456692913385, "mm" => 2.834645669291339, "px" => 0.75, _ => 1d };
                                return Number(match.Groups[1].Value, 0) * unit;
                            }

                            // Gives points only for a page-relative positionH or positionV with a
                            // posOffset in EMU; null keeps the image in the text flow.
                            double? Position(string axis)
                            {
                                var relative = anchor?.Elements().FirstOrDefault(e => e.Name.LocalName == axis);
                                if ((string?)relative?.Attribute("relativeFrom") != "page") return null;
                                var offset = relative!.Elements().FirstOrDefault(e => e.Name.LocalName == "posOffset");
                                return offset is null ? null : Number(offset.Value, 0) / 12_700;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Splits text into alternating whitespace and non-whitespace fragments, measured with the
        /// current page's graphics, so a page must exist first. Line height is the tallest font
        /// height times 1.1, never below 13.2.
        /// </summary>
        private List<Line> Wrap(List<Token> tokens, double available)
        {
            var lines = new List<Line>(); var pieces = new List<Piece>(); double used = 0, lineHeight = 13.2;
            // Flushing always adds a line, even an empty one, so consecutive breaks give blank
            // lines.
            void FlushLine(bool page = false) { lines.Add(new(pieces, lineHeight, page)); pieces = []; used = 0; lineHeight = 13.2; }
            foreach (var token in tokens)
            {
                var font = token.Style.MakeFont();
                if (token.Break) { FlushLine(token.Page); continue; }
                if (token.Image is not null)
                {
                    // An image gets a line of its own and is scaled down, never up, to fit the
                    // width and the page's text height: 600 points wide in 451 available gives
                    // factor about 0.75.
                    if (pieces.Count > 0) FlushLine();
                    using var stream = new MemoryStream(token.Image); using var image = XImage.FromStream(stream);
                    var w = token.Width > 0 ? token.Width : image.PointWidth;
                    var h = token.Height > 0 ? token.Height : image.PointHeight;
                    var factor = Math.Min(1, Math.Min(available / Math.Max(1, w), (height - top - bottom) / Math.Max(1, h)));
                    w *= factor; h *= factor; pieces.Add(new(token with { Width = w, Height = h }, font, w)); lineHeight = h;
                    FlushLine(); continue;
                }
                foreach (Match match in Regex.Matches(token.Text, @"\s+|\S+"))
                {
                    var value = match.Value; double size = graphics!.MeasureString(value, font).Width;
                    // A fragment that would overflow starts a new line unless the line is still
                    // empty. Whitespace fragments are kept, so a wrapped line can begin with a
                    // space.
                    if (used + size > available && used > 0) FlushLine();
                    if (size <= available) { pieces.Add(new(token with { Text = value }, font, size)); used += size; lineHeight = Math.Max(lineHeight, font.GetHeight() * 1.1); continue; }
                    // A fragment wider than the whole line is split into text elements, so
                    // surrogate pairs and combining marks stay together.
                    var element = StringInfo.GetTextElementEnumerator(value);
                    while (element.MoveNext())
                    {
                        var character = element.GetTextElement(); double charSize = graphics!.MeasureString(character, font).Width;
                        if (used + charSize > available && used > 0) FlushLine();
                        pieces.Add(new(token with { Text = character }, font, charSize)); used += charSize; lineHeight = Math.Max(lineHeight, font.GetHeight() * 1.1);
                    }
                }
            }
            // An empty paragraph still yields one 13.2-point line.
            if (pieces.Count > 0 || lines.Count == 0) FlushLine();
            return lines;
        }

        /// <summary>
        /// Centre and right alignment shift the line only when it is narrower than available; any
        /// other jc, including "both", draws left-aligned with the top at at.
        /// </summary>
        private void Draw(Line line, double x, double at, double available, string? alignment)
        {
            var measured = line.Pieces.Sum(p => p.Width);
            if (alignment == "center") x += Math.Max(0, (available - measured) / 2);
            else if (alignment == "right") x += Math.Max(0, available - measured);
            // Hex colors get an FF prefix for full opacity and are parsed as ARGB.
            foreach (var piece in line.Pieces)
            {
                if (piece.Token.Image is not null)
                {
                    using var stream = new MemoryStream(piece.Token.Image); using var image = XImage.FromStream(stream);
                    graphics!.DrawImage(image, x, at, piece.Token.Width, piece.Token.Height);
                }
                else graphics!.DrawString(piece.Token.Text, piece.Font, new XSolidBrush(XColor.FromArgb(Convert.ToInt32("FF" + piece.Token.Style.Color, 16))), new XPoint(x, at), XStringFormats.TopLeft);
                x += piece.Width;
            }
        }

        /// <summary>
        /// Merges style and direct pPr, and converts spacing and indents from twips to points.
        /// </summary>
        private void Paragraph(XElement paragraph)
        {
            var direct = paragraph.Element(W + "pPr");
            var properties = Merge("pPr", Properties(Val(direct, "pStyle"), "pPr"), direct);
            // pageBreakBefore opens a page only when the current page has content.
            if (properties.Element(W + "pageBreakBefore") is { } brk && (string?)brk.Attribute(W + "val") is not ("0" or "false") && y > top) Page();
            var spacing = properties.Element(W + "spacing");
            y += Math.Clamp(Twips(spacing, "before", 0), 0, 144);
            var indent = properties.Element(W + "ind");
            // The left indent is clamped to half the text width, a negative right indent counts as
            // 0, and the width stays at least 20 points.
            double paragraphLeft = Math.Clamp(Twips(indent, "left", 0), 0, (width - left - right) / 2), paragraphWidth = Math.Max(20,
                width - left - right - paragraphLeft - Math.Max(0, Twips(indent, "right", 0)));
            var tokens = Tokens(paragraph);
            // Every numbered paragraph gets the same bullet in the default style; list levels and
            // formats are not read.
            if (properties.Element(W + "numPr") is not null) tokens.Insert(0, new("•  ", defaults));
            // Page-anchored images are drawn first on the current page. The origin moves to the
            // image centre, then rotation and mirroring are applied, so the image turns about its
            // own centre; Restore undoes the transform.
            foreach (var image in tokens.Where(t => t.Image is not null && t.X is not null && t.Y is not null))
            {
                using var stream = new MemoryStream(image.Image!); using var picture = XImage.FromStream(stream);
                var saved = graphics!.Save();
                graphics.TranslateTransform(image.X!.Value + image.Width / 2, image.Y!.Value + image.Height / 2);
                graphics.RotateTransform(image.Rotation);
                if (image.FlipH || image.FlipV) graphics.ScaleTransform(image.FlipH ? -1 : 1, image.FlipV ? -1 : 1);
                graphics.DrawImage(picture, -image.Width / 2, -image.Height / 2, image.Width, image.Height);
                graphics.Restore(saved);
            }
            // count, taken before removal, lets an originally empty paragraph keep its blank line,
            // while one holding only anchored images adds none.
            var count = tokens.Count;
            tokens = [.. tokens.Where(t => t.Image is null || t.X is null || t.Y is null)];
            var framePr = properties.Element(W + "framePr");
            // Framed text uses the frame's x and y as page coordinates, defaulting to the margins,
            // and never moves y or breaks pages.
            if (framePr is not null)
            {
                var framedY = Twips(framePr, "y", top);
                var framedWidth = Math.Max(1, Twips(framePr, "w", paragraphWidth));
                foreach (var line in Wrap(tokens, framedWidth))
                {
                    Draw(line, Twips(framePr, "x", left), framedY, framedWidth, Val(properties, "jc"));
                    framedY += line.Height;
                }
            }
            else if (count == 0 || tokens.Count > 0)
            {
                foreach (var line in Wrap(tokens, paragraphWidth))
                {
                    // Each line is checked against the page bottom before drawing, and a
                    // page-break line opens a page after it.
                    Ensure(line.Height); Draw(line, left + paragraphLeft, y, paragraphWidth, Val(properties, "jc"));
                    y += line.Height; if (line.Page) Page();
                }
            }
            y += Math.Clamp(Twips(spacing, "after", 0), 0, 144);
            // A paragraph-level sectPr ends its section. The size, margins and break type for what
            // follows come from the next sectPr after this paragraph. Section runs before Page so
            // the new page already uses them, and only "continuous" stays on the same page.
            if (direct?.Element(W + "sectPr") is not null)
            {
                // The next sectPr is found in a later paragraph or at the body end; if there is
                // none, geometry stays and a page still starts.
                var section = paragraph.ElementsAfterSelf().SelectMany(e => e.DescendantsAndSelf(W + "sectPr")).FirstOrDefault();
                Section(section);
                if (Val(section, "type") != "continuous") Page();
            }
        }

        /// <summary>
        /// Flowing tables split the text width equally, ignoring grid widths. Each cell's
        /// paragraphs, including nested tables, wrap with 4 points of padding per side.
        /// </summary>
        private void Table(XElement table)
        {
            if (TryFixedTable(table)) return;
            double available = width - left - right;
            foreach (var row in table.Elements(W + "tr"))
            {
                var cells = row.Elements(W + "tc").ToArray(); if (cells.Length == 0) continue;
                double cellWidth = available / cells.Length;
                var contents = cells.Select(cell => cell.Descendants(W + "p")
                    .SelectMany(p => Wrap(Tokens(p), Math.Max(10, cellWidth - 8))).ToList()).ToArray();
                var indices = new int[cells.Length];
                // Each pass draws one line per cell in a band that is the tallest line plus 4
                // points high, with its own outline, so a page can break inside a row. Cells with
                // 3 and 1 lines make three bands.
                while (indices.Where((value, index) => value < contents[index].Count).Any())
                {
                    double rowHeight = contents.Select((lines, index) => indices[index] < lines.Count ? lines[indices[index]].Height : 0).DefaultIfEmpty(14).Max() + 4;
                    Ensure(rowHeight);
                    for (int i = 0; i < cells.Length; i++)
                    {
                        graphics!.DrawRectangle(XPens.LightGray, left + i * cellWidth, y, cellWidth, rowHeight);
                        if (indices[i] < contents[i].Count) Draw(contents[i][indices[i]++], left + i * cellWidth + 4, y + 2, cellWidth - 8, null);
                    }
                    y += rowHeight;
                }
            }
            y += 6;
        }

        /// <summary>
        /// Applies only to tables anchored to the page on both axes, with fixed layout, 1..100 grid
        /// columns of at most 2000 points, at most 1000 rows and exact row heights. Returning false
        /// draws nothing, so Table lays the table out in the flow instead; y never moves.
        /// </summary>
        private bool TryFixedTable(XElement table)
        {
            var properties = table.Element(W + "tblPr");
            var anchor = properties?.Element(W + "tblpPr");
            if ((string?)anchor?.Attribute(W + "horzAnchor") != "page" || (string?)anchor.Attribute(W + "vertAnchor") != "page" ||
                (string?)properties?.Element(W + "tblLayout")?.Attribute(W + "type") != "fixed") return false;
            var grid = table.Element(W + "tblGrid")?.Elements(W + "gridCol").Select(e => Twips(e, "w", 0)).ToArray();
            var rows = table.Elements(W + "tr").ToArray();
            if (grid is null || grid.Length == 0 || grid.Length > 100 || grid.Any(w => w <= 0 || w > 2000) ||
                rows.Length > 1000 || rows.Any(r => (string?)r.Element(W + "trPr")?.Element(W + "trHeight")?.Attribute(W + "hRule") != "exact")) return false;
            double originX = Math.Clamp(Twips(anchor, "tblpX", 0), -2000, 2000), originY = Math.Clamp(Twips(anchor, "tblpY", 0), -2000, 2000);
            // Cumulative edges in points: tblpX="720" with grid columns of 2000 and 1000 twips
            // gives xs 36, 136, 186.
            var xs = new List<double> { originX }; foreach (var value in grid) xs.Add(xs[^1] + value);
            var ys = new List<double> { originY }; foreach (var row in rows) ys.Add(ys[^1] + Math.Clamp(Twips(row.Element(W + "trPr")?.Element(W + "trHeight"), "val", 14), .5, 2000));
            var cellRows = new List<GridCell[]>();
            foreach (var row in rows)
            {
                var cells = new List<GridCell>(); int column = 0;
                foreach (var cell in row.Elements(W + "tc"))
                {
                    // A row whose spans overflow or do not fill the grid rejects the table, before
                    // any drawing.
                    int span = (int)Math.Clamp(Number(Val(cell.Element(W + "tcPr"), "gridSpan"), 1), 1, 100);
                    if (column + span > grid.Length) return false; cells.Add(new(cell, column, span)); column += span;
                }
                if (column != grid.Length) return false; cellRows.Add([.. cells]);
            }
            // Pass 0 paints shading and borders for all cells and pass 1 draws text, so no shading
            // covers text. Here left and right are cell edges, hiding the margin fields.
            for (int pass = 0; pass < 2; pass++) for (int row = 0; row < cellRows.Count; row++) foreach (var cell in cellRows[row])
            {
                var cellProperties = cell.Element.Element(W + "tcPr"); var left = xs[cell.Column]; var right = xs[cell.Column + cell.Span];
                // Draws only present borders that are not nil or none. w:sz is in eighths of a
                // point (4 gives 0.5), clamped to 0.1..12; an invalid color becomes black.
                void Border(string side, double x1, double y1, double x2, double y2)
                {
                    var border = cellProperties?.Element(W + "tcBorders")?.Element(W + side); var kind = (string?)border?.Attribute(W + "val");
                    if (border is null || kind is "nil" or "none") return;
                    var color = (string?)border.Attribute(W + "color"); if (color is null || !Regex.IsMatch(color, "^[0-9A-Fa-f]{6}$")) color = "000000";
                    var pen = new XPen(XColor.FromArgb(Convert.ToInt32("FF" + color, 16)), Math.Clamp(Number((string?)border.Attribute(W + "sz"), 4) / 8, .1, 12));
                    if (kind == "dashed") pen.DashStyle = XDashStyle.Dash;
                    graphics!.DrawLine(pen, x1, y1, x2, y2);
                }
                // Shading covers only the cell's own row band, so each row of a vertical merge is
                // filled separately.
                if (pass == 0)
                {
                    var fill = (string?)cellProperties?.Element(W + "shd")?.Attribute(W + "fill");
                    if (fill is not null && Regex.IsMatch(fill, "^[0-9A-Fa-f]{6}$")) graphics!.DrawRectangle(new XSolidBrush(XColor.FromArgb(Convert.ToInt32("FF" + fill, 16))), left, ys[row], right - left, ys[row + 1] - ys[row]);
                    Border("top", left, ys[row], right, ys[row]); Border("bottom", left, ys[row + 1], right, ys[row + 1]); Border("left", left, ys[row], left, ys[row + 1]); Border("right", right, ys[row], right, ys[row + 1]);
                }
                else if (cellProperties?.Element(W + "vMerge") is var merge && (merge is null || (string?)merge.Attribute(W + "val") == "restart"))
                {
                    // Text comes only from a cell that starts a merge or is unmerged, clipped to
                    // the rows below it with the same column and span that continue the merge.
                    int last = row; if (merge is not null) while (last + 1 < cellRows.Count && cellRows[last + 1].FirstOrDefault(c => c.Column == cell.Column && c.Span == cell.Span)?.Element.Element(W + "tcPr")?.Element(W + "vMerge") is { } next && (string?)next.Attribute(W + "val") != "restart") last++;
                    var saved = graphics!.Save(); graphics.IntersectClip(new XRect(left, ys[row], right - left, ys[last + 1] - ys[row]));
                    double cy = ys[row] + Math.Clamp(Twips(cellProperties?.Element(W + "tcMar")?.Element(W + "top"), "w", 0), 0, 144);
                    foreach (var paragraph in cell.Element.Elements(W + "p"))
                    {
                        var paragraphProperties = paragraph.Element(W + "pPr"); var spacing = paragraphProperties?.Element(W + "spacing"); cy += Math.Clamp(Twips(spacing, "before", 0), 0, 2000);
                        double indent = Math.Clamp(Twips(paragraphProperties?.Element(W + "ind"), "left", 0), 0, right - left);
                        // With lineRule="exact", each line advances by w:line twips, e.g. 240
                        // gives 12 points.
                        var tokens = Tokens(paragraph); double? exact = (string?)spacing?.Attribute(W + "lineRule") == "exact" ? Math.Clamp(Twips(spacing, "line", 14), .5, 2000) : null;
                        foreach (var line in Wrap(tokens, Math.Max(1, right - left - indent))) { Draw(line, left + indent, cy, right - left - indent, Val(paragraphProperties, "jc")); cy += exact ?? line.Height; }
                        cy += Math.Clamp(Twips(spacing, "after", 0), 0, 2000);
                    }
                    graphics.Restore(saved);
                }
            }
            return true;
        }

        /// <summary>
        /// A cell with its starting grid column and the number of columns it spans.
        /// </summary>
        private sealed record GridCell(XElement Element, int Column, int Span);
    }
}
