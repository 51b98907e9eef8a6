using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// What the reference's overall-size dimensions commonly state, learned across its sheets: per
/// overall view role, the sizes it states and the tolerance each one carries. When every size of
/// a role states the same symmetric tolerance, that is the office's firm, and it is carried once
/// as each overall size's own, so a run over a new model states the reference's tolerances
/// rather than none.
/// </summary>
public static class ReferenceOverallTolerances {
    public static List<OverallSizeTolerance>? Of(
        DrawingDocumentModel reference,
        ReferenceLayout layout
    ) {
        var learned = layout.Sheets
            .SelectMany(sheet => sheet.Views)
            .Where(view => view.Role is ReferenceViewRole.Primary
                or ReferenceViewRole.Projected
                or ReferenceViewRole.FlatPattern)
            .Select(view => StatedSizes(reference, view))
            .GroupBy(view => view.Role, StringComparer.Ordinal)
            .Select(role => Learned(role.Key, role.ToList()))
            .OfType<OverallSizeTolerance>()
            .ToList();
        // An empty list becomes null, so a reference without any toleranced overall size yields no
        // learned tolerances at all rather than an empty set.
        return learned.Count > 0 ? learned : null;
    }

    private static ViewSizes StatedSizes(
        DrawingDocumentModel reference,
        ReferenceLayoutView view
    ) {
        var role = OverallSizeRoles.Of(view.Kind);
        var drawn = reference.Views.FirstOrDefault(drawn =>
            string.Equals(drawn.Name, view.Name, StringComparison.Ordinal));
        // A layout view with no drawn view of the same name states nothing, and its sizes stay
        // null rather than empty.
        var statings = drawn is not null
            ? DdmOverallSize.StatingOn(reference, drawn)
            : null;
        var sizes = statings?
            .Select(TolerancedOf)
            .ToList();
        return new ViewSizes(role, sizes);
    }

    private static Toleranced TolerancedOf(DdmOverallSize.Stating stating) =>
        new(
            stating.SizeMm,
            DrawingDimensionToleranceKinds.Named(stating.Dimension.Protocol?.ToleranceType),
            stating.Dimension.Protocol?.ToleranceMin,
            stating.Dimension.Protocol?.ToleranceMax);

    /// <summary>
    /// The role's learned tolerance, the widest stated size the learned <c>UpTo</c> survival
    /// limit, or <c>null</c> when no size of the role carries a tolerance at all. The kind and
    /// band are only learned when every view states sizes and all of them carry the same
    /// symmetric tolerance; otherwise they stay unset.
    /// </summary>
    private static OverallSizeTolerance? Learned(
        string role,
        IReadOnlyList<ViewSizes> views
    ) {
        var sized = views
            .SelectMany(view => view.Sizes ?? [])
            .ToList();
        // Only "none" or unnamed kinds means nothing to learn; the role is dropped by the OfType
        // filter above.
        if (!sized.Any(size => size.Carries))
            return null;
        // Safe to index here because the check above found at least one size in the list.
        var first = sized[0];
        // A view with no drawn match or no statings has null sizes, which blocks a firm tolerance
        // for the whole role even when every other size agrees.
        var same = views.All(view => view.Sizes is not null)
            && first.Kind == "symmetric"
            && sized.All(size => size.SameAs(first));
        return new OverallSizeTolerance {
            Role = role,
            Kind = same ? first.Kind : null,
            MinMm = same ? first.MinMm : null,
            MaxMm = same ? first.MaxMm : null,
            UpToMm = sized.Max(size => size.SizeMm),
        };
    }

    private sealed record ViewSizes(
        string Role,
        IReadOnlyList<Toleranced>? Sizes);

    private sealed record Toleranced(
        double SizeMm,
        string Kind,
        double? MinMm,
        double? MaxMm) {
        /// <summary>
        /// The size states a tolerance at all. <c>"none"</c> is the reference drawing's resting
        /// state, the untoleranced sizes a fabricator gets by default, not a firm to repeat.
        /// </summary>
        public bool Carries => Kind is not null && Kind != "none";

        /// <summary>
        /// Min and max compare as nullable values, so two sizes lacking a band match each other but
        /// not one that has one.
        /// </summary>
        public bool SameAs(Toleranced other) =>
            Kind == other.Kind
            && Nullable.Equals(MinMm, other.MinMm)
            && Nullable.Equals(MaxMm, other.MaxMm);
    }
}
