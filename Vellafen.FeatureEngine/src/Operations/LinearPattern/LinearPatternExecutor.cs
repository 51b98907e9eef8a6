/*
 * Creates a SolidWorks linear pattern feature from a LinearPatternSpec and reports what it
 * produced. ValidateSpec holds the document-free shape checks, and CheckPreconditions holds the
 * checks that need the open document. ExecuteCore enters an AssemblyEditPartScope that yields the
 * top and target documents. It then builds the top document's selection in a fixed order
 * (direction 1, optional direction 2, then the seed body or feature) and calls
 * FeatureLinearPattern4, which consumes that selection. Finally it confirms a feature was added,
 * registers a restore point that deletes the pattern by name, and hands the result to
 * PatternArtifactCheck.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Operations.Shared;
using SwDocType = SolidWorks.Interop.swconst.swDocumentTypes_e;

namespace Vellafen.FeatureEngine.Operations.LinearPattern;

/// <summary>
/// Declares no fields of its own; the adapter creates a new instance for each call.
/// </summary>
public sealed class LinearPatternExecutor : FeatureOperatorBase<LinearPatternSpec>
{
    protected override GeometricEffect ExpectedEffect => GeometricEffect.ReplicatesTopology;

    /// <summary>
    /// The component-path check runs first, so in an assembly a missing componentPath fails before
    /// any count is examined. NaN and infinite spacings are rejected by ValidateSpec, not by this
    /// method.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, LinearPatternSpec spec)
    {
        var ctx = DocumentContext.RequireComponentPathInAssembly(doc, "create_linear_pattern", spec.ComponentPath, "the pattern");
        if (!ctx.IsMet) return ctx;

        if (spec.TotalInstances1 < 2)
            return PreconditionResult.Fail(
                "totalInstances1 must be at least 2 (includes the seed instance).",
                "Provide totalInstances1 ≥ 2.");

        if (spec.SpacingMm1 <= 0)
            return PreconditionResult.Fail(
                "spacingMm1 must be greater than zero.",
                "Provide a positive spacing in millimetres.");

        // Direction-2 fields are checked only for a grid; in a 1D row they are ignored whatever
        // they hold. totalInstances2 = 1 passes.
        if (spec.Bidir)
        {
            if (string.IsNullOrWhiteSpace(spec.Direction2))
                return PreconditionResult.Fail(
                    "direction2 is required when bidir=true.",
                    "Provide a named axis, edge, or 'X'/'Y'/'Z' for the second pattern direction.");

            if (spec.TotalInstances2 < 1)
                return PreconditionResult.Fail(
                    "totalInstances2 must be at least 1 when bidir=true.",
                    "Provide totalInstances2 ≥ 1.");

            if (spec.SpacingMm2 <= 0)
                return PreconditionResult.Fail(
                    "spacingMm2 must be greater than zero when bidir=true.",
                    "Provide a positive spacing in millimetres.");
        }

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Runs the same checks with a null document, so they can be run from a spec alone.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(LinearPatternSpec spec) =>
        CheckPreconditions(null!, spec);

    public IOperationResult ValidateSpecPublic(LinearPatternSpec spec) =>
        ValidateSpec(spec);

    /// <summary>
    /// Checks run in field order and stop at the first failure, so only one message is returned at
    /// a time. Unlike CheckPreconditions, this method also rejects NaN and infinite spacings
    /// through double.IsFinite, but it does not check totalInstances2.
    /// </summary>
    protected override IOperationResult ValidateSpec(LinearPatternSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.SeedFeatureName))
            return OperationResult.ValidationFailed(
                FeatureEngineErrors.MustBeNonEmpty("seedFeatureName"));

        if (string.IsNullOrWhiteSpace(spec.Direction1))
            return OperationResult.ValidationFailed(
                FeatureEngineErrors.MustBeNonEmpty("direction1"));

        if (spec.TotalInstances1 < 2)
            return OperationResult.ValidationFailed(
                $"totalInstances1 must be ≥ 2.");

        if (spec.SpacingMm1 <= 0 || !double.IsFinite(spec.SpacingMm1))
            return OperationResult.ValidationFailed(
                $"spacingMm1 must be a positive, finite number of millimetres.");

        if (spec.Bidir)
        {
            if (string.IsNullOrWhiteSpace(spec.Direction2))
                return OperationResult.ValidationFailed(
                    "direction2 is required when bidir=true.");

            if (spec.SpacingMm2 <= 0 || !double.IsFinite(spec.SpacingMm2))
                return OperationResult.ValidationFailed(
                    "spacingMm2 must be a positive, finite number of millimetres when bidir=true.");
        }

        // A null return means no validation failure was found.
        return null;
    }

    /// <summary>
    /// FeatureLinearPattern4 takes its inputs from the top document's current selection. For that
    /// reason, every exit after the first ClearSelection2 clears the selection again.
    /// </summary>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, LinearPatternSpec spec)
    {
        // The using declaration disposes the scope when the method returns, on every path. If the
        // scope fails, it supplies the failure result itself.
        using var scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!scope.Success) return scope.FailureResult!;
        var topAssemblyDoc = scope.TopDoc!;
        var targetDoc = scope.TargetDoc!;
        var selectionComponent = scope.Component;
        // This is false when TopDoc and TargetDoc are the same object, even if a component was
        // found. Only when it is true is the part's own selection cleared as well.
        var assemblyPartCtx = selectionComponent != null && !ReferenceEquals(topAssemblyDoc, targetDoc);

        // The feature manager comes from the top document, while seed lookup, feature counting and
        // readback use targetDoc.
        var featureMgr = topAssemblyDoc.FeatureManager;
        topAssemblyDoc.ClearSelection2(true);
        if (assemblyPartCtx)
        {
            try { targetDoc.ClearSelection2(true); }
            catch { /* best-effort */ }
        }

        // Direction 1 is selected with append false, which starts a fresh selection. Direction 2
        // and the seed are appended after it, so this step must come first.
        if (!PatternDirectionSelector.TrySelectLinearDirection(
                topAssemblyDoc, targetDoc, selectionComponent, spec.Direction1, 1, false))
        {
            topAssemblyDoc.ClearSelection2(true);
            var partCtx = selectionComponent != null
                ? " In assembly context, pass componentPath and direction1='X', 'Y', or 'Z' (or 'Right Plane'/'Top Plane'/'Front Plane') — do not call list_features(typeFilter='axis') first."
                : "";
            return OperationResult.Error(
                $"Direction 1 reference '{spec.Direction1}' could not be selected.{partCtx} " +
                $"Pass direction1='X', 'Y', or 'Z' for standard axes, or 'Right Plane', 'Top Plane', 'Front Plane' as direction references. " +
                $"Do NOT fall back to emit_solidworks_macro.");
        }

        if (spec.Bidir)
        {
            if (!PatternDirectionSelector.TrySelectLinearDirection(
                    topAssemblyDoc, targetDoc, selectionComponent, spec.Direction2!, 2, true))
            {
                topAssemblyDoc.ClearSelection2(true);
                return OperationResult.Error(
                    $"Direction 2 reference '{spec.Direction2}' could not be selected. " +
                    $"Pass 'X', 'Y', 'Z', or a standard plane name ('Right Plane', 'Top Plane', 'Front Plane'). Do NOT fall back to emit_solidworks_macro.");
            }
        }

        // If the seed owns a whole body, that body is selected; otherwise the named feature is.
        // seedTarget also feeds the hint used if the call returns nothing.
        var seedTarget = PatternSeedTarget.WholeBodyOwnedBySeed(targetDoc, spec.SeedFeatureName);
        var seedBodySelected = seedTarget != null
            ? PatternSeedTarget.TrySelectBody(topAssemblyDoc, seedTarget.Body, true)
            : PatternDirectionSelector.TrySelectSeedFeature(
                topAssemblyDoc, targetDoc, selectionComponent, spec.SeedFeatureName, 4, true);
        if (!seedBodySelected)
        {
            topAssemblyDoc.ClearSelection2(true);
            return OperationResult.Error(
                $"Feature '{spec.SeedFeatureName}' not found. " +
                $"Use list_features to confirm the exact name.");
        }
        // The seed is sampled before the pattern exists, so the readback compares the instances
        // against the seed as it was.
        var seedSamples = PatternInstanceGeometry.Capture(targetDoc, spec.SeedFeatureName);
        // The guard is created just before the call, so Delta and FeatureWasAdded count only what
        // FeatureLinearPattern4 added.
        var guard = new FeatureCountGuard(targetDoc);
        var args = LinearPatternArguments.From(spec);

        IFeature? patternFeature = null;
        try
        {
            // Only the counts, spacings, flip flags and GeometryPattern vary with the spec; every
            // other argument is a fixed empty string, false or 0.0.
            patternFeature = featureMgr.FeatureLinearPattern4(
                args.Num1, args.Spacing1M, args.Num2, args.Spacing2M, args.FlipDir1, args.FlipDir2,
                "", "",
                args.GeometryPattern, false, false, false,
                false, false, false, false, false, false,
                0.0, 0.0);
        }
        catch (Exception ex)
        {
            // An exception from the call still leaves the inputs selected. No restore point exists
            // yet, because no feature was obtained.
            topAssemblyDoc.ClearSelection2(true);
            if (assemblyPartCtx)
            {
                try { targetDoc.ClearSelection2(true); }
                catch { /* best-effort */ }
            }
            return OperationResult.Error($"FeatureLinearPattern4 threw: {ex.Message}", 0L);
        }

        // The selection is cleared whether or not a feature came back, so the null-result path
        // below leaves nothing selected.
        topAssemblyDoc.ClearSelection2(true);
        if (assemblyPartCtx)
        {
            try { targetDoc.ClearSelection2(true); }
            catch { /* best-effort after COM call */ }
        }

        // Both signals are required. Either an unchanged feature count or a null return yields
        // SilentFailure, and nothing is registered for removal.
        if (!guard.FeatureWasAdded || patternFeature == null)
        {
            return OperationResult.SilentFailure(
                $"FeatureLinearPattern4 returned no feature for seed '{spec.SeedFeatureName}'. " +
                $"{PatternSeedTarget.SeparateBodySeedHint(spec.SeedFeatureName, seedTarget)} " +
                $"Remaining causes: " +
                $"(1) the direction reference and seed feature are in the wrong relationship (e.g. a hole patterned perpendicular to itself), " +
                $"(2) the seed feature name is stale — call list_features and retry with the current name, " +
                $"(3) the axis is parallel to the seed's sketch plane. " +
                $"Verify the direction with list_features(typeFilter='axis').");
        }

        var patternName = patternFeature.Name;
        // Registered before the result is built, so removal of the new pattern is available
        // whatever BuildResult decides. The action deletes the pattern by name while keeping
        // absorbed sub-features, and reports success only if no feature with that name remains.
        RegisterRestorePoint(
            $"removal of the pattern '{patternName}' this call created",
            () =>
            {
                FeatureErrorScanner.TryDeleteFeatureByName(targetDoc, patternName, AbsorbedSubFeatures.Keep);
                return SketchEditHelper.FindFeatureByName(targetDoc, patternName) == null;
            });

        // A grid multiplies the counts, e.g. 5 × 3 = 15. A row uses totalInstances1 alone, e.g. 5,
        // and ignores totalInstances2.
        var totalRequested = spec.Bidir
            ? spec.TotalInstances1 * spec.TotalInstances2
            : spec.TotalInstances1;

        // Requested pitches are in mm: d1 is always present and d2 only for grids, so a row is
        // checked against one spacing.
        var patternParams = new Dictionary<string, double> { ["d1SpacingMm"] = spec.SpacingMm1 };
        if (spec.Bidir) patternParams["d2SpacingMm"] = spec.SpacingMm2;

        // circular is false because the instances lie along straight directions.
        // PatternArtifactCheck receives the pre-pattern seed samples, the requested total and the
        // feature-count delta.
        return PatternArtifactCheck.BuildResult(
            patternKind: "Linear pattern",
            targetDoc: targetDoc,
            seed: seedSamples,
            patternFeature: patternFeature,
            requestedInstances: totalRequested,
            featureCountDelta: guard.Delta,
            circular: false,
            requestedSpacing: patternParams);
    }
}
