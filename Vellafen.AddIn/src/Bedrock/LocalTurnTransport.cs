/*
 * Sends model turns to a local chat/completions HTTP endpoint, but only for a model this gateway
 * holds a grant for. Every turn first passes Require, which checks the grant, the current mode and
 * each offered tool. PostAsync then posts the request body to the grant's base URL. A plain turn
 * reads the whole reply, converts it and reports usage. A streamed turn pumps the response through
 * a stream reader into a LocalStreamSink that writes to an unbounded channel, yields the events
 * from that channel, and reports usage once the stream ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// Sends model turns as chat_completions requests to the local endpoint named by the
/// grant this gateway issued for the model.
/// </summary>
public sealed class LocalTurnTransport : IModelTurnClient, IDisposable
{
    /// <summary>
    /// One client is shared by every call and instance, so no instance owns a connection.
    /// </summary>
    private static readonly global::System.Net.Http.HttpClient Http = new(new global::System.Net.Http.SocketsHttpHandler())
    {
        Timeout = AddIn.Core.Api.VellafenApiTimeouts.Inference
    };

    private const string JsonMediaType = "application/json";
    private const string TurnErrorLabel = "Local model error";
    private const string TurnStreamErrorLabel = "Local model stream error";

    /// <summary>
    /// Always true: PostAsync adds no key or auth header to the local request.
    /// </summary>
    public bool HasApiKey => true;

    /// <summary>
    /// Nothing to release, because the only HttpClient is static and shared.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Whether this gateway issued a grant for the named model.
    /// </summary>
    public static bool Serves(string? modelId) => IssuedLocalRows.Serving(modelId) is not null;

    /// <summary>
    /// The override is the only source of ModelId here, so it must name the issued row or Require
    /// throws.
    /// </summary>
    public async global::System.Threading.Tasks.Task<string> SendChatAsync(
        string prompt,
        global::System.Threading.CancellationToken cancellationToken = default,
        string? modelOverride = null)
    {
        var texted = await CompleteTurnAsync(new ModelTurnRequest
        {
            ModelId = modelOverride,
            Messages = [ModelMessage.OfUserText(prompt)]
        }, cancellationToken).ConfigureAwait(false);
        return RemoteModelTurnClient.ExtractTurnText(texted);
    }

    public async global::System.Threading.Tasks.Task<ModelTurnResponse> CompleteTurnAsync(
        ModelTurnRequest request,
        global::System.Threading.CancellationToken cancellationToken = default)
    {
        // Validation runs before any network call, so a refused turn never reaches the endpoint.
        var grant = Require(request);
        using var response = await PostAsync(grant, request, streaming: false, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so a failure can carry the endpoint's reply
        // text.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw UpstreamFailure.For(response, body, TurnErrorLabel);
        }
        var turn = OpenAiChatCompletionResponse.ToTurn(body);

        // Usage is reported before the turn is returned, so the caller gets the turn only after
        // reporting completes.
        await LocalUsageReporter.ReportAsync(grant, turn.Usage, cancellationToken).ConfigureAwait(false);
        return turn;
    }

    /// <summary>
    /// Same stream with a no-op open callback.
    /// </summary>
    public IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(
        ModelTurnRequest request,
        global::System.Threading.CancellationToken cancellationToken = default) =>
        StreamTurnAsync(request, onOpened: () => { }, cancellationToken);

    /// <summary>
    /// Streams from the local endpoint through the chat_completions stream reader and
    /// reports the usage once the stream has finished.
    /// </summary>
    public async IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(
        ModelTurnRequest request,
        global::System.Action onOpened,
        [global::System.Runtime.CompilerServices.EnumeratorCancellation]
        global::System.Threading.CancellationToken cancellationToken)
    {
        // As an async iterator, this throw surfaces on the caller's first MoveNextAsync, not when
        // the method is called.
        var grant = Require(request);

        global::System.Net.Http.HttpResponseMessage? response;
        var open = PostAsync(grant, request, streaming: true, cancellationToken);
        // With ResponseHeadersRead this resumes once headers arrive, while the body is still being
        // produced.
        response = await open.ConfigureAwait(false);

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var failure = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                throw UpstreamFailure.For(response, failure, TurnStreamErrorLabel);
            }

            // Opened only now, once the endpoint has answered successfully.
            onOpened();

            // Unbounded, so the pump's writes never wait on a slow consumer.
            var events = global::System.Threading.Channels.Channel.CreateUnbounded<ModelStreamEvent>();
            // The prompt estimate is the fallback input count if the endpoint never reports usage.
            var sink = new LocalStreamSink(events.Writer, EstimatedPromptTokens(request));
            // Started but not awaited, so reading the HTTP body runs concurrently with the yield
            // loop below.
            var pump = ReadAsync(response, sink, events.Writer, cancellationToken);

            // Ends when the pump completes the channel, or rethrows the exception the pump
            // completed it with.
            await foreach (var streamed in events.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return streamed;
            }
            await pump.ConfigureAwait(false);
            // Reached only when the consumer enumerates to the end; breaking early disposes the
            // response without reporting.
            await LocalUsageReporter.ReportAsync(grant, sink.Usage, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async global::System.Threading.Tasks.Task ReadAsync(
        global::System.Net.Http.HttpResponseMessage response,
        LocalStreamSink sink,
        global::System.Threading.Channels.ChannelWriter<ModelStreamEvent> events,
        global::System.Threading.CancellationToken ct)
    {
        try
        {
            var finishReason = await OpenAiChatCompletionsStream
                .ReadAsync(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), sink, ct)
                .ConfigureAwait(false);
            // Finish and usage events go into the channel before it is completed, so the consumer
            // sees both.
            await sink.FinishAsync(finishReason).ConfigureAwait(false);
            events.TryComplete();
        }
        catch (global::System.Exception ex)
        {
            // Any failure, including cancellation, is handed to the channel so the consumer's loop
            // rethrows it.
            events.TryComplete(ex);
        }
    }

    /// <summary>
    /// Returns the grant only if the model, the mode and every tool name are covered by it.
    /// </summary>
    private static LocalModelGrant Require(ModelTurnRequest request)
    {
        global::System.ArgumentNullException.ThrowIfNull(request);

        var grant = IssuedLocalRows.Serving(request.ModelId)
            ?? throw new global::System.InvalidOperationException(
                $"'{request.ModelId}' is not the local row this gateway issued this session, so the turn is refused rather than sent " +
                "to a machine nothing entitled. A hosted level is served through the gateway and never from this transport.");

        // With no request context the turn counts as "ask".
        var mode = Usage.UsageRequestContext.Current?.Mode ?? "ask";
        if (!grant.Serves(mode))
        {
            throw new global::System.InvalidOperationException(
                $"the local row was issued for [{string.Join(", ", grant.Modes)}] and this turn is '{mode}'. " +
                "Which modes a local model may serve is decided when the row is issued, not when it is used.");
        }

        // The first tool not allowed is reported; null Tools or Specs skips the check. Example:
        // specs [a, b] with only a allowed gives denied = "b".
        if (request.Tools?.Specs?.Select(spec => spec.Name).FirstOrDefault(name => !grant.Allows(name)) is { } denied)
        {
            throw new global::System.InvalidOperationException(
                $"the local row was not issued the entitlement '{denied}' needs, so the tool is not offered to a model running on this machine either.");
        }
        return grant;
    }

    private static global::System.Threading.Tasks.Task<global::System.Net.Http.HttpResponseMessage> PostAsync(
        LocalModelGrant grant,
        ModelTurnRequest request,
        bool streaming,
        global::System.Threading.CancellationToken ct)
    {
        // Effort from the request context is bounded by the local capabilities before it goes into
        // the body.
        var body = OpenAiChatCompletionsBody.Build(grant.ModelId, request,
            LocalModelPolicy.Capabilities,
            ModelEffortPolicy.Within(LocalModelPolicy.Capabilities,
                Usage.UsageRequestContext.Current?.ReasoningEffortFor(grant.ModelId)));
        if (streaming)
        {
            // Changes the built body in place to request a streamed reply.
            OpenAiChatCompletionsBody.Streaming(body);
        }

        var json = body.ToJsonString();
        // Logs only sizes and counts, never message content.
        Logger.Info($"[LocalTurn] {grant.ModelId} streaming={streaming} bodyChars={json.Length} tools={request.Tools?.Specs?.Count ?? 0}");
        var post = new global::System.Net.Http.HttpRequestMessage(
            global::System.Net.Http.HttpMethod.Post,
            $"{grant.BaseUrl}/chat/completions")
        {
            Content = new global::System.Net.Http.StringContent(json, global::System.Text.Encoding.UTF8, JsonMediaType)
        };
        // Streaming returns at headers so the body can be read incrementally; otherwise the whole
        // body is buffered before returning.
        return Http.SendAsync(
            post,
            streaming
                ? global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead
                : global::System.Net.Http.HttpCompletionOption.ResponseContentRead,
            ct);
    }

    /// <summary>
    /// The estimate is a long and is clamped to int.MaxValue before the cast.
    /// </summary>
    private static int EstimatedPromptTokens(ModelTurnRequest request) =>
        (int)global::System.Math.Min(int.MaxValue, QuotaBasis.EstimatedTokensForChars(ModelTurnWire.PromptChars(request)));

    /// <summary>
    /// Turns stream-reader callbacks into channel events and tracks the usage to report, falling
    /// back to a character-based estimate when the endpoint reports none.
    /// </summary>
    private sealed class LocalStreamSink : IModelStreamSink
    {
        private readonly global::System.Threading.Channels.ChannelWriter<ModelStreamEvent> _events;
        private readonly int _estimatedInput;
        private int _input;
        private int _output;
        private int _cacheRead;
        private int _cacheWrite;
        /// <summary>
        /// Counts every non-empty text, reasoning and argument chunk for the output estimate; a
        /// long avoids overflow on long outputs.
        /// </summary>
        private long _generatedChars;
        private bool _reported;

        internal LocalStreamSink(global::System.Threading.Channels.ChannelWriter<ModelStreamEvent> events, int estimatedInput)
        {
            _events = events;
            _estimatedInput = estimatedInput;
        }

        /// <summary>
        /// Built fresh on each read from the current counters. Example: 100 input and 50 output
        /// with no cache give TotalTokens 150.
        /// </summary>
        public ModelUsage Usage => new()
        {
            InputTokens = _input,
            OutputTokens = _output,
            CachedInputTokens = _cacheRead,
            CacheWrite5mTokens = _cacheWrite,
            TotalTokens = _input + _output + _cacheRead + _cacheWrite
        };

        public bool SawToolCall { get; private set; }

        public global::System.Threading.Tasks.Task StartToolCallAsync(int index, string? toolUseId, string toolName)
        {
            // A missing or empty id is replaced with a new 32-character hex GUID so every call
            // start has an id.
            SawToolCall = true;
            return Write(new ModelToolCallStart(index,
                string.IsNullOrEmpty(toolUseId)
                    ? global::System.Guid.NewGuid().ToString("N")
                    : toolUseId,
                toolName));
        }

        /// <summary>
        /// Empty chunks emit no event and add nothing to the character count.
        /// </summary>
        public global::System.Threading.Tasks.Task AppendToolArgumentsAsync(int index, string argumentsJson) =>
            argumentsJson.Length == 0
                ? global::System.Threading.Tasks.Task.CompletedTask
                : Write(new ModelToolCallDelta(index, Counted(argumentsJson)));

        public global::System.Threading.Tasks.Task AppendTextAsync(int index, string chunk) =>
            chunk.Length == 0
                ? global::System.Threading.Tasks.Task.CompletedTask
                : Write(new ModelTextDelta(index, Counted(chunk)));

        public global::System.Threading.Tasks.Task AppendReasoningAsync(int index, string chunk) =>
            chunk.Length == 0
                ? global::System.Threading.Tasks.Task.CompletedTask
                : Write(new ModelReasoningDelta(index, Counted(chunk)));

        /// <summary>
        /// Each call overwrites the earlier values, so the last report wins and the estimate is not
        /// used.
        /// </summary>
        public void ReportUsage(int inputTokens, int outputTokens, int cacheReadTokens, int cacheWriteTokens)
        {
            _input = inputTokens;
            _output = outputTokens;
            _cacheRead = cacheReadTokens;
            _cacheWrite = cacheWriteTokens;
            _reported = true;
        }

        internal async global::System.Threading.Tasks.Task FinishAsync(string? stopReason)
        {
            // Without a report, input is the prompt estimate, output is estimated from the counted
            // characters, and both cache counts stay zero.
            if (!_reported)
            {
                _input = _estimatedInput;
                _output = (int)global::System.Math.Min(int.MaxValue, QuotaBasis.EstimatedTokensForChars(_generatedChars));
            }
            // The finish event always comes before the usage event.
            await Write(new ModelTurnFinished(stopReason)).ConfigureAwait(false);
            await Write(new ModelUsageReported(Usage)).ConfigureAwait(false);
        }

        private string Counted(string generated)
        {
            _generatedChars += generated.Length;
            return generated;
        }

        private global::System.Threading.Tasks.Task Write(ModelStreamEvent streamed) =>
            _events.WriteAsync(streamed).AsTask();
    }
}
