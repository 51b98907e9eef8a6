namespace Vellafen.Drawings.Execution;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Runtime.InteropServices;
using Ddm = Vellafen.Drawings.Reference.Ddm;
using UnitConvert = Vellafen.FeatureEngine.Base.UnitConvert;

/// <summary>
/// Where SolidWorks put the tables a drawing carries, and how they are brought back onto the
/// sheet, seated in the corner planned for them and shrunk to fit it. A table that cannot be
/// fitted is left where it is, with a warning that says why.
/// </summary>
internal static class SheetTablePlacement
{
    /// <summary>
    /// The gap kept between a table and each paper edge when the sheet has no border to keep it
    /// inside.
    /// </summary>
    private static readonly double TableEdgeMarginMetres = Vellafen.Drawings.DrawingLayoutConstants.MinViewGapMetres;

    /// <summary>
    /// The phrase every warning about a table printing over something on the sheet carries, kept
    /// where the sentence is made.
    /// </summary>
    private const string PrintsOverWhatTheSheetCarries = "prints over a view, a dimension, the title block or another table";

    /// <summary>
    /// Whether a warning is the notice <see cref="LeftPrintingOver"/> writes when a table is left
    /// printing over something the sheet carries.
    /// </summary>
    /// <param name="warning">The recorded warning text, a notice or a failure.</param>
    /// <returns>Whether the notice is this module's own print-over notice.</returns>
    public static bool SaysItLeftATablePrintingOver(string warning) =>
        warning.Contains(PrintsOverWhatTheSheetCarries, StringComparison.Ordinal);

    /// <summary>
    /// A table's settled position corrected so it lands on the sheet — the position it is then
    /// written back to.
    /// </summary>
    internal readonly record struct Placement(
        double[] Position,
        /// <summary>Why it is being moved, or <c>null</c> when <see cref="Position"/> is where SolidWorks settled it.</summary>
        string? MoveReason);

    /// <summary>
    /// Where a table belongs: where SolidWorks placed it while it stays on the sheet, otherwise its
    /// preferred position brought onto the sheet.
    /// </summary>
    /// <param name="anchorType">The corner of the table its position is given for.</param>
    internal static Placement Resolve(bool anchored, double[] placed, double[] preferred, double width, double height,
        double sheetWidth, double sheetHeight,
        swBOMConfigurationAnchorType_e anchorType = swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_BottomLeft,
        double[]? border = null)
    {
        // A table SolidWorks settled fully on the sheet keeps its settled position, even if that
        // is not the preferred one. Only a table that runs off the sheet is moved, and then from
        // the preferred position, not from where it was.
        if (!RunsOffSheet(Box(placed, width, height, anchorType), sheetWidth, sheetHeight))
            return new Placement(placed, null);

        // The move reason says whether the sheet format's anchor put it off the sheet. KeepOnSheet
        // releases that anchor before moving the table, since an anchored table is held in place
        // by the format.
        return new Placement(
            OntoSheet(preferred, width, height, sheetWidth, sheetHeight, anchorType, border),
            anchored ? "the format anchored it off the sheet" : "it ran off the sheet");
    }

    /// <summary>
    /// Where a table belongs when it runs off the sheet: its preferred position pulled inside the
    /// border, or inside the usable paper where the sheet has no border.
    /// </summary>
    /// <param name="anchorType">The corner of the table its position is given for.</param>
    internal static double[] OntoSheet(double[] preferred, double width, double height,
        double sheetWidth, double sheetHeight,
        swBOMConfigurationAnchorType_e anchorType = swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_BottomLeft,
        double[]? border = null)
    {
        var box = Box(preferred, width, height, anchorType);
        // The preferred anchor point is first turned into a bottom-left box, then pulled inside
        // the border (or the paper when there is none), then turned back into an anchor point for
        // the same corner. That way the clamping works on one corner only, whatever the anchor
        // type.
        return AnchorOfBox(BottomLeftInside(box, width, height, border ?? Paper(sheetWidth, sheetHeight)), width, height, anchorType);
    }

