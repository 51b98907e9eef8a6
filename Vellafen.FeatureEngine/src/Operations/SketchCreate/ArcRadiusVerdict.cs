namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>How a drawn arc's radius compares with the radius its end points allow.</summary>
public enum ArcRadiusVerdict
{
    Consistent,
    Correctable,
    BeyondCorrection,
    EndpointOnCentre,
    Refuse = BeyondCorrection,
}
