/*
 * Parses and validates the JSON update manifest for the macOS reader, returning a record only when
 * every field passes. The two public entry points differ only in the package suffix the installer
 * URL must end with: ".dmg" for releases, "_Anteprima.zip" for preview builds. Number and Minimum
 * re-parse the checked strings, so on records from Parse they do not throw.
 */
using System.Text.Json;

namespace Melbera.Reader;

public sealed record MacReaderRelease(int Schema, string Version, string InstallerUrl, long Bytes, string Sha256, string MinimumMacOS, string Notes)
{
    /// <summary>
    /// Shared base for both manifest addresses and for the installer URL Parse requires.
    /// </summary>
    const string Downloads = "https://updates.example/non-solo-email/downloads/";
    public const string ManifestUrl = Downloads + "updates-mac.json";
    public const string PreviewManifestUrl = Downloads + "updates-mac-preview.json";

    public static MacReaderRelease Parse(string json) => Parse(json, ".dmg");
    public static MacReaderRelease ParsePreview(string json) => Parse(json, "_Anteprima.zip");
    static MacReaderRelease Parse(string json, string packageSuffix)
    {
        // Length is checked before deserializing, so oversized replies are never parsed.
        if (json.Length > 64 * 1024)
            throw new InvalidDataException("Risposta aggiornamenti troppo grande.");
        // Case-insensitive matching lets "version" or "Version" fill the record; MaxDepth 8 caps
        // nesting.
        MacReaderRelease? value = JsonSerializer.Deserialize<MacReaderRelease>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, MaxDepth = 8 });
        // Deserialization can leave string fields null despite their types, hence the explicit
        // null checks. Version needs three numeric parts such as "1.4.12"; MinimumMacOS needs a
        // two-digit major of at least 13, so "14.2.1" passes and "12.6" fails; Bytes must lie in
        // 1024..500,000,000; Sha256 is 64 hex digits of either case.
        if (value is null || value.Schema != 1 || value.Version is null || value.MinimumMacOS is null
            || value.Sha256 is null || value.Notes is null
            || !System.Text.RegularExpressions.Regex.IsMatch(value.Version, @"^\d{1,3}\.\d{1,3}\.\d{1,5}$")
            || !System.Version.TryParse(value.Version, out _)
            || !System.Text.RegularExpressions.Regex.IsMatch(value.MinimumMacOS, @"^\d{2}\.\d{1,2}(\.\d{1,2})?$")
            || !System.Version.TryParse(value.MinimumMacOS, out System.Version? minimum) || minimum.Major < 13
            || value.Bytes is < 1024 or > 500_000_000
            || !System.Text.RegularExpressions.Regex.IsMatch(value.Sha256, @"^[a-fA-F0-9]{64}$")
            || value.Notes.Length > 4000)
            throw new InvalidDataException("Informazioni aggiornamento macOS non valide.");
        // The URL must equal exactly the one built from the version, e.g. version "1.4.12" gives
        // ".../MelberaReader_1.4.12_macOS_arm64.dmg"; any other host or path is rejected.
        string expectedUrl = Downloads + "MelberaReader_" + value.Version + "_macOS_arm64" + packageSuffix;
        // Ordinal, exact comparison; a missing InstallerUrl is null and also fails here.
        if (!string.Equals(value.InstallerUrl, expectedUrl, StringComparison.Ordinal)) throw new InvalidDataException("Il download macOS non proviene dall’indirizzo ufficiale MELBERA.");
        return value;
    }

    /// <summary>
    /// System.Version compares parts numerically, so "1.10.0" ranks above "1.9.0".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Version Number => System.Version.Parse(this.Version);
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Version Minimum => System.Version.Parse(this.MinimumMacOS);
}
