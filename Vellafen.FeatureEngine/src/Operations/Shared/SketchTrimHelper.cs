/*
 * Trims segments in the active sketch of a SolidWorks document and decides success by whether the
 * sketch actually changed, not by what the trim call returns. Execute snapshots the watched
 * segments and the segment count before the trim. When no segment pids are named, it snapshots
 * every segment instead. It then hands off to a per-mode routine that clears the selection,
 * selects segments by pick point or pid in a set order, and calls SketchTrim. Afterwards it
 * compares the new state with the snapshots. The public validators check the request's shape and,
 * when there is an active sketch, that each pick projected onto its segment curve does not sit
 * near an intersection.
 */
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.SketchTrimPower;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

public static class SketchTrimHelper
{
    /// <summary>
    /// Option codes handed to ISketchManager.SketchTrim; each trim mode maps to one of these
    /// values.
    /// </summary>
    private const int TrimClosest = 0;
    private const int TrimEntityPoint = 3;
    private const int TrimEntities = 4;
    private const int TrimTwoEntities = 2;
    private const int TrimInside = 6;
    private const int TrimOutside = 5;

    /// <summary>
    /// Snapshots must be taken before the mode routine runs, because success is judged by comparing
    /// before and after, e.g. SketchTrim returning true with nothing changed still yields a failure
    /// result.
    /// </summary>
    public static TrimResult Execute(
        ISketchManager sketchMgr,
        IModelDoc2 doc,
        SketchTrimPick trim)
    {
        // Blank pids are dropped here, so a coordinate-only Closest or EntityPoint pick yields an
        // empty list.
        var watchedPids = CollectWatchedPids(trim);
        // Pids that cannot be resolved get no snapshot and are later ignored during verification.
        var before = CaptureSnapshots(doc, watchedPids);
        var segmentCountBefore = TryGetSketchSegmentCount(doc);
        // The full-sketch snapshot is only paid for when there is no named segment to watch.
        var allBefore = watchedPids.Count == 0
            ? SketchModifyVerification.CaptureAllSegmentSnapshots(doc)
            : null;

        // An unhandled mode leaves the document untouched and reports not invoked.
        var invoked = trim.Mode switch
        {
            SketchTrimPowerMode.Closest => ExecuteClosest(doc, sketchMgr, trim),
            SketchTrimPowerMode.EntityPoint => ExecuteEntityPoint(doc, sketchMgr, trim),
            SketchTrimPowerMode.TwoEntities => ExecuteTwoEntities(doc, sketchMgr, trim),
            SketchTrimPowerMode.Entities => ExecuteEntities(doc, sketchMgr, trim),
            SketchTrimPowerMode.Inside => ExecuteInsideOutside(doc, sketchMgr, trim, TrimInside),
            SketchTrimPowerMode.Outside => ExecuteInsideOutside(doc, sketchMgr, trim, TrimOutside),
            _ => false
        };

        // Verification runs whatever invoked is, so an observed change counts as success even if
        // SketchTrim returned false or threw.
        var verified = VerifyTrimEffect(doc, before, watchedPids, segmentCountBefore, allBefore);
        if (verified)
            return new TrimResult(true, null);

        // invoked only changes the wording for Closest; the other modes have a single message.
        return new TrimResult(
            false,
            DescribeFailure(trim.Mode, invoked));
    }

