/*
 * Rewrites JSON tool schemas into the form a strict decoder accepts and tidies decoded tool
 * arguments. Of clones the schema and Project walks properties, items and anyOf branches depth
 * first: it closes each object, marks every property required, lets formerly optional ones take
 * null, and moves refused keywords into the description. RefusedKeywordsIn walks the same three
 * paths and reports dotted paths to the refused keywords. WithBranchesClosed rewrites only the
 * anyOf branches it reaches. WithoutOmittedFields strips null-valued fields from arguments, and
 * every public rewrite works on a deep clone, leaving its input unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.Shared;

public static class StrictToolSchema
{
    /// <summary>
    /// Keyword names shared by the walkers, so every pass reads and writes the same keys.
    /// </summary>
    private const string TypeKey = "type";
    private const string ObjectType = "object";
    private const string ArrayType = "array";
    private const string NullType = "null";
    private const string PropertiesKey = "properties";
    private const string RequiredKey = "required";
    private const string AdditionalPropertiesKey = "additionalProperties";
    private const string ItemsKey = "items";
    private const string EnumKey = "enum";
    private const string DescriptionKey = "description";
    private const string AnyOfKey = "anyOf";
    private const string UniqueItemsKey = "uniqueItems";

    // Keywords a strict decoder refuses. They are removed from the schema and restated in the description.
    private static readonly string[] RefusedByStrictDecoding =
    {
        // Constraint keywords.
        "minimum", "maximum", "exclusiveMinimum", "exclusiveMaximum", "multipleOf",
        "minItems", "maxItems", "uniqueItems", "minLength", "maxLength", "pattern",
        "format", "default",

        // Metadata that constrains nothing.
        "notes", "examples", "title",
    };

    /// <summary>True when the schema names no keyword a strict decoder refuses, at any level.</summary>
    public static bool CarriesOnlyStrictKeywords(JsonNode node)
        => RefusedKeywordsIn(node).Count == 0;

    /// <summary>
    /// True when a decoded argument means "I did not give it": a missing value, a blank string,
    /// or a JSON null.
    /// </summary>
    public static bool MeansOmitted(object value) => value switch
    {
        null => true,
        string text => string.IsNullOrWhiteSpace(text),
        JsonNode node => node.GetValueKind() == JsonValueKind.Null,
        _ => false,
    };

    /// <summary>
    /// A copy of an argument tree with every field that carries a null removed, at any depth.
    /// Elements of a collection are left alone; positions carry meaning, and removing one would
    /// shift the rest.
    /// </summary>
    public static JsonNode WithoutOmittedFields(JsonNode arguments)
    {
        // A null argument tree passes through as null, since DropNullFields ignores anything that
        // is neither an object nor an array.
        var clean = arguments?.DeepClone();
        DropNullFields(clean);
        return clean;
    }

    private static void DropNullFields(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                // The names are copied to a list first because removing fields while enumerating
                // the object would break the enumeration.
                foreach (var name in obj.Where(field => field.Value == null).Select(field => field.Key).ToList())
                    obj.Remove(name);
                foreach (var field in obj)
                    DropNullFields(field.Value);
                break;
            // Array elements are never removed, but objects inside them still lose their null
            // fields; a null element is simply skipped by the switch.
            case JsonArray arr:
                foreach (var element in arr)
                    DropNullFields(element);
                break;
        }
    }

    /// <summary>
    /// The paths of every keyword a strict decoder refuses, found at every level of the schema:
    /// properties, array items and anyOf branches.
    /// </summary>
    public static IReadOnlyList<string> RefusedKeywordsIn(JsonNode node)
    {
        var found = new List<string>();
        // A schema that is not an object, such as a boolean schema, yields an empty list.
        if (node is JsonObject schema) Walk(schema, "", found);
        return found;
    }

    private static void Walk(JsonObject schema, string path, ICollection<string> found)
    {
        // Paths join with dots and mark items with [] and branches with their index: a root
        // minimum gives "minimum", a maximum under property age gives "age.maximum", items of tags
        // give "tags[].pattern".
        foreach (var word in RefusedByStrictDecoding)
            if (schema.ContainsKey(word))
                found.Add(path.Length == 0 ? word : $"{path}.{word}");

        if (schema[PropertiesKey] is JsonObject properties)
            foreach (var field in properties)
                if (field.Value is JsonObject shape)
                    Walk(shape, path.Length == 0 ? field.Key : $"{path}.{field.Key}", found);

        if (schema[ItemsKey] is JsonObject elements)
            Walk(elements, $"{path}[]", found);

        foreach (var (branch, at) in Branches(schema))
            Walk(branch, $"{path}{(path.Length == 0 ? "" : ".")}{AnyOfKey}[{at}]", found);
    }

    private static IEnumerable<(JsonObject Node, int At)> Branches(JsonObject node)
    {
        // A missing or non-array anyOf yields nothing; non-object branches are skipped, but the
        // indices still count them, so reported positions match the schema.
        if (node[AnyOfKey] is not JsonArray branches) yield break;
        for (var at = 0; at < branches.Count; at++)
            if (branches[at] is JsonObject branch) yield return (branch, at);
    }

    /// <summary>A copy of the schema with every anyOf branch, at any depth, put in strict form.</summary>
    public static JsonObject WithBranchesClosed(JsonObject schema)
    {
        var clone = schema.DeepClone().AsObject();
        CloseBranches(clone);
        return clone;
    }

    /// <summary>
    /// Only walks down properties and items and replaces each anyOf branch with a full Of
    /// projection; the levels above the branches are left in their original form.
    /// </summary>
    private static void CloseBranches(JsonObject node)
    {
        if (node[PropertiesKey] is JsonObject properties)
            foreach (var field in properties)
                if (field.Value is JsonObject shape)
                    CloseBranches(shape);

        if (node[ItemsKey] is JsonObject elements)
            CloseBranches(elements);

        if (node[AnyOfKey] is not JsonArray branches) return;
        for (var at = 0; at < branches.Count; at++)
            if (branches[at] is JsonObject branch)
                branches[at] = Of(branch);
    }

    /// <summary>
    /// The schema as a strict decoder accepts it: every object closed with all its properties
    /// required, the optional ones admitting null, and each refused keyword withdrawn and restated
    /// in the description of the level that carried it.
    /// </summary>
    public static JsonObject Of(JsonObject schema)
    {
        // A null schema becomes an empty object, which Project leaves as {} because it has no
        // properties, type or refused keywords.
        var clone = schema?.DeepClone()?.AsObject() ?? new JsonObject();
        Project(clone);
        return clone;
    }

    private static void Project(JsonObject node)
    {
        var tokens = TypeTokens(node);
        if (node[PropertiesKey] is JsonObject properties)
        {
            // A level with properties but no type gets "object"; an explicit type, even a
            // different one, is kept as it is.
            if (tokens.Count == 0) node[TypeKey] = ObjectType;

            // Optional names are taken from the old required list before it is overwritten below.
            var optional = OptionalNames(node, properties);
            foreach (var field in properties)
                if (field.Value is JsonObject shape)
                {
                    Project(shape);
                    // The child is projected before null is admitted, so its own rewrite cannot
                    // undo this. With properties a and b and required [a], b of type string
                    // becomes ["string","null"] and required becomes [a,b].
                    if (optional.Contains(field.Key)) AdmitNull(shape);
                }

            // Every property key is listed, including those whose shape is not an object and so
            // were not projected.
            node[RequiredKey] = new JsonArray(
                properties.Select(p => (JsonNode)p.Key).ToArray());
            node[AdditionalPropertiesKey] = false;
        }
        else if (tokens.Contains(ObjectType))
        {
            // An object type with no properties is closed to accept only the empty object.
            node[PropertiesKey] = new JsonObject();
            node[RequiredKey] = new JsonArray();
            node[AdditionalPropertiesKey] = false;
        }
        if (node[ItemsKey] is JsonObject elements)
        {
            Project(elements);
        }

        // Items and branches are projected but never given null, since they are not optional
        // properties.
        foreach (var (branch, _) in Branches(node))
        {
            Project(branch);
        }

        // Runs after the children, so each level restates only the keywords it carried itself.
        Withdraw(node);
    }

    /// <summary>The properties the schema does not list among <c>required</c>.</summary>
    private static HashSet<string> OptionalNames(JsonObject node, JsonObject properties)
    {
        var required = new HashSet<string>(StringComparer.Ordinal);
        if (node[RequiredKey] is JsonArray tokens)
            foreach (var token in tokens)
                if (token is JsonValue value && value.TryGetValue(out string name)) required.Add(name);
        return properties
            .Select(p => p.Key)
            .Where(name => !required.Contains(name))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Adds a literal null to the shape's type tokens and to its enum members.</summary>
    private static void AdmitNull(JsonObject shape)
    {
        var tokens = TypeTokens(shape);
        // A shape without a usable type, such as one built only from anyOf, gains no null token; a
        // type already holding null is left alone.
        if (tokens.Count > 0 && !tokens.Contains(NullType))
        {
            tokens.Add(NullType);
            shape[TypeKey] = new JsonArray(tokens.Select(t => (JsonNode)t).ToArray());
        }
        // A JSON null member is a null JsonNode, so the check and the add both work on C# null; it
        // is added once at most.
        if (shape[EnumKey] is JsonArray members && !members.Any(c => c == null)) members.Add(null);
    }

    private static List<string> TypeTokens(JsonObject node)
    {
        switch (node[TypeKey])
        {
            // A type that is a string becomes one token; a non-string scalar falls to the default
            // and yields none.
            case JsonValue single when single.TryGetValue(out string one):
                return new List<string> { one };
            case JsonArray several:
                // Non-string entries in a type array are dropped.
                return several.OfType<JsonValue>()
                    .Select(v => v.TryGetValue(out string token) ? token : null)
                    .Where(token => token != null)
                    .Select(token => token!)
                    .ToList();
            default:
                return new List<string>();
        }
    }

    private static void Withdraw(JsonObject node)
    {
        // The restated sentences are collected before the keywords are removed; title and examples
        // are removed without being restated.
        var stated = Stated(node);
        foreach (var word in RefusedByStrictDecoding) node.Remove(word);
        if (stated.Count == 0) return;

        // A missing or non-string description reads as null, which yields an empty builder; the
        // length check then skips EndsWith, and the stated sentences replace the old value.
        var sentence = Text(node[DescriptionKey]);
        var blended = new StringBuilder(sentence);
        // With description "Age in years", minimum 0 and maximum 120, the result is "Age in years.
        // Range 0-120."
        if (blended.Length > 0 && !sentence.EndsWith(".", StringComparison.Ordinal)) blended.Append('.');
        foreach (var word in stated)
        {
            if (blended.Length > 0) blended.Append(' ');
            blended.Append(word);
        }
        node[DescriptionKey] = blended.ToString();
    }

    private static List<string> Stated(JsonObject node)
    {
        var stated = new List<string>();
        // Both bounds give a span, one bound gives Min or Max: minLength 2 with maxLength 8 gives
        // "2-8 chars.", minItems 1 alone gives "Min 1 items."
        Span(node, "minimum", "maximum", "Range ", "", stated);
        Span(node, "minItems", "maxItems", "", " items", stated);
        Span(node, "minLength", "maxLength", "", " chars", stated);
        Say(stated, node, "exclusiveMinimum", value => $"Over {value}.");
        Say(stated, node, "exclusiveMaximum", value => $"Under {value}.");
        Say(stated, node, "multipleOf", value => $"Multiple of {value}.");
        Say(stated, node, "pattern", value => $"Pattern {value}.");
        Say(stated, node, "format", value => $"Format {value}.");
        Say(stated, node, "default", value => $"Default {value}.");
        // Notes are restated word for word; an empty note is dropped by the length check in Say.
        Say(stated, node, "notes", value => value);
        // Only a true uniqueItems is restated; a false one is removed without a trace.
        if (node[UniqueItemsKey] is JsonValue unique && unique.TryGetValue(out bool isUnique) && isUnique)
            stated.Add("Unique items.");
        return stated;
    }

    private static void Span(JsonObject node, string lowKey, string highKey, string lead, string unit,
        ICollection<string> stated)
    {
        var low = node.ContainsKey(lowKey) ? Scalar(node[lowKey]) : null;
        var high = node.ContainsKey(highKey) ? Scalar(node[highKey]) : null;
        if (low != null && high != null) stated.Add($"{lead}{low}-{high}{unit}.");
        else if (low != null) stated.Add($"Min {low}{unit}.");
        else if (high != null) stated.Add($"Max {high}{unit}.");
    }

    private static void Say(ICollection<string> stated, JsonObject node, string key, Func<string, string> phrase)
    {
        if (!node.ContainsKey(key)) return;
        var sentence = phrase(Scalar(node[key]));
        if (sentence is { Length: > 0 }) stated.Add(sentence);
    }

    private static string Scalar(JsonNode? value)
    {
        // Strings come back unchanged, values readable as a double use invariant culture with up
        // to twelve decimals (10 gives "10", 0.5 gives "0.5"), other values such as true use their
        // JSON text, and null gives an empty string.
        return value is not JsonValue v
            ? value?.ToJsonString() ?? ""
            : v.TryGetValue(out string word)
                ? word
                : v.TryGetValue(out double number)
                    ? number.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture)
                    : v.ToJsonString();
    }

    private static string? Text(JsonNode? node)
    {
        return node is JsonValue value && value.TryGetValue(out string? text) ? text : null;
    }
}
