namespace Vellafen.FeatureEngine.Context;

/// <summary>One component's movement between two assembly transforms.</summary>
public readonly record struct ComponentDisplacement(
    string Component, double DistanceMm, Vec3 DeltaMm, double TurnedDeg);
