using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Which way a projected view puts the part round compared with the view it was
/// projected from, and the side of the sheet that view belongs on.
/// </summary>
public static class ProjectedViewOrientation
{
    /// <summary>
    /// How far an arrow may lean off an axis and still be read as lying along it.
    /// </summary>
    private const double FoldTolerance = 0.05;

    /// <summary>Centres closer than this are the same place, so there is nothing to misplace.</summary>
    private const double CoincidentMetres = 1e-09;

    private const double FullTurnDegrees = 360d;

    /// <summary>
    /// A hundredth of a degree. Anything this small is read as a view that was not turned.
    /// </summary>
    private const double UnturnedWithinDegrees = 0.01;

    /// <summary>
    /// Two views closer than this across the fold are beside each other rather than on
    /// either side, so which side one is on says nothing.
    /// </summary>
    private const double BesideToleranceMetres = 0.001;

    /// <summary>
    /// Looking toward the sheet from the front, out of the screen.
    /// </summary>
    private static readonly Vec3 TowardTheViewer = new(0, 0, 1);

    /// <summary>
    /// The side of the parent view the child looks at the part from, read off the two
    /// model-to-view transforms; <c>null</c> when the transforms are missing or the
    /// child's direction does not lie along one of the parent's sheet axes.
    /// </summary>
    public static string? SeenFrom(double[]? parentModelToView, double[]? childModelToView)
    {
        // Both transforms must carry at least the nine rotation entries; anything shorter gives no
        // side.
        if (parentModelToView is not { Length: >= 9 } parent || childModelToView is not { Length: >= 9 } child)
            return null;

        // The child's out-of-screen direction is taken back into model space and then into the
        // parent's view axes, so X and Y say where on the parent the child looks from.
        var inParentsTerms = ComponentTransform
            .TransformDirection(parent, ComponentTransform.InverseTransformDirection(child, TowardTheViewer))
            .Normalized();
        // A direction that shrank under the round trip is a degenerate transform, not a side.
        if (inParentsTerms.Length < 0.95)
            return null;
        // A large Z means the child looks roughly the same way as the parent, or straight back at
        // it, so it is not a fold.
        if (Math.Abs(inParentsTerms.Z) > FoldTolerance)
            return null;
        // Both X and Y above tolerance means neither lies along an axis: for example X 0.7 and Y
        // 0.7 is a diagonal.
        if (Math.Min(Math.Abs(inParentsTerms.X), Math.Abs(inParentsTerms.Y)) > FoldTolerance)
            return null; // the part sits between axes — turned in its own plane, not a standard fold.

        // Ties go to the sideways reading.
        if (Math.Abs(inParentsTerms.X) >= Math.Abs(inParentsTerms.Y))
            return inParentsTerms.X > 0 ? "right" : "left";

        return inParentsTerms.Y > 0 ? "top" : "bottom";
    }

    /// <summary>
    /// Whether the fold is to the side rather than up or down.
    /// </summary>
    public static bool FoldsSideways(string seenFrom)
        => seenFrom is "left" or "right";

    /// <summary>
    /// The side of the sheet a child belongs on, given the relation to its parent: the
    /// same side for third angle, the opposite side for first angle.
    /// </summary>
    public static string SheetSide(string seenFrom, bool firstAngle)
        => firstAngle ? Opposite(seenFrom) : seenFrom;

    /// <summary>
    /// The side of the sheet the child is on, judged by where its centre falls against
    /// the parent's. <c>null</c> when the two are within <see cref="BesideToleranceMetres"/>
    /// of each other across the fold.
    /// </summary>
    public static string? Placed(string seenFrom, double[] parentCentre, double[] childCentre)
    {
        // A sideways fold is judged by horizontal offset only and an up/down fold by vertical
        // offset only, so drift along the fold does not count.
        var sideways = FoldsSideways(seenFrom);
        var across = sideways
            ? childCentre[0] - parentCentre[0]
            : childCentre[1] - parentCentre[1];
        // Within a millimetre across the fold, the view lies in line with its parent and has no
        // side.
        if (Math.Abs(across) < BesideToleranceMetres) return null;
        return sideways
            ? across > 0 ? "right" : "left"
            : across > 0 ? "top" : "bottom";
    }

