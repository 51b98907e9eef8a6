/*
 * Turns a rename request into either a validated FeatureRenameSpec or a failure result, never
 * both. Parse reads a raw JSON object, takes the first non-blank value for each field from its
 * accepted key aliases, and passes the four strings to Build. Build is where every rule is
 * enforced. The batch executor also calls Build directly for each item, with the shared
 * componentPath and entityType filled in, so single and batch renames reject the same inputs with
 * the same messages.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.FeatureRename;

public static class FeatureRenameInputNormalizer
{
    // Keys accepted for the EXISTING name, on top of the shared feature-name keys.
    private static readonly FrozenSet<string> CurrentNameAliases =
        FeatureNameReader.Extend(
        [
            "currentName", "current_name", "currentname",
            "oldName", "old_name", "oldname",
            "from", "sourceName", "source_name", "source",
        ]);

    // New-name counterpart.
    private static readonly HashSet<string> NewNameAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "newName", "new_name", "newname",
        "to", "renameTo", "rename_to", "renameto",
        "targetName", "target_name", "targetname",
        "updatedName", "updated_name",
        "rename", "label",
    };

    private static readonly IReadOnlySet<string> EntityTypeAliases = InputAliases.EntityType;

    /// <summary>
    /// Only newName is checked against these characters; currentName is passed on without this
    /// screening.
    /// </summary>
    private static readonly char[] InvalidNameChars = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>Parse a raw JSON input (the form the FFI / orchestrator hands over).</summary>
    public static (FeatureRenameSpec? Spec, OperationResult? Failure) Parse(string? inputJson)
    {
        // Null, empty or whitespace-only input fails here with a validation error, before any JSON
        // parsing.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "rename received empty input. Required: currentName (string), newName (string)."));
        }

        // On a parse failure, the reader's own failure result is returned unchanged.
        if (!ToolInputDocument.TryParse(inputJson, "rename", out var document, out var failure))
        {
            return (null, failure);
        }

        // The document is disposed when this block exits, so nothing taken from root may outlive
        // it; fields are read out into strings first.
        using (document)
        {
            var root = document.RootElement;

            string? currentName = null;
            string? newName = null;
            string? componentPath = null;
            string? entityType = null;

            // Properties are scanned in document order and each field is filled at most once, so
            // {"from":"A","oldName":"B"} gives currentName "A".
            foreach (var prop in root.EnumerateObject())
            {
                var key = prop.Name;

                // A blank value leaves the field unresolved, so a later alias can still supply it.
                if (currentName is null && CurrentNameAliases.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var c)
                        && !string.IsNullOrWhiteSpace(c))
                    {
                        currentName = c.Trim();
                    }
                }
                else if (newName is null && NewNameAliases.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var n)
                        && !string.IsNullOrWhiteSpace(n))
                    {
                        newName = n.Trim();
                    }
                }
                else if (componentPath is null && ComponentPathReader.IsKey(key))
                {
                    componentPath = ComponentPathReader.Read(prop.Value);
                }
                else if (entityType is null
                         && EntityTypeAliases.Contains(key)
                         && JsonScalarReader.TryReadIdentifier(prop.Value, out var t)
                         && !string.IsNullOrWhiteSpace(t))
                {
                    entityType = t.Trim();
                }
            }

            // Parse does not check for missing fields itself; Build reports them, so parsed input
            // and batch items share one set of messages.
            return Build(currentName, newName, componentPath, entityType);
        }
    }

    public static (FeatureRenameSpec? Spec, OperationResult? Failure) Build(
        string? currentName,
        string? newName,
        string? componentPath,
        string? entityType)
    {
        // Trimming again covers the batch path, which calls Build directly with raw item values;
        // whitespace-only strings become null and so count as missing.
        currentName = string.IsNullOrWhiteSpace(currentName) ? null : currentName.Trim();
        newName = string.IsNullOrWhiteSpace(newName) ? null : newName.Trim();
        componentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath.Trim();
        entityType = string.IsNullOrWhiteSpace(entityType) ? null : entityType.Trim();

        if (currentName is null)
        {
            return (null, OperationResult.PreconditionFailed(
                "rename requires the current name. Pass it as 'currentName' (e.g. \"Boss-Extrude1\").",
                "Example: rename(currentName=\"Boss-Extrude1\", newName=\"MainBody\")"));
        }

        if (newName is null)
        {
            return (null, OperationResult.PreconditionFailed(
                "rename requires a new name. Pass it as 'newName' (e.g. \"MainBody\").",
                "Example: rename(currentName=\"Boss-Extrude1\", newName=\"MainBody\")"));
        }

        // IndexOfAny returns the first offending position; for example, "Main/Body" gives 4 and
        // the message names '/'.
        var invalidIdx = newName.IndexOfAny(InvalidNameChars);
        if (invalidIdx >= 0)
        {
            return (null, OperationResult.PreconditionFailed(
                $"newName '{newName}' contains an invalid character '{newName[invalidIdx]}'. "
                + $"SolidWorks names cannot contain: \\ / : * ? \" < > |",
                "Choose a name without special characters (letters, digits, spaces, dashes, and underscores are fine)."));
        }

        // The comparison ignores case, so renaming "Boss-Extrude1" to "boss-extrude1" is refused
        // as a no-op rather than applied as a case-only change.
        if (string.Equals(currentName, newName, StringComparison.OrdinalIgnoreCase))
        {
            return (null, OperationResult.PreconditionFailed(
                $"currentName and newName are the same ('{currentName}'). No rename needed.",
                "Provide a different newName."));
        }

        // Known values match regardless of case and include the short form "config"; the spec
        // keeps the string as given (e.g. "Config") without converting it.
        if (!string.IsNullOrWhiteSpace(entityType) && !IsKnownEntityType(entityType))
        {
            return (null, OperationResult.PreconditionFailed(
                $"Unknown entityType '{entityType}'. Accepted: auto, feature, component, configuration, body.",
                "Omit entityType to auto-detect, or pass the type explicitly."));
        }

        // FeatureName carries the current name; a blank componentPath or entityType arrives here
        // as null.
        var spec = new FeatureRenameSpec
        {
            FeatureName = currentName,
            NewName = newName,
            ComponentPath = componentPath,
            EntityType = entityType,
        };

        return (spec, null);
    }

    private static bool IsKnownEntityType(string entityType) =>
        entityType.Equals("auto", StringComparison.OrdinalIgnoreCase)
        || entityType.Equals("feature", StringComparison.OrdinalIgnoreCase)
        || entityType.Equals("component", StringComparison.OrdinalIgnoreCase)
        || entityType.Equals("configuration", StringComparison.OrdinalIgnoreCase)
        || entityType.Equals("config", StringComparison.OrdinalIgnoreCase)
        || entityType.Equals("body", StringComparison.OrdinalIgnoreCase);

}
