using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The verdict vocabulary every reference-evaluating prompt is constrained to, plus the per-part
/// vocabulary. A verdict outside this set, or a part name outside <see cref="ReferenceParts.All"/>,
/// is not a review.
/// </summary>
public static class ReferenceVerdicts
{
    /// <summary>
    /// Verdict strings are compared verbatim against review output, so changing a value breaks
    /// parsing of stored or prompted verdicts.
    /// </summary>
    public const string Usable = "usable";
    public const string Partial = "partial";
    public const string Unusable = "unusable";

    /// <summary>The longest reason a verdict carries.</summary>
    public const int MaxReasonChars = 200;

    /// <summary>
    /// Order runs from best to worst.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Usable, Partial, Unusable];
}

/// <summary>
/// The parts of a drawing a visual review can judge.
/// </summary>
public static class ReferenceParts
{
    /// <summary>
    /// These are wire names; title_block, sheet_format and a_sheet use underscores, not camel case.
    /// </summary>
    public const string Views = "views";
    public const string Dimensioning = "dimensioning";
    public const string Notes = "notes";
    public const string TitleBlock = "title_block";
    public const string Tables = "tables";
    public const string SheetFormat = "sheet_format";
    public const string ASheet = "a_sheet";

    /// <summary>
    /// A part name outside this list makes a review invalid.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Views, Dimensioning, Notes, TitleBlock, Tables, SheetFormat, ASheet];
}

/// <summary>
/// The part-type vocabulary an <c>evaluate_part_type</c> review is constrained to.
/// </summary>
public static class PartTypeVerdicts
{
    /// <summary>The review could not say, or the part is something no catalogued type describes.</summary>
    public const string Unsure = "unsure";

    /// <summary>The most facts a review carries.</summary>
    public const int MaxFacts = 3;

    /// <summary>The longest fact a review carries.</summary>
    public const int MaxFactChars = 160;

    /// <summary>
    /// What a review may answer. <c>assembly/weldment</c> is what a review says of a part that is both.
    /// </summary>
    public static readonly IReadOnlyList<string> Types =
        ["machined", "sheet_metal", "weldment", "molded",
            "casting", "assembly", "assembly/weldment", Unsure];
}

/// <summary>
/// Recognises sheet-metal bend notes: the word BEND anywhere in the text, or a note that starts with
/// UP or DOWN followed by a degree value.
/// </summary>
public static class SheetMetalBendNotes
{
    /// <summary>
    /// BEND may appear anywhere in the text, but the UP/DOWN alternative is anchored to the start.
    /// It needs a number, optionally with a dot or comma decimal such as "UP 90,5", and then a
    /// degree sign. CultureInvariant keeps the case folding independent of the current culture.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Written =
        new("BEND|^\\s*(?:UP|DOWN)\\s+\\d+(?:[.,]\\d+)?\\s*°", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Whether the written text alone marks a bend note.
    /// </summary>
    public static bool IsBendNote(string? text) => text is not null && Written.IsMatch(text);

    /// <summary>
    /// The prefix is matched case-insensitively anywhere in the linked text, so
    /// "&lt;BEND-ANGLE&gt;" counts.
    /// </summary>
    private const string LinkedBendValue = "<bend-";

    /// <summary>
    /// As <see cref="IsBendNote(string)"/>, unless a linked text is given: then the note is a bend note
    /// exactly when the link refers to a bend value, whatever words wrap it.
    /// </summary>
    public static bool IsBendNote(string? text, string? linkedText)
    {
        // A non-blank link decides alone, and the written text is ignored even if it contains
        // BEND. A blank link falls back to the written text.
        if (!string.IsNullOrWhiteSpace(linkedText))
            return linkedText.Contains(LinkedBendValue, StringComparison.OrdinalIgnoreCase);
        return IsBendNote(text);
    }
}

/// <summary>
/// Plane vector helpers over [x, y] arrays.
/// </summary>
internal static class SheetVectors
{
    /// <summary>
    /// Ends closer than a micrometre count as one point, which avoids dividing by a near-zero
    /// length.
    /// </summary>
    private const double SameDistanceMetres = 1e-6;

    public static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1];

    // Negative when the second direction lies to the right of the first (a clockwise turn seen from above).
    public static double Cross(double[] a, double[] b) => a[0] * b[1] - a[1] * b[0];

    /// <summary>
    /// Each helper reads only indices 0 and 1 and allocates a new array.
    /// </summary>
    public static double[] Minus(double[] a, double[] b) => [a[0] - b[0], a[1] - b[1]];

    public static double[] Plus(double[] a, double[] b) => [a[0] + b[0], a[1] + b[1]];

    public static double[] Scaled(double[] a, double by) => [a[0] * by, a[1] * by];

