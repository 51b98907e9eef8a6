using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Reads a Hole Wizard placement sketch's points back after the solver ran and names the first
/// written position that no point sits on any more.
/// </summary>
internal static class PlacementReadback
{
    private const double ToleranceMm = 1d;

    /// <summary>The sketch's points, in sketch space, metres.</summary>
    public static IReadOnlyList<SketchPointM> Points(ISketch sketch)
    {
        if (sketch.GetSketchPoints2() is not object[] points) return Array.Empty<SketchPointM>();
        return points.OfType<ISketchPoint>().Select(p => new SketchPointM(p.X, p.Y)).ToList();
    }

    /// <summary>
    /// Null when every written position has a point within tolerance; otherwise what drifted, with
    /// offsets stated from <paramref name="anchor"/>.
    /// </summary>
    public static string? Misplaced(IReadOnlyList<SketchPointM> readBack, IReadOnlyList<SketchPointM> written, SketchPointM anchor)
    {
        foreach (var point in written)
        {
            var nearest = readBack.Count == 0
                ? double.PositiveInfinity
                : readBack.Min(p => UnitConvert.MetersToMm(p.DistanceTo(point)));
            if (nearest <= ToleranceMm) continue;
            var offset = point.Minus(anchor);
            return double.IsPositiveInfinity(nearest)
                ? "the placement sketch reads back no points after the rebuild."
                : $"the point written at ({UnitConvert.MetersToMm(offset.XM):F1}, {UnitConvert.MetersToMm(offset.YM):F1}) mm " +
                  $"reads back {nearest:F1} mm away after the rebuild; the sketch solver moved it.";
        }
        return null;
    }
}
