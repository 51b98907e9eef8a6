namespace Vellafen.FeatureEngine.Operations.SketchTrimPower;

/// <summary>The trim mode of a sketch trim.</summary>
public enum SketchTrimPowerMode
{
    Closest,
    Entities,
    EntityPoint,
    Inside,
    Outside,
    TwoEntities,
}
