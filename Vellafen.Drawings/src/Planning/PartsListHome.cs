/*
 * Settles which sheet corner a parts list is held at, and moves a reference table's anchor to that
 * corner. Of tries the centre of the list on the reference drawing first, then a learned
 * normalized position, then bottom-left. BoxOf gives the table's box as fractions of the sheet,
 * and both the centre and the re-anchor paths use it.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Planning;

public static class PartsListHome
{
    private const double Half = 0.5;

    public static PartsListCorner Of(ReferenceSheet? reference, TableGenerationHint? learned)
    {
        var drawnOn = DrawnOn(reference);
        // The null-coalescing chain tries each source in turn. A list found on the reference wins
        // over the learned hint, and BottomLeft is used when neither gives a point with at least
        // two coordinates.
        return InTheQuadrantOf(drawnOn)
            ?? InTheQuadrantOf(Supplied.Point(learned?.NormalizedPosition))
            ?? PartsListCorner.BottomLeft;
    }

    // Where the lowest-numbered sheet that carries a list draws it.
    private static double[]? DrawnOn(ReferenceSheet? reference)
    {
        var sheet = reference?.Layout is { } layout
            ? (from r in layout.Sheets where r.Bom is not null orderby r.Number select r).FirstOrDefault()
            : null;
        return sheet?.Bom is { } bom ? CentreOf(bom, sheet.WidthMm, sheet.HeightMm) : null;
    }

    public static ReferenceTable HeldAt(ReferenceTable bom, PartsListCorner home, double sheetWidthMm, double sheetHeightMm)
    {
        double[]? box = BoxOf(bom, sheetWidthMm, sheetHeightMm);
        // With no box, or a box of zero or negative width or height, the table comes back
        // unchanged. Otherwise the home corner computes a new anchor for the same box, from its
        // first corner and its width and height; box [0.6,0.1,0.9,0.3] gives origin [0.6,0.1] and
        // a 0.3 by 0.2 block.
        return box is not null && box[2] > box[0] && box[3] > box[1]
            ? bom with
            {
                AnchorType = home.AnchorType,
                Anchor = home.Corner.AnchorOf(new[] { box[0], box[1] }, box[2] - box[0], box[3] - box[1]),
            }
            : bom;
    }

    private static double[]? CentreOf(ReferenceTable bom, double sheetWidthMm, double sheetHeightMm)
    {
        double[]? box = BoxOf(bom, sheetWidthMm, sheetHeightMm);
        // When no box can be built, the stored anchor is used as the centre.
        return box is null ? bom.Anchor : new[] { (box[0] + box[2]) * Half, (box[1] + box[3]) * Half };
    }

    // Hanging corners: the anchor is the block's corner and the body hangs from it. Sizes are
    // held in metres and the sheet in mm, so both are brought to a fraction of the sheet.
    private static double[]? BoxOf(ReferenceTable bom, double sheetWidthMm, double sheetHeightMm)
    {
        // Anchor types with no corner, and non-positive sheet sizes, give null; the size check
        // also keeps the divisions below from dividing by zero.
        if (DdmTables.CornerOf(bom.AnchorType) is not { } corner || sheetWidthMm <= 0 || sheetHeightMm <= 0)
        {
            return null;
        }

        // For example, column widths that sum to 0.18 m on a 420 mm wide sheet give a width
        // fraction of 180 / 420 ≈ 0.43.
        return corner.BoxHanging(
            bom.Anchor,
            UnitConvert.MetersToMm(bom.Size.ColumnWidthsM.Sum()) / sheetWidthMm,
            UnitConvert.MetersToMm(bom.Size.RowHeightsM.Sum()) / sheetHeightMm);
    }

    private static PartsListCorner? InTheQuadrantOf(double[]? point) => point is null || point.Length < 2
        ? null
        : new PartsListCorner(TableAnchorCorner.Holding(point));
}
