using System.Text.Json;

namespace Melbera.Reader;

/// <summary>
/// Update manifest for the Windows reader, accepted only after every field passes validation in Parse.
/// </summary>
public sealed record WindowsReaderRelease(int Schema, string Version, string InstallerUrl, long Bytes, string Sha256, int MinWindowsBuild, string Notes)
{
    /// <summary>
    /// MELBERA_UPDATE_BASE points the update site elsewhere (for runs and tests on this machine),
    /// e.g. "http://127.0.0.1:8080/".
    /// </summary>
    static string Downloads => Environment.GetEnvironmentVariable("MELBERA_UPDATE_BASE") is { Length: > 0 } local
        ? local.TrimEnd('/') + "/" : "https://updates.example/non-solo-email/downloads/";
    public static string ManifestUrl => Downloads + "updates-windows.json";

    public static WindowsReaderRelease Parse(string json)
    {
        if (json.Length > 64 * 1024)
            throw new InvalidDataException("Risposta aggiornamenti troppo grande.");
        WindowsReaderRelease? value = JsonSerializer.Deserialize<WindowsReaderRelease>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, MaxDepth = 8 });
        // Version must be three numeric parts, e.g. "1.4.12"; MinWindowsBuild is a Windows 10 or
        // later build number (10240 or more).
        if (value is null || value.Schema != 1 || value.Version is null || value.Sha256 is null || value.Notes is null
            || !System.Text.RegularExpressions.Regex.IsMatch(value.Version, @"^\d{1,3}\.\d{1,3}\.\d{1,5}$")
            || !System.Version.TryParse(value.Version, out _)
            || value.MinWindowsBuild is < 10240 or > 99999
            || value.Bytes is < 1024 or > 500_000_000
            || !System.Text.RegularExpressions.Regex.IsMatch(value.Sha256, @"^[a-fA-F0-9]{64}$")
            || value.Notes.Length > 4000)
            throw new InvalidDataException("Informazioni aggiornamento Windows non valide.");
        // The URL must equal exactly the one built from the version, e.g. version "1.4.12" gives
        // ".../MelberaReader_1.4.12_Windows_x64.exe"; any other host or path is rejected.
        string expectedUrl = Downloads + "MelberaReader_" + value.Version + "_Windows_x64.exe";
        if (!string.Equals(value.InstallerUrl, expectedUrl, StringComparison.Ordinal)) throw new InvalidDataException("Il download per Windows non proviene dall’indirizzo ufficiale MELBERA.");
        return value;
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public System.Version Number => System.Version.Parse(this.Version);

    public bool IsNewerThan(string current) => Number > System.Version.Parse(current);
}
