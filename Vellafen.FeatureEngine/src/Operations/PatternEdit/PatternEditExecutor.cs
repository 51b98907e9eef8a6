using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.PatternEdit;

/// <summary>
/// Rewrites a circular or linear pattern's instance count, spacing and skipped instances in place.
///
/// The geometry and the skip array are written through one <see cref="FeatureDefinitionLease"/>
/// and committed once, followed by a single rebuild. A growth that leaves the model's geometry
/// unchanged is refused, and the restore point puts the pattern back.
/// </summary>
public sealed class PatternEditExecutor : FeatureOperatorBase<PatternEditSpec>
{
    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesGeometry;

    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, PatternEditSpec spec)
    {
        // A null document passes this check and is left for the component check that follows.
        if (doc is not null && !DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly("edit_pattern"),
                "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");
        }

        PreconditionResult componentCheck = DocumentContext.RequireComponentPathInAssembly(
            doc, "edit_pattern", spec.ComponentPath, "the pattern edit");
        if (!componentCheck.IsMet)
        {
            return componentCheck;
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, PatternEditSpec spec)
    {
        IModelDoc2 topDoc = doc;
        IComponent2? component = null;
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath) &&
            DocumentContext.IsAssembly(doc))
        {
            var (owner, ownerDoc, failure) = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath);
            if (failure is not null) return failure;
            component = owner;
            // Further lookups run against the component's own document, so the feature name
            // resolves inside the component rather than the top assembly.
            topDoc = ownerDoc!;
        }

        IFeature? feature = FeatureNameIndex.Of(topDoc).Find(spec.FeatureName);

        if (feature is null)
        {
            return OperationResult.Error(
                $"Feature '{spec.FeatureName}' not found. Call list_features(typeFilter=\"pattern\") to confirm the pattern feature name.");
        }

        string typeName;
        // A type name that is null or cannot be read becomes empty, and that falls to the
        // unsupported-family refusal below.
        try { typeName = feature.GetTypeName2() ?? ""; }
        catch { typeName = ""; }

        IPatternDefinitionFamily? family = PatternDefinitionFamilies.For(typeName);
        if (family is null)
        {
            return OperationResult.PreconditionFailed(
                $"'{spec.FeatureName}' is of type '{typeName}', which this tool cannot edit. {FeatureTypeNames.EditPatternVerb} edits a '{FeatureTypeNames.CircularPattern}' " +
                $"(circular) or '{FeatureTypeNames.LinearPattern}' (linear) pattern feature. " +
                "A single cut holding several holes is not a pattern and has no instance count to change.",
                "Call list_features(typeFilter=\"pattern\") to find the pattern feature, or edit the cut itself with the tool that made it.");
        }

        // Reject a spacing that contradicts the family before touching anything.
        if (family.SpacingIsAngular && spec.SpacingMeters.HasValue)
        {
            return OperationResult.ValidationFailed(
                $"'{spec.FeatureName}' is a {family.Label}: its instances are spaced by an angle, not a " +
                "distance. Send spacingAngleDeg instead of spacingMm.");
        }
        if (!family.SpacingIsAngular && spec.SpacingRadians.HasValue)
        {
            return OperationResult.ValidationFailed(
                $"'{spec.FeatureName}' is a {family.Label}: its instances are spaced by a distance, not an " +
                "angle. Send spacingMm instead of spacingAngleDeg.");
        }
        if (!family.SupportsSecondDirection &&
            (spec.Instances2.HasValue || spec.Spacing2Meters.HasValue || spec.ReverseDirection2.HasValue))
        {
            return OperationResult.ValidationFailed(
                $"'{spec.FeatureName}' is a {family.Label}, which has one direction. " +
                "Direction-2 fields apply to a linear pattern only.");
        }

        // Reject the contradictory combination rather than silently letting one win.
        if (family.SpacingIsAngular && spec.EqualSpacing == true && spec.SpacingRadians.HasValue)
        {
            return OperationResult.ValidationFailed(
                $"{FeatureTypeNames.EditPatternVerb} received equalSpacing=true and a spacingAngleDeg for " +
                $"'{spec.FeatureName}'. Equal spacing derives the step angle from the instance count, so " +
                "the two contradict each other. Send one.");
        }

        return Apply(feature, family, spec, doc, component);
    }

    private IOperationResult Apply(
        IFeature feature,
        IPatternDefinitionFamily family,
        PatternEditSpec spec,
        IModelDoc2 topDoc,
        IComponent2? component)
    {
        object? rawDefinition;
        try { rawDefinition = feature.GetDefinition(); }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"GetDefinition threw for '{spec.FeatureName}': {ex.Message}");
        }

        if (rawDefinition is null || !family.Accessor.CanAccess(rawDefinition))
        {
            return OperationResult.Error(
                $"'{spec.FeatureName}' does not expose {family.Accessor.DefinitionTypeName}, so its " +
                "instance count and spacing cannot be read or written.");
        }

        PatternGeometry before;
        try { before = family.ReadGeometry(rawDefinition); }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"Could not read the definition of '{spec.FeatureName}': {ex.Message}");
        }

        var edit = new PatternGeometryEdit(
            Instances: spec.Instances,
            Spacing: family.SpacingIsAngular ? spec.SpacingRadians : spec.SpacingMeters,
            Reversed: spec.ReverseDirection,
            EqualSpacing: spec.EqualSpacing,
            Instances2: spec.Instances2,
            Spacing2Meters: spec.Spacing2Meters,
            Reversed2: spec.ReverseDirection2);

        // Resolve the skip set NOW, against the count the edit will leave behind rather than
        // against the count the definition carries.
        SkipPlan skipping = ResolveSkips(spec, family, rawDefinition, before);
        if (skipping.Refusal is not null)
        {
            return OperationResult.PreconditionFailed(skipping.Refusal, skipping.Resolution!);
        }

        // Probe geometry for the no-op guard below; the work is skipped outright when there is
        // no document to probe.
        IModelDoc2? probeDoc = GeometryStateCapture.IsSupportedContext(topDoc)
            ? GeometryStateCapture.ResolveProbeDoc(topDoc, spec.ComponentPath)
            : null;
        // The snapshot is taken before any write; it is compared with a second capture after the
        // rebuild.
        GeometryCounts? beforeState = probeDoc is null
            ? null
            : GeometryStateCapture.Capture(probeDoc);

        // Rebuilds requested while this scope is open are held back, so the writes and the commit
        // below trigger one rebuild and not one per change.
        using var defer = RebuildDeferral.Begin();

        // A growth that carries the extra instances off the body can leave the number written
        // over the original geometry. The restore point puts the pattern back on that exit and
        // on any other.
        RegisterRestorePoint($"{family.Label} '{spec.FeatureName}' back to {Describe(family, before)}",
            () => Restore(feature, family, before, topDoc, component));

        if (!FeatureDefinitionLease.TryAcquire(
                feature, family.Accessor, topDoc, component, spec.FeatureName,
                out FeatureDefinitionLease? lease, out IOperationResult? failure))
        {
            return failure!;
        }

        using (lease)
        {
            try
            {
                // An empty edit writes no geometry, so a request that only changes skips leaves
                // counts and spacing as they were.
                if (!edit.IsEmpty)
                {
                    family.WriteGeometry(lease!.Definition, edit);
                }
                // A null skip set leaves the existing skipped instances untouched, while an empty
                // list writes an empty array and clears them.
                if (skipping.Indices is not null)
                {
                    family.WriteSkippedItemArray(
                        lease!.Definition,
                        skipping.Indices.Select(n => (object)n).ToArray());
                }
            }
            catch (Exception ex)
            {
                return OperationResult.Error(
                    $"COM exception writing '{spec.FeatureName}': {ex.Message}");
            }

            bool committed;
            try
            {
                // Geometry and skips reach the model only through this single commit; a false
                // return means nothing was applied.
                committed = lease!.Commit(feature);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(
                    $"COM exception committing '{spec.FeatureName}': {ex.Message}");
            }

            if (!committed)
            {
                return OperationResult.Error(
                    $"SolidWorks refused the edit to '{spec.FeatureName}': ModifyDefinition returned false " +
                    $"going from {Describe(family, before)} to {DescribeRequest(family, spec)}. The pattern " +
                    "is unchanged. A count or spacing that carries an instance off the body is the usual " +
                    "cause — measure the body with get_body_topology and retry inside it.");
            }
        }

        // Single rebuild for the whole batch.
        RebuildDeferral.Rebuild(topDoc);
        // The rebuild is settled here so the instance check and the read-back see the rebuilt
        // feature and not the pre-rebuild state.
        RebuildDeferral.SettleNow();

        // The count the instance check expects: for a linear pattern 5 primary × 3 secondary gives
        // 15, with a missing or zero secondary count taken as 1.
        int requested = spec.Instances ?? before.PrimaryInstances;
        if (family.SupportsSecondDirection)
        {
            requested *= Math.Max(1, spec.Instances2 ?? before.SecondaryInstances ?? 1);
        }

        IReadOnlyDictionary<string, double>? requestedSpacing = RequestedSpacing(family, spec);

        // An edit adds no feature, so the feature-count delta is zero and the expected count is the
        // full grid.
        IOperationResult result = PatternInstanceCheck.BuildResult(
            family.Label, feature, spec.FeatureName, requested, featureCountDelta: 0,
            family.SpacingIsAngular, requestedSpacing);
        if (result is not OperationResult ok || !ok.Success)
        {
            return result;
        }

        // If the definition cannot be read back, the prior geometry stands in, so InstancesGrew is
        // false and the no-op guard below does not fire.
        PatternGeometry after = ReadBack(feature, family) ?? before;

        // The instance check reads the count the definition now holds, which passes even when the
        // model did not build the new instances. Returning without discarding the restore point
        // puts the pattern back the way it was.
        if (InstancesGrew(before, after, family) && beforeState.HasValue &&
            probeDoc is not null &&
            ProducedNoInstance(beforeState.Value, GeometryStateCapture.Capture(probeDoc)))
        {
            return OperationResult.SilentFailure(
                $"'{spec.FeatureName}' reads back {Describe(family, after)} against the {Describe(family, before)} it held, but the model's " +
                "face and edge counts and its solid volume are all unchanged — the instances the new count asks for did not build, so SolidWorks " +
                "kept the number and not the geometry. The usual cause is a count or spacing that carries the extra instances off the body: " +
                "measure it with get_body_topology and retry inside it. The pattern has been put back the way it was.");
        }

        // Everything succeeded: the rebuilt pattern is the one to keep.
        DiscardRestorePoints();

        string message =
            $"{family.Label} **{spec.FeatureName}**: {Describe(family, before)} " +
            $"→ {Describe(family, after)}" +
            (skipping.Indices is { Count: > 0 } skipped
                ? $", skipping instance(s) [{string.Join(", ", skipped)}]"
                : skipping.Indices is { Count: 0 } ? ", skipping nothing" : "") + ".";
        return ok with { UserFacingMessage = message };
    }

    /// <summary>
    /// Resolves the caller's <c>skipInstances</c> into the concrete set of instances to suppress
    /// under the geometry the edit will leave behind.
    ///
    /// Skips for instances a pattern of <c>total</c> instances never holds are refused before the
    /// write. <c>total</c> is the requested instance count, or the pattern's current count when
    /// the request leaves it unchanged.
    /// </summary>
    private static SkipPlan ResolveSkips(
        PatternEditSpec spec,
        IPatternDefinitionFamily family,
        object probe,
        in PatternGeometry before)
    {
        IReadOnlyList<int>? requested = spec.SkipInstances;
        if (requested is null)
        {
            return new SkipPlan(null, null, null);
        }

        // For a linear pattern the total is the product of both directions, e.g. 4 × 3 = 12, so
        // skip 12 is valid and 13 is refused; a requested count replaces that product outright.
        int total = spec.Instances ?? (family.SupportsSecondDirection
            ? before.PrimaryInstances * Math.Max(1, before.SecondaryInstances ?? 1)
            : before.PrimaryInstances);
        // Only indices above the total are refused here; zero, negative and duplicate indices pass
        // this test, and duplicates are folded by the Distinct below.
        List<int> beyond = requested.Where(n => n > total).ToList();
        // A total of zero refuses nothing, so every requested skip goes through to the write when
        // the count is unknown or zero.
        if (total > 0 && beyond.Count > 0)
        {
            return new SkipPlan(null,
                $"skipInstances [{string.Join(", ", beyond)}] exceed the {total} instance(s) " +
                $"'{spec.FeatureName}' will hold after this edit.",
                $"Send 1-based indices between 1 and {total}; instance 1 is the seed.");
        }

        // Distinct and ascending: the answer echoes back exactly what was written rather than
        // echoing a request containing a duplicate back as though SolidWorks had recorded it twice.
        IReadOnlyList<int> indices = requested.Distinct().OrderBy(n => n).ToList();
        return new SkipPlan(indices, null, null);
    }

    /// <summary>
    /// True when the face, edge and body counts and the total solid volume are all known and
    /// unchanged between the two snapshots — a write that reads back as success while the model
    /// shows no new instance.
    /// </summary>
    private static bool ProducedNoInstance(in GeometryCounts before, in GeometryCounts after)
    {
        // Volume is compared exactly; an unknown count or volume on either side makes this false,
        // so the pattern is kept.
        return before.CountsKnown
            && after.CountsKnown
            && after.Faces == before.Faces
            && after.Edges == before.Edges
            && after.Bodies == before.Bodies
            && before.VolumeM3 is { } volumeBefore
            && after.VolumeM3 is { } volumeAfter
            && volumeBefore == volumeAfter;
    }

    /// <summary>
    /// True when the pattern now carries more instances than it did — a linear pattern is the
    /// product of its two directions, so it grew whenever that product did. Only a growth is
    /// checked against <see cref="ProducedNoInstance"/>.
    /// </summary>
    private static bool InstancesGrew(
        in PatternGeometry before, in PatternGeometry after, IPatternDefinitionFamily family)
    {
        // e.g. 4 × 2 = 8 growing to 4 × 3 = 12 counts as growth; a shrink or a swap such as 2 × 6
        // to 3 × 4 does not.
        return Solved(after, family) > Solved(before, family);
    }

    private static int Solved(in PatternGeometry geometry, IPatternDefinitionFamily family)
    {
        return geometry.PrimaryInstances *
            (family.SupportsSecondDirection ? Math.Max(1, geometry.SecondaryInstances ?? 1) : 1);
    }

    /// <summary>Reads the feature's current pattern back, or <c>null</c> if it cannot be read.</summary>
    private static PatternGeometry? ReadBack(IFeature feature, IPatternDefinitionFamily family)
    {
        try
        {
            object? raw = feature.GetDefinition();
            return raw is not null && family.Accessor.CanAccess(raw)
                ? family.ReadGeometry(raw)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the pattern's prior instance counts, spacings and directions back, and reports
    /// whether the primary instance count reads back as it was.
    /// </summary>
    private static bool Restore(
        IFeature feature, IPatternDefinitionFamily family, PatternGeometry before,
        IModelDoc2 topDoc, IComponent2? component)
    {
        object? raw;
        try { raw = feature.GetDefinition(); }
        catch { return false; }
        if (raw is null || !family.Accessor.CanAccess(raw)) return false;

        if (!FeatureDefinitionLease.TryAcquire(
                feature, family.Accessor, topDoc, component,
                feature.Name ?? "", out FeatureDefinitionLease? lease, out _)
            || lease is null)
        {
            return false;
        }

        using (lease)
        {
            try
            {
                // The skip array is not rewritten, so skips written by the failed edit stay in
                // place.
                family.WriteGeometry(lease.Definition, new PatternGeometryEdit(
                    before.PrimaryInstances, before.PrimarySpacing, before.PrimaryReversed,
                    before.EqualSpacing, before.SecondaryInstances, before.SecondarySpacingMeters,
                    before.SecondaryReversed));
                if (!lease.Commit(feature)) return false;
            }
            catch { return false; }
        }

        PatternGeometry? back = ReadBack(feature, family);
        // Only the primary count is checked, so a secondary count or spacing that did not revert
        // still counts as restored.
        return back?.PrimaryInstances == before.PrimaryInstances;
    }

    /// <summary>
    /// The spacing the request carried, in the family's native unit, keyed by the result payload's
    /// own names — so <see cref="PatternInstanceCheck"/> settles it against what the definition
    /// now reads with no conversion of its own.
    /// </summary>
    private static IReadOnlyDictionary<string, double>? RequestedSpacing(
        IPatternDefinitionFamily family, PatternEditSpec spec)
    {
        var map = new Dictionary<string, double>();
        if (family.SpacingIsAngular)
        {
            if (spec.SpacingRadians is { } angle)
            {
                // The keys and units here must match the names the result payload uses, because
                // the instance check compares them directly.
                map["spacingAngleDeg"] = UnitConvert.RadiansToDegrees(angle);
            }
        }
        else
        {
            if (spec.SpacingMeters is { } d1)
            {
                map["d1SpacingMm"] = UnitConvert.MetersToMm(d1);
            }
            if (spec.Spacing2Meters is { } d2)
            {
                map["d2SpacingMm"] = UnitConvert.MetersToMm(d2);
            }
        }

        return map.Count > 0 ? map : null;
    }

    /// <summary>N instance(s) at S mm</summary>
    private static string Describe(IPatternDefinitionFamily family, in PatternGeometry geometry)
    {
        if (!family.SpacingIsAngular)
        {
            string first = $"{geometry.PrimaryInstances} instance(s) at {UnitConvert.MetersToMm(geometry.PrimarySpacing):0.###} mm";
            int secondary = geometry.SecondaryInstances ?? 0;
            // A second direction with one row or fewer is left out, so 6 × 1 reads simply as "6
            // instance(s) at … mm".
            string second = secondary > 1
                ? $" × {secondary} at {UnitConvert.MetersToMm(geometry.SecondarySpacingMeters ?? 0):0.###} mm"
                : "";
            return first + second;
        }

        return $"{geometry.PrimaryInstances} instance(s) at " +
               (geometry.EqualSpacing == true
                   ? "equal spacing"
                   : $"{UnitConvert.RadiansToDegrees(geometry.PrimarySpacing):0.###}°");
    }

    /// <summary>
    /// The request rendered for a refusal message, where nothing is known about what the
    /// definition held after the failed write.
    /// </summary>
    private static string DescribeRequest(IPatternDefinitionFamily family, PatternEditSpec spec)
    {
        var parts = new List<string>();
        if (spec.Instances is { } instances)
        {
            parts.Add($"{instances} instance(s)");
        }
        if (spec.SpacingRadians is { } angle)
        {
            parts.Add($"{UnitConvert.RadiansToDegrees(angle):0.###}°");
        }
        if (spec.SpacingMeters is { } meters)
        {
            parts.Add($"{UnitConvert.MetersToMm(meters):0.###} mm");
        }
        if (spec.Instances2 is { } instances2)
        {
            parts.Add($"{instances2} row(s)");
        }
        if (spec.Spacing2Meters is { } meters2)
        {
            parts.Add($"{UnitConvert.MetersToMm(meters2):0.###} mm apart");
        }
        if (spec.EqualSpacing is { } equal)
        {
            parts.Add(equal ? "equal spacing" : "explicit spacing");
        }

        // Skip-only requests list nothing, so they read as "the same" pattern.
        return parts.Count > 0 ? string.Join(", ", parts) : $"the same {family.Label}";
    }

    /// <summary>
    /// The skip set an execution writes, or the refusal and its resolution when it could not be
    /// formed, so the caller tests the refusal first and then uses the indices.
    /// </summary>
    private readonly record struct SkipPlan(
        IReadOnlyList<int>? Indices,
        string? Refusal,
        string? Resolution);
}
