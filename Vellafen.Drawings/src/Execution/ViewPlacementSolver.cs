using Vellafen.FeatureEngine;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Shift-only view placement. Existing sheet views and section-placement keep-outs are feasible <see cref="Item"/>s,
/// each with a lifted outline. The solver is deliberately
/// <strong>translation-only</strong>: scale, model position, and view centre are never rewritten.
///
/// <para><strong>Moving a view moves its projection subtree and nothing else.</strong> Moving a child translates
/// only the child and the children projected from <em>it</em>, with the same offset, so no projection alignment
/// changes.</para>
/// </summary>
public static class ViewPlacementSolver
{
    public enum FreeAxis { Both = 0, X = 1, Y = 2 }

    /// <summary>A view plus its lifted sheet outline. <see cref="Locked"/> items are never moved.</summary>
    public sealed class Item
    {
        public string Id { get; init; } = "";
        public double[] Outline { get; init; } = Array.Empty<double>();
        /// <summary>The item this one is projected from, or null for a root.</summary>
        public string? ParentId { get; init; }
        /// <summary>The direction this item's projection runs along; it never leaves that line.</summary>
        public FreeAxis Axis { get; init; } = FreeAxis.Both;
        private readonly bool _locked;
        /// <summary>
        /// A view held as found counts as locked, so every check of Locked also treats it as
        /// immovable, even when it was not locked explicitly.
        /// </summary>
        public bool Locked { get => _locked || HeldAsFound; init => _locked = value; }
        /// <summary>
        /// The view is accepted where it was found as long as it has not been moved; it is held for movement.
        /// </summary>
        public bool HeldAsFound { get; init; }
        /// <summary>Room this view's own annotation needs next to it. Zero for keep-outs.</summary>
        public double AnnotationReserveMetres { get; init; }
        public int CentreFidelity { get; init; }
    }

    /// <summary>A move the caller must apply: translate this view's subtree by the offset.</summary>
    public sealed class Move
    {
        public string Id { get; init; } = "";
        public double[] Offset { get; init; } = Array.Empty<double>();
        public string Reason { get; init; } = "";
    }

    public sealed class Solution
    {
        public bool Clean { get; init; }
        public bool Solved { get; init; }
        public List<Move> Moves { get; init; } = new();
        /// <summary>
        /// Next lower standard rung when translation cannot solve (the caller takes it and re-runs the solver);
        /// <c>null</c> when translation solved the layout, or nothing can be done.
        /// </summary>
        public double? SuggestedScale { get; init; }
        /// <summary>
        /// True when every view stays on the paper, clear of the reserved bands and on its side of its
        /// projection parent, and what is short is only the gap between neighbours.
        /// </summary>
        public bool OnlyGapsTooTight { get; init; }
        public List<string> Explanation { get; init; } = new();
    }

    public const int MaxIterations = 24;
    public const double MoveEpsilonMetres = 0.0005;
    private const int DiagonalReachPerDirection = 24;
    internal const int ViolationsReported = 6;
    private const double OverlapEpsilonMetres = 1e-06;