    /// <summary>
    /// Whether a projected view sits on the side of the sheet the projection direction
    /// says it should. <c>null</c> when it does, or when its placement cannot be told.
    /// </summary>
    public static ProjectionMisplacement? Misplaced(
        string viewName, string parentName, string seenFrom, bool firstAngle,
        double[] parentCentre, double[] childCentre)
    {
        var sheetSide = SheetSide(seenFrom, firstAngle);
        var placed = Placed(seenFrom, parentCentre, childCentre);
        // An unknown placement is not reported, so only a view clearly on the other side is
        // flagged.
        return placed is null || placed == sheetSide
            ? null
            : new ProjectionMisplacement(viewName, parentName, seenFrom, firstAngle, sheetSide, placed);
    }

    /// <summary>
    /// Every view with a fixed projection side and an unturned parent on the sheet, paired
    /// with that parent and both centres in metres.
    /// </summary>
    public static IEnumerable<ProjectionPair> Pairs(DrawingLayoutSnapshot snapshot, IEnumerable<ViewLayoutInfo> views)
    {
        // Centres arrive as fractions of the sheet, so a sheet without a positive size cannot be
        // turned into metres.
        double width = snapshot.Sheet.WidthMetres, height = snapshot.Sheet.HeightMetres;
        if (width <= 0 || height <= 0) yield break;
        var byName = ByName(snapshot.Views);

        foreach (var view in views)
        {
            // Views shown with an arrow, turned views, views whose angle is turned and views whose
            // parent cannot be found by name are left out. A view with no known angle still passes
            // here.
            if (view.ProjectedFrom is not { } fixedSide || !SideIsFixed(view)
                || view.Center is not { Length: >= 2 } viewCentre || KnownTurned(view)
                || Supplied.Text(view.BaseViewName) is not { } parentName
                || !byName.TryGetValue(parentName, out var parent)
                || parent.Center is not { Length: >= 2 } parentCentre
                || KnownTurned(parent))
                continue;

            yield return new ProjectionPair(view, parent, fixedSide,
                Metres(parentCentre, width, height), Metres(viewCentre, width, height));
        }
    }

    /// <summary>
    /// Every projected view on the snapshot's sheet that sits on the wrong side of its parent;
    /// none when the sheet's projection is not known.
    /// </summary>
    public static IEnumerable<ProjectionMisplacement> Misplacements(DrawingLayoutSnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        // With no recognised projection there is no way to say which side is correct.
        if (DrawingProjections.Canonical(snapshot.Sheet.Projection) is not { } projection)
            return [];
        var firstAngle = projection == "first_angle";
        // The result is materialised, so the snapshot is read once, when this is called.
        return Pairs(snapshot, snapshot.Views).Select(pair => pair.Misplaced(firstAngle)).OfType<ProjectionMisplacement>().ToList();
    }

    /// <summary>
    /// Whether the view is known to show no projection arrow.
    /// </summary>
    public static bool SideIsFixed(ViewLayoutInfo view) => view.ProjectionArrow == false;

    /// <summary>
    /// Whether the view is known to show a projection arrow.
    /// </summary>
    public static bool PlacedByArrow(ViewLayoutInfo view) => view.ProjectionArrow == true;

    /// <summary>
    /// How a view sits against the one it was projected from, in words.
    /// </summary>
    public static string Relation(string side) => side switch
    {
        "right" => "right of",
        "left" => "left of",
        "top" => "above",
        _ => "below",
    };

