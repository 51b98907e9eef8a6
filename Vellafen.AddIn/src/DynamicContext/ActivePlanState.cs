/*
 * Keeps a model-authored plan of steps and decides, one revision at a time, which requested
 * completions the recorded work can back. The Note methods record tool runs, successful and failed
 * mutations, and verification probes between revisions. TryApplyStructuredUpdate spends that
 * evidence while replacing the whole step list, holds any completion that nothing accounts for,
 * and reports why. After each accepted update the per-revision evidence is reset, except that
 * mutations no step claimed are carried over for one more revision at most. A working step,
 * settled from declarations and a high-water mark of progress, decides which step new work is
 * served to, and the view and snapshot methods expose or persist the plan.
 */
using System.Text.Json.Serialization;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The plan the model declared for its current answer, tracking progress as steps complete.
///
/// The model maintains the plan through the <c>update_plan</c> function tool, which sends
/// changes as whole-plan replacement lists. A step may be checked off only when work since the
/// last accepted update backs it; steps can never be dropped, only blocked with a note.
/// </summary>
public sealed class ActivePlanState
{
    /// <summary>
    /// The step a NEW plan waits on until work moves it off — the first of its steps, always.
    /// </summary>
    public const int FirstStepId = 1;

    /// <summary>
    /// Bounds on an update: it must list at least one step and the plan may hold at most 32.
    /// </summary>
    public const int MinSteps = 1;
    public const int MaxSteps = 32;
    /// <summary>
    /// Step text longer than this is shortened when accepted.
    /// </summary>
    public const int MaxStepTextChars = 300;
    /// <summary>
    /// Length to which step text is cut when it is quoted inside adjustment and hold messages.
    /// </summary>
    private const int StepLabelMaxChars = 60;

    /// <summary>
    /// Turns true on the first accepted update_plan call, or when a snapshot that had it is
    /// restored. While false the plan runs unstructured: MarkStepReached drives progress and
    /// AdvanceActiveStep does nothing.
    /// </summary>
    public bool StructuredAuthoring { get; private set; }

    /// <summary>
    /// Counts accepted structured updates; a step completed by the update that moves this from n to
    /// n+1 records n+1 as its CompletedInRevision.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>
    /// Guards the step list and the evidence lists; private helpers such as NoteWork, IsDone and
    /// SettleWorkingStep take no lock and expect the caller to hold it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Steps in display order; a step's one-based position, not its Id, is what HighestStepReached
    /// and the numbered summaries count.
    /// </summary>
    private readonly List<PlanStep> _steps = [];
    /// <summary>
    /// Next id to hand out. It only grows, so an id is never issued twice, and FromSnapshot raises
    /// it past the highest restored id.
    /// </summary>
    private int _nextStepId = FirstStepId;
    /// <summary>
    /// Set by any recorded work and cleared by each revision; unlike EvidenceSinceLastRevision,
    /// carried-over mutations never turn it back on, so it tells whether fresh work ran in this
    /// batch.
    /// </summary>
    private bool _workSinceLastRevision;
    /// <summary>
    /// Successful mutations waiting to back a completion, each with a non-blank MutationId,
    /// including at most one batch carried over from the previous revision.
    /// </summary>
    private readonly List<PendingMutation> _mutationsSinceLastRevision = [];
    /// <summary>
    /// Failed model-changing calls since the last revision. They grant no completion; they let a
    /// held completion name a cause the model can act on.
    /// </summary>
    private readonly List<PlanMutationEvidence> _failedMutationsSinceLastRevision = [];
    /// <summary>
    /// The work served to each step, recorded as it executed, against the step the model had
    /// declared as its working step (or the step the work itself named).
    /// </summary>
    private readonly Dictionary<int, List<PlanMutationEvidence>> _workServingStep = [];

    /// <summary>
    /// The step the model is working through right now. Work that runs while it is set is served
    /// to it. Settled by <see cref="SettleWorkingStep"/>: a declared open step first, then the
    /// previously declared one if still open, then the first open step from the high-water mark,
    /// then the first open step.
    /// </summary>
    private int? _workingStepId;

    /// <summary>
    /// The working step above was set by a declaration rather than inferred from how the steps ended up.
    /// </summary>
    private bool _workingStepDeclared;

    /// <summary>
    /// Steps with blank text are dropped and the rest are numbered from FirstStepId in order, so
    /// three non-blank steps get ids 1, 2 and 3; a null list gives an empty plan.
    /// </summary>
    public ActivePlanState(string goal, IReadOnlyList<string> steps, string sourceMode)
    {
        Goal = goal ?? "";
        // A mode that VellafenModes.TryParse rejects falls back to "ask".
        SourceMode = VellafenModes.TryParse(sourceMode, out var normalized) ? normalized : "ask";
        CreatedUtc = DateTime.UtcNow;
        foreach (var text in steps?.Where(s => !string.IsNullOrWhiteSpace(s)) ?? [])
            _steps.Add(new PlanStep(_nextStepId++, text.Trim(), PlanStepStatus.Pending));
        // Nobody has worked the plan yet, so the working step is where it stands: the first open one.
        SettleWorkingStep(null);
    }

    public string Goal { get; }
    public string SourceMode { get; }
    public DateTime CreatedUtc { get; }

    /// <summary>Counter used to give mutations without a receipt a unique id.</summary>
    private int _unreceiptedMutationSequence;

    /// <summary>
    /// Messages from the last accepted update: id rewrites, shortened or reworded text, dropped
    /// blank steps, refused new steps and missing kinds, followed by every hold.
    /// </summary>
    public IReadOnlyList<string> LastRevisionAdjustments { get; private set; } = [];

    /// <summary>
    /// Only the hold messages from the last accepted update, one for each completion or block that
    /// was not taken as sent.
    /// </summary>
    public IReadOnlyList<string> LastRevisionHeldCompletions { get; private set; } = [];

    /// <summary>
    /// True once any work is recorded; after a revision it starts true again only if unclaimed
    /// mutations were carried over, so carried-over work alone still counts as work since the last
    /// revision.
    /// </summary>
    public bool EvidenceSinceLastRevision { get; private set; }

    internal string ReportedScope { get; set; }

    /// <summary>
    /// Records a tool run that changed nothing; it can still back one completion, through the
    /// plain-work branch of TryApplyStructuredUpdate, when the batch had no fresh mutation and no
    /// verification probe.
    /// </summary>
    public void NoteToolExecution()
    {
        lock (_gate)
        {
            NoteWork();
        }
    }

    /// <summary>
    /// Every kind of recorded work passes through here; the caller holds _gate.
    /// </summary>
    private void NoteWork()
    {
        EvidenceSinceLastRevision = true;
        _workSinceLastRevision = true;
    }

    /// <summary>
    /// Counts mutations carried over from the previous revision as well as this batch.
    /// </summary>
    public int MutatingEvidenceCountSinceLastRevision
    {
        get
        {
            lock (_gate)
            {
                return _mutationsSinceLastRevision.Count;
            }
        }
    }

    /// <summary>
    /// Set by NoteVerificationEvidence and cleared on each revision; however many probes ran, the
    /// flag backs one completion, and an inspection-kind step can only be completed through it.
    /// </summary>
    public bool VerificationEvidenceSinceLastRevision { get; private set; }

    /// <summary>
    /// How many completions the work since the last revision can back: one per mutation, plus one
    /// for a verification probe, and never less than one.
    /// </summary>
    public int CompletionBudget
    {
        get
        {
            lock (_gate)
            {
                // Example: two mutations and a probe give 3; no mutations and no probe still give
                // 1. The value is only quoted in a hold message, not enforced here.
                return Math.Max(1, _mutationsSinceLastRevision.Count + (VerificationEvidenceSinceLastRevision ? 1 : 0));
            }
        }
    }

