using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The execution-side projection rule the placement policy rests on:
/// which view a plan entry offers as its alignment anchor, and which axis the
/// solver frees for it.
/// </summary>
internal static class ViewAlignmentPolicy
{
    /// <summary>
    /// Whether a view's placement contract ties it to its parent: a
    /// projection shares the parent's shape line along the preserved axis,
    /// and a section's cut plane inherits directly from the parent view.
    /// Any other creation intent leaves the view unaligned.
    /// </summary>
    public static bool IsAlignedToParent(string? creationIntent)
        => string.Equals(creationIntent, "projected_from_parent",
               StringComparison.OrdinalIgnoreCase)
           || string.Equals(creationIntent, "section_from_parent",
               StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The anchor a plan entry may use, or null to leave the view free.
    /// Non-null only when the contract aligns to the parent AND that parent
    /// was actually created.
    ///
    /// <paramref name="parentWasCreated"/> is a predicate rather than a
    /// collection so the caller decides which view ids count as created.
    /// </summary>
    public static string? ResolveParentId(string? creationIntent, string? parentViewId,
        Func<string, bool> parentWasCreated)
    {
        // Only the two parent-tied intents, compared case-insensitively, can yield an anchor; a
        // null intent yields none.
        if (!IsAlignedToParent(creationIntent)) return null;
        // The predicate is never called with a null or blank id.
        if (string.IsNullOrWhiteSpace(parentViewId)) return null;
        // An aligned view whose parent was not created falls back to free placement instead of
        // anchoring to a missing view.
        return parentWasCreated(parentViewId) ? parentViewId : null;
    }

    /// <summary>
    /// The axis <see cref="ViewPlacementSolver"/> may re-place on for a view
    /// of a given shape. A projection frees only the coordinate across the
    /// line it projects along: a vertical cut re-places horizontally,
    /// anything else re-places vertically. A view not aligned to its parent
    /// is free on both axes.
    /// </summary>
    public static ViewPlacementSolver.FreeAxis FreeAxisFor(string? creationIntent, bool verticalCut)
        => !IsAlignedToParent(creationIntent)
            ? ViewPlacementSolver.FreeAxis.Both
            : verticalCut
                ? ViewPlacementSolver.FreeAxis.X
                : ViewPlacementSolver.FreeAxis.Y;

    /// <summary>
    /// The axis a view's projection direction preserves, expressed as the
    /// free axis <see cref="ViewPlacementSolver"/> must therefore leave
    /// alone. A view that keeps A2 has its A2 position as a constraint, so
    /// placement may vary only along A1.
    ///
    /// Only directions preserving A1 or A2 are recognised; anything else
    /// falls back to comparing the sheet positions.
    /// </summary>
    public static ViewPlacementSolver.FreeAxis DeriveFreeAxis(
        string? sectionDirection, double[]? childPosition, double[]? parentPosition)
    {
        // Returns index 0 for A1 and 1 for A2; any other value or null falls through to the
        // positional comparison.
        var axis = ViewProjectionDirections.PreservedAxis(sectionDirection);
        if (axis.HasValue)
        {
            switch (axis.Value)
            {
                // The preserved A1 coordinate is the constraint, so only the A2 (sheet Y)
                // coordinate may move.
                case 0: return ViewPlacementSolver.FreeAxis.Y; // preserves A1 → re-place along A2
                case 1: return ViewPlacementSolver.FreeAxis.X; // preserves A2 → re-place along A1
            }
        }

        // Unrecognised direction: fall back to whichever coordinates coincide.
        return DeriveFreeAxis(childPosition, parentPosition);
    }

    /// <summary>
    /// Position-proximity fallback for <see cref="DeriveFreeAxis(string?, double[]?, double[]?)"/>
    /// when no recognised direction is available: the axis along which the
    /// child sits near the parent is the coincident one and must stay fixed.
    /// </summary>
    public static ViewPlacementSolver.FreeAxis DeriveFreeAxis(double[]? childPosition, double[]? parentPosition)
    {
        // Positions shorter than two coordinates, or null, give no basis for comparison, so both
        // axes stay free.
        if (childPosition is not { Length: >= 2 } || parentPosition is not { Length: >= 2 }) return ViewPlacementSolver.FreeAxis.Both;
        // The larger offset marks the projection direction: child at (100, 40) under parent (102,
        // 200) differs by 160 in Y versus 2 in X, giving Y free. Equal offsets choose Y.
        return Math.Abs(childPosition[1] - parentPosition[1]) >= Math.Abs(childPosition[0] - parentPosition[0])
            ? ViewPlacementSolver.FreeAxis.Y
            : ViewPlacementSolver.FreeAxis.X;
    }
}
