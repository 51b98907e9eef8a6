namespace Vellafen.FeatureEngine.Operations.HelixCreate;

/// <summary>Which way a helix turns.</summary>
public enum HelixHandedness
{
    Right,
    Left,
    RightHanded = Right,
    LeftHanded = Left,
}
