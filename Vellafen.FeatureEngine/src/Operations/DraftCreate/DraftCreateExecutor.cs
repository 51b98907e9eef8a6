using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.DraftCreate;

/// <summary>
/// Executor for create_draft.
///
/// Creates a native SolidWorks neutral-plane or parting-line draft via
/// <c>IFeatureManager.InsertMultiFaceDraft</c>.
///
/// Selection:
///   The neutral face (taken from the selection, or named by pid/selector) is
///   re-selected with Mark=1. With explicit propagation (propagationType=0) the
///   other selected faces are re-selected with Mark=2.
///
/// Parting-line draft:
///   The reference face goes in with Mark=1 and the parting-line edges follow
///   with Mark=4, then InsertMultiFaceDraft is called with isParting=true.
/// </summary>
public sealed class DraftCreateExecutor : FeatureOperatorBase<DraftCreateSpec>
{
    /// <summary>
    /// Tolerance for comparing the read-back draft angle with the requested one; a difference above
    /// 1e-6 rad raises the angle-mismatch warning.
    /// </summary>
    private const double DraftAngleToleranceRadians = 1e-06;
    /// <summary>
    /// Selection-type codes compared against GetSelectedObjectType3; only faces (2) and edges (1)
    /// are collected, and every other selected item is ignored.
    /// </summary>
    private const int SwSelFaces = 2;
    private const int SwSelEdges = 1;

    protected override GeometricEffect ExpectedEffect =>
        GeometricEffect.ChangesTopology;

    // ── Precondition ─────────────────────────────────────────────────────

