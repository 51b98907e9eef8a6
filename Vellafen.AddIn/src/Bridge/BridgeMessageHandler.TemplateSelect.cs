using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Usage;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings.Session;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Bridge;

public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
{
    /// <summary>
    /// Handles template selection from the toolbar/history UI: asks the
    /// standards reader to set the active template for the given ids and
    /// replies with the outcome. Failures come back inside the payload
    /// rather than as errors.
    /// </summary>
    private async Task HandleTemplateSelectAsync(IWebViewBridge bridge, BridgeEnvelope envelope)
    {
        var standardId = (envelope.Payload?["standardId"]?.ToString() ?? "").Trim();
        // An explicit JSON null stays null rather than becoming the token's string form; a missing
        // key also yields null.
        var artifactId = envelope.Payload?["artifactId"]?.Type == JTokenType.Null
            ? null
            : envelope.Payload?["artifactId"]?.ToString();
        var choice = envelope.Payload?["choice"]?.ToString();

        // A blank or missing standardId short-circuits the &&, so the store is never called and
        // the result is a failure without a round trip.
        var selected = standardId.Length > 0
            && await Standards()
                .SetActiveTemplateAsync(standardId, artifactId, choice, CancellationToken.None)
                .ConfigureAwait(false);
        if (selected)
        {
            // Only a successful switch drops the cached standard, so a failed request leaves the
            // previous one in use.
            ActiveStandard.Invalidate();
        }

        SettingsOperationLog.Record("template_select", selected);
        // Failure is reported as "action_failed" in the payload, never thrown.
        await SendTemplateResultAsync(
                bridge,
                envelope.RequestId,
                selected,
                standardId,
                artifactId,
                choice,
                false,
                selected ? null : "action_failed");
    }
}
