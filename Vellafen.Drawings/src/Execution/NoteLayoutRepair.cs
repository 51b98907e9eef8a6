using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Deterministic safety net for PLANNER-placed drawing notes.
///
/// Notes that sit on top of the title block, format content or another keep-out zone are
/// rebuilt as a column in the free notes area beside the title block; other notes that hang
/// off the safe area are clamped back inside it, and notes that overlap a note already placed
/// are stacked below it. Coordinates are normalised to the sheet.
/// </summary>
public static class NoteLayoutRepair
{
    private const double DefaultLineHeight = 0.022;    // when font height is unknown — generous so notes never touch
    private const double DefaultCharWidthM = 0.0026;   // character width in metres when font height is unknown
    private const double LineSpacingFactor = 1.6;       // line pitch relative to the font height; keep the stack estimate airy
    /// <summary>
    /// Character width relative to the requested font height.
    /// </summary>
    private const double CharAspect = 1.1;
    private const double Pad = 0.01;                  // extra vertical gap enforced above the notes-area floor
    /// <summary>
    /// Horizontal gap between neighbouring notes in the rebuilt notes column.
    /// </summary>
    private const double NotesAreaGapX = 0.02;
    /// <summary>
    /// Right edge of the notes area when no zone or format box bounds it more tightly.
    /// </summary>
    private const double NotesAreaFallbackRight = 0.6;
    /// <summary>
    /// Floor on any note box's width used for overlap checks and column packing.
    /// </summary>
    private const double MinBoxWidth = 0.02;
    /// <summary>
    /// Only zones and format boxes reaching at least this high bound the notes area's right edge.
    /// </summary>
    private const double NotesAreaAnchorMinTop = 0.2;

    /// <summary>
    /// Padding applied around format note boxes when testing overlaps and measuring the notes area.
    /// </summary>
    private const double BoxPad = 0.008;

    /// <summary>
    /// Width of the strip kept clear at the sides and top of the safe area when a note's anchor is
    /// clamped back inside it.
    /// </summary>
    private const double ClampPad = 0.005;

    /// <summary>
    /// Placement source carried on a note <see cref="Repair"/> moved into the notes column.
    /// </summary>
    public const string NotesColumnSource = "notes_column";

