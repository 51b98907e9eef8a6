using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.ComponentFix;

/// <summary>
/// One <c>fix_component</c> (or <c>float_component</c> when <see cref="Fix"/> is <c>false</c>)
/// call, parsed from the bridge JSON contract.
/// </summary>
public sealed class ComponentFixSpec
{
    /// <summary>
    /// Derived from Fix and excluded from JSON, so a caller cannot supply a tool name that
    /// disagrees with the flag.
    /// </summary>
    [JsonIgnore]
    public string ToolName => Fix ? "fix_component" : "float_component";

    [JsonPropertyName("componentPath")]
    public string ComponentPath { get; init; } = "";

    /// <summary><c>true</c> = fix (immovable); <c>false</c> = float (undo a previous fix).</summary>
    [JsonIgnore]
    public bool Fix { get; init; } = true;
}
