namespace Vellafen.Drawings.Execution;

/// <summary>
/// The facts the coverage ledger is written from, one component at a time.
/// A component is a plain value — the live IComponent2 dies at the
/// SolidWorks bridge, exactly as MateEdge does for mates — and reading one
/// can fail, so Path is a string and FileExists is pre-resolved.
/// </summary>
public readonly record struct ComponentFacts(
    int SuppressionState,
    bool IsVirtual,
    bool ExcludeFromBom,
    bool IsEnvelope,
    string Path,
    bool FileExists);
