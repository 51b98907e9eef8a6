using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// Reads the recurring "make it bigger/smaller" request in its several wordings as one
/// <see cref="RelativeMagnitude"/>, so equivalent requests are interchangeable rather than
/// each tool knowing every spelling.
///
/// The multiplier spelling's no-change value is 1; the percentage and millimetre-delta
/// spellings' no-change value is 0.
/// </summary>
public static class RelativeMagnitudeReader
{
    /// <summary>
    /// Past this the factor almost certainly came from a confused caller rather than an
    /// intended model size, and it is refused.
    /// </summary>
    public const double MaxRelativeMagnitudeScale = 100d;

    // ORDERED, and the order is the contract: when one call carries two relative spellings
    // only the earlier is applied.
    private sealed record Channel(
        string CanonicalKey,
        HashSet<string> Aliases,
        // The value that changes nothing, which is NOT always 1.
        double NoChangeValue,
        Func<double, RelativeMagnitude> Compose);

    // The no-change value is carried by the CHANNEL, not re-derived by each reader.
    private static readonly Channel[] ByPrecedence =
    [
        // The value IS the multiplier, so its identity is 1.
        new("scaleBy",
            new(StringComparer.OrdinalIgnoreCase) { "scaleBy", "scale", "scale_by", "factor", "multiplier", "scaleFactor", "scale_factor" },
            NoChangeValue: 1d,
            value => new RelativeMagnitude(value, null)),
        new("percentDelta",
            new(StringComparer.OrdinalIgnoreCase) { "percentDelta", "deltaPercent", "changePercent", "relativePercent", "percentChange" },
            NoChangeValue: 0d,
            value => new RelativeMagnitude(1d + value / 100d, null)),
        new("increaseByPercent",
            new(StringComparer.OrdinalIgnoreCase) { "increaseByPercent", "largerByPercent", "moreByPercent", "biggerByPercent",
             "growByPercent", "increasePercent" },
            NoChangeValue: 0d,
            value => new RelativeMagnitude(1d + Math.Abs(value) / 100d, null)),
        new("reduceByPercent",
            new(StringComparer.OrdinalIgnoreCase) { "reduceByPercent", "decreaseByPercent", "lessByPercent", "smallerByPercent", "reducePercent" },
            NoChangeValue: 0d,
            value => new RelativeMagnitude(1d - Math.Abs(value) / 100d, null)),
        new("deltaMm",
            // Every alias is in millimetres: a delta in any other unit would be added into the
            // model's millimetre coordinates as though it were millimetres.
            new(StringComparer.OrdinalIgnoreCase) { "deltaMm", "delta_mm", "changeMm", "change_mm", "byMm", "plusMm", "offsetMm" },
            NoChangeValue: 0d,
            value => new RelativeMagnitude(null, value)),
    ];

    /// <summary>
    /// The canonical keys, in precedence order. This is the single list the schemas use to
    /// describe these fields, so a new channel appears in the schema and is recognised by
    /// <see cref="IsRelativeKey"/>/<see cref="DescribeIgnoredFields"/> from one place.
    /// </summary>
    public static IReadOnlyCollection<string> CanonicalKeys { get; } =
        ByPrecedence.Select(channel => channel.CanonicalKey).ToArray();

    /// <summary>
    /// The canonical keys in precedence order, joined for messages and schema descriptions:
    /// <c>scaleBy</c>, then <c>percentDelta</c>, … .
    /// </summary>
    public static string Precedence { get; } = string.Join(", ", CanonicalKeys);

