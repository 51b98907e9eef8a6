using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>One straight edge of a view: its model length and the length the view shows it at, millimetres.</summary>
internal readonly record struct SeenEdge(double LengthMm, double SeenMm);

/// <summary>
/// Where a sheet-metal drawing states its sheet thickness: in a view that looks along a bend's axis
/// (so the bend is seen edge-on), on a straight edge as long as the sheet is thick and seen at that
/// length. Pure logic.
/// </summary>
internal static class SheetThicknessPlacement
{
    /// <summary>Two lengths this close are the same length, millimetres.</summary>
    private const double SameLengthMm = BendArcs.SameThicknessMm;

    /// <summary>
    /// Whether the view, looking along <paramref name="direction"/>, sees a bend edge-on: some pair
    /// of its bend arcs spans the sheet's thickness and has its axis along the line of sight.
    /// </summary>
    public static bool SeesABendEdgeOn(IReadOnlyList<BendArc> arcs, Vec3 direction, double thicknessMm) =>
        BendArcs.Pairs(arcs).Any(pair => BendArcs.Spans(pair, thicknessMm) && pair.Inner.Axis.Parallel(direction));

    /// <summary>
    /// The index of the first edge that is as long as the sheet is thick and is seen at that length
    /// (not foreshortened); null when there is none.
    /// </summary>
    public static int? EdgeOf(IReadOnlyList<SeenEdge> edges, double thicknessMm)
    {
        for (var index = 0; index < edges.Count; index++)
        {
            if (Math.Abs(edges[index].LengthMm - thicknessMm) <= SameLengthMm
                && Math.Abs(edges[index].SeenMm - thicknessMm) <= SameLengthMm)
            {
                return index;
            }
        }
        return null;
    }
}
