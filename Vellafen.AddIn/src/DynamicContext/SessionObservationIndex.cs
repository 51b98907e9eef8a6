using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Ephemeral, per-session vector search over what the user has said this sitting. The index is built in the background and kept only in
/// memory. Queries wait for the build only as long as the caller's cancellation token allows.
/// </summary>
public sealed class SessionObservationIndex
{
    private Task<EphemeralMicroIndex>? _building;

    public void RebuildInBackground(IEmbeddingService? embeddings, IReadOnlyCollection<string> observations)
    {
        // An empty observation set leaves any earlier build in place instead of clearing it.
        if (observations.Count == 0)
        {
            return;
        }

        // A newer build replaces the pending one; a build already running keeps going but is no
        // longer awaited.
        _building = EphemeralMicroIndex.BuildAsync(embeddings, observations.ToList());
    }

    public void Forget() => _building = null;

    public async Task<List<string>> SearchAsync(IEmbeddingService? embeddings, string query, int topK, CancellationToken cancellationToken)
    {
        // Read the field once so a concurrent Forget or rebuild cannot swap the task between the
        // null check and the await.
        var building = _building;
        if (building is null || string.IsNullOrWhiteSpace(query))
        {
            return new List<string>();
        }

        EphemeralMicroIndex? index;
        // Cancellation ends only this wait, not the build, and throws to the caller; a failed
        // build rethrows its exception here.
        index = await building.WaitAsync(cancellationToken).ConfigureAwait(false);

        return index is null ? new List<string>() : await index.SearchAsync(embeddings, query, topK, cancellationToken).ConfigureAwait(false);
    }
}
