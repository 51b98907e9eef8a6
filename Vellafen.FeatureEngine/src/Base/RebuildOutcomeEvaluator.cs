namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Decides whether a rebuild FAILED, given the diagnostics before and after.
///
/// This is the one place that judgment is made. Every tool that needs to know "did the model
/// break" calls this instead of scanning for errors itself, so the gate, the diagnostics tool and
/// the feature tools reach the same answer about the same rebuild.
/// </summary>
public static class RebuildOutcomeEvaluator
{
    /// <summary>
    /// Evaluates the diagnostics before and after an operation.
    ///
    /// <paramref name="createdOrEditedFeatureName"/> is the feature the operation created or
    /// edited. It is trimmed and compared case-insensitively. Pass <c>null</c> or empty to
    /// attribute EVERY new part-feature error to the operation, i.e. fail-fast applies wherever
    /// the fault is.
    ///
    /// <para>A new warning never fails: on the target it lands in
    /// <see cref="RebuildOutcome.OwnFeatureWarnings"/>, elsewhere in
    /// <see cref="RebuildOutcome.NewOtherPartErrors"/>.</para>
    /// </summary>
    public static RebuildOutcome Evaluate(
        IReadOnlyList<RebuildDiagnostic>? before,
        IReadOnlyList<RebuildDiagnostic>? after,
        string? createdOrEditedFeatureName)
    {
        // Null lists count as empty: a null before makes every after-diagnostic new, and a null
        // after gives a passing outcome.
        before ??= Array.Empty<RebuildDiagnostic>();
        after ??= Array.Empty<RebuildDiagnostic>();

        var baselineSeverity = BaselineSeverityByFeature(before);
        var target = Normalize(createdOrEditedFeatureName);

        var createdFeatureErrors = new List<RebuildDiagnostic>();
        var newOtherPartErrors = new List<RebuildDiagnostic>();
        var createdFeatureWarnings = new List<RebuildDiagnostic>();
        var preExisting = new List<RebuildDiagnostic>();
        var assemblyIssues = new List<RebuildDiagnostic>();

        foreach (var d in after)
        {
            // Assembly diagnostics bypass the baseline check, so they are listed whether or not
            // they were already there.
            if (d.Origin is RebuildErrorOrigin.AssemblyMate or RebuildErrorOrigin.AssemblyRef)
            {
                assemblyIssues.Add(d);
                continue;
            }

            // A diagnostic counts as pre-existing when its feature already had one of the same or
            // a higher severity. The error code is not compared, so a different error on a feature
            // that was already erroring stays pre-existing.
            if (!IsNewOrEscalated(d, baselineSeverity))
            {
                preExisting.Add(d);
                continue;
            }

            // With no target, isTarget is always false; the target.Length == 0 check below still
            // sends every new error to the fail list.
            var isTarget = target.Length > 0
                           && string.Equals(Normalize(d.FeatureName), target, StringComparison.OrdinalIgnoreCase);

            // With no target, new warnings skip this branch and fall through to
            // NewOtherPartErrors.
            if (!d.IsWarning && (isTarget || target.Length == 0))
            {
                createdFeatureErrors.Add(d);
                continue;
            }
            if (isTarget)
            {
                createdFeatureWarnings.Add(d);
            }
            else
            {
                newOtherPartErrors.Add(d);
            }
        }

        // Only errors attributed to the operation fail it; collateral errors and warnings are
        // reported but pass.
        bool shouldFail = createdFeatureErrors.Count > 0;
        bool collateral = newOtherPartErrors.Count > 0;

        return new RebuildOutcome(
            ShouldFail: shouldFail,
            CreatedFeatureErrors: createdFeatureErrors,
            NewOtherPartErrors: newOtherPartErrors,
            PreExistingPartErrors: preExisting,
            AssemblyIssues: assemblyIssues,
            CollateralBreakage: collateral,
            CreatedFeatureWarnings: createdFeatureWarnings);
    }

    private static Dictionary<string, bool> BaselineSeverityByFeature(IReadOnlyList<RebuildDiagnostic> before)
    {
        // true => feature was already an ERROR at baseline; false => warning only.
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in before)
        {
            var key = Normalize(d.FeatureName);
            // Severity is combined per feature: once any entry is an error, the feature stays an
            // error. For example, a warning then an error on "Cut1" gives true.
            map[key] = map.TryGetValue(key, out var prev) ? prev || !d.IsWarning : !d.IsWarning;
        }
        return map;
    }

    private static bool IsNewOrEscalated(RebuildDiagnostic d, IReadOnlyDictionary<string, bool> baselineSeverity)
    {
        var key = Normalize(d.FeatureName);
        if (!baselineSeverity.TryGetValue(key, out var wasError))
            return true;
        // A feature that was an error at baseline never shows a new finding. One that was only a
        // warning shows a new finding only when it now errors.
        return !d.IsWarning && !wasError; // escalated from warning to error still counts as non-preexisting
    }

    private static string Normalize(string? name) => (name ?? string.Empty).Trim();
}

/// <summary>
/// Resolves a pattern-modifier relative magnitude to an absolute target in metres.
///
/// ScaleFactor is FINAL-STATE-RELATIVE: spacing becomes <c>current x factor</c> and never
/// accumulates across calls. DeltaMm is purely ADDITIVE: <c>current + delta</c>.
/// When both are present, ScaleFactor wins and DeltaMm is ignored.
/// </summary>
public static class RelativeMagnitudeMeters
{
    /// <summary>
    /// Resolves this relative magnitude to an absolute target in metres, anchored at
    /// <paramref name="currentMeters"/>.
    ///
    /// Returns <paramref name="currentMeters"/> unchanged when neither field is set.
    /// </summary>
    public static double ResolveMeters(this Vellafen.FeatureEngine.Contracts.RelativeMagnitude relative, double currentMeters)
    {
        // A zero factor yields 0 and a negative one flips the sign; no range is checked here.
        if (relative.ScaleFactor is { } factor)
            return currentMeters * factor;
        if (relative.DeltaMm is { } deltaMm)
            return currentMeters + UnitConvert.MmToMeters(deltaMm);
        return currentMeters;
    }
}