    /// <summary>True when the item, shifted by <c>(dx, dy)</c>, would overlap any other item.</summary>
    private static bool LandsOnAnotherView(Item item, IReadOnlyList<Item> all,
        Dictionary<string, double[]> offsets, double dx, double dy)
    {
        double[] mine = Shifted(item, offsets);
        double[] proposed = [mine[0] + dx, mine[1] + dy, mine[2] + dx, mine[3] + dy];
        // The item is excluded both by reference and by Id, so a second item with the same Id is
        // never tested as a neighbour.
        return all.Where(o => !ReferenceEquals(o, item) && o.Id != item.Id)
                  .Any(o => RectGeometry.Intersect(proposed, Shifted(o, offsets)));
    }
    /// <summary>See <see cref="LandsOnAnotherView"/> — the same test for every member of a subtree moving together.</summary>
    private static bool SubtreeLandsOnAnotherView(IReadOnlyCollection<string> moving, IReadOnlyList<Item> all,
        Dictionary<string, double[]> offsets, double dx, double dy)
    {
        // Only members outside the moving set count as obstacles, because members of the subtree
        // travel together and keep their spacing.
        foreach (Item m in all.Where(o => moving.Contains(o.Id)))
        {
            double[] moved = Shifted(m, offsets);
            double[] proposed = [moved[0] + dx, moved[1] + dy, moved[2] + dx, moved[3] + dy];
            if (all.Any(o => !moving.Contains(o.Id) && RectGeometry.Intersect(proposed, Shifted(o, offsets))))
                return true;
        }
        return false;
    }
    /// <param name="drawableArea">
    /// The template border `[xMin, yMin, xMax, yMax]` in sheet space, when a template gives one. Omit it and the
    /// area falls back to the generic <see cref="DrawingLayoutConstants.EdgeMarginMetres"/> inset of the sheet.
    /// </param>
    public static Solution Solve(double sheetW, double sheetH, IReadOnlyList<Item> items,
        double currentScale, IReadOnlyList<double> scaleLadder, IReadOnlyList<double[]>? keepOuts = null,
        double[]? drawableArea = null)
    {
        var explanation = new List<string>();
        // Keep-outs that are null or shorter than four values are dropped rather than indexed.
        List<double[]> zones = (keepOuts ?? Array.Empty<double[]>()).Where(z => z is not null && z.Length >= 4).ToList();
        // Items with no Id or an outline shorter than four values are left out of the layout, get
        // no move and are never reported.
        List<Item> valid = (items ?? Array.Empty<Item>()).Where(i =>
            i.Outline != null && i.Outline.Length >= 4 && !string.IsNullOrEmpty(i.Id)).ToList();

        // An empty or fully invalid input counts as solved, with no moves and no suggested scale.
        if (valid.Count == 0)
            return new Solution { Clean = true, Solved = true, Explanation = { "no views to place" } };

        // Where a view may rest: the template border when one is given, otherwise the sheet inset.
        bool fitsTheBorder = drawableArea is { Length: >= 4 };
        // Without a template border, the area is the sheet inset by the same edge margin on all
        // four sides.
        double bxMin = fitsTheBorder ? drawableArea![0] : DrawingLayoutConstants.EdgeMarginMetres;
        double byMin = fitsTheBorder ? drawableArea![1] : DrawingLayoutConstants.EdgeMarginMetres;
        double bxMax = fitsTheBorder ? drawableArea![2] : sheetW - DrawingLayoutConstants.EdgeMarginMetres;
        double byMax = fitsTheBorder ? drawableArea![3] : sheetH - DrawingLayoutConstants.EdgeMarginMetres;
        string marginLabel = fitsTheBorder
            ? "template border"
            : $"{DrawingLayoutConstants.EdgeMarginMetres * 1000.0:F0} mm sheet margin";

        // Offsets are keyed by Id with the default comparer, so two valid items with the same Id
        // make ToDictionary throw.
        var offsets = valid.ToDictionary(i => i.Id, _ => new double[2]);
        Dictionary<string, List<string>> subtree = BuildSubtrees(valid);
        // Sides are captured from the outlines before any offset is applied, so the starting side
        // of each child is the one held afterwards.
        ProjectionSides sides = ProjectionSides.Of(valid);
        // Where each moved view's cause is recorded, so its move line names that cause.
        var moveReasons = new Dictionary<string, string>();
        var frozen = new FrozenConstraints();
        bool optimalFeasible = false;
        // Each iteration runs margins, then bands, then pairwise gaps. A later phase can undo an
        // earlier one, so the loop repeats until a full pass moves nothing or 24 passes run out.
        for (int iter = 0; iter < MaxIterations; iter++)
        {
            bool anyMove = false;

            foreach (Item i in valid)
            {
                // A view held as found and still unmoved is neither pulled inside the margin nor
                // tested against the bands.
                if (AcceptedWhereFound(i, offsets)) continue;
                double[] ri = Shifted(i, offsets);
                // The shift is zero when the view is already inside or is wider than the area; an
                // oversized view is left for the final report.
                double dx = ShiftIntoRange(ri[0], ri[2], bxMin, bxMax);
                double dy = ShiftIntoRange(ri[1], ri[3], byMin, byMax);
                if (dx == 0 && dy == 0) continue;
                anyMove = true;
                // A projected child first spends as much of the shift as its axis allows. Only the
                // remainder goes to TryMove, which may move the whole tree from its root.
                if (i.ParentId != null && !i.Locked)
                {
                    // A view that projects along a line is first moved along that line only.
                    double axDx = (i.Axis is FreeAxis.Both or FreeAxis.X) ? dx : 0d;
                    double dyAlong = (i.Axis is FreeAxis.Both or FreeAxis.Y) ? dy : 0d;
                    if (axDx != 0 || dyAlong != 0)
                    {
                        ApplyOffset(subtree[i.Id], offsets, axDx, dyAlong);
                        moveReasons[i.Id] = $"slid {Mm(axDx)}/{Mm(dyAlong)} along its projection axis inside the sheet margin";
                    }
                    dx -= axDx;
                    dy -= dyAlong;
                    // The axis-restricted slide covered the full shift, so no root move is needed.
                    if (dx == 0 && dy == 0) continue;
                }
                TryMove(i, valid, subtree, offsets, dx, dy, moveReasons,
                    $"pulled {Mm(dx)}/{Mm(dy)} inside the {marginLabel}");
            }

            // Every zone, not just the first.
            foreach (Item i in valid)
            {
                // With no zones this pass changes nothing.
                if (AcceptedWhereFound(i, offsets) || zones.Count == 0) continue;
                foreach (double[] zone in zones)
                {
                    // The outline is recomputed for each zone because an escape from an earlier
                    // zone may already have moved the view.
                    double[] ri = Shifted(i, offsets);
                    double overlapX = Math.Min(ri[2], zone[2]) - Math.Max(ri[0], zone[0]);
                    double overlapY = Math.Min(ri[3], zone[3]) - Math.Max(ri[1], zone[1]);
                    // A positive overlap on both axes means the rects share area; merely touching
                    // edges does not count.
                    if (overlapX <= 0 || overlapY <= 0 || frozen.Views.Contains(i.Id)) continue;

                    Item root = RootOf(i, valid);
                    // A view that cannot move and whose tree cannot move is frozen once. Later
                    // zones then skip it, and it is left out of the band checks.
                    if (root.Locked && (i.Locked || i.ParentId is null)) { frozen.FreezeView(i); continue; }
                    anyMove = true;

                    // A projected child first tries to slide only its own subtree along its axis,
                    // rejecting positions that land on another view.
                    if (i.ParentId != null && !i.Locked)
                    {
                        (double leftBy, double rightBy) = EscapeZone(ri, zone, bxMin, byMin, bxMax, byMax, i.Axis,
                            (dx, dy) => LandsOnAnotherView(i, valid, offsets, dx, dy));
                        if (leftBy != 0 || rightBy != 0)
                        {
                            ApplyOffset(subtree[i.Id], offsets, leftBy, rightBy);
                            moveReasons[i.Id] = $"slid {Mm(leftBy)}/{Mm(rightBy)} along its projection axis out of the title-block band";
                            continue;
                        }
                    }

                    // When the child cannot slide clear, the whole tree moves from its root, or
                    // the view is frozen if the root is locked.
                    if (root.Locked) { frozen.FreezeView(i); continue; }
                    List<string> moving = subtree[root.Id];
                    (double left, double right) = EscapeZone(ri, zone, bxMin, byMin, bxMax, byMax, root.Axis,
                        (dx, dy) => SubtreeLandsOnAnotherView(moving, valid, offsets, dx, dy));
                    if (left != 0 || right != 0)
                    {
                        ApplyOffset(subtree[root.Id], offsets, left, right);
                        // The reason is recorded under the overlapping view's Id, not the root's,
                        // so the line names the view that caused the push.
                        moveReasons[i.Id] = $"pushed {Mm(left)}/{Mm(right)} out of the title-block band";
                    }
                }
            }

            for (int a = 0; a < valid.Count; a++)
            for (int b = a + 1; b < valid.Count; b++)
            {
                Item ia = valid[a], ib = valid[b];
                // Required clearance: the standard gap between the two outlines.
                double[] ra = Shifted(ia, offsets), rb = Shifted(ib, offsets);
                // This is the overlap plus the gap. It is positive only when the outlines are
                // closer than the gap. Example with a 10 mm gap: x spans 0–100 mm and 105–200 mm
                // give 100 − 105 + 10 = 5 mm still needed along X.
                double dx = Math.Min(ra[2], rb[2]) - Math.Max(ra[0], rb[0]) + DrawingLayoutConstants.MinViewGapMetres;
                double dy = Math.Min(ra[3], rb[3]) - Math.Max(ra[1], rb[1]) + DrawingLayoutConstants.MinViewGapMetres;
                // A pair needs separating only when both axes fall short; a clear gap on either
                // axis is enough.
                if (dx <= 0 || dy <= 0 || frozen.Pairs.Contains(FrozenConstraints.PairKey(ia, ib))) continue;

                Item? descendant = DescendantOfPair(ia, ib, valid);
                Item mover, other;
                double[] moverOutline, otherOutline;
                // Between ancestor and descendant the descendant always moves, so the projection
                // parent stays put and the alignment is kept.
                if (descendant != null)
                {
                    // Of a parent and its descendant, the descendant moves.
                    if (!ReferenceEquals(descendant, ia)) { other = ia; mover = ib; moverOutline = rb; otherOutline = ra; }
                    else { mover = ia; other = ib; moverOutline = ra; otherOutline = rb; }
                }
                else
                {
                    (mover, other, moverOutline, otherOutline) = PickMover(ia, ib, ra, rb);
                }
                // Of two unrelated views, the unlocked one moves.
                if (descendant is null && mover.Locked && !other.Locked)
                {
                    (mover, other) = (other, mover);
                    (moverOutline, otherOutline) = (otherOutline, moverOutline);
                }
                // The mover is locked only when both views are locked, or a locked descendant
                // meets its ancestor. The pair is then frozen and excluded from the gap checks.
                if (mover.Locked) { frozen.FreezePair(ia, ib, mover, other, descendant != null); continue; }
                anyMove = true;
                // Separate along the axis that overlaps least, but never along an axis the view's own
                // projection forbids.
                bool allowX = mover.Axis is FreeAxis.Both or FreeAxis.X;
                bool allowY = mover.Axis is FreeAxis.Both or FreeAxis.Y;
                // A child with no free axis cannot slide on its own, so the pair is separated by
                // moving its whole tree from the root, which may go either way.
                if (!allowX && !allowY)
                {
                    Item root = RootOf(mover, valid);
                    if (root.Locked) { frozen.FreezePair(ia, ib, mover, other, descendant != null); continue; }
                    mover = root; allowX = allowY = true;
                }
                // The axis with the smaller penetration is preferred because it needs the shorter
                // move; ties go to X.
                bool takeX = allowX && (!allowY || dx <= dy);
                if (allowX && allowY)
                {
                    // When only one of the two corridors keeps the subtree inside the drawable area, take that one.
                    bool dxFits = SeparationFits(mover, valid, subtree, offsets, true, SeparationDelta(moverOutline, otherOutline, true, dx), bxMin, byMin, bxMax, byMax);
                    bool dyFits = SeparationFits(mover, valid, subtree, offsets, false, SeparationDelta(moverOutline, otherOutline, false, dy), bxMin, byMin, bxMax, byMax);
                    // When both corridors fit, or neither does, the smaller penetration still
                    // decides.
                    if (dxFits != dyFits) takeX = dxFits;
                }
                // A child that has crossed to the wrong side of its parent is pushed back onto its own side.
                double? backOntoItsSide = sides.BackOntoItsSide(mover, other, moverOutline, otherOutline, takeX);
                (double dδx, double dδy) = SeparationClearOfOthers(mover, valid, subtree, offsets, takeX,
                    backOntoItsSide ?? SeparationDelta(moverOutline, otherOutline, takeX, takeX ? dx : dy),
                    SeparationDelta(moverOutline, otherOutline, !takeX, takeX ? dy : dx),
                    allowX && allowY, bxMin, byMin, bxMax, byMax);
                // The whole subtree of the mover moves, which keeps its projected children aligned
                // with it.
                ApplyOffset(subtree[mover.Id], offsets, dδx, dδy);
                moveReasons[mover.Id] = $"shifted {Mm(dδx)}/{Mm(dδy)} to keep {DrawingLayoutConstants.MinViewGapMetres*1000.0:F0} mm clear of '{other.Id}'";
            }

            // optimalFeasible stays false when 24 passes all moved something, and the layout is
            // then treated as unsolved.
            if (!anyMove) { optimalFeasible = true; break; }
        }

        explanation.AddRange(frozen.Explain());

        if (optimalFeasible)
            optimalFeasible = NoViolations(bxMin, byMin, bxMax, byMax, valid, offsets, zones, frozen, sides);

        var comfortReasons = new Dictionary<string, string>();
        if (optimalFeasible)
        {
            // The settled offsets are copied deeply so the comfort pass can be rolled back
            // completely.
            var openingOffsets = offsets.ToDictionary(pair => pair.Key, pair => (double[])pair.Value.Clone());
            double comfortGap = DrawingLayoutConstants.ComfortViewGapFor(sheetW, sheetH);
            RedistributeSlack(valid, subtree, offsets, comfortReasons, zones, bxMin, byMin, bxMax, byMax, comfortGap);
            // Comfort moves are kept only when the sheet still passes every check. Otherwise all
            // of them are discarded together.
            if (comfortReasons.Count > 0 &&
                !NoViolations(bxMin, byMin, bxMax, byMax, valid, offsets, zones, frozen, sides))
            {
                foreach (var pair in openingOffsets)
                    offsets[pair.Key] = pair.Value;
                comfortReasons.Clear();
                explanation.Add("spread pass discarded — it would have broken a margin or gap");
            }
        }

        // Offsets of half a millimetre or less on both axes are not reported as moves.
        var moves = valid.Where(i => Math.Abs(offsets[i.Id][0]) > MoveEpsilonMetres || Math.Abs(offsets[i.Id][1]) > MoveEpsilonMetres)
            .Select(i => new Move { Id = i.Id, Offset = (double[])offsets[i.Id].Clone(), Reason = DescribeMove(i.Id, moveReasons, comfortReasons) }).ToList();

        if (optimalFeasible && moves.Count == 0)
        {
            explanation.Add($"placement clean at the learned anchors ({ViewFitRepair.FormatScale(currentScale)}) — no moves needed");
            return new Solution { Clean = true, Solved = true, Explanation = explanation };
        }
        if (optimalFeasible)
        {
            explanation.Add($"resolved by translation at {ViewFitRepair.FormatScale(currentScale)} (scale preserved): " +
                string.Join("; ", moves.Select(m => $"{m.Id} {m.Reason}")));
            return new Solution { Solved = true, Moves = moves, Explanation = explanation };
        }

        // Not resolvable by translation at this rung: report what still does not fit.
        explanation.AddRange(WhatStillDoesNotFit(
            bxMin, byMin, bxMax, byMax, valid, offsets, zones, frozen, marginLabel, sides));
        // The gap check is left out here on purpose, so the flag is true exactly when margins,
        // bands and sides hold and only gaps fail.
        bool onlyGapsTooTight = StaysOnThePaper(bxMin, byMin, bxMax, byMax, valid, offsets, zones, frozen)
                                && sides.EveryOneHeld(valid, offsets);
        if (onlyGapsTooTight)
        {
            explanation.Add($"every view is on the paper and clear of the title block at " +
                $"{ViewFitRepair.FormatScale(currentScale)}; only the {DrawingLayoutConstants.MinViewGapMetres * 1000.0:F0} mm gap between " +
                $"neighbours is short");
        }
        // A value of zero or less means there is no smaller rung; SuggestedScale is then null.
        double next = StandardScaleLadder.RungBelow(scaleLadder, currentScale);
        explanation.Add(next > 0
            ? $"no translation assignment satisfies the margins/gaps at {ViewFitRepair.FormatScale(currentScale)} — retry at {ViewFitRepair.FormatScale(next)}"
            : $"no translation assignment satisfies the margins/gaps at {ViewFitRepair.FormatScale(currentScale)} and no smaller standard scale exists");

        return new Solution
        {
            Solved = false,
            SuggestedScale = next > 0 ? next : null,
            OnlyGapsTooTight = onlyGapsTooTight,
            Moves = moves,
            Explanation = explanation,
        };
    }

