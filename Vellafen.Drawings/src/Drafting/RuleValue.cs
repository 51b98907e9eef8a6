using System.Text.Json.Nodes;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// Reading the habit rules' JSON, shared by every place that turns rules into facts. One reader
/// instead of one per consumer.
/// </summary>
public static class RuleValue
{
    /// <summary>A rule's name, non-blank and trimmed; absent otherwise.</summary>
    public static string? Text(JsonNode? node) =>
        node is JsonValue text && text.TryGetValue<string>(out var value) && value.Trim().Length > 0 ? value.Trim() : null;

    /// <summary>
    /// Flag, Number and Whole each return null when the node is missing or holds another JSON type,
    /// so a malformed rule reads as absent instead of throwing.
    /// </summary>
    public static bool? Flag(JsonNode? node) => node is JsonValue flag && flag.TryGetValue<bool>(out var value) ? value : null;

    public static double? Number(JsonNode? node) => node is JsonValue number && number.TryGetValue<double>(out var value) ? value : null;

    /// <summary>
    /// The "seen" counts that rank readings in Dominant are read through this.
    /// </summary>
    public static int? Whole(JsonNode? node) => node is JsonValue count && count.TryGetValue<int>(out var value) ? value : null;

    /// <summary>A fact's reading in named form, whether it was learned as a distribution (an
    /// object with a dominant), a list of readings (the most seen wins) or a bare name.</summary>
    public static string? Dominant(JsonNode? node, string key) => node switch
    {
        JsonValue name => Text(name),
        JsonObject describedBy => describedBy["dominant"] is { } dominant ? Text(dominant) : Text(describedBy[key]),
        JsonArray list => list.OfType<JsonObject>()
            .OrderByDescending(entry => Whole(entry["seen"]) ?? 0)
            .Select(entry => Text(entry[key])).FirstOrDefault(text => text is not null),
        _ => null,
    };

    /// <summary>Every reading a fact recorded: each distinct name across a learned list; none
    /// when the fact is not a list.</summary>
    public static IReadOnlyList<string> Texts(JsonNode? node, string key) => node is JsonArray list
        ? list.Select(entry => entry is JsonObject o ? Text(o[key]) : Text(entry)).Where(text => text is not null)
            .Select(text => text!).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        : [];

    /// <summary>A ratio from either a learned distribution (read under the given key)
    /// or a bare number.</summary>
    public static double? Fraction(JsonNode? node, string key) =>
        node is JsonObject distribution ? Number(distribution[key]) : Number(node);

    /// <summary>A distribution's typical reading, or a bare number.</summary>
    public static double? Median(JsonNode? node) =>
        node is JsonObject distribution ? Number(distribution["median"]) : Number(node);

    /// <summary>Two numbers from a JSON array — a ratio stored as [low, high]; absent otherwise.</summary>
    public static double[]? Pair(JsonNode? node) => node is JsonArray pair && pair.Count >= 2
        && pair.Take(2).Select(Number).ToList() is [var low, var high] && low is { } a && high is { } b
        ? [a, b] : null;
}
