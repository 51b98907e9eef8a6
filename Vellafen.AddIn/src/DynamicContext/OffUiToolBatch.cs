using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Work that ran in an execution lane no guard could take back before the turn
/// ended, told where it stopped: with its <c>tool_result</c> in the ledger, so the
/// model re-reads the document instead of re-running tools the host still owns.
/// </summary>
internal sealed class OffUiToolBatch
{
    // Appended after the handler's own detail when the run settles with the work
    // unfinished. The model has to be able to distinguish "could not even look"
    // from "looked and then was stopped", which are different actions to take next.
    private const string StoppedBeforeItFinished = "the run was stopped before it finished";

    private readonly Action<ToolCallState, DiscardedToolOutcome> _onDiscarded;

    /// <summary>
    /// Entries are never removed, so Count and Calls include work that has already finished or been
    /// harvested.
    /// </summary>
    private readonly List<(ToolCallState Call, Task<string> Work)> _running = new();

    /// <param name="onDiscarded">
    /// Host-wired UI reporting for each call Harvest could not collect — surfaces the
    /// truth so the model, the trace and the Outbox do not all tell the user the run finished.
    /// </param>
    internal OffUiToolBatch(Action<ToolCallState, DiscardedToolOutcome> onDiscarded)
    {
        _onDiscarded = onDiscarded;
    }

    internal int Count => _running.Count;

    internal IEnumerable<ToolCallState> Calls => _running.Select(entry => entry.Call);

    internal void Start(ToolCallState call, Task<string> work) => _running.Add((call, work));

    /// <summary>
    /// Matched by reference, so a different state object describing the same call is not found.
    /// </summary>
    internal bool Contains(ToolCallState call) => _running.Any(entry => ReferenceEquals(entry.Call, call));

    /// <summary>
    /// Wait — bounded — for the work still running in this batch.
    ///
    /// Nothing took this work back, so it is still executing somewhere the host
    /// can see: an execution lane that would finish into an abandoned call site.
    /// When the bound is spent the turn ends anyway: a stage that never comes back
    /// cannot hold the run open forever. A bound of zero or less waits without limit.
    /// </summary>
    internal async Task<OffUiSettleVerdict> SettleAsync(TimeSpan bound, CancellationToken cancellationToken)
    {
        // With an empty batch this task is already complete, and settling returns at once.
        var all = Task.WhenAll(_running.Select(entry => entry.Work));

        if (bound > TimeSpan.Zero)
        {
            using var expiry = new CancellationTokenSource();
            // The delay is cancelled on the success path so its timer does not outlive the settle.
            Task timeout = Task.Delay(bound, expiry.Token);

            // On expiry the work is left running and is not observed here; Harvest is what handles
            // it afterwards.
            if (await Task.WhenAny(all, timeout).ConfigureAwait(false) != all)
                return OffUiSettleVerdict.WatchdogExpired;

            expiry.Cancel();
        }

        // Reached either after all work finished inside the bound or, with no bound, it waits here
        // without limit.
        await Quiesce(all).ConfigureAwait(false);

        // The token is only read at the end; it does not interrupt the wait, so a cancelled settle
        // still waited for the work.
        return cancellationToken.IsCancellationRequested
            ? OffUiSettleVerdict.Cancelled
            : OffUiSettleVerdict.Settled;
    }

    /// <summary>
    /// Lets a faulted member retire without becoming an unobserved exception — they
    /// are reported by Harvest already; this is the wait, not the report.
    /// </summary>
    private static async Task Quiesce(Task all)
    {
        try
        {
            await all.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // WhenAll surfaces only the first exception; per-call detail comes from Describe in
            // Harvest.
            Logger.Info("[Agent] an off-UI tool ended without answering; Harvest reports which one and why: " + ex.Message);
        }
    }

