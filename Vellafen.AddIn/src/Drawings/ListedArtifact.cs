using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One entry the engine listed, as the review reads it.
/// </summary>
internal sealed record ListedArtifact(
    string ArtifactId,
    string FileName,
    string ArtifactType,
    string PairId,
    string Fingerprint)
{
    // The name the review shows; the file name unless one is set.
    public string DisplayName { get; init; } = FileName;

    /// <summary>
    /// The reference's own PartType, as the engine serialized it.
    /// </summary>
    public string? PartType { get; init; }

    /// <summary>
    /// The PartTypes a scope holding this entry reaches, for an entry that reaches more than one.
    /// Empty for every other entry, which reaches exactly <see cref="PartType"/>; read through
    /// <see cref="Holds"/> rather than against one type.
    /// </summary>
    public IReadOnlyList<string> SheetPartTypes { get; init; } = [];

    /// Whether a scope holding this entry reaches <paramref name="partType"/>: the entry's own
    /// type, or one of a deck's sheet types.
    public bool Holds(string partType)
        => SheetPartTypes.Count > 0
            ? SheetPartTypes.Contains(partType, StringComparer.Ordinal)
            : string.Equals(PartType, partType, StringComparison.Ordinal);

    /// <summary>
    /// A stored reference whose file its type can be learned from, and that carries no part
    /// type of its own.
    /// </summary>
    public bool IsUntypedReference
        => DrawingReferenceKinds.IsStoredReferenceType(ArtifactType)
           && DrawingReferenceKinds.IsLearnable(FileName)
           && !Vellafen.Drawings.Contracts.Standard.RuleScopes.IsPartType(PartType);
}
