using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// One part's declared material. The two fields are exactly the two lines a MATERIALS row is made of, so the card
/// can show the model's materials as it reads them rather than capitalised and reworded.
/// </summary>
public sealed class ConceptPartMaterial
{
    /// <summary>Which part, as the brief named it.</summary>
    [JsonPropertyName("part")]
    public required string Part { get; init; }

    /// <summary>The material as a maker orders it, e.g. <c>6061-T6 aluminum</c>.</summary>
    [JsonPropertyName("designation")]
    public required string Designation { get; init; }
}
