/*
 * Extension helpers that return null for unusable supplied values: blank text, points under two
 * coordinates, magnitudes not above zero.
 */
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

public static class Supplied
{
    public static string? Text(this string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Blank ids are dropped; ids differing only in case share one key, keeping the first such
    /// item.
    /// </summary>
    public static Dictionary<string, T> ById<T>(this IEnumerable<T> items, Func<T, string?> id) =>
        items.Where(item => Text(id(item)) is not null)
            .GroupBy(item => id(item)!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

    public static double[]? Point(this double[]? value) =>
        value is { Length: >= 2 } ? value : null;

    public static double? Magnitude(this double? value) =>
        value is > 0 ? value : null;
}
