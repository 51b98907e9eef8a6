namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>Which ways a revolve turns.</summary>
public enum RevolveDirectionMode
{
    Single,
    MidPlane,
    TwoDirection,
}
