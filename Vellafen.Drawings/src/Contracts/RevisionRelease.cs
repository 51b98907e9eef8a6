using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One revision as a reference table lists it; serialized with System.Text.Json under the
/// camel-case names below.
/// </summary>
public sealed class RevisionRelease
{
    /// <summary>The revision letter itself, as a reference table writes it.</summary>
    [JsonPropertyName("revision")]
    public string Revision { get; init; } = "";

    /// <summary>
    /// How a reference table wrote the date. NULL when no pattern was read.
    /// </summary>
    [JsonPropertyName("datePattern")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DatePattern { get; init; }
}
