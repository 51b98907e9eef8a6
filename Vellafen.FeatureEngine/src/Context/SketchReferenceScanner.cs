using System;
using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One external sketch relation (index + relation type); <see cref="Entities"/> holds
/// a per-endpoint summary.
/// </summary>
public sealed record SketchRelationRecord(int Index, string Type, int RelationType, string RelationTypeName)
{
    /// <summary>
    /// Initialised so that "Entities" is never null.
    /// </summary>
    public IReadOnlyList<string> Entities { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Reports whether the sketch currently has an external reference problem.
/// </summary>
public sealed partial record SketchReferenceScan
{
    /// <summary>
    /// True when any broken or dangling relation was recorded, or when ConstrainedStatus is 5 or 6,
    /// so a sketch with empty lists can still report a reference problem through its status alone.
    /// </summary>
    public bool HasDangledOrBrokenReference => Broken.Count > 0 || Dangling.Count > 0 || ConstrainedStatus is 5 or 6;
}
