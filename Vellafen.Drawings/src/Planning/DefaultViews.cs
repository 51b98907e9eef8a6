using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The views a drawing is given when the user names none of them: the front, the supporting views
/// the geometry calls for and, where the arrangement draws one, an isometric. What the user said
/// stands, never this.
/// </summary>
public static partial class DefaultViews
{
    /// <summary>Bounding-box axis the front view looks down.</summary>
    private const int FrontNormal = 2;

    /// <summary>
    /// Whether the default arrangement applies to <paramref name="standard"/> and
    /// <paramref name="reference"/>, the model as the package saw it is not an assembly, and the
    /// request, reduced to what the user said, chooses no views itself.
    /// </summary>
    public static bool Drawn(CompanyDrawingStandard standard, ReferenceSheet reference, ModelContextSummary model, DrawingRequest request) =>
        ScopeTheViews(DefaultViewArrangement.Applies(standard, reference), DrawingPartTypes.Normalize(model.PartTypeGuess) is "assembly")
        && request?.WithOnlyTheViewsTheUserSaid().ChoosesViews is not true;

    /// <summary>
    /// <paramref name="request"/> with only the views the user said when the defaults are drawn for a
    /// single part; otherwise <paramref name="request"/> unchanged.
    /// </summary>
    public static DrawingRequest Honoured(DrawingRequest request, bool drawnToTheDefaults, bool isAssembly) =>
        ScopeTheViews(drawnToTheDefaults, isAssembly) ? request?.WithOnlyTheViewsTheUserSaid() : request;

    /// <summary>
    /// <paramref name="roles"/> with a required isometric appended when the arrangement draws a
    /// pictorial and none is among them yet.
    /// </summary>
    public static IReadOnlyList<ViewRoleRule> WithThePictorial(IReadOnlyList<ViewRoleRule> roles, DefaultViewArrangement arrangement) =>
        roles is not null && arrangement.DrawsAPictorial && !roles.Any(role => DrawingViewKinds.Is(role.Role, "isometric"))
            ? [.. roles, .. Roles(["isometric"])]
            : roles;

    /// <summary><paramref name="drawnToTheDefaults"/> and a single part: the defaults describe one,
    /// so they are not drawn around anything else.</summary>
    private static bool ScopeTheViews(bool drawnToTheDefaults, bool isAssembly) =>
        drawnToTheDefaults && !isAssembly;

