using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Telemetry;
using Microsoft.Web.WebView2.Core;

namespace Vellafen.AddIn.UI.TaskPane.Recovery;

/// <summary>
/// What a WebView2 process loss is worth a support person.
///
/// The field's weakest point was that a reported pane wedge arrived with nothing
/// to say whether the runtime had already been killed, how often it had been
/// recovered, or which process died — three unrelated causes produced one
/// message. These facts are the cheap ones to write down.
/// </summary>
internal static class PaneRecoveryLog
{
    /// <summary>
    /// Warn when the runtime is left to handle the loss itself, Error for any remedy the pane
    /// carries out; Detail may be null, so reason, exit code and process are then logged as null.
    /// </summary>
    internal static void Failed(PaneFailure failure, bool recovering)
        => Emit(failure.Remedy is PaneRemedy.LeaveToRuntime
                ? TelemetryLevel.Warn
                : TelemetryLevel.Error,
            "pane process failed",
            new
            {
                kind = failure.Kind.ToString(),
                reason = failure.Detail?.Reason.ToString(),
                exitCode = failure.Detail?.ExitCode,
                process = failure.Detail?.Process,
                remedy = failure.Remedy.ToString(),
                recovering
            });

    internal static void Attempting(PaneRemedy remedy, int attempt)
        => Emit(TelemetryLevel.Warn, "pane recovery attempt",
            new { remedy = remedy.ToString(), attempt });

    /// <summary>
    /// Error only when the loss actually cut off running turns or waiting gates; otherwise the same
    /// event is a Warn.
    /// </summary>
    internal static void Interrupted(PaneInterruption interruption)
        => Emit(interruption.InterruptedAnything ? TelemetryLevel.Error : TelemetryLevel.Warn,
            "pane loss interrupted the turns",
            new { interruption.RunningTurns.Count, interruption.WaitingGates });

    internal static void AttemptFaulted(PaneRemedy remedy, int attempt, Exception fault)
        => Emit(TelemetryLevel.Error, "pane recovery attempt faulted",
            new
            {
                remedy = remedy.ToString(),
                attempt,
                fault = fault.GetType().Name,
                message = fault.Message
            });

    internal static void CouldNotLetGo(Exception fault)
        => Emit(TelemetryLevel.Error, "pane could not let go of the dead page",
            new { fault = fault.GetType().Name, message = fault.Message });

    internal static void AttemptUnanswered(PaneRemedy remedy, int attempt, PaneRemedy next)
        => Emit(TelemetryLevel.Warn, "pane did not come back",
            new { remedy = remedy.ToString(), attempt, next = next.ToString() });

    internal static void Recovered(int attempts, TimeSpan elapsed)
        => Emit(TelemetryLevel.Info, "pane recovered",
            new { attempts, elapsedMs = (long)elapsed.TotalMilliseconds });

    /// <summary>
    /// The budget figure is fixed at 3 here and must be kept in step with whatever limits the
    /// number of attempts.
    /// </summary>
    internal static void Lost(int attempts)
    {
        Emit(TelemetryLevel.Error, "pane lost", new { attempts, budget = 3 });
        // A lost pane is the last event worth keeping, so the buffer is flushed now rather than
        // left to the next scheduled send.
        VellafenTelemetry.FlushInBackground();
    }

    internal static void RetriedByTheUser()
        => Emit(TelemetryLevel.Info, "pane retry requested");

    /// <summary>
    /// Every pane event goes to the single "pane_ops" channel, so one filter finds the whole
    /// failure and recovery story.
    /// </summary>
    private static void Emit(TelemetryLevel level, string message, object? data = null)
        => VellafenTelemetry.Emit("pane_ops", level, message, data);
}
