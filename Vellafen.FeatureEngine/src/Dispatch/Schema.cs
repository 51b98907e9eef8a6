using System.Text.Json.Nodes;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>Builders for a contract's JSON-schema input description, one per schema type.</summary>
public static class Schema
{
    /// <summary>A JSON primitive type, for array items that need no description.</summary>
    public enum PrimitiveType
    {
        String,
        Number,
        Integer,
        Boolean,
    }

    /// <summary>The top-level input object.</summary>
    public static JsonObject Object((string Name, object Schema)[] properties, string[]? required = null) =>
        Obj(properties, required);

    /// <summary>An object schema, its properties in the order given.</summary>
    public static JsonObject Obj((string Name, object Schema)[] properties, string[]? required = null)
    {
        var props = new JsonObject();
        foreach (var (name, schema) in properties)
            props[name] = Node(schema);
        var obj = new JsonObject { ["type"] = "object", ["properties"] = props };
        if (required is { Length: > 0 })
            obj["required"] = new JsonArray(required.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray());
        return obj;
    }

    public static JsonObject Str(string description, string[]? @enum = null)
    {
        var str = Typed("string", description);
        if (@enum is { Length: > 0 })
            str["enum"] = new JsonArray(@enum.Select(e => (JsonNode?)JsonValue.Create(e)).ToArray());
        return str;
    }

    public static JsonObject Num(string description) => Typed("number", description);

    public static JsonObject Int(string description) => Typed("integer", description);

    public static JsonObject Bool(string description) => Typed("boolean", description);

    /// <summary>An array of the given item schema, or of a bare primitive type.</summary>
    public static JsonObject Arr(object items, string? description = null)
    {
        var arr = new JsonObject { ["type"] = "array", ["items"] = Node(items) };
        if (description != null)
            arr["description"] = description;
        return arr;
    }

    private static JsonObject Typed(string type, string description) =>
        new() { ["type"] = type, ["description"] = description };

    private static JsonNode Node(object schema) => schema switch
    {
        JsonNode node => node,
        PrimitiveType primitive => new JsonObject { ["type"] = primitive.ToString().ToLowerInvariant() },
        _ => throw new ArgumentException($"Not a schema: {schema.GetType().Name}", nameof(schema)),
    };
}
