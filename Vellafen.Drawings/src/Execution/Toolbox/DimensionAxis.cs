using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>One edge a dimension could be driven from, and what it would drive it to.</summary>
/// <param name="ModelDistanceM">Between the two ends, in metres.</param>
/// <param name="SheetSpanM">Across the sheet, for choosing.</param>
internal sealed record DimensionAxisPick(VisibleEntity Edge, IReadOnlyList<IEntity> Ends, double ModelDistanceM, double SheetSpanM);

/// <summary>
/// The outcome of a widest-span search: the pick, if any, how many edges had two ends, how many of those
/// could be measured, and the first end that could not be read.
/// </summary>
internal sealed record DimensionAxisSearch(DimensionAxisPick? Widest, int WithEnds, int Measured, string? Unread);

/// <summary>
/// Picks the edge a dimension is driven across: the candidate whose two ends lie furthest apart on the
/// sheet in the requested orientation.
/// </summary>
internal static class DimensionAxis
{
    /// <summary>Spans at or below this are too short to measure.</summary>
    public static readonly double MeasurableSpanM = UnitConvert.MmToMeters(0.02);

    /// <summary>
    /// The widest candidate an orientation can be measured across.
    /// </summary>
    /// <remarks>
    /// The span is measured in the sheet plane between the edge's end points; the returned pick also carries
    /// the model distance between those ends.
    /// </remarks>
    public static DimensionAxisSearch WidestSpan(double[] modelToSheet, IReadOnlyList<VisibleEntity> edges, string orientation)
    {
        DimensionAxisPick? widest = null;
        int withEnds = 0;
        int measured = 0;
        string? unread = null;

        foreach (VisibleEntity edge in edges)
        {
            // Only edges with exactly two ends can be measured; closed edges and edges whose ends
            // cannot be read are skipped without being counted.
            IReadOnlyList<IEntity>? ends = edge.Ends().Value;
            if (ends is null || ends.Count != 2)
            {
                continue;
            }

            withEnds++;
            ComRead<double[]?> front = VisibleEntity.PointOf(ends[0], NotAVertex(edge));
            ComRead<double[]?> back = VisibleEntity.PointOf(ends[1], NotAVertex(edge));
            // If either end has no point, the edge is dropped; the reason is taken from whichever
            // end failed, and only the first such reason is kept.
            if (front.Value is not { } from || back.Value is not { } to)
            {
                // When the front end was measured, the failure must be the back end's, so that
                // end's read is described.
                unread ??= $"{edge.Id}: {(front.IsMeasured ? back : front).Describe()}";
                continue;
            }

            measured++;
            double span = Span(orientation, ViewRegions.OnSheet(modelToSheet, from), ViewRegions.OnSheet(modelToSheet, to));
            // Ties keep the edge found first, and a span of 0.00002 m or less never becomes the
            // pick, even when no other edge qualifies.
            if (span <= MeasurableSpanM || widest is not null && span <= widest.SheetSpanM)
            {
                continue;
            }

            // The pick is chosen by its span on the sheet, but the distance it carries is the true
            // 3D distance between its ends in the model.
            widest = new DimensionAxisPick(edge, ends, DistanceM(from, to), span);
        }

        return new DimensionAxisSearch(widest, withEnds, measured, unread);
    }

    /// <summary>
    /// Between two model points, in metres.
    /// </summary>
    public static double DistanceM(double[] from, double[] to) => new Vec3(from[0], from[1], from[2]).DistanceTo(new Vec3(to[0], to[1], to[2]));

    private static double Span(string orientation, SheetPoint from, SheetPoint to)
    {
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        // Any orientation other than "horizontal" or "vertical" uses the straight-line sheet
        // distance; for example, dx 0.03 and dy 0.04 give 0.05.
        return orientation switch
        {
            "horizontal" => Math.Abs(dx),
            "vertical" => Math.Abs(dy),
            _ => new Vec3(dx, dy, 0).Length,
        };
    }

    private static string NotAVertex(VisibleEntity edge) => $"an end of {edge.Id} is not a vertex";
}
