/*
 * Downloads an update manifest of at most 64 KiB, and downloads a release file checked against its
 * expected size and SHA-256 hash. Both methods link the caller's token to their own timeout. The
 * download writes to a uniquely named partial file and moves it into place only after both checks
 * pass. Otherwise the partial file is deleted.
 */
using System.Net;
using System.Security.Cryptography;

namespace Melbera.Reader;

public sealed class ReleaseTransport
{
    /// <summary>
    /// Redirects are off, so a 3xx reply is not OK and is rejected. The timeout is infinite because
    /// each method sets its own through the token.
    /// </summary>
    private static readonly HttpClient Shared = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    private readonly HttpClient http;
    public ReleaseTransport(HttpClient? client = null) { http = client ?? Shared; }

    public async Task<string> ReadManifestAsync(string url, CancellationToken cancellation = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException("Il sito aggiornamenti non è disponibile.");
        // This header check rejects large replies early. The loop below still enforces the limit
        // when the length is missing or wrong.
        if (response.Content.Headers.ContentLength > 65536) throw new InvalidDataException("Risposta aggiornamenti troppo grande.");
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
        {
            if (bytes.Length + read > 65536) throw new InvalidDataException("Risposta aggiornamenti troppo grande.");
            bytes.Write(buffer, 0, read);
        }
        // A UTF-8 byte order mark is removed from the decoded text.
        return System.Text.Encoding.UTF8.GetString(bytes.ToArray()).TrimStart('\uFEFF');
    }

    public async Task<string> DownloadAsync(string url, long expectedBytes, string sha256, string directory, IProgress<double>? progress = null, CancellationToken cancellation = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        Directory.CreateDirectory(directory);
        var name = Path.GetFileName(new Uri(url).AbsolutePath);
        var file = Path.Combine(directory, name);
        // A GUID keeps parallel downloads of the same file apart, and FileMode.CreateNew never
        // reuses an existing file.
        var partial = file + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException("Download dell’aggiornamento non disponibile.");
            if (response.Content.Headers.ContentLength is { } length && length != expectedBytes) throw new InvalidDataException("La dimensione del download non corrisponde alla versione pubblicata.");
            await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var target = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920]; long received = 0; int read;
                while ((read = await source.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    // The size is checked before the data is hashed or written, so extra bytes are
                    // never stored.
                    received += read; if (received > expectedBytes) throw new InvalidDataException("Download più grande del previsto.");
                    hash.AppendData(buffer, 0, read); await target.WriteAsync(buffer.AsMemory(0, read), timeout.Token); progress?.Report(received * 100.0 / expectedBytes);
                }
                // FromHexString throws if the hash text is not valid hex. The stream closes at the
                // end of this block, before the move.
                if (received != expectedBytes || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(sha256))) throw new InvalidDataException("Verifica dell’aggiornamento non riuscita. Nessun file è stato installato.");
            }
            // After a successful move the partial path no longer exists, so the finally block only
            // removes files left by a failure.
            File.Move(partial, file, true); return file;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
}
