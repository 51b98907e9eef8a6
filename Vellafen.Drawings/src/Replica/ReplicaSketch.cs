using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// An entity found in a replica: the geometry, the component it lives in, and how it was found.
/// </summary>
internal sealed record ReplicaEntity(
    object Entity,
    IComponent2 Component,
    string How)
{
    /// <summary>Whether the entity was matched exactly.</summary>
    public bool Exact { get; init; }

    /// <summary>Whether the entity was found by its recorded geometry.</summary>
    public bool ByRecordedGeometry { get; init; }
}

/// <summary>
/// A single pick: the entity found, or why it was lost.
/// </summary>
internal sealed record ReplicaPick(
    ReplicaEntity Entity,
    string Lost)
{
    /// <summary>
    /// Both Entity and Lost are null here despite their non-nullable types, so callers must check
    /// before dereferencing either one.
    /// </summary>
    public static readonly ReplicaPick Unfound = new(null!, null!);
}

/// <summary>
/// The entities picked for a selection, and the gaps that could not be picked.
/// </summary>
internal sealed record ReplicaSelection(
    IReadOnlyList<ReplicaEntity> Entities,
    IReadOnlyList<string> Gaps)
{
    /// <summary>
    /// No entities are picked, and the given gaps are kept as passed.
    /// </summary>
    public static ReplicaSelection Unpicked(IReadOnlyList<string> gaps) =>
        new(Array.Empty<ReplicaEntity>(), gaps);

    /// <summary>
    /// Joins each entity's description with " + ", so entities found "by edge" and "by face" read
    /// "by edge + by face". An empty selection reads "no entity" instead of an empty string.
    /// </summary>
    public string How =>
        Entities.Count != 0
            ? string.Join(" + ", Entities.Select(e => e.How))
            : "no entity";
}
