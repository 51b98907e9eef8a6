using System;
using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Delivery to the WinForms UI thread by its own name: the taskpane form's
/// <c>SynchronizationContext</c> as captured on the UI thread, or — captured off it — the thread
/// itself, which then means inline delivery. One owner for the
/// current-context-else-post idiom the bridge and host thread-hops share; those own their own
/// error policy (faulted task, fire-and-forget handler dialog), which is why the captured context
/// is exposed for them to compose over.
/// </summary>
public sealed class UiThreadDelivery
{
    /// <summary>
    /// This is null when the capturing thread had no context, and in that case every Run executes
    /// inline on the calling thread.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;

    private UiThreadDelivery(SynchronizationContext? uiContext) =>
        _uiContext = uiContext;

    /// <summary>
    /// The delivery mechanism for the thread that runs the call: that thread's own
    /// <c>SynchronizationContext</c> when the form captured one, otherwise the thread itself. A
    /// form without a pump (headless tests) therefore delivers inline.
    /// </summary>
    public static UiThreadDelivery OfTheCurrentThread() =>
        new(SynchronizationContext.Current);

    /// <summary>
    /// Runs <paramref name="onTheUiThread" /> on the UI thread and returns when it has. Posting is
    /// deliberate: the caller's waiter may be a WinForms <c>SynchronizationContext</c> that
    /// marshals work by posting — a <c>Send</c> from such a waiter can deadlock — while posting
    /// into a context the UI thread is itself blocked waiting on would deadlock the other way, so
    /// the context the call was made on always decides. An exception the action throws comes back
    /// on the returned task.
    /// </summary>
    public Task Run(Action onTheUiThread)
    {
        ArgumentNullException.ThrowIfNull(onTheUiThread);

        // If we are already on the captured context, or none was captured, the action runs
        // synchronously. Exceptions here propagate directly to the caller instead of being placed
        // on the returned task.
        if (_uiContext is null || SynchronizationContext.Current == _uiContext)
        {
            onTheUiThread();
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously stops awaiters of the caller from resuming inline on the
        // UI thread inside the posted callback.
        var delivered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _uiContext.Post(
            _ =>
            {
                try
                {
                    onTheUiThread();
                    delivered.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    // Catching here keeps a throwing action from escaping into the context's
                    // message loop. The failure surfaces only through the returned task.
                    delivered.TrySetException(ex);
                }
            },
            null);
        return delivered.Task;
    }
}
