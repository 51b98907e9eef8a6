namespace Vellafen.Drawings.Execution.Toolbox.Query;

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;

/* A value is a token or a name. A token matches {A-Za-z0-9_.:()-}+ and is written bare; anything else is written as a
   JSON-quoted name, or fenced when the quoted form is too long. */
internal static class QueryText
{
    /* Marks the end of a value that was cut short. */
    public const string Ellipsis = "…";

    /* Stands where there is no value. */
    public const string Absent = "-";

    /* Stands where a value could not be read. */
    public const string Unread = "?";

    /// <summary>
    /// Joins the cells of a row or the column titles into one string before fencing, so a cell
    /// holding this separator reads the same as a cell boundary.
    /// </summary>
    public const string PartSeparator = " | ";

    /// <summary>
    /// The whole value must match, so a token with a blank, quote or fence glyph never passes as
    /// bare.
    /// </summary>
    static readonly Regex Word = new("^[A-Za-z0-9_.:()-]+$", RegexOptions.Compiled);

    const string Yes = "yes";
    const string No = "no";
    const string ListSeparator = ",";
    const string DegreesUnit = "deg";
    const string MoreListed = "+";

    /* A distance on the sheet is written in millimetres. */
    static readonly string MillimetreUnit = LinearUnits.CanonicalToken(LinearUnit.Millimeters);

    /// <summary>
    /// Each decimal place is an optional digit, so trailing zeros drop: 12.500 with three places
    /// prints as "12.5", and 3.0 prints as "3".
    /// </summary>
    const char DecimalDigit = '#';
    /// <summary>
    /// The "0." prefix keeps a leading zero for values below one, so 0.25 prints as "0.25" rather
    /// than ".25".
    /// </summary>
    const string WholeNumber = "0.";
    const string FenceOpen = "⟦";
    const string FenceClose = "⟧";
    /// <summary>
    /// Plain brackets stand in for fence glyphs found inside a value, keeping exactly one open and
    /// one close per fenced value.
    /// </summary>
    const string FenceOpenStandIn = "[";
    const string FenceCloseStandIn = "]";

    const string SizeSeparator = "x";

    /* Every control character becomes a blank, so a value never breaks the line it sits on. */
    const char Blank = ' ';

    /// <summary>
    /// One unit of the target measure in metres is the divisor that turns metres into that unit.
    /// </summary>
    const double OneUnit = 1.0;

    static readonly JsonSerializerOptions NameJson = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>A value the author wrote — a cell, a note, a name — fenced against the line it sits on.</summary>
    public static string Fenced(string text)
    {
        /* A fence glyph inside the value would close the fence early, so each one is replaced by a plain bracket. */
        var unframed = Reference.Ddm.DdmNotes.Collapse(WithoutControls(text))
                          .Replace(FenceOpen, FenceOpenStandIn, StringComparison.Ordinal)
                          .Replace(FenceClose, FenceCloseStandIn, StringComparison.Ordinal);
        // Truncation runs after collapsing and replacing, so the 512-character limit applies to
        // the text between the fences.
        return FenceOpen + Truncated(unframed) + FenceClose;
    }

    /// <summary>A fenced value, or <see cref="Absent"/> when there is none.</summary>
    public static string FencedOrAbsent(string? text) => string.IsNullOrWhiteSpace(text) ? Absent : Fenced(text);

    /// <summary>A name, quoted when the quoted form fits and fenced otherwise; <see cref="Absent"/> when there is none.</summary>
    public static string Name(string? name) => string.IsNullOrWhiteSpace(name) ? Absent
        : FitsAsName(name) ? Quoted(name)
        : Fenced(name);

    /// <summary>Whether a quoted <paramref name="name"/> is no longer than 256 characters.</summary>
    public static bool FitsAsName(string name) => Quoted(name).Length <= 256;

    /// <summary>The JSON-quoted spelling of a name.</summary>
    public static string Quoted(string name) => JsonSerializer.Serialize(name, NameJson);

    /// <summary>A token written bare when it is one word, and as a <see cref="Name"/> otherwise.</summary>
    public static string Token(string? token) => string.IsNullOrWhiteSpace(token) ? Unread
        : Word.IsMatch(token) ? token
        : Name(token);

