namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>
/// A read-only outline of an open model — document facts plus its walked
/// feature tree.
/// </summary>
public sealed record ModelIndexOutline(
    DocumentIndexFacts Document,
    IReadOnlyList<FeatureTreeNode> Features);

/// <summary>
/// The cheap document-level facts read alongside the tree.
/// </summary>
public sealed record DocumentIndexFacts(
    string? Title,
    string? ActiveConfiguration,
    int? ComponentCount,
    double? Mass);
