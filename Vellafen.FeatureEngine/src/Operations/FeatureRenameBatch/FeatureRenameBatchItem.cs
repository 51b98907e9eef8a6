/*
 * One parsed rename entry: names default to empty strings, and Malformed, left out of JSON when
 * null, flags an entry whose shape was rejected.
 */
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.FeatureRenameBatch;

public sealed record FeatureRenameBatchItem
{
    public string CurrentName { get; init; } = "";
    public string NewName { get; init; } = "";
    public string? EntityType { get; init; }
    public string? ComponentPath { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BatchEntryViolation? Malformed { get; init; }
}
