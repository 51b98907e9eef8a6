using System.Linq;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The circle an edge is drawn from, as SolidWorks spells it — the seven
/// doubles behind a curve's <c>CircleParams</c>: the centre, the
/// normal, and the radius, in that order.
/// </summary>
/// <param name="Params">The seven doubles; the indices in <see cref="CircularEdge"/> are how this class reads them.</param>
/// <param name="Closed">Whether the edge runs all the way round.</param>
internal sealed record EdgeCircle(double[] Params, bool Closed)
{
    /// <summary>
    /// The normal is normalised here, while the centre and radius are used exactly as reported.
    /// </summary>
    public Vec3 Centre => new(Params[CircularEdge.CentreX], Params[CircularEdge.CentreY], Params[CircularEdge.CentreZ]);
    public Vec3 Normal => new Vec3(Params[CircularEdge.NormalX], Params[CircularEdge.NormalY], Params[CircularEdge.NormalZ]).Normalized();
    public double Radius => Params[CircularEdge.Radius];
}

/// <summary>
/// Reads the circle an edge is drawn from, and why there is a second reader for
/// it.
///
/// <c>IEntity.GetDefinition()</c> on a view edge reports the whole circle even
/// when the edge is only a half, a third, or a ninth of it. The
/// endpoints are the one surface that makes that visible, so reassembly takes
/// its radius from here and its extent from the endpoints.
/// </summary>
internal static class CircularEdge
{
    internal const int CentreX = 0, CentreY = 1, CentreZ = 2;
    internal const int NormalX = 3, NormalY = 4, NormalZ = 5;
    internal const int Radius = 6;

    private const int CircleParamsLength = 7;

    /// <summary>A whole circle's parameters — the circle a ring is reassembled from.</summary>
    internal static double[]? ClosedParamsOf(object? entity) => Read(entity, closedOnly: true)?.Params;

    /// <summary>The full circle an edge lies on, whichever extent the edge spans.</summary>
    internal static EdgeCircle? Of(object? entity) => Read(entity, closedOnly: false);

    /// <summary>
    /// Every COM call has its own guard, and any fault gives null rather than raising.
    /// </summary>
    private static EdgeCircle? Read(object? entity, bool closedOnly)
    {
        if (entity is not IEdge edge) return null;

        ICurve curve;
        try { if (edge.GetCurve() is not ICurve c) return null; curve = c; }
        catch { return null; }

        bool closed;
        try { curve.GetEndParams(out _, out _, out closed, out _); }
        catch { return null; }

        // A dimension over part of a circle reports the whole circle's radius.
        // Take the radius from a closed ring and the extent from the endpoints.
        if (closedOnly && !closed) return null;

        // Closedness is checked before IsCircle, so closed-only reads reject open edges whatever
        // their curve type.
        try { if (!curve.IsCircle()) return null; } catch { return null; }

        try
        {
            // The array must have at least seven entries. Longer arrays are accepted and only the
            // first seven are read.
            return curve.CircleParams is double[] p && p.Length >= CircleParamsLength
                ? new EdgeCircle(p, closed)
                : null;
        }
        catch { return null; }
    }
}
