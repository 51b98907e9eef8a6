using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.ComponentSuppress;

/// <summary>
/// Suppresses (or unsuppresses) one component in one configuration of an
/// assembly.
///
/// Suppression is CONFIGURATION-SPECIFIC in SolidWorks, so the configuration
/// is part of the request.
/// </summary>
public sealed class ComponentSuppressSpec
{
    /// <summary>
    /// Instance-qualified path as list_components reports it, e.g.
    /// "Part-1@assem-1" or a sub-instance "Sub-Asm-1/Part-1@assem-1".
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string ComponentPath { get; init; } = "";

    /// <summary>
    /// Configuration to suppress it in.
    /// </summary>
    [JsonPropertyName("configuration")]
    public string? Configuration { get; init; }

    /// <summary>Which configurations the change applies to. Default
    /// "thisConfiguration".</summary>
    [JsonPropertyName("configurationOption")]
    public string ConfigurationOption { get; init; } = "thisConfiguration";

    /// <summary>
    /// True to suppress, false to unsuppress.
    /// </summary>
    [JsonIgnore]
    public bool Suppress { get; init; } = true;

    /// <summary>
    /// The same spec serves two tools; this flag, not the JSON input, picks the name reported.
    /// </summary>
    [JsonIgnore]
    public string ToolName => Suppress ? "suppress_component" : "unsuppress_component";
}