    /// <summary>
    /// Pulls a table's bottom-left corner back so the whole box lies inside
    /// <paramref name="bounds"/> — the border when the sheet has one, otherwise the usable paper.
    /// </summary>
    private static double[] BottomLeftInside(double[] bottomLeft, double width, double height, double[] bounds)
    {
        // Clamping the left edge between the bounds' left and (right minus width) keeps the whole
        // box inside. The Math.Max makes a table wider than the bounds sit at the left bound, so
        // it overhangs to the right only, instead of throwing when min exceeds max. With bounds
        // 0.01..0.41 and width 0.5, the limit would be -0.09, so Math.Max lifts it to 0.01.
        double left = Math.Clamp(bottomLeft[0], bounds[0], Math.Max(bounds[0], bounds[2] - width));
        // Same rule vertically: a table taller than the bounds rests on the bottom bound and
        // overhangs upward only.
        double bottom = Math.Clamp(bottomLeft[1], bounds[1], Math.Max(bounds[1], bounds[3] - height));
        return new[] { left, bottom };
    }

    /// <summary>
    /// The bounding box, in metres, a table with this anchor corner and size occupies.
    /// </summary>
    internal static double[] Box(double[] anchor, double width, double height, swBOMConfigurationAnchorType_e anchorType)
        => TableAnchors.CornerOf(anchorType).BoxHanging(anchor, width, height);

    /// <summary>
    /// Where a table's footprint lies on the sheet, <b>as a fraction of the sheet either way</b>,
    /// or null where it cannot be measured.
    /// </summary>
    internal static double[]? FootprintNormalized(ITableAnnotation table, double[] anchor,
        double sheetWidth, double sheetHeight)
    {
        try
        {
            (double width, double height) = SizeOf(table);

            // Through the corner the table's own AnchorType says its anchor is at. A table with
            // no size or no corner has no footprint to record, so it gets none.
            if (width <= 0 || height <= 0
                || Ddm.DdmTables.CornerOf(((swBOMConfigurationAnchorType_e)table.AnchorType).ToString()) is not { } corner)
                return null;

            // The box comes from the corner the table itself reports, not from the anchor type a
            // caller would pass. This makes the footprint match how SolidWorks actually hangs the
            // table.
            return Normalized(corner.BoxHanging(anchor, width, height), sheetWidth, sheetHeight);
        }
        catch (COMException)
        {
            // Any COM failure while reading the size or anchor means no footprint at all. Callers
            // must treat null as "not measured", never as "empty".
            return null;
        }
    }

    /// <summary>
    /// A <c>[minX, minY, maxX, maxY]</c> box in metres, expressed as fractions of the sheet
    /// either way through <see cref="SheetGeometry"/>.
    /// </summary>
    internal static double[] Normalized(double[] box, double sheetWidth, double sheetHeight)
    {
        // A box is converted through its two opposite corners only. Min and max below rebuild a
        // proper [minX, minY, maxX, maxY] from them.
        double[] first = SheetGeometry.ToNormalized(box[0], box[1], sheetWidth, sheetHeight);
        double[] second = SheetGeometry.ToNormalized(box[2], box[3], sheetWidth, sheetHeight);

        // The two corners swap with the orientation, so the box is taken from both.
        return new[]
        {
            Math.Min(first[0], second[0]), Math.Min(first[1], second[1]),
            Math.Max(first[0], second[0]), Math.Max(first[1], second[1]),
        };
    }

    /// <summary>A table's footprint in metres — every column's width and every row's height.</summary>
    internal static (double Width, double Height) SizeOf(ITableAnnotation table)
        => (WidthOf(table), HeightOf(table));

    /// <summary>
    /// The width is the sum of every column's width, hidden ones included by TotalColumnCount. A
    /// table with no columns has width 0, which callers treat as having no size.
    /// </summary>
    internal static double WidthOf(ITableAnnotation table) =>
        Enumerable.Range(0, table.TotalColumnCount).Sum(table.GetColumnWidth);

    /// <summary>
    /// The height is the sum of every row's height. A table with no rows has height 0.
    /// </summary>
    internal static double HeightOf(ITableAnnotation table) =>
        Enumerable.Range(0, table.TotalRowCount).Sum(table.GetRowHeight);

    /// <summary>Whether a <c>[minX, minY, maxX, maxY]</c> box in metres lies outside the sheet.</summary>
    internal static bool RunsOffSheet(double[] box, double sheetWidth, double sheetHeight) =>
        box[0] < 0 || box[1] < 0 || box[2] > sheetWidth || box[3] > sheetHeight;