    /// <summary>
    /// Checks only the request's fields, without touching the document, and returns null when
    /// acceptable; modes not listed here pass.
    /// </summary>
    public static string? ValidateTrim(SketchTrimPick trim)
    {
        switch (trim.Mode)
        {
            case SketchTrimPowerMode.Closest:
            case SketchTrimPowerMode.EntityPoint:
                if (!trim.PickXMeters.HasValue || !trim.PickYMeters.HasValue)
                    return $"mode '{trim.Mode}' requires pickXMm and pickYMm on the portion to remove.";
                break;

            case SketchTrimPowerMode.TwoEntities:
                if (string.IsNullOrWhiteSpace(trim.SegmentPid) || string.IsNullOrWhiteSpace(trim.BoundarySegmentPid))
                    return "mode 'twoEntities' requires segmentPid and boundarySegmentPid.";
                if (!trim.PickXMeters.HasValue || !trim.PickYMeters.HasValue)
                    return "mode 'twoEntities' requires pickXMm/pickYMm on the portion to remove (segmentPid).";
                if (!trim.BoundaryPickXMeters.HasValue || !trim.BoundaryPickYMeters.HasValue)
                    return "mode 'twoEntities' requires boundaryPickXMm/boundaryPickYMm on boundarySegmentPid.";
                break;

            case SketchTrimPowerMode.Entities:
                if (trim.Segments.Count == 0)
                    return "mode 'entities' requires segments[] with at least one { segmentPid, pickXMm, pickYMm }.";
                break;

            case SketchTrimPowerMode.Inside:
            case SketchTrimPowerMode.Outside:
                // Exactly two boundaries are accepted; one or three fail.
                if (trim.BoundarySegmentPids.Count != 2)
                    return $"mode '{trim.Mode}' requires exactly two boundarySegmentPids.";
                if (trim.TargetSegmentPids.Count == 0)
                    return $"mode '{trim.Mode}' requires at least one segmentPid to trim.";
                break;
        }

        return null;
    }

    /// <summary>
    /// Expects PickXMeters and PickYMeters to be set, as ValidateTrim ensures; a missing value
    /// throws from the null-forgiving Value access.
    /// </summary>
    private static bool ExecuteClosest(
        IModelDoc2 doc,
        ISketchManager sketchMgr,
        SketchTrimPick trim)
    {
        // With no pid the raw coordinates are used unprojected, selection is by location alone,
        // and the selected segment's pid is not checked.
        if (string.IsNullOrWhiteSpace(trim.SegmentPid))
            return ExecutePickTrim(doc, sketchMgr, null, "", trim.PickXMeters!.Value, trim.PickYMeters!.Value,
                trim.PickZMeters ?? 0, TrimClosest, passPickToTrim: true);

        // A named segment's pick is projected onto its curve and rejected if it lies near an
        // intersection, before any selection changes.
        if (!TryResolveSegment(doc, trim.SegmentPid, out var segment) || segment is null)
            return false;

        if (!TryValidateTrimPick(doc, segment, trim, out var pickX, out var pickY, out var pickZ))
            return false;

        return ExecutePickTrim(doc, sketchMgr, segment, trim.SegmentPid, pickX, pickY, pickZ,
            TrimClosest, passPickToTrim: true);
    }

    /// <summary>
    /// Same flow as ExecuteClosest, differing only in the trim option code.
    /// </summary>
    private static bool ExecuteEntityPoint(
        IModelDoc2 doc,
        ISketchManager sketchMgr,
        SketchTrimPick trim)
    {
        if (string.IsNullOrWhiteSpace(trim.SegmentPid))
            return ExecutePickTrim(doc, sketchMgr, null, "", trim.PickXMeters!.Value, trim.PickYMeters!.Value,
                trim.PickZMeters ?? 0, TrimEntityPoint, passPickToTrim: true);

        if (!TryResolveSegment(doc, trim.SegmentPid, out var segment) || segment is null)
            return false;

        if (!TryValidateTrimPick(doc, segment, trim, out var pickX, out var pickY, out var pickZ))
            return false;

        return ExecutePickTrim(doc, sketchMgr, segment, trim.SegmentPid, pickX, pickY, pickZ,
            TrimEntityPoint, passPickToTrim: true);
    }

