namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The parts of a pattern's geometry one edit writes; a null member leaves that part as it is.
/// <see cref="Spacing"/> is in the family's own unit (metres, or radians for a circular pattern).
/// </summary>
public readonly record struct PatternGeometryEdit(
    int? Instances,
    double? Spacing,
    bool? Reversed,
    bool? EqualSpacing,
    int? Instances2,
    double? Spacing2Meters,
    bool? Reversed2)
{
    public bool IsEmpty =>
        Instances is null && Spacing is null && Reversed is null && EqualSpacing is null
        && Instances2 is null && Spacing2Meters is null && Reversed2 is null;
}
