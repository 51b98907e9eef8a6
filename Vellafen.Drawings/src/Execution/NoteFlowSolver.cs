using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Resolves overlapping drawing notes by nudging them vertically, one note at a time.
///
/// Notes are handled top-down (highest anchor first, then left to right). Each note is checked
/// against the notes already placed and against the caller's keep-out zones, and is moved just
/// far enough to clear whatever it hits. Width and height are taken from each note's
/// <see cref="NoteBox.Extent"/>.
/// </summary>
public static class NoteFlowSolver
{
    /// <summary>Minimum clear gap, in metres, left between a nudged note and what it overlapped.</summary>
    private const double Gap = 0.003;

    /// <summary>Fallback sheet border margin, in metres, used when the caller passes none.</summary>
    private const double SheetMargin = 0.005;

    /// <summary>
    /// A keep-out zone whose vertical centre lies in the bottom 40% of the sheet is treated as the
    /// title-block band: a note hitting it is moved up above the band instead of down below it.
    /// </summary>
    private const double BottomBandFraction = 0.4;

    /// <summary>
    /// An axis-aligned note rectangle, in drawing-sheet metres with the origin at the bottom-left
    /// corner. <see cref="Extent"/> is <c>[minX, minY, maxX, maxY]</c>; the solver works on its own
    /// copies and never writes back into these boxes.
    ///
    /// <see cref="AnchorX"/>/<see cref="AnchorY"/> carry the note's anchor so <see cref="Solve"/>
    /// can report <see cref="Move.NewAnchorX"/>/<see cref="Move.NewAnchorY"/>; they also set the
    /// order in which notes are resolved.
    /// </summary>
    public sealed class NoteBox
    {
        public string Id { get; init; } = "";
        public double[] Extent { get; init; }
        public double AnchorX { get; init; }
        public double AnchorY { get; init; }
    }

    /// <summary>
    /// One note that had to be moved; notes that needed no movement are not returned.
    /// <see cref="Resolved"/> is false when the note still overlaps something after the solver's
    /// pass budget.
    /// </summary>
    public sealed class Move
    {
        /// <summary>Same id as the <see cref="NoteBox"/> that was moved.</summary>
        public string Id { get; init; } = "";
        public double NewAnchorX { get; init; }
        public double NewAnchorY { get; init; }
        public string Reason { get; init; } = "";
        public bool Resolved { get; init; } = true;
    }

