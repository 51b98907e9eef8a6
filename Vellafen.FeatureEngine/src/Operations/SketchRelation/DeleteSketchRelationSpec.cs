using System;
using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// One delete_sketch_relation call, already parsed: which sketch, and the indexes
/// of the relations to remove in it — each a position in the sketch's relation list.
/// </summary>
public sealed record DeleteSketchRelationSpec
{
    /// <summary>Sketch feature name.</summary>
    public string? SketchName { get; init; }
    /// <summary>Sketch feature PID — the stable fallback when names are duplicated.</summary>
    public string? SketchPid { get; init; }
    /// <summary>
    /// Position of each relation in the sketch's relation list, exactly as
    /// get_sketch_introspection and check_references publish it. In the order the
    /// caller sent them; the executor removes and reports them in that order.
    /// </summary>
    public IReadOnlyList<int> RelationIndexes { get; init; } = Array.Empty<int>();
    /// <summary>
    /// The relationType the caller read for these indexes ('horizontal',
    /// 'coincident', …). When present it is checked against every targeted relation
    /// BEFORE anything is deleted — the guard against the list having been
    /// renumbered since the read that produced the indexes. Null when not supplied.
    /// </summary>
    public string? ExpectedRelationType { get; init; }
}