    /// <summary>
    /// Repairs <paramref name="notes"/> in place (same list instance, entries replaced) and
    /// returns one issue string per repaired note. <paramref name="safeArea"/> is the sheet's safe
    /// area and <paramref name="titleBlock"/> the title-block zone, both in normalised sheet
    /// coordinates; <paramref name="extraKeepOuts"/> adds further zones that no note may overlap.
    /// </summary>
    /// <param name="sheetWidthM">
    /// Sheet width in metres, used to measure a note's width. Zero (or omitted) gives notes a
    /// zero measured width.
    /// </param>
    /// <param name="formatNoteBoxes">
    /// Normalised extents <c>[minX, minY, maxX, maxY]</c> of the format's own notes already on the
    /// sheet. Null or empty: only the zones are consulted.
    /// </param>
    /// <param name="sheetHeightM">
    /// Sheet height in metres; with <paramref name="noteFontHeightMm"/> it sets the estimated line
    /// height. When either is unknown <see cref="DefaultLineHeight"/> is used.
    /// </param>
    /// <param name="noteFontHeightMm">
    /// The requested note font height in millimetres. Zero (or omitted) falls back to
    /// <see cref="DefaultLineHeight"/>/<see cref="DefaultCharWidthM"/>.
    /// </param>
    public static List<string> Repair(
        IList<PlannedNote> notes,
        SheetFormatCatalog.Zone safeArea,
        SheetFormatCatalog.Zone titleBlock,
        double sheetWidthM = 0,
        IReadOnlyList<SheetFormatCatalog.Zone> extraKeepOuts = null,
        IReadOnlyList<double[]> formatNoteBoxes = null,
        double sheetHeightM = 0,
        double noteFontHeightMm = 0)
    {
        var issues = new List<string>();
        // The title block is always the first keep-out zone, so it wins when a note overlaps
        // several zones.
        var keepOuts = new List<SheetFormatCatalog.Zone> { titleBlock };
        if (extraKeepOuts is not null) keepOuts.AddRange(extraKeepOuts);
        var formatBoxes = (formatNoteBoxes ?? Array.Empty<double[]>()).Where(b => b is { Length: >= 4 }).ToList();

        // Notes size from the requested note font height when the writer passed one.
        var lineHeight = sheetHeightM > 0 && noteFontHeightMm > 0
            ? noteFontHeightMm * LineSpacingFactor / 1000.0 / sheetHeightM
            : DefaultLineHeight;
        // Character width is in metres. EstimateWidth turns it into a sheet fraction, so the sheet
        // width is needed as well as the font.
        var charWidthM = noteFontHeightMm > 0 ? noteFontHeightMm * CharAspect / 1000.0 : DefaultCharWidthM;
        var column = safeArea.Left + ClampPad;
        // The notes column packs leftward from the notes area's right boundary.
        var anchorRight = NotesAreaAnchorRight(keepOuts, formatBoxes, safeArea);
        // Despite its name, this value is a right x edge. Column notes pack right to left starting
        // at anchorRight.
        double columnTop = anchorRight; // right edge for the next column note; next one packs to its left
        var placedBoxes = new List<double[]>(); // every box this repair places, for overlap detection
        var columnBoxes = new List<double[]>(); // boxes packed into the notes column

        for (var i = 0; i < notes.Count; i++)
        {
            var note = notes[i];
            var position = note?.NormalizedPosition;
            if (position is not { Length: >= 2 }) continue;
            if (string.IsNullOrWhiteSpace(note.Text)) continue;
            var x = position[0];
            var y = position[1];
            var height = EstimateHeight(note.Text, lineHeight);
            var width = EstimateWidth(note.Text, charWidthM, sheetWidthM, safeArea);
            // Overlap checks and column packing use at least MinBoxWidth. This stops zero-width
            // notes, such as when the sheet width is unknown, from stacking on top of each other.
            var columnWidth = Math.Max(width, MinBoxWidth);

            // Notes that land on format content or on a keep-out zone are rebuilt into the notes
            // column beside the title block.
            if (FindIntersectingBox(formatBoxes, x, y, width, height) != null
                || FindIntersectingZone(keepOuts, x, y, width, height) != null)
            {
                var left = columnTop - columnWidth;
                // A new row restarts at anchorRight. NotesAreaFloor then lifts it above the column
                // boxes and the bottom-band notes already placed, so rows stack upward.
                if (left < column)
                {
                    // Out of room to the left: start a new row from the notes area's right edge.
                    columnTop = anchorRight;
                    // If even a new row is too narrow, left is held at the column's left edge and
                    // the note may run past anchorRight.
                    left = Math.Max(column, columnTop - columnWidth);
                }
                // The anchor is the top-left corner, so the top is set to floor + Pad + height. It
                // is capped below the safe-area top, and at that cap the note can drop back into
                // what it sits on.
                var floorY = Math.Min(NotesAreaFloor(keepOuts, [.. formatBoxes, .. placedBoxes], columnBoxes, safeArea, left, columnWidth) + Pad + height, safeArea.Top - ClampPad);
                notes[i] = WithPosition(note, left, floorY, NotesColumnSource);
                var rebuiltBox = NoteBox(left, floorY, columnWidth, height);
                placedBoxes.Add(rebuiltBox);
                columnBoxes.Add(rebuiltBox);
                issues.Add($"note '{DrawingText.FirstLine(note.Text, max: 32)}' overlapped the title-block/format content at ({x:0.00}, {y:0.00}) — packed into the notes column beside the title block");
                columnTop = left - NotesAreaGapX; // next note goes to the left in this same row
                continue;
            }

            // Clamped anchor: stay on the supplied coordinates when they fit the safe area at all.
            var nx = Clamp(x, safeArea.Left + ClampPad, Math.Max(safeArea.Left + ClampPad, safeArea.Right - ClampPad - width));
            var ny = Clamp(y, safeArea.Bottom + height, safeArea.Top - ClampPad);
            // Minimal spacing pass over what this loop has already placed: only colliding notes move.
            bool stackedBelow = false;
            // Each attempt moves the anchor's top to the blocker's bottom edge. The count is
            // bounded by the number of notes, since each attempt can clear at most one blocker.
            for (var attempt = 0; attempt < notes.Count; attempt++)
            {
                var blocker = placedBoxes.FirstOrDefault(p => RectGeometry.Intersect(NoteBox(nx, ny, columnWidth, height), p));
                if (blocker == null) break;
                // If the clamp pins ny at the safe-area bottom, the note keeps overlapping. That
                // case is reported below rather than moved again.
                ny = Clamp(blocker[1], safeArea.Bottom + height, safeArea.Top - ClampPad);
                stackedBelow = true;
            }
            {
                // This is re-checked because the attempt limit or the bottom clamp can leave the
                // note still overlapping.
                var stillOverlapping = placedBoxes.Any(p => RectGeometry.Intersect(NoteBox(nx, ny, columnWidth, height), p));
                var label = DrawingText.FirstLine(note.Text, max: 32);
                if (stillOverlapping && stackedBelow)
                    issues.Add($"note '{label}' shares its anchor with a note already placed and the safe area has no room below it — the two print on top of each other unless one is moved");
                else if (stackedBelow)
                    issues.Add($"note '{label}' was anchored on a note already placed at ({x:0.00}, {y:0.00}) — stacked below it");
                else if (Math.Abs(nx - x) > 1e-9 || Math.Abs(ny - y) > 1e-9)
                    issues.Add($"note '{label}' extended outside the sheet border at ({x:0.00}, {y:0.00}) — moved inside it");
            }

            // A note that did not move keeps its original entry and placement source.
            if (Math.Abs(nx - x) > 1e-9 || Math.Abs(ny - y) > 1e-9)
                notes[i] = WithPosition(note, nx, ny);
            // Notes that fit are placed too, so notes later in the list give way to them.
            placedBoxes.Add(NoteBox(nx, ny, columnWidth, height));
        }

        return issues;
    }

