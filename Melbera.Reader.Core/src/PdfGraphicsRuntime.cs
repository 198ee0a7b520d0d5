/*
 * Sets up PDFsharp's process-wide font lookup once, under a lock. EnsureInitialized scans the font
 * folders, and InstalledFonts reads each .ttf header to index its faces by family and style. On
 * Windows the scan backs up the Windows fonts as a fallback resolver; elsewhere it is the only
 * resolver, and an empty scan throws. PDFsharp then asks ResolveTypeface for a face, which hands
 * back the file path as the face name, and later asks GetFont for that path's bytes.
 */
using System.Buffers.Binary;
using System.Text;
using PdfSharp.Fonts;

namespace Melbera.Reader;

/// <summary>
/// Sets up, once per process, how PDFsharp finds the font files it draws text with: the Windows
/// fonts under Windows, the installed TrueType files elsewhere.
/// </summary>
public static class PdfGraphicsRuntime
{
    /// <summary>
    /// Gate serialises callers so that the scan and the global settings are written by one thread
    /// only.
    /// </summary>
    static readonly object Gate = new();
    static bool initialized;

    public static void EnsureInitialized()
    {
        lock (Gate)
        {
            if (initialized) return;
            var installed = InstalledFonts.Scan(FontFolders());
            if (OperatingSystem.IsWindows())
            {
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
                // Fonts installed for the current user only are not in the Windows folder.
                GlobalFontSettings.FallbackFontResolver = installed;
            }
            else if (installed.IsEmpty) throw new InvalidOperationException("Nessun font TrueType installato: il testo dei PDF non può essere disegnato.");
            else GlobalFontSettings.FontResolver = installed;
            // Set only after a resolver is installed, so a throw on an empty scan leaves it false
            // and a later call scans again.
            initialized = true;
        }
    }

    static IEnumerable<string> FontFolders()
    {
        // On Windows this covers the system folder and the per-user folder. Elsewhere it covers
        // the usual Linux and macOS locations. Folders that do not exist are filtered out in Scan.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
            return [Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts")];
        return ["/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".local", "share", "fonts"), Path.Combine(home, ".fonts"), "/Library/Fonts", Path.Combine(home, "Library", "Fonts")];
    }

    /// <summary>TrueType files found in the font folders, by family name and style.</summary>
    sealed class InstalledFonts : IFontResolver
    {
        /// <summary>
        /// Metric-compatible families that stand in for the Windows core fonts where those are
        /// not installed, so measured text keeps its width.
        /// </summary>
        static readonly Dictionary<string, string> Substitutes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Arial"] = "Liberation Sans", ["Helvetica"] = "Liberation Sans", ["Times New Roman"] = "Liberation Serif",
            ["Times"] = "Liberation Serif", ["Courier New"] = "Liberation Mono", ["Courier"] = "Liberation Mono", ["Consolas"] = "Liberation Mono",
            ["Calibri"] = "Carlito", ["Cambria"] = "Caladea",
        };
        /// <summary>
        /// Keyed case-insensitively by family, such as "arial" matching "Arial". A family may list
        /// several files with the same style; ResolveTypeface breaks such ties by path.
        /// </summary>
        readonly Dictionary<string, List<(string Path, bool Bold, bool Italic)>> families = new(StringComparer.OrdinalIgnoreCase);

        public bool IsEmpty => families.Count == 0;

        public static InstalledFonts Scan(IEnumerable<string> folders)
        {
            var fonts = new InstalledFonts();
            // Subfolders are searched, "*.TTF" also matches, and folders that cannot be read are
            // skipped rather than thrown on.
            foreach (var folder in folders.Where(Directory.Exists))
                foreach (var file in Directory.EnumerateFiles(folder, "*.ttf", new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true }))
                {
                    // Unreadable or damaged files are skipped; they are simply not offered.
                    try
                    {
                        // Null means the header is not a TrueType one, or the name or head table
                        // is missing, or no family name was found.
                        if (Describe(file) is not { } face) continue;
                        if (!fonts.families.TryGetValue(face.Family, out var faces)) fonts.families[face.Family] = faces = [];
                        faces.Add((file, face.Bold, face.Italic));
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException) { }
                }
            return fonts;
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            // A substitute is used only when the requested family itself is missing and the
            // substitute is installed. For example, Calibri without Carlito gives null.
            if (!families.TryGetValue(familyName, out var faces) && !(Substitutes.TryGetValue(familyName, out var substitute) && families.TryGetValue(substitute, out faces)))
                return null;
            // The exact style wins; otherwise the nearest face is drawn with simulated bold or italic.
            var face = faces.OrderBy(f => (f.Bold == bold ? 0 : 2) + (f.Italic == italic ? 0 : 1)).ThenBy(f => f.Path, StringComparer.Ordinal).First();
            // Simulation is only ever added, never removed. For a bold-italic request with faces
            // Regular (cost 3), Bold (1) and Italic (2), Bold is chosen and italic is simulated,
            // because a style mismatch weighs 2 and a slant mismatch weighs 1.
            return new FontResolverInfo(face.Path, bold && !face.Bold, italic && !face.Italic);
        }

        /// <summary>
        /// faceName is the file path that ResolveTypeface put into FontResolverInfo.
        /// </summary>
        public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);

