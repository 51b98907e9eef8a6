namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Decides whether a rebuild error belongs to the feature a step just wrote, rather than being a
/// pre-existing error or a warning. Pure on purpose, so this decision is testable without
/// SolidWorks attached.
/// </summary>
public static class FeatureErrorAttribution
{
    /// <summary>
    /// True when the step's own feature is named by a hard error in <paramref name="after"/> and
    /// was NOT already named by any diagnostic in <paramref name="errorBaseline"/> (the same scan
    /// before the step ran). An error already present before the step ran is not this step's to
    /// report.
    ///
    /// <para>Features are compared by trimmed name, case-insensitively, not by identity.</para>
    /// </summary>
    public static bool HasNewBlockingError(
        string featureName,
        IReadOnlyList<RebuildDiagnostic> errorBaseline,
        IReadOnlyList<RebuildDiagnostic> after)
    {
        // Trimming before comparing means " Boss1 " and "boss1" name the same feature.
        var target = Normalize(featureName);
        // A blank name is never blamed, since it would otherwise match every diagnostic with no
        // feature name.
        if (target.Length == 0) return false;

        // Any baseline entry for the feature, including a warning or one of another origin,
        // suppresses blame for the step.
        if (errorBaseline.Any(d => string.Equals(Normalize(d.FeatureName), target, StringComparison.OrdinalIgnoreCase)))
            return false;

        // Only a non-warning diagnostic of PartFeature origin counts as blocking.
        return after.Any(d =>
            d.Origin == RebuildErrorOrigin.PartFeature
            && !d.IsWarning
            && string.Equals(Normalize(d.FeatureName), target, StringComparison.OrdinalIgnoreCase));
    }

    static string Normalize(string? name) => (name ?? "").Trim();
}
