using Vellafen.Drawings;
using System.Text;
using HostFindingKinds = Vellafen.AddIn.Core.DynamicContext.HostFindingKinds;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
///     Owns the final user-facing wording for an incomplete build.
/// </summary>
internal static class IncompleteBuildSummary
{
    /// <summary>
    ///     Builds the wording for both incompleteness branches. In the first, every step is built but
    ///     the last change is unconfirmed, or no step was completed. In the second, steps were
    ///     actually skipped.
    /// </summary>
    internal static string Of(
        LoopExecutionContext ctx,
        PlanStepCompletionEvaluator.PlanCompletionStatus status)
    {
        var sb = new StringBuilder();

        // This branch covers a status marked complete with no incomplete steps.
        if (status.IsComplete && status.IncompleteSteps.Count == 0)
        {
            // Zero completed steps here means the turn stopped early, not that everything was
            // built.
            var stepsBuilt = status.CompletedStepCount > 0;

            sb.Append(stepsBuilt
                ? "Every planned step is built and remains in the model, but VELLAFEN could not confirm the last change against the model before the run ended, so it is not reporting the build as done."
                : "VELLAFEN stopped before this turn finished. What it changed so far remains in the model, but it is not reporting the run as done.")
              .Append('\n');

            // The step count and saved files are only added when no step was built. When every
            // step is built, the opening sentence already says so.
            if (!stepsBuilt)
            {
                if (ctx.PlanSteps.Count > 0)
                {
                    sb.Append($"Completed {status.CompletedStepCount} of {ctx.PlanSteps.Count} planned steps.")
                      .Append('\n');
                }

                AppendSavedFiles(sb, ctx);
            }

            sb.Append('\n');
            sb.Append(DescribeUnconfirmedTail(ctx)).Append('\n');
            // Trimming drops the trailing newline left by the last line.
            return sb.ToString().Trim();
        }

        sb.Append("This build did not finish — VELLAFEN stopped before completing every planned step, so it is not reporting the run as done.").Append('\n');

        if (ctx.PlanSteps.Count > 0)
        {
            sb.Append($"Completed {status.CompletedStepCount} of {ctx.PlanSteps.Count} planned steps; the finished steps remain in the model.").Append('\n');
        }

        // The "Not completed:" header appears only when there is at least one step to list under
        // it.
        if (status.IncompleteSteps.Count > 0)
        {
            sb.Append('\n');
            sb.Append("Not completed:").Append('\n');

            foreach (var step in status.IncompleteSteps)
            {
                sb.Append(step).Append('\n');
            }
        }

        AppendSavedFiles(sb, ctx);
        sb.Append('\n');
        sb.Append("Retry the request to continue from the current model state.").Append('\n');
        return sb.ToString().Trim();
    }

    /// <summary>
    ///     Names the files this run already saved to disk, so an incomplete reply still reports the
    ///     paths the user can open.
    /// </summary>
    private static void AppendSavedFiles(StringBuilder sb, LoopExecutionContext ctx)
    {
        var files = ctx.Ledger.SavedFilesThisRun;
        // A null or empty list adds nothing, not even the heading.
        if (files == null || files.Count <= 0)
        {
            return;
        }

        sb.Append('\n');
        sb.Append("Saved to disk this turn:").Append('\n');
        foreach (var file in files)
        {
            sb.Append(file).Append('\n');
        }
    }

    /// <summary>
    ///     A not-run finding for the tool calls that were dropped past the per-turn round cap.
    ///     Empty when no call was dropped, so a normal run adds nothing.
    /// </summary>
    internal static IReadOnlyList<HostFinding> Findings(LoopExecutionContext? ctx)
    {
        // A null context is treated as nothing dropped.
        var dropped = ctx == null ? null : RunFacts.Derive(ctx).Evidence.DroppedPastTheRoundCap;
        if (dropped == null || dropped.Count == 0)
        {
            return Array.Empty<HostFinding>();
        }

        return
        [
            new HostFinding(HostFindingKinds.NotRun)
            {
                // Carries the tools themselves, not a rendered name
                Activities = HostFinding.ActivitiesOf(dropped)
            }
        ];
    }

    /// <summary>
    ///     The closing line naming what to check. It is chosen by the state of
    ///     <see cref="BuildControlLoop.CurrentVerificationReceipt"/>.
    /// </summary>
    private static string DescribeUnconfirmedTail(LoopExecutionContext ctx)
    {
        var receipt = BuildControlLoop.CurrentVerificationReceipt(ctx);
        var subject = UnconfirmedSubject(ctx, receipt);

        return receipt.State switch
        {
            Vellafen.FeatureEngine.Contracts.VerificationState.BuiltButUnexpected =>
                $"Check {subject} in the feature tree — the model did not come back the way the change expected.",

            Vellafen.FeatureEngine.Contracts.VerificationState.RollbackFailed =>
                $"Check {subject} in the feature tree — an attempt to undo it did not complete, so the model may be in a mixed state.",

            _ => $"Open the part and confirm {subject} looks right, then ask again to continue."
        };
    }

    /// <summary>
    ///     The tail's subject. While an unverified mutation is current, it is that mutation's expected
    ///     feature, or "the last change" when the feature has no name. Otherwise it is the newest
    ///     feature the model carries.
    /// </summary>
    internal static string UnconfirmedSubject(
        LoopExecutionContext ctx, Vellafen.FeatureEngine.Contracts.VerificationReceipt receipt)
    {
        var current = ctx.Gate.CurrentMutationReceipt;
        // A verified success falls through to the newest feature even while a mutation receipt is
        // current.
        if (current != null && !receipt.IsVerifiedSuccess)
        {
            // A name that is only whitespace counts as no name.
            return string.IsNullOrWhiteSpace(current.ExpectedFeatureName)
                ? "the last change"
                : $"'{current.ExpectedFeatureName}'";
        }

        var name = RunFacts.Derive(ctx).NewestFeature?.Name;
        return string.IsNullOrWhiteSpace(name) ? "the last change" : $"'{name}'";
    }
}
