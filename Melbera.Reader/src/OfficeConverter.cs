/*
 * Converts a Word DOC or DOCX file to PDF or another Word format by driving the desktop Word
 * application through late-bound COM on a dedicated STA background thread. RunStaAsync runs the
 * work on that thread and passes its result or exception back through a Task. ConvertAsync checks
 * the paths, opens the source hidden and read-only with alerts off and link updating suppressed,
 * and writes the output. It then checks the output exists and is non-empty. Its finally block
 * closes the document, restores the link setting, quits Word and releases the COM objects.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Melbera.Reader;

/// <summary>
/// Handles legacy Word conversion for export scenarios. MELBERA renders DOCX with its own built-in
/// Open XML engine and no longer needs Microsoft Word for viewing DOC/DOCX files.
/// </summary>
public static class OfficeConverter
{
    /// <summary>
    /// This is true whenever the Word.Application ProgID resolves; it neither starts Word nor
    /// checks that Word works.
    /// </summary>
    public static bool IsAvailable => Type.GetTypeFromProgID("Word.Application") != null;

    internal static Task<T> RunStaAsync<T>(Func<T> action)
    {
        // Asynchronous continuations keep awaiting code from running on the short-lived STA thread
        // that completes the task.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { completion.SetResult(action()); }
            catch (Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true, Name = "MELBERA document conversion" };
        // The apartment state must be set before Start, because Word's COM automation runs in a
        // single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// The lambda returns true only because RunStaAsync needs a result type, and the
    /// Task&lt;bool&gt; is exposed as a plain Task.
    /// </summary>
    public static Task ConvertAsync(string source, string destination, OfficeFormat format) => RunStaAsync(() =>
    {
        var type = Type.GetTypeFromProgID("Word.Application")
            ?? throw new InvalidOperationException("L’esportazione nel vecchio formato DOC richiede Microsoft Word desktop. Scegli DOCX per esportare senza Word; l’apertura DOC e DOCX non richiede Word.");

        // Full paths let the same-file check below catch one file named in two ways, for example
        // "a.docx" and ".\a.docx".
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);

        var extension = Path.GetExtension(source).ToLowerInvariant();
        // Lowercasing first lets "REPORT.DOCX" pass the check.
        if (extension is not (".doc" or ".docx"))
        {
            throw new InvalidOperationException("La conversione di Office accetta soltanto documenti Word DOC/DOCX.");
        }

        if (source.Equals(destination, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("La conversione richiede una copia con un nome diverso dall’originale.");
        }

        dynamic? application = null;
        dynamic? documents = null;
        dynamic? document = null;
        dynamic? options = null;
        // This stays null until the original setting has been read, so the finally block restores
        // only a value it actually captured.
        bool? originalUpdateLinks = null;

        try
        {
            application = Activator.CreateInstance(type);

            // CreateInstance returns the late-bound Word COM object expected by this compatibility layer.
            application!.Visible = false;
            application.DisplayAlerts = 0;                 // wdAlertsNone
            application.AutomationSecurity = 3;            // msoAutomationSecurityForceDisable

            options = application.Options;
            originalUpdateLinks = (bool)options.UpdateLinksAtOpen;
            options.UpdateLinksAtOpen = false;

            documents = application.Documents;
            // A fresh random string is passed as every password for each call.
            var unmatchablePassword = Guid.NewGuid().ToString("N");
            document = documents.Open(
                FileName: source,
                ConfirmConversions: false,
                ReadOnly: true,
                AddToRecentFiles: false,
                PasswordDocument: unmatchablePassword,
                PasswordTemplate: unmatchablePassword,
                Revert: false,
                WritePasswordDocument: unmatchablePassword,
                WritePasswordTemplate: unmatchablePassword,
                Visible: false,
                OpenAndRepair: false,
                NoEncodingDialog: true);

            if (format == OfficeFormat.Pdf)
            {
                const int wdExportFormatPDF = 17;
                document.ExportAsFixedFormat(
                    OutputFileName: destination,
                    ExportFormat: wdExportFormatPDF,
                    OpenAfterExport: false,
                    IncludeDocProps: false,
                    KeepIRM: true);
            }
            else
            {
                document.SaveAs2(FileName: destination, FileFormat: format == OfficeFormat.Docx ? 16 : 0, AddToRecentFiles: false);
            }

            // A zero-byte file counts as a failed conversion, just like a missing one.
            if (!File.Exists(destination) || new FileInfo(destination).Length == 0)
            {
                throw new IOException("Word non ha prodotto il documento convertito.");
            }

            return true;
        }
        catch (COMException ex)
        {
            // Only COM failures are wrapped with Word's message; other exceptions reach the caller
            // unchanged.
            throw new IOException("Word non ha potuto convertire il documento. Verifica che sia leggibile, non protetto da password e che Word sia attivato. " + ex.Message, ex);
        }
        finally
        {
            // Each cleanup step has its own try block, so one failure cannot skip the later steps.
            // The document is closed before Word quits.
            try { if (document != null) document.Close(SaveChanges: 0); } catch { }
            try
            {
                if (originalUpdateLinks is bool update) if (options != null) options.UpdateLinksAtOpen = update;
            }
            catch { }
            try { if (application != null) application.Quit(SaveChanges: 0); } catch { }
            // The objects are released in child-to-parent order, document first and application
            // last.
            foreach (var comObject in new object?[] { document, documents, options, application })
            {
                try { if (comObject != null && Marshal.IsComObject(comObject)) Marshal.FinalReleaseComObject(comObject); } catch { }
            }
        }
    });
}
