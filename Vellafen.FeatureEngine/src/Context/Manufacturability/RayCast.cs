using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// What one RayIntersections call found: its ordered hits, and whether that
/// record is trustworthy.
/// </summary>
/// <remarks>
/// <c>Measured</c> is the distinction the type exists for: an empty list with
/// Measured true means the host was asked and found nothing; empty with Measured
/// false means the cast did not run or failed. Rules that would turn "absent"
/// into "zero" have to be able to tell the two.
/// </remarks>
internal readonly record struct RayCast(IReadOnlyList<RayHit> Hits, bool Measured)
{
    /// <summary>
    /// Failure and no run are marked Measured false, so rules can leave their readings absent
    /// instead of zero.
    /// </summary>
    internal static RayCast Unmeasured =>
        new(System.Array.Empty<RayHit>(), false);

    /// <summary>
    /// An empty batch is measured as nothing found; this is not the same value as a failure.
    /// </summary>
    internal static RayCast NothingAsked =>
        new(System.Array.Empty<RayHit>(), true);

    /// <summary>
    /// Carries the same value as NothingAsked; the two names differ only to say why the list is
    /// empty.
    /// </summary>
    internal static RayCast NothingHit =>
        new(System.Array.Empty<RayHit>(), true);

    /// <summary>
    /// Every hit list handed back by the host is marked Measured.
    /// </summary>
    internal static RayCast Of(IReadOnlyList<RayHit> hits) => new(hits, true);
}
