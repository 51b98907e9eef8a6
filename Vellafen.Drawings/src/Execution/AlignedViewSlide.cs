namespace Vellafen.Drawings.Execution;

// Where a view's outline must go to reach where it wanted to be, while it still has to lie inside the sheet once it is there.
// A view left outside the sheet reads as a mark that has run off the paper, so the view is slid only far enough.
internal static class AlignedViewSlide
{
    // The direction the slide actually went, as a unit vector, measured from where the view was measured to where it was put.
    // Null when nothing moved at all.
    public static double[]? AxisTaken(double[] before, double[] after)
    {
        double dx = after[0] - before[0];
        double dy = after[1] - before[1];
        double length = Math.Sqrt(dx * dx + dy * dy);
        // Movement under half a millimetre-scale unit counts as no movement, so rounding noise
        // yields null instead of an arbitrary direction.
        return length > 0.0005 ? new[] { dx / length, dy / length } : null;
    }

    // The one slide along a given unit direction wherever the view already is that keeps the whole outline on the sheet, or nothing
    // when no amount of slide along it does. Along an axis moves only one of the two edges, so the working range is where they are
    // both inside at once; clamping between the two edges' limits gives the same for a diagonal. Zero is always a candidate, so a
    // view that already fits is reported as it stands rather than re-placed by a rounding-level difference.
    public static double[]? Containing(double[] outline, double[] bounds, double[] axis)
    {
        double lower = double.NegativeInfinity;
        double upper = double.PositiveInfinity;
        for (var a = 0; a < 2; a++)
        {
            // Positive tooLow means the left or bottom edge sits below the bound by that much;
            // negative tooHigh means the right or top edge overshoots.
            double tooLow = bounds[a] - outline[a];
            double tooHigh = bounds[a + 2] - outline[a + 2];
            // Motion along this axis cannot change this coordinate, so the outline must already
            // fit here or no slide works at all.
            if (Math.Abs(axis[a]) <= double.Epsilon)
            {
                if (tooLow > 0 || tooHigh < 0)
                {
                    return null;
                }
                continue;
            }

            // Dividing by a negative component swaps which limit is lower, hence the Min and Max
            // after it.
            double one = tooLow / axis[a];
            double two = tooHigh / axis[a];
            double tighter = Math.Min(one, two);
            double looser = Math.Max(one, two);
            lower = Math.Max(lower, tighter);
            upper = Math.Min(upper, looser);
        }

        // The ranges allowed by x and y do not overlap, so no single travel along this direction
        // fits both.
        if (lower > upper)
        {
            return null;
        }

        // Clamping zero picks the smallest slide: 0 when it lies in range, otherwise the nearer
        // end. With range [-3, -1] the travel is -1.
        double travel = Math.Clamp(0, lower, upper);
        return new[] { travel * axis[0], travel * axis[1] };
    }
}
