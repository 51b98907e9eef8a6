using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.ComponentDelete;

/// <summary>
/// One <c>delete_component</c> call, parsed from the bridge JSON contract.
/// </summary>
public sealed class ComponentDeleteSpec
{
    /// <summary>
    /// Instance name of the component to delete (e.g. "Bracket-1"), as returned by
    /// <c>list_components</c> — case-insensitive.
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string ComponentPath { get; init; } = "";
}
