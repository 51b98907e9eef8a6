using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa.Gates;
using Contracts = Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// Re-seats the BOM and revision tables that ended up somewhere the sheet's geometry forbids. A table with a home corner goes
/// back to the seat its plan asked for. Any other table goes to the nearest free seat inside the border.
/// </summary>
internal static class TableSeats
{
    /// <summary>
    /// What has to clear the seat. The title block counts here like any other marking, through the format regions.
    /// </summary>
    private sealed record Room(Execution.SheetFormatCatalog.Zone Border, IReadOnlyList<double[]> Taken, double StandoffX, double StandoffY)
    {
        /// <summary>True when the box neither leaves the border nor comes within the standoff of anything else.</summary>
        public bool Seats(double[] box) =>
            box[0] >= Border.Left && box[2] <= Border.Right && box[1] >= Border.Bottom && box[3] <= Border.Top &&
            Taken.All(taken =>
                box[2] + StandoffX <= taken[0] || taken[2] + StandoffX <= box[0] ||
                box[3] + StandoffY <= taken[1] || taken[3] + StandoffY <= box[1]);
    }

    /// <summary>The finding codes that put a table off its home.</summary>
    private static readonly IReadOnlySet<string> TableFindings = new HashSet<string>(StringComparer.Ordinal)
    {
        "table_outside_safe_area", "bom_overlaps_title_block", "view_overlaps_table",
    }.ToReadOnlySet();

    /// <summary>
    /// Works out the re-seating that the table findings call for. The clearance is a fixed 4 mm, converted to the sheet's
    /// fraction on each axis.
    /// </summary>
    public static IReadOnlyList<ReadabilityRepair> Plan(
        Contracts.DrawingLayoutSnapshot sheet,
        Contracts.DrawingPlan plan,
        ReadabilityWorkList toRepair)
    {
        // Several findings can name the same table, so the types are gathered into a set,
        // case-insensitively, and each table is re-seated at most once. Findings with no table
        // type drop out here.
        var listed = sheet.Issues
            .Where(issue => TableFindings.Contains(issue.Code) && toRepair.Lists(issue))
            .Select(issue => issue.TableType)
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The standoff and travel both divide or multiply by the sheet size in metres, so a sheet
        // with no positive width and height yields no repairs.
        if (listed.Count == 0 || sheet.Sheet is not { WidthMetres: > 0, HeightMetres: > 0 })
        {
            return Array.Empty<ReadabilityRepair>();
        }

        var resolved = Execution.DrawableAreaResolver.Resolve(sheet, plan);
        // Without a resolved border there is nothing to seat against, so nothing is proposed.
        if (Execution.LayoutIssueDetector.BorderOf(resolved) is not { } border)
        {
            return Array.Empty<ReadabilityRepair>();
        }

        var repairs = new List<ReadabilityRepair>();
        // Tables marked anchored are left where they are, even when a finding names their type.
        foreach (var table in sheet.Tables.Where(table => listed.Contains(table.Type) && table.Anchored != true))
        {
            // Boxes are read as left, bottom, right, top in sheet fractions, so anything shorter
            // than four values is skipped.
            if (table.Extent is not { Length: >= 4 } extent)
            {
                continue;
            }

            // The 4 mm standoff becomes a fraction per axis, so on a sheet 0.42 m wide it is 0.004
            // / 0.42, about 0.0095 of the width.
            var room = new Room(
                border,
                Taken(sheet, table, resolved.FormatRegions).ToList(),
                0.004 / sheet.Sheet.WidthMetres,
                0.004 / sheet.Sheet.HeightMetres);
            // A table with a home corner never falls back to a free seat: if its home is blocked,
            // it gets no repair.
            var seat = TableHome.HasOne(table)
                ? Home(table, plan, extent, room)
                : FreeSeatNearest(extent, room, sheet.Sheet);
            // A seat within the overlap tolerance of where the table already sits is dropped, so a
            // table that is already in place is not moved again.
            if (seat is not null && Travel(extent, seat, sheet.Sheet) > CheckOptions.Default.OverlapToleranceM)
            {
                repairs.Add(new ReadabilityRepair(
                    new Contracts.DrawingEditRequest
                    {
                        Tool = "move_drawing_table",
                        Mode = "auto_refine",
                        TableType = table.Type,
                        Position = [seat[0], seat[1]],
                        Reason = $"seat the {table.Type} table inside the border, clear of the title block and everything placed",
                    },
                    $"the {table.Type} table crosses the border, the title block or something placed on the sheet"));
            }
        }

        return repairs;
    }

