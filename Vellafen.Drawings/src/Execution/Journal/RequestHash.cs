using System.Text.Json;
using Vellafen.Drawings.Contracts;
using Vellafen.Shared;

namespace Vellafen.Drawings.Execution.Journal;

/// <summary>
/// The digest a journal entry or an ops record keeps in place of what it was given: lower-case
/// SHA-256 hex of the JSON text.
/// </summary>
public static class RequestHash
{
    /// <summary>The digest of a request, taken over its JSON wire form.</summary>
    public static string Of(DrawingEditRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return OfJson(JsonSerializer.Serialize(request));
    }

    /// <summary>The digest of JSON text as given.</summary>
    public static string OfJson(string json) => Sha256Hex.OfText(json ?? "");
}
