using System.Text.Json.Nodes;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>Short builders for a contract's JSON-schema input description and its text lists.</summary>
public static class InputSchemaBuilders
{
    public static string[] Strings(params string[] items) => items;

    /// <summary>An object schema with the given properties.</summary>
    public static JsonObject Obj(JsonObject properties) => new()
    {
        ["type"] = "object",
        ["properties"] = properties,
    };

    /// <summary>A property of the given JSON type with its description.</summary>
    public static JsonObject Prop(string type, string description) => new()
    {
        ["type"] = type,
        ["description"] = description,
    };
}
