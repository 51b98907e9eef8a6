using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What one open step will cost the run's tool-round budget: the rounds its tool calls add up
/// to, and the tool it repeats once per instance together with how many calls of that tool it takes.</summary>
internal sealed record PlanStepCost(
    int StepId,
    int Rounds,
    string? RepeatedTool,
    int RepeatedCalls);

/// <summary>The same advice as <see cref="PlanScopeEstimate"/>, rendered as the agent reads it: the
/// rounds the open steps need, the rounds the run can afford, the minutes the open steps take at the
/// run's pace where one is known, and the advice notes joined into one text.</summary>
internal sealed record PlanScopeReport(
    [property: JsonPropertyName("estimatedRounds")] int EstimatedRounds,
    [property: JsonPropertyName("affordableRounds")] int AffordableRounds,
    [property: JsonPropertyName("minutesAtThisPace")] int? MinutesAtThisPace,
    [property: JsonPropertyName("note")] string? Note);

/// <summary>How the open work fits the run's remaining rounds: the tool rounds the open steps add up
/// to, how many of those the run can still afford, the run's pace where one is known, the steps that
/// lie past the runway, the steps that need more calls of one tool than fit in a round, and whether
/// every part is built before the assembly integrates them.</summary>
internal sealed record PlanScopeEstimate(
    int EstimatedRounds,
    int AffordableRounds,
    double? SecondsPerRound,
    IReadOnlyList<int> PastRunway,
    IReadOnlyList<PlanStepCost> OneCallPerRepeat,
    bool IntegratesLate)
{
    /// <summary>Whether the estimate carries any advice for the agent.</summary>
    public bool NeedsAction =>
        PastRunway.Count > 0 || OneCallPerRepeat.Count > 0 || IntegratesLate;

    /// <summary>What the estimate is about: advice that changes changes this too, while the same advice
    /// gives the same signature.</summary>
    public string Signature => $"{string.Join(",", PastRunway)}|{string.Join(",", OneCallPerRepeat.Select(cost => cost.StepId))}|{IntegratesLate}";
}

/// <summary>
/// Works out what a plan's open steps will cost the run's tool-round budget, from each step's
/// <see cref="PlanCapability"/> kind and the instances its spec asks for. A round holds
/// <see cref="RoundCapacity"/> tool calls.
/// </summary>
internal static class PlanScope
{
    /// <summary>The least number of instances a step builds.</summary>
    private const int OneInstance = 1;

    /// <summary>The one call that adds a feature.</summary>
    private const int TheFeatureCall = 1;

    /// <summary>The calls an extrude-like feature spends on its sketch.</summary>
    private const int SketchesAnExtrudeConsumes = 1;

    /// <summary>The calls a loft or sweep spends on its sketches.</summary>
    private const int SketchesALoftOrSweepConsumes = 2;

    /// <summary>The tool calls one round holds.</summary>
    private const int RoundCapacity = 16;

    /// <summary>The mates that hold one inserted instance.</summary>
    private const int MatesThatHoldAnInsertedInstance = 1;

    /// <summary>The kinds that consume a sketch the way an extrude does.</summary>
    private const PlanCapability SketchConsumingFeatures =
        PlanCapability.BossExtrude | PlanCapability.CutExtrude | PlanCapability.Revolve | PlanCapability.Rib;

    /// <summary>Seconds in a minute, to turn the run's seconds per round into minutes.</summary>
    private const double SecondsPerMinute = 60.0;

    /// <summary>
    /// The plan's estimate, as the agent reads it: the two round counts, the minutes at the run's pace,
    /// and the notes for the steps past the runway, the steps that repeat one tool past a round, and a
    /// plan that builds every part before its assembly step.
    /// </summary>
    public static PlanScopeReport Report(PlanScopeEstimate estimate)
    {
        List<string> notes = [];
        // PastRunway is non-empty only when the running total exceeded the budget, so the two
        // counts quoted in this note always show the shortfall.
        if (estimate.PastRunway.Count > 0)
        {
            notes.Add(
                $"Step(s) {string.Join(", ", estimate.PastRunway)} lie past this run's runway: the open steps need at " +
                $"least {estimate.EstimatedRounds} rounds and the run can afford about {estimate.AffordableRounds}. " +
                "Fold them into fewer calls or mark them blocked with a note, and tell the user what this run delivers.");
        }

        foreach (PlanStepCost cost in estimate.OneCallPerRepeat)
        {
            notes.Add(
                $"Step {cost.StepId} needs at least {cost.RepeatedCalls} {cost.RepeatedTool} calls, one per repeat — " +
                "build the repeat once and reuse it (a sub-assembly inserted where it repeats, or one part whose patterned features carry the copies), or mark the step blocked.");
        }

        if (estimate.IntegratesLate)
        {
            notes.Add(
                "Every part is built before any assembly step, so an interrupted build leaves loose parts: put the assembly step first by re-sending the steps in their new order, and insert and mate each part right after it is saved.");
        }

        return new PlanScopeReport(
            estimate.EstimatedRounds,
            estimate.AffordableRounds,
            estimate.SecondsPerRound is { } seconds ? (int)Math.Ceiling(estimate.EstimatedRounds * seconds / SecondsPerMinute) : null,
            notes.Count > 0 ? string.Join(" ", notes) : null);
    }

    /// <summary>
    /// Prices a plan's open steps against the rounds the run can afford: the steps whose running total
    /// passes that budget lie past the runway, and the steps that need more calls of one tool than a
    /// round holds are named apart.
    /// </summary>
    public static PlanScopeEstimate Estimate(IReadOnlyList<PlanStep> steps, RunPace pace)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(pace);

