using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa.Gates;
using SolidDims = SolidWorks.Interop.sldworks;
using SolidConst = SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>The measured footprint of annotations on the sheet, in metres, ready for QA gates.</summary>
internal static class AnnotationTextBoxReader
{
    public const string PrintedCellsSource = "printed_cells";
    public const string DisplayDataSource = "display_data";
    public const string EstimatedSource = "estimated";
    public const double OutsideTextClearanceMetres = 0.003;

    /// <summary>
    /// The figure an annotation actually draws, in metres. Where it has to be estimated, it is
    /// estimated around <paramref name="position"/>.
    /// </summary>
    public static double[] SheetMetreBox(SolidDims.IAnnotation annotation, double[] position, SolidDims.IDisplayDimension displayDimension = null)
    {
        return SheetMetreBox(annotation, position, displayDimension, out _);
    }

    /// <summary>Where the text sits once the printed copy has moved to <paramref name="position"/>.</summary>
    public static double[] TextCentreAt(SolidDims.IAnnotation annotation, double[] printedAt, double[] position)
    {
        var measured = SheetMetreBox(annotation, printedAt);
        // Without a measured box the target position itself is taken as the text centre.
        if (measured is not { Length: >= 4 })
            return position;
        // The measured box is shifted by the same offset the printed copy moves, so the centre
        // keeps its offset from the anchor point.
        return RectGeometry.Centre(RectGeometry.Translate(
            measured, position[0] - printedAt[0], position[1] - printedAt[1]));
    }

    /// <summary>
    /// The figure an annotation draws where it currently sits; null when its position cannot be read.
    /// </summary>
    public static double[] BoxOf(SolidDims.IAnnotation annotation)
    {
        if (annotation == null)
            return null;
        double[] position;
        try
        {
            position = annotation.GetPosition() as double[];
        }
        catch
        {
            return null;
        }

        return position is { Length: >= 2 } ? SheetMetreBox(annotation, position) : null;
    }

    /// <summary>
    /// The figure an annotation actually draws, in metres, and where that figure came from: the
    /// printed cells from SW's own display data, or under that, a figure estimated from the
    /// height and the caption.
    /// </summary>
    public static double[] SheetMetreBox(SolidDims.IAnnotation annotation, double[] position, SolidDims.IDisplayDimension displayDimension, out string source)
    {
        source = null;
        if (annotation == null || position == null || position.Length < 2)
            return null;
        // Printed cells take precedence; the estimate around the position is used only when the
        // display data draws no usable text.
        var extent = PrintedExtentOf(annotation);
        if (extent != null)
        {
            source = PrintedCellsSource;
            return extent.BoxM;
        }

        source = EstimatedSource;
        // The estimate still works with null text or the default character height when neither can
        // be read.
        return DimensionTextMetrics.BoxAround(position, CharHeight(annotation), ReadText(annotation, displayDimension));
    }

