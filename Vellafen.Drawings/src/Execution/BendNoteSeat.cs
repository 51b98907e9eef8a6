using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Whether a bend note prints over a hole of the flat pattern, and the seat along its own bend line
/// it moves to instead. Boxes are sheet rectangles in metres: left, bottom, right, top. Pure logic.
/// </summary>
internal static class BendNoteSeat
{
    /// <summary>How far the note is slid along its bend line per try, sheet metres.</summary>
    private const double StepM = 0.001;

    /// <summary>Whether the note's box overlaps any hole's box.</summary>
    public static bool PrintsOverAHole(double[] box, IReadOnlyList<double[]> holes) =>
        holes.Any(hole => RectGeometry.Intersect(box, hole));

    /// <summary>
    /// The x and y offset that slides the note along the bend line's direction to the nearest seat
    /// where it covers no hole and nothing already taken, keeps its centre inside the view's outline
    /// and stays on the paper; tries alternate either way, nearer first, as far as the bend line is
    /// long. Null when no such seat exists.
    /// </summary>
    public static double[]? ClearOfTheHoles(
        double[] box, PlaneSegment bendLine, IReadOnlyList<double[]> holes,
        IReadOnlyList<double[]> taken, double[] outline, double[] paper)
    {
        Vec3 along = bendLine.Direction;
        double reach = Math.Max(bendLine.Length, RectGeometry.Width(box) + RectGeometry.Height(box));
        for (double distance = StepM; distance <= reach; distance += StepM)
        {
            foreach (double signed in new[] { distance, -distance })
            {
                double dx = along.X * signed;
                double dy = along.Y * signed;
                double[] moved = RectGeometry.Translate(box, dx, dy);
                if (!PrintsOverAHole(moved, holes)
                    && !taken.Any(other => RectGeometry.Intersect(moved, other))
                    && RectGeometry.CentreIsInside(moved, outline, 0)
                    && RectGeometry.Contains(paper, moved))
                {
                    return new[] { dx, dy };
                }
            }
        }
        return null;
    }
}
