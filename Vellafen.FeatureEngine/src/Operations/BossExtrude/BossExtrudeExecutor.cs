using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.BossExtrude;

/// <summary>
/// Creates a boss-extrude from a selected sketch.
///
/// End conditions supported:
///   - Blind       — extrude by <see cref="BossExtrudeSpec.DepthMeters"/>.
///   - ThroughAll  — extrude through the existing material.
///   - UpToSurface — extrude up to the face given by <c>targetFacePid</c> or
///                   <c>targetFaceSelector</c> (not in assembly component-edit context).
///   - MidPlane    — extrude symmetrically about the sketch plane.
///   - UpToNext    — extrude up to the next face of the existing material.
///
/// An optional second direction (blind or through all), draft and a thin-wall
/// variant are supported.
///
/// Auto-selection: if the caller omits <c>sketchName</c>, the profile sketch is
/// resolved from the feature tree. If no sketch exists the call returns an error.
/// </summary>
public sealed class BossExtrudeExecutor : FeatureOperatorBase<BossExtrudeSpec>
{
    // Whether the last extrusion grew against the sketch normal; read by the spatial check.
    private bool _grewAgainstSketchNormal;

    /// <summary>
    /// Boss-extrude ADDS material.
    /// </summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.AddsMaterial;

    /// <inheritdoc />
    protected override bool DeclaresMergeIntent(BossExtrudeSpec spec) => spec.Merge;

    /// <inheritdoc />
    protected override bool DeclaresSpatialExpectation(BossExtrudeSpec spec) => SpatialCheckApplies(spec);

    /// <inheritdoc />
    /// <remarks>
    /// Describes the region swept by the extrusion: its depth, growth sense and
    /// draft, widened by the wall thickness for a thin boss and extended by the
    /// direction-2 depth when a second side is present.
    /// </remarks>
    protected override SpatialExpectation? ResolveSpatialOutcome(
        IModelDoc2 doc, BossExtrudeSpec spec, string featureName)
        => SweptRegionEstimator.TryDescribeSweptRegionUnderFeature(
            doc, featureName, spec.DepthMeters, SweepSenseOf(spec),
            spec.DraftAngleDeg, "create_boss_extrude",
            // A thin boss widens the swept region by its wall thickness.
            thinWallMeters: spec.ThinFeature ? spec.WallThicknessMeters : 0d,
            // The draft direction shapes the swept region.
            draftInward: spec.DraftInward,
            d2Meters: spec.EndCondition2 == BossExtrudeSecondEndCondition.None
                ? 0d : spec.Depth2Meters);

