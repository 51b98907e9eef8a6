using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Version;

/// <summary>
/// Streams the installer into a partial file, continuing a partial that is already there with a
/// ranged request, and moves a verified partial into place.
/// </summary>
internal sealed class InstallerTransfer
{
    private const int BufferBytes = 81920;

    /// <summary>Progress is reported at most this often, and once more at the end.</summary>
    private static readonly TimeSpan ProgressEvery = TimeSpan.FromMilliseconds(250);

    private readonly Func<string, long, CancellationToken, Task<HttpResponseMessage>> _fetch;
    private readonly Action<string> _requireAllowedHost;
    private readonly TimeProvider _clock;

    public InstallerTransfer(
        Func<string, long, CancellationToken, Task<HttpResponseMessage>> fetch,
        Action<string> requireAllowedHost,
        TimeProvider clock)
    {
        _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
        _requireAllowedHost = requireAllowedHost ?? throw new ArgumentNullException(nameof(requireAllowedHost));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Downloads <paramref name="url"/> into <paramref name="path"/>. With <paramref name="resume"/>
    /// and a partial on disk, asks only for the rest. True when the bytes continued an existing partial.
    /// </summary>
    public async Task<bool> ToAsync(string url, string path, bool resume, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        _requireAllowedHost(url);
        long have = resume && File.Exists(path) ? new FileInfo(path).Length : 0;

        using var response = await _fetch(url, have, ct).ConfigureAwait(false);
        // A redirect must land on a host the policy allows as well.
        if (response.RequestMessage?.RequestUri is { } landed && landed.AbsoluteUri != url)
            _requireAllowedHost(landed.AbsoluteUri);

        if (have > 0 && (int)response.StatusCode == 416)
        {
            // The server has nothing past what is on disk: the partial is the whole file.
            progress?.Report(new DownloadProgress(have, have));
            return true;
        }

        response.EnsureSuccessStatusCode();

        // Only a 206 continues the partial; a full answer starts the file again.
        bool continued = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!continued) have = 0;

        long? total = response.Content.Headers.ContentRange?.Length
                      ?? (response.Content.Headers.ContentLength is { } length ? length + have : null);

        using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var file = new FileStream(path, continued ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, BufferBytes, useAsync: true);
        var buffer = new byte[BufferBytes];
        long received = have;
        long lastReport = _clock.GetTimestamp();
        int read;
        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await file.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            received += read;
            if (progress is not null && _clock.GetElapsedTime(lastReport) >= ProgressEvery)
            {
                lastReport = _clock.GetTimestamp();
                progress.Report(new DownloadProgress(received, total));
            }
        }

        await file.FlushAsync(ct).ConfigureAwait(false);
        progress?.Report(new DownloadProgress(received, total ?? received));
        return continued;
    }

    /// <summary>Replaces <paramref name="destination"/> with the verified file at <paramref name="source"/>.</summary>
    public static Task MoveIntoPlaceAsync(string source, string destination, CancellationToken ct) => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        var folder = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        if (File.Exists(destination)) File.Delete(destination);
        File.Move(source, destination);
    }, ct);
}
