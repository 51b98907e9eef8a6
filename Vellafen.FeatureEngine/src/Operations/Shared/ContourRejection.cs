namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>Why a sketch contour cannot bound a feature.</summary>
public enum ContourRejection
{
    None,
    NoGeometry,
    OpenChain,
    SelfCrossing,
    OverlappingContours,
}
