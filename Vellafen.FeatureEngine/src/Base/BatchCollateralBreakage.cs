namespace Vellafen.FeatureEngine.Base;

using System.Linq;
using Vellafen.FeatureEngine.Contracts;

/// <summary>
/// The error-state rebuild diagnostics that appeared after a batch in
/// features the batch did not edit and that were not already broken
/// before it ran.
/// </summary>
/// <param name="Diagnostics">
/// Empty when the model rebuilt clean apart from what the batch edited
/// (or what the user had already broken before the batch ran).
/// </param>
/// <param name="ScanNote">
/// Why the inventory was not complete - the rebuild-error scan's own
/// incompleteness note. Surfaced through <see cref="Warnings"/>.
/// </param>
public readonly record struct BatchCollateralBreakageResult(
    System.Collections.Generic.IReadOnlyList<RebuildDiagnostic> Diagnostics,
    string? ScanNote = null) : System.IEquatable<BatchCollateralBreakageResult>
{
    /// <summary>
    /// Counts reported diagnostics only; a scan note alone leaves this false, so ApplyTo does not
    /// downgrade the receipt for it.
    /// </summary>
    public bool Any => Diagnostics.Count > 0;

    /// <summary>
    /// Lists every diagnostic inline, so its length grows with the number of broken features.
    /// </summary>
    public string Summary =>
        $"{Diagnostics.Count} feature(s) the batch did not edit went into an error state after the rebuild: "
        + string.Join("; ", Diagnostics.Select(d =>
            $"'{d.FeatureName}' [{d.TypeName}] error code {d.ErrorCode}"))
        + ". A downstream feature depends on the geometry this batch changed.";

    public System.Collections.Generic.IReadOnlyList<string> Warnings
    {
        get
        {
            // Holds at most the summary and the scan note, in that order; a fresh list is built on
            // every read.
            var warnings = new System.Collections.Generic.List<string>(2);
            if (Any) warnings.Add(Summary);
            if (ScanNote is not null) warnings.Add(ScanNote);
            return warnings;
        }
    }

    /// <summary>
    /// Downgrade an already-built receipt to carry this batch's collateral
    /// breakage - leaving the receipt untouched when there is no breakage
    /// (or no receipt).
    /// </summary>
    public MutationReceipt ApplyTo(MutationReceipt receipt) =>
        Any && receipt is not null
            ? CollateralBreakageReceipt.Downgrade(receipt, Summary)
            : receipt!;
}

/// <summary>
/// Finds the features a batch broke without editing them, by comparing the
/// rebuild errors after the batch with the error baseline taken before it.
/// </summary>
public static class BatchCollateralBreakage
{
    /// <summary>
    /// Error-state diagnostics present AFTER the batch in features the batch
    /// did not edit, ready to be carried as an advisory on the batch's own
    /// receipt (BatchCollateralBreakageResult.ApplyTo).
    ///
    /// A diagnostic counts only when it is a diagnosed error (not a
    /// warning), its feature is not one of
    /// <paramref name="mutatedFeatureNames"/>, and its feature was not
    /// already in error in <paramref name="errorBaseline"/>. Feature names
    /// are compared trimmed and case-insensitively.
    /// </summary>
    public static BatchCollateralBreakageResult Detect(
        System.Collections.Generic.IReadOnlyList<RebuildDiagnostic> errorBaseline,
        RebuildErrorScan after,
        System.Collections.Generic.IEnumerable<string> mutatedFeatureNames)
    {
        // Blank and null names are dropped, so an edited feature with no name cannot hide unnamed
        // diagnostics; names differing only by case or surrounding spaces match.
        var edited = new System.Collections.Generic.HashSet<string>(
            mutatedFeatureNames.Select(Normalize).Where(n => n.Length > 0),
            System.StringComparer.OrdinalIgnoreCase);
        // Keyed on feature name alone, so a feature that already had any error in the baseline is
        // never reported, even for a different error code afterwards.
        var baseline = new System.Collections.Generic.HashSet<string>(
            errorBaseline.Select(d => Normalize(d.FeatureName)),
            System.StringComparer.OrdinalIgnoreCase);

        // Only diagnosed errors count; warnings and other origins are dropped, and a feature stays
        // out if it was edited or already failing before the batch, so one error before and after
        // is not reported.
        return new BatchCollateralBreakageResult(
            after.Diagnostics
                .Where(d => d.Origin == RebuildErrorOrigin.PartFeature
                            && !d.IsWarning
                            && !edited.Contains(Normalize(d.FeatureName))
                            && !baseline.Contains(Normalize(d.FeatureName)))
                .ToList(),
            after.IncompletenessNote);
    }

    /// <summary>
    /// Null becomes an empty string, so the hash sets and lookups never see null.
    /// </summary>
    private static string Normalize(string? name) => (name ?? "").Trim();
}