    /// <summary>
    /// Writes <see cref="ViewLayoutInfo.LikelyOrientation"/> on every view that states no
    /// standard kind of its own but whose projection chain leads to one; clears it on the rest.
    /// Does nothing when the sheet's projection is not known.
    /// </summary>
    public static void Infer(DrawingLayoutSnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        if (DrawingProjections.Canonical(snapshot.Sheet.Projection) is not { } projection)
            return;
        // The projection name is compared exactly, after it has been made canonical.
        var sheet = new SheetFrame(ByName(snapshot.Views), string.Equals(projection, "first_angle", StringComparison.Ordinal),
            snapshot.Sheet.WidthMetres, snapshot.Sheet.HeightMetres);

        // Each view starts a fresh chain set, so one view's walk never blocks another's.
        foreach (var view in snapshot.Views) view.LikelyOrientation = StatedKind(view) is null
            && Projected(view, sheet, []) is { } frame
            && StandardViewAxes.KindFacing(frame.NormalAxis, StandardViewAxes.OutOfScreenSign(frame)) is { } kind
                ? kind : null;
    }

    /// <summary>
    /// The frame a view is looking at the part from, following the projection chain up to
    /// a view that states its own standard kind; <c>null</c> when the chain cannot be followed.
    /// </summary>
    /// <remarks>
    /// <paramref name="visiting"/> holds the views already on the chain, so a cyclic chain
    /// ends with <c>null</c> rather than recursing forever.
    /// </remarks>
    private static ViewAxisFrame? FrameOf(
        ViewLayoutInfo view, SheetFrame sheet, HashSet<string> visiting)
    {
        // An unknown angle stops the chain as well as a turned one, since a turned or unknown view
        // cannot pass on its axes.
        if (!Unturned(view)) return null;

        return StatedKind(view) is { } statedKind
            ? StandardViewAxes.For(statedKind)
            : Projected(view, sheet, visiting);
    }

    private static ViewAxisFrame? Projected(
        ViewLayoutInfo view, SheetFrame sheet, HashSet<string> visiting)
    {
        // The view's name is added to the chain only after all the cheaper checks have passed. If
        // the add fails, a cycle has been reached and the result is null.
        if (!DrawingViewKinds.Is(view.Type, "projected")
            || string.IsNullOrEmpty(view.Alignment)
            || Supplied.Text(view.BaseViewName) is not { } baseName
            || !sheet.ByName.TryGetValue(baseName, out var parent)
            || Fold(view, parent, sheet) is not { } fold
            || !visiting.Add(view.Name)
            || FrameOf(parent, sheet, visiting) is not { } parentFrame)
            return null;

        // The fold sign is flipped and scaled by the parent's out-of-screen sign, so the new
        // normal follows the parent's handedness.
        var toward = -fold.Toward * StandardViewAxes.OutOfScreenSign(parentFrame);
        // A sideways fold swaps the parent's horizontal axis with its normal and keeps its
        // vertical axis. An up/down fold swaps the vertical axis with the normal instead.
        return fold.Sideways
            ? new ViewAxisFrame(parentFrame.HorizontalAxis, parentFrame.NormalAxis, toward,
                parentFrame.VerticalAxis, parentFrame.VerticalSign)
            : new ViewAxisFrame(parentFrame.VerticalAxis, parentFrame.HorizontalAxis,
                parentFrame.HorizontalSign, parentFrame.NormalAxis, toward);
    }

