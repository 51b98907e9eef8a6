namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Input to <see cref="HoleStrategyClassifier.Classify"/> without COM wrappers,
/// so strategy mapping is unit-testable off the SolidWorks component.
/// </summary>
/// <param name="HasFullCircles">
/// True when the bore owner (or resolved bore) reports at least one full circle.
/// </param>
public sealed record HoleStrategyEvidence(
    string SeedFeatureType,
    bool IsSimpleHoleDefinition,
    bool HasFullCircles,
    bool HasRadiusMatchingDrivingDims,
    bool SeedWalkAmbiguous,
    bool SeedMissing);