    /// <summary>
    /// Every glyph drawn under this annotation as its printed cell, the extent of them all in
    /// metres, and the smallest printed glyph height. Null when the display data cannot be read
    /// or draws no text.
    /// </summary>
    public static PrintedExtent PrintedExtentOf(SolidDims.IAnnotation annotation)
    {
        SolidDims.IDisplayData data;
        try
        {
            data = annotation.GetDisplayData() as SolidDims.IDisplayData;
        }
        catch
        {
            return null;
        }

        if (data == null)
            return null;
        try
        {
            var cells = new List<TextFootprint>();
            // Stays at double.MaxValue only when no glyph qualifies, and then the method returns
            // null before this value is used.
            var smallestHeight = double.MaxValue;
            for (var index = 0; index < data.GetTextCount(); index++)
            {
                double[] anchor = null;
                double height = 0;
                double angle = 0;
                string text = null;
                try
                {
                    anchor = data.GetTextPositionAtIndex(index) as double[];
                }
                catch
                {
                }

                try
                {
                    height = data.GetTextHeightAtIndex(index);
                }
                catch
                {
                }

                try
                {
                    angle = data.GetTextAngleAtIndex(index);
                }
                catch
                {
                }

                try
                {
                    text = data.GetTextAtIndex(index);
                }
                catch
                {
                }

                // A glyph with no readable anchor or no positive height is skipped, so it neither
                // widens the extent nor lowers the smallest height.
                if (anchor is not { Length: >= 2 } || height <= 0)
                    continue;
                smallestHeight = Math.Min(smallestHeight, height);
                var (width, inBoxHeight) = DrawnExtent(data, index, height, text);
                cells.AddRange(AnchoredCells(data, index, anchor[0], anchor[1], width,
                    TextFootprint.CellHeight(height, inBoxHeight), angle,
                    TextFootprint.InkFloor(text, height, inBoxHeight)));
            }

            // Display data with no usable glyph yields null, so the caller falls back to the
            // estimated box.
            if (cells.Count == 0)
                return null;
            var bounds = TextFootprint.BoundsOf(cells);
            return new PrintedExtent(new[] { bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY }, smallestHeight, cells);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The annotation's display lines, in metres; empty when they cannot be read.</summary>
    public static System.Collections.Generic.List<Vellafen.Drawings.Contracts.DisplayLine> DisplayLines(SolidDims.IAnnotation annotation)
    {
        return ReadDisplayLines(annotation).ValueOr(new System.Collections.Generic.List<Vellafen.Drawings.Contracts.DisplayLine>());
    }

    /// <summary>The annotation's display lines, in metres, together with whether they could be read.</summary>
    public static Vellafen.Drawings.Contracts.ComRead<System.Collections.Generic.List<Vellafen.Drawings.Contracts.DisplayLine>> ReadDisplayLines(SolidDims.IAnnotation annotation)
    {
        return Vellafen.Drawings.Contracts.ComRead.Attempt(
            "IDisplayData.GetLineAtIndex3",
            () => {
                // Returning null from inside the attempt leaves it to the ComRead wrapper to
                // decide what an unreadable annotation means; DisplayLines turns that into an
                // empty list.
                if (annotation?.GetDisplayData() is not SolidDims.IDisplayData data)
                    return null;
                var lines = new System.Collections.Generic.List<Vellafen.Drawings.Contracts.DisplayLine>();
                var count = data.GetLineCount();
                for (var i = 0; i < count; i++)
                {
                    // Entries that DisplayLine.Of cannot turn into a line are left out rather than
                    // failing the whole read.
                    var line = Vellafen.Drawings.Contracts.DisplayLine.Of(data.GetLineAtIndex3(i) as double[]);
                    if (line != null)
                        lines.Add(line);
                }
                return lines;
            });
    }

    /// <summary>
    /// The annotation's arcs, each described as the lines that build it; empty when they cannot be read.
    /// </summary>
    public static System.Collections.Generic.List<Vellafen.Drawings.Contracts.DisplayLine> DisplayArcs(SolidDims.IAnnotation annotation)
    {
        // Each arc is expanded into the lines that build it, so callers see arcs and lines in the
        // same form.
        return ReadDisplayArcs(annotation).ValueOr(new System.Collections.Generic.List<Vellafen.Drawings.Contracts.DisplayArc>()).SelectMany(arc => arc.AsLines()).ToList();
    }

    public static Vellafen.Drawings.Contracts.ComRead<System.Collections.Generic.List<Vellafen.Drawings.Contracts.DisplayArc>> ReadDisplayArcs(SolidDims.IAnnotation annotation)
    {
        return Vellafen.Drawings.Contracts.ComRead.Attempt(
            "IDisplayData.GetArcAtIndex2",
            () => {
                if (annotation?.GetDisplayData() is not SolidDims.IDisplayData data)
                    return null;
                var arcs = new System.Collections.Generic.List<Vellafen.Drawings.Contracts.DisplayArc>();
                var count = data.GetArcCount();
                for (var i = 0; i < count; i++)
                {
                    var arc = Vellafen.Drawings.Contracts.DisplayArc.Of(data.GetArcAtIndex2(i) as double[]);
                    if (arc != null)
                        arcs.Add(arc);
                }
                return arcs;
            });
    }

    /// <summary>
    /// True when a dimension's FIGURE is longer than the span between its first two arrowheads
    /// while its centre sits inside the box they span (widened by <paramref name="epsilonMetres"/>).
    /// The test is geometric, not a colour heuristic.
    /// </summary>
    public static bool TextIsCrammedBetweenArrowheads(
        double[] textBox,
        System.Collections.Generic.IReadOnlyList<double[]> arrowheads,
        double epsilonMetres = 0.002)
    {
        if (textBox == null || textBox.Length < 4
            || arrowheads == null || arrowheads.Count < 2)
            return false;
        var a = arrowheads[0];
        var b = arrowheads[1];
        if (a == null || a.Length < 2 || b == null || b.Length < 2)
            return false;

        var spanBox = new[]
        {
            System.Math.Min(a[0], b[0]), System.Math.Min(a[1], b[1]),
            System.Math.Max(a[0], b[0]), System.Math.Max(a[1], b[1]),
        };
        // The longer side of the arrowheads' bounding box stands for the span length; for
        // arrowheads at (0,0) and (0.010,0.002) that is 0.010 m, so a figure 0.012 m long counts
        // as crammed.
        var spanShort = System.Math.Max(spanBox[2] - spanBox[0], spanBox[3] - spanBox[1]);
        // A span at least as long as the figure leaves room for it, so it is not crammed.
        var textLong = System.Math.Max(textBox[2] - textBox[0], textBox[3] - textBox[1]);
        if (spanShort >= textLong)
            return false;

        var centerX = (textBox[0] + textBox[2]) / 2.0;
        var centerY = (textBox[1] + textBox[3]) / 2.0;
        var insideX = centerX >= spanBox[0] - epsilonMetres && centerX <= spanBox[2] + epsilonMetres;
        var insideY = centerY >= spanBox[1] - epsilonMetres && centerY <= spanBox[3] + epsilonMetres;
        return insideX && insideY;
    }

    /// <summary>
    /// The midpoint of a dimension's own two arrowheads when <paramref name="position"/> sits
    /// neither on the segment between the arrowheads nor within a leader line's reach of them;
    /// otherwise null, meaning this position is already acceptable and the caller has nothing to move.
    /// </summary>
    public static double[] OnDimensionLinePosition(double[] position, System.Collections.Generic.IReadOnlyList<double[]> arrowheads, double maxLeaderMetres)
    {
        if (position == null || position.Length < 2 || arrowheads == null || arrowheads.Count < 2)
            return null;
        var p1 = arrowheads[0];
        var p2 = arrowheads[1];
        if (p1 == null || p1.Length < 2 || p2 == null || p2.Length < 2)
            return null;
        // Any pair of arrowheads with the position on its segment counts, not only the first two,
        // so dimensions with more arrowheads are covered too.
        if (PositionLiesBetweenArrowheads(position, arrowheads))
            return null;
        // Within a leader's reach of the nearest arrowhead the position is acceptable.
        var reach = arrowheads.Where(tip => tip != null && tip.Length >= 2)
            .Min(tip => System.Math.Sqrt(Square(position[0] - tip[0]) + Square(position[1] - tip[1])));
        if (reach <= maxLeaderMetres)
            return null;
        return new[] { (p1[0] + p2[0]) / 2.0, (p1[1] + p2[1]) / 2.0 };
    }

    /// <summary>
    /// Where a note with a single arrowhead goes when its leader is longer than
    /// <paramref name="maxLeaderMetres"/>: along the same direction from its arrowhead, at a
    /// shortened distance; null when the note has no single arrowhead or its leader is short enough.
    /// </summary>
    public static double[] NearItsArrowheadPosition(double[] position, System.Collections.Generic.IReadOnlyList<double[]> arrowheads, double[] textBox, double maxLeaderMetres)
    {
        if (position == null || position.Length < 2 || arrowheads == null || arrowheads.Count != 1)
            return null;
        var tip = arrowheads[0];
        if (tip == null || tip.Length < 2)
            return null;

        var dx = position[0] - tip[0];
        var dy = position[1] - tip[1];
        var leader = System.Math.Sqrt(Square(dx) + Square(dy));
        // The 1e-9 floor keeps the division below from running on a position that sits on the
        // arrowhead itself.
        if (leader <= maxLeaderMetres || leader <= 1e-9)
            return null;

        // The note keeps its direction and ends 10 mm plus half its own diagonal from the
        // arrowhead, never beyond the longest leader allowed.
        var leaderReach = System.Math.Min(maxLeaderMetres, 0.010 + HalfDiagonal(textBox));
        return new[] { tip[0] + dx / leader * leaderReach, tip[1] + dy / leader * leaderReach };
    }

    /// <summary>Half a figure's diagonal, what has to be left clear of its arrowhead's leader.</summary>
    private static double HalfDiagonal(double[] box)
    {
        if (box is { Length: >= 4 })
            return System.Math.Sqrt(Square(box[2] - box[0]) + Square(box[3] - box[1])) / 2.0;
        return AnnotationLaneSolver.DefaultTextHeightMetres / 2.0;
    }

    private static double Square(double value) => value * value;

    /// <summary>
    /// Alternative figure positions that put a crammed-between-arrowheads figure wholly OUTSIDE
    /// the span between them, on either side along whichever axis the span runs, with a
    /// fixed sheet-paper clearance. Empty when the figure is not crammed. Otherwise the
    /// candidates whose footprint (as big as <paramref name="textBox"/>) stays on the sheet by at
    /// least <paramref name="clearanceMetres"/>, never clamped; where neither does, the first side alone.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<double[]> OutsideArrowPositions(
        double[] textBox,
        System.Collections.Generic.IReadOnlyList<double[]> arrowheads,
        double[] currentPosition,
        double sheetWidth,
        double sheetHeight,
        double clearanceMetres = OutsideTextClearanceMetres)
    {
        var empty = System.Array.Empty<double[]>();
        // The cram test runs first and checks the same inputs, so the checks after it only repeat
        // its guards.
        if (!TextIsCrammedBetweenArrowheads(textBox, arrowheads)
            || textBox == null || textBox.Length < 4
            || arrowheads == null || arrowheads.Count < 2
            || currentPosition == null || currentPosition.Length < 2)
            return empty;
        var p1 = arrowheads[0];
        var p2 = arrowheads[1];
        // The span runs along X when its horizontal extent is at least its vertical one; a
        // diagonal span at exactly 45° counts as running along X.
        var alongX = System.Math.Abs(p1[0] - p2[0]) >= System.Math.Abs(p1[1] - p2[1]);
        var halfWidth = (textBox[2] - textBox[0]) / 2.0;
        var halfHeight = (textBox[3] - textBox[1]) / 2.0;
        if (alongX)
        {
            // The figure's centre goes half its width plus the clearance past the outer arrowhead,
            // so its near edge sits exactly the clearance away from it.
            var high = System.Math.Max(p1[0], p2[0]) + halfWidth + clearanceMetres;
            var low = System.Math.Min(p1[0], p2[0]) - halfWidth - clearanceMetres;
            // The high side is passed first, so it is the side offered alone when neither fits on
            // the sheet.
            return SidesOnThePaper(
                (new[] { high, currentPosition[1] }, high + halfWidth <= sheetWidth - clearanceMetres),
                (new[] { low, currentPosition[1] }, low - halfWidth >= clearanceMetres));
        }

        var highY = System.Math.Max(p1[1], p2[1]) + halfHeight + clearanceMetres;
        var lowY = System.Math.Min(p1[1], p2[1]) - halfHeight - clearanceMetres;
        return SidesOnThePaper(
            (new[] { currentPosition[0], highY }, highY + halfHeight <= sheetHeight - clearanceMetres),
            (new[] { currentPosition[0], lowY }, lowY - halfHeight >= clearanceMetres));
    }

    /// <summary>The sides that fit on the paper, in order; the preferred side alone if neither fits.</summary>
    private static System.Collections.Generic.IReadOnlyList<double[]> SidesOnThePaper(
        (double[] Position, bool Fits) preferred, (double[] Position, bool Fits) other)
    {
        // Fitting sides keep their given order, so the high side comes first whenever both fit.
        var left = new[] { preferred, other }.Where(side => side.Fits).Select(side => side.Position).ToList();
        // Where neither side fits, the preferred side is still offered rather than clamped
        // onto the paper edge.
        return left.Count > 0 ? left : new[] { preferred.Position };
    }

    public static bool PositionLiesBetweenArrowheads(double[] position, System.Collections.Generic.IReadOnlyList<double[]> arrowheads, double maximumPerpendicularDistance = 0.006)
    {
        if (position == null || position.Length < 2 || arrowheads == null || arrowheads.Count < 2)
            return false;
        for (var i = 0; i < arrowheads.Count - 1; i++)
        {
            var p1 = arrowheads[i];
            if (p1 == null || p1.Length < 2)
                continue;
            for (var j = i + 1; j < arrowheads.Count; j++)
            {
                var p2 = arrowheads[j];
                if (p2 == null || p2.Length < 2)
                    continue;
                var dx = p2[0] - p1[0];
                var dy = p2[1] - p1[1];
                var lengthSquared = dx * dx + dy * dy;
                // Coincident arrowheads give no direction and would divide by zero in the
                // projection, so the pair is skipped.
                if (lengthSquared <= 1e-12)
                    continue;
                var relX = position[0] - p1[0];
                var relY = position[1] - p1[1];
                var projection = (relX * dx + relY * dy) / lengthSquared;
                // A projection outside 0 to 1 means the foot of the perpendicular falls beyond one
                // of the arrowheads, so that pair does not enclose the position.
                if (projection < 0 || projection > 1)
                    continue;
                // The cross product over the segment length gives the distance from the line; the
                // default allows up to 6 mm either side.
                var perpendicular = System.Math.Abs(relX * dy - relY * dx) / System.Math.Sqrt(lengthSquared);
                if (perpendicular <= maximumPerpendicularDistance)
                    return true;
            }
        }
        return false;
    }

    private static double CharHeight(SolidDims.IAnnotation annotation)
    {
        try
        {
            // Only the first text format is read; a missing format or a height of zero or less
            // falls back to the default.
            if (annotation.GetTextFormat(0) is SolidDims.ITextFormat format && format.CharHeight > 0)
                return format.CharHeight;
        }
        catch
        {
        }
        return DimensionTextMetrics.DefaultCharHeightMetres;
    }

    /// <summary>
    /// What the annotation reads. The caller's display dimension is preferred when given;
    /// otherwise the text comes from the annotation's own dimension, tolerance, datum or note.
    /// </summary>
    private static string ReadText(SolidDims.IAnnotation annotation, SolidDims.IDisplayDimension displayDimension)
    {
        // A caller's display dimension wins over whatever the annotation itself resolves to.
        if (displayDimension != null)
            return DimensionText(displayDimension);
        object specific;
        try
        {
            specific = annotation.GetSpecificAnnotation();
        }
        catch
        {
            return null;
        }

        try
        {
            return specific switch
            {
                SolidDims.IDisplayDimension dimension => DimensionText(dimension),
                SolidDims.IGtol gtol => GtolText(gtol),
                SolidDims.IDatumTag datum => datum.GetLabel(),
                SolidDims.INote note => note.GetText(),
                _ => null,
            };
        }
        catch
        {
            return null;
        }
    }

    private static string DimensionText(SolidDims.IDisplayDimension dimension)
    {
        try
        {
            // Only the first text part is read here, trimmed of surrounding space.
            return dimension.GetText(0)?.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static string GtolText(SolidDims.IGtol gtol)
    {
        var parts = new List<string>();
        for (var index = 0; index < gtol.GetTextCount(); index++)
        {
            var part = gtol.GetTextAtIndex(index)?.Trim();
            if (!string.IsNullOrWhiteSpace(part))
                parts.Add(part);
        }

        // Blank parts are dropped, and a tolerance with no text at all gives null rather than an
        // empty string.
        return parts.Count > 0 ? string.Join(" ", parts) : null;
    }

    public sealed record PrintedExtent(double[] BoxM, double CharHeightM, IReadOnlyList<TextFootprint> Cells);

    /// <summary>
    /// The cell of one glyph, on its own reference position when that can be read and yields a
    /// cell; otherwise the cells for both reference positions.
    /// </summary>
    private static IEnumerable<TextFootprint> AnchoredCells(SolidDims.IDisplayData data, int index, double x, double y, double width, double cellHeight, double angle, double inkFloor)
    {
        var reference = Vellafen.Drawings.Contracts.ComRead.Attempt(
            "IDisplayData.GetTextRefPositionAtIndex",
            () => data.GetTextRefPositionAtIndex(index));
        if (reference.IsMeasured)
        {
            var cell = TextFootprint.Cell(x, y, angle, width, cellHeight, reference.ValueOr(0), inkFloor);
            if (cell.HasValue)
                return new[] { cell.Value };
        }

        // When the reference position cannot be read, or gives no cell, both reference values 1
        // and 0 are tried and every cell that results is kept, so the extent covers either
        // reading.
        return new[] { 1, 0 }.Select(either => TextFootprint.Cell(x, y, angle, width, cellHeight, either, inkFloor)).OfType<TextFootprint>();
    }

    /// <summary>
    /// The drawn width of one glyph's text, from its box width when SW reports one, else estimated
    /// as 0.65 × (glyph count, at least one) × char height; and its box height when the text sits
    /// in a box style, else 0.
    /// </summary>
    private static (double Width, double InkFloor) DrawnExtent(SolidDims.IDisplayData data, int index, double charHeight, string text)
    {
        var measuredWidth = Vellafen.Drawings.Contracts.ComRead.Attempt(
            "IDisplayData.GetTextInBoxWidthAtIndex",
            () => data.GetTextInBoxWidthAtIndex(index)).ValueOr(0.0);
        // A width of zero or less, or an unreadable one, falls back to the estimate; three glyphs
        // at 0.0035 m give 3 × 0.0035 × 0.65 ≈ 0.0068 m, and empty text still counts as one glyph.
        var width = measuredWidth <= 0
            ? System.Math.Max(1, DimensionTextMetrics.GlyphCount(text)) * charHeight * 0.65
            : measuredWidth;
        var autoWrapped = Vellafen.Drawings.Contracts.ComRead.Attempt(
            "IDisplayData.GetTextInBoxStyleAtIndex",
            () => data.GetTextInBoxStyleAtIndex(index)).ValueOr(0) != 0;
        // The box height is only asked for when a box style is reported; otherwise the ink floor
        // stays 0.
        var inkFloor = autoWrapped
            ? Vellafen.Drawings.Contracts.ComRead.Attempt(
                "IDisplayData.GetTextInBoxHeightAtIndex",
                () => data.GetTextInBoxHeightAtIndex(index)).ValueOr(0.0)
            : 0;
        return (width, inkFloor);
    }

    /// <summary>
    /// The rotation of the annotation's first text, in degrees; null when it cannot be read.
    /// </summary>
    public static double? TextAngleDegrees(SolidDims.IAnnotation annotation)
    {
        if (annotation == null)
            return null;
        try
        {
            if (annotation.GetDisplayData() is not SolidDims.IDisplayData data || data.GetTextCount() < 1)
                return null;
            // The angle is read in radians and converted, so 1.5708 comes back as about 90
            // degrees.
            return data.GetTextAngleAtIndex(0) * 180.0 / System.Math.PI;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The displayed text as it appears on the sheet, every non-blank part joined in display order.
    /// </summary>
    public static string DisplayText(SolidDims.IAnnotation annotation)
    {
        if (annotation == null)
            return null;
        try
        {
            if (annotation.GetDisplayData() is not SolidDims.IDisplayData data)
                return null;
            var parts = new List<string>();
            for (var index = 0; index < data.GetTextCount(); index++)
            {
                var part = data.GetTextAtIndex(index)?.Trim();
                if (!string.IsNullOrWhiteSpace(part))
                    parts.Add(part);
            }

            return parts.Count > 0 ? string.Join(" ", parts) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The feature a dimension measures, as the mean of its arrowheads; null when it has none.
    /// </summary>
    public static double[] FeatureAnchor(SolidDims.IAnnotation annotation)
    {
        return AnchorOf(Arrowheads(annotation));
    }

    public static double[] AnchorOf(IReadOnlyList<double[]> arrowheads)
    {
        // Every arrowhead weighs the same; two tips at (0,0) and (0.04,0) give an anchor of
        // (0.02,0).
        return arrowheads.Count == 0
            ? null
            : new[] { arrowheads.Average(tip => tip[0]), arrowheads.Average(tip => tip[1]) };
    }

    /// <summary>
    /// The feature a dimension claims, from its own witness geometry: where its lines stop being
    /// dimension lines.
    /// </summary>
    public static IReadOnlyList<double[]> FeatureOrigins(SolidDims.IAnnotation annotation)
    {
        return ExtensionLines.FeatureOrigins(Arrowheads(annotation), DisplayLines(annotation));
    }

    /// <summary>
    /// The drawn geometry of a dimension witness with its printed text cells, or null when the
    /// annotation is no dimension, cannot be asked, or has no span.
    /// </summary>
    public static MeasuredSpan SpanOf(SolidDims.IAnnotation annotation)
    {
        int type;
        try
        {
            if (annotation?.GetSpecificAnnotation() is not SolidDims.IDisplayDimension dimension)
                return null;
            type = dimension.Type2;
        }
        catch
        {
            return null;
        }

        var span = ExtensionLines.SpanOf(
            ArrowheadsAsRead(annotation), DisplayLines(annotation),
            type == (int)SolidConst.swDimensionType_e.swAngularDimension);
        // The span carries the printed text cells, so the whole footprint is measured.
        return span is null
            ? null
            : span with { Text = PrintedExtentOf(annotation)?.Cells ?? Array.Empty<TextFootprint>() };
    }

    public static List<double[]> Arrowheads(SolidDims.IAnnotation annotation)
    {
        // Only X and Y are kept, so callers get two-element points whatever length the display
        // data returned.
        return ArrowheadsAsRead(annotation).Select(read => new[] { read[0], read[1] }).ToList();
    }

    private static List<double[]> ArrowheadsAsRead(SolidDims.IAnnotation annotation)
    {
        var tips = new List<double[]>();
        if (annotation == null)
            return tips;
        try
        {
            if (annotation.GetDisplayData() is not SolidDims.IDisplayData data)
                return tips;
            var count = data.GetArrowHeadCount();
            // At most four arrowheads are read, however many the display data reports.
            for (var i = 0; i < count && i < 4; i++)
            {
                // Points shorter than two values are dropped, so every returned tip has at least X
                // and Y.
                if (data.GetArrowHeadAtIndex2(i) is double[] point && point.Length >= 2)
                    tips.Add(point);
            }
        }
        catch
        {
        }

        return tips;
    }
}
