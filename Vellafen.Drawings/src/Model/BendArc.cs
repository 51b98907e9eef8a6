using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Model
{
    /// <summary>
    /// One circular arc of a bend: its centre in millimetres, its axis, and its radius in
    /// millimetres. Immutable.
    /// </summary>
    public sealed record BendArc(Vec3 CentreMm, Vec3 Axis, double RadiusMm);
}
