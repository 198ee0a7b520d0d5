/*
 * Runs a native print session for a PdfRasterDocument on behalf of a WPF window and reports how it
 * ended as a Task<bool>. Start gives each instance a fresh numeric context, registers it in a
 * static dictionary, and passes that number with one static callback to the native begin call. It
 * also ties the session's lifetime to the owner window's Closed event. The native side reports
 * back through Completed, which finds the session by context and sets the task once. Dispose, also
 * run when the owner closes, ends the native session, drops the context and completes the task
 * with false if it is still pending.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Melbera.Reader;

public sealed class NativePrintSession : IDisposable
{
    private const string Library = "Melbera.Reader.NativePrint.dll";
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CompletionCallback(IntPtr context, int status, int error);
    /// <summary>
    /// Held in a static field so the delegate stays reachable, and the function pointer marshalled
    /// from it stays valid for as long as native code might call it.
    /// </summary>
    private static readonly CompletionCallback Callback = Completed;
    /// <summary>
    /// Number of this instance, passed to native code as the callback context and removed from
    /// Sessions in Dispose. Numbers are never reused, so a late callback finds no session.
    /// </summary>
    private nint callbackContext;
    /// <summary>
    /// Concurrent because Start, Dispose and the native callback can all reach it, with no lock
    /// around any of them.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, NativePrintSession> Sessions = new();
    /// <summary>
    /// Advanced only with Interlocked.Increment, so the first context is 1 and zero is never handed
    /// out.
    /// </summary>
    private static long lastContext;
    /// <summary>
    /// Zero means no native session exists, either because Begin never produced one or because
    /// Dispose has ended it.
    /// </summary>
    private nint handle;
    private System.Windows.Window? owner;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside the
    /// native callback or inside Dispose.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    [DllImport(Library, EntryPoint = "MelberaPrintBegin", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)]
    private static extern int Begin(nint hwnd, nint document, string title, uint currentPage, CompletionCallback callback, nint context, out nint session);

    [DllImport(Library, EntryPoint = "MelberaPrintEnd", CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)]
    private static extern void End(nint session);

    [DllImport(Library, EntryPoint = "MelberaPrintDiagnostics", CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)]
    private static extern int Diagnostic(nint session, out int pages, out int previews, out int error);

    [DllImport(Library, EntryPoint = "MelberaPrintJobProbe", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)]
    private static extern int JobProbe(nint session, string path);

    [DllImport(Library, EntryPoint = "MelberaPrintProbe", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)]
    private static extern int Probe(nint document, uint page, float paperWidth, float paperHeight, float left, float top, float printableWidth, float printableHeight, float width, float height, string path);

    private NativePrintSession() { }

    public Task<bool> Completion => completion.Task;

    /// <summary>
    /// Must be called on the owner's UI thread, because VerifyAccess throws otherwise. currentPage
    /// is zero-based: with 5 pages, 0 to 4 pass and 5 throws. The value is sent to native code as a
    /// uint.
    /// </summary>
    public static NativePrintSession Start(System.Windows.Window owner, PdfRasterDocument document, string title, int currentPage = 0)
    {
        owner.Dispatcher.VerifyAccess();
        if (currentPage < 0 || currentPage >= document.PageCount)
            throw new ArgumentOutOfRangeException(nameof(currentPage));
        var session = new NativePrintSession();
        // The session is registered before Begin, so a callback that arrives while Begin is still
        // running can find it.
        session.callbackContext = (nint)Interlocked.Increment(ref lastContext);
        Sessions[session.callbackContext] = session;
        try
        {
            // A failing HRESULT throws here; the catch then removes the context and ends any
            // half-made session.
            Marshal.ThrowExceptionForHR(Begin(new System.Windows.Interop.WindowInteropHelper(owner).EnsureHandle(), document.NativePointer, title, (uint)currentPage, Callback, session.callbackContext, out session.handle));
            // The owner is stored and hooked only after Begin succeeds, so a Dispose from the
            // catch has no event to unhook.
            session.owner = owner;
            owner.Closed += session.OwnerClosed;
            // Keeps the document reachable until after Begin has used its native pointer.
            GC.KeepAlive(document);
            return session;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Maps the native result onto the task. Any negative error, such as -1, faults it with an
    /// inner exception built from that HRESULT. Status 2 with error 0 faults it with no inner
    /// exception. Otherwise the task gets true only for status 1, so status 0 with error 0 gives
    /// false. Because every setter is a Try call, only the first outcome counts.
    /// </summary>
    private static void Completed(IntPtr context, int status, int error)
    {
        try
        {
            // After Dispose the context is removed, so a late callback returns here.
            if (!Sessions.TryGetValue(context, out var session)) return;
            if (error < 0 || status == 2)
                session.completion.TrySetException(new InvalidOperationException("La stampa di Windows non è stata completata.", error < 0 ? Marshal.GetExceptionForHR(error) : null));
            else session.completion.TrySetResult(status == 1);
        }
        catch { }
    }

    /// <summary>
    /// Throws ObjectDisposedException once Dispose has cleared the handle. A failing HRESULT from
    /// the native query throws instead of returning the tuple.
    /// </summary>
    public (int Pages, int Previews, int Error) Diagnostics()
    {
        ObjectDisposedException.ThrowIf(handle == IntPtr.Zero, this);
        Marshal.ThrowExceptionForHR(Diagnostic(handle, out var pages, out var previews, out var error));
        return (pages, previews, error);
    }

    public void CaptureJobProbe(string path)
    {
        ObjectDisposedException.ThrowIf(handle == IntPtr.Zero, this);
        Marshal.ThrowExceptionForHR(JobProbe(handle, path));
    }

    /// <summary>
    /// Each step is guarded or uses a Try call, so calling Dispose twice, or from both the catch in
    /// Start and OwnerClosed, is harmless.
    /// </summary>
    public void Dispose()
    {
        if (owner is not null)
        {
            owner.Closed -= OwnerClosed;
            owner = null;
        }
        if (handle != IntPtr.Zero)
        {
            End(handle);
            handle = IntPtr.Zero;
        }
        // With the context gone, any later native callback returns early in Completed.
        Sessions.TryRemove(callbackContext, out _);
        completion.TrySetResult(false);
    }

    private void OwnerClosed(object? sender, EventArgs e) => Dispose();

    /// <summary>
    /// Needs no session instance and works straight from the document's native pointer. KeepAlive
    /// holds the document until the native call returns.
    /// </summary>
    public static void RenderProbe(PdfRasterDocument document, int page, float paperWidth, float paperHeight, float left, float top, float printableWidth, float printableHeight, float width, float height, string path)
    {
        Marshal.ThrowExceptionForHR(Probe(document.NativePointer, (uint)page, paperWidth, paperHeight, left, top, printableWidth, printableHeight, width, height, path));
        GC.KeepAlive(document);
    }
}
