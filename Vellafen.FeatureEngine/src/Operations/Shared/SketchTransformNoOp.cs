using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.SketchRelation;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The no-op guard for the sketch-transform family (sketch_move / sketch_rotate /
/// sketch_scale). A transform whose batch moved nothing must NOT commit an empty sketch
/// edit: the result is a SilentFailure with the sketch restored, so an orchestrator never
/// walks away believing the geometry moved.
///
/// A fully-defined sketch is internally rigid — the solver puts the entities straight back.
/// In that case the failure says that the driving dimensions must be changed instead.
/// </summary>
internal static class SketchTransformNoOp
{
    internal static OperationResult Refusal(IModelDoc2 doc, string verb, string retryHint)
    {
        // Read the status BEFORE the restore so it describes the refused edit, not the (possibly
        // now-refreshed) post-rebuild solve.
        var status = ActiveSketchStatus(doc);
        SketchEditHelper.AbortSketchEdit(doc);

        // Over-defined sketches get the same message as fully-defined ones; any other status, or
        // an unreadable one (null), falls back to the caller's hint.
        var detail = verb + " did not change geometry — the sketch is untouched. "
            + (SketchSolveStatus.IsFullyDefined(status) || SketchSolveStatus.IsOverDefined(status)
                ? "The sketch is " + SketchSolveStatus.Describe(status) + ": its dimensions and "
                  + "relations pin these entities, so the solver puts them straight back and no "
                  + "transform can move them. Change the driving dimensions instead — "
                  + "sketch_set_dimension or set_dimension with the names get_sketch_introspection "
                  + "lists."
                : retryHint);

        return OperationResult.SilentFailure(detail);
    }

    private static int? ActiveSketchStatus(IModelDoc2 doc)
    {
        try
        {
            return SketchSolveStatus.Read(doc.SketchManager?.ActiveSketch);
        }
        catch
        {
            // An unreadable status gives null, so the refusal still restores the sketch and uses
            // the generic hint.
            return null;
        }
    }
}
