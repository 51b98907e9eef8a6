namespace Vellafen.FeatureEngine.Operations.SheetMetalBaseFlange;

/// <summary>
/// One <c>create_sheet_metal_base_flange</c> call, lengths in metres. A null width, K-factor or
/// sketch leaves the choice to the executor.
/// </summary>
public sealed class SheetMetalBaseFlangeSpec
{
    public double ThicknessMeters { get; init; }
    public double BendRadiusMeters { get; init; }
    public double? WidthMeters { get; init; }
    public double? KFactor { get; init; }
    public string? SketchName { get; init; }
    public string? ComponentPath { get; init; }
}
