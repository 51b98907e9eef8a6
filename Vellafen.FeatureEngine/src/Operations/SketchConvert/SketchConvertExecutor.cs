using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchConvert;

/// <summary>
/// Runs the convert inside an open sketch. Every failure after the sketch is entered goes through
/// Abandon or AbortSketchEdit, so nothing half-projected is saved.
/// </summary>
public sealed class SketchConvertExecutor : FeatureOperatorBase<SketchConvertSpec>
{
    /// <summary>
    /// The one lie this tool must never tell: a face boundary that was only partly projected, reported
    /// as a conversion. A boundary is an entire loop or it is an error.
    /// </summary>
    private const string NothingProjected =
        "Convert entities did not project geometry into the sketch. Verify face/edge PIDs "
        + "for the sketch plane.";

    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, SketchConvertSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named.");
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail("sketch_convert_entities requires Part or Assembly.", "Open .sldprt or .sldasm.");

        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchConvertSpec spec)
    {
        var sketchMgr = doc.SketchManager;
        if (sketchMgr is null)
            return OperationResult.Error("SketchManager is unavailable.", 0);

        var resultSketchName = spec.SketchName ?? "";
        var openedNewSketch = false;

        if (!string.IsNullOrWhiteSpace(spec.OpenOnFacePid))
        {
            var (_, resolvedName, openErr) = SketchEditHelper.TryOpenSketchOnFace(doc, spec.OpenOnFacePid);
            if (openErr is not null)
                return openErr;
            openedNewSketch = true;
            if (!string.IsNullOrWhiteSpace(resolvedName))
                resultSketchName = resolvedName;
        }
        else
        {
            var (_, editErr) = SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName ?? "", spec.SketchPid);
            if (editErr is not null)
                return editErr;
        }

        // This is the baseline for the final check and the starting count for each projection
        // step. -1 means the count could not be read.
        var segmentsBefore = SketchModifyVerification.TryGetSketchSegmentCount(doc);

        try
        {
            // This is threaded through each step so every step measures only what it added. For
            // example, with a start of 4, a first loop adding 4 and edges adding 2, the count goes
            // 4, then 8, then 10.
            var runningCount = segmentsBefore;
            // A face boundary and an explicit edge list are not alternatives: when a face is named,
            // its whole boundary comes across and edgePids are what you add on top of it. The old
            // precedence — edgePids wins, face boundary skipped — was indistinguishable from success.
            var faceRef = !string.IsNullOrWhiteSpace(spec.FacePid) ? spec.FacePid
                : (!string.IsNullOrWhiteSpace(spec.OpenOnFacePid) && spec.EdgePids.Count == 0) ? spec.OpenOnFacePid
                : null;

            // The face runs before the edges, so a face failure aborts before any edge selection
            // touches the sketch.
            if (faceRef is not null)
            {
                var (faceErr, countAfterFace) = ProjectFaceBoundary(sketchMgr, doc, spec, faceRef, runningCount);
                if (faceErr is not null) return Abandon(doc, faceErr);
                runningCount = countAfterFace;
            }

            if (spec.EdgePids.Count > 0)
            {
                var (edgeErr, countAfterEdges) = ProjectEdgePids(sketchMgr, doc, spec, runningCount,
                    faceAlsoProjected: faceRef is not null);
                if (edgeErr is not null) return Abandon(doc, edgeErr);
                runningCount = countAfterEdges;
            }

            doc.ClearSelection2(true);

            // Segments plus the delta beside them — the count alone is what `segmentCount: 0` was,
            // and a conversion that removes or replaces geometry has to be seen going both ways.
            var segmentsAfter = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            // This is skipped when either count is -1. Equal counts fail too, because a conversion
            // that replaced as many segments as it removed cannot be told apart from one that did
            // nothing.
            if (segmentsBefore >= 0 && segmentsAfter >= 0 && segmentsAfter <= segmentsBefore)
                return Abandon(doc, OperationResult.SilentFailure(NothingProjected, 0));

            SketchEditHelper.ExitSketchSave(doc);
            return new OperationResult
            {
                Success = true,
                FeatureName = resultSketchName.Length > 0 ? resultSketchName : "sketch",
                FeatureCountDelta = openedNewSketch ? 1 : 0,
                MutationReceipt = SketchEditReadback.Receipt("sketch_convert_entities", resultSketchName,
                    SketchChangeExpectation.SegmentsAdded, segmentsBefore, segmentsAfter,
                    geometryMoved: false, countedThing: "segment"),
                UserFacingMessage = Landed(openedNewSketch, segmentsBefore, segmentsAfter),
            };
        }
        catch (Exception ex)
        {
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error("Unexpected error during convert entities: " + ex.Message, 0);
        }
    }

    /// <summary>
    /// What a success message may claim. Counting the segments around the projection is what lets it
    /// say how much landed — and a projection that landed nothing surfaces its own message, so this is
    /// only ever reached with at least one segment in.
    /// </summary>
    private static string Landed(bool openedNewSketch, int countBefore, int countAfter)
    {
        var prefix = openedNewSketch ? "Opened a sketch on the face and projected " : "Projected ";
        // A -1 from either count means there is no trustworthy difference, so no number is stated.
        if (countBefore < 0 || countAfter < 0)
            return prefix + "the selected geometry into the sketch.";
        return $"{prefix}{countAfter - countBefore} segment(s) into the sketch.";
    }

    /// <summary>
    /// A failed projection has already opened the sketch and may have put entities into it. Backing
    /// out with <c>CloseSketch(true)</c> would SAVE that half-built geometry; AbortSketchEdit reverts
    /// it first.
    /// </summary>
    private static IOperationResult Abandon(IModelDoc2 doc, IOperationResult result)
    {
        doc.ClearSelection2(true);
        SketchEditHelper.AbortSketchEdit(doc);
        return result;
    }

    private static (IOperationResult? Err, int Count) ProjectFaceBoundary(
        ISketchManager sketchMgr,
        IModelDoc2 doc,
        SketchConvertSpec spec,
        string facePid,
        int running)
    {
        // Any leftover selection would be projected along with the loop edges, and would also
        // inflate the grabbed count.
        doc.ClearSelection2(true);
        if (!FacePidSelector.TryResolveFace(doc, facePid, out var face) || face is null)
            return (OperationResult.PreconditionFailed(
                "Could not select facePid for convert/projection.",
                "Refresh facePid via locate_face or get_selection."), running);

        // Every loop, not just selection.Count[0]. The boundary is the whole face: a part holding
        // both a material loop and a hole loop has two, and projecting only the first left the sketch
        // short of a closed shape — the very thing this tool exists to produce.
        var loops = FaceBoundaryLoops.Collect(face, spec.InnerLoops);
        if (loops.Count == 0)
            return (OperationResult.SilentFailure(
                "The face carries no " + (spec.InnerLoops ? "boundary" : "outer-loop")
                + " edges, so there is no boundary to project. Target a face bounded by edges,"
                + " or name the edges directly with edgePids.", 0), running);

        for (var i = 0; i < loops.Count; i++)
        {
            // Grab every edge of the loop before projecting it — a loop that comes across without a
            // named edge in it is a gap in the shape — then project the whole selection at once.
            var grabbed = FaceBoundaryLoops.Select(doc, loops[i]);
            // The check is per loop and happens before projecting. A loop with, for example, 3 of
            // its 4 edges selected fails without projecting anything from that loop.
            if (grabbed < loops[i].Count)
                return (OperationResult.PreconditionFailed(
                    $"Only {grabbed} of the {loops[i].Count} edges on loop {i + 1} of {loops.Count} could be selected, "
                    + "so the face boundary would come across incomplete.",
                    "Refresh facePid via locate_face or get_selection, then retry."), running);

            var (projErr, countAfter) = ProjectSelection(
                sketchMgr, doc, spec.Chain, running, $"Face boundary loop {i + 1} of {loops.Count}");
            // The count handed back is the pre-projection count. The caller aborts anyway, so the
            // exact value matters only as a placeholder.
            if (projErr is not null) return (projErr, running);
            running = countAfter;
        }

        return (null, running);
    }

    private static (IOperationResult? Err, int Count) ProjectEdgePids(
        ISketchManager sketchMgr,
        IModelDoc2 doc,
        SketchConvertSpec spec,
        int running,
        bool faceAlsoProjected)
    {
        doc.ClearSelection2(true);
        for (var i = 0; i < spec.EdgePids.Count; i++)
        {
            // The first edge replaces any selection and the later edges append. Reordering this
            // would drop edges or keep stale ones.
            var append = i > 0;
            if (!EdgePidSelector.TrySelectEdge(doc, spec.EdgePids[i], append: append))
                return (OperationResult.PreconditionFailed(
                    $"Could not select edge PID at index {i}.",
                    "Use edge PIDs from get_body_topology edges[].pid or get_selection."), running);
        }

        var source = $"The {spec.EdgePids.Count} edge PID(s) in edgePids"
            + (faceAlsoProjected ? " (the face boundary DID project)" : "");
        // Chain is forced off here, so only the named edges are projected and no tangent
        // neighbours come with them.
        return ProjectSelection(sketchMgr, doc, chain: false, running, source);
    }

    /// <summary>
    /// Project whatever is currently selected, and require that segments actually landed. The silent
    /// failure lived here in a different shape: the call returned true having projected nothing —
    /// e.g. a face PID that no longer resolves — and SketchConvertEntities removes nothing when it
    /// has nothing selected, so segmentCount read 0 and was reported as a conversion.
    /// </summary>
    private static (IOperationResult? Err, int Count) ProjectSelection(
        ISketchManager sketchMgr,
        IModelDoc2 doc,
        bool chain,
        int running,
        string source)
    {
        // This is read before projecting, because the projection may clear or change the
        // selection.
        var selectedBefore = SelectedEntityCount(doc);

        bool ok;
        // SketchUseEdge3 is tried first. A false result or an exception drops through to
        // ConvertEntities. Both are guarded so that only the segment count decides success.
        try { ok = sketchMgr.SketchUseEdge3(chain, false); }
        catch { ok = false; }

        if (!ok)
        {
            try { sketchMgr.ConvertEntities(); } catch { }
        }

        var after = SketchModifyVerification.TryGetSketchSegmentCount(doc);
        // Once the count has failed, the caller's later checks also see -1, so this branch ends up
        // as the final judge.
        if (running < 0 || after < 0)
        {
            // The count itself could not be read. Fall back to the tree: a sketch with geometry on it
            // is not an empty sketch, and refusing a conversion that did land is as much a lie as
            // reporting one that didn't.
            return SketchTreeHelper.ActiveSketchHasSegments(sketchMgr)
                ? (null, after)
                : (OperationResult.SilentFailure(source + ": " + NothingProjected, 0), running);
        }

        var landed = after - running;

        if (selectedBefore <= 0)
        {
            // Nothing was selected, but the sketch grew. Some SolidWorks paths project the active
            // plane's own entities on an empty selection; that is a conversion, not a failure —
            // requiring a selection to be non-empty only manufactured false negatives.
            if (landed > 0)
                return (null, after);
            return (OperationResult.SilentFailure(source + ": " + NothingProjected, 0), running);
        }

        // Success needs at least one segment per selected edge. For example, 5 selected with 5 or
        // more landed passes, and 5 selected with 4 landed fails.
        if (landed >= selectedBefore)
            return (null, after);

        // Fewer segments landed than edges were selected. The common cause is a stale PID — it
        // resolves to nothing and the projection proceeds without it — and the honest report is to
        // say so, because "Projected N edges" with N short states a count that is simply wrong.
        return (OperationResult.SilentFailure(
            $"{source}: {selectedBefore} edge(s) were selected but only {landed} sketch segment(s) landed, so the boundary "
            + "came across in part. Re-read the geometry with get_body_topology and retry with fresh PIDs — a stale PID "
            + "selects nothing, and a partial projection is not a conversion.", 0), running);
    }

    /// <summary>Selected-object count. -1 when unreadable — the caller then falls back to the tree.</summary>
    private static int SelectedEntityCount(IModelDoc2 doc)
    {
        try
        {
            // -1 asks for the count across all selection marks. A missing selection manager is
            // treated the same as an unreadable one.
            return doc.SelectionManager is ISelectionMgr sel ? sel.GetSelectedObjectCount2(-1) : -1;
        }
        catch
        {
            return -1;
        }
    }
}
