using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.ReplaceComponent;

/// <summary>
/// Strongly-typed spec for replacing an existing assembly component with a
/// different part or sub-assembly file.
///
/// See <see cref="ReplaceComponentContracts"/> and
/// <see cref="ReplaceComponentExecutor"/>.
/// </summary>
public sealed record ReplaceComponentSpec
{
    /// <summary>
    /// Instance name of the component to replace (e.g. "Shaft-1"). Must match
    /// the component name reported by <c>list_components</c>.
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string ComponentPath { get; init; } = "";

    /// <summary>
    /// Path to the new .sldprt or .sldasm file. Absolute is preferred; a bare
    /// filename is resolved against the assembly's directory before the swap
    /// call.
    /// </summary>
    [JsonPropertyName("newFilePath")]
    public string NewFilePath { get; init; } = "";

    /// <summary>
    /// When true, every instance of the same source model in the assembly is
    /// replaced. Defaults to false — only the named instance is swapped.
    /// </summary>
    [JsonPropertyName("replaceAll")]
    public bool ReplaceAll { get; init; }

    /// <summary>
    /// When true, SolidWorks re-attaches the original component's mates to
    /// the replacement component (best-effort mate preservation). Defaults
    /// to true — preserving mates across a swap is the whole point of the
    /// operation, and dangling mates leave the assembly under-defined.
    /// </summary>
    [JsonPropertyName("reAttachMates")]
    public bool ReAttachMates { get; init; } = true;
}
