/*
 * Builds ids of the form owner, '#', family word, ordinal, so Note("S1", 3) gives "S1#note3", and
 * recognizes that shape again. The four builders all go through Of, and IsFallback checks against
 * the same Families array, so a new family must join both to round-trip.
 */
namespace Vellafen.Drawings.Contracts.Ddm;

using System;
using System.Globalization;
using System.Linq;

/// <summary>
/// Ids for items without a native id: the owner, a separator, the family
/// and the item's ordinal.
/// </summary>
public static class DdmFallbackIds
{
    private const char Separator = '#';
    private const string NoteFamily = "note";
    private const string TableFamily = "table";
    private const string TitleBlockFamily = "titleblock";
    private const string SymbolFamily = "symbol";

    private static readonly string[] Families = [NoteFamily, TableFamily, TitleBlockFamily, SymbolFamily];

    public static string Note(string owner, int ordinal) => Of(owner, NoteFamily, ordinal);

    public static string Table(string owner, int ordinal) => Of(owner, TableFamily, ordinal);

    public static string TitleBlock(string sheet, int ordinal) => Of(sheet, TitleBlockFamily, ordinal);

    public static string Symbol(string owner, int ordinal) => Of(owner, SymbolFamily, ordinal);

    /// <summary>Whether the id has the shape of a fallback id.</summary>
    public static bool IsFallback(string? id)
    {
        if (id is null)
            return false;
        // The last '#' is taken so an owner that itself holds '#' still parses: "A#B#table2"
        // yields suffix "table2".
        int separator = id.LastIndexOf(Separator);
        if (separator < 0)
            return false;
        string suffix = id.Substring(separator + 1);
        return Families.Any(family => IsOrdinalOf(suffix, family));
    }

    private static bool IsOrdinalOf(string suffix, string family)
    {
        // The length test demands at least one digit, so a bare "note" suffix is rejected.
        return suffix.Length > family.Length
            && suffix.StartsWith(family, StringComparison.Ordinal)
            && suffix.Substring(family.Length).All(char.IsAsciiDigit);
    }

    private static string Of(string owner, string family, int ordinal)
    {
        // Invariant culture keeps the digits ASCII, which IsOrdinalOf requires.
        return $"{owner}{Separator}{family}{ordinal.ToString(CultureInfo.InvariantCulture)}";
    }
}
