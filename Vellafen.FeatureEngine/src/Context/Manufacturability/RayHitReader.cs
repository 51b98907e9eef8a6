using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// Parses SolidWorks' flat <c>HitData</c> shape into a list of <see cref="RayHit"/>.
/// </summary>
/// <remarks>
/// Pure managed-array decoding, so it can be tested against a small hand-built
/// <c>double[]</c> without SolidWorks running.
/// </remarks>
public static class RayHitReader
{
    /// <summary>The fixed stride SolidWorks writes per hit: 9 doubles.</summary>
    public const int DoublesPerHit = 9;

    /// <summary>
    /// A hit this close to the ray's own origin is the beam's own entry surface, not a
    /// downstream hit, and is excluded from <see cref="OrderedDistancesMm"/>.
    /// </summary>
    public const double SelfHitToleranceMm = 0.001;

    /// <summary>0-based offset of the struck body's slot in each 9-double hit.</summary>
    private const int BodyIndexAt = 0;

    /// <summary>0-based offset of the input beam's 0-based index.</summary>
    private const int RayIndexAt = 1;

    /// <summary>0-based offset of the hit's entity kind (1 = body/mesh/wire, 2 = edge, 3 = vertex).</summary>
    private const int EntityKindAt = 2;

    /// <summary>0-based offset of the 3 consecutive doubles (X, Y, Z, meters) of the hit's world-space point.</summary>
    private const int PointXAt = 3;

    /// <summary>0-based offset of the 3 consecutive doubles (X, Y, Z) of the surface normal at the hit.</summary>
    private const int NormalXAt = 6;

    /// <summary>
    /// Decodes <paramref name="raw"/> into one <see cref="RayHit"/> per 9-double group, trimmed
    /// to <paramref name="reportedHitCount"/> when that is positive.
    /// </summary>
    public static IReadOnlyList<RayHit> Parse(double[]? raw, int reportedHitCount)
    {
        // Fewer than 9 doubles cannot hold even one hit, so null and short input both give an
        // empty list rather than throwing.
        if (raw is null || raw.Length < DoublesPerHit)
            return System.Array.Empty<RayHit>();

        // Integer division drops a trailing partial group, so a raw length of 20 gives 2 hits and
        // the last 2 doubles are ignored.
        var available = raw.Length / DoublesPerHit;
        // A positive reported count can only shorten the list, never reach past the array; zero or
        // negative means every whole group in the array is used.
        var count = reportedHitCount > 0 ? System.Math.Min(reportedHitCount, available) : available;

        var hits = new List<RayHit>(count);
        for (var i = 0; i < count; i++)
        {
            // Group i starts at i * 9, so hit 2 reads its body slot from raw[18] and its point
            // from raw[21..23].
            var offset = i * DoublesPerHit;
            // Body slot comes first in the wire layout and the beam index second, so the offsets
            // here are not in parameter order.
            hits.Add(new RayHit(
                RayIndex: (int)raw[offset + RayIndexAt],
                BodyIndex: (int)raw[offset + BodyIndexAt],
                EntityKind: (int)raw[offset + EntityKindAt],
                PointM: [raw[offset + PointXAt], raw[offset + PointXAt + 1], raw[offset + PointXAt + 2]],
                NormalAtHit: [raw[offset + NormalXAt], raw[offset + NormalXAt + 1], raw[offset + NormalXAt + 2]]));
        }

        // The order is the wire order, which is not sorted by beam or by distance.
        return hits;
    }

    /// <summary>
    /// One beam's distances to every struck entity, mm, sorted ascending and
    /// <see cref="MeasurementPrecision.LengthMm"/>-rounded, with self-hits excluded.
    /// </summary>
    public static IReadOnlyList<double> OrderedDistancesMm(IReadOnlyList<RayHit> hits, double[] originM, int rayIndex)
    {
        // Hits are not null-checked one by one; an origin shorter than 3 values would be indexed
        // past its end by DistanceFrom, so it yields an empty list instead.
        if (hits is null || originM is null || originM.Length < 3)
            return System.Array.Empty<double>();

        // Self-intersection exclusion: a hit at the beam's own origin is the surface the
        // beam starts on, not a downstream hit.
        return hits
            .Where(hit => hit.RayIndex == rayIndex)
            .Select(hit => UnitConvert.MetersToMm(hit.DistanceFrom(originM)))
            .Where(distanceMm => distanceMm > SelfHitToleranceMm)
            .OrderBy(distanceMm => distanceMm)
            .Select(distanceMm => MeasurementPrecision.LengthMm(distanceMm))
            .ToList();
    }
}
