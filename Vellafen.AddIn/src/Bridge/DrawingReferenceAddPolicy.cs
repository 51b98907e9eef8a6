namespace Vellafen.AddIn.Core.Bridge;

using System.Collections.Generic;
using System.Linq;
using Vellafen.Shared;

/// The learning half of <c>DrawingReferenceAddWorker</c>'s decision: how an outcome's causes
/// combine and what the panel is told. Pure, so every combination is exercised without
/// SolidWorks.
internal static class DrawingReferenceAddPolicy {
  /// What an add is told about learning. Any learned name makes it Learned; with nothing
  /// learned, a SolidWorks stop makes it SolidWorksDidNotFinish, and anything else is Failed.
  public static DrawingReferenceLearnState LearnStateOf(DrawingReferenceLearnOutcome outcome) =>
      outcome.LearnedNames.Count > 0 ? DrawingReferenceLearnState.Learned
      : outcome.SolidWorksStop is null ? DrawingReferenceLearnState.Failed
      : DrawingReferenceLearnState.SolidWorksDidNotFinish;

  /// The worker's verdict from one pass's pieces, dispatchable without SolidWorks. A file counts
  /// as saved only when its upload was saved and the outcome did not withdraw it.
  public static DrawingReferenceAddVerdict Verdict(
      IReadOnlyList<DrawingArtifactUpload> uploads,
      int refusedCount,
      DrawingReferenceLearnState learning,
      DrawingReferenceLearnOutcome outcome) {
    // A saved upload the outcome withdraws counts as failed, so saved plus failed always equals
    // the upload count; not-learnable counts only files still saved.
    var saved = uploads.Where(upload => upload.Saved && !upload.WithdrawnBy(outcome)).ToList();
    return new(saved.Count, uploads.Count - saved.Count, saved.Count(upload => !upload.Learnable),
        outcome.LearnedNames.Count, ErrorFor(uploads, refusedCount, learning, outcome));
  }

  /// The worker's error: an upload that failed without being a refusal makes the add
  /// incomplete; otherwise a learning failure or a SolidWorks stop decides, and after that
  /// refusals name the cause, a single reason being passed on as it is.
  private static string? ErrorFor(
      IReadOnlyList<DrawingArtifactUpload> uploads,
      int refusedCount,
      DrawingReferenceLearnState learning,
      DrawingReferenceLearnOutcome outcome) {
    // Refusals and other failures are split by reason, so one non-refusal failure outranks every
    // refusal and learning cause below.
    var failed = uploads.Where(upload => !upload.Saved).ToList();
    if (failed.Any(upload => !DrawingStandardUploadFailures.IsRefusal(upload.Reason))) {
      return "upload_incomplete";
    }
    // Upload reasons and outcome refusals are merged without duplicates, so the same reason from
    // both sides still counts as a single cause.
    var reasons = failed.Select(upload => upload.Reason).OfType<string>()
        .Concat(outcome.Refusals).Distinct(StringComparer.Ordinal).ToList();
    // A failed learn whose every unlearned file was refused falls through to the refusal rule.
    // Example: no refusals and one distinct reason passes that reason on; two distinct reasons
    // give references_refused.
    return learning switch {
      DrawingReferenceLearnState.Failed when !outcome.RefusedEveryUnlearned => outcome.SharedFailure ?? "learn_failed",
      DrawingReferenceLearnState.SolidWorksDidNotFinish => outcome.SolidWorksStop,
      _ => refusedCount > 0 || reasons.Count > 1 ? "references_refused"
          : reasons is [var reason] ? reason
          : null,
    };
  }
}
