using Vellafen.FeatureEngine.Operations.HoleWizard;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Slice B/E: engine facts only (no host references). Durable run state + continuation prompts.
/// </summary>
public static class AgentRunOrchestrator
{
    private const int MaxBuildRevertChurn = 3;
    private const int MaxBuildRevertChurnHardStop = 6;

    // One definition of the batching rule, so every instruction that states it reads the same.
    internal const string SendEveryKnownCallInOneRound =
        "Send every call whose inputs you already know in ONE round — a round " +
        "costs seconds, a tool call inside it costs milliseconds.";

    /// <summary>
    /// At this many steps the per-step checklist stops earning its tokens.
    /// </summary>
    internal const int StepsBeforeTheListBecomesACount = 3;

    /// <summary>
    /// Whether a turn's policy grants the scope planning hints are written for.
    /// </summary>
    public static bool ProvidesMultiStepPlanningHints(TurnExecutionPolicy? policy)
        => policy?.CanMutate == true;

    /// <summary>
    /// True only when this turn is a bounded single-tool mutation — safe to finish without
    /// another model round. Never uses user prose.
    /// </summary>
    public static bool MayCompleteAfterNativeToolSuccess(LoopExecutionContext ctx)
        => MayCompleteAfterNativeToolSuccess(ctx, RunFacts.Derive(ctx));

    // Each clause below is a fact, not a comparison. `MutationVerification.IsVerifiedSuccess` is the
    // conjunction of: verify did not fail, the run did read back, and nothing failed after that read-back.
    internal static bool MayCompleteAfterNativeToolSuccess(LoopExecutionContext ctx, RunFacts facts)
        => ScopeIsOneStep(facts)
           && !IsIterativeTrimTool(ctx.Ledger.LastNativeFeatureEngineToolName)
           && !AgentTurnScopePolicy.IsSketchTool(ctx.Ledger.LastNativeFeatureEngineToolName)
           && ctx.Step.CapturedMacroEmit is null
           && !facts.Verification.Required
           && facts.Verification.IsVerifiedSuccess
           && facts.Plan.IsComplete
           && PlanAcceptanceChecklist.Evaluate(facts).IsSatisfied
           && HoleCreateCardinalitySatisfied(ctx);

    // The same bar as MayCompleteAfterNativeToolSuccess, plus either a single declared step, or an
    // action turn with no declared step where every change the turn made passed the host's
    // expected-vs-measured verification.
    public static bool MayHostEmitAfterNativeToolSuccess(LoopExecutionContext ctx)
        => MayHostEmitAfterNativeToolSuccess(ctx, RunFacts.Derive(ctx));

    /// <summary>
    /// StepCount == 0 only passes for an Action turn whose mutations all carry host verification,
    /// so a turn with no declared step cannot finish on the model's word alone.
    /// </summary>
    internal static bool MayHostEmitAfterNativeToolSuccess(LoopExecutionContext ctx, RunFacts facts)
        => MayCompleteAfterNativeToolSuccess(ctx, facts)
           && (facts.Plan.StepCount == 1 ||
               (facts.Scope == AgentTurnScope.Action
                && facts.Plan.StepCount == 0
                && EveryChangeTheTurnMadeIsHostVerified(ctx)));

    /// <summary>
    /// A receipt count below the number of mutating calls in the last batch means at least one call
    /// left no receipt, so the turn is not treated as fully verified.
    /// </summary>
    private static bool EveryChangeTheTurnMadeIsHostVerified(LoopExecutionContext ctx)
        => BuildControlLoop.AllMutationsHostVerified(ctx)
           && ctx.Gate.RunMutationReceipts.Count >= ctx.MutatingCallsInLastToolBatch
           && !AssemblyConstraintGate.AssemblyIsUnconstrained(ctx);

