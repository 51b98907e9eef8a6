using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// One piece of text placed on a sheet, as a layout the collision, crossing and format
/// gates read.
/// </summary>
public sealed record PlacedText(
    string Id,
    string Kind,
    string Sheet,
    string? View,
    IReadOnlyList<TextFootprint> Cells,
    bool FormatOwned,
    IReadOnlyList<(double X1, double Y1, double X2, double Y2)> Lines,
    /// <summary>True for a note that annotates one view, which has no label of its own to
    /// carry View and carries its attachment point instead.</summary>
    bool OwnedByAView = false,
    double[]? AttachM = null,
    /// <summary>True for a note DDM draws with a dimension line and a single end-mark,
    /// whose one arrowhead is the leader's terminator, not a through-to-through
    /// dimension's second end.</summary>
    bool Leadered = false,
    /// <summary>True for a balloon — a part number drawn inside a circle.</summary>
    bool Balloon = false,
    /// <summary>True for a bend note.</summary>
    bool BendNote = false)
{
    /// <summary>The kinds of placed text.</summary>
    public const string DimensionKind = "dimension";

    /// <summary>
    /// Kind is compared to these constants exactly and case-sensitively, so a kind spelled any
    /// other way is never treated as a note or a table.
    /// </summary>
    public const string NoteKind = "note";

    /// <summary>
    /// Table text is read from the table's box; these kinds name the source and nothing more.
    /// </summary>
    public const string TableKind = "table";

    /// <summary>
    /// The text's footprint when it is one box, or the bounds of its cells otherwise. Gates over
    /// the text as a whole read this; a gate about a particular cell reads <see cref="Cells"/>.
    /// </summary>
    public TextFootprint Footprint => Cells.Count == 1 ? Cells[0] : TextFootprint.Of(TextFootprint.BoundsOf(Cells));

    /// <summary>The area the text pins down, in square millimetres.</summary>
    public double Area => Cells.Sum(cell => cell.Area);

    /// <summary>
    /// Text that no format owns and that is not a balloon.
    /// </summary>
    public bool IsPlacedTextBox => !FormatOwned && !Balloon;

    /// <summary>
    /// A note that no format owns and that is not leadered.
    /// </summary>
    public bool IsAFreeStandingNote => Kind is NoteKind && !FormatOwned && !Leadered;

    /// <summary>Whether this text annotates <paramref name="view"/> — it names the view, or it
    /// carries an attachment point inside the view's box — and so is part of that view's
    /// drawn face rather than a stray floating over its ground.</summary>
    public bool AnnotatesItsOwn(DdmView view, SheetBox viewBox)
        => OwnedByAView
            && (View is null
                ? AttachM is { Length: >= 2 } a && viewBox.Contains(new SheetBox(a[0], a[1], a[0], a[1]), 0)
                : string.Equals(View, view.Name, System.StringComparison.Ordinal));

    /// <summary>Whether any cell of this text meets any cell of <paramref name="other"/>.</summary>
    public bool Intersects(PlacedText other, double tolerance)
        => Cells.Any(cell => other.Cells.Any(theirs => cell.Intersects(theirs, tolerance)));

    /// <summary>Whether any cell of this text meets <paramref name="box"/>.</summary>
    public bool Intersects(SheetBox box, double tolerance)
        => Cells.Any(cell => cell.Intersects(TextFootprint.Of(box), tolerance));

    /// <summary>The area this text's cells share with <paramref name="other"/>'s.</summary>
    public double OverlapArea(PlacedText other)
        => Cells.Sum(cell => other.Cells.Sum(theirs => cell.Intersects(theirs, 0d) ? cell.OverlapArea(theirs) : 0d));

    /// <summary>Whether a line crosses any of the text's cells.</summary>
    public bool CrossedBy((double X1, double Y1, double X2, double Y2) line, double tolerance)
        => Cells.Any(cell => cell.SegmentCrosses(line.X1, line.Y1, line.X2, line.Y2, tolerance));

    /// <summary>
    /// Only the cells are shifted by dx and dy. The lines are replaced wholesale with the given
    /// list and not shifted, so the caller must pass lines already placed for the new position. All
    /// other fields carry over unchanged.
    /// </summary>
    public PlacedText Moved(double dx, double dy, IReadOnlyList<(double X1, double Y1, double X2, double Y2)> lines)
        => this with { Cells = [.. Cells.Select(cell => cell.Moved(dx, dy))], Lines = lines };
}
