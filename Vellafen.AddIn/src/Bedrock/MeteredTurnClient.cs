using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// Sums the token usage that the wrapped client's whole turns report.
///
/// Only whole turns are summable: an answer's usage is complete only when the answer is. Chat
/// and streamed calls carry no usage and are refused here, loudly - an unmetered channel is a
/// spend that misses the ceiling.
/// </summary>
public sealed class MeteredTurnClient : IModelTurnClient, IDisposable
{
    private const string UnmeteredCall =
        "only whole turns are metered here; a streamed or chat call would spend tokens this meter " +
        "never counts";

    private readonly IModelTurnClient _inner;

    private long _inputTokens;
    private long _outputTokens;
    private long _calls;

    public MeteredTurnClient(IModelTurnClient inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <summary>The turn tokens the user's own calls were answered with, summed.</summary>
    public long InputTokens => Interlocked.Read(ref _inputTokens);

    public long OutputTokens => Interlocked.Read(ref _outputTokens);

    public long Calls => Interlocked.Read(ref _calls);

    public bool HasApiKey => _inner.HasApiKey;

    public async Task<ModelTurnResponse> CompleteTurnAsync(
        ModelTurnRequest request,
        CancellationToken cancellationToken = default)
    {
        // Counted before the inner call, so failed or cancelled calls still count as calls.
        Interlocked.Increment(ref _calls);

        var response = await _inner.CompleteTurnAsync(request, cancellationToken).ConfigureAwait(false);
        // A response without usage adds nothing to the token sums, so the totals can undercount
        // those turns.
        if (response.Usage is { } usage)
        {
            Interlocked.Add(ref _inputTokens, usage.InputTokens);
            Interlocked.Add(ref _outputTokens, usage.OutputTokens);
        }

        return response;
    }

    /// <summary>
    /// Throws at once rather than delegating, so no unmetered spend can pass through this wrapper.
    /// </summary>
    public Task<string> SendChatAsync(
        string prompt,
        CancellationToken cancellationToken = default,
        string? modelOverride = null) =>
        throw new NotSupportedException(UnmeteredCall);

    public IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(
        ModelTurnRequest request,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException(UnmeteredCall);

    /// <summary>The gateway's acceptance is not seen here, so <paramref name="onOpened"/> is not called.</summary>
    public IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(
        ModelTurnRequest request,
        Action onOpened,
        CancellationToken cancellationToken) =>
        StreamTurnAsync(request, cancellationToken);

    public void Dispose()
    {
    }
}
