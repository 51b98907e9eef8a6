using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The settings pane's standard block: asks the drawing runtime which ground
/// standard applies to a company standard and returns that standard's
/// exhaustive rule set. The runtime owns the graph; this class only
/// shapes the answer for the pane.
/// </summary>
internal sealed class DrawingRuleBridge
{
    private readonly DrawingStandardClient _client;

    public DrawingRuleBridge(DrawingStandardClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public async Task<(JObject Payload, bool Reachable)> ListAsync(string standardId)
    {
        try
        {
            // An empty id never reaches the runtime; it is answered as a local 404 so the pane
            // gets the same unavailable shape as an unknown standard.
            var result = standardId.Length == 0
                ? new DrawingStandardClient.RuleSetResult(null, 404)
                : await _client.GetRuleSetAsync(standardId).ConfigureAwait(false);
            // This warns only on an unreachable result, so the status code is logged just for that
            // case.
            if (result.Unreachable)
                Logger.Warn($"[Settings] rules list unavailable: HTTP {result.StatusCode}");
            // Reachable is true only when a rule set came back. The runtime-down flag is the
            // inverse of Unreachable as the code passes it, so keep both in step if either meaning
            // changes.
            return result.Json is not null
                ? (DrawingRulePayloads.ForPane(result.Json, standardId), true)
                : (DrawingRulePayloads.Unavailable(standardId, mined: false,
                    reachable: !result.Unreachable), false);
        }
        catch (Exception ex)
        {
            Logger.Warn("[Settings] rules list failed: " + ex.Message);
            return (DrawingRulePayloads.Unavailable(standardId, mined: false, reachable: false), false);
        }
    }

    public async Task RespondAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
        // A missing or null standardId becomes an empty string, which the list call turns into the
        // local 404 path instead of throwing.
        var standardId = (envelope.Payload?["standardId"]?.ToString() ?? "").Trim();
        var (payload, reachable) = await ListAsync(standardId).ConfigureAwait(false);
        SettingsOperationLog.Record("rules_list", reachable);
        // The request id is echoed so the pane can match this reply to the request that asked for
        // it.
        await bridge.SendAsync(new BridgeEnvelope
        {
            Type = "settings-standard-rules",
            RequestId = envelope.RequestId,
            Payload = payload,
        });
    }
}
