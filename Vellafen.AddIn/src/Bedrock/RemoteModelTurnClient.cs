using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Usage;
using Vellafen.Shared;
using Vellafen.AddIn.Utils;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// Talks to the Vellafen.Api model gateway — the one call the agent loop makes.
///
/// Every call goes through the single authenticated gateway exchange with a
/// Vellafen access token.
/// </summary>
public sealed class RemoteModelTurnClient : IModelTurnClient
{
    private readonly IModelGatewayExchange _exchange;
    private readonly ModelThrottlePolicy _throttle;
    private readonly PolledTurnExchange _polled;

    private const string TurnErrorLabel = "Model API error";
    private const string TurnStreamErrorLabel = "Model stream error";

    /// <summary>
    /// Debug-trace length cap for the most recent message in a turn-stream
    /// request body.
    /// </summary>
    private const int DebugNewestMessageLogChars = 8000;

    /// <summary>Debug-trace length of the body digest prefix — enough to tell requests
    /// apart or confirm two are identical, short enough for a log line.</summary>
    private const int BodyDigestHexChars = 16;
    /// <summary>The one tier title generation asks for; its own hop's ceiling.</summary>
    private static readonly HopBudget ChatTitleBudget = HopPolicy.For(ModelHop.ChatTitle);

    /// <summary>The gateway's answer to the most recent model request, handed to the
    /// panel loop so the status line reports what answered.</summary>
    public Action<string>? OnServedModel { get; set; }

    public RemoteModelTurnClient()
        : this(VellafenGatewayExchange.Instance, ModelThrottlePolicy.Gateway)
    {
    }

    /// <summary>Injectible core. <paramref name="pollWait"/> is the wait between job polls
    /// (production: a real delay) and <paramref name="time"/> the clock the poll deadline
    /// measures against (production: the system clock).</summary>
    internal RemoteModelTurnClient(
        IModelGatewayExchange exchange,
        ModelThrottlePolicy throttle,
        Func<TimeSpan, CancellationToken, Task>? pollWait = null,
        TimeProvider? time = null)
    {
        _exchange = exchange ?? throw new ArgumentNullException(nameof(exchange));
        _throttle = throttle ?? throw new ArgumentNullException(nameof(throttle));
        // The poll wait defaults to a real Task.Delay and the clock to the system clock. Tests can
        // pass replacements so polling runs without waiting.
        _polled = new PolledTurnExchange(
            exchange,
            pollWait ?? ((wait, ct) => Task.Delay(wait, ct)),
            CredentialUnavailableException.ForMissingToken,
            Logger.Warn,
            time ?? TimeProvider.System);
    }

    private static string DefaultModel => ModelCatalog.GetDefault().ModelId;

    /// <summary>
    /// Gateway calls are always allowed; credentials are resolved per request.
    /// </summary>
    public bool HasApiKey => true;

    public void Dispose()
    {
        // Shared via VellafenGatewayExchange.Instance (process-lifetime); nothing disposable lives here.
    }

    private static string Base() => VellafenApiBase.RequireBaseUrl();

    /// <summary>
    /// Rewrites any <c>"bytes":"&lt;huge-base64&gt;"</c> string in a turn-stream
    /// request body into a redacted placeholder, so the trace logs the request
    /// shape without dumping base64 payloads into the log. Only runs of 40+
    /// characters match; shorter strings are left untouched.
    /// </summary>
    internal static string RedactBytesForLog(string json)
        => Regex.Replace(
            json,
            """
            "bytes"\s*:\s*"([^"]{40,})"
            """,
            m => $"\"bytes\":\"<REDACTED {m.Groups[1].Value.Length} chars>\"");

