using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Operations.SweepBoss;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SweepCut;

/// <summary>
/// Executes SOLIDWORKS InsertCutSwept4 to remove material by sweeping a profile sketch
/// along a trajectory — the subtractive counterpart of <see cref="SweepBossExecutor"/>,
/// with which it shares its spec type.
///
/// Two contexts this tool has to handle:
/// 1. Assembly context — the component is edited in place through
///    <see cref="AssemblyEditPartScope"/>, and the selections are made against it.
/// 2. Part context — a sketch left in active edit mode blocks the sweep, so
///    preconditions gate on <see cref="DocumentContext.RequireNoActiveSketch"/>.
/// </summary>
public sealed class SweepCutExecutor : FeatureOperatorBase<SweepBossSpec>
{
    // This tool REMOVES material.
    protected override GeometricEffect ExpectedEffect => GeometricEffect.RemovesMaterial;

    /// <summary>
    /// A null doc skips every document check; the test entry point relies on this to exercise
    /// preconditions without SOLIDWORKS.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, SweepBossSpec spec)
    {
        if (doc is not null)
        {
            bool isPart = DocumentContext.IsPart(doc);
            bool isAssembly = DocumentContext.IsAssembly(doc);

            // Drawings and any other document type are refused before the component check, which
            // assumes a Part or an Assembly.
            if (!isPart && !isAssembly)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("create_swept_cut"),
                    "Open or activate a Part or Assembly document, then retry.");
            }

            var componentCheck = DocumentContext.RequireComponentPathInAssembly(
                doc, "create_swept_cut", spec.ComponentPath, "the swept cut");
            if (!componentCheck.IsMet) return componentCheck;

            // The active-sketch check runs for Parts only; in an Assembly the edit scope handles
            // the component.
            if (isPart)
            {
                var sketchCheck = DocumentContext.RequireNoActiveSketch(
                    doc, "create_swept_cut");
                if (!sketchCheck.IsMet) return sketchCheck;
            }
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(SweepBossSpec spec)
    {
        // Refusing it here turns "SolidWorks returns no feature" into a named mistake.
        var thinError = ThinFeatureThickness.Validate(spec.ThinFeature, spec.WallThicknessMeters);
        // Thin-wall validity is checked first, so a bad thickness is reported even when the sketch
        // names also clash.
        if (thinError is not null) return thinError;

        // Naming one sketch for both roles would hand InsertCutSwept4 a closed profile
        // that cannot be its own path, and SolidWorks reports that as the same vague
        // silent failure a disconnected path produces. Caught here it names the mistake.
        if (!string.IsNullOrWhiteSpace(spec.ProfileSketchName)
            && !string.IsNullOrWhiteSpace(spec.PathSketchName)
            && string.Equals(
                SketchTreeHelper.StripSwStatusPrefix(spec.ProfileSketchName),
                SketchTreeHelper.StripSwStatusPrefix(spec.PathSketchName),
                StringComparison.OrdinalIgnoreCase))
        {
            // The two names are compared after the status prefix is stripped and without regard to
            // case, so '(-) Sketch1' and 'sketch1' clash.
            return OperationResult.ValidationFailed(
                $"profileSketchName and pathSketchName are both '{spec.ProfileSketchName}'. " +
                "A swept cut needs TWO distinct entities — one profile sketch (the groove's cross-section) and one path (a sketch, or a reference curve such as a helix).");
        }

        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SweepBossSpec spec)
    {
        // The scope is disposed on every return below, so the component edit is always left even
        // on failure.
        using var edit = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!edit.Success) return edit.FailureResult!;
        IModelDoc2 topDoc = edit.TopDoc;
        IModelDoc2 targetDoc = edit.TargetDoc;
        IFeatureManager featureManager = targetDoc.FeatureManager;

        // Leftover selections would be fed into InsertCutSwept4 as extra profile or path entities.
        topDoc.ClearSelection2(true);

