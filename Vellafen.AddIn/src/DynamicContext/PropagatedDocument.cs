using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One document touched by a propagated property write: its path, any error,
/// the property changes made in it and whether it was rebuilt and saved.
/// </summary>
internal sealed record PropagatedDocument(
    string Document,
    string Error
)
{
    /// <summary>
    /// Null omits the title from the JSON entirely, so readers must treat a missing key as unknown
    /// rather than empty.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; init; }

    /// <summary>
    /// Left null when no changes were recorded, which drops the key; an empty list would still
    /// serialize.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PropagatedProperty>? Changes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Rebuilt { get; init; }

    /// <summary>This document was saved during the propagation.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Saved { get; init; }

    /// <summary>
    /// Nullable so the count is omitted when no save was attempted, distinct from a save with zero
    /// errors.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SaveErrors { get; init; }

    /// <summary>This document was not already open when the write began.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? OpenedForThisWrite { get; init; }
}