    /// <summary>
    /// The turn-stream's debug trace: a digest of the whole body, its length, and the
    /// newest message (byte payloads redacted, length capped), so one request can be
    /// told apart from the previous one.
    /// </summary>
    internal static string DescribeTurnStreamBody(ModelTurnRequest request, string body)
    {
        // The newest message is serialized again on its own, so its size and content can be logged
        // separately from the whole body. With no messages, an empty string is logged.
        string newestMessage = request.Messages is { Count: > 0 } messages
            ? ModelTurnWire.WriteRequest(new ModelTurnRequest { Messages = [messages[^1]] })
            : string.Empty;

        // Only the first 16 hex characters of the SHA-256 digest are logged. That is enough to
        // tell two bodies apart, and identical bodies always produce the same prefix.
        string digest = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
        return "[ModelTurn] turn-stream body sha256=" +
               digest[..BodyDigestHexChars] +
               $" chars={body.Length}" +
               $" newestMessageChars={newestMessage.Length}" +
               " newestMessage=" + TextTruncation.Ellipsize(RedactBytesForLog(newestMessage), DebugNewestMessageLogChars);
    }

    /// <summary>
    /// The turn-stream's outgoing request shape, reduced to sizes — model, message
    /// count, tool count, system prompt length and body length.
    /// </summary>
    internal static string DescribeTurnStreamShape(ModelTurnRequest request, int bodyChars)
    {
        long systemChars = 0;
        // A null system list counts as empty, and parts without text add zero. The sum is a long
        // so many large parts cannot overflow it.
        foreach (ModelPart part in request.System ?? [])
            systemChars += part.Text?.Length ?? 0;
        return "[ModelTurn] turn-stream shape" +
               " model=" + (request.ModelId ?? string.Empty) +
               $" messages={request.Messages?.Count ?? 0}" +
               $" tools={request.Tools?.Specs?.Count ?? 0}" +
               $" systemChars={systemChars}" +
               $" bodyChars={bodyChars}";
    }

    /// <summary>
    /// What the open cost, split into serializing the request body and posting it
    /// until the status line arrived.
    /// </summary>
    internal static string DescribeTurnStreamOpen(long serializeMs, long uploadAndOpenMs, int status)
        => "[ModelTurn] turn-stream open" +
           $" serializeMs={serializeMs}" +
           $" uploadAndOpenMs={uploadAndOpenMs}" +
           $" status={status}";

    /// <summary>
    /// Request with content for the gateway, tagged with the model tier, usage
    /// context and agent trace headers.
    /// </summary>
    private static HttpRequestMessage Request(
        HttpMethod method, string relative, HttpContent? content, string? modelId = null)
    {
        // The trailing slash is trimmed from the base URL, so a base ending in '/' plus a relative
        // path starting with '/' does not produce a double slash.
        HttpRequestMessage request = new(method, Base().TrimEnd('/') + relative) { Content = content };
        if (!string.IsNullOrWhiteSpace(modelId))
            request.Headers.TryAddWithoutValidation("X-Vellafen-Model-Tier", ModelCatalog.TierTokenFor(modelId));
        UsageRequestContext? usageContext = UsageRequestContext.Current;
        // A request without a declared mode is sent as "ask", and the gap is logged.
        string? mode = usageContext?.Mode;
        // Whitespace counts as undeclared, just like null. The mode header is therefore always
        // present, while the other usage headers are added only when they have a value.
        if (string.IsNullOrWhiteSpace(mode))
        {
            mode = "ask";
            Logger.Warn($"[ModelTurn] {relative} declared no mode; sending {mode}.");
        }
        request.Headers.TryAddWithoutValidation("X-Vellafen-Mode", mode);
        if (usageContext is not null)
        {
            if (!string.IsNullOrWhiteSpace(usageContext.ChatId))
                request.Headers.TryAddWithoutValidation("X-Vellafen-Chat-Id", usageContext.ChatId);
            // Only when the caller declared one -- an undeclared call pins nothing.
            if (usageContext.ModelHop is ModelHop hop)
            {
                request.Headers.TryAddWithoutValidation("X-Vellafen-Model-Hop", HopPolicy.TokenOf(hop));

                // The reasoning-effort header is added only together with a declared hop. A call
                // without a hop sends neither header.
                request.Headers.TryAddWithoutValidation(
                    "X-Vellafen-Reasoning-Effort",
                    usageContext.ReasoningEffortFor(modelId));
            }

            if (!string.IsNullOrWhiteSpace(usageContext.DrawingHop))
                request.Headers.TryAddWithoutValidation("X-Vellafen-Hop", usageContext.DrawingHop);
            if (!string.IsNullOrWhiteSpace(usageContext.RoundId))
                request.Headers.TryAddWithoutValidation("X-Vellafen-Round-Id", usageContext.RoundId);
            if (usageContext.Speculative)
                request.Headers.TryAddWithoutValidation("X-Vellafen-Speculation", "prewarm");
        }

        // Agent trace: correlate every request of the decision loop. Present only while
        // a decision-loop trace is active.
        AgentTraceContext? trace = AgentTraceContext.Current;
        // The trace id and step index are sent together or not at all. A trace with a blank id
        // adds neither header.
        if (trace is not null && !string.IsNullOrWhiteSpace(trace.TraceId))
        {
            request.Headers.TryAddWithoutValidation("X-Vellafen-Trace-Id", trace.TraceId);
            request.Headers.TryAddWithoutValidation(
                "X-Vellafen-Step-Index",
                trace.CurrentStep.ToString(CultureInfo.InvariantCulture));
        }
        return request;
    }

