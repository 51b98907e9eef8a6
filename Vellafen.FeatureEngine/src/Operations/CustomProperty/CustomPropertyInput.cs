/*
 * Turns the JSON input of set_custom_property into either a CustomPropertySpec or a validation
 * failure, returned as a tuple with exactly one side set. Parse walks the root object once and
 * matches each key case-insensitively against alias sets for name, value, type, configuration and
 * delete. It keeps the earliest usable name and value, and any delete key overwrites the flag set
 * by earlier ones. After the walk it validates the name, returns early for deletes, and otherwise
 * chooses a type, either from an explicit alias or inferred from a JSON boolean. RawString then
 * turns the JSON value into text, and CoerceTypedValue checks or normalizes that text for the
 * chosen type.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.CustomProperty;

public static class CustomPropertyInputNormalizer
{
    /// <summary>
    /// Matching is OrdinalIgnoreCase, so "PropertyName" and "propertyname" both count as the name.
    /// </summary>
    private static readonly HashSet<string> NameKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "name", "propertyName", "property_name", "propname", "fieldName", "field_name", "field", "property",
        "key", "propertyKey",
    };

    /// <summary>
    /// "text" is a value alias here, not a type, so {"name":"A","text":"B"} sets the value to "B".
    /// </summary>
    private static readonly HashSet<string> ValueKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "value", "propertyValue", "property_value", "val", "fieldValue", "field_value", "text",
    };

    private static readonly HashSet<string> TypeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "type", "propertyType", "property_type", "fieldType", "field_type", "valueType", "value_type",
    };

    /// <summary>
    /// The configuration aliases come from the shared InputAliases set, so they use that set's own
    /// comparer.
    /// </summary>
    private static readonly IReadOnlySet<string> ConfigKeys = InputAliases.ConfigurationName;

    /// <summary>
    /// Unlike the other sets, these keys are not guarded by a "first wins" check. With
    /// {"delete":true,"remove":false}, the later key clears the flag.
    /// </summary>
    private static readonly HashSet<string> DeleteKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "delete", "remove", "deleteProperty", "delete_property", "removeProperty", "remove_property", "clear",
    };

    /// <summary>
    /// CoerceType consults this table before its numeric and enum-name fallbacks. For example,
    /// "checkbox" becomes YesOrNo and "datetime" becomes Date.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CustomPropertyType> TypeNames =
        new Dictionary<string, CustomPropertyType>(StringComparer.OrdinalIgnoreCase)
        {
            ["text"]    = CustomPropertyType.Text,
            ["string"]  = CustomPropertyType.Text,
            ["str"]     = CustomPropertyType.Text,
            ["txt"]     = CustomPropertyType.Text,
            ["number"]  = CustomPropertyType.Number,
            ["int"]     = CustomPropertyType.Number,
            ["integer"] = CustomPropertyType.Number,
            ["whole"]   = CustomPropertyType.Number,
            ["num"]     = CustomPropertyType.Number,
            ["double"]  = CustomPropertyType.Double,
            ["decimal"] = CustomPropertyType.Double,
            ["float"]   = CustomPropertyType.Double,
            ["real"]    = CustomPropertyType.Double,
            ["yesno"]   = CustomPropertyType.YesOrNo,
            ["yes/no"]  = CustomPropertyType.YesOrNo,
            ["yes_no"]  = CustomPropertyType.YesOrNo,
            ["bool"]    = CustomPropertyType.YesOrNo,
            ["boolean"] = CustomPropertyType.YesOrNo,
            ["checkbox"] = CustomPropertyType.YesOrNo,
            ["flag"]    = CustomPropertyType.YesOrNo,
            ["date"]    = CustomPropertyType.Date,
            ["datetime"] = CustomPropertyType.Date,
            ["time"]    = CustomPropertyType.Date,
        };

    /// <summary>
    /// The limit is applied to the trimmed name, so a 255-character name passes and a 256-character
    /// one fails.
    /// </summary>
    private const int MaxNameLength = 255;

    public static (CustomPropertySpec? Spec, OperationResult? Failure) Parse(string? inputJson)
    {
        // Blank input is rejected before any JSON parsing, with a message listing the required and
        // optional fields.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "set_custom_property received empty input. Required: name and value (or name and delete=true). Optional: type, configuration."));
        }

        // The null-forgiving operator relies on TryParse setting parseFailure whenever it returns
        // false. That failure is passed back unchanged.
        if (!ToolInputDocument.TryParse(inputJson, "set_custom_property", out var doc, out var parseFailure))
            return (null, parseFailure!);

        // The document is disposed when this block ends. That is why the value element is cloned
        // before being kept.
        using (doc)
        {
            var root = doc.RootElement;
            string? name = null;
            string? typeRaw = null;
            string? configRaw = null;
            bool delete = false;
            bool hasValue = false;
            JsonElement value = default;

            foreach (var prop in root.EnumerateObject())
            {
                var k = prop.Name;
                // A blank name does not claim the field, so {"name":"","field":"PartNo"} still
                // resolves to "PartNo".
                if (name is null && NameKeys.Contains(k))
                {
                    var s = JsonScalarReader.ReadString(prop.Value);
                    if (!string.IsNullOrWhiteSpace(s)) name = s.Trim();
                    continue;
                }
                if (!hasValue && ValueKeys.Contains(k))
                {
                    // A JSON null is skipped without setting hasValue, which lets a later alias
                    // supply the value.
                    if (prop.Value.ValueKind != JsonValueKind.Null)
                    {
                        value = prop.Value.Clone();
                        hasValue = true;
                    }
                    continue;
                }
                if (typeRaw is null && TypeKeys.Contains(k))
                {
                    typeRaw = JsonScalarReader.ReadString(prop.Value);
                    continue;
                }
                if (configRaw is null && ConfigKeys.Contains(k))
                {
                    configRaw = JsonScalarReader.ReadString(prop.Value);
                    continue;
                }
                if (DeleteKeys.Contains(k))
                {
                    // Only a readable true sets the flag. A false, an unreadable value or a null
                    // result from TryReadBool leaves it false and also clears an earlier true.
                    delete = JsonScalarReader.TryReadBool(prop.Value) == true;
                    continue;
                }
            }

            // The name is checked before the delete branch, so deletes need a valid name too.
            var nameError = ValidateName(name);
            if (nameError is not null) return (null, nameError);

            // A missing or blank configuration becomes the empty string. Otherwise it is trimmed.
            string configuration = string.IsNullOrWhiteSpace(configRaw) ? "" : configRaw.Trim();

            // A delete returns before any value or type handling, so Value is fixed to "" and Type
            // to Text whatever the input said.
            if (delete)
            {
                return (new CustomPropertySpec
                {
                    Name          = name!,
                    Value         = "",
                    Type          = CustomPropertyType.Text,
                    Configuration = configuration,
                    Delete        = true,
                }, null);
            }

            if (!hasValue)
            {
                return (null, OperationResult.ValidationFailed(
                    "set_custom_property requires a 'value' to set (unless delete=true). " +
                    $"Example: {{\"name\":\"{name}\",\"value\":\"ACME-001\"}}."));
            }

            // With no type given, {"value":123} becomes Text "123", and {"value":true} becomes
            // YesOrNo, which CoerceYesNo then renders as "Yes".
            CustomPropertyType type;
            // An explicit type always overrides inference. An unrecognised type fails instead of
            // falling back to Text.
            if (!string.IsNullOrWhiteSpace(typeRaw))
            {
                var coerced = CoerceType(typeRaw);
                if (coerced is null)
                {
                    return (null, OperationResult.ValidationFailed(
                        $"set_custom_property: unknown type '{typeRaw}'. Use one of: text, number, double, yesno, date."));
                }
                type = coerced.Value;
            }
            else
            {
                // Infer: JSON boolean → YesOrNo, everything else → Text.
                type = value.ValueKind switch
                {
                    JsonValueKind.True or JsonValueKind.False => CustomPropertyType.YesOrNo,
                    _ => CustomPropertyType.Text,
                };
            }

            // The spec stores the coerced rendering rather than the raw text. For example, type
            // "number" with value " 42 " is stored as "42".
            var (rendered, error) = CoerceTypedValue(RawString(value), type);
            if (error is not null)
            {
                return (null, OperationResult.ValidationFailed(error));
            }

            return (new CustomPropertySpec
            {
                Name          = name!,
                Value         = rendered!,
                Type          = type,
                Configuration = configuration,
                Delete        = false,
            }, null);
        }
    }

    /// <summary>
    /// Parse calls this before building a spec, and it is public so it can also be called on its
    /// own. Whitespace-only names fail, and length is measured after trimming.
    /// </summary>
    public static OperationResult? ValidateName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return OperationResult.ValidationFailed(
                $"set_custom_property requires a non-empty 'name' (the custom-property field name, e.g. 'PartNo', 'Revision', 'Description').");
        }

        if (name.Trim().Length > MaxNameLength)
        {
            return OperationResult.ValidationFailed(
                $"set_custom_property: property name is too long ({name.Trim().Length} chars). " +
                $"Keep it under {MaxNameLength} characters.");
        }

        return null;
    }

    /// <summary>
    /// Canonical name, numeric code, or synonym → typed enum value.
    /// </summary>
    public static CustomPropertyType? CoerceType(string? alias)
    {
        // Null means unrecognised. Parse only calls this with non-blank text and treats null as an
        // unknown type.
        if (string.IsNullOrWhiteSpace(alias)) return null;
        var trimmed = alias.Trim();

        if (TypeNames.TryGetValue(trimmed, out var mapped))
        {
            return mapped;
        }

        // Numeric form — accept a defined enum value.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)
            && Enum.IsDefined(typeof(CustomPropertyType), code))
        {
            return (CustomPropertyType)code;
        }

        // Exact enum-name match (case-insensitive); catches "Date", "Text", etc. verbatim.
        if (Enum.TryParse<CustomPropertyType>(trimmed, ignoreCase: true, out var parsed)
            && Enum.IsDefined(typeof(CustomPropertyType), parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Normalize a raw value toward what SolidWorks will accept for <paramref name="type"/>.
    /// Returns (rendered, failureMessage): exactly one is non-null. YesOrNo accepts
    /// the loose truthy/falsy spellings a model tends to send; Number/Double reject
    /// non-numeric strings rather than storing garbage.
    /// </summary>
    public static (string? Rendered, string? Failure) CoerceTypedValue(string raw, CustomPropertyType type)
    {
        // This guards a null passed despite the non-nullable parameter, so the switch below always
        // sees a string.
        raw ??= "";

        switch (type)
        {
            case CustomPropertyType.YesOrNo:
            {
                var coerced = CoerceYesNo(raw);
                if (coerced is null)
                {
                    return (null, $"set_custom_property: value '{raw}' is not a valid yes/no. Use true/false, yes/no, or 1/0.");
                }
                return (coerced, null);
            }
            // Number is checked with long parsing under invariant culture. "-7" passes, while
            // "12.0" and "1e3" fail. On success the trimmed text is stored.
            case CustomPropertyType.Number:
            {
                var trimmed = raw.Trim();
                if (!long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                {
                    return (null, $"set_custom_property: value '{raw}' is not a whole number. Use type='double' for decimals or type='text' to store it verbatim.");
                }
                return (trimmed, null);
            }
            // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
            // separators. "1.5e2" passes and is stored as written, not reformatted, and "1,5"
            // fails.
            case CustomPropertyType.Double:
            {
                var trimmed = raw.Trim();
                if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    return (null, $"set_custom_property: value '{raw}' is not a number. Use type='text' to store it verbatim.");
                }
                return (trimmed, null);
            }
            // Text, Date and any other enum value return the raw string untouched, without
            // trimming.
            case CustomPropertyType.Text:
            case CustomPropertyType.Date:
            default:
                // Date is stored verbatim as text.
                return (raw, null);
        }
    }

    /// <summary>
    /// Returns null when unrecognised so the caller can fail loudly instead of
    /// silently writing the wrong value.
    /// </summary>
    public static string? CoerceYesNo(string? raw)
    {
        if (raw is null) return null;
        // Matching runs on the trimmed, invariant-lowercased text, so " YES " gives "Yes" and "N"
        // gives "No".
        switch (raw.Trim().ToLowerInvariant())
        {
            case "yes" or "true" or "on" or "checked" or "1" or "y":
                return "Yes";
            case "off" or "no" or "false" or "unchecked" or "0" or "n":
                return "No";
            default:
                return null;
        }
    }

    /// <summary>
    /// Render any JSON scalar to the string the COM write should receive, so a model
    /// sending type="yesno", value=true still reaches the coercion step as the text "true".
    /// </summary>
    private static string RawString(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString() ?? "",
        JsonValueKind.Number => el.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => "",
        _ => el.GetRawText(),
    };
}

/// <summary>
/// This is the immutable result of Parse. Properties are init-only and serialize under lower-case
/// JSON names. When Delete is true, Value is "" and Type is Text.
/// </summary>
public sealed class CustomPropertySpec
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("value")]
    public string Value { get; init; } = "";

    [JsonPropertyName("type")]
    public CustomPropertyType Type { get; init; } = CustomPropertyType.Text;

    [JsonPropertyName("configuration")]
    public string Configuration { get; init; } = "";

    [JsonPropertyName("delete")]
    public bool Delete { get; init; }
}
