namespace Vellafen.Drawings.Replica;

/// <summary>One thing the replica reached for, and how far it came.</summary>
public sealed record ReplicaStep(string Phase, string Element, string Status, string Detail)
{
    /// <summary>
    /// The thing as the reference titles it, where the replica only recognised it by its
    /// position. The element keeps its identity (the annotation of view 3 of sheet 1)
    /// because the replica finds it by that and not by the words typed into it, so
    /// printing the identity alone showed something no one wrote and hid that a title or
    /// a description the reference had was left out.
    /// </summary>
    public string? Printed { get; init; }
}

/// <summary>
/// What was drawn, for what the SolidWorks route placed the same and what it did not.
/// Owned by the replica rather than shared.
/// </summary>
public sealed class ReplicaLog
{
    /// <summary>How many problems <see cref="Shown"/> lists before it counts the rest.</summary>
    public const int ShownProblems = 5;

    /// <summary>
    /// Steps are only ever appended, except for Retract, which rewrites them in place; the indices
    /// passed to Retract therefore stay valid.
    /// </summary>
    public IReadOnlyList<ReplicaStep> Steps => _steps;
    readonly List<ReplicaStep> _steps = [];

    /// <summary>What each element prints, by phase and element, for the steps recorded for it.</summary>
    readonly Dictionary<(string Phase, string Element), string> _printed = [];

    /// <summary>
    /// Remembers what an element prints, so that the steps recorded for it carry it.
    /// </summary>
    public void Prints(string phase, string element, string printed)
    {
        // An empty or null text is ignored, so it cannot overwrite a text already remembered for
        // the element.
        if (printed is { Length: > 0 })
            _printed[(phase, element)] = printed;
    }


    public void Done(string phase, string element, string detail) => Add(phase, element, "done", detail);

    public void Approximate(string phase, string element, string detail) =>
        Add(phase, element, "approximate", detail);

    public void Missed(string phase, string element, string why) => Add(phase, element, "missed", why);

    /// <summary>Done when there are no problems, otherwise approximate with the problems after what was done.</summary>
    public void Outcome(string phase, string element, string what, IReadOnlyCollection<string> problems)
    {
        // Joined with "; ", for example problems "a" and "b" after "3 views" print "3 views; a;
        // b".
        if (problems.Count == 0)
            Done(phase, element, what);
        else
            Approximate(phase, element, what + "; " + string.Join("; ", problems));
    }

    /// <summary>The first <see cref="ShownProblems"/> problems, and how many more there are.</summary>
    public static IReadOnlyCollection<string> Shown(IReadOnlyCollection<string> problems, string more) =>
        problems.Count > ShownProblems
            ? problems.Take(ShownProblems).Append($"{problems.Count - ShownProblems} more {more}").ToList()
            : problems;

    /// <summary>
    /// Counts a group that was abandoned apart as one problem, and prints the things the
    /// group held individually as having been left out with it. What was gained apart and
    /// then given up counts for nothing, so the group is counted once; the things counted
    /// as problems once apart still speak, because the log is the text left behind and a
    /// problem only counted beside it reads as nothing happened there.
    /// </summary>
    internal void MissedTogether(string phase, string counted, string why,
        IEnumerable<ReplicaLeftOut> leftOut)
    {
        // Each thing left out is recorded as missed under its own phase and element, yet only the
        // group's line is emitted to the trace, so the left-out steps appear in the counts and
        // steps without a line of their own.
        _steps.AddRange(leftOut.Select(left => new ReplicaStep(left.Phase, left.Element, "missed", why)
            {
                Printed = left.Printed
            }));
        // The group itself is emitted but not added to the steps, so it takes no part in Count or
        // Summary.
        Emit(phase, "missed", counted, why);
    }

    /// <summary>
    /// Something that is not a failure but still worth the log: a reference the replica passed
    /// over for lack of a model it could be shown by, where the compare's counts have to
    /// follow the log's rather than guess what was meant.
    /// </summary>
    public void Note(string phase, string element, string detail) => Add(phase, element, "noted", detail);

    public void Skipped(string phase, string element, string why) => Add(phase, element, "skipped", why);

    /// <summary>
    /// Phase and status are compared ordinally and exactly, so a status must be one of the literal
    /// strings Add writes.
    /// </summary>
    public int Count(string phase, string status) => _steps.Count(s => s.Phase == phase && s.Status == status);

    public string Summary()
    {
        // Phases appear in the order of their first step.
        var phases = _steps.Select(s => s.Phase).Distinct();
        return string.Join("; ", phases.Select(p =>
        {
            string text = $"{p}: {Count(p, "done")} exact, {Count(p, "approximate")} approximate, " +
                          $"{Count(p, "missed")} missed";
            int skipped = Count(p, "skipped");
            // Skipped is printed only when some steps were skipped, while noted steps are never
            // printed in the summary.
            return text + (skipped > 0 ? $", {skipped} skipped" : "");
        }));
    }

    /// <summary>
    /// Un-reports whatever was recorded since <paramref name="since"/> and then emits the
    /// prior status as missed, for work whose success turned out to depend on a later
    /// element's work. Used only when a later failure triggers a replace.
    /// </summary>
    internal void Retract(int since, string why)
    {
        // Only done and approximate steps from the index since onward are turned into missed;
        // missed, skipped and noted steps are left alone, and their earlier status is kept inside
        // the detail.
        for (int i = since; i < _steps.Count; i++)
        {
            var step = _steps[i];
            if (step is { Status: "done" or "approximate" })
            {
                _steps[i] = step with { Status = "missed", Detail = $"{why}; until then it was {step.Status}: {step.Detail}" };
                Emit(_steps[i]);
            }
        }
    }

    void Add(string phase, string element, string status, string detail)
    {
        // Printed is taken from whatever text was remembered for this phase and element at the
        // moment of adding, so a later Prints does not alter steps already recorded.
        var step = new ReplicaStep(phase, element, status, detail)
        {
            Printed = _printed.GetValueOrDefault((phase, element))
        };
        _steps.Add(step);
        Emit(step);
    }

    void Emit(ReplicaStep step) => Emit(step.Phase, step.Status,
        step.Element + (step.Printed is { } printed ? $" '{printed}'" : ""), step.Detail);

    void Emit(string phase, string status, string what, string detail)
    {
        string line = $"[Replica] {phase} {status} {what}: {detail}";
        System.Diagnostics.Trace.TraceInformation(line);
        // The sink receives exactly the line that goes to the trace and is invoked only when one
        // is set.
        Sink?.Invoke(line);
    }

    /// <summary>Where each line goes besides the trace, when something listens.</summary>
    public Action<string>? Sink { get; set; }
}
