namespace Vellafen.Drawings.Planning;

using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;

/// <summary>Stands a reference sheet's views on the part.
/// <para>
/// Every way the part can stand under the sheet's views is tried. For a long part, the standing
/// that shows its length the way the main view does is kept. Otherwise the standing that most of
/// the measured views agree with is kept.
/// </para>
/// </summary>
internal static class ReferenceViewTransfer
{
    /// <summary>
    /// Two spans count as the same size when they differ by at most this fraction of the larger
    /// one.
    /// </summary>
    private const double SpansAlikeWithin = 0.05;

    /// <summary>How many times the part's next extent its longest must be to count as a length.</summary>
    private const double ALengthIsAtLeastThisManyTimesTheNextExtent = 2.0;

    /// <summary>The index of the depth among a view's seen extents (across, up, depth).</summary>
    private const int Depth = 2;

    /// <summary>The weight every view has before its dimensions are counted.</summary>
    private const int EveryViewCounts = 1;

    /// <summary>Re-rooted at each profile, then placed (parents first), then the standing that
    /// fits the part is kept.</summary>
    public static ReferenceLayoutSheet OntoThePart(
        ReferenceLayoutSheet sheet,
        double[]? partSpansMm,
        string projection)
    {
        // The standing as drawn goes first in the list of turns, so when the views agree equally
        // with several standings, MaxBy keeps the as-drawn one. MaxBy returns the first of several
        // equal maxima.
        var firstAngle = DrawingProjections.IsFirstAngle(projection);
        var standing = Placed(sheet.Views, profile: null, firstAngle);
        // This holds only the views for which both drawn extents and a depth could be read. The
        // checks below treat a view that is missing here as unmeasured.
        var shown = ExtentsSeen(sheet.Views).ToDictionary(
            pair => pair.Key, pair => RanksOf(pair.Value, Depth), StringComparer.Ordinal);
        // Profiles are tried heaviest first (see Precedence), so on a tie a standing rooted at a
        // more dimensioned view comes before one rooted at a lighter view. Every profile is tried
        // with its own facing and each of the six named kinds.
        var turns = Orthographic(sheet.Views)
            .OrderBy(view => view, Precedence)
            .SelectMany(profile => KindsFor(profile).Select(kind => Placed(
                RootedAt(sheet, profile), new Profile(profile, kind, QuarterTurned: false), firstAngle)))
            .Prepend(standing)
            .ToList();
        // This is null unless the part is long. A null here skips both length rules below and
        // falls back to plain agreement.
        var measure = LengthOf(partSpansMm);

        // There are three tiers. If the part is long and the drawing already shows it the way the
        // reference shows its own longest, the drawing is kept untouched. Otherwise a long part is
        // stood to show its length like the main view. Otherwise the standing the most weight
        // agrees with wins.
        var placed = measure is not null && ShowsThePartAsTheReferenceShowsItsOwn(standing, shown, measure)
            ? standing
            : measure is not null && MainOf(sheet) is { } main
                ? ShowingTheLength(
                    turns.Concat(QuarterTurnsOf(sheet, main, firstAngle)).ToList(),
                    standing, main, measure, shown)
                : turns.MaxBy(turn => Agreement(turn.Views, shown, partSpansMm));

        // The fallback to the standing as drawn covers a null result, so the sheet always gets a
        // view list.
        return sheet with { Views = (placed ?? standing).Views };
    }

    private static bool ShowsThePartAsTheReferenceShowsItsOwn(
        Turn turn,
        IReadOnlyDictionary<string, IReadOnlySet<int>> shown,
        Length length)
    {
        // This requires at least one orthographic view. Without the check the All calls would pass
        // vacuously on an empty sheet.
        var orthographic = Orthographic(turn.Views).ToList();

        // Every view is measured, every measured view looks along the part where the reference
        // looks along its longest, and every view whose vertical axis is the length is drawn tall.
        return orthographic is [_, ..]
            && orthographic.All(view => shown.ContainsKey(view.Name))
            && Measured(turn.Views, shown).All(
                view => LooksAlongItsLengthWhereTheReferenceLooksAlongItsLongest(view, shown, length))
            && orthographic.All(view => !turn.Frames.TryGetValue(view.Name, out var axes)
                || axes.VerticalAxis != length.Axis
                || IsDrawnTall(view));
    }

    /// <summary>Whether the ranks a long part shows along the view's normal axis overlap the ranks
    /// the view shows.</summary>
    private static bool LooksAlongItsLengthWhereTheReferenceLooksAlongItsLongest(
        ReferenceLayoutView view,
        IReadOnlyDictionary<string, IReadOnlySet<int>> shown,
        Length length)
    {
        var frame = StandardViewAxes.For(view.Kind);
        return frame is not null
            && RanksOfALongPart(length, frame.NormalAxis).Overlaps(shown[view.Name]);
    }

