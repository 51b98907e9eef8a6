using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Shared;

/// <summary>
/// Where a drawing's declared <c>part_type</c> came from.
/// </summary>
public static class DrawingPartTypeSources
{
    /// <summary>The engine resolved it (the default).</summary>
    public const string Detector = "detector";

    /// <summary>The operator declared it.</summary>
    public const string User = "user";

    /// <summary>Sources a caller may declare for itself.</summary>
    public static readonly IReadOnlyList<string> Declarable = [Detector, User];

    /// <summary>
    /// The comparison is ordinal, so case must match exactly. Null is never declarable.
    /// </summary>
    public static bool IsDeclarable(string? source) =>
        source != null && Declarable.Contains(source, System.StringComparer.Ordinal);
}
