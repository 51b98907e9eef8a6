using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// The geometry one DDM view actually draws, on the sheet (y up).
/// </summary>
/// <remarks>
/// A view with no decoded geometry at all falls back to the outline it declares, which is its
/// extent truthfully enough.
/// </remarks>
public static class ViewGeometry
{
    private const double MillimetresPerMetre = 1000d;

    /// <summary>
    /// The share of a view's extent its record must state while the drawing measures more. An
    /// overall is read to a centimetre.
    /// </summary>
    private const double OverallAgreement = 0.01;

    /// <summary>
    /// The view's decoded curves, endpoints pushed through the view's own placement
    /// (<c>x₀ + v·scale</c>) onto the sheet. Empty for a view that carries no decoded curves,
    /// no placement or no positive scale.
    /// </summary>
    public static IEnumerable<(double X1, double Y1, double X2, double Y2)> SheetSegments(DdmView view)
        => SheetSegments(view.Polylines, view.PositionM, view.ScaleDecimal);

    public static IEnumerable<(double X1, double Y1, double X2, double Y2)> SheetSegments(
        DdmPolylineSet? polylines, double[]? positionM, double? scaleDecimal)
    {
        // Undecoded or absent curves yield nothing rather than guessed geometry, so callers see an
        // empty sequence and no error.
        if (polylines is not { Decoded: true } set)
        {
            yield break;
        }

        // Placement needs at least x and y, and a scale must be present; any missing piece yields
        // an empty sequence.
        if (positionM is not { Length: >= 2 } position || scaleDecimal is not { } scale)
        {
            yield break;
        }

        // A zero or negative scale would collapse or mirror the geometry, so it yields nothing.
        if (scale <= 0d)
        {
            yield break;
        }

        foreach (var polyline in set.Entities)
        {
            var pts = polyline.Points;
            // Points are packed as x, y, z triples, so each step joins one point to the next and
            // drops z. The loop only runs while a whole next point remains. For example, 9 values
            // (3 points) give 2 segments, and a trailing partial triple is ignored.
            for (var i = 0; i + 5 < pts.Length; i += 3)
            {
                // Each endpoint is placed on the sheet as position + model coordinate × scale. For
                // example, position (0.1, 0.2) with scale 0.5 maps the point (0.04, 0) to (0.12,
                // 0.2).
                yield return (position[0] + (pts[i] * scale),
                              position[1] + (pts[i + 1] * scale),
                              position[0] + (pts[i + 3] * scale),
                              position[1] + (pts[i + 4] * scale));
            }
        }
    }

    /// <summary>The view's geometry extent on the sheet, or <c>null</c> if it has none.</summary>
    public static SheetBox? GeometryBox(DdmView view)
    {
        // The decoded bounding box is preferred, and the declared outline is used only when the
        // curves did not decode or carry no box.
        var decoded = view.Polylines is { Decoded: true, BboxSheetM: { } bbox } ? bbox : null;
        return SheetBox.Of(decoded) ?? SheetBox.Of(view.OutlineM);
    }

    /// <summary>
    /// Whether the geometry extent is the *view geometry* — measured from what decoded — or
    /// whether the view carries no decoded geometry at all and the extent is therefore its own
    /// outline. Comparing a measured value to DDM's own recording of it is the tautology this
    /// avoids.
    /// </summary>
    public static bool HasMeasuredGeometry(DdmView view)
        => view.Polylines is { Decoded: true, BboxSheetM: not null };

    /// <summary>
    /// The view's extent <i>model</i>-side, in mm — the same frame the design states its
    /// dimensions in, so the two are directly comparable. The sheet box scaled back to model
    /// millimetres under the drawing scale in force. <c>null</c> for a view with neither decoded
    /// geometry nor an outline.
    /// </summary>
    public static double[]? ModelExtentMm(DdmView view)
    {
        if (GeometryBox(view) is not { } box)
        {
            return null;
        }

        // A missing or non-positive scale falls back to 1, so the sheet size is read as model
        // size. With scale 0.5, a sheet box 0.1 m wide gives 0.1 / 0.5 × 1000 = 200 mm.
        var scale = view.ScaleDecimal is { } s && s > 0 ? s : 1d;
        return [box.Width / scale * MillimetresPerMetre, box.Height / scale * MillimetresPerMetre];
    }

    /// <summary>Whether a stated model-side dimension records the view's measured extent rather
    /// than its own part. An overall is read off a rounded height or diameter, so it is compared
    /// to a centimetre.</summary>
    public static bool StatesTheExtent(double valueMm, double extentMm)
        => extentMm > 0 && Math.Abs(valueMm - extentMm) <= OverallAgreement * extentMm;

