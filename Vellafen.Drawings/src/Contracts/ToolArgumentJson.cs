/*
 * Turns ToolArgument lists and their schemas into a JSON Schema object: Object builds the top
 * level, Properties maps each argument name to its schema, and Of recurses through array items and
 * nested properties.
 */
using System.Text.Json.Nodes;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Builds the JSON that tells a model which tools it may call, derived from
/// <see cref="ToolArgument"/>.
/// </summary>
public static class ToolArgumentJson
{
    public static JsonObject Object(
        IReadOnlyList<ToolArgument> arguments,
        IReadOnlyList<string> required) => new()
    {
        ["type"] = "object",
        ["properties"] = Properties(arguments),
        ["required"] = JsonTokens.Array(required),
    };

    public static JsonObject Of(ToolArgumentSchema schema)
    {
        JsonObject schemaNode = new() { ["type"] = schema.Type };
        // Optional keys are written only when set, so absent parts leave no null entries.
        if (schema.Description is not null) schemaNode["description"] = schema.Description;
        if (schema.Allowed is not null) schemaNode["enum"] = JsonTokens.Array(schema.Allowed);
        if (schema.Items is not null) schemaNode["items"] = Of(schema.Items);
        if (schema.Properties is not null) schemaNode["properties"] = Properties(schema.Properties);
        if (schema.Required is not null) schemaNode["required"] = JsonTokens.Array(schema.Required);
        return schemaNode;
    }

    private static JsonObject Properties(IReadOnlyList<ToolArgument> arguments)
    {
        JsonObject properties = [];
        // A repeated argument name overwrites the earlier entry, so the last one wins.
        foreach (ToolArgument argument in arguments) properties[argument.Name] = Of(argument.Schema);
        return properties;
    }
}
