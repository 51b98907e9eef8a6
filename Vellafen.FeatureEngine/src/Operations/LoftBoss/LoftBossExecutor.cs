/*
 * Runs create_loft as a FeatureOperatorBase subclass that supplies the expected material effect,
 * the merge intent, the document preconditions, the spec validation and the core execution.
 * ExecuteCore first enters the target part, possibly inside an assembly, and clears the selection.
 * It then snapshots body topology and has LoftSectionSelection select the profiles, guides and
 * centerline on the top document. InsertProtrusionBlend2 reads those sections from the selection,
 * so the selecting must come before the call and the clearing after it. Success is judged by a
 * feature-count guard, and the result carries the face and edge diff plus a readback receipt of
 * the committed loft parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.LoftBoss;

/// <summary>
/// Executes <c>create_loft</c> via <c>IFeatureManager.InsertProtrusionBlend2</c>.
/// Blends two or more closed (or open) sketch profiles, optionally through guide
/// curves and/or along a centerline.
/// </summary>
public sealed class LoftBossExecutor : FeatureOperatorBase<LoftBossSpec>
{
    /// <summary>
    /// Shared by error messages, the readback receipt and the mutation-intent lookup.
    /// </summary>
    private const string ToolName = "create_loft";

    protected override GeometricEffect ExpectedEffect => GeometricEffect.AddsMaterial;

    protected override bool DeclaresMergeIntent(LoftBossSpec spec) => spec.Merge;

    /// <summary>
    /// doc may be null, as it is from CheckPreconditionsPublic. In that case every document check
    /// is skipped and the result is Ok.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, LoftBossSpec spec)
    {
        if (doc != null)
        {
            var isPart = DocumentContext.IsPart(doc);
            var isAssembly = DocumentContext.IsAssembly(doc);
            if (!isPart && !isAssembly)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly(ToolName),
                    "Open or activate a Part or Assembly document, then retry.");
            }

            // Composition target: which component gets the loft. Fail loud and
            // actionable rather than silently writing into the wrong geometry.
            var targetCheck = DocumentContext.RequireComponentPathInAssembly(
                doc, ToolName, spec.ComponentPath, "the loft");
            // In an assembly, this fails unless ComponentPath identifies the component to edit.
            if (!targetCheck.IsMet) return targetCheck;

            // The active-sketch check runs only for a Part; an assembly is not checked for it
            // here.
            if (isPart)
            {
                var sketchCheck = DocumentContext.RequireNoActiveSketch(doc, ToolName);
                if (!sketchCheck.IsMet) return sketchCheck;
            }
        }

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// A null list and a one-item list both fail. The message reports the count, or 0 for null, so
    /// ['Sketch1'] gives "received 1". The thin-wall thickness result is then returned as is.
    /// </summary>
    protected override IOperationResult? ValidateSpec(LoftBossSpec spec)
    {
        if (spec.ProfileSketchNames == null || spec.ProfileSketchNames.Count < 2)
        {
            return OperationResult.ValidationFailed(
                $"{ToolName} requires at least two profile sketches; received {spec.ProfileSketchNames?.Count ?? 0}. A loft blends between two or more profiles.");
        }

        return ThinFeatureThickness.Validate(spec.ThinFeature, spec.WallThicknessMeters);
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, LoftBossSpec spec)
    {
        // Enter the part doc for both selection and insert. Inside edit, the
        // part doc is the active doc so selection and rebuild behave
        // correctly for the inner doc.
        using var scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        // Returns the scope's own failure before any selection or mutation happens.
        if (!scope.Success) return scope.FailureResult!;

        // Selection and clearing go through TopDoc, while the feature manager, the snapshot and
        // the count guard use TargetDoc, the part that receives the loft.
        var topDoc = scope.TopDoc;
        var mDoc = scope.TargetDoc;
        var featMgr = mDoc.FeatureManager;

        // The insert reads its sections from the current selection, so anything left selected
        // would be taken in as a section.
        topDoc.ClearSelection2(true);

        // Captured before any change so that BuildSuccess can diff it against the bodies after the
        // loft.
        var topoSnapshot = CapturePreMutationTopology(mDoc);

        (var profileNames, var substitution, var failure) = LoftSectionSelection.Select(
            topDoc, mDoc, scope.Component, ToolName,
            spec.ProfileSketchNames, spec.GuideCurveNames, spec.CenterlineName);
        // A missing profile, guide or centerline stops here, before any feature is inserted.
        if (failure != null) return failure;

        var iface = MapLoftParams(spec);

        // Created after selection and just before the insert, so its delta counts only what
        // InsertProtrusionBlend2 adds.
        var countGuard = new FeatureCountGuard(mDoc);

        // Profiles are already selected on topDoc.
        IFeature? blendFeat;
        // The tangency values are cast to short and the guide influence to int, so those enums'
        // numbers must match what the API expects. Closed and Merge come straight from the spec,
        // and the second thickness is fixed at 0.0.
        try
        {
            // The API reads its sections from the current selection rather than from arguments.
            // Tangent lengths and the guide curve influence come from the spec, and the thin wall
            // uses only its first thickness.
            blendFeat = featMgr.InsertProtrusionBlend2(
                spec.Closed,
                true,
                false,
                1.0,
                (short)spec.StartTangency,
                (short)spec.EndTangency,
                spec.StartTangentLength,
                spec.EndTangentLength,
                true,
                true,
                iface.IsThin,
                iface.Thk1,
                0.0,
                0,
                spec.Merge,
                true,
                true,
                (int)spec.GuideCurveInfluence);
        }
        catch (Exception ex)
        {
            // The selection is cleared on the exception path as well, so the sections do not stay
            // selected after the failure.
            topDoc.ClearSelection2(true);
            return OperationResult.Error("InsertProtrusionBlend2 threw an exception: " + ex.Message, 0);
        }

        topDoc.ClearSelection2(true);

        // Success depends on the feature count, not on blendFeat. A null return while a feature
        // was still added goes on to the success path.
        if (!countGuard.FeatureWasAdded)
        {
            return OperationResult.SilentFailure(
                $"InsertProtrusionBlend2 returned no feature for profiles " +
                $"[{string.Join(", ", profileNames)}]. Common causes:\n" + LoftSectionSelection.SilentFailureCauses +
                $"Verify the profiles form a valid blendable set (open→open or closed→closed), then retry.");
        }

        var createdFeature = blendFeat;
        // Takes the name from the returned feature, or else from the count guard's scan for a new
        // feature. It can be null if neither finds one.
        var featureName = (createdFeature?.Name) ?? countGuard.FindNewFeatureName();
        // Without a name, the result's FeatureName is an empty string and the message says "the
        // new loft".
        var featureLabel = featureName ?? string.Empty;
        var displayName = featureName ?? "the new loft";
        // If the insert returned no feature, it is looked up by name. It stays null when no name
        // was found and is passed on in that state.
        var exactCreatedFeature = createdFeature
            ?? (featureName is null ? null : SketchEditHelper.FindFeatureByName(mDoc, featureName));

        return BuildSuccess(featureLabel, displayName, exactCreatedFeature!, profileNames, substitution, spec, mDoc, topoSnapshot, countGuard.Delta);
    }

    private sealed record LoftParams(bool IsThin, double Thk1);

    /// <summary>
    /// Thk1 is 0.0 whenever the loft is not thin, so a stray thickness never reaches the API. For
    /// example, ThinFeature false with 0.002 m gives (false, 0.0).
    /// </summary>
    private static LoftParams MapLoftParams(LoftBossSpec spec)
    {
        return new LoftParams(
            IsThin: spec.ThinFeature,
            Thk1: spec.ThinFeature ? spec.WallThicknessMeters : 0.0);
    }

    /// <summary>
    /// Exposes the same mapping as a plain tuple, outside the private record.
    /// </summary>
    public static (bool IsThin, double Thk1) MapLoftParamsPublic(LoftBossSpec spec)
    {
        var (isThin, thk1) = MapLoftParams(spec);
        return (isThin, thk1);
    }

    /// <summary>
    /// Builds the message from optional parts. For example, profiles Sketch1 and Sketch2, closed,
    /// thin 0.002 m gives "Loft **Loft1** created blending 2 profiles (Sketch1 → Sketch2), closed
    /// loop, thin wall 2.0 mm."
    /// </summary>
    private static IOperationResult BuildSuccess(
        string featureName, string displayName, IFeature created, IReadOnlyList<string> profiles, string? substitution,
        LoftBossSpec spec, IModelDoc2 doc, BodyTopologySnapshot topoSnapshot, int featureCountDelta)
    {
        var profileList = string.Join(" → ", profiles);
        var profileCount = profiles.Count;
        var closed = spec.Closed ? ", closed loop" : "";
        var thin = spec.ThinFeature ? $", thin wall {UnitConvert.MetersToMm(spec.WallThicknessMeters):F1} mm" : "";
        var guidePart = spec.GuideCurveNames != null && spec.GuideCurveNames.Count > 0
            ? $", {spec.GuideCurveNames.Count} guide curve(s)"
            : "";
        var centerlinePart = !string.IsNullOrWhiteSpace(spec.CenterlineName)
            ? $", centerline '{spec.CenterlineName}'"
            : "";
        var componentPart = spec.ComponentPath != null
            ? " in component '" + spec.ComponentPath + "'"
            : string.Empty;

        var result = new OperationResult
        {
            Success = true,
            FeatureName = featureName,
            FeatureCountDelta = featureCountDelta,
            UserFacingMessage = $"Loft **{displayName}** created blending {profileCount} profiles ({profileList})" +
                                $"{closed}{thin}{guidePart}{centerlinePart}{componentPart}.",
            Substitutions = substitution == null ? Array.Empty<string>() : new[] { substitution }
        };

        // Created faces and edges are attached only when the diff found any.
        var diff = BodyTopologyHelper.Diff(doc, topoSnapshot);
        if (diff.HasAny)
        {
            result = result
                .WithDetail("createdFaces", diff.CreatedFacesForResult)
                .WithDetail("createdEdges", diff.CreatedEdgesForResult);
        }

        // Read the committed loft parameters back and attach them as the receipt.
        var receiptId = Guid.NewGuid().ToString("N");
        // The same new receiptId goes to both the readback and AttachReceipt, which pairs the
        // receipt with this result.
        var receiptReadback = LoftSectionReadback.For(created, spec, profileCount, receiptId, ToolName);
        return CommittedParameterReadback.AttachReceipt(
            result,
            ToolName,
            MutationIntentPolicy.Infer(ToolName),
            spec.ComponentPath,
            featureName,
            receiptId,
            receiptReadback);
    }

    /// <summary>
    /// With a null document, the public precondition check always returns Ok; only the spec
    /// validation sees real input.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(LoftBossSpec spec) => CheckPreconditions(null, spec);
    public IOperationResult? ValidateSpecPublic(LoftBossSpec spec) => ValidateSpec(spec);
}
