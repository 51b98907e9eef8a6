using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.ComponentDelete;

/// <summary>The request for <c>component_delete</c>.</summary>
public sealed record ComponentDeleteSpec
{
    /// <summary>
    /// Wire name of the component path; an absent value binds to the empty string, never null.
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string ComponentPath { get; init; } = "";
}
