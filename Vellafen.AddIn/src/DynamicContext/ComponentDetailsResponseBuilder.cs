/*
 * Flattens a component's identity fields and its property bag into one response dictionary.
 * Missing identity strings get default values: an empty string, or "Unknown" for the two type
 * fields. Flag and state fields are read from the properties through ToolInputReader. The full
 * property bag is nested under "properties", and the keys in PromotedKeys are also copied to the
 * top level.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

public static class ComponentDetailsResponseBuilder
{
    /// <summary>
    /// Property keys that are copied to the top level of the response, but only when they are
    /// present with a non-null value; none of them clashes with the fixed keys set in Build.
    /// </summary>
    private static readonly string[] PromotedKeys =
    [
        "material",
        "materialStatus",
        "materialDatabase",
        "materialUnavailableReason",
        "massKg",
        "massG",
        "volumeMm3",
        "surfaceAreaMm2",
        "density",
        "centerOfMassMm",
        "transformMm",
        "boundingBoxMm",
        "isPatternInstance",
        "isMirrored",
        "solving",
        "dof"
    ];

    public static Dictionary<string, object> Build(
        string? name,
        string? pid,
        string? componentType,
        string? referencedDocumentType,
        string? referencedDocument,
        IReadOnlyDictionary<string, object> properties)
    {
        // The nested copy of properties uses a case-insensitive comparer no matter which comparer
        // the input dictionary has.
        var response = new Dictionary<string, object>
        {
            ["name"] = name ?? "",
            ["pid"] = pid ?? "",
            ["componentType"] = componentType ?? "Unknown",
            ["referencedDocumentType"] = referencedDocumentType ?? "Unknown",
            ["referencedDocument"] = referencedDocument ?? "",
            ["configuration"] = GetString(properties, "configuration") ?? "",
            ["suppressionState"] = GetInt(properties, "suppressionState"),
            ["isLightweight"] = GetBool(properties, "isLightweight"),
            ["isSuppressed"] = GetBool(properties, "isSuppressed"),
            ["isVirtual"] = GetBool(properties, "isVirtual"),
            ["isHidden"] = GetBool(properties, "isHidden"),
            ["properties"] = properties.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase)
        };

        foreach (var key in PromotedKeys)
        {
            // These lookups use the input dictionary's own comparer, so a key that differs only in
            // case may not be promoted even though it appears in the nested copy.
            if (properties.TryGetValue(key, out var value) && value is not null)
            {
                response[key] = value;
            }
        }

        return response;
    }

    private static bool GetBool(IReadOnlyDictionary<string, object> properties, string key)
        => ToolInputReader.GetBool(properties, key);

    private static int? GetInt(IReadOnlyDictionary<string, object> properties, string key)
        => ToolInputReader.GetNullableInt(properties, key);

    private static string? GetString(IReadOnlyDictionary<string, object> properties, string key)
        => ToolInputReader.GetString(properties, key);
}
