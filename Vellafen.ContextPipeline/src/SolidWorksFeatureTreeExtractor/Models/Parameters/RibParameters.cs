/*
 * Holds one rib feature's settings. Every value is nullable, so an unset setting stays null, while
 * the two name strings start empty unless they are set to null.
 */
namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;

public sealed class RibParameters
{
    public double? ThicknessMeters { get; init; }
    public int? Side { get; init; }
    public string? SideName { get; init; } = "";
    public double? DraftAngleRadians { get; init; }
    public bool? DraftInward { get; init; }
    public int? ExtrusionType { get; init; }
    public string? ExtrusionTypeName { get; init; } = "";
}