    /// <summary>
    /// Resolves overlaps among <paramref name="notes"/> and against <paramref name="keepOuts"/>.
    /// A note that runs past the side border is first shifted back inside
    /// <paramref name="borderMarginMetres"/>. Then, for a bounded number of passes, a note that
    /// overlaps an already-placed note or a keep-out zone is moved just below it — or, for the
    /// title-block band, just above it — and clamped back inside the top/bottom border. Once the
    /// border has clamped the note, the direction of the next nudge is reversed; a second clamp
    /// ends the note's passes. Returns one <see cref="Move"/> per note that moved.
    /// </summary>
    public static List<Move> Solve(
        IReadOnlyList<NoteBox> notes, double sheetW, double sheetH,
        IReadOnlyList<double[]> keepOuts = null, double borderMarginMetres = SheetMargin)
    {
        var moves = new List<Move>();
        // Empty input or a non-positive sheet size returns an empty list, so the caller always
        // gets a list and never null.
        if (notes == null || notes.Count == 0 || sheetW <= 0 || sheetH <= 0) return moves;
        var border = borderMarginMetres > 0 ? borderMarginMetres : SheetMargin;
        // Notes whose extent has fewer than four values are dropped here and never show up among
        // the moves.
        var ordered = notes
            .Where(n => n.Extent is { Length: >= 4 })
            .OrderByDescending(n => n.AnchorY)
            .ThenBy(n => n.AnchorX)
            .ToList();
        var placed = new List<double[]>();
        foreach (var note in ordered)
        {
            // This is a copy, so the caller's extent stays as given and the anchor delta further
            // down can measure the move against it.
            var box = (double[])note.Extent.Clone();
            var width = box[2] - box[0];
            var height = box[3] - box[1];
            // A degenerate box is skipped before it is added to placed, so later notes never
            // collide with it.
            if (width <= 0 || height <= 0) continue;

            // Which already-placed note, else which keep-out zone, the box currently overlaps.
            // At most one of the two is non-null; both are null when the box is free.
            (double[] hit, double[] keepOut) KeepOutAt()
            {
                var notesHit = placed.FirstOrDefault(p => RectGeometry.Intersect(box, p));
                if (notesHit != null) return (notesHit, null);
                // Notes are checked before keep-out zones, so when a box overlaps both it reports
                // only the note.
                return (null, (keepOuts ?? Array.Empty<double[]>()).FirstOrDefault(k => k.Length >= 4 && RectGeometry.Intersect(box, k)));
            }

            var moved = false;
            var clampedAtBorder = false;
            var reason = "";
            // Put a note that runs past the side border back inside the border margin before the
            // vertical passes measure it.
            var startShift = HorizontalShift(box, width, sheetW, border);
            if (startShift != 0)
            {
                box[0] += startShift;
                box[2] += startShift;
                moved = true;
                reason = "ran past the sheet border";
            }

            // The note is re-checked after every nudge: moving it may put it on yet another box.
            for (var pass = 0; pass < 16; pass++)
            {
                var (hit, hitKeepOut) = KeepOutAt();
                var blocker = hit ?? hitKeepOut;
                // A free box ends the passes early. Otherwise the loop stops after 16 nudges even
                // if the box still overlaps something.
                if (blocker == null) break;

                moved = true;
                // "On the title block's band" is judged by the keep-out zone's vertical centre.
                var landedOnTitleBlock = hitKeepOut != null &&
                                         (blocker[1] + blocker[3]) / 2.0 <= BottomBandFraction * sheetH;
                reason = hit != null ? "overlapped another note"
                       : landedOnTitleBlock ? "overlapped the title-block band"
                       : "overlapped a keep-out zone";
                // After one border clamp the direction flips: notes now go below the band and
                // above other blockers. For example, a note bottom at 0.010 hitting a note whose
                // top is 0.050 moves by 0.050 + 0.003 - 0.010 = 0.043.
                var downShift = (clampedAtBorder ? !landedOnTitleBlock : landedOnTitleBlock)
                    ? blocker[3] + Gap - box[1]          // sit the note just above the hit box/band
                    : blocker[1] - Gap - box[3];         // drop the note just below the hit box/band
                box[1] += downShift;
                box[3] += downShift;

                // The bottom margin is tested first. A box taller than the sheet minus both
                // margins ends up clamped to the bottom and still hangs past the top.
                var borderShift = box[1] < border ? border - box[1]
                    : box[3] > sheetH - border ? (sheetH - border) - box[3]
                    : 0;
                if (borderShift != 0)
                {
                    box[1] += borderShift;
                    box[3] += borderShift;
                    // A second border clamp means there is nowhere left to go.
                    if (clampedAtBorder) break;
                    clampedAtBorder = true;
                }
            }
            // This is measured against the boxes placed before this note, so Resolved says nothing
            // about notes placed after it.
            var finalResolution = KeepOutAt();
            // The box is placed even when it is unresolved, so later notes route around wherever
            // this one ended up.
            placed.Add(box);
            if (!moved) continue;
            moves.Add(new Move
            {
                Id = note.Id,
                NewAnchorX = note.AnchorX + (box[0] - note.Extent[0]),
                NewAnchorY = note.AnchorY + (box[3] - note.Extent[3]),
                Reason = reason,
                Resolved = finalResolution.hit == null && finalResolution.keepOut == null,
            });
        }
        return moves;
    }

    /// <summary>The horizontal shift (metres, same sign as the move direction) that carries a
    /// note back inside the border margin, or 0 when it already fits or when the sheet is
    /// narrower than the box plus both margins.</summary>
    private static double HorizontalShift(double[] box, double width, double sheetW, double margin)
    {
        // A box too wide for the margins is left where it is, because any shift would only push it
        // off the other side.
        if (width > sheetW - 2 * margin) return 0;
        if (box[0] < margin) return margin - box[0];
        // The left edge is checked first. A box can only fail one side here, since it fits within
        // the margins.
        if (box[2] > sheetW - margin) return (sheetW - margin) - box[2];
        return 0;
    }
}
