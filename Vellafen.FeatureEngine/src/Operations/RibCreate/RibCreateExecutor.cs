using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.RibCreate;

/// <summary>
/// Narrow executor for rib feature creation. Selects the named rib sketch,
/// calls IFeatureManager.InsertRib and verifies a new feature was added.
///
/// Execution trace
/// ---------------
///   1. Enter AssemblyEditPartScope when componentPath is set.
///   2. Resolve and select the profile sketch (explicit name, else the
///      sketch picked from the feature tree).
///   3. Snapshot FeatureCount. Call InsertRib for each material/thickness
///      direction pair in turn until one builds without a blocking error.
///   4. Verify count increased; return new feature name, or measure the
///      profile's reach when nothing was built.
/// </summary>
public sealed class RibCreateExecutor
    : FeatureOperatorBase<RibCreateSpec>
{
    protected override GeometricEffect ExpectedEffect
        => GeometricEffect.AddsMaterial;

    /// <summary>
    /// A rib always fuses into the existing body.
    /// </summary>
    /// <param name="spec">The validated rib spec.</param>
    /// <returns>Always <c>true</c>.</returns>
    protected override bool DeclaresMergeIntent(RibCreateSpec spec) => true;

    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, RibCreateSpec spec)
    {
        // A null document skips every document check and passes; CheckPreconditionsPublic depends
        // on this to test specs with no model open.
        if (doc is not null)
        {
            bool isPart = DocumentContext.IsPart(doc);
            bool isAssembly = DocumentContext.IsAssembly(doc);

            // Only parts and assemblies can hold a rib; drawings and any other document type stop
            // here.
            if (!isPart && !isAssembly)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("create_rib")
                        + " Open a Part (.sldprt) or Assembly (.sldasm) and try again.",
                    "Open or activate a Part or Assembly document, then retry.");
            }

            var pathCheck = DocumentContext.RequireComponentPathInAssembly(
                doc, "create_rib", spec.ComponentPath, "the rib");
            if (!pathCheck.IsMet) return pathCheck;

            // InsertRib needs the profile sketch closed, so an open sketch edit is refused before
            // anything is selected.
            var sketchCheck = DocumentContext.RequireNoActiveSketch(doc, "create_rib");
            if (!sketchCheck.IsMet) return sketchCheck;
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult ValidateSpec(RibCreateSpec spec)
    {
        // Zero and negative thicknesses are refused here as well as in the normalizer, so a spec
        // built without parsing still cannot reach InsertRib.
        if (spec.ThicknessMeters <= 0)
        {
            return OperationResult.ValidationFailed(
                $"thicknessMm must be greater than zero for create_rib. " +
                $"Received: {UnitConvert.MetersToMm(spec.ThicknessMeters):F3} mm.");
        }

        // Anything over one metre (1000 mm) is taken as a unit mistake rather than a real rib
        // wall; the normalizer applies the same limit.
        if (spec.ThicknessMeters > 1.0)
        {
            return OperationResult.ValidationFailed(
                $"thicknessMm {UnitConvert.MetersToMm(spec.ThicknessMeters):F0} mm " +
                $"is implausibly large for a rib wall. " +
                $"Pass millimetres with thicknessMm=N (e.g. thicknessMm=4).");
        }

        // Null means the spec passed validation, not that it failed.
        return null;
    }

    /// <summary>Public accessor used by tests and diagnostics.</summary>
    public PreconditionResult CheckPreconditionsPublic(RibCreateSpec spec)
        => CheckPreconditions(null, spec);

    /// <summary>Public accessor used by tests and diagnostics.</summary>
    public IOperationResult ValidateSpecPublic(RibCreateSpec spec)
        => ValidateSpec(spec);

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, RibCreateSpec spec)
    {
        // Shared sketch-selection helper. Ensures selection is re-established
        // on the top-level document before each InsertRib attempt.
        bool SelectRibSketch(IModelDoc2 topDoc, string name)
        {
            // Clearing first ensures the profile sketch is the only selected entity, since
            // SelectByID2 is called with append set to false.
            topDoc.ClearSelection2(true);
            return topDoc.Extension.SelectByID2(name, "SKETCH", 0, 0, 0, false, 0, null, 0);
        }

        // Scope FeatureManager operations to the targeted component.
        using var scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        // When the component path cannot be opened for editing, the scope supplies the failure
        // result and nothing is inserted.
        if (!scope.Success) return scope.FailureResult!;

        // ---- 0. Resolve the AUTHORED profile sketch to select ------------
        var resolution = SketchTreeHelper.ResolveProfileSketch(
            scope.TargetDoc, spec.SketchName, "create_rib", "rib profile");
        // A refusal from the resolver (for example an ambiguous pick) is returned unchanged,
        // before any selection is touched.
        if (resolution.Refusal is not null) return resolution.Refusal;
        string? sketchName = resolution.SketchName;

        if (sketchName is null)
        {
            return OperationResult.Error(
                "No rib sketch found in the Part feature tree. "
                + "Create a rib sketch first (an open-profile line/curve on a plane "
                + "touching the body), exit the sketch, then call create_rib. "
                + "Alternatively pass 'sketchName' explicitly.");
        }

        // ---- 1. Select the sketch on the top-level document ---------------
        scope.TopDoc.ClearSelection2(true);
        // The sketch is selected by name on the top-level document, because InsertRib runs on the
        // top-level FeatureManager even while a component is being edited.
        if (!scope.TopDoc.Extension.SelectByID2(sketchName, "SKETCH",
                0, 0, 0, false, 0, null, 0))
        {
            scope.TopDoc.ClearSelection2(true);
            // Offer the actual top-level sketch names so the caller can retry correctly.
            var available = SketchTreeHelper.CollectSketchNames(scope.TargetDoc);
            string sketchHint = available.Count > 0
                ? " Available top-level sketches: " + string.Join(", ", available) + "."
                : " No top-level sketches found in the feature tree.";
            return OperationResult.Error(
                $"Sketch '{sketchName}' not found.{sketchHint} "
                + "Call list_features() to confirm sketch names, then retry with the correct sketchName.");
        }

        // ---- 2. Execute and verify via feature-count delta ----------------
        var guard = new FeatureCountGuard(scope.TargetDoc);
        // The guard snapshots the feature count on the target document before any attempt, so the
        // delta covers every attempt in the loop.
        var featureManager = scope.TopDoc.FeatureManager;

        // Try the caller's material direction first, then its opposite, then
        // both again with the thickness side flipped.
        var attempts = MaterialDirectionsToTry(spec);

        (bool ResultDirectionReversed, bool ThicknessDirectionReversed)? built = null;

        // Attempts run in schedule order, and the first one that builds without a blocking error
        // wins; later attempts are never tried.
        foreach (var (res, twoSidedArg) in attempts)
        {
            // Re-select on the top-level doc before each attempt.
            if (!SelectRibSketch(scope.TopDoc, sketchName)) break;

            try
            {
                featureManager.InsertRib(
                    spec.IsTwoSided,       // two-sided wall
                    twoSidedArg,           // thickness side flipped
                    spec.ThicknessMeters,  // thickness in metres
                    0,
                    res,                   // material direction reversed
                    false,
                    false,
                    0.0,
                    spec.IsNormToSketch,
                    false);
            }
            catch (Exception ex)
            {
                // An exception stops the whole loop rather than moving on to the next direction,
                // and the selection is cleared so nothing is left selected.
                scope.TopDoc.ClearSelection2(true);
                return OperationResult.Error($"InsertRib threw an exception: {ex.Message}");
            }

            scope.TopDoc.ClearSelection2(true);

            if (guard.FeatureWasAdded)
            {
                // Reject a half-built feature and keep walking the ladder —
                // the next direction may build.
                var addedName = guard.FindNewFeatureName();
                // A feature that was added but carries a blocking error is deleted, so the count
                // drops back and the next direction starts from the original state.
                if (FeatureErrorScanner.FeatureHasBlockingError(
                        scope.TargetDoc, addedName, out _))
                {
                    FeatureErrorScanner.TryDeleteFeatureByName(
                        scope.TargetDoc, addedName, AbsorbedSubFeatures.Keep);
                    continue;
                }
                // Both direction flags are saved so the success message and the warnings describe
                // the attempt that actually built.
                built = (res, twoSidedArg);
                break;
            }

            // 0 -> 0: the InsertRib returned without adding anything. Try the
            // next direction.
        }

        // This is checked after the loop, so it is true only if some attempt's feature survived;
        // deleted half-built features do not count.
        if (!guard.FeatureWasAdded)
        {
            // No direction produced a rib: measure how far the profile reaches
            // the body so the caller can see why.
            var reach = RibProfileProbe.Measure(scope.TargetDoc, sketchName);
            return OperationResult.SilentFailure(
                    RibProfileOutcome.SilentFailureMessage(sketchName, spec.IsTwoSided, reach))
                .WithDetail("profileReach", new Dictionary<string, object>
                {
                    ["reachesBody"] = reach.ReachesBody,
                    ["unmeasuredSegments"] = reach.UnmeasuredSegments,
                    ["endpoints"] = reach.Endpoints
                });
        }

        // The name lookup can return null, so FeatureName falls back to an empty string while the
        // message uses a readable placeholder.
        var newFeatureName = guard.FindNewFeatureName();
        var builtName = newFeatureName ?? string.Empty;
        newFeatureName ??= "the new rib";
        string componentSuffix = scope.Component is not null
            ? $" (component: {spec.ComponentPath})"
            : string.Empty;
        // Always disclose the metres → mm conversion so the caller can confirm the
        // rib that landed is the size they requested.
        string thicknessSuffix = spec.IsTwoSided
            ? $" ({UnitConvert.MetersToMm(spec.ThicknessMeters):F1} mm thick, centered on the sketch plane)"
            : $" ({UnitConvert.MetersToMm(spec.ThicknessMeters):F1} mm thick, one side)";
        // Report which directions were actually used for the rib that built.
        var built_ = built ?? (false, false);
        // Example: a rib that built only on the fourth attempt, (!ReverseDirection, true) with
        // ReverseDirection false, reports both the direction reversal and the opposite-side wall.
        string dirExplanation = (built_.ResultDirectionReversed, built_.ThicknessDirectionReversed) switch
        {
            (true, true) => ", direction reversed and the wall grown on the opposite side of the sketch",
            (true, false) => ", direction reversed",
            (false, true) => ", with the wall grown on the opposite side of the sketch",
            _ => string.Empty,
        };

        var builtWarnings = new List<string>();

        // Surface the sketch picker's auto-pick note, if any.
        if (resolution.AutoPickNote is not null)
        {
            builtWarnings.Add(resolution.AutoPickNote);
        }

        // Note the silent side effect of a thickness-direction flip on a one-sided
        // rib: the wall has moved to the opposite side of the sketch plane.
        if (built_.ThicknessDirectionReversed && !spec.IsTwoSided)
        {
            builtWarnings.Add(
                "The rib built only with the thickness side flipped, so the wall sits on the " +
                "opposite side of the sketch line from the default. On a one-sided rib that moves " +
                "the wall by its full thickness — check it lands where you intended, or set " +
                "isTwoSided=true to centre it on the sketch.");
        }

        return new OperationResult
        {
            Success = true,
            FeatureName = builtName,
            FeatureCountDelta = guard.Delta,
            Warnings = builtWarnings,
            UserFacingMessage =
                $"Rib **{newFeatureName}** created from sketch '{sketchName}'" +
                $"{thicknessSuffix}{dirExplanation}{componentSuffix}."
        };
    }

    /// <summary>
    /// Which material directions to attempt, as
    /// <c>(ResultReversed, ThicknessReversed)</c> pairs: the caller's material
    /// direction and its opposite, first with the default thickness side and
    /// then with the thickness side flipped.
    /// </summary>
    /// <param name="spec">The validated rib spec.</param>
    /// <returns>Attempt directions in schedule order.</returns>
    private static IReadOnlyList<(bool ResultReversed, bool ThicknessReversed)>
        MaterialDirectionsToTry(RibCreateSpec spec)
    {
        // The order matters: the caller's own direction is tried first, and the thickness side is
        // only flipped after both material directions have failed.
        return new[]
        {
            (spec.ReverseDirection, false),
            (!spec.ReverseDirection, false),
            (spec.ReverseDirection, true),
            (!spec.ReverseDirection, true)
        };
    }
}
