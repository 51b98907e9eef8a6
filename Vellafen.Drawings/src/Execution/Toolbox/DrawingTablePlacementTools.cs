using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// WHERE A TABLE SITS, AS ONE ANSWER.
///
/// The tool arguments carry normalised sheet fractions (origin bottom-left, <c>[0,1]</c> over the
/// WHOLE sheet); this holds the metre position they resolve to, or says the anchor point is used.
/// </summary>
internal readonly record struct TableAnchor(bool UseAnchorPoint, double X, double Y)
{
    /// <summary>The metre form <c>SOLIDWORKS</c> reads back, for a message and for the verifier.</summary>
    public string Describe() =>
        $"({X.ToString(MetreFormat, System.Globalization.CultureInfo.InvariantCulture)}, " +
        $"{Y.ToString(MetreFormat, System.Globalization.CultureInfo.InvariantCulture)}) m";

    /// <summary>
    /// Three decimals in metres gives millimetre resolution; for example 0.12345 prints as 0.123
    /// and 0.1 as 0.1.
    /// </summary>
    private const string MetreFormat = "0.###";
}

internal static class TablePlacement
{
    /// <summary>
    /// EVERY placement corner names ONE spot: the table's top-left.
    /// </summary>
    public const swBOMConfigurationAnchorType_e Corner = swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopLeft;

    /// <summary>
    /// Where the request asked for the table's placement corner. An ABSENT or SHORT array keeps the
    /// anchor-point default.
    /// </summary>
    public static TableAnchor For(DrawingEditRequest request, ToolContext context)
    {
        // A position needs at least x and y; extra elements are ignored by this check.
        var position = request.Position;
        if (position == null || position.Length < 2)
        {
            // The zero coordinates are unused when UseAnchorPoint is true; they are not a sheet
            // corner.
            return new TableAnchor(true, 0, 0);
        }

        // The fractions are measured against the whole sheet.
        var (x, y) = SheetGeometry.ToSheetMetres(position, context.SheetWidthM, context.SheetHeightM);
        return new TableAnchor(false, x, y);
    }

    /// <summary>
    /// The current sheet's table of this kind with that name, or null. Delegates to the ONE table walk
    /// every other tool uses, so a table that reads correctly there is never an edit target, a move
    /// target, a view listing or a placement check that disagrees about it.
    /// </summary>
    public static ITableAnnotation OnCurrentSheet(IDrawingDoc drawing, string kind, string name) =>
        DrawingTableEditOps.TablesOnCurrentSheet(drawing)
            .Where(table => DrawingTableKinds.Is(table.Kind, kind))
            .Select(table => table.Table)
            .FirstOrDefault(table => string.Equals(TableRead.Name(table), name, StringComparison.OrdinalIgnoreCase));
}
