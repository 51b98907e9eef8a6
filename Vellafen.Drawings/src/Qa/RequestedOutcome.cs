using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// What a request asked for, as a diff stands against it: scale, sheet size, unit system, projection method, and the kinds
/// of view it named; absent for drawings that ask for none of them.
/// </summary>
public sealed record RequestedOutcome(
    [property: JsonPropertyName("scale")] double? Scale,
    [property: JsonPropertyName("sheetSize")] string? SheetSize,
    [property: JsonPropertyName("units")] string? Units,
    [property: JsonPropertyName("projection")] string? Projection,
    [property: JsonPropertyName("viewKinds")] IReadOnlyList<string>? ViewKinds)
{
    /// <summary>An outcome that gives nothing — every dimension absent, no view asked for.</summary>
    public static readonly RequestedOutcome Nothing = new(null, null, null, null, []);

    /// <summary>Whether this outcome gives nothing to compare — every dimension absent.</summary>
    [JsonIgnore]
    public bool AsksForNothing => Scale is null && SheetSize is null && Units is null && Projection is null && (ViewKinds is null || ViewKinds.Count == 0);

    /// <summary>The outcome a drawing request asked for: only the values it actually asked for, nothing when it asked for none.</summary>
    public static RequestedOutcome From(DrawingRequest? request)
    {
        if (request is null)
        {
            return Nothing;
        }

        // Blank kinds are dropped and the rest are trimmed. Duplicates differing only by case
        // collapse to the first spelling, so "Front", " front" yields ["Front"].
        string[] kinds = request.Views is { Count: > 0 }
            ? request.Views.Select(view => view.Kind).Where(kind => !string.IsNullOrWhiteSpace(kind)).Select(kind => kind!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : [];

        RequestedOutcome outcome = new(
            Scale: Magnitude(request.Sheet?.Scale),
            SheetSize: Text(request.Sheet?.Size),
            Units: Text(request.Sheet?.Units),
            Projection: Text(request.Sheet?.Projection),
            ViewKinds: kinds);

        // Any request that asks for nothing maps to the shared Nothing instance, so callers see
        // one empty outcome.
        return outcome.AsksForNothing ? Nothing : outcome;
    }

    /// <summary>A scale only counts when it is a positive magnitude — anything else is as good as absent.</summary>
    private static double? Magnitude(double? value)
        => value is > 0 ? value : null;

    /// <summary>The request's spelling of a dimension, trimmed; absent when it names none.</summary>
    private static string? Text(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
