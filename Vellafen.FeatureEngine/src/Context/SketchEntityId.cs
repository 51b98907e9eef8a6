using System.Globalization;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Stable keys for sketch entities a caller needs to reconcile — one for a segment, one for a point —
/// so a recommendation made once can be matched against what is actually in the sketch.
/// </summary>
public static class SketchEntityId
{
    /// <summary>
    /// The stable key for a sketch entity — null when the entity is not one a sketch holds.
    /// Segments and points only: those are what a sketch is built from and what a caller refers
    /// back to.
    /// </summary>
    /// <remarks>
    /// The segment key is <c>segment&lt;type&gt;:&lt;number&gt;</c> rather than just a number, so
    /// segments of different types that share a number are kept apart.
    /// </remarks>
    public static string? KeyOf(object? entity)
    {
        // The segment key carries the segment's kind (ISketchSegment.GetType, not the runtime
        // type), so a line and an arc sharing a GetID value get different keys; an entity whose
        // ID cannot be keyed yields null.
        return entity switch
        {
            ISketchSegment segment when NumberOf(segment) is { } number
                => string.Create(CultureInfo.InvariantCulture, $"segment{segment.GetType()}:{number}"),
            ISketchPoint point when Joined(point.GetID()) is { } number
                => string.Create(CultureInfo.InvariantCulture, $"point:{number}"),
            _ => null,
        };
    }

    /// <summary>
    /// The identifier of a sketch segment: every component of the handle its GetID hands back,
    /// joined into one string — or null when the handle is not one this engine can key.
    /// </summary>
    public static string? NumberOf(ISketchSegment segment)
    {
        return Joined(segment.GetID());
    }

    /// <summary>
    /// The identifier handle as the whole components that make it up, joined with "-" into one stable
    /// string — or null when the handle is empty or of a shape this engine cannot key. Each component is
    /// written in the invariant culture, because the joined string is a key compared across calls.
    /// </summary>
    private static string? Joined(object? id) => id switch
    {
        int[] { Length: > 0 } numeric => string.Join("-", numeric.Select(static part => part.ToString(CultureInfo.InvariantCulture))),
        int single => single.ToString(CultureInfo.InvariantCulture),
        object[] { Length: > 0 } boxed => string.Join("-", boxed.Select(part => System.Convert.ToString(part, CultureInfo.InvariantCulture))),
        _ => null,
    };
}
