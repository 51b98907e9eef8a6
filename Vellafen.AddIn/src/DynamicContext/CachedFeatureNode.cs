using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Flattened, on-disk-friendly projection of a SolidWorks feature-tree node.
/// Deliberately omits <c>IFeature</c> — those live in SolidWorks memory and
/// only matter inside the live session that produced them. The persisted form
/// is read by future pre-warm / chat-reply tasks.
/// </summary>
public sealed class CachedFeatureNode
{
    /// <summary>
    /// The JSON names are fixed so that the stored records keep reading back even if the properties
    /// are renamed.
    /// </summary>
    [JsonPropertyName("pid")]  public string Pid  { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to "Unknown", the same fallback used for document type names.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "Unknown";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
}
