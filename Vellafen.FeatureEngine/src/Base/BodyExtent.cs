namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// One solid body in the active part: its index, its name, and its bounding box
/// in millimeters.
/// </summary>
public readonly record struct BodyExtent(int Index, string Name, double[] BoxMm);
