namespace Vellafen.Drawings.Qa.Gates;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

/// <summary>
/// G3 <c>attachment.off_part</c>: a dimension whose drawn leader, extension lines or arrowheads end
/// clear of the part its view draws points at nothing.
/// </summary>
public static class EndsOffThePart
{
    private const double MetresToMm = 1000;

    /// <summary>How far outside the part's bounds a dimension's end may lie before it is judged to point at nothing.</summary>
    private const double ClearOfThePartMetres = 0.001;

    /// <summary>How close a leader's terminator must lie to its arc for the arrowhead to be the arc's.</summary>
    private const double OnItsArcMetres = 1e-4;

    /// <summary>Arrowheads on a leader.</summary>
    private const int LeaderArrowheads = 1;

    private const string LeaderEnd = "leader";
    private const string ExtensionLineEnd = "extension line";
    private const string ArrowheadEnd = "arrowhead";

    /// <summary>Whether a dimension measures a circle, and takes that circle's centre as what it points at.</summary>
    public static bool MeasuresACircle(string type) =>
        type == "diameter" || type == "radial";

    internal static IEnumerable<GateFinding> Findings(DrawingDocumentModel ddm)
    {
        // Views are keyed by sheet and name; where several views share that pair, only the first
        // one's geometry box is used, so a duplicate name never throws from ToDictionary.
        var drawn = ddm.Views.Where(ViewGeometry.HasMeasuredGeometry)
            .GroupBy(view => (view.Sheet, view.Name))
            .ToDictionary(views => views.Key, views => ViewGeometry.GeometryBox(views.First()));

        foreach (var dimension in ddm.Dimensions.Where(Judged))
        {
            // A dimension whose view has no measured geometry, no box or no display data is
            // skipped rather than failed, since there is nothing to measure it against.
            if (drawn.TryGetValue((dimension.Sheet, dimension.View), out var part)
                && part is { } box
                && dimension.DisplayData is { } display
                && Of(AsDrawn(dimension.Type, display), box) is { PointsAtNothing: true } clearance)
            {
                yield return new GateFinding(
                    GateIds.AttachmentIntegrity,
                    "attachment.off_part",
                    GateStatus.Fail,
                    $"dimension {dimension.Id} in {dimension.View}: {clearance.Said}, so it points at nothing",
                    dimension.Sheet,
                    dimension.View,
                    [dimension.Id]);
            }
        }
    }

    /// <summary>How far the farthest of the dimension's drawn ends lies outside the part's bounds; null where none is drawn.</summary>
    public static Clearance? Of(Drawn dimension, SheetBox part)
    {
        // Which ends count depends on the style: one arrowhead means a leader, otherwise extension
        // lines, otherwise bare arrowheads.
        var ends = EndsOf(dimension);
        if (ends.Count == 0)
        {
            return null;
        }

        // Only the farthest end is reported, so a dimension yields at most one finding however
        // many of its ends are clear of the part.
        var farthest = ends.OrderByDescending(end => end.ClearOf(part)).First();
        return new Clearance(farthest.Kind, farthest.ClearOf(part), MeasuresACircleTheViewDraws(dimension, ends, part));
    }

    private static Drawn AsDrawn(string type, DdmDisplayData display) =>
        new(type, display.Arrowheads,
            ViewGeometry.DisplayLines(display)
                .Select(line => new DisplayLine(line.Item1, line.Item2, line.Item3, line.Item4))
                .ToList(),
            display.Arcs.Select(DisplayArc.Of).OfType<DisplayArc>().ToList());

    /// <summary>
    /// Where the drawing means the dimension to point, read off its drawn geometry: a leader's tip,
    /// the extension lines' origins, or the arrowheads where the style draws no extension lines.
    /// </summary>
    private static IReadOnlyList<End> EndsOf(Drawn dimension)
    {
        var tips = dimension.Tips;
        // Exactly one arrowhead is read as a leader, and every tip carrying a point is taken as
        // where it points.
        if (dimension.Arrowheads.Count == LeaderArrowheads)
        {
            return tips.Select(tip => new End(LeaderEnd, tip)).ToList();
        }

        var lines = dimension.IsAnAngle
            ? ExtensionLines.OfAnAngle(dimension.Arrowheads, dimension.Lines)
            : ExtensionLines.Of(dimension.Arrowheads, dimension.Lines);
        if (lines.Count > 0)
        {
            return lines.Select(line => new End(ExtensionLineEnd, line.Origin, line)).ToList();
        }

        // With no extension lines found, arrowheads stand in only when the style is known to draw
        // none; otherwise the dimension has no ends and is not judged.
        return ExtensionLines.DrawsNone(dimension.Arrowheads, dimension.Lines, dimension.IsAnAngle)
            ? tips.Select(tip => new End(ArrowheadEnd, tip)).ToList()
            : [];
    }

