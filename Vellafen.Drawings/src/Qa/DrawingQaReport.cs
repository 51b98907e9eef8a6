namespace Vellafen.Drawings.Qa;

public sealed class DrawingQaReport
{
    /// <summary>
    /// Holds every outcome, including Unmeasured and Skipped; each summary below filters this one
    /// list by status.
    /// </summary>
    public List<DrawingQaResult> Results { get; } = new();

    /// <summary>
    /// Looser than Verified: Unmeasured results still count as nothing failed, so this is not a
    /// release signal on its own.
    /// </summary>
    public bool NothingFailed => FailCount == 0;

    /// <summary>
    /// Both counts must be zero; Skipped results do not block verification because they had nothing
    /// to check against.
    /// </summary>
    public bool Verified => FailCount == 0 && UnmeasuredCount == 0;

    public int FailCount => Results.Count(r => r.Status == QaStatus.Fail);
    public int UnmeasuredCount => Results.Count(r => r.Status == QaStatus.Unmeasured);

    /// <summary>
    /// Only passed checks that StandardConformanceChecks.IsConvention accepts; duplicate ids
    /// collapse under ordinal comparison.
    /// </summary>
    public IReadOnlySet<string> ConventionsHeld =>
        Results.Where(r => r.Status == QaStatus.Pass && StandardConformanceChecks.IsConvention(r.CheckId))
               .Select(r => r.CheckId)
               .ToHashSet(StringComparer.Ordinal).ToReadOnlySet();

    public string Summarize()
    {
        // The pass ratio counts only judged results, so with 3 passes, 1 fail and 2 unmeasured it
        // reads 3/4, not 3/6.
        var checks = Results.Where(r => r.Status is QaStatus.Pass or QaStatus.Fail).ToList();
        var unmeasured = Results.Where(r => r.Status == QaStatus.Unmeasured).ToList();
        var skipped = Results.Where(r => r.Status == QaStatus.Skipped).ToList();
        // An empty list returns here; a list holding only Unmeasured or Skipped entries goes on
        // and prints "0/0 passed".
        if (Results.Count == 0) return "QA: no checks evaluated";
        var passed = checks.Count(r => r.Status == QaStatus.Pass);
        var failList = checks.Where(r => r.Status == QaStatus.Fail)
                             .Select(r => $"{r.CheckId} ({r.Detail})");
        var summary = $"QA: {passed}/{checks.Count} passed"
                      + (passed == checks.Count ? "" : " — failed: " + string.Join("; ", failList));
        // Unmeasured entries get their own labelled section so they cannot be mistaken for part of
        // the passed count.
        if (unmeasured.Count > 0)
            summary += $" — unmeasured ({unmeasured.Count}, NOT verified): "
                       + string.Join(", ", unmeasured.Select(r => r.CheckId));
        if (skipped.Count > 0)
            summary += $" — skipped ({skipped.Count}, nothing to check against): "
                       + string.Join(", ", skipped.Select(r => r.CheckId));
        return summary;
    }
}

public sealed class DrawingQaResult
{
    public string CheckId { get; init; } = "";
    public QaStatus Status { get; init; }
    public string Detail { get; init; } = "";

    /// <summary>Appended to every unmeasured detail so the word "passed" can
    /// never be what a reader sees when nothing was checked.</summary>
    public const string UnmeasuredMarker = " — NOT verified, not a pass";

    /// <summary>
    /// The only factory that can produce Pass or Fail; callers choose the outcome through the
    /// boolean.
    /// </summary>
    public static DrawingQaResult Judged(string checkId, bool passed, string detail) =>
        new() { CheckId = checkId, Status = passed ? QaStatus.Pass : QaStatus.Fail, Detail = detail };

    public static DrawingQaResult Skipped(string checkId, string detail) =>
        new() { CheckId = checkId, Status = QaStatus.Skipped, Detail = detail };

    /// <summary>Resolved but could not be measured. Distinct from both outcomes:
    /// a check that silently "passed" because it saw nothing would let an
    /// unmeasurable drawing count as verified.</summary>
    public static DrawingQaResult Unmeasured(string checkId, string detail) =>
        new() { CheckId = checkId, Status = QaStatus.Unmeasured,
                Detail = detail + UnmeasuredMarker };
}
