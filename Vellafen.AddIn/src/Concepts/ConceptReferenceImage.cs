using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// One image the user attached to the turn, carried to the concepts seam as the brief's only picture input. The API
/// caps how many it accepts; this seam sends at most that many and clamps each one it sends.
/// </summary>
public sealed class ConceptReferenceImage
{
    /// <summary>The MIME type of <see cref="Base64"/>.</summary>
    [JsonPropertyName("type")]
    public required string ContentType { get; init; }

    /// <summary>The image bytes, base64 encoded with no data-URL prefix.</summary>
    [JsonPropertyName("data")]
    public required string Base64 { get; init; }
}