    /// <summary>
    /// The right edge of the notes area: the fallback right edge capped by the safe area, pulled
    /// left to the nearest zone or (padded) format box that reaches up to
    /// <see cref="NotesAreaAnchorMinTop"/>, starts in the bottom band and begins right of the safe
    /// area's left edge.
    /// </summary>
    /// <param name="zones">Keep-out zones, the title block included.</param>
    /// <param name="boxes">
    /// The format's own note boxes — see <see cref="Repair"/>'s <c>formatNoteBoxes</c> for the
    /// four-double layout.
    /// </param>
    /// <param name="safeArea">The sheet safe area.</param>
    public static double NotesAreaAnchorRight(
        IReadOnlyList<SheetFormatCatalog.Zone> zones,
        IReadOnlyList<double[]> boxes,
        SheetFormatCatalog.Zone safeArea)
    {
        var anchorRight = Math.Min(NotesAreaFallbackRight, safeArea.Right);
        foreach (var zone in zones)
        {
            // The 0.4 mirrors the default band top in FilterBandBoxes. A zone starting at or left
            // of the safe-area edge would leave no notes area, so it is ignored.
            if (zone.Top >= NotesAreaAnchorMinTop && zone.Bottom <= 0.4 && zone.Left < anchorRight && zone.Left > safeArea.Left)
                anchorRight = zone.Left;
        }
        foreach (var box in boxes)
        {
            // The format box's left edge is pulled in by BoxPad so column notes keep the same
            // padding that the overlap test uses.
            if (box[3] >= NotesAreaAnchorMinTop && box[1] <= 0.4 && box[0] - BoxPad < anchorRight && box[0] - BoxPad > safeArea.Left)
                anchorRight = box[0] - BoxPad;
        }
        return anchorRight;
    }

    /// <summary>
    /// The lowest y a column note at <paramref name="x"/> with the given <paramref name="width"/>
    /// may start above: the highest top edge of every bottom-band zone, format box or placed note, or
    /// column box it would overlap horizontally, and never below the safe area's own bottom edge.
    /// </summary>
    /// <param name="columnBoxes">
    /// Boxes this repair run has already packed into the column.
    /// </param>
    private static double NotesAreaFloor(
        List<SheetFormatCatalog.Zone> zones,
        List<double[]> boxes,
        List<double[]> columnBoxes,
        SheetFormatCatalog.Zone safeArea,
        double x,
        double width)
    {
        var right = x + width;
        double floor = safeArea.Bottom;
        foreach (var zone in zones)
        {
            // Only zones starting in the bottom band raise the floor. A zone whose top is already
            // at or below the floor is skipped, so the floor only ever rises.
            if (zone.Left >= right || x >= zone.Right || zone.Bottom > 0.4 || zone.Top <= floor) continue;
            floor = zone.Top;
        }
        foreach (var box in boxes)
        {
            if (box[0] - BoxPad >= right || x >= box[2] + BoxPad || box[1] > 0.4 || box[3] <= floor) continue;
            floor = box[3];
        }
        foreach (var box in columnBoxes)
        {
            // Column boxes are unpadded, so stacked rows touch edge to edge apart from the Pad
            // added by the caller.
            if (box[0] >= right || x >= box[2] || box[3] <= floor) continue;
            floor = box[3];
        }
        return floor;
    }

    /// <summary>
    /// Keeps only the boxes in <paramref name="boxesNormalized"/> whose centre lies inside
    /// <paramref name="safeArea"/> and no higher than <paramref name="bandTopNormalized"/>.
    /// </summary>
    public static List<double[]> FilterBandBoxes(
        IReadOnlyList<double[]> boxesNormalized,
        SheetFormatCatalog.Zone safeArea,
        double bandTopNormalized = 0.4)
    {
        var result = new List<double[]>();
        foreach (var box in boxesNormalized ?? Array.Empty<double[]>())
        {
            if (box is not { Length: >= 4 }) continue;
            var centreX = (box[0] + box[2]) / 2.0;
            var centreY = (box[1] + box[3]) / 2.0;
            // The centre decides membership, so a box that is partly outside the safe area or
            // above the band can still be kept.
            if (centreY > bandTopNormalized || !safeArea.Contains(centreX, centreY)) continue;
            result.Add(box);
        }
        return result;
    }

