// Stands in for b2xtranslator's .doc to .docx mapping: writes the main document's paragraphs as plain text.
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using b2xtranslator.DocFileFormat;
using b2xtranslator.OpenXmlLib.WordprocessingML;

namespace b2xtranslator.WordprocessingMLMapping;

public static class Converter
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static void Convert(WordDocument document, WordprocessingDocument output)
    {
        // Field codes (between 0x13 and 0x14) are dropped and field results kept; nesting is tracked
        // with a stack that says whether each open field is still in its code.
        var fields = new Stack<bool>();
        var text = new StringBuilder();
        foreach (var c in document.Text)
        {
            if (c == '\x13') fields.Push(true);
            else if (c == '\x14') { if (fields.Count > 0) { fields.Pop(); fields.Push(false); } }
            else if (c == '\x15') { if (fields.Count > 0) fields.Pop(); }
            else if (fields.Contains(true)) continue;
            // Paragraph marks, cell and row ends, line and page breaks each end a paragraph; the
            // non-breaking hyphen becomes a hyphen and other special characters (pictures,
            // note references, optional hyphens) are dropped.
            else if (c is '\r' or '\a' or '\v' or '\f') text.Append('\r');
            else if (c == '\x1E') text.Append('-');
            else if (c == '\t' || c >= ' ') text.Append(c);
        }
        var paragraphs = text.ToString().Split('\r').ToList();
        // The text after the last paragraph mark is normally empty.
        if (paragraphs.Count > 1 && paragraphs[^1].Length == 0) paragraphs.RemoveAt(paragraphs.Count - 1);
        var body = new XElement(W + "body", paragraphs.Select(paragraph => new XElement(W + "p", new XElement(W + "r",
            paragraph.Split('\t').Select((part, index) => new object?[] { index > 0 ? new XElement(W + "tab") : null, new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), part) })))));
        using var zip = new ZipArchive(File.Create(output.FileName), ZipArchiveMode.Create);
        XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types", relationships = "http://schemas.openxmlformats.org/package/2006/relationships";
        Write(zip, "[Content_Types].xml", new XElement(types + "Types",
            new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(types + "Override", new XAttribute("PartName", "/word/document.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"))));
        Write(zip, "_rels/.rels", new XElement(relationships + "Relationships", new XElement(relationships + "Relationship", new XAttribute("Id", "rId1"),
            new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"), new XAttribute("Target", "word/document.xml"))));
        Write(zip, "word/document.xml", new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), body));
    }

    private static void Write(ZipArchive zip, string name, XElement content)
    {
        using var stream = zip.CreateEntry(name).Open();
        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), content).Save(stream);
    }
}
