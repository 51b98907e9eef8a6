using System.Linq;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The closed vocabulary of dimension text parts a drawing dimension carries,
/// and how a request's supplied text and its clear list speak for each one.
/// </summary>
public static class DrawingDimensionTextParts
{
    /// <summary>
    /// The callout values are camel case, but the clear list is matched ignoring case and
    /// surrounding whitespace.
    /// </summary>
    public const string Prefix = "prefix";
    public const string Suffix = "suffix";
    public const string CalloutAbove = "calloutAbove";
    public const string CalloutBelow = "calloutBelow";

    public static readonly IReadOnlyList<string> All = [Prefix, Suffix, CalloutAbove, CalloutBelow];

    /// <summary>Whether a clear-list entry names the part, whatever its case.</summary>
    public static bool Is(string part, string expected)
        => part != null && string.Equals(part.Trim(), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the request's clear list names the part.</summary>
    public static bool IsCleared(IReadOnlyList<string>? clear, string part)
        => clear != null && clear.Any(candidate => Is(candidate, part));

    /// <summary>
    /// The text the part should keep: null when the request's clear list names
    /// the part, otherwise the request's text for it as <c>Supplied.Text</c> reads it.
    /// </summary>
    public static string? Kept(DrawingEditRequest request, string part)
    {
        // A part named in the clear list wins over any text supplied for it in the same request.
        if (IsCleared(request.Clear, part)) return null;
        // Only the four constants are accepted; any other part throws instead of returning null,
        // so a misspelled part fails loudly.
        return part switch
        {
            Prefix => Supplied.Text(request.Prefix),
            Suffix => Supplied.Text(request.Suffix),
            CalloutAbove => Supplied.Text(request.CalloutAbove),
            CalloutBelow => Supplied.Text(request.CalloutBelow),
            _ => throw new ArgumentOutOfRangeException(nameof(part), part, "not a dimension text part"),
        };
    }
}
