namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// What a linear pattern is told to do: how many instances it makes in each
/// direction, how far apart along it, and whether each direction is reversed.
/// The second direction is optional.
/// </summary>
public readonly record struct PatternGeometry(
    int PrimaryInstances,
    double PrimarySpacing,
    bool PrimaryReversed,
    bool? EqualSpacing,
    int? SecondaryInstances,
    double? SecondarySpacingMeters,
    bool? SecondaryReversed);
