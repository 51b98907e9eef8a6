using System;
using System.Text.Json;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// The gateway refused a turn because the Model Lineup it was composed on was retired, and the
/// grace window that promised an in-flight turn would finish has expired.
/// </summary>
/// <remarks>
/// There is no way to recover from this inside a turn, so it is reported rather than retried.
/// </remarks>
public sealed class LineupRetiredException : Exception
{
    private LineupRetiredException(string composedOn, string serving)
        : base(
            $"the turn was composed on model lineup {composedOn} and the gateway now serves {serving}, which it " +
            "kept for longer than its grace window. A round is refused rather than answered by whatever model the " +
            "level resolves to now, because the reasoning signatures and the cached prefix in this turn belong to " +
            "the model it started on.")
    {
        ComposedOn = composedOn;
        Serving = serving;
    }

    /// <summary>The version the conversation carries, named for the operator reading the body.</summary>
    public string ComposedOn { get; }

    /// <summary>The version the gateway serves now, which is what a new turn of this client would carry.</summary>
    public string Serving { get; }

    /// <summary>
    /// Reads the typed refusal out of a gateway response, or returns null when the response is not one.
    /// </summary>
    /// <remarks>
    /// Only status 409 with the exact error code qualifies; other 409 answers are not lineup retirements.
    /// </remarks>
    public static LineupRetiredException? TryFrom(int transportStatus, string body)
    {
        // Checked before parsing so that ordinary answers never pay for a JSON parse.
        if (transportStatus != 409 || string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);

            // The error code must match exactly and case-sensitively; any other 409 body yields
            // null.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("error", out var error) ||
                error.ValueKind != JsonValueKind.String ||
                error.GetString() != "lineup_version_retired")
            {
                return null;
            }

            return new LineupRetiredException(Text(document, "composedOn"), Text(document, "serving"));
        }
        catch (JsonException)
        {
            // A 409 whose body is not JSON is not treated as a retirement, so the caller handles
            // it as another failure.
            return null;
        }
    }

    /// <summary>
    /// A missing or non-string field becomes an empty string, so the message still builds from a
    /// partial body.
    /// </summary>
    private static string Text(JsonDocument document, string property) =>
        document.RootElement.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
}
