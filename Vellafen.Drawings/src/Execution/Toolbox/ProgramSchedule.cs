using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Puts a model program's ops into an order every one of them can run in, without consulting anything but the ops' own declared
/// contracts.
/// </summary>
/// <remarks>
/// Each op runs strictly after the ops it names in <c>dependsOn</c>. Among the ops that are ready, the earlier phase goes first
/// and then the op declared first. Ops without an id, with a duplicated id or with a dependency no op creates are refused, and
/// ops that wait on each other are reported one by one rather than guessed into an order.
/// </remarks>
public static class ProgramSchedule
{
    /// <summary>
    /// Orders <paramref name="ops" /> so that each runs after everything it depends on, preferring declared phases and order
    /// among ops that are free to move.
    /// </summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="ops" /> is null.</exception>
    public static ProgramScheduleResult Order(IReadOnlyList<ProgramOp> ops)
    {
        ArgumentNullException.ThrowIfNull(ops);

        var faults = new List<ProgramScheduleFault>();
        var byId = new Dictionary<string, ProgramOp>(StringComparer.Ordinal);
        var declaredAt = new Dictionary<string, int>(StringComparer.Ordinal);
        var given = new List<ProgramOp>(ops.Count);

        for (var at = 0; at < ops.Count; at++)
        {
            ProgramOp op = ops[at];

            // An op with no id can be neither a dependency key nor a ready-check subject, so it is
            // refused before it reaches byId.
            if (string.IsNullOrWhiteSpace(op.Id))
            {
                faults.Add(new ProgramScheduleFault(op, "RC-UNSCHEDULABLE-OP",
                    $"a '{op.Tool}' op carries no id, so nothing can depend on it and it cannot be ordered"));
                continue;
            }

            // Ids are dependency keys. Two ops sharing one make every edge naming that id ambiguous, so the later one is
            // refused rather than being silently treated as an alias for the first.
            if (!byId.TryAdd(op.Id, op))
            {
                faults.Add(new ProgramScheduleFault(op, "RC-UNSCHEDULABLE-OP",
                    $"'{op.Id}' is used by more than one op, so a dependency naming it is ambiguous"));
                continue;
            }

            // The position among all given ops, including refused ones, breaks ties between ready
            // ops in the same phase.
            declaredAt[op.Id] = at;
            given.Add(op);
        }

        // Only ops whose every dependency names a known id go on to the walk; an op refused here
        // is recorded once, and later ops naming it are not held back, because its id joins the
        // dropped set in Walk.
        var pending = given.Where(op => Known(op, byId, faults)).ToList();

        return Walk(pending, declaredAt, faults);
    }

    private static bool Known(ProgramOp op, IReadOnlyDictionary<string, ProgramOp> byId, List<ProgramScheduleFault> faults)
    {
        // An empty dependsOn yields no missing ids, so an op with no dependencies is always kept.
        List<string> missing = op.DependsOn.Where(id => !byId.ContainsKey(id)).ToList();

        if (missing.Count == 0)
        {
            return true;
        }

        faults.Add(new ProgramScheduleFault(op, "RC-UNKNOWN-DEPENDENCY",
            $"'{op.Id}' depends on {string.Join(", ", missing)}, which no op in this program creates"));
        return false;
    }

    private static ProgramScheduleResult Walk(List<ProgramOp> pending, IReadOnlyDictionary<string, int> declaredAt, List<ProgramScheduleFault> faults)
    {
        // A dependency on an op that was refused does not hold back the ops that name it, so one bad op does not strand every
        // op behind it. The refusal is already recorded in the faults returned with the order.
        var scheduled = new HashSet<string>(StringComparer.Ordinal);
        // Dropped holds the id of every op faulted so far, both unknown-dependency and duplicate
        // refusals. A duplicate shares its id with the op that was kept, so a dependency on that
        // id is treated as met even before the kept op runs.
        var dropped = faults.Select(fault => fault.Op.Id).ToHashSet(StringComparer.Ordinal);
        var ordered = new List<ProgramOp>();
        var remaining = pending.ToList();

        while (remaining.Count > 0)
        {
            // Each pass takes one ready op: the lowest phase first, then the lowest declared
            // position. Declared positions are unique, so the pick is deterministic. The rescan
            // makes the walk quadratic in the op count.
            ProgramOp? next = remaining
                .Where(op => op.DependsOn.All(id => scheduled.Contains(id) || dropped.Contains(id)))
                .OrderBy(op => ProgramPhases.Order(op.Phase))
                .ThenBy(op => declaredAt[op.Id])
                .FirstOrDefault();

            if (next is null)
            {
                // Nothing left is ready, so every op still waiting is blocked by an op that is itself blocked. Each gets its
                // own fault, because "a cycle" hides which dependency has to change. They are reported in the order they were
                // declared, so the ops written first are the ones named first.
                foreach (ProgramOp op in remaining.OrderBy(op => declaredAt[op.Id]))
                {
                    // Only dependencies that are neither scheduled nor dropped are named, so the
                    // message points at the ops still waiting rather than at ones already placed
                    // or refused.
                    IReadOnlyList<string> blockedBy = Blocking(op, scheduled.ToReadOnlySet(), dropped.ToReadOnlySet());

                    faults.Add(new ProgramScheduleFault(op, "RC-DEPENDENCY-CYCLE",
                        $"'{op.Id}' waits on {string.Join(", ", blockedBy)}, which " +
                        "waits back on it, so neither can ever run"));
                }

                break;
            }

            remaining.Remove(next);
            scheduled.Add(next.Id);
            ordered.Add(next);
        }

        return new ProgramScheduleResult(ordered, faults);
    }

    private static IReadOnlyList<string> Blocking(ProgramOp op, IReadOnlySet<string> scheduled, IReadOnlySet<string> dropped) =>
        op.DependsOn.Where(id => !scheduled.Contains(id) && !dropped.Contains(id)).ToList();
}
