/*
 * Decides whether a run's plan may be reported finished. Evaluate reads the structured plan from
 * the loop context and counts a step as completed only when it is checked off and any mutation
 * receipt bound to it can back it. Outstanding steps are split into those still to do and those a
 * committed feature already satisfies while they are still pending or in progress, and both lists
 * go into PlanCompletionStatus. The remaining helpers give the working step's 1-based position and
 * read tool success counts from the ledger.
 */
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

public static partial class PlanStepCompletionEvaluator
{
    /// <summary>
    /// Matches WorkingStepId against each step's Id and returns the 1-based position, so the third
    /// step gives Index 3. Returns null when nothing matches, including for an empty step list.
    /// </summary>
    internal static ActiveBuildStep? WorkingStepOf(ActivePlanState plan)
    {
        var steps = plan.Steps;
        var working = plan.WorkingStepId;
        for (var i = 0; i < steps.Count; i++)
        {
            if (steps[i].Id == working)
                return new ActiveBuildStep(i + 1, steps[i].Text);
        }

        return null;
    }

    public static PlanCompletionStatus Evaluate(LoopExecutionContext ctx)
    {
        var structured = ctx.StructuredPlan;
        // Without structured authoring nothing is checked per step: flat step records give
        // Untracked, and no records give Complete(0).
        if (structured is not { StructuredAuthoring: true })
        {
            // An untracked plan reports itself as complete — finished answers still settle.
            return ctx.PlanSteps.Count > 0 ? PlanCompletionStatus.Untracked(ctx.PlanSteps.Count) : PlanCompletionStatus.Complete(0);
        }

        var steps = structured.Steps;
        var committed = ctx.Ledger.CommittedFeaturesThisRun;
        // A checked-off step whose bound receipt cannot back it does not count as completed.
        var completed = steps.Count(s => s.Status == PlanStepStatus.Completed && !MutationBehindStepFailed(ctx, s));
        // The Count > 0 guard stops an empty structured plan from finishing here, since 0 == 0
        // would otherwise count as complete.
        if (steps.Count > 0 && completed == steps.Count)
            return PlanCompletionStatus.Complete(steps.Count);

        var outstanding = steps
            .Select((s, i) => (s, i))
            .Where(p => p.s.Status is not PlanStepStatus.Completed || MutationBehindStepFailed(ctx, p.s))
            .ToList();
        // The `or` applies only inside the pattern, so this requires Pending or InProgress and
        // also StepIsDone against the committed features.
        bool IsBuiltButNotCheckedOff(PlanStep step)
            => step.Status is PlanStepStatus.Pending or PlanStepStatus.InProgress && structured.StepIsDone(step, committed);
        var incomplete = outstanding.Where(p => !IsBuiltButNotCheckedOff(p.s))
            .Select(p => DescribeOutstandingStep(ctx, p.s, p.i))
            .ToList();
        // For example, a pending third step that StepIsDone reports as satisfied becomes "3.
        // <text>" here rather than in the incomplete list.
        var builtButNotCheckedOff = outstanding.Where(p => IsBuiltButNotCheckedOff(p.s))
            .Select(p => $"{p.i + 1}. {p.s.Text}")
            .ToList();
        var lieBlocked = steps.Any(s => s.Status == PlanStepStatus.Completed && MutationBehindStepFailed(ctx, s));
        // An unheld receipt or a blocked step keeps the plan incomplete even when every step is
        // done; otherwise Complete still carries the built-but-not-checked-off list.
        if (!lieBlocked && !structured.HasBlockedStep && structured.EveryStepIsDone(committed))
            return PlanCompletionStatus.Complete(steps.Count) with { BuiltButNotCheckedOff = builtButNotCheckedOff };

        // Blocker messages are ranked: an unheld receipt first, then blocked steps, then plain
        // unfinished work.
        var blocker = lieBlocked
            ? "A step is checked off against a mutation the host could not confirm — rebuild it or mark it blocked with a note."
            : structured.HasBlockedStep
                ? "Plan has blocked step(s) — report the blockers honestly instead of claiming success."
                : "Plan steps are still unfinished in your update_plan state — execute them (or mark them blocked with a note), then update the plan.";
        return PlanCompletionStatus.Incomplete(completed, incomplete, blocker, builtButNotCheckedOff);
    }

