using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Planning;

public static class PlannedViewFrames
{
    /// <summary>
    /// The frame to lay a view's geometry out in. It starts from the standard
    /// frame for the kind of the view that the chain of projected-from-parent
    /// views begins at. It is then unfolded along each projection's cut
    /// direction, from that view down to this one. The chain stops at a missing
    /// or repeated parent, or at a direction that fixes no cut axis. When the
    /// starting view's kind has no standard frame, the frame for the view's own
    /// kind is used instead; the result is null when that has none either.
    /// </summary>
    public static ViewAxisFrame Of(DrawingViewSpec view, IReadOnlyList<DrawingViewSpec> sheetViews, bool firstAngle)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(sheetViews);

        var folds = new Stack<string>();
        // The starting view is marked seen, so a parent chain that loops back to it stops instead
        // of cycling forever.
        var seen = new HashSet<DrawingViewSpec>(ReferenceEqualityComparer.Instance) { view };
        var candidate = view;

        while (candidate is { CreationIntent: "projected_from_parent" }
            && candidate.SectionDirection is { } direction
            && ViewProjectionDirections.FixesCutAxis(direction))
        {
            var parent = ParentOf(candidate, sheetViews);
            if (parent is null || !seen.Add(parent))
                break;

            // A stack, because folds are gathered walking up from this view but must be applied
            // from the chain's start back down.
            folds.Push(direction);
            candidate = parent;
        }

        var frame = StandardViewAxes.For(KindOf(candidate));
        // The collected folds are dropped here: they belong to the chain's start, not to this
        // view's own kind.
        if (frame is null)
            return StandardViewAxes.For(KindOf(view));

        while (folds.TryPop(out var direction))
            frame = StandardViewAxes.Unfolded(frame, direction, firstAngle);

        return frame;
    }

    /// <summary>
    /// The axes shown by the view's frame, which is taken in third angle.
    /// The result is null when the view has no frame.
    /// </summary>
    public static ShownAxes? AxesOf(DrawingViewSpec view, IReadOnlyList<DrawingViewSpec> sheetViews)
    {
        // Axis names do not depend on projection angle, so third angle is fixed here.
        var frame = Of(view, sheetViews, firstAngle: false);

        return frame is null
            ? null
            : new ShownAxes(frame.HorizontalAxis, frame.VerticalAxis, frame.NormalAxis);
    }

    public static DrawingViewSpec ParentOf(DrawingViewSpec view, IReadOnlyList<DrawingViewSpec> sheetViews)
    {
        var parentId = view.ParentViewId;
        return parentId is null
            ? null
            : sheetViews.FirstOrDefault(other => string.Equals(other.Id, parentId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trimmed and lowercased so kind lookups ignore case and padding; a missing kind becomes
    /// empty.
    /// </summary>
    private static string KindOf(DrawingViewSpec view) =>
        view.Kind?.Trim().ToLowerInvariant() ?? "";
}
