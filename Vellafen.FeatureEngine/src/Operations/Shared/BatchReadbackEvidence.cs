using System.Globalization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Readback evidence for a tool that resizes a LIST of features in one pass (the circular-pattern
/// family: <c>set_hole_diameter</c>/<c>set_sketch_arc_diameter</c> <c>barrelSpacing</c> /
/// <c>ringSpacing</c>).
///
/// One <see cref="VerificationEvidence"/> per feature, joined by <see cref="VerificationEvidence.
/// MutationId"/>: source = tool, quantity and feature NAME, expected/after amount in the reporting
/// unit, mutation id stamped. Each item is attributed through <c>Metadata["batchItem"]</c>.
///
/// The tolerance is the item's own, or else <see cref="EditTolerance.For"/> the reporting
/// <c>unit</c> — the values under comparison are in that unit.
/// </summary>
public static class BatchReadbackEvidence
{
    /// <summary>
    /// Per-item evidence for every measurement that has an expected size. Items that could not be
    /// read back become unmeasured evidence; when none of them was read back, there is no evidence.
    /// </summary>
    public static IReadOnlyList<VerificationEvidence> For(
        string toolName, string mutationId, string quantity, IEnumerable<BatchItemMeasurement> measurements, string unit = "mm")
    {
        // Measurements with no expected size are dropped before anything else, so they never yield
        // evidence, not even unmeasured evidence.
        var measured = measurements.Where(m => m.ExpectedMm != null).ToList();
        // If no item was read back at all, nothing is returned rather than a list made only of
        // unmeasured items; callers then see an empty list, as in Receipt, which returns the bare
        // pending receipt.
        if (!measured.Any(m => m.AfterMm != null)) return Array.Empty<VerificationEvidence>();
        // Once at least one item was read back, every missing readback is reported as unmeasured,
        // so a partial readback never hides the items that could not be confirmed.
        return measured.Select(m => m.AfterMm == null
            ? Unmeasured(toolName, mutationId, quantity, m, unit)
            : Evidence(toolName, mutationId, quantity, m, unit)).ToList();
    }

    /// <summary>
    /// How many instances the request actually produced. <paramref name="measured"/> is the count
    /// of generated instances, NOT the count of features carrying the named size: a generator that
    /// folds instances together leaves the survivors at their original size, so a size predicate
    /// alone would read a partial result as a success.
    /// </summary>
    public static VerificationEvidence Count(
        string toolName, string mutationId, string quantity, int requested, int measured)
    {
        // Making more than requested still counts as a match; only a shortfall contradicts. For
        // example, 5 of 6 requested gives MatchesExpected false, while 7 of 6 gives true.
        var matches = measured >= requested;
        return new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = toolName + "." + quantity + ".count",
            MutationId = mutationId,
            Target = null,
            Successful = true,
            Semantic = true,
            Changed = measured > 0,
            MatchesExpected = matches,
            ContradictsExpected = !matches,
            Before = "",
            After = $"{measured} {quantity}",
            Expected = $"{requested} {quantity}",
            Summary = matches
                ? $"{measured} of the {requested} requested {quantity} were made."
                : $"Only {measured} of the {requested} requested {quantity} were made.",
            Metadata = new Dictionary<string, string>
            {
                ["batchRequested"] = requested.ToString(CultureInfo.InvariantCulture),
                ["batchMade"] = measured.ToString(CultureInfo.InvariantCulture),
            },
        };
    }

    /// <summary>
    /// A complete pending <see cref="MutationReceipt"/> carrying the batch evidence — what a tool
    /// returns via <c>OperationResult.WithMutationReceipt</c>. The evidence is stamped with the
    /// receipt's own <b>MutationId</b>, so the two always agree.
    /// </summary>
    public static MutationReceipt Receipt(
        string toolName, bool claimedSuccess, string quantity,
        IEnumerable<BatchItemMeasurement> measurements, string unit = "mm")
    {
        // The pending receipt is created first so its MutationId can be passed into the evidence,
        // keeping the two ids in agreement.
        var pending = MutationReceipt.Pending(toolName, claimedSuccess);
        var evidence = For(toolName, pending.MutationId, quantity, measurements, unit);
        // With no evidence the pending receipt is returned unchanged rather than carrying an empty
        // evidence list.
        return evidence.Count == 0 ? pending : pending with { Verification = pending.Verification with { Evidence = evidence } };
    }

    /// <summary>
    /// Folds SEPARATELY built evidence into a new pending receipt, RE-IDing the evidence to that
    /// receipt's attempt so every item carries the same mutation id.
    /// </summary>
    public static MutationReceipt Merge(
        string toolName, bool claimedSuccess, IReadOnlyList<VerificationEvidence> evidence)
    {
        var pending = MutationReceipt.Pending(toolName, claimedSuccess);
        if (evidence.Count == 0) return pending;
        // Every item is overwritten with the new receipt's id, so any id it carried before is
        // lost.
        var stamped = evidence.Select(e => e with { MutationId = pending.MutationId }).ToList();
        return pending with { Verification = pending.Verification with { Evidence = stamped } };
    }

    /// <summary>
    /// Same assertions, scoped to one selection leg: source and metadata stamped, ids untouched.
    /// </summary>
    public static IReadOnlyList<VerificationEvidence> InScope(
        string scopeLabel, IReadOnlyList<VerificationEvidence> evidence) =>
        evidence.Select(e =>
        {
            // The scope label is appended to the source, so "tool.qty.Hole1" becomes
            // "tool.qty.Hole1@legA".
            var stamped = e with { Source = e.Source + "@" + scopeLabel };
            var item = e.BatchItem;
            // Stamped items get a fresh metadata dictionary holding only the scoped batchItem, so
            // any other keys are dropped; unstamped items keep their metadata as it was.
            return stamped with { Metadata = item == null ? e.Metadata : ItemStamp(item + "@" + scopeLabel) };
        }).ToList();

    private static VerificationEvidence Evidence(
        string toolName, string mutationId, string quantity, BatchItemMeasurement m, string unit)
    {
        var expected = m.ExpectedMm!.Value;
        var after = m.AfterMm!.Value;
        // An item's own tolerance takes precedence over the default for the reporting unit.
        var tolerance = m.ToleranceMm ?? EditTolerance.For(unit);
        var matches = Math.Abs(after - expected) <= tolerance;
        // With no before value the item counts as changed; otherwise the change must exceed the
        // tolerance. For example, before 10, after 10.0005 with tolerance 0.001 is not changed.
        var changed = m.BeforeMm == null || Math.Abs(after - m.BeforeMm.Value) > tolerance;
        return new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = $"{toolName}.{quantity}.{m.TargetName}",
            MutationId = mutationId,
            Target = null,
            Successful = true,
            Semantic = true,
            Changed = changed,
            MatchesExpected = matches,
            // A mismatch only contradicts the request when the measurement says it should.
            ContradictsExpected = !matches && m.MismatchIsContradiction,
            Before = m.BeforeMm == null ? "" : Amount(m.BeforeMm.Value, unit),
            After = Amount(after, unit),
            Expected = Amount(expected, unit),
            Summary = matches
                ? $"'{m.TargetName}' {quantity} measures {Amount(after, unit)} after the rebuild, matching the requested {Amount(expected, unit)}."
                : $"'{m.TargetName}' {quantity} measures {Amount(after, unit)} after the rebuild, NOT the requested {Amount(expected, unit)}.",
            Metadata = ItemStamp(m.TargetName),
        };
    }

    /// <summary>
    /// Per-item attribution stamp, carried in <c>Metadata</c>.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ItemStamp(string targetName) =>
        new Dictionary<string, string> { ["batchItem"] = targetName };

    /// <summary>
    /// An unmeasured item never matches; it contradicts the request only when the measurement says
    /// a mismatch is a contradiction.
    /// </summary>
    private static VerificationEvidence Unmeasured(
        string toolName, string mutationId, string quantity, BatchItemMeasurement m, string unit) =>
        new()
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = $"{toolName}.{quantity}.{m.TargetName}",
            MutationId = mutationId,
            Target = null,
            Successful = true,
            Semantic = true,
            Changed = false,
            MatchesExpected = false,
            ContradictsExpected = m.MismatchIsContradiction,
            Before = m.BeforeMm == null ? "" : Amount(m.BeforeMm.Value, unit),
            After = "not measured",
            Expected = Amount(m.ExpectedMm!.Value, unit),
            Summary = $"'{m.TargetName}' {quantity} could not be read back after the change, so the requested {Amount(m.ExpectedMm!.Value, unit)} is not confirmed.",
            Metadata = ItemStamp(m.TargetName),
        };

    /// <summary>
    /// Amount rendered for display with its unit, in the invariant culture and rounded to 0.001.
    /// </summary>
    private static string Amount(double value, string unit) =>
        value.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit;
}
