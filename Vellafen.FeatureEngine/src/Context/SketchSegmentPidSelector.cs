/*
 * Turns base64 persistent IDs into live sketch segments or points and selects them in the open
 * document, both for highlighting and for building relation input. Resolution goes through
 * PersistentReferenceResolver, then RemapToActiveSketchSegment swaps in the active sketch's
 * segment that carries the same raw PID. Selection tries a direct Select4 and a position pick with
 * SelectByID2, and VerifySelectedPid compares the PID of the last selected object with the
 * expected one; a position pick that fails this check is removed again. Public entry points catch
 * exceptions and report false, and relation selection adds entities in list order under one mark.
 */
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Selects sketch segments by entity PID for preview highlighting (before feature commit).
/// </summary>
public static class SketchSegmentPidSelector
{
    /// <summary>
    /// Unless appending, the selection is cleared before the PID is resolved, so a failed
    /// resolution still leaves nothing selected.
    /// </summary>
    public static bool TrySelectSegment(IModelDoc2 doc, string pidBase64, bool append = false, int mark = 0)
    {
        try
        {
            if (!append) doc.ClearSelection2(true);
            return TrySelectSegmentWithoutClear(doc, pidBase64, append, mark);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Selects a sketch segment at an explicit view position. Use when persisted geometry has already moved
    /// and the visible entity can be located from live sketch geometry or view markers.
    /// </summary>
    public static bool TrySelectSegmentAtPoint(
        IModelDoc2 doc,
        string pidBase64,
        double xMeters,
        double yMeters,
        double zMeters,
        bool append = false,
        int mark = 0)
    {
        try
        {
            // Resolving first means an unresolvable PID returns before the selection is cleared,
            // leaving it untouched.
            if (!TryResolveSegment(doc, pidBase64, out var sketchSeg) || sketchSeg is null)
                return false;

            // The given point is snapped onto the live curve so the position pick lands on the
            // segment; if the projection fails, the raw point is used.
            if (!SketchSegmentGeometry.TryGetClosestPointOnSegment(
                    sketchSeg, xMeters, yMeters, zMeters, out var pickX, out var pickY, out var pickZ))
            {
                pickX = xMeters;
                pickY = yMeters;
                pickZ = zMeters;
            }

            if (!append) doc.ClearSelection2(true);
            return TrySelectResolvedSegment(doc, sketchSeg, pidBase64, pickX, pickY, pickZ, append, mark);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Select an existing segment without clearing selection (e.g. second entity for offset distance).
    /// </summary>
    public static bool TrySelectSegmentWithoutClear(IModelDoc2 doc, string pidBase64, bool append, int mark = 0)
    {
        try
        {
            if (!TryResolveSegment(doc, pidBase64, out var sketchSeg) || sketchSeg is null)
                return false;

            // The pick point is the segment's midpoint, or failing that the curve point nearest
            // the origin; with neither, no selection is attempted.
            if (!SketchSegmentGeometry.TryGetMidpointMeters(sketchSeg, out var x, out var y, out var z))
            {
                if (!SketchSegmentGeometry.TryGetClosestPointOnSegment(
                        sketchSeg, 0, 0, 0, out x, out y, out z))
                    return false;
            }

            return TrySelectResolvedSegment(doc, sketchSeg, pidBase64, x, y, z, append, mark);
        }
        catch
        {
            return false;
        }
    }

    public static bool TrySelectEntitiesForRelation(
        IModelDoc2 doc,
        IReadOnlyList<string> pids,
        int mark = 0)
    {
        // A null or empty list fails without touching the selection.
        if (pids is null || pids.Count == 0) return false;

        try
        {
            doc.ClearSelection2(true);
            for (var i = 0; i < pids.Count; i++)
            {
                // The first entity replaces the selection and each later one appends, all under
                // the same mark; the loop stops at the first failure and leaves earlier entities
                // selected.
                if (!TrySelectEntityForRelation(doc, pids[i], append: i > 0, mark: mark))
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TrySelectEntityForRelation(
        IModelDoc2 doc,
        string pidBase64,
        bool append,
        int mark = 0)
    {
        try
        {
            if (!PersistentReferenceResolver.TryResolve(doc, pidBase64, out var entity, out _)
                || entity is null)
                return false;

            if (CoerceSketchSegment(entity) is { } sketchSeg)
            {
                sketchSeg = RemapToActiveSketchSegment(doc, sketchSeg, pidBase64) ?? sketchSeg;
                if (!SketchSegmentGeometry.TryGetMidpointMeters(
                        sketchSeg, out var x, out var y, out var z)
                    && !SketchSegmentGeometry.TryGetClosestPointOnSegment(
                        sketchSeg, 0, 0, 0, out x, out y, out z))
                {
                    return false;
                }

                // Here the position pick is tried before Select4, the reverse of
                // TrySelectResolvedSegment, and a Select4 success is accepted without any PID
                // check.
                return TrySelectByCoordinates(doc, sketchSeg, pidBase64, x, y, z, append, mark)
                    || TrySelect4(doc, sketchSeg, append, mark);
            }

            // Sketch points take their own path; any other entity type fails.
            if (entity is ISketchPoint point)
                return TrySelectPointForRelation(doc, point, append, mark);

            return false;
        }
        catch
        {
            return false;
        }
    }

    private static bool TrySelectPointForRelation(
        IModelDoc2 doc,
        ISketchPoint point,
        bool append,
        int mark)
    {
        double x, y, z;
        try
        {
            x = point.X;
            y = point.Y;
            z = point.Z;
        }
        catch
        {
            return false;
        }

        // The point is picked by position alone with an empty name, and the result is not checked
        // against the PID.
        var ext = doc.Extension;
        if (ext is not null
            && ext.SelectByID2(
                "",
                "SKETCHPOINT",
                x,
                y,
                z,
                append,
                mark,
                null,
                (int)swSelectOption_e.swSelectOptionDefault))
        {
            return true;
        }

        try
        {
            // A non-zero mark needs select data that carries it; if none can be created, the
            // unmarked Select4 below runs instead.
            if (mark != 0)
            {
                var data = (doc.SelectionManager as ISelectionMgr)?.CreateSelectData();
                if (data is not null)
                {
                    data.Mark = mark;
                    return point.Select4(append, data);
                }
            }

            return point.Select4(append, null);
        }
        catch
        {
            return false;
        }
    }

    public static bool TryResolveSegment(IModelDoc2 doc, string pidBase64, out ISketchSegment? segment)
        => TryResolveSegment(doc, pidBase64, out segment, out _);

    /// <summary>
    /// On success the segment is non-null, and it is the live active-sketch segment whenever one
    /// with the same raw PID exists; malformedReason is passed through from
    /// PersistentReferenceResolver.
    /// </summary>
    public static bool TryResolveSegment(
        IModelDoc2 doc,
        string pidBase64,
        out ISketchSegment? segment,
        out string? malformedReason)
    {
        segment = null;
        malformedReason = null;
        try
        {
            if (!PersistentReferenceResolver.TryResolve(doc, pidBase64, out var entity, out malformedReason)
                || entity is null)
                return false;

            // Only segments, lines and arcs are accepted, so a PID that resolves to a point still
            // yields false here.
            segment = CoerceSketchSegment(entity);
            if (segment is null)
                return false;

            segment = RemapToActiveSketchSegment(doc, segment, pidBase64);
            return true;
        }
        catch
        {
            segment = null;
            return false;
        }
    }

    private static bool TrySelectResolvedSegment(
        IModelDoc2 doc,
        ISketchSegment segment,
        string pidBase64,
        double x,
        double y,
        double z,
        bool append,
        int mark)
    {
        // A direct Select4 counts only if the PID check passes or cannot be made; otherwise the
        // position pick is tried.
        if (TrySelect4(doc, segment, append, mark)
            && VerifySelectedPid(doc, pidBase64, permissiveWhenUnknown: true))
        {
            return true;
        }

        return TrySelectByCoordinates(doc, segment, pidBase64, x, y, z, append, mark);
    }

    private static bool TrySelectByCoordinates(
        IModelDoc2 doc,
        ISketchSegment segment,
        string pidBase64,
        double x,
        double y,
        double z,
        bool append,
        int mark)
    {
        var ext = doc.Extension;
        if (ext is null) return false;

        // The pick is made by segment name first; only if SelectByID2 finds nothing is an unnamed
        // pick at the same position tried.
        var selectionName = SketchSegmentGeometry.TryGetSelectionName(segment) ?? "";
        var option = (int)swSelectOption_e.swSelectOptionDefault;
        // Only a pick that this call added is taken back, never an earlier entity it hit again.
        var selectedBefore = append ? SelectedCount(doc) : 0;
        if (ext.SelectByID2(
                selectionName,
                "SKETCHSEGMENT",
                x,
                y,
                z,
                append,
                mark,
                null,
                option))
        {
            // The named pick is checked permissively; if it hit a different segment, that pick is
            // removed and no unnamed retry follows.
            if (VerifySelectedPid(doc, pidBase64, permissiveWhenUnknown: true))
                return true;
            DeselectLastSelected(doc, selectedBefore);
            return false;
        }

        // The unnamed retry runs only when a name was tried first, and its PID check is strict
        // because a pure position pick can land on a neighbouring segment.
        if (!string.IsNullOrEmpty(selectionName)
            && ext.SelectByID2(
                "",
                "SKETCHSEGMENT",
                x,
                y,
                z,
                append,
                mark,
                null,
                option))
        {
            if (VerifySelectedPid(doc, pidBase64, permissiveWhenUnknown: false))
                return true;
            DeselectLastSelected(doc, selectedBefore);
        }

        return false;
    }

    /// <summary>
    /// Selection indices are 1-based, so index count is the most recent item; it is removed only if
    /// the count grew past selectedBefore. With selectedBefore 2 and count 3, item 3 is deselected;
    /// with count 2, nothing changes.
    /// </summary>
    private static void DeselectLastSelected(IModelDoc2 doc, int selectedBefore)
    {
        try
        {
            if (doc.SelectionManager is not ISelectionMgr selectionMgr) return;
            var count = selectionMgr.GetSelectedObjectCount2(-1);
            if (count > selectedBefore) selectionMgr.DeSelect2(new[] { count }, -1);
        }
        catch
        {
            // Selection left as is when it cannot be read.
        }
    }

    /// <summary>
    /// A selection that cannot be read counts as zero items.
    /// </summary>
    private static int SelectedCount(IModelDoc2 doc)
    {
        try
        {
            return doc.SelectionManager is ISelectionMgr selectionMgr
                ? selectionMgr.GetSelectedObjectCount2(-1)
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Graph resolution may return a segment owned by a closed sketch after switching the sketch service into edit state.
    /// </summary>
    private static ISketchSegment? RemapToActiveSketchSegment(IModelDoc2 doc, ISketchSegment resolved, string pidBase64)
    {
        try
        {
            var active = (doc.SketchManager as ISketchManager)?.ActiveSketch;
            if (active is null) return resolved;

            var raw = active.GetSketchSegments() as object[];
            if (raw is null) return resolved;

            // The expected PID is reduced to its raw token before comparing. The first active
            // segment whose PID matches ordinally is returned, and if none matches the resolved
            // segment is kept.
            var token = EntityWireToken.RawPid(pidBase64);
            foreach (var obj in raw)
            {
                if (obj is not ISketchSegment seg) continue;
                var segPid = TryGetSegmentPid(doc, seg);
                if (string.Equals(segPid, token, StringComparison.Ordinal))
                    return seg;
            }
        }
        catch
        {
            // Keep resolved segment when active-sketch enumeration fails.
        }

        return resolved;
    }

    /// <summary>
    /// Returns null for anything that is not a segment, line or arc.
    /// </summary>
    private static ISketchSegment? CoerceSketchSegment(object obj)
    {
        if (obj is ISketchSegment segment) return segment;
        if (obj is ISketchLine line) return (ISketchSegment)line;
        if (obj is ISketchArc arc) return (ISketchSegment)arc;
        return null;
    }

    /// <summary>
    /// Segments exposing IEntity are selected through it; others go through LateBoundSelection with
    /// the same append flag and select data.
    /// </summary>
    private static bool TrySelect4(IModelDoc2 doc, ISketchSegment segment, bool append, int mark)
    {
        try
        {
            // If the select data cannot be created, the unmarked path below runs and the mark is
            // dropped.
            if (mark != 0)
            {
                var data = (doc.SelectionManager as ISelectionMgr)?.CreateSelectData();
                if (data is not null)
                {
                    data.Mark = mark;
                    if (segment is IEntity entity)
                        return entity.Select4(append, data);
                    return LateBoundSelection.TrySelect4LateBound(segment, append, data);
                }
            }

            if (segment is IEntity entityPlain)
                return entityPlain.Select4(append, null);
            return LateBoundSelection.TrySelect4LateBound(segment, append, null);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Verifies the last selected entity matches the expected PID (when resolvable).
    /// </summary>
    private static bool VerifySelectedPid(IModelDoc2 doc, string expectedPid, bool permissiveWhenUnknown)
    {
        try
        {
            if (doc.SelectionManager is not ISelectionMgr selectionMgr)
                return permissiveWhenUnknown;

            // Only the item at the highest index is checked. An empty selection fails even in
            // permissive mode, while a non-segment item, a segment without a PID, or an exception
            // returns permissiveWhenUnknown.
            var count = selectionMgr.GetSelectedObjectCount2(-1);
            if (count <= 0) return false;

            if (selectionMgr.GetSelectedObject6(count, -1) is not ISketchSegment picked)
                return permissiveWhenUnknown;

            var selectedPid = TryGetSegmentPid(doc, picked);
            if (string.IsNullOrWhiteSpace(selectedPid))
                return permissiveWhenUnknown;

            // Both sides are compared as raw tokens, ordinally.
            return string.Equals(selectedPid, EntityWireToken.RawPid(expectedPid), StringComparison.Ordinal);
        }
        catch
        {
            return permissiveWhenUnknown;
        }
    }

    public static IReadOnlyList<(string? Pid, ISketchSegment Segment)> EnumerateActiveSketchSegments(IModelDoc2 doc)
    {
        // Each segment of the active sketch is listed with its PID, which is null when none can be
        // read. No active sketch gives an empty list, and a failure partway through keeps the
        // entries already added.
        var list = new List<(string? Pid, ISketchSegment Segment)>();
        try
        {
            var sketch = (doc.SketchManager as ISketchManager)?.ActiveSketch;
            if (sketch?.GetSketchSegments() is not object[] raw) return list;

            foreach (var obj in raw)
            {
                if (obj is not ISketchSegment seg) continue;
                var pid = TryGetSegmentPid(doc, seg);
                list.Add((pid, seg));
            }
        }
        catch
        {
            // Active sketch unavailable.
        }

        return list;
    }

    public static string? TryGetSegmentPid(IModelDoc2 doc, ISketchSegment segment)
    {
        // Only segments that are also IEntity can carry a PID; for others the result is null.
        if (segment is not IEntity entity) return null;
        return EntityPidReader.TryGetEntityPid(doc, entity);
    }
}
