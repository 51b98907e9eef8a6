using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// delete_sketch_relation — remove relations from a sketch by their index.
///
/// A sketch's relations live in an ordered list, and deleting one renumbers every
/// relation after it. The indexes in a request are therefore resolved ONCE, against
/// a reading of the list taken before the first removal, into the relation objects
/// they name; each removal then targets its own object, in the order the caller sent
/// them, and the list is never re-read between two removals.
///
/// Outcomes: an unreadable list — SilentFailure, nothing attempted. An index past
/// the end of the list, or a relation whose type does not match the confirmation the
/// caller sent — TargetFailure, which names what is actually there; nothing is
/// deleted. DeleteRelation refusing every requested relation — SilentFailure. Part
/// or all of the request removed is a reported Success naming what was removed and
/// what was refused.
/// </summary>
public sealed class DeleteSketchRelationExecutor
    : FeatureOperatorBase<DeleteSketchRelationSpec>
{
    /// <summary>
    /// Only the document kind is checked here; whether the named sketch exists is settled later by
    /// TryEnterSketchEdit, which returns its own error.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(
        IModelDoc2 doc, DeleteSketchRelationSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named, then retry.");

        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly("delete_sketch_relation"),
                "Open a .sldprt or .sldasm document.");

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Exposes the protected check unchanged, so a caller can run the document gate without
    /// executing anything.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(
        IModelDoc2 doc, DeleteSketchRelationSpec spec)
        => CheckPreconditions(doc, spec);

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, DeleteSketchRelationSpec spec)
    {
        // An empty name is passed when SketchName is null so the PID alone can select the sketch.
        var (sketch, editError) = SketchEditHelper.TryEnterSketchEdit(
            doc, spec.SketchName ?? "", spec.SketchPid);
        // Entering edit failed, so there is nothing to abort; the helper's result is returned as
        // is.
        if (editError != null)
            return editError;

        try
        {
            // Read the whole list ONCE, before anything is deleted. The indexes in
            // the request were read from introspection, from index order, and this
            // is the same order — nothing has been removed since.
            var relations = SketchRelationList.Read(sketch!, 0);
            if (relations is null)
            {
                // Every early exit after entering edit aborts the edit, so the sketch is left
                // closed and unchanged.
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.SilentFailure(
                    $"delete_sketch_relation: the relation list of '{Named(sketch!, spec)}' " +
                    "could not be read, so nothing was deleted and the sketch is unchanged. " +
                    "This is NOT a clean result — the sketch's relations are unknown.");
            }

            // Read before any removal so the success message can compare the solve state before
            // and after.
            var solveBefore = SketchSolveStatus.Describe(SketchSolveStatus.Read(sketch!));
            // Negative indexes never reach here, because the normalizer refuses them, so only the
            // upper bound is checked. With 5 relations, indexes 5 and 7 are both reported.
            var outOfRange = OutOfRange(spec.RelationIndexes, relations.Count);

            if (outOfRange.Count > 0)
            {
                // The list moved after it was last read. Nothing was deleted — the
                // whole request is validated before the first DeleteRelation — and
                // the message names what is actually there NOW.
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.TargetFailure(
                    "TARGET_STALE",
                    $"'{Named(sketch!, spec)}' has {relations.Count} relation(s), so " +
                    $"index {string.Join(", ", outOfRange)} names nothing. Nothing was deleted.",
                    resolution:
                        $"Call get_sketch_introspection(sketchName='{Named(sketch!, spec)}') " +
                        "for the current relations[] and use the index values it publishes.");
            }

            // This lookup is safe only because the range check above ran first; each index is
            // resolved into its object while the list is still unchanged.
            var targets = spec.RelationIndexes
                .Select(index => (Index: index, Relation: relations[index]))
                .ToList();

            // The confirmation is checked BEFORE anything is deleted, against the
            // reading this run already holds — not by a re-read after the fact.
            var mismatch = MismatchedType(targets, spec.ExpectedRelationType);
            if (mismatch is not null)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.TargetFailure(
                    "TARGET_STALE",
                    mismatch,
                    resolution:
                        $"Call get_sketch_introspection(sketchName='{Named(sketch!, spec)}') " +
                        "again — every removal renumbers relations[] — and re-send the index " +
                        "it now reports.");
            }

            // Counts may be null; the receipt reports -1 in that case instead of failing the call.
            var before = SketchRelationList.Count(sketch!);
            var removed = new List<string>();
            var refused = new List<string>();

            // Every target is a relation object this call read from the list above,
            // so the list is not re-read between two removals.
            foreach (var target in targets)
            {
                // The label is taken before the removal, while the relation object can still
                // report its type.
                var label = Label(target.Index, target.Relation);

                // A relation SolidWorks added for itself — a pattern seed, a slot's
                // centre-line arc, a mirror of an imported profile — refuses
                // DeleteRelation. It is a property of the feature, not of this call,
                // so it is REPORTED and the rest of the request is still made.
                if (Delete(sketch!, target.Relation)) removed.Add(label);
                else refused.Add(label);
            }

            var after = SketchRelationList.Count(sketch!);

            // Partial success does not count as failure: one relation removed is enough to save,
            // and the refused ones go into Warnings.
            if (removed.Count == 0)
            {
                // Nothing in the request could be removed, so nothing changed.
                SketchEditHelper.AbortSketchEdit(doc);

                return OperationResult.SilentFailure(
                    $"delete_sketch_relation: SolidWorks refused to delete " +
                    $"{string.Join(", ", refused)} from '{Named(sketch!, spec)}', so the sketch is " +
                    $"unchanged and still {solveBefore}. A relation SolidWorks owns — one it created " +
                    "for a slot, a pattern or an imported profile — cannot be deleted on its own.");
            }

            var solveAfter = SketchSolveStatus.Describe(SketchSolveStatus.Read(sketch!));
            // Selection is cleared before saving and leaving the sketch, so no relation-manager
            // selection is carried out of edit mode.
            doc.ClearSelection2(true);
            SketchEditHelper.ExitSketchSave(doc);

            // FeatureCountDelta is 0 because relations live inside the sketch and add no tree
            // features.
            return new OperationResult
            {
                Success = true,
                FeatureName = Named(sketch!, spec),
                FeatureCountDelta = 0,
                MutationReceipt = SketchEditReadback.Receipt(
                    "delete_sketch_relation",
                    spec.SketchName,
                    SketchChangeExpectation.SegmentsRemovedOrReshaped,
                    before ?? -1,
                    after ?? -1,
                    geometryMoved: false,
                    countedThing: "relation"),
                UserFacingMessage =
                    $"Removed {removed.Count} relation(s) ({string.Join(", ", removed)}) from " +
                    $"'{Named(sketch!, spec)}'. The sketch was {solveBefore} and is now {solveAfter}.",
                Warnings = refused.Count == 0
                    ? Array.Empty<string>()
                    : new[]
                    {
                        $"SolidWorks refused to delete {string.Join(", ", refused)} — " +
                        "SolidWorks owns those relations, so they survive.",
                    },
                Details = new Dictionary<string, object?>
                {
                    ["removed"] = removed,
                    ["refused"] = refused,
                    ["relationCount"] = after,
                    ["sketchStatus"] = solveAfter,
                }
            };
        }
        catch (Exception ex)
        {
            // Any throw aborts the edit, so relations removed before the throw are not saved.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error($"Unexpected COM exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Ask SolidWorks to delete exactly this relation through the sketch's relation
    /// manager. A missing manager, a false answer or a thrown exception all read as
    /// a refusal.
    /// </summary>
    private static bool Delete(ISketch sketch, SolidWorks.Interop.sldworks.SketchRelation relation)
    {
        // The manager is fetched again on every call, so a null manager refuses that one relation
        // and not the whole batch.
        var manager = SketchRelationList.Manager(sketch);
        if (manager is null) return false;

        try
        {
            return manager.DeleteRelation(relation);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns every offending index, not just the first, so one failure message can list them all.
    /// </summary>
    private static List<int> OutOfRange(IReadOnlyList<int> indexes, int relationCount)
        => indexes.Where(index => index >= relationCount).ToList();

    /// <summary>
    /// Confirms, for every requested relation, that the entry still at its index is
    /// the kind of relation the caller named. Null when nothing was asked or every
    /// target matches; otherwise the message explaining the first mismatch.
    /// </summary>
    private static string? MismatchedType(
        IReadOnlyList<(int Index, SolidWorks.Interop.sldworks.SketchRelation Relation)> targets, string? expected)
    {
        // A blank confirmation means none was requested, and every target passes.
        if (string.IsNullOrWhiteSpace(expected)) return null;

        foreach (var (index, relation) in targets)
        {
            // An unreadable type fails the confirmation instead of being skipped, because it
            // cannot be shown to match.
            var actual = SketchRelationList.TypeOf(relation) is { } t
                ? SketchReferenceIntegrity.MapConstraintTypeName(t) : null;

            if (actual is null)
                return $"relationType='{expected}' was sent as a confirmation, but the type of the " +
                       $"relation at index {index} could not be read, so it cannot be confirmed. " +
                       "Nothing was deleted.";

            // The comparison ignores case and surrounding whitespace, so ' Coincident ' matches
            // 'coincident'.
            if (!string.Equals(actual, expected!.Trim(), StringComparison.OrdinalIgnoreCase))
                return $"index {index} is a '{actual}' relation, not the '{expected}' the call named " +
                       "— the list has moved since it was read. Nothing was deleted.";
        }

        return null;
    }

    private static string Label(int index, SolidWorks.Interop.sldworks.SketchRelation relation)
        => SketchRelationList.TypeOf(relation) is { } type
            ? $"[{index}] {SketchReferenceIntegrity.MapConstraintTypeName(type)}"
            : $"[{index}]";

    private static string Named(ISketch sketch, DeleteSketchRelationSpec spec)
    {
        // A sketch that does not cast to IFeature, or whose name throws, falls back to the
        // requested name and then to the literal "sketch".
        if (sketch is not IFeature f)
            return spec.SketchName ?? "sketch";

        try
        {
            return f.Name ?? spec.SketchName ?? "sketch";
        }
        catch (Exception)
        {
            return spec.SketchName ?? "sketch";
        }
    }
}
