/*
 * Turns rename_batch JSON into a FeatureRenameBatchSpec, or into a failure result when the input
 * is blank, unparseable or yields no items. Parse scans the root's properties and accepts the
 * rename list under several alias keys. The list may be an array of pair objects, an {old:new}
 * map, or a string holding either form as embedded JSON. The component path and entity type can be
 * set once for the whole batch and again on each pair. Pair arrays keep malformed entries as
 * flagged items, so the output list stays aligned with the input positions.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using InputAliases = Vellafen.FeatureEngine.Dispatch.InputAliases;

namespace Vellafen.FeatureEngine.Operations.FeatureRenameBatch;

public static class FeatureRenameBatchInputNormalizer
{
    // A bare `[ ... ]` payload is ambiguous, so its key doubles as the array's kind:
    // rename_batch takes {from,to} PAIRS, not bare name strings.
    private const string RenamesList = "renames";

    public static (FeatureRenameBatchSpec? Spec, OperationResult? Failure) Parse(string inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "rename_batch received empty input. Provide 'renames' as an array of {from,to} pairs or a {old:new} map."));
        }

        // A parse failure result is passed back unchanged. The parsed document is disposed by the
        // using block below once the elements have been read.
        if (!ToolInputDocument.TryParse(inputJson, "rename_batch", out var doc, out var failure))
        {
            return (null, failure);
        }

        using (doc)
        {
            var root = doc.RootElement;

            List<FeatureRenameBatchItem>? items = null;
            string? componentPath = null;
            string? entityType = null;

            foreach (var prop in root.EnumerateObject())
            {
                var name = prop.Name;
                // A list key is checked first, so a key in ListKeys is never read as a component
                // path or entity type. When several list keys appear, the last one with a usable
                // value wins. Other value kinds, such as null or a number, keep whatever an
                // earlier key produced.
                if (ListKeys.Contains(name))
                {
                    items = prop.Value.ValueKind switch
                    {
                        JsonValueKind.Array => ParsePairArray(prop.Value),
                        JsonValueKind.Object => ParseMap(prop.Value),
                        JsonValueKind.String => JsonScalarReader.UnwrapJsonContainer(prop.Value, ToolInputDocument.Options, ReadRenameContainer),
                        _ => items
                    };
                }
                else if (componentPath is null && ComponentPathReader.IsKey(name))
                {
                    componentPath = ComponentPathReader.Read(prop.Value);
                }
                else if (EntityTypeKeys.Contains(name))
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        var et = prop.Value.GetString();
                        // Blank or non-string entity types are skipped, so only the last non-blank
                        // one is kept.
                        if (!string.IsNullOrWhiteSpace(et)) { entityType = et.Trim(); }
                    }
                }
            }

            // Only a missing or empty list is rejected here. Entries with blank names or a
            // Malformed flag pass through unchanged.
            if (items is null || items.Count == 0)
            {
                return (null, OperationResult.PreconditionFailed(
                    "rename_batch requires a non-empty 'renames' list. Provide an array of {from,to} pairs or an {old:new} map. Discover current names with list_features / list_components / list_configurations.",
                    "Example: rename_batch(renames=[{from:\"Skizze1\",to:\"Sketch1\"},{from:\"Bohrung1\",to:\"Hole1\"}])"));
            }

            return (new FeatureRenameBatchSpec { Renames = items, ComponentPath = componentPath, EntityType = entityType }, null);
        }
    }

    private static List<FeatureRenameBatchItem> ParsePairArray(JsonElement arrayEl)
    {
        var result = new List<FeatureRenameBatchItem>();
        var index = 0;
        foreach (var el in arrayEl.EnumerateArray())
        {
            // index++ runs on every element, so a violation reports the entry's true position,
            // e.g. the third entry is index 2. A bad entry becomes a Malformed item rather than
            // being dropped.
            result.Add(BatchEntryShape.Violation(el, RenamesList, index++) is { } violation
                ? new FeatureRenameBatchItem { Malformed = violation }
                : ReadPair(el));
        }
        return result;
    }

    private static FeatureRenameBatchItem ReadPair(JsonElement el)
    {
        var currentName = "";
        var newName = "";
        string? entityType = null;
        string? componentPath = null;

        foreach (var prop in el.EnumerateObject())
        {
            var name = prop.Name;
            // Non-string values are ignored, and a repeated key overwrites the earlier value.
            // FromKeys is tested first, so a key found in both alias sets sets the current name.
            if (prop.Value.ValueKind != JsonValueKind.String) { continue; }
            var value = prop.Value.GetString() ?? "";

            if (FromKeys.Contains(name)) { currentName = value; continue; }
            if (ToKeys.Contains(name)) { newName = value; continue; }
            if (EntityTypeKeys.Contains(name)) { entityType = value; continue; }
            if (ComponentPathReader.IsKey(name)) { componentPath = value; continue; }
        }

        return new FeatureRenameBatchItem
        {
            CurrentName = currentName.Trim(),
            NewName = newName.Trim(),
            EntityType = string.IsNullOrWhiteSpace(entityType) ? null : entityType.Trim(),
            ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath.Trim()
        };
    }

    private static List<FeatureRenameBatchItem> ParseMap(JsonElement objEl)
    {
        var result = new List<FeatureRenameBatchItem>();
        foreach (var prop in objEl.EnumerateObject())
        {
            // A map value that is not a string gives an empty NewName rather than a failure. Map
            // entries carry no entity type or component path of their own.
            var newName = prop.Value.ValueKind == JsonValueKind.String ? (prop.Value.GetString() ?? "").Trim() : "";
            result.Add(new FeatureRenameBatchItem { CurrentName = prop.Name.Trim(), NewName = newName });
        }
        return result;
    }

    /// <summary>
    /// Used on JSON that was embedded in a string value. Only an object or an array yields items;
    /// every other kind gives null.
    /// </summary>
    private static List<FeatureRenameBatchItem>? ReadRenameContainer(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Object => ParseMap(el),
        JsonValueKind.Array => ParsePairArray(el),
        _ => null
    };

    // Keys that carry the rename payload. rename_batch's item is a {from,to} PAIR, so
    // unlike delete_features the bare-array fallback is UNSAFE here: a string array would
    // fail as "from/to are required" for every item, masking the real shape error.
    private static readonly HashSet<string> ListKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "renames", "items", "features", "pairs", "map", "translations", "renameMap", "rename_map"
    };

    /// <summary>
    /// A FrozenSet of current-name aliases, built by extending FeatureNameReader's key set with
    /// these extra spellings.
    /// </summary>
    private static readonly FrozenSet<string> FromKeys = FeatureNameReader.Extend(
        "from", "currentName", "current_name", "currentname", "oldName", "old_name", "current", "source");

    private static readonly HashSet<string> ToKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "to", "newName", "new_name", "newname", "new", "targetName", "target_name", "target", "label", "rename", "renameTo"
    };

    /// <summary>
    /// The same alias set is used at batch level and inside each pair, so both accept the same
    /// spellings.
    /// </summary>
    private static readonly IReadOnlySet<string> EntityTypeKeys = InputAliases.EntityType;
}
