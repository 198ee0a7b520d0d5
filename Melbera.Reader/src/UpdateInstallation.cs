using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Melbera.Reader;

/// <summary>
/// Where this copy runs from and how a downloaded installer is started. MSIX/Store packages are
/// updated by their own channel.
/// </summary>
public static class UpdateInstallation
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, char[]? name);

    /// <summary>
    /// Windows answers APPMODEL_ERROR_NO_PACKAGE (15700) when the process has no package identity.
    /// </summary>
    public static bool IsPackaged { get; } = Packaged();

    /// <summary>The per-user install folder the installer writes to.</summary>
    public static string InstalledExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MELBERA Reader", "Melbera.Reader.exe");

    public static void Start(string installer)
    {
        if (!File.Exists(installer)) throw new FileNotFoundException("Il file dell’aggiornamento scaricato non è più disponibile. Scaricalo di nuovo.", installer);
        // The shell runs the installer, so its elevation prompt appears; a refused prompt throws.
        using var process = Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(installer)! })
            ?? throw new InvalidOperationException("Impossibile avviare l’installazione dell’aggiornamento.");
    }

    private static bool Packaged()
    {
        try { int length = 0; return GetCurrentPackageFullName(ref length, null) != 15700; }
        catch (EntryPointNotFoundException) { return false; }
    }
}