    private static bool MutationBehindStepFailed(LoopExecutionContext ctx, PlanStep step)
        => UnheldReceiptBehindStep(ctx, step) is not null;

    /// <summary>
    /// Returns a receipt only when the step has a non-empty bound id, the gate holds a receipt for
    /// that id, and that receipt cannot back a step; otherwise returns null.
    /// </summary>
    private static MutationReceipt? UnheldReceiptBehindStep(LoopExecutionContext ctx, PlanStep step)
    {
        var id = step.BoundMutationId;
        if (id is not { Length: > 0 } ||
            !ctx.Gate.RunMutationReceipts.TryGetValue(id, out var receipt) ||
            ReceiptCanBackAStep(receipt))
        {
            return null;
        }

        return receipt;
    }

    /// <summary>
    /// A receipt backs a step if it verified as a success, needs no verification or has none
    /// available, or the checklist treats its intent as unverifiable by design.
    /// </summary>
    internal static bool ReceiptCanBackAStep(MutationReceipt receipt)
        => receipt.VerifiedSuccess ||
            receipt.Verification.State is VerificationState.NotRequired or VerificationState.Unavailable ||
            PlanAcceptanceChecklist.TerminalMutationIsUnverifiableByDesign(receipt.Verification.State, receipt.Intent);

    private static string DescribeOutstandingStep(LoopExecutionContext ctx, PlanStep step, int index)
    {
        if (step.Status == PlanStepStatus.Blocked)
            return $"{index + 1}. {step.Text} — BLOCKED: {step.Note}";
        if (step.Status == PlanStepStatus.Completed)
        {
            var receipt = UnheldReceiptBehindStep(ctx, step);
            if (receipt is not null)
                return $"{index + 1}. {step.Text} — {DescribeReceiptShortfall(receipt)}";
        }

        return $"{index + 1}. {step.Text}";
    }

    private static string DescribeReceiptShortfall(MutationReceipt receipt)
        => receipt.Verification.State == VerificationState.VerificationFailed
            ? "checked off, but the change behind it broke something downstream: " + receipt.Verification.Summary
            : "checked off, but the change behind it did not hold in the model";

    /// <summary>
    /// Prefers a positive count from NativeToolSuccessCounts. If there is none, a tool seen in
    /// SucceededNativeToolsThisLoop counts as 1. For example, a stored 0 plus membership in that
    /// set gives 1.
    /// </summary>
    internal static int SuccessCount(LoopExecutionContext ctx, string toolName)
        => ctx.Ledger.NativeToolSuccessCounts.TryGetValue(toolName, out var count) && count > 0
            ? count
            : ctx.Ledger.SucceededNativeToolsThisLoop.Contains(toolName) ? 1 : 0;

    /// <summary>
    /// Takes the larger total, not the sum. With HolesCreatedThisLoop 2, one wizard success and no
    /// bolt-circle success, the result is 2.
    /// </summary>
    internal static int HoleCredits(LoopExecutionContext ctx)
    {
        var fromCounts = SuccessCount(ctx, "create_hole_wizard") +
                         SuccessCount(ctx, "create_bolt_circle");
        return Math.Max(ctx.Ledger.HolesCreatedThisLoop, fromCounts);
    }

    public sealed record PlanCompletionStatus(
        bool IsComplete,
        int CompletedStepCount,
        IReadOnlyList<string> IncompleteSteps,
        string? PrimaryBlocker,
        bool StepsAreTracked = true,
        IReadOnlyList<string>? BuiltButNotCheckedOff = null)
    {
        public static PlanCompletionStatus Complete(int stepCount) =>
            new(true, stepCount, Array.Empty<string>(), null);

        /// <summary>A plan with no step records: nothing to track against, so it never blocks completion.</summary>
        public static PlanCompletionStatus Untracked(int stepCount) =>
            new(true, stepCount, Array.Empty<string>(), null, StepsAreTracked: false);

        public static PlanCompletionStatus Incomplete(
            int completedStepCount,
            IReadOnlyList<string> incompleteSteps,
            string primaryBlocker,
            IReadOnlyList<string>? builtButNotCheckedOff = null) =>
            new(false, completedStepCount, incompleteSteps, primaryBlocker, BuiltButNotCheckedOff: builtButNotCheckedOff);
    }

    public sealed record ActiveBuildStep(int Index, string StepText);
}
