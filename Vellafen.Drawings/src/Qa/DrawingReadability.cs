namespace Vellafen.Drawings.Qa;

using Vellafen.Drawings.Contracts;

/// <summary>
/// Whether a rule that concerns the drawing's readability has the means to act on the sheet as it stands: a span to change it through, and one that changes it and no more.
/// </summary>
public static class DrawingReadability
{
    /// <summary>The corrections that concern the drawing's readability.</summary>
    public static readonly IReadOnlySet<string> Actions = new HashSet<string>(StringComparer.Ordinal)
    {
        "viewInsideSheet", "viewMargin", "viewsApart", "viewOffTitleBlock", "viewOffTable",
        "showFormedPart", "enlargeViews", "separateText",
        "textOffGeometry", "lineClearOfText", "leaderClearOfText", "textOffSectionLine", "textOutsideArrows",
        "dimensionOffNote", "dimensionWithItsView", "removeDuplicateDimension", "shortenLeader", "dimensionNearView",
        "spreadDimensions", "raiseTextHeight", "uncrossLeaders", "placeDimensionOutside",
        "separateSymbols", "symbolOnSheet", "textInsideBorder", "noteOffView", "textOffFormat", "notesApart",
        "tableOnSheet", "bomOffTitleBlock", "balloonsClearOfTables", "balloonsApart",
        "reattachDimension", "recreateSection", "fitTitleText",
    }.ToReadOnlySet();

    /// <summary>The readability corrections that no editing tool can carry out on the sheet.</summary>
    public static readonly IReadOnlySet<string> NoRepairTool = new HashSet<string>(StringComparer.Ordinal)
    {
        "viewInsideSheet", "viewMargin", "viewsApart", "viewOffTitleBlock", "viewOffTable",
        "showFormedPart", "enlargeViews", "raiseTextHeight", "tableOnSheet", "bomOffTitleBlock",
        "separateSymbols", "symbolOnSheet", "reattachDimension", "recreateSection", "fitTitleText",
    }.ToReadOnlySet();

    public static bool Covers(DrawingRevision revision) => Covers(revision.Action);

    public static bool IsWorkable(DrawingRevision revision) => IsWorkable(revision.Action);

    public static bool Covers(LayoutIssue issue) => Covers(ActionOf(issue));

    public static bool IsWorkable(LayoutIssue issue) => IsWorkable(ActionOf(issue));

    /// <summary>Whether an editing tool can repair the issue: its correction is workable.</summary>
    public static bool IsRepairable(LayoutIssue issue) => IsWorkable(issue);

    /// <summary>
    /// A null action is never covered, so a catalog rule without an action falls outside
    /// readability.
    /// </summary>
    private static bool Covers(string? action)
        => action is string a && Actions.Contains(a);

    /// <summary>
    /// A correction is workable only when it is a readability action and is not on the no-tool
    /// list, so every entry of NoRepairTool is covered but never workable.
    /// </summary>
    private static bool IsWorkable(string? action)
        => action is string a && Covers(a) && !NoRepairTool.Contains(a);

    /// <summary>
    /// A layout issue maps to its correction through the catalog rule keyed "layout." plus its
    /// code, so an issue with code "text_overlap" looks up "layout.text_overlap".
    /// </summary>
    private static string? ActionOf(LayoutIssue issue)
        => DrawingRevisionCatalog.RuleFor("layout." + issue.Code).Action;

    /// <summary>Why a dimension deletion is refused, or null where the request deletes no dimension or deletes a duplicate the detector flagged on the work list.</summary>
    public static string? Refusal(DrawingEditRequest request, DrawingLayoutSnapshot current, ReadabilityWorkList workList)
    {
        // Any tool other than dimension deletion passes untouched, and the tool name is matched
        // ignoring case.
        if (!string.Equals(request.Tool, "delete_drawing_dimension", StringComparison.OrdinalIgnoreCase)
            || IsListedDuplicate(request.DimensionId, current, workList))
        {
            return null;
        }

        // The refusal names the dimension so the caller can report which deletion was blocked.
        return $"dimension '{request.DimensionId}' is not a duplicate the detector confirmed on the work list, so it stays: this pass deletes only an exact second copy of a dimension";
    }

    /// <summary>
    /// A blank id never counts as listed. The id must match a "dimension_duplicate_value" issue on
    /// the current sheet that the work list also holds, so a duplicate the detector found but the
    /// list left out is still refused.
    /// </summary>
    private static bool IsListedDuplicate(string dimensionId, DrawingLayoutSnapshot current, ReadabilityWorkList workList)
        => !string.IsNullOrWhiteSpace(dimensionId)
            && current.Issues.Any(issue => issue.Code == "dimension_duplicate_value"
                && string.Equals(issue.DimensionId, dimensionId, StringComparison.OrdinalIgnoreCase)
                && workList.Lists(issue));
}