    public bool MutationFailedSinceLastRevision
    {
        get
        {
            lock (_gate)
            {
                return _failedMutationsSinceLastRevision.Count > 0;
            }
        }
    }

    /// <summary>
    /// A failed mutation counts as work but backs no completion; TryApplyStructuredUpdate uses it
    /// to name the failing tool when it holds a completion.
    /// </summary>
    public void NoteFailedMutation(PlanMutationEvidence evidence = default)
    {
        lock (_gate)
        {
            NoteWork();
            _failedMutationsSinceLastRevision.Add(evidence);
        }
    }

    public void NoteVerificationEvidence()
    {
        lock (_gate)
        {
            NoteWork();
            VerificationEvidenceSinceLastRevision = true;
        }
    }

    /// <summary>
    /// Each mutation becomes pending evidence; one with no receipt gets an id such as
    /// "unreceipted-1", so bound steps and ReopenStepsBuiltBy can still tell mutations apart.
    /// </summary>
    public void NoteMutatingToolExecution(PlanMutationEvidence evidence)
    {
        lock (_gate)
        {
            NoteWork();
            var mutationId = !string.IsNullOrWhiteSpace(evidence.MutationId)
                ? evidence.MutationId
                : $"unreceipted-{++_unreceiptedMutationSequence}";
            _mutationsSinceLastRevision.Add(new PendingMutation(evidence with { MutationId = mutationId }, false));
            // The work is served to the step the evidence names, otherwise to the working step;
            // with neither, it stays pending evidence but is served to no step.
            if ((evidence.StepServed ?? _workingStepId) is int servedStep)
                WorkServing(servedStep).Add(evidence with { MutationId = mutationId });
            // Starting work moves the working step from pending to in_progress and may raise the
            // high-water mark.
            AdvanceActiveStep();
        }
    }

    /// <summary>
    /// Creates the step's list on first use so callers can append without checking.
    /// </summary>
    private List<PlanMutationEvidence> WorkServing(int stepId)
    {
        if (!_workServingStep.TryGetValue(stepId, out var work))
            _workServingStep[stepId] = work = [];
        return work;
    }

    /// <summary>
    /// A step is done when it is no longer open, or when work served to it built a feature that
    /// is committed in the model.
    /// </summary>
    private bool IsDone(PlanStep step, IReadOnlyList<CommittedFeature> committed)
    {
        // A step counts as done if it is completed or blocked, or, while still open, if any piece
        // of work served to it built any of the committed features, so a feature present in the
        // model can finish a step that has not been checked off.
        return !IsOpen(step.Status)
            || _workServingStep.TryGetValue(step.Id, out var served) && served.Any(piece => committed.Any(piece.Built));
    }

    public bool StepIsDone(PlanStep step, IReadOnlyList<CommittedFeature> committed)
    {
        lock (_gate)
        {
            return IsDone(step, committed);
        }
    }

    /// <summary>Terminal condition: the plan has steps and every one of them is done.</summary>
    public bool EveryStepIsDone(IReadOnlyList<CommittedFeature> committed)
    {
        lock (_gate)
        {
            // An empty plan is never done.
            return _steps.Count > 0 && _steps.All(step => IsDone(step, committed));
        }
    }

    /// <summary>
    /// Only a live structured plan advances. The working step is kept while it is open; otherwise a
    /// new one is settled, so a step closed since the last settle hands work on to the next open
    /// one.
    /// </summary>
    private void AdvanceActiveStep()
    {
        if (!StructuredAuthoring || Completed)
            return;
        var working = OpenStepWithId(_workingStepId, StatusNow) ?? SettleWorkingStep(null);
        if (working != null && working.Status == PlanStepStatus.Pending)
            working.Status = PlanStepStatus.InProgress;
        RaiseProgressHighWater();
    }

    private void RaiseProgressHighWater()
    {
        HighestStepReached = HighWaterOver(StatusNow);
    }

    /// <summary>
    /// Scans from the last step down to the step just after the current mark and returns the
    /// one-based position of the last step that is in progress or completed, so the mark never
    /// moves down. Example: mark 2 with statuses completed, completed, in_progress, pending,
    /// pending checks positions 5, 4 and 3 and returns 3.
    /// </summary>
    private int HighWaterOver(Func<PlanStep, PlanStepStatus> statusOf)
    {
        for (var index = _steps.Count - 1; index >= HighestStepReached; index--)
        {
            if (statusOf(_steps[index]) is PlanStepStatus.InProgress or PlanStepStatus.Completed)
                return index + 1;
        }
        return HighestStepReached;
    }

    /// <summary>
    /// Reads live statuses; WorkingStepAfter passes a lookup of previewed ones instead.
    /// </summary>
    private static PlanStepStatus StatusNow(PlanStep step) => step.Status;

    /// <summary>
    /// Any status other than completed or blocked counts as open.
    /// </summary>
    private static bool IsOpen(PlanStepStatus status) =>
        status is not (PlanStepStatus.Completed or PlanStepStatus.Blocked);

    /// <summary>
    /// Null once the plan is completed, whatever the step statuses say.
    /// </summary>
    private PlanStep FirstOpenStep()
    {
        if (Completed)
            return null;
        return _steps.FirstOrDefault(step => IsOpen(step.Status));
    }

    /// <summary>
    /// A null id matches no step.
    /// </summary>
    private PlanStep OpenStepWithId(int? id, Func<PlanStep, PlanStepStatus> statusOf)
    {
        return _steps.FirstOrDefault(step => step.Id == id && IsOpen(statusOf(step)));
    }

    public int? WorkingStepId
    {
        get
        {
            lock (_gate)
            {
                // Hidden once the plan is completed; the stored value itself is kept.
                return Completed ? null : _workingStepId;
            }
        }
    }

    /// <summary>
    /// Declares the step the model is working on; if that step is closed or unknown, the previous
    /// declaration or the positional choice applies instead.
    /// </summary>
    public void WorkOn(int stepId)
    {
        lock (_gate)
        {
            SettleWorkingStep(stepId);
        }
    }

    /// <summary>
    /// The working step the plan would settle on once <paramref name="update"/> is applied.
    /// Without a live plan, a plan-authoring update starts on its first step.
    /// </summary>
    public static int? WorkingStepAfter(ActivePlanState plan, PlanUpdateIntent update)
    {
        // Without a live plan only an update that authors steps gets a working step, and it is the
        // first one.
        if (plan == null || plan.Completed)
            return update.AuthorsSteps ? FirstStepId : null;
        return plan.WorkingStepAfter(update);
    }

    /// <summary>
    /// Previews the settlement without changing state. Each requested status is applied to a copy
    /// of the current statuses, except onto already-completed steps, which an update cannot reopen,
    /// and ids not in the plan are ignored. Statuses are taken as requested, without the evidence
    /// checks that can hold a completion.
    /// </summary>
    private int? WorkingStepAfter(PlanUpdateIntent update)
    {
        lock (_gate)
        {
            var after = new Dictionary<int, PlanStepStatus>();
            foreach (var step in _steps)
                after[step.Id] = step.Status;
            foreach (var change in update.Changes)
            {
                if (after.TryGetValue(change.Id, out var current) && current != PlanStepStatus.Completed)
                    after[change.Id] = change.Status;
            }
            Func<PlanStep, PlanStepStatus> statusAfter = step => after[step.Id];
            // The previewed high-water mark is computed without being stored, and the choice reads
            // the current declaration state.
            return ChooseWorkingStep(statusAfter, HighWaterOver(statusAfter), update.Declared).Step?.Id;
        }
    }