    /// <summary>
    /// Takes metres and writes millimetres to one decimal: (0.1, 0.05) becomes "100.0,50.0"
    /// followed by the millimetre token, with trailing zeros dropped by the format.
    /// </summary>
    public static string Point(double[]? metres) => metres is not { Length: >= 2 } ? Unread : SheetMm(ListSeparator, metres[0], metres[1]);
    public static string Box(SheetBox? box) => box is not { } b ? Unread : SheetMm(ListSeparator, b.MinX, b.MinY, b.MaxX, b.MaxY);
    public static string Size(double? widthMetres, double? heightMetres) => widthMetres is not { } w || heightMetres is not { } h ? Unread : SheetMm(SizeSeparator, w, h);
    public static string Millimetres(double? millimetres) => millimetres is not { } value ? Unread : Number(value, 3) + MillimetreUnit;
    /// <summary>
    /// The input is millimetres, converted through metres into the given unit: 25.4 mm in inches
    /// gives 1 with four-place rounding.
    /// </summary>
    public static string Drawn(double millimetres, LinearUnit unit) =>
        Number(UnitConvert.MmToMeters(millimetres) / LinearUnits.ToMeters(OneUnit, unit), 4) + LinearUnits.CanonicalToken(unit);
    public static string Degrees(double radians) => Number(UnitConvert.RadiansToDegrees(radians), 2) + DegreesUnit;

    /* At most eight entries are shown; `+n` keeps the count of the rest. */
    const int Shown = 8;

    /// <summary>
    /// Ten entries show the first eight, then ",+2"; an empty list is written as "-" with no count.
    /// </summary>
    public static string Listed(IReadOnlyList<string> rendered)
    {
        // Zero or negative when the list fits, and then no count is appended.
        var more = rendered.Count - Shown;
        return (rendered.Count == 0 ? Absent : string.Join(ListSeparator, rendered.Take(Shown)))
               + (more > 0 ? ListSeparator + MoreListed + Count(more) : "");
    }

    /* Distinct and ordinal, blank names left out. */
    public static string Components(IEnumerable<DdmAttachment>? attachments) => Names(attachments is null ? [] : attachments.Select(attached => attached.Component));

    /// <summary>
    /// Blank names are dropped before de-duplication, and order of first appearance is kept.
    /// </summary>
    public static string Names(IEnumerable<string?> names) =>
        Listed([.. names.OfType<string>().Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal).Select(Name)]);

    /// <summary>A count as an invariant-culture numeral.</summary>
    public static string Count(int count) => count.ToString(CultureInfo.InvariantCulture);

    /// <summary>A yes/no fact: <c>yes</c>, <c>no</c>, or <see cref="Unread"/> when it is not known.</summary>
    public static string Flag(bool? value) => value is true ? Yes : value is false ? No : Unread;

    /// <summary>
    /// Every coordinate shares one unit suffix at the end rather than one each.
    /// </summary>
    static string SheetMm(string separator, params double[] metres) => string.Join(separator, metres.Select(metre => Number(UnitConvert.MetersToMm(metre), 1))) + MillimetreUnit;

    /* Rounding alone would render −0.0 as "-0", so a rounded zero is written as a plain zero. */
    static string Number(double value, int decimals)
    {
        // Math.Round uses banker's rounding by default, so 0.25 at one place gives 0.2.
        var rounded = Math.Round(value, decimals);
        return (rounded == 0 ? 0 : rounded).ToString(WholeNumber + new string(DecimalDigit, decimals), CultureInfo.InvariantCulture);
    }

    /// <summary>Every <c>char.IsControl</c> as a blank, tabs included.</summary>
    static string WithoutControls(string text) => new([.. (text ?? "").Select(character => char.IsControl(character) ? Blank : character)]);

    /// <summary>Bounded at 512 characters, with <see cref="Ellipsis"/> marking the cut.</summary>
    static string Truncated(string text)
    {
        // The limit counts UTF-16 code units, not characters as a reader sees them.
        const int limit = 512;
        if (text.Length <= limit) return text;
        /* Never from inside a surrogate pair. */
        var end = char.IsHighSurrogate(text[limit - 1]) ? limit - 1 : limit;
        // When the cut moves back one place to avoid splitting a pair, the result holds 511 code
        // units plus the ellipsis.
        return text[..end] + Ellipsis;
    }
}
