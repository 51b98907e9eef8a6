/*
 * Rebuilds JSON text with every string value passed through LogRedactor.Scrub. Keys, numbers,
 * booleans and nulls are copied unchanged. A new tree is built instead of mutating the parsed one.
 */
using System.Text.Json.Nodes;

namespace Vellafen.FeatureEngine.Audit;

public static class JsonPathScrubber
{
    public static string Scrub(string json)
    {
        // Null input comes back as an empty string, and empty input comes back as itself.
        if (string.IsNullOrEmpty(json))
            return json ?? string.Empty;

        // Malformed JSON throws here; Scrub does not catch it.
        var node = JsonNode.Parse(json);
        var scrubbed = Rewrite(node);
        // The literal JSON null parses to no node, so it comes back as the text "null".
        return scrubbed?.ToJsonString() ?? "null";
    }

    private static JsonNode? Rewrite(JsonNode? node) => node switch
    {
        JsonObject obj => RewriteObject(obj),
        JsonArray arr => RewriteArray(arr),
        JsonValue val => RewriteValue(val),
        _ => node?.DeepClone(),
    };

    private static JsonNode RewriteObject(JsonObject source)
    {
        var result = new JsonObject();
        foreach (var kv in source)
            result[kv.Key] = Rewrite(kv.Value);
        return result;
    }

    private static JsonNode RewriteArray(JsonArray source)
    {
        var result = new JsonArray();
        foreach (var child in source)
            result.Add(Rewrite(child));
        return result;
    }

    private static JsonNode RewriteValue(JsonValue source)
    {
        if (!source.TryGetValue<string>(out var s))
            return source.DeepClone();

        return JsonValue.Create(LogRedactor.Scrub(s));
    }
}