    /// <summary>
    /// Stores the choice and whether it came from a declaration, so later settles keep a declared
    /// step while it stays open.
    /// </summary>
    private PlanStep SettleWorkingStep(int? declared)
    {
        var choice = ChooseWorkingStep(StatusNow, HighestStepReached, declared);
        _workingStepId = choice.Step?.Id;
        _workingStepDeclared = choice.Declared;
        return choice.Step;
    }

    /// <summary>
    /// Order of choice: the newly declared step if open, then a still-open earlier declaration,
    /// then the first open step at or after the high-water position, then the first open step
    /// anywhere. Example: with mark 3, Skip(2) starts the search at step 3; with mark 0 it starts
    /// at step 1.
    /// </summary>
    private WorkingStepChoice ChooseWorkingStep(Func<PlanStep, PlanStepStatus> statusOf, int highWater, int? declared)
    {
        var declaredStep = OpenStepWithId(declared, statusOf);
        if (declaredStep != null)
            return new WorkingStepChoice(declaredStep, true);
        if (_workingStepDeclared)
        {
            var stillWorking = OpenStepWithId(_workingStepId, statusOf);
            if (stillWorking != null)
                return new WorkingStepChoice(stillWorking, true);
        }
        bool Open(PlanStep step) => IsOpen(statusOf(step));
        return new WorkingStepChoice(
            _steps.Skip(Math.Max(highWater - 1, 0)).FirstOrDefault(Open) ?? _steps.FirstOrDefault(Open),
            false);
    }

    /// <summary>
    /// The list is a fresh copy, but the PlanStep objects in it are the plan's own.
    /// </summary>
    public IReadOnlyList<PlanStep> Steps
    {
        get
        {
            lock (_gate)
            {
                return _steps.ToList();
            }
        }
    }

    public IReadOnlyList<string> StepTexts
    {
        get
        {
            lock (_gate)
            {
                return _steps.Select(s => s.Text).ToList();
            }
        }
    }

    /// <summary>
    /// The first open step by position, which can differ from WorkingStepId when a later step was
    /// declared.
    /// </summary>
    public int? ActiveStepId
    {
        get
        {
            lock (_gate)
            {
                return FirstOpenStep()?.Id;
            }
        }
    }

    /// <summary>
    /// One-based position of the furthest step reached; 0 means none yet.
    /// </summary>
    public int HighestStepReached { get; private set; }

    /// <summary>
    /// Set by MarkCompleted and cleared by Reopen; while it is set, the views report every
    /// non-blocked step as completed.
    /// </summary>
    public bool Completed { get; private set; }

    /// <summary>
    /// True only when the plan has steps and none is open; unlike EveryStepIsDone, it ignores
    /// committed features.
    /// </summary>
    public bool AllStepsResolved
    {
        get
        {
            lock (_gate)
            {
                return _steps.Count > 0 && _steps.All(s => !IsOpen(s.Status));
            }
        }
    }

    public bool HasBlockedStep
    {
        get
        {
            lock (_gate)
            {
                return _steps.Any(s => s.Status == PlanStepStatus.Blocked);
            }
        }
    }

    /// <summary>
    /// Lists pending and in_progress steps by one-based position, not id; blocked steps are left
    /// out.
    /// </summary>
    public IReadOnlyList<string> UnresolvedStepSummaries
    {
        get
        {
            lock (_gate)
            {
                return _steps
                    .Select((s, i) => (Step: s, Index: i))
                    .Where(p => p.Step.Status is PlanStepStatus.Pending or PlanStepStatus.InProgress)
                    .Select(p => $"{p.Index + 1}. {p.Step.Text}")
                    .ToList();
            }
        }
    }

    /// <summary>
    /// In unstructured mode an open step before the high-water position is not counted; with mark
    /// 3, only open steps at positions 3 and later count.
    /// </summary>
    public int UnresolvedStepCount
    {
        get
        {
            lock (_gate)
            {
                var count = 0;
                for (var index = 0; index < _steps.Count; index++)
                {
                    if (IsOpen(_steps[index].Status) && (StructuredAuthoring || index + 1 >= HighestStepReached))
                        count++;
                }
                return count;
            }
        }
    }

    /// <summary>
    /// Legacy progress marker. A structured plan only recomputes its high-water mark; a legacy
    /// plan completes every step before <paramref name="oneBasedStep"/> and starts that one.
    /// </summary>
    public void MarkStepReached(int oneBasedStep)
    {
        lock (_gate)
        {
            if (StructuredAuthoring)
            {
                // A structured plan ignores the argument; its progress comes only from statuses.
                RaiseProgressHighWater();
                return;
            }
            if (oneBasedStep <= HighestStepReached)
                return;
            HighestStepReached = Math.Min(oneBasedStep, _steps.Count);
            for (var index = 0; index < _steps.Count; index++)
            {
                if (index + 1 < HighestStepReached)
                    _steps[index].Status = PlanStepStatus.Completed;
                else if (index + 1 == HighestStepReached && _steps[index].Status == PlanStepStatus.Pending)
                    _steps[index].Status = PlanStepStatus.InProgress;
            }
            // Unstructured progress can close the working step, so it is settled again.
            SettleWorkingStep(null);
        }
    }

    /// <summary>
    /// Blocked steps stay blocked; the revision and the stored working step do not change here.
    /// </summary>
    public void MarkCompleted()
    {
        lock (_gate)
        {
            Completed = true;
            foreach (var step in _steps.Where(s => s.Status != PlanStepStatus.Blocked))
                step.Status = PlanStepStatus.Completed;
        }
    }

    /// <summary>
    /// Yields "1-32" from the bounds above.
    /// </summary>
    public static string StepRange => $"{MinSteps}-{MaxSteps}";

    internal static (string, object) StepRangeFact => ("planStepRange", StepRange);

    public bool TryApplyStructuredUpdate(IReadOnlyList<PlanStepUpdate> incoming, out string error)
    {
        return TryApplyStructuredUpdate(incoming, PlanResumeEvidence.Nothing, out error);
    }

