namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Result of a hole inventory walk so callers can distinguish a real
/// empty model (<see cref="Empty"/>) from an unreadable feature tree
/// (<see cref="Unreadable"/>).
/// </summary>
/// <param name="Truncated">
/// True when the walk could not complete normally.
/// </param>
public readonly record struct HoleInventoryScan(
    IReadOnlyList<HoleTarget> Targets,
    bool Truncated)
{
    /// <summary>
    /// Empty means the walk completed and found no holes. Unreadable has the same empty list but
    /// Truncated is true, so callers must test Truncated and not the count.
    /// </summary>
    public static readonly HoleInventoryScan Empty =
        new(Array.Empty<HoleTarget>(), Truncated: false);

    /// <summary>Walk failed to open or traverse the tree.</summary>
    public static readonly HoleInventoryScan Unreadable =
        new(Array.Empty<HoleTarget>(), Truncated: true);

    /// <summary>Targets that are editable.</summary>
    public IReadOnlyList<HoleTarget> EditableTargets =>
        Targets.Where(t => t.IsEditable).ToList();
}