    /// <summary>The ranks of a long part along an axis: the longest along its length, every rank
    /// but the longest across it when its extents across rank alike, and otherwise the axis's own
    /// ranks.</summary>
    private static IReadOnlySet<int> RanksOfALongPart(Length length, int axis) => axis switch
    {
        _ when axis == length.Axis => TheLongest,
        _ when !CrossExtentsRankAlike(length) => RanksOf(length.Spans.Take(3).ToList(), axis),
        _ => ShorterThanTheLongest,
    };

    /// <summary>Whether the part's two extents across its length rank alike — the larger is less
    /// than <see cref="ALengthIsAtLeastThisManyTimesTheNextExtent"/> times the smaller.</summary>
    private static bool CrossExtentsRankAlike(Length length)
    {
        // The pattern match needs exactly two cross axes. Example: for spans 300, 40, 30 along
        // axis 0, 40 < 2 × 30, so the cross extents rank alike. For 300, 80, 30 they do not,
        // because 80 ≥ 60.
        var across = GeometryAxis.All.Where(axis => axis != length.Axis)
            .Select(axis => length.Spans[axis]).ToList();
        return across is [var wider, var narrower] && Math.Max(wider, narrower) < ALengthIsAtLeastThisManyTimesTheNextExtent * Math.Min(wider, narrower);
    }

    /// <summary>The standing out of <paramref name="turns"/> that shows the length the way the main
    /// view is drawn — tall or across — preferring one every view agrees with, then the standing as
    /// drawn, then the one the views agree with most.</summary>
    private static Turn? ShowingTheLength(
        IReadOnlyList<Turn> turns,
        Turn asDrawn,
        ReferenceLayoutView main,
        Length length,
        IReadOnlyDictionary<string, IReadOnlySet<int>> shown)
    {
        // Upright and quarter-turned standings are split on purpose. Quarter turns are considered
        // only when no plain standing reads the length the way the main view is drawn. In that
        // case any standing that does not look down the length qualifies.
        var wanted = IsDrawnTall(main) ? LengthShown.Upright : LengthShown.Across;
        var reading = turns.Where(turn => !turn.QuarterTurned
            && LengthIn(turn, main, length) == wanted).ToList();
        var candidates = reading.Count > 0
            ? reading
            : turns.Where(turn => LengthIn(turn, main, length) is not LengthShown.EndOn).ToList();

        // The order of preference is: the first candidate every measured view agrees with, then
        // the drawing as it stands, then the highest agreement.
        return candidates.FirstOrDefault(turn => AgreesOnEveryView(turn.Views, shown, length.Spans))
            ?? (candidates.Contains(asDrawn)
                ? asDrawn
                : candidates.OrderByDescending(turn => Agreement(turn.Views, shown, length.Spans)).First());
    }

    /// <summary>The standings of the sheet re-rooted at the main view, each quarter-turned.</summary>
    private static IEnumerable<Turn> QuarterTurnsOf(
        ReferenceLayoutSheet sheet, ReferenceLayoutView main, bool firstAngle) =>
        KindsFor(main).Select(kind => Placed(RootedAt(sheet, main), new Profile(main, kind, QuarterTurned: true), firstAngle));

    /// <summary>The view natural to the part: its largest extent is seen in-plane.</summary>
    private static ReferenceLayoutView? MainOf(ReferenceLayoutSheet sheet)
    {
        var orthographic = Orthographic(sheet.Views).ToList();
        // DefaultIfEmpty keeps Max from throwing when the sheet has no orthographic views.
        var longest = orthographic.Select(InPlane).DefaultIfEmpty(0).Max();
        // Descending on a bool puts the views whose in-plane span is alike with the longest first.
        // Ties go to Precedence, so a view within 5% of the longest can still lose to a heavier
        // one.
        return orthographic.OrderByDescending(view => Alike(InPlane(view), longest))
            .ThenBy(view => view, Precedence).FirstOrDefault();
    }

    /// <summary>The larger of the view's two drawn extents, or 0 when its frame carries none.</summary>
    private static double InPlane(ReferenceLayoutView view) =>
        view.Frame?.SpanMm is [var across, var up, ..] ? Math.Max(across, up) : 0;