    /// <summary>
    /// The seat the task asked for, that is, the corner it anchored the table at. It is used only when that seat clears the room.
    /// </summary>
    private static double[]? Home(Contracts.TableLayoutInfo table, Contracts.DrawingPlan? plan, double[] extent, Room room)
    {
        var wanted = TableHome.SeatOf(table, plan, room.Border, extent);
        return room.Seats(wanted) ? wanted : null;
    }

    /// <summary>
    /// The nearest seat over the whole border, for a table with no corner to answer to. The candidates are the exact edges of
    /// the border and of every taken box, so each distance is measured from a place where the table can really sit.
    /// </summary>
    private static double[]? FreeSeatNearest(double[] extent, Room room, Contracts.SheetLayoutInfo sheet)
    {
        // When no candidate clears the room, this gives null and the table is left as it is.
        return Seats(extent, room)
            .Where(room.Seats)
            .OrderBy(candidate => Travel(extent, candidate, sheet))
            .FirstOrDefault();
    }

    /// <summary>
    /// Every left is paired with every bottom, so n taken boxes give up to (3 + 2n)² candidates.
    /// </summary>
    private static IEnumerable<double[]> Seats(double[] extent, Room room)
    {
        var width = extent[2] - extent[0];
        var height = extent[3] - extent[1];
        // The current left is kept as a candidate, so a purely vertical move can win. Each taken
        // box offers the spots just past its left and right edges, the standoff away.
        var lefts = new[] { extent[0], room.Border.Left, room.Border.Right - width }
            .Concat(room.Taken.SelectMany(box => new[] { box[0] - width - room.StandoffX, box[2] + room.StandoffX }))
            .Distinct()
            .ToList();
        var bottoms = new[] { extent[1], room.Border.Bottom, room.Border.Top - height }
            .Concat(room.Taken.SelectMany(box => new[] { box[1] - height - room.StandoffY, box[3] + room.StandoffY }))
            .Distinct()
            .ToList();
        return lefts.SelectMany(left => bottoms.Select(bottom => new[] { left, bottom, left + width, bottom + height }));
    }

    /// <summary>
    /// Everything the table must not touch. The other tables are included as well, which is how the revision table and the
    /// BOM hold each other apart.
    /// </summary>
    private static IEnumerable<double[]> Taken(Contracts.DrawingLayoutSnapshot sheet, Contracts.TableLayoutInfo table, IReadOnlyList<double[]> formatRegions) =>
        sheet.Views.Select(view => view.AnnotatedOutline ?? view.Outline)
            .Concat(sheet.Tables.Where(other => !ReferenceEquals(other, table)).Select(other => other.Extent))
            .Concat(sheet.Notes.Where(note => note.IsSheetFormatNote != true).Select(note => note.Extent))
            .Concat(sheet.Dimensions.Select(dimension => dimension.TextBox))
            .Concat(sheet.Symbols.Select(symbol => symbol.Box))
            .Concat(formatRegions)
            .OfType<double[]>()
            .Where(box => box.Length >= 4);

    /// <summary>
    /// Fractions are scaled back to metres per axis so that distances on a non-square sheet are
    /// compared fairly. For example, a 0.1 shift on a 0.42 m × 0.297 m sheet is 42 mm horizontally
    /// but 29.7 mm vertically.
    /// </summary>
    private static double Travel(double[] from, double[] to, Contracts.SheetLayoutInfo sheet) =>
        Math.Sqrt(Math.Pow((to[0] - from[0]) * sheet.WidthMetres, 2) + Math.Pow((to[1] - from[1]) * sheet.HeightMetres, 2));
}
