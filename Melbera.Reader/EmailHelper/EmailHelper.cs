using System.Globalization;
using System.Runtime.InteropServices;

namespace Melbera.Reader;

/// <summary>
/// Opens the mail client's compose window with the PDF attached, for EmailBridge.RunHelperAsync:
/// <c>--provider &lt;dll&gt;</c> (Simple MAPI) or <c>--notes ole</c>, then <c>--attachment</c>, <c>--subject</c>
/// and <c>--owner &lt;hex window handle&gt;</c>. The exit code is the MAPI result: 0 composed, 1 cancelled by
/// the user, 2 failure and 26 not supported (EmailBridge then opens an .eml draft), others as MAPI returns them.
/// </summary>
internal static class EmailHelper
{
    private const uint MapiLogonUi = 0x1, MapiDialog = 0x8;
    private const int MapiFailure = 2, MapiNotSupported = 26;

    [STAThread]
    private static int Main(string[] args)
    {
        string? Value(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
        var attachment = Value("--attachment") ?? ""; var subject = Value("--subject") ?? "";
        if (Value("--notes") == "ole") return Notes(attachment, subject);
        return Value("--provider") is { } provider
            ? Mapi(provider, attachment, subject, (nint)long.Parse(Value("--owner") ?? "0", NumberStyles.HexNumber))
            : MapiFailure;
    }

    /// <summary>
    /// MAPISendMailW where the provider exports it, else MAPISendMail with the same structures in
    /// the ANSI code page. The dialog flag makes the client show its compose window, owned by the
    /// given window, and never send by itself.
    /// </summary>
    private static int Mapi(string provider, string attachment, string subject, nint owner)
    {
        if (!NativeLibrary.TryLoad(provider, out var library)) return MapiFailure;
        var unicode = NativeLibrary.TryGetExport(library, "MAPISendMailW", out var send);
        if (!unicode && !NativeLibrary.TryGetExport(library, "MAPISendMail", out send)) return MapiNotSupported;
        Func<string, nint> toNativeString = unicode ? Marshal.StringToHGlobalUni : Marshal.StringToHGlobalAnsi;
        // The process ends right after the call, which frees these blocks.
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDesc>());
        Marshal.StructureToPtr(new MapiFileDesc { Position = uint.MaxValue, PathName = toNativeString(attachment), FileName = toNativeString(Path.GetFileName(attachment)) }, file, false);
        var message = new MapiMessage { Subject = toNativeString(subject), FileCount = 1, Files = file };
        return (int)Marshal.GetDelegateForFunctionPointer<MapiSendMail>(send)(0, owner, ref message, MapiLogonUi | MapiDialog, 0);
    }

    /// <summary>
    /// Notes' OLE automation: a memo in the user's mail database with the PDF embedded, opened for
    /// editing in the Notes client. A failure before the memo is shown falls back to the draft; once
    /// Notes was asked to show it, an error is passed on as its HRESULT.
    /// </summary>
    private static int Notes(string attachment, string subject)
    {
        if (Type.GetTypeFromProgID("Notes.NotesSession") is not { } sessionType || Type.GetTypeFromProgID("Notes.NotesUIWorkspace") is not { } workspaceType)
            return MapiNotSupported;
        dynamic memo;
        try
        {
            dynamic session = Activator.CreateInstance(sessionType)!;
            dynamic mail = session.GetDatabase("", "");
            mail.OpenMail();
            memo = mail.CreateDocument();
            memo.ReplaceItemValue("Form", "Memo");
            memo.ReplaceItemValue("Subject", subject);
            memo.CreateRichTextItem("Body").EmbedObject(1454, "", attachment); // EMBED_ATTACHMENT
        }
        catch (COMException) { return MapiFailure; }
        try { ((dynamic)Activator.CreateInstance(workspaceType)!).EditDocument(true, memo); return 0; }
        catch (COMException error) { return error.HResult; }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint MapiSendMail(nint session, nint uiParam, ref MapiMessage message, uint flags, uint reserved);

    // MapiMessage(W) and MapiFileDesc(W) from MAPI.h: the string fields are pointers, so one layout
    // serves the ANSI and the Unicode entry point.
    [StructLayout(LayoutKind.Sequential)]
    private struct MapiMessage
    {
        public uint Reserved;
        public nint Subject, NoteText, MessageType, DateReceived, ConversationId;
        public uint Flags;
        public nint Originator;
        public uint RecipCount;
        public nint Recips;
        public uint FileCount;
        public nint Files;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MapiFileDesc
    {
        public uint Reserved, Flags, Position;
        public nint PathName, FileName, FileType;
    }
}
