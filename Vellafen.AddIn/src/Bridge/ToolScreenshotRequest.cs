using System.IO;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The gallery's thumbnail request is answered here. Every request gets exactly one reply carrying
/// its own RequestId, even when the key cannot be resolved, so the client's pending request always
/// completes.
/// </summary>
internal static class ToolScreenshotRequest
{
    // The longest edge of the thumbnail the gallery asks for, in pixels. It is
    // deliberately smaller than `BedrockImageGuard.MaxLongEdgePx` (the 1568 px
    // cap Bedrock imposes on images handed to the model): a gallery tile is a
    // fraction of the screenshot panel's width, so the cap-sized original would
    // only make the webview decode and paint pixels that are shrunk away. Kept
    // in step with `claude-app/gallery-thumb.ts` (`THUMBNAIL_LONG_EDGE_PX`).
    internal const int ThumbnailLongEdgePx = 480;

    internal static async Task HandleAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
        // A missing payload or missing field gives a null key, and the null flows through to
        // ThumbnailUrl unchanged.
        var key = envelope.Payload?["screenshot"]?.ToString();

        // Reading and resampling touch the disk and an image decoder; keep both
        // off the UI thread this runs on.
        var url = await Task.Run(() => ThumbnailUrl(key)).ConfigureAwait(false);

        await bridge.SendAsync(new BridgeEnvelope {
            Type = "tool-screenshot-result",
            RequestId = envelope.RequestId,
            Payload = new JObject {
                // `success` is an explicit boolean rather than just `url != null`
                // so the TS client can `expect<boolean>` the reply without a
                // second `?.url` guard — it then branches on whether the thumbnail
                // arrived. An empty url alongside success === false is what
                // `finally` relies on to drop the "loading" state so the tile
                // falls back to its render (and its error path).
                ["success"] = url != null,
                ["url"] = url ?? ""
            }
        }).ConfigureAwait(false);
    }

    // Resolves an agent screenshot `key` to a small `data:image/<format>;base64,…`
    // URL, or null when it is unknown to the store or its format is not an image
    // one — the caller turns that into a soft `success: false`.
    internal static string ThumbnailUrl(string key)
    {
        // Keys the store does not know stop here with null, before anything is read from disk.
        var path = AgentScreenshotStore.Resolve(key);
        if (path is null) return null;

        // A file whose format is not an image format is refused instead of being resampled.
        var format = AttachmentFormats.ImageFormatFor(null, path);
        if (format is null) return null;

        // The clamp may re-encode the image, so the URL is built from the format it returns, not
        // the format that went in.
        var (bytes, outFormat) = BedrockImageGuard.ClampToLongEdge(
            File.ReadAllBytes(path), format, ThumbnailLongEdgePx, "tool screenshot thumbnail");

        return $"data:image/{outFormat};base64,{System.Convert.ToBase64String(bytes)}";
    }
}