    /// <summary>Whether a <c>[minX, minY, maxX, maxY]</c> box in metres overlaps any of the given ones.</summary>
    internal static bool IntersectsAny(double[] box, IReadOnlyList<double[]>? obstacles)
    {
        // No obstacle list means nothing to print over.
        if (obstacles is null)
            return false;

        // Entries shorter than four values are skipped rather than indexed. The comparisons are
        // strict, so boxes that only touch along an edge do not count as overlapping.
        return obstacles.Any(obstacle => obstacle is { Length: >= 4 } &&
            box[0] < obstacle[2] && box[2] > obstacle[0] &&
            box[1] < obstacle[3] && box[3] > obstacle[1]);
    }

    /// <summary>
    /// Keeps a settled table on the sheet — inside the border when the sheet has one, otherwise
    /// inside the usable paper — and then fits it into its corner.
    /// </summary>
    internal static double[]? KeepOnSheet(ITableAnnotation table, string label, bool anchored, double[] preferred,
        double sheetWidth, double sheetHeight, swBOMConfigurationAnchorType_e anchorType, TableRoom room, List<string> warnings)
    {
        // Every call below is SolidWorks COM, so a failure on any one of them is recorded as a
        // warning rather than let escape.
        try
        {
            var annotation = table.GetAnnotation();
            // Without at least an x and a y, the table cannot be checked, so it is reported and
            // left untouched.
            if (annotation?.GetPosition() as double[] is not { Length: >= 2 } position)
            {
                warnings.Add($"{label}: its position could not be read, so it was not checked against the sheet edge");
                return null;
            }

            (double width, double height) = SizeOf(table);
            // The sheet border from the room is used as the bounds when pulling the table back on.
            // The off-sheet test itself is always against the paper's full size.
            Placement settled = Resolve(anchored, position, preferred, width, height, sheetWidth, sheetHeight, anchorType, room.Border);
            if (settled.MoveReason is not null)
            {
                // The anchor is released before SetPosition2, since the move is made to take an
                // anchored table off the format's anchor.
                if (anchored)
                    ReleaseAnchor(table, label, warnings);

                // The Z coordinate is 0. A false return means SolidWorks kept the table where it
                // was, and the warning says so.
                bool moved = annotation.SetPosition2(settled.Position[0], settled.Position[1], 0);
                warnings.Add(moved
                    ? $"{label} moved to [{settled.Position[0]:0.###},{settled.Position[1]:0.###}] because {settled.MoveReason}"
                    : $"{label}: {settled.MoveReason} and SolidWorks refused to move it");

                // The position it is fitted at has to be the one it ended at — which is the
                // argument it was moved to only where the move took.
                if (moved)
                    position = settled.Position;
            }

            // The fitting always starts from the box at the position the table really holds now,
            // whether or not it was moved.
            return FitIntoItsCorner(table, label, Box(position, width, height, anchorType), anchorType, room, sheetWidth, sheetHeight, warnings);
        }
        catch (COMException e)
        {
            // The table is left wherever it stood when the failure happened, which may be after a
            // move already went through.
            warnings.Add($"{label}: its placement could not be measured or repaired ({e.Message})");
            return null;
        }
    }

    /// <summary>
    /// Where a table is seated in a corner: the anchor corner it hangs from, the box it occupies
    /// and its anchor point there.
    /// </summary>
    internal readonly record struct CornerSeat(
        /// <summary>The anchor corner the table is left to hang from.</summary>
        swBOMConfigurationAnchorType_e AnchorType,
        /// <summary>The box the table occupies there, in metres.</summary>
        double[] Box,
        /// <summary>Its anchor there, in metres.</summary>
        double[] Anchor);

    /// <summary>The bottom-left corner of a table of the given size hanging from the given corner point.</summary>
    internal static double[] BottomLeftOf(string corner, double[] cornerMetres, double width, double height)
    {
        var box = TableAnchors.CornerOf(corner).BoxHanging(cornerMetres, width, height);
        // Only the bottom-left of the hanging box is kept. Width and height are added back by the
        // caller.
        return [box[0], box[1]];
    }

    /// <summary>
    /// Which corner a table of the given footprint is anchored at, the box it then occupies and
    /// where its anchor is, given the corner point it is asked to hang from — its bottom-left
    /// pulled inside the usable paper rectangle (<see cref="Paper"/>).
    /// </summary>
    internal static CornerSeat SeatAt(string corner, double[] desiredCornerMetres,
        double width, double height, double sheetWidth, double sheetHeight)
    {
        var anchorType = TableAnchors.Of(corner);
        // The desired point is first turned into a bottom-left corner for that corner's hanging,
        // clamped inside the margin-inset paper (not the border), and then turned back into the
        // anchor point.
        double[] seated = BottomLeftInside(BottomLeftOf(corner, desiredCornerMetres, width, height), width, height, Paper(sheetWidth, sheetHeight));
        return new CornerSeat(anchorType,
            [seated[0], seated[1], seated[0] + width, seated[1] + height],
            AnchorOfBox(seated, width, height, anchorType));
    }

