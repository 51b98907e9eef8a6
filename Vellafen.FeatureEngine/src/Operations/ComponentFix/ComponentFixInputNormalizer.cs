/*
 * Turns fix_component or float_component JSON into a ComponentFixSpec. The caller's fix flag
 * chooses the tool name used in error messages and is copied into the spec. Blank input, JSON that
 * ToolInputDocument rejects, and a missing or blank component path each return a validation error,
 * never a spec.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.ComponentFix;

/// <summary>
/// Builds a validated <see cref="ComponentFixSpec"/> from raw tool-call JSON. Shared by
/// <c>fix_component</c> (<paramref name="fix"/> = <c>true</c>) and <c>float_component</c>.
/// </summary>
public static class ComponentFixInputNormalizer
{
    public static (ComponentFixSpec? Value, OperationResult? Error) Parse(string inputJson, bool fix)
    {
        string toolName = fix ? "fix_component" : "float_component";

        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                $"{toolName} requires a JSON input object with {{ \"componentPath\": \"<instance name>\" }}."));
        }

        if (!ToolInputDocument.TryParse(inputJson, toolName,
                out JsonDocument document, out OperationResult? error))
        {
            return (null, error);
        }

        using (document)
        {
            string? componentPath = null;
            // There is no break and no null check, so whatever Read returns for the last matching
            // key is what gets checked, even when an earlier key held a value.
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (ComponentPathReader.IsKey(property.Name))
                {
                    componentPath = ComponentPathReader.Read(property.Value);
                }
            }

            // This single check covers both a missing key and a value that reads as null or
            // whitespace.
            if (string.IsNullOrWhiteSpace(componentPath))
            {
                return (null, OperationResult.ValidationFailed(
                    $"{toolName} requires 'componentPath'. Call list_components() to discover instance names, then retry."));
            }

            return (new ComponentFixSpec { ComponentPath = componentPath, Fix = fix }, null);
        }
    }
}
