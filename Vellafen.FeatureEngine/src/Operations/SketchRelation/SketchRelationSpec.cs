using System.Collections.Generic;
using System.Linq;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// One normalized <c>add_sketch_relation</c> request: which sketch to edit
/// and the relations to add.
/// </summary>
public sealed record SketchRelationSpec
{
    public string? SketchName { get; init; }
    public string? SketchPid { get; init; }
    public IReadOnlyList<SketchRelationItem> Relations { get; init; } = [];

    /// <summary>
    /// True when the selection comes from explicit entity PIDs rather than
    /// whatever is already selected in the open sketch.  Batched relations
    /// require this: each one needs its own entity references.
    /// </summary>
    public bool TargetsEntitiesByPid => Relations.Any(r => r.EntityPids.Count > 0);

    /// <summary>Human-readable list of the requested relation kinds.</summary>
    public string Describe() => string.Join(", ", Relations.Select(r => $"'{r.RelationType}'"));
}

/// <summary>
/// A single relation request as the model named it.  <see cref="RelationType"/>
/// is the canonical wire name advertised back to the model on a type mismatch;
/// <see cref="ConstraintString"/> is the constraint spelling the SolidWorks API
/// expects.
/// </summary>
public sealed record SketchRelationItem
{
    /// <summary>
    /// Empty defaults keep the record non-null when built without an initializer; the normalizer
    /// always sets all three.
    /// </summary>
    public string RelationType { get; init; } = "";
    public string ConstraintString { get; init; } = "";
    /// <summary>
    /// An empty list means the relation applies to whatever is selected in the open sketch.
    /// </summary>
    public IReadOnlyList<string> EntityPids { get; init; } = [];
}
