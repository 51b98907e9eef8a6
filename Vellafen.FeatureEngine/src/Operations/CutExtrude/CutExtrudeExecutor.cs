/*
 * Runs a SolidWorks cut-extrude as a feature operator: it checks the spec and the active document,
 * turns face selectors into face PIDs, gets a profile sketch, calls FeatureCut4 and reports the
 * cut with topology and parameter readbacks. The profile sketch either comes from the feature tree
 * or is built by CreateSketchFromFace, which opens a sketch on a face and then either draws a
 * centred rectangle or projects the face boundary. An Up to Surface cut whose two faces resolve
 * and measure becomes a blind cut of the measured depth; otherwise it runs natively, trying the
 * component first and then the top document. ExecuteCoreInner writes the instance field
 * _cutAgainstSketchNormal, and SweepSenseOf reads it when the spatial outcome is resolved, so that
 * outcome reflects the direction of the last executed cut.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using IModelDoc2 = SolidWorks.Interop.sldworks.IModelDoc2;

namespace Vellafen.FeatureEngine.Operations.CutExtrude;

/// <summary>
/// Overrides the base operator's hooks for CutExtrudeSpec: the expected effect, the spatial
/// expectation, preconditions, spec validation and execution.
/// </summary>
public sealed class CutExtrudeExecutor : FeatureOperatorBase<CutExtrudeSpec>
{
    /// <summary>
    /// Declares that a successful cut is expected to remove material rather than add it.
    /// </summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.RemovesMaterial;

    /// <summary>
    /// A spatial expectation is declared only for the specs SpatialCheckApplies accepts, so
    /// component cuts, through or up-to cuts and face-derived profiles get none.
    /// </summary>
    protected override bool DeclaresSpatialExpectation(CutExtrudeSpec spec) => SpatialCheckApplies(spec);

    /// <summary>
    /// Describes the region swept under the named feature from the spec's depth, the sweep sense
    /// worked out below and the draft angle.
    /// </summary>
    protected override SpatialExpectation ResolveSpatialOutcome(
        IModelDoc2 doc, CutExtrudeSpec spec, string featureName) =>
        SweptRegionEstimator.TryDescribeSweptRegionUnderFeature(
            doc, featureName, spec.DepthMeters, SweepSenseOf(spec),
            spec.DraftAngleDeg, "create_cut_extrude");

    /// <summary>
    /// Mid-plane cuts sweep about the sketch plane whatever their direction; other end conditions
    /// take their sense from _cutAgainstSketchNormal, which ExecuteCoreInner sets from the flip
    /// flag and updates again if it had to reverse the cut.
    /// </summary>
    private SweepSense SweepSenseOf(CutExtrudeSpec spec)
    {
        if (spec.EndCondition == CutExtrudeEndCondition.MidPlane) return SweepSense.AboutPlane;
        // Example: flipDirection false leaves the field true, giving AgainstNormal; an
        // auto-reversed cut of that spec sets it to false, giving AlongNormal.
        return _cutAgainstSketchNormal ? SweepSense.AgainstNormal : SweepSense.AlongNormal;
    }

    /// <summary>
    /// Pure function of the spec with no document access. Example: Blind, no sketch name, empty
    /// FacePid and FaceSelector, RectWidthMm 0 → true. The same spec with a FacePid set → false. A
    /// ThroughAll spec → false even with a sketch name.
    /// </summary>
    internal static bool SpatialCheckApplies(CutExtrudeSpec spec)
    {
        // Any non-blank component path turns the check off before the end condition is looked at.
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath)) return false;
        // Only the blind and mid-plane end conditions have a depth that is
        // predictable from the spec alone.
        if (spec.EndCondition != CutExtrudeEndCondition.Blind
            && spec.EndCondition != CutExtrudeEndCondition.MidPlane) return false;
        // A named sketch, or the legacy mode with neither a face nor a
        // rectangle, is checked; face-derived profiles are left out.
        return !string.IsNullOrWhiteSpace(spec.SketchName)
            || (string.IsNullOrWhiteSpace(spec.FacePid) && string.IsNullOrWhiteSpace(spec.FaceSelector)
                && spec.RectWidthMm <= 0.0);
    }

    /// <summary>
    /// A null document skips every document check and returns Ok; CheckPreconditionsPublic relies
    /// on this. Otherwise the order is fixed: document kind, then the component-path gate, then the
    /// active-sketch gate for parts only.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, CutExtrudeSpec spec)
    {
        if (doc is not null)
        {
            // Both kinds are read once, because the active-sketch gate below needs the part flag
            // again.
            var docIsPart = DocumentContext.IsPart(doc);
            var docIsAssembly = DocumentContext.IsAssembly(doc);
            if (!docIsPart && !docIsAssembly)
            {
                // Drawings and any other document kind stop here, before any component or sketch
                // checks.
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("create_cut_extrude"),
                    "Open or activate a Part or Assembly document, then retry.");
            }

            // The component-path gate's own result is returned unchanged when it is not met, so
            // its message reaches the caller as written.
            var compGate = DocumentContext.RequireComponentPathInAssembly(
                doc, "create_cut_extrude", spec.ComponentPath, "the cut");
            if (!compGate.IsMet)
                return compGate;

            // ActiveSketch/ActiveFeature are part-window properties; in
            // assembly context the edit happens in the resolved COMPONENT, not
            // in this top document, so a stale top-document sketch must not
            // block the component-target cut.
            if (docIsPart)
            {
                // Applied only to part documents; an assembly skips it, as explained above.
                var sketchGate = DocumentContext.RequireNoActiveSketch(doc, "create_cut_extrude");
                if (!sketchGate.IsMet)
                    return sketchGate;
            }
        }

        // Also reached directly when doc is null, so a probe with no document always passes this
        // stage.
        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Returns null when the spec passes and otherwise the first failing rule as a ValidationFailed
    /// result. The rules run in a fixed order, so a spec that breaks several of them reports only
    /// the earliest.
    /// </summary>
    protected override IOperationResult? ValidateSpec(CutExtrudeSpec spec)
    {
        // Depth is only a meaningful parameter for the two end conditions
        // that define a length. ThroughAll and UpToSurface are driven by the
        // target face, so a stale caller-supplied DepthMeters must not reject them.
        if (spec.EndCondition is CutExtrudeEndCondition.Blind or CutExtrudeEndCondition.MidPlane)
        {
            // NaN fails "<= 0", so IsFinite is what rejects NaN and the infinities. Examples: 0.0
            // and -0.005 are rejected, 0.005 passes. ThroughAll or UpToSurface skip this check
            // entirely.
            if (spec.DepthMeters <= 0 || !double.IsFinite(spec.DepthMeters))
            {
                return OperationResult.ValidationFailed(
                    $"depthMeters must be a positive, finite value for end condition '{spec.EndCondition}'. " +
                    $"Received: {spec.DepthMeters:F6} m.");
            }
        }

        // Either a PID or a selector satisfies this rule; a selector is only resolved later, in
        // ExecuteCoreInner.
        if (spec.EndCondition == CutExtrudeEndCondition.UpToSurface
            && string.IsNullOrWhiteSpace(spec.TargetFacePid)
            && string.IsNullOrWhiteSpace(spec.TargetFaceSelector))
        {
            return OperationResult.ValidationFailed(
                "endCondition='upToSurface' requires 'targetFacePid' or 'targetFaceSelector'. " +
                "Select the termination face in SolidWorks, call get_selection(), and pass " +
                "items[0].pid as targetFacePid — or pass targetFaceSelector (e.g. 'back') to resolve it " +
                "autonomously (Part docs only; in an assembly pass targetFacePid). " +
                "IMPORTANT: facePid (the cut profile face) and targetFacePid (the termination face) must be " +
                "DIFFERENT faces. If you only have the termination face selected, " +
                "first call list_features() to find an existing sketch for the profile, " +
                "or ask the user to select a second (profile) face.");
        }

        // Disjoint-face guard: a cut whose profile face is also its
        // termination face cannot produce a depth.
        if (spec.EndCondition == CutExtrudeEndCondition.UpToSurface
            && !string.IsNullOrWhiteSpace(spec.FacePid)
            && !string.IsNullOrWhiteSpace(spec.TargetFacePid)
            && string.Equals(spec.FacePid, spec.TargetFacePid, StringComparison.Ordinal))
        {
            // Compares only literal PIDs, ordinally, so two PIDs differing in case count as
            // different. A face reached through a selector is compared again after resolution in
            // ExecuteCoreInner.
            return OperationResult.ValidationFailed(
                "facePid and targetFacePid are identical — the cut profile face and the termination " +
                "face cannot be the same. " +
                "facePid = the face FROM which to cut (cut profile source). " +
                "targetFacePid = the face WHERE the cut stops (Up to Surface target). " +
                "For 'cut TO the boss face': use targetFacePid=<boss face PID> and a SEPARATE " +
                "sketchName or facePid for the cut profile (a planar face above the boss, or an existing sketch).");
        }

        // A termination face on another end condition would be ignored and
        // the cut would not stop at it. Refuse instead.
        if (spec.EndCondition != CutExtrudeEndCondition.UpToSurface
            && (!string.IsNullOrWhiteSpace(spec.TargetFacePid)
                || !string.IsNullOrWhiteSpace(spec.TargetFaceSelector)))
        {
            // Catches, for example, a blind cut that was also given targetFaceSelector, which
            // would otherwise cut to the given depth and ignore the face.
            return OperationResult.ValidationFailed(
                $"A termination face was supplied but the end condition resolved to '{spec.EndCondition}', " +
                "which ignores it — the cut would NOT stop at that face. Pass " +
                "endCondition='upToSurface' to cut TO the face, or drop targetFacePid/targetFaceSelector " +
                "if a through/blind cut is what you meant.");
        }

        // DraftAngleDeg contract: finite and inside [0, 89], checked before
        // any sketch mutation or FeatureCut4 call.
        if (!double.IsFinite(spec.DraftAngleDeg) || spec.DraftAngleDeg < 0.0 ||
            spec.DraftAngleDeg > 89.0)
        {
            // Both ends are inclusive: 0 and 89 pass, 89.5 and -0.1 fail, and NaN fails through
            // IsFinite because every comparison with NaN is false.
            return OperationResult.ValidationFailed(
                $"draftAngleDeg {spec.DraftAngleDeg:F1}° must be a finite value " +
                "in range [0, 89].");
        }

        // Null tells the caller that the spec passed every rule.
        return null;
    }

    /// <summary>
    /// Wraps ExecuteCoreInner and adds a "resolvedFace" detail only to a successful concrete
    /// OperationResult whose profile face came from a selector. Refusals and failures are returned
    /// untouched.
    /// </summary>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, CutExtrudeSpec spec)
    {
        FaceResolution? faceRes = null;
        // faceRes stays null unless a faceSelector was resolved for a cut with no sketch name.
        var result = ExecuteCoreInner(doc, spec, out faceRes);
        // When the profile face was resolved from a selector, report which
        // face was picked on the successful result.
        var operationResult = result as OperationResult;
        // Any other IOperationResult implementation is returned as is, because only
        // OperationResult supports WithDetail.
        if (faceRes is null || operationResult is null || !operationResult.Success) return result;

        // The extra warning carries only what the detail itself does not already say.
        return operationResult.WithDetail("resolvedFace", faceRes.ToResultDetail(),
            warning: faceRes.WarningTheDetailDoesNotAlreadyState());
    }

    /// <summary>
    /// Runs the cut in stages: resolve selectors, gate Up to Surface, scope to the component, find
    /// or build the profile sketch, enter the edit-part scope, measure Up to Surface depth, call
    /// FeatureCut4 with retries, then build the result. Each stage may return early with a refusal.
    /// </summary>
    private IOperationResult ExecuteCoreInner(IModelDoc2 doc, CutExtrudeSpec spec, out FaceResolution? faceRes)
    {
        faceRes = null;
        // Without any selector the PIDs are used exactly as given and the spec is not rebuilt.
        if (!string.IsNullOrWhiteSpace(spec.FaceSelector) || !string.IsNullOrWhiteSpace(spec.TargetFaceSelector))
        {
            // Start from the given PIDs so that a selector which is not resolved leaves its field
            // unchanged.
            var resolvedFacePid = spec.FacePid;
            var resolvedTargetFacePid = spec.TargetFacePid;
            // An unnamed cut (no sketchName) builds its profile from the face,
            // so a faceSelector must be resolved to a facePid first.
            if (string.IsNullOrWhiteSpace(spec.SketchName) && !string.IsNullOrWhiteSpace(spec.FaceSelector))
            {
                // When a sketch name is given, FaceSelector is not resolved at all: the profile
                // comes from the sketch and FacePid keeps its given value.
                if (!FaceTargetResolver.TryResolve(doc, spec.FacePid, spec.FaceSelector,
                        "create_cut_extrude", FaceTargetFields.Default, out faceRes, out var refusal))
                    return refusal;
                resolvedFacePid = faceRes.FacePid;
            }
            // A targetFaceSelector resolves the same way, so TargetFacePid is
            // populated before the end-condition check below.
            if (!string.IsNullOrWhiteSpace(spec.TargetFaceSelector))
            {
                // The field pair passed here makes a refusal name targetFaceSelector/targetFacePid
                // instead of the profile fields.
                if (!FaceTargetResolver.TryResolve(doc, spec.TargetFacePid, spec.TargetFaceSelector,
                        "create_cut_extrude", FaceTargetFields.For("targetFaceSelector", "targetFacePid"),
                        out var targetResolution, out var targetRefusal))
                    return targetRefusal;
                resolvedTargetFacePid = targetResolution.FacePid;
            }

            // The with-expression creates a new spec for the rest of this method; the caller's
            // spec object is left unchanged.
            spec = spec with { FacePid = resolvedFacePid, TargetFacePid = resolvedTargetFacePid };
        }

        // ValidateSpec accepted a selector on its own, so this catches a selector that resolved to
        // an empty PID.
        if (spec.EndCondition == CutExtrudeEndCondition.UpToSurface
            && string.IsNullOrWhiteSpace(spec.TargetFacePid))
        {
            return OperationResult.PreconditionFailed(
                "endCondition='upToSurface' has no usable termination face: targetFacePid is empty and " +
                "targetFaceSelector produced no persistent face reference, so the cut would run Up to " +
                "Surface with nothing selected as the termination.",
                "Call locate_face(faceSelector='<direction>') for a fresh targetFacePid, or select the " +
                "termination face → get_selection() → pass items[0].pid as targetFacePid, together with " +
                "facePid (or sketchName) for the cut profile.");
        }

        // Used only to look up the profile sketch and any consumer of it; the cut itself later
        // uses the documents from the edit-part scope.
        var topDoc = doc;
        if (DocumentContext.IsAssembly(doc) && !string.IsNullOrWhiteSpace(spec.ComponentPath))
        {
            // A refusal from the component resolver ends the cut here; a null active document
            // keeps the top document.
            var (_, activeDoc, scopeRefusal) = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath);
            if (scopeRefusal is not null)
                return scopeRefusal;
            if (activeDoc is not null)
                topDoc = activeDoc;
        }

        // A named sketch always wins over facePid; the face is used to build a profile only when
        // no sketch name is given.
        var createSketchFromFace = string.IsNullOrWhiteSpace(spec.SketchName) &&
                                   !string.IsNullOrWhiteSpace(spec.FacePid);

        // sketchName is set either by the tree lookup below or by CreateSketchFromFace, and
        // TryPrepareCutSelection may later replace it with the name it actually selected.
        string? sketchName = null;
        string? profileAutoPickNote = null;

        // Resolve the profile sketch name in the top-level scope, before any
        // Edit Part session begins.
        if (!createSketchFromFace)
        {
            // Returns a refusal, a null name, or a chosen name with an optional note when the
            // sketch was picked automatically.
            var profileChoice = SketchTreeHelper.ResolveProfileSketch(
                topDoc, spec.SketchName, "create_cut_extrude", "cut profile");
            if (profileChoice.Refusal is not null) return profileChoice.Refusal;
            var picked = profileChoice.SketchName;
            if (picked is null)
            {
                // The hint points component cuts at facePid, because a missing top-level sketch
                // there is the usual case.
                var hint = spec.ComponentPath is not null
                    ? $" No top-level sketches found in component '{spec.ComponentPath}'.\n" +
                      "Easiest fix: pass facePid from get_selection() — create_cut_extrude will " +
                      "open a sketch on the face and convert its boundary to the cut profile in " +
                      "one call. Alternative (custom profile): create a sketch on the face via " +
                      "emit_solidworks_macro, then retry with sketchName=<that name>."
                    : " Easiest fix: pass facePid from get_selection() and create_cut_extrude will " +
                      "auto-create the sketch. Alternative: create a sketch first, then call " +
                      "create_cut_extrude.";
                return OperationResult.Error("No sketch found in the feature tree." + hint);
            }

            // Keep the auto-pick note so it can be reported as a warning on success.
            sketchName = picked;
            profileAutoPickNote = profileChoice.AutoPickNote;

            // Refuse a cut whose profile sketch is already consumed by a prior
            // feature: reusing it would re-cut the original profile position.
            if (SketchTreeHelper.TryFindConsumingFeature(topDoc, sketchName, out var consumer))
            {
                return OperationResult.PreconditionFailed(
                    $"Sketch '{sketchName}' is already consumed by feature '{consumer}' and cannot " +
                    "be reused for a cut. A sketch absorbed by an extrude/revolve belongs to that " +
                    "feature; reusing it re-cuts the ORIGINAL profile, not a new hole.",
                    "Create a NEW sketch for this cut (e.g. a centered circle for a center bore) with " +
                    "create_sketch on the target face, then call create_cut_extrude with that new " +
                    "sketch's name.");
            }
        }

        // Disposed when the method exits, so every return path below, including the failure paths,
        // leaves the edit-part scope.
        using var editScope = AssemblyEditPartScope.Enter(
            doc, spec.ComponentPath);
        if (!editScope.Success)
            return editScope.FailureResult!;

        // featDoc receives FeatureCut4 calls; selectionDoc is where sketches and faces are
        // selected, counted and measured. Outside a component edit they may be the same document.
        var featDoc = editScope.TopDoc!;
        var selectionDoc = editScope.TargetDoc!;

        if (createSketchFromFace)
        {
            // Only a positive width or height is converted; zero or negative gives 0.0. Width
            // alone decides, inside CreateSketchFromFace, between drawing a rectangle and
            // projecting the face outline.
            double rectWidthM = spec.RectWidthMm > 0 ? UnitConvert.MmToMeters(spec.RectWidthMm) : 0.0;
            double rectHeightM = spec.RectHeightMm > 0 ? UnitConvert.MmToMeters(spec.RectHeightMm) : 0.0;
            var (createdSketch, skErr) =
                CreateSketchFromFace(featDoc, selectionDoc, spec.FacePid, rectWidthM, rectHeightM);
            if (skErr is not null)
                return skErr;
            // On the face path the sketch exists only from here on, after the edit-part scope was
            // entered.
            sketchName = createdSketch;
        }

        if (string.IsNullOrWhiteSpace(sketchName))
        {
            // The sketch built from FacePid reported success but came back
            // unnamed; there is nothing to select as the profile.
            return OperationResult.SilentFailure(
                "create_cut_extrude reached the cut with no profile sketch: the sketch built from " +
                "facePid reported success but came back unnamed, so there is nothing to select as " +
                "the profile.");
        }

        // These locals hold the Up to Surface measurement. When both faces resolve and a depth can
        // be computed, the cut runs blind with targetOffset as its depth and targetDirectionFlip
        // as its direction.
        var hasTargetFace = false;
        var targetOffset = 0.0;
        var targetDirectionFlip = false;
        string? depthNote = null;
        var directionAutoReversed = false;
        string? targetPlaneGeometryNote = null;
        if (spec.EndCondition == CutExtrudeEndCondition.UpToSurface
            && !string.IsNullOrWhiteSpace(spec.FacePid)
            && !string.IsNullOrWhiteSpace(spec.TargetFacePid))
        {
            // Catches PIDs that became identical only after selector resolution, which
            // ValidateSpec could not see.
            if (string.Equals(spec.FacePid, spec.TargetFacePid, StringComparison.Ordinal))
            {
                targetPlaneGeometryNote =
                    "Up-to-Surface measurement skipped: facePid and targetFacePid are the SAME face. " +
                    "A cut needs two DIFFERENT faces — profile (where it starts) and termination (where it stops).";
            }
            else if (!FacePlaneHelper.TryResolveFace(featDoc, selectionDoc, spec.FacePid, out var profileFace) ||
                     profileFace is null)
            {
                targetPlaneGeometryNote =
                    "Up-to-Surface measurement skipped: profile facePid did not resolve in the active " +
                    "document namespace (face may have changed since selection).";
            }
            else if (!FacePlaneHelper.TryResolveFace(featDoc, selectionDoc, spec.TargetFacePid, out var targetFace) ||
                     targetFace is null)
            {
                targetPlaneGeometryNote =
                    "Up-to-Surface measurement skipped: targetFacePid did not resolve in the active " +
                    "document namespace (face may have changed since selection).";
            }
            else if (FacePlaneHelper.TryComputeBlindDepthToFace(
                         profileFace, targetFace, out targetOffset,
                         out targetDirectionFlip, out depthNote))
            {
                // Only this branch sets hasTargetFace. Every other branch leaves it false and
                // records why in targetPlaneGeometryNote, which appears only in the failure hint
                // if no cut is made.
                hasTargetFace = true;
            }
            else
            {
                targetPlaneGeometryNote = "Up-to-Surface measurement skipped: " + depthNote;
            }
        }
        else if (spec.EndCondition == CutExtrudeEndCondition.UpToSurface)
        {
            // Reached when Up to Surface lacks a profile face, for example when the profile is a
            // named sketch; the cut then runs natively.
            targetPlaneGeometryNote =
                "Up-to-Surface measurement skipped: requires BOTH facePid (profile, the planar face " +
                "hosting the sketch) AND targetFacePid (where the cut stops). Re-select both faces " +
                "and call get_selection().";
        }

        // True only when a component is being edited and the feature and selection documents
        // differ; it decides whether native Up to Surface gets a second attempt on the top
        // document.
        var isComponentTarget = editScope.Component is not null && !ReferenceEquals(featDoc, selectionDoc);

        // Without a measured depth, Up to Surface runs natively with the
        // termination face selected.
        var requireUpToSurfaceNative = spec.EndCondition == CutExtrudeEndCondition.UpToSurface
                                         && !hasTargetFace;

        // Captures the feature count before any attempt. Every success test below reads
        // FeatureWasAdded against this one baseline, not FeatureCut4's return value.
        var featureCountGuard = new FeatureCountGuard(selectionDoc);

        // Capture the body topology BEFORE the cut so the result can name the
        // faces and edges the cut added.
        var topologyBefore = CapturePreMutationTopology(selectionDoc);

        // The plan's Direction1 flag also decides later whether a draft readback is built.
        var cutDraftPlan = ExtrudeDraftPlan.From(
            spec.DraftAngleDeg, spec.DraftInward, false);

        // The scan result becomes FeatureCut4's normal-cut flag, so that flag is set only when a
        // sheet-metal base feature is found.
        var sheetMetalFeatures = SheetMetalBendEdit.SheetMetalFeatureScan.HasBaseFeature(selectionDoc);

        // With a measured depth to the target face the cut runs blind.
        var t1 = hasTargetFace
            ? (int)swEndConditions_e.swEndCondBlind
            : spec.EndCondition switch
            {
                CutExtrudeEndCondition.Blind => (int)swEndConditions_e.swEndCondBlind,
                CutExtrudeEndCondition.ThroughAll => (int)swEndConditions_e.swEndCondThroughAll,
                CutExtrudeEndCondition.ThroughNext => (int)swEndConditions_e.swEndCondThroughNext,
                CutExtrudeEndCondition.UpToSurface => (int)swEndConditions_e.swEndCondUpToSurface,
                CutExtrudeEndCondition.MidPlane => (int)swEndConditions_e.swEndCondMidPlane,
                _ => (int)swEndConditions_e.swEndCondThroughAll
            };
        // A measured Up to Surface cut uses the measured direction and ignores the caller's flag.
        // Any end condition not listed in the switch above runs as Through All.
        var flipDirection = hasTargetFace ? targetDirectionFlip : spec.FlipDirection;
        // Written before the attempts so the spatial check sees the requested direction unless the
        // retry below reverses it.
        _cutAgainstSketchNormal = !flipDirection;
        // With a measured face the depth is the measured offset; otherwise it is derived from the
        // end condition and DepthMeters.
        var d1 = hasTargetFace ? targetOffset : ExtrudeDepthConvention.D1Meters(t1, spec.DepthMeters);

        IFeature? featObj = null;
        string? fcComFault = null;
        OperationResult? featLastFault = null;
        var selectionPrepared = false;

        // Two attempts (component, then top document) only for a native Up to Surface cut in a
        // component; every other cut has a single attempt on the selection document.
        var upToSurfaceAttempts = requireUpToSurfaceNative
            ? BuildUpToSurfaceAttemptOrder(
                isComponentTarget, featDoc, selectionDoc)
            : new UpToSurfaceCutAttempt[]
            {
                new UpToSurfaceCutAttempt(selectionDoc, selectionDoc, PreferTopDocSketch: false)
            };

        foreach (var attempt in upToSurfaceAttempts)
        {
            // The termination face PID is passed only for native Up to Surface; a measured cut
            // runs blind and selects only the sketch.
            if (!TryPrepareCutSelection(
                    attempt, featDoc, selectionDoc, editScope.Component,
                    ref sketchName, requireUpToSurfaceNative ? spec.TargetFacePid : null,
                    out var selectionRefusal, out var attemptAutoPickNote))
            {
                // Only the first refusal is kept; the loop then moves on to the next attempt.
                featLastFault ??= selectionRefusal;
                continue;
            }

            selectionPrepared = true;
            // A note from the earlier tree lookup takes precedence over one from this selection.
            profileAutoPickNote ??= attemptAutoPickNote;

            featObj = InvokeFeatureCut4(
                attempt.FeatDoc, flipDirection, t1, d1, cutDraftPlan,
                spec.FlipSideToCut, sheetMetalFeatures,
                out var attemptFault);
            // Only the first exception text is kept, even if a later call also throws.
            fcComFault ??= attemptFault;

            // Cleared after every call so a stale sketch or face selection cannot feed the next
            // FeatureCut4 call.
            attempt.SelectionDoc.ClearSelection2(true);

            // Each attempt gets one retry with the opposite direction and the same end condition
            // and depth, after the selection is rebuilt.
            if (!featureCountGuard.FeatureWasAdded)
            {
                // Re-select and retry once in the opposite direction.
                if (TryPrepareCutSelection(
                        attempt, featDoc, selectionDoc, editScope.Component,
                        ref sketchName, requireUpToSurfaceNative ? spec.TargetFacePid : null,
                        out _, out _))
                {
                    featObj = InvokeFeatureCut4(
                        attempt.FeatDoc, !flipDirection, t1, d1, cutDraftPlan,
                        spec.FlipSideToCut, sheetMetalFeatures,
                        out var reattemptFault);
                    fcComFault ??= reattemptFault;
                    attempt.SelectionDoc.ClearSelection2(true);
                    if (featureCountGuard.FeatureWasAdded)
                    {
                        // Flipping again made the cut with !flipDirection, so the field now
                        // records that the cut runs along the sketch normal when flipDirection was
                        // false.
                        directionAutoReversed = true;
                        // Record the direction that actually removed material.
                        _cutAgainstSketchNormal = flipDirection;
                    }
                }
            }

            // The first attempt that adds a feature ends the loop, so the top-document attempt
            // runs only if the component attempt failed in both directions.
            if (featureCountGuard.FeatureWasAdded)
                break;
        }

        // A selection refusal is returned only when no attempt got as far as FeatureCut4;
        // otherwise the no-material messages below apply.
        if (!selectionPrepared && featLastFault is not null)
            return featLastFault;

        // Nothing was added in any attempt or direction. A captured exception is reported as an
        // API error; otherwise the profile is treated as missing the solid.
        if (!featureCountGuard.FeatureWasAdded)
        {
            var upToSurfaceHint = "";
            if (spec.EndCondition == CutExtrudeEndCondition.UpToSurface)
            {
                // The geometry note is included only for Up to Surface cuts and falls back to a
                // fixed phrase when no measurement was tried.
                upToSurfaceHint =
                    " Up-to-Surface specifics: " +
                    (targetPlaneGeometryNote ?? "geometric fallback was not triggered.") +
                    "\n\nREQUIRED NEXT ACTION: STOP retrying create_cut_extrude. Reply to the user with a " +
                    "clear message that quotes the geometry above (the two face centroids) and asks " +
                    "them to re-select two faces at DIFFERENT heights. Example reply: \"I can't " +
                    "make 'cut to the top face of the boss' work with the current selection — " +
                    "both faces you picked are on the same plane (Z = X mm), so there's no " +
                    "cut depth to compute. " +
                    "Please Ctrl-click two faces at different heights: (1) a face ABOVE the boss as the " +
                    "profile, and (2) the boss top as the termination. Then say 'try again'.\" " +
                    "Then output [ANSWER] — do NOT call any more tools this turn. ABSOLUTELY DO NOT recover by calling " +
                    "create_cut_extrude(endCondition='blind', depthMm=<guess>) — that silently " +
                    "substitutes a wrong-depth cut for the user's 'cut to face X' intent.";
            }

            // Takes precedence over the no-material message, because an exception means
            // FeatureCut4 did not complete.
            if (fcComFault is not null)
                return OperationResult.Error(
                    $"FeatureCut4 threw for sketch '{sketchName}': {fcComFault}. No cut was attempted past that " +
                    "point, so nothing here says the profile is in the wrong place — the API call itself failed. " +
                    "A stale selection, a component-scope mismatch, or an open PropertyManager page produces this. " +
                    "Re-select the profile and retry; if it repeats, the sketch reference is the thing to inspect.");

            return OperationResult.SilentFailure(
                $"FeatureCut4 removed no material for sketch '{sketchName}' in EITHER direction, " +
                "so the profile does not overlap the solid — most likely it is in the wrong place, not " +
                "the wrong shape. The sketch itself may be perfectly valid. Check WHERE the material is " +
                "before re-authoring anything: call get_mass_properties (its bodies[].extentsMm gives " +
                "each solid's real extents) or get_body_topology, and compare that to your sketch plane " +
                "and profile coordinates. A part whose footprint came from a 'top' sketch lives in " +
                "NEGATIVE Z, so a profile drawn at positive Z cuts empty space. Only if the placement " +
                "checks out are these worth checking: the sketch is not fully closed (open segments " +
                "prevent a solid cut), the profile self-intersects, or the sketch is still in edit mode. " +
                "If the sketch contains only circles (hole pattern), do NOT call create_boss_extrude — " +
                "retry create_cut_extrude(endCondition='through_all') or create_hole_wizard with " +
                "positionXMm/positionYMm. After fillets/rebuilds, call locate_face and pass a fresh " +
                "facePid before hole steps." +
                upToSurfaceHint);
        }

        // Falls back from the returned feature, to the new feature the guard finds, to a fixed
        // label when neither yields a name.
        var featureName = featObj?.Name ?? featureCountGuard.FindNewFeatureName() ?? "Cut-Extrude";
        // Labelled from the requested end condition, not t1, so a measured cut still reads as Up
        // to Surface. Example: a 0.0125 m offset with no depth note shows "12.50 mm measured"; a
        // 0.020 m mid-plane depth shows "20 mm total".
        var endCondLabel = spec.EndCondition switch
        {
            CutExtrudeEndCondition.ThroughAll => " (Through All)",
            CutExtrudeEndCondition.UpToSurface => hasTargetFace
                ? " (Up to Surface — " + (depthNote ?? $"{UnitConvert.MetersToMm(targetOffset):F2} mm measured") + ")"
                : " (Up to Surface — native API)",
            CutExtrudeEndCondition.MidPlane => $" (Mid Plane — symmetric, {UnitConvert.MetersToMm(spec.DepthMeters):F0} mm total)",
            _ => $" ({UnitConvert.MetersToMm(spec.DepthMeters):F0} mm)"
        };
        // The auto-reverse text replaces the plain "direction reversed" label whenever the retry
        // produced the cut.
        var flipLabel = directionAutoReversed
            ? " [direction AUTO-REVERSED — the direction you asked for removed no material, so the cut was made from the other side. On a standard plane a cut drives AGAINST the plane normal (front→−Z, top→−Y, right→−X); pass flipDirection=true yourself to aim the other way]"
            : (spec.FlipDirection ? " [direction reversed]" : "");
        var componentSuffix = spec.ComponentPath is { } cp
            ? $" on component '{cp}'"
            : "";
        var sketchPhrase = createSketchFromFace
            ? $"auto-created sketch '{sketchName}' (face boundary projected via ConvertEntities)"
            : $"sketch '{sketchName}'";

        // Compared against the snapshot taken before the first FeatureCut4 call, so it covers
        // whichever attempt succeeded.
        var cutTopology = BodyTopologyHelper.Diff(selectionDoc, topologyBefore);

        var messages = new List<string>();
        if (profileAutoPickNote is not null) messages.Add(profileAutoPickNote);

        // FeatureCountDelta comes from the same guard baseline, and the auto-pick note, if any, is
        // the only warning.
        var cutResult = new OperationResult
        {
            Success = true,
            FeatureName = featureName,
            FeatureCountDelta = featureCountGuard.Delta,
            Warnings = messages,
            UserFacingMessage = $"Cut-Extrude **{featureName}** created from {sketchPhrase}{endCondLabel}{flipLabel}{componentSuffix}."
        };

        // The face and edge details are added only when the diff found something.
        if (cutTopology.HasAny)
        {
            cutResult = cutResult
                .WithDetail("createdFaces", cutTopology.CreatedFacesForResult, warning: null)
                .WithDetail("createdEdges", cutTopology.CreatedEdgesForResult, warning: null);
        }

        // A 32-hex-digit id with no hyphens that ties the depth and draft readbacks to one
        // receipt.
        var cutOpId = System.Guid.NewGuid().ToString("N");
        var cutEvidence = new List<VerificationEvidence>();
        // A null readback is skipped, leaving that parameter without evidence.
        var cutDepthReadback = ExtrudeDepthReadback.TryBuild(
            featObj, t1, d1, cutOpId, spec.ComponentPath, "create_cut_extrude", true);
        if (cutDepthReadback is not null)
            cutEvidence.Add(cutDepthReadback);

        // The draft readback is built only when the plan drafts direction 1.
        if (cutDraftPlan.Direction1)
        {
            var cutDraftReadback = ExtrudeShapeReadback.TryBuildDraft(
                featObj, spec.DraftAngleDeg, spec.DraftInward, true,
                cutOpId, spec.ComponentPath, "create_cut_extrude");
            if (cutDraftReadback is not null)
                cutEvidence.Add(cutDraftReadback);
        }

        // Without any evidence the plain result is returned with no receipt.
        return cutEvidence.Count == 0
            ? cutResult
            : CommittedParameterReadback.AttachReceipt(cutResult, "create_cut_extrude", MutationIntent.Create,
                spec.ComponentPath, featureName, cutOpId, cutEvidence);
    }

    /// <summary>Expose the validation results so a probe can
    /// run the same gates the production path runs — without
    /// standing up a live SOLIDWORKS instance</summary>
    public PreconditionResult CheckPreconditionsPublic(CutExtrudeSpec spec)
        => CheckPreconditions(doc: null!, spec);

    /// <summary>
    /// Runs the same spec rules as production, so a probe sees the same first failure message.
    /// </summary>
    public IOperationResult? ValidateSpecPublic(CutExtrudeSpec spec)
        => ValidateSpec(spec);

    /// <summary>
    /// Per-instance state: ExecuteCoreInner writes it and SweepSenseOf reads it. It starts true,
    /// which matches an unflipped cut.
    /// </summary>
    private bool _cutAgainstSketchNormal = true;

    /// <summary>Targets that may receive FeatureCut4, in preference order.</summary>
    private readonly record struct UpToSurfaceCutAttempt(
        IModelDoc2 FeatDoc,
        IModelDoc2 SelectionDoc,
        bool PreferTopDocSketch,
        string? Note = null);

    /// <summary>
    /// The parameter names differ from the call site: topDoc is featDoc and targetDoc is
    /// selectionDoc. Each attempt selects and cuts in one document, never across two.
    /// </summary>
    private static UpToSurfaceCutAttempt[] BuildUpToSurfaceAttemptOrder(
        bool assemblyContext,
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc)
    {
        // Outside a component edit a single attempt on the target document is enough.
        if (!assemblyContext)
        {
            return [
                new UpToSurfaceCutAttempt(targetDoc, targetDoc, PreferTopDocSketch: false)
            ];
        }

        // In assembly context the target component is tried first, then the
        // top document.
        return [
            new UpToSurfaceCutAttempt(
                targetDoc,
                targetDoc,
                PreferTopDocSketch: false,
                Note: "targetDoc Up-to-Surface"),
            new UpToSurfaceCutAttempt(
                topDoc,
                topDoc,
                PreferTopDocSketch: true,
                Note: "topDoc Up-to-Surface"),
        ];
    }

    /// <summary>
    /// Clear selection, resolve the profile sketch in the attempt document,
    /// then optionally add the termination face mark for Up to Surface.
    /// </summary>
    private static bool TryPrepareCutSelection(
        UpToSurfaceCutAttempt attempt,
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        ref string? sketchName,
        string? targetFacePid,
        out OperationResult? refusal,
        out string? autoPickNote)
    {
        // The sketch goes in with mark 0 replacing the selection, and the face with mark 1
        // appended; FeatureCut4 reads them by those marks.
        refusal = null;
        attempt.SelectionDoc.ClearSelection2(true);

        // Select the named sketch, or fall back to the model's actual sketches
        // when the name does not resolve.
        var choice = SketchTreeHelper.SelectNamedSketch(
            sketchName,
            () => CollectSketchNames(targetDoc),
            candidate => TrySelectSketchForCut(
                topDoc, targetDoc, component, candidate,
                mark: 0, append: false, attempt.PreferTopDocSketch),
            "create_cut_extrude",
            "cut profile");
        // The ref sketchName is updated to the name actually selected, so the retry and the
        // messages use the same sketch.
        autoPickNote = choice.AutoPickNote;
        var resolved = choice.SketchName;
        if (resolved is null)
        {
            refusal = choice.Refusal!;
            return false;
        }
        sketchName = resolved;

        // Blind, through and measured cuts need only the sketch.
        if (string.IsNullOrWhiteSpace(targetFacePid))
            return true;

        // Tried in the attempt's own document first, then in the top document if that is a
        // different document.
        var facesSelected = FacePidSelector.TrySelectFace(
            attempt.SelectionDoc, targetFacePid, append: true, mark: 1);
        if (!facesSelected && !ReferenceEquals(topDoc, targetDoc))
        {
            facesSelected = FacePidSelector.TrySelectFace(
                topDoc, targetFacePid, append: true, mark: 1);
        }

        if (!facesSelected)
        {
            // Leaves the sketch selected; the caller clears the selection before the next attempt.
            refusal = OperationResult.PreconditionFailed(
                "Could not select the termination face (targetFacePid) with mark=1 for Up to Surface.",
                "Re-select the termination face, call get_selection(), and pass items[0].pid as targetFacePid.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns null with the exception text on a throw, and may also return null without one. The
    /// caller decides success from FeatureCountGuard, not from this return value.
    /// </summary>
    private static IFeature? InvokeFeatureCut4(
        IModelDoc2 featDoc,
        bool flipDirection,
        int t1,
        double d1,
        ExtrudeDraftPlan cutDraftPlan,
        bool flipSideToCut,
        bool normalCut,
        out string? comFault)
    {
        comFault = null;
        var fm = featDoc.FeatureManager;
        // Geometry optimisation is switched off for every cut made here.
        const bool optimizeGeometry = false;
        try
        {
            // Only direction 1 is configured: direction 2 is blind with zero depth and no draft,
            // and the cut starts at the sketch plane with zero offset.
            return fm.FeatureCut4(
                true, flipSideToCut, flipDirection,
                t1, (int)swEndConditions_e.swEndCondBlind,
                d1, 0.0,
                cutDraftPlan.Direction1, false,
                cutDraftPlan.Outward, false,
                cutDraftPlan.Angle1Radians, 0.0,
                false, false,
                false, false,
                normalCut,
                true, true,
                false, false, false,
                (int)swStartConditions_e.swStartSketchPlane,
                0.0,
                false,
                optimizeGeometry);
        }
        catch (Exception ex)
        {
            // Remember WHY the call failed instead of returning a bare
            // null the caller renders as a generic "no cut occurred".
            comFault = $"{ex.GetType().Name}: {ex.Message}";
            // The null return leads the caller to try the opposite direction before reporting the
            // fault.
            return null;
        }
    }

    /// <summary>
    /// Selects a sketch by name for the cut. With <paramref name="preferTopDoc"/> in
    /// assembly context the top document is tried first, with the component-qualified
    /// name and then the bare name; the target document is tried last.
    /// </summary>
    private static bool TrySelectSketchForCut(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        string sketchName,
        int mark,
        bool append,
        bool preferTopDoc)
    {
        // Strip a FeatureManager status glyph so the exact-name selection can match.
        var bareName = StripSwStatusPrefix(sketchName);

        // Both a component and distinct documents are needed before the top-document lookups are
        // used.
        var assemblyContext = component is not null && !ReferenceEquals(topDoc, targetDoc);

        // The top document is tried only in assembly context with preferTopDoc set; otherwise only
        // the target document is searched.
        if (preferTopDoc && assemblyContext)
        {
            // A null qualified name skips straight to the bare-name lookup.
            var topFeatureName = ComponentFeatureName.Qualify(bareName, component!);
            if (topFeatureName is not null)
            {
                try
                {
                    // Any exception is swallowed so the next candidate is still tried.
                    if (topDoc.Extension.SelectByID2(
                            topFeatureName, "SKETCH", 0.0, 0.0, 0.0, append, mark, null, 0))
                        return true;
                }
                catch { /* best effort */ }
            }

            try
            {
                if (topDoc.Extension.SelectByID2(
                        bareName, "SKETCH", 0.0, 0.0, 0.0, append, mark, null, 0))
                    return true;
            }
            catch { /* best effort */ }
        }

        try
        {
            // The target-document lookup is the last resort, and its result, or false on an
            // exception, is final.
            return targetDoc.Extension.SelectByID2(
                bareName, "SKETCH", 0.0, 0.0, 0.0, append, mark, null, 0);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Measures the face centre in model space and maps it into the active
    /// sketch's coordinates. On failure <paramref name="blocker"/> says why.
    /// </summary>
    private static bool TryFaceCentreInSketch(
        IModelDoc2 topDoc,
        ISketchManager sketchMgr,
        string facePid,
        out SketchPointM centre,
        out string blocker)
    {
        // centre is always assigned, so callers get the origin on failure and must check the
        // return value.
        centre = SketchPointM.Origin;
        if (!FaceMetrics.TryGetCenterModelM(topDoc, facePid, out var centreModel))
        {
            blocker = "the face could not be measured through its facePid.";
            return false;
        }

        // Reads the frame of the currently active sketch, so this must run while the new sketch is
        // still open.
        var frame = SketchDatum.TryReadFrame(sketchMgr.ActiveSketch);
        if (frame is not { } sketchFrame)
        {
            blocker = "the new sketch's coordinate frame (ISketch.ModelToSketchTransform) could not be read.";
            return false;
        }

        centre = SketchDatum.ModelToSketch(sketchFrame, centreModel);
        // The out parameter must be assigned; an empty blocker means success.
        blocker = "";
        return true;
    }

    /// <summary>
    /// Resolves the supplied <paramref name="facePid"/> on the active document,
    /// places the selection on it, then calls InsertSketch(true) to open a sketch
    /// on that face. Returns the captured sketch name on success, or an error result.
    /// </summary>
    private static (string? name, IOperationResult? error) CreateSketchFromFace(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        string facePid,
        double rectWidthM = 0.0,
        double rectHeightM = 0.0)
    {
        // Capture existing sketch names so the after-snapshot can isolate the
        // newly-created entry.
        var sketchesBefore = new HashSet<string>(
            CollectSketchNames(targetDoc), StringComparer.Ordinal);

        // Select the target face. SketchManager.InsertSketch then opens a sketch
        // on that face.
        topDoc.ClearSelection2(true);

        // Uses mark 0 without appending, so the face is the only selection when InsertSketch runs.
        if (!FacePidSelector.TrySelectFace(topDoc, facePid, append: false, mark: 0))
        {
            return (null, OperationResult.Error(
                "Could not resolve the supplied facePid in the active document. " +
                "Re-select the face in SolidWorks (get_selection captures a fresh PID), " +
                "then retry create_cut_extrude with the new facePid."));
        }

        var sketchMgr = topDoc.SketchManager;

        // InsertSketch(true) OPENS edit mode on the new sketch. We then project the
        // face boundary into the sketch and exit via InsertSketch(true) again so the
        // sketch is committed and its FeatureTree entry is visible to the next
        // SelectByID2 lookup.
        try
        {
            // No sketch is open yet if this throws, so the failure path only clears the selection.
            sketchMgr.InsertSketch(true);
        }
        catch (Exception ex)
        {
            try { topDoc.ClearSelection2(true); } catch { /* best effort */ }
            return (null, OperationResult.Error(
                $"InsertSketch threw while opening a sketch on the selected face: {ex.Message}. " +
                "The face may be non-planar or otherwise unsuitable as a sketch plane."));
        }

        var activeSketch = sketchMgr.ActiveSketch;
        // The face did not host a sketch; nothing is open to close.
        if (activeSketch is null)
        {
            try { topDoc.ClearSelection2(true); } catch { /* best effort */ }
            return (null, OperationResult.PreconditionFailed(
                "InsertSketch did not open a sketch on the face. SolidWorks requires a planar face " +
                "(or reference plane) as the sketch base.",
                "Select a planar face — curved/cylindrical faces cannot host a 2D sketch."));
        }

        string? capturedName = null;
        try
        {
            // The name may stay null; the before/after diff then finds the sketch without it.
            var activeFeature = activeSketch as SolidWorks.Interop.sldworks.IFeature;
            if (activeFeature is not null) capturedName = activeFeature.Name;
        }
        catch { /* best effort */ }

        var edgeProjected = false;

        // Rectangular cut path: draw a width x height rectangle centred on the
        // face instead of projecting the face outline.
        if (rectWidthM > 0.0)
        {
            // Before returning, the open sketch is closed with InsertSketch(true) so the document
            // is not left in sketch edit.
            if (!TryFaceCentreInSketch(topDoc, sketchMgr, facePid, out var centre, out var blocker))
            {
                try { sketchMgr.InsertSketch(true); } catch { /* best effort */ }
                return (null, OperationResult.PreconditionFailed(
                    "A rectangular cut must be centred in the face it is cut into, and that centre could not be " +
                    "established: " + blocker + " Nothing was drawn, rather than drawing the pocket at the model " +
                    "origin projected onto the face — on any part not modelled about its origin those are " +
                    "different places, and the pocket would have landed somewhere nobody asked for.",
                    "Pass an existing sketch as the profile (sketchName), or use facePid alone to cut the whole face outline."));
            }

            try
            {
                // RectangleCorner passes half of each size to Plus. Example: width 0.020 m and
                // height 0.010 m give an offset of (0.010, 0.005) from the face centre.
                var corner = RectangleCorner(centre, rectWidthM, rectHeightM);
                // The rectangle is drawn inside this scope, which is disposed right after the
                // call.
                using (SketchDbCapture.AtExactCoordinates(SwApplicationContext.Current, sketchMgr))
                {
                    // Centre then corner, both on the sketch plane at z = 0 in sketch coordinates.
                    sketchMgr.CreateCenterRectangle(
                        centre.XM, centre.YM, 0.0,
                        corner.XM, corner.YM, 0.0);
                }
            }
            catch (Exception ex)
            {
                try { sketchMgr.InsertSketch(true); } catch { /* best effort */ }
                return (null, OperationResult.Error(
                    $"CreateCenterRectangle threw while drawing the rectangle profile: {ex.Message}"));
            }

            // Clearing before the closing InsertSketch keeps the face selection out of the closing
            // call.
            topDoc.ClearSelection2(true);

            // Exit the rectangle-sketch edit BEFORE resolving its name, so the
            // snapshot diff can see the committed sketch.
            try
            {
                sketchMgr.InsertSketch(true);
            }
            catch (Exception ex)
            {
                return (null, OperationResult.Error(
                    $"Failed to exit the rectangle sketch via InsertSketch: {ex.Message}"));
            }

            // A blank result means no new sketch was found; the caller gets an error and no cut is
            // tried.
            var resolvedName = ResolveNewSketchName(capturedName, sketchesBefore, targetDoc, topDoc);
            if (string.IsNullOrWhiteSpace(resolvedName))
            {
                return (null, OperationResult.Error(
                    $"CreateCenterRectangle({UnitConvert.MetersToMm(rectWidthM):F1} mm × " +
                    $"{UnitConvert.MetersToMm(rectHeightM):F1} mm) produced no sketch segments, " +
                    "or the sketch was not found in the feature tree. " +
                    "The dimensions may be degenerate or the sketch plane may be invalid."));
            }
            return (resolvedName, null);
        }

        // Only the projection path reaches here; the rectangle path has already returned.
        topDoc.ClearSelection2(true);

        // Reselect the face before SketchUseEdge3 — the selection was cleared
        // above, and SketchUseEdge3 needs the face selected.
        if (!FacePidSelector.TrySelectFace(topDoc, facePid, append: false, mark: 0))
        {
            try { sketchMgr.InsertSketch(true); } catch { /* best effort */ }
            return (null, OperationResult.Error(
                "Could not re-select the face after opening the sketch (PID resolution failed in the " +
                "in-context document). The face PID may have been invalidated by the Edit Part " +
                "transition. Retry by re-selecting the face in SolidWorks and calling get_selection again."));
        }

        // Project the face boundary into the sketch. If SketchUseEdge3 fails or
        // throws, fall back to ConvertEntities and check that segments exist.
        Exception? suSuppressedThrow = null;
        // An exception is kept instead of rethrown, so the ConvertEntities fallback still runs and
        // can report it.
        try { edgeProjected = sketchMgr.SketchUseEdge3(true, true); }
        catch (Exception ex) { suSuppressedThrow = ex; }

        if (!edgeProjected)
        {
            try
            {
                // Success is judged by whether the sketch now has segments, not by the call
                // itself.
                sketchMgr.ConvertEntities();
                edgeProjected = ActiveSketchHasSegments(sketchMgr);
            }
            catch (Exception ex3)
            {
                // Closes the open sketch before returning, so a failed projection does not leave
                // sketch edit active.
                try { sketchMgr.InsertSketch(true); } catch { /* best effort */ }
                var suReason = suSuppressedThrow is not null
                    ? $" (SketchUseEdge3 threw: {suSuppressedThrow.Message})."
                    : "";
                return (null, OperationResult.Error(
                    $"Both SketchUseEdge3 and ConvertEntities failed to project the face boundary into " +
                    $"the sketch: {ex3.Message}{suReason}"));
            }
        }

        // Reached when neither call threw but no segments exist; reported as a silent failure, not
        // an error.
        if (!edgeProjected)
        {
            try { sketchMgr.InsertSketch(true); } catch { /* best effort */ }
            return (null, OperationResult.SilentFailure(
                "The face boundary could not be projected into the sketch plane. " +
                "This usually means the face is non-planar, degenerate, or too small relative to model tolerance. " +
                "Alternative: emit_solidworks_macro to draw a custom profile, then retry create_cut_extrude with sketchName=<that name>."));
        }

        topDoc.ClearSelection2(true);

        // Exit the auto-created sketch edit so the FeatureTree entry is committed
        // and SelectByID2-by-name lookups succeed.
        try
        {
            // The sketch is closed here so the name diff and the later SelectByID2 lookups can
            // find it.
            sketchMgr.InsertSketch(true);
        }
        catch (Exception ex)
        {
            return (null, OperationResult.Error(
                $"Failed to exit the auto-created sketch via InsertSketch: {ex.Message}"));
        }

        // Resolve the newly-created sketch with the before/after snapshot diff.
        var newSketchName = ResolveNewSketchName(capturedName, sketchesBefore, targetDoc, topDoc);
        // The sketch might still exist under a name the diff did not find; the cut is not tried in
        // that case.
        if (string.IsNullOrWhiteSpace(newSketchName))
        {
            return (null, OperationResult.Error(
                "Sketch was created from the face but no new top-level sketch was found in the feature tree " +
                "afterward. The sketch may have been auto-consumed or rolled back. " +
                "Workaround: emit_solidworks_macro to create the sketch manually, then call create_cut_extrude with sketchName."));
        }
        return (newSketchName, null);
    }

    /// <summary>Finds the sketch that was added since <paramref name="sketchesBefore"/> was captured.</summary>
    private static string? ResolveNewSketchName(
        string? capturedName,
        HashSet<string> sketchesBefore,
        IModelDoc2 targetDoc,
        IModelDoc2 topDoc)
    {
        // Passes the captured name, the pre-creation set and both documents unchanged to the
        // shared helper.
        return SketchTreeHelper.ResolveNewSketchName(capturedName, sketchesBefore, targetDoc, topDoc);
    }

    /// <summary>
    /// Used only to judge whether ConvertEntities produced any profile.
    /// </summary>
    private static bool ActiveSketchHasSegments(ISketchManager sketchMgr)
        => SketchTreeHelper.ActiveSketchHasSegments(sketchMgr);

    /// <summary>Delegates to the shared SketchTreeHelper.</summary>
    private static string StripSwStatusPrefix(string name) => SketchTreeHelper.StripSwStatusPrefix(name);

    /// <summary>
    /// Feeds both the pre-creation snapshot and the fallback candidate list when a named sketch
    /// cannot be selected.
    /// </summary>
    private static List<string> CollectSketchNames(IModelDoc2 doc)
        => SketchTreeHelper.CollectSketchNames(doc);

    /// <summary>
    /// The corner of a rectangle centred on <paramref name="centre"/> — half the
    /// width along X, half the height along Y.
    /// </summary>
    internal static SketchPointM RectangleCorner(SketchPointM centre, double widthM, double heightM)
        => centre.Plus(new SketchPointM(widthM / 2.0, heightM / 2.0));
}
