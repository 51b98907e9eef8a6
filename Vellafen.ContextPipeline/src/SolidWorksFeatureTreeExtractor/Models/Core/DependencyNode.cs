namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>
/// One feature of the dependency graph with its parents (what it depends on) and its children
/// (what depends on it).
/// </summary>
public sealed class DependencyNode
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>The tree node type ("Feature", ...).</summary>
    public string Type { get; set; } = "";

    public string? TypeName { get; set; }

    public string? Path { get; set; }

    public List<DependencyReference> DependsOn { get; set; } = new List<DependencyReference>();

    public List<DependencyReference> DependedBy { get; set; } = new List<DependencyReference>();
}
