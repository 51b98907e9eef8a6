namespace Vellafen.FeatureEngine.Operations.SketchDimAdd;

/// <summary>What a new sketch dimension measures.</summary>
public enum SketchDimensionType
{
    Linear,
    Horizontal,
    Vertical,
    Radius,
    Diameter,
    Angle,
}

/// <summary>
/// One <c>sketch_add_dimension</c> call: the sketch, the entities to dimension and the value to drive
/// them to (metres, or radians for an angle).
/// </summary>
public sealed class SketchDimAddSpec
{
    public string? SketchName { get; init; }
    public string? SketchPid { get; init; }
    public IReadOnlyList<string> EntityPids { get; init; } = Array.Empty<string>();
    public SketchDimensionType DimensionType { get; init; }

    /// <summary>Metres, or radians when <see cref="DimensionType"/> is <see cref="SketchDimensionType.Angle"/>.</summary>
    public double Value { get; init; }

    public string? DimensionName { get; init; }

    /// <summary>How many entities the dimension type takes.</summary>
    public int EntitiesNeeded => DimensionType == SketchDimensionType.Angle ? 2 : 1;
}
