using System.Text.Json;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// Names the input properties a tool does not accept, so a call whose fields would be
/// ignored is told so instead of reported as a plain success.
/// </summary>
public static class UnknownInputProperties
{
    /// <summary>How many unknown names the sentence lists before summarising the rest.</summary>
    private const int MaxNamed = 6;

    /// <summary>
    /// The sentence naming the properties the tool ignores, or <c>null</c> when every property
    /// is accepted, the vocabulary is unknown, or the input is not a JSON object.
    /// </summary>
    public static string? Describe(string toolName, string inputJson, NativeToolContract? contract, Type featureToolType)
    {
        // With an empty vocabulary there is nothing to judge against, so no property is flagged
        // rather than all of them.
        var accepted = AcceptedNames(contract, featureToolType);
        if (accepted.Count == 0) { return null; }

        List<string>? unknown = null;
        try
        {
            using var document = JsonDocument.Parse(inputJson);
            // A non-object root has no property names to check, so no verdict is given.
            if (document.RootElement.ValueKind != JsonValueKind.Object) { return null; }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!accepted.Contains(property.Name))
                {
                    (unknown ??= []).Add(property.Name);
                }
            }
        }
        catch (JsonException)
        {
            // A body that does not parse gets no verdict here, not a claim that every field was
            // ignored.
            return null;
        }

        if (unknown is null) { return null; }

        // With 9 unknown names, 6 are listed followed by " (and 3 more)".
        var named = string.Join(", ", unknown.Take(MaxNamed));
        var more = unknown.Count > MaxNamed ? $" (and {unknown.Count - MaxNamed} more)" : "";
        var single = unknown.Count == 1;
        return $"{toolName} does not accept {named}{more}, so {(single ? "it was" : "they were")} IGNORED — " +
               $"whatever {(single ? "it" : "they")} meant did not happen. Read this tool's schema and send the " +
               "field it declares.";
    }

    /// <summary>
    /// The normalisers' vocabulary, widened by the contract's declared schema properties and its
    /// entity aliases. Empty when the normalisers declare nothing, so no verdict is given.
    /// </summary>
    private static IReadOnlySet<string> AcceptedNames(NativeToolContract? contract, Type featureToolType)
    {
        var keys = NormalizerVocabulary.AcceptedKeys(featureToolType);
        if (keys.Count == 0) { return keys; }

        // Copied before widening so the cached vocabulary set is never changed.
        var names = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);

        if (contract?.InputSchema is { } schema)
        {
            foreach (var name in DeclaredNames(schema)) { names.Add(name); }
        }

        foreach (var alias in contract?.EntityInputAliases ?? Array.Empty<string>())
        {
            names.Add(alias);
        }

        return names.ToReadOnlySet();
    }

    /// <summary>The names under the schema's top-level <c>properties</c> object.</summary>
    private static IEnumerable<string> DeclaredNames(object schema)
    {
        JsonDocument? document = null;
        try
        {
            // The schema is an arbitrary object, so a serialise-then-parse round trip is the way
            // to read its "properties" keys.
            document = JsonDocument.Parse(JsonSerializer.Serialize(schema));
        }
        catch (JsonException)
        {
        }

        // A schema that does not round-trip adds no names and leaves only the normaliser
        // vocabulary.
        if (document is null) { yield break; }

        // The using block sits inside the iterator, so the document is disposed only when
        // enumeration ends or is abandoned.
        using (document)
        {
            if (!document.RootElement.TryGetProperty("properties", out var properties)
                || properties.ValueKind != JsonValueKind.Object)
            {
                yield break;
            }

            foreach (var property in properties.EnumerateObject())
            {
                yield return property.Name;
            }
        }
    }
}
