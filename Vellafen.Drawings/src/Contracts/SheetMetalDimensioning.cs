using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The project's per-part policy for sheet-metal exceptions.
/// </summary>
public sealed record SheetMetalDimensioning(
    [property: JsonPropertyName("bendLinePositions")] bool BendLinePositions,
    [property: JsonPropertyName("thickness")] bool Thickness);
