/*
 * Finds the current user's mail client in the Windows registry and turns its commands into
 * something the program can launch or inspect. Resolve reads the mailto UserChoice ProgId and
 * collects every client under Software\Clients\Mail across both registry views and both hives. It
 * hands them to Select, which picks one by ProgId, executable or default name; a missing draft
 * command may then be taken from the system .eml handler. SameExecutable and DraftStartInfo split
 * command lines through Arguments, and HelperArchitecture reads a provider DLL's PE header.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace Melbera.Reader;

/// <summary>Installed Windows mail client: display name, provider DLL, the
/// associated mailto ProgId and command, and the command used to open a draft
/// (.eml) when one is known.</summary>
public sealed record MailClientRegistration(
    string Name,
    string ProviderPath,
    string MailtoProgId,
    string MailtoCommand,
    string DraftCommand)
{
    /// <summary>
    /// True when the mailto ProgId, or the client name among those listed, matches ignoring case.
    /// </summary>
    public bool IsNotes =>
        string.Equals(MailtoProgId, "Notes.mailto", StringComparison.OrdinalIgnoreCase) ||
        new[] { "HCL Notes", "IBM Notes", "Lotus Notes" }.Contains(Name, StringComparer.OrdinalIgnoreCase);
}

public static class MailClientResolver
{
    /// <summary>Resolves the current user's mailto client: the UserChoice ProgId
    /// wins over the default name in Software\Clients\Mail.</summary>
    public static MailClientRegistration Resolve()
    {
        using var choice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice");
        var progId = choice?.GetValue("ProgId") as string;
        // Null when UserChoice is missing or ReadCommand rejects the ProgId.
        var mailtoCommand = ReadCommand(progId);
        var clients = new List<MailClientRegistration>();
        string? defaultName = null;
        // Visits the 64-bit view before the 32-bit one, each with the user hive first; the
        // earliest default name wins, and because Select takes the first match, clients seen
        // earlier also win over later duplicates.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var mailClients = root.OpenSubKey(@"Software\Clients\Mail");
            defaultName ??= mailClients?.GetValue("") as string;
            if (mailClients is null) continue;
            foreach (var name in mailClients.GetSubKeyNames())
            {
                using var key = mailClients.OpenSubKey(name);
                if (key is null) continue;
                using var mailtoCapability = key.OpenSubKey(@"Capabilities\URLAssociations");
                using var mailtoCommandKey = key.OpenSubKey(@"Protocols\mailto\shell\open\command");
                using var fileCapability = key.OpenSubKey(@"Capabilities\FileAssociations");
                var registeredMailtoProgId = mailtoCapability?.GetValue("mailto") as string;
                // Prefers the command of the ProgId declared in the client's capabilities, falling
                // back to the client's own Protocols\mailto open command.
                var registeredMailtoCommand = ReadCommand(registeredMailtoProgId) ?? (mailtoCommandKey?.GetValue("") as string);
                // The draft verb comes from the client's .eml file association, else from a ProgId
                // built by renaming the mailto one, for example Client.mailto becoming
                // Client.emlfile.
                var draft = ReadCommand(fileCapability?.GetValue(".eml") as string) ??
                            ReadCommand(registeredMailtoProgId?.Replace(".mailto", ".emlfile", StringComparison.OrdinalIgnoreCase));
                clients.Add(new MailClientRegistration(name, Expand(key.GetValue("DLLPath") as string),
                    registeredMailtoProgId, registeredMailtoCommand, draft));
            }
        }
        var resolved = Select(progId, mailtoCommand, defaultName, clients);
        // Without a registered draft verb, the system .eml handler is accepted
        // only when it starts the same executable as the mailto command.
        if (resolved.DraftCommand is null)
        {
            using var emlClass = Registry.ClassesRoot.OpenSubKey(".eml");
            var claimedCommand = ReadCommand(emlClass?.GetValue("") as string);
            if (SameExecutable(claimedCommand, resolved.MailtoCommand)) resolved = resolved with { DraftCommand = claimedCommand };
        }
        return resolved;
    }

    public static MailClientRegistration Select(
        string? progId,
        string? mailtoCommand,
        string? defaultName,
        IEnumerable<MailClientRegistration> clients)
    {
        var candidates = clients.ToArray();
        // With a UserChoice ProgId, a client matches by that ProgId or by a command starting the
        // same executable; without one, only the default client name counts.
        var resolved = !string.IsNullOrWhiteSpace(progId)
            ? candidates.FirstOrDefault(client => string.Equals(progId, client.MailtoProgId, StringComparison.OrdinalIgnoreCase) ||
                                                  SameExecutable(mailtoCommand, client.MailtoCommand))
            : candidates.FirstOrDefault(client => string.Equals(defaultName, client.Name, StringComparison.OrdinalIgnoreCase));
        if (resolved is not null)
        {
            // A default Microsoft Outlook registration without a DLLPath falls
            // back to the system MAPI DLL.
            if (resolved.ProviderPath is null && string.Equals(resolved.Name, "Microsoft Outlook", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(defaultName, resolved.Name, StringComparison.OrdinalIgnoreCase))
                resolved = resolved with { ProviderPath = Path.Combine(Environment.SystemDirectory, "mapi32.dll") };
            // The UserChoice command, when present, replaces the client's registered mailto
            // command.
            return resolved with { MailtoCommand = mailtoCommand ?? resolved.MailtoCommand };
        }
        // No registered client matched: keep the mailto command without a
        // provider or draft command.
        return new(progId ?? defaultName ?? "Client di posta predefinito", null, progId, mailtoCommand, null);
    }

    static string? ReadCommand(string? progId)
    {
        // A backslash would let the value reach a key path other than ProgId\shell\open\command,
        // so such values, blanks and names over 256 characters give null.
        if (string.IsNullOrWhiteSpace(progId) || progId.Contains('\\') || progId.Length > 256) return null;
        using var key = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command");
        return Expand(key?.GetValue("") as string);
    }
    static string? Expand(string? value) => string.IsNullOrWhiteSpace(value) ? null : Environment.ExpandEnvironmentVariables(value);

    /// <summary>Strictly determines whether two command lines start the same
    /// executable. Both first tokens must be fully qualified paths, so a
    /// relative token is never resolved against the current directory.</summary>
    public static bool SameExecutable(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
        var firstArguments = Arguments(first);
        var secondArguments = Arguments(second);
        return firstArguments.Length > 0 && secondArguments.Length > 0 &&
               Path.IsPathFullyQualified(firstArguments[0]) && Path.IsPathFullyQualified(secondArguments[0]) &&
               string.Equals(Path.GetFullPath(firstArguments[0]), Path.GetFullPath(secondArguments[0]), StringComparison.OrdinalIgnoreCase);
    }

    public static ProcessStartInfo DraftStartInfo(string command, string draft)
    {
        var parts = Arguments(command);
        // The executable must exist at a fully qualified path; a bare name is refused rather than
        // resolved through the search path.
        if (parts.Length == 0 || !Path.IsPathFullyQualified(parts[0]) || !File.Exists(parts[0]))
            throw new InvalidOperationException("Comando del client di posta non valido.");
        // Shell execution is off and arguments go through ArgumentList, so a draft path with
        // spaces reaches the process as one argument without manual quoting.
        var psi = new ProcessStartInfo(parts[0]) { UseShellExecute = false };
        var substituted = false;
        foreach (var part in parts.Skip(1))
        {
            var argument = part;
            // Each %1, %L or %l inside a token becomes the draft path; for "C:\App\mail.exe" /eml
            // "%1" the parser has already stripped the quotes, giving the arguments /eml and the
            // draft path, while a command with no placeholder gets the path appended.
            foreach (var placeholder in new[] { "%1", "%L", "%l" })
                if (argument.Contains(placeholder, StringComparison.Ordinal))
                {
                    argument = argument.Replace(placeholder, draft, StringComparison.Ordinal);
                    substituted = true;
                }
            psi.ArgumentList.Add(argument);
        }
        if (!substituted) psi.ArgumentList.Add(draft);
        return psi;
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern nint CommandLineToArgvW(string command, out int count);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern nint LocalFree(nint memory);
    public static string[] Arguments(string command)
    {
        // The call returns one block holding an array of string pointers; each is read at index
        // times pointer size, and the block is released once in the finally.
        var pointer = CommandLineToArgvW(command, out var count);
        // The exception takes the error code saved through SetLastError.
        if (pointer == nint.Zero) throw new System.ComponentModel.Win32Exception();
        try
        {
            return Enumerable.Range(0, count).Select(index =>
                System.Runtime.InteropServices.Marshal.PtrToStringUni(System.Runtime.InteropServices.Marshal.ReadIntPtr(pointer, index * nint.Size))!).ToArray();
        }
        finally { LocalFree(pointer); }
    }

    public static string HelperArchitecture(string provider)
    {
        // Read, write and delete sharing let the DLL be inspected while another process holds it
        // open.
        using var stream = new FileStream(provider, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new BinaryReader(stream);
        // The file must hold at least a full 64-byte DOS header and start with the DOS signature.
        if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("Il componente di posta non è una DLL Windows valida.");
        stream.Position = 60;
        var peHeaderOffset = reader.ReadInt32();
        // The PE header must lie past the DOS header and leave room for the 4-byte signature plus
        // the 2-byte machine field, hence the Length minus 6 bound.
        if (peHeaderOffset < 64 || peHeaderOffset > stream.Length - 6) throw new InvalidDataException("Componente di posta non valido.");
        stream.Position = peHeaderOffset;
        if (reader.ReadUInt32() != 0x00004550) throw new InvalidDataException("Componente di posta non valido.");
        // The machine field directly follows the signature; values other than the two mapped here
        // throw.
        return reader.ReadUInt16() switch
        {
            0x014C => "x86",
            0x8664 => "x64",
            _ => throw new InvalidDataException("Architettura del componente di posta non supportata.")
        };
    }
}
