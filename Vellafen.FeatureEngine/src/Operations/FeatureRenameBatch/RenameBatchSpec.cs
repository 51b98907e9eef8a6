using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Operations.FeatureRenameBatch;

/// <summary>
/// One row in a batch rename: the entity currently named
/// <see cref="CurrentName"/> is renamed to <see cref="NewName"/>.
/// <see cref="EntityType"/> tells which kind of entity the name refers to.
/// </summary>
public sealed record RenameBatchItem
{
    /// <summary>Name of the entity to find.</summary>
    public string CurrentName { get; init; } = "";

    /// <summary>Replacement name.</summary>
    public string NewName { get; init; } = "";

    /// <summary>
    /// SolidWorks object type of the entity, e.g. "Component" or "Feature".
    /// </summary>
    public string EntityType { get; init; } = "Component";
}

/// <summary>
/// Input spec for a batch rename: applies many renames in one call
/// inside the sub-assembly identified by <see cref="ComponentPath"/>.
/// </summary>
public sealed record RenameBatchSpec
{
    /// <summary>The renames to apply.</summary>
    public IReadOnlyList<RenameBatchItem> Renames { get; init; } = [];

    /// <summary>
    /// Dotted path into the active assembly identifying the sub-assembly
    /// scope for this batch.
    /// </summary>
    public required string ComponentPath { get; init; }
}
