namespace Vellafen.FeatureEngine.Operations.RevolveBase;

/// <summary>
/// How a revolve extends from its sketch plane.
/// </summary>
public enum RevolveType
{
    /// <summary>"single" — revolve in one direction.</summary>
    Single,
    /// <summary>"mid_plane" — revolve symmetrically about the sketch plane.</summary>
    MidPlane,
    /// <summary>"two_direction" — distinct angle per direction.</summary>
    TwoDirection
}