    /// <summary>
    /// Looking along the length axis is end-on. Otherwise, if the length is not horizontal it runs
    /// up the view.
    /// </summary>
    private static LengthShown LengthIn(Turn turn, ReferenceLayoutView main, Length length) =>
        turn.Frames.TryGetValue(main.Name, out var frame) && frame.NormalAxis != length.Axis
            ? frame.HorizontalAxis != length.Axis ? LengthShown.Upright : LengthShown.Across
            : LengthShown.EndOn;

    private enum LengthShown { EndOn, Across, Upright }

    /// <summary>Each view takes the drawing standard's frame (see <see cref="StandardViewAxes"/>),
    /// parents first, and the kind that frame names. With <paramref name="profile"/> the profile's
    /// base view stands the part the way the profile does.</summary>
    private static Turn Placed(
        IReadOnlyList<ReferenceLayoutView> views, Profile? profile, bool firstAngle)
    {
        var frames = new Dictionary<string, ViewAxisFrame>(StringComparer.Ordinal);
        // Parents are placed before their children so that a projected view finds its parent's
        // frame in the frames dictionary. A view whose frame cannot be worked out gets no entry,
        // and its children get none either.
        foreach (var view in ReferenceViewSet.ParentsFirst(views))
        {
            if (FrameOf(view, frames, profile, firstAngle) is { } frame)
                frames[view.Name] = frame;
        }

        // A view without a frame, or whose frame names no kind, keeps its kind as drawn.
        return new Turn([.. views.Select(view => frames.TryGetValue(view.Name, out var f)
            && StandardViewAxes.KindOf(f) is { } kind
                ? view with { Kind = kind }
                : view)],
            frames, profile?.QuarterTurned is true);
    }

    /// <summary>The part's longest axis from its bounding extents, or <c>null</c> when no axis is
    /// long enough over the rest to stand it along — fewer than three extents, or one not
    /// positive.</summary>
    private static Length? LengthOf(double[]? partSpansMm)
    {
        // Example: 300, 100, 80 is long on axis 0, because 300 ≥ 200 and 300 ≥ 160. 300, 160, 80
        // is not, because 300 < 320.
        if (partSpansMm is not { Length: > 2 } spans || spans.Take(3).Any(span => span <= 0))
            return null;

        var longest = GeometryAxis.All.MaxBy(axis => spans[axis]);
        return GeometryAxis.All.Where(axis => axis != longest)
                .All(axis => spans[longest] >= ALengthIsAtLeastThisManyTimesTheNextExtent * spans[axis])
            ? new Length(longest, spans)
            : null;
    }

    private sealed record Profile(ReferenceLayoutView View, string Kind, bool QuarterTurned);

    private sealed record Turn(
        IReadOnlyList<ReferenceLayoutView> Views,
        IReadOnlyDictionary<string, ViewAxisFrame> Frames,
        bool QuarterTurned);

    private sealed record Length(int Axis, double[] Spans);

    /// <summary>Whether the view is drawn at least twice as tall as it is wide.</summary>
    private static bool IsDrawnTall(ReferenceLayoutView view) =>
        view.Frame?.SpanMm is [var across, var up, ..] && up >= 2.0 * across;

    /// <summary>The view's axes: a base view's from its kind — on the part when a
    /// <paramref name="profile"/> is given (<see cref="KindOnThePart"/>) — and a projected view's
    /// unfolded from its placed parent by its side; otherwise <c>null</c>.</summary>
    private static ViewAxisFrame? FrameOf(
        ReferenceLayoutView view,
        IReadOnlyDictionary<string, ViewAxisFrame> placed,
        Profile? profile,
        bool firstAngle) =>
        view.Role switch
        {
            ReferenceViewRole.Base when profile is { } p => StandardViewAxes.For(KindOnThePart(view, p)),
            ReferenceViewRole.Base => StandardViewAxes.For(view.Kind),
            ReferenceViewRole.Projected
                when view is { Parent: { } parent, Side: { } side }
                && placed.TryGetValue(parent, out var parentFrame)
                && ViewProjectionDirections.FixesCutAxis(side) =>
                StandardViewAxes.Unfolded(parentFrame, side, firstAngle),
            _ => null,
        };

    /// <summary>The kind one of the profile's faces stands in on the part itself — the face's
    /// direction out of the screen read through the profile's frame. A view without a frame keeps
    /// its own kind.
    /// </summary>
    private static string KindOnThePart(ReferenceLayoutView view, Profile profile)
    {
        // The profile view itself takes the kind being tried, not one derived from its frame.
        if (view.Name == profile.View.Name)
            return profile.Kind;

        if (view.Frame is not { } frame || profile.View.Frame is not { } profileFrame
            || ReferenceViewFrame.Named(profile.Kind) is not { } profileFrom)
            return view.Kind;

        // A quarter-turned profile reads every face through the turned frame, so all its faces
        // change kind together.
        var from = profile.QuarterTurned ? profileFrom.QuarterTurned() : profileFrom;
        return StandardViewAxes.Facing(from.Shown(profileFrame.Seen(frame.OutOfScreen)))
            ?? view.Kind;
    }

