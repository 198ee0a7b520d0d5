// Stands in for b2xtranslator's Open XML package: the .docx that Converter.Convert writes.
namespace b2xtranslator.OpenXmlLib
{
    public abstract class OpenXmlPackage(string fileName)
    {
        public enum DocumentType { Document }

        public string FileName { get; } = fileName;
    }
}

namespace b2xtranslator.OpenXmlLib.WordprocessingML
{
    public sealed class WordprocessingDocument : OpenXmlPackage
    {
        private WordprocessingDocument(string fileName) : base(fileName) { }

        public static WordprocessingDocument Create(string fileName, DocumentType type) => new(fileName);
    }
}
