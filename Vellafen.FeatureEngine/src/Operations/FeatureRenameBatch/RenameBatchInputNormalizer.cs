/*
 * Turns loosely shaped JSON for a batch rename into a RenameBatchSpec, accepting several spellings
 * for each key and either a real array or a JSON string that holds one. Top-level keys are matched
 * against alias sets, each array element becomes a RenameBatchItem with tree status markers
 * stripped from its names, and the whole batch is then validated at once. Any missing name or
 * disallowed character in a new name rejects the entire batch with one message listing every
 * problem, so no partial spec is ever returned.
 */
using System.Text.Json;

namespace Vellafen.FeatureEngine.Operations.FeatureRenameBatch;

public static class RenameBatchInputNormalizer
{
    /// <summary>
    /// All alias sets compare case-insensitively, so "RENAMES" and "Rename_List" are both accepted.
    /// If more than one renames alias holds an array, the later one replaces the earlier.
    /// </summary>
    private static readonly HashSet<string> RenamesKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "renames", "items", "features", "list", "renameList", "rename_list"
    };

    private static readonly HashSet<string> ComponentPathAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "componentPath", "component_path", "componentpath",
        "componentName", "component_name", "componentname",
        "component", "componentRef", "component_ref"
    };

    /// <summary>
    /// Inside each item, "name" and "from" count as the current name, and "to" and "new" count as
    /// the new name. When an alias is repeated, the last string value wins.
    /// </summary>
    private static readonly HashSet<string> CurrentNameKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "currentname", "current_name", "name", "featurename", "feature_name",
        "from", "oldname", "old_name", "old"
    };

    private static readonly HashSet<string> NewNameKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "newname", "new_name", "to", "renameto", "rename_to",
        "targetname", "target_name", "new"
    };

    private static readonly HashSet<string> EntityTypeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "entitytype", "entity_type", "type", "kind"
    };

    /// <summary>
    /// A marker is matched only when written inside parentheses before a name, as in "(-) Sketch1".
    /// </summary>
    private static readonly HashSet<string> TreeStatusPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "-", "+", "f", "?", "!"
    };

    private static readonly JsonDocumentOptions _docOpts = new() { AllowTrailingCommas = true };

    /// <summary>
    /// Any of these characters in a new name makes the whole batch fail validation.
    /// </summary>
    private static readonly char[] InvalidNameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

    /// <summary>
    /// Returns either a spec or an error result, never both. The error is a validation failure,
    /// except for a missing or empty renames list, which is a precondition failure carrying a usage
    /// example.
    /// </summary>
    public static (RenameBatchSpec? Spec, Contracts.OperationResult? ParseError) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, Contracts.OperationResult.ValidationFailed(
                "rename_batch received empty input. Provide a 'renames' array of {currentName, newName}."));

        JsonDocument? doc;
        try
        {
            doc = JsonDocument.Parse(inputJson, _docOpts);
        }
        catch (JsonException ex)
        {
            return (null, Contracts.OperationResult.ValidationFailed(
                "rename_batch input is not valid JSON: " + ex.Message));
        }

        // The using block disposes the parsed document on every return path below.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (null, Contracts.OperationResult.ValidationFailed(
                    "rename_batch input must be a JSON object."));

            List<RenameBatchItem>? renames = null;
            string? componentPath = null;

            foreach (var prop in root.EnumerateObject())
            {
                if (RenamesKeys.Contains(prop.Name))
                {
                    // Any other value kind, such as an object or a number, leaves renames unset,
                    // and the empty check below then reports it.
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                        renames = ParseRenamesArray(prop.Value);
                    else if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        var str = prop.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(str))
                        {
                            // Handle wrapped-JSON string: renames="[{...}]"
                            try
                            {
                                // The string value is itself parsed as JSON and used only if it is
                                // an array. Parse errors are swallowed so that the empty check
                                // reports them.
                                using var wrapped = JsonDocument.Parse(str, _docOpts);
                                if (wrapped.RootElement.ValueKind == JsonValueKind.Array)
                                    renames = ParseRenamesArray(wrapped.RootElement);
                            }
                            catch { /* malformed — validation below surfaces a friendly error */ }
                        }
                    }
                }
                else if (ComponentPathAliases.Contains(prop.Name))
                {
                    // Blank or non-string component values are ignored, which leaves componentPath
                    // null.
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        var s = prop.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(s))
                            componentPath = s.Trim();
                    }
                }
            }

            // An array holding only non-object elements also ends up empty here, because those
            // elements are skipped.
            if (renames is null || renames.Count == 0)
                return (null, Contracts.OperationResult.PreconditionFailed(
                    "rename_batch requires a non-empty 'renames' array of {currentName, newName}.",
                    "Example: rename_batch(renames=[{currentName:\"Umwickeln2\",newName:\"Wrap2\"}])"));

            var errors = new List<string>();
            // Every item is checked against every rule and all messages are collected; for
            // example, an item with no names yields two messages. A missing newName skips the
            // character check.
            for (int i = 0; i < renames.Count; i++)
            {
                var r = renames[i];
                if (string.IsNullOrWhiteSpace(r.CurrentName))
                    errors.Add($"renames[{i}]: currentName is missing.");
                if (string.IsNullOrWhiteSpace(r.NewName))
                    errors.Add($"renames[{i}] ({r.CurrentName}): newName is missing.");
                else if (r.NewName.IndexOfAny(InvalidNameChars) >= 0)
                    errors.Add($"renames[{i}] ({r.CurrentName}): newName '{r.NewName}' contains a character SolidWorks rejects (\\ / : * ? \" < > |).");
            }

            if (errors.Count > 0)
                return (null, Contracts.OperationResult.ValidationFailed(
                    "rename_batch renames contain invalid items: " + string.Join("; ", errors)));

            return (new RenameBatchSpec { Renames = renames, ComponentPath = componentPath }, null);
        }
    }

    private static List<RenameBatchItem> ParseRenamesArray(JsonElement arrayEl)
    {
        var result = new List<RenameBatchItem>();
        foreach (var el in arrayEl.EnumerateArray())
        {
            // Non-object elements are skipped silently, so indexes in later error messages refer
            // to the filtered list, not to the input array.
            if (el.ValueKind != JsonValueKind.Object) continue;
            string currentName = "", newName = "";
            string? entityType = null;
            foreach (var p in el.EnumerateObject())
            {
                var key = p.Name;
                // Non-string values such as numbers or null are ignored, so a numeric name leaves
                // the field empty and fails validation.
                if (p.Value.ValueKind != JsonValueKind.String) continue;
                var val = p.Value.GetString() ?? "";
                if (CurrentNameKeys.Contains(key))      currentName = val;
                else if (NewNameKeys.Contains(key))     newName     = val;
                else if (EntityTypeKeys.Contains(key))  entityType  = val;
            }
            result.Add(new RenameBatchItem
            {
                CurrentName = StripTreeStatusPrefix(currentName),
                NewName = StripTreeStatusPrefix(newName),
                EntityType  = string.IsNullOrWhiteSpace(entityType) ? null : entityType!.Trim(),
            });
        }
        return result;
    }

    /// <summary>
    /// Example: "(-) Sketch1" is 11 characters long, its first ')' is at index 2, index 3 is a
    /// space and "-" is a known marker, so "Sketch1" is returned. "(x) Sketch1" and "(-)Sketch1"
    /// come back unchanged apart from trimming.
    /// </summary>
    internal static string StripTreeStatusPrefix(string? value)
    {
        var s = value?.Trim() ?? "";
        if (s.Length < 4 || s[0] != '(') return s;

        var close = s.IndexOf(')');
        // The closing parenthesis must sit at index 2 or 3, leaving a one- or two-character
        // marker, and it must be followed by whitespace.
        if (close < 2 || close > 3 || close + 1 >= s.Length || !char.IsWhiteSpace(s[close + 1]))
            return s;

        var marker = s.Substring(1, close - 1);
        if (!TreeStatusPrefixes.Contains(marker)) return s;

        // Whitespace after the marker is dropped. A null input returns an empty string.
        return s.Substring(close + 1).TrimStart();
    }
}
