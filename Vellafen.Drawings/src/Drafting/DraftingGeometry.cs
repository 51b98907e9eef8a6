using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// The axis arithmetic every drafting decision shares: finding an element's dominant axis, whether a
/// direction is along one at all, a part's extents per axis, and the standard-view name for each
/// direction. One shared definition, so an element's role, a drawing's layout, and a leader's
/// geometry cannot disagree about what an axis is.
/// </summary>
public static class DraftingGeometry
{
    /// <summary>
    /// How close to an axis counts as "along" it, as a cosine. One value for every solver: a leader
    /// counted almost along at one cut-off and not at another is wrong in whichever direction, and a
    /// shaft nudged a hair off its axis must resolve the same way whether the view was placed or the
    /// leader drawn.
    /// </summary>
    public const double ParallelCosine = 0.985;

    /// <summary>
    /// The axis (0=X, 1=Y, 2=Z) most of <paramref name="direction"/> lies along — what every
    /// dominant-axis search in the drafting solvers means by "along". An absent direction lies
    /// along Z.
    /// </summary>
    public static int DominantAxis(DirectionXyz direction)
    {
        // A null direction resolves to Z, so callers always get an axis and never have to branch
        // on absence.
        if (direction is null) return GeometryAxis.Z;
        var x = Math.Abs(direction.X);
        var y = Math.Abs(direction.Y);
        var z = Math.Abs(direction.Z);
        // Ties go to the earlier axis: X beats Y and Z, and Y beats Z. So (1, 1, 0) resolves to X,
        // and (0, 1, 1) resolves to Y.
        return x >= y && x >= z ? GeometryAxis.X : y >= z ? GeometryAxis.Y : GeometryAxis.Z;
    }

    /// <summary>
    /// Whether <paramref name="direction"/> is near the given axis — within the tolerance every
    /// dominant-axis decision shares, so a hairline doesn't flip an element between projecting as a
    /// point and as its true size.
    /// </summary>
    public static bool IsAlongAxis(DirectionXyz direction, int axis)
    {
        // Absent means along no axis, unlike DominantAxis, which treats an absent direction as Z.
        if (direction is null) return false;
        // The direction is normalised here, so callers may pass unnormalised vectors. For example,
        // (10, 1, 0) has cosine 10/√101 ≈ 0.995 to X, which counts as along X.
        var length = Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z));
        // A near-zero vector has no meaningful direction, so it is along no axis instead of
        // dividing by almost nothing.
        return length >= 1e-9
            && Math.Abs(direction.Along(axis)) / length >= ParallelCosine;
    }

    /// <summary>
    /// Whether <paramref name="direction"/> lies along any of the three axes — the single test for
    /// "this is an axis-aligned span". One definition, so no two callers can decide differently
    /// about the same direction.
    /// </summary>
    public static bool IsAxisAligned(DirectionXyz direction) =>
        GeometryAxis.All.Any(axis => IsAlongAxis(direction, axis));

    /// <summary>
    /// These are the two axes visible in a view looking along viewAxis, given as (horizontal,
    /// vertical). Looking along X shows Z across and Y up. Any value other than X or Y is treated
    /// as Z.
    /// </summary>
    public static int[] PlaneAxes(int viewAxis) => viewAxis switch
    {
        GeometryAxis.X => [GeometryAxis.Z, GeometryAxis.Y],
        GeometryAxis.Y => [GeometryAxis.X, GeometryAxis.Z],
        _ => [GeometryAxis.X, GeometryAxis.Y],
    };

    /// <summary>
    /// Like Min and Max, any axis other than X or Y falls through to Z, so an out-of-range axis
    /// reads the Z extent.
    /// </summary>
    public static double Span(ExtentsMm extents, int axis) => axis switch
    {
        GeometryAxis.X => extents.LengthX,
        GeometryAxis.Y => extents.LengthY,
        _ => extents.LengthZ,
    };

    public static double Min(ExtentsMm extents, int axis) => axis switch
    {
        GeometryAxis.X => extents.MinX,
        GeometryAxis.Y => extents.MinY,
        _ => extents.MinZ,
    };

    public static double Max(ExtentsMm extents, int axis) => axis switch
    {
        GeometryAxis.X => extents.MaxX,
        GeometryAxis.Y => extents.MaxY,
        _ => extents.MaxZ,
    };

    /// <summary>
    /// The standard-view name for a front direction: SolidWorks' own names for the six
    /// axis-aligned directions.
    /// </summary>
    public static string? ModelViewName(int frontAxis, int frontSign, int upAxis)
    {
        // The up axis is not consulted; only the front axis and its sign choose the name.
        if (frontAxis == GeometryAxis.Z)
            return frontSign > 0 ? "*Front" : "*Back";
        if (frontAxis == GeometryAxis.X)
            return frontSign > 0 ? "*Right" : "*Left";
        // Every axis other than Z or X lands here as Top or Bottom, so this method never returns
        // null.
        return frontSign > 0 ? "*Top" : "*Bottom";
    }

    /// <summary>
    /// The standard view named by a view's own words (Front, Top, Left…), in SolidWorks' names for
    /// them — the inverse of <see cref="ModelViewName"/>. Absent for anything else.
    /// </summary>
    public static string? ModelViewForKind(string? kind) => kind?.Trim().ToLowerInvariant() switch
    {
        "front" => "*Front",
        "back" => "*Back",
        "top" => "*Top",
        "bottom" => "*Bottom",
        "right" => "*Right",
        "left" => "*Left",
        _ => null,
    };

    /// <summary>
    /// The six view directions as ordered axis/sign pairs, in the solvers' own terms rather than any
    /// COM enum. One definition so every solver agrees about what gets laid out and in what order.
    /// </summary>
    public static IReadOnlyList<(int Axis, int Sign)> ViewDirections { get; } =
    [
        (GeometryAxis.Z, +1), (GeometryAxis.Z, -1),
        (GeometryAxis.X, +1), (GeometryAxis.X, -1),
        (GeometryAxis.Y, +1), (GeometryAxis.Y, -1),
    ];
}
