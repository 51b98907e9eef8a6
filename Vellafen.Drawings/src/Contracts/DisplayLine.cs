namespace Vellafen.Drawings.Contracts;

/// One straight run as the renderer drew it, in sheet millimetres. A
/// stored display record holds ten values; the start coordinates sit at
/// positions four and five, the end coordinates at seven and eight.
public sealed record DisplayLine(double StartX, double StartY, double EndX, double EndY)
{
    /// Start point.
    public double[] Start => [StartX, StartY];

    /// End point.
    public double[] End => [EndX, EndY];

    /// Start and end points as four sheet millimetres.
    public double[] Ends => [StartX, StartY, EndX, EndY];

    /// Distance in sheet millimetres from a point to this run.
    public double DistanceTo(double[] point) => SheetVectors.ToSegment(point, this);

    /// Whether this run properly crosses another.
    public bool Crosses(DisplayLine other) => Cross(StartX, StartY,
        EndX, EndY, other.StartX, other.StartY, other.EndX, other.EndY);

    /// Proper crossing of two segments given as sheet points: the ends of
    /// each segment lie strictly on opposite sides of the other.
    public static bool Cross(double ax, double ay, double bx, double by,
        double cx, double cy, double dx, double dy)
    {
        // Each Side value is a cross product whose sign tells which side of the other segment a
        // point lies on; zero means collinear.
        double s1 = Side(cx, cy, dx, dy, ax, ay);
        double s2 = Side(cx, cy, dx, dy, bx, by);
        double s3 = Side(ax, ay, bx, by, cx, cy);
        double s4 = Side(ax, ay, bx, by, dx, dy);
        // Strict comparisons reject touching ends, T-junctions and collinear overlap, so runs that
        // share an endpoint never count as crossing.
        return (s1 > 0 && s2 < 0 || s1 < 0 && s2 > 0)
            && (s3 > 0 && s4 < 0 || s3 < 0 && s4 > 0);
    }

    /// <summary>
    /// Positive when the point lies to the left of a to b, negative to the right. For a=(0,0),
    /// b=(10,0), p=(5,3): 10*3 - 0*5 = 30.
    /// </summary>
    static double Side(double ax, double ay, double bx, double by,
        double px, double py) => (bx - ax) * (py - ay) - (by - ay) * (px - ax);

    /// Build a display line from four sheet millimetres in start-end order.
    public static DisplayLine? OfEnds(double[]? ends) =>
        ends is [var a, var b, var c, var d] ? new(a, b, c, d) : null;

    /// Read a display line from its ten stored values.
    public static DisplayLine? Of(double[]? values) =>
        values is not null && values.Length >= Values
            ? new(values[StartXAt], values[StartYAt], values[EndXAt], values[EndYAt])
            : null;

    /// <summary>
    /// Records shorter than ten values are rejected even though only positions four to eight are
    /// read.
    /// </summary>
    const int Values = 10;
    /// <summary>
    /// Zero-based positions in the stored record; the sixth value, at position six, sits between
    /// the two points and is not read.
    /// </summary>
    const int StartXAt = 4, StartYAt = 5, EndXAt = 7, EndYAt = 8;
}