    /// <summary>
    /// The current selection must include at least 1 face, or — when no face is
    /// selected — a face named by spec (NeutralFacePid/NeutralFaceSelector).
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, DraftCreateSpec spec)
    {
        if (doc != null)
        {
            var isPart = DocumentContext.IsPart(doc);
            var isAssembly = DocumentContext.IsAssembly(doc);
            if (!isPart && !isAssembly)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("create_draft") +
                    " Open a Part (.sldprt) or Assembly (.sldasm) and try again.",
                    "Open or activate a Part or Assembly document, then retry.");
            }

            // In an assembly the new feature is created inside a component; check the
            // component path first.
            var rollback = DocumentContext.RequireComponentPathInAssembly(
                doc, "create_draft", spec.ComponentPath, "the new draft feature");
            if (!rollback.IsMet) return rollback;

            // An open sketch has a private selection namespace where ordinary face picks read
            // back zero and selection writes are ignored — a neutral face "selected" in the
            // main namespace would be silently discarded and fall through to the
            // no-face-selected error below.
            var dnr = DocumentContext.RequireNoActiveSketch(doc, "create_draft");
            if (!dnr.IsMet) return dnr;

            // An explicit neutral face needs no selection state at all.
            var namedFace = !string.IsNullOrWhiteSpace(spec.NeutralFacePid) ||
                            !string.IsNullOrWhiteSpace(spec.NeutralFaceSelector);

            try
            {
                var selMgr = doc.SelectionManager as ISelectionMgr;
                // A named face skips the selection scan entirely, and so does a missing selection
                // manager; Execute still fails later if it ends up with no face.
                if (selMgr != null && !namedFace)
                {
                    // Scan every selected item for a face — the face need not be item 1.
                    int count = selMgr.GetSelectedObjectCount2(-1);
                    // Index -1 counts the selection across all marks, so a face picked with any
                    // mark counts here.
                    if (count == 0)
                    {
                        return PreconditionResult.Fail(
                            "create_draft was called with no neutral face: nothing is selected and neither " +
                            "neutralFaceSelector nor neutralFacePid was supplied. Name the neutral face in the " +
                            "call — the tool resolves it itself.",
                            "Retry create_draft with neutralFaceSelector='top' (or bottom/front/back/left/right/" +
                            "largest), or neutralFacePid from locate_face. Do not ask the user to click.");
                    }

                    bool hasFace = false;
                    // Selection indices are 1-based, so the loop runs from 1 to count inclusive.
                    for (int i = 1; i <= count; i++)
                    {
                        if (selMgr.GetSelectedObjectType3(i, -1) == SwSelFaces)
                        { hasFace = true; break; }
                    }

                    if (!hasFace)
                    {
                        return PreconditionResult.Fail(
                            "create_draft needs a neutral FACE and the current selection contains none. Name " +
                            "it in the call rather than relying on the selection.",
                            "Retry create_draft with neutralFaceSelector='top' (or another direction/'largest'), " +
                            "or neutralFacePid from locate_face. Do not ask the user to click.");
                    }
                }
            }
            catch
            {
                // COM probe failure — proceed; Execute will handle.
            }
        }
        // A null doc (the unit-test seam) passes without any check, so the document-level rules
        // are only enforced when a real document is given.
        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(DraftCreateSpec spec)
    {
        // Zero and negative angles are both refused; FlipDirection, not the sign, reverses the
        // pull.
        if (spec.AngleRadians <= 0.0)
            return OperationResult.ValidationFailed(
                $"Draft angle must be greater than zero (got {UnitConvert.RadiansToDegrees(spec.AngleRadians):F2}°). " +
                "Provide angleDeg > 0.");

        // The 0–4 range matches the propagation names in the message; the value is passed to
        // InsertMultiFaceDraft unchanged.
        if (spec.PropagationType < 0 || spec.PropagationType > 4)
            return OperationResult.ValidationFailed(
                $"propagationType must be 0–4 (got {spec.PropagationType}). " +
                "Valid values: 0=explicit, 1=tangent, 2=all, 3=inner, 4=outer.");

        return null;
    }

    /// <summary>Test seam: exposes CheckPreconditions for unit tests.</summary>
    public PreconditionResult CheckPreconditionsPublic(DraftCreateSpec spec) => CheckPreconditions(null, spec);

    /// <summary>Test seam: exposes ValidateSpec for unit tests.</summary>
    public IOperationResult? ValidateSpecPublic(DraftCreateSpec spec) => ValidateSpec(spec);

    // ── Execute core ─────────────────────────────────────────────────────

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, DraftCreateSpec spec)
    {
        // This reads the selection of the active document, before any Edit-Part scope is entered;
        // the re-selection further down goes through the target's own selection manager.
        var selMgr = (ISelectionMgr)doc.SelectionManager;
        int count = selMgr.GetSelectedObjectCount2(-1);

        // Collect IFace2 / IEdge entities and their COM objects. Faces go to
        // the neutral-face bucket; edges go to the parting-line bucket.
        var faces = new List<(object com, IEntity? ent)>();
        var edges = new List<(object com, IEntity? ent)>();
        for (int i = 1; i <= count; i++)
        {
            try
            {
                object? selObj = selMgr.GetSelectedObject6(i, -1);
                if (selObj == null) continue;
                int selType = selMgr.GetSelectedObjectType3(i, -1);
                IEntity? ent = selObj as IEntity;
                // When the selected object is not already an IEntity, it is cast through its typed
                // face or edge interface so Select4 can be called on it later.
                if (ent == null && selType == SwSelFaces)
                {
                    if (selObj is IFace2 f2) ent = (IEntity)f2;
                }
                else if (ent == null && selType == SwSelEdges)
                {
                    if (selObj is IEdge edge) ent = (IEntity)edge;
                }
                // The entry is recorded even if ent stayed null; the remap helpers then fall back
                // to a late-bound Select4 on the raw COM object.
                if (selType == SwSelFaces)
                    faces.Add((selObj, ent));
                else if (selType == SwSelEdges)
                    edges.Add((selObj, ent));
            }
            catch { /* skip selection items that cannot be read */ }
        }

        int neutralIdx = 0;
        FaceResolution? resolved = null;
        if (!string.IsNullOrWhiteSpace(spec.NeutralFacePid) || !string.IsNullOrWhiteSpace(spec.NeutralFaceSelector))
        {
            // The selector resolves against the part's own bodies, so it only applies in a
            // part document. In an assembly a selector next to a pid is dropped and the pid
            // alone names the face; a selector without a pid is refused.
            var isPart = DocumentContext.IsPart(doc);
            string? selector = null;
            if (!string.IsNullOrWhiteSpace(spec.NeutralFaceSelector))
            {
                if (isPart)
                {
                    selector = spec.NeutralFaceSelector;
                }
                else if (string.IsNullOrWhiteSpace(spec.NeutralFacePid))
                {
                    return OperationResult.PreconditionFailed(
                        "create_draft: neutralFaceSelector is a PART-context capability — in an assembly the neutral " +
                        "face must be named by neutralFacePid (selector resolution walks the part's own solid bodies, " +
                        "which are not reachable from the assembly document).",
                        "Read the neutral face's pid from get_selection items[0].pid, then retry create_draft with " +
                        "neutralFacePid='<pid>' and componentPath='<component instance name>'.");
                }
                // else: the selector is dropped and the pid names the face.
            }
            // On failure the resolver supplies the result to return, and the method stops before
            // any selection is changed.
            if (!FaceTargetResolver.TryResolve(doc,
                    spec.NeutralFacePid, selector,
                    "create_draft", FaceTargetFields.For("neutralFaceSelector", "neutralFacePid"),
                    out resolved, out var fail)) return fail!;
            var nf = resolved.Face;

            // Use the already-selected entity when it is the target; otherwise insert this
            // face at the neutral position.
            bool found = false;
            for (int i = 0; i < faces.Count; i++)
            {
                // Both the raw COM object and its entity wrapper are compared, because either one
                // may be the same COM identity as the resolved face.
                if (FaceEdgeWalker.AreSameComObject(faces[i].com, nf) ||
                    FaceEdgeWalker.AreSameComObject(faces[i].ent, nf))
                {
                    neutralIdx = i;
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                // Inserting at 0 shifts the other faces up by one but keeps them in the list, so
                // with explicit propagation they are still drafted with Mark=2.
                faces.Insert(0, (nf, (IEntity)nf));
                neutralIdx = 0;
            }
        }

        // This point is reached with an empty list only when no name was given and the selection
        // held no readable face.
        if (faces.Count == 0)
        {
            return OperationResult.PreconditionFailed(
                "create_draft has no neutral face: nothing is selected and neither neutralFaceSelector nor " +
                "neutralFacePid was supplied.",
                "Retry create_draft with neutralFaceSelector='top' (or bottom/front/back/left/right/largest), " +
                "or neutralFacePid from locate_face. Do not ask the user to click.");
        }

        // ── Resolve the edge vocabulary ──────────────────────────────────
        //   Named parting-line edges (partingLineEdgePids or a partingLineEdgeSelector
        //   such as 'all top') resolve to concrete IEdge entries and join the selected
        //   edges in `edges[]`.
        bool namedPartingEdges =
            spec.PartingLineEdgePids.Count > 0 || !string.IsNullOrWhiteSpace(spec.PartingLineEdgeSelector);
        EdgeResolution? resolvedEdges = null;
        // Named edges are resolved only for a parting-line draft; on a neutral-plane draft they
        // produce the warning below instead.
        if (spec.DraftType == DraftType.PartingLine && namedPartingEdges)
        {
            if (!EdgeTargetResolver.TryResolve(doc,
                    spec.PartingLineEdgePids, spec.PartingLineEdgeSelector,
                    "create_draft", EdgeTargetFields.For("partingLineEdgeSelector", "partingLineEdgePids"),
                    out resolvedEdges, out var eFail)) return eFail!;

            foreach (var edge in resolvedEdges.Edges)
            {
                // Duplicates are dropped so that an edge that is both selected and named is marked
                // with 4 only once.
                bool alreadyThere = edges.Exists(e => FaceEdgeWalker.AreSameComObject(e.com, edge));
                if (!alreadyThere) edges.Add((edge, (IEntity)edge));
            }
        }

        if (spec.DraftType == DraftType.PartingLine && edges.Count == 0)
        {
            return OperationResult.PreconditionFailed(
                "Parting-line draft has no parting line: no edges are selected and neither partingLineEdgePids nor " +
                "partingLineEdgeSelector was supplied. A parting line IS an edge chain plus a direction-reference " +
                "face — no separate Parting Line feature is required.",
                "Retry create_draft(draftType='partingLine', partingLineEdgeSelector='all top') or pass partingLineEdgePids from " +
                "locate_edge. Do not ask the user to click.");
        }

        // On a neutral-plane draft the edges are ignored — the draft is built entirely
        // from the face — so say so rather than dropping them silently.
        var draftWarnings = new List<string>();
        if (spec.DraftType == DraftType.NeutralPlane && (edges.Count > 0 || namedPartingEdges))
        {
            draftWarnings.Add(
                (edges.Count > 0 ? $"{edges.Count} edge(s) were selected" : "partingLineEdgePids/partingLineEdgeSelector were supplied") +
                " but draftType is neutralPlane, which drafts from a FACE and ignores edges entirely. Pass draftType='partingLine' if the edges were meant to be the parting line.");
        }

        // A component instance target needs Edit-Part for the whole
        // SetSelections2/InsertMultiFaceDraft window.
        using var editScope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        // The scope is disposed when the method returns, which leaves Edit-Part on every return
        // path below, including the error paths.
        if (!editScope.Success) return editScope.FailureResult!;
        var target = editScope.TopDoc;

        var selMgr2 = (ISelectionMgr)target.SelectionManager;

        bool remapped = spec.DraftType == DraftType.PartingLine
            ? RemapForPartingLineDraft(selMgr2, faces, edges, neutralIdx)
            : RemapForNeutralPlaneDraft(selMgr2, faces, neutralIdx, spec.PropagationType);

        // Remapping returns false only when not one entity could be re-selected; a partial
        // selection still goes on to InsertMultiFaceDraft.
        if (!remapped)
        {
            return OperationResult.Error(
                "Failed to re-select entities with required marks for InsertMultiFaceDraft. " +
                "The face or edge reference may have become invalid after clearing the selection.");
        }

        // The guard is created before the insert, so its count delta and new-name lookup compare
        // against the tree as it was before the draft.
        var guard = new FeatureCountGuard(editScope.TargetDoc);
        var fm = target.FeatureManager;
        // Snapshot the pre-mutation body topology so the faces/edges created by the
        // draft can be diffed and returned.
        var preSnapshot = CapturePreMutationTopology(editScope.TargetDoc);
        IFeature? createdFeature;
        try
        {
            bool isParting = spec.DraftType == DraftType.PartingLine;
            // A null return does not count as failure by itself; the outcome is decided by the
            // feature-count guard below.
            createdFeature = fm.InsertMultiFaceDraft(
                spec.AngleRadians,
                spec.FlipDirection,
                isParting,
                spec.PropagationType,
                false,
                false
            );
        }
        catch (Exception ex)
        {
            // The selection is cleared on both the exception path and the normal path, so the
            // marks used for the draft never remain selected.
            target.ClearSelection2(true);
            return OperationResult.Error($"InsertMultiFaceDraft threw an exception: {ex.Message}");
        }

        target.ClearSelection2(true);

        if (!guard.FeatureWasAdded)
        {
            var hint = spec.DraftType switch
            {
                DraftType.NeutralPlane =>
                    " The neutral plane face may not be planar, the angle may be too steep " +
                    "for the geometry, or no draftable faces were found (try propagationType=4 " +
                    "for box sides, or select faces manually).",
                DraftType.PartingLine =>
                    " The selected edges may not form a parting line SolidWorks can draft from: they must be a " +
                    "connected chain that separates the two pull directions, and the Mark=1 face must give a usable " +
                    "direction of pull. Re-pick the chain (partingLineEdgeSelector) or the reference face.",
                _ =>
                    " Verify the selection and angle, then retry."
            };
            // A silent failure here means the call returned without an exception but added no
            // feature to the tree.
            return OperationResult.SilentFailure(
                $"InsertMultiFaceDraft returned no new feature " +
                $"({spec.DraftType} draft, {UnitConvert.RadiansToDegrees(spec.AngleRadians):F1}°).{hint}");
        }

        // When the returned feature is null but the count went up, the name is taken from the
        // guard. It falls back to an empty name when neither source has one.
        string? foundName = createdFeature?.Name ?? guard.FindNewFeatureName();
        string actualName = foundName ?? string.Empty;
        var displayName = foundName ?? "the new draft";
        var scopeNote = editScope.Component != null ? $" (component: {spec.ComponentPath})" : string.Empty;
        var topologyDiff = BodyTopologyHelper.Diff(editScope.TargetDoc, preSnapshot);
        bool isPropagationDraft = spec.DraftType == DraftType.NeutralPlane && spec.PropagationType > 0;
        // Only a neutral-plane draft with propagation gets a note, because only then does
        // SolidWorks choose the faces. The note says whether the topology diff saw any change.
        var topologyNote = isPropagationDraft
            ? (topologyDiff.HasAny
                ? $" (propagationType={spec.PropagationType}: SolidWorks selected the face set; " +
                  $"{topologyDiff.Faces.Count} face(s) changed)"
                : $" (propagationType={spec.PropagationType}: SolidWorks selected the face set — " +
                  "which faces it drafted was NOT measured)")
            : string.Empty;

        // Propagation drafts every face reachable from the neutral face; warn so that
        // functional faces get checked.
        if (spec.DraftType == DraftType.NeutralPlane && spec.PropagationType > 0)
        {
            draftWarnings.Add(
                $"propagationType={spec.PropagationType} let SolidWorks choose which faces to draft by " +
                "walking outward from the neutral face. That walk has no functional stop condition — " +
                "any reachable face is drafted, including ones whose angle matters. If this part has " +
                "mounting or mating faces, verify their angles before building further, or re-run with " +
                "propagationType=0 and name the faces explicitly.");
        }

        // ── Read the feature back BEFORE reporting ────────────────────────────
        //   Report the angle and type the feature actually has, not the ones that
        //   were requested.
        var readback = DraftFeatureReadback.TryRead(createdFeature);

        // Readback may be null or may lack a type; in either case this warning is skipped and the
        // requested type is reported.
        if (readback?.Type is { } builtType && builtType != spec.DraftType)
        {
            // The wrong feature is now in the tree; say what to undo.
            draftWarnings.Add(
                $"Requested a {spec.DraftType} draft; SolidWorks built a {readback!.TypeName} draft. " +
                "The feature is in the tree — delete it before retrying, or create_draft will leave two.");
        }

        var createdTypeName = readback?.TypeName
            ?? $"{spec.DraftType} (requested — type not read back)";
        // The reported angle is the built one whenever readback has it, so the message reflects
        // the feature and not the request.
        var reportedAngleDegrees = UnitConvert.RadiansToDegrees(readback?.AngleRadians ?? spec.AngleRadians);

        if (readback?.AngleRadians is { } builtAngle &&
            Math.Abs(builtAngle - spec.AngleRadians) > DraftAngleToleranceRadians)
        {
            draftWarnings.Add(
                $"DRAFT ANGLE MISMATCH: requested {UnitConvert.RadiansToDegrees(spec.AngleRadians):F3}° but the " +
                $"feature committed {UnitConvert.RadiansToDegrees(builtAngle):F3}°. The number reported above is " +
                "what SolidWorks built, not what was asked for — edit or delete the feature rather than trusting the request.");
        }

        var message = new OperationResult
        {
            Success = true,
            FeatureName = actualName,
            FeatureCountDelta = guard.Delta,
            Warnings = draftWarnings,
            UserFacingMessage = $"Draft **{displayName}** created: {reportedAngleDegrees:F1}° " +
                $"{createdTypeName} draft{topologyNote}{scopeNote}."
        };
        // Details are attached only when their source exists, so a reader of the result cannot
        // assume any of these keys is present.
        if (readback != null)
            message = message.WithDetail("draftReadback", readback.ToResultDetail());
        if (topologyDiff.HasAny)
        {
            message = message
                .WithDetail("createdFaces", topologyDiff.CreatedFacesForResult)
                .WithDetail("createdEdges", topologyDiff.CreatedEdgesForResult);
        }
        if (resolved != null)
            message = message.WithDetail("resolvedFace", resolved.ToResultDetail(), resolved.WarningTheDetailDoesNotAlreadyState());
        if (resolvedEdges != null)
            message = message.WithDetail("resolvedEdges", resolvedEdges.ToResultDetail());

        return message;
    }

    // ── Selection remap helpers ───────────────────────────────────────────

    /// <summary>
    /// Re-selects the neutral face with Mark=1. With explicit propagation
    /// (propType=0) the remaining faces are re-selected with Mark=2 as the
    /// faces to draft. Returns true when at least one entity was selected.
    /// </summary>
    private static bool RemapForNeutralPlaneDraft(
        ISelectionMgr selMgr,
        List<(object com, IEntity? ent)> faces,
        int neutralIndex,
        int propType)
    {
        bool anyOk = false;

        try
        {
            SelectData selData = selMgr.CreateSelectData();
            // Mark 1 is the neutral face. The first Select4 passes append=false, so it replaces
            // whatever was selected before.
            selData.Mark = 1;

            var (neutralCom, neutralEnt) = faces[neutralIndex];
            // Prefer the typed entity; fall back to a late-bound Select4 when only the
            // raw COM object is available.
            bool ok = neutralEnt != null
                ? neutralEnt.Select4(false, selData)
                : LateBoundSelection.TrySelect4LateBound(neutralCom, false, selData);
            if (ok)
                anyOk = true;

            // With explicit propagation, the other faces go in with Mark=2.
            if (propType == 0 && faces.Count > 1)
            {
                SelectData groupData = selMgr.CreateSelectData();
                groupData.Mark = 2;

                for (int i = 0; i < faces.Count; i++)
                {
                    if (i == neutralIndex) continue;
                    var (com, ent) = faces[i];
                    try
                    {
                        bool addOk = ent != null
                            ? ent.Select4(true, groupData)
                            : LateBoundSelection.TrySelect4LateBound(com, true, groupData);
                        if (addOk)
                            anyOk = true;
                    }
                    catch { /* skip faces that cannot be reselected */ }
                }
            }
        }
        catch { /* CreateSelectData failed — cannot remap */ }

        return anyOk;
    }

    /// <summary>
    /// Re-selects the entities for a parting-line draft:
    ///   Face  (reference for the direction of pull): SelectData.Mark = 1
    ///   Edges (parting line):                        SelectData.Mark = 4, appended
    /// Returns true when at least one entity was selected.
    /// </summary>
    private static bool RemapForPartingLineDraft(
        ISelectionMgr selMgr,
        List<(object com, IEntity? ent)> faces,
        List<(object com, IEntity? ent)> edges,
        int neutralIndex)
    {
        bool anyOk = false;

        try
        {
            // Faces are always non-empty here because Execute returned earlier otherwise, but the
            // guard keeps the helper from indexing an empty list.
            if (faces.Count >= 1)
            {
                SelectData faceData = selMgr.CreateSelectData();
                faceData.Mark = 1;
                var (faceCom, faceEnt) = faces[neutralIndex];
                bool faceOk = faceEnt != null
                    ? faceEnt.Select4(false, faceData)
                    : LateBoundSelection.TrySelect4LateBound(faceCom, false, faceData);
                if (faceOk)
                    anyOk = true;
            }

            SelectData edgeData = selMgr.CreateSelectData();
            edgeData.Mark = 4;
            // Without a face, the first edge that selects successfully starts a new selection and
            // later edges append to it; a failed edge leaves append unchanged.
            bool append = faces.Count > 0;

            foreach (var (com, ent) in edges)
            {
                try
                {
                    bool ok = ent != null
                        ? ent.Select4(append, edgeData)
                        : LateBoundSelection.TrySelect4LateBound(com, append, edgeData);
                    if (ok)
                    {
                        anyOk = true;
                        append = true;
                    }
                }
                catch { /* skip edges that cannot be re-selected */ }
            }
        }
        catch { /* CreateSelectData failed — cannot remap */ }

        return anyOk;
    }
}
