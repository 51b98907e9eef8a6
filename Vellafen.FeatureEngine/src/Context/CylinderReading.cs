
namespace Vellafen.FeatureEngine.Context;

/// <summary>A cylindrical surface's radius and the straight line it revolves about.</summary>
public readonly record struct CylinderReading(double RadiusM, AxisLine AxisMm);