    /// <summary>
    /// false when the turn's most recent atomic hole create has not satisfied the requested
    /// hole count.
    /// </summary>
    /// <remarks>
    /// This is the one place every completion path asks, so a new atomic hole create cannot
    /// forget the gate by copying a scope's check. true for every other tool.
    /// </remarks>
    internal static bool HoleCreateCardinalitySatisfied(LoopExecutionContext ctx)
    {
        // Every tool other than an atomic hole create passes this gate, so it only narrows the
        // completion paths for hole creates.
        if (!HoleActionTurnClassifier.IsAtomicHoleCreateTool(ctx.Ledger.LastNativeFeatureEngineToolName))
            return true;

        // Requested count, landed count and result JSON are all read from the ledger's most recent
        // native call. A hole create followed by any other tool is no longer checked here.
        return HolePlacementCardinality.AtomicCreateCardinalitySatisfied(
            ctx.Ledger.LastNativeFeatureEngineToolName,
            ctx.Ledger.LastHoleCreateRequestedCount,
            ctx.Ledger.LastHoleCreateLandedCount,
            ctx.Ledger.LastNativeFeatureEngineResultJson);
    }

    // A one-step action turn, whether the model declared its step or not. No plan arrives as
    // StepCount == 0.
    private static bool ScopeIsOneStep(RunFacts facts)
        => facts.Plan.StepCount == 1 ||
           (facts.Plan.StepCount == 0 && facts.Scope == AgentTurnScope.Action);