    /// <summary>
    /// Both segments are resolved and both picks projected before the selection is cleared, so a
    /// bad input leaves the current selection alone.
    /// </summary>
    private static bool ExecuteTwoEntities(
        IModelDoc2 doc,
        ISketchManager sketchMgr,
        SketchTrimPick trim)
    {
        if (!TryResolveSegment(doc, trim.SegmentPid, out var seg1) || seg1 is null)
            return false;

        if (!TryResolveSegment(doc, trim.BoundarySegmentPid, out var seg2) || seg2 is null)
            return false;

        if (!TryValidateTrimPick(doc, seg1, trim, out var pick1X, out var pick1Y, out var pick1Z))
            return false;

        if (!TryValidateTrimPick(doc, seg2, trim.BoundaryPickXMeters!.Value, trim.BoundaryPickYMeters!.Value,
                trim.BoundaryPickZMeters ?? 0, out var pick2X, out var pick2Y, out var pick2Z))
            return false;

        // The segment to trim is selected first, replacing the selection, and the boundary is
        // appended second; SketchTrim receives zero coordinates because the selection carries the
        // picks.
        doc.ClearSelection2(true);
        if (!TrySelectSketchSegmentAtPick(doc, seg1, trim.SegmentPid!, pick1X, pick1Y, pick1Z, append: false))
            return false;
        if (!TrySelectSketchSegmentAtPick(doc, seg2, trim.BoundarySegmentPid!, pick2X, pick2Y, pick2Z, append: true))
            return false;

        return InvokeTrim(sketchMgr, TrimTwoEntities, 0, 0, 0);
    }

    /// <summary>
    /// All picks must resolve, project and select, or the method returns false without trimming,
    /// though earlier selections remain in place.
    /// </summary>
    private static bool ExecuteEntities(
        IModelDoc2 doc,
        ISketchManager sketchMgr,
        SketchTrimPick trim)
    {
        doc.ClearSelection2(true);
        for (var i = 0; i < trim.Segments.Count; i++)
        {
            var pick = trim.Segments[i];
            if (!TryResolveSegment(doc, pick.SegmentPid, out var segment) || segment is null)
                return false;
            if (!TryValidateTrimPick(doc, segment, pick.PickXMeters, pick.PickYMeters, pick.PickZMeters,
                    out var x, out var y, out var z))
                return false;

            // append is false only for the first pick, so it replaces the cleared selection and
            // the rest add to it.
            if (!TrySelectSketchSegmentAtPick(doc, segment, pick.SegmentPid, x, y, z, append: i > 0))
                return false;
        }

        return InvokeTrim(sketchMgr, TrimEntities, 0, 0, 0);
    }

    /// <summary>
    /// option is TrimInside or TrimOutside, and the boundary pair is selected before the target
    /// segments.
    /// </summary>
    private static bool ExecuteInsideOutside(
        IModelDoc2 doc,
        ISketchManager sketchMgr,
        SketchTrimPick trim,
        int option)
    {
        doc.ClearSelection2(true);
        if (!SelectSegmentsByPidWithoutClear(doc, trim.BoundarySegmentPids, firstAppend: false))
            return false;
        // firstAppend true makes even the first target add to the boundary selection instead of
        // replacing it.
        if (!SelectSegmentsByPidWithoutClear(doc, trim.TargetSegmentPids, firstAppend: true))
            return false;

        return InvokeTrim(sketchMgr, option, 0, 0, 0);
    }

    /// <summary>
    /// Clears the selection, selects one segment at the pick, then trims; when passPickToTrim is
    /// false, zeros are sent in place of the coordinates.
    /// </summary>
    private static bool ExecutePickTrim(
        IModelDoc2 doc,
        ISketchManager sketchMgr,
        ISketchSegment? segment,
        string segmentPid,
        double pickX,
        double pickY,
        double pickZ,
        int trimOption,
        bool passPickToTrim)
    {
        doc.ClearSelection2(true);
        if (!TrySelectSketchSegmentAtPick(doc, segment, segmentPid, pickX, pickY, pickZ, append: false))
            return false;

        return InvokeTrim(
            sketchMgr,
            trimOption,
            passPickToTrim ? pickX : 0,
            passPickToTrim ? pickY : 0,
            passPickToTrim ? pickZ : 0);
    }

