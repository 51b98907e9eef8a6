using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// One candidate view, as much of it as matching a bore needs — which way it faces, and every
/// circular edge it draws and where on that edge it runs, each read once.
/// </summary>
/// <remarks>
/// Both matchers ask the same questions of the same views, and each asked for itself: the radius
/// match ran one view's visible edges twice to find where its circles were drawn, and the hole-axis
/// match read the same silhouettes again after the radius match had ruled them out. Bringing the
/// silhouette down once and handing both the same expansion cuts the sheet's work to a quarter
/// without asking of it anything it would not have been asked anyway.
///
/// What is cached is the facts and never the verdict about them. Which circle fits which bore,
/// which of two drillings is concentric, and whether a pair of bore positions tolerate is a
/// compatibility question over candidate *sets*,
/// so it stays with the matcher that asks it.
/// </remarks>
/// <param name="View">The view a callout would be added to; <see langword="null"/> for a flat
/// pattern, which faces none of the model's way.</param>
/// <param name="FlatPattern"><c>true</c> when the facts were read off the flat pattern's geometry
/// rather than the sheet silhouette.</param>
/// <param name="Looking">The way the view looks at its part, in model space; <see langword="null"/>
/// when the sheet transform could not be read, which is then no match for any axis.</param>
/// <param name="Circles">Every circular edge the view draws, nested closures resolved — see
/// <see cref="ViewCircularEdgeSelector.SeenCircles"/>.</param>
internal sealed record ViewSight(
    IView? View,
    bool FlatPattern,
    Vec3? Looking,
    IReadOnlyList<SeenCircle> Circles)
{
    /// <summary>
    /// A view's facts, derived. The two reads answer different questions but cost the same to
    /// answer, and the second costs nothing once the first has run — the silhouette is the value
    /// the first read touches.
    /// </summary>
    public static ViewSight Of(IView view, bool flatPattern) =>
        new(view, flatPattern, Looking: ViewRegions.ModelToSheet(view).Value is { } sheet
            ? ViewDirection.LookingThrough(sheet) : null,
            Circles: ViewCircularEdgeSelector.SeenCircles(view));

    /// <summary>
    /// Whether the line of sight lies along an axis — <c>Parallel</c>, so against the component
    /// caste's <c>SameDirection</c> the two ask different questions: two plates each bored square to
    /// the drawing are seen along the same line by "along the Y axis" and "along the X axis", which
    /// agree on no signed direction and one sight each. Tangency falls on whichever side leaves the
    /// pairing exactly one sight — the pairs of 90 degree sights disagree by whole units.
    /// </summary>
    public bool LooksAlong(Vec3? axis) =>
        axis is { } target && Looking is { } looking && target.Parallel(looking);

    /// <summary>
    /// Whether this drawing shows through the bore at the size it has, end on.
    /// </summary>
    public bool SeesEndOn(double diameterMm) => EndOn(diameterMm).Any();

    /// <summary>
    /// Every circular edge this drawing shows end on at the size asked, each at the millimetres it
    /// lies. A cylinder end on is a circle whose plane is square to the sight, so the test is whether
    /// the edge's plane is along the view's line — a parallel plane would put its circle edge on,
    /// which is not end on. The sets the matcher weighs *compatibly* — two bores a sheet metal part
    /// bends apart can agree and disagree about the same drilling without ANY of its positions
    /// landing near it.
    /// </summary>
    public IEnumerable<SeenCircle> EndOn(double diameterMm)
    {
        // A view whose sheet transform could not be read shows nothing end on, so SeesEndOn is
        // false for it at every size.
        if (Looking is not { } looking)
        {
            // With no direction of sight, no circle could be shown to face the viewer, so the
            // sequence ends empty.
            yield break;
        }

        // The sequence is lazy, so each enumeration scans Circles again. SeesEndOn stops at the
        // first hit.
        foreach (var circle in Circles)
        {
            // The size is checked first, then the circle's plane normal must be parallel to the
            // line of sight, so the circle faces the viewer. A normal pointing the opposite way
            // also passes, because Parallel compares lines rather than directions.
            if (ViewCircularEdgeSelector.SameDiameter(circle.DiameterMm, diameterMm) && circle.Normal.Parallel(looking))
            {
                yield return circle;
            }
        }
    }
}
