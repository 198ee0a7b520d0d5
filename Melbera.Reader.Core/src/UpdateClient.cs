namespace Melbera.Reader;

/// <summary>Checks the Windows update manifest and downloads the verified installer.</summary>
public sealed class UpdateClient
{
    private readonly ReleaseTransport transport;
    public UpdateClient(ReleaseTransport? transport = null) { this.transport = transport ?? new ReleaseTransport(); }

    /// <summary>
    /// A missing, unreachable or invalid manifest throws; the release is returned whether or not it
    /// is newer, so the caller compares it with IsNewerThan.
    /// </summary>
    public async Task<WindowsReaderRelease?> CheckAsync(CancellationToken cancellation = default) =>
        WindowsReaderRelease.Parse(await transport.ReadManifestAsync(WindowsReaderRelease.ManifestUrl, cancellation));

    public Task<string> DownloadAsync(WindowsReaderRelease release, IProgress<double>? progress = null, CancellationToken cancellation = default) =>
        transport.DownloadAsync(release.InstallerUrl, release.Bytes, release.Sha256, Path.Combine(Path.GetTempPath(), "MelberaReader", "Aggiornamenti"), progress, cancellation);
}