    /// <summary>
    /// The kinds to request, in order: the front, then the supporting views, then the isometric when
    /// the arrangement draws one.
    /// <para>
    /// The supporting views are the chosen ones (or, with none chosen, the measured ones), widened by
    /// the hole axes beside the front and guarded against repeats. When that leaves none and the front
    /// shows no profile axis, the measured ones are used.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> Kinds(IReadOnlyList<string> chosen, ModelGeometryIndex geometry, DefaultViewArrangement arrangement,
        string projection)
    {
        // The side kind depends on the projection angle, so every later comparison against the
        // side uses this one value.
        var side = arrangement.SideView(DrawingProjections.IsFirstAngle(projection));
        // With no chosen kinds the measured ones stand in, and both go through the same hole
        // widening and repeat guard.
        var supportingKinds = Guarded(Locating(chosen ?? Measured(geometry, side), geometry, side), geometry, side);
        // A part round about an axis other than the front's has every view off that axis dropped
        // as a repeat, so an empty result there is expected and the measured fallback is skipped;
        // in any other case an empty set falls back to the measured views.
        if (supportingKinds.Count is 0 && AxisTheFrontShowsInProfile(geometry) is null)
            supportingKinds = Guarded(Measured(geometry, side), geometry, side);
        // The front always leads and the isometric, when drawn, always comes last, whatever the
        // supporting views are.
        return ["front", .. supportingKinds, .. arrangement.DrawsAPictorial ? new[] { "isometric" } : []];
    }

    /// <summary>The view rules asked for <paramref name="kinds"/>, each required.</summary>
    public static IReadOnlyList<ViewRoleRule> Roles(IReadOnlyList<string> kinds) =>
        [.. kinds.Select(kind => new ViewRoleRule { Role = kind, Required = true, Confidence = 1 })];

    /// <summary>
    /// The choosable kinds among <paramref name="chosen"/>, widened by a view down each axis of the
    /// holes beside the front that none of them already looks down. A single view that would lay the
    /// part across the sheet's height is swapped for the side.
    /// </summary>
    private static IReadOnlyList<string> Locating(IReadOnlyList<string> chosen, ModelGeometryIndex geometry, string side)
    {
        // Only the four choosable kinds pass, in the order of Choosable, whatever order or
        // spelling the chosen names use.
        var choosable = Choosable.Where(kind => chosen.Any(said => DrawingViewKinds.Is(said, kind))).ToList();
        var holeAxes = HoleAxesBesideTheFront(geometry);
        // Hole axes already looked down by a chosen view need no further view.
        var holeWorks = holeAxes.Where(axis => choosable.All(kind => NormalOf(kind) != axis)).ToList();
        var throughTheHoles = choosable.Any(kind => holeAxes.Contains(NormalOf(kind)));
        // Only when a hole axis is left unviewed is the set rebuilt: the chosen kinds survive only
        // if one of them already looks through some hole, and each unviewed hole axis adds the
        // side when it is the side's normal, else the top. Distinct stops the top being added
        // twice when two hole axes both map to it.
        var viewsDrawn = holeWorks.Count is 0 ? choosable : [.. (throughTheHoles ? choosable : []).Concat(holeWorks.Select(axis => axis == NormalOf(side) ? side : "top")).Distinct()];
        // A lone view is swapped for the side only when it looks through no hole, so a view needed
        // to show holes is never traded away for sheet fit.
        return viewsDrawn is [var named] && !holeAxes.Contains(NormalOf(named)) && LaidAcrossTheSheetsHeight(named, geometry)
            ? [side]
            : viewsDrawn;
    }

    /// <summary>
    /// Whether <paramref name="kind"/> looks down axis 1 at a part whose Z length exceeds both its
    /// others, so that the view would lay it across the sheet's height.
    /// </summary>
    private static bool LaidAcrossTheSheetsHeight(string kind, ModelGeometryIndex geometry) =>
        NormalOf(kind) is 1 && geometry?.Envelope is { } envelope && envelope.LengthZ > Math.Max(envelope.LengthX, envelope.LengthY);

    /// <summary>The dominant axes of the holes other than those the front looks down.</summary>
    private static HashSet<int> HoleAxesBesideTheFront(ModelGeometryIndex geometry) =>
        (geometry?.Holes ?? []).Select(hole => hole.Axis?.DominantAxis).OfType<int>().Where(axis => axis is not FrontNormal).ToHashSet();

    /// <summary>
    /// The choosable kinds named in <paramref name="chosen"/>, keeping one of each group that shows
    /// the part alike and dropping those that repeat the front.
    /// </summary>
    private static List<string> Guarded(IEnumerable<string> chosen, ModelGeometryIndex geometry, string side)
    {
        // Materialised once, because the names are scanned again for each choosable kind.
        var named = chosen.ToList();
        var kept = Choosable.Where(kind => named.Any(said => DrawingViewKinds.Is(said, kind))).ToList();
        foreach (var alike in ViewsThatShowThePartAlike(geometry))
            kept = OneOf(kept, alike, side);
        // Filtering Choosable again puts the result back in its fixed order, whatever order OneOf
        // returns.
        return Choosable.Where(kind => kept.Contains(kind) && !RepeatsTheFront(kind, geometry)).ToList();
    }

    /// <summary>
    /// <paramref name="kept"/> with only one of the kinds of <paramref name="alike"/> it holds: the one
    /// <see cref="Preference"/> ranks first. Kinds outside the group stay.
    /// </summary>
    private static List<string> OneOf(List<string> kept, IReadOnlyList<string> alike, string side)
    {
        var keep = kept.Where(alike.Contains).OrderBy(kind => Preference(kind, side)).FirstOrDefault();
        return kept.Where(kind => !alike.Contains(kind) || kind == keep).ToList();
    }

    /// <summary>The order of preference for the view kept of a pair: the side, then the top, then any other.</summary>
    private static int Preference(string kind, string side) =>
        kind == side ? 0 : kind == "top" ? 1 : 2;

    /// <summary>The axis the view <paramref name="kind"/> looks down.</summary>
    private static int NormalOf(string kind) =>
        (StandardViewAxes.For(kind) ?? throw new InvalidOperationException($"the '{kind}' view has no axis frame")).NormalAxis;

    /// <summary>
    /// The supporting kinds geometry alone names: the top and the side without an envelope; for a part
    /// round about an axis, the side when that axis is the front's and otherwise a view down it only
    /// when holes run along it; else by the envelope's thin axis.
    /// </summary>
    private static IReadOnlyList<string> Measured(ModelGeometryIndex geometry, string side)
    {
        // A missing envelope or one with no span gives no thin axis to measure, so the top and the
        // side are both drawn.
        if (geometry?.Envelope is not { LargestSpan: > 0 } envelope) return ["top", side];
        if (SymmetrySolver.RoundAbout(geometry) is { } perpendicular)
        {
            // Round about the front's own axis the side shows it; round about another, a view down
            // that axis is drawn only when holes run along it.
            return perpendicular is FrontNormal
                ? [side]
                : geometry.Holes.Any(hole => hole.Axis?.DominantAxis is { } axis && axis == perpendicular)
                    ? [perpendicular == NormalOf(side) ? side : "top"]
                    : [];
        }
        // Thin along X gives the side, thin along Y or Z gives the top; any other result, such as
        // no single thin axis, draws both.
        return ViewSetSolver.ThinAxis(envelope) switch
        {
            0 => [side],
            1 or 2 => ["top"],
            _ => ["top", side],
        };
    }

    /// <summary>
    /// The groups of choosable kinds that show the part alike: for each axis the part is mirrored
    /// across, the views looking down it; for a part round about an axis, the views down that axis and
    /// then those across it.
    /// </summary>
    private static IEnumerable<IReadOnlyList<string>> ViewsThatShowThePartAlike(ModelGeometryIndex geometry)
    {
        // A missing geometry counts as mirrored across no plane, so it yields no mirror groups.
        foreach (var normal in GeometryAxis.All.Where(normal => geometry?.Symmetry.IsMirroredAcrossThePlaneNormalTo(normal) ?? false))
            yield return Choosable.Where(kind => NormalOf(kind) == normal).ToList();
        // Without a round-about axis only the mirror groups apply.
        if (SymmetrySolver.RoundAbout(geometry) is not { } axis) yield break;
        yield return Choosable.Where(kind => NormalOf(kind) == axis).ToList();
        // Across the round-about axis every view shows the same profile, so these are grouped and
        // only one of them is kept.
        yield return Choosable.Where(kind => NormalOf(kind) != axis).ToList();
    }

    /// <summary>
    /// Whether <paramref name="kind"/> looks down another axis than the one the front shows the part
    /// in profile along.
    /// </summary>
    private static bool RepeatsTheFront(string kind, ModelGeometryIndex geometry) =>
        AxisTheFrontShowsInProfile(geometry) is { } axis && NormalOf(kind) != axis;

    /// <summary>The axis the part is round about unless it is the front's own, or <c>null</c>.</summary>
    private static int? AxisTheFrontShowsInProfile(ModelGeometryIndex geometry) =>
        SymmetrySolver.RoundAbout(geometry) is { } axis and not FrontNormal ? axis : null;

    /// <summary>The supporting view kinds that may be chosen beside the front.</summary>
    public static readonly IReadOnlyList<string> Choosable = ["top", "bottom", "left", "right"];
}
