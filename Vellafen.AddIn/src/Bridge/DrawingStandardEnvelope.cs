namespace Vellafen.AddIn.Core.Bridge;

using Vellafen.Drawings.Contracts;
using Newtonsoft.Json.Linq;
using System.Text.Json;

/// <summary>The one reply shape of a completed drawing-standard turn, success and failure
/// alike; every path builds it here so the panel's handler cannot drift from the wire. The
/// markdown is the raw turn text (possibly empty), and the standard is present only when one
/// is given.</summary>
internal static class DrawingStandardEnvelope {
  public static BridgeEnvelope For(
      string turnRequestId,
      bool answersTheTurn,
      string markdown,
      CompanyDrawingStandard? standard = null) {
    // The markdown key is always written, even when empty, so the handler never meets a missing
    // field.
    var payload = new JObject { ["markdown"] = markdown };
    if (standard is not null) {
      // Serialised with System.Text.Json and then reparsed into Newtonsoft, so the standard keeps
      // the contract's System.Text.Json shape inside the JObject payload.
      payload["standard"] = JToken.Parse(JsonSerializer.Serialize(standard));
    }

    return new() {
      Type = "drawing-standard",
      RequestId = answersTheTurn ? turnRequestId : null,
      Payload = payload,
    };
  }
}
