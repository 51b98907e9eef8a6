using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

// One symbol VELLAFEN drew, as the sheet shows it.
public sealed class SymbolLayoutInfo
{
    // The symbol's name.
    [JsonPropertyName("name")] public string? Name { get; init; }

    // What the symbol says, where it has words.
    [JsonPropertyName("label")] public string? Label { get; init; }

    // The view the symbol goes on.
    [JsonPropertyName("view")] public string? View { get; init; }

    // Where the symbol is drawn, in millimetres.
    [JsonPropertyName("positionMm")] public double[]? PositionMm { get; init; }

    // The box the symbol occupies.
    [JsonPropertyName("box")] public double[]? Box { get; init; }

    // How the box was measured.
    [JsonPropertyName("boxSource")] public string? BoxSource { get; init; }

    // The symbol's kind; "other" unless stated.
    [JsonPropertyName("kind")] public string Kind { get; init; } = "other";

    /// <summary>
    /// Ordinal and case-sensitive, so "Other" does not match the default "other".
    /// </summary>
    public bool IsKind(string kind) => string.Equals(Kind, kind, StringComparison.Ordinal);
}
