namespace Vellafen.FeatureEngine.Operations.FilletCreate;

/// <summary>
/// How a whole fillet request turned out: then requested and SolidWorks let every target
/// round, or the largest set that could be rounded together was rounded now and each target
/// left behind was accounted for on its own.
///
/// SolidWorks' answer on the whole request does not decide every target in it with it. When a
/// request is refused, the report it carries applies to that entire batch and does not say
/// which edge or set of edges caused it, yet every target involved is left unrounded. So we
/// ask each one on its own: one still refused gets its own report, and one that rounds is
/// rounded and kept.
/// </summary>
internal sealed record FilletGroupOutcome(
    IReadOnlyList<BuiltFilletGroup> Built,
    IReadOnlyList<RefusedFilletEdge> Refused,
    IReadOnlyList<UnselectableFilletEdge> Unselectable,
    IReadOnlyList<string> RoundedBeforeTheirTurn,
    IReadOnlyList<string> UnresolvedBeforeTheirTurn,
    int StillOpen,
    int Attempts)
{
    /// <summary>
    /// Sums only the groups that were kept, so an edge rounded by a probe or left unrounded never
    /// counts here.
    /// </summary>
    internal int EdgesFilleted => Built.Sum(group => group.EdgeCount);
}

/// <summary>
/// Divides a refused fillet request into the groups that can still be built and the edges refused
/// on their own. One plan serves one call, and its lists collect every verdict made during that
/// call.
/// </summary>
internal sealed class FilletGroupPlan
{
    private readonly Func<string, FilletTargetState> _read;
    private readonly Func<IReadOnlyList<string>, FilletAttemptMode, FilletGroupAttempt> _attempt;

    private readonly List<BuiltFilletGroup> _built = [];
    private readonly List<RefusedFilletEdge> _refused = [];
    private readonly List<UnselectableFilletEdge> _unselectable = [];
    private readonly List<string> _rounded = [];
    private readonly List<string> _unresolved = [];
    private int _attempts;

    private FilletGroupPlan(
        Func<string, FilletTargetState> read,
        Func<IReadOnlyList<string>, FilletAttemptMode, FilletGroupAttempt> attempt)
    {
        _read = read;
        _attempt = attempt;
    }

    internal static FilletGroupOutcome AfterTheWholeBatchWasRefused(
        IReadOnlyList<string> targets,
        bool targetsAreTheWholeRefusedBatch,
        string wholeBatchReport,
        Func<string, FilletTargetState> read,
        Func<IReadOnlyList<string>, FilletAttemptMode, FilletGroupAttempt> attempt)
    {
        // A target read as rounded or unresolved at this point is recorded and is never asked
        // about.
        var plan = new FilletGroupPlan(read, attempt);
        var open = plan.OpenAmong(targets);

        // The whole batch is known to have been refused here only when every target of it
        // seen by our retry was itself still open. Otherwise the open targets are asked
        // together first, as a request that has not been tried yet.
        if (targetsAreTheWholeRefusedBatch && open.Count == targets.Count) plan.BuildRefusedGroup(open, wholeBatchReport);
        else plan.BuildUntriedGroup(open);

        // Counted by reading each target again, after every attempt is done. A target refused or
        // unselectable here normally still reads as open, so this figure covers it as well.
        var stillOpen = targets.Count(target => read(target) == FilletTargetState.Open);
        return new(plan._built, plan._refused, plan._unselectable, plan._rounded, plan._unresolved, stillOpen, plan._attempts);
    }

    /// <summary>
    /// A request made against existing edges was only ever divided after SolidWorks refused
    /// it, which left targets that had never been asked on their own to be called refused.
    /// So the request is kept together to begin with.
    /// </summary>
    private void BuildUntriedGroup(IReadOnlyList<string> group)
    {
        if (group.Count == 0) return;

        var (result, leftOpen) = Attempt(group, FilletAttemptMode.Keep);
        if (result is FilletGroupAttempt.Refused refused && leftOpen.Count > 0)
            BuildRefusedGroup(leftOpen, refused.SolidWorksReport);
    }

    private void BuildRefusedGroup(IReadOnlyList<string> refusedGroup, string report)
    {
        // Refusals are isolated before anything is built, so that StillToAttempt can drop them
        // from every later request.
        IsolateRefusals(refusedGroup, report);
        BuildWhatIsLeft(refusedGroup, report);
    }

    private void IsolateRefusals(IReadOnlyList<string> refusedGroup, string report)
    {
        // A batch is an all-or-nothing request, but an edge SolidWorks will not round still
        // has to be called refused on its own. The halves are only asked through probes,
        // which are not kept.
        if (refusedGroup.Count == 1)
        {
            // A single edge cannot be divided any further, so the last refusal that reached it
            // becomes its own report.
            _refused.Add(new(refusedGroup[0], report));
            return;
        }

        // Each half is asked on its own. A half that builds as a probe is left alone here, and a
        // refused half is divided again with its own report. Four edges that are refused cost at
        // most the two half probes, then the quarters, on each refused branch.
        foreach (var half in Halves(refusedGroup))
        {
            var (result, leftOpen) = Attempt(half, FilletAttemptMode.Probe);
            // Only what SolidWorks could select goes deeper, so an unselectable edge is never
            // recursed on.
            if (result is FilletGroupAttempt.Refused refused && leftOpen.Count > 0)
                IsolateRefusals(leftOpen, refused.SolidWorksReport);
        }
    }

