using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock
{
    /// <summary>
    /// Sends a turn to <see cref="LocalTurnTransport"/> when its model is served on-device, and to
    /// the hosted transport otherwise. The chat never asks which one it is talking to — this is what
    /// makes a local lineup cost nothing to introduce, and keeps the hosted path exactly as it was.
    ///
    /// The identifier is the dispatch; nothing else may decide, because the row that renders
    /// default-selected and the model a turn dispatches must never come apart.
    /// </summary>
    public sealed class TurnClientRouter : IModelTurnClient
    {
        private readonly IModelTurnClient _gateway;
        private readonly IModelTurnClient _local;

        /// <summary>
        /// Both transports are required. A null one fails here rather than on the first turn routed
        /// to it.
        /// </summary>
        public TurnClientRouter(IModelTurnClient gateway, IModelTurnClient local)
        {
            _gateway = gateway ?? throw new System.ArgumentNullException(nameof(gateway));
            _local = local ?? throw new System.ArgumentNullException(nameof(local));
        }

        /// <summary>
        /// Reports the hosted transport only; the local transport's key state is never consulted.
        /// </summary>
        public bool HasApiKey => _gateway.HasApiKey;

        /// <summary>
        /// The router owns both transports, so disposing it disposes each of them.
        /// </summary>
        public void Dispose()
        {
            _gateway.Dispose();
            _local.Dispose();
        }

        /// <summary>
        /// Any id that LocalTurnTransport.Serves rejects goes to the hosted gateway, so hosted is
        /// the default route.
        /// </summary>
        private IModelTurnClient For(string modelId) => LocalTurnTransport.Serves(modelId) ? _local : _gateway;

        /// <summary>
        /// Routed by modelOverride alone. With no override, the choice rests on what Serves says of
        /// null.
        /// </summary>
        public System.Threading.Tasks.Task<string> SendChatAsync(string prompt, System.Threading.CancellationToken cancellationToken = default, string modelOverride = null)
            => For(modelOverride).SendChatAsync(prompt, cancellationToken, modelOverride);

        /// <summary>
        /// A null request is not rejected here. It is routed by a null id and passed unchanged to
        /// the chosen transport.
        /// </summary>
        public System.Threading.Tasks.Task<ModelTurnResponse> CompleteTurnAsync(ModelTurnRequest request, System.Threading.CancellationToken cancellationToken = default)
            => For(request?.ModelId).CompleteTurnAsync(request, cancellationToken);

        public System.Collections.Generic.IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(ModelTurnRequest request, System.Threading.CancellationToken cancellationToken = default)
            => For(request?.ModelId).StreamTurnAsync(request, cancellationToken);

        public System.Collections.Generic.IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(ModelTurnRequest request, System.Action onOpened, System.Threading.CancellationToken cancellationToken)
            => For(request?.ModelId).StreamTurnAsync(request, onOpened, cancellationToken);
    }
}
