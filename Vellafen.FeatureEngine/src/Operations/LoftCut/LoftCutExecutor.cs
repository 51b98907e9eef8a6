/*
 * Creates a lofted cut, either in the active part or in one component of an assembly, by blending
 * between ordered profile sketches with InsertCutBlend. The overrides of FeatureOperatorBase each
 * do one job: CheckPreconditions checks the document, ValidateSpec checks the spec, and
 * ExecuteCore performs the cut. ExecuteCore enters an edit scope for the target document, selects
 * the sections in order and inserts the blend. A feature-count guard taken just before the call
 * decides whether anything was created. On success it builds a message and attaches a readback
 * receipt tied to a fresh attempt id.
 */
using System;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.LoftBoss;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.LoftCut;

/// <summary>
/// Lofted Cut — IFeatureManager.InsertCutBlend.
///
/// Section selection, the thin-feature validation and the tangency types
/// are shared with Operations/LoftBoss; only the feature-creation call (and its
/// no-feature diagnostic) differ from the loft boss.
/// </summary>
public sealed class LoftCutExecutor : FeatureOperatorBase<LoftBossSpec>
{
    // This executor removes material.
    protected override GeometricEffect ExpectedEffect => GeometricEffect.RemovesMaterial;

    /// <summary>
    /// A null doc skips every document check and returns Ok whatever the spec holds, so
    /// CheckPreconditionsPublic only ever reports success.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, LoftBossSpec spec)
    {
        // doc null = spec-only check (see CheckPreconditionsPublic).
        if (doc != null)
        {
            var isPart = DocumentContext.IsPart(doc);
            var isAssembly = DocumentContext.IsAssembly(doc);
            if (!isPart && !isAssembly)
                return PreconditionResult.Fail(FeatureEngineErrors.RequiresPartOrAssembly("create_lofted_cut"), "Open or activate a Part or Assembly document, then retry.");

            // This check runs for both parts and assemblies, and a failed result is returned
            // unchanged.
            var componentCheck = DocumentContext.RequireComponentPathInAssembly(doc, "create_lofted_cut", spec.ComponentPath, "the lofted cut");
            if (!componentCheck.IsMet) return componentCheck;

            // The open-sketch check is applied only to parts; an assembly goes straight on to Ok.
            if (isPart)
            {
                var sketchCheck = DocumentContext.RequireNoActiveSketch(doc, "create_lofted_cut");
                if (!sketchCheck.IsMet) return sketchCheck;
            }
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult ValidateSpec(LoftBossSpec spec)
    {
        // A null list and a list of fewer than two are both rejected. The message reports 0 for
        // null, so a single sketch yields "received 1".
        if (spec.ProfileSketchNames is null || spec.ProfileSketchNames.Count < 2)
        {
            return OperationResult.ValidationFailed(
                "create_lofted_cut requires at least two profile sketches; " +
                $"received {spec.ProfileSketchNames?.Count ?? 0}. A lofted cut blends between two " +
                "or more sections.");
        }

        // Once the profile count passes, the result of the shared thin-wall check becomes the
        // whole validation result.
        return ThinFeatureThickness.Validate(spec.ThinFeature, spec.WallThicknessMeters);
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, LoftBossSpec spec)
    {
        // The using declaration disposes the scope on every return path below, including the early
        // error returns.
        using var editScope = AssemblyEditPartScope.Enter(
            doc, spec.ComponentPath);
        if (!editScope.Success) return editScope.FailureResult!;
        var topDoc = editScope.TopDoc;
        var targetDoc = editScope.TargetDoc;

        var featureMgr = targetDoc.FeatureManager;
        // Clearing first keeps earlier picks out of the ordered section selection that
        // InsertCutBlend consumes.
        topDoc.ClearSelection2(true);

        // Same ordered selection as create_loft.
        var (selectionLog, substitution, selectionError) = LoftSectionSelection.Select(
            topDoc, targetDoc, editScope.Component, "create_lofted_cut",
            spec.ProfileSketchNames, spec.GuideCurveNames, spec.CenterlineName);
        if (selectionError is not null) return selectionError;

        // The guard is created after selection and immediately before the insert, so its delta
        // counts only what InsertCutBlend added.
        var countGuard = new FeatureCountGuard(targetDoc);
        IFeature? newFeature;
        try
        {
            // The wall thickness is passed only when ThinFeature is set, and 0.0 otherwise. The
            // tangency settings are narrowed to short for the COM signature.
            newFeature = featureMgr.InsertCutBlend(
                spec.Closed,
                true,
                false,
                1.0,
                (short)spec.StartTangency,
                (short)spec.EndTangency,
                spec.ThinFeature,
                spec.ThinFeature ? spec.WallThicknessMeters : 0.0,
                0.0,
                (short)0,
                false,
                true);
        }
        catch (Exception ex)
        {
            // Selection is also cleared on the exception path, so the sections do not stay
            // selected after a failed call.
            topDoc.ClearSelection2(true);
            return OperationResult.Error($"InsertCutBlend threw an exception: {ex.Message}");
        }

        topDoc.ClearSelection2(true);

        // A cut that creates nothing is the silent-failure signal — never a success.
        if (!countGuard.FeatureWasAdded)
        {
            // Success is judged by the feature count, not by the return value. The shared cause
            // list is extended with a fifth, cut-specific cause.
            return OperationResult.SilentFailure(
                $"InsertCutBlend returned no feature for profiles [{string.Join(", ", selectionLog)}]. " +
                "Common causes:\n" + LoftSectionSelection.SilentFailureCauses +
                "  5. The blended volume does not intersect the solid, so there is nothing to remove.\n" +
                "Verify the profiles form a valid blendable set and sit inside the material, then retry.");
        }

        // Prefer the returned feature and fall back to the pre/post name diff
        // only when the return was null.
        var createdName = newFeature?.Name ?? countGuard.FindNewFeatureName();
        // The name is empty when neither the returned feature nor the name diff yields one; the
        // message then uses a generic phrase instead.
        var actualName = createdName ?? string.Empty;
        var closedWords = spec.Closed ? ", closed loop" : "";
        // The thickness is converted back to millimetres with one decimal, e.g. 0.0015 m becomes
        // "thin wall 1.5 mm".
        var thinWords = spec.ThinFeature
            ? $", thin wall {Base.UnitConvert.MetersToMm(spec.WallThicknessMeters):F1} mm"
            : "";
        // When the call returned null, the feature is looked up by the diffed name. It stays null
        // if no name was found, and the readback receives it either way.
        var createdFeature = newFeature
            ?? (createdName is null
                ? null
                : SketchEditHelper.FindFeatureByName(targetDoc, createdName));
        // Substitutions stays an empty array unless section selection reported a substitution.
        var result = new OperationResult
        {
            Success = true,
            FeatureName = actualName,
            FeatureCountDelta = countGuard.Delta,
            UserFacingMessage =
                $"Lofted cut **{createdName ?? "the new lofted cut"}** created — blending " +
                $"{selectionLog.Count} profiles ({string.Join(" → ", selectionLog)}){closedWords}{thinWords}, " +
                "removing material.",
            Substitutions = substitution is null
                ? System.Array.Empty<string>()
                : new[] { substitution },
        };
        // The "N" format gives 32 hex digits with no hyphens. The same id goes to the receipt and
        // to the section readback, so the two can be matched.
        var attemptId = System.Guid.NewGuid().ToString("N");
        return CommittedParameterReadback.AttachReceipt(
            result,
            "create_lofted_cut",
            MutationIntentPolicy.Infer("create_lofted_cut"),
            spec.ComponentPath,
            actualName,
            attemptId,
            LoftSectionReadback.For(
                createdFeature,
                spec,
                selectionLog.Count,
                attemptId,
                "create_lofted_cut"));
    }

    /// <summary>Runs the precondition checks without a document.</summary>
    public PreconditionResult CheckPreconditionsPublic(LoftBossSpec spec) => CheckPreconditions(null, spec);

    /// <summary>Exposes the spec validation.</summary>
    public IOperationResult ValidateSpecPublic(LoftBossSpec spec) => ValidateSpec(spec);
}