        /// <summary>Family from the name table (typographic family first), style from head.macStyle.</summary>
        static (string Family, bool Bold, bool Italic)? Describe(string path)
        {
            using var stream = File.OpenRead(path);
            var header = new byte[12];
            stream.ReadExactly(header);
            // The first 12 bytes hold the sfnt version, with the table count at offset 4. Other
            // versions give null, and the file is skipped.
            uint version = BinaryPrimitives.ReadUInt32BigEndian(header);
            if (version is not (0x00010000 or 0x74727565)) return null;
            int tables = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
            // Each directory record is 16 bytes: tag, checksum, offset and length.
            var directory = new byte[tables * 16];
            stream.ReadExactly(directory);
            byte[]? name = null, head = null;
            for (int i = 0; i < tables; i++)
            {
                var entry = directory.AsSpan(i * 16, 16);
                string tag = Encoding.ASCII.GetString(entry[..4]);
                if (tag is not ("name" or "head")) continue;
                uint offset = BinaryPrimitives.ReadUInt32BigEndian(entry[8..]), length = BinaryPrimitives.ReadUInt32BigEndian(entry[12..]);
                // A table over 1 MiB, or one that runs past the end of the file, throws
                // InvalidDataException; Scan catches it and skips the file.
                if (length > 1 << 20 || offset + length > stream.Length) throw new InvalidDataException();
                var data = new byte[length];
                stream.Position = offset; stream.ReadExactly(data);
                if (tag == "name") name = data; else head = data;
            }
            // macStyle sits at byte 44 of head, so head needs at least 46 bytes.
            if (name is null || head is null || head.Length < 46) return null;
            // Name ID 16 is the typographic family and ID 1 the legacy family.
            string? family = Name(name, 16) ?? Name(name, 1);
            if (string.IsNullOrWhiteSpace(family)) return null;
            int style = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(44));
            // Bit 0 of macStyle marks bold and bit 1 marks italic.
            return (family.Trim(), (style & 1) != 0, (style & 2) != 0);
        }

        static string? Name(byte[] table, int id)
        {
            // The name header holds the record count at 2 and the string-storage offset at 4. The
            // 12-byte records start at 6.
            int count = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(2)), strings = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(4));
            string? mac = null;
            // The loop stops at the end of the table even if the count claims more records.
            for (int i = 0; i < count && 6 + i * 12 + 12 <= table.Length; i++)
            {
                var record = table.AsSpan(6 + i * 12, 12);
                int platform = BinaryPrimitives.ReadUInt16BigEndian(record), language = BinaryPrimitives.ReadUInt16BigEndian(record[4..]);
                // A record's own offset is relative to the string storage, hence the added base.
                int nameId = BinaryPrimitives.ReadUInt16BigEndian(record[6..]), length = BinaryPrimitives.ReadUInt16BigEndian(record[8..]), offset = strings + BinaryPrimitives.ReadUInt16BigEndian(record[10..]);
                if (nameId != id || offset + length > table.Length) continue;
                // English names of the Windows platform are UTF-16BE; Macintosh Roman names are a fallback.
                if (platform == 3 && language == 0x409) return Encoding.BigEndianUnicode.GetString(table, offset, length);
                // Only the first Macintosh record is kept. A Windows US-English record returns at
                // once, so it wins regardless of order.
                if (platform == 1 && language == 0) mac ??= Encoding.Latin1.GetString(table, offset, length);
            }
            // Null when neither platform has the ID, which makes Describe fall back from ID 16 to
            // ID 1.
            return mac;
        }
    }
}