        // Resolve the profile and path names; the sketch-role assignment decides which
        // of the free sketches plays which role when a name is not given.
        var (profile, path, resolveError) = SweptProfilePath.ResolveNames(
            targetDoc,
            "create_swept_cut",
            spec.ProfileSketchName,
            spec.PathSketchName,
            (profileName, pathName, free) =>
            {
                // When a name is omitted, the role assignment chooses among the free sketches and
                // may refuse when the choice is ambiguous.
                var roles = SweepSketchRoles.Assign(profileName, pathName, free, "create_swept_cut");
                return (roles.Profile, roles.Path, (IOperationResult?)roles.Refusal);
            });
        if (resolveError is not null) return resolveError;

        // The profile must be selected before the path; InsertCutSwept4 reads its inputs from the
        // current selection.
        if (!SweptProfilePath.TrySelectProfile(topDoc, targetDoc, edit.Component, profile))
        {
            topDoc.ClearSelection2(true);
            return OperationResult.Error(
                $"Profile sketch '{profile}' not found.{SketchTreeHelper.AvailableSketchHint(targetDoc)} " +
                "Call list_features() to confirm sketch names, then retry with profileSketchName.");
        }
        if (!SweptProfilePath.TrySelectPath(topDoc, targetDoc, edit.Component, path))
        {
            topDoc.ClearSelection2(true);
            return OperationResult.Error(
                $"Path '{path}' not found as a sketch or a reference curve.{SweptProfilePath.AvailablePathHint(targetDoc)} " +
                "A helix from create_helix is a valid path — pass its feature name (e.g. 'Helix/Spiral1').");
        }

        // The feature count is captured before the insert, so success is judged by the tree rather
        // than by the return value.
        var guard = new FeatureCountGuard(targetDoc);
        IFeature? newFeature;
        try
        {
            // The wall thickness is passed only for a thin feature.
            newFeature = featureManager.InsertCutSwept4(
                false,
                false,
                (short)0,
                false,
                false,
                (short)0,
                (short)0,
                spec.ThinFeature,
                spec.ThinFeature ? spec.WallThicknessMeters : 0,
                0,
                (short)0,
                (short)0,
                false,
                true,
                0,
                false,
                false,
                false,
                false);
        }
        catch (Exception ex)
        {
            // Selections are cleared on every exit so the next tool starts with an empty
            // selection.
            topDoc.ClearSelection2(true);
            return OperationResult.Error($"InsertCutSwept4 threw an exception: {ex.Message}");
        }
        topDoc.ClearSelection2(true);

        // With no feature added, the usual causes are listed; the fifth cause, a volume that never
        // meets the solid, applies to cuts only.
        if (!guard.FeatureWasAdded)
        {
            return OperationResult.SilentFailure(
                $"InsertCutSwept4 returned no feature for profile '{profile}' + path '{path}'. " +
                $"Common causes:\n{SweptProfilePath.SilentFailureCauses}" +
                $"  5. The swept volume does not intersect the solid, so there is nothing to remove — check the profile actually sits on/inside the body.\n" +
                "Verify profileSketchName and pathSketchName with list_features(), then retry.");
        }

        // InsertCutSwept4 can add a feature while returning null; the new feature is
        // then looked up by name.
        newFeature ??= SweptProfilePath.AsFeature(guard.FindNewFeatureName(), targetDoc);
        if (newFeature is null)
        {
            return OperationResult.SilentFailure(
                "InsertCutSwept4 added a feature but its handle could not be resolved. " +
                "Call list_features() to inspect the current feature tree.");
        }

        // The thickness is shown only for a thin cut, to one decimal place in mm.
        string thinNote = spec.ThinFeature
            ? $", thin wall {UnitConvert.MetersToMm(spec.WallThicknessMeters):F1} mm"
            : "";

        return new OperationResult
        {
            Success = true,
            FeatureName = newFeature.Name,
            FeatureCountDelta = guard.Delta,
            UserFacingMessage =
                $"Swept cut **{newFeature.Name}** created — profile '{profile}' swept along path '{path}'{thinNote}, " +
                "removing material."
        };
    }

    /// <summary>Public access to CheckPreconditions for tests.</summary>
    public PreconditionResult CheckPreconditionsPublic(SweepBossSpec spec) => CheckPreconditions(null, spec);

    /// <summary>Public access to ValidateSpec for tests.</summary>
    public IOperationResult? ValidateSpecPublic(SweepBossSpec spec) => ValidateSpec(spec);
}
