/*
 * Builds the readiness pane's JSON from a mined rule-set document. ForPane parses the document and
 * turns each object in its "rules" array into a flat row, filling in defaults for missing fields.
 * Rows whose path is in BulkCopyPaths are flagged as bulk and carry no value. Every other value
 * goes through ValueText, which renders only scalars and flat lists of scalars. Unavailable builds
 * the payload used in place of ForPane's, with "available" set to false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Turns one mined rule-set document into the readiness pane's payload.
/// </summary>
internal static class DrawingRulePayloads
{
    /// <summary>
    /// Ceiling on items enumerated in a pane row.
    /// </summary>
    private const int MostItemsWorthListing = 8;

    /// <summary>Readiness rules whose values are transcribed data, not prose.</summary>
    internal static readonly string[] BulkCopyPaths =
    [
        "copy.document.preferences",
        "copy.document.textFormats",
        "learn.dimensions.records",
    ];

    public static JObject ForPane(string ruleSetJson, string standardId)
    {
        // JObject.Parse throws if the text is not valid JSON or its top level is not an object.
        var document = JObject.Parse(ruleSetJson);

        // A missing or non-array "rules" gives an empty list, so the payload is still marked
        // available, just with no rows.
        var rules = document["rules"] as JArray ?? [];
        var outputs = new JArray();
        // Entries that are not objects are skipped without any error.
        foreach (var candidate in rules.OfType<JObject>())
        {
            var path = candidate["path"]?.ToString() ?? "";
            // A rule with no "corroboration" gets seen 0 of 0. A "conditionOn" that is not an
            // object becomes null. For bulk paths the value is deliberately null, so transcribed
            // data never reaches the pane.
            var output = new JObject
            {
                ["id"]         = candidate["id"]?.ToString() ?? "",
                ["path"]       = path,
                ["channel"]    = candidate["channel"]?.ToString() ?? "learn",
                ["scope"]      = candidate["scope"]?.ToString() ?? "any",
                ["statement"]  = candidate["statement"]?.ToString() ?? "",
                ["provenance"] = candidate["provenance"]?.ToString() ?? "learned",
                ["variability"] = candidate["variability"]?.ToString() ?? "unknown",
                ["consequence"] = candidate["consequence"]?.ToString() ?? "",
                ["seen"]       = candidate["corroboration"]?["seen"]?.Value<int?>() ?? 0,
                ["of"]         = candidate["corroboration"]?["of"]?.Value<int?>() ?? 0,
                ["confidence"] = candidate["confidence"]?.Value<double?>() ?? 0.0,
                ["conditionOn"] = candidate["conditionOn"]?.Type == JTokenType.Object ? candidate["conditionOn"] : null,
                ["bulk"]       = Array.IndexOf(BulkCopyPaths, path) >= 0,
                ["value"]      = Array.IndexOf(BulkCopyPaths, path) >= 0 ? null : ValueText(candidate["value"]),
            };

            outputs.Add(output);
        }

        // "references" is only a count of the array's entries. "version" falls back to 1 and
        // "readiness" falls back to an empty object.
        return new JObject
        {
            ["available"]  = true,
            ["standardId"] = standardId,
            ["version"]    = document["version"]?.Value<int?>() ?? 1,
            ["references"] = (document["references"] as JArray)?.Count ?? 0,
            ["rules"]      = outputs,
            ["readiness"]  = document["readiness"] as JObject ?? new JObject(),
        };
    }

    /// <summary>
    /// Display text for a mined value: scalars and non-empty flat arrays of
    /// scalars yield plain text, long lists cut short after a few items;
    /// anything else yields nothing.
    /// </summary>
    private static JToken ValueText(JToken value)
    {
        if (value is null || value.Type == JTokenType.Null)
        {
            return null;
        }

        if (Scalar(value))
        {
            return value.ToString();
        }

        // An empty array, or one containing an object, a nested array or a null, falls through and
        // returns null.
        if (value is JArray items && items.Count > 0 && items.All(Scalar))
        {
            var listed = items.Take(MostItemsWorthListing).Select(item => item.ToString());
            // With 11 items the row reads the first 8 joined by commas and then "and 3 more". With
            // exactly 8 items, more is 0 and only the plain join is returned.
            var more = items.Count - MostItemsWorthListing;
            return more > 0 ? $"{string.Join(", ", listed)} and {more} more" : string.Join(", ", listed);
        }

        return null;
    }

    /// <summary>
    /// Date, null, object and array tokens are not counted as scalars, so on their own they produce
    /// no display text.
    /// </summary>
    private static bool Scalar(JToken token) =>
        token.Type is JTokenType.Integer or JTokenType.Float or JTokenType.String or JTokenType.Boolean;

    /// <summary>
    /// This payload has no rules, version or readiness keys. reachable is true unless the caller
    /// passes false.
    /// </summary>
    public static JObject Unavailable(string standardId, bool mined, bool reachable = true) =>
        new()
        {
            ["available"]  = false,
            ["standardId"] = standardId,
            ["mined"]      = mined,
            ["reachable"]  = reachable,
        };
}
