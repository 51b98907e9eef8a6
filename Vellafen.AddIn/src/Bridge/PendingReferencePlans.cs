using System.Linq;
using Vellafen.AddIn.Core.Drawings;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>The Add Anyway a held plan is still owed should the user choose it.</summary>
internal sealed record AddableAnyway(IReadOnlySet<string> Drawings, string? MadeStandardId);

/// <summary>
/// A held picking plan joined to the Add Anyway its refusals owe, when they refused anything.
/// </summary>
internal sealed record HeldReferencePlan(ReferencePickPlan Plan, Dictionary<string, string> AttachmentIds)
{
    public AddableAnyway? Anyway { get; init; }

    /// <summary>What the parked turn commits: the held plan, with the Add Anyway offer the held plan owes, when it owes one.</summary>
    public ReferenceCommit? CommitFor(ReferenceCommitRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A request must keep exactly when an Add Anyway is owed; any mismatch commits nothing.
        if (request.Terms.Keep != (Anyway is not null))
            return null;
        ReferenceCommit? commit = Plan.Commit(request.Answers, request.NewStandardName);
        // The Add Anyway only decorates a commit that exists; a failed Plan.Commit stays null.
        return Anyway is { } anyway ? commit?.AddedAnyway(anyway.Drawings, anyway.MadeStandardId) : commit;
    }
}

/// <summary>
/// The plan the panel is holding out for a timed-out build: the picks and the pre-created handles against which the user's answers
/// were made. Scoped holding out means the answers refer to handles the build can recover, so when the build returns there is one
/// commit instead of a re-pick.
/// </summary>
internal sealed class PendingReferencePlan
{
    private readonly object _gate = new();
    private HeldReferencePlan? _held;

    public void Hold(ReferencePickPlan plan, Dictionary<string, string> attachmentIds)
    {
        // Holding replaces any plan already held, including one carrying an Add Anyway.
        lock (_gate)
            _held = new HeldReferencePlan(plan, attachmentIds);
    }

    /// <summary>Covers the refusals the held plan is still asking about with the Add Anyway that now rides the held plan, when the plan refused anything at all.</summary>
    public void HoldToAddAnyway(HeldReferencePlan answered, IReadOnlyList<CommittedPick> committed)
    {
        ArgumentNullException.ThrowIfNull(answered);
        ArgumentNullException.ThrowIfNull(committed);
        // Refused drawing names are compared without regard to case, so the same drawing refused
        // by two picks counts once.
        HashSet<string> addable = committed
            .SelectMany(static pick => pick.RefusedAsUnusable)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With nothing refused there is no Add Anyway to owe, so nothing is held.
        if (addable.Count == 0)
            return;
        // Only the first non-null standard id among the picks is kept.
        string? madeStandardId = committed.Select(static pick => pick.MadeStandardId).OfType<string>().FirstOrDefault();
        lock (_gate)
            _held ??= answered with { Anyway = new AddableAnyway(addable.ToReadOnlySet(), madeStandardId) };
    }

    public HeldReferencePlan? Take(string planId, DrawingArtifactScope scope)
    {
        lock (_gate)
        {
            HeldReferencePlan? pending = _held;
            // A plan id or scope mismatch leaves the held plan in place for its own build.
            if (pending is null || pending.Plan.PlanId != planId || pending.Plan.Scope != scope)
                return null;
            // Clearing inside the lock makes the take single-use, so two callers cannot both get
            // the plan.
            _held = null;
            return pending;
        }
    }

    public void Forget()
    {
        lock (_gate)
            _held = null;
    }
}

/// <summary>The typing held out for a timed-out build: the settlement, and the plan to resume once the build returns.</summary>
internal sealed record HeldTypeSettlement(ReferenceTypeSettlement Settlement)
{
    /// <summary>The typed answers behind the questions the panel is putting; present only once those questions are held out.</summary>
    public IReadOnlyList<TypedPick>? Typed { get; init; }
    public ReferencePickPlan? Plan { get; init; }
}

/// <summary>
/// The typing a timed-out drawing build left with the panel, holding the resume for as long as the build has yet to return.
/// </summary>
internal sealed class PendingTypeSettlement
{
    private readonly object _gate = new();
    private HeldTypeSettlement? _held;

    public void Hold(ReferenceTypeSettlement settlement)
    {
        ArgumentNullException.ThrowIfNull(settlement);
        lock (_gate)
            _held = new HeldTypeSettlement(settlement);
    }

    /// <summary>Holds the typed answers back while their settlement's questions are promoted, to get the same answers back once they are.</summary>
    public void HoldPlan(HeldTypeSettlement answered, IReadOnlyList<TypedPick> typed, ReferencePickPlan plan)
    {
        ArgumentNullException.ThrowIfNull(answered);
        // Unlike Hold, this always overwrites, moving the held settlement from the question step
        // to the plan step.
        lock (_gate)
            _held = answered with { Typed = typed, Plan = plan };
    }

    /// <summary>The held settlement, when it was still putting its questions - never over one whose build has already returned.</summary>
    public HeldTypeSettlement? TakeQuestions(string planId, DrawingArtifactScope scope) => Take(planId, scope, static held => held.Plan is null);

    /// <summary>The held plan, when its questions are answered and only its build is left.</summary>
    public HeldTypeSettlement? TakePlan(string planId, DrawingArtifactScope scope) => Take(planId, scope, static held => held.Plan is not null);

    private HeldTypeSettlement? Take(string planId, DrawingArtifactScope scope, Func<HeldTypeSettlement, bool> atStep)
    {
        lock (_gate)
        {
            HeldTypeSettlement? pending = _held;
            // The step check stops a question-stage take from claiming a settlement whose plan is
            // already set, and the reverse.
            if (pending is null || pending.Settlement.PlanId != planId || pending.Settlement.Scope != scope || !atStep(pending))
                return null;
            _held = null;
            return pending;
        }
    }
}
