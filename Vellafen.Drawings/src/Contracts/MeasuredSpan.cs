using System.Text.Json.Serialization;
using Vellafen.Drawings.Qa.Gates;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The measured length of a part, as the drawing owner traced its dimension.
///
/// <para>
/// It holds the direction the dimension runs <see cref="Along"/>, the two extension lines, the
/// dimension line, the arrowheads that cap it and the boxes of its printed value.  The QA checks
/// ask it where the dimension would lie once moved to another seat. They also ask whether the
/// move strikes its own text, runs its line into the view, or crosses more drawn edges.
/// </para>
/// </summary>
public sealed record MeasuredSpan(
    double[] Along,
    ExtensionLine First,
    ExtensionLine Second,
    IReadOnlyList<DisplayLine> DimensionLine)
{
    /// <summary>The direction used for an extension line that has no length.</summary>
    static readonly double[] Nowhere = new double[2];

    /// <summary>Empty by default, so a measurement written without them still deserialises.</summary>
    public IReadOnlyList<Arrowhead> Arrowheads { get; init; } = Array.Empty<Arrowhead>();

    /// <summary>
    /// The boxes the printed value takes up.
    ///
    /// <para>
    /// When there are none, the value is taken to stand at the first extension line's tip.
    /// </para>
    /// </summary>
    public IReadOnlyList<TextFootprint> Text { get; init; } = Array.Empty<TextFootprint>();

    /// <summary>
    /// The length of the longest arrowhead that points away from the middle of the span, or zero
    /// when there is none.
    /// </summary>
    public double OutsideArrowheadReach => Arrowheads
        .Where(arrowhead => arrowhead.PointsAwayFrom(Middle))
        .Select(arrowhead => arrowhead.Length)
        .DefaultIfEmpty(0)
        .Max();

    /// <summary>The two ends the dimension refers to, which is where the part stops rather than where anything crosses it.</summary>
    [JsonIgnore]
    public IReadOnlyList<double[]> FeatureOrigins => new[] { First.Origin, Second.Origin };

    /// <summary>The two extension lines, each from its feature origin out to the level of this seat.</summary>
    public IReadOnlyList<DisplayLine> ExtensionLinesTo(double[] seat) =>
        new[]
        {
            Through(First.Origin, PointAtLevel(First, seat)),
            Through(Second.Origin, PointAtLevel(Second, seat)),
        };

    /// <summary>Where the span has been drawn, once the dimension lies at this seat.</summary>
    public IReadOnlyList<DisplayLine> InkAt(double[] seat) =>
        ExtensionLinesTo(seat).Concat(DimensionLineAt(seat)).ToList();

    /// <summary>
    /// Whether the dimension line, once the dimension lies at this seat, crosses the given outline.
    /// </summary>
    public bool RunsThrough(double[] outline, double[] seat) => LinesThroughText.Cross(outline, DimensionLineAt(seat));

    /// <summary>Whether moving the dimension from one seat to the other brings its line into the outline.</summary>
    public bool MovesItsLineInto(double[] outline, double[] from, double[] to) =>
        RunsThrough(outline, to) && !RunsThrough(outline, from);

    /// <summary>Whether the extension lines or arrowheads run through the value when it is printed in this box.</summary>
    public bool StrikesItsText(double[] textBox)
    {
        // A box that SheetBox.Of cannot make into a sheet box is treated as striking nothing, so a
        // malformed box never blocks a move.
        if (SheetBox.Of(textBox) is not { } box)
            return false;

        // The extension lines are drawn out to the box's centre, so they end at the level the
        // value would be printed at.
        var seat = CentreOf(textBox);
        return LinesThroughText.Cross(TextSeatedIn(box), ExtensionLinesTo(seat).Concat(ArrowheadsWithItsTextAt(seat)));
    }

    /// <summary>How many of the drawn edges the dimension line crosses at this seat.</summary>
    public int EdgesCrossedAt(double[] seat, IReadOnlyList<DisplayLine> drawnEdges)
    {
        // Materialised once, since DimensionLineAt is lazy and would otherwise be rebuilt for
        // every drawn edge.
        var line = DimensionLineAt(seat).ToList();
        // Each edge counts once however many pieces of the dimension line cross it.
        return drawnEdges.Count(edge => line.Any(piece => piece.Crosses(edge)));
    }

    /// <summary>What goes wrong when the value is moved from one box to the other, if anything.</summary>
    public LengthMoveFault Moving(double[] fromBox, double[] toBox, double[] viewOutline, IReadOnlyList<DisplayLine> drawnEdges)
    {
        // The checks run in this order and the first that holds is the one reported, so a move
        // that strikes its own text is never reported as one that crosses the part.
        if (StrikesItsText(toBox))
            return LengthMoveFault.StrikesItsText;

        // Only a line that enters the outline because of the move counts; one already inside it at
        // the old seat does not.
        if (MovesItsLineInto(viewOutline, CentreOf(fromBox), CentreOf(toBox)))
            return LengthMoveFault.RunsItsLineIntoItsView;

        // Only a strict increase counts, so a move that keeps the number of crossed edges the same
        // is allowed.
        if (EdgesCrossedAt(CentreOf(toBox), drawnEdges) > EdgesCrossedAt(CentreOf(fromBox), drawnEdges))
            return LengthMoveFault.RunsItsLineFurtherAcrossThePart;

        return LengthMoveFault.None;
    }

    /// <summary>
    /// The dimension line moved with its text to this seat, extended from the nearer tip when the
    /// seat lies beyond both ends of the span.
    /// </summary>
    public IEnumerable<DisplayLine> DimensionLineAt(double[] seat)
    {
        // The shift runs only along the first extension line, so the dimension line slides outward
        // or inward and never sideways.
        var shift = ShiftWithItsTextTo(seat);
        foreach (var piece in DimensionLine)
            yield return new DisplayLine(piece.StartX + shift[0], piece.StartY + shift[1], piece.EndX + shift[0], piece.EndY + shift[1]);

        var firstTip = SheetVectors.Plus(First.Tip, shift);
        var secondTip = SheetVectors.Plus(Second.Tip, shift);
        // Signed distance of the seat past each moved tip along the span's direction.
        var pastFirst = SheetVectors.Dot(SheetVectors.Minus(seat, firstTip), Along);
        var pastSecond = SheetVectors.Dot(SheetVectors.Minus(seat, secondTip), Along);

        // The tip nearer the seat along the span supplies the extension, and its overrun is how
        // far the line must reach.
        var (nearTip, overrun) = Math.Abs(pastFirst) <= Math.Abs(pastSecond)
            ? (firstTip, pastFirst)
            : (secondTip, pastSecond);

        // Both distances share the overrun's sign only when the seat lies beyond both tips on the
        // same side. For example, with tips at 0 and 10 along the span and the seat at 14,
        // pastFirst is 14 and pastSecond is 4, so the line grows by 4 from the second tip. A seat
        // at 5 gives 5 and -5, so nothing is added.
        if (pastFirst * Math.Sign(overrun) >= 0 && pastSecond * Math.Sign(overrun) >= 0 && overrun != 0)
            yield return Through(nearTip, SheetVectors.Plus(nearTip, SheetVectors.Scaled(Along, overrun)));
    }

    /// <summary>
    /// The box is read as left, bottom, right, top, so a box of 0, 0, 4, 2 has its centre at 2, 1.
    /// </summary>
    static double[] CentreOf(double[] box) =>
        new[] { (box[0] + box[2]) / 2, (box[1] + box[3]) / 2 };

    /// <summary>
    /// Halfway between the two tips, against which an arrowhead is judged to point outward.
    /// </summary>
    double[] Middle => SheetVectors.Scaled(SheetVectors.Plus(First.Tip, Second.Tip), 0.5);

    /// <summary>Where the value stands now: the centre of its print, or the first tip when it has none.</summary>
    double[] TextLevelNow => Text.Count != 0 ? TextFootprint.BoundsOf(Text).Centre : First.Tip;

    /// <summary>
    /// With no printed value recorded, the box itself stands in as the text.
    /// </summary>
    IReadOnlyList<TextFootprint> TextSeatedIn(SheetBox box)
    {
        if (Text.Count == 0)
            return new[] { TextFootprint.Of(box) };

        // The footprints are moved as one block so their centre lands on the box's centre and
        // their layout among themselves is kept.
        var shift = SheetVectors.Minus(box.Centre, TextLevelNow);
        return Text.Select(cell => cell.Moved(shift[0], shift[1])).ToList();
    }

    IEnumerable<DisplayLine> ArrowheadsWithItsTextAt(double[] seat)
    {
        var shift = ShiftWithItsTextTo(seat);
        return Arrowheads.SelectMany(arrowhead => arrowhead.Outline(shift));
    }

    /// <summary>
    /// The shift is the difference between the seat's level and the text's present level, both
    /// measured along the first extension line.
    /// </summary>
    double[] ShiftWithItsTextTo(double[] seat) =>
        SheetVectors.Scaled(Outward(First), Level(First, seat) - Level(First, TextLevelNow));

    /// <summary>
    /// The point on this extension line at the seat's level, which may lie beyond the tip or short
    /// of it.
    /// </summary>
    static double[] PointAtLevel(ExtensionLine line, double[] seat) =>
        SheetVectors.Plus(line.Origin, SheetVectors.Scaled(Outward(line), Level(line, seat)));

    static double Level(ExtensionLine line, double[] point) =>
        SheetVectors.Dot(SheetVectors.Minus(point, line.Origin), Outward(line));

    /// <summary>
    /// An extension line whose origin and tip give no direction yields a zero vector, so every
    /// level on it reads as zero and a shift along it is zero.
    /// </summary>
    static double[] Outward(ExtensionLine line) =>
        SheetVectors.Direction(line.Origin, line.Tip) ?? Nowhere;

    static DisplayLine Through(double[] from, double[] to) =>
        new(from[0], from[1], to[0], to[1]);
}
