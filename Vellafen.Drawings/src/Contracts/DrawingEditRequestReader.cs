using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One edit request as read from a tool call's JSON: the request, whether the JSON read as an
/// object at all, and the fields whose values could not be read as the request's types.
/// </summary>
public sealed record DrawingEditRequestRead(DrawingEditRequest? Request, bool Parsed, IReadOnlyList<string> UnreadableFields)
{
    /// <summary>The unreadable fields in words, for a refusal or a log line.</summary>
    public string UnreadableFieldsMessage =>
        UnreadableFields.Count == 0
            ? ""
            : $"{string.Join(", ", UnreadableFields)} could not be read as the value{(UnreadableFields.Count == 1 ? "" : "s")} the tool takes";
}

/// <summary>
/// Reads the JSON a drawing tool call carries into a <see cref="DrawingEditRequest"/>. A field
/// whose value has the wrong type is left out of the request and named, rather than failing the
/// whole read; the tool name and mode come from the call, not from the arguments.
/// </summary>
public static class DrawingEditRequestReader
{
    /// <summary>Reads the arguments; a JSON text that is not an object reads as not parsed.</summary>
    public static DrawingEditRequestRead Read(string? json, string tool, string mode)
    {
        if (Object(json) is not { } arguments)
            return new DrawingEditRequestRead(null, false, []);

        List<string> unreadable = [];
        JsonObject readable = new();
        foreach (var (name, value) in arguments.ToList())
        {
            // An argument sent as null is one not sent, so the request keeps its default.
            if (value is null) continue;
            JsonObject alone = new() { [name] = value.DeepClone() };
            try
            {
                JsonSerializer.Deserialize<DrawingEditRequest>(alone.ToJsonString());
                readable[name] = value.DeepClone();
            }
            catch (JsonException)
            {
                unreadable.Add(name);
            }
        }

        DrawingEditRequest request = JsonSerializer.Deserialize<DrawingEditRequest>(readable.ToJsonString())
            ?? new DrawingEditRequest();
        return new DrawingEditRequestRead(request with { Tool = tool ?? "", Mode = mode ?? request.Mode }, true, unreadable);
    }

    /// <summary>Whether a value counts as not given: absent, null, or text with nothing in it.</summary>
    public static bool Unsupplied(JsonElement value) =>
        value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
        || (value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString()));

    /// <summary>One text argument of the call, trimmed; null when absent, empty or not text.</summary>
    public static string? ReadTextArgument(string? json, string argument)
    {
        if (Object(json)?[argument] is not JsonValue value || !value.TryGetValue(out string? text))
            return null;
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private static JsonObject? Object(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonNode.Parse(json!) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
