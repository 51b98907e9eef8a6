using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Learning;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The learn progress row of one package, reported in order however the tiers finish, and settled after its last word.
/// </summary>
/// <remarks>
/// <see cref="DrawingStandardWire.PushLearningStatusAsync"/> sends the enclosing <b>section</b>, resolved from the
/// stored references; a step reported before that section is delivered would settle a row naming none of the
/// references it was taken off. Holding every send here behind the one the section goes with hands the section over
/// first and keeps the rest in the order they were told.
/// </remarks>
internal sealed class LearnRowStages
{
    private readonly IWebViewBridge _bridge;
    private readonly DrawingArtifactScope _scope;
    private readonly IReadOnlyList<StoredReference> _stored;

    /// <summary>The last send queued, so the next one is told after it rather than as it happens; the outcome is the one that answers.</summary>
    private Task _told;
    private readonly object _gate = new object();

    /// <summary>
    /// Continuations run asynchronously, so completing this in BeginAsync does not run the queued
    /// sends inline on its thread.
    /// </summary>
    private readonly TaskCompletionSource _begun = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public LearnRowStages(IWebViewBridge bridge, DrawingArtifactScope scope, IReadOnlyList<StoredReference> stored)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _stored = stored ?? throw new ArgumentNullException(nameof(stored));
        // Every send is chained behind this task, so none can go before BeginAsync has delivered
        // the section or failed.
        _told = _begun.Task;
    }

    /// <summary>
    /// The point every send on this package is behind.
    /// </summary>
    public Task Told { get { lock (_gate) return _told; } }

    /// <summary>
    /// Sends the section that names the rows this sequence settles, then lets every later send across.
    /// </summary>
    /// <remarks>
    /// In a finally, because a start whose rows could not be pushed must not hold every send behind it.
    /// </remarks>
    public async Task BeginAsync()
    {
        // The section is awaited before the gate opens; if it throws, the sends still go and the
        // failure reaches the caller.
        try { await DrawingStandardWire.PushLearningStatusAsync(_bridge, _scope, _stored).ConfigureAwait(false); }
        finally { _begun.TrySetResult(); }
    }

    /// <summary>
    /// The outcome, after every stage reported ahead of it.
    /// </summary>
    public Task SayLearnedAsync(CompanyDrawingStandard standard) =>
        AfterEveryStageAsync(() => DrawingStandardWire.PushLearnOutcomeAsync(_bridge, _scope, _stored, standard));

    /// <summary>
    /// The same, for a pass that stopped before it had an answer.
    /// </summary>
    public Task SayStoppedAsync(string reason) =>
        AfterEveryStageAsync(() => DrawingStandardWire.PushLearnFailureAsync(_bridge, _scope, _stored, reason));

    public void Tell(LearnStep step)
    {
        lock (_gate)
        {
            // Each send follows the previous one whether it failed or not, since the antecedent's
            // result is ignored, so one failed send does not stop later ones.
            _told = _told
                .ContinueWith(_ => DrawingStandardWire.PushLearnStageAsync(_bridge, _scope, _stored, step), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default)
                .Unwrap();
        }
    }

    /// <summary>The send is one the row still has its meaning from, hence after the stages.</summary>
    private async Task AfterEveryStageAsync(Func<Task> outcome)
    {
        // Reads the queue under the lock once; a step told after this point is not waited for.
        await Told.ContinueWith(_ => { }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).ConfigureAwait(false);
        await outcome().ConfigureAwait(false);
    }
}