    /// <summary>
    /// Validates and applies a whole-plan replacement. Every rejection happens before any state
    /// changes, so a failed call leaves the steps, the evidence and the last adjustments as they
    /// were.
    /// </summary>
    public bool TryApplyStructuredUpdate(IReadOnlyList<PlanStepUpdate> incoming, PlanResumeEvidence resumeEvidence, out string error)
    {
        // Checked outside the lock since only the argument is read.
        if (incoming == null || incoming.Count < MinSteps)
        {
            error = "update_plan requires at least one step.";
            return false;
        }

        // An id of 0 or below is never issued, so such steps are treated as new instead of failing
        // the call; the count feeds an adjustment message.
        var invalidIds = incoming.Count(s => s.Id is < FirstStepId);
        if (invalidIds > 0)
            incoming = incoming.Select(s => s.Id is < FirstStepId ? s with { Id = null } : s).ToList();

        // Runs after that rewrite, so steps without an id never collide; two steps sent with the
        // same positive id reject the whole call.
        var seenIds = new HashSet<int>();
        foreach (var candidate in incoming)
        {
            if (candidate.Id is int candidateId && !seenIds.Add(candidateId))
            {
                error = $"Duplicate step id {candidateId} — every step needs a unique id (or omit id for new steps).";
                return false;
            }
        }

        lock (_gate)
        {
            // Keyed by id; where ids repeat, the first step wins.
            var committed = _steps.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());

            // Every existing step must be listed again by id; one left out rejects the whole
            // update, while an id the plan does not know is taken as a new step.
            if (_steps.Count > 0)
            {
                var incomingIds = new HashSet<int>();
                foreach (var listed in incoming)
                {
                    if (listed.Id is int listedId)
                        incomingIds.Add(listedId);
                }
                var dropped = _steps.Where(s => !incomingIds.Contains(s.Id)).ToList();
                if (dropped.Count > 0)
                {
                    error = "REJECTED — this update DROPS " + dropped.Count + " step(s) already in the plan: "
                        + string.Join("; ", dropped.Select(s => $"[id {s.Id}] {s.Text}"))
                        + ". A step cannot be removed. If you are abandoning a step, keep it and set status='blocked' with a note saying honestly what stopped you — the user must see what was not built.";
                    return false;
                }
            }

            var adjustments = new List<string>();
            if (invalidIds > 0)
            {
                adjustments.Add($"{invalidIds} step(s) arrived with id below {FirstStepId}, which is never an id this "
                    + "host hands out, so they were taken as NEW steps and given fresh ids. Send the id from a previous update_plan result to revise a step, or omit id entirely to add one.");
            }

            // Drops blank steps, shortens long text, records rewordings and refuses new steps past
            // the 32-step cap, reporting each as an adjustment rather than an error.
            if (!WithinBounds(incoming, committed, adjustments, out var accepted, out var boundsError))
            {
                error = boundsError;
                return false;
            }
            // Reached only when every listed step was blank and none had prior text to fall back
            // on.
            if (accepted.Count == 0)
            {
                error = "update_plan requires at least one step with text — every step in this call was blank.";
                return false;
            }

            // Evidence as it stood before the loop; verificationUnspent and unmeteredWorkUnspent
            // are single-use tokens spent by the first completion that needs them.
            var workSinceRevision = EvidenceSinceLastRevision;
            var freshMutations = _mutationsSinceLastRevision.Count(m => !m.CarriedOver);
            var budget = CompletionBudget;
            var verificationUnspent = VerificationEvidenceSinceLastRevision;
            // Plain tool runs back one completion only when this batch had no fresh mutation and
            // no probe.
            var unmeteredWorkUnspent = _workSinceLastRevision && freshMutations == 0 && !VerificationEvidenceSinceLastRevision;
            var resolved = ResolvedStatusById(accepted, committed);
            var held = new List<string>();
            // Working copies: claiming removes mutations from unclaimed, refused ones move to
            // disputed, and whatever remains in both is carried over at commit.
            var unclaimed = new List<PendingMutation>(_mutationsSinceLastRevision);
            // Consumed by TakeEvidenceMatching, so each failure is named in at most one hold.
            var failed = new List<PlanMutationEvidence>(_failedMutationsSinceLastRevision);
            var disputed = new List<PendingMutation>();
            var unkinded = new List<string>();
            var next = new List<PlanStep>(accepted.Count);

            foreach (var update in accepted)
            {
                // The committed step this entry revises, or null for a new step.
                var prior = update.Id is int priorId && committed.TryGetValue(priorId, out var found) ? found : null;
                var wasCompleted = prior?.Status == PlanStepStatus.Completed;
                var status = update.Status;
                var boundMutationId = prior?.BoundMutationId;
                var builtFeatureName = prior?.BuiltFeatureName;
                var builtInDocument = prior?.BuiltInDocument;
                var dependsOn = update.DependsOn ?? prior?.DependsOn;
                // A completed step keeps its spec; otherwise an incoming empty spec clears it and
                // an absent one keeps the prior spec.
                var spec = !wasCompleted && update.Spec is { } incomingSpec
                    ? (incomingSpec.IsEmpty ? null : incomingSpec)
                    : prior?.Spec;

                if (wasCompleted && update.Spec is not null && !update.Spec.Describes(prior?.Spec))
                {
                    adjustments.Add("\"" + TruncateText(update.Text) + "\" kept its spec: it is already completed, so the spec it was checked off against is what it was built to. Add a NEW step for work that changes it.");
                }

                // A completed step keeps its kind, and an entry that sends no kind inherits the
                // prior one; a new step without a kind stays None and is reported below.
                var kind = wasCompleted || update.Kind == PlanCapability.None ? prior?.Kind ?? update.Kind : update.Kind;
                if (kind == PlanCapability.None && prior == null)
                    unkinded.Add(TruncateText(update.Text));

                string keptNote = null;
                // A completed step cannot be un-completed: its status and note are restored and
                // the attempt is reported as held.
                if (wasCompleted && update.Status != PlanStepStatus.Completed)
                {
                    status = PlanStepStatus.Completed;
                    keptNote = prior?.Note;
                    held.Add($"\"{TruncateText(update.Text)}\" stayed completed: it was already checked off for the user, so it cannot go back to {StatusLabel(update.Status)}. A step that "
                        + "un-completes itself misreports what the run did — add a NEW step for the follow-on work instead.");
                }
                else if (update.Status == PlanStepStatus.Completed && !wasCompleted)
                {
                    // The checks below run in a fixed order and the first that applies decides: no
                    // work since the last revision, unfinished prerequisites, an inspection step
                    // needing a probe, mutation evidence, a failed mutation, resume evidence on a
                    // new plan, the single-use probe and plain-work tokens, and finally a hold
                    // citing the budget.
                    var unfinished = UnresolvedPrerequisites(update.Id, dependsOn, resolved);
                    // True only for a step with no prior on a plan that has never accepted an
                    // update.
                    var arrivedDoneOnNewPlan = prior == null && Revision == 0;
                    // Carried-over mutations keep the evidence flag on, so this hold applies only
                    // when nothing was recorded or carried over. A held new step shows as
                    // in_progress, and an existing one keeps its status.
                    if (!workSinceRevision)
                    {
                        status = prior?.Status ?? PlanStepStatus.InProgress;
                        held.Add($"\"{TruncateText(update.Text)}\" held at {StatusLabel(status)}: "
                            + "no tool has executed since the last plan update, so its completion is not yet backed by work. Do the step, then re-send it completed.");
                    }
                    else if (unfinished.Count > 0)
                    {
                        status = PlanStepStatus.InProgress;
                        held.Add("\"" + TruncateText(update.Text) + "\" held at in_progress: it depends on step(s) " + string.Join(", ", unfinished) + ", which are not finished. Build in dependency order, or drop the dependsOn entry if it is wrong.");
                    }
                    else if (kind == PlanCapability.Inspection)
                    {
                        // The probe is spent on this step; without one the inspection step is
                        // held, since mutations cannot stand in for a check.
                        if (verificationUnspent)
                        {
                            verificationUnspent = false;
                        }
                        else
                        {
                            status = PlanStepStatus.InProgress;
                            held.Add("\"" + TruncateText(update.Text) + "\" held at in_progress: this step declares a check, and no verification probe has read the model since the last plan update. A step that asks for a check cannot be checked off by the work it was meant to check — run the post-mutation verification probes, then re-send it completed.");
                        }
                    }
                    else if (ClaimEvidence(unclaimed, disputed, kind) is { } claim)
                    {
                        // A backed claim binds the step to that mutation, its feature and its
                        // document, which ReopenStepsBuiltBy later matches; a held claim explains
                        // which mutation was refused and why.
                        if (claim.Claimed is { } backing)
                        {
                            boundMutationId = backing.MutationId;
                            builtFeatureName = backing.FeatureName ?? builtFeatureName;
                            builtInDocument = backing.DocumentKey ?? builtInDocument;
                        }
                        else
                        {
                            status = PlanStepStatus.InProgress;
                            held.Add(HeldForItsEvidence(update.Text, claim));
                        }
                    }
                    else if (MutationFailedSinceLastRevision)
                    {
                        // Reached only when no mutation is pending at all, since ClaimEvidence
                        // returns a claim whenever either pool has an entry.
                        status = prior?.Status ?? PlanStepStatus.InProgress;
                        // Prefers a failure whose tool agrees with the step's kind, so the message
                        // can name it; otherwise the message lists every failed tool.
                        var failure = TakeEvidenceMatching(failed, PlanStepKind.WorkThatBuilds(kind));
                        held.Add(failure is { ToolName: { Length: > 0 } failedTool }
                            ? $"\"{TruncateText(update.Text)}\" held at {StatusLabel(status)}: {failedTool} failed and no successful mutation is left to account for this "
                                + "step. Fix that failure, then re-send it completed."
                            : $"\"{TruncateText(update.Text)}\" held at {StatusLabel(status)}: {DescribeFailedMutations()} failed since the last plan update and none of it "
                                + "was this step's work, so nothing accounts for this step. Build it, then re-send it completed.");
                    }
                    else if (arrivedDoneOnNewPlan)
                    {
                        // TryClaim is given the step's kind and text; when it cannot account for
                        // the step, the step is held at pending.
                        if (!resumeEvidence.TryClaim(PlanStepKind.WorkThatBuilds(kind), update.Text))
                        {
                            status = PlanStepStatus.Pending;
                            held.Add("\"" + TruncateText(update.Text) + "\" held at pending: it arrived already completed on a brand-new plan, and no saved file of this build and no feature of the kind it names in the active document accounts for it (left unclaimed: " + resumeEvidence.Describe() + "). Read the feature tree, then re-send completed only for the steps it actually contains — a step built in another document is accounted for by the file it was saved as.");
                        }
                    }
                    else if (verificationUnspent)
                    {
                        // The remaining tokens back at most one completion each, probe first.
                        verificationUnspent = false;
                    }
                    else if (unmeteredWorkUnspent)
                    {
                        unmeteredWorkUnspent = false;
                    }
                    else
                    {
                        status = PlanStepStatus.InProgress;
                        // Example: no mutation pending, one probe, no failure, and two steps sent
                        // completed; the first spends the probe, and the second is held here with
                        // 0 fresh mutations authorizing 1 completion.
                        held.Add($"\"{TruncateText(update.Text)}\" held at in_progress: {freshMutations} successful mutation(s) since the last plan update authorize {budget} completion(s). Build and check off one "
                            + "step per mutation.");
                    }
                }

                // A restored completion keeps its old note; otherwise the incoming note is
                // trimmed.
                var note = keptNote ?? update.Note?.Trim();
                if (status == PlanStepStatus.Blocked && string.IsNullOrWhiteSpace(note))
                    note = prior?.Note;
                // A block needs a note, from this entry or the prior step; without one the step
                // falls back to its prior non-blocked status, or to pending.
                if (status == PlanStepStatus.Blocked && string.IsNullOrWhiteSpace(note))
                {
                    status = prior?.Status is { } priorStatus && priorStatus != PlanStepStatus.Blocked
                        ? priorStatus
                        : PlanStepStatus.Pending;
                    held.Add($"\"{TruncateText(update.Text)}\" held at {StatusLabel(status)}: "
                        + "a blocked step needs a note saying honestly what stopped you, and this one carried none. Re-send it status='blocked' WITH that note, or finish it.");
                }

                // Known ids are kept, and new steps or unknown ids get a fresh id, so no id is
                // used up by a step the update refused.
                var stepId = update.Id is int keptId && committed.ContainsKey(keptId) ? keptId : _nextStepId++;
                // CompletedInRevision is Revision + 1 for a new completion, matching Revision
                // after the increment below, so StepsCompletedAfter can find it; a reopen reason
                // is kept only while the step stays open.
                next.Add(new PlanStep(stepId, update.Text, status, note, dependsOn, spec, kind)
                {
                    BoundMutationId = boundMutationId,
                    BuiltFeatureName = builtFeatureName,
                    CompletedInRevision = wasCompleted
                        ? prior?.CompletedInRevision
                        : status == PlanStepStatus.Completed ? Revision + 1 : (int?)null,
                    BuiltInDocument = builtInDocument,
                    ReopenedBecause = IsOpen(status) ? prior?.ReopenedBecause : null,
                });
            }

            // Commit point: nothing above has changed state.
            _steps.Clear();
            _steps.AddRange(next);
            StructuredAuthoring = true;
            RaiseProgressHighWater();
            // Settling with no declaration keeps an earlier declared step if it is still open.
            SettleWorkingStep(null);
            Revision++;
            _mutationsSinceLastRevision.Clear();
            // Mutations already carried over once are dropped here, so one that no step claims
            // lives through at most one extra revision.
            _mutationsSinceLastRevision.AddRange(unclaimed
                .Concat(disputed)
                .Where(m => !m.CarriedOver)
                .Select(m => m with { CarriedOver = true }));
            // Carried-over mutations count as evidence for the next update, while the fresh-work
            // flag, the probe flag and the failures start clean.
            EvidenceSinceLastRevision = _mutationsSinceLastRevision.Count > 0;
            _workSinceLastRevision = false;
            VerificationEvidenceSinceLastRevision = false;
            _failedMutationsSinceLastRevision.Clear();
            LastRevisionHeldCompletions = held;

            if (unkinded.Count > 0)
            {
                Logger.Warn($"[UpdatePlan] {unkinded.Count} step(s) declared no kind; each binds only its own batch's work.");
                adjustments.Add($"{unkinded.Count} step(s) arrived with no kind, so each is backed only by the work of "
                    + $"its own batch: {string.Join("; ", unkinded)}. Send each step's kind.");
            }

            // Holds come last in the adjustments, after the other notices.
            adjustments.AddRange(held);
            LastRevisionAdjustments = adjustments;
            error = null;
            return true;
        }
    }

    /// <summary>
    /// Returns null only when no mutation is pending anywhere; a step without a kind claims from
    /// its own batch, and a step with a kind claims by kind.
    /// </summary>
    private static EvidenceClaim? ClaimEvidence(List<PendingMutation> unclaimed, List<PendingMutation> disputed, PlanCapability kind)
    {
        if (unclaimed.Count == 0 && disputed.Count == 0)
            return null;
        return kind == PlanCapability.None
            ? ClaimTheWorkOfItsOwnBatch(unclaimed, disputed)
            : ClaimTheDeclaredKind(unclaimed, disputed, kind);
    }

    /// <summary>
    /// A step without a kind can take only a fresh mutation from unclaimed, never a carried-over or
    /// disputed one, and the hold names which of the two stood in its way; TakeFreshestFirst's
    /// second pass finds nothing here because the predicate rejects carried-over mutations.
    /// </summary>
    private static EvidenceClaim ClaimTheWorkOfItsOwnBatch(List<PendingMutation> unclaimed, List<PendingMutation> disputed)
    {
        static bool FromItsOwnBatch(PendingMutation mutation) => !mutation.CarriedOver;

        if (TakeFreshestFirst(unclaimed, FromItsOwnBatch) is { } evidence)
            return EvidenceClaim.Backed(evidence);
        // ClaimEvidence guarantees one pool has an entry, so disputed is non-empty when unclaimed
        // is empty.
        if (unclaimed.Count <= 0)
            return EvidenceClaim.Held(disputed[0].Evidence, EvidenceRefusal.RefusedAsAnotherStepsWork);
        return EvidenceClaim.Held(unclaimed[0].Evidence, EvidenceRefusal.LeftOverFromAnEarlierBatch);
    }

    /// <summary>
    /// Tries, in order, a disputed mutation built by this kind, an unclaimed one built by it, then
    /// any unclaimed one the kind does not contradict. When none fits, all unclaimed mutations move
    /// to disputed, where only a step whose kind builds them can take them.
    /// </summary>
    private static EvidenceClaim ClaimTheDeclaredKind(List<PendingMutation> unclaimed, List<PendingMutation> disputed, PlanCapability kind)
    {
        var declaredKind = PlanStepKind.TokenOf(kind);
        bool BuiltByKind(PendingMutation mutation) => PlanStepKind.IsBuiltBy(kind, mutation.Evidence.ToolName);

        var built = TakeFreshestFirst(disputed, BuiltByKind) ?? TakeFreshestFirst(unclaimed, BuiltByKind);
        if (built is { } builtEvidence)
            return EvidenceClaim.Backed(builtEvidence);
        if (unclaimed.Count == 0)
            return EvidenceClaim.Held(disputed[0].Evidence, EvidenceRefusal.NotTheDeclaredKind, declaredKind);

        var compatible = TakeFreshestFirst(unclaimed, mutation => !PlanStepKind.Contradicts(kind, mutation.Evidence.ToolName));
        if (compatible is { } compatibleEvidence)
            return EvidenceClaim.Backed(compatibleEvidence);

        var refused = unclaimed[0].Evidence;
        // The unclaimed pool only shrinks, so it stays empty for the rest of the update.
        disputed.AddRange(unclaimed);
        unclaimed.Clear();
        return EvidenceClaim.Held(refused, EvidenceRefusal.NotTheDeclaredKind, declaredKind);
    }

    /// <summary>
    /// Takes the first match from this batch, else the first carried-over match, and removes it, so
    /// each mutation backs at most one completion.
    /// </summary>
    private static PlanMutationEvidence? TakeFreshestFirst(List<PendingMutation> pool, Func<PendingMutation, bool> backs)
    {
        var index = pool.FindIndex(mutation => !mutation.CarriedOver && backs(mutation));
        if (index < 0)
            index = pool.FindIndex(mutation => mutation.CarriedOver && backs(mutation));
        if (index < 0)
            return null;
        var evidence = pool[index].Evidence;
        pool.RemoveAt(index);
        return evidence;
    }

    /// <summary>
    /// Names each failed tool once, in order; when no failure named a tool, it gives a count
    /// instead, such as "2 model-changing call(s)".
    /// </summary>
    private string DescribeFailedMutations()
    {
        var tools = new List<string>();
        foreach (var failure in _failedMutationsSinceLastRevision)
        {
            var tool = failure.ToolName;
            if (!string.IsNullOrWhiteSpace(tool) && !tools.Contains(tool))
                tools.Add(tool);
        }
        if (tools.Count <= 0)
            return $"{_failedMutationsSinceLastRevision.Count} model-changing call(s)";
        return string.Join(", ", tools);
    }

    /// <summary>
    /// Takes the first failure whose tool's capability agrees with the step's and removes it so two
    /// holds never name the same failure; null when none agrees.
    /// </summary>
    private static PlanMutationEvidence? TakeEvidenceMatching(List<PlanMutationEvidence> pool, PlanCapability identity)
    {
        var index = pool.FindIndex(e => PlanCapabilityVocabulary.Agree(identity, PlanCapabilityVocabulary.OfTool(e.ToolName)));
        if (index < 0)
            return null;
        var evidence = pool[index];
        pool.RemoveAt(index);
        return evidence;
    }

    /// <summary>
    /// Zero-based indices of pending and in_progress steps; empty for an unstructured or completed
    /// plan.
    /// </summary>
    public IReadOnlyList<int> UnresolvedStepIndices
    {
        get
        {
            lock (_gate)
            {
                if (Completed || !StructuredAuthoring)
                    return [];
                var indices = new List<int>();
                for (var index = 0; index < _steps.Count; index++)
                {
                    if (_steps[index].Status is PlanStepStatus.Pending or PlanStepStatus.InProgress)
                        indices.Add(index);
                }
                return indices;
            }
        }
    }

    /// <summary>
    /// Re-opens every completed step that was checked off against the given mutation, or against
    /// the same feature in the same document, after that feature was removed from the model.
    /// </summary>
    public IReadOnlyList<string> ReopenStepsBuiltBy(string mutationId, string featureName, string documentKey)
    {
        // Matches the bound mutation id exactly, or feature name and document together; it returns
        // the reopened step texts and leaves the revision unchanged.
        lock (_gate)
        {
            var reopened = new List<string>();
            foreach (var step in _steps)
            {
                if (step.Status != PlanStepStatus.Completed)
                    continue;
                if (!string.IsNullOrEmpty(mutationId) && string.Equals(step.BoundMutationId, mutationId, StringComparison.Ordinal)
                    || SameFeatureInSameDocument(step, featureName, documentKey))
                {
                    // The message names the feature, or the mutation id when no feature name was
                    // given.
                    Reopen(step, "Re-opened: the feature this step was checked off against (" + (featureName ?? mutationId) + DocumentSuffix(documentKey) + ") was removed from the model.");
                    reopened.Add(step.Text);
                }
            }
            return reopened;
        }
    }

    /// <summary>
    /// All three names must be non-blank, and both comparisons ignore case.
    /// </summary>
    private static bool SameFeatureInSameDocument(PlanStep step, string featureName, string documentKey)
    {
        return !string.IsNullOrWhiteSpace(featureName)
            && !string.IsNullOrWhiteSpace(documentKey)
            && !string.IsNullOrWhiteSpace(step.BuiltInDocument)
            && string.Equals(step.BuiltFeatureName, featureName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(step.BuiltInDocument, documentKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empty when no document is named.
    /// </summary>
    private static string DocumentSuffix(string documentKey)
    {
        return !string.IsNullOrWhiteSpace(documentKey) ? " in " + documentKey : "";
    }

    /// <summary>
    /// A step with no CompletedInRevision, such as one completed by MarkStepReached or
    /// MarkCompleted or restored from a snapshot, is never returned.
    /// </summary>
    public IReadOnlyList<PlanStep> StepsCompletedAfter(int revision)
    {
        lock (_gate)
        {
            return _steps
                .Where(step => step.Status == PlanStepStatus.Completed && step.CompletedInRevision > revision)
                .ToList();
        }
    }

    /// <summary>
    /// Returns false for an unknown id or a step that is not completed; otherwise the step is
    /// reopened with the given reason.
    /// </summary>
    public bool DisputeCompletion(int stepId, string why)
    {
        lock (_gate)
        {
            var step = _steps.FirstOrDefault(s => s.Id == stepId);
            if (step == null || step.Status != PlanStepStatus.Completed)
                return false;
            Reopen(step, why);
            return true;
        }
    }

    /// <summary>
    /// Clears the binding so a later completion must be backed afresh, and clears Completed so the
    /// plan reads as live again; the working step is not resettled here.
    /// </summary>
    private void Reopen(PlanStep step, string why)
    {
        step.Status = PlanStepStatus.InProgress;
        step.BoundMutationId = null;
        step.BuiltFeatureName = null;
        step.BuiltInDocument = null;
        step.CompletedInRevision = null;
        step.ReopenedBecause = why;
        Completed = false;
    }

    /// <summary>
    /// Committed statuses overlaid with the statuses this update requests, keyed by id; a step is
    /// resolved when completed or blocked.
    /// </summary>
    private static Dictionary<int, bool> ResolvedStatusById(IReadOnlyList<PlanStepUpdate> accepted, IReadOnlyDictionary<int, PlanStep> committed)
    {
        var resolved = new Dictionary<int, bool>();
        foreach (var step in committed.Values)
            resolved[step.Id] = !IsOpen(step.Status);
        foreach (var update in accepted)
        {
            if (update.Id is int updateId)
                resolved[updateId] = !IsOpen(update.Status);
        }
        return resolved;
    }

    /// <summary>
    /// Ignores a step depending on itself and ids not in the map. Example: step 3 with dependsOn
    /// [1, 3, 9] and resolved {1: false, 3: false} yields [1].
    /// </summary>
    private static IReadOnlyList<int> UnresolvedPrerequisites(int? stepId, IReadOnlyList<int> dependsOn, IReadOnlyDictionary<int, bool> resolved)
    {
        if (dependsOn == null || dependsOn.Count == 0)
            return [];
        var unfinished = new List<int>();
        foreach (var prerequisite in dependsOn)
        {
            if (prerequisite != stepId && resolved.TryGetValue(prerequisite, out var done) && !done)
                unfinished.Add(prerequisite);
        }
        return unfinished;
    }

    /// <summary>
    /// The last branch covers NotTheDeclaredKind and names the kind the step declared.
    /// </summary>
    private static string HeldForItsEvidence(string stepText, EvidenceClaim claim)
    {
        return claim.Refusal switch
        {
            EvidenceRefusal.LeftOverFromAnEarlierBatch =>
                $"\"{TruncateText(stepText)}\" held at in_progress: no mutation since the last plan update backs it, "
                + $"and {DescribeEvidence(claim.Refused)} is left over from an earlier batch, and "
                + "this step declares no kind that could claim it. Build the step, then re-send it completed in the same round.",
            EvidenceRefusal.RefusedAsAnotherStepsWork =>
                $"\"{TruncateText(stepText)}\" held at in_progress: the only mutation left, {DescribeEvidence(claim.Refused)}, was refused as another step's work for not being the kind that "
                + "step declares, so it cannot back this one either. Build this step, then re-send it completed.",
            _ =>
                $"\"{TruncateText(stepText)}\" held at in_progress: this step's kind is {claim.DeclaredKind} and the "
                + $"mutation behind it was {DescribeEvidence(claim.Refused)}. Build what the step says, or re-send the "
                + "step with the kind that describes it.",
        };
    }

    /// <summary>
    /// Prefers the feature name in quotes, then the tool name.
    /// </summary>
    private static string DescribeEvidence(PlanMutationEvidence evidence)
    {
        if (!string.IsNullOrWhiteSpace(evidence.FeatureName))
            return "'" + evidence.FeatureName + "'";
        var tool = evidence.ToolName;
        if (!string.IsNullOrWhiteSpace(tool))
            return tool;
        return "something else";
    }

    /// <summary>
    /// A blank entry falls back to the prior step's text, and only an entry with neither is dropped
    /// and counted. Text over 300 characters is shortened, and any change to a prior step's text is
    /// reported as a rewording.
    /// </summary>
    private static bool WithinBounds(IReadOnlyList<PlanStepUpdate> incoming, IReadOnlyDictionary<int, PlanStep> committed, List<string> adjustments, out List<PlanStepUpdate> accepted, out string error)
    {
        accepted = [];
        error = null;
        var texted = new List<PlanStepUpdate>(incoming.Count);
        var blank = 0;
        foreach (var update in incoming)
        {
            var prior = update.Id is int priorId && committed.TryGetValue(priorId, out var found) ? found : null;
            var text = !string.IsNullOrWhiteSpace(update.Text) ? update.Text.Trim() : prior?.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                blank++;
                continue;
            }

            var kept = text;
            if (text.Length > MaxStepTextChars)
            {
                kept = TextTruncation.EllipsizeSingleLine(text, MaxStepTextChars);
                adjustments.Add($"\"{TruncateText(kept)}\" was shortened to {MaxStepTextChars} characters — "
                    + "a step is a short user-facing line, not a paragraph.");
            }
            if (prior != null && !string.Equals(kept, prior.Text, StringComparison.Ordinal))
            {
                adjustments.Add($"\"{TruncateText(prior.Text)}\" was reworded to \"{TruncateText(kept)}\" — "
                    + "the user has already read the old line, so the change is on the record. Reword only to sharpen the same work; new work needs a new step.");
            }
            texted.Add(update with { Text = kept });
        }

        if (blank > 0)
        {
            adjustments.Add($"{blank} step(s) arrived with no text and were dropped — a plan step has to say "
                + "what will be built. Re-send them with text if you meant to add them.");
        }

        // Only a list over 32 steps goes through the cap.
        accepted = texted.Count > MaxSteps ? RefuseNewStepsPastTheCap(texted, committed, adjustments) : texted;
        return true;
    }

    /// <summary>
    /// Existing steps are always kept and new ones fill the remaining room in order. Example: 30
    /// existing steps plus 4 new give room 2, so the first two new steps are added and the last two
    /// refused; since the list is over the cap, at least one new step is always refused here.
    /// </summary>
    private static List<PlanStepUpdate> RefuseNewStepsPastTheCap(List<PlanStepUpdate> texted, IReadOnlyDictionary<int, PlanStep> committed, List<string> adjustments)
    {
        var room = MaxSteps - texted.Count(s => s.Id is int existingId && committed.ContainsKey(existingId));
        var kept = new List<PlanStepUpdate>(texted.Count);
        var refused = new List<string>();
        foreach (var update in texted)
        {
            if (update.Id is int updateId && committed.ContainsKey(updateId))
            {
                kept.Add(update);
                continue;
            }
            if (room > 0)
            {
                kept.Add(update);
                room--;
            }
            else
            {
                refused.Add(TruncateText(update.Text));
            }
        }
        adjustments.Add($"{refused.Count} NEW step(s) were not added — the plan already carries its {MaxSteps}-step maximum and a committed step can never be removed: "
            + string.Join("; ", refused)
            + ". Everything else in this call was applied. Fold that work into the steps you already have, or finish the plan and start a new one for it.");
        return kept;
    }

    /// <summary>
    /// Builds the plan as shown to the model: n is the one-based position, empty optional fields
    /// become null, and a completed plan reports every non-blocked step as completed.
    /// </summary>
    public object ToContextView()
    {
        lock (_gate)
        {
            return new
            {
                goal = string.IsNullOrEmpty(Goal) ? null : Goal,
                mode = SourceMode,
                structured = StructuredAuthoring,
                revision = Revision,
                steps = _steps.Select((s, i) => new
                {
                    id = s.Id,
                    n = i + 1,
                    text = s.Text,
                    status = Completed && s.Status != PlanStepStatus.Blocked ? "completed" : StatusLabel(s.Status),
                    note = string.IsNullOrWhiteSpace(s.Note) ? null : s.Note,
                    reopenedBecause = string.IsNullOrWhiteSpace(s.ReopenedBecause) ? null : s.ReopenedBecause,
                    dependsOn = s.DependsOn.Count > 0 ? s.DependsOn : null,
                    kind = PlanStepKind.TokenOf(s.Kind),
                    spec = s.Spec,
                    builtFeature = string.IsNullOrWhiteSpace(s.BuiltFeatureName) ? null : s.BuiltFeatureName,
                }).ToList(),
            };
        }
    }

    public object ToReceipt(bool includeStepIds, IReadOnlyList<CommittedFeature> committed)
    {
        lock (_gate)
        {
            // EveryStepIsDone takes _gate again, which a C# lock allows on the same thread.
            var done = EveryStepIsDone(committed);
            if (!includeStepIds)
                return new { revision = Revision, done };
            return new { revision = Revision, done, stepIds = _steps.Select(s => s.Id).ToList() };
        }
    }

    public object ToStatusView()
    {
        lock (_gate)
        {
            // AllStepsResolved re-enters the lock the same way.
            return new
            {
                revision = Revision,
                allResolved = AllStepsResolved,
                steps = _steps.Select(s => new
                {
                    id = s.Id,
                    status = Completed && s.Status != PlanStepStatus.Blocked ? "completed" : StatusLabel(s.Status),
                }).ToList(),
            };
        }
    }

    public PlanView ToView()
    {
        lock (_gate)
        {
            // Reports stored statuses as they are, without the completed-plan override the other
            // views apply.
            return new PlanView(Revision, _steps
                .Select(s => new PlanStepView(s.Id, s.Text, s.Status, string.IsNullOrWhiteSpace(s.Note) ? null : s.Note))
                .ToList());
        }
    }

    public PlanSnapshot ToSnapshot()
    {
        lock (_gate)
        {
            // Null when nothing is left to resume. The evidence lists, working step,
            // CompletedInRevision and id counter are not saved; FromSnapshot rebuilds the working
            // step and the id counter from the steps.
            if (Completed || _steps.Count == 0)
                return null;
            return new PlanSnapshot
            {
                Goal = Goal,
                SourceMode = SourceMode,
                StructuredAuthoring = StructuredAuthoring,
                Revision = Revision,
                HighestStepReached = HighestStepReached,
                Steps = _steps.Select(s => new PlanStepSnapshot
                {
                    Id = s.Id,
                    Text = s.Text,
                    Status = StatusLabel(s.Status),
                    Note = s.Note,
                    ReopenedBecause = s.ReopenedBecause,
                    DependsOn = s.DependsOn.Count > 0 ? s.DependsOn.ToList() : null,
                    Spec = s.Spec,
                    Kind = PlanStepKind.TokenOf(s.Kind),
                    BoundMutationId = s.BoundMutationId,
                    BuiltFeatureName = s.BuiltFeatureName,
                    BuiltInDocument = s.BuiltInDocument,
                }).ToList(),
            };
        }
    }

    public static ActivePlanState FromSnapshot(PlanSnapshot snapshot)
    {
        // Returns null for a missing or empty snapshot, and below when no saved step survives.
        if (snapshot == null || snapshot.Steps == null || snapshot.Steps.Count == 0)
            return null;

        var plan = new ActivePlanState(snapshot.Goal, [], snapshot.SourceMode);
        lock (plan._gate)
        {
            foreach (var saved in snapshot.Steps)
            {
                // Steps with blank text or an unknown status label are skipped.
                if (string.IsNullOrWhiteSpace(saved.Text) || !TryParseStatus(saved.Status, out var status))
                    continue;
                // A saved id of 0 or below takes the next free id; the counter is raised past each
                // step kept.
                var stepId = saved.Id > 0 ? saved.Id : plan._nextStepId;
                PlanStepKind.TryRead(saved.Kind, out var kind);
                plan._steps.Add(new PlanStep(stepId, saved.Text, status, saved.Note, saved.DependsOn, saved.Spec, kind)
                {
                    BoundMutationId = saved.BoundMutationId,
                    BuiltFeatureName = saved.BuiltFeatureName,
                    BuiltInDocument = saved.BuiltInDocument,
                    ReopenedBecause = saved.ReopenedBecause,
                });
                plan._nextStepId = Math.Max(plan._nextStepId, stepId + 1);
            }
            if (plan._steps.Count == 0)
                return null;
            plan.StructuredAuthoring = snapshot.StructuredAuthoring;
            plan.Revision = Math.Max(0, snapshot.Revision);
            // Clamped to between 0 and the number of restored steps.
            plan.HighestStepReached = Math.Min(Math.Max(0, snapshot.HighestStepReached), plan._steps.Count);
            // Settled from positions alone, since no declaration is saved.
            plan.SettleWorkingStep(null);
        }
        return plan;
    }

    private static string TruncateText(string text)
    {
        // Cuts to 60 characters for quoting inside messages.
        return TextTruncation.EllipsizeSingleLine(text, StepLabelMaxChars);
    }

    public static string StatusLabel(PlanStepStatus status)
    {
        // Any value other than the three named maps to "pending".
        return status switch
        {
            PlanStepStatus.InProgress => "in_progress",
            PlanStepStatus.Completed => "completed",
            PlanStepStatus.Blocked => "blocked",
            _ => "pending",
        };
    }

    public static bool TryParseStatus(string label, out PlanStepStatus status)
    {
        // Trimmed and case-insensitive; a null or blank label reads as pending and succeeds, while
        // an unknown label yields pending but returns false, which makes FromSnapshot skip that
        // step.
        switch (label?.Trim().ToLowerInvariant())
        {
            case null:
            case "":
            case "pending":
                status = PlanStepStatus.Pending;
                return true;
            case "in_progress":
                status = PlanStepStatus.InProgress;
                return true;
            case "completed":
                status = PlanStepStatus.Completed;
                return true;
            case "blocked":
                status = PlanStepStatus.Blocked;
                return true;
            default:
                status = PlanStepStatus.Pending;
                return false;
        }
    }

    /// <summary>
    /// The four labels the model may send as a step status.
    /// </summary>
    public static readonly string[] ModelSettableStatuses =
    [
        StatusLabel(PlanStepStatus.Pending),
        StatusLabel(PlanStepStatus.InProgress),
        StatusLabel(PlanStepStatus.Completed),
        StatusLabel(PlanStepStatus.Blocked),
    ];

    /// <summary>A mutation waiting to back a completion; carried-over ones survive one more revision.</summary>
    private readonly record struct PendingMutation(PlanMutationEvidence Evidence, bool CarriedOver);

    /// <summary>
    /// Step is null when no step is open; Declared records whether the choice came from a
    /// declaration.
    /// </summary>
    private readonly record struct WorkingStepChoice(PlanStep Step, bool Declared);

    /// <summary>
    /// A null Id marks a new step, and a None Kind means the step named no kind.
    /// </summary>
    public readonly record struct PlanStepUpdate(
        int? Id,
        string Text,
        PlanStepStatus Status,
        string Note,
        IReadOnlyList<int> DependsOn = null,
        PlanStepSpec Spec = null,
        PlanCapability Kind = PlanCapability.None);

    /// <summary>
    /// Claimed is set when a mutation backs the step; Refused, Refusal and DeclaredKind are read
    /// only when Claimed is null.
    /// </summary>
    private readonly record struct EvidenceClaim(
        PlanMutationEvidence? Claimed,
        PlanMutationEvidence Refused,
        EvidenceRefusal Refusal,
        string DeclaredKind)
    {
        public static EvidenceClaim Backed(PlanMutationEvidence evidence) =>
            new(evidence, default, EvidenceRefusal.NotTheDeclaredKind, null);

        public static EvidenceClaim Held(PlanMutationEvidence refused, EvidenceRefusal refusal, string declaredKind = null) =>
            new(null, refused, refusal, declaredKind);
    }

    /// <summary>
    /// Persisted form of a live plan, written by ToSnapshot and read by FromSnapshot.
    /// </summary>
    public sealed class PlanSnapshot
    {
        public bool StructuredAuthoring { get; set; }
        public int Revision { get; set; }
        public int HighestStepReached { get; set; }
        public string Goal { get; set; } = "";
        public string SourceMode { get; set; } = "ask";
        public List<PlanStepSnapshot> Steps { get; set; } = [];
    }

    /// <summary>
    /// Status and Kind are stored as labels and read back through TryParseStatus and
    /// PlanStepKind.TryRead.
    /// </summary>
    public sealed class PlanStepSnapshot
    {
        public int Id { get; set; }
        public string Note { get; set; }
        public string ReopenedBecause { get; set; }
        public List<int> DependsOn { get; set; }
        public PlanStepSpec Spec { get; set; }
        public string Kind { get; set; }
        public string BoundMutationId { get; set; }
        public string BuiltFeatureName { get; set; }
        public string BuiltInDocument { get; set; }
        public string Text { get; set; } = "";
        public string Status { get; set; } = "pending";
    }

    /// <summary>
    /// NotTheDeclaredKind is the switch default in HeldForItsEvidence and also fills the unread
    /// refusal of a backed claim.
    /// </summary>
    private enum EvidenceRefusal
    {
        NotTheDeclaredKind = 0,
        LeftOverFromAnEarlierBatch = 1,
        RefusedAsAnotherStepsWork = 2,
    }
}
