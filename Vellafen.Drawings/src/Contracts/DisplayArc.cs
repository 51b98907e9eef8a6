namespace Vellafen.Drawings.Contracts;

/// <summary>
/// A circular arc read from the sixteen curve parameters the host returns for an edge:
/// start, end and centre points and the normal's z. The radius is not among them and is
/// derived from the centre and the start point.
/// </summary>
public sealed record DisplayArc(double[] Start, double[] End, double[] Centre, bool CounterClockwise)
{
    /// <summary>The parameters' full length — `Of` refuses an array any shorter rather
    /// than indexing past its end.</summary>
    private const int Values = 16;
    /// <summary>
    /// Each point takes two parameters, x and then y, so the starts are three apart: start at 4 and
    /// 5, end at 7 and 8, centre at 10 and 11. Only the x and y are kept.
    /// </summary>
    private const int StartXAt = 4;
    private const int EndXAt = 7;
    private const int CentreXAt = 10;

    /// <summary>The normal's z — whose sign says whether the arc runs
    /// counter-clockwise.</summary>
    private const int NormalZAt = 15;

    /// <summary>
    /// The number of chords an arc is discretized into for display.
    /// </summary>
    private const int Chords = 8;

    /// <summary>
    /// Reads a carried arc, or returns null when there are no parameters or fewer than
    /// sixteen of them.
    /// </summary>
    public static DisplayArc? Of(double[]? values)
    {
        // This also covers null, because the property pattern never matches a null array.
        if (values is not { Length: >= Values })
            return null;

        return new DisplayArc(
            [values[StartXAt], values[StartXAt + 1]],
            [values[EndXAt], values[EndXAt + 1]],
            [values[CentreXAt], values[CentreXAt + 1]],
            values[NormalZAt] >= 0);
    }

    /// <summary>
    /// The radius: the distance from the centre to the start point.
    /// </summary>
    public double Radius =>
        Math.Sqrt(Math.Pow(Start[0] - Centre[0], 2) + Math.Pow(Start[1] - Centre[1], 2));

    /// <summary>
    /// Whether a point lies on the arc's circle, to the given absolute tolerance.
    /// </summary>
    public bool Holds(double[] point, double tolerance) =>
        Math.Abs(DistanceFromCentre(point) - Radius) <= tolerance;

    /// <summary>
    /// A point needs at least two coordinates; this reads only indices 0 and 1.
    /// </summary>
    private double DistanceFromCentre(double[] point) =>
        Math.Sqrt(Math.Pow(point[0] - Centre[0], 2) + Math.Pow(point[1] - Centre[1], 2));

    /// <summary>
    /// The arc as display lines, swept from the start point to the end point in the arc's
    /// direction and discretized at <see cref="Chords"/> chords.
    /// </summary>
    public IReadOnlyList<DisplayLine> AsLines()
    {
        var from = Math.Atan2(Start[1] - Centre[1], Start[0] - Centre[0]);
        var to = Math.Atan2(End[1] - Centre[1], End[0] - Centre[0]);
        // Both branches give a sweep in [0, 2π), positive for counter-clockwise and negative for
        // clockwise. For example, from 0 to π/2 counter-clockwise gives +π/2, and clockwise gives
        // -3π/2. When the start and end coincide the sweep is 0 and every chord has zero length,
        // never a full circle.
        var sweep = CounterClockwise
            ? Turn(to - from)
            : -Turn(from - to);

        // The Chords + 1 points include both ends, so Zip gives exactly Chords lines. The points
        // come from the angles and Radius, so the last one matches End only when End lies on the
        // circle.
        var points = Enumerable.Range(0, Chords + 1)
            .Select(step => from + sweep * step / Chords)
            .Select(angle => new[]
            {
                Centre[0] + Radius * Math.Cos(angle),
                Centre[1] + Radius * Math.Sin(angle),
            })
            .ToList();

        return points.Zip(points.Skip(1), (a, b) => new DisplayLine(a[0], a[1], b[0], b[1])).ToList();
    }

    /// <summary>The angle reduced into [0, 2π).</summary>
    private static double Turn(double radians) => ((radians % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);
}
