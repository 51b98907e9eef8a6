using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Chooses edges out of a body by what they LOOK like: a position ("top left"), an orientation
/// ("vertical"), a shape ("circle") or an ordering term ("longest"). Supplied edgePids are used
/// directly when they all resolve; otherwise a selector is evaluated against a fresh topology capture.
/// It does not invent geometry: it picks among edges the body really has, and it refuses to pick when
/// the choice is not determined, because silently filleting the wrong edge is worse than asking.
/// </summary>
public static class EdgeTargetResolver
{
    /// <summary>
    /// Tolerance, in millimetres, for declaring two direction scores "tied" when a selector names a
    /// direction. 0.5 mm absorbs floating-point noise on an extremum edge without merging genuinely
    /// different edges.
    /// </summary>
    private const double DirectionTieToleranceMm = 0.5;

    /// <summary>
    /// Ratio for measure ties ('longest'/'smallest'/'largestRadius'). This is RELATIVE where the
    /// direction tolerance is absolute: 0.999 keeps everything within 0.1 % of the extreme.
    /// </summary>
    private const double MeasureTieRatio = 0.999;

    /// <summary>
    /// How far an edge's run direction may leave a requested axis before it counts as a different axis.
    /// The dot product of a unit direction with an axis is cos θ of the angle between them: this keeps
    /// an orientation within 8.11° of the named axis, which still separates a horizontal edge from a 45°
    /// chamfer.
    /// </summary>
    internal const double AxisParallelDotTolerance = 0.99;

    /// <summary>
    /// How many tied candidates an ambiguity failure lists by value; the rest are summarised as a count.
    /// </summary>
    private const int MaxNamedCandidates = 3;

    /// <summary>
    /// Key under which an ambiguity failure exposes its candidate list (path, pid, type, midpoint,
    /// lengthMm, radiusMm, isSharp), so the model can retry with the pid of the one it means.
    /// </summary>
    internal const string CandidatesDetailKey = "candidates";

    /// <summary>
    /// Key under which a partially-resolved failure names the supplied pids that did NOT resolve. Stored
    /// as a real array (not just a count) so a caller can see WHICH entities failed before retrying.
    /// </summary>
    public const string UnresolvedPidsDetailKey = "unresolvedPids";

    /// <summary>
    /// How many unresolved pids the diagnostic lists by value before summarising the remainder as a
    /// count. Long enough to identify which entities failed; short enough that one call carrying 40
    /// pids cannot bury the recovery instructions.
    /// </summary>
    private const int MaxNamedDeadPids = 3;

