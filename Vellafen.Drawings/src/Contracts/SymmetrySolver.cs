namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The symmetry a part shows from its indexed geometry: the mid-planes of its envelope it is
/// mirrored across, and the axis it is round about. The holes and cylinders are what the part is
/// compared with itself by; an envelope alone mirrors across every plane, so a part with no holes
/// and no round faces is mirrored only where nothing says otherwise.
/// </summary>
public static class SymmetrySolver
{
    /// <summary>How far, as a share of the envelope's largest span, a mirrored feature may lie from
    /// where the mirror puts it.</summary>
    private const double ToleranceOfSpan = 0.01;

    /// <summary>The axis the part is round about (0 X, 1 Y, 2 Z), or <c>null</c> when its recovered
    /// symmetry names none.</summary>
    public static int? RoundAbout(ModelGeometryIndex? geometry) =>
        geometry?.Symmetry?.RotationalAxis is { Length: > 0 } axis && GeometryAxis.TryParse(axis, out var parsed)
            ? parsed
            : null;

    /// <summary>The symmetry of <paramref name="index"/>: each envelope mid-plane every hole and
    /// cylinder has a mirror image across, and the axis the part turns about, when its round faces
    /// all share one axis through the envelope's centre, they span the envelope's length along it,
    /// and its two other spans are equal.</summary>
    public static SymmetryFacts Solve(ModelGeometryIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        var facts = new SymmetryFacts();
        if (index.Envelope is not { LargestSpan: > 0 } envelope)
        {
            facts.Basis = "no envelope";
            return facts;
        }

        var tolerance = envelope.LargestSpan * ToleranceOfSpan;
        var points = index.Holes.Where(hole => hole.Position is not null)
            .Select(hole => (Point: hole.Position, Size: hole.DiameterMm))
            .Concat(index.Cylinders.Where(cylinder => cylinder.Center is not null)
                .Select(cylinder => (Point: cylinder.Center, Size: 2 * cylinder.RadiusMm)))
            .ToList();
        foreach (var axis in GeometryAxis.All)
        {
            var mid = envelope.CenterAlong(axis);
            bool Mirrored((PointMm Point, double Size) feature) => points.Any(other =>
                Math.Abs(other.Size - feature.Size) <= tolerance
                && Math.Abs(other.Point.Along(axis) - (2 * mid - feature.Point.Along(axis))) <= tolerance
                && GeometryAxis.All.Where(across => across != axis)
                    .All(across => Math.Abs(other.Point.Along(across) - feature.Point.Along(across)) <= tolerance));
            if (points.All(Mirrored))
                facts.MirrorPlanes.Add(SymmetryFacts.MirrorPlaneNormalTo(axis)
                    + mid.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " mm");
        }

        facts.RotationalAxis = TurningAxis(index, envelope, tolerance) is { } turning ? GeometryAxis.Name(turning) : null;
        facts.Basis = points.Count == 0 ? "envelope" : "holes and cylinders";
        return facts;
    }

    /// <summary>The one axis every round outer face lies on, through the envelope's centre, when those
    /// faces span the envelope along it and the other two spans are equal; otherwise <c>null</c>.</summary>
    private static int? TurningAxis(ModelGeometryIndex index, ExtentsMm envelope, double tolerance)
    {
        var round = index.Cylinders.Where(cylinder => cylinder.IsBore != true && cylinder.Axis is not null
            && cylinder.Center is not null && cylinder.Extents is not null).ToList();
        if (round.Count == 0)
            return null;
        var axis = round[0].Axis.DominantAxis;
        if (round.Any(cylinder => cylinder.Axis.DominantAxis != axis))
            return null;
        var across = GeometryAxis.All.Where(other => other != axis).ToList();
        if (round.Any(cylinder => across.Any(other => Math.Abs(cylinder.Center.Along(other) - envelope.CenterAlong(other)) > tolerance)))
            return null;
        if (Math.Abs(envelope.Along(across[0]) - envelope.Along(across[1])) > tolerance)
            return null;
        var covered = round.Max(cylinder => cylinder.Extents.MaxAlong(axis)) - round.Min(cylinder => cylinder.Extents.MinAlong(axis));
        return covered >= envelope.Along(axis) - tolerance ? axis : null;
    }
}
