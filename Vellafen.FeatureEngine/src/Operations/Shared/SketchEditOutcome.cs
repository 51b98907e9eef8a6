namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>How a sketch edit compares with what was asked.</summary>
public enum SketchEditOutcome
{
    Matched,
    Unchanged,
    Contradicted,
    Unmeasured,
}