    /// <summary>
    /// Classify a body's edges against a parsed selector and pick the one(s) the caller meant.
    /// Pure over the edge list — no COM, no IModelDoc2 — so the ranking rules are testable without SolidWorks.
    /// </summary>
    internal static EdgePick Classify(IReadOnlyList<EdgeTopologyInfo> edges, EdgeSelectorQuery q)
    {
        var empty = Array.Empty<EdgeTopologyInfo>();
        if (edges.Count == 0)
        {
            return new EdgePick(empty, empty, false, "the part has no edges to choose from");
        }

        var candidates = edges.Where(e => Matches(e, q)).ToList();
        if (candidates.Count == 0)
        {
            return new EdgePick(empty, empty, false,
                $"0 of {edges.Count} edges satisfy {DescribePredicates(q)}");
        }

        // Direction term alongside an ordering term: first narrow to the edges lying furthest along the
        // requested direction (within the tie tolerance), then let the ordering term rank those.
        if (q.Rank != EdgeRank.Direction && (q.DirX != 0 || q.DirY != 0 || q.DirZ != 0))
        {
            var scored = candidates
                .Select(e => (Edge: e, Score: Mid(e, 0) * q.DirX + Mid(e, 1) * q.DirY + Mid(e, 2) * q.DirZ))
                .OrderByDescending(t => t.Score)
                .ToList();
            var bestScore = scored[0].Score;
            // scored is never empty here, because the empty-candidates case has already returned,
            // so scored[0] exists. This narrowing runs only when another rank follows. With a pure
            // direction rank, the Direction case below does the same filtering itself, so it is
            // not applied twice.
            candidates = scored.Where(t => bestScore - t.Score <= DirectionTieToleranceMm).Select(t => t.Edge).ToList();
        }

        List<EdgeTopologyInfo> ranked;
        string rule;
        switch (q.Rank)
        {
            case EdgeRank.Direction:
                var directional = candidates
                    .Select(e => (Edge: e, Score: Mid(e, 0) * q.DirX + Mid(e, 1) * q.DirY + Mid(e, 2) * q.DirZ))
                    .OrderByDescending(t => t.Score)
                    .ToList();
                // candidates is non-empty here, so directional[0] is the top score. Every edge
                // within 0.5 mm of it survives as co-extreme. For example, scores 50.0, 49.7 and
                // 45 keep the first two.
                var best = directional[0].Score;
                ranked = directional.Where(t => best - t.Score <= DirectionTieToleranceMm).Select(t => t.Edge).ToList();
                rule = $"{ranked.Count} of {candidates.Count} matching edges are co-extreme toward '{q.DirectionToken}'";
                break;

            case EdgeRank.Longest:
            case EdgeRank.Shortest:
                // Only edges with a measured length can be ranked by it.
                var measurable = candidates.Where(e => e.LengthMm is > 0).ToList();
                if (measurable.Count == 0)
                {
                    // Matched is still returned so the diagnostic reports how many edges passed
                    // the predicates, but Chosen is empty, so the caller refuses.
                    return new EdgePick(candidates, empty, false,
                        $"none of the {candidates.Count} matching edges has a measurable length to rank by");
                }
                ranked = RankByMeasure(measurable, e => e.LengthMm!.Value, q.Rank == EdgeRank.Longest);
                rule = $"{ranked.Count} of {measurable.Count} measurable edges tie for " +
                       (q.Rank == EdgeRank.Longest ? "longest" : "shortest");
                break;

            case EdgeRank.LargestRadius:
            case EdgeRank.SmallestRadius:
                // Only edges with a positive radius can be ranked by radius. Lines and other edges
                // without a captured radius drop out here.
                var circular = candidates.Where(e => e.RadiusMm is > 0).ToList();
                if (circular.Count == 0)
                {
                    return new EdgePick(candidates, empty, false,
                        $"none of the {candidates.Count} matching edges is circular (no radius to rank by) — " +
                        "add 'circle' or 'arc' to the selector, or rank by length instead");
                }
                ranked = RankByMeasure(circular, e => e.RadiusMm!.Value, q.Rank == EdgeRank.LargestRadius);
                rule = $"{ranked.Count} of {circular.Count} circular edges tie for " +
                       (q.Rank == EdgeRank.LargestRadius ? "largest" : "smallest") + " radius";
                break;

            default:
                ranked = candidates;
                rule = $"{candidates.Count} edges satisfy {DescribePredicates(q)}";
                break;
        }

        // More than one survivor is ambiguous unless 'all' explicitly asked for every match.
        var ambiguous = ranked.Count > 1 && !q.All;
        if (q.All)
        {
            // When the chosen edges span several solid bodies, say so in the diagnostic: one call will
            // change every one of them.
            var stacks = ranked.Select(e => e.BodyName ?? $"Body{e.BodyIndex + 1}")
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .ToList();
            if (stacks.Count > 1)
            {
                rule += $" — these span {stacks.Count} separate solid bodies " +
                        $"({string.Join(", ", stacks.Take(6))}), so one call changes all of them; " +
                        "name the edges you mean if that is not what you want";
            }
        }

        return new EdgePick(candidates, ranked, ambiguous, rule);
    }

    /// <summary>
    /// Every candidate sharing the best measure, in capture order. Exact comparison would be wrong —
    /// two edges produced by the same cut are equal only up to floating-point noise on their eval points.
    /// </summary>
    private static List<EdgeTopologyInfo> RankByMeasure(List<EdgeTopologyInfo> candidates, Func<EdgeTopologyInfo, double> measure, bool largest)
    {
        var ordered = largest
            ? candidates.OrderByDescending(measure).ToList()
            : candidates.OrderBy(measure).ToList();
        var best = measure(ordered[0]);
        return ordered.Where(e => IsMeasureTie(best, measure(e))).ToList();
    }

    /// <summary>
    /// Whether two measures count as the same extreme — relative, not absolute, because a fillet blend's
    /// length and a part's length are not in the same bucket. <c>MeasureTieRatio</c> says why.
    /// </summary>
    internal static bool IsMeasureTie(double a, double b)
    {
        var smaller = Math.Min(a, b);
        var larger = Math.Max(a, b);
        // A tie needs a positive extreme and the smaller value within 0.1 % of the larger. For
        // example, with a best of 100 mm, 99.95 ties and 99.8 does not. A best of 0 never ties,
        // but callers only pass measures already filtered to be greater than 0.
        return larger > 0 && smaller >= larger * MeasureTieRatio;
    }

