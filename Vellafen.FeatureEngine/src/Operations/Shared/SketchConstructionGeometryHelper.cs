// Vellafen.FeatureEngine/Operations/Shared/SketchConstructionGeometryHelper.cs
// Shared construction-geometry logic used by the sketch creators.
//
// How it works:
//   - The flag is set AFTER the entity exists, via ISketchSegment.ConstructionGeometry = true. Re-reading uses the
//     same per-segment ISketchSegment.ConstructionGeometry bool.
//   - Centerlines are left to their creator and never flagged here.
//   - `constructionGeometry: false` => nothing is flagged, so this stays a no-op for the default case.
//
// The helper is best-effort: any segment that doesn't support ConstructionGeometry (COM null dispatch, edge
// segment, foreign segment type) is silently skipped and the host's outer CreateAt still succeeds. This keeps
// the "additive only, never errors" contract.

using System.Collections.Generic;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Applies and reads the per-segment construction flag after creation; every write and read is
/// wrapped so a segment that rejects the flag is skipped rather than failing the host creator.
/// </summary>
internal static class SketchConstructionGeometryHelper
{
    /// <summary>
    /// Flags the given segments as construction geometry IF construction geometry was requested and the kind is
    /// NOT Centerline. Centerlines are never flagged through the per-segment writer here.
    /// <para>
    /// Returns TRUE when nothing needs flagging (not requested, or the kind is Centerline) or when the flag was
    /// applied at least once. Returns FALSE if there are no segments or no segment accepted the flag.
    /// </para>
    /// </summary>
    public static bool Apply(
        IReadOnlyList<ISketchSegment> segments,
        SketchEntitySpec e)
    {
        // The kind check runs before the empty-list check, so a Centerline or an unrequested flag
        // reports true even with zero segments.
        if (!e.ConstructionGeometry || e.Kind == SketchEntityKind.Centerline)
        {
            // Centerline (and the default construction:false) never uses the per-segment writer.
            return true;
        }
        // An empty list with the flag requested reports false, because nothing could carry the
        // flag.
        if (segments.Count == 0) return false;

        bool any = false;
        foreach (var seg in segments)
        {
            try
            {
                seg.ConstructionGeometry = true;
                // Set only after the write succeeds, so the result is true if at least one segment
                // took the flag; for example, 3 segments with 1 throwing still return true.
                any = true;
            }
            catch
            {
                // Foreign segment type, callout object, or a transient COM error. Skipped per the additive
                // contract — never poison the host creator's outcome over an opt-in flag.
            }
        }
        return any;
    }

    /// <summary>
    /// Flags ONE segment as construction geometry (used by primitives that emit a single ISketchSegment).
    /// Same Centerline-skip rule as the multi-segment overload above.
    /// </summary>
    public static void Apply(
        ISketchSegment? seg,
        SketchEntityKind kind,
        bool constructionGeometry)
    {
        // A null segment is treated like "nothing to flag" and returns silently, matching the
        // additive contract.
        if (!constructionGeometry || kind == SketchEntityKind.Centerline || seg is null) return;
        try
        {
            seg.ConstructionGeometry = true;
        }
        catch
        {
            // Same as above — additive contract.
        }
    }

    /// <summary>
    /// Reads the post-create construction flag from a segment. Best-effort: a COM throw on a
    /// foreign segment type returns false (treated as a normal profile segment).
    /// </summary>
    public static bool IsConstruction(ISketchSegment segment)
    {
        try
        {
            return segment.ConstructionGeometry;
        }
        catch
        {
            // A segment whose flag cannot be read counts as a profile segment, so
            // ProfileSegmentCount never undercounts profile geometry because of a COM throw.
            return false;
        }
    }

    /// <summary>
    /// Counts the segments that are NOT currently construction geometry. Used by the host creators to fill
    /// <c>SketchCreateResult.ProfileSegmentCount</c> alongside the existing <c>SegmentCount</c>.
    /// </summary>
    public static int ProfileSegmentCount(IReadOnlyList<ISketchSegment> segments)
    {
        int n = 0;
        foreach (var s in segments)
        {
            // Reads the flag live, so this must run after Apply to reflect the flags just set; an
            // empty list gives 0.
            if (!IsConstruction(s)) n++;
        }
        return n;
    }
}
