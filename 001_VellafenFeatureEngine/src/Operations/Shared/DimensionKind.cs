namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>The kind of quantity a dimension measures.</summary>
public enum DimensionKind
{
    Unknown,
    Linear,
    Length,
    Angular,
    Angle,
    Count,
}
