using System;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// How SolidWorks prints a measurement on a sheet. SolidWorks prints a
    /// length to a <b>fixed number of decimal places</b>
    /// (<c>swDetailingLinDimDecimals</c>), so millimetres and inches should not
    /// be expected to be mutually exact to a thousandth: a millimetre width per
    /// axis is rarely a whole number of inches, and each printed to 3 decimal
    /// places disagrees with the other in the fourth. The second figure is
    /// <c>swDetailingDimTrailingZero</c>, which controls whether the shown
    /// decimals are padded with zeros or trimmed away.
    /// </summary>
    public sealed record PrintedLength(int Decimals, ZerosPrinted Zeros)
    {
        /// <summary>The decimal places when no dimension's setting is read.</summary>
        public const int UnreadDecimals = 3;

        /// <summary>
        /// The format is built by hand from these three characters, so the point stays a full stop
        /// whatever the culture, and '#' makes a decimal print only when it is not a trailing zero.
        /// </summary>
        private const char DecimalPoint = '.';
        private const char RequiredDigit = '0';
        private const char OptionalDigit = '#';

        /// <summary>Decimal places and zero display when no dimension's setting is read.</summary>
        public static readonly PrintedLength Unread =
            new(UnreadDecimals, ZerosPrinted.Removed);

        /// <summary>
        /// Builds a format from the two detailing settings. A negative or
        /// absent number of decimal places means the setting could not be
        /// read, which gives <see cref="Unread"/>.
        /// </summary>
        public static PrintedLength On(int? decimals, swDetailingDimTrailingZero_e? zeros, LinearUnitKind unit)
        {
            // This pattern is true for null as well as for any negative count, so both fall back
            // to Unread instead of reaching decimals.Value.
            if (decimals is not >= 0)
                return Unread;
            // Only the zero display depends on the unit; the decimal count passes through
            // unchanged.
            return new PrintedLength(decimals.Value, ZerosOf(zeros, unit));
        }

        /// <summary>
        /// How this sheet prints its dimensions, read from the values SolidWorks
        /// reported for it.
        /// </summary>
        public static PrintedLength OnTheSheet(DocumentUnitState? units, LinearUnitKind unit) =>
            On(units?.LinearDimensionDecimals, TrailingZerosNamed(units?.TrailingZeros), unit);

        /// <summary>
        /// How one dimension's value prints: its own decimal places — which are
        /// its precision and outrank the sheet's — and the sheet's zero display,
        /// which is a display setting and belongs to the sheet alone.
        /// </summary>
        public static PrintedLength OfADimensionOn(int? decimals, DrawingLayoutSnapshot? sheet) =>
            On(decimals, TrailingZerosNamed(sheet?.Units?.TrailingZeros), LinearUnitVocabulary.Canonical(sheet?.DocumentUnit));

        /// <summary>
        /// The zero display named by <paramref name="name"/>, or null when it
        /// names none.
        /// </summary>
        public static swDetailingDimTrailingZero_e? TrailingZerosNamed(string? name) =>
            Enum.TryParse(name, out swDetailingDimTrailingZero_e setting) ? setting : null;

        /// <summary>
        /// The value as the sheet prints it: <paramref name="mm"/> converted to
        /// <paramref name="unit"/>.
        /// </summary>
        public string Of(double mm, LinearUnitKind unit) =>
            Text(EnvelopeDimensionWriter.FromMillimetres(mm, unit));

        /// <summary>
        /// <paramref name="value"/> in the measurement's own units, as the sheet
        /// prints the same measurement in the same units.
        /// </summary>
        public string Text(double value)
        {
            // Every case formats with the invariant culture, so 12.5 is written "12.5" even on a
            // machine whose culture uses a comma.
            string shown = value.ToString(Format(RequiredDigit), CultureInfo.InvariantCulture);
            // With Decimals 3, the value 12 gives "12.000" when shown, "12" when trimmed when
            // whole, and "12" when removed, while 12.5 gives "12.500", "12.500" and "12.5".
            return Zeros switch
            {
                ZerosPrinted.Shown => shown,
                ZerosPrinted.TrimmedWhenWhole => WholeOr(shown),
                _ => value.ToString(Format(OptionalDigit), CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// Zero decimals gives the format "0", which rounds to a whole number with no point at all;
        /// otherwise it is "0." followed by Decimals copies of the digit, e.g. "0.###" for 3.
        /// </summary>
        private string Format(char digit) =>
            Decimals > 0 ? $"{RequiredDigit}{DecimalPoint}{new string(digit, Decimals)}" : RequiredDigit.ToString();

        /// <summary>
        /// A whole length is written with no decimal part at all rather than
        /// padding it, while a length between whole numbers keeps every decimal
        /// the sheet prints — so <c>12.000</c> reads <c>12</c> while
        /// <c>12.500</c> stays as it is.
        /// </summary>
        private static string WholeOr(string shown)
        {
            // A string with no point is already whole and is returned as it is.
            int point = shown.IndexOf(DecimalPoint);
            // Trimming happens only when every digit after the point is zero, so "12.500" keeps
            // all three decimals instead of becoming "12.5".
            return point >= 0 && shown[(point + 1)..].All(digit => digit == RequiredDigit) ? shown[..point] : shown;
        }

        /// <summary>
        /// Showing zeros keeps every decimal; smart zeros trim a whole figure
        /// in a metric unit and otherwise keep every decimal; any other or
        /// unread setting removes trailing zeros.
        /// </summary>
        private static ZerosPrinted ZerosOf(swDetailingDimTrailingZero_e? setting, LinearUnitKind unit) => setting switch
        {
            swDetailingDimTrailingZero_e.swDimShowTrailingZeroes => ZerosPrinted.Shown,
            swDetailingDimTrailingZero_e.swDimSmartTrailingZeroes when LinearUnitVocabulary.IsMetric(unit) => ZerosPrinted.TrimmedWhenWhole,
            swDetailingDimTrailingZero_e.swDimSmartTrailingZeroes => ZerosPrinted.Shown,
            _ => ZerosPrinted.Removed,
        };
    }
}
