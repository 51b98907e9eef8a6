namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// What was read off a surface: its type and whichever of its measurements apply.
/// </summary>
internal sealed class SurfaceReading
{
    internal double[]? Normal { get; set; }

    internal double? RadiusMm { get; set; }

    internal double? MinorRadiusMm { get; set; }

    internal double[]? AxisNormal { get; set; }

    internal double[]? AxisOriginMm { get; set; }

    internal double[]? CenterMm { get; set; }

    internal double? HalfAngleDeg { get; set; }

    internal double[]? UvBounds { get; set; }

    internal double? NormalSpreadDeg { get; set; }

    /// <summary>
    /// When no type is set, the reading reports "bspline".
    /// </summary>
    internal string Type { get; set; } = "bspline";
}
