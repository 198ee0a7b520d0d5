namespace Melbera.Reader;

/// <summary>Determina se usare la cartella locale dell'utente oppure una cartella Data accanto ai programmi.</summary>
public sealed class ApplicationStorage
{
    /// <summary>
    /// The marker only needs to exist beside the program; its contents are never read.
    /// </summary>
    public const string PortableMarker = "portable.flag";

    public static ApplicationStorage Current { get; } = new(AppContext.BaseDirectory);
    public string BaseDirectory { get; }
    public bool IsPortable { get; }
    public string DataDirectory { get; }

    /// <summary>Per motivi di test è possibile indicare base e radice esplicite; in produzione la base è la cartella dell'exe.</summary>
    public ApplicationStorage(string baseDirectory, string? localRoot = null)
    {
        BaseDirectory = Path.GetFullPath(baseDirectory);
        // Portable mode is decided once, at construction, so creating or removing the marker takes
        // effect only on the next start.
        IsPortable = File.Exists(Path.Combine(BaseDirectory, PortableMarker));
        DataDirectory = IsPortable
            ? Path.Combine(BaseDirectory, "Data")
            : Path.Combine(localRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelberaReader");
    }

    public string FilePath(string name) => Path.Combine(DataDirectory, name);

    /// <summary>Verifica scrivibilità senza creare file iniziali in modalità desktop.</summary>
    public void EnsureWritable()
    {
        // In desktop mode nothing is created here, so the local folder appears only when something
        // is first saved.
        if (!IsPortable) return;
        try
        {
            Directory.CreateDirectory(DataDirectory);
            // Opening with CreateNew and a random name never touches an existing file, and
            // DeleteOnClose removes the probe as soon as it is disposed.
            using var _ = new FileStream(Path.Combine(DataDirectory, ".write-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException("La cartella Data della versione portable non è scrivibile. Estrai tutta la cartella su una chiavetta o in una posizione scrivibile e riprova. I dati non vengono spostati sul PC.", ex);
        }
    }

    /// <summary>Memorizza i percorsi relativi alla cartella portable corrente; su un'altra unità restituisce il percorso completo.</summary>
    public string StorePath(string path)
    {
        // Empty or blank paths pass through unchanged, as do all paths outside portable mode.
        if (!IsPortable || string.IsNullOrWhiteSpace(path)) return path;
        string full = Path.GetFullPath(path);
        // A path on another drive cannot be made relative to the program folder, so it is stored
        // in full and will not follow the stick.
        if (!string.Equals(Path.GetPathRoot(full), Path.GetPathRoot(BaseDirectory), StringComparison.OrdinalIgnoreCase)) return full;
        return Path.GetRelativePath(BaseDirectory, full);
    }

    public string RestorePath(string path)
    {
        // Rooted paths come back unchanged, so full paths stored for other drives survive a round
        // trip.
        if (!IsPortable || string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path)) return path;
        return Path.GetFullPath(Path.Combine(BaseDirectory, path));
    }
}
