using System.Threading.Tasks;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

internal static class PriorSessionNotices
{
    /// <summary>
    /// Tells the panel that the previous session crashed, and about a drawing batch that was left
    /// unfinished. The crash notice is cleared once it has been sent.
    /// </summary>
    public static async Task SendAsync(IWebViewBridge bridge, UnfinishedBatches unfinished)
    {
        // The crash notice goes first, so the panel reads it before any batch notice.
        if (PriorSessionCrashNotice.PreviousSessionCrashed)
        {
            await bridge.SendAsync(new BridgeEnvelope
                {
                    Type = "prior-session-crash",
                    Payload = new JObject { ["crashedAt"] = PriorSessionCrashNotice.CrashedAtDisplay }
                }).ConfigureAwait(false);
            // Cleared only after the send completes; a send that throws leaves the flag set so a
            // later call can deliver it.
            PriorSessionCrashNotice.Clear();
        }

        // A null result means there is no unfinished batch to report, and nothing is sent.
        var interrupted = unfinished.ToShow();
        if (interrupted != null)
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "drawing-batch-unfinished",
                Payload = AgentProgressWire.ToJObject(new DrawingBatchUnfinishedPayload(
                    interrupted.Id, interrupted.AssemblyName))
            }).ConfigureAwait(false);
    }
}
