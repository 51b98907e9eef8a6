using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference.Ddm;
using Contracts = Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// Where a table's box has to land for the corner it was planted on. This is the rule TableSeats uses to re-seat the table.
/// </summary>
internal static class TableHome
{
    private const double Half = 0.5;

    /// <summary>True for the tables that have a home corner: the BOM and the revision table.</summary>
    public static bool HasOne(Contracts.TableLayoutInfo table) =>
        DrawingTableKinds.Is(table.Type, "bom") || DrawingTableKinds.Is(table.Type, "revision");

    /// <summary>
    /// The box that a table's seat puts it in. It uses the planned anchor corner and the position the plan chose for it. Without
    /// a plan, it uses the border corner nearest the table. The result is kept inside the border.
    /// </summary>
    public static double[] SeatOf(Contracts.TableLayoutInfo table, Contracts.DrawingPlan? plan, Execution.SheetFormatCatalog.Zone border, double[] extent)
    {
        var width = extent[2] - extent[0];
        var height = extent[3] - extent[1];
        // A plan that names no corner falls back to the corner nearest the table's centre, with no
        // planned position.
        var (corner, free) = Planned(table, plan) ?? Nearest(border, extent);
        // With no planned position, the box hangs from the border corner itself.
        return Inside(border, corner.BoxHanging(free ?? CornerOf(border, corner), width, height));
    }

    /// <summary>
    /// The corner and position that the plan asked for. The BOM's come from the plan's BOM, every other table's from the
    /// plan's revision table. The result is null when the plan names no corner.
    /// </summary>
    private static (TableAnchorCorner Anchor, double[]? Seat)? Planned(Contracts.TableLayoutInfo table, Contracts.DrawingPlan? plan)
    {
        // Any table that is not the BOM reads the plan's revision-table settings.
        var (anchorType, seat) = DrawingTableKinds.Is(table.Type, "bom")
            ? (plan?.Bom?.AnchorType, plan?.Bom?.NormalizedPosition)
            : (plan?.RevisionTable?.AnchorType, plan?.RevisionTable?.NormalizedPosition);
        // The planned position is only kept if it is supplied as a point. Otherwise it is null and
        // the corner point is used.
        return DdmTables.CornerOf(anchorType) is { } corner ? (corner, Contracts.Supplied.Point(seat)) : null;
    }

    /// <summary>The border corner nearest the table's own centre, with no planned position.</summary>
    private static (TableAnchorCorner Anchor, double[]? Seat) Nearest(Execution.SheetFormatCatalog.Zone border, double[] extent) =>
        (new TableAnchorCorner((extent[0] + extent[2]) * Half > (border.Left + border.Right) * Half,
                           (extent[1] + extent[3]) * Half > (border.Bottom + border.Top) * Half),
         null);

    /// <summary>The corner point that a table anchored at that corner is measured from.</summary>
    private static double[] CornerOf(Execution.SheetFormatCatalog.Zone border, TableAnchorCorner corner) =>
        [corner.Right ? border.Right : border.Left, corner.Top ? border.Top : border.Bottom];

    /// <summary>The box, moved back inside the border wherever it sticks out.</summary>
    private static double[] Inside(Execution.SheetFormatCatalog.Zone border, double[] box)
    {
        // The Max keeps the clamp range valid when the box is wider than the border. In that case
        // the box is pinned to the left edge and still sticks out on the right.
        var left = Math.Clamp(box[0], border.Left, Math.Max(border.Left, border.Right - (box[2] - box[0])));
        var bottom = Math.Clamp(box[1], border.Bottom, Math.Max(border.Bottom, border.Top - (box[3] - box[1])));
        // Width and height are preserved, so only the box's position changes.
        return [left, bottom, left + box[2] - box[0], bottom + box[3] - box[1]];
    }
}
