/*
 * Builds and writes per-user registry entries that offer the reader to Windows as a PDF handler.
 * Plan validates the executable and picks one of three identities (portable, installed,
 * standalone), from which it derives the display name, ProgID and key paths. Register then writes
 * every planned string value under the current-user hive or a supplied root.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace Melbera.Reader;

public sealed record AppRegistryEntry(string Key, string Name, string Value);
public sealed record DefaultPdfRegistration(string Name, string ProgId, string SettingsUri, IReadOnlyList<AppRegistryEntry> Entries);

public static class DefaultPdfApplication
{
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

    public static DefaultPdfRegistration Plan(string executable, bool portable)
    {
        executable = Path.GetFullPath(executable);
        // Quotes and control characters are rejected because the path is embedded in quoted icon
        // and command strings, where a stray quote would break the "%1" command line.
        if (!File.Exists(executable) || executable.Contains('"') || executable.Any(char.IsControl) ||
            !Path.GetFileName(executable).Equals("Melbera.Reader.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Eseguibile di MELBERA Reader non trovato. Estrai tutta la cartella del programma prima di impostarlo come lettore predefinito.");
        // Portable takes precedence over installed, so portable=true with the installed path still
        // yields "MelberaReader.Portable".
        bool installed = executable.Equals(UpdateInstallation.InstalledExe, StringComparison.OrdinalIgnoreCase);
        string name = portable ? "MELBERA Reader Portable" : installed ? "MELBERA Reader" : "MELBERA Reader (senza installazione)";
        string id = portable ? "MelberaReader.Portable" : installed ? "MelberaReader" : "MelberaReader.Standalone";
        string capabilities = "Software\\MELBERA\\" + (portable ? "ReaderPortable" : installed ? "Reader" : "ReaderStandalone") + "\\Capabilities";
        string progId = id + ".PDF";
        // Capabilities plus RegisteredApplications list the app under Default Apps, the ProgID
        // keys supply its icon and open command, and OpenWithProgids adds it to Open With for .pdf
        // without replacing the current default.
        var entries = new List<AppRegistryEntry> {
            new(capabilities, "ApplicationName", name),
            new(capabilities, "ApplicationDescription", "Lettura, annotazione e stampa dei documenti PDF con MELBERA Reader"),
            new(capabilities, "ApplicationIcon", "\"" + executable + "\",0"),
            new(capabilities + "\\FileAssociations", ".pdf", progId),
            new("Software\\RegisteredApplications", name, capabilities),
            new("Software\\Classes\\" + progId, "", "Documento PDF - " + name),
            new("Software\\Classes\\" + progId, "FriendlyTypeName", "Documento PDF - " + name),
            new("Software\\Classes\\" + progId + "\\DefaultIcon", "", "\"" + executable + "\",0"),
            new("Software\\Classes\\" + progId + "\\shell\\open\\command", "", "\"" + executable + "\" \"%1\""),
            new("Software\\Classes\\.pdf\\OpenWithProgids", progId, "")
        };
        return new(name, progId, "ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(name), entries);
    }

    public static void Register(DefaultPdfRegistration registration, RegistryKey? userRoot = null)
    {
        var root = userRoot ?? Registry.CurrentUser;
        foreach (AppRegistryEntry entry in registration.Entries)
            using (var key = root.CreateSubKey(entry.Key, true) ?? throw new IOException("Impossibile registrare MELBERA Reader per questo utente."))
                key.SetValue(entry.Name, entry.Value, RegistryValueKind.String);
        // 0x08000000 is SHCNE_ASSOCCHANGED, which tells the shell that associations changed; it is
        // sent only when writing to the real current-user hive.
        if (userRoot is null) SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }
}
