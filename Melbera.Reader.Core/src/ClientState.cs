/*
 * Holds the window layout, view, tool and update preferences as one JSON-serializable object, read
 * with Read and written with Save, both taking a path that normally comes from DefaultPath. Read
 * never throws and falls back to a default instance, so callers always get usable settings. Save
 * writes through a temporary file and then moves it over the target, so a failed write does not
 * touch the existing settings file.
 */
using System.Text.Json;

namespace Melbera.Reader;

/// <summary>Preferenze locali dell'utente: sicurezza, aggiornamenti, ultimi documenti e impostazioni dei moduli.</summary>
public sealed class ClientState
{
    public double Width { get; set; } = 1180;
    public double Height { get; set; } = 820;
    public double? Left { get; set; }
    public double? Top { get; set; }
    public bool Maximized { get; set; }
    public bool ToolsVisible { get; set; } = true;
    public double ToolsWidth { get; set; } = 300;
    public bool ThumbnailsVisible { get; set; } = true;
    public double ThumbnailsWidth { get; set; } = 190;
    public Dictionary<string, bool> Expanded { get; set; } = new();
    public string Font { get; set; } = "Arial";
    public double FontSize { get; set; } = 14;
    public string Color { get; set; } = "#17233B";
    public string Search { get; set; } = "";
    public string LastFile { get; set; } = "";
    /// <summary>
    /// Has no initializer, so this is null on a new instance and after reading a file that lacks
    /// the key.
    /// </summary>
    public List<string> RecentFiles { get; set; }
    public int Page { get; set; }
    public double HorizontalOffset { get; set; }
    public double VerticalOffset { get; set; }
    public double Zoom { get; set; } = 1;
    public bool ContinuousView { get; set; }
    public double ToolsOffset { get; set; }
    public int InsertPosition { get; set; }
    public bool RotateAll { get; set; }
    public int BlankPages { get; set; } = 1;
    public int OcrLanguage { get; set; }
    public bool OcrAllPages { get; set; }
    public string OcrPageRange { get; set; } = "";
    public bool OcrIncludeText { get; set; }
    public Guid? Stamp { get; set; }
    public Guid? Signature { get; set; }
    public Guid? CodedText { get; set; }
    public bool AutomaticUpdates { get; set; } = true;
    public int FinalizationDpi { get; set; } = 600;
    public LinkSecuritySettings LinkSecurity { get; set; } = new();
    public string? SigningClientPath { get; set; }
    /// <summary>
    /// Like RecentFiles, this is null unless the file supplies a value.
    /// </summary>
    public string ToolSection { get; set; }
    public bool ShowAllTools { get; set; }
    public DocumentTool LastTool { get; set; }
    public static string DefaultPath { get => ApplicationStorage.Current.FilePath("settings.json"); }
    /// <summary>
    /// Returns defaults when the file is missing, larger than 64 KiB, unreadable, not valid JSON,
    /// or the literal null; any exception is swallowed.
    /// </summary>
    public static ClientState Read(string path)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 65536) return new ClientState();
            return JsonSerializer.Deserialize<ClientState>(File.ReadAllText(path)) ?? new ClientState();
        }
        catch { return new ClientState(); }
    }
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The random suffix keeps two concurrent saves from sharing one temporary file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            // Overwrites the target in one move; if writing or moving fails, the finally block
            // removes the leftover temporary file.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
