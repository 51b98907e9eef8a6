using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.ComponentDelete;

/// <summary>
/// Builds a validated <see cref="ComponentDeleteSpec"/> from raw <c>delete_component</c> JSON.
/// </summary>
/// <remarks>
/// <para>
/// The family's component-path key set is owned by <see cref="ComponentPathReader"/>, shared with
/// the other component tools.
/// </para>
/// <para>
/// An absent or null <c>componentPath</c> is an error. The component is never guessed: an empty
/// name must not reach a selection call that could pick the assembly root instead.
/// </para>
/// </remarks>
public static class ComponentDeleteInputNormalizer
{
    /// <summary>
    /// Parses <paramref name="inputJson"/> into a <see cref="ComponentDeleteSpec"/>, or an error.
    /// </summary>
    public static (ComponentDeleteSpec? Value, OperationResult? Error) Parse(string inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "delete_component requires a JSON input object with { \"componentPath\": \"<instance name>\" }."));
        }

        if (!ToolInputDocument.TryParse(
                inputJson, "delete_component", out JsonDocument document, out OperationResult? error))
        {
            return (null, error);
        }

        using (document)
        {
            // A spec is ONE tool call, so it names ONE component. Of two alias keys this takes
            // the first that yields a value; a key whose value reads as null does NOT consume
            // that slot.
            string? componentPath = null;
            // Only properties actually supplied are visited, so an unrelated key cannot fill the
            // path.
            foreach (JsonProperty property in OptionalJsonValue.SuppliedProperties(document.RootElement))
            {
                // The componentPath is null test keeps the first usable alias; a later key cannot
                // override it, so one call names one component.
                if (ComponentPathReader.IsKey(property.Name) && componentPath is null)
                {
                    componentPath = ComponentPathReader.Read(property.Value);
                }
            }
            // A whitespace-only name is refused here as well, so no blank selection can reach
            // Select4 and pick the wrong target.
            if (string.IsNullOrWhiteSpace(componentPath))
            {
                return (null, OperationResult.ValidationFailed(
                    "delete_component requires 'componentPath'. Call list_components() to discover instance names, then retry."));
            }

            return (new ComponentDeleteSpec { ComponentPath = componentPath }, null);
        }
    }
}
