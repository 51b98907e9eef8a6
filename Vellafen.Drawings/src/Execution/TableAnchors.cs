using System;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The four corners a table may be anchored at, named the way a drawing author says it and mapped to the
/// SolidWorks anchor enum. The mapping is pure so it can be pinned in a unit test without a live host. A corner
/// that is not one of the four maps to the top-left corner.
/// </summary>
public static class TableAnchors
{
    /// <summary>Bottom-right corner, the ISO 7200 revision-table position.</summary>
    public static readonly string BottomRight = "bottom-right";

    /// <summary>Bottom-left corner.</summary>
    public static readonly string BottomLeft = "bottom-left";

    /// <summary>Top-right corner.</summary>
    public static readonly string TopRight = "top-right";

    /// <summary>Top-left corner.</summary>
    public static readonly string TopLeft = "top-left";

    /// <summary>Maps the plan's named corner to the SolidWorks anchor.</summary>
    public static swBOMConfigurationAnchorType_e Of(string corner)
    {
        // Case and surrounding spaces are ignored, and null is read as empty, which falls to
        // top-left.
        string normalized = Named(corner);
        if (normalized == BottomRight)
        {
            return swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_BottomRight;
        }

        if (normalized == BottomLeft)
        {
            return swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_BottomLeft;
        }

        if (normalized == TopRight)
        {
            return swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopRight;
        }

        return swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopLeft;
    }

    /// <summary>
    /// Reads a recorded <c>swBOMConfigurationAnchorType_e</c> name back to the anchor. A value that is not one of
    /// the enum's names resolves to the top-left corner rather than failing the read.
    /// </summary>
    /// <param name="recordedAnchorType">`AnchorType` as recorded, which is the anchor enum's name.</param>
    public static swBOMConfigurationAnchorType_e OfRecorded(string recordedAnchorType) =>
        Enum.TryParse(recordedAnchorType, out swBOMConfigurationAnchorType_e anchorType)
            ? anchorType
            : swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopLeft;

    /// <summary>The named corner of an anchor.</summary>
    public static string NameOf(swBOMConfigurationAnchorType_e anchorType) => anchorType switch
    {
        swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_BottomRight => BottomRight,
        swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_BottomLeft => BottomLeft,
        swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopRight => TopRight,
        _ => TopLeft
    };

    /// <summary>
    /// The on-sheet position, in metres, a corner-anchored table is placed at: the sheet corner itself.
    /// </summary>
    public static double[] CornerMetres(string corner, double sheetWidthM, double sheetHeightM)
    {
        string normalized = Named(corner);
        if (normalized == BottomRight)
        {
            // The anchor point is the corner itself, with the origin at the bottom-left of the
            // sheet; on a 0.42 × 0.297 sheet, top-right is (0.42, 0.297).
            return [sheetWidthM, 0.0];
        }

        if (normalized == BottomLeft)
        {
            return [0.0, 0.0];
        }

        if (normalized == TopRight)
        {
            return [sheetWidthM, sheetHeightM];
        }

        // Any corner that is not recognised gets the top-left position, which agrees with the
        // fallback in Of.
        return [0.0, sheetHeightM];
    }

    /// <summary>Maps a named table corner to the reference half's sheet-corner identity.</summary>
    /// <param name="corner">one of the four named corners.</param>
    public static TableAnchorCorner CornerOf(string corner) =>
        CornerOf(Of(corner));

    /// <summary>The reference half's corner for a SolidWorks anchor.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="anchorType"/> is not one of the four corners.</exception>
    public static TableAnchorCorner CornerOf(swBOMConfigurationAnchorType_e anchorType) =>
        DdmTables.CornerOf(anchorType.ToString())
            ?? throw new ArgumentOutOfRangeException(nameof(anchorType), anchorType,
                "SolidWorks anchors a table at one of four corners");

    private static string Named(string corner) => (corner ?? "").Trim().ToLowerInvariant();
}
