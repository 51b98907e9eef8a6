using System.Globalization;

namespace Vellafen.Shared;

/// <summary>The shapes a number takes on its way through the bridge</summary>
/// <remarks>
/// TryRead* take a text an agent wrote, so the separator is always a full stop whatever the
/// machine's locale is. Read* take a value SolidWorks handed back already typed as a number,
/// so the cast is all there is to it - but it still says InvariantCulture, because Convert's
/// default is the machine's too, and a number has no business knowing which country wrote it.
/// </remarks>
public static class NumberTokens
{
    /// <summary>
    /// Float allows a sign, an exponent and surrounding spaces but no group separator, so "1,5"
    /// fails instead of reading 15. "NaN" and "Infinity" still parse.
    /// </summary>
    public static bool TryRead(string token, out double value) =>
        double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>A count that turns into an array's length or a loop's bound</summary>
    public static bool TryReadCount(string token, out int value) =>
        int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    /// <summary>A tally - a count that need not follow an array, such as frames carried</summary>
    public static bool TryReadTally(string token, out long value) =>
        long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    public static double Read(object boxed) => Convert.ToDouble(boxed, CultureInfo.InvariantCulture);

    /// <summary>
    /// Convert rounds a fractional double to even, so 2.5 gives 2 and 3.5 gives 4. A value outside
    /// int range throws OverflowException.
    /// </summary>
    public static int ReadCount(object boxed) => Convert.ToInt32(boxed, CultureInfo.InvariantCulture);

    public static long ReadTally(object boxed) => Convert.ToInt64(boxed, CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives the shortest text that reads back to the same double, so Text(0.1) is "0.1" and
    /// TryRead returns the same value.
    /// </summary>
    public static string Text(double value) => value.ToString(CultureInfo.InvariantCulture);

    public static string Text(double value, string format) =>
        value.ToString(format, CultureInfo.InvariantCulture);
}
