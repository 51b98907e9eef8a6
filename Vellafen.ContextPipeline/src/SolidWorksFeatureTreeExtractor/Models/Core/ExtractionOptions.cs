namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>
/// What part of the FeatureManager tree an extraction walks: from an optional start node
/// (persistent reference ID, feature ID or name) down to an optional depth (-1: no limit).
/// </summary>
public sealed class ExtractionOptions
{
    public string? StartNodeIdentifier { get; set; }

    public int MaxDepth { get; set; } = -1;

    /// <summary>The whole tree, every depth.</summary>
    public static ExtractionOptions FullExtraction() => new ExtractionOptions();
}