    /// <summary>
    /// Collect what the deadline reached.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A tool call that carried past the deadline gets its <c>tool_result</c>, and
    /// the undelivered work is told it has been abandoned. Leaving the call with no
    /// result would make every later call wait on one that is never delivered.
    /// </para>
    /// <para>
    /// <b>Every call is told how it ended, even when nothing carried it past the
    /// deadline.</b> A call that completed gets its own result; one that faulted or was
    /// cancelled gets a result saying so, rather than a generic claim that it never answered.
    /// </para>
    /// </remarks>
    internal IReadOnlyList<ToolCallState> Harvest(TimeSpan bound)
    {
        // Only the work this batch will be ABANDONED for is returned. Everything else
        // has its result in hand and is collected by the caller.
        var carried = new List<ToolCallState>();

        foreach (var (call, work) in _running)
        {
            // A call still running at harvest is abandoned and given a timeout result now; its
            // real outcome only reaches the discard report when it finishes.
            if (!work.IsCompleted)
            {
                call.Abandon();

                // A tool_result must never enter the ledger after the turn is closed
                // and counted. Name the abandoned call before it settles.
                work.ContinueWith(
                    finished => ReportDiscarded(call, finished),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);

                carried.Add(call);

                // Settle, not a quiet stage change plus a separate MarkRan: the Outbox
                // is told about this transition, so the call does not stay on screen
                // as if it were still running.
                call.Settle(
                    DidNotCompleteInTime(call.Name),
                    ToolCallStage.Failed,
                    ToolFailureCodes.Counted("TIMED_OUT", "seconds", (long)bound.TotalSeconds));
                call.MarkRan();

                continue;
            }

            if (work.IsCompletedSuccessfully)
            {
                // Result is only read after IsCompletedSuccessfully, so this never blocks or
                // rethrows.
                call.SetResult(work.Result);
                call.MarkRan();
            }
            else
            {
                // Without these lines the call's failure — or its cancellation — is lost
                // once the turn is counted, and the call would be reported as complete.
                DiscardedToolOutcome outcome = Describe(work);
                Logger.Error(
                    $"[Agent] off-UI tool {call.Name} ended inside its batch without answering " +
                    $"({outcome.Fate}): {outcome.Detail}. The model is told so in this call's result.");
                call.SetResult(EndedWithout(call.Name, outcome));
                call.MarkRan();
            }
        }

        return carried;
    }

    /// <summary>
    /// The result of a call that the deadline reached while the call itself had no defect
    /// to report.
    /// </summary>
    /// <remarks>
    /// The name in it is the contract: this string has to name the call it settles rather
    /// than a shared one.
    /// </remarks>
    private static string DidNotCompleteInTime(string toolName) =>
        // The serializer escapes the tool name, so it cannot break the JSON.
        JsonSerializer.Serialize(
            new ErrorEnvelope<string>(toolName + " did not complete in time."));

    /// <summary>
    /// A tool_result when the call's own work ended badly and the host still owns the failure.
    /// </summary>
    private static string EndedWithout(string toolName, DiscardedToolOutcome outcome) =>
        // The serializer escapes the tool name, so it cannot break the JSON.
        JsonSerializer.Serialize(new ErrorEnvelope<string>(
            outcome.Fate == DiscardedToolFate.Cancelled
                ? toolName + " was cancelled before it answered."
                : toolName + " failed before it answered: " + outcome.Detail));

    private void ReportDiscarded(ToolCallState call, Task<string> finished)
    {
        DiscardedToolOutcome outcome = Describe(finished);
        call.NoteDiscarded(outcome);

        try
        {
            // A throwing host callback is logged and swallowed, because it runs inside a
            // continuation where an exception would go unobserved.
            _onDiscarded(call, outcome);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Agent] reporting the discarded outcome of {call.Name} threw, ignoring: {ex.Message}");
        }
    }

    /// <summary>Worded for the host's failure banner, which the user sees verbatim.</summary>
    private static DiscardedToolOutcome Describe(Task<string> finished)
    {
        // A fault is checked before cancellation; for a task that ended normally the handler's own
        // returned text is carried as the detail.
        if (finished.Exception is { } fault)
            return new DiscardedToolOutcome(DiscardedToolFate.Faulted, fault.GetBaseException().Message);

        return finished.IsCanceled
            ? new DiscardedToolOutcome(DiscardedToolFate.Cancelled, StoppedBeforeItFinished)
            : new DiscardedToolOutcome(DiscardedToolFate.Settled, finished.Result);
    }
}
