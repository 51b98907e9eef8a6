namespace Vellafen.AddIn.Core.Bridge;

using System.Linq;

/// What the panel is told when a reference is added: how many of its standards were saved and
/// how many failed, and the failure's one cause, if there is one.
/// <see cref="Success"/> means nothing failed and nothing went wrong.
internal sealed record DrawingReferenceAddVerdict(
    int SavedCount,
    int FailedCount,
    int NotLearnableCount,
    int LearnedCount,
    string? Error) {
  /// <summary>
  /// Not-learnable and learned counts play no part, so a verdict with nothing learned can still be
  /// a success.
  /// </summary>
  public bool Success => this.FailedCount == 0 && this.Error is null;

  /// One verdict from several files' (or several adds'): the counts sum, the error is the
  /// first one that has one, so a failure is never silent.
  public static DrawingReferenceAddVerdict Of(IEnumerable<DrawingReferenceAddVerdict> verdicts) {
    // Materialised once because the sequence is walked five times. An empty input gives all-zero
    // counts and no error, which is a success.
    var all = verdicts.ToList();
    return new DrawingReferenceAddVerdict(
        all.Sum(verdict => verdict.SavedCount),
        all.Sum(verdict => verdict.FailedCount),
        all.Sum(verdict => verdict.NotLearnableCount),
        all.Sum(verdict => verdict.LearnedCount),
        all.Select(verdict => verdict.Error).FirstOrDefault(error => error is not null));
  }
}
