using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Why a repair pass moves views before it moves annotations — and the one-line
/// repair for an issue the layout detector reports.
///
/// Repair passes are re-entrant: refine_drawing_sheet may be invoked again and again until
/// the sheet is "good enough". Rescaling or moving a view shifts what sits beside it, so an
/// annotation moved before the view settles may simply have to be moved again after it.
/// </summary>
public static class RefineFixOrder
{
    /// <summary>
    /// Issue codes that describe a view still waiting to move or rescale; any one of them open
    /// holds back the annotation tools below. Matching ignores case, so detector codes in any
    /// casing count.
    /// </summary>
    private static readonly HashSet<string> ViewGeometryIssueCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "view_off_sheet", "view_outside_safe_area", "view_overlaps_view",
        "view_overlaps_title_block", "view_overlaps_table", "view_too_close_to_border",
        "projected_view_wrong_side", "sheet_scale_mismatch",
    };

    // The tools that place, change or remove annotations — work a later view rescale
    // or move could undo.
    private static readonly HashSet<string> AnnotationPlacementTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "move_drawing_note", "delete_drawing_annotation", "move_drawing_dimension",
        "delete_drawing_dimension", "arrange_view_annotations", "recreate_section_view",
        "add_drawing_dimension",
    };

    /// <summary>True for an issue that describes a view waiting to be moved or rescaled.</summary>
    public static bool IsViewGeometryIssue(string code) =>
        !string.IsNullOrWhiteSpace(code) && ViewGeometryIssueCodes.Contains(code);

    /// <summary>True when the sheet carries any issue a view rescale could still invalidate.</summary>
    public static bool HasUnsettledViewGeometry(IEnumerable<LayoutIssue>? issues) =>
        issues is not null && issues.Any(i => IsViewGeometryIssue(i.Code));

    /// <summary>
    /// True when <paramref name="tool"/> should wait for the view pass ahead of it.
    /// </summary>
    public static bool ShouldDefer(string? tool, IEnumerable<LayoutIssue>? currentIssues) =>
        !string.IsNullOrWhiteSpace(tool) && AnnotationPlacementTools.Contains(tool)
        && HasUnsettledViewGeometry(currentIssues);

    /// <summary>
    /// The message a deferred tool call returns, naming the open view-geometry issues and
    /// sending the caller through the view pass first.
    /// </summary>
    public static string DeferMessage(IEnumerable<LayoutIssue>? currentIssues)
    {
        // A null list reads as no issues. Codes are listed once each, ignoring case, so three
        // overlapping views name "view_overlaps_view" a single time.
        var open = (currentIssues ?? Array.Empty<LayoutIssue>())
            .Where(i => IsViewGeometryIssue(i.Code))
            .Select(i => i.Code)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // This text is only built when ShouldDefer said yes, so the list of open issues is
        // normally not empty.
        return $"deferred: fix view geometry first — open issue(s): {string.Join(", ", open)}. " +
               "Rescaling/moving views invalidates annotation anchors, so reduce oversized " +
               "view scales (set_drawing_view_scale, then set_sheet_scale to match), settle " +
               "view placement (move_drawing_view), and only then adjust notes/dimensions.";
    }

    /// <summary>
    /// The single op that repairs a reported <see cref="LayoutIssue"/> — or null when no
    /// single safe move is known for it.
    /// </summary>
    public static string? SuggestRepair(LayoutIssue? issue)
    {
        // A missing issue or a blank code has no repair to suggest, the same as an unknown code.
        if (issue is null || string.IsNullOrWhiteSpace(issue.Code))
        {
            return null;
        }

        // The codes here are matched exactly, with case, unlike the case-insensitive sets above; a
        // code in other casing falls through to null.
        return issue.Code switch
        {
            "view_off_sheet" or "view_outside_safe_area" =>
                $"move_drawing_view('{issue.ViewName}') the minimal distance back inside the margin; " +
                "reduce scale ONLY if the outline is larger than the available room",
            "view_overlaps_view" or "view_overlaps_title_block" or "view_overlaps_table" => null,
            "sheet_scale_mismatch" =>
                "set_sheet_scale to the dominant view scale so the title block stays honest",
            "section_artifacts_detached" =>
                $"recreate_section_view(viewName: '{issue.ViewName}', parentViewName: from the issue message) — never move section artifacts manually",
            "view_too_close_to_border" =>
                $"move_drawing_view('{issue.ViewName}') a small step away from the sheet edge — translation only, no rescale",
            "projected_view_wrong_side" =>
                $"move_drawing_view('{issue.ViewName}') across its parent to the side the message " +
                "names, keeping the gap it had — the view is drawn correctly, only its place " +
                "contradicts the projection angle",
            "dimension_leader_too_long" or "dimension_overlaps_dimension" or
            "dimension_text_overlaps_text" or "dimension_text_over_geometry" or
            "dimension_text_inside_arrows" or "dimension_far_from_view" or
            "dimension_overlaps_note" or "dimension_line_crosses_text" =>
                $"arrange_view_annotations('{issue.ViewName}') once for the whole view " +
                "(deterministic lane spacing) instead of nudging each dimension; use " +
                "move_drawing_dimension only for a single stubborn text",
            "dimension_cluster_too_dense" =>
                $"delete_drawing_dimension on detector-flagged redundant copies first; then " +
                $"arrange_view_annotations('{issue.ViewName}') — spacing alone cannot fix an " +
                "over-full side",
            "dimension_overlaps_other_view" =>
                $"move_drawing_dimension('{issue.DimensionId}') back beside its owner view; if " +
                $"the two VIEWS are the " +
                $"problem, move_drawing_view('{issue.ViewName}') apart instead — arranging one " +
                "view's annotations " +
                "cannot separate texts that belong to different views",
            "dimension_duplicate_value" =>
                $"delete_drawing_dimension('{issue.DimensionId}') — the detector confirmed these " +
                "callouts dimension the SAME feature at the same value, so keep the one nearest " +
                "the feature it controls and delete the rest. Distinct features that merely " +
                "share a size are never reported here.",
            "section_line_crosses_text" =>
                $"move_drawing_dimension('{issue.DimensionId}') along its leader until no section " +
                "cutting line runs through its text — the leader stays on the feature it calls out",
            "note_overlaps_note" =>
                "move_drawing_note to restack the notes apart (text renders downward from the anchor)",
            "text_crosses_border" or "text_over_format" =>
                issue.DimensionId is { } moved
                    ? $"move_drawing_dimension('{moved}') back beside its view, fully inside the border and clear of the title block — or arrange_view_annotations on its view"
                    : "move_drawing_note to clear sheet space near its current anchor, fully inside the border and clear of the title block",
            "note_overlaps_view" =>
                "move_drawing_note to clear sheet space near its current anchor, fully inside the border",
            _ => null,
        };
    }
}
