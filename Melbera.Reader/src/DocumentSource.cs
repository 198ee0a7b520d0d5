/*
 * Gives the viewer a PDF path for any supported document. A PDF is used in place. A .doc, .docx or
 * .txt file is converted into document.pdf inside a fresh temporary folder, and Dispose deletes
 * that folder. IsConverted is true only when such a folder was created.
 */
using System.IO;

namespace Melbera.Reader;

/// <summary>A readable copy of Word/Text files. The original document is never modified.</summary>
public sealed class DocumentSource : IDisposable
{
    private readonly string? directory;
    public string OriginalPath { get; }
    public string PdfPath { get; }
    public bool IsConverted => this.directory is not null;
    public string? ReadingNotice => Path.GetExtension(this.OriginalPath).ToLowerInvariant() is ".doc" or ".docx"
        ? WordImport.ReadingNotice
        : null;

    private DocumentSource(string original, string pdf, string? directory = null)
    {
        this.OriginalPath = original;
        this.PdfPath = pdf;
        this.directory = directory;
    }

    public static async System.Threading.Tasks.Task<DocumentSource> OpenAsync(string path)
    {
        path = Path.GetFullPath(path);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (!File.Exists(path)) throw new FileNotFoundException("Documento non trovato.", path);
        // For a PDF both paths are the same and no folder exists, so Dispose does nothing.
        if (extension == ".pdf") return new DocumentSource(path, path);
        if (extension is not (".doc" or ".docx" or ".txt")) throw new InvalidOperationException("Apri un documento PDF, Word (.doc/.docx) o TXT.");
        // A GUID-named folder under the temp path keeps concurrent conversions apart.
        var directory = Path.Combine(Path.GetTempPath(), "MelberaReader", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var result = new DocumentSource(path, Path.Combine(directory, "document.pdf"), directory);
        // If conversion or writing fails, the instance is disposed so its temporary folder is
        // removed before the exception propagates.
        try
        {
            if (extension == ".txt")
            {
                var text = TextDocuments.Read(path);
                var bytes = await OfficeConverter.RunStaAsync(() => TextDocuments.ToPdf(text));
                await File.WriteAllBytesAsync(result.PdfPath, bytes);
            }
            else
            {
                // The temporary folder is passed to the Word import as its working location.
                var bytes = await OfficeConverter.RunStaAsync(() => WordImport.ToPdf(path, directory));
                await File.WriteAllBytesAsync(result.PdfPath, bytes);
            }
            return result;
        }
        catch { result.Dispose(); throw; }
    }

    public void Dispose()
    {
        if (this.directory is null) return;
        // Cleanup failures are ignored so disposal never throws for a locked or protected folder.
        try { Directory.Delete(this.directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
