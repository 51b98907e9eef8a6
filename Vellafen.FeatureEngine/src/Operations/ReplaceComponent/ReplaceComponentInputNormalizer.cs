/*
 * Turns raw replace_component input JSON into a ReplaceComponentSpec, or into a failure result
 * that stops the call. It walks each supplied top-level property once and matches its name
 * case-insensitively against alias sets for the four fields. For each field it keeps the first
 * usable value. Empty input fails validation, and JSON that cannot be parsed returns
 * ToolInputDocument's failure.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.ReplaceComponent;

/// <summary>
/// Parses raw caller input JSON into a strongly-typed
/// <see cref="ReplaceComponentSpec"/>. Accepts the canonical kebab/camel-case
/// shape plus common LLM aliases (target, with, newFile, allInstances, etc.).
/// </summary>
public static class ReplaceComponentInputNormalizer
{
    /// <summary>
    /// These aliases are checked together with ComponentPathReader's own keys. 'name' appears only
    /// here, so {"name":"Shaft-1"} sets componentPath.
    /// </summary>
    private static readonly HashSet<string> ReplacedComponentKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "target", "targetComponent", "target_component", "oldComponent",
        "old_component", "old", "replace", "name"
    };

    /// <summary>
    /// Broad aliases, including 'path' and 'file'. A matching key whose value is not a string or
    /// number is skipped, so a later alias can still supply the path.
    /// </summary>
    private static readonly HashSet<string> NewFileKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "newFilePath", "new_file_path", "newFile", "new_file", "newPath",
        "new_path", "replacementPath", "replacement_path", "replacement",
        "with", "withFile", "with_file", "newComponent", "new_component",
        "filePath", "file_path", "path", "file"
    };

    private static readonly HashSet<string> ReplaceAllKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "replaceAll", "replace_all", "allInstances", "all_instances",
        "replaceAllInstances", "replace_all_instances", "all"
    };

    private static readonly HashSet<string> ReAttachKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "reAttachMates", "reattach_mates", "reAttach", "keepMates",
        "keep_mates", "preserveMates", "preserve_mates", "reattachMate"
    };

    public static (ReplaceComponentSpec? spec, OperationResult? failure) Parse(string inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "replace_component received empty input. Required: componentPath and newFilePath."));
        }

        if (!ToolInputDocument.TryParse(inputJson, "replace_component", out var parsed, out var parseFailure))
        {
            return (null, parseFailure);
        }

        // Disposes the parsed document when Parse returns. The spec built below holds only strings
        // and bools read out of it.
        using var doc = parsed;
        var root = doc.RootElement;
        string? componentPath = null;
        string? newFilePath = null;
        // These are nullable so an unseen key can be told apart from an explicit false, and the
        // defaults apply only when a key is absent.
        bool? replaceAll = null;
        bool? reAttachMates = null;

        foreach (var property in OptionalJsonValue.SuppliedProperties(root))
        {
            var name = property.Name;

            // Component keys are tested first. Because of ??=, the first matching property in
            // document order wins, so {"target":"A","old":"B"} gives 'A'.
            if (ComponentPathReader.IsKey(name) || ReplacedComponentKeys.Contains(name))
            {
                componentPath ??= ComponentPathReader.Read(property.Value);
            }
            else if (NewFileKeys.Contains(name) && IsPathScalar(property.Value))
            {
                newFilePath ??= JsonScalarReader.ReadString(property.Value)?.Trim();
            }
            else if (ReplaceAllKeys.Contains(name) && JsonScalarReader.TryReadBool(property.Value, out var v))
            {
                // A bool key whose value TryReadBool rejects falls through and is ignored, which
                // leaves the default in place.
                replaceAll ??= v;
            }
            else if (ReAttachKeys.Contains(name) && JsonScalarReader.TryReadBool(property.Value, out var v2))
            {
                reAttachMates ??= v2;
            }
        }

        // Missing required fields return PreconditionFailed, unlike the ValidationFailed returned
        // for empty input. A whitespace-only value counts as missing.
        if (string.IsNullOrWhiteSpace(componentPath))
        {
            return (null, OperationResult.PreconditionFailed(
                "replace_component requires 'componentPath' — the instance name of the component to replace (e.g. 'Shaft-1').",
                "Call list_components() to get the exact component instance names, then retry with componentPath='<name>'."));
        }

        if (string.IsNullOrWhiteSpace(newFilePath))
        {
            return (null, OperationResult.PreconditionFailed(
                "replace_component requires 'newFilePath' — the .sldprt or .sldasm file to swap in.",
                "Provide newFilePath='C:\\\\parts\\\\bracket_v2.sldprt' or a bare filename resolved relative to the assembly."));
        }

        // The false and true here mirror the spec's own initializers, so an omitted flag means a
        // single-instance, mate-preserving swap.
        var spec = new ReplaceComponentSpec
        {
            ComponentPath = componentPath,
            NewFilePath = newFilePath,
            ReplaceAll = replaceAll ?? false,
            ReAttachMates = reAttachMates ?? true
        };

        return (spec, null);
    }

    private static bool IsPathScalar(JsonElement value)
        => value.ValueKind is JsonValueKind.String or JsonValueKind.Number;
}
