using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Builds the English list that fills a {subjects} place.
/// </summary>
public static class ReviewListWords
{
    /// <summary>No serial comma, as with the rest of a line.</summary>
    public const string Separator = ", ";

    /// <summary>And before the last.</summary>
    public const string LastSeparator = " and ";

    /// <summary>How <see cref="Named"/> counts the rest of a longer list.</summary>
    public const string More = "and {count} more";

    /// <summary>How many a list names before counting the rest.</summary>
    public const int NamedInFull = 3;

    /// <summary>What a list of these names, with <paramref name="unnamed"/> more left
    /// unnamed.</summary>
    public static string Named(IReadOnlyList<string> names, int unnamed)
    {
        // An empty list is allowed, but a null one is not.
        ArgumentNullException.ThrowIfNull(names);

        // Past NamedInFull, only the first name is kept and every other one is counted. For
        // example, five names plus 2 unnamed give "a and 6 more". At three or fewer, all are
        // named: three names plus 2 unnamed give "a, b and c and 2 more".
        return names.Count > NamedInFull
            ? $"{names[0]} {MoreThan(names.Count - 1 + unnamed)}"
            : unnamed > 0
                ? $"{Joined(names)} {MoreThan(unnamed)}"
                : Joined(names);
    }

    /// <summary>
    /// One name comes back as it is, and none gives an empty string.
    /// </summary>
    static string Joined(IReadOnlyList<string> names) => names.Count > 1
        ? $"{string.Join(Separator, names.Take(names.Count - 1))}" +
        $"{LastSeparator}{names[^1]}"
        : names.FirstOrDefault() ?? "";

    /// <summary>
    /// The invariant culture keeps the count free of culture-specific digits or group separators.
    /// </summary>
    static string MoreThan(int count) => More.Replace(
        "{count}", count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        StringComparison.Ordinal);
}