    /// <summary>
    /// Example: from (0, 0) to (3, 4) gives 5.
    /// </summary>
    public static double Distance(double[] a, double[] b) => Math.Sqrt(Dot(Minus(a, b), Minus(a, b)));

    /// <summary>The unit direction from one end to the other, null when the ends are the same point.</summary>
    public static double[]? Direction(double[] from, double[] to)
    {
        var d = Distance(from, to);
        // Example: from (0, 0) to (3, 4) gives (0.6, 0.8).
        return d <= SameDistanceMetres ? null : Scaled(Minus(to, from), 1 / d);
    }

    /// <summary>
    /// The distance from a point to the closest point of a finite segment; the projection is
    /// clamped to [0, 1], so points beyond an end measure to that end.
    /// </summary>
    public static double ToSegment(double[] point, DisplayLine segment)
    {
        // The axis is left unnormalised; dividing by its squared length gives the fraction along
        // the segment.
        var axis = Minus(segment.End, segment.Start);
        var span = Dot(axis, axis);
        // A zero-length segment measures to its start.
        var param = span <= 0 ? 0 : Math.Clamp(Dot(Minus(point, segment.Start), axis) / span, 0, 1);
        // Example: point (5, 1) against (0, 0) to (4, 0) clamps to 1 and measures to (4, 0),
        // giving about 1.414.
        return Distance(point, Plus(segment.Start, Scaled(axis, param)));
    }
}

/// <summary>
/// Which point of a text's extent is its written origin.
/// </summary>
public static class TextReferencePositions
{
    /// <summary>The reference positions: 0 upper-left, 1 lower-left, 2 centre, 3 upper-right, 4 lower-right, 5 upper-centre.</summary>
    public const int UpperLeft = 0;
    /// <summary>
    /// These numbers are a fixed encoding, and the order is not left-to-right, so values cannot be
    /// derived from each other.
    /// </summary>
    public const int LowerLeft = 1;
    public const int Centre = 2;
    public const int UpperRight = 3;
    public const int LowerRight = 4;

    /// <summary>
    /// Upper-centre comes after the corners and the centre, at 5.
    /// </summary>
    public const int UpperCentre = 5;

    /// <summary>
    /// The lower-left corner of the text extent relative to its origin. Returns null for an unknown position.
    /// </summary>
    public static (double X, double Y)? LocalOrigin(int reference, double width, double height) => reference switch
    {
        LowerLeft => (0, 0),
        UpperLeft => (0, -height),
        LowerRight => (-width, 0),
        UpperRight => (-width, -height),
        Centre => (-width / 2, -height / 2),
        UpperCentre => (-width / 2, -height),
        _ => null
    };
}

/// <summary>
/// The text slots of a weld symbol, above and below the reference line.
/// </summary>
public static class WeldSymbolSlots
{
    /// <summary>
    /// The values are the slot keys used in the text dictionaries and must match them exactly.
    /// </summary>
    public const string LeftAbove = "LeftTextAbove";
    public const string SymbolAbove = "SymbolTextAbove";
    public const string RightAbove = "RightTextAbove";
    public const string LeftBelow = "LeftTextBelow";
    public const string SymbolBelow = "SymbolTextBelow";
    public const string RightBelow = "RightTextBelow";

    /// <summary>The marker of a text linked to a custom property.</summary>
    private const string PropertyLink = "$PRP";

    /// <summary>
    /// A slot holding only whitespace counts as empty.
    /// </summary>
    public static bool Filled(IReadOnlyDictionary<string, string>? texts, string slot) =>
        texts != null && texts.TryGetValue(slot, out var text) && !string.IsNullOrWhiteSpace(text);

    /// <summary>The slot carrying the weld type: above, else below; null when neither is filled.</summary>
    public static string? SymbolOf(IReadOnlyDictionary<string, string>? texts) =>
        Filled(texts, SymbolAbove) ? texts![SymbolAbove] : Filled(texts, SymbolBelow) ? texts![SymbolBelow] : null;

    /// <summary>Where the size comes from: the left text above, else the left text below, a linked property, or 'absent' when neither is filled.</summary>
    public static string SizeSourceOf(IReadOnlyDictionary<string, string>? texts)
    {
        // The above-line text wins when both left slots are filled.
        var source = Filled(texts, LeftAbove) ? LeftAbove : Filled(texts, LeftBelow) ? LeftBelow : null;
        if (source == null)
            return "absent";
        // A link marker anywhere in the text, in any case, makes the source a linked property,
        // whichever slot held it.
        if (texts![source].Contains(PropertyLink, StringComparison.OrdinalIgnoreCase))
            return "linked_property";
        // These return strings are a fixed vocabulary, alongside "absent" and "linked_property".
        return source == LeftAbove ? "above_left_text" : "below_left_text";
    }
}
