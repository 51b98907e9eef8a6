namespace Vellafen.FeatureEngine.Operations.HelixCreate;

/// <summary>Which two quantities define a helix.</summary>
public enum HelixDefinition
{
    PitchAndRevolution,
    HeightAndRevolution,
    HeightAndPitch,
    Spiral,
}