    /// <summary>The sheet re-rooted at <paramref name="profile"/>. The chosen view roots and each
    /// reachable orthographic view hangs under whichever member <see cref="Joined"/> it; everything
    /// else is kept as it is.</summary>
    private static IReadOnlyList<ReferenceLayoutView> RootedAt(
        ReferenceLayoutSheet sheet, ReferenceLayoutView profile)
    {
        var orthographic = Orthographic(sheet.Views).ToList();
        var rooted = new Dictionary<string, ReferenceLayoutView>(StringComparer.Ordinal)
        {
            [profile.Name] = profile with { Role = ReferenceViewRole.Base, Parent = null, Side = null },
        };

        // The search is breadth-first. The rooted check keeps each view on the first parent
        // reached, which is nearest the profile, and stops cycles in the parent links.
        // Orthographic views that are not reachable keep their roles.
        var frontier = new Queue<ReferenceLayoutView>([profile]);
        while (frontier.TryDequeue(out var at))
        {
            foreach (var other in orthographic.Where(other => !rooted.ContainsKey(other.Name) && Joined(at, other)))
            {
                rooted[other.Name] = other with
                {
                    Role = ReferenceViewRole.Projected,
                    Parent = at.Name,
                    Side = ReferenceLayout.SideOf(other.Box, at.Box, sheet.WidthMm, sheet.HeightMm),
                };
                frontier.Enqueue(other);
            }
        }

        // The sheet's own view order is kept. Only the re-rooted entries are swapped in.
        return [.. sheet.Views.Select(view => rooted.TryGetValue(view.Name, out var v) ? v : view)];
    }

    /// <summary>Whether one of these views is the projected child of the other.</summary>
    private static bool Joined(ReferenceLayoutView one, ReferenceLayoutView other) =>
        other.Role == ReferenceViewRole.Projected && other.Parent == one.Name
        || one.Role == ReferenceViewRole.Projected && one.Parent == other.Name;

    /// <summary>A profile's facing, then the conventional six, without repeats.</summary>
    private static IEnumerable<string> KindsFor(ReferenceLayoutView profile) =>
        new[] { profile.Frame?.Facing }.OfType<string>().Concat(NamedKinds).Distinct(StringComparer.Ordinal);

    /// <summary>The conventional six kinds, in the order they are tried.</summary>
    private static readonly string[] NamedKinds = ["front", "top", "right", "back", "bottom", "left"];

    /// <summary>The views a profile may root at — the base and projected ones.</summary>
    private static IEnumerable<ReferenceLayoutView> Orthographic(
        IEnumerable<ReferenceLayoutView> views) =>
        views.Where(view => view.Role is ReferenceViewRole.Base or ReferenceViewRole.Projected);

    /// <summary>A view's weight: its dimensions plus <see cref="EveryViewCounts"/>.</summary>
    private static int Weight(ReferenceLayoutView view) => view.Dimensions.GetValueOrDefault() + EveryViewCounts;

    /// <summary>Whether the view is the base its projection was placed on.</summary>
    private static bool IsTheProjectionRoot(ReferenceLayoutView view) => view.Role == ReferenceViewRole.Base;

    /// <summary>The orthographic views whose extents were seen.</summary>
    private static IEnumerable<ReferenceLayoutView> Measured(
        IReadOnlyList<ReferenceLayoutView> placed,
        IReadOnlyDictionary<string, IReadOnlySet<int>> shown) =>
        Orthographic(placed).Where(view => shown.ContainsKey(view.Name));

    /// <summary>Whether the part's ranks along the view's normal axis overlap the ranks the view
    /// shows.</summary>
    private static bool ShowsAlike(
        ReferenceLayoutView view, IReadOnlyDictionary<string, IReadOnlySet<int>> shown, double[] partSpans) =>
        StandardViewAxes.For(view.Kind) is { } frame
        && RanksOf(partSpans.Take(3).ToList(), frame.NormalAxis).Overlaps(shown[view.Name]);

    /// <summary>The summed weight (<see cref="Weight"/>) of the measured views that agree with the
    /// part; 0 without three positive extents.</summary>
    private static int Agreement(
        IReadOnlyList<ReferenceLayoutView> placed,
        IReadOnlyDictionary<string, IReadOnlySet<int>> shown,
        double[]? partSpansMm) =>
        partSpansMm is [var a, var b, var c, ..] && a > 0 && b > 0 && c > 0
            ? Measured(placed, shown).Where(view => ShowsAlike(view, shown, partSpansMm)).Sum(Weight)
            : 0;

