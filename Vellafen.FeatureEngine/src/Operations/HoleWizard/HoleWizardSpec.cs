using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// One <c>create_hole_wizard</c> call: the target face, the hole's family, size and end condition, and
/// where on the face it goes. Lengths are in metres; positions are face-local sketch offsets from
/// <see cref="PositionRef"/>.
/// </summary>
public sealed record HoleWizardSpec
{
    public string FacePid { get; init; } = "";
    public string? FaceSelector { get; init; }
    public HoleFamily HoleFamily { get; init; }
    public int StandardIndex { get; init; }
    public int FastenerTypeIndex { get; init; }
    public string Size { get; init; } = "";
    public HoleEndCondition EndCondition { get; init; }
    public double Depth { get; init; }
    public string? DepthUnit { get; init; }
    public double PositionX { get; init; }
    public double PositionY { get; init; }
    public bool PositionSupplied { get; init; }

    /// <summary>The primary hole position.</summary>
    public SketchPointM Position => new(PositionX, PositionY);

    /// <summary>Further positions of the same feature, after the primary one.</summary>
    public IReadOnlyList<SketchPointM> ExtraPositions { get; init; } = Array.Empty<SketchPointM>();

    public PlacementDatum PositionRef { get; init; } = PlacementDatum.FaceCenter;
    public string? ComponentPath { get; init; }
    public CadTargetRef? TargetRef { get; init; }
}
