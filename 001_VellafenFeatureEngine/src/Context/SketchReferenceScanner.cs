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
public sealed record SketchReferenceScan
{
    public bool IsSketch { get; init; }

    public bool ScanFailed { get; init; }

    /// <remarks>
    /// Initialised so "Broken" / "Dangling" are never null.
    /// </remarks>
    public IReadOnlyList<SketchRelationRecord> Broken { get; init; } = Array.Empty<SketchRelationRecord>();

    /// <summary>
    /// Listed apart from Broken; both feed HasDangledOrBrokenReference.
    /// </summary>
    public IReadOnlyList<SketchRelationRecord> Dangling { get; init; } = Array.Empty<SketchRelationRecord>();

    /// <summary>
    /// Raw status value; ConstrainedStatusName holds its readable form.
    /// </summary>
    public int ConstrainedStatus { get; init; }

    /// <remarks>Initialised with "" so this string is never null.</remarks>
    public string ConstrainedStatusName { get; init; } = "";

    public int ErrorCode { get; init; }

    public bool ErrorIsWarning { get; init; }

    /// <summary>
    /// Stored as set, not derived from the lists, so it can differ from
    /// HasDangledOrBrokenReference.
    /// </summary>
    public bool HasIssues { get; init; }

    /// <summary>
    /// True when any broken or dangling relation was recorded, or when ConstrainedStatus is 5 or 6,
    /// so a sketch with empty lists can still report a reference problem through its status alone.
    /// </summary>
    public bool HasDangledOrBrokenReference => Broken.Count > 0 || Dangling.Count > 0 || ConstrainedStatus is 5 or 6;
}
