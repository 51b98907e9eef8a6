using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The role of a view within an authored document — the one place that role is worked out.
/// A view's role is the direction its framing names where it has one; a projecting view that
/// stands off every axis is an <c>isometric</c>; any other view keeps its own type.
/// </summary>
public static class DdmViewRoles
{
    /// <summary>How far a matrix cell may lie from zero or one and still count as axis-aligned.</summary>
    private const double AxisAlignedTolerance = 1e-06;

    /// <summary>The view types whose framing is worked out from where they sit relative to their base view.</summary>
    private static readonly string[] Projections = ["projected", "standard", "named"];

    /// <summary>The projections that depend on another view — kept apart so two of them do not read as one, since there can be more than one of each on a sheet.</summary>
    private static readonly string[] Dependent = ["section", "detail", "auxiliary"];

    /// <summary>The role of a view: the direction its framing names, else <c>isometric</c> for a projection seen off every axis, else the view's own type.</summary>
    public static string RoleOf(DdmView view, DrawingDocumentModel ddm)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(ddm);

        // The framing wins over the off-axis test, so a projection whose frame resolves to a named
        // direction is never called isometric, whatever its matrix holds.
        if (FrameOf(view, ddm) is { } frame &&
            ProjectionFrames.DirectionName(frame) is { } direction)
        {
            return direction;
        }

        if (LooksAtTheModelFromOffAxis(view))
        {
            return "isometric";
        }

        return view.Type;
    }

    /// <summary>Whether a projecting view stands off every axis drawn.</summary>
    /// <remarks>
    /// An axis-aligned ddm matrix is exactly a transposition of the axes with reflections, so each
    /// row of it holds a <c>1</c> in its own column and zeros in the others; a cell any further from
    /// zero and one is a slope no reflection produces.
    /// </remarks>
    private static bool LooksAtTheModelFromOffAxis(DdmView view)
    {
        // Only projecting views with at least a 3×3 matrix are tested; section, detail and others
        // keep their own type here.
        if (Array.IndexOf(Projections, view.Type) < 0 ||
            view.ModelToView is not { Length: >= 9 } projection)
        {
            return false;
        }

        // A cell of 0.7 is off-axis, while −1, 0 and 1 are not; one such cell is enough to make
        // the view isometric.
        return projection.Take(9).Any(component =>
            Math.Abs(component) > AxisAlignedTolerance &&
            Math.Abs(Math.Abs(component) - 1) > AxisAlignedTolerance);
    }

    /// <summary>The framing a view is seen in, or null when it cannot be said.</summary>
    public static ViewFrame? FrameOf(DdmView view, DrawingDocumentModel ddm)
        => FrameOf(view, ddm, depth: 0);

    private static ViewFrame? FrameOf(DdmView view, DrawingDocumentModel ddm, int depth)
    {
        // A view whose type names its framing needs nothing more.
        if (ProjectionFrames.Named(view.Type) is { } framed)
        {
            return framed;
        }

        // The depth cap stops a chain of bases that loops through several views, which the
        // self-check below cannot catch; past nine steps the framing is simply unknown.
        if (Array.IndexOf(Projections, view.Type) < 0 || depth > 8)
        {
            return null;
        }

        // The base view must be another view, not this one under the same name, so the walk
        // cannot loop on a view that names itself as its base.
        var source = string.IsNullOrEmpty(view.BaseViewName)
            ? null
            : ddm.Views.FirstOrDefault(other => other.Name == view.BaseViewName && !ReferenceEquals(other, view));

        // Both views need at least an x and y position, and the base must itself resolve to a
        // framing, else the child's direction cannot be placed.
        if (source?.PositionM is not { Length: >= 2 } from ||
            view.PositionM is not { Length: >= 2 } to ||
            FrameOf(source, ddm, depth + 1) is not { } basis)
        {
            return null;
        }

        // A view on no known sheet is treated as if the sheet's flag were false.
        var third = ddm.Sheets.FirstOrDefault(s => s.Id == view.Sheet)?.FirstAngle ?? false;
        // The offset is the child's position less its base's, so a child placed above its base
        // gives a positive dy.
        var dx = to[0] - from[0];
        var dy = to[1] - from[1];
        // An offset that names no placement, such as both views at one point, leaves the framing
        // unknown.
        return ProjectionFrames.PlacementFrom(dx, dy) is { } placement
            ? ProjectionFrames.Child(basis, placement, third)
            : null;
    }

    /// <summary>
    /// The model view name of the document's base projection. Null where the document has no view
    /// without a base whose type names a framing.
    /// </summary>
    public static string? BaseOrientation(DrawingDocumentModel ddm)
    {
        ArgumentNullException.ThrowIfNull(ddm);

        // Only views without a base view whose type names a framing can be the base.
        var bases = ddm.Views
            .Where(view => string.IsNullOrEmpty(view.BaseViewName) &&
                ProjectionFrames.Named(view.Type) is not null)
            .ToList();

        // With no candidates there is no base orientation, rather than falling back to some other
        // view.
        if (bases.Count == 0)
        {
            return null;
        }

        // A view typed `front` leads; failing that, a view that others are derived from; failing
        // that, the first candidate.
        var lead = bases.FirstOrDefault(view => string.Equals(view.Type, "front", StringComparison.Ordinal))
            ?? bases.FirstOrDefault(view => ddm.Views.Any(other => other.BaseViewName == view.Name && !ReferenceEquals(other, view)))
            ?? bases[0];

        // Always non-null for a candidate, since every candidate passed the same Named check.
        return ProjectionFrames.Named(lead.Type) is { } framing
            ? ProjectionFrames.ModelViewName(framing)
            : null;
    }

    /// <summary>
    /// The roles of a ddm's views, leaving out sheets, sorted with the principal directions first:
    /// <c>front</c>, <c>top</c>, <c>right</c>, <c>left</c>, <c>bottom</c>, <c>back</c>,
    /// <c>isometric</c>, then the rest by name.
    /// </summary>
    /// <remarks>
    /// One role per view, with each view that depends on another numbered in order of appearance,
    /// so a sheet's section and a second sheet's section are two things and not one repeated.
    /// </remarks>
    public static List<string> ViewSetKey(DrawingDocumentModel ddm)
    {
        var roles = new List<string>();
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var view in ddm.Views)
        {
            var role = RoleOf(view, ddm);
            // Sheets are left out entirely, so they neither take a place in the key nor shift any
            // numbering.
            if (role == "sheet")
            {
                continue;
            }

            if (Dependent.Contains(role, StringComparer.Ordinal))
            {
                // Numbering follows the order of ddm.Views, so reordering views renames their
                // dependent roles: the second section is always section#2.
                seen[role] = seen.TryGetValue(role, out var earlier) ? earlier + 1 : 1;
                role = $"{role}#{seen[role]}";
            }

            roles.Add(role);
        }

        // Principal roles sort by a single digit and the rest by "7" plus their name, so every
        // other role follows isometric in ordinal order of its name.
        return roles.OrderBy(Order, StringComparer.Ordinal).ToList();
    }

    private static string Order(string role) => role switch
    {
        "front" => "0",
        "top" => "1",
        "right" => "2",
        "left" => "3",
        "bottom" => "4",
        "back" => "5",
        "isometric" => "6",
        _ => $"7{role}"
    };
}
