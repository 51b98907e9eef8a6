namespace Vellafen.FeatureEngine.Operations.ChamferCreate;

/// <summary>How a chamfer is defined.</summary>
public enum ChamferCreateType
{
    AngleDistance,
    DistanceDistance,
    EqualDistance,
    Vertex,
}
