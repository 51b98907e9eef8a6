using System;
using System.Collections.Generic;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Everything the table's barrier knows about the room around it — the things it must not run into,
/// the smallest text it may be reduced to, and the border it must stay inside — handed to the corner
/// walk whole.
/// </summary>
internal sealed record TableRoom(
    IReadOnlyList<double[]> Obstacles,
    double SmallestTextMetres,
    double[]? Border = null)
{
    /// <summary>Nothing near a table but the sheet: no obstacle and no border.</summary>
    public static readonly TableRoom Open = new(
        Array.Empty<double[]>(), TableCornerFit.SmallestLegibleCharHeightMetres);

    /// <summary>The same room told to stay on the sheet, with the border given in the sheet's own
    /// fractions and turned into metres with the size it is being drawn on.</summary>
    public TableRoom Within(SheetFormatCatalog.Zone border, double sheetWidth, double sheetHeight)
        => this with
        {
            Border = new[]
            {
                border.Left * sheetWidth, border.Bottom * sheetHeight,
                border.Right * sheetWidth, border.Top * sheetHeight,
            },
        };
}
