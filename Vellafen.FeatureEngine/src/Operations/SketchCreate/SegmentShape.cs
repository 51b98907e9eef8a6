namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>The shape of a sketch segment read back.</summary>
public enum SegmentShape
{
    Line,
    Arc,
    Circle,
    FullCircle = Circle,
    Other,
}
