using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>A count followed by its noun, pluralised unless the count is one.</summary>
public static class Counted
{
    /// <summary>
    /// Invariant digits with a plain "s" suffix, for example Of(1, "table") is "1 table" and Of(0,
    /// "table") is "0 tables"; irregular plurals are not handled.
    /// </summary>
    public static string Of(int count, string noun) =>
        count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " " + noun + (count == 1 ? "" : "s");
}