        // Only pending and in-progress steps are priced, and they keep plan order, so the running
        // total below follows the order the agent will work in. Done steps still count for
        // IntegratesLate, which gets the full list.
        List<PlanStepCost> open = steps.Where(step => step.Status is PlanStepStatus.Pending or PlanStepStatus.InProgress).Select(CostOf).ToList();

        int affordableRounds = pace.AffordableRounds;
        List<int> pastRunway = [];
        int cumulative = 0;
        foreach (PlanStepCost cost in open)
        {
            cumulative += cost.Rounds;
            // Once the running total passes the budget, every later open step is past the runway
            // too, because costs are never negative. Example: step costs 1, 2, 3 against 4
            // affordable rounds give totals 1, 3, 6, so only the third step is listed.
            if (cumulative > affordableRounds)
            {
                pastRunway.Add(cost.StepId);
            }
        }

        return new PlanScopeEstimate(
            cumulative,
            affordableRounds,
            pace.SecondsPerRound,
            pastRunway,
            open.Where(cost => cost.RepeatedCalls > RoundCapacity).ToList(),
            IntegratesLate(steps));
    }

    /// <summary>The cost of one step, read off its <see cref="PlanStep.Kind"/> and the instances its
    /// parsed <see cref="PlanStep.Spec"/> asks for.</summary>
    private static PlanStepCost CostOf(PlanStep step)
    {
        // A missing spec, a missing instance count, or a count of zero or less is treated as one
        // instance, so no step is priced below a single copy.
        int instances = Math.Max(OneInstance, step.Spec?.Instances ?? OneInstance);
        (int Calls, string? RepeatedTool, int RepeatedCalls) plan = step.Kind switch
        {
            PlanCapability.Part => (CallsThatMakeAPart.Length * instances, "create_new_document", instances),
            PlanCapability.Assembly => Inserted(instances),
            PlanCapability.Constraint => (Mates(instances), "add_mate", Mates(instances)),
            PlanCapability.Loft or PlanCapability.Sweep =>
                (SketchesALoftOrSweepConsumes + TheFeatureCall, null, 0),
            PlanCapability feature when (feature & SketchConsumingFeatures) != 0 =>
                (SketchesAnExtrudeConsumes + TheFeatureCall, null, 0),
            _ =>
                // Any other step costs one call.
                (TheFeatureCall, null, 0),
        };
        // A step's calls are turned into whole rounds on their own, so two small steps never share
        // a round. Example: 3 parts of 4 calls each make 12 calls, which is 1 round, and 5 parts
        // make 20 calls, which is 2 rounds.
        return new PlanStepCost(step.Id, RoundsFor(plan.Calls), plan.RepeatedTool, plan.RepeatedCalls);
    }

    /// <summary>An insert carries its mates: the instances cost the inserts and the mates that hold
    /// them, and the mates are the tool the step repeats.</summary>
    private static (int Calls, string? RepeatedTool, int RepeatedCalls) Inserted(int instances)
    {
        int inserts = CallsFor("insert_component", instances);
        int mates = Mates(instances);
        // The step repeats mates rather than inserts, so a report names add_mate even when inserts
        // are the larger count.
        return (inserts + mates, "add_mate", mates);
    }

    /// <summary>The mate calls the instances need.</summary>
    private static int Mates(int instances) =>
        CallsFor("add_mate", instances);

    /// <summary>How many calls of <paramref name="tool"/> the <paramref name="instances"/> need: one
    /// when the tool's contract names no batch size, otherwise the instances divided by the batch size,
    /// rounded up.</summary>
    private static int CallsFor(string tool, int instances)
    {
        int instancesPerCall = AgentToolRegistry.Find(tool)?.Contract?.InstancesPerCall ?? 0;
        // Ceiling division. Example: 10 instances at a batch size of 4 take (10 + 3) / 4 = 3
        // calls. A missing tool, a missing contract, or a batch size of zero or less makes the
        // call count one, whatever the instances.
        return instancesPerCall <= 0 ? OneInstance : (instances + instancesPerCall - 1) / instancesPerCall;
    }

    /// <summary>The rounds <paramref name="calls"/> tool calls take: ⌈calls ÷ 16⌉.</summary>
    private static int RoundsFor(int calls) => (calls + RoundCapacity - 1) / RoundCapacity;

    /// <summary>The tools every part is built with, one call each per copy (each copy starts from its
    /// own document).</summary>
    private static readonly string[] CallsThatMakeAPart =
        ["create_new_document", "create_sketch", "create_boss_extrude", "save_or_export"];

    /// <summary>True when the plan's first assembly or mate step comes after its second part step, so
    /// the parts are all built before they are integrated.</summary>
    /// <param name="steps">The plan's steps in their order, the done ones too.</param>
    private static bool IntegratesLate(IReadOnlyList<PlanStep> steps)
    {
        List<int> partSteps = steps.Select((step, index) => (Step: step, Index: index))
            .Where(pair => pair.Step.Kind == PlanCapability.Part)
            .Select(pair => pair.Index)
            .ToList();
        int firstAssemblyStep = steps.ToList().FindIndex(step => step.Kind is PlanCapability.Assembly or PlanCapability.Constraint);
        // Needs at least two part steps, and an assembly or mate step placed after the second of
        // them. With no assembly step FindIndex gives -1, which is never greater than an index, so
        // a plan with parts only is not flagged. A single part step never counts as late
        // integration.
        return partSteps.Count > 1 && firstAssemblyStep > partSteps[1];
    }
}
