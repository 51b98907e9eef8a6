/*
 * Forwards a drawing agent's streamed text deltas to the panel as agent-token envelopes under one
 * request id, passing each through a redactor first; a delta that filters to nothing is dropped
 * without using up a sequence number.
 */
namespace Vellafen.AddIn.Core.Bridge;

using Vellafen.AddIn.Core.DynamicContext;

// The one drawing-agent token stream: each delta is filtered before it reaches the panel.
internal sealed class DrawingTokenStream {
  private const int Step = 1;

  private readonly IWebViewBridge _bridge;
  private readonly string _requestId;
  private readonly CopilotUiStreamRedactor _redactor = new();
  /// <summary>
  /// Starts at zero and is only raised through Interlocked.Increment, so the first sent token is
  /// numbered 1 and numbers stay unique across concurrent calls.
  /// </summary>
  private int _sequence;

  public DrawingTokenStream(IWebViewBridge bridge, string requestId) {
    _bridge = bridge;
    _requestId = requestId;
  }

  public void Send(string delta) {
    var visible = _redactor.FilterForUi(delta);
    if (string.IsNullOrEmpty(visible)) {
      return;
    }

    _bridge.SendAsync(new BridgeEnvelope {
      Type = "agent-token",
      RequestId = _requestId,
      Payload = AgentProgressWire.BuildAgentTokenPayload(Step, Interlocked.Increment(ref _sequence), visible),
    });
  }
}
