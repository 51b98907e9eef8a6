using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Tells a property a clock resolved each turn from one an author typed.
/// </summary>
internal static class ClockDrift
{
    /// <summary>Whether <paramref name="linkedText"/> links any date property.</summary>
    public static bool IsDateLinked(string linkedText)
        => PropertyLinkParser.ExtractLinks(linkedText).Any(static link => IsDateProperty(link.PropertyName));

    /// <summary>Whether <paramref name="name"/> is a date field of the title block.</summary>
    public static bool IsDateProperty(string name) => TitleBlockFieldNormalizer.IsDateField(name);

    /// <summary>Whether a value changed only because it is a moment read again — both sides different, both readable dates.</summary>
    public static bool Drifted(string was, string now)
        => !string.Equals(was, now, StringComparison.Ordinal) && IsMoment(was) && IsMoment(now);

    /// <summary>Whether <paramref name="text"/> reads as a date, with or without a time of day.</summary>
    private static bool IsMoment(string text) => !string.IsNullOrWhiteSpace(text)
        && DateTime.TryParseExact(text.Trim(), Moments, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>The time-of-day suffixes a date may carry, including none.</summary>
    private static readonly string[] Times = ["", " h:mm tt", " h:mm:ss tt", " H:mm", " H:mm:ss"];

    /// <summary>Every readable date-and-time form — each <see cref="DrawingDateFormat.ReadablePatterns"/> date with each <see cref="Times"/> suffix, suffixed or not.</summary>
    private static readonly string[] Moments = [.. DrawingDateFormat.ReadablePatterns
        .SelectMany(static date => Times.Select(time => date + time))];
}
