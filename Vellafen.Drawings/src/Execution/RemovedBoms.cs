using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a table had when VellaFen removed it. A re-add needs all of it to put the table back:
/// its shape, the corner it was anchored by, where it sat in metres, and its size.
/// </summary>
internal sealed record RemovedBom(BomTableShape Shape, swBOMConfigurationAnchorType_e Corner, double[] AnchorMetres, TableSize Size);

/// <summary>Removed tables, kept so that a re-add can put one back.</summary>
/// <remarks>
/// Keyed by drawing path and sheet name, without regard to case. An entry is given back
/// only when the edit does not ask for another kind of table.
/// </remarks>
internal sealed class RemovedBoms
{
    /// <summary>
    /// One entry per sheet: a later removal from the same sheet replaces the earlier one.
    /// </summary>
    private readonly Dictionary<(string Drawing, string Sheet), RemovedBom> _bySheet = new();

    /// <summary>
    /// Only the latest removal is kept; re-adding does not remove the entry, so it can be given
    /// back again.
    /// </summary>
    public void Remember(string drawingPath, string sheet, RemovedBom bom) => _bySheet[Key(drawingPath, sheet)] = bom;

    /// <summary>The table most recently removed from this sheet, if it can still be put back.</summary>
    public RemovedBom? PutBackBy(string drawingPath, string sheet, DrawingEditRequest request)
    {
        if (!_bySheet.TryGetValue(Key(drawingPath, sheet), out var bom)) return null;
        // The entry stays remembered even when the request asks for another kind, so a later
        // request can still get it.
        return BomTableShape.AsksForAnotherKind(request, bom.Shape) ? null : bom;
    }

    /// <summary>Drops every remembered table.</summary>
    public void Forget() => _bySheet.Clear();

    /// <summary>
    /// Upper-casing both parts makes "a.slddrw"/"Sheet1" and "A.SLDDRW"/"SHEET1" one key; a null
    /// sheet counts as "".
    /// </summary>
    private static (string, string) Key(string drawingPath, string sheet)
        => (drawingPath.ToUpperInvariant(), (sheet ?? "").ToUpperInvariant());
}
