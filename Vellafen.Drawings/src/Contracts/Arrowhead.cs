using System.Collections.Generic;
using System.Linq;

using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// A leader-line arrowhead: the wire fields are "tip", "back", "length", "width".
/// </summary>
/// <param name="Tip">The arrow's tip in sheet metres ([x, y]).</param>
/// <param name="Back">The head's direction: the unit vector from the tip towards the head's base.</param>
/// <param name="Length">The head's length in metres.</param>
/// <param name="Width">The head's width in metres.</param>
public sealed record Arrowhead(
    [property: JsonPropertyName("tip")] double[] Tip,
    [property: JsonPropertyName("back")] double[] Back,
    [property: JsonPropertyName("length")] double Length,
    [property: JsonPropertyName("width")] double Width)
{
    private const int TipXAt = 0;
    private const int TipYAt = 1;
    /// <summary>
    /// Positions 2 and 5 of the wire array are not read; a spec sends at least eight values.
    /// </summary>
    private const int BackXAt = 3;
    private const int BackYAt = 4;
    private const int LengthAt = 6;
    private const int WidthAt = 7;

    /// <summary>
    /// The head read straight off the wire values a spec sends; null when the values do not
    /// describe an arrowhead (too few values, no direction, a length that is not positive or a
    /// width that is negative).
    /// </summary>
    public static Arrowhead? Of(double[]? read)
    {
        // A NaN length or width fails the patterns and yields null.
        if (read is not { Length: > WidthAt } || read[LengthAt] is not (> 0 and var length) || read[WidthAt] is not (>= 0 and var width))
        {
            return null;
        }

        // The direction is measured from the origin to the back values. A null result means no
        // usable direction, and then there is no head.
        var back = SheetVectors.Direction(new double[2], new[] { read[BackXAt], read[BackYAt] });
        return back is null ? null : new Arrowhead(new[] { read[TipXAt], read[TipYAt] }, back, length, width);
    }

    /// <summary>
    /// Does the head's direction point away from the point: true when the back runs the same way
    /// as the vector from the point to the tip.
    /// </summary>
    /// <param name="point">A sheet point, metres.</param>
    public bool PointsAwayFrom(double[] point)
        => SheetVectors.Dot(Back, SheetVectors.Minus(Tip, point)) > 0;

    /// <summary>
    /// The head's outline, moved by the shift: the two sides from the tip to the corners of its
    /// base, and the base between them.
    /// </summary>
    /// <param name="shift">The offset to move the head by, in sheet metres.</param>
    public IEnumerable<DisplayLine> Outline(double[] shift)
    {
        var tip = SheetVectors.Plus(Tip, shift);
        // Despite its name, apex is the centre of the head's base: the tip moved Length along
        // Back. For example, with tip (0, 0), Back (1, 0), Length 0.003 and Width 0.002, apex is
        // (0.003, 0).
        var apex = SheetVectors.Plus(tip, SheetVectors.Scaled(Back, Length));
        // Back turned a quarter turn anticlockwise, scaled to half the width. For the example
        // above this gives (0, 0.001), so the corners are (0.003, ±0.001).
        var across = SheetVectors.Scaled(new[] { -Back[1], Back[0] }, Width / 2);
        var left = SheetVectors.Plus(apex, across);
        var right = SheetVectors.Minus(apex, across);
        // The head is drawn as three lines, not a filled shape: the two sides, then the base.
        yield return new DisplayLine(tip[0], tip[1], left[0], left[1]);
        yield return new DisplayLine(tip[0], tip[1], right[0], right[1]);
        yield return new DisplayLine(left[0], left[1], right[0], right[1]);
    }
}
