namespace Vellafen.AddIn.Core.Bridge;

using System;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;

/// A failure that escaped a handler, meant for the panel. SolidWorks stopping mid-build becomes the
/// shared coded payload; ordinary failures keep their text, so the chat still shows what went wrong.
internal static class HostFailure {
  public static LocalizedText Of(Exception fault, string code, string what) {
    // The stop check runs first, so a stop exception is never reported as a plain failure.
    if (fault is SolidWorksStopException stop) {
      return Vellafen.AddIn.Core.Drawings.SolidWorksAdvice.Stopped(stop);
    }

    // A refusal owns its message and code, whatever was wrapped around it
    // on the way up: the model reads the message to change course.
    if (TransportFailure.RefusalFor(fault) is { } refusal) {
      return new LocalizedText(refusal.HostCode, refusal.Transcript, null);
    }

    // Ordinary failures keep the caller's code and prefix the description with what was being
    // done.
    var detail = UserFacingFailure.Describe(fault);
    return new LocalizedText(code, $"{what}: {detail}", LocalizedPayload.Detail(detail));
  }
}
