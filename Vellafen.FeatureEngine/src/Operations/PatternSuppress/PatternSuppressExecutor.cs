using Vellafen.FeatureEngine;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.PatternSuppress;

/// <summary>
/// Suppresses (or restores) one or more instances of a circular or linear pattern by
/// writing the skipped-instance set on the pattern's feature definition.
///
/// After writing, reads the skipped-instance count back so the caller receives a
/// measured count rather than a planned one. Refuses work when the immediate
/// preconditions are not met (empty name, empty indices, non-Part/Assembly doc);
/// reports SilentFailure when the write is accepted but the count read back disagrees.
/// </summary>
public sealed class PatternSuppressExecutor
    : FeatureOperatorBase<PatternSuppressSpec>
{
    /// <summary>
    /// Declared as geometry-changing even though FeatureCountDelta stays 0, since skipping
    /// instances alters the body without adding a feature.
    /// </summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesGeometry;

    protected override PreconditionResult CheckPreconditions(
        IModelDoc2 doc, PatternSuppressSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.FeatureName))
            return PreconditionResult.Fail(
                "featureName must be non-empty. Provide the pattern feature name "
                + "from create_circular_pattern or list_features.",
                "Example: suppress_pattern_instance(featureName=\"CirPattern1\", instanceNumbers=[3])");
        if (spec.InstanceNumbers == null || spec.InstanceNumbers.Count == 0)
            return PreconditionResult.Fail(
                "instanceNumbers must contain at least one 1-based instance index.",
                "Example: instanceNumbers=[3] suppresses the 3rd instance.");

        // The part/assembly check only applies when a document is provided.
        if (doc != null &&
            !DocumentContext.IsPart(doc) &&
            !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly("suppress_pattern_instance"),
                "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");

        // Runs after the document-type gate; with a null document it is left to the helper to
        // decide, because CheckPreconditionsPublic passes null here.
        var componentScoped = DocumentContext.RequireComponentPathInAssembly(
            doc, "suppress_pattern_instance", spec.ComponentPath,
            routed: "the instance suppression");
        if (!componentScoped.IsMet) return componentScoped;

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Public helper that runs the precondition gates without a document.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(PatternSuppressSpec spec)
        => CheckPreconditions(doc: null!, spec: spec);

    protected override IOperationResult? ValidateSpec(PatternSuppressSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.FeatureName))
            return OperationResult.ValidationFailed(
                FeatureEngineErrors.MustBeNonEmpty("featureName"));

        if (spec.InstanceNumbers is null || spec.InstanceNumbers.Count == 0)
            return OperationResult.ValidationFailed(
                "instanceNumbers must contain at least one entry.");

        foreach (var n in spec.InstanceNumbers)
        {
            if (n < 1)
                return OperationResult.ValidationFailed(
                    $"instanceNumbers are 1-based; got {n}. "
                    + "Instance 1 is the seed. All values must be >= 1.");
        }

        return null;
    }

    /// <summary>
    /// Public validation wrapper around the protected spec gates.
    /// </summary>
    public IOperationResult? ValidateSpecPublic(PatternSuppressSpec spec)
        => ValidateSpec(spec);

    /// <summary>
    /// doc is treated as non-null from here on; only the precondition path tolerates a missing
    /// document.
    /// </summary>
    protected override IOperationResult ExecuteCore(
        IModelDoc2? doc, PatternSuppressSpec spec)
    {
        // A componentPath resolves the instance suppression into the component's part;
        // the feature walk then runs against that part rather than the assembly document.
        IModelDoc2 workingDoc = doc!;
        IComponent2? component = null;
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath)
            && DocumentContext.IsAssembly(doc))
        {
            // A resolver error ends the operation at once, before any feature walk, so nothing is
            // written on a wrong component.
            var resolved = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath);
            if (resolved.Error is not null) return resolved.Error;
            component = resolved.Component;
            // Later feature lookups use the resolved part, while the top-level doc and component
            // still go to ApplySkippedInstances for the definition lease.
            workingDoc = resolved.Document!;
        }

        // Locate the target feature by name; a missing feature and a feature that is
        // not a supported pattern are reported separately.
        var feat = WalkForFeature(workingDoc, spec.FeatureName);
        if (feat is null)
            return OperationResult.Error(
                $"Feature '{spec.FeatureName}' not found. Use list_features to confirm "
                + "the pattern feature name (e.g. 'CirPattern1').",
                durationMs: 0);

        string typeName;
        // A failing type-name read is folded into an empty name, which leaves family null and
        // gives the not-a-pattern message instead of an exception.
        try
        {
            typeName = feat.GetTypeName2() ?? "";
        }
        catch
        {
            typeName = "";
        }
        var family = PatternDefinitionFamilies.For(typeName);
        if (family is null)
            return OperationResult.Error(
                NotAPatternMessage(spec.FeatureName, typeName), durationMs: 0);

        return ApplySkippedInstances(feat, family, spec, doc!, component);
    }

    private static string NotAPatternMessage(string featureName, string typeName) =>
        $"'{featureName}' is of type '{typeName}', which is not a supported pattern type. "
        + "Expected 'CirPattern' (circular) or 'LPattern' (linear). "
        + "Only a real pattern feature has instances to skip: a single Cut-Extrude holding "
        + "several holes (what create_bolt_circle's simple path produces) has none. "
        + "If these holes came from create_bolt_circle, delete that feature and rebuild the "
        + "ring as create_hole_wizard (seed at the PCD radius) + create_circular_pattern, "
        + "then retry. Otherwise use list_features to find the pattern feature name.";

    /// <summary>
    /// Checks the requested instances against the pattern's instance count, merges them
    /// into the existing skipped set, then tries each write shape in turn until the
    /// skipped count read back matches the merged set.
    /// </summary>
    private static IOperationResult ApplySkippedInstances(
        IFeature feat, IPatternDefinitionFamily family, PatternSuppressSpec spec,
        IModelDoc2 topDoc, IComponent2? component)
    {
        object? definition = feat.GetDefinition();
        if (definition is null || !family.Accessor.CanAccess(definition))
            return OperationResult.Error(
                $"Feature '{spec.FeatureName}' does not expose {family.Accessor.DefinitionTypeName}. "
                + "It may have been corrupted or is from an unsupported pattern variant.",
                durationMs: 0);

        int total = family.ReadTotalInstances(definition);
        // Indices are checked against the total read from the definition; with total 5, [3, 7] is
        // refused and names 7.
        var outOfRange = spec.InstanceNumbers.Where(n => n > total).ToList();
        // When total reads as 0 or less the range check is skipped entirely, so any index is
        // passed on to the write.
        if (total > 0 && outOfRange.Count > 0)
            return OperationResult.PreconditionFailed(
                $"Instance number(s) [{string.Join(", ", outOfRange)}] exceed "
                + $"the {family.Label}'s {total} instance(s) — nothing to skip there.",
                $"Provide 1-based indices between 1 and {total} (instance 1 is the seed).");

        // Rebuilds are deferred while the write shapes are tried.
        IReadOnlyList<int> merged = Array.Empty<int>();
        // The existing skipped set is read once, inside the first lease, so later write shapes all
        // write the same merged list.
        bool mergedComputed = false;
        int actualSkipped = -1;
        bool anyCommitted = false, countWasReadable = false;
        string? lastWriteError = null;
        using var rebuildDeferral = RebuildDeferral.Begin();
        // Starts from the widest shape list so the loop bound is valid before the merged set is
        // known; it is replaced after the first read.
        IReadOnlyList<PatternSkipWrite> writes = PatternSkipWrite.Widest;
        for (int i = 0; i < writes.Count; i++)
        {
            // A fresh lease is taken for every write shape, and a failure to acquire one ends the
            // whole attempt rather than trying the next shape.
            if (!FeatureDefinitionLease.TryAcquire(feat, family.Accessor, topDoc, component,
                                                   spec.FeatureName, out var lease,
                                                   out IOperationResult? leaseError))
                return leaseError!;
            bool committed;
            int count;
            using (lease)
            {
                if (!mergedComputed)
                {
                    merged = MergeSkippedIndices(family.ReadSkippedItemArray(lease.Definition), spec);
                    mergedComputed = true;
                    // Reassigning writes changes the loop bound mid-loop; index i keeps counting
                    // from the shape already in progress.
                    writes = PatternSkipWrite.For(merged);
                }
                try
                {
                    writes[i].Apply(family, lease.Definition, merged);
                    committed = lease.Commit(feat);
                }
                catch (Exception ex)
                {
                    lastWriteError = ex.Message;
                    // A throwing shape is skipped without counting as committed; only its message
                    // is kept for the final error.
                    continue;
                }
            }
            if (!committed) continue;
            anyCommitted = true;
            // Success is decided by the count read back, not by Commit; a committed write with a
            // wrong count moves on to the next shape.
            if (family.TryReadSkippedCount(feat, out count))
            {
                countWasReadable = true;
                actualSkipped = count;
                // Compares against the merged size, not the request size: existing skips {2} plus
                // request [3] expect 2.
                if (actualSkipped == merged.Count) return Applied(spec, family.Label);
            }
        }
        return JudgeSkipWrites(spec, family.Label, anyCommitted, countWasReadable,
                               actualSkipped, merged.Count, lastWriteError,
                               PatternSkipWrite.Describe(writes));
    }

    /// <summary>
    /// Judges the write attempts once they are exhausted: nothing committed is an error,
    /// an unreadable count is an unverified success, and a count that differs from the
    /// expected one is a silent failure.
    /// </summary>
    internal static IOperationResult JudgeSkipWrites(
        PatternSuppressSpec spec, string familyLabel,
        bool anyCommitted, bool countWasReadable,
        int actualSkipped, int expectedCount,
        string? writeFailure, string shapesTried)
    {
        // Order matters: no commit is an error, then unreadable is unverified success, and only a
        // readable mismatch is a silent failure.
        if (!anyCommitted)
            return OperationResult.Error(
                $"The skipped-instance set could not be written on '{spec.FeatureName}' "
                + $"as {shapesTried}: {writeFailure ?? "ModifyDefinition returned false"}. "
                + $"Instance suppression could not be applied.",
                durationMs: 0);
        if (!countWasReadable)
            return AppliedUnverified(spec, familyLabel);
        // Reached only when the last readable count matched, which ApplySkippedInstances already
        // returns early for; kept for direct callers.
        if (actualSkipped == expectedCount) return Applied(spec, familyLabel);

        return OperationResult.SilentFailure(
            $"{Verb(spec)} instance(s) [{string.Join(", ", spec.InstanceNumbers)}] of {familyLabel} "
            + $"'{spec.FeatureName}' did not take: SolidWorks reports {actualSkipped} skipped instance(s) "
            + $"where {expectedCount} was expected, written as {shapesTried}. ") with { Resolution =
            "ModifyDefinition reported success, so nothing was added to the tree and the "
            + "automatic revert has nothing to remove — the pattern's skipped set is whatever "
            + "SolidWorks kept. Read it back with get_feature_details before any further edit, "
            + "confirm the instance numbers against the pattern's real instance count, then "
            + "retry. Do NOT fall back to emit_solidworks_macro." };
    }

    private static IOperationResult Applied(PatternSuppressSpec spec, string familyLabel) =>
        new OperationResult
        {
            Success = true,
            FeatureName = spec.FeatureName,
            FeatureCountDelta = 0,
            UserFacingMessage =
                $"{Verb(spec)} instance(s) [{string.Join(", ", spec.InstanceNumbers)}] "
                + $"of {familyLabel} **{spec.FeatureName}**."
        };

    private static IOperationResult AppliedUnverified(PatternSuppressSpec spec, string familyLabel) =>
        new OperationResult
        {
            Success = true,
            FeatureName = spec.FeatureName,
            FeatureCountDelta = 0,
            UserFacingMessage =
                $"{Verb(spec)} instance(s) [{string.Join(", ", spec.InstanceNumbers)}] "
                + $"of {familyLabel} **{spec.FeatureName}**, but the skipped set could not be read back "
                + "after any write shape, so this is UNVERIFIED.",
            Warnings = ["'" + spec.FeatureName + "' exposed no readable skipped-instance array after the write. Confirm the suppression with get_feature_details before relying on it."]
        };

    private static string Verb(PatternSuppressSpec spec) =>
        spec.Unsuppress ? "Unsuppressed" : "Suppressed";

    /// <summary>
    /// Builds the set to write from the pattern's existing skipped set plus the spec:
    /// a preexisting entry survives, skipping an already-skipped instance is a no-op,
    /// and unsuppress removes only the named instances. Returned in ascending order.
    /// </summary>
    public static IReadOnlyList<int> MergeSkippedIndices(
        object? rawExisting, PatternSuppressSpec spec)
    {
        var existing = ReadSkippedIndices(rawExisting);
        foreach (var zeroBased in spec.InstanceNumbers)
        {
            // Values are the 1-based numbers from the spec despite the loop variable name;
            // unsuppressing a number not in the set is a no-op.
            if (spec.Unsuppress) existing.Remove(zeroBased);
            else existing.Add(zeroBased);
        }
        // Sorted so the same request always yields the same array, for example {5, 2, 3} becomes
        // [2, 3, 5].
        return existing.OrderBy(n => n).ToArray();
    }

    /// <summary>
    /// Reads the skipped set from the raw value: an array contributes each element,
    /// any other non-null value is taken as a single entry.
    /// </summary>
    private static HashSet<int> ReadSkippedIndices(object? raw)
    {
        var indices = new HashSet<int>();
        if (raw is null) return indices;
        // A COM array of any element type lands here; a lone scalar is accepted as a one-entry
        // set.
        if (raw is Array entries)
            foreach (var element in entries)
                AddIndex(indices, element);
        else
            AddIndex(indices, raw);
        return indices;
    }

    private static void AddIndex(HashSet<int> indices, object? item)
    {
        switch (item)
        {
            case null:
                return;
            case int value:
                indices.Add(value);
                return;
            case short value:
                indices.Add(value);
                return;
            default:
                // Other numeric types go through invariant text; values that do not parse as int,
                // such as 2.5 or out-of-range longs, are dropped silently.
                if (int.TryParse(
                        Convert.ToString(item,
                            System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var parsed))
                    indices.Add(parsed);
                return;
        }
    }

    private static IFeature? WalkForFeature(IModelDoc2 doc, string name)
    {
        try
        {
            IFeature feat = (IFeature)doc.FirstFeature();
            while (feat is not null)
            {
                // Names match ignoring case and the first match in tree order wins.
                if (string.Equals(feat.Name, name, StringComparison.OrdinalIgnoreCase))
                    return feat;
                feat = (IFeature)feat.GetNextFeature();
            }
        }
        catch { }
        return null;
    }
}
