using System.Text.Json;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Reads one named value out of a tool's input JSON, whatever shape the model chose to send it in.
///
/// Before this existed, every tool re-implemented field extraction, and they disagreed in the ways
/// that matter in the field. One parser threw IndexOutOfRangeException out of the whole tool when a
/// face list contained an empty string. Another silently turned a malformed selection reference into
/// null before the core proved the target did not exist. The fix is not more validation at each
/// parser; it is that raw JSON is read in exactly one place.
/// </summary>
public static class ToolInputFields
{
    /// <summary>
    /// First key that is present AND carries actual content.
    ///
    /// Present-but-empty does not win. The body_id of delete_body arrives as "", not as an absent key,
    /// and both the assembly path and the part path must treat that as "not given".
    /// </summary>
    public static JsonElement? Find(JsonElement root, IReadOnlyCollection<string> keys)
    {
        // Properties are visited in document order, not in key order. When several aliases all
        // carry content, the one written first in the JSON wins.
        foreach (JsonProperty property in root.EnumerateObject())
        {
            // Matching ignores case, so "ScaleFactor" and "scalefactor" both hit the key
            // "scaleFactor". The rest of this condition skips keys that are present but carry no
            // content.
            if (keys.Contains(property.Name, StringComparer.OrdinalIgnoreCase)
                && OptionalJsonValue.CarriesContent(property.Value))
            {
                return property.Value;
            }
        }
        return null;
    }

    /// <summary>Trimmed text, or null when the field is absent, null, blank, or not a string/number.</summary>
    public static string? Text(JsonElement root, params string[] keys)
    {
        JsonElement? value = Find(root, keys);
        if (value is null)
        {
            return null;
        }
        string? text = JsonScalarReader.ReadIdentifier(value.Value)?.Trim();
        // Text that trims down to nothing comes back as null, the same as an absent field, so
        // callers test for only one "not given" case.
        return text is { Length: > 0 } ? text : null;
    }

    /// <summary>
    /// Every entry of a name list, whether the model sent an array, a comma-separated string, or a
    /// single scalar. This is the shape of thin_features' feature list and every other "these names"
    /// argument, and each caller used to accept a different subset of the three.
    ///
    /// Empty entries are dropped WITHOUT shifting the rest. An empty name is a model artifact, not a
    /// position; shifting would silently point every later name at the wrong thing.
    /// </summary>
    public static IReadOnlyList<string> Texts(JsonElement root, params string[] keys)
    {
        JsonElement? value = Find(root, keys);
        if (value is not { } element)
        {
            return Array.Empty<string>();
        }

        // Only an actual array is enumerated. Any other scalar is read as one identifier and then
        // split, so "a, b" and ["a","b"] give the same list.
        IEnumerable<string?> raw = element.ValueKind == JsonValueKind.Array
            ? element.EnumerateArray().Select(JsonScalarReader.ReadIdentifier)
            : JsonScalarReader.SplitSeparatedNames(JsonScalarReader.ReadIdentifier(element));

        // Nulls and blanks are filtered out after the items are projected. The remaining names
        // keep their relative order, for example ["a","","b"] gives [a, b].
        return raw
            .Select(item => item?.Trim())
            .OfType<string>()
            .Where(item => item.Length > 0)
            .ToList();
    }

    /// <summary>Finite measure, or null when absent or not a number. Never throws on a missing field.</summary>
    public static double? Number(JsonElement root, params string[] keys)
    {
        // Any missing field or conversion failure comes back as null. Treating that null as
        // invalid is the caller's job.
        JsonElement? value = Find(root, keys);
        return value is null ? null : JsonScalarReader.TryReadDouble(value.Value);
    }

    public static int? Integer(JsonElement root, params string[] keys)
    {
        JsonElement? value = Find(root, keys);
        return value is null ? null : JsonScalarReader.TryReadInt(value.Value);
    }

    public static bool? Flag(JsonElement root, params string[] keys)
    {
        JsonElement? value = Find(root, keys);
        return value is null ? null : JsonScalarReader.TryReadBool(value.Value);
    }

    /// <summary>
    /// An array of objects -- set_component_appearance's overrides. Each element is returned as its own
    /// element so the caller reads the same named fields the schema advertised.
    /// </summary>
    public static IReadOnlyList<JsonElement> Objects(JsonElement root, params string[] keys)
    {
        JsonElement? value = Find(root, keys);
        // A field that is present but not an array yields an empty list, not an error. The same
        // happens to non-object members inside the array, which are silently skipped.
        if (value is not { } element || element.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<JsonElement>();
        }
        return element.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Object)
            .Select(item => item.Clone())
            .ToList();
    }

    /// <summary>
    /// The vocabulary a field is known by, written once per tool and shared by its schema, its parser,
    /// and its error strings.
    ///
    /// A tool can no longer advertise a widened vocabulary while its reader still throws on a member
    /// the schema never offered; both reference the same dictionary entry.
    /// </summary>
    public static TEnum? Choice<TEnum>(JsonElement root, IReadOnlyDictionary<string, TEnum> vocabulary, params string[] keys)
        where TEnum : struct, Enum
    {
        string? text = Text(root, keys);
        // The vocabulary's keys must already be in canonical form. The lookup only canonicalises
        // the incoming text, so any key stored differently can never match.
        return text is not null && vocabulary.TryGetValue(Canonical(text), out TEnum value) ? value : null;
    }

    /// <summary>
    /// Spellings that name the same member produce one key: case and separators carry no meaning, so
    /// "RibOrWeb" and "rib_or_web" are the identical member and differ only as requests.
    /// </summary>
    public static string Canonical(string text) =>
        new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