    private SweepSense SweepSenseOf(BossExtrudeSpec spec)
    {
        // A mid-plane extrusion grows to both sides, so the flip flag has no bearing on its sense.
        if (spec.EndCondition == BossExtrudeEndCondition.MidPlane)
        {
            return SweepSense.AboutPlane;
        }

        // Must run after ExecuteCore has set _grewAgainstSketchNormal. If it runs earlier, it
        // reports the value left by the previous extrusion, or AlongNormal on a fresh instance.
        return _grewAgainstSketchNormal ? SweepSense.AgainstNormal : SweepSense.AlongNormal;
    }

    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, BossExtrudeSpec spec)
    {
        // A null doc skips every document check and returns Ok. The test hook relies on this to
        // validate without a model.
        if (doc is not null)
        {
            // Only Part and Assembly documents are accepted; an assembly must name the component.
            bool isPart = DocumentContext.IsPart(doc);
            bool isAssembly = DocumentContext.IsAssembly(doc);

            if (!isPart && !isAssembly)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("create_boss_extrude"),
                    "Open or activate a Part or Assembly document, then retry.");
            }

            // Called for parts as well. What it does for a part is left to DocumentContext.
            PreconditionResult placeholderCheck = DocumentContext.RequireComponentPathInAssembly(
                doc, "create_boss_extrude", spec.ComponentPath, "the boss extrude");
            if (!placeholderCheck.IsMet)
            {
                return placeholderCheck;
            }

            // The sketch-edit guard only applies when the target doc is a part.
            if (isPart)
            {
                PreconditionResult sketchEditCheck = DocumentContext.RequireNoActiveSketch(doc, "create_boss_extrude");
                if (!sketchEditCheck.IsMet)
                {
                    return sketchEditCheck;
                }
            }
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(BossExtrudeSpec spec)
    {
        // Through All, Up To Surface and Up To Next ignore the depth, so a zero or missing
        // depthMeters is accepted for them.
        if (spec.EndCondition is BossExtrudeEndCondition.Blind or BossExtrudeEndCondition.MidPlane
            && (spec.DepthMeters <= 0 || !double.IsFinite(spec.DepthMeters)))
        {
            return OperationResult.ValidationFailed(
                $"depthMeters must be a positive, finite value for end condition '{spec.EndCondition}'. " +
                $"Received: {spec.DepthMeters:F6} m.");
        }

        // The draft angle must be finite and within [0, 89] degrees.
        if (!double.IsFinite(spec.DraftAngleDeg) || spec.DraftAngleDeg < 0 || spec.DraftAngleDeg > PlausibleInputLimits.MaxDraftAngleDegrees)
        {
            return OperationResult.ValidationFailed(
                $"draftAngleDeg {spec.DraftAngleDeg:F1}° must be a finite value in range [0, {PlausibleInputLimits.MaxDraftAngleDegrees:0}].");
        }

        // Thin extrusion (FeatureExtrusionThin2) takes the wall thickness as a required parameter.
        OperationResult? thinError = ThinFeatureThickness.Validate(spec.ThinFeature, spec.WallThicknessMeters);
        if (thinError is not null)
        {
            return thinError;
        }

        // Side 2 (direction 2) in blind mode needs a finite positive distance.
        if (spec.EndCondition2 == BossExtrudeSecondEndCondition.Blind
            && (spec.Depth2Meters <= 0 || !double.IsFinite(spec.Depth2Meters)))
        {
            return OperationResult.ValidationFailed(
                "endCondition2='blind' requires a positive, finite direction-2 depth. " +
                $"Received: {spec.Depth2Meters:F6} m. Provide 'depth2Mm' in millimetres.");
        }

        return null;
    }

    protected override IOperationResult? ExecuteCore(IModelDoc2 doc, BossExtrudeSpec spec)
    {
        // This refusal comes before the edit scope and any selection, so nothing needs to be
        // cleaned up.
        if (spec.EndCondition == BossExtrudeEndCondition.UpToSurface)
        {
            // upToSurface is not supported in an assembly component-edit context, so fail
            // upfront with guidance.
            if (DocumentContext.IsAssembly(doc))
            {
                return OperationResult.PreconditionFailed(
                    "endCondition='upToSurface' is not supported in assembly component-edit context.",
                    "Open the component part (open_component_part), run create_boss_extrude there, or use a blind depth: measure the gap with measure_distance and pass depthMm.");
            }

            // Canonicalise targetFaceSelector → targetFacePid on the same doc create_boss_extrude
            // acts on.
            if (!string.IsNullOrWhiteSpace(spec.TargetFaceSelector))
            {
                // The selector is resolved on the doc passed in, before the edit scope is entered.
                // The resolved pid replaces any pid given by the caller.
                if (!FaceTargetResolver.TryResolve(
                        doc, spec.TargetFacePid, spec.TargetFaceSelector,
                        "create_boss_extrude", FaceTargetFields.For("targetFaceSelector", "targetFacePid"),
                        out FaceResolution resolvedTarget, out IOperationResult? targetRefusal))
                {
                    return targetRefusal;
                }
                // A `with` copy is used, so the caller's spec is never mutated. Every later step
                // reads the canonical pid.
                spec = spec with { TargetFacePid = resolvedTarget.FacePid };
            }
        }

        // Assembly component-edit support: the scope exposes the top-level doc, the edited
        // target doc and its component, so the feature is created through the target doc's
        // FeatureManager.
        using AssemblyEditPartScope editScope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!editScope.Success)
        {
            return editScope.FailureResult;
        }

        IModelDoc2 assemblyDoc = editScope.TopDoc;
        IModelDoc2 targetDoc = editScope.TargetDoc;
        IFeatureManager featureMgr = targetDoc.FeatureManager;

        // Clear any prior selection so the sketch is selected unambiguously.
        assemblyDoc.ClearSelection2(true);

        // Body-bounded terminations need an existing solid body. Only a PROVEN empty
        // tree refuses; an unreadable body probe lets the create attempt decide.
        string? bodyBoundedLabel = BodyBoundedEndConditionName(spec.EndCondition);
        // The check is against false and not against "is not true": a null result (unreadable
        // probe, or an assembly doc) lets the create run.
        if (bodyBoundedLabel is not null
            && TryDetectSolidBody(targetDoc) == false)
        {
            return OperationResult.PreconditionFailed(
                $"endCondition='{bodyBoundedLabel}' has nothing to terminate against: this part has no solid body yet, so the extrusion has no bounded extent and SolidWorks creates no feature.",
                "Retry with a bounded depth — pass depthMm (e.g. depthMm=20), which extrudes blind.");
        }

        // Resolve sketch name — auto-select if not supplied.
        ProfileSketchChoice sketchPick = SketchTreeHelper.ResolveProfileSketch(
            targetDoc, spec.SketchName, "create_boss_extrude", "extrude profile");
        if (sketchPick.Refusal is not null)
        {
            return sketchPick.Refusal;
        }

        string? resolvedSketchName = sketchPick.SketchName;

        if (resolvedSketchName is null)
        {
            return OperationResult.Error(
                "No sketch found in the feature tree. Create a sketch first, exit it, then call create_boss_extrude. " +
                "Alternatively pass 'sketchName' explicitly.");
        }

        if (SketchTreeHelper.TryFindConsumingFeature(targetDoc, resolvedSketchName, out string? consumingFeature))
        {
            return OperationResult.PreconditionFailed(
                $"Sketch '{resolvedSketchName}' is already consumed by feature '{consumingFeature}' and cannot be reused for a boss-extrude.",
                "Create a NEW sketch for this feature with create_sketch, then call create_boss_extrude with that new sketch's name.");
        }

        // Capture the existing material before the sketch is selected; the growth direction is checked against it.
        IReadOnlyList<BodyExtent>? materialExtents = DirectionCheckApplies(spec)
            ? TryCaptureMaterialExtents(targetDoc)
            : null;

        // The sketch takes mark 0 and the face takes mark 1. The feature call reads them in that
        // order, so the sketch must be selected first.
        if (!SketchTreeHelper.TrySelectSketchByName(assemblyDoc, targetDoc, editScope.Component, resolvedSketchName, mark: 0))
        {
            assemblyDoc.ClearSelection2(true);
            return SketchTreeHelper.SketchSelectionFailed(targetDoc, resolvedSketchName);
        }

        if (spec.EndCondition == BossExtrudeEndCondition.UpToSurface)
        {
            // This is checked only after the sketch is selected. The selection is not cleared on
            // this path, so the sketch stays highlighted.
            if (string.IsNullOrWhiteSpace(spec.TargetFacePid))
            {
                return OperationResult.PreconditionFailed(
                    "endCondition='upToSurface' requires targetFacePid (the face the extrusion stops at).",
                    "Select the termination face → get_selection() → pass items[0].pid as targetFacePid, or pass targetFaceSelector (e.g. 'top').");
            }

            // Mark 1 on the termination face, appended to the sketch profile already
            // selected with mark 0.
            if (!FacePidSelector.TrySelectFace(
                    targetDoc,
                    spec.TargetFacePid,
                    append: true,
                    mark: 1))
            {
                assemblyDoc.ClearSelection2(true);
                return OperationResult.PreconditionFailed(
                    "endCondition='upToSurface': the termination face (targetFacePid) did not resolve — the face may have changed since it was selected (rebuild/topology change).",
                    "Re-resolve the face with locate_face (or re-select and call get_selection), then retry.");
            }
        }

        // Both snapshots are taken just before the create call. Any change between these snapshots
        // and the call would be counted as part of the new feature.
        FeatureCountGuard guard = new(targetDoc);
        BodyTopologySnapshot preMutationTopology = CapturePreMutationTopology(targetDoc);
        // The instability text is captured before the mutation. It is used only in a
        // silent-failure report.
        string? instability = SketchStabilityCheck.TryDescribeInstability(targetDoc, resolvedSketchName);
        int endType = spec.EndCondition switch
        {
            BossExtrudeEndCondition.Blind        => (int)swEndConditions_e.swEndCondBlind,
            BossExtrudeEndCondition.ThroughAll   => (int)swEndConditions_e.swEndCondThroughAll,
            BossExtrudeEndCondition.UpToSurface  => (int)swEndConditions_e.swEndCondUpToSurface,
            BossExtrudeEndCondition.MidPlane     => (int)swEndConditions_e.swEndCondMidPlane,
            BossExtrudeEndCondition.UpToNext     => (int)swEndConditions_e.swEndCondUpToNext,
            _                                    => (int)swEndConditions_e.swEndCondBlind
        };

        // Map DepthMeters into the D1 slot for the chosen end condition.
        double d1Meters = ExtrudeDepthConvention.D1Meters(endType, spec.DepthMeters);

        bool hasSecondSide = spec.EndCondition2 != BossExtrudeSecondEndCondition.None;
        int endType2Int = spec.EndCondition2 switch
        {
            BossExtrudeSecondEndCondition.Blind => (int)swEndConditions_e.swEndCondBlind,
            BossExtrudeSecondEndCondition.ThroughAll => (int)swEndConditions_e.swEndCondThroughAll,
            _ => (int)swEndConditions_e.swEndCondBlind
        };
        // A Through All second side sends 0 as D2, because the distance is ignored for that end
        // condition.
        double d2Meters = spec.EndCondition2 == BossExtrudeSecondEndCondition.Blind
            ? spec.Depth2Meters
            : 0.0;

        (bool upToSurfaceDirection, string? materialDirectionNote) = ResolveGrowthDirection(
            targetDoc,
            spec,
            materialExtents);
        // Stored on the instance so that SweepSenseOf can read it later, after the create call.
        // This makes the executor stateful: one instance cannot serve two extrusions at once.
        _grewAgainstSketchNormal = upToSurfaceDirection;
        ExtrudeDraftPlan draft = ExtrudeDraftPlan.From(spec.DraftAngleDeg, spec.DraftInward, hasSecondSide);

        IFeature? featureObj = null;
        // If the API throws, the created feature is resolved back by name below.
        try
        {
            if (spec.ThinFeature)
            {
                // Thin variant: single direction unless a second side is requested, with the wall thickness as Thk1.
                featureObj = featureMgr.FeatureExtrusionThin2(
                    !hasSecondSide,          // Sd — single direction unless a second side is requested
                    false,                   // Flip — no side flip
                    upToSurfaceDirection,    // Dir — reverse direction 1 when the growth check says so
                    endType,                 // T1 — end condition for side 1
                    endType2Int,             // T2 — end condition for side 2
                    d1Meters,                // D1 — depth of side 1 in metres
                    d2Meters,                // D2 — depth of side 2 in metres (required if T2 = blind)
                    draft.Direction1,        // Dchk1 — enable draft for side 1
                    draft.Direction2,        // Dchk2 — enable draft for side 2
                    draft.Outward,           // Ddir1 — outward draft for side 1
                    draft.Outward,           // Ddir2 — outward draft for side 2
                    draft.Angle1Radians,     // Dang1 — draft angle for side 1 in radians
                    draft.Angle2Radians,     // Dang2 — draft angle for side 2 in radians
                    false,                   // OffsetReverse1
                    false,                   // OffsetReverse2
                    false,                   // TranslateSurface1
                    false,                   // TranslateSurface2
                    spec.Merge,              // Merge — fuse with the existing body
                    spec.WallThicknessMeters, // Thk1 — wall thickness in metres
                    0.0,                     // Thk2 — no second thickness
                    0.0,                     // EndThk — no end-cap thickness
                    0,                       // RevThinDir — default thin direction
                    0,                       // CapEnds — open ends
                    false,                   // AddBends
                    0.0,                     // BendRad
                    true,                    // UseFeatScope — auto-detect bodies to affect
                    true,                    // UseAutoSelect — auto-select contours
                    (int)swStartConditions_e.swStartSketchPlane, // T0 — start on the sketch plane
                    0.0,                     // StartOffset
                    false);                  // FlipStartOffset
            }
            else
            {
                featureObj = featureMgr.FeatureExtrusion3(
                    !hasSecondSide,  // Sd — single direction unless a second side is requested
                    false,           // Flip — no side flip
                    upToSurfaceDirection, // Dir — reverse direction 1 when the growth check says so
                    endType,         // T1 — End Condition for side 1
                    endType2Int,     // T2 — End Condition for side 2
                    d1Meters,        // D1 — Distance for side 1 in metres
                    d2Meters,        // D2 — Distance for side 2 in metres (required if T2 = blind)
                    draft.Direction1,        // Dchk1 — enable draft for side 1
                    draft.Direction2,        // Dchk2 — enable draft for side 2
                    draft.Outward,           // Ddir1 — outward draft for side 1
                    draft.Outward,           // Ddir2 — outward draft for side 2
                    draft.Angle1Radians,     // Dang1 — draft angle for side 1 in radians
                    draft.Angle2Radians,     // Dang2 — draft angle for side 2 in radians
                    false,           // OffsetReverse1 — no offset reversal
                    false,           // OffsetReverse2 — no offset reversal
                    false,           // TranslateSurface1 — no translation
                    false,           // TranslateSurface2 — no translation
                    spec.Merge,      // Merge — false = new body; true = fuse into existing solid
                    true,            // UseFeatScope — auto-detect bodies/components to affect
                    true,            // UseAutoSelect — auto-select contours
                    (int)swStartConditions_e.swStartSketchPlane, // T0 — start on the sketch plane
                    0.0,             // StartOffset — no start offset
                    false);          // FlipStartOffset
            }
        }
        catch (Exception ex)
        {
            assemblyDoc.ClearSelection2(true);
            return OperationResult.Error(
                $"{(spec.ThinFeature ? "FeatureExtrusionThin2" : "FeatureExtrusion3")} threw an exception: {ex.Message}");
        }

        // Capture failure evidence while the sketch is still selected.
        SketchFeatureFailureDiagnostics.Evidence failureEvidence = guard.FeatureWasAdded
            ? default
            : SketchFeatureFailureDiagnostics.Capture(targetDoc, resolvedSketchName);

        // Deselect so the next op (or a user's next manual pick) starts from a clean SW state —
        // otherwise the sketch stays highlighted after we return.
        assemblyDoc.ClearSelection2(true);

        // The guard is checked rather than featureObj. A null return alongside an added feature
        // still counts as success, and the name is then recovered from the guard.
        if (!guard.FeatureWasAdded)
        {
            // No feature was added without a COM exception — a silent reject.
            string opApi = spec.ThinFeature ? "FeatureExtrusionThin2" : "FeatureExtrusion3";
            List<string> notes = new();
            if (instability is not null)
            {
                notes.Add(instability);
            }
            if (sketchPick.AutoPickNote is not null)
            {
                notes.Add(sketchPick.AutoPickNote);
            }

            return new OperationResult
            {
                Success = false,
                ErrorType = "SILENT_FAILURE",
                UserFacingMessage = SketchFeatureFailureDiagnostics.Describe(
                    opApi, resolvedSketchName, failureEvidence, spec.ThinFeature,
                    TerminatingEndConditionLabel(spec.EndCondition), notes),
                Warnings = notes,
                Errors = new[] { $"{opApi} returned no feature for sketch '{resolvedSketchName}'." }
            };
        }

        // Prefer the returned feature's name; fall back to the feature-count guard.
        string? createdName = featureObj?.Name;
        createdName ??= guard.FindNewFeatureName();
        // An empty name is possible if neither the returned feature nor the guard names it.
        // Read-back helpers then receive an empty feature name.
        string newFeatureName = createdName ?? string.Empty;

        string lengthLabel = createdName ?? "the new boss-extrude";

        // End-condition suffix; direction 2 is appended when a second side is active.
        string endCondLabel = spec.EndCondition switch
        {
            BossExtrudeEndCondition.ThroughAll   => " (Through All)",
            BossExtrudeEndCondition.UpToSurface  => " (Up To Surface)",
            BossExtrudeEndCondition.UpToNext     => " (Up To Next)",
            BossExtrudeEndCondition.MidPlane     => $" (Mid Plane — symmetric, {UnitConvert.MetersToMm(spec.DepthMeters):F0} mm total)",
            _                                    => $" ({UnitConvert.MetersToMm(spec.DepthMeters):F0} mm)"
        };
        if (hasSecondSide)
        {
            endCondLabel += spec.EndCondition2 == BossExtrudeSecondEndCondition.ThroughAll
                ? " + direction 2 Through All"
                : $" + direction 2 {UnitConvert.MetersToMm(spec.Depth2Meters):F0} mm";
        }

        string thinSuffix = spec.ThinFeature
            ? $", wall thickness {UnitConvert.MetersToMm(spec.WallThicknessMeters):F1} mm"
            : "";
        string contextLabel = spec.ComponentPath is null ? "" : $" in component '{spec.ComponentPath}'";

        // The diff is run after the successful create only. A silent failure returns earlier
        // without topology details.
        NewTopologyResult postMutationTopology = BodyTopologyHelper.Diff(targetDoc, preMutationTopology);

        List<string> warnings = new();
        if (sketchPick.AutoPickNote is not null)
        {
            warnings.Add(sketchPick.AutoPickNote);
        }
        if (materialDirectionNote is not null)
        {
            warnings.Add(materialDirectionNote);
        }

        OperationResult baseResult = new()
        {
            Success = true,
            FeatureName = newFeatureName,
            FeatureCountDelta = guard.Delta,
            UserFacingMessage = $"Boss-Extrude **{lengthLabel}** created from sketch '{resolvedSketchName}'{endCondLabel}{thinSuffix}{contextLabel}.",
            Warnings = warnings
        };
        if (postMutationTopology.HasAny)
        {
            baseResult = baseResult
                .WithDetail("createdFaces", postMutationTopology.CreatedFacesForResult)
                .WithDetail("createdEdges", postMutationTopology.CreatedEdgesForResult);
        }

        // Attach a receipt of the committed parameters read back from the created feature;
        // thin variants add the wall-thickness read-back.
        string changeSetId = Guid.NewGuid().ToString("N");
        var receiptEvidence = new List<VerificationEvidence>();
        VerificationEvidence? d1Evidence = ExtrudeDepthReadback.TryBuild(
            featureObj, endType, spec.DepthMeters, changeSetId, spec.ComponentPath, "create_boss_extrude");
        if (d1Evidence is not null)
        {
            receiptEvidence.Add(d1Evidence);
        }
        if (spec.ThinFeature)
        {
            VerificationEvidence? shapeEvidence = ExtrudeShapeReadback.TryBuildThin(
                featureObj,
                spec.WallThicknessMeters,
                changeSetId,
                spec.ComponentPath,
                "create_boss_extrude");
            if (shapeEvidence is not null)
            {
                receiptEvidence.Add(shapeEvidence);
            }
        }

        // Read back the draft on each drafted side.
        if (draft.Direction1)
        {
            VerificationEvidence? draftEvidence = ExtrudeShapeReadback.TryBuildDraft(
                featureObj, spec.DraftAngleDeg, spec.DraftInward, forward: true,
                changeSetId, spec.ComponentPath, "create_boss_extrude");
            if (draftEvidence is not null)
            {
                receiptEvidence.Add(draftEvidence);
            }
        }
        if (draft.Direction2)
        {
            VerificationEvidence? draft2Evidence = ExtrudeShapeReadback.TryBuildDraft(
                featureObj, spec.DraftAngleDeg, spec.DraftInward, forward: false,
                changeSetId, spec.ComponentPath, "create_boss_extrude");
            if (draft2Evidence is not null)
            {
                receiptEvidence.Add(draft2Evidence);
            }
        }
        return CommittedParameterReadback.AttachReceipt(
            baseResult, "create_boss_extrude", MutationIntent.Create, spec.ComponentPath,
            newFeatureName, changeSetId, receiptEvidence);
    }

    /// <summary>
    /// Computes which way to grow the sweep, and reverses when the normal
    /// would leave a merged boss sitting outside the part — a second,
    /// disconnected body.
    /// </summary>
    /// <remarks>
    /// The sketch plane is READ from the selected sketch instance. Recovery is
    /// axis-targeted — the alternative direction is checked only along the
    /// sketch normal's own axis, so an in-plane offset of the profile is not
    /// detected.
    /// </remarks>
    private static (bool Reversed, string? Note) ResolveGrowthDirection(
        IModelDoc2 targetDoc,
        BossExtrudeSpec spec,
        IReadOnlyList<BodyExtent>? materialExtents)
    {
        // Start from the caller's flag. Every early return keeps it unchanged, so the growth check
        // can only ever reverse the direction and never invent one.
        bool resolved = spec.FlipDirection;
        if (materialExtents is null || !DirectionCheckApplies(spec))
        {
            return (resolved, null);
        }

        // Through All has unbounded reach; the other conditions reach by their own depth.
        bool unbounded = spec.EndCondition == BossExtrudeEndCondition.ThroughAll;

        ISketch? selectedSketch = TryGetSelectedSketch(targetDoc);
        if (selectedSketch is null)
        {
            return (resolved, null);
        }

        var frame = SketchDatum.TryReadFrame(selectedSketch);
        if (frame is null)
        {
            return (resolved, null);
        }

        string? plane = StandardPlaneConvention.IdentifyStandardPlane(
            frame.Value.OriginM, frame.Value.XAxis, frame.Value.YAxis);
        if (plane is null)
        {
            return (resolved, null);
        }

        StandardPlaneConvention.AxisDirection? candidate =
            StandardPlaneConvention.BossGrowthDirection(plane, resolved);
        StandardPlaneConvention.AxisDirection? alternative =
            StandardPlaneConvention.BossGrowthDirection(plane, !resolved);
        if (candidate is null || alternative is null)
        {
            return (resolved, null);
        }

        // Measure the part on the GROWTH AXIS, not across its span.
        if (!TryMeasureMaterialSpan(
                materialExtents, candidate.Value.Index, out double minMm, out double maxMm))
        {
            return (resolved, null);
        }

        // For ThroughAll the depth is not used for reach, since `unbounded` is passed as well. Its
        // DepthMeters value may still be zero there, because validation only checks it for Blind
        // and MidPlane.
        double depthMm = UnitConvert.MetersToMm(spec.DepthMeters);
        // These are per-body intervals, unlike the union span above. The union is used only for
        // the note text, while the reach decision uses the separate bodies.
        var intervals = MaterialIntervals(materialExtents, candidate.Value.Index);
        var candidateReach = BestReach(candidate.Value, depthMm, unbounded, intervals);
        var alternativeReach = BestReach(alternative.Value, depthMm, unbounded, intervals);

        // Act only when no body can be reached along the candidate direction and some
        // body is reached along the alternative one.
        if (candidateReach != StandardPlaneConvention.MaterialReach.Misses ||
            alternativeReach != StandardPlaneConvention.MaterialReach.Reaches)
        {
            return (resolved, null);
        }

        // FormatAxis returns a signed axis, and dropping the first character leaves the bare axis
        // name. For example, "+Z" becomes "Z".
        string candidateAxis = StandardPlaneConvention.FormatAxis(candidate.Value)[1..];
        string extentText = $"existing material spans {candidateAxis} " +
            $"{minMm:F1}…{maxMm:F1} mm";

        // An explicit flip is never overridden here. It is only reported, because the caller may
        // want a separate body.
        if (spec.FlipDirection)
        {
            // The caller's explicit flip survives; the contradiction is reported.
            return (true,
                $"flipDirection=true was honoured as an explicit override, but the geometry disagrees: it drives " +
                $"this '{plane}'-plane boss {StandardPlaneConvention.FormatAxis(candidate.Value)}, clear of the part " +
                $"({extentText}), which produces a SECOND, disconnected body. Omit flipDirection to merge into the part, " +
                $"or pass merge=false if the split is intended.");
        }

        return (!resolved,
            $"Extrude direction was computed, not defaulted: a '{plane}'-plane boss grows {StandardPlaneConvention.DefaultBossGrowthAxis(plane)} by default, which would have missed the part " +
            $"({extentText}) and left a second, disconnected body. Reversed to {StandardPlaneConvention.FormatAxis(alternative.Value)}, the only direction that can reach the existing " +
            $"material on that axis. This checks the growth axis only — it does not confirm the profile overlaps " +
            $"the body in-plane.");
    }

    /// <summary>The selected sketch — the selection may be the sketch itself or its feature.</summary>
    private static ISketch? TryGetSelectedSketch(IModelDoc2 targetDoc)
    {
        try
        {
            if (targetDoc.SelectionManager is not ISelectionMgr sel)
            {
                return null;
            }

            // Only the first selected object is read (index 1, any mark). This relies on the
            // sketch being the only, or first, selection.
            object? obj = sel.GetSelectedObject6(1, -1);
            return obj switch
            {
                ISketch sketch => sketch,
                IFeature feat => feat.GetSpecificFeature2() as ISketch,
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The spatial check applies only outside a named component, to blind or
    /// mid-plane extrudes whose second side is absent or blind.
    /// </summary>
    internal static bool SpatialCheckApplies(BossExtrudeSpec spec) =>
        string.IsNullOrWhiteSpace(spec.ComponentPath)
        && spec.EndCondition2 is BossExtrudeSecondEndCondition.None or BossExtrudeSecondEndCondition.Blind
        && spec.EndCondition is BossExtrudeEndCondition.Blind or BossExtrudeEndCondition.MidPlane;

    /// <summary>
    /// The growth-direction check applies only to merged, single-sided bosses
    /// whose end condition is not mid-plane, up-to-surface or up-to-next.
    /// </summary>
    private static bool DirectionCheckApplies(BossExtrudeSpec spec) =>
        spec.Merge
        && spec.EndCondition2 == BossExtrudeSecondEndCondition.None
        && spec.EndCondition != BossExtrudeEndCondition.MidPlane
        && spec.EndCondition != BossExtrudeEndCondition.UpToSurface
        && spec.EndCondition != BossExtrudeEndCondition.UpToNext;

    /// <summary>
    /// The end conditions that terminate against an existing body, so the part must
    /// already have one. Returns the spec label used in the failure text, or null for
    /// every other end condition.
    /// </summary>
    private static string? BodyBoundedEndConditionName(BossExtrudeEndCondition endCondition) =>
        endCondition switch
        {
            BossExtrudeEndCondition.ThroughAll => "throughAll",
            BossExtrudeEndCondition.UpToNext => "upToNext",
            _ => null
        };

    /// <summary>
    /// Whether the part already holds a solid body. Returns null on any SOLIDWORKS read
    /// failure (or a non-part document) so the guard degrades to the extrude attempt
    /// rather than firing falsely. See <see cref="BodyBoundedEndConditionName"/>.
    /// </summary>
    private static bool? TryDetectSolidBody(IModelDoc2 targetDoc)
    {
        try
        {
            if (targetDoc is not IPartDoc part)
            {
                return null;
            }

            object?[]? bodies = part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object?[];
            // A null array from GetBodies2 counts as no body, which is a proven empty result that
            // refuses the extrude. This is different from a thrown read failure, which returns
            // null.
            return bodies is not null && bodies.Length > 0;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The part's measured body extents, or null when the probe yields nothing —
    /// callers then skip the direction check.
    /// </summary>
    private static IReadOnlyList<BodyExtent>? TryCaptureMaterialExtents(IModelDoc2 targetDoc)
    {
        try
        {
            var extents = GeometryStateCapture.CaptureBodyExtents(targetDoc);
            // An empty list is returned as null, so that callers treat "no bodies" and "probe
            // failed" alike and skip the check.
            return extents is { Count: > 0 } ? extents : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The distinct body intervals along one axis — one per body, never a
    /// union, because a reach proof must hold against a single body. A body
    /// with a non-finite read-back contributes nothing.
    /// </summary>
    private static List<(double MinMm, double MaxMm)> MaterialIntervals(
        IReadOnlyList<BodyExtent> extents, int axisIndex)
    {
        var intervals = new List<(double MinMm, double MaxMm)>();
        foreach (BodyExtent extent in extents)
        {
            // A box with fewer than six entries cannot hold min/max pairs, so that body is skipped
            // instead of throwing IndexOutOfRange.
            if (extent.BoxMm.Length < 6)
            {
                continue;
            }

            double min = extent.BoxMm[axisIndex];
            // The box holds three minima followed by three maxima. For example, with axisIndex 2
            // the minimum is at [2] and the maximum at [5].
            double max = extent.BoxMm[axisIndex + 3];
            // A box whose max is less than its min is dropped rather than reordered, so an
            // inverted read-back cannot fake a reach.
            if (double.IsFinite(min) && double.IsFinite(max) && max >= min)
            {
                intervals.Add((min, max));
            }
        }

        return intervals;
    }

    /// <summary>
    /// The strongest reach any single body offers along one axis. <c>Reaches</c>
    /// dominates; <c>Misses</c> survives only when NO body can reach.
    /// </summary>
    private static StandardPlaneConvention.MaterialReach BestReach(
        StandardPlaneConvention.AxisDirection growth,
        double depthMm,
        bool unbounded,
        List<(double MinMm, double MaxMm)> intervals)
    {
        // With no intervals the result is Unknown, and Unknown never triggers a reversal.
        var best = StandardPlaneConvention.MaterialReach.Unknown;
        foreach ((double min, double max) in intervals)
        {
            // Returning on the first Reaches is correct because no other body can downgrade it.
            // Misses replaces Unknown only, so a list holding only Unknowns stays Unknown.
            StandardPlaneConvention.MaterialReach reach = StandardPlaneConvention.ClassifyReach(
                growth, depthMm, unbounded, min, max);
            if (reach == StandardPlaneConvention.MaterialReach.Reaches)
            {
                return reach;
            }

            if (reach == StandardPlaneConvention.MaterialReach.Misses)
            {
                best = reach;
            }
        }

        return best;
    }

    /// <summary>
    /// The overall extent of the bodies along <paramref name="axisIndex"/> in
    /// millimetres — ALONG the growth axis. False when no finite extent is found.
    /// </summary>
    private static bool TryMeasureMaterialSpan(
        IReadOnlyList<BodyExtent> extents, int axisIndex, out double minMm, out double maxMm)
    {
        minMm = 0;
        maxMm = 0;
        try
        {
            double minExtent = double.PositiveInfinity;
            double maxExtent = double.NegativeInfinity;
            foreach (BodyExtent extent in extents)
            {
                if (extent.BoxMm.Length < 6)
                {
                    continue;
                }

                // Axis index 0=X, 1=Y, 2=Z; the box holds the minimum at [i] and the maximum at [i + 3].
                double lo = extent.BoxMm[axisIndex];
                double hi = extent.BoxMm[axisIndex + 3];
                if (!double.IsFinite(lo) || !double.IsFinite(hi))
                {
                    continue;
                }

                // The result is the union over all bodies. For example, one body at 0…10 and
                // another at 30…40 give a span of 0…40 mm.
                if (lo < minExtent) minExtent = lo;
                if (hi > maxExtent) maxExtent = hi;
            }

            // These checks stay at ±infinity when every body was skipped. A non-finite value here
            // means no usable box was found.
            if (!double.IsFinite(minExtent) || !double.IsFinite(maxExtent) || maxExtent < minExtent)
            {
                return false;
            }

            minMm = minExtent;
            maxMm = maxExtent;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only terminating end conditions get a label. Blind and mid-plane pass null to the failure
    /// description.
    /// </summary>
    private static string? TerminatingEndConditionLabel(BossExtrudeEndCondition condition) =>
        condition switch
        {
            BossExtrudeEndCondition.ThroughAll => "through_all",
            BossExtrudeEndCondition.UpToSurface => "up_to_surface",
            BossExtrudeEndCondition.UpToNext => "up_to_next",
            _ => null
        };

    // ── Test hooks ────────────────────────────────────────────────────────────

    public PreconditionResult CheckPreconditionsPublic(BossExtrudeSpec spec) => CheckPreconditions(null, spec);
    /// <summary>
    /// These run with a null document, so only the spec checks are exercised.
    /// </summary>
    public IOperationResult? ValidateSpecPublic(BossExtrudeSpec spec) => ValidateSpec(spec);
}