    /// <summary>
    /// Reads the first supplied spelling in precedence order. Returns <see cref="RelativeMagnitude.None"/>
    /// when none is supplied and <b>a non-null error when one was supplied but cannot act</b>.
    /// </summary>
    public static (RelativeMagnitude Magnitude, string? Error) Read(JsonElement root, string toolName)
    {
        var supplied = Collect(root);
        // No relative field at all is not an error. None comes back with a null error.
        if (supplied.Count == 0) return (RelativeMagnitude.None, null);

        var first = supplied[0];
        // Examples: percentDelta -20 gives a factor of 0.8. increaseByPercent -10 gives 1.1
        // because the sign is dropped. reduceByPercent 100 gives 0 and reduceByPercent 150 gives
        // -0.5, and both are refused below.
        var magnitude = first.Owner.Compose(first.Value);
        // A non-finite factor comes from text such as "NaN" or "Infinity", which the string parse
        // accepts.
        if (magnitude.ScaleFactor is { } factor
            && (!double.IsFinite(factor) || factor <= 0))
        {
            return (RelativeMagnitude.None,
                $"{toolName} needs a positive relative size; '{first.Key}' resolves to {factor:0.####}. "
                + "A 10% reduction is reduceByPercent:10 or scaleBy:0.9.");
        }

        // A factor this large almost always came from a mis-entered value; refusing is
        // recoverable, a wrong-but-valid feature is not.
        if (magnitude.ScaleFactor is { } extreme && extreme > MaxRelativeMagnitudeScale)
        {
            // The limit is inclusive. scaleBy 100 and percentDelta 9900 both give exactly 100x and
            // pass, while percentDelta 9901 is refused.
            return (RelativeMagnitude.None,
                $"{toolName} refuses a {extreme:0.##}x scale from '{first.Key}' — above "
                + $"{MaxRelativeMagnitudeScale:0}x this is a mis-entered value.");
        }
        // The millimetre delta has no size limit and may be negative. Only a non-finite delta is
        // refused.
        if (magnitude.DeltaMm is { } delta && !double.IsFinite(delta))
            return (RelativeMagnitude.None, $"{toolName} received a non-finite millimetre delta in '{first.Key}'.");

        return (magnitude, null);
    }

    /// <summary>
    /// Non-null when more than one spelling was supplied, so the secondary ones will not be
    /// applied. Warned rather than refused: the first one is applied.
    /// </summary>
    public static string? DescribeIgnoredFields(JsonElement root, string toolName)
    {
        // Repeats within one channel also count, e.g. both "scale" and "factor", so the warning
        // lists them too.
        var supplied = Collect(root);
        if (supplied.Count < 2) return null;
        return $"{toolName} applied {supplied[0].Key} and ignored "
            + $"{string.Join(", ", supplied.Skip(1).Select(field => field.Key))}. "
            + $"Only one relative-size field is applied per call, in the order {Precedence}. "
            + "Send only the one you mean: absent, null, and the no-change value (0, or 1 for a multiplier) all count as unused.";
    }

    /// <summary>
    /// Whether <paramref name="key"/> is one of the relative-size spellings. Callers use this
    /// where they resolve absolute parameters one at a time and would otherwise misread
    /// <c>scaleBy</c> as an absolute parameter called "scaleBy".
    /// </summary>
    public static bool IsRelativeKey(string key) =>
        ByPrecedence.Any(channel => channel.Aliases.Contains(key));

    /// <summary>Every supplied spelling, most-preferred first.</summary>
    private static List<SuppliedField> Collect(JsonElement root)
    {
        var supplied = new List<SuppliedField>();
        if (root.ValueKind != JsonValueKind.Object) return supplied;

        // Channels are the outer loop. Precedence decides between channels, and document order
        // decides between aliases of the same channel.
        foreach (var channel in ByPrecedence)
        {
            foreach (var property in root.EnumerateObject())
            {
                // The alias match ignores case, and JSON may repeat a name. "scaleBy" and
                // "SCALEBY" in one object are both collected.
                if (!channel.Aliases.Contains(property.Name)) continue;
                // A value that does not read as a number, such as a word, a boolean or an array,
                // is skipped as if absent and raises no error.
                if (!JsonScalarReader.TryReadDouble(property.Value, out var value)) continue;
                // Zero, and each channel's own no-change value, mean the spelling was not used.
                if (value == 0d) continue;
                // scaleBy:1 is skipped here, while percentDelta:0 was already skipped by the zero
                // check above.
                if (value == channel.NoChangeValue) continue;
                supplied.Add(new SuppliedField(channel, property.Name, value));
            }
        }
        return supplied;
    }

    /// <summary>
    /// Key keeps the alias as it was spelled in the request, so messages quote the caller's own
    /// field name.
    /// </summary>
    private readonly record struct SuppliedField(Channel Owner, string Key, double Value);
}