    private void BuildWhatIsLeft(IReadOnlyList<string> requested, string wholeBatchReport)
    {
        // Holds the set that is already known to be refused, so the first pass does not ask for it
        // again. It is cleared after one pass.
        IReadOnlyList<string> findings = requested;
        var pending = StillToAttempt(requested);
        var report = wholeBatchReport;
        while (true)
        {
            var target = StillToAttempt(OpenAmong(pending));
            // Ends once every remaining target is rounded, refused, unresolved or unselectable.
            if (target.Count == 0) return;

            // Something was just built, so the way ahead has to be asked about again. What
            // is still open is asked as one request first, unless it is exactly what was
            // already refused as a whole.
            if (!target.SequenceEqual(findings))
            {
                // If the whole remainder builds, or ends in anything other than Refused, there is
                // nothing left to split.
                if (Attempt(target, FilletAttemptMode.Keep).Result is not FilletGroupAttempt.Refused retried)
                    return;

                report = retried.SolidWorksReport;
                target = StillToAttempt(target);
            }

            findings = Array.Empty<string>();

            // The largest set that can be rounded together is kept. When no such set exists,
            // the first target is called refused with the latest report; the rest keep being
            // rounded together as long as SolidWorks allows it.
            var buildable = LargestBuildablePrefix(target, ref report);
            // The probes inside the prefix search may have found more unselectable edges, so the
            // list is filtered again.
            target = StillToAttempt(target);
            if (target.Count == 0) return;

            if (buildable.Count == 0)
            {
                _refused.Add(new(target[0], report));
                // The refused first edge is dropped, so each pass with no buildable prefix still
                // removes one target and the loop ends.
                pending = target.Skip(1).ToList();
                continue;
            }

            // A prefix that built as a probe is asked once more in Keep mode, because only a kept
            // attempt records a built group. If it is refused this time, each of its edges is
            // refused with that report.
            var (keptResult, _) = Attempt(buildable, FilletAttemptMode.Keep);
            if (keptResult is FilletGroupAttempt.Refused stillRefused)
                _refused.AddRange(buildable.Select(refusedTarget => new RefusedFilletEdge(refusedTarget, stillRefused.SolidWorksReport)));
            // Anything built has left the open set, and the next pass asks the rest again.
            pending = StillToAttempt(target.Except(buildable).ToList());
        }
    }

    /// <summary>
    /// The largest prefix that SolidWorks can round on its own. Every set it refuses narrows
    /// the search and lends its own report; a set it builds becomes the new best.
    /// </summary>
    private IReadOnlyList<string> LargestBuildablePrefix(IReadOnlyList<string> refusedGroup, ref string report)
    {
        // Binary search over prefix length, with low known buildable or zero and high known
        // refused. The full length counts as refused from the start, so for five targets the
        // probes take 2, then 3 or 4, or else 1.
        var buildable = Array.Empty<string>() as IReadOnlyList<string>;
        var low = 0;
        var high = refusedGroup.Count;
        while (high - low > 1)
        {
            var mid = (low + high) / 2;
            // The prefix of length low is never probed itself. The search stops when high is low
            // plus one, and buildable is the list from the last probe that succeeded.
            var (result, leftOpen) = Attempt(refusedGroup.Take(mid).ToList(), FilletAttemptMode.Probe);
            if (result is FilletGroupAttempt.Refused refused)
            {
                high = mid;
                report = refused.SolidWorksReport;
            }
            else
            {
                low = mid;
                buildable = leftOpen;
            }
        }

        return buildable;
    }

    /// <summary>
    /// What one group should be asked, after what it overlapped has been taken out: a target
    /// already reported Refused is called so, and one already called Unselectable stays so,
    /// rather than either being asked a second time.
    /// </summary>
    private List<string> StillToAttempt(IReadOnlyList<string> group)
    {
        // Rebuilt on every call, because both lists grow while the plan runs.
        var excluded = _refused.Select(edge => edge.TargetId)
            .Concat(_unselectable.Select(edge => edge.TargetId))
            .ToHashSet();
        return group.Where(target => !excluded.Contains(target)).ToList();
    }

    private (FilletGroupAttempt Result, IReadOnlyList<string> LeftOpen) Attempt(
        IReadOnlyList<string> group,
        FilletAttemptMode mode)
    {
        // Every call to SolidWorks is counted, probes included, and the count is reported as
        // Attempts.
        _attempts++;
        var result = _attempt(group, mode);
        _unselectable.AddRange(result.Unselectable);

        // A target SolidWorks could not select at all is left out of what is handed back,
        // so it is not asked again as part of the group.
        var givenToFeatureEngine = group.Except(result.Unselectable.Select(edge => edge.TargetId)).ToList();
        // Probes are never recorded as built, even when they succeed.
        if (mode == FilletAttemptMode.Keep && result is FilletGroupAttempt.Built built)
            _built.Add(new(built.FeatureName, built.EdgeCount));

        return (result, givenToFeatureEngine);
    }

    private List<string> OpenAmong(IReadOnlyList<string> group)
    {
        var open = new List<string>(group.Count);
        foreach (var target in group)
            switch (_read(target))
            {
                case FilletTargetState.Open:
                    open.Add(target);
                    break;
                case FilletTargetState.Rounded:
                    _rounded.Add(target);
                    break;
                // Any state other than Open or Rounded is treated as unresolved and is never
                // asked.
                default:
                    _unresolved.Add(target);
                    break;
            }
        return open;
    }

    private static IEnumerable<IReadOnlyList<string>> Halves(IReadOnlyList<string> group)
    {
        // With an odd count the second half is the larger one, so seven edges split into 3 and 4.
        // Both halves are non-empty whenever the group holds two or more.
        var half = group.Count / 2;
        yield return group.Take(half).ToList();
        yield return group.Skip(half).ToList();
    }
}
