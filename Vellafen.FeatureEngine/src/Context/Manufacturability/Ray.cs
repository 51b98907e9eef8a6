namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// One ray: its origin in metres and its unit direction.
/// </summary>
/// <remarks>
/// DirectionUnit is never scaled.
/// </remarks>
internal readonly record struct Ray(double[] OriginM, double[] DirectionUnit);
