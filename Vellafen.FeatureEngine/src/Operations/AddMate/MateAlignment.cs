namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>How two mated entities face each other (its numeric value is the host's alignment code).</summary>
public enum MateAlignment
{
    Aligned,
    AntiAligned,
    Closest,
}
