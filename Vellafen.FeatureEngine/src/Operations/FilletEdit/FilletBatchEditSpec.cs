using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// One fillet to edit within a batch.
/// </summary>
public sealed record FilletBatchItem
{
    /// <summary>Name of the SolidWorks fillet feature (the tree label, not the entity type).</summary>
    public string FeatureName { get; init; } = "";

    /// <summary>New radius in metres (SolidWorks' internal unit). Overrides UniformRadius for this item when set.</summary>
    public double Radius { get; init; }

    /// <summary>
    /// Per-item relative marker, resolved against the feature's current radius.
    /// </summary>
    public RelativeMagnitude Relative { get; init; } = RelativeMagnitude.None;
}

/// <summary>
/// Specification for batch fillet editing in a part or assembly.
///
/// Applies a uniform radius to all fillets in the document (or only those
/// matching a name substring), or to a custom per-item list.
/// </summary>
public sealed record FilletBatchEditSpec : IAssemblyScopedBatchSpec
{
    /// <summary>Substring filter against fillet feature name. Null/empty = all fillets in the active document.</summary>
    public string? NameFilter { get; init; }

    /// <summary>Radius in metres applied to every matching fillet unless a per-item Radius is set. 0 = not supplied.</summary>
    public double UniformRadius { get; init; }

    /// <summary>
    /// Relative radius mode, applied to every matching fillet against
    /// its current radius instead of one absolute Radius. None by default.
    /// </summary>
    public RelativeMagnitude Relative { get; init; } = RelativeMagnitude.None;

    /// <summary>
    /// Optional clamp bounds (metres) applied after Relative/Radius resolves.
    /// </summary>
    public SizeBounds Bounds { get; init; } = SizeBounds.None;

    /// <summary>Optional traversal path for assemblies (e.g. "Sub-1/Window1"). Null = root.</summary>
    public string? ComponentPath { get; init; }

    /// <summary>When true, traverse all components recursively. Default false.</summary>
    public bool AllComponents { get; init; }

    /// <summary>
    /// Optional custom list of edits. Items without their own radius fall back to UniformRadius.
    /// </summary>
    public IReadOnlyList<FilletBatchItem> Edits { get; init; } = Array.Empty<FilletBatchItem>();
}