    /// <summary>
    /// Seats a table in the corner planned for it no matter what stands there, and warns where it
    /// then prints over any of <paramref name="keepOuts"/>.
    /// </summary>
    /// <returns>The box the table was seated in, or null where it could not be placed.</returns>
    internal static double[]? SeatCornerAt(ITableAnnotation table, string label, string corner,
        double[] desiredCornerMetres, double sheetWidth, double sheetHeight, IReadOnlyList<double[]>? keepOuts, List<string> warnings)
    {
        // The table is seated even when its planned corner is occupied. An overlap only adds a
        // warning, and the box is still returned.
        double[]? box = SeatedAt(table, label, corner, desiredCornerMetres, sheetWidth, sheetHeight, warnings);
        if (box is not null && IntersectsAny(box, keepOuts))
            warnings.Add(LeftPrintingOver(label, box, "the corner planned for it"));

        return box;
    }

    /// <summary>
    /// Seats a table in the corner planned for it and shrinks it to fit that corner
    /// (<see cref="FitIntoItsCorner"/>).
    /// </summary>
    /// <returns>The box the table ended in, null where it could not be seated or fitted.</returns>
    internal static double[]? FitCornerAt(ITableAnnotation table, string label, string corner,
        double[] desiredCornerMetres, double sheetWidth, double sheetHeight, TableRoom room, List<string> warnings)
    {
        double[]? box = SeatedAt(table, label, corner, desiredCornerMetres, sheetWidth, sheetHeight, warnings);
        if (box is null)
            return null;

        try
        {
            // The anchor type here comes from the planned corner name, matching the AnchorType set
            // while seating.
            return FitIntoItsCorner(table, label, box, TableAnchors.Of(corner), room, sheetWidth, sheetHeight, warnings);
        }
        catch (COMException e)
        {
            warnings.Add($"{label}: it could not be fitted into the corner planned for it ({e.Message})");
            return null;
        }
    }

    /// <summary>
    /// The seating <see cref="SeatCornerAt"/> and <see cref="FitCornerAt"/> both start from: the
    /// table's anchor is released, it is hung from the planned corner and moved there.
    /// </summary>
    /// <returns>The box the table was seated in, or null where it could not be placed.</returns>
    private static double[]? SeatedAt(ITableAnnotation table, string label, string corner,
        double[] desiredCornerMetres, double sheetWidth, double sheetHeight, List<string> warnings)
    {
        try
        {
            if (table.GetAnnotation() is not { } annotation)
                return null;
            (double width, double height) = SizeOf(table);
            // A zero or negative size would make a zero-sized box, which could never be fitted or
            // checked, so the table is left at its insertion point.
            if (width <= 0 || height <= 0)
            {
                warnings.Add($"{label}: SolidWorks reported no size for it, so it was left where it was inserted");
                return null;
            }

            CornerSeat seat = SeatAt(corner, desiredCornerMetres, width, height, sheetWidth, sheetHeight);
            // The order matters. The anchor is released first, then the hanging corner is set,
            // then the position is written, so that SetPosition2 places the corner that was just
            // chosen.
            ReleaseAnchor(table, label, warnings);
            HangFrom(table, seat.AnchorType, label, warnings);
            bool seated = annotation.SetPosition2(seat.Anchor[0], seat.Anchor[1], 0);
            double[] box = seat.Box;
            warnings.Add(seated
                ? $"{label} seated at [{box[0]:0.###},{box[1]:0.###}]–[{box[2]:0.###},{box[3]:0.###}], the corner "
                    + "planned for it"
                : $"{label}: SolidWorks refused to move it into the corner planned for it");

            // The success message is recorded as a warning too. The box is returned only when the
            // move took.
            return seated ? box : null;
        }
        catch (COMException e)
        {
            warnings.Add($"{label}: it could not be seated in the corner planned for it ({e.Message})");
            return null;
        }
    }

