using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Melbera.Reader.Tests;

/// <summary>The update site is served on 127.0.0.1 and MELBERA_UPDATE_BASE points the client at it.</summary>
public sealed class UpdateClientTests : IDisposable
{
    readonly HttpListener site = new();
    readonly Dictionary<string, byte[]> files = [];
    readonly string address;
    readonly byte[] installer = RandomNumberGenerator.GetBytes(2048);

    public UpdateClientTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"; probe.Stop();
        site.Prefixes.Add(address); site.Start();
        Environment.SetEnvironmentVariable("MELBERA_UPDATE_BASE", address);
        _ = Task.Run(async () =>
        {
            while (site.IsListening)
            {
                HttpListenerContext context;
                try { context = await site.GetContextAsync(); } catch (Exception) { return; }
                if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body)) await context.Response.OutputStream.WriteAsync(body);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    public void Dispose() { Environment.SetEnvironmentVariable("MELBERA_UPDATE_BASE", null); site.Close(); }

    void Publish(string version, string? installerUrl = null, int minWindowsBuild = 19041) =>
        files["/updates-windows.json"] = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
        {
            schema = 1, version, installerUrl = installerUrl ?? $"{address}MelberaReader_{version}_Windows_x64.exe",
            bytes = installer.Length, sha256 = Convert.ToHexString(SHA256.HashData(installer)), minWindowsBuild, notes = "Correzioni."
        }));

    [Theory]
    [InlineData("99.0.0", true)]
    [InlineData("0.40.6", false)]
    public async Task ServedReleaseIsComparedWithTheCurrentOne(string version, bool newer)
    {
        Publish(version);
        var release = await new UpdateClient().CheckAsync();
        Assert.Equal(version, release!.Version);
        Assert.Equal(19041, release.MinWindowsBuild);
        Assert.Equal(newer, release.IsNewerThan("0.40.6"));
    }

    [Fact]
    public async Task InstallerIsDownloadedAndVerified()
    {
        Publish("99.0.0");
        files["/MelberaReader_99.0.0_Windows_x64.exe"] = installer;
        var client = new UpdateClient();
        var path = await client.DownloadAsync((await client.CheckAsync())!);
        Assert.Equal(installer, File.ReadAllBytes(path));
        File.Delete(path);
    }

    [Theory]
    [InlineData("https://altro.example/MelberaReader_99.0.0_Windows_x64.exe", 19041)]
    [InlineData(null, 7601)]
    public async Task MalformedManifestIsRefused(string? installerUrl, int minWindowsBuild)
    {
        Publish("99.0.0", installerUrl, minWindowsBuild);
        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateClient().CheckAsync());
    }
}