    /// <summary>
    /// Selects by the segment's selection name at the pick; if that fails and a name was used, it
    /// retries by location only. Any exception yields false.
    /// </summary>
    private static bool TrySelectSketchSegmentAtPick(
        IModelDoc2 doc,
        ISketchSegment? segment,
        string expectedPid,
        double pickX,
        double pickY,
        double pickZ,
        bool append)
    {
        try
        {
            var ext = doc.Extension;
            if (ext is null)
                return false;

            var name = segment is null ? "" : SketchTrimGeometry.TryGetSegmentSelectionName(segment) ?? "";
            if (!ext.SelectByID2(name, "SKETCHSEGMENT", pickX, pickY, pickZ, append, 0, null, 0))
            {
                // With an empty name the first attempt was already location-only, so there is no
                // retry.
                if (string.IsNullOrEmpty(name)
                    || !ext.SelectByID2("", "SKETCHSEGMENT", pickX, pickY, pickZ, append, 0, null, 0))
                    return false;
            }

            // A blank expected pid means any segment found at the point is accepted.
            if (string.IsNullOrWhiteSpace(expectedPid))
                return true;

            return TryVerifySelectedSegmentPid(doc, expectedPid);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Leans toward accepting. It returns false only when nothing is selected or the last selected
    /// segment has a different pid, and true when it cannot tell.
    /// </summary>
    private static bool TryVerifySelectedSegmentPid(IModelDoc2 doc, string expectedPid)
    {
        try
        {
            if (doc.SelectionManager is not ISelectionMgr selMgr)
                return true;

            var count = selMgr.GetSelectedObjectCount2(-1);
            if (count <= 0)
                return false;

            // Selection indices start at 1, so index count is the most recently added object.
            if (selMgr.GetSelectedObject6(count, -1) is not ISketchSegment selected)
                return true;

            var pid = TryGetSegmentPid(doc, selected);
            if (string.IsNullOrWhiteSpace(pid))
                return true;

            return string.Equals(pid, expectedPid, StringComparison.Ordinal);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// A segment that is not an IEntity has no readable pid, and the null is treated as unknown by
    /// the caller.
    /// </summary>
    private static string? TryGetSegmentPid(IModelDoc2 doc, ISketchSegment segment)
    {
        if (segment is not IEntity entity)
            return null;

        return EntityPidReader.TryGetEntityPid(doc, entity);
    }

    /// <summary>
    /// Stops at the first pid that fails to select and leaves earlier selections in place.
    /// </summary>
    private static bool SelectSegmentsByPidWithoutClear(IModelDoc2 doc, IReadOnlyList<string> pids, bool firstAppend)
    {
        for (var i = 0; i < pids.Count; i++)
        {
            var append = firstAppend || i > 0;
            if (!SketchSegmentPidSelector.TrySelectSegmentWithoutClear(doc, pids[i], append))
                return false;
        }

        return true;
    }

    /// <summary>Closest point on the segment curve to the trim pick.</summary>
    public static bool TryResolvePickOnSegment(
        ISketchSegment segment,
        SketchTrimPick trim,
        out double pickX,
        out double pickY,
        out double pickZ)
    {
        // Outputs are zeroed so a missing pick reports the origin. When the pick is present, a
        // failed projection leaves the reference point in the outputs instead.
        pickX = pickY = pickZ = 0;
        if (!trim.PickXMeters.HasValue || !trim.PickYMeters.HasValue)
            return false;

        return TryGetClosestPointOnSegment(
            segment,
            trim.PickXMeters.Value,
            trim.PickYMeters.Value,
            trim.PickZMeters ?? 0,
            out pickX,
            out pickY,
            out pickZ);
    }

    /// <summary>
    /// Reads the primary pick from trim and requires PickXMeters and PickYMeters to be set.
    /// </summary>
    private static bool TryValidateTrimPick(
        IModelDoc2 doc,
        ISketchSegment segment,
        SketchTrimPick trim,
        out double pickX,
        out double pickY,
        out double pickZ)
    {
        return TryValidateTrimPick(
            doc,
            segment,
            trim.PickXMeters!.Value,
            trim.PickYMeters!.Value,
            trim.PickZMeters ?? 0,
            out pickX,
            out pickY,
            out pickZ);
    }

    /// <summary>
    /// Projects the reference point onto the curve, then rejects it if the projected point is near
    /// an intersection with other sketch geometry.
    /// </summary>
    private static bool TryValidateTrimPick(
        IModelDoc2 doc,
        ISketchSegment segment,
        double refX,
        double refY,
        double refZ,
        out double pickX,
        out double pickY,
        out double pickZ)
    {
        pickX = pickY = pickZ = 0;
        if (!TryGetClosestPointOnSegment(segment, refX, refY, refZ, out pickX, out pickY, out pickZ))
            return false;

        // With no active sketch there is nothing to intersect with, so the projected pick is
        // accepted.
        var sketch = doc.SketchManager?.ActiveSketch;
        if (sketch is null)
            return true;

        var intersections = SketchTrimGeometry.CollectIntersections(segment, sketch);
        return !SketchTrimGeometry.IsNearIntersection(pickX, pickY, pickZ, intersections);
    }

    public static string? GetPickValidationError(
        IModelDoc2 doc,
        ISketchSegment segment,
        SketchTrimPick trim) =>
        GetPickValidationError(doc, segment, trim.PickXMeters, trim.PickYMeters, trim.PickZMeters);

    /// <summary>
    /// Follows the same checks as TryValidateTrimPick but returns a message, or null when the pick
    /// is usable.
    /// </summary>
    public static string? GetPickValidationError(
        IModelDoc2 doc,
        ISketchSegment segment,
        double? refXMeters,
        double? refYMeters,
        double? refZMeters)
    {
        // A missing Z defaults to 0 below, while X and Y are mandatory.
        if (!refXMeters.HasValue || !refYMeters.HasValue)
            return "pickXMm and pickYMm are required.";

        if (!TryGetClosestPointOnSegment(
                segment,
                refXMeters.Value,
                refYMeters.Value,
                refZMeters ?? 0,
                out var pickX,
                out var pickY,
                out var pickZ))
            return "Could not resolve pick onto the segment curve.";

        var sketch = doc.SketchManager?.ActiveSketch;
        if (sketch is null)
            return null;

        var intersections = SketchTrimGeometry.CollectIntersections(segment, sketch);
        if (SketchTrimGeometry.IsNearIntersection(pickX, pickY, pickZ, intersections))
        {
            return "Resolved pick lies on a segment intersection (ambiguous trim). "
                   + "Place pickXMm/pickYMm on the arc portion to remove, away from intersectionPointsMm.";
        }

        return null;
    }

    /// <summary>
    /// Checks the picks against the document after ValidateTrim has passed; Inside and Outside
    /// carry no picks, so they fall through to the default case.
    /// </summary>
    public static string? ValidateTrimPicks(IModelDoc2 doc, SketchTrimPick trim)
    {
        switch (trim.Mode)
        {
            case SketchTrimPowerMode.Closest:
            case SketchTrimPowerMode.EntityPoint:
                // Coordinate-only picks are neither projected nor checked for intersections here.
                if (string.IsNullOrWhiteSpace(trim.SegmentPid))
                {
                    if (!trim.PickXMeters.HasValue || !trim.PickYMeters.HasValue)
                        return "pickXMm and pickYMm are required for coordinate-only trim picks.";
                    return null;
                }

                if (!TryResolveSegment(doc, trim.SegmentPid, out var segment) || segment is null)
                    return $"segmentPid '{trim.SegmentPid}' could not be resolved in the active sketch.";
                return GetPickValidationError(doc, segment, trim);

            case SketchTrimPowerMode.TwoEntities:
                // Both pids are resolved before any pick check. The source pick's error takes
                // precedence over the boundary's.
                if (!TryResolveSegment(doc, trim.SegmentPid, out var sourceSeg) || sourceSeg is null)
                    return $"segmentPid '{trim.SegmentPid}' could not be resolved in the active sketch.";
                if (!TryResolveSegment(doc, trim.BoundarySegmentPid, out var boundarySeg) || boundarySeg is null)
                    return $"boundarySegmentPid '{trim.BoundarySegmentPid}' could not be resolved in the active sketch.";

                var sourceError = GetPickValidationError(doc, sourceSeg, trim);
                if (sourceError is not null)
                    return sourceError;

                return GetPickValidationError(
                    doc,
                    boundarySeg,
                    trim.BoundaryPickXMeters,
                    trim.BoundaryPickYMeters,
                    trim.BoundaryPickZMeters);

            case SketchTrimPowerMode.Entities:
                // Returns on the first failing pick, prefixed with its pid.
                foreach (var pick in trim.Segments)
                {
                    if (!TryResolveSegment(doc, pick.SegmentPid, out var poolSeg) || poolSeg is null)
                        return $"segments[].segmentPid '{pick.SegmentPid}' could not be resolved in the active sketch.";

                    var poolError = GetPickValidationError(doc, poolSeg, pick.PickXMeters, pick.PickYMeters, pick.PickZMeters);
                    if (poolError is not null)
                        return $"segments[] pick for '{pick.SegmentPid}': {poolError}";
                }

                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Unlike ValidateTrimPicks, keeps going past failures. It returns every error and the usable
    /// picks in input order.
    /// </summary>
    public static (IReadOnlyList<SketchTrimSegmentPick> Valid, IReadOnlyList<string> Errors) PartitionEntitiesSegments(
        IModelDoc2 doc,
        SketchTrimPick trim)
    {
        var valid = new List<SketchTrimSegmentPick>();
        var errors = new List<string>();

        foreach (var pick in trim.Segments)
        {
            if (!TryResolveSegment(doc, pick.SegmentPid, out var segment) || segment is null)
            {
                errors.Add($"segments[] pick for '{pick.SegmentPid}': segmentPid could not be resolved in the active sketch.");
                continue;
            }

            // These per-segment coordinates are not nullable, so the required-value check inside
            // never fails here.
            var err = GetPickValidationError(
                doc,
                segment,
                new double?(pick.PickXMeters),
                new double?(pick.PickYMeters),
                new double?(pick.PickZMeters));
            if (err is not null)
            {
                errors.Add($"segments[] pick for '{pick.SegmentPid}': {err}");
                continue;
            }

            valid.Add(pick);
        }

        return (valid, errors);
    }

    /// <summary>
    /// Outputs start as the reference point, so on false callers still hold the input unchanged.
    /// False comes from a missing curve, a result shorter than three values, or any exception. For
    /// example, a reference of (0.01, 0.02, 0) against a line lying on the x axis projects to
    /// (0.01, 0, 0).
    /// </summary>
    public static bool TryGetClosestPointOnSegment(
        ISketchSegment segment,
        double refX,
        double refY,
        double refZ,
        out double pickX,
        out double pickY,
        out double pickZ)
    {
        pickX = refX;
        pickY = refY;
        pickZ = refZ;

        try
        {
            if (segment.GetCurve() is not ICurve curve)
                return false;

            if (curve.GetClosestPointOn(refX, refY, refZ) is not double[] pt || pt.Length < 3)
                return false;

            pickX = pt[0];
            pickY = pt[1];
            pickZ = pt[2];
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryResolveSegment(IModelDoc2 doc, string pid, out ISketchSegment? segment) =>
        SketchSegmentPidSelector.TryResolveSegment(doc, pid, out segment);

    /// <summary>
    /// Returns -1 when the count is unknown (no active sketch or an exception), and 0 when the
    /// segment list is not an object array.
    /// </summary>
    private static int TryGetSketchSegmentCount(IModelDoc2 doc)
    {
        try
        {
            var sketch = doc.SketchManager?.ActiveSketch;
            if (sketch is null)
                return -1;
            return (sketch.GetSketchSegments() as object[])?.Length ?? 0;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// TwoEntities watches only the segment being trimmed, not the boundary. Inside and Outside add
    /// the target pids as given, without dropping blanks.
    /// </summary>
    private static List<string> CollectWatchedPids(SketchTrimPick trim)
    {
        var pids = new List<string>();
        switch (trim.Mode)
        {
            case SketchTrimPowerMode.Closest:
            case SketchTrimPowerMode.EntityPoint:
            case SketchTrimPowerMode.TwoEntities:
                if (!string.IsNullOrWhiteSpace(trim.SegmentPid))
                    pids.Add(trim.SegmentPid);
                break;
            case SketchTrimPowerMode.Entities:
                foreach (var seg in trim.Segments)
                {
                    if (!string.IsNullOrWhiteSpace(seg.SegmentPid))
                        pids.Add(seg.SegmentPid);
                }
                break;
            case SketchTrimPowerMode.Inside:
            case SketchTrimPowerMode.Outside:
                pids.AddRange(trim.TargetSegmentPids);
                break;
        }

        return pids;
    }

    /// <summary>
    /// Keys compare ordinally; a repeated pid just overwrites its own entry.
    /// </summary>
    private static Dictionary<string, SketchTrimSegmentSnapshot> CaptureSnapshots(
        IModelDoc2 doc,
        IReadOnlyList<string> pids)
    {
        var dict = new Dictionary<string, SketchTrimSegmentSnapshot>(StringComparer.Ordinal);
        foreach (var pid in pids)
        {
            if (!TryResolveSegment(doc, pid, out var segment) || segment is null)
                continue;
            dict[pid] = SketchTrimSegmentSnapshot.Capture(segment);
        }

        return dict;
    }

    /// <summary>
    /// Checks in order of cost. A segment-count change wins first, e.g. 5 before and 6 after when a
    /// trim splits a segment. A count of -1 on either side skips that test.
    /// </summary>
    private static bool VerifyTrimEffect(
        IModelDoc2 doc,
        IReadOnlyDictionary<string, SketchTrimSegmentSnapshot> before,
        IReadOnlyList<string> watchedPids,
        int segmentCountBefore,
        IReadOnlyDictionary<string, SketchTrimSegmentSnapshot>? allBefore)
    {
        var segmentCountAfter = TryGetSketchSegmentCount(doc);
        if (segmentCountBefore >= 0 && segmentCountAfter >= 0 && segmentCountAfter != segmentCountBefore)
            return true;

        // Without watched pids, only the whole-sketch comparison can prove a change; a missing
        // full snapshot means failure.
        if (watchedPids.Count == 0)
            return allBefore is not null
                   && SketchModifyVerification.AnySegmentGeometryChanged(doc, allBefore);

        foreach (var pid in watchedPids)
        {
            // Pids with no before-snapshot could not be resolved at the start and are skipped.
            if (!before.TryGetValue(pid, out var snap))
                continue;

            // A watched segment that can no longer be resolved is taken as removed by the trim,
            // which counts as a change.
            if (!TryResolveSegment(doc, pid, out var segment) || segment is null)
                return true;

            if (snap.HasGeometryChanged(SketchTrimSegmentSnapshot.Capture(segment)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Exceptions from SketchTrim are turned into false, which Execute records as not invoked.
    /// </summary>
    private static bool InvokeTrim(ISketchManager sketchMgr, int option, double x, double y, double z)
    {
        try
        {
            return sketchMgr.SketchTrim(option, x, y, z);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only Closest distinguishes a call that ran without effect from one that did not run.
    /// </summary>
    private static string DescribeFailure(SketchTrimPowerMode mode, bool invoked)
    {
        return mode switch
        {
            SketchTrimPowerMode.Closest =>
                invoked
                    ? "Trim-to-closest did not change geometry. pickXMm/pickYMm must lie on the portion to remove (not an intersection)."
                    : "Trim-to-closest failed. SelectByID2 at pick on the portion to remove, then SketchTrim(closest).",
            SketchTrimPowerMode.EntityPoint =>
                "Entity-point trim failed. pickXMm/pickYMm must reference the segment portion to remove.",
            SketchTrimPowerMode.TwoEntities =>
                "Two-entity trim failed. Requires segmentPid + boundarySegmentPid + pickXMm/pickYMm + boundaryPickXMm/boundaryPickYMm on portions to remove.",
            SketchTrimPowerMode.Entities =>
                "Power-trim (entities) failed. Select each segment at pick via SelectByID2, then SketchTrim(entities).",
            SketchTrimPowerMode.Inside =>
                "Trim-inside failed. Verify two boundarySegmentPids form a boundary and segmentPids intersect it.",
            SketchTrimPowerMode.Outside =>
                "Trim-outside failed. Verify two boundarySegmentPids form a boundary and segmentPids intersect it.",
            _ => "Trim failed."
        };
    }

    /// <summary>
    /// FailureReason is null exactly when Success is true, as Execute builds it.
    /// </summary>
    public sealed record TrimResult(bool Success, string? FailureReason);
}