    /// <summary>
    /// The tightest zone, clipped to <paramref name="safeArea"/>, holding every format box that
    /// <see cref="FilterBandBoxes"/> keeps — or <c>null</c> when nothing sits in the band.
    /// </summary>
    public static SheetFormatCatalog.Zone? MeasureFormatContentBand(
        IReadOnlyList<double[]> formatNoteBoxesNormalized,
        SheetFormatCatalog.Zone safeArea,
        double bandTopNormalized = 0.4)
    {
        var boxes = FilterBandBoxes(formatNoteBoxesNormalized, safeArea, bandTopNormalized);
        // This returns null instead of a zero-sized zone, so callers can tell that the band is
        // empty.
        if (boxes.Count == 0) return null;
        return new SheetFormatCatalog.Zone(
            Math.Max(boxes.Min(b => b[0]), safeArea.Left),
            Math.Max(boxes.Min(b => b[1]), safeArea.Bottom),
            Math.Min(boxes.Max(b => b[2]), safeArea.Right),
            Math.Min(boxes.Max(b => b[3]), safeArea.Top));
    }

    /// <summary>The format box (if any), padded by <see cref="BoxPad"/>, whose extent intersects a
    /// <paramref name="width"/> x <paramref name="height"/> note anchored at
    /// (<paramref name="x"/>, <paramref name="y"/>) — anchored at the note's top-left, growing
    /// right and down.</summary>
    private static double[] FindIntersectingBox(List<double[]> boxes, double x, double y, double width, double height)
    {
        var left = x;
        var bottom = y - height;
        var right = x + width;
        var top = y;
        foreach (var box in boxes)
        {
            // The checks are strict, so boxes that only touch at an edge do not count as
            // overlapping.
            if (left < box[2] + BoxPad && box[0] - BoxPad < right && bottom < box[3] + BoxPad && box[1] - BoxPad < top)
                return box;
        }
        return null;
    }

    /// <summary>
    /// The first of <paramref name="zones"/> that a <paramref name="width"/> x
    /// <paramref name="height"/> note anchored at (<paramref name="x"/>, <paramref name="y"/>)
    /// overlaps, by plain axis-aligned rectangle intersection. Null when no zone overlaps it.
    /// </summary>
    private static SheetFormatCatalog.Zone? FindIntersectingZone(
        List<SheetFormatCatalog.Zone> zones,
        double x,
        double y,
        double width,
        double height)
    {
        var left = x;
        var bottom = y - height;
        var right = x + width;
        var top = y;
        foreach (var zone in zones)
        {
            if (left < zone.Right && zone.Left < right && bottom < zone.Top && zone.Bottom < top)
                return zone;
        }
        return null;
    }

    private static PlannedNote WithPosition(PlannedNote note, double x, double y, string source = "auto_repaired")
    {
        return new PlannedNote
        {
            Text = note.Text,
            Zone = note.Zone,
            NormalizedPosition = new[] { x, y },
            PlacementSource = source,
            Route = note.Route,
            Color = note.Color,
            AsWritten = note.AsWritten,
        };
    }

    private static double EstimateHeight(string text, double lineHeight)
    {
        var lines = 1;
        // Only '\n' counts as a line break. A "\r\n" still counts as one line, and its '\r' adds
        // to the width.
        foreach (var ch in text) if (ch == '\n') lines++;
        return lines * lineHeight;
    }

    private static double EstimateWidth(string text, double charWidthM, double sheetWidthM, SheetFormatCatalog.Zone safeArea)
    {
        // An unknown sheet width gives zero here, and the caller's MinBoxWidth floor takes over.
        if (sheetWidthM <= 0) return 0;
        int longestLine = 0;
        int current = 0;
        foreach (var ch in text)
        {
            if (ch == '\n')
            {
                longestLine = Math.Max(longestLine, current);
                current = 0;
                continue;
            }
            current++;
        }
        longestLine = Math.Max(longestLine, current);
        // For example, 40 characters × 0.0026 m on a 0.42 m sheet ≈ 0.248 of the width, capped at
        // the safe-area width.
        var fraction = longestLine * charWidthM / sheetWidthM;
        return Math.Min(fraction, safeArea.Right - safeArea.Left);
    }

    /// <summary>Note anchor is its top-left corner; ink extends right and down from it.</summary>
    private static double[] NoteBox(double x, double y, double width, double height) => new[] { x, y - height, x + width, y };

    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
}
