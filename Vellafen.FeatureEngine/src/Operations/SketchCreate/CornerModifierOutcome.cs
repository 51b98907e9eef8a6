namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>What a fillet or chamfer at a sketch corner came to.</summary>
public enum CornerModifierOutcome
{
    Applied,
    NoCornerAtVertex,
    RefusedBySolidWorks,
}
