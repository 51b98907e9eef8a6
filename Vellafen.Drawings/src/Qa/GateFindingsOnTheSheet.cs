/*
 * Turns one gate marker left on a sheet into a single LayoutIssue, or into null. IssueOf drops
 * markers without the gate prefix, looks each marker entity up on the sheet as a dimension or a
 * note, and then picks an issue code from the rest of the marker code together with the count and
 * kind of subjects it found. The helpers below only sort those subjects into the dimension and
 * note slots of the issue they build.
 */
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// Which of a gate's subjects the sheet printed, and what kind of thing each one is.
/// </summary>
public static class GateFindingsOnTheSheet
{
    /// <summary>
    /// The <see cref="LayoutIssue"/> for one marker the job left on the sheet, or null when the
    /// marker is not a gate, or when the sheet printed nothing the issue could be about.
    /// </summary>
    public static LayoutIssue IssueOf(DrawingReviewMarker marker, DrawingLayoutSnapshot sheet)
    {
        ArgumentNullException.ThrowIfNull(marker);
        ArgumentNullException.ThrowIfNull(sheet);

        // The prefix test is ordinal, so case must match exactly, and any other marker yields null
        // before the sheet is consulted.
        if (!marker.Code.StartsWith("gate.", StringComparison.Ordinal))
        {
            return null;
        }

        // A null entity list counts as empty. An entity that is neither a dimension nor a note
        // becomes a null entry, and since a type pattern such as Shown x never matches null, one
        // such entry makes every subject-based arm below fail.
        List<Shown> shown = (marker.Entities ?? [])
            .Select(entity => ShownOn(entity, sheet))
            .ToList();

        string view = Supplied.Text(marker.ViewName);

        // Arms are tried in order and the first match wins. For example,
        // gate.overlap.text_geometry led by a dimension gives dimension_text_over_geometry, while
        // the same code led by a note gives note_overlaps_view. A code that matches no arm, or
        // subjects of the wrong count or kind, gives null.
        return marker.Code.Substring("gate.".Length) switch
        {
            "overlap.line_text" or "overlap.leader_text" when shown is [Shown line, Shown struck] => Crossing(line, struck, view),
            "overlap.text_text" or "overlap.text_buried" when shown is [Shown one, Shown other] => Overlapping(one, other, view),
            "overlap.text_geometry" when shown is [Shown is_dimension, ..] && is_dimension.IsADimension =>
                Issue("dimension_text_over_geometry", view, dimension: is_dimension.Id),
            "overlap.text_geometry" or "overlap.note_geometry" or "overlap.bend_note_geometry" when shown is [Shown on_paper, ..] && !on_paper.IsADimension =>
                Issue("note_overlaps_view", view, note: on_paper.Id),
            "overlap.section_line" when shown is [Shown is_dimension, ..] && is_dimension.IsADimension =>
                Issue("section_line_crosses_text", view, dimension: is_dimension.Id),
            "sheet.text_outside" when shown is [Shown one] => Of("text_crosses_border", one, view),
            "overlap.text_format" when shown is [Shown one] => Of("text_over_format", one, view),
            "legibility.dimension_floats" when shown is [Shown is_dimension] && is_dimension.IsADimension =>
                Issue("dimension_far_from_view", view, dimension: is_dimension.Id),
            "sheet.view_off_paper" when view is not null => Issue("view_off_sheet", view: view),
            "sheet.view_outside" when view is not null => Issue("view_outside_safe_area", view: view),
            _ => null
        };
    }

    private static Shown ShownOn(string entity, DrawingLayoutSnapshot sheet)
    {
        // The dimension lookup runs first, so an id that both lookups would find is treated as a
        // dimension.
        if (SheetWords.DimensionIn(entity, sheet) is not null)
        {
            return new Shown(entity, IsADimension: true);
        }
        if (SheetWords.NoteIn(entity, sheet) is not null)
        {
            return new Shown(entity, IsADimension: false);
        }
        return null;
    }

    private static LayoutIssue Crossing(Shown line, Shown struck, string view)
    {
        // Only when both subjects are dimensions is this a line crossing, and then the issue names
        // the struck dimension. Any other pair is reported as an overlap.
        if (line.IsADimension && struck.IsADimension)
        {
            return Issue("dimension_line_crosses_text", view, dimension: struck.Id);
        }
        return Overlapping(line, struck, view);
    }

    /// <summary>
    /// Mixed pairs put the dimension and the note in their own slots whatever their order, while
    /// two notes keep only the first.
    /// </summary>
    private static LayoutIssue Overlapping(Shown one, Shown other, string view) => (one.IsADimension, other.IsADimension) switch
    {
        (true, true) => Issue("dimension_overlaps_dimension", view, dimension: one.Id),
        (true, false) => Issue("dimension_overlaps_note", view, dimension: one.Id, note: other.Id),
        (false, true) => Issue("dimension_overlaps_note", view, dimension: other.Id, note: one.Id),
        (false, false) => Issue("note_overlaps_note", view, note: one.Id)
    };

    private static LayoutIssue Of(string code, Shown text, string view) => text.IsADimension
        ? Issue(code, view, dimension: text.Id)
        : Issue(code, view, note: text.Id);

    /// <summary>
    /// Every issue built here has severity error.
    /// </summary>
    private static LayoutIssue Issue(string code, string view, string dimension = null, string note = null) => new()
    {
        Code = code,
        Severity = "error",
        ViewName = view,
        DimensionId = dimension,
        NoteId = note
    };

    private sealed record Shown(string Id, bool IsADimension);
}
