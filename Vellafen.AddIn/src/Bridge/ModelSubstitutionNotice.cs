using Vellafen.AddIn.Core.Bedrock;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>Tells the renderer which model answered after a served-by change, so activity and composer capabilities name the model the turn is actually running on.</summary>
internal static class ModelSubstitutionNotice
{
    public static Task SendAsync(IWebViewBridge bridge, ModelSubstitution substitution)
        => bridge.SendAsync(new BridgeEnvelope
        {
            Type = "model-substituted",
            Payload = JObject.FromObject(new { requested = substitution.Requested, served = substitution.Served })
        });
}