    private static bool IsIterativeTrimTool(string? toolName)
        => string.Equals(toolName, "sketch_trim_power", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(toolName, "sketch_trim_corner", StringComparison.OrdinalIgnoreCase);

    public static bool RequiresMultiStepExecution(LoopExecutionContext ctx)
        => RequiresMultiStepExecution(ctx, RunFacts.Derive(ctx));

    /// <summary>
    /// Any mutation evidence or any declared step moves the run into multi-step handling. The
    /// bounded single-tool case is then subtracted out, so one verified one-step edit still
    /// finishes directly.
    /// </summary>
    internal static bool RequiresMultiStepExecution(LoopExecutionContext ctx, RunFacts facts)
        => (facts.Evidence.HasCommittedBuildMutation ||
            facts.Evidence.MacroMutatedThisRun ||
            facts.Evidence.HasVerifiableMutationSuccess ||
            facts.Plan.StepCount > 0)
           && !MayCompleteAfterNativeToolSuccess(ctx, facts);

    public static bool MayAcceptPlanCompletion(LoopExecutionContext ctx)
    {
        var facts = RunFacts.Derive(ctx);
        // The hole-count gate runs before the multi-step test, so a short hole create is refused
        // even on a run that would otherwise need no plan check.
        if (!HoleCreateCardinalitySatisfied(ctx))
            return false;
        if (!RequiresMultiStepExecution(ctx, facts))
            return true;

        // With no native tool invoked there are no measured facts to check against, so plan
        // resolution alone decides. Once a tool ran, the acceptance checklist decides instead.
        return !facts.Evidence.AnyNativeToolInvoked
            ? facts.Plan.AllStepsResolved
            : PlanAcceptanceChecklist.Evaluate(facts).IsSatisfied;
    }

    public static bool RunHasCompletedRealWork(LoopExecutionContext ctx)
        => BuildControlLoop.HasVerifiedReceipt(ctx) && MayAcceptPlanCompletion(ctx);

    /// <summary>
    /// A blocked step only counts for a structured plan. A failed last native mutation counts on
    /// its own.
    /// </summary>
    internal static bool IsHonestFailureSignal(LoopExecutionContext ctx)
    {
        var plan = ctx.StructuredPlan;
        return (plan is not null && plan.StructuredAuthoring && plan.HasBlockedStep)
               || ctx.Gate.LastNativeMutationFailed;
    }

    // A clean verification pass is not the turn's acceptance: a measured acceptance failure counts on its own.
    internal static bool HasMeasuredAcceptanceFailure(LoopExecutionContext ctx)
        => RunFacts.Derive(ctx).ConceptAcceptance is { Failures.Count: > 0 };

    public static string BuildPreconditionRecoveryNudge(LoopExecutionContext ctx)
    {
        // The "Tool error" line and its newline are left out entirely when the result carries no
        // non-blank userFacingMessage.
        var toolError = TryExtractNativeUserFacingMessage(ctx.Ledger.LastNativeFeatureEngineResultJson, out var message)
            ? $"Tool error: {message}\n"
            : string.Empty;
        return AgentPromptLibrary.NudgePreconditionRecovery.Render(("toolError", toolError));
    }

    public static string BuildUndoChurnAnswerNudge(LoopExecutionContext ctx)
        => AgentPromptLibrary.NudgeUndoChurn.Render(("count", ctx.Ledger.RevertOrDeleteCountThisLoop));

    /// <summary>
    /// Any parse failure, missing property or non-string value yields false with message set to "",
    /// so callers never see a null.
    /// </summary>
    private static bool TryExtractNativeUserFacingMessage(string? resultJson, out string message)
    {
        message = "";
        if (string.IsNullOrWhiteSpace(resultJson))
            return false;
        try
        {
            using var document = JsonDocument.Parse(resultJson);
            if (document.RootElement.TryGetProperty("userFacingMessage", out var messageEl)
                && messageEl.ValueKind == JsonValueKind.String)
            {
                var text = messageEl.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    message = text.Trim();
                    return true;
                }
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }

    /// <summary>
    /// This needs both an undo tool last and a revert count of at least 6. The softer nudge in
    /// BuildContinuationNudge starts at 3, so the count runs from 3 to 5 before the stop.
    /// </summary>
    public static bool ShouldHardStopUndoChurn(LoopExecutionContext ctx, string? lastToolName)
        => CommittedFeatureLedger.IsUndoTool(lastToolName) &&
           ctx.Ledger.RevertOrDeleteCountThisLoop >= MaxBuildRevertChurnHardStop;

    public static string BuildUndoChurnExitSummary()
        => AgentPromptLibrary.UndoChurnExitSummary.Text;

    public static string BuildContinuationNudge(LoopExecutionContext ctx)
    {
        var advance = BuildAdvanceInstruction(ctx);
        var justUndid = CommittedFeatureLedger.IsUndoTool(ctx.Ledger.LastNativeFeatureEngineToolName);
        var justSketched = string.Equals(
            ctx.Ledger.LastNativeFeatureEngineToolName,
            "create_sketch",
            StringComparison.OrdinalIgnoreCase);
        var justTrimmed = IsIterativeTrimTool(ctx.Ledger.LastNativeFeatureEngineToolName);
        var sketchName = justSketched
            ? TryExtractResultFeatureName(ctx.Ledger.LastNativeFeatureEngineResultJson)
            : null;

        // The undo-churn branch is checked before the trim and sketch branches, so repeated
        // reverts take priority over every other continuation.
        if (justUndid && ctx.Ledger.RevertOrDeleteCountThisLoop >= MaxBuildRevertChurn)
        {
            return WithRemainingPlanSteps(
                AgentPromptLibrary.ContinueAfterUndoChurn.Render(
                    ("count", ctx.Ledger.RevertOrDeleteCountThisLoop),
                    ("advance", advance)),
                ctx);
        }

        if (justTrimmed)
        {
            return WithRemainingPlanSteps(
                AgentPromptLibrary.ContinueAfterTrim.Render(("advance", advance)),
                ctx);
        }

        if (justSketched)
        {
            return WithRemainingPlanSteps(
                AgentPromptLibrary.ContinueAfterSketch.Render(
                    ("sketch", string.IsNullOrWhiteSpace(sketchName) ? "the sketch you just created" : $"'{sketchName}'"),
                    ("advance", advance)),
                ctx);
        }

        // An Action turn with no plan gets the single-action nudge, which carries no advance line
        // and no appended findings or plan listing.
        if (ctx.Scope == AgentTurnScope.Action && ctx.PlanSteps.Count == 0)
            return BuildSingleActionContinuationNudge(ctx);

        // Named before the two instructions below: the step these would advance to is the one
        // whose change just did not land.
        return WithRemainingPlanSteps(
            TheRoundFellShort(ctx, advance)
            ?? (ctx.Gate.PostMutationVerificationRequired || !BuildControlLoop.HasVerifiedReceipt(ctx)
                ? AgentPromptLibrary.ContinueUnverified.Render(
                    ("verify", BuildControlLoop.PostMutationVerificationContract.VerifyBeforeNextMutationFor(ctx.DocType)),
                    ("advance", advance))
                : AgentPromptLibrary.ContinueVerified.Render(("advance", advance))),
            ctx);
    }

    // The changes of the last round that did not land, named ahead of any advance, or null when all landed.
    private static string? TheRoundFellShort(LoopExecutionContext ctx, string advanceInstruction)
    {
        // Null and empty are both treated as "every change landed".
        var missed = ctx.Step.ChangesThatDidNotLand;
        if (missed is null || missed.Count <= 0)
            return null;

        return AgentPromptLibrary.ContinueNotEveryChangeLanded.Render(
                ("changes", string.Join("; ", missed)),
                ("advance", advanceInstruction))
            .Trim();
    }

    // A single action turn is asked to verify after its mutation in one batch.
    internal static string BuildSingleActionContinuationNudge(LoopExecutionContext ctx)
    {
        // An empty advance is passed because a single action turn has no next step to advance to.
        var roundShort = TheRoundFellShort(ctx, advanceInstruction: string.Empty);
        if (roundShort is not null)
            return roundShort;

        // A required verification goes first, since until it passes the receipt checks below have
        // nothing to read.
        if (ctx.Gate.PostMutationVerificationRequired)
        {
            return AgentPromptLibrary.ContinueActionVerify.Render(
                ("verify", BuildControlLoop.PostMutationVerificationContract.VerifyInOneBatchFor(ctx.DocType)));
        }

        // A hole create that passed verification has proven its operation applied, not that
        // every requested hole landed. Runs ahead of the generic proof line below.
        if (!HoleCreateCardinalitySatisfied(ctx)
            && HoleActionTurnClassifier.IsAtomicHoleCreateTool(ctx.Ledger.LastNativeFeatureEngineToolName))
        {
            return AgentPromptLibrary.ContinueActionHoleCardinality.Text;
        }

        if (BuildControlLoop.HasVerifiedReceipt(ctx))
            return AgentPromptLibrary.ContinueActionVerified.Text;

        // The receipt summary is prefixed with a space only when it is non-blank, so the template
        // gets "" otherwise.
        var receipt = BuildControlLoop.CurrentVerificationReceipt(ctx);
        return AgentPromptLibrary.ContinueActionUnconfirmed.Render(
            ("summary", string.IsNullOrWhiteSpace(receipt?.Summary) ? "" : $" {receipt.Summary.Trim()}"));
    }

    private static string BuildAdvanceInstruction(LoopExecutionContext ctx)
        => BuildAdvanceInstruction(
            ctx.PlanSteps,
            PlanStepCompletionEvaluator.Evaluate(ctx).IncompleteSteps,
            ctx.StructuredPlan?.StructuredAuthoring == true,
            RunFacts.Derive(ctx).Plan.WorkingStep);

    internal static string BuildAdvanceInstruction(
        IReadOnlyList<string> planSteps,
        IReadOnlyList<string> incompleteSteps,
        bool planCompletionIsTracked,
        PlanStepCompletionEvaluator.ActiveBuildStep? nextStep = null)
    {
        // With no plan steps this branch wins even when incompleteSteps is non-empty.
        if (planSteps.Count == 0)
        {
            // Both batch rules are stated at the point the model is about to spend a round, so
            // asking for a plan does not cost a round of its own.
            return "You have not committed a plan yet. Emit update_plan (the remaining work as ONE " +
                   "array of steps) in the SAME batch as your next model-changing call — do not spend " +
                   $"a round on it alone, and do not stop to plan before acting. {SendEveryKnownCallInOneRound}";
        }

        // An untracked plan is never treated as finished, so the model is told to carry on even
        // when incompleteSteps is empty.
        if (!planCompletionIsTracked || incompleteSteps.Count > 0)
        {
            if (nextStep is not null)
            {
                return $"Carry on at step {nextStep.Index} of your plan: {nextStep.StepText}, and the later steps " +
                       $"with it. {SendEveryKnownCallInOneRound} Mark each step completed in the same round as the " +
                       "work that finished it.";
            }
            return $"Carry on with the remaining steps. {SendEveryKnownCallInOneRound}";
        }

        // This is reached only when completion is tracked and no step is incomplete.
        return "Every step of your plan is done, so there is no next step — finish with " +
               "[ANSWER]. Open it with what the PART now is, in CAD words. The host already shows the " +
               "user that the turn ran and that it verified, so restating that spends the one sentence " +
               "they read on their own screen.";
    }

    // Blocking interference findings reach the model at the round it acts in, not in its
    // final sentence. Appended to the message the loop carries on with, so it rides into
    // the continuation prompt for the next round.
    private static string WithBlockingFinding(string message, LoopExecutionContext ctx)
    {
        var work = InterferenceFinding.OutstandingWorkFor(ctx);
        if (work is null)
            return message;

        var sb = new System.Text.StringBuilder(message.TrimEnd());
        sb.Append('\n').Append('\n');
        sb.Append(work);
        return sb.ToString();
    }

    private static string WithMeasuredAcceptance(string message, LoopExecutionContext ctx)
    {
        if (ctx.ConceptCriteria.Count == 0)
            return message;

        var report = RunFacts.Derive(ctx).ConceptAcceptance;
        if (report is null)
            return message;

        var findings = report.Blockers.Concat(report.ContradictionNotes).ToList();
        if (findings.Count == 0)
            return message;

        var sb = new System.Text.StringBuilder(message.TrimEnd());
        sb.Append('\n').Append('\n');
        sb.Append("MEASURED AGAINST THE ACCEPTANCE CRITERIA SO FAR — fix these while you still have steps left, not at the end:").Append('\n');
        foreach (var finding in findings.Distinct())
            sb.Append("- ").Append(finding).Append('\n');
        return sb.ToString().TrimEnd();
    }

    private static string WithRemainingPlanSteps(string message, LoopExecutionContext ctx)
    {
        // Acceptance findings go in first and the blocking finding after them, so interference
        // work ends up last in the message.
        message = WithBlockingFinding(WithMeasuredAcceptance(message, ctx), ctx);
        if (ctx.PlanSteps.Count == 0)
            return message.Trim();

        var completion = PlanStepCompletionEvaluator.Evaluate(ctx);
        // A resolved structured plan owns the turn instead of repeating its already-stated steps.
        var plan = ctx.StructuredPlan;
        // When a structured plan is resolved, no plan listing is appended.
        if (plan is { StructuredAuthoring: true } && completion.IncompleteSteps.Count == 0)
            return message.Trim();
        IReadOnlyList<string> steps;
        string header;
        if (completion.IncompleteSteps.Count > 0)
        {
            steps = completion.IncompleteSteps;
            header = "Remaining plan steps:";
        }
        else
        {
            // With no incomplete steps the full plan is shown with 1-based numbers, for example
            // ["sketch","extrude"] becomes "1. sketch", "2. extrude".
            steps = ctx.PlanSteps.Select((s, i) => $"{i + 1}. {s}").ToList();
            header = "Your plan for this build:";
        }

        var sb = new System.Text.StringBuilder(message.Trim());
        sb.Append('\n').Append('\n');
        // When the list is long it already sits in [CONTEXT].activePlan on every turn, so only the
        // immediate next step is named here. A short plan keeps its in-band listing.
        if (steps.Count > StepsBeforeTheListBecomesACount)
        {
            // If the advance line already named this step, it is not named again.
            if (!TheAdvanceLineAlreadyNamed(ctx, steps[0]))
                sb.Append($"Next: {steps[0]}").Append('\n');
            // The count excludes the named step: 5 remaining steps reads "4 more step(s)", and it
            // still reads that way when the "Next:" line was skipped.
            sb.Append(
                    $"{steps.Count - 1} more step(s) after it — the full list is in " +
                    $"[CONTEXT].activePlan on every turn, so it is not repeated here.")
              .Append('\n');
            return sb.ToString().Trim();
        }
        sb.Append(header).Append('\n');
        foreach (var step in steps)
            sb.Append(step).Append('\n');
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Whether <see cref="BuildAdvanceInstruction(IReadOnlyList{string}, IReadOnlyList{string}, bool, PlanStepCompletionEvaluator.ActiveBuildStep?)"/>
    /// already named the step this round would name again, so <see cref="WithRemainingPlanSteps"/>
    /// can skip its "Next:" line rather than spend the tokens on a repeat.
    /// </summary>
    /// <remarks>
    /// Recognised by the step number at the front of <paramref name="step"/> ("12. …").
    /// A step with no leading number is always reported, because there is nothing to
    /// recognise it by and a lost "Next:" is the worse error.
    /// </remarks>
    internal static bool TheAdvanceLineAlreadyNamed(LoopExecutionContext ctx, string step)
    {
        // With no working step the answer is always false, so "Next:" is still written.
        if (RunFacts.Derive(ctx).Plan.WorkingStep is { } next)
            return LeadingStepNumber(step) == next.Index;
        return false;
    }

    private static int? LeadingStepNumber(string step)
    {
        var dot = step.IndexOf(". ", StringComparison.Ordinal);
        // dot > 0 rejects a string that starts with ". ". Text such as "a. foo" fails the parse
        // and gives null, which never equals an index.
        return dot > 0 && int.TryParse(step.AsSpan(0, dot), out var number) ? number : null;
    }

    internal static bool PlanGovernsTurn(ActivePlanState? plan, string? userText, RequestIntentKind turnIntent)
    {
        // A completed plan never governs a turn, even a continuation.
        if (plan is null || plan.Completed)
            return false;

        // Two facts admit a plan to a turn: the request is a continuation, or the prose is the goal
        // the plan was made for. Work named in neither is a different request, so its turn runs
        // without a plan.
        return turnIntent == RequestIntentKind.Continuation
               || string.Equals(NormalizeRequestText(userText), NormalizeRequestText(plan.Goal), StringComparison.Ordinal);
    }

    /// <summary>
    /// Each run of characters that are neither letters nor digits becomes one space, so "Add 4
    /// holes!" and "add 4  holes" normalise to the same text.
    /// </summary>
    private static readonly Regex RequestNoise = new(@"[^\p{L}\p{N}]+", RegexOptions.Compiled);

    private static string NormalizeRequestText(string? text)
        => RequestNoise.Replace((text ?? string.Empty).ToLowerInvariant(), " ").Trim();

    internal static ActivePlanState? GoverningPlan(
        ActivePlanState? plan,
        string? userText,
        RequestIntentKind turnIntent)
        => PlanGovernsTurn(plan, userText, turnIntent) ? plan : null;

    /// <summary>
    /// This returns null for blank input, bad JSON, a non-string featureName or a blank name, so
    /// callers fall back to generic wording.
    /// </summary>
    internal static string? TryExtractResultFeatureName(string? resultJson)
    {
        if (string.IsNullOrWhiteSpace(resultJson))
            return null;
        try
        {
            using var document = JsonDocument.Parse(resultJson);
            if (document.RootElement.TryGetProperty("featureName", out var nameEl)
                && nameEl.ValueKind == JsonValueKind.String)
            {
                var name = nameEl.GetString();
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}

/// <summary>
/// Screenshots leave the prompt as paths, and the agent reads them back when it chooses.
/// </summary>
/// <remarks>
/// The store is the folder captureUi writes to. A key is a path relative to that root;
/// Resolve refuses any key that does not point at an existing file under the root, which
/// closes a traversal hole without having to enumerate what should be allowed.
/// </remarks>
internal static class AgentScreenshotStore
{
    internal const string LocalPathsKey = "localPaths";
    private const char KeySeparator = '/';
    private const string PipelineFolder = "SolidWorksContextPipeline";
    private const string ScreenshotsFolder = "agent-screenshots";

    internal static string Root => RootIn(Vellafen.Shared.VellafenFolders.Current);

    internal static string RootIn(Vellafen.Shared.VellafenFolders folders)
        => Path.Combine(folders.Temp, PipelineFolder, ScreenshotsFolder);

    /// <summary>
    /// The trailing separator makes the prefix test match whole folder names only: a root of
    /// C:\t\shots must not accept C:\t\shots-old\a.png. TrimEnd first keeps it to exactly one
    /// separator.
    /// </summary>
    private static string RootPrefix =>
        Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

    // Reads the view-priority-preferred localPaths entry and turns it into a key, so the prompt
    // carries a key rather than a disk path.
    internal static string? KeyOf(System.Text.Json.JsonElement result)
    {
        // No localPaths object means there is no screenshot to key, so the result is null rather
        // than an error.
        if (!result.TryGetProperty(LocalPathsKey, out var localPaths)
            || localPaths.ValueKind != System.Text.Json.JsonValueKind.Object)
            return null;

        // Only string entries that are not blank count. The lowest RankOf wins, and OrderBy is
        // stable, so views with equal rank keep their JSON order. With no usable entry the result
        // is null.
        var bestView = localPaths.EnumerateObject()
            .Where(view => view.Value.ValueKind == System.Text.Json.JsonValueKind.String
                           && !string.IsNullOrWhiteSpace(view.Value.GetString()))
            .OrderBy(view => Vellafen.FeatureEngine.Context.ScreenshotViewPriority.RankOf(view.Name))
            .Select(view => view.Value.GetString())
            .FirstOrDefault();

        return bestView is null ? null : KeyFor(bestView);
    }

    internal static string? KeyFor(string path)
    {
        var fullPath = Path.GetFullPath(path);
        // Paths outside the store yield no key rather than a disk path, so only files under the
        // root can reach the prompt. The comparison ignores case.
        if (!fullPath.StartsWith(RootPrefix, StringComparison.OrdinalIgnoreCase))
            return null;
        // Keys always use '/', whatever the platform separator is, so the same key reads back the
        // same way through Resolve. For example root\views\iso.png becomes "views/iso.png".
        return fullPath[RootPrefix.Length..].Replace(Path.DirectorySeparatorChar, KeySeparator);
    }

    // Traversal is refused at the string and checked again after resolution: a rooted key is
    // rejected outright, and the resolved path must stay under the root and name an existing file.
    internal static string? Resolve(string? key)
    {
        // A rooted key is refused here because Path.Combine would drop Root and keep the rooted
        // key as it is.
        if (string.IsNullOrWhiteSpace(key) || Path.IsPathRooted(key))
            return null;

        // GetFullPath collapses ".." segments before the prefix test, so a key such as "../x.png"
        // resolves outside the root and fails the StartsWith check below.
        var resolved = Path.GetFullPath(Path.Combine(
            Root,
            key.Replace(KeySeparator, Path.DirectorySeparatorChar)));
        // A path under the root that names no existing file also returns null, so a caller cannot
        // tell a missing screenshot from a refused key.
        return resolved.StartsWith(RootPrefix, StringComparison.OrdinalIgnoreCase) && File.Exists(resolved)
            ? resolved
            : null;
    }
}
