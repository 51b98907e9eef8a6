namespace Vellafen.FeatureEngine.Context;

/// <summary>A dimension value that moved between two snapshots. A dimension present in only one snapshot carries the missing side as null.</summary>
public sealed record DimensionChange(string Name, string Unit, double? Before, double? After, bool? Driven = null);
