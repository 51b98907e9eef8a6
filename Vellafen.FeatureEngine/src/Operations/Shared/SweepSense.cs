namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>Which way a sketch-plane extrusion goes relative to the plane.</summary>
public enum SweepSense
{
    AlongNormal,
    AgainstNormal,
    AboutPlane,
    FixedSketchPlane,
    RaiseUp,
}
