namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>The standard plane a sketch is made on.</summary>
public enum SketchTargetPlane
{
    Front,
    Top,
    Right,
}
