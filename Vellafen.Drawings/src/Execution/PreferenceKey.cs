using System.Globalization;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The key of one SolidWorks user preference: its kind, its name and the option it is read
/// with, written as <c>kind:name</c> or <c>kind:name@option</c>.
/// </summary>
public readonly record struct PreferenceKey(string Kind, string Name, swUserPreferenceOption_e Option)
{
    public const string Integer = "int";
    public const string Double = "dbl";
    public const string Toggle = "tog";
    public const string Text = "str";

    /// <summary>
    /// <see cref="swUserPreferenceOption_e.swDetailingNoOptionSpecified"/>, named so a reading's
    /// default and a key's default are visibly the same choice rather than two unexplained zeroes.
    /// </summary>
    public const swUserPreferenceOption_e Document = swUserPreferenceOption_e.swDetailingNoOptionSpecified;

    private const string DimensionTypedPrefix = "swDetailing";
    private const char KindSeparator = ':';
    private const char OptionSeparator = '@';
    /// <summary>
    /// Failures are written as "key (reason)", so a key holding a space would be cut short by
    /// KeyOfReadFailure.
    /// </summary>
    private const char ReadFailureSeparator = ' ';

    /// <summary>Whether the preference is held once per dimension type.</summary>
    public bool HoldsPerDimensionType =>
        Kind != Text && Name.StartsWith(DimensionTypedPrefix, StringComparison.Ordinal);

    public static string ReadFailure(PreferenceKey key, string reason) => ReadFailure(key.ToString(), reason);

    public static string ReadFailure(string key, string reason) => $"{key}{ReadFailureSeparator}({reason})";

    /// <summary>
    /// This takes all text before the first space; "int:x (timeout)" gives "int:x".
    /// </summary>
    public static string KeyOfReadFailure(string failure) => failure.Split(ReadFailureSeparator)[0];

    public static PreferenceKey OfInteger(swUserPreferenceIntegerValue_e name, swUserPreferenceOption_e option = Document) =>
        new(Integer, name.ToString(), option);

    /// <summary>The integer this key holds in <paramref name="preferences"/>, or null when absent or not a number.</summary>
    public int? IntegerIn(IReadOnlyDictionary<string, string> preferences)
    {
        // Invariant culture keeps the parse the same on every machine locale.
        if (!preferences.TryGetValue(ToString(), out var text) ||
            !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return null;
        return value;
    }

    /// <summary>Parse a key written by <see cref="ToString"/>; null when it is not one.</summary>
    public static PreferenceKey? Parse(string key)
    {
        // Only the first colon splits kind from name; any later colons stay in the name.
        var kindEnd = key.IndexOf(KindSeparator);
        if (kindEnd < 0) return null;
        var rest = key[(kindEnd + 1)..];
        var optionAt = rest.IndexOf(OptionSeparator);
        // No '@' means the Document option, which matches ToString leaving the option off for
        // Document.
        if (optionAt < 0) return new PreferenceKey(key[..kindEnd], rest, Document);
        // Enum.TryParse also accepts numbers, so IsDefined rejects values such as "@999" that are
        // not members.
        if (!Enum.TryParse<swUserPreferenceOption_e>(rest[(optionAt + 1)..], out var option) || !Enum.IsDefined(option))
            return null;
        return new PreferenceKey(key[..kindEnd], rest[..optionAt], option);
    }

    /// <summary>
    /// Document is left off so the short and long forms of a key never both occur, and
    /// Parse(ToString()) round-trips.
    /// </summary>
    public override string ToString() =>
        Option != Document
            ? $"{Kind}{KindSeparator}{Name}{OptionSeparator}{Option}"
            : $"{Kind}{KindSeparator}{Name}";

    public static readonly IReadOnlyList<swUserPreferenceOption_e> DimensionTypes =
    [
        swUserPreferenceOption_e.swDetailingLinearDimension, swUserPreferenceOption_e.swDetailingDiameterDimension,
        swUserPreferenceOption_e.swDetailingRadiusDimension, swUserPreferenceOption_e.swDetailingAngleDimension,
        swUserPreferenceOption_e.swDetailingHoleDimension, swUserPreferenceOption_e.swDetailingChamferDimension,
        swUserPreferenceOption_e.swDetailingOrdinateDimension, swUserPreferenceOption_e.swDetailingArcLengthDimension,
    ];
}
