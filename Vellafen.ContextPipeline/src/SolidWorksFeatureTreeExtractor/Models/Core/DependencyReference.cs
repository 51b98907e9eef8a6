namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>One edge of the dependency graph, naming the feature at its other end.</summary>
public sealed class DependencyReference
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Type { get; set; } = "";

    public string? TypeName { get; set; }

    public string? Path { get; set; }

    /// <summary>A readable sentence for the edge ("Extrude1 is built on Sketch1").</summary>
    public string? Description { get; set; }
}
