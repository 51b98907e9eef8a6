using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

// The strip slots around a view's outline, where a balloon with no position to ask for sits. The outline is walked spot by spot,
// lane by lane outward, and the free spot nearest the point asked for is taken.
// Where a span is known, only the strips on the side its line points to are walked first; if none of those is free, every strip
// is tried.
internal static class AnnotationBandSlots
{
    // How many steps each side of the outline is walked in.
    public const int StepsPerSide = 12;

    public static double[]? NearestFree(
        double[] outline,
        double[] box,
        double stackedLaneStepMetres,
        double flankingLaneStepMetres,
        int lanes,
        double[] toward,
        double[]? drawableArea,
        IReadOnlyList<double[]> occupied,
        IReadOnlyList<DisplayLine> crossing,
        MeasuredSpan? span = null,
        Func<double[], bool>? allows = null)
    {
        Sides sides = AcrossItsLine(span);
        // Free is evaluated per candidate and only until the first match in the nearest-first
        // order, so allows may not see every slot.
        double[]? preferred = Nearest(outline, box, stackedLaneStepMetres, flankingLaneStepMetres, lanes, toward, sides,
            candidate => Free(candidate, outline, drawableArea, occupied, crossing, span, allows));
        if (preferred is not null)
        {
            return preferred;
        }

        // If the first walk already covered every side, repeating it cannot find anything new.
        return sides == Sides.All
            ? null
            : Nearest(outline, box, stackedLaneStepMetres, flankingLaneStepMetres, lanes, toward, Sides.All,
                candidate => Free(candidate, outline, drawableArea, occupied, crossing, span, allows));
    }

    // The slot only when it is free: on the sheet, off the outline, off everything occupied, clear of the crossing lines,
    // reading cleanly against the span when there is one, and allowed by the caller.
    private static bool Free(
        double[] candidate,
        double[] outline,
        double[]? drawableArea,
        IReadOnlyList<double[]> occupied,
        IReadOnlyList<DisplayLine> crossing,
        MeasuredSpan? span,
        Func<double[], bool>? allows)
    {
        // An area with fewer than four values is ignored and puts no limit on the candidate.
        if ((drawableArea is null || drawableArea.Length < 4 || RectGeometry.Contains(drawableArea, candidate))
            && !RectGeometry.Intersect(candidate, outline)
            && !Blocked(candidate, occupied)
            && !LinesThroughText.Cross(candidate, crossing)
            && (span is null || ReadsCleanly(candidate, span, outline, occupied))
            && (allows?.Invoke(candidate) ?? true))
        {
            return true;
        }

        return false;
    }

    // The span must not run through the slot's centre or strike its own text there, and its ink at the slot's centre must not
    // cross any occupied box other than the outline itself.
    private static bool ReadsCleanly(double[] candidate, MeasuredSpan span, double[] outline, IReadOnlyList<double[]> occupied)
    {
        double[] centre = RectGeometry.Centre(candidate);
        if (span.RunsThrough(outline, centre))
        {
            return false;
        }

        if (span.StrikesItsText(candidate))
        {
            return false;
        }

        IReadOnlyList<DisplayLine> ink = span.InkAt(centre);
        // Entries shorter than four values and the outline itself are skipped, since the span's
        // ink is expected to meet its own view.
        return occupied.All(taken => taken is not { Length: >= 4 }
            || taken.SequenceEqual(outline)
            || !LinesThroughText.Cross(taken, ink));
    }

    private static bool Blocked(double[] candidate, IReadOnlyList<double[]> occupied)
    {
        foreach (double[] taken in occupied)
        {
            if (taken is { Length: >= 4 } && RectGeometry.Intersect(candidate, taken))
            {
                return true;
            }
        }

        return false;
    }

    // Walks the lanes outward one at a time, taking in each the spot nearest the point asked for that takes accepts. Every
    // walkable lane is tried before concluding there is nowhere to put the item. sides narrows which strips are walked at all
    // (see AcrossItsLine) without changing the walk itself.
    private static double[]? Nearest(
        double[] outline,
        double[] box,
        double stackedLaneStepMetres,
        double flankingLaneStepMetres,
        int lanes,
        double[] toward,
        Sides sides,
        Func<double[], bool> takes)
    {
        double width = RectGeometry.Width(box);
        double height = RectGeometry.Height(box);
        // Lanes are fully exhausted in order, so a free spot in an inner lane always wins over a
        // nearer one further out.
        for (var lane = 0; lane < lanes; lane++)
        {
            // Distance is measured from the candidate's centre to toward; ties keep the order Lane
            // yields them in.
            double[]? spot = Lane(outline, width, height, lane, stackedLaneStepMetres, flankingLaneStepMetres, sides)
                .OrderBy(candidate => Square(RectGeometry.CentreX(candidate) - toward[0]) + Square(RectGeometry.CentreY(candidate) - toward[1]))
                .FirstOrDefault(takes);
            if (spot is not null)
            {
                return spot;
            }
        }

        return null;
    }

    // Every spot of one lane: above and below the outline, and at its two flanks, as sides allows.
    private static IEnumerable<double[]> Lane(double[] outline, double width, double height, int lane, double stackedLaneStepMetres, double flankingLaneStepMetres, Sides sides)
    {
        // How far out this lane sits from the outline, above and below and at the flanks.
        double stacked = 0.01 + lane * stackedLaneStepMetres;
        double flanking = 0.01 + lane * flankingLaneStepMetres;
        // The inclusive bound gives StepsPerSide + 1 positions per side, both corners included: 13
        // for 12 steps.
        for (var step = 0; step <= StepsPerSide; step++)
        {
            double fraction = step / (double)StepsPerSide;
            double x = outline[0] + fraction * (outline[2] - outline[0]);
            double y = outline[1] + fraction * (outline[3] - outline[1]);
            if (sides != Sides.Beside)
            {
                // Spots above and below reuse x from the step and are centred half a box height
                // beyond the lane's distance, so the box's near edge sits exactly that distance
                // from the outline.
                yield return Box(x, outline[1] - stacked - height / 2, width, height);
                yield return Box(x, outline[3] + stacked + height / 2, width, height);
            }

            if (sides != Sides.AboveOrBelow)
            {
                // Flank spots reuse y from the same step, so each step yields up to four spots.
                yield return Box(outline[0] - flanking - width / 2, y, width, height);
                yield return Box(outline[2] + flanking + width / 2, y, width, height);
            }
        }
    }

    private static double[] Box(double centreX, double centreY, double width, double height) =>
        [centreX - width / 2, centreY - height / 2, centreX + width / 2, centreY + height / 2];

    // Which strips a candidate walk looks in: AboveOrBelow is the spots above and below the outline, Beside the ones at
    // each side, All every walked spot.
    public enum Sides
    {
        All,
        AboveOrBelow,
        Beside,
    }

    // The strips a span's line points to: a line running mostly horizontally is walked above and below, one running mostly
    // vertically beside. A view with no span to read is walked whole.
    public static Sides AcrossItsLine(MeasuredSpan? span)
    {
        // A span with no direction, or one with fewer than two components, gives no preference.
        if (span?.Along is not { Length: >= 2 } along)
        {
            return Sides.All;
        }

        // A line at exactly 45 degrees counts as horizontal and is walked above and below.
        return Math.Abs(along[0]) >= Math.Abs(along[1]) ? Sides.AboveOrBelow : Sides.Beside;
    }

    private static double Square(double value) => value * value;
}
