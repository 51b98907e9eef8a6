using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// One mate, wherever the tree put it.
///
/// A mate is a feature, but not only a feature of the document the walk was given: a mate inside
/// a sub-assembly is recorded in THAT sub-assembly's feature table, so its bare name does not reach
/// it from the walked document.
/// </summary>
/// <param name="Feature">The mate feature itself.</param>
/// <param name="OwnerDocument">The document whose feature table holds the mate.</param>
/// <param name="OwningComponent">
/// Empty for a mate at the walked document's own level; otherwise the name of the component
/// that owns it.
/// </param>
public readonly record struct MateInstance(IFeature Feature, IModelDoc2 OwnerDocument, string OwningComponent)
{
    /// <summary>
    /// The mate's own feature name, or an empty string when it cannot be read.
    /// </summary>
    public string RawName
    {
        get
        {
            // Reading Name can throw on a stale COM object; an empty string stands in so listing
            // never fails on one mate.
            try { return Feature.Name ?? ""; } catch { return ""; }
        }
    }

    /// <summary>True when the mate lives below the walked document.</summary>
    public bool IsInSubAssembly => OwningComponent.Length > 0;

    /// <summary>
    /// The token a caller can feed back in to <em>act</em> on this mate from the walked document:
    /// the component-qualified form of <see cref="RawName"/> (<see cref="MateTreeWalker.QualifiedMateName"/>).
    /// </summary>
    public string QualifiedName => MateTreeWalker.QualifiedMateName(OwningComponent, RawName);
}

/// <summary>
/// The mates found by a walk, and the mate-bearing sub-assemblies that could not be opened.
/// </summary>
public sealed record MateInventory(
    IReadOnlyList<MateInstance> Mates,
    IReadOnlyList<string> UnreadableSubAssemblies)
{
    /// <summary>
    /// The walk's completeness contract, in one sentence a caller can act on: which
    /// sub-assemblies could not be opened, and that absence from <see cref="Mates"/>
    /// is therefore not evidence a mate does not exist beneath them. <c>null</c> when nothing was
    /// lost.
    /// </summary>
    public string? CompletenessCaveat =>
        UnreadableSubAssemblies.Count == 0
            ? null
            : $"{UnreadableSubAssemblies.Count} sub-assembly component(s) would not open, so the mates INSIDE them " +
              "are not listed here: " + string.Join(", ", UnreadableSubAssemblies) +
              ". Absence from this list is not evidence a mate does not exist — resolve or open those sub-assemblies and ask again.";
}

/// <summary>
/// The mate features a walk produced, and whether the walk was complete, so a caller
/// can tell "no mates" from "mates that could not be read".
/// </summary>
public readonly record struct MateWalk(List<IFeature> Mates, bool Complete);
