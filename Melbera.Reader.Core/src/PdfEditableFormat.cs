/*
 * Defines the catalog keys and version tags for the reader's editable-object metadata and converts
 * object arrays to and from JSON under a 30,000,000-character cap. SelectVersion picks the lowest
 * version able to hold the features present.
 */
using System.Text.Json;

namespace Melbera.Reader;

public static class PdfEditableFormat
{
    /// <summary>
    /// Position encodes version: index i pairs with tag "v{i+1}", and SelectVersion relies on this
    /// order.
    /// </summary>
    public static IReadOnlyList<string> CatalogKeys { get; } = Array.AsReadOnly(
        new[] { "/MelberaReaderTextV1", "/MelberaReaderObjectsV2", "/MelberaReaderObjectsV3", "/MelberaReaderObjectsV4" });
    public const string LayerKey = "/MelberaReaderLayer";
    public const string ResourceNamesKey = "/MelberaResourceNames";
    /// <summary>
    /// Getter-only properties are left out of the JSON that WriteObjects produces.
    /// </summary>
    private static readonly JsonSerializerOptions MetadataJson = new() { IgnoreReadOnlyProperties = true };
    private const int MaximumMetadataLength = 30_000_000;

    /// <summary>Select the minimum catalog that old readers understand for each object type.</summary>
    public static (string Key, string Version) SelectVersion(bool containsStamp, bool containsRotation, bool containsFreeAngle)
    {
        // Checked from newest feature down, so a free angle forces v4 even when stamps or rotation
        // are present; no flags gives v1.
        if (containsFreeAngle) return (CatalogKeys[3], "v4");
        if (containsRotation) return (CatalogKeys[2], "v3");
        if (containsStamp) return (CatalogKeys[1], "v2");
        return (CatalogKeys[0], "v1");
    }

    public static bool IsEditableLayer(string version) => version is "v1" or "v2" or "v3" or "v4";

    public static T[] ReadObjects<T>(string json)
    {
        if (json.Length > MaximumMetadataLength)
            throw new InvalidDataException("Dati delle caselle e dei timbri troppo grandi (massimo 30 MB).");
        // A JSON literal null deserializes to null and is turned into InvalidDataException.
        return JsonSerializer.Deserialize<T[]>(json) ?? throw new InvalidDataException("Dati MELBERA non validi.");
    }

    public static string WriteObjects<T>(IReadOnlyList<T> objects)
    {
        string json = JsonSerializer.Serialize(objects, MetadataJson);
        // Checked after serializing, so oversized output throws instead of being returned for
        // storage.
        if (json.Length > MaximumMetadataLength) throw new InvalidDataException("I timbri superano il limite di 30 MB. Usa immagini più piccole.");
        return json;
    }
}
