using System.Net.Http.Headers;

namespace Vellafen.AddIn.Core.Api;

/// <summary>
/// The ranged download of the installer artifact — it streams a large binary, so the response
/// is returned as soon as the headers are read.
/// </summary>
internal static class InstallerDownload
{
    /// <param name="from">
    /// Resume offset: > 0 sends an open-ended <c>Range: bytes={from}-</c>.
    /// </param>
    /// <returns>The raw response for the caller to stream via <see cref="HttpResponseMessage.Content"/>'s stream.</returns>
    public static Task<HttpResponseMessage> FromAsync(string url, long from, CancellationToken ct)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Zero or negative offsets send no Range header, so the whole file is requested from the
        // start.
        if (from > 0) request.Headers.Range = new RangeHeaderValue(from, null);
        // The caller owns the returned response and must dispose it once the body stream is read.
        return VellafenApiClient.Shared.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct);
    }
}
