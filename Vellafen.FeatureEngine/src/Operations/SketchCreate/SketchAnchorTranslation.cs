/*
 * Shifts drawn sketch geometry by an anchor offset. Resolve maps an anchor's model-space position
 * into sketch coordinates and combines it with an extra offset. Apply adds that offset to every
 * coordinate field of each entity and builds a new list.
 */
using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>Moves drawn geometry from a named reference point's frame into the sketch's own frame.</summary>
internal static class SketchAnchorTranslation
{
    public static SketchPointM Resolve(SketchDatum.Frame frame, Vec3 anchorModelM, SketchPointM extra) =>
        SketchDatum.ModelToSketch(frame, anchorModelM).Plus(extra);

    /// <summary>Translates the geometry by <c>anchor</c>, so coordinates given about the anchor land about the sketch origin.</summary>
    public static List<SketchEntitySpec> Apply(
        IReadOnlyList<SketchEntitySpec> entities,
        SketchPointM anchor)
    {
        var shifted = new List<SketchEntitySpec>(entities.Count);
        foreach (var e in entities)
            shifted.Add(Translate(e, anchor));
        return shifted;
    }

    /// <summary>
    /// Every X/Y field gets the same shift whatever the entity kind. For example, X1 = 0.02 with
    /// a.XM = 0.01 becomes 0.03.
    /// </summary>
    private static SketchEntitySpec Translate(SketchEntitySpec e, SketchPointM a) => e with
    {
        X1 = e.X1 + a.XM,
        Y1 = e.Y1 + a.YM,
        X2 = e.X2 + a.XM,
        Y2 = e.Y2 + a.YM,
        X3 = e.X3 + a.XM,
        Y3 = e.Y3 + a.YM,
        X4 = e.X4 + a.XM,
        Y4 = e.Y4 + a.YM,
        VertexX = e.VertexX + a.XM,
        VertexY = e.VertexY + a.YM,
        XOffset = e.XOffset + a.XM,
        YOffset = e.YOffset + a.YM,
        SplinePoints = TranslatePoints(e.SplinePoints, a),
    };

    private static IReadOnlyList<double[]>? TranslatePoints(
        IReadOnlyList<double[]>? points,
        SketchPointM a)
    {
        // A null list stays null, so entities without spline points keep none.
        if (points is null)
            return null;

        var shifted = new List<double[]>(points.Count);
        foreach (var point in points)
        {
            // The array is cloned so the caller's spline arrays, shared by the `with` copy, are
            // not changed.
            var moved = (double[])point.Clone();
            // Only the first two entries count as x and y, and shorter arrays pass through
            // unchanged.
            if (moved.Length > 0)
                moved[0] += a.XM;
            if (moved.Length > 1)
                moved[1] += a.YM;
            shifted.Add(moved);
        }
        return shifted;
    }
}
