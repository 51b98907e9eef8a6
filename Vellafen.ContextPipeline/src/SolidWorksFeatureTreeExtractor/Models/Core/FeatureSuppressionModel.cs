namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>
/// A feature's suppression state in one configuration. Readers that list only the suppressed
/// features set just the name, so the state defaults to suppressed.
/// </summary>
public sealed class FeatureSuppressionModel
{
    public string? FeatureStableId { get; set; }

    public int? FeatureId { get; set; }

    public string FeatureName { get; set; } = "";

    public bool Suppressed { get; set; } = true;
}