    private static bool Matches(EdgeTopologyInfo e, EdgeSelectorQuery q)
    {
        // A null RequireSharp means the selector did not mention sharpness, and every edge passes.
        // true or false must match IsSharp exactly.
        if (q.RequireSharp is bool wantSharp && e.IsSharp != wantSharp)
        {
            return false;
        }
        // With 'sharp', keep only edges the sharpness rule says can take a fillet of the requested radius.
        if (q.RequireSharp == true && !EdgeSharpnessRule.IsFilletable(e.Sharpness, e.LengthMm, q.FilletRadiusMm))
        {
            return false;
        }
        if (q.RequireFilletBoundary is bool wantFillet && e.IsFilletBoundary != wantFillet)
        {
            return false;
        }
        if (q.RequireType is string wantType && !string.Equals(e.Type, wantType, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (q.RequireAxis is { Length: >= 3 } axis)
        {
            var dir = e.DirectionUnit;
            // An edge with no captured run direction cannot prove its orientation, so an axis
            // filter always excludes it.
            if (dir is not { Length: >= 3 })
            {
                return false;
            }
            var dot = dir[0] * axis[0] + dir[1] * axis[1] + dir[2] * axis[2];
            // Abs makes the sign irrelevant, so an edge running toward -y still counts as
            // vertical. With 0.99, an edge tilted 45° has |dot| of about 0.707 and is excluded.
            if (Math.Abs(dot) < AxisParallelDotTolerance)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The predicates of a query in words, for diagnostics; "the selector" when it has none.
    /// </summary>
    private static string DescribePredicates(EdgeSelectorQuery q)
    {
        var parts = new List<string>();
        if (q.RequireSharp is bool sharp)
        {
            parts.Add(sharp ? "isSharp=true" : "isSharp=false");
        }
        if (q.RequireFilletBoundary is bool fillet)
        {
            parts.Add("isFilletBoundary=" + (fillet ? "true" : "false"));
        }
        if (q.RequireType is string type)
        {
            parts.Add("type='" + type + "'");
        }
        if (q.AxisToken is string axis)
        {
            parts.Add("running " + axis);
        }
        return parts.Count == 0 ? "the selector" : string.Join(" AND ", parts);
    }

    /// <summary>
    /// The radius of a circular edge, else its length, as a short suffix for a candidate line.
    /// </summary>
    private static string DescribeMeasure(EdgeTopologyInfo e)
    {
        if (e.RadiusMm is > 0)
        {
            return $" / R{e.RadiusMm.Value:F1} mm";
        }
        if (e.LengthMm is > 0)
        {
            return $" / {e.LengthMm.Value:F1} mm long";
        }
        return "";
    }

    /// <summary>
    /// One coordinate of an edge's midpoint in millimetres, or 0 when no midpoint was captured.
    /// </summary>
    private static double Mid(EdgeTopologyInfo e, int axis)
    {
        var mid = e.MidpointMm;
        // Without a captured midpoint, every coordinate reads as 0. Such an edge scores 0 in
        // direction ranking and prints as (0, 0, 0) in candidate lists.
        return mid is { Length: >= 3 } ? mid[axis] : 0;
    }

    /// <summary>
    /// Words that say an edge's ORIENTATION — the axis it RUNS ALONG — rather than where it sits. Both
    /// name the Y axis. 'horizontal' is deliberately absent: it names two axes, so guessing one of them
    /// would pick the wrong edges silently.
    /// </summary>
    internal static readonly IReadOnlyList<string> OrientationWords = ["vertical", "upright"];

    /// <summary>
    /// The tokens that turn a following direction into an AXIS rather than a position — 'parallel +y'.
    ///
    /// A qualifier is STATEFUL, and that is the point: 'parallel' only means something if the direction
    /// after it is an axis. Letting "parallel top" fall through to set a rank would silently keep the
    /// top-most edge — the exact wrong answer this parameter exists to prevent. A qualifier with nothing
    /// after it is refused for the same reason.
    /// </summary>
    internal static readonly IReadOnlyList<string> OrientationQualifiers = ["parallel", "along", "axis"];

    /// <summary>
    /// The vocabulary the selector accepts, and that a diagnostic quotes back when it refuses one. Kept
    /// in one place because it has to stay identical in every refusal that quotes it.
    /// </summary>
    internal static readonly string VocabularyHelp =
        "direction (top/bottom/front/back/left/right, or +y/-y/+z/-z/+x/-x — for an edge this means " +
        "POSITION, the edge furthest that way); orientation, at most one (" +
        string.Join("/", OrientationWords.Select(w => $"'{w}'")) + ", or " +
        string.Join("/", OrientationQualifiers.Select(q => $"'{q}'")) +
        " followed by x/y/z, +y/-y/+z/-z/+x/-x, or top/bottom/left/right/front/back) — this FILTERS by " +
        "the axis the edge RUNS ALONG, so 'all vertical' is the upright edges of a box while 'all top' is " +
        "the edges on its top face; 'horizontal' is rejected because it names two axes — write " +
        "'all parallel +x' or 'all parallel +z'; length rank (longest/shortest, also spelled " +
        "largest/smallest); radius rank (largestRadius/smallestRadius, circular edges only); predicates " +
        "(sharp, notSharp, rounded, line, circle, arc); and the 'all' prefix to accept EVERY match instead " +
        "of refusing a tie (e.g. 'all sharp', 'all vertical sharp')."; // 'horizontal' is not accepted — see OrientationWords

    internal readonly record struct SuppliedPidScan<T>(
        IReadOnlyList<T> Live,
        IReadOnlyList<string> LivePids,
        IReadOnlyList<string> DeadPids,
        string? MalformedReason) where T : class
    {
        /// <summary>At least one supplied pid resolved — the only state in which acting on a subset can touch anything at all.</summary>
        internal bool AnyLive => Live.Count > 0;

        /// <summary>Some resolved and some did not: the partially-resolved edit this file exists to prevent.</summary>
        internal bool PartiallyResolved => Live.Count > 0 && DeadPids.Count > 0;
    }

    internal sealed record EdgePick(
        IReadOnlyList<EdgeTopologyInfo> Matched, IReadOnlyList<EdgeTopologyInfo> Chosen, bool Ambiguous, string Diag);

    #region Selector parsing (pure — no COM, no IModelDoc2; fully unit-testable)

    internal static bool TryParseSelector(string selector, out EdgeSelectorQuery? query, out string? error)
    {
        query = null;
        error = null;
        // Lower-casing first makes every keyword match case-insensitive. Underscores split like
        // spaces, so 'all_sharp' reads the same as 'all sharp'. RemoveEmptyEntries means doubled
        // separators add no empty tokens.
        var tokens = selector.ToLowerInvariant()
                             .Split([' ', ',', '\t', '_'], StringSplitOptions.RemoveEmptyEntries);
        // A selector made only of separators ends up with no tokens and is refused here, just like
        // an empty one.
        if (tokens.Length == 0)
        {
            error = "it is empty.";
            return false;
        }

        var all = false;
        var rank = EdgeRank.None;
        string? rankToken = null;
        string? directionToken = null;
        double dx = 0, dy = 0, dz = 0;
        bool? requireSharp = null, requireFillet = null;
        string? requireType = null;
        double[]? requireAxis = null;
        string? axisToken = null;
        // An orientation qualifier seen but its direction not yet read. Held across tokens because
        // 'parallel' only names an axis once its direction arrives — see OrientationQualifiers.
        var pendingAxisQualifier = false;

        foreach (var token in tokens)
        {
            // A trailing 'axis' after a completed orientation ("parallel x axis") only restates it.
            if (token == "axis" && requireAxis is not null && !pendingAxisQualifier)
            {
                continue;
            }

            // Orientation qualifiers ('parallel', 'along', 'axis') are STATEFUL: 'parallel' names an axis
            // only once the direction AFTER it arrives. Consume the qualifier and read the next token as
            // an axis below; a dangling qualifier is refused after the loop.
            if (OrientationQualifiers.Contains(token))
            {
                // Two qualifiers in a row, as in 'parallel along y', are refused rather than
                // merged. Otherwise the second qualifier would be taken as the missing direction
                // and fail with a less useful message.
                if (pendingAxisQualifier)
                {
                    error = $"'{token}' repeats an orientation qualifier that is still waiting for its " +
                            "direction. Write it once, followed by a direction (e.g. 'all parallel +y').";
                    return false;
                }
                if (requireAxis is not null)
                {
                    error = $"'{axisToken}' already fixed the edge orientation — '{token}' would set a " +
                            "second one. Use one.";
                    return false;
                }
                pendingAxisQualifier = true;
                continue;
            }

            if (pendingAxisQualifier)
            {
                // TryAxis accepts a bare letter or any direction word, and the sign is kept but
                // ignored by the dot-product test. So 'parallel -y' and 'parallel top' filter the
                // same way.
                if (!TryAxis(token, out var ax, out var ay, out var az))
                {
                    error = $"'{token}' is not a direction, so it cannot say which axis the edges run " +
                            "along. Use x/y/z, +x/-x/+y/-y/+z/-z, or top/bottom/left/right/front/back.";
                    return false;
                }
                requireAxis = [ax, ay, az];
                // axisToken keeps the original word, so refusals and predicate descriptions quote
                // what the caller wrote.
                axisToken = $"parallel {token}";
                pendingAxisQualifier = false;
                continue;
            }

            // 'vertical'/'upright' mean one specific axis, so they fix requireAxis={0,1,0} rather than
            // being direction terms: a direction SCORE would keep the single top-most edge of a standing
            // rib, which is exactly what an orientation filter exists to stop doing. Claimed BEFORE
            // TryDirection because neither word is, or by accident names, a direction.
            if (OrientationWords.Contains(token))
            {
                if (requireAxis is not null)
                {
                    error = $"'{axisToken}' already fixed the edge orientation — '{token}' would set a " +
                            "second one. Use one.";
                    return false;
                }
                requireAxis = [0, 1, 0];
                axisToken = token;
                continue;
            }

            // 'all' can appear anywhere in the selector and can repeat without effect.
            if (token is "all" or "every")
            {
                all = true;
                continue;
            }

            if (TryDirection(token, out var tx, out var ty, out var tz))
            {
                if (directionToken is not null)
                {
                    // Directions compose by vector addition. For example, 'top left' becomes
                    // (-1,1,0), and repeating 'top' gives (0,2,0). The ranking order is unchanged,
                    // but the 0.5 mm tie band becomes relatively tighter on the doubled axis.
                    var nx = dx + tx;
                    var ny = dy + ty;
                    var nz = dz + tz;
                    // Only an exact cancellation to zero is refused, such as 'top bottom'. 'top
                    // bottom left' is refused at 'bottom', before 'left' is read.
                    if (Math.Abs(nx) < 1e-9 && Math.Abs(ny) < 1e-9 && Math.Abs(nz) < 1e-9)
                    {
                        error = $"'{directionToken}' and '{token}' are opposite directions — they cancel, " +
                                "so no edge can extremize toward both. Use one.";
                        return false;
                    }
                    dx = nx;
                    dy = ny;
                    dz = nz;
                    directionToken += " " + token;
                }
                else
                {
                    directionToken = token;
                    dx = tx;
                    dy = ty;
                    dz = tz;
                }
                continue;
            }

            // 'largest'/'smallest' are accepted as spellings of a length rank.
            EdgeRank? named = token switch
            {
                "longest" or "biggest" or "largest" => EdgeRank.Longest,
                "shortest" or "smallest" => EdgeRank.Shortest,
                "largestradius" or "biggestradius" => EdgeRank.LargestRadius,
                "smallestradius" => EdgeRank.SmallestRadius,
                _ => null,
            };
            if (named is EdgeRank namedRank)
            {
                // Even a repeat of the same rank word, such as 'longest longest', counts as a
                // conflict here.
                if (rank != EdgeRank.None)
                {
                    error = ConflictingRanks(rankToken!, token);
                    return false;
                }
                rank = namedRank;
                rankToken = token;
                continue;
            }

            switch (token)
            {
                // Later shape tokens overwrite earlier ones. 'sharp smooth' ends up as
                // requireSharp=false, and 'line circle' ends up as type circle.
                case "sharp" or "unfilleted" or "crease":
                    requireSharp = true;
                    break;
                case "smooth" or "notsharp" or "tangent":
                    requireSharp = false;
                    break;
                case "filleted" or "rounded" or "filletboundary":
                    requireFillet = true;
                    break;
                case "linear" or "straight" or "line":
                    requireType = "line";
                    break;
                case "circle" or "circular" or "rim":
                    requireType = "circle";
                    break;
                case "arc":
                    requireType = "arc";
                    break;
                default:
                    error = $"'{token}' is not a recognised term.";
                    return false;
            }
        }

        // A qualifier at the very end, as in 'all parallel', is refused here. At this point the
        // loop has nothing left to pair it with.
        if (pendingAxisQualifier)
        {
            error = "the orientation qualifier has no direction after it. Write e.g. 'all parallel +y' " +
                    "(or just 'all vertical').";
            return false;
        }

        // A direction with no ordering term ranks by position; with one, the direction only narrows the
        // candidates before the ordering term ranks them.
        if (directionToken is not null && rank == EdgeRank.None)
        {
            rank = EdgeRank.Direction;
        }

        // 'all' without a positive restriction would silently become every fillet-eligible edge — a
        // far bigger intent than the word suggests. Refuse and say what to add.
        if (all && rank == EdgeRank.None && requireSharp is null && requireFillet is null &&
            requireType is null && requireAxis is null)
        {
            error = "'all' on its own would target EVERY edge on the part. Add a predicate (e.g. 'all " +
                    "sharp', 'all circle', 'all vertical') or a direction (e.g. 'all top').";
            return false;
        }

        query = new EdgeSelectorQuery
        {
            Raw = selector,
            All = all,
            Rank = rank,
            DirX = dx,
            DirY = dy,
            DirZ = dz,
            DirectionToken = directionToken,
            RequireSharp = requireSharp,
            RequireFilletBoundary = requireFillet,
            RequireType = requireType,
            RequireAxis = requireAxis,
            AxisToken = axisToken,
        };
        return true;
    }

    private static string ConflictingRanks(string first, string second) =>
        $"'{first}' and '{second}' are both ordering terms and they disagree about which edge wins. Use one.";

    /// <summary>
    /// Reads the token after an orientation qualifier: a bare axis letter, or any direction. The sign
    /// does not matter for an axis, since +x and -x are the same axis.
    /// </summary>
    private static bool TryAxis(string token, out double tx, out double ty, out double tz)
    {
        tx = ty = tz = 0;
        switch (token)
        {
            case "x": tx = 1; return true;
            case "y": ty = 1; return true;
            case "z": tz = 1; return true;
            default: return TryDirection(token, out tx, out ty, out tz);
        }
    }

    /// <summary>
    /// Maps a direction word or signed axis to a unit vector. 'horizontal' is not a direction and is
    /// not accepted.
    /// </summary>
    private static bool TryDirection(string token, out double tx, out double ty, out double tz)
    {
        tx = ty = tz = 0;
        switch (token)
        {
            case "front" or "frontmost" or "+z" or "z+": tz = 1; return true;
            case "back" or "rear" or "-z" or "z-": tz = -1; return true;
            case "top" or "upper" or "+y" or "y+": ty = 1; return true;
            case "bottom" or "lower" or "-y" or "y-" or "bot": ty = -1; return true;
            case "right" or "+x" or "x+": tx = 1; return true;
            case "left" or "-x" or "x-": tx = -1; return true;
            default: return false;
        }
    }

    #endregion

    /// <summary>
    /// Resolve the edges a fillet/chamfer/relieve/select call should act on, from either an explicit
    /// edgePid list or a selector term. On an unresolvable target it RETURNS THE OPERATION FAILURE
    /// (<paramref name="failure"/>) — nothing has been changed when this returns false.
    /// </summary>
    public static bool TryResolve(
        IModelDoc2 doc,
        IReadOnlyList<string>? edgePids,
        string? selector,
        string toolLabel,
        EdgeTargetFields fields,
        out EdgeResolution? resolution,
        out IOperationResult? failure)
    {
        resolution = null;
        failure = null;

        // Blank pid entries are dropped before scanning. A list of only blanks therefore behaves
        // as though no pids were supplied.
        var suppliedPids = (edgePids ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        var haveSelector = !string.IsNullOrWhiteSpace(selector);

        // Scan EVERY supplied pid before deciding anything, because how many resolved decides WHICH
        // failure is true.
        var scan = ScanSuppliedPids(suppliedPids,
            pid => EdgePidSelector.TryResolveEdge(doc, pid, out var live) ? live : null);
        var malformedReason = scan.MalformedReason;

        // This check must come before the selector fallback. A partial set is refused even when a
        // selector is present, so the call never silently swaps a subset for a different target.
        if (scan.PartiallyResolved)
        {
            failure = PartiallyResolvedPidFailure(malformedReason, toolLabel, fields,
                scan.Live.Count, scan.DeadPids);
            return false;
        }

        // Every supplied pid resolved.
        if (scan.AnyLive)
        {
            resolution = new EdgeResolution
            {
                Success = true,
                Edges = scan.Live,
                EdgePids = scan.LivePids,
                MatchedCount = scan.Live.Count,
                TiedCount = scan.Live.Count,
                Diag = $"resolved all {scan.Live.Count} supplied {fields.PidField}",
            };
            return true;
        }

        // No supplied pid resolves. If pids were supplied and no selector can stand in for them, say so
        // plainly — falling through to "no edgePids and no selector" would be a lie about what the
        // caller actually did.
        if (suppliedPids.Count > 0 && !haveSelector)
        {
            failure = UnusablePidFailure(malformedReason, toolLabel, fields, suppliedPids.Count);
            return false;
        }

        if (!haveSelector)
        {
            failure = OperationResult.PreconditionFailed(
                $"{toolLabel}: no {fields.PidField} and no {fields.SelectorField} provided — there is nothing to target.",
                $"Pass {fields.SelectorField}='all sharp' (re-evaluated at use time, so it cannot go stale), " +
                $"or {fields.PidField}=['<pid>'] from locate_edge / get_body_topology.");
            return false;
        }

        if (!TryParseSelector(selector!, out var query, out var parseError))
        {
            failure = OperationResult.PreconditionFailed(
                $"{toolLabel}: could not read {fields.SelectorField}='{selector}' — {parseError}",
                "Accepted vocabulary: " + VocabularyHelp);
            return false;
        }

        // A fresh capture, so the selector is evaluated against the body as it is now.
        var topology = BodyTopologyHelper.Capture(doc);
        var pick = Classify(topology.Edges, query!);
        if (pick.Chosen.Count == 0)
        {
            failure = OperationResult.PreconditionFailed(
                $"{toolLabel}: {fields.SelectorField}='{selector}' did not identify an edge — {pick.Diag}." +
                (topology.Truncated ? " NOTE: the topology walk was TRUNCATED, so this inventory is partial " +
                                      "and the edge may exist but not have been walked." : ""),
                $"Call get_body_topology to see the real edges, then retry with a selector that matches one " +
                $"(accepted vocabulary: {VocabularyHelp}), or pass {fields.PidField}=['<pid>'].");
            return false;
        }

        // The empty check comes first. An ambiguous pick always has at least two chosen edges, so
        // it never reaches the message about identifying no edge.
        if (pick.Ambiguous)
        {
            failure = AmbiguityFailure(pick, selector, toolLabel, fields);
            return false;
        }

        // Map each chosen edge to a live edge; one that no longer resolves is skipped.
        var chosenEdges = new List<IEdge>(pick.Chosen.Count);
        var chosenPids = new List<string>(pick.Chosen.Count);
        // Chosen edges that no longer resolve are dropped without reporting. The result can
        // therefore hold fewer edges than TiedCount, and only the case where none resolves is
        // refused.
        foreach (var info in pick.Chosen)
        {
            var live = LiveEdge(doc, info);
            if (live is null)
            {
                continue;
            }
            chosenEdges.Add(live);
            chosenPids.Add(info.Pid);
        }

        if (chosenEdges.Count == 0)
        {
            failure = OperationResult.PreconditionFailed(
                $"{toolLabel}: {fields.SelectorField}='{selector}' identified {pick.Chosen.Count} edge(s), but none " +
                $"of them is still a live edge on this body — the walk that found them has been invalidated. " +
                $"The model may be mid-rebuild.",
                "Call get_body_topology to confirm the part rebuilt cleanly, then retry " + toolLabel + ".");
            return false;
        }

        resolution = new EdgeResolution
        {
            Success = true,
            Edges = chosenEdges,
            EdgePids = chosenPids,
            Selector = selector,
            MatchedCount = pick.Matched.Count,
            TiedCount = pick.Chosen.Count,
            Candidates = pick.Chosen,
            EdgePidMalformedReason = malformedReason,
            SubstitutedForUnusablePid = suppliedPids.Count > 0,
            InventoryTruncated = topology.Truncated,
            Diag = pick.Diag,
        };
        return true;
    }

    /// <summary>
    /// Map a <see cref="EdgeTopologyInfo"/> back to a live <see cref="IEdge"/>: its captured COM
    /// reference while it lives, otherwise re-resolve its pid.
    /// </summary>
    private static IEdge? LiveEdge(IModelDoc2 doc, EdgeTopologyInfo info) =>
        (info.Entity as IEdge) ?? (EdgePidSelector.TryResolveEdge(doc, info.Pid, out var fresh) ? fresh : null);

    /// <summary>
    /// Resolve every supplied pid, validating shape FIRST so a malformed pid is never handed to SOLIDWORKS.
    /// Returns the live entities, their pids, the dead ones, and the FIRST malformed reason (if any).
    ///
    /// <para>
    /// A malformed pid merely does not resolve: when a selector is present it decides what to operate
    /// on, and the malformed reason rides along so the result can still name it. Malformed pids with no
    /// selector fail upstream in <see cref="UnusablePidFailure"/>, which says WHY nothing happened.
    /// </para>
    /// </summary>
    internal static SuppliedPidScan<T> ScanSuppliedPids<T>(
        IReadOnlyList<string> suppliedPids,
        Func<string, T?> resolve) where T : class
    {
        var live = new List<T>();
        var livePids = new List<string>();
        var deadPids = new List<string>();
        string? malformedReason = null;

        foreach (var pid in suppliedPids)
        {
            // The shape check runs before resolve, so a malformed pid never reaches the resolve
            // delegate. Only the first malformed reason is kept, but every malformed pid is listed
            // as dead.
            if (!EntityWireToken.IsWellFormed(pid, out var reason))
            {
                malformedReason ??= reason;
                // A malformed pid can never resolve, so it is by definition not recoverable — the
                // model must send a decodable one. Counted as dead so the refusal, if no selector
                // rescues the call, names BOTH the shape and the fix.
                deadPids.Add(pid);
                continue;
            }

            var resolved = resolve(pid);
            if (resolved is null)
            {
                deadPids.Add(pid);
            }
            else
            {
                live.Add(resolved);
                livePids.Add(pid);
            }
        }

        return new SuppliedPidScan<T>(live, livePids, deadPids, malformedReason);
    }

    /// <summary>
    /// Failure for the PARTIAL case: some supplied pids resolved and some did not. Nothing is changed
    /// rather than acting on fewer entities than were asked for; the recovery points at a selector when
    /// the operation has one.
    /// </summary>
    public static OperationResult PartiallyResolvedPidFailure(
        string? malformedReason,
        string toolLabel,
        EdgeTargetFields fields,
        int resolvedCount,
        IReadOnlyList<string> unresolvedPids)
    {
        // Every supplied pid lands in exactly one list, so resolved plus unresolved gives back the
        // supplied count.
        var suppliedCount = resolvedCount + unresolvedPids.Count;
        var shown = unresolvedPids.Take(MaxNamedDeadPids).Select(p => $"'{p}'");
        // For example, five dead pids show the first three, followed by "(+2 more in
        // `unresolvedPids`)". The full list is attached as a detail.
        var extra = unresolvedPids.Count > MaxNamedDeadPids
            ? $" (+{unresolvedPids.Count - MaxNamedDeadPids} more in `{UnresolvedPidsDetailKey}`)"
            : "";
        var malformed = malformedReason is null
            ? ""
            : $" At least one never decoded — {malformedReason}.";
        return OperationResult.PreconditionFailed(
                $"{toolLabel}: only {resolvedCount} of the {suppliedCount} supplied {fields.PidField} resolve on this " +
                $"document — {unresolvedPids.Count} did not: {string.Join(", ", shown)}{extra}.{malformed} Nothing was " +
                $"changed: acting on the {resolvedCount} that survived would silently edit fewer entities than you asked for.",
                string.IsNullOrWhiteSpace(fields.SelectorField)
                    ? $"Call get_body_topology for fresh {fields.PidField} and resend all {suppliedCount} in the SAME turn."
                    : $"Pass {fields.SelectorField} (e.g. 'all sharp') instead — it is re-evaluated inside {toolLabel} " +
                      $"at use time, so it cannot go stale. Or call get_body_topology for fresh {fields.PidField} and " +
                      $"resend all {suppliedCount} in the SAME turn.")
            .WithDetail(UnresolvedPidsDetailKey, unresolvedPids);
    }

    /// <summary>
    /// Failure for supplied pids that do not resolve and have no selector to fall back on. Distinct from
    /// "0 edgePids" on purpose: that string is read as "no pids were provided", which would contradict a
    /// caller who asked for their two edges and got told it provided none.
    /// </summary>
    public static OperationResult UnusablePidFailure(
        string? malformedReason,
        string toolLabel,
        EdgeTargetFields fields,
        int suppliedCount)
    {
        // The plural suffix is used for both "value" and "reference", so one pid reads in the
        // singular and two read in the plural.
        var plural = suppliedCount == 1 ? "" : "s";
        var hasSelector = !string.IsNullOrWhiteSpace(fields.SelectorField);

        // A pid that NEVER decoded must be worded differently from one that decoded and went stale, and
        // the remedy must follow the worse of the two. "Stale" tells the caller the pids are probably
        // fine and only need re-reading — true for a stale pid, actively misleading for one whose value
        // was mangled in transit, where re-reading fresh pids with the selector still omitted just fails
        // the same way again.
        if (malformedReason is not null)
        {
            var fallback = hasSelector
                ? $" Or pass {fields.SelectorField}='all sharp' instead, which is re-evaluated at use time and cannot go stale."
                : "";
            return OperationResult.PreconditionFailed(
                $"{toolLabel}: {fields.PidField} is not a usable persistent reference — {malformedReason}. " +
                $"Nothing went stale; the value never decoded.",
                $"Resend {fields.PidField} EXACTLY as locate_edge/locate_face/get_body_topology returned it." + fallback);
        }

        var recovery = hasSelector
            ? $"Pass {fields.SelectorField} instead (e.g. 'all sharp', 'top', 'longest') — it is re-evaluated " +
              $"inside {toolLabel} at use time, so it cannot go stale between turns. Or call get_body_topology " +
              $"for fresh {fields.PidField} and retry immediately."
            : $"Call get_body_topology (or locate_face) for fresh {fields.PidField} and retry immediately, " +
              $"in the SAME turn — a reference captured in an earlier turn may already be invalid again.";
        return OperationResult.PreconditionFailed(
            $"{toolLabel}: the {suppliedCount} supplied {fields.PidField} value{plural} no longer resolve on this " +
            $"document — a rebuild or edit since they were captured invalidated the persistent " +
            $"reference{plural}. Do NOT resend the same value{plural}.",
            recovery);
    }

    /// <summary>
    /// The first well-formed-check failure among <paramref name="pids"/>, or null when every non-blank
    /// entry parses.
    /// </summary>
    public static string? FirstMalformedReason(IEnumerable<string>? pids)
    {
        if (pids is null)
        {
            return null;
        }
        foreach (var pid in pids)
        {
            // Blank entries are skipped here, in the same way TryResolve drops them before
            // scanning.
            if (!string.IsNullOrWhiteSpace(pid) && !EntityWireToken.IsWellFormed(pid, out var reason))
            {
                return reason;
            }
        }
        return null;
    }

    /// <summary>
    /// A refusal that NAMES the candidates. "Be more specific" costs another guessing turn; handing the
    /// model the tied edges' own coordinates lets it either pick (and re-call) or say plainly that it
    /// cannot tell which one you meant.
    /// </summary>
    internal static OperationResult AmbiguityFailure(EdgePick pick, string? selector, string toolLabel, EdgeTargetFields fields)
    {
        // Only the first three tied edges are described. Any others appear only in the "+N more"
        // count, and they get no structured entry with a pid.
        var shown = pick.Chosen.Take(MaxNamedCandidates).ToList();
        // One structured entry per listed candidate, so the model can pick by value rather than
        // re-parsing a sentence.
        var lines = new List<string>(shown.Count);
        var entries = new List<object?>(shown.Count);
        for (var i = 0; i < shown.Count; i++)
        {
            var e = shown[i];
            // In the text, coordinates are rounded to whole millimetres, while the structured
            // midpoint keeps one decimal place. Two edges can look identical in the sentence yet
            // differ in the entry.
            lines.Add($"#{i} {e.Type} at ({Mid(e, 0):F0}, {Mid(e, 1):F0}, {Mid(e, 2):F0}) mm" +
                      DescribeMeasure(e));
            entries.Add(new
            {
                path = i,
                pid = e.Pid,
                type = e.Type,
                midpoint = new { x = Math.Round(Mid(e, 0), 1), y = Math.Round(Mid(e, 1), 1), z = Math.Round(Mid(e, 2), 1) },
                lengthMm = e.LengthMm is double L ? Math.Round(L, 2) : (double?)null,
                radiusMm = e.RadiusMm is double R ? Math.Round(R, 2) : (double?)null,
                isSharp = e.IsSharp,
            });
        }
        var more = pick.Chosen.Count - shown.Count;
        var moreNote = more > 0 ? $"; +{more} more not listed" : "";

        return OperationResult.PreconditionFailed(
                $"{toolLabel}: {fields.SelectorField}='{selector}' is ambiguous — {pick.Chosen.Count} edges tie " +
                $"[{string.Join("; ", lines)}{moreNote}]. Do not guess which one is intended.",
                $"If you meant ALL of them, re-call {toolLabel} with {fields.SelectorField}='all {selector}' — that is " +
                $"an explicit bulk request and is accepted. If you meant ONE, re-call with " +
                fields.PidField + " set to the edgePid of the one you mean from `candidates` on this result, or narrow " +
                fields.SelectorField + " by adding a second direction " +
                $"(e.g. '{selector} front', '{selector} left' — directions compose to the edge extremal in both), " +
                "a shape ('sharp'/'line'/'circle'), or an ordering term ('longest'/'shortest').")
            .WithDetail(CandidatesDetailKey, entries);
    }
}