    /// <summary>
    /// Shrinks a table that runs off the sheet, leaves the border or prints over something in its
    /// corner, as far as its text stays legible, and warns where even that does not make it fit.
    /// </summary>
    /// <returns>The box the table ends in.</returns>
    private static double[] FitIntoItsCorner(ITableAnnotation table, string label, double[] box,
        swBOMConfigurationAnchorType_e anchorType, TableRoom room, double sheetWidth, double sheetHeight, List<string> warnings)
    {
        bool runsOffSheet = RunsOffSheet(box, sheetWidth, sheetHeight);
        double[]? border = room.Border;
        bool departsCorner = border is not null && TableCornerFit.Leaves(box, border);
        // A table that stays on the sheet, keeps to its border and clears every obstacle is left
        // exactly as it is.
        if (!runsOffSheet && !departsCorner && !TableCornerFit.PrintsOver(box, room.Obstacles))
            return box;

        // The largest scale at which the table clears what is in its corner and stays inside the
        // border, or the usable paper where there is none.
        var corner = TableAnchors.CornerOf(anchorType);
        double[] paper = Paper(sheetWidth, sheetHeight);
        // The scale is the tighter of the two limits. Both scale the box about its anchor corner,
        // so the anchor stays put while the far sides pull in.
        double scale = Math.Min(
            TableCornerFit.ScaleThatClears(box, corner, room.Obstacles),
            TableCornerFit.ScaleThatStaysInside(box, corner, room.Border ?? paper));
        // Without a text format there is nothing to shrink the text with, so the table is reported
        // as it stands.
        TextFormat? format = table.GetTextFormat();
        if (format is null)
            return runsOffSheet ? LeftOffThePaper(label, box, warnings) : LeftOverlapping(label, box, "even at the smallest legible text", warnings);

        // The smallest scale is the one that brings the current character height down to the
        // smallest legible text height.
        double smallest = TableCornerFit.SmallestScale(format.CharHeight, room.SmallestTextMetres);
        // When that scale is 1 or more, Shrunk leaves the table at full size.
        if (scale >= smallest)
            return Shrunk(table, label, box, corner, scale, format, "so it fits the corner planned for it", warnings);

        // Even the smallest legible text still reaches off the paper.
        if (runsOffSheet && TableCornerFit.ScaleThatStaysInside(box, corner, paper) < smallest)
            return LeftOffThePaper(label, box, warnings);

        // The smallest legible shrink is applied only when it actually shrinks something, meaning
        // smallest is below 1. The table is then reported as still crossing the border rather than
        // as overlapping.
        if ((runsOffSheet || departsCorner) && smallest < 1)
            return LeftCrossingTheBorder(label, Shrunk(table, label, box, corner, smallest, format, "the smallest its text stays legible at", warnings), warnings);

        return LeftOverlapping(label, box, "even at the smallest legible text", warnings);
    }

    private static double[] Shrunk(ITableAnnotation table, string label, double[] box,
        Ddm.TableAnchorCorner corner, double scale, TextFormat format, string outcome, List<string> warnings)
    {
        // No table is ever grown: a scale of 1 or more leaves both size and text alone.
        if (scale >= 1)
            return box;

        // The scaled column widths and row heights are read before anything is written, so they
        // come from the unscaled table.
        var size = new Vellafen.Drawings.Contracts.TableSize
        {
            ColumnWidthsM = [.. Enumerable.Range(0, table.TotalColumnCount).Select(column => table.GetColumnWidth(column) * scale)],
            RowHeightsM = [.. Enumerable.Range(0, table.TotalRowCount).Select(row => table.GetRowHeight(row) * scale)],
        };
        // This changes the format object that was read. If SetTextFormat refuses, the box is
        // reported unchanged and no column or row size is written.
        format.CharHeight *= scale;
        if (!table.SetTextFormat(false, format))
            return LeftOverlapping(label, box, "and SolidWorks would not make its text smaller", warnings);

        TableSizeWriter.Apply(table, size);
        warnings.Add($"{label} shrunk to {scale:0.##} of its size, its text to "
            + $"{UnitConvert.MetersToMm(format.CharHeight):0.##} mm, {outcome}");
        // The returned box is the scaled box about its anchor corner, computed rather than read
        // back from SolidWorks.
        return TableCornerFit.Scaled(box, corner, scale);
    }

