using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Applies a geometric relation between sketch entities via
/// <c>IModelDoc2.SketchAddConstraints</c>. Modifies sketch constraints in
/// place, so feature count does not change.
///
/// <para>
/// Selection strategy: when the spec carries <c>entityPids</c>, the operator selects
/// the named segments/points directly by PID (via
/// <see cref="SketchSegmentPidSelector" />) instead of relying on whatever happens
/// to be selected.
/// </para>
///
/// <para>
/// Solver check: after applying, the sketch is read back. If the solver reports it
/// broken, the sketch edit is left without saving and PRECONDITION_FAILED is returned,
/// naming the sketch state so the Agent can pick different entities or revert the step.
/// If the relation count did not grow, the call is reported as a silent failure. An
/// over-defined sketch is kept and reported as a warning.
/// </para>
///
/// <para>
/// In batch mode the sketch edit is opened once, all relations are applied in order,
/// and the call is atomic: a failure to select, apply, or solve any entry discards
/// every relation of this call.
/// </para>
/// </summary>
public sealed class SketchRelationExecutor : FeatureOperatorBase<SketchRelationSpec>
{
    /// <summary>
    /// Assemblies are allowed as well as parts, because the sketch is found by name or PID inside
    /// the active document.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, SketchRelationSpec spec)
        => doc is null
            ? PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named, then retry.")
            : !DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc)
                ? PreconditionResult.Fail(
                    "add_sketch_relation requires a Part or Assembly document.",
                    "Open a .sldprt or .sldasm document.")
                : PreconditionResult.Ok();

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchRelationSpec spec)
    {
        var sketchMgr = doc.SketchManager;
        if (sketchMgr is null)
            return OperationResult.Error("SketchManager is unavailable on the active document.", 0);

        // 1) Locate / open the target sketch for edit.
        ISketch? sketch;
        // The PID path opens the sketch itself; the legacy path needs a sketch that is already
        // open and has a selection.
        if (spec.TargetsEntitiesByPid)
        {
            var (opened, abort) = SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName ?? "", spec.SketchPid);
            if (abort is not null) return abort;
            sketch = opened;
        }
        else
        {
            // Legacy selection flow — the caller must already have entities selected.
            sketch = sketchMgr.ActiveSketch;
            if (sketch is null)
                return OperationResult.PreconditionFailed(
                    "add_sketch_relation was called without entityPids and no sketch is open with entities selected.",
                    "Provide entityPids from get_sketch_introspection(sketchName=...), or open the sketch and select the entities first.");
            // SketchAddConstraints acts on the current selection, so an empty selection would
            // apply nothing; the edit is left unsaved before returning.
            if (((doc.SelectionManager as ISelectionMgr)?.GetSelectedObjectCount2(-1) ?? 0) == 0)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "No sketch entities are selected and no entityPids were provided for the relation.",
                    "Provide entityPids from get_sketch_introspection, or select the entities in the open sketch first.");
            }
        }

        // Snapping stays off for the rest of this call, so the solver moves geometry only through
        // the constraints that are added.
        using var snapOff = SketchDbCapture.ThroughTheSolverWithoutSnapping(
            SwApplicationContext.Current, sketchMgr);

        try
        {
            // Read once for the receipt; each relation also takes its own before and after counts
            // so a failure can be pinned to its entry.
            var relationsBefore = TryReadRelationCount(sketch);
            var applied = new List<string>();
            var warnings = new List<string>();
            string sketchStatus = "";

            // Any failure inside the loop aborts the edit, which discards every relation applied
            // earlier in this call; this is what makes a batch all or nothing.
            foreach (var relation in spec.Relations)
            {
                // 1b) Select by PID. Done per relation because SketchAddConstraints acts on
                // the CURRENT selection, and a batch may mix different entities.
                if (relation.EntityPids.Count > 0 &&
                    !SketchSegmentPidSelector.TrySelectEntitiesForRelation(doc, relation.EntityPids, 0))
                {
                    SketchEditHelper.AbortSketchEdit(doc);
                    return OperationResult.PreconditionFailed(
                        $"Could not select the entityPids for the '{relation.RelationType}' relation" +
                        $"{AppliedSoFar(applied)}, so NO relation was kept.",
                        "Call get_sketch_introspection(sketchName=...) and pass fresh segments[].pid / points[].pid for the entities to relate.");
                }

                // Read after selecting and before applying, so the delta covers this relation
                // alone.
                var relationsBeforeThis = TryReadRelationCount(sketch);

                try
                {
                    doc.SketchAddConstraints(relation.ConstraintString);
                }
                catch (Exception ex)
                {
                    SketchEditHelper.AbortSketchEdit(doc);
                    return OperationResult.Error(
                        $"SketchAddConstraints('{relation.ConstraintString}') failed for the '{relation.RelationType}' " +
                        $"relation: {ex.Message}{AppliedSoFar(applied)}, so NO relation was kept.", 0);
                }

                // 1c) Verify the sketch is still solvable; abort if broken.
                var status = SketchSolveStatus.Read(sketch);
                sketchStatus = SketchSolveStatus.Describe(status);
                // Checked before the count so an unsolvable sketch is reported as a conflict
                // rather than as an ignored relation.
                if (SketchSolveStatus.IsBroken(status))
                {
                    SketchEditHelper.AbortSketchEdit(doc);
                    return OperationResult.PreconditionFailed(
                        $"Adding the '{relation.RelationType}' relation left the sketch {sketchStatus} — " +
                        "the relation conflicts with the existing geometry or constraints" +
                        $"{AppliedSoFar(applied)}, so NO relation was kept.",
                        "Pick different entities, or remove a conflicting relation (revert_last_step), then retry.");
                }

                var relationsAfterThis = TryReadRelationCount(sketch);
                // An unchanged count means SolidWorks accepted the call but added nothing, for
                // example when the entity types do not suit the relation.
                if (!RelationCountConfirmsApplied(relationsBeforeThis, relationsAfterThis))
                {
                    SketchEditHelper.AbortSketchEdit(doc);
                    return OperationResult.SilentFailure(
                        $"The '{relation.RelationType}' relation was not applied: SolidWorks accepted the call " +
                        "but the sketch's relation count did not change, so the selected entities were ignored " +
                        $"or cannot take this relation{AppliedSoFar(applied)}, so NO relation was kept. " +
                        $"Refresh the entities with get_sketch_introspection (pass segments[].pid / points[].pid appropriate for '{relation.RelationType}'), then retry.", 0);
                }

                applied.Add(relation.RelationType);
                // Over-defined still solves, so the relation is kept and only a warning is added.
                if (SketchSolveStatus.IsOverDefined(status))
                {
                    warnings.Add(
                        $"The sketch is over-defined after adding the '{relation.RelationType}' " +
                        "relation — the relation is redundant with an existing constraint. Read " +
                        "relations[] with get_sketch_introspection and drop one with " +
                        "delete_sketch_relation.");
                }
            }

            var relationsAfter = TryReadRelationCount(sketch);

            // Cleared before saving so no selection is left behind after the sketch edit closes.
            doc.ClearSelection2(true);
            // Saving happens only after every relation has passed; this is the single point where
            // a batch is committed.
            SketchEditHelper.ExitSketchSave(doc);

            return new OperationResult
            {
                Success = true,
                // Fall back to the requested sketch name when the sketch is not exposed as a feature.
                FeatureName = sketch is IFeature feature ? feature.Name : spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                MutationReceipt = SketchEditReadback.Receipt(
                    toolName: "add_sketch_relation",
                    sketchName: spec.SketchName,
                    expectation: SketchChangeExpectation.SegmentsAdded,
                    countBefore: relationsBefore ?? -1,
                    countAfter: relationsAfter ?? -1,
                    geometryMoved: false,
                    countedThing: "relation"),
                UserFacingMessage =
                    (applied.Count == 1
                        ? $"Applied '{applied[0]}' relation to the selected sketch entities. "
                        : $"Applied {applied.Count} relations ({string.Join(", ", applied)}) in one sketch edit. ") +
                    $"The sketch is {sketchStatus}.",
                Warnings = warnings,
                Details = new Dictionary<string, object?>
                {
                    ["relationTypes"] = applied,
                    ["constraintStrings"] = spec.Relations.Select(r => r.ConstraintString).ToList(),
                    ["relationCount"] = applied.Count,
                    ["sketchStatus"] = sketchStatus
                }
            };
        }
        catch (Exception ex)
        {
            // Any throw not caught in the loop still leaves the edit unsaved, so no partial batch
            // survives.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error(
                $"Unexpected COM exception: {ex.Message}", 0);
        }
    }

    /// <summary>
    /// Empty for the first entry, so single-relation messages carry no batch detail.
    /// </summary>
    private static string AppliedSoFar(IReadOnlyList<string> applied)
        => applied.Count == 0
            ? ""
            : $" ({applied.Count} earlier relation(s) in this call — {string.Join(", ", applied)} — were discarded)";

    /// <summary>The sketch relation manager's relation count, or null when unavailable.</summary>
    private static int? TryReadRelationCount(ISketch? sketch)
    {
        if (sketch is null) return null;
        try
        {
            return sketch.RelationManager is { } relationManager
                ? relationManager.GetRelationsCount(0)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True unless the relation count was readable before and after the call and did not
    /// grow — the direct evidence a constraint call restrained the geometry.
    /// Unreadable counts neither confirm nor refute (fail open, so the solver verdict
    /// still gets its say).
    /// </summary>
    internal static bool RelationCountConfirmsApplied(int? before, int? after)
        => before is null || after is null || after.Value > before.Value;
}
