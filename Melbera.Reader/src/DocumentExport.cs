/*
 * Exports an in-memory PDF snapshot as PDF bytes, UTF-8 text or a Word file. It first rejects a
 * destination equal to the open source and an extension that does not match the format. Faithful
 * Word requires .docx. Text and Word outputs require content-copy permission on the snapshot. The
 * file is built in a staging folder, then moved or replaced onto the destination, and the staging
 * folder is always deleted afterwards.
 */
using System.IO;
using System.Text;

namespace Melbera.Reader;

public static class DocumentExport
{
    public static string ExtractText(byte[] snapshot) => PdfText.Extract(snapshot);

    public static async System.Threading.Tasks.Task WriteAsync(byte[] snapshot, string source, string destination, DocumentExportFormat format, WordExportMode wordMode = WordExportMode.Editable)
    {
        destination = Path.GetFullPath(destination);
        if (destination.Equals(Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
            throw new System.InvalidOperationException("Per esportare scegli un nome diverso dal documento aperto.");
        var requested = Path.GetExtension(destination).ToLowerInvariant();
        if (format == DocumentExportFormat.Word && wordMode == WordExportMode.Faithful && requested != ".docx")
            throw new System.InvalidOperationException("L’esportazione Word con aspetto fedele usa il formato DOCX.");
        // && binds tighter than ||, so each format is paired only with its own extension; Word
        // accepts .docx or .doc.
        if (format == DocumentExportFormat.Pdf && requested != ".pdf" || format == DocumentExportFormat.Text && requested != ".txt" ||
            format == DocumentExportFormat.Word && requested is not (".docx" or ".doc"))
            throw new System.InvalidOperationException("L’estensione del file non corrisponde al formato di esportazione scelto.");
        // Only text and Word extract content, so plain PDF output skips the copy-permission check.
        if (format != DocumentExportFormat.Pdf)
            PdfPermissions.DemandContentCopy(snapshot);

        // Build into a hidden staging directory, then promote atomically with File.Replace where
        // supported. A cancelled or failed export never leaves a truncated or corrupt destination.
        var staging = Path.Combine(Path.GetDirectoryName(destination)!, ".melbera-export-" + Guid.NewGuid().ToString("N"));
        // Putting the staging folder beside the destination keeps the final replace or move within
        // one directory.
        Directory.CreateDirectory(staging);
        var output = Path.Combine(staging, "export" + requested);
        try
        {
            if (format == DocumentExportFormat.Pdf)
                await File.WriteAllBytesAsync(output, snapshot);
            else if (format == DocumentExportFormat.Text)
            {
                var text = await System.Threading.Tasks.Task.Run(() => ExtractText(snapshot));
                // The true argument makes the UTF-8 encoder write a byte order mark.
                await File.WriteAllTextAsync(output, text, new UTF8Encoding(true));
            }
            else if (wordMode == WordExportMode.Faithful)
                await WordExport.WriteFaithfulAsync(snapshot, output);
            else if (requested == ".docx")
                await OfficeConverter.RunStaAsync(() => { WordExport.WriteDocx(snapshot, output); return true; });
            else
            {
                // A .doc is produced in two steps: a DOCX is written into staging, then converted
                // to Doc.
                var docx = Path.Combine(staging, "source.docx");
                await OfficeConverter.RunStaAsync(() => { WordExport.WriteDocx(snapshot, docx); return true; });
                await OfficeConverter.ConvertAsync(docx, output, OfficeFormat.Doc);
            }
            // File.Replace with a null backup overwrites an existing file without keeping a copy;
            // File.Move handles a new name.
            if (File.Exists(destination)) File.Replace(output, destination, null);
            else File.Move(output, destination);
        }
        finally
        {
            // IO and access errors during cleanup are swallowed so they cannot hide the export
            // result or its exception.
            try { Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
