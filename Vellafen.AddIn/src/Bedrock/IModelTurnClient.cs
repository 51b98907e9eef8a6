using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Api;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// A transport that runs model turns for the add-in.
/// </summary>
public interface IModelTurnClient : IDisposable
{
    /// <summary>
    /// Whether this seat holds a credential that will let it speak.
    /// </summary>
    bool HasApiKey { get; }

    /// <summary>
    /// Sends one prompt and returns the model's whole answer.
    /// </summary>
    /// <param name="prompt">The user's turn, as the model has always been sent it.</param>
    /// <param name="cancellationToken">Abandons the round without signing the user out.</param>
    /// <param name="modelOverride">
    /// A level to send this one request to instead of the one the picker holds. Null uses the
    /// held model.
    /// </param>
    Task<string> SendChatAsync(
        string prompt,
        CancellationToken cancellationToken = default,
        string? modelOverride = null);

    Task<ModelTurnResponse> CompleteTurnAsync(ModelTurnRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams tokens as they arrive and completes when the gateway's done event lands.
    /// </summary>
    IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(ModelTurnRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams the turn, with <paramref name="onOpened"/> meant to run once the gateway has accepted it.
    /// </summary>
    /// <remarks>
    /// A client that cannot tell when the gateway accepted the turn does not call
    /// <paramref name="onOpened"/> and streams as the plain overload does, so callers must not
    /// depend on it running.
    /// </remarks>
    IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(ModelTurnRequest request, Action onOpened, CancellationToken cancellationToken);
}
