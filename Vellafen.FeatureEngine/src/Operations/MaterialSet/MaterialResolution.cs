namespace Vellafen.FeatureEngine.Operations.MaterialSet;

/// <summary>How a requested material name matched the library.</summary>
public enum MaterialMatchKind
{
    NotFound,
    Exact,
    Substituted,
    Ambiguous,
}

/// <summary>
/// The library name a requested material resolved to, or the candidates it could have meant when
/// it matched several or none.
/// </summary>
public sealed class MaterialResolution
{
    public MaterialMatchKind Kind { get; init; }
    public string? Name { get; init; }
    public IReadOnlyList<string> Candidates { get; init; } = Array.Empty<string>();
}