    /// <summary>
    /// Which way a projected view folds off the view it was projected from: from its stated
    /// projection side when it has one, otherwise from where the two centres lie on the
    /// sheet together with the sheet's first/third angle.
    /// </summary>
    private static ViewFold? Fold(ViewLayoutInfo view, ViewLayoutInfo parent, SheetFrame sheet)
    {
        // A stated side wins over the positions on the sheet and does not depend on first or third
        // angle.
        if (view.ProjectedFrom is { } projectedFrom)
        {
            var sideways = FoldsSideways(projectedFrom);
            return new ViewFold(sideways, projectedFrom is "right" or "top" ? 1 : -1);
        }

        if (view.Center is not { Length: >= 2 } c || parent.Center is not { Length: >= 2 } p)
            return null;
        if (sheet.WidthMetres <= 0 || sheet.HeightMetres <= 0)
            return null;

        // The fractions are scaled to metres so that a wide sheet does not skew which offset is
        // larger.
        var across = (c[0] - p[0]) * sheet.WidthMetres;
        var down = (c[1] - p[1]) * sheet.HeightMetres;
        if (Math.Abs(across) < CoincidentMetres && Math.Abs(down) < CoincidentMetres)
            return null;

        // Ties read as sideways. First angle flips the sign: a child to the right of its parent
        // folds toward the left.
        var sidewaysFold = Math.Abs(across) >= Math.Abs(down);
        return new ViewFold(sidewaysFold, Math.Sign(sidewaysFold ? across : down) * (sheet.FirstAngle ? -1 : 1));
    }

    /// <summary>Whether a view's angle on the sheet is anything other than a whole number of turns.</summary>
    public static bool TurnedOnTheSheet(double angleDegrees)
        => Math.Abs(Math.IEEERemainder(angleDegrees, FullTurnDegrees)) > UnturnedWithinDegrees;

    /// <inheritdoc cref="TurnedOnTheSheet"/>
    private static bool KnownTurned(ViewLayoutInfo view)
        => view.AngleDegrees is { } angle && TurnedOnTheSheet(angle);

    /// <summary>Whether the view's angle is known and it is not turned on the sheet.</summary>
    /// <remarks>
    /// Unknown is <b>not</b> read as unturned.
    /// </remarks>
    private static bool Unturned(ViewLayoutInfo view)
        => view.AngleDegrees is { } angle && !TurnedOnTheSheet(angle);

    /// <summary>
    /// The standard view kind a view states for itself, in lowercase, from its <c>Type</c>
    /// or else from its orientation name; null for anything else.
    /// </summary>
    private static string? StatedKind(ViewLayoutInfo view)
    {
        if (view.Type is { } kind && DrawingViewKinds.IsOrthographic(kind))
            return kind.Trim().ToLowerInvariant();

        // A leading '*' on the orientation name is dropped before matching.
        return DrawingViewKinds.IsOrthographic((view.Orientation ?? "").Trim().TrimStart('*'))
            ? ((view.Orientation ?? "").Trim().TrimStart('*')).ToLowerInvariant()
            : null;
    }

    /// <summary>
    /// Any side that is not right, left or top is treated as bottom, so its opposite is top.
    /// </summary>
    private static string Opposite(string side) => side switch
    {
        "right" => "left",
        "left" => "right",
        "top" => "bottom",
        _ => "top",
    };

    /// <summary>The views that have a name to be indexed under, by that name.</summary>
    private static Dictionary<string, ViewLayoutInfo> ByName(IEnumerable<ViewLayoutInfo> views)
        => views.Where(v => !string.IsNullOrWhiteSpace(v.Name)).GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    /// <summary>A pair's centres in metres, from the sheet's own normalized fractions.</summary>
    private static double[] Metres(double[] normalized, double width, double height)
        => [normalized[0] * width, normalized[1] * height];

    /// <summary>The sheet a pair of layouts is read against, and the hand one projects by.</summary>
    private sealed record SheetFrame(
        IReadOnlyDictionary<string, ViewLayoutInfo> ByName,
        bool FirstAngle,
        double WidthMetres,
        double HeightMetres);

    /// <remarks>
    /// <paramref name="Sideways"/>: the fold is to the side rather than up or down.
    /// <paramref name="Toward"/>: the sign of the fold's direction.
    /// </remarks>
    private readonly record struct ViewFold(bool Sideways, int Toward);
}