    private static double[] LeftCrossingTheBorder(string label, double[] box, List<string> warnings)
    {
        warnings.Add($"{label} at [{box[0]:0.###},{box[1]:0.###}]–[{box[2]:0.###},{box[3]:0.###}] crosses the border even at "
            + $"the smallest legible text — it is left in the corner its standard puts it in, so draw it on a larger sheet before releasing");
        return box;
    }

    /// <summary>
    /// The usable rectangle a table is kept inside where the sheet has no border: a fixed gap,
    /// <see cref="TableEdgeMarginMetres"/>, in from each paper edge.
    /// </summary>
    private static double[] Paper(double sheetWidth, double sheetHeight) =>
        [TableEdgeMarginMetres, TableEdgeMarginMetres, sheetWidth - TableEdgeMarginMetres, sheetHeight - TableEdgeMarginMetres];

    private static double[] LeftOffThePaper(string label, double[] box, List<string> warnings)
    {
        warnings.Add($"{label} at [{box[0]:0.###},{box[1]:0.###}]–[{box[2]:0.###},{box[3]:0.###}] runs off the paper even at "
            + $"the smallest legible text — it is left in the corner its standard puts it in, so draw it on a larger sheet before releasing");
        return box;
    }

    private static double[] LeftOverlapping(string label, double[] box, string why, List<string> warnings)
    {
        warnings.Add(LeftPrintingOver(label, box, "the corner its standard puts it in", why));
        return box;
    }

    /// <summary>
    /// The warning left for a table that prints over something the sheet carries.
    /// </summary>
    internal static string LeftPrintingOver(string label, double[] box, string corner, string? why = null) =>
        $"{label} at [{box[0]:0.###},{box[1]:0.###}]–[{box[2]:0.###},{box[3]:0.###}] {PrintsOverWhatTheSheetCarries}{(why is null ? "" : " " + why)} "
        + $"— it is left in {corner}, so drag it clear before releasing";

    /// <summary>
    /// Sets the corner the table's anchor hangs from through the table's own <c>AnchorType</c>
    /// property; where SolidWorks refuses, a warning is recorded.
    /// </summary>
    private static void HangFrom(ITableAnnotation table, swBOMConfigurationAnchorType_e anchorType, string label, List<string> warnings)
    {
        try
        {
            // The AnchorType property takes the enum's integer value.
            table.AnchorType = (int)anchorType;
        }
        catch (COMException e)
        {
            warnings.Add($"{label}: its anchor corner could not be set to {TableAnchors.NameOf(anchorType)} ({e.Message}), "
                + "so it may sit off the corner planned for it");
        }
    }

    private static void ReleaseAnchor(ITableAnnotation table, string label, List<string> warnings)
    {
        try
        {
            table.Anchored = false;
        }
        catch (COMException e)
        {
            warnings.Add($"{label}: the sheet-format anchor could not be released ({e.Message})");
        }
    }

    /// <summary>
    /// The anchor point of a table whose position is given in sheet coordinates, its bottom-left
    /// corner clamped onto the sheet (<see cref="CornerFor"/>).
    /// </summary>
    internal static double[] AnchorFor(double[] position, double sheetWidth, double sheetHeight, double[] size, swBOMConfigurationAnchorType_e anchorType)
        => AnchorOfBox(CornerFor(position, sheetWidth, sheetHeight, size), size[0], size[1], anchorType);

    /// <summary>
    /// The bottom-left corner, in metres, of a table whose position is given in sheet coordinates,
    /// clamped so a table of the given size stays on the sheet.
    /// </summary>
    internal static double[] CornerFor(double[] position, double sheetWidth, double sheetHeight, double[] size)
    {
        (double x, double y) = SheetGeometry.ToSheetMetres(position, sheetWidth, sheetHeight);
        // Same overhang rule as the border clamp. A table larger than the sheet rests at 0 instead
        // of Clamp throwing when its limit goes negative.
        return [Math.Clamp(x, 0, Math.Max(0, sheetWidth - size[0])), Math.Clamp(y, 0, Math.Max(0, sheetHeight - size[1]))];
    }

    /// <summary>
    /// The anchor point of a table with the given bottom-left corner and size, for the corner its
    /// <paramref name="anchorType"/> names.
    /// </summary>
    internal static double[] AnchorOfBox(double[] bottomLeft, double width, double height, swBOMConfigurationAnchorType_e anchorType) =>
        TableAnchors.CornerOf(anchorType).AnchorOf(bottomLeft, width, height);
}
