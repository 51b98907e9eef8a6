namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>What one configuration changes: the features it suppresses and the dimensions it overrides.</summary>
public sealed class ConfigurationDetailModel
{
    public string Name { get; set; } = "";

    public bool IsActive { get; set; }

    public List<FeatureSuppressionModel> FeatureSuppressions { get; set; } = new List<FeatureSuppressionModel>();

    public List<DimensionOverrideModel> DimensionOverrides { get; set; } = new List<DimensionOverrideModel>();
}