    private string ResolveModel(string? modelOverride)
    {
        // A blank or whitespace override also falls back to the catalog default.
        return string.IsNullOrWhiteSpace(modelOverride) ? DefaultModel : modelOverride;
    }

    /// <summary>
    /// Concatenated text across the assistant message's text parts.
    /// </summary>
    internal static string ExtractTurnText(ModelTurnResponse response)
    {
        if (response.Message?.Parts is null)
            return "";
        // Each part is trimmed, and blank parts are dropped before joining. This avoids runs of
        // empty paragraphs, and a response with no text yields "".
        return string.Join("\n\n",
                response.Message.Parts
                    .Select(part => part.Text?.Trim())
                    .Where(text => !string.IsNullOrEmpty(text)))
            .Trim();
    }

    private Task<ModelTurnResponse> PostTurnAsync(
        ModelTurnRequest request,
        CancellationToken cancellationToken)
    {
        // The SAME body goes on whichever wire the hop's policy selects.
        string json = ModelTurnWire.WriteRequest(request);
        // The polled-or-attached choice is made once, from the hop in the ambient usage context,
        // before the throttle runs. A context change during a throttle wait does not switch the
        // wire.
        bool polled = HopPolicy.IsPolled(UsageRequestContext.Current?.ModelHop);
        return _throttle.SendAsync(
            () => polled ? PollTurnOnceAsync(request, json, cancellationToken) : PostTurnOnceAsync(request, json, cancellationToken),
            "/api/v1/model/turn",
            cancellationToken);
    }

