namespace Vellafen.Drawings.Qa;

public enum QualitySeverity { Info, Minor, Major, Blocker }

public enum QualityOutcome { Pass, Fail, Unmeasured, Skipped }

/// <summary>One capability check. <see cref="Outcome"/> carries the truth,
/// following the <see cref="QaStatus"/> taxonomy — a check that could not
/// run is Unmeasured, never a pass.</summary>
public sealed record QualityCheck(
    string Id,
    string Category,
    string Requirement,
    QualityOutcome Outcome,
    string Evidence,
    QualitySeverity Severity)
{
    /// <summary>
    /// False for Unmeasured, which is what keeps an unmeasured check from earning score or counting
    /// as passed.
    /// </summary>
    public bool Passed => Outcome == QualityOutcome.Pass;
    public bool Skipped => Outcome == QualityOutcome.Skipped;

    /// <summary>A Fail on a blocker, or anything that is not verified at all,
    /// holds the release. Scoring would otherwise let unrelated strong checks
    /// hide one failed blocker — and an Unmeasured blocker is exactly how a
    /// half-wired capability ships as "verified". Major fails hold as well.</summary>
    public bool HoldsRelease =>
        Severity switch
        {
            QualitySeverity.Blocker => !Passed && !Skipped,
            QualitySeverity.Major => Outcome == QualityOutcome.Fail,
            _ => false
        };
}

public sealed class DrawingQualityReport
{
    public List<QualityCheck> Checks { get; } = new();

    public IEnumerable<QualityCheck> Failed => Checks.Where(c => c.Outcome == QualityOutcome.Fail);
    public IEnumerable<QualityCheck> Unmeasured => Checks.Where(c => c.Outcome == QualityOutcome.Unmeasured);

    /// <summary>
    /// One holding check blocks release whatever the score is.
    /// </summary>
    public bool Releasable => !Checks.Any(c => c.HoldsRelease);

    /// <summary>The score as a trace records it.</summary>
    public double Composite => Score;

    /// <summary>One line: the score, the failed and unmeasured checks, and whether the drawing may be released.</summary>
    public string Summarize() =>
        $"quality {Score}/100, {Failed.Count()} failed, {Unmeasured.Count()} unmeasured of {Checks.Count}"
        + (Releasable ? "" : ", release held");

    public int Score
    {
        get
        {
            // An empty report scores 0 rather than a vacuous 100.
            if (Checks.Count == 0) return 0;
            // Weights: with one Blocker failed and five Info passed, the score is 5 of 10, which
            // is 50.
            double W(QualityCheck c) => c.Severity switch
            {
                QualitySeverity.Blocker => 5,
                QualitySeverity.Major => 2,
                _ => 1
            };
            var total = Checks.Sum(c => W(c));
            // Skipped and Unmeasured checks still add to total but earn nothing, so they lower the
            // score.
            var earned = Checks.Where(c => c.Passed).Sum(c => W(c));
            // The guard only matters if a weight were zero or less; the weights above are all
            // positive.
            return total <= 0 ? 0 : (int)Math.Round(100 * earned / total);
        }
    }
}
