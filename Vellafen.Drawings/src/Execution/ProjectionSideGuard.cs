using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Refuses to park a projected view on the wrong side of the view it is
/// projected out of.
/// </summary>
/// <remarks>
/// The side a projected view belongs on follows from the sheet's projection
/// type and the direction its parent is seen from. A move whose requested
/// centre falls the other way is refused. Only the direction is judged here,
/// never the distance.
/// </remarks>
internal static class ProjectionSideGuard
{
    /// <summary>
    /// Whether <paramref name="view"/>'s sheet uses first-angle projection, or
    /// <see langword="null"/> when the sheet's properties cannot be read.
    /// </summary>
    public static bool? FirstAngle(IView view)
    {
        try
        {
            // Index 4 of the sheet properties is read as the first-angle flag; any non-zero value
            // counts as first-angle, and a shorter array yields null.
            return ((ISheet?)view.Sheet)?.GetProperties() is double[] sheet && sheet.Length > 4
                ? sheet[4] != 0
                : null;
        }
        catch
        {
            // Any failure reading the sheet is reported as unknown, which disables both the
            // refusal and the watch.
            return null;
        }
    }

    /// <summary>
    /// The reason <paramref name="view"/>'s move to <paramref name="target"/> is
    /// refused, or <see langword="null"/> when the move may proceed, either because
    /// the view is not a projected view whose projection fixes its side, because
    /// the geometry is not at hand to judge it, or because the centre relates the
    /// way the projection puts it.
    /// </summary>
    public static string? RefuseMove(
        IView view, string name, double[] anchor, double[] target, bool? firstAngle, double sheetW, double sheetH)
    {
        // An unreadable projection type or a view whose side is not fixed by its projection is
        // never refused here.
        if (firstAngle is not { } angle
            || Relation(view) is not { SideIsFixed: true } relation)
        {
            return null;
        }

        // Without both outlines the direction cannot be judged, so the move is let through rather
        // than refused on missing geometry.
        if (Box(view) is not { } box || Box(relation.Parent) is not { } parentBox)
        {
            return null;
        }

        // The outline is shifted by the distance the anchor travels to the target, so the box is
        // judged where it would land, not where it stands now.
        var mine    = RectGeometry.Translate(box, target[0] - anchor[0], target[1] - anchor[1]);
        var onSheet = DrawingViewNames.OrPlaceholder(relation.Parent);
        if (Misplacement(name, onSheet, relation.SeenFrom, angle, parentBox, mine) is not { } wrong)
        {
            return null;
        }

        // Mirroring reflects the box centre through the parent's centre on the folding axis only;
        // the other coordinate stays as requested. A centre 40 right of the parent becomes one 40
        // left.
        var mirror = Mirrored(relation.SeenFrom, parentBox, mine);
        var fits   = RectGeometry.Contains(RectGeometry.Paper(sheetW, sheetH), mirror);
        // The suggested centre shifts the requested target by the same offset that carries the
        // rejected box onto its mirror, so it keeps the requested gap; it is offered only when
        // that mirrored box lies wholly on the paper.
        var instead = fits
            ? $"; the same gap on that side is center {Normalized(SheetGeometry.ToNormalized(
                target[0] + RectGeometry.CentreX(mirror) - RectGeometry.CentreX(mine),
                target[1] + RectGeometry.CentreY(mirror) - RectGeometry.CentreY(mine),
                sheetW,
                sheetH))}"
            : $"; the same gap {ProjectedViewOrientation.Relation(wrong.Required)} '{onSheet}' runs off the paper";

        return $"view '{name}' was not moved: it shows '{onSheet}' seen from its {wrong.SeenFrom}, so "
             + $"{DrawingProjections.Of(angle).Replace('_', ' ')} projection keeps it "
             + $"{ProjectedViewOrientation.Relation(wrong.Required)} '{onSheet}', and that centre would put it "
             + $"{ProjectedViewOrientation.Relation(wrong.Placed)} it{instead}";
    }

    /// <summary>
    /// The projected views on the sheet that a move of <paramref name="moved"/>
    /// could prove wrongly placed, paired with how each of them stands now.
    /// </summary>
    /// <remarks>
    /// A view is watched when it is the moved view or when its parent is. Whether
    /// each watched view already stands wrongly placed is read once here and kept,
    /// so that only a misplacement introduced afterwards is reported.
    /// </remarks>
    public static IReadOnlyList<Watched> Watch(
        IDrawingDoc drawing, IView? moved, bool? firstAngle)
    {
        // With the projection type unknown nothing can be judged, so nothing is watched and no
        // later misplacement can be reported.
        if (firstAngle is not { } angle)
        {
            return [];
        }

        // An empty name matches nothing in Named, so when no moved view is given nothing is
        // watched.
        var movedName = DrawingViewNames.OrEmpty(moved);
        var watched   = new List<Watched>();
        foreach (var view in DrawingViewWalk.ModelViewsOnCurrentSheet(drawing))
        {
            if (Relation(view) is not { SideIsFixed: true } relation)
            {
                continue;
            }

            // Both the moved view and any view projected out of it are watched, because moving a
            // parent can leave its children on the wrong side without their moving.
            if (Named(view, movedName) || Named(relation.Parent, movedName))
            {
                // The current standing is recorded once, so a view already misplaced before the
                // move is never reported as a new fault afterwards.
                watched.Add(new Watched(
                    view, relation, angle, Standing(view, relation, angle) is not null));
            }
        }

        return watched;
    }

    /// <summary>
    /// The placement a watched view now stands in that it was not standing in
    /// when it was watched, or <see langword="null"/> when every watched view
    /// still stands where it was. The view the move was asked for is watched
    /// from the start, so a move that puts it the wrong way is caught here too.
    /// </summary>
    public static ProjectionMisplacement? NewlyMisplaced(IReadOnlyList<Watched> watched)
        => watched.Where(entry => !entry.Misplaced)
                  .Select(entry => Standing(entry.View, entry.Relation, entry.FirstAngle))
                  .FirstOrDefault(wrong => wrong is not null);

    /// <summary>
    /// Whether <paramref name="view"/> is the view <paramref name="name"/> names,
    /// compared exactly, and without case.
    /// </summary>
    private static bool Named(IView view, string name)
        => name.Length > 0
           && string.Equals(DrawingViewNames.OrEmpty(view), name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The misplacement <paramref name="relation"/>'s view currently stands in
    /// against <paramref name="relation"/>'s parent as the sheet's projection
    /// type puts it, or <see langword="null"/> when no outline is at hand to
    /// judge it by, or when the view is in fact placed the way the projection
    /// puts it.
    /// </summary>
    private static ProjectionMisplacement? Standing(IView view, ProjectedViewRelation relation, bool firstAngle)
    {
        if (Box(view) is not { } box || Box(relation.Parent) is not { } parentBox)
        {
            return null;
        }

        return Misplacement(
            DrawingViewNames.OrPlaceholder(view),
            DrawingViewNames.OrPlaceholder(relation.Parent),
            relation.SeenFrom,
            firstAngle,
            parentBox,
            box);
    }

    private static ProjectionMisplacement? Misplacement(
        string name, string onSheet, string seenFrom, bool firstAngle, double[] parentBox, double[] box)
        => ProjectedViewOrientation.Misplaced(
            name,
            onSheet,
            seenFrom,
            firstAngle,
            [RectGeometry.CentreX(parentBox), RectGeometry.CentreY(parentBox)],
            [RectGeometry.CentreX(box), RectGeometry.CentreY(box)]);

    /// <summary>
    /// The box the view would occupy were its centre on the other side of its
    /// parent on the folding axis, the placement the refusal names in place of the
    /// rejected one.
    /// </summary>
    private static double[] Mirrored(string seenFrom, double[] parentBox, double[] box)
        => ProjectedViewOrientation.FoldsSideways(seenFrom)
            ? RectGeometry.CentredOn(box, 2.0 * RectGeometry.CentreX(parentBox) - RectGeometry.CentreX(box), RectGeometry.CentreY(box))
            : RectGeometry.CentredOn(box, RectGeometry.CentreX(box), 2.0 * RectGeometry.CentreY(parentBox) - RectGeometry.CentreY(box));

    private static ProjectedViewRelation? Relation(IView view)
    {
        try
        {
            // A view whose relation cannot be read is treated as having no fixed side instead of
            // aborting the check.
            return ProjectedViewRelation.Of(view);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point fixed in the message whatever the machine's
    /// locale; up to three decimals are shown.
    /// </summary>
    private static string Normalized(double[] point)
        => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"[{point[0]:0.###}, {point[1]:0.###}]");

    /// <summary>
    /// The view's outline, or <see langword="null"/> when it cannot be read.
    /// </summary>
    private static double[]? Box(IView view)
        => RectGeometry.TryReadViewOutline(view, out var box, out _) ? box : null;

    /// <summary>
    /// A projected view frozen into the window each move is checked in: which view
    /// it is, how its projection tells which side of its parent it belongs on, the
    /// projection the sheet uses, and whether it already failed that test when the
    /// window opened, which a failure introduced by the move must be told apart
    /// from.
    /// </summary>
    internal sealed record Watched(
        IView View,
        ProjectedViewRelation Relation,
        bool FirstAngle,
        bool Misplaced);
}