    /// <summary>The attached wire: the answer rides back on the same HTTP response as the
    /// request.</summary>
    private async Task<ModelTurnResponse> PostTurnOnceAsync(
        ModelTurnRequest request,
        string json,
        CancellationToken cancellationToken)
    {
        // JsonBody yields a fresh content per send.
        Func<HttpContent> body = VellafenApiClient.JsonBody(json);
        using HttpResponseMessage resp = await _exchange
            .SendAsync(
                () => Request(HttpMethod.Post, "/api/v1/model/turn", body(), request.ModelId),
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw CredentialUnavailableException.ForMissingToken();
        string respBody = await resp.Content
            .ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        // The tier verdict rides the same response and folds into the answer.
        ModelTurnAnswer answer = new(
            (int)resp.StatusCode,
            respBody,
            EffectiveModelAdvisory.EffectiveModelIn(resp),
            UpstreamStatusException.RetryAfterOf(resp))
        { TierChange = EffectiveModelAdvisory.TierChangeIn(resp) };
        return ReadAnswer(answer, resp, request.ModelId);
    }

    /// <summary>The polled wire: submit the turn as a job and collect the answer, then
    /// the SAME <see cref="ReadAnswer"/> judges it, so a polled turn and an attached
    /// one cannot disagree about what an answer means.
    ///
    /// On a gateway with no turn-job routes this sends the turn attached instead.</summary>
    private async Task<ModelTurnResponse> PollTurnOnceAsync(
        ModelTurnRequest request,
        string json,
        CancellationToken cancellationToken)
    {
        PolledTurn? polled = await _polled.CompleteAsync(
            new TurnJobRequest(
                (method, jobId, content) => Request(method, VellafenRoutes.ModelTurnJob(jobId), content, request.ModelId)),
            VellafenApiClient.JsonBody(json),
            VellafenApiTimeouts.Inference,
            cancellationToken).ConfigureAwait(false);

        // A null result means the gateway has no turn-job routes. In that case the
        // already-serialized body is sent on the attached wire instead.
        if (polled is null)
        {
            Logger.Info("[ModelTurn] the gateway offers no turn jobs; this turn is sent attached.");
            return await PostTurnOnceAsync(request, json, cancellationToken).ConfigureAwait(false);
        }

        // The polled turn owns its carrier response. ReadAnswer must finish with it before the
        // using block disposes it.
        using (polled)
            return ReadAnswer(polled.Answer, polled.Carrier, request.ModelId);
    }

    /// <summary>The one judgement of a turn's answer, whichever wire carried it. Non-2xx
    /// throws the upstream failure; a 2xx answer is observed for the effective model and
    /// the lineup, then parsed. The carrier is what the lineup observation reads.</summary>
    private ModelTurnResponse ReadAnswer(ModelTurnAnswer answer, HttpResponseMessage carrier, string? requestedModel)
    {
        // Any status outside 200–299 throws before any advisory, lineup or served-model
        // observation. A failed answer therefore never updates the status line.
        if (answer.Status is < 200 or >= 300)
            throw UpstreamFailure.For(answer.Status, answer.Body, TurnErrorLabel, answer.RetryAfter);

        EffectiveModelAdvisory.Observe(answer, requestedModel);

        // Every turn response doubles as the channel for a fresher lineup picture.
        RemoteLineupClient.Observe(carrier);
        // The served model falls back from the gateway's effective model, to the requested one, to
        // the catalog default.
        OnServedModel?.Invoke(answer.EffectiveModel ?? requestedModel ?? DefaultModel);
        // A 2xx response whose body does not parse is reported as invalid JSON rather than
        // returned as null.
        return ModelTurnWire.ReadResponse(answer.Body)
            ?? throw new InvalidOperationException("Invalid model turn response JSON.");
    }

    private async Task<string> SendPromptAsync(
        string systemPrompt,
        string userPrompt,
        int maxTokens,
        float temperature,
        CancellationToken cancellationToken,
        string? modelId)
    {
        ModelTurnRequest request = new()
        {
            ModelId = modelId ?? DefaultModel,
            System = [ModelPart.OfText(systemPrompt)],
            Messages = [ModelMessage.OfUserText(userPrompt)],
            Inference = new ModelInference { MaxTokens = maxTokens, Temperature = temperature },
        };
        ModelTurnResponse response = await PostTurnAsync(request, cancellationToken).ConfigureAwait(false);
        return ExtractTurnText(response);
    }

    public Task<string> SendChatAsync(
        string prompt,
        CancellationToken cancellationToken = default,
        string? modelOverride = null)
    {
        string model = ResolveModel(modelOverride);
        return SendPromptAsync(
            AgentPromptLibrary.ChatAssistantSystem.Text,
            prompt,
            ChatTitleBudget.OutputTokensOr(8192),
            ChatTitleBudget.Temperature.GetValueOrDefault(),
            cancellationToken,
            model);
    }

    public Task<ModelTurnResponse> CompleteTurnAsync(
        ModelTurnRequest request,
        CancellationToken cancellationToken = default)
    {
        return PostTurnAsync(request, cancellationToken);
    }

    public IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(
        ModelTurnRequest request,
        CancellationToken cancellationToken = default)
    {
        return StreamTurnAsync(request, onOpened: static () => { }, cancellationToken);
    }

    public async IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(
        ModelTurnRequest request,
        Action onOpened,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Serialize once, then open THROUGH THE THROTTLE (the same one-in-flight guard the
        // non-stream turn uses). The stopwatch times the serialization.
        Stopwatch opening = Stopwatch.StartNew();
        string json = ModelTurnWire.WriteRequest(request);
        long serializeMs = opening.ElapsedMilliseconds;
        Logger.Info(DescribeTurnStreamShape(request, json.Length));
        if (VellafenRuntimeMode.DebugLogsEnabled)
            Logger.Debug(DescribeTurnStreamBody(request, json));

        // The throttle wraps only the open, including the first-event peek. Reading the rest of
        // the stream happens after the throttle call returns.
        OpenedStream opened = await _throttle.SendAsync(
            () => OpenStreamAsync(request, json, serializeMs, onOpened, cancellationToken),
            "/api/v1/model/turn-stream",
            cancellationToken).ConfigureAwait(false);

        await using (opened)
        {
            // The open call already pulled the first event to catch a fault frame early. That
            // event has to be replayed here, or the caller would lose it. If the stream was empty,
            // HasEvent is false and nothing is replayed.
            if (opened.HasEvent)
                yield return opened.Events.Current;

            // Later events come straight off the same enumerator. A fault frame arriving
            // mid-stream throws from MoveNextAsync here, and the await using still disposes
            // everything.
            while (await opened.Events.MoveNextAsync().ConfigureAwait(false))
                yield return opened.Events.Current;
        }
    }

    /// <summary>
    /// Owns the gateway connection for the whole stream turn: the overall cancellation
    /// deadline (<see cref="VellafenApiTimeouts.Inference"/>), the open response / reader /
    /// enumerator, and their disposal in the right order. The enumerator must be disposed
    /// before the reader it wraps.
    /// </summary>
    private sealed class OpenedStream : IAsyncDisposable
    {
        private readonly CancellationTokenSource _deadline;
        private readonly HttpResponseMessage _response;
        private readonly StreamReader _reader;

        public OpenedStream(
            CancellationTokenSource deadline,
            HttpResponseMessage response,
            StreamReader reader,
            IAsyncEnumerator<ModelStreamEvent> events,
            bool hasEvent)
        {
            _deadline = deadline;
            _response = response;
            _reader = reader;
            Events = events;
            HasEvent = hasEvent;
        }

        public IAsyncEnumerator<ModelStreamEvent> Events { get; }
        public bool HasEvent { get; }

        public async ValueTask DisposeAsync()
        {
            // Disposal order matters: the enumerator reads from the reader, so it must stop before
            // the reader closes. The reader wraps the response stream, so the reader closes before
            // the response. The deadline goes last because the enumerator's token belongs to it.
            await Events.DisposeAsync().ConfigureAwait(false);
            _reader.Dispose();
            _response.Dispose();
            _deadline.Dispose();
        }
    }

    /// <summary>
    /// Opens the turn-stream request, then peeks the first event so a fault frame on an
    /// otherwise-OK HTTP response surfaces as a status exception from this call. On
    /// failure everything opened so far is disposed and the exception propagates.
    /// </summary>
    private async Task<OpenedStream> OpenStreamAsync(
        ModelTurnRequest request,
        string json,
        long serializeMs,
        Action onOpened,
        CancellationToken cancellationToken)
    {
        // Timed from entry: covers posting the request until the status line arrives.
        Stopwatch uploading = Stopwatch.StartNew();

        // Overall deadline for the open, the first-event read and the rest of the stream;
        // on success it is handed to the opened stream, which disposes it.
        CancellationTokenSource deadline =
            VellafenApiClient.Deadline(VellafenApiTimeouts.Inference, cancellationToken);
        // These start as null so the catch block can tell how far the open got and dispose only
        // what exists.
        HttpResponseMessage? resp = null;
        StreamReader? sr = null;
        IAsyncEnumerator<ModelStreamEvent>? enumerator = null;
        try
        {
            Func<HttpContent> body = VellafenApiClient.JsonBody(json);

            // The body is built again inside the factory on every send. This lets the exchange
            // rebuild the request, for example after a credential refresh, without reusing
            // HttpContent that was already consumed.
            resp = await _exchange
                .SendStreamAsync(
                    () => Request(HttpMethod.Post, "/api/v1/model/turn-stream", body(), request.ModelId),
                    deadline.Token)
                .ConfigureAwait(false)
                ?? throw CredentialUnavailableException.ForMissingToken();

            Logger.Info(DescribeTurnStreamOpen(serializeMs, uploading.ElapsedMilliseconds, (int)resp.StatusCode));

            // A non-success status is surfaced rather than announced as success.
            if (!resp.IsSuccessStatusCode)
            {
                // The error body is read under the same deadline, so a slow error response cannot
                // hang the open.
                string errBody = await resp.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
                Logger.Warn($"[ModelTurn] turn-stream {(int)resp.StatusCode} body='{errBody}' headers={resp.Headers}");
                throw UpstreamFailure.For(resp, errBody, TurnStreamErrorLabel);
            }

            // The open succeeded: the gateway is answering. Which model answered rides the
            // same carrier.
            EffectiveModelAdvisory.Observe(resp, request.ModelId);
            RemoteLineupClient.Observe(resp);
            // The fallback order is the requested model, then the catalog default. The status line
            // always gets a name, even when the request named no model.
            OnServedModel?.Invoke(EffectiveModelAdvisory.ServedModel(resp, request.ModelId ?? DefaultModel));

            // Tell the caller the stream has opened.
            onOpened();

            Stream stream = await resp.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            sr = new StreamReader(stream);
            // The enumerator gets the deadline token, not the caller's token. The overall
            // inference deadline therefore also bounds a stream that stalls after opening.
            enumerator = ReadStreamAsync(sr, deadline.Token).GetAsyncEnumerator(deadline.Token);

            // Pull the first event only to surface an errored stream as an entry-call status exception.
            bool hasEvent = await enumerator.MoveNextAsync().ConfigureAwait(false);
            // From here on, the OpenedStream owns the deadline, the response, the reader and the
            // enumerator. This method must not dispose them after this point.
            return new OpenedStream(deadline, resp, sr, enumerator, hasEvent);
        }
        catch
        {
            // Release whatever was opened before the failure, in the same order OpenedStream uses.
            // The deadline is disposed here only because ownership never passed to an
            // OpenedStream.
            if (enumerator is not null)
                await enumerator.DisposeAsync().ConfigureAwait(false);
            sr?.Dispose();
            resp?.Dispose();
            deadline.Dispose();
            throw;
        }
    }

    internal static async IAsyncEnumerable<ModelStreamEvent> ReadStreamAsync(
        TextReader sr,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The loop ends when ReadLineAsync returns null at end of stream. The stream then
        // completes normally with no closing event required.
        while (await sr.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            // Blank lines, such as separators between stream frames, carry no event and are
            // skipped.
            if (string.IsNullOrWhiteSpace(line))
                continue;

            ModelStreamEvent? evt = ModelStreamWire.Read(line);
            // A line the wire reader cannot turn into an event is dropped, not treated as an
            // error.
            if (evt is null)
                continue;
            // A fault frame becomes an exception instead of being yielded, so callers never see a
            // ModelStreamFaulted event. RetryAfterSeconds, if present, is turned into a TimeSpan,
            // for example 30 becomes 00:00:30.
            if (evt is ModelStreamFaulted f)
                throw new UpstreamStatusException(
                    f.UpstreamStatus, f.Message, f.Failure,
                    f.RetryAfterSeconds is { } s ? TimeSpan.FromSeconds(s) : null);
            yield return evt;
        }
    }
}
