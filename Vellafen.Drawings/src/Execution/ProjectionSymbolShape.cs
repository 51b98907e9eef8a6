using Vellafen.Drawings.Contracts;
namespace Vellafen.Drawings.Execution;


/// <summary>
/// The geometry of the first- and third-angle projection symbol: a truncated
/// cone, its view along its axis as two concentric circles, and the centre
/// lines through both.
/// </summary>
public static class ProjectionSymbolShape
{
    /// <summary>The smallest the symbol is drawn, in metres.</summary>
    public const double SmallestHeightMetres = 0.0025;

    /// <summary>Height of the symbol, as a fraction of its box's height.</summary>
    private const double HeightPerBoxHeight = 0.4;

    /// <summary>Width the symbol needs, in symbol heights.</summary>
    private const double BoxWidthPerHeight = 3.4;

    /// <summary>Small end of the cone, as a fraction of its large end.</summary>
    private const double SmallEndPerLargeEnd = 0.5;

    /// <summary>
    /// Thickness of the cone's outline, as a fraction of the small end.
    /// </summary>
    private const double LineWidthPerSmallEnd = 0.1;

    /// <summary>
    /// Clear length between the cone and the circles, measured in widths of
    /// the outline so it holds at every printing scale.
    /// </summary>
    private const double GapInLineWidths = 3.0;

    /// <summary>
    /// How far the centre lines run past the symbol, as a fraction of its
    /// height.
    /// </summary>
    private const double CentreLineOverrunPerHeight = 0.2;

    /// <summary>
    /// The symbol's height for a box of <paramref name="boxWidth"/> ×
    /// <paramref name="boxHeight"/>: four tenths of the box's height, or less
    /// where the box is too narrow for it.
    /// </summary>
    public static double HeightIn(double boxWidth, double boxHeight) =>
        Math.Min(HeightPerBoxHeight * boxHeight, boxWidth / BoxWidthPerHeight);

    /// <summary>
    /// The strokes of the projection symbol for <paramref name="projection"/>,
    /// centred on <paramref name="centreX"/>, <paramref name="centreY"/>.
    /// </summary>
    public static ProjectionSymbolStrokes Of(string projection, double centreX, double centreY, double height)
    {
        // The small end is half the height, so for a height of 10 the small rim spans 5 and the
        // large rim 10.
        var outline = height * SmallEndPerLargeEnd;
        var bigDiameter = height;
        var bigRadius = height / 2.0;
        // Three outline widths, each a tenth of the small end: a height of 10 gives a gap of 3 ×
        // 0.1 × 5 = 1.5.
        var nearerRimGap = GapInLineWidths * LineWidthPerSmallEnd * outline;
        var centreLineOverrun = height * CentreLineOverrunPerHeight;
        // The cone's length equals its large diameter, then the gap, then the circles' diameter:
        // for a height of 10 the box is 10 + 1.5 + 10 = 21.5, about 2.15 heights, inside the 3.4
        // heights HeightIn allows for.
        var boxWidth = bigDiameter + nearerRimGap + 2.0 * bigRadius;
        // The symbol is centred on centreX by starting half the box's width to its left.
        var boxLeft = centreX - boxWidth / 2.0;
        // Any projection that is not first angle is laid out as third angle.
        var smallLeft = DrawingProjections.IsFirstAngle(projection)
            // First angle: the cone at the box's left edge, the circles to its right
            ? boxLeft
            // Third angle: the circles at the box's left edge, the cone to their right
            : boxLeft + 2.0 * bigRadius + nearerRimGap;
        // The large rim sits one large diameter to the right of the small rim, making the cone as
        // long as it is tall.
        var largeLeft = smallLeft + bigDiameter;
        // The circles' centre is one large radius in from the circles' own left edge, which lies
        // past the cone and gap in first angle and at the box's left edge in third angle.
        var mediumRight = DrawingProjections.IsFirstAngle(projection)
            ? largeLeft + nearerRimGap + bigRadius
            : boxLeft + bigRadius;
        var cone = new FormatLine[]
        {
            // Its two rims..
            FormatLine.Vertical(smallLeft, centreY - outline / 2.0, centreY + outline / 2.0),
            FormatLine.Vertical(largeLeft, centreY - height / 2.0, centreY + height / 2.0),
            // ..its slant edge..
            new(smallLeft, centreY + outline / 2.0, largeLeft, centreY + height / 2.0),
            // ..and its other slant edge.
            new(smallLeft, centreY - outline / 2.0, largeLeft, centreY - height / 2.0),
        };
        // The horizontal line runs the whole box plus the overrun at each end; the vertical line
        // runs across the circles plus the overrun above and below.
        var arrow = new FormatLine[]
        {
            // The axis, past both ends of the symbol, and the line across the circles.
            FormatLine.Horizontal(
                centreY,
                boxLeft - centreLineOverrun,
                boxLeft + boxWidth + centreLineOverrun),
            FormatLine.Vertical(
                mediumRight,
                centreY - bigRadius - centreLineOverrun,
                centreY + bigRadius + centreLineOverrun),
        };
        // Both circles share one centre, and their diameters match the cone's rims, so the end
        // view agrees with the side view.
        var circles = new SymbolCircle[]
        {
            // The large end..
            new(mediumRight, centreY, bigRadius),
            // ..and the small end, concentric with it.
            new(mediumRight, centreY, outline / 2.0),
        };
        // The order of the arguments is outline, circles, then centre lines, matching the record's
        // parameters.
        return new ProjectionSymbolStrokes(cone, circles, arrow);
    }
}
