using System.ComponentModel;
using System.Windows.Forms;
using Vellafen.AddIn.Core;
using Xarial.XCad.SolidWorks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Asks whether a SolidWorks invocation surface's own message loop still MOVES: one
/// invocation sent to it through <see cref="ISynchronizeInvoke"/> and measured against
/// an explicit bound. The loop either runs the request and carries its answer back —
/// <see cref="UiThreadVerdict.Responded"/> — or does not settle inside the bound, which is
/// <see cref="UiThreadVerdict.WontAnswer"/>.
/// </summary>
internal static class UiThreadHealthProbe
{
    // A private object no invoked call could answer on its own.
    private static readonly object Sentinel = new();

    /// <summary>
    /// CouldNotAsk means the state is unknown and must not be treated as WontAnswer.
    /// </summary>
    internal static UiThreadVerdict Ask(ISynchronizeInvoke target, int timeoutMs)
    {
        // This check comes before InvokeRequired because reading that on a handle-less control can
        // itself touch the handle.
        if (target == null || !CanReachItsThread(target)) // nothing to ask -> no comparison
            return UiThreadVerdict.CouldNotAsk;

        if (!target.InvokeRequired)
        {
            // Already on the right thread; invoking would be a no-op.
            return UiThreadVerdict.Responded;
        }

        try
        {
            // Only getting the private Sentinel back proves the loop ran this delegate; a timeout
            // or any other result counts as WontAnswer.
            var responded = SolidWorksProbeTools.TryInvokeBounded(target, () => Sentinel, timeoutMs, out var result);
            var alive = responded && ReferenceEquals(result, Sentinel);
            return alive ? UiThreadVerdict.Responded : UiThreadVerdict.WontAnswer;
        }
        // The invocation could not be made: absence of knowledge, never evidence that
        // SolidWorks has died.
        catch (InvalidOperationException)
        {
            // Only InvalidOperationException is mapped here; any other exception from the
            // invocation reaches the caller.
            return UiThreadVerdict.CouldNotAsk;
        }
    }

    /// <remarks>
    /// Reading <c>Control.Handle</c> would CREATE a handle on the calling thread when it is
    /// absent, so a control without a handle is declined rather than probed.
    /// </remarks>
    private static bool CanReachItsThread(ISynchronizeInvoke target)
    {
        // Targets that are not controls are always treated as reachable.
        return target is not Control control || control.IsHandleCreated;
    }
}
