using System.Globalization;
using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Names a SOLIDWORKS enum/bitflags value from the verified constant transcription in
/// <see cref="SolidWorks2020Constants"/>, so a name is always looked up, never retyped.
/// </summary>
internal static class SwEnumNames
{
    /// <summary>
    /// The first member name of <typeparamref name="TEnum"/> with the given value, in ordinal
    /// order, or <c>Name(value)</c> when no member carries it. Interop aliases can name one
    /// value twice; the ordinal order keeps the chosen spelling stable.
    /// </summary>
    public static string Of<TEnum>(int value) where TEnum : struct, Enum =>
        NamesOf<TEnum>(value).FirstOrDefault() ?? $"{typeof(TEnum).Name}({value})";

    /// <summary>
    /// Every single-bit member name of a bitflags <typeparamref name="TEnum"/> that <paramref
    /// name="value"/> carries, in ascending bit order (ordinal name order among aliases, one
    /// name per bit). Bits no member names come back as one trailing <c>Name(value)</c> token,
    /// the same convention <see cref="Of{TEnum}"/> uses, so nothing observed is dropped.
    /// </summary>
    /// <remarks>
    /// A declared combination member (a value that is several bits at once) is never reported:
    /// its bits are named by their single-bit members instead.
    /// </remarks>
    public static IReadOnlyList<string> Flags<TEnum>(int value) where TEnum : struct, Enum
    {
        // Combination members are filtered out here, so only single-bit values are matched against
        // the observed value.
        var names = SolidWorks2020Constants.Of<TEnum>()
            .Where(flag => IsSingleBit(flag.Value) && (value & flag.Value) != 0)
            .OrderBy(flag => flag.Value)
            .ThenBy(flag => flag.Key, StringComparer.Ordinal)
            .DistinctBy(flag => flag.Value)
            .ToList();
        // Clears every named bit; what stays set has no single-bit member. For example 0b1011 with
        // members 1 and 2 leaves 8, reported as "Name(8)".
        var rest = names.Aggregate(value, static (rest, flag) => rest & ~flag.Value);
        var result = names.Select(static flag => flag.Key).ToList();
        if (rest != 0)
            result.Add(typeof(TEnum).Name + "(" + rest.ToString(CultureInfo.InvariantCulture) + ")");
        return result;
    }

    /// <summary>Only a single-bit member can be a flag at all; a declared combination is neither.</summary>
    private static bool IsSingleBit(int bit) => bit > 0 && (bit & (bit - 1)) == 0;

    /// <summary>The declared value of one name, for comparing a stored signature against one
    /// already captured.</summary>
    public static int? ValueOf<TEnum>(string name) where TEnum : struct, Enum =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : SolidWorks2020Constants.Of<TEnum>()
                .Where(member => string.Equals(member.Key, name.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(member => (int?)member.Value)
                .FirstOrDefault();

    /// <summary>
    /// Names the value unless it is <paramref name="excluded"/> — the "no flags" member of a
    /// bitflags family. The case is told apart by value, not by name: an interop alias can
    /// give a second member the same name.
    /// </summary>
    public static string? Except<TEnum>(int value, TEnum excluded) where TEnum : struct, Enum =>
        value == Convert.ToInt32(excluded, CultureInfo.InvariantCulture) ? null : Of<TEnum>(value);

    /// <summary>
    /// The token part of a member name with its constant prefix removed, unless removing it
    /// would leave nothing — so a bare enum can never yield an empty comparison value.
    /// </summary>
    public static string Token<TEnum>(int value, string prefix) where TEnum : struct, Enum
    {
        var name = Of<TEnum>(value);
        // A name equal to the prefix alone, or one without the prefix, is returned whole, so the
        // token is never empty.
        return name.StartsWith(prefix, StringComparison.Ordinal) && name.Length > prefix.Length
            ? name[prefix.Length..]
            : name;
    }

    /// <summary>
    /// Every member of <typeparamref name="TEnum"/> carrying the value, sorted
    /// ordinally so the chosen alias never depends on reflection order.
    /// </summary>
    private static IEnumerable<string> NamesOf<TEnum>(int value) where TEnum : struct, Enum =>
        SolidWorks2020Constants.Of<TEnum>()
            .Where(member => member.Value == value)
            .Select(member => member.Key)
            .Order(StringComparer.Ordinal);
}
