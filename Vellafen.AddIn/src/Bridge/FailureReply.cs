namespace Vellafen.AddIn.Core.Bridge;

using Vellafen.AddIn.Core.DynamicContext;
using Newtonsoft.Json.Linq;

/// How a drawing command's failure reaches the panel. A coded refusal becomes the failure
/// payload with its own code; a failure without a reason takes the fallback refusal; every
/// other cause keeps the given host code, or, without one, its plain text.
internal sealed record FailureReply(JObject Payload, string Transcript) {
  public static FailureReply For(
      FailureOutcome failure, CodedRefusal whenReasonless, string? hostCode) {
    // Findings are stamped onto whichever branch wins, so the coded and plain replies both carry
    // them.
    var bare = Bare(failure, whenReasonless, hostCode);
    return new FailureReply(HostFindingWire.Stamp(bare.Payload, failure.Findings),
        HostFindingWire.Transcript(bare.Transcript, failure.Findings));
  }

  private static FailureReply Bare(FailureOutcome failure, CodedRefusal whenReasonless, string? hostCode) {
    // A coded refusal takes precedence over the given host code, though its transcript stays the
    // failure's own reason.
    if (failure.Refusal is { } refusal) {
      return Coded(refusal.HostCode, failure.Reason);
    }

    if (string.IsNullOrWhiteSpace(failure.Reason)) {
      return Coded(whenReasonless.HostCode, whenReasonless.Transcript);
    }

    // Without a host code, the reason goes out as plain text with success set to false.
    return hostCode is not null
        ? Coded(hostCode, failure.Reason)
        : new(new JObject { ["text"] = failure.Reason, ["success"] = false }, failure.Reason);
  }

  private static FailureReply Coded(string code, string transcript) =>
      new(LocalizedPayload.Failure(code, transcript), transcript);
}
