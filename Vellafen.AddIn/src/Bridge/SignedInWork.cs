using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The shape EVERY signed-in drawing action shares, so the sign-out case is handled the same way in
/// each action.
/// </summary>
internal static class SignedInWork
{
    /// <summary>
    /// Runs an action against the business it was started for, and - when the engineer signs out in
    /// between and the action is cancelled - answers the page instead.
    /// </summary>
    public static async Task RunAsync(
        DrawingArtifactScope? scope,
        string work,
        Func<Task> run,
        Func<Task> answerStopped)
    {
        try
        {
            await run().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (scope!.Lease.Ended.IsCancellationRequested)
        {
            // The engineer signed out; this is expected, so it is logged as information rather
            // than as a warning.
            LogStopped(work);
            await answerStopped().ConfigureAwait(false);
        }
    }

    public static void LogStopped(string work)
        => Logger.Info($"[Bridge] stopped {work}: the account that started it is no longer signed in, so nothing more is read, uploaded or saved for it.");
}
