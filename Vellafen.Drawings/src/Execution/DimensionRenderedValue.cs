using System;
using System.Globalization;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Reads the value a linear dimension actually displays: the first decimal number in
/// its text, after any leading quantity prefix such as "4X", taken in the dimension's
/// own unit and converted to millimetres.
/// </summary>
public static class DimensionRenderedValue
{
    /// <summary>
    /// A count such as "4X" is stripped first so its digits are not read as the dimension's value;
    /// "4X 12.5" reads 12.5.
    /// </summary>
    private static readonly Regex QuantityPrefix = new(
        @"^\s*\d+\s*[xX]\s*", RegexOptions.Compiled);

    private static readonly Regex DecimalNumber = new(
        @"[-+]?(?:\d+(?:\.\d*)?|\.\d+)", RegexOptions.Compiled);

    /// <summary>
    /// The number printed in a dimension's text, read in its own unit, with how many
    /// millimetres that is. Only a positive reading counts.
    /// </summary>
    public static bool TryParse(string text, LinearUnitKind unit, out double value, out double millimetres)
    {
        value = 0.0;
        millimetres = 0.0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Only the first number counts, so a tolerance or second value later in the text is
        // ignored.
        var match = DecimalNumber.Match(QuantityPrefix.Replace(text, string.Empty));
        if (!match.Success
            || !double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }

        millimetres = EnvelopeDimensionWriter.ToMillimetres(value, unit);
        // Zero, a negative reading, or one that converts to no positive length is refused, though
        // value and millimetres stay set.
        return value > 0.0 && millimetres > 0.0;
    }
}
