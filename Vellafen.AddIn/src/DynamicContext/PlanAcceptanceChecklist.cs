using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The host's final acceptance rule for a finished build. Every non-empty answer here
/// is handled before the turn can complete.
///
/// This is the only object that turns run evidence into acceptance blockers. Callers
/// provide the facts, or a context that <see cref="RunFacts"/> derives them from; nothing
/// else in the gate re-reads flags or re-infers state. Incomplete planned work, mutation
/// evidence without host-derived verification, unresolved unexecuted model calls, and
/// macros with no verification all stand apart from any text in the model's own voice.
/// </summary>
public static class PlanAcceptanceChecklist
{
    /// <summary>
    /// Summarizes whether the plan is complete and which blockers still hold.
    /// </summary>
    public static Result Evaluate(LoopExecutionContext ctx)
        => Evaluate(RunFacts.Derive(ctx));

    /// <summary>
    /// Whether a mutated build still needs final probe evidence after automation has run.
    /// </summary>
    public static bool NeedsFinalAcceptanceProbeEvidence(LoopExecutionContext ctx)
        => NeedsFinalAcceptanceProbeEvidence(RunFacts.Derive(ctx));

    /// <summary>
    /// Acceptance guidance must cite the evidence requirement this gate enforces;
    /// keeping the predicate here prevents prompt text and runtime behavior from
    /// drifting apart.
    /// </summary>
    internal static bool NeedsFinalAcceptanceProbeEvidence(RunFacts facts)
    {
        // True when a mutation succeeded and either no probe was seen at all or verification is
        // still required.
        return facts.Evidence.HasVerifiableMutationSuccess
            && (!facts.Verification.SawAnyProbe || facts.Verification.Required);
    }

    /// <summary>
    /// Whether host verification is the only thing keeping the turn from being accepted.
    ///
    /// Asks <see cref="Evaluate"/> again with verification treated as pending and no failed
    /// mutation: if everything else then passes, the verification was the only wall.
    /// </summary>
    internal static bool OnlyHostVerificationIsMissing(RunFacts facts)
    {
        // An already-satisfied result is not "only verification missing", so that case answers
        // false.
        if (Evaluate(facts).IsSatisfied)
            return false;

        // Ask about verification alone. If everything else already passes, the read-back was
        // the only wall; otherwise the model still had something of its own to do and the
        // turn-final engine stays in charge.
        return Evaluate(facts with
        {
            Verification = facts.Verification with { State = VerificationState.VerificationPending, AnyRunMutationFailed = false },
        }).IsSatisfied;
    }

    /// <summary>
    /// Whether missing probe evidence is the only thing keeping the turn from being accepted.
    /// </summary>
    internal static bool ProbeEvidenceIsAllThatIsMissing(RunFacts facts)
    {
        // Once any probe has been seen, missing probe evidence cannot be what blocks.
        if (facts.Verification.SawAnyProbe)
            return false;

        return Evaluate(facts with
        {
            Verification = facts.Verification with { SawHierarchyProbe = true, SawStructuralProbe = true },
        }).IsSatisfied;
    }

    /// <summary>
    /// When only VELLAFEN's own read-back is missing, records the read-back disclosure as the
    /// finding the turn ends on instead of blocking it.
    /// </summary>
    internal static bool TryDiscloseReadBackInsteadOfBlocking(LoopExecutionContext ctx)
    {
        RunFacts facts = RunFacts.Derive(ctx);
        if (!ReadBackIsAllThatIsMissing(facts))
            return false;

        Logger.Warn(
            "[Agent] The build is complete and host-verified; only VELLAFEN's own end-of-turn read-back " +
            "is missing, so the turn answers with that disclosure instead of reporting a failure.");
        // The disclosure is recorded as the finding the turn ends on; the caller is told true so
        // it does not block.
        ctx.Ledger.FindingsTheTurnEndedOn.Add(HostFinding.Report(ReadBackDisclosureFor(facts)));
        return true;
    }

