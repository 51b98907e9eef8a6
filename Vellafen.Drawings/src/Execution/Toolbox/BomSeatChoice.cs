using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>Where a drawing's BOM should seat once its table points are free to read.</summary>
internal static class BomSeatChoice
{
    /// <summary>What to say when the BOM sits where it was asked to go.</summary>
    public const string AskedFor = "where it was asked for";

    /// <summary>What to say when the BOM seats where one this drawing removed once stood.</summary>
    public const string WhereTheRemovedBomStood = "where the BOM removed from this drawing earlier stood";

    /// <summary>What to say when the BOM seats where the sheet format anchors it.</summary>
    public const string AtTheFormatAnchor = "at the sheet format's BOM anchor";

    /// <summary>What to say when no constructor places the BOM anywhere in particular.</summary>
    public const string WhereANewDrawingPutsIt = "in the bottom-left corner a new drawing gives its BOM";

    /// <summary>
    /// Where the BOM should seat; null when nothing asks for a particular place.
    /// </summary>
    /// <remarks>
    /// The place of a BOM this drawing removed earlier comes first; otherwise the requested position, converted with <see cref="SheetGeometry.ToSheetMetres"/>, at the requested anchor corner.
    /// </remarks>
    public static BomPlace Wanted(DrawingEditRequest request, RemovedBom removed, double sheetW, double sheetH)
    {
        // A BOM this drawing removed earlier outranks any requested position, so re-adding one
        // puts it back where the old one stood.
        if (removed is not null)
            return new BomPlace(removed.Corner, removed.AnchorMetres, WhereTheRemovedBomStood);
        var metres = Supplied.Point(request.Position);
        // With no readable position requested there is nothing to ask for, and Seat falls back on
        // the inserted place or the default corner.
        if (metres is null) return null;
        // The y returned is measured from the bottom of the sheet, which is how the anchor array is
        // built here.
        var (x, y) = SheetGeometry.ToSheetMetres(metres, sheetW, sheetH);
        return new BomPlace(TableAnchors.Of(request.BomAnchorCorner), [x, y], AskedFor);
    }

    /// <summary>Seat <paramref name="wanted"/> and say where the BOM stands.</summary>
    /// <remarks>
    /// With nothing wanted, a BOM already inside the drawable area stays where it was inserted. Otherwise it is seated at the wanted place, or the default one, and when SOLIDWORKS will not move it the result says it stayed where it was inserted.
    /// </remarks>
    public static BomSeated Seat(ITableAnnotation table, BomPlace wanted, IReadOnlyList<double[]> keepOuts, double sheetW, double sheetH)
    {
        var zone = SheetFormatCatalog.MeasuredSafeArea(sheetW, sheetH);
        var drawable = SheetLayoutPolicy.MetresRect(zone, sheetW, sheetH);

        // The arrangement the drawing already has wins, provided it is a good one.
        var inserted = Inserted(table);
        // Only a BOM wholly inside the drawable area is left alone; one straddling the border is
        // moved to the default place instead.
        if (wanted is null && inserted is not null && RectGeometry.Contains(drawable, inserted.Box))
            return Described(inserted.Box, drawable, AtTheFormatAnchor, SheetTablePlacement.IntersectsAny(inserted.Box, keepOuts), new List<string>(), sheetW, sheetH);

        // A null wanted place always becomes the default, so SeatCornerAt always gets a corner and
        // an anchor.
        var place = wanted ?? Default(sheetW, sheetH);
        var warnings = new List<string>();

        var seated = SheetTablePlacement.SeatCornerAt(
            table, "the BOM", TableAnchors.NameOf(place.Corner),
            place.Anchor, sheetW, sheetH, keepOuts, warnings);

        // A non-null box means SeatCornerAt placed the table clear of the keep-outs, so no overlap
        // warning is added.
        if (seated is not null)
            return Described(seated, drawable, place.Why, false, warnings, sheetW, sheetH);

        // When the insertion point could not be read, the message cannot name a zone and says only
        // that the table stayed put.
        var isPlaced = inserted is not null;
        var by = isPlaced ? "it stays " + Zone(inserted.Box, sheetW, sheetH) + " where it was inserted" : "it stays where it was inserted";
        warnings.Add("SOLIDWORKS would not move the BOM " + place.Why + ", so " + by);
        return new BomSeated(by, warnings);
    }

    private static BomSeated Described(double[] box, double[] drawable, string why, bool printsOver, List<string> warnings, double sheetW, double sheetH)
    {
        if (printsOver)
            warnings.Add("the BOM prints over the title block or another table — drag it clear before releasing");

        var inside = RectGeometry.Contains(drawable, box) ? "inside the border" : "partly outside the border";
        return new BomSeated(
            $"it sits {Zone(box, sheetW, sheetH)} on the sheet, {inside}, {why}",
            warnings);
    }

    /// <summary>
    /// The policy gives the corner as fractions of the sheet; for example 0.02 and 0.05 on a 0.42
    /// by 0.297 sheet give an anchor of 0.0084 and 0.01485 metres.
    /// </summary>
    private static BomPlace Default(double sheetW, double sheetH)
    {
        var corner = SheetLayoutPolicy.BomCornerOf(sheetW, sheetH);
        return new BomPlace(
            swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_BottomLeft,
            [corner[0] * sheetW, corner[1] * sheetH],
            WhereANewDrawingPutsIt);
    }

    private sealed record Placed(swBOMConfigurationAnchorType_e Corner, double[] Anchor, double[] Box);

    /// <summary>Where the table already is, from the drawing's own insertion corner, anchor and size.</summary>
    /// <remarks>
    /// Both the anchor type and the annotation position must be read, or this returns null.
    /// </remarks>
    private static Placed Inserted(ITableAnnotation table)
    {
        var anchor = ComRead.Attempt("ITableAnnotation.AnchorType", () => table.AnchorType);
        var point = ComRead.Attempt("IAnnotation.GetPosition", () => ((IAnnotation)table.GetAnnotation())?.GetPosition() as double[]);
        // The position must hold at least an x and a y; any shorter or missing array makes the
        // insertion unknown, not zero.
        if (!anchor.IsMeasured || point.Value is not { Length: >= 2 } position)
            return null;
        var (width, height) = SheetTablePlacement.SizeOf(table);

        // The anchor value read from COM is cast straight to the BOM anchor enum, so both must use
        // the same numbering.
        var corner = (swBOMConfigurationAnchorType_e)anchor.Value;
        return new Placed(corner, [position[0], position[1]], SheetTablePlacement.Box(position, width, height, corner));
    }

    /// <summary>Where a box's centre sits on the sheet, in words.</summary>
    private static string Zone(double[] box, double sheetW, double sheetH)
        => LayoutPolicyBuilder.ZoneOf(RectGeometry.CentreX(box) / sheetW, RectGeometry.CentreY(box) / sheetH).Replace('_', ' ');

    /// <summary>The outcome when table points could not be read at all: nothing was measured, so nothing may be claimed about where a BOM is not.</summary>
    public static readonly BomSeated Unseated
        = new("where it sits could not be read", ["the BOM is not a table annotation, so its place was not checked"]);
}