    /// <summary>Display descriptor for each move; the constraint reason comes first, then the comfort reason.</summary>
    private static string DescribeMove(string id, Dictionary<string, string> constraintReasons,
        Dictionary<string, string> comfortReasons)
    {
        bool hasConstraint = constraintReasons.TryGetValue(id, out string? reason);
        bool hasComfort = comfortReasons.TryGetValue(id, out string? comfortReason);
        if (hasConstraint && hasComfort) return reason! + ", then " + comfortReason!;
        // A view with no recorded reason moved only because an ancestor's subtree moved.
        return reason ?? comfortReason ?? "carried with its aligned parent";
    }

    /// <summary>
    /// Comfort redistribution: once the constraint loop has settled the sheet, each movable group is spread
    /// toward the comfort gap along the axes its projection allows, without leaving the drawable area.
    /// Subtrees of views placed by the standard (positive <see cref="Item.CentreFidelity"/>) stay where they are.
    /// </summary>
    private static void RedistributeSlack(List<Item> valid, Dictionary<string, List<string>> subtree,
        Dictionary<string, double[]> offsets, Dictionary<string, string> comfortReasons,
        List<double[]> zones, double bxMin, double byMin, double bxMax, double byMax, double comfortGap)
    {
        // Views with positive centre fidelity and everything projected from them are kept out of
        // the comfort pass.
        HashSet<string> placedByTheStandard = valid.Where(item => item.CentreFidelity > 0)
            .SelectMany(item => subtree.TryGetValue(item.Id, out List<string>? members) ? members : new List<string> { item.Id })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Groups whose subtree includes any standard-placed view are therefore not built at all.
        var groups = BuildComfortGroups(valid.Where(item => !placedByTheStandard.Contains(item.Id)).ToList(), subtree);
        if (groups.Count == 0)
            return;

        // The boxes are captured once, before any comfort move, so the floor and ceiling are fixed
        // for the whole pass.
        var bounds = new ComfortBounds([bxMin, byMin, bxMax, byMax],
            valid.ToDictionary(v => v.Id, v => Shifted(v, offsets), StringComparer.OrdinalIgnoreCase));
        var netByGroup = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);

        // Each pass can open space that another group then uses, so passes repeat up to six times
        // or until nothing moves.
        for (int pass = 0; pass < ComfortPasses; pass++)
        {
            bool movedAnything = false;
            foreach (ComfortGroup group in groups)
                for (int axis = 0; axis < 2; axis++)
                {
                    if (axis == 0 ? !group.AllowX : !group.AllowY) continue;
                    double delta = ComfortDelta(group, valid, offsets, zones, axis, bounds, comfortGap);
                    if (delta == 0) continue;
                    // One subtree is one rigid body.
                    ApplyOffset(group.Ids, offsets, axis == 0 ? delta : 0, axis == 0 ? 0 : delta);
                    Accumulate(netByGroup, group.Id, axis, delta);
                    movedAnything = true;
                }
            if (!movedAnything) break;
        }