    /// <summary>
    /// Whether the only thing left unsatisfied is the read-back of the finished document.
    ///
    /// Holds when the latest mutation was host-verified, or cannot be verified by design,
    /// and nothing else is outstanding: no pending verification, no failed mutation or
    /// rollback, a complete plan, no concept blockers and no calls dropped past the round cap.
    /// </summary>
    internal static bool ReadBackIsAllThatIsMissing(RunFacts facts)
    {
        // Verified success or an indeterminate terminal save both count; any other state is not a
        // read-back window.
        if (facts.Verification.IsVerifiedSuccess
            || TerminalMutationIsUnverifiableByDesign(facts.Verification))
        {
            if (!facts.Verification.Required
                && !facts.Verification.AnyRunMutationFailed
                && !facts.Verification.AnyRollbackFailed
                && facts.Plan.IsComplete)
            {
                // A concept the host judged incomplete still owes work of its own, so this is
                // not a read-back window.
                if (facts.ConceptAcceptance?.Blockers is { Count: > 0 }) return false;

                // Calls dropped past the round cap were never executed; disclosing them as
                // held back would misreport the model's own budget blocker.
                if (facts.Evidence.DroppedPastTheRoundCap is { Count: > 0 }) return false;

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The exact disclosure VELLAFEN writes when it closes on the host's own verification
    /// while the finished document was never re-read.
    /// </summary>
    internal static string ReadBackDisclosureFor(RunFacts facts)
    {
        // Any doc type other than a case-insensitive "Assembly", including null, is called a
        // model.
        string kind = string.Equals(facts.DocType, "Assembly", StringComparison.OrdinalIgnoreCase)
            ? "assembly"
            : "model";
        return
            $"**Not read back** — every change this turn is host-verified and the plan is " +
            $"complete, but VELLAFEN could not re-read the finished {kind} to confirm it. " +
            "Check the tree before relying on it.";
    }

    /// <summary>
    /// Whether an earlier failure is already settled by later success verification.
    ///
    /// A verified mutation is stronger acceptance evidence than the failed tool result that
    /// temporarily required repair.
    /// </summary>
    internal static bool EarlierFailureIsSettled(RunFacts facts)
        => facts.Verification.IsVerifiedSuccess
           && facts.Verification.SawAnyProbe
           && !facts.Verification.AnyRollbackFailed;

    /// <summary>
    /// Whether the latest mutation is a terminal one whose effect the host cannot verify.
    /// </summary>
    /// <remarks>
    /// A save has no in-memory fact to corroborate, so its verification ends up
    /// indeterminate; a turn that stops there is settled rather than lazy.
    /// </remarks>
    internal static bool TerminalMutationIsUnverifiableByDesign(VerificationFacts verification)
        => TerminalMutationIsUnverifiableByDesign(verification.State, verification.TerminalIntent);

    internal static bool TerminalMutationIsUnverifiableByDesign(VerificationState state, MutationIntent intent)
        => state == VerificationState.VerificationIndeterminate && intent == MutationIntent.Terminal;

    /// <summary>
    /// Whether completion is blocked by anything the host cannot settle with a read of its own.
    /// </summary>
    internal static bool SomethingOnlyTheModelCanSettle(RunFacts facts)
        => Evaluate(facts).OnlyTheModelCanSettleThese.Count > 0;

    internal static Result Evaluate(RunFacts facts)
    {
        var blockers = new List<string>();

        // The blockers below whose remedy is a read the host can run on its own. Named here,
        // once, rather than matched on the finished sentence.
        var theHostReadsThese = new List<string>();
        void HostReadable(string blocker)
        {
            blockers.Add(blocker);
            theHostReadsThese.Add(blocker);
        }

        // A run that invoked no native tool and had no macro mutation is accepted with no
        // blockers, before concept blockers are read.
        if (!facts.Evidence.AnyNativeToolInvoked
            && !facts.Evidence.MacroMutatedThisRun)
            return new Result(true, blockers, theHostReadsThese);

        // The concept the part was asked to include is part of the contract: a missing
        // body is not a defect the checks below can see, so unless it is a blocker
        // the turn closes with the model's own text.
        if (facts.ConceptAcceptance is { } concept)
            blockers.AddRange(concept.Blockers);

        if (facts.Evidence.AnyNativeToolInvoked)
        {
            if (!facts.Plan.IsComplete)
            {
                string inclusive = facts.Plan.PrimaryBlocker;
                // The plan's primary blocker comes first when present, so it becomes
                // Result.PrimaryBlocker.
                if (!string.IsNullOrWhiteSpace(inclusive)) blockers.Add(inclusive);
                foreach (string step in facts.Plan.IncompleteSteps)
                    blockers.Add($"Incomplete plan step: {step}");
            }

            // Calls the model wrote while the round cap was already spent: they were
            // recorded and never executed. Stated as its cause, because the round's own
            // preamble has already left the transcript by the time this checklist runs.
            if (facts.Evidence.DroppedPastTheRoundCap is { Count: > 0 } dropped)
            {
                blockers.Add(
                    $"{UnexecutedCalls.Describe(dropped)} Reissue each one before " +
                    "reporting the build finished; a feature nobody built is missing " +
                    "however complete the plan looks.");
            }

            if (facts.Verification.Required)
            {
                HostReadable(
                    "The latest model-changing tool has not been accepted yet: run " +
                    $"{BuildControlLoop.PostMutationVerificationContract.RequirementSentenceFor(facts.DocType)}.");
            }

            // Repair verifies the destination outside its own rollback branch. That external
            // receipt is sufficient; adding the final-probe requirement would leave a valid
            // repair stranded when the model stops after the single trusted re-read.
            bool repairVerified =
                facts.Scope == BuildControlLoop.TaskScope.Repair
                && facts.Evidence.VerifiableMutationSuccessCount == 1
                && facts.Verification.IsVerifiedSuccess;

            // Only blockers passed through HostReadable are remedied by a host read; everything
            // added directly needs the model.
            if (facts.Evidence.HasVerifiableMutationSuccess
                && !facts.Verification.SawAnyProbe
                && !repairVerified)
            {
                HostReadable(
                    "Final acceptance evidence is missing: the completed build needs " +
                    $"{BuildControlLoop.PostMutationVerificationContract.RequirementSentenceFor(facts.DocType)} " +
                    "before reporting success.");
            }

            // The failure is named by its arguments rather than a count beside them.
            if (facts.Verification.AnyRunMutationFailed)
            {
                // Without named failures the sentence just omits the parentheses.
                string named = facts.Verification.FailedMutations is { Count: > 0 } which
                    ? $" ({string.Join("; ", which)})"
                    : "";
                blockers.Add(
                    $"A mutation this run made is recorded as FAILED{named}. Execution success " +
                    "or positive prose cannot complete the plan while a change is known to " +
                    "have gone wrong. Re-issue that one call correctly, or delete what it " +
                    "left behind, then verify.");
            }

            // A mate that lands can still place parts wrongly; only an interference read
            // says whether mated components occupy the same space.
            if (facts.Assembly is { MatedThisRun: true } assembly)
            {
                // The mated branch checks InterferenceWasRead before Interferes, so a stale
                // Interferes is never read when interference was not checked.
                if (!assembly.InterferenceWasRead)
                {
                    blockers.Add(
                        $"This run mated components {assembly.MateSuccessCount} time(s) and " +
                        "never read interference. A mate that lands still places parts wrongly — " +
                        "check_interference is the only reading that says whether they occupy the " +
                        "same space. Run it before reporting the assembly built.");
                }
                else if (assembly.Interferes)
                {
                    blockers.Add(
                        $"check_interference reports {assembly.InterferenceCount} interference(s): " +
                        "components this run mated are overlapping solid geometry. Fix the mates " +
                        "that put them there, then read interference again. An assembly whose " +
                        "parts intersect is not built.");
                }
            }

            if (facts.Evidence.HasVerifiableMutationSuccess
                && !facts.Verification.IsVerifiedSuccess
                && facts.Verification.State != VerificationState.VerificationPending
                && !TerminalMutationIsUnverifiableByDesign(facts.Verification))
            {
                blockers.Add(
                    "The latest mutation has no host-verified receipt. Execution success " +
                    "or positive prose cannot complete the plan while verification is failed or indeterminate.");
            }
        }

        // Runs for macro mutation whether or not native tools ran, so a run with both can carry
        // this and the final-probe blocker together.
        if (facts.Evidence.MacroMutatedThisRun && !facts.Verification.SawAnyProbe)
        {
            HostReadable(
                "Macro-built changes are unverified: run " +
                $"{BuildControlLoop.PostMutationVerificationContract.RequirementSentenceFor(facts.DocType)} " +
                "before reporting success.");
        }

        // Satisfied means exactly no blockers; host-readable ones count just like the rest.
        return new Result(blockers.Count == 0, blockers, theHostReadsThese);
    }

    /// <summary>Immutable result of applying run facts to the final-answer acceptance rule.</summary>
    public sealed record Result(
        bool IsSatisfied,
        IReadOnlyList<string> Blockers,
        IReadOnlyList<string> TheHostReadsThese)
    {
        /// <summary>
        /// The first blocker added wins: concept blockers come before plan blockers.
        /// </summary>
        public string PrimaryBlocker => Blockers.Count == 0 ? "" : Blockers[0];

        /// <summary>
        /// The unmet work the host can NOT do — what still needs the model to act.
        ///
        /// Derived rather than stored, so it cannot drift from <see cref="Blockers"/>: what
        /// remains after removing the blockers whose remedy is a read.
        /// </summary>
        public IReadOnlyList<string> OnlyTheModelCanSettleThese =>
            Blockers
                .Where(blocker =>
                    !TheHostReadsThese.Contains(blocker, StringComparer.Ordinal))
                .ToList();
    }
}