    /// <summary>Whether <i>every</i> measured view of the standing agrees with the part.</summary>
    private static bool AgreesOnEveryView(
        IReadOnlyList<ReferenceLayoutView> placed,
        IReadOnlyDictionary<string, IReadOnlySet<int>> shown,
        double[] partSpans) =>
        Measured(placed, shown).All(view => ShowsAlike(view, shown, partSpans));

    /// <summary>Each orthographic view's drawn width and height, and its depth read from the views
    /// that show that direction edge-on (<see cref="DepthOf"/>).</summary>
    private static IReadOnlyDictionary<string, double[]> ExtentsSeen(
        IReadOnlyList<ReferenceLayoutView> views)
    {
        // Section views help measure depth, but only orthographic views get extents of their own.
        var measuring = views.Where(view => view.Role is ReferenceViewRole.Base or ReferenceViewRole.Projected or ReferenceViewRole.Section).ToList();
        var extents = new Dictionary<string, double[]>(StringComparer.Ordinal);
        foreach (var view in Orthographic(views))
        {
            if (view.Frame is { SpanMm: [var a, var up, ..] } frame
                && DepthOf(frame.OutOfScreen, measuring) is { } depth)
                extents[view.Name] = [a, up, depth];
        }

        return extents;
    }

    /// <summary>How deep the part is along <paramref name="direction"/>, read from the views
    /// themselves: the largest span any of them shows along it (<see cref="SpansAlong"/>), or
    /// <c>null</c> when none does.</summary>
    private static double? DepthOf(double[] direction, IReadOnlyList<ReferenceLayoutView> measuring)
    {
        // Zero stands for "no view shows this direction", so a depth of zero is never reported.
        var widest = measuring.SelectMany(view => SpansAlong(view, direction)).DefaultIfEmpty(0).Max();
        return widest > 0 ? widest : null;
    }

    private static IEnumerable<double> SpansAlong(ReferenceLayoutView view, double[] direction)
    {
        if (view.Frame is not { SpanMm: [var a, var up, ..] } frame)
            yield break;

        if (ReferenceViewFrame.Parallel(frame.Across, direction))
            yield return a;

        if (ReferenceViewFrame.Parallel(frame.Up, direction))
            yield return up;
    }

    /// <summary>The ranks, among the spans in order, that are alike (<see cref="Alike"/>) with the
    /// span at <paramref name="index"/>.</summary>
    private static IReadOnlySet<int> RanksOf(IReadOnlyList<double> spans, int index)
    {
        // Ranks index the spans sorted ascending. Example: for spans 30, 300, 40 at index 2 the
        // result is {1}. For 98, 100, 300 at index 0 it is {0, 1}, since 2 ≤ 5% of 100.
        var ordered = spans.OrderBy(span => span).ToList();
        return Enumerable.Range(0, ordered.Count).Where(rank => Alike(ordered[rank], spans[index])).ToHashSet().ToReadOnlySet();
    }

    /// <summary>
    /// The longest rank is the count of axes minus one.
    /// </summary>
    private static readonly int LongestRank = GeometryAxis.All.Count - 1;

    /// <summary>The longest rank alone.</summary>
    private static readonly IReadOnlySet<int> TheLongest = new HashSet<int> { LongestRank }.ToReadOnlySet();

    /// <summary>Each rank <b>except the longest</b>.</summary>
    private static readonly IReadOnlySet<int> ShorterThanTheLongest = Enumerable.Range(0, LongestRank).ToHashSet().ToReadOnlySet();

    /// <summary>Precedence between profiles: the heavier (<see cref="Weight"/>) first, then the
    /// projection's base (<see cref="IsTheProjectionRoot"/>).</summary>
    private static readonly IComparer<ReferenceLayoutView> Precedence = Comparer<ReferenceLayoutView>.Create(
        (one, other) =>
        {
            // Comparing other against one sorts heavier views first. On equal weight a base view
            // beats a projected one, since true sorts above false.
            var weight = Weight(other).CompareTo(Weight(one));
            return weight != 0 ? weight : IsTheProjectionRoot(other).CompareTo(IsTheProjectionRoot(one));
        });

    /// <summary>
    /// The tolerance is relative to the larger span. Example: 100 and 95 are alike (5 ≤ 5), while
    /// 100 and 94 are not.
    /// </summary>
    private static bool Alike(double one, double other) => Math.Abs(one - other) <= SpansAlikeWithin * Math.Max(one, other);
}
