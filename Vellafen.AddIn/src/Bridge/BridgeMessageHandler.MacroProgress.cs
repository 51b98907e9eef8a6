using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Bridge;

public sealed partial class BridgeMessageHandler
{
    /// <summary>
    /// Sends one <c>macro-progress</c> envelope: the phase in the host's wire vocabulary, the
    /// message, and the error text, routing mode and concept count when there are any.
    /// </summary>
    private static Task SendMacroProgressAsync(
        IWebViewBridge bridge,
        string requestId,
        MacroProgressPhase phase,
        string message,
        string? error = null,
        string? routingMode = null,
        int? conceptCount = null)
        => bridge.SendAsync(new BridgeEnvelope
        {
            Type = BridgeMessageTypes.MacroProgress,
            RequestId = requestId,
            Payload = AgentProgressWire.ToJObject(new MacroProgressPayload(
                AgentProgressWire.ToWirePhase(phase), message, error, routingMode, conceptCount))
        });
}
