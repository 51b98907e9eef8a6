using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Planning;

/// <summary>Which sheet corner a bill of materials attaches to, and where its anchor sits on a sheet.</summary>
public sealed record PartsListCorner(TableAnchorCorner Corner)
{
    /// <summary>The default corner a bill attaches to.</summary>
    public static readonly PartsListCorner BottomLeft = new(new TableAnchorCorner(Right: false, Top: false));

    /// <summary>Whether the corner is the one a table attaches to by default.</summary>
    public bool IsTheDefault =>
        this == BottomLeft;

    /// <summary>The SolidWorks anchor keyword.</summary>
    public string AnchorType =>
        Corner is { Right: true, Top: true }
            ? "swBOMConfigurationAnchor_TopRight"
            : Corner is { Right: true, Top: false }
                ? "swBOMConfigurationAnchor_BottomRight"
                : Corner is { Right: false, Top: true }
                    ? "swBOMConfigurationAnchor_TopLeft"
                    : "swBOMConfigurationAnchor_BottomLeft";

    /// <summary>
    /// Where the anchor point sits on the sheet: the safe area's edge on each requested side, the default
    /// bill corner elsewhere, and the title block's top for a bottom-right table.
    /// </summary>
    public double[] AnchorOn(string sheetSize)
    {
        // The corner is worked out inside the sheet's safe area, not the full sheet edge.
        SheetFormatCatalog.Zone zone = SheetFormatCatalog.SafeArea(sheetSize);

        // The default bill corner within the safe area.
        double[] outside = SheetLayoutPolicy.BomCorner(zone);

        // X takes the safe area's right edge for a right corner, else the default bill's x. Y
        // takes the safe area's top for a top corner; a bottom-right table sits on the title
        // block's top so it stays clear of that block; bottom-left keeps the default bill's y.
        return
        [
            Corner.Right ? zone.Right : outside[0],
            Corner.Top ? zone.Top : Corner.Right ? SheetFormatCatalog.TitleBlockZone(sheetSize).Top : outside[1]
        ];
    }
}
