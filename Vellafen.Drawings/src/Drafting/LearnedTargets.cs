using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Drafting;

/// <summary>Where the things the model names live in a drawing program's views.</summary>
public static class LearnedTargets
{
    /// <summary>The components the model names, in a stable order: unsuppressed, named, and
    /// sorted by name.</summary>
    public static IReadOnlyList<IndexedComponent> Components(ModelContextSummary model) =>
        ((model.Geometry?.Components ?? [])
            .Where(component => !component.Suppressed && !string.IsNullOrWhiteSpace(component.Name))
            .OrderBy(component => component.Name, StringComparer.OrdinalIgnoreCase))
            .ToList();

    /// <summary>The unsuppressed features of one type, in tree order.</summary>
    public static IReadOnlyList<IndexedFeature> FeaturesOfType(ModelContextSummary model, string typeName) =>
        string.IsNullOrEmpty(typeName)
            ? Array.Empty<IndexedFeature>()
            : [.. (model.Geometry?.Features ?? [])
                .Where(feature => !feature.Suppressed && string.Equals(feature.TypeName, typeName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(feature => feature.Order)];

    /// <summary>Whether a view shows something with these extents. A detail view shows only
    /// what overlaps its circle in the view's plane; any other view shows everything.</summary>
    public static bool Shows(ProgramView view, ExtentsMm? extents)
    {
        var detail = view.Detail;

        // Without a detail circle, or without two in-plane axes to test it on, nothing can be
        // clipped, so the view counts as showing everything, even for null extents.
        if (detail is not { RadiusMm: > 0 } || view.PlaneAxes is not { Length: >= 2 })
        {
            return true;
        }

        // A detail view cannot place something with unknown extents, so null extents never count
        // as shown here.
        return extents is not null && Overlaps(extents, detail, view.PlaneAxes);
    }

    /// <summary>The components this view shows.</summary>
    public static IReadOnlyList<IndexedComponent> Enclosed(ProgramView view, ModelContextSummary model) =>
        Components(model).Where(component => Shows(view, component.Extents)).ToList();

    /// <summary>
    /// The overlap is tested on the square around the circle, per axis: a thing near a corner of
    /// that square counts as shown though it lies outside the circle.
    /// </summary>
    private static bool Overlaps(ExtentsMm extents, DetailSpec detail, int[] axes) =>
        axes.Take(2).All(axis =>
            extents.MinAlong(axis) <= detail.CenterMm[axis] + detail.RadiusMm &&
            extents.MaxAlong(axis) >= detail.CenterMm[axis] - detail.RadiusMm);

    /// <summary>The views in one role; every view when no role is given.</summary>
    public static IReadOnlyList<ProgramView> InRole(DrawingProgram program, string viewRole) =>
        string.IsNullOrEmpty(viewRole)
            ? program.Views
            : program.Views.Where(view => string.Equals(view.Role, viewRole, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>The view the program resolved one of the things the model names into: a detail
    /// view whose target encloses it, else a detail view that shows its part, else the first
    /// view in the role that shows the part's extents, else any view that does.</summary>
    public static ProgramView? Showing(DrawingProgram program, LearnedTarget target, ModelContextSummary model, string? viewRole = null)
    {
        // A target that names nothing has no view.
        if (!target.Names)
        {
            return null;
        }

        // Extents stay null when no component matches; then only views without a detail circle can
        // show it, so the last two steps fall back to the first plain view.
        var extents = Components(model)
            .FirstOrDefault(c => ComponentFiles.AreTheSamePart(c.Name, target.Component))?.Extents;

        // A detail view whose target encloses the thing comes first, then a detail view that
        // shows the part the target names.
        return program.Views.FirstOrDefault(view => view.Detail?.Target?.Encloses(target.Component, target.Feature) == true)
               ?? program.Views.FirstOrDefault(view => view.Detail is not null &&
                   Enclosed(view, model).Any(component => ComponentFiles.AreTheSamePart(component.Name, target.Component)))
               ?? InRole(program, viewRole).FirstOrDefault(v => Shows(v, extents))
               ?? program.Views.FirstOrDefault(v => Shows(v, extents));
    }
}
