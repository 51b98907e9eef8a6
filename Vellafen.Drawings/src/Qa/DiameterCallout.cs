using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

// The positive hole-callout coverage test. Every diameter the model reports must be stated on
// the sheet, either by a dimension (directly, or as a radial value at half the figure), by
// the text of a note, or by a row of a stated carried hole table.
public static class DiameterCallout
{
    /// <summary>
    /// The tolerance within which a stated figure matches a model diameter.
    /// </summary>
    public const double CalloutMatchToleranceMm = 0.05;

    /// <summary>Whether any dimension or note on the sheet states the figure.</summary>
    public static bool StatedOnSheet(DrawingLayoutSnapshot snapshot, double diameterMm)
    {
        return snapshot.Dimensions.Any(d => StatedBy(d, diameterMm))
            || snapshot.Notes.Any(n => MentionedIn(n.Text, diameterMm));
    }

    /// <summary>A dimension states the figure by value or by its display text.</summary>
    public static bool StatedBy(DimensionLayoutInfo dimension, double diameterMm)
    {
        if (MentionedIn(dimension.Text, diameterMm))
        {
            return true;
        }

        if (dimension.ValueMm is not { } value)
        {
            return false;
        }

        // Text is tried first because it may carry a diameter symbol or a tolerance, and ValueMm
        // can be absent. A stated value is then compared directly at the tolerance.
        if (Close(value, diameterMm))
        {
            return true;
        }

        // A radially-dimensioned cylindrical face states the same figure at twice the value.
        return string.Equals(dimension.Type, "radial", StringComparison.OrdinalIgnoreCase)
            && Close(value * 2d, diameterMm);
    }

    /// <summary>
    /// Whether free text mentions a diameter: every decimal number in it is compared against the
    /// diameter at the tolerance, and any match counts.
    /// </summary>
    public static bool MentionedIn(string? text, double diameterMm)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Only unsigned digits with an optional fraction are read. In "2X Ø6.5 THRU" the tokens
        // are 2 and 6.5, so a count or quantity in the text can also match a small diameter.
        foreach (Match match in NumberToken.Matches(text))
        {
            if (double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var stated)
                && Close(stated, diameterMm))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The number of distinct model diameters (rounded to two decimal places) that are stated
    /// either on the sheet or by a row of a stated carried table.
    /// </summary>
    public static int DistinctDiametersStated(
        DrawingLayoutSnapshot snapshot,
        IEnumerable<double> modelDiametersMm,
        IReadOnlyCollection<double> listedByATableMm)
    {
        // Rounding before Distinct keeps values such as 6.001 and 5.999 from counting twice. Both
        // become 6.00, and that single figure is then tested on the sheet and against the table
        // rows.
        return modelDiametersMm
            .Select(d => Math.Round(d, 2))
            .Distinct()
            .Count(d => StatedOnSheet(snapshot, d)
                || listedByATableMm.Any(listed => Close(listed, d)));
    }

    /// <summary>
    /// The bound is inclusive, so with a 0.05 tolerance a stated 6.45 matches a 6.50 diameter.
    /// </summary>
    private static bool Close(double a, double b) => Math.Abs(a - b) <= CalloutMatchToleranceMm;

    // Numbers are parsed with the invariant culture, so the decimal separator is always a dot.
    private static readonly Regex NumberToken = new(
        @"\d+(?:\.\d+)?",
        RegexOptions.Compiled);
}