    /// <summary>
    /// Whether what the view draws under the arrowhead is the circle being measured, so that the
    /// dimension points at its centre rather than anywhere in particular.
    /// </summary>
    private static bool MeasuresACircleTheViewDraws(Drawn dimension, IReadOnlyList<End>? ends, SheetBox part)
    {
        if (!MeasuresACircle(dimension.Type))
        {
            return false;
        }

        // An arc through one of the dimension's own arrowheads counts as drawn by the view when
        // its centre lies within a radius plus the tolerance of the part's bounds; e.g. a 5 mm arc
        // whose centre is 5.5 mm outside still counts.
        if (dimension.ArcThroughATip is { } arc)
        {
            return Outside(part, arc.Centre).Length <= arc.Radius + ClearOfThePartMetres;
        }

        // Without such an arc, a diameter with exactly two ends counts when the point midway
        // between them lies within the tolerance of the part's bounds.
        return dimension.IsADiameter && ends is { Count: 2 } tips
               && Outside(part, Midway(tips[0].Point, tips[1].Point)).Length <= ClearOfThePartMetres;
    }

    private static double[] Midway(double[] one, double[] other) =>
        [(one[0] + other[0]) / 2, (one[1] + other[1]) / 2];

    /// <summary>
    /// A dimension is judged unless it is dangling, an ordinate, or has an attachment in the view's sketch.
    /// </summary>
    private static bool Judged(DdmDimension dimension) =>
        dimension.IsDangling != true
        && dimension.Type != "ordinate"
        && !dimension.Attachments.Any(attachment => attachment.InViewSketch == true);

    /// <summary>How far outside the part's bounds an extension line's origin lies, measured across the line.</summary>
    private static double Across(SheetBox part, ExtensionLine line)
    {
        // The line's direction runs from its tip back to its origin.
        var direction = new Offset(line.Origin[0] - line.Tip[0], line.Origin[1] - line.Tip[1]);
        var across = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        var toward = Outside(part, line.Origin);
        // A zero-length line has no direction to measure across, so the plain distance is used.
        if (across <= 0)
        {
            return toward.Length;
        }

        // Only the part of the offset perpendicular to the line is kept, so an origin that
        // overshoots the part along its own line is not counted; e.g. an offset of (3, 4) on a
        // line running along x leaves 4. The Max guards against rounding making the square
        // negative.
        var along = (toward.X * direction.X + toward.Y * direction.Y) / across;
        return Math.Sqrt(Math.Max(0, toward.Length * toward.Length - along * along));
    }

    /// <summary>
    /// Clamping gives the nearest point of the box, so a point inside it is zero clear.
    /// </summary>
    private static Offset Outside(SheetBox part, double[] point) =>
        new(point[0] - Math.Clamp(point[0], part.MinX, part.MaxX), point[1] - Math.Clamp(point[1], part.MinY, part.MaxY));

    private sealed record End(string Kind, double[] Point, ExtensionLine? Line = null)
    {
        /// <summary>How far this end is outside the part's bounds, in metres.</summary>
        public double ClearOf(SheetBox part) =>
            Line is { } line ? Across(part, line) : Outside(part, Point).Length;
    }

    /// <summary>A dimension's drawn geometry: its type, arrowheads, lines and arcs.</summary>
    public sealed record Drawn(
        string Type,
        IReadOnlyList<double[]> Arrowheads,
        IReadOnlyList<DisplayLine> Lines,
        IReadOnlyList<DisplayArc> Arcs)
    {
        public bool IsAnAngle => Type == "angular";
        public bool IsADiameter => Type == "diameter";

        /// <summary>The arrowheads that carry a point.</summary>
        public IReadOnlyList<double[]> Tips => Arrowheads.Where(tip => tip is { Length: >= 2 }).ToList();

        /// <summary>The drawn arc one of this dimension's own arrowheads lies on, if any.</summary>
        public DisplayArc? ArcThroughATip =>
            Arcs.FirstOrDefault(arc => Tips.Any(tip => arc.Holds(tip, OnItsArcMetres)));
    }

    /// <summary>How far outside the part one dimension end lies, and the words for G3's finding.</summary>
    public sealed record Clearance(string Line, double Metres, bool OnACircleTheViewDraws)
    {
        /// <summary>
        /// A dimension on a circle the view draws is never flagged, however far its ends lie.
        /// </summary>
        public bool PointsAtNothing => !OnACircleTheViewDraws && Metres > ClearOfThePartMetres;

        /// <summary>
        /// Metres are shown in whole millimetres, so 0.0014 m reads as 1 mm.
        /// </summary>
        public string Said => $"its {Line} ends {Metres * MetresToMm:0} mm clear of anything the view draws";
    }

    private readonly record struct Offset(double X, double Y)
    {
        public double Length => Math.Sqrt(X * X + Y * Y);
    }
}
