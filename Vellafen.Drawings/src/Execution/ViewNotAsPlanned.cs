namespace Vellafen.Drawings.Execution;

/// <summary>
/// One view declaration that was not placed as planned: its kind, whether it was required, and why.
/// </summary>
internal sealed record ViewNotAsPlanned(string Kind, bool Required, string Why);

/// <summary>
/// A sheet left with no view on it: every requested view came back not as planned.
/// </summary>
public sealed record NothingDrawn(IReadOnlyList<string> Views, string Why)
{
    /// <summary>
    /// Null when the run placed any view, or when nothing was reported as not planned. Otherwise names the
    /// views that were not drawn, with the reason of the first required one (or of the first one).
    /// </summary>
    internal static NothingDrawn? On(SheetOutcome run)
    {
        // A sheet that placed even one view, or reported nothing missing, is not treated as empty.
        if (run.PlacedViews.Count <= 0 && run.ViewsNotAsPlanned.Count > 0)
        {
            // Kinds repeat across declarations, so they are collapsed ignoring case while keeping
            // first-seen order.
            var views = run.ViewsNotAsPlanned.Select(view => view.Kind).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A required view's reason is preferred because it explains the failure better than an
            // optional one's.
            var reason = run.ViewsNotAsPlanned.FirstOrDefault(view => view.Required) ?? run.ViewsNotAsPlanned[0];

            return new NothingDrawn(views, reason.Why);
        }

        return null;
    }
}

/// <summary>
/// What drafting did about drafts SolidWorks was ALREADY holding of the model: nothing left in the way,
/// or the open draft that holds unsaved work and so was not closed.
/// </summary>
public sealed record OpenDraftsCleared(DrawingHeldOpen.WithUnsavedChanges? Unsaved)
{
    /// <summary>
    /// The cast picks the record's constructor with a null Unsaved, meaning no open draft was left
    /// in the way.
    /// </summary>
    public static OpenDraftsCleared Nothing { get; } = new((DrawingHeldOpen.WithUnsavedChanges?)null);
}
