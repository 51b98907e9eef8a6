namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Puts a parsed hole spec into the one form the executor reads: the size without surrounding
/// blanks, and no depth on a hole that runs through all.
/// </summary>
public static class HoleWizardSpecNormalizer
{
    public static HoleWizardSpec Normalize(HoleWizardSpec spec) => new()
    {
        FacePid = spec.FacePid,
        FaceSelector = spec.FaceSelector,
        HoleFamily = spec.HoleFamily,
        StandardIndex = spec.StandardIndex,
        FastenerTypeIndex = spec.FastenerTypeIndex,
        Size = spec.Size.Trim(),
        EndCondition = spec.EndCondition,
        Depth = spec.EndCondition == HoleEndCondition.ThroughAll ? 0.0 : spec.Depth,
        DepthUnit = spec.DepthUnit,
        PositionX = spec.PositionX,
        PositionY = spec.PositionY,
        PositionSupplied = spec.PositionSupplied,
        ExtraPositions = spec.ExtraPositions,
        PositionRef = spec.PositionRef,
        ComponentPath = spec.ComponentPath,
        TargetRef = spec.TargetRef,
    };
}
