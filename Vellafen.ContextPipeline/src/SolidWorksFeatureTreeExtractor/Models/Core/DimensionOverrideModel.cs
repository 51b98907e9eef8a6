namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>A dimension value one configuration sets ("D1@Sketch1" and its value).</summary>
public sealed class DimensionOverrideModel
{
    public string DimensionName { get; set; } = "";

    public double Value { get; set; }
}
