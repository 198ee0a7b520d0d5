// Stands in for b2xtranslator's compound-file reader; OpenMcdf reads the file.
using OpenMcdf;

namespace b2xtranslator.StructuredStorage.Reader;

public sealed class StructuredStorageReader(string path) : IDisposable
{
    private readonly RootStorage root = RootStorage.OpenRead(path);

    public Stream GetStream(string name) => root.OpenStream(name);

    public void Dispose() => root.Dispose();
}
