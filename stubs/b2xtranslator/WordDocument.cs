// Stands in for b2xtranslator's Word 97–2003 reader: only the main document's text, from the FIB
// and the piece table.
using System.Buffers.Binary;
using System.Text;
using b2xtranslator.StructuredStorage.Reader;

namespace b2xtranslator.DocFileFormat;

public sealed class WordDocument
{
    /// <summary>The main document's characters in CP order, paragraph marks and field characters included.</summary>
    public string Text { get; }

    public WordDocument(StructuredStorageReader storage)
    {
        var word = Read(storage, "WordDocument");
        if (BinaryPrimitives.ReadUInt16LittleEndian(word) != 0xA5EC) throw new InvalidDataException("Il flusso WordDocument non è un documento Word.");
        // fWhichTblStm picks the table stream that holds the piece table.
        var table = Read(storage, (BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(10)) & 0x0200) != 0 ? "1Table" : "0Table");
        // After the 32-byte FibBase come csw 16-bit values, cslw 32-bit values (ccpText is the fourth)
        // and the fc/lcb pairs, where fcClx/lcbClx is pair 33.
        int longs = 34 + BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(32)) * 2 + 2;
        int pairs = longs + BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(longs - 2)) * 4 + 2;
        int textLength = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(longs + 12));
        int fcClx = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(pairs + 33 * 8)), lcbClx = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(pairs + 33 * 8 + 4));
        var clx = table.AsSpan(fcClx, lcbClx);
        // Prc entries (property modifiers) come first and are skipped up to the Pcdt.
        while (clx[0] == 1) clx = clx[(3 + BinaryPrimitives.ReadUInt16LittleEndian(clx[1..]))..];
        if (clx[0] != 2) throw new InvalidDataException("La tabella dei pezzi del DOC non è valida.");
        var plc = clx.Slice(5, BinaryPrimitives.ReadInt32LittleEndian(clx[1..]));
        int count = (plc.Length - 4) / 12;
        var text = new StringBuilder();
        for (int i = 0; i < count && text.Length < textLength; i++)
        {
            int start = BinaryPrimitives.ReadInt32LittleEndian(plc[(i * 4)..]), end = BinaryPrimitives.ReadInt32LittleEndian(plc[(i * 4 + 4)..]);
            int length = Math.Min(end, textLength) - start;
            if (length <= 0) continue;
            // fCompressed pieces hold one code page 1252 byte per character at fc / 2, the others UTF-16LE.
            uint fc = BinaryPrimitives.ReadUInt32LittleEndian(plc[((count + 1) * 4 + i * 8 + 2)..]);
            text.Append((fc & 0x40000000) != 0
                ? Encoding.GetEncoding(1252).GetString(word, (int)(fc & 0x3FFFFFFF) / 2, length)
                : Encoding.Unicode.GetString(word, (int)fc, length * 2));
        }
        Text = text.ToString();
    }

    private static byte[] Read(StructuredStorageReader storage, string name)
    {
        using var stream = storage.GetStream(name);
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
}
