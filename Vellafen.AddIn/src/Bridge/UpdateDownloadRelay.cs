using System;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Version;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Streams an update download's progress to the web app as SolidWorks-click flow events.
/// </summary>
/// <remarks>
/// The relay forwards a report only when the percentage moves from the last one it sent: the
/// bar's resolution.
/// </remarks>
internal sealed class UpdateDownloadRelay : IProgress<DownloadProgress>
{
    private readonly IWebViewBridge _bridge;
    private readonly string _requestId;
    /// <summary>
    /// This is a separate flag because null is a valid Percent. Without it, a first report with a
    /// null percentage would look like a repeat and be dropped.
    /// </summary>
    private bool _reported;
    private int? _reportedPercent;

    public UpdateDownloadRelay(IWebViewBridge bridge, string requestId)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _requestId = requestId;
    }

    /// <summary>
    /// Downloads the release installer with the relay as its progress sink, then sends the
    /// installer path the web app launches.
    /// </summary>
    public async Task DownloadAsync(
        PluginUpdateService updates,
        string installerUrl,
        string expectedSha256)
    {
        var filePath = await updates
            .DownloadInstallerAsync(installerUrl, expectedSha256, this)
            .ConfigureAwait(false);

        // This is sent only after the download task completes. If the download throws, the
        // completion event is never sent and the exception reaches the caller.
        await _bridge
            .SendAsync(Envelope("update-download-complete", JObject.FromObject(new { filePath })))
            .ConfigureAwait(false);
    }

    public void Report(DownloadProgress value)
    {
        // Example: reports of 3, 3, 4 send 3 and then 4. Only a change in the percentage is
        // forwarded, whatever bytesReceived does.
        if (_reported && value.Percent == _reportedPercent)
        {
            return;
        }

        _reported = true;
        _reportedPercent = value.Percent;
        // Fire-and-forget keeps the downloader's progress callback from blocking. Failed sends go
        // unobserved, and progress events can overtake one another.
        _ = _bridge.SendAsync(Envelope("update-download-progress", JObject.FromObject(new
        {
            percent = value.Percent,
            bytesReceived = value.BytesReceived,
            totalBytes = value.TotalBytes
        })));
    }

    private BridgeEnvelope Envelope(string type, JObject payload) =>
        new() { Type = type, RequestId = _requestId, Payload = payload };
}