        // Aligned columns are opened after the spreading passes and add their deltas to the same
        // per-group totals.
        OpenAlignedColumns(valid, subtree, offsets, netByGroup, zones, bounds, comfortGap);
        foreach ((string id, double[] net) in netByGroup)
            if (Math.Abs(net[0]) > MoveEpsilonMetres || Math.Abs(net[1]) > MoveEpsilonMetres)
                comfortReasons[id] = $"spread {Mm(net[0])}/{Mm(net[1])} into free sheet space " +
                                     $"(target {comfortGap * 1000.0:F0} mm between views)";
    }

    /// <summary>
    /// One comfort group per unlocked view whose whole subtree is unlocked: roots first, then by id.
    /// </summary>
    private static List<ComfortGroup> BuildComfortGroups(
        List<Item> valid, Dictionary<string, List<string>> subtree)
    {
        Dictionary<string, Item> byId = valid.ToDictionary(i => i.Id, i => i, StringComparer.OrdinalIgnoreCase);
        // A group is skipped when any member of its subtree is locked, since moving it would drag
        // the locked view.
        return [.. valid.Where(i => !i.Locked)
             .Where(i => subtree[i.Id].All(id => !byId.TryGetValue(id, out Item? member) || !member.Locked))
             .OrderBy(i => i.ParentId is null ? 0 : 1)
             .ThenBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
             .Select(i => new ComfortGroup
             {
                 Id = i.Id,
                 Ids = subtree[i.Id],
                 AllowX = i.Axis is FreeAxis.Both or FreeAxis.X,
                 AllowY = i.Axis is FreeAxis.Both or FreeAxis.Y
             })];
    }

    /// <summary>
    /// The free travel one group has on one axis: its travel bounds (negative means toward the lower-left
    /// corner) and its slack to the nearest neighbour below and above. Reserved bands only bound the travel.
    /// `Blocked` means a neighbour or band overlaps the group along the axis itself.
    /// </summary>
    private static AxisRoom MeasureAxis(List<Neighbour> members, List<Neighbour> others, List<double[]> zones,
        int axis, ComfortBounds bounds, double comfortGap)
    {
        // Box layout is [xMin, yMin, xMax, yMax], so axis 0 uses indices 0 and 2 and axis 1 uses 1
        // and 3.
        int lo = axis, hi = axis + 2;

        // A group may move freely up to that margin, two views may share a corridor with
        // `comfortGap` between them, and neither may run over the reserved title-block band.
        double travelMin = members.Max(m => bounds.Floor(m.Id, axis) - m.Box[lo]);
        double travelMax = members.Min(m => bounds.Ceiling(m.Id, axis) - m.Box[hi]);
        double slackLow = double.PositiveInfinity, slackHigh = double.PositiveInfinity;
        foreach (Neighbour member in members)
        {
            double[] a = member.Box;
            foreach (Neighbour neighbour in others)
            {
                double[] b = neighbour.Box;
                if (!InteractsAcross(a, b, axis, DrawingLayoutConstants.MinViewGapMetres)) continue;
                double required = DrawingLayoutConstants.RequiredViewGap(comfortGap, member.Reserve, neighbour.Reserve);
                // Slack is measured against the comfort gap with annotation reserve, while travel
                // may close down to the standard gap. A move can therefore fall short of comfort
                // but never break the minimum.
                if (a[hi] <= b[lo]) { slackHigh = Math.Min(slackHigh, b[lo] - a[hi] - required); travelMax = Math.Min(travelMax, b[lo] - DrawingLayoutConstants.MinViewGapMetres - a[hi]); }
                else if (b[hi] <= a[lo]) { slackLow = Math.Min(slackLow, a[lo] - b[hi] - required); travelMin = Math.Max(travelMin, b[hi] + DrawingLayoutConstants.MinViewGapMetres - a[lo]); }
                else return new AxisRoom { Blocked = true };
            }
            foreach (double[] zone in zones)
            {
                if (!InteractsAcross(a, zone, axis, 0)) continue;
                // Bands limit travel at zero clearance and never count toward slack.
                if (a[hi] <= zone[lo]) travelMax = Math.Min(travelMax, zone[lo] - a[hi]);
                else if (zone[hi] <= a[lo]) travelMin = Math.Max(travelMin, zone[hi] - a[lo]);
                else return new AxisRoom { Blocked = true };
            }
        }
        return new AxisRoom
        {
            TravelMin = Math.Min(travelMin, 0), TravelMax = Math.Max(travelMax, 0),
            LowSlack = slackLow, HighSlack = slackHigh
        };
    }

    private static List<Neighbour> BoxesOf(IEnumerable<string> ids, List<Item> valid,
        Dictionary<string, double[]> offsets) =>
        ids.Select(id => valid.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase)))
           .Where(i => i is not null)
           .Select(i => new Neighbour { Id = i!.Id, Box = Shifted(i!, offsets), Reserve = i!.AnnotationReserveMetres })
           .ToList();

    private static List<Neighbour> BoxesExcept(ICollection<string> excludedIds, List<Item> valid,
        Dictionary<string, double[]> offsets) =>
        valid.Where(i => !excludedIds.Contains(i.Id, StringComparer.OrdinalIgnoreCase))
             .Select(i => new Neighbour { Id = i.Id, Box = Shifted(i, offsets), Reserve = i.AnnotationReserveMetres })
             .ToList();

    /// <summary>
    /// The signed amount along one axis that moves a single comfort group toward the middle of its free
    /// corridor, within its travel range, or zero when the gain is not worth taking.
    /// </summary>
    private static double ComfortDelta(ComfortGroup group, List<Item> valid, Dictionary<string, double[]> offsets,
        List<double[]> zones, int axis, ComfortBounds bounds, double comfortGap)
    {
        List<Neighbour> oneBox = BoxesOf(group.Ids, valid, offsets);
        if (oneBox.Count == 0) return 0;
        AxisRoom room = MeasureAxis(oneBox, BoxesExcept(group.Ids, valid, offsets),
            zones, axis, bounds, comfortGap);
        // A group with no neighbour across this axis has nothing to spread from.
        if (room.Blocked || !room.HasNeighbour) return 0;
        double slack = Math.Min(room.LowSlack, room.HighSlack);
        // Zero or positive slack on both sides means the comfort gap is already met.
        if (slack >= 0) return 0; // already as open as the comfort gap asks
        if (room.TravelMax - room.TravelMin <= ComfortGainMetres) return 0; // fixed in place

        double target;
        // With neighbours on both sides the target centres the group. Example: low slack −4 mm and
        // high slack +6 mm give a target of +5 mm, leaving 1 mm of slack on each side.
        if (!double.IsPositiveInfinity(room.LowSlack) && !double.IsPositiveInfinity(room.HighSlack))
            target = (room.HighSlack - room.LowSlack) / 2.0;
        else if (double.IsPositiveInfinity(room.HighSlack)) target = -room.LowSlack;
        else target = room.HighSlack;

        // The target is clamped into the travel range, so the move may be only partial.
        double delta = Math.Max(room.TravelMin, Math.Min(room.TravelMax, target));
        if (Math.Abs(delta) <= MoveEpsilonMetres) return 0;
        // A move is kept only if the worse of the two slacks improves by more than 1.5 mm.
        return Math.Min(room.LowSlack + delta, room.HighSlack - delta) - slack > ComfortGainMetres
            ? delta : 0;
    }

    /// <summary>
    /// Opens the gap between a projected child and its parent along the projection axis up to the
    /// required gap, by moving the child's root group and, where there is room, the child's own subtree
    /// back the other way. A move that does not widen the distance is undone.
    /// </summary>
    private static void OpenAlignedColumns(List<Item> valid, Dictionary<string, List<string>> subtree,
        Dictionary<string, double[]> offsets, Dictionary<string, double[]> netByGroup, List<double[]> zones,
        ComfortBounds bounds, double comfortGap)
    {
        // Only children on a single projection axis are handled, in Id order, so results are
        // repeatable.
        foreach (Item child in valid.Where(i => !i.Locked && i.ParentId is not null).OrderBy(i => i.Id, StringComparer.OrdinalIgnoreCase))
        {
            int axis = child.Axis switch { FreeAxis.X => 0, FreeAxis.Y => 1, _ => -1 };
            if (axis < 0) continue;
            Item? parent = valid.FirstOrDefault(i => string.Equals(i.Id, child.ParentId, StringComparison.OrdinalIgnoreCase));
            if (parent is null) continue;
            Item moved = RootOf(child, valid);
            if (moved.Locked) continue;
            // Never move a group that holds a locked view.
            if (subtree[moved.Id].Any(id => valid.Any(i =>
                    string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase) && i.Locked))) continue;

            int along = axis, across = axis + 2;
            double[] c = Shifted(child, offsets), p = Shifted(parent, offsets);
            // The child and its parent must share a band across the axis; otherwise the gap along
            // it does not matter.
            if (!InteractsAcross(c, p, axis, DrawingLayoutConstants.MinViewGapMetres)) continue;
            double overlap;
            int pull;                       // -1 toward lower coordinates, +1 toward higher
            // Here overlap is the clear distance between the facing edges, and pull points the
            // root group toward closing it.
            if (c[along] >= p[across]) { overlap = c[along] - p[across]; pull = -1; }
            else if (p[along] >= c[across]) { overlap = p[along] - c[across]; pull = +1; }
            else continue;

            double standard = DrawingLayoutConstants.RequiredViewGap(comfortGap, child.AnnotationReserveMetres, parent.AnnotationReserveMetres);
            // Distances at or beyond the comfort gap need no opening.
            if (overlap >= standard) continue; // the views are already separated
            double extra = standard - overlap;

            // Every move must stay inside the margins.
            List<string> group = subtree[moved.Id];
            AxisRoom room = MeasureAxis(BoxesOf(group, valid, offsets), BoxesExcept(group, valid, offsets), zones, axis,
                bounds, comfortGap);
            if (room.Blocked) continue;
            // The root group moves by at most the shortfall, limited by its travel. It moves
            // toward the pull, and the child's subtree is then pushed back the other way.
            double delta = pull < 0 ? Math.Max(room.TravelMin, -extra) : Math.Min(room.TravelMax, extra);
            if (Math.Abs(delta) <= MoveEpsilonMetres) continue;

            // The offsets are snapshotted so both moves can be undone together.
            var before = offsets.ToDictionary(o => o.Key, o => (double[])o.Value.Clone());
            ApplyOffset(group, offsets, axis == 0 ? delta : 0, axis == 0 ? 0 : delta);

            // Room for the child's own subtree on the opposite side.
            List<string> back = subtree[child.Id];
            AxisRoom backRoom = MeasureAxis(BoxesOf(back, valid, offsets), BoxesExcept(back, valid, offsets), zones, axis, bounds, comfortGap);
            // The counter-move tries to carry the child back by the same amount, which widens the
            // child's distance from its parent.
            double counter = pull < 0 ? Math.Min(backRoom.TravelMax, -delta) : Math.Max(backRoom.TravelMin, -delta);
            if (Math.Abs(counter) > MoveEpsilonMetres) ApplyOffset(back, offsets, axis == 0 ? counter : 0, axis == 0 ? 0 : counter);

            // Not meaningfully further from its parent on that line than it was: undo.
            if (Math.Abs(Shifted(child, offsets)[along] - Shifted(parent, offsets)[along]) - Math.Abs(c[along] - p[along]) <= ComfortGainMetres)
            {
                foreach (var (id, snapshot) in before) offsets[id] = snapshot;
                continue;
            }
            Accumulate(netByGroup, moved.Id, axis, delta);
            if (Math.Abs(counter) > MoveEpsilonMetres) Accumulate(netByGroup, child.Id, axis, counter);
        }
    }

    private static void Accumulate(Dictionary<string, double[]> netByGroup, string id, int axis, double delta) =>
        (netByGroup.TryGetValue(id, out double[]? net) ? net : netByGroup[id] = new double[2])[axis] += delta;

    /// <summary>True when two boxes share a slice of the axis perpendicular to <paramref name="axis"/>.</summary>
    private static bool InteractsAcross(double[] a, double[] b, int axis, double gap)
    {
        int other = axis == 0 ? 1 : 0, otherHi = other + 2;
        // Boxes within the gap of each other across the axis still count as interacting. Example
        // with axis 0: y spans 0–50 and 55–90 interact when the gap exceeds 5.
        return !(a[other] - b[otherHi] >= gap || b[other] - a[otherHi] >= gap);
    }

    /// <summary>
    /// For every item, the set of itself plus every transitive child. Moving a view moves
    /// exactly this set.
    /// </summary>
    private static Dictionary<string, List<string>> BuildSubtrees(List<Item> items)
    {
        // Children are looked up without regard to case, to match parent Ids written in a
        // different case.
        ILookup<string, string> children = items.Where(i => i.ParentId != null).ToLookup(i => i.ParentId!, i => i.Id, StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (Item root in items)
        {
            var set = new List<string>();
            var stack = new Stack<string>();
            stack.Push(root.Id);
            while (stack.Count > 0)
            {
                string id = stack.Pop();
                // A visited Id is skipped, so a cycle in ParentId ends instead of looping.
                if (set.Contains(id)) continue;
                set.Add(id);
                foreach (string child in children[id]) stack.Push(child);
            }
            result[root.Id] = set;
        }
        return result;
    }

    /// <summary>The top-most ancestor reachable through ParentId, or the item itself if it has none.</summary>
    private static Item RootOf(Item item, List<Item> all)
    {
        Item current = item;
        int hops = 0;
        // The hop limit stops a ParentId cycle. A missing parent ends the walk at the last item
        // found.
        while (current.ParentId != null && hops++ < all.Count)
        {
            Item? parent = all.FirstOrDefault(i => string.Equals(i.Id, current.ParentId, StringComparison.OrdinalIgnoreCase));
            if (parent is null) break;
            current = parent;
        }
        return current;
    }

    private static Item? DescendantOfPair(Item a, Item b, List<Item> all)
    {
        if (IsAncestor(a, b, all)) return b;
        if (IsAncestor(b, a, all)) return a;
        return null;
    }

    private static bool IsAncestor(Item ancestor, Item descendant, List<Item> all)
    {
        Item current = descendant;
        int hops = 0;
        while (current.ParentId != null && hops++ < all.Count)
        {
            if (string.Equals(current.ParentId, ancestor.Id, StringComparison.OrdinalIgnoreCase)) return true;
            // A missing parent leaves current unchanged, and the hop limit then ends the loop.
            current = all.FirstOrDefault(i => string.Equals(i.Id, current.ParentId, StringComparison.OrdinalIgnoreCase)) ?? current;
            if (current.ParentId is null) break;
        }
        return false;
    }

    private static bool TryMove(Item item, List<Item> all, Dictionary<string, List<string>> subtree,
        Dictionary<string, double[]> offsets, double dx, double dy, Dictionary<string, string> moveReasons,
        string reason)
    {
        // Move the whole subtree from its root when the root may move; otherwise slide the item alone
        // along the axes its projection allows.
        Item root = RootOf(item, all);
        // An unlocked root takes the whole tree, so alignment between its views is preserved.
        if (!root.Locked)
        {
            ApplyOffset(subtree[root.Id], offsets, dx, dy);
            moveReasons[item.Id] = reason;
            return true;
        }
        if (item.Locked) return false;
        // With a locked root, only the child's free axes move, and it never leaves its projection
        // line.
        double ax = item.Axis is FreeAxis.Both or FreeAxis.X ? dx : 0;
        double ay = item.Axis is FreeAxis.Both or FreeAxis.Y ? dy : 0;
        if (ax == 0 && ay == 0) return false;
        ApplyOffset(subtree[item.Id], offsets, ax, ay);
        moveReasons[item.Id] = reason + " (slid alone — parent frozen after section cut)";
        return true;
    }

    private static double SeparationDelta(double[] moverOutline, double[] otherOutline, bool useX, double penetration)
    {
        double moverCenter = useX ? (moverOutline[0] + moverOutline[2]) / 2.0 : (moverOutline[1] + moverOutline[3]) / 2.0;
        double otherCenter = useX ? (otherOutline[0] + otherOutline[2]) / 2.0 : (otherOutline[1] + otherOutline[3]) / 2.0;
        // The mover is pushed away from the other view's centre; when the centres are equal it
        // goes in the positive direction.
        return (moverCenter >= otherCenter ? 1.0 : -1.0) * penetration;
    }

    /// <summary>True when translating every item of <paramref name="mover"/>'s subtree by <c>(dx, dy)</c>
    /// leaves each of them clear of every item that is <em>not</em> in that subtree.</summary>
    private static bool SeparationClears(Item mover, List<Item> valid, Dictionary<string, List<string>> subtree,
        Dictionary<string, double[]> offsets, double dx, double dy)
    {
        List<string> moving = subtree[mover.Id];
        foreach (string id in moving)
        {
            // Ids are matched without regard to case, and an Id with no item is skipped.
            Item other = valid.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase))!;
            if (other is null) continue;
            double[] ri = Shifted(other, offsets);
            double[] proposed = [ri[0] + dx, ri[1] + dy, ri[2] + dx, ri[3] + dy];
            if (valid.Any(v => !moving.Contains(v.Id, StringComparer.OrdinalIgnoreCase) && RectGeometry.Intersect(proposed, Shifted(v, offsets))))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Every delta from <paramref name="delta"/> onward, in steps of one standard gap, that keeps the
    /// moving subtree inside the drawable area on <paramref name="useX"/>'s axis, nearest first.
    /// </summary>
    private static List<double> SeparationRun(Item mover, List<Item> valid, Dictionary<string, List<string>> subtree,
        Dictionary<string, double[]> offsets, bool useX, double delta,
        double bxMin, double byMin, double bxMax, double byMax)
    {
        var clears = new List<double>();
        // An empty list means even the first candidate would leave the area.
        if (!SeparationFits(mover, valid, subtree, offsets, useX, delta, bxMin, byMin, bxMax, byMax))
            return clears;
        double step = delta < 0 ? -DrawingLayoutConstants.MinViewGapMetres : DrawingLayoutConstants.MinViewGapMetres;
        double candidate = delta;
        // The run stops at the first step that leaves the area, so it never skips ahead.
        while (SeparationFits(mover, valid, subtree, offsets, useX, candidate, bxMin, byMin, bxMax, byMax))
        {
            clears.Add(candidate);
            candidate += step;
        }
        return clears;
    }

    /// <summary>
    /// The cheapest translation that clears every item already on the sheet: along the chosen axis first,
    /// and only if that fails and it is allowed, combined with a shift across it. Falls back to the plain
    /// delta along the chosen axis.
    /// </summary>
    private static (double X, double Y) SeparationClearOfOthers(Item mover, List<Item> valid,
        Dictionary<string, List<string>> subtree, Dictionary<string, double[]> offsets,
        bool useX, double delta, double crossDelta, bool mayLeaveTheAxis,
        double bxMin, double byMin, double bxMax, double byMax)
    {
        List<double> along = SeparationRun(mover, valid, subtree, offsets, useX, delta, bxMin, byMin, bxMax, byMax);
        foreach (double d in along)
        {
            double dx = useX ? d : 0, dy = useX ? 0 : d;
            if (SeparationClears(mover, valid, subtree, offsets, dx, dy))
                return (dx, dy);
        }
        if (mayLeaveTheAxis)
        {
            List<double> across = SeparationRun(mover, valid, subtree, offsets, !useX, crossDelta, bxMin, byMin, bxMax, byMax);
            foreach ((double a, double c) in Pairs(along, across))
            {
                double dx = useX ? a : c, dy = useX ? c : a;
                if (SeparationClears(mover, valid, subtree, offsets, dx, dy))
                    return (dx, dy);
            }
        }
        // When no candidate clears, the plain delta is returned even though it may still overlap;
        // the next iteration or the final report deals with that.
        return useX ? (delta, 0) : (0, delta);
    }

    private static IEnumerable<(double Along, double Across)> Pairs(List<double> along, List<double> across) =>
        along.Take(MaxIterations).SelectMany(a => across.Take(MaxIterations).Select(c => (a, c)))
             .OrderBy(p => Math.Abs(p.Item1) + Math.Abs(p.Item2));

    private static bool SeparationFits(Item mover, List<Item> valid, Dictionary<string, List<string>> subtree,
        Dictionary<string, double[]> offsets, bool useX, double delta,
        double bxMin, double byMin, double bxMax, double byMax)
    {
        double min = useX ? bxMin : byMin, max = useX ? bxMax : byMax;
        int lo = useX ? 0 : 1, hi = useX ? 2 : 3;
        foreach (string id in subtree[mover.Id])
        {
            Item other = valid.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase))!;
            if (other is null) continue;
            double[] ri = Shifted(other, offsets);
            // A tolerance of 1e-9 lets a box that sits exactly on the edge count as inside.
            if (ri[lo] + delta < min - 1e-9) return false;
            if (ri[hi] + delta > max + 1e-9) return false;
        }
        return true;
    }

    /// <summary>
    /// Which of two overlapping items should move: the one with the lower centre fidelity, then a child
    /// before a root, then the smaller footprint (the first one on a tie).
    /// </summary>
    private static (Item Mover, Item Other, double[] MoverOutline, double[] OtherOutline) PickMover(
        Item a, Item b, double[] oa, double[] ob)
    {
        // Lower fidelity moves first, so views placed by the standard tend to stay put.
        if (a.CentreFidelity != b.CentreFidelity) return a.CentreFidelity < b.CentreFidelity ? (a, b, oa, ob) : (b, a, ob, oa);
        bool aChild = a.ParentId != null, bChild = b.ParentId != null;
        if (aChild != bChild)
            return bChild ? (b, a, ob, oa) : (a, b, oa, ob);
        double aArea = (oa[2] - oa[0]) * (oa[3] - oa[1]);
        double bArea = (ob[2] - ob[0]) * (ob[3] - ob[1]);
        // On equal area the first view moves.
        return aArea <= bArea ? (a, b, oa, ob) : (b, a, ob, oa);
    }

    private static double[] Shifted(Item item, Dictionary<string, double[]> offsets)
    {
        double[] off = offsets[item.Id], o = item.Outline;
        return [o[0] + off[0], o[1] + off[1], o[2] + off[0], o[3] + off[1]];
    }

    private static void ApplyOffset(List<string> ids, Dictionary<string, double[]> offsets, double dx, double dy)
    {
        foreach (string id in ids) { offsets[id][0] += dx; offsets[id][1] += dy; }
    }

    /// <summary>
    /// Adds every shift from <paramref name="clearingShift"/> outward, in steps of one standard gap,
    /// while it stays within <paramref name="roomToTheEdge"/>.
    /// </summary>
    private static void AddEscapeRun(List<double> into, double clearingShift, double roomToTheEdge)
    {
        double step = clearingShift < 0 ? -DrawingLayoutConstants.MinViewGapMetres : DrawingLayoutConstants.MinViewGapMetres;
        // Nothing is added when the clearing shift already exceeds the room to the edge. Each run
        // advances by one standard gap.
        for (double tx = clearingShift; Math.Abs(tx) <= Math.Abs(roomToTheEdge); tx += step)
            into.Add(tx);
    }

    private static IEnumerable<double> Nearest(List<double> shifts) =>
        shifts.OrderBy(Math.Abs).Take(MaxIterations);

    /// <summary>
    /// The cheapest translation that clears <paramref name="zone"/> while keeping the rect inside the
    /// drawable area and off any position <paramref name="blocked"/> rejects — including diagonals when both
    /// axes are free. Returns <c>(0, 0)</c> when none exists.
    /// </summary>
    private static (double X, double Y) EscapeZone(double[] o, double[] zone, double bxMin, double byMin,
        double bxMax, double byMax, FreeAxis axis,
        Func<double, double, bool>? blocked = null)
    {
        var pushX = new List<double>(); // shifts that clear the zone along X
        var pushY = new List<double>();
        if (axis is FreeAxis.Both or FreeAxis.X)
        {
            // Each escape clears the zone by one standard gap, not just to its edge.
            AddEscapeRun(pushX, zone[0] - o[2] - DrawingLayoutConstants.MinViewGapMetres, bxMin - o[0]); // leftward
            AddEscapeRun(pushX, zone[2] - o[0] + DrawingLayoutConstants.MinViewGapMetres, bxMax - o[2]); // rightward
        }
        if (axis is FreeAxis.Both or FreeAxis.Y)
        {
            AddEscapeRun(pushY, zone[1] - o[3] - DrawingLayoutConstants.MinViewGapMetres, byMin - o[1]); // downward
            AddEscapeRun(pushY, zone[3] - o[1] + DrawingLayoutConstants.MinViewGapMetres, byMax - o[3]); // upward
        }

        var candidates = new List<(double X, double Y)>();
        foreach (double x in pushX) candidates.Add((x, 0));
        foreach (double y in pushY) candidates.Add((0, y));
        if (axis == FreeAxis.Both)
        {
            // Diagonal combinations of the nearest shifts on each axis.
            foreach (double x in Nearest(pushX)) foreach (double y in Nearest(pushY)) candidates.Add((x, y));
        }

        (double X, double Y) best = (0, 0);
        double bestCost = double.MaxValue;
        foreach ((double x, double y) in candidates)
        {
            // A candidate that would leave the drawable area on either axis is rejected.
            if (o[0] + x < bxMin || o[2] + x > bxMax || o[1] + y < byMin || o[3] + y > byMax) continue;
            if (blocked != null && blocked(x, y)) continue;
            double cost = Math.Abs(x) + Math.Abs(y);
            // The strict comparison keeps the first of equally cheap candidates, and straight
            // moves are listed before diagonals.
            if (cost < bestCost) { bestCost = cost; best = (x, y); }
        }
        return best;
    }

    private static IEnumerable<string> WhatStillDoesNotFit(double bxMin, double byMin, double bxMax, double byMax,
        List<Item> items, Dictionary<string, double[]> offsets, List<double[]> zones, FrozenConstraints frozen,
        string marginLabel, ProjectionSides sides)
    {
        // Crossed-side messages come first, ahead of margin, band and gap messages.
        var messages = new List<string>(sides.Crossed(items, offsets));
        for (int i = 0; i < items.Count; i++)
        {
            double[] ri = Shifted(items[i], offsets);
            bool acceptedAsFound = AcceptedWhereFound(items[i], offsets);
            // A view accepted where it was found is not reported against the margin or the bands.
            double marginOverhang = acceptedAsFound ? 0
                : Math.Max(Math.Max(bxMin - ri[0], ri[2] - bxMax), Math.Max(byMin - ri[1], ri[3] - byMax));
            if (marginOverhang > OverlapEpsilonMetres) messages.Add($"'{items[i].Id}' hangs {Mm(marginOverhang)} past the {marginLabel}");
            if (!acceptedAsFound && !frozen.Views.Contains(items[i].Id))
            {
                foreach (double[] zone in zones)
                {
                    double zx = Math.Min(ri[2], zone[2]) - Math.Max(ri[0], zone[0]);
                    double zy = Math.Min(ri[3], zone[3]) - Math.Max(ri[1], zone[1]);
                    if (zx > OverlapEpsilonMetres && zy > OverlapEpsilonMetres)
                        messages.Add($"'{items[i].Id}' at {Box(ri)} sits {Mm(zx)} x {Mm(zy)} inside the " +
                            $"reserved band {Box(zone)}");
                }
            }
            for (int j = i + 1; j < items.Count; j++)
            {
                // Frozen pairs were already explained and are not counted again.
                if (frozen.Pairs.Contains(FrozenConstraints.PairKey(items[i], items[j]))) continue;
                double[] rj = Shifted(items[j], offsets);
                double x = Math.Min(ri[2], rj[2]) - Math.Max(ri[0], rj[0]) + DrawingLayoutConstants.MinViewGapMetres;
                double y = Math.Min(ri[3], rj[3]) - Math.Max(ri[1], rj[1]) + DrawingLayoutConstants.MinViewGapMetres;
                if (x > OverlapEpsilonMetres && y > OverlapEpsilonMetres)
                    messages.Add($"'{items[i].Id}' and '{items[j].Id}' are {Mm(x)} x {Mm(y)} short of " +
                        $"the {DrawingLayoutConstants.MinViewGapMetres*1000.0:F0} mm gap");
            }
        }
        if (messages.Count == 0) yield break;
        // Only the first six messages are listed; the rest are given as a count.
        yield return "what still does not fit: " + string.Join("; ", messages.Take(ViolationsReported))
            + (messages.Count > ViolationsReported ? $"; and {messages.Count - ViolationsReported} more" : "");
    }

    /// <summary>
    /// True when a view held as found has not been moved: it is accepted where it is and skipped by the
    /// margin and band checks.
    /// </summary>
    private static bool AcceptedWhereFound(Item item, Dictionary<string, double[]> offsets) =>
        item.HeldAsFound && Math.Abs(offsets[item.Id][0]) <= MoveEpsilonMetres
                         && Math.Abs(offsets[item.Id][1]) <= MoveEpsilonMetres;

    /// <summary>
    /// The standards a sheet must meet at once: staying on the paper and off the reserved bands, holding
    /// every gap, and keeping every projected view on its side of its parent.
    /// </summary>
    private static bool NoViolations(double bxMin, double byMin, double bxMax, double byMax, List<Item> items,
        Dictionary<string, double[]> offsets, List<double[]> zones, FrozenConstraints frozen,
        ProjectionSides sides) =>
        StaysOnThePaper(bxMin, byMin, bxMax, byMax, items, offsets, zones, frozen)
        && GapsAreRespected(items, offsets, frozen)
        && sides.EveryOneHeld(items, offsets);

    private static bool StaysOnThePaper(double bxMin, double byMin, double bxMax, double byMax, List<Item> items,
        Dictionary<string, double[]> offsets, List<double[]> zones, FrozenConstraints frozen)
    {
        foreach (Item i in items)
        {
            if (AcceptedWhereFound(i, offsets)) continue;
            double[] r = Shifted(i, offsets);
            // A tolerance of 1e-6 m keeps rounding from reporting a view that sits exactly on the
            // border.
            if (r[0] < bxMin - OverlapEpsilonMetres || r[1] < byMin - OverlapEpsilonMetres || r[2] > bxMax + OverlapEpsilonMetres || r[3] > byMax + OverlapEpsilonMetres) return false;
            if (frozen.Views.Contains(i.Id)) continue; // a frozen view is already reported
            foreach (double[] zone in zones)
            {
                double zx = Math.Min(r[2], zone[2]) - Math.Max(r[0], zone[0]);
                double zy = Math.Min(r[3], zone[3]) - Math.Max(r[1], zone[1]);
                if (zx > OverlapEpsilonMetres && zy > OverlapEpsilonMetres) return false;
            }
        }
        return true;
    }

    /// <summary>True when every pair that is not frozen keeps the standard gap.</summary>
    private static bool GapsAreRespected(List<Item> items,
        Dictionary<string, double[]> offsets, FrozenConstraints frozen)
    {
        for (int i = 0; i < items.Count; i++)
        {
            double[] ri = Shifted(items[i], offsets);
            for (int j = i + 1; j < items.Count; j++)
            {
                if (frozen.Pairs.Contains(FrozenConstraints.PairKey(items[i], items[j]))) continue;
                double[] rj = Shifted(items[j], offsets);
                double x = Math.Min(ri[2], rj[2]) - Math.Max(ri[0], rj[0]) + DrawingLayoutConstants.MinViewGapMetres;
                double y = Math.Min(ri[3], rj[3]) - Math.Max(ri[1], rj[1]) + DrawingLayoutConstants.MinViewGapMetres;
                if (x > OverlapEpsilonMetres && y > OverlapEpsilonMetres) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The shift that brings <c>[lo, hi]</c> inside <c>[min, max]</c>, or zero when it is already inside
    /// or cannot fit at all.
    /// </summary>
    private static double ShiftIntoRange(double lo, double hi, double min, double max)
    {
        // A span wider than the area returns zero rather than a shift that would push it off the
        // other side.
        if (hi - lo > max - min) return 0;
        if (lo < min - OverlapEpsilonMetres) return min - lo;
        if (hi > max + OverlapEpsilonMetres) return max - hi;
        return 0;
    }

    /// <summary>
    /// Example: 0.0125 becomes "+12.5 mm", and zero prints as "0 mm".
    /// </summary>
    private static string Mm(double metres) => $"{metres * 1000.0:+0.#;-0.#;0} mm";

    private static string Box(double[] r) =>
        $"[{r[0] * 1000.0:0.#}, {r[1] * 1000.0:0.#} .. {r[2] * 1000.0:0.#}, {r[3] * 1000.0:0.#}]";

    /// <summary>
    /// Views and pairs the solver cannot move apart because they are held in place, with the reasons
    /// reported for them.
    /// </summary>
    private sealed class FrozenConstraints
    {
        private readonly List<string> _viewReasons = new(), _pairReasons = new();
        /// <summary>IDs of views held in place while overlapping a keep-out.</summary>
        public HashSet<string> Views { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Pairs { get; } = new(StringComparer.Ordinal);

        public static string PairKey(Item a, Item b) =>
            string.CompareOrdinal(a.Id, b.Id) <= 0 ? a.Id + " " + b.Id : b.Id + " " + a.Id;

        public void FreezeView(Item item)
        {
            // A reservation is still frozen but gives no message.
            if (!Views.Add(item.Id) || IsInternalPlaceholder(item.Id)) return;
            _viewReasons.Add($"'{item.Id}' is held in place, so the keep-out it overlaps cannot be cleared by moving it");
        }

        public void FreezePair(Item a, Item b, Item mover, Item other, bool aligned)
        {
            if (!Pairs.Add(PairKey(a, b))) return;
            if (IsInternalPlaceholder(a.Id) || IsInternalPlaceholder(b.Id)) return;
            _pairReasons.Add(aligned
                ? $"'{mover.Id}' is held in place against the view it is projected from ('{other.Id}'), " +
                  $"so no translation can open a gap between them"
                : $"'{a.Id}' and '{b.Id}' are both held in place, so no translation can open a gap " +
                  $"between them");
        }

        public IEnumerable<string> Explain() => _viewReasons.Concat(_pairReasons);

        private static bool IsInternalPlaceholder(string id) => SectionSlotReserver.IsReservation(id);
    }

    /// <summary>
    /// The side of its projection parent each projected view starts on, so no move can carry it across.
    /// </summary>
    private sealed class ProjectionSides
    {
        private readonly Dictionary<string, (string ParentId, HeldSide Side)> _held;

        private ProjectionSides(Dictionary<string, (string ParentId, HeldSide Side)> held) => _held = held;

        public static ProjectionSides Of(IReadOnlyList<Item> items)
        {
            var held = new Dictionary<string, (string ParentId, HeldSide Side)>(StringComparer.OrdinalIgnoreCase);
            foreach (Item child in items)
            {
                string? parentId = child.ParentId;
                if (parentId is null) continue;
                Item? parent = items.FirstOrDefault(item => string.Equals(item.Id, parentId, StringComparison.OrdinalIgnoreCase));
                if (parent is null) continue;
                // A child whose starting side cannot be determined is not held, and its side is
                // never checked.
                if (HeldSide.Between(child.Outline, parent.Outline, child.Axis) is HeldSide side)
                    held[child.Id] = (parent.Id, side);
            }
            return new ProjectionSides(held);
        }

        /// <summary>
        /// The shift along the chosen axis that puts a child that has crossed its parent back on its own side,
        /// or null when the pair is not such a child and parent or the child is still on its side.
        /// </summary>
        public double? BackOntoItsSide(Item mover, Item other, double[] moverBox, double[] parentBox, bool useX)
        {
            // A shift is returned only for the child's own parent on the held axis, and only once
            // it has crossed.
            if (!_held.TryGetValue(mover.Id, out var held) || held.Side.Axis != (useX ? 0 : 1)
                || !string.Equals(held.ParentId, other.Id, StringComparison.OrdinalIgnoreCase)
                || held.Side.HeldBy(moverBox, parentBox))
                return null;
            return held.Side.ClearingShift(moverBox, parentBox, MinViewGapMetres);
        }

        public bool EveryOneHeld(List<Item> items, Dictionary<string, double[]> offsets) =>
            !Crossed(items, offsets).Any();

        public IEnumerable<string> Crossed(List<Item> items, Dictionary<string, double[]> offsets)
        {
            foreach (var (childId, held) in _held)
            {
                // Ids here come from the same items that built the held map, so First finds each
                // child and parent.
                Item child = items.First(item => string.Equals(item.Id, childId, StringComparison.OrdinalIgnoreCase));
                Item parent = items.First(item => string.Equals(item.Id, held.ParentId, StringComparison.OrdinalIgnoreCase));
                if (!held.Side.HeldBy(Shifted(child, offsets), Shifted(parent, offsets)))
                    yield return $"'{childId}' would cross to the other side of '{held.ParentId}', the view it is projected from";
            }
        }
    }

    /// <summary>How many rounds the comfort pass takes at most.</summary>
    private const int ComfortPasses = 6;
    /// <summary>The least improvement in a gap worth a comfort move.</summary>
    private const double ComfortGainMetres = 0.0015;

    public static readonly double EdgeMarginMetres = DrawingLayoutConstants.EdgeMarginMetres;
    public static readonly double MinViewGapMetres = DrawingLayoutConstants.MinViewGapMetres;

    /// <summary>A subtree the comfort pass moves as one rigid body, and the axes it may move along.</summary>
    private sealed class ComfortGroup
    {
        public string Id { get; init; } = "";
        public List<string> Ids { get; init; } = new();
        public bool AllowX { get; init; }
        public bool AllowY { get; init; }
    }

    /// <summary>
    /// The drawable area and each view's box before the comfort pass; a view already outside the area by
    /// up to one standard gap may stay there but is never pushed further out.
    /// </summary>
    private sealed record ComfortBounds(double[] Drawable, IReadOnlyDictionary<string, double[]> BeforeComfort)
    {
        /// <summary>
        /// A box that started below the floor cannot go lower. One that started within a gap of the
        /// edge cannot move toward it, and any other box stops one gap short.
        /// </summary>
        public double Floor(string id, int axis) =>
            Math.Max(Drawable[axis], Math.Min(Drawable[axis] + DrawingLayoutConstants.MinViewGapMetres, BeforeComfort[id][axis]));

        public double Ceiling(string id, int axis) =>
            Math.Min(Drawable[axis + 2], Math.Max(Drawable[axis + 2] - DrawingLayoutConstants.MinViewGapMetres, BeforeComfort[id][axis + 2]));
    }

    private readonly struct Neighbour
    {
        public string Id { get; init; }
        public double[] Box { get; init; }
        public double Reserve { get; init; }
    }

    /// <summary>The travel range and neighbour slack of one group on one axis.</summary>
    private readonly struct AxisRoom
    {
        public double TravelMin { get; init; }
        public double TravelMax { get; init; }
        public double LowSlack { get; init; }
        public double HighSlack { get; init; }
        public bool Blocked { get; init; }
        /// <summary>
        /// Infinite slack on both sides means no neighbour shares a band across the axis.
        /// </summary>
        public bool HasNeighbour => !double.IsPositiveInfinity(LowSlack) || !double.IsPositiveInfinity(HighSlack);
    }
}
