using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// How a reference table AND THE TITLE BLOCK TOGETHER WRITE A DATE — the company's own
/// convention.
/// </summary>
public sealed record DateConvention(
    [property: JsonPropertyName("pattern")] string Pattern,
    [property: JsonPropertyName("settledBy")] DateOrderSource? SettledBy,
    [property: JsonPropertyName("family")] string? Family = null)
{
    /// <summary>
    /// Excluded from JSON because it is derived from SettledBy; true only when the order was
    /// settled by a reference, numeric or textual.
    /// </summary>
    [JsonIgnore]
    public bool IsTheReferencesFormat =>
        SettledBy is DateOrderSource.ReferenceNumeric or DateOrderSource.ReferenceTextual;

    /// <summary>
    /// Uses the invariant culture so month names and separators do not shift with the machine's
    /// locale; the pattern must be a valid .NET date format string or this throws.
    /// </summary>
    public string Format(DateTime date) =>
        date.ToString(Pattern, System.Globalization.CultureInfo.InvariantCulture);
}
