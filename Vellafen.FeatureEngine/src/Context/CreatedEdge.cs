namespace Vellafen.FeatureEngine.Context;

/// <summary>A created edge (real part / mesh-preview seam / plane-leak / fillet boundary). Optional
/// only where undeterminable; present on every edge except the degenerate circle case.</summary>
public sealed record CreatedEdge(
    string Pid,
    string? Type,
    double? LengthMm,
    double? RadiusMm,
    double[] CenterMm,
    double[] MidpointMm,
    double? NormalDeviationDeg,
    bool IsSharp,
    bool? IsFilletBoundary);
