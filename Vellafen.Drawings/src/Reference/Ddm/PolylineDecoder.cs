using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Decodes the flat polyline array a drawing view hands back into its entities.
/// </summary>
/// <remarks>
/// The array is a run of records, one per drawn entity, each laid out as
/// <c>entityType, geometryCount, geometry[geometryCount], styleCount, style[styleCount],
/// pointCount, points[3 × pointCount]</c>. Points are x, y, z in the view's own frame, in metres.
/// An arc's geometry is its centre, start, end and normal (three values each). Values after the
/// last whole record are padding: they are counted, never read as an entity.
/// </remarks>
public static class PolylineDecoder
{
    /// <summary>The entity type of a straight run of segments.</summary>
    public const int LineType = 0;

    /// <summary>The entity type of a circular arc (or circle).</summary>
    public const int ArcType = 1;

    private const int ArcGeometryValues = 12;
    private const int Coordinates = 3;

    /// <summary>An arc's centre, start, end and normal, in the view's frame.</summary>
    public sealed record ArcGeometry(double[] Centre, double[] Start, double[] End, double[] Normal);

    /// <summary>
    /// The entities of <paramref name="raw"/> in order, and how many trailing values made no whole
    /// record.
    /// </summary>
    public static (List<DdmPolyline> Entities, int Padding) Decode(double[] raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var entities = new List<DdmPolyline>();
        var at = 0;
        while (Record(raw, at, entities.Count) is { } record)
        {
            entities.Add(record.Entity);
            at = record.Next;
        }

        return (entities, raw.Length - at);
    }

    /// <summary>The arc a polyline entity draws; null for any other entity or a short geometry.</summary>
    public static ArcGeometry? Arc(DdmPolyline polyline)
    {
        ArgumentNullException.ThrowIfNull(polyline);
        if (polyline.EntityType != ArcType || polyline.Geometry is not { Length: >= ArcGeometryValues } geometry) return null;
        return new ArcGeometry(geometry[0..3], geometry[3..6], geometry[6..9], geometry[9..12]);
    }

    /// <summary>The whole record starting at <paramref name="at"/>, numbered <paramref name="id"/>; null where none fits.</summary>
    private static (DdmPolyline Entity, int Next)? Record(double[] raw, int at, int id)
    {
        if (!Count(raw, at + 1, out var geometryCount)) return null;
        var styleAt = at + 2 + geometryCount;
        if (!Count(raw, styleAt, out var styleCount)) return null;
        var pointsAt = styleAt + 1 + styleCount;
        if (!Count(raw, pointsAt, out var pointCount)) return null;
        var next = pointsAt + 1 + pointCount * Coordinates;
        if (next > raw.Length || !IsWhole(raw[at])) return null;
        return (new DdmPolyline
        {
            EntityType = (int)raw[at],
            EntityId = id,
            Geometry = raw[(at + 2)..styleAt],
            Style = raw[(styleAt + 1)..pointsAt],
            Points = raw[(pointsAt + 1)..next],
            PointCount = pointCount,
        }, next);
    }

    /// <summary>Whether a whole, non-negative count stands at <paramref name="at"/>.</summary>
    private static bool Count(double[] raw, int at, out int count)
    {
        count = 0;
        if (at >= raw.Length || !IsWhole(raw[at]) || raw[at] < 0) return false;
        count = (int)raw[at];
        return at + 1 + (long)count <= raw.Length;
    }

    private static bool IsWhole(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value == Math.Floor(value);
}
