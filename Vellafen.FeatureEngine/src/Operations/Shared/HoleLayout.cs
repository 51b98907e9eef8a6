namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>How a set of hole positions is laid out.</summary>
public enum HoleLayout
{
    Scattered,
    RingAboutDatum,
}
