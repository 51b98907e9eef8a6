namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The circle a sketch's params describe, read from its centre and a point on it.
/// </summary>
public static class DetailCircles
{
    /// <summary>Components 2–4 of a sketch's params are the circle's centre.</summary>
    public const int CentreAt = 2;

    /// <summary>Components 5–7 of a sketch's params are a point on the circle, whose distance from the centre is the radius.</summary>
    public const int StartAt = 5;

    /// <summary>Components 2–4 then 5–7; anything shorter does not name the circle at all.</summary>
    public const int MinimumLength = 8;

    /// <summary>
    /// The circle a sketch's <i>params</i> describe, if they describe one — its radius being the
    /// distance from the centre to the start point.
    /// </summary>
    public static Circle? Decode(double[]? info)
    {
        // Eight components are needed because the start point ends at index 7; the first two are
        // not read.
        if (info is not { Length: >= MinimumLength })
        {
            return null;
        }

        var (cx, cy, cz) = (info[CentreAt], info[CentreAt + 1], info[CentreAt + 2]);
        // The offset from centre to start point, in all three coordinates.
        var (dx, dy, dz) = (info[StartAt] - cx, info[StartAt + 1] - cy, info[StartAt + 2] - cz);
        // For a centre (0, 0, 0) and start (3, 4, 0) the radius is 5.
        var radius = Math.Sqrt(dx * dx + dy * dy + dz * dz);

        // Params with no positive radius describe no circle.
        return radius > 0
            ? new Circle(cx, cy, cz, radius)
            : null;
    }

    /// <param name="CentreX">The circle's centre.</param>
    /// <param name="RadiusView">The distance from the centre to the start point.</param>
    public readonly record struct Circle(double CentreX, double CentreY, double CentreZ, double RadiusView);
}
