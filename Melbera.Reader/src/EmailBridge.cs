using System.Diagnostics;
using System.IO;

namespace Melbera.Reader;

public static class EmailBridge
{
    /// <summary>
    /// Returns how the attachment was handed to the mail client, or throws with a user-facing
    /// message. The optional delegates replace the helper runs and the draft launch; when they are
    /// null, the private defaults and Process.Start are used.
    /// </summary>
    public static async Task<ComposeResult> ComposeAsync(EmailAttachment attachment, nint owner,
        MailClientRegistration? client = null,
        Func<MailClientRegistration, EmailAttachment, nint, Task<int>>? run = null,
        Action<ProcessStartInfo>? launch = null,
        Func<MailClientRegistration, EmailAttachment, nint, Task<int>>? runNotes = null)
    {
        // When no registration is supplied, it is resolved here. The attachment must exist before
        // any helper runs, so a missing PDF fails before any compose attempt.
        client ??= MailClientResolver.Resolve();
        if (!File.Exists(attachment.Path)) throw new FileNotFoundException("Allegato PDF non trovato.", attachment.Path);
        // Notes clients always go through the Notes helper. Other clients without a provider path
        // skip the helper and take code 26, which lands in the draft branch below.
        int rc = client.IsNotes ? await (runNotes ?? RunNotesAsync)(client, attachment, owner) : (client.ProviderPath is null ? 26 : await (run ?? RunAsync)(client, attachment, owner));
        if (rc == 0) return client.IsNotes ? ComposeResult.NotesComposed : ComposeResult.MapiComposed;
        if (rc == 1) return ComposeResult.Cancelled;
        // Codes 2 and 26 fall back to writing a draft file and opening it with the client's draft
        // command. Any other nonzero code throws below.
        if (rc == 2 || rc == 26)
        {
            // The draft is created on a worker thread so this await does not block the caller. The
            // path is kept so the error message can show where the draft was saved.
            var draft = await Task.Run(() => EmailComposer.CreateDraft(attachment));
            if (client.DraftCommand is null)
                throw new InvalidOperationException(client.Name + " non espone una composizione con allegati compatibile. La bozza con il PDF è conservata qui: " + draft + ". Verifica le associazioni del client di posta in Windows.");
            var psi = MailClientResolver.DraftStartInfo(client.DraftCommand, draft);
            if (launch is null) Process.Start(psi); else launch(psi);
            return ComposeResult.DraftOpened;
        }
        // Codes outside 0–65535 are reported as a crash in hex. For example, rc = -1 prints as
        // 0xFFFFFFFF.
        if (rc is < 0 or > 65535) throw new InvalidOperationException($"Il componente di posta di {client.Name} si è interrotto (0x{rc:X8}). MELBERA resta aperto e il documento è conservato. Verifica il client di posta prima di riprovare.");
        throw new InvalidOperationException(client.IsNotes
            ? client.Name + " non ha confermato l'apertura della composizione. Controlla le finestre di Notes prima di riprovare: la richiesta non viene ripetuta automaticamente per evitare bozze duplicate. Il PDF è conservato."
            : $"{client.Name} non ha aperto la composizione (MAPI {rc}). Il documento è conservato. Reader non invia email automaticamente.");
    }
    /// <summary>
    /// For Notes, the helper architecture comes from the provider DLL when it exists, otherwise
    /// "x64". The target is "ole", and the owner is passed as zero.
    /// </summary>
    private static Task<int> RunNotesAsync(MailClientRegistration client, EmailAttachment attachment, nint owner)
        => RunHelperAsync(client.ProviderPath != null && File.Exists(client.ProviderPath) ? MailClientResolver.HelperArchitecture(client.ProviderPath) : "x64", "--notes", "ole", attachment, IntPtr.Zero);
    private static async Task<int> RunAsync(MailClientRegistration client, EmailAttachment attachment, nint owner)
    {
        var dll = client.ProviderPath!;
        // Defense-in-depth: the provider comes from the Windows MAPI registry
        // (user-writable). Refuse anything that is not an absolute, local, existing
        // *.dll so a tampered registry value cannot make us LoadLibrary/LoadLibraryEx a
        // relative name (CWD path-hijack), a UNC/remote DLL, or an arbitrary directory.
        if (!Path.IsPathFullyQualified(dll) || dll.StartsWith(@"\\", StringComparison.Ordinal) || !File.Exists(dll))
            return 26; // treated as "unavailable" -> .eml fallback / clear error
        return await RunHelperAsync(MailClientResolver.HelperArchitecture(dll), "--provider", dll, attachment, owner);
    }

    /// <summary>
    /// Runs the helper executable for the chosen architecture and returns its exit code unchanged.
    /// Callers map that code to a result.
    /// </summary>
    private static async Task<int> RunHelperAsync(string architecture, string mode, string target, EmailAttachment attachment, nint owner)
    {
        // For example, architecture "x64" resolves to Melbera.Reader.EmailHelper.x64.exe next to
        // the application.
        var helper = Path.Combine(AppContext.BaseDirectory, "Melbera.Reader.EmailHelper." + architecture + ".exe");
        if (!File.Exists(helper)) throw new FileNotFoundException("Componente di composizione email mancante. Reinstalla o estrai completamente MELBERA Reader.", helper);
        var start = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory };
        // ArgumentList passes each value as one argument, so paths and subjects with spaces stay
        // intact. The owner handle is sent as hex, so 0x1A2B becomes "1A2B".
        foreach (var arg in new[] { mode, target, "--attachment", attachment.Path, "--subject", attachment.Subject, "--owner", owner.ToInt64().ToString("X") }) start.ArgumentList.Add(arg);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Impossibile aprire il componente di posta.");
        // Waits with no timeout, so the returned task completes only when the helper exits.
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
}

public sealed record EmailAttachment(string Path, string Subject);