    /// <summary>Measured text footprint (sheet, y up), or <c>null</c> if none decoded.</summary>
    public static SheetBox? TextBox(DdmDimension dimension) => SheetBox.Of(dimension.TextBoxM);

    /// <summary>Measured text footprint (sheet, y up), or <c>null</c> if none decoded.</summary>
    public static SheetBox? TextBox(DdmNote note) => SheetBox.Of(note.ExtentM);

    /// <summary>Measured text footprint (sheet, y up), or <c>null</c> if none decoded.</summary>
    public static SheetBox? TextBox(DdmTable table) => SheetBox.Of(Reference.Ddm.DdmTables.BoxM(table));

    /// <summary>
    /// The drawn display lines of a dimension (sheet, y up): the dimension line and any
    /// extension lines.
    /// </summary>
    public static IEnumerable<(double X1, double Y1, double X2, double Y2)> DisplayLines(DdmDisplayData? display)
    {
        if (display is null)
        {
            yield break;
        }

        foreach (var line in display.Lines)
        {
            // Lines that DisplayLine recognises are taken as read. Otherwise a line of at least
            // six values is read as two x, y, z points with z dropped, and shorter lines are
            // skipped.
            if (DisplayLine.Of(line) is { } drawn)
            {
                yield return (drawn.StartX, drawn.StartY, drawn.EndX, drawn.EndY);
            }
            else if (line is { Length: >= 6 })
            {
                yield return (line[0], line[1], line[3], line[4]);
            }
        }
    }

    /// <summary>
    /// Whether a dimension is *leadered*, by proven fact rather than by its type — a
    /// single arrowhead.
    /// </summary>
    public static bool IsLeadered(DdmDisplayData? display) => display?.Arrowheads.Count is 1;

    /// <summary>
    /// A dimension's own extension lines, read from its display data's arrowheads and drawn
    /// lines. A dimension without display data has none.
    /// </summary>
    public static IReadOnlyList<ExtensionLine> ExtensionLines(DdmDimension dimension)
    {
        var display = dimension.DisplayData;
        return display is null
            ? []
            : Contracts.ExtensionLines.Of(display.Arrowheads, LinesOf(display));
    }

    /// <summary>
    /// The geometric span the label's extent is compared against, read from the dimension's
    /// arrowheads and drawn lines (an angular dimension read as such), with the label's text
    /// cells attached. <c>null</c> when no span decodes.
    /// </summary>
    public static MeasuredSpan? SpanOf(DdmDimension dimension)
    {
        var display = dimension.DisplayData;
        // Only a dimension whose Type equals "angular", ignoring case, has its span read as an
        // angle.
        if (display is not null && Contracts.ExtensionLines.SpanOf(
                    display.Arrowheads,
                    LinesOf(display),
                    string.Equals(dimension.Type, "angular", System.StringComparison.OrdinalIgnoreCase)) is { } endMarked)
        {
            // The decoded span is kept whole and only its text cells are replaced. These cells are
            // empty when the dimension has no decoded text box.
            return endMarked with
            {
                Text = TextBox(dimension) is { } text ? TextFootprint.Cells(text, display) : [],
            };
        }

        // No span decodes for this dimension: no record is no witness. Never a
        // through-to-through fabrication from the placed geometry alone.
        return null;
    }

    /// <summary>
    /// The view's drawn edges on the sheet, one line per decoded segment.
    /// </summary>
    public static IReadOnlyList<DisplayLine> DrawnEdges(DdmView view)
        => DrawnEdges(view.Polylines, view.PositionM, view.ScaleDecimal);

    /// <summary>
    /// The segments are copied into a list, so the lazy SheetSegments pass runs once and callers
    /// can index the edges and read them more than once.
    /// </summary>
    public static IReadOnlyList<DisplayLine> DrawnEdges(DdmPolylineSet? polylines, double[]? positionM, double? scaleDecimal)
        => SheetSegments(polylines, positionM, scaleDecimal).Select(segment => new DisplayLine(segment.X1, segment.Y1, segment.X2, segment.Y2)).ToList();

    /// <summary>
    /// The lines are copied into a list because the extension-line and span readers take a list
    /// rather than a lazy sequence.
    /// </summary>
    private static IReadOnlyList<DisplayLine> LinesOf(DdmDisplayData display)
        => DisplayLines(display).Select(line => new DisplayLine(line.X1, line.Y1, line.X2, line.Y2)).ToList();
}
