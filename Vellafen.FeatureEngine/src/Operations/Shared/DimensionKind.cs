namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>The kind of quantity a dimension measures.</summary>
public enum DimensionKind
{
    Unknown,
    Linear,
    Length = Linear,
    Angular,
    Angle = Angular,
    Count,
}
