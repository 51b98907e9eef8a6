using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Where a general tolerance was printed, with the geometry that says so.
/// </summary>
/// <remarks>
/// A format-owned note already carries its own extent and character height in the Ddm.
/// A layout snapshot keeps tolerance text among the notes, so the same cells are
/// offered from there too, with the geometry that snapshot already holds.
/// </remarks>
public static class ToleranceCells
{
    /// <summary>
    /// The notes a person put on the sheet format, as facts.
    /// </summary>
    public static IReadOnlyList<ToleranceCell> InTheFormatOf(DrawingDocumentModel reference, string sheetId)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // Only format-owned, leaderless, non-balloon notes on the named sheet count; a null sheet
        // id matches only notes whose sheet is null. Missing text becomes an empty string so
        // readers never see null.
        return reference.Notes
            .Where(note => note.Sheet == sheetId && note.FormatOwned == true && note.IsBalloon != true && !note.HasLeader)
            .Select(note => new ToleranceCell(note.Text ?? "", Box(note.ExtentM), Metres(note.TextFormat?.CharHeightMm), true))
            .ToList();
    }

    /// <summary>
    /// The notes on a layout snapshot that may read as the general tolerance stack.
    /// </summary>
    /// <remarks>
    /// Every note that is not a balloon is offered. A note counts as part of the format unless
    /// the snapshot says it is not.
    /// </remarks>
    public static IReadOnlyList<ToleranceCell> On(DrawingLayoutSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // A zero or negative sheet size gives no box at all rather than one scaled to zero, so
        // such notes are dropped later by the grid, which needs a box.
        var width = snapshot.Sheet.WidthMetres;
        var height = snapshot.Sheet.HeightMetres;

        return snapshot.Notes
            .Where(note => !note.IsBalloon)
            .Select(note => new ToleranceCell(
                note.Text ?? "",
                width > 0 && height > 0 ? SheetBox(note.Extent, width, height) : null,
                Metres(note.TextStyle?.CharHeightMm),
                note.IsSheetFormatNote != false))
            .ToList();
    }

    /// <summary>
    /// Only the first four values are kept, read as min X, min Y, max X, max Y; a shorter extent
    /// gives no box.
    /// </summary>
    private static double[]? Box(double[] extent) =>
        extent is { Length: >= 4 } ? extent[..4] : null;

    private static double[]? SheetBox(double[] normalized, double width, double height)
    {
        if (normalized is not { Length: >= 4 })
        {
            return null;
        }

        // The snapshot extent is normalised to the sheet, so each corner is scaled back to sheet
        // metres separately.
        var (minX, minY) = SheetGeometry.ToSheetMetres(normalized[..2], width, height);
        var (maxX, maxY) = SheetGeometry.ToSheetMetres(normalized[2..4], width, height);

        return [minX, minY, maxX, maxY];
    }

    /// <summary>
    /// Zero, negative or missing heights give null, so callers fall back to the box's own size
    /// instead of a zero line height.
    /// </summary>
    private static double? Metres(double? millimetres) =>
        millimetres is > 0 ? UnitConvert.MmToMeters(millimetres.Value) : null;
}
