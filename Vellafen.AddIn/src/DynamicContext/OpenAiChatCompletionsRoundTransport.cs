/*
 * Sends one tool-using conversation round to an OpenAI-style chat completions endpoint and turns
 * the reply into a result holding model parts and a stop reason. ExecuteAsync builds the JSON body
 * from the request and posts it with a bearer key and optional trace headers. It then hands the
 * response either to the whole-body parser or to the server-sent-event parser, depending on the
 * streaming flag. Both parsers build a list of text and tool-use content blocks, which
 * MapFinishReasonToStopReason turns into a stop reason and ToModelParts into the returned message.
 * Tool arguments are parsed from JSON text into Document trees, with an empty object as the
 * fallback.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.AddIn.Core.Llm;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using Amazon.BedrockRuntime.Model;
using Amazon.Runtime.Documents;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// OpenAI-compatible <c>POST /chat/completions</c> (any port or host in full URL).
    /// Translates the shared Bedrock-shaped message list to OpenAI JSON and maps
    /// completions back to <see cref="StreamedConverseResult"/>.
    /// </summary>
    public sealed class OpenAiChatCompletionsRoundTransport : IToolRoundTransport, IDisposable
    {
        private readonly HttpClient _http;
        private readonly string _chatCompletionsUrl;
        private readonly string _apiKey;
        /// <summary>
        /// True only when the constructor created the client itself, so Dispose leaves a
        /// caller-supplied client for its owner to dispose.
        /// </summary>
        private readonly bool _ownsHttp;

        public OpenAiChatCompletionsRoundTransport(
            string apiKey,
            string chatCompletionsUrl,
            HttpClient? httpClient = null)
        {
            // A null key becomes empty so construction never fails on it; ExecuteAsync then
            // returns a failed result before any request is sent.
            _apiKey = apiKey ?? string.Empty;
            // The URL is posted to exactly as given, so it must be the complete endpoint address
            // including the path.
            _chatCompletionsUrl = chatCompletionsUrl ?? throw new ArgumentNullException(nameof(chatCompletionsUrl));
            if (httpClient is not null)
            {
                _http = httpClient;
                _ownsHttp = false;
            }
            else
            {
                // A client created here gets a long timeout, leaving room for slow completions.
                _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                _ownsHttp = true;
            }
        }

        public void Dispose()
        {
            if (_ownsHttp)
                _http.Dispose();
        }

        public async Task<StreamedConverseResult> ExecuteAsync(ToolRoundRequest request, CancellationToken cancellationToken)
        {
            // Whitespace-only keys count as missing, so no request is made without a usable bearer
            // token.
            if (string.IsNullOrWhiteSpace(_apiKey))
                return StreamedConverseResult.Failed("API key is not configured for this model provider.");

            var systemText = PromptPrefixWire.Instructions(request.System);
            var messagesArr = OpenAiModelMessageConverter.BuildOpenAiMessages(systemText, request.Messages);
            var toolsArr = OpenAiModelMessageConverter.BuildToolsArray(request.ToolSpecs, request.Messages);

            // With tool_choice set to auto, the model may answer with text, with tool calls, or
            // with both.
            var body = new JsonObject
            {
                ["model"] = request.ApiModelName,
                ["messages"] = messagesArr,
                ["tools"] = toolsArr,
                ["tool_choice"] = "auto"
            };

            // Temperature is sent only when the limits helper says this model name accepts it.
            if (!OpenAiChatCompletionLimits.ShouldOmitTemperature(request.ApiModelName))
                body["temperature"] = request.Inference.Temperature;

            // The output token cap is only applied when the request sets one; otherwise the body
            // carries no limit.
            if (request.Inference.MaxTokens is { } maxTokens)
                OpenAiChatCompletionLimits.ApplyMaxOutputTokens(body, request.ApiModelName, maxTokens);

            // Without this flag the server replies with one JSON body, which is read by
            // ParseNonStreamResponse below.
            if (request.UseStreaming)
                body["stream"] = true;

            var json = body.ToJsonString();
            using var req = new HttpRequestMessage(HttpMethod.Post, _chatCompletionsUrl);
            req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            // Trace headers are added only when an ambient trace context exists. The step index is
            // formatted with the invariant culture so the digits do not depend on the thread's
            // culture.
            var trace = AgentTraceContext.Current;
            if (trace is not null)
            {
                req.Headers.TryAddWithoutValidation(
                    "X-Vellafen-Trace-Id",
                    trace.TraceId);
                req.Headers.TryAddWithoutValidation(
                    "X-Vellafen-Step-Index",
                    trace.CurrentStep.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // ResponseHeadersRead returns once headers arrive, so a streamed body can be read line
            // by line instead of being buffered first. Both the request and the response are
            // disposed only after parsing finishes, because parsing is awaited inside this method.
            using var resp = await _http
                .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                // The error body is read in full, then cut to 800 characters for the log and 500
                // for the returned message.
                var body2 = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                Logger.Warn($"OpenAiChatCompletionsRoundTransport: HTTP {(int)resp.StatusCode}. Body: {Truncate(body2, 800)}");
                return StreamedConverseResult.Failed($"Chat API error {(int)resp.StatusCode}: {Truncate(body2, 500)}");
            }

            if (!request.UseStreaming)
            {
                var full = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                return ParseNonStreamResponse(full);
            }

            // Streamed deltas reach the round's observer: text as text, reasoning as reasoning.
            Action<int, string, bool>? onToken = request.Observer is { } observer
                ? (_, delta, reasoning) => { if (reasoning) observer.Reasoning(delta); else observer.Text(delta); }
                : null;
            // The step is passed through to onToken as its first argument, although the observer
            // lambda above ignores it.
            return await ParseSseStreamAsync(resp, request.Step, onToken, cancellationToken)
                .ConfigureAwait(false);
        }

        private static StreamedConverseResult ParseNonStreamResponse(string responseText)
        {
            try
            {
                using var doc = JsonDocument.Parse(responseText);
                var root = doc.RootElement;

                // An absent finish reason stays empty, which maps to end_turn unless the message
                // carries tool calls.
                string finishReason = "";
                if (root.TryGetProperty("choices", out var ch) && ch.ValueKind == JsonValueKind.Array && ch.GetArrayLength() > 0)
                {
                    // Only the first choice is read; any further choices are ignored.
                    var choice0 = ch[0];
                    if (choice0.TryGetProperty("finish_reason", out var fr))
                        finishReason = fr.GetString() ?? "";

                    if (choice0.TryGetProperty("message", out var msg))
                    {
                        var contentBlocks = MessageElementToContentBlocks(msg);
                        var stopReason = MapFinishReasonToStopReason(finishReason, contentBlocks);
                        return new StreamedConverseResult
                        {
                            Success = true,
                            IsStreamed = false,
                            StopReason = stopReason,
                            ReconstructedMessage = ToModelParts(contentBlocks)
                        };
                    }
                }

                // Reached when choices is missing or empty, or when the first choice has no
                // message.
                return StreamedConverseResult.Failed("Empty chat completion response.");
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result rather than propagating, including JSON
                // syntax errors and GetString on a finish_reason that is not a string.
                return StreamedConverseResult.Failed("Failed to parse chat completion: " + ex.Message);
            }
        }

        private static async Task<StreamedConverseResult> ParseSseStreamAsync(
            HttpResponseMessage resp,
            int step,
            Action<int, string, bool>? onToken,
            CancellationToken ct)
        {
            using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);

            // Collects all streamed text for the final message, whether or not an observer is
            // present.
            var textSb = new System.Text.StringBuilder();
            // Models commonly emit preamble prose before/with native tool_calls.
            // Buffer deltas until turn completion; they are replayed only when
            // the turn ends with a tool call.
            var pendingTextDeltas = new List<string>();
            // Tool call fragments are keyed by their index so that the pieces of each call are
            // merged in arrival order.
            var toolByIndex = new Dictionary<int, ToolCallStreamAcc>();
            // The last non-empty finish_reason seen in the stream wins.
            string? finishReason = null;

            while (!reader.EndOfStream)
            {
                ct.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Blank lines and any line not starting with "data:" are skipped.
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;

                // For example, "data: {...}" becomes "{...}": the five-character prefix is removed
                // and the optional space is trimmed. The "[DONE]" sentinel ends reading even if
                // more lines follow.
                var payload = line.Substring(5).Trim();
                if (payload == "[DONE]") break;

                try
                {
                    // Each payload is parsed on its own, and the catch below swallows failures, so
                    // one malformed chunk loses only its own deltas.
                    using var doc = JsonDocument.Parse(payload);
                    var root = doc.RootElement;
                    if (!root.TryGetProperty("choices", out var choices)
                        || choices.ValueKind != JsonValueKind.Array
                        || choices.GetArrayLength() == 0)
                        continue;

                    var choice0 = choices[0];
                    // Most chunks carry a null finish_reason; only a non-empty string overwrites
                    // the stored value.
                    if (choice0.TryGetProperty("finish_reason", out var frEl)
                        && frEl.ValueKind == JsonValueKind.String)
                    {
                        var fr = frEl.GetString();
                        if (!string.IsNullOrEmpty(fr))
                            finishReason = fr;
                    }

                    if (!choice0.TryGetProperty("delta", out var delta)) continue;

                    if (delta.TryGetProperty("content", out var contentEl)
                        && contentEl.ValueKind == JsonValueKind.String)
                    {
                        var piece = contentEl.GetString();
                        if (!string.IsNullOrEmpty(piece))
                        {
                            // Pieces are buffered for a later replay only when an observer exists,
                            // so no list is filled when nobody listens.
                            textSb.Append(piece);
                            if (onToken is not null)
                                pendingTextDeltas.Add(piece);
                        }
                    }

                    if (delta.TryGetProperty("tool_calls", out var tcs)
                        && tcs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var tc in tcs.EnumerateArray())
                        {
                            // Fragments without an integer index cannot be matched to a call and
                            // are dropped.
                            if (!tc.TryGetProperty("index", out var idxEl) || !idxEl.TryGetInt32(out var idx))
                                continue;

                            if (!toolByIndex.TryGetValue(idx, out var acc))
                            {
                                acc = new ToolCallStreamAcc();
                                toolByIndex[idx] = acc;
                            }

                            // Id and name are overwritten by any non-empty value, but arguments
                            // are appended. For example, the fragments {"ci and ty":"X"} join into
                            // {"city":"X"}.
                            if (tc.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                            {
                                var v = idEl.GetString();
                                if (!string.IsNullOrEmpty(v)) acc.Id = v!;
                            }

                            if (tc.TryGetProperty("function", out var fn))
                            {
                                if (fn.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
                                {
                                    var v = nameEl.GetString();
                                    if (!string.IsNullOrEmpty(v)) acc.Name = v!;
                                }
                                if (fn.TryGetProperty("arguments", out var argEl) && argEl.ValueKind == JsonValueKind.String)
                                {
                                    var v = argEl.GetString();
                                    if (!string.IsNullOrEmpty(v)) acc.Arguments.Append(v);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    /* skip malformed chunk */
                }
            }

            // Text comes first as a single block, followed by tool calls in ascending index order.
            var blocks = new List<ContentBlock>();
            if (textSb.Length > 0)
                blocks.Add(new ContentBlock { Text = textSb.ToString() });

            foreach (var kv in toolByIndex.OrderBy(k => k.Key))
            {
                var acc = kv.Value;
                // Accumulators that never received a name produce no block.
                if (string.IsNullOrWhiteSpace(acc.Name)) continue;

                var input = ParseToolInput(acc.Arguments.ToString());
                blocks.Add(new ContentBlock
                {
                    ToolUse = new ToolUseBlock
                    {
                        ToolUseId = string.IsNullOrWhiteSpace(acc.Id) ? "call_" + Guid.NewGuid().ToString("N")[..12] : acc.Id,
                        Name = acc.Name,
                        Input = input
                    }
                });
            }

            var stopReason = MapFinishReasonToStopReason(finishReason ?? "", blocks);
            // Replay happens only after the whole stream has been read, so the observer receives
            // the buffered text in one burst. Each piece is sent with this round's step and marked
            // as not reasoning.
            if (onToken is not null
                && pendingTextDeltas.Count > 0
                && string.Equals(stopReason, "tool_use", StringComparison.Ordinal))
            {
                foreach (var d in pendingTextDeltas)
                    onToken(step, d, false);
            }

            return new StreamedConverseResult
            {
                Success = true,
                IsStreamed = true,
                StopReason = stopReason,
                ReconstructedMessage = ToModelParts(blocks)
            };
        }

        /// <summary>The round's result carries model parts: each block read from the completion becomes one.</summary>
        private static List<ModelPart> ToModelParts(List<ContentBlock> blocks) =>
            blocks.Select(block => block.ToolUse is { } use
                    ? ModelPart.OfToolCall(use.ToolUseId ?? "", use.Name ?? "",
                        OpenAiBedrockMessageConverter.DocumentToJsonNode(use.Input) ?? new JsonObject())
                    : ModelPart.OfText(block.Text ?? ""))
                .ToList();

        /// <summary>
        /// A null or empty content value yields no text block, which is the usual case for a
        /// message that only holds tool calls.
        /// </summary>
        private static List<ContentBlock> MessageElementToContentBlocks(JsonElement msg)
        {
            var list = new List<ContentBlock>();
            if (msg.TryGetProperty("content", out var cEl) && cEl.ValueKind == JsonValueKind.String)
            {
                var txt = cEl.GetString();
                if (!string.IsNullOrEmpty(txt))
                    list.Add(new ContentBlock { Text = txt });
            }

            if (!msg.TryGetProperty("tool_calls", out var tcs) || tcs.ValueKind != JsonValueKind.Array)
                return list;

            foreach (var tc in tcs.EnumerateArray())
            {
                // A missing id is kept as an empty string here; unlike the streamed path, no id is
                // generated.
                var id = tc.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                if (!tc.TryGetProperty("function", out var fn))
                    continue;

                var name = fn.TryGetProperty("name", out var nEl) ? nEl.GetString() ?? "" : "";
                // Missing arguments default to "{}", which parses to an empty object.
                var args = fn.TryGetProperty("arguments", out var aEl) ? aEl.GetString() ?? "{}" : "{}";
                var input = ParseToolInput(args);
                list.Add(new ContentBlock
                {
                    ToolUse = new ToolUseBlock
                    {
                        ToolUseId = id,
                        Name = name,
                        Input = input
                    }
                });
            }

            return list;
        }

        /// <summary>
        /// The order of checks decides the result. A "tool_calls" finish or any tool block gives
        /// tool_use, even when the finish is "stop" or "length". Only after that does "length" give
        /// max_tokens. For example, "length" with one tool block gives tool_use, while "length"
        /// with text only gives max_tokens. Matching ignores case.
        /// </summary>
        private static string MapFinishReasonToStopReason(
            string finish,
            List<ContentBlock> blocks)
        {
            if (string.Equals(finish, "tool_calls", StringComparison.OrdinalIgnoreCase))
                return "tool_use";
            if (blocks.Any(b => b.ToolUse is not null))
                return "tool_use";
            if (string.Equals(finish, "length", StringComparison.OrdinalIgnoreCase))
                return "max_tokens";
            return "end_turn";
        }

        /// <summary>
        /// One shared empty-object document is returned for blank or unparsable arguments and for
        /// JSON null or undefined values.
        /// </summary>
        private static readonly Document EmptyObjectDocument =
            new(new Dictionary<string, Document>());

        private static Document ParseToolInput(string json)
        {
            // Blank argument text is treated as an empty object rather than as a parse error.
            if (string.IsNullOrWhiteSpace(json))
                return EmptyObjectDocument;

            try
            {
                using var doc = JsonDocument.Parse(json);
                return ConvertJsonElementToDocument(doc.RootElement);
            }
            catch
            {
                // Invalid JSON, such as arguments cut off mid-stream, silently becomes an empty
                // object instead of failing the round.
                return EmptyObjectDocument;
            }
        }

        /// <summary>
        /// Converts a JSON value recursively. Every number becomes a double, so 3 becomes 3.0, and
        /// a number that TryGetDouble rejects becomes 0.0. A repeated object key keeps its last
        /// value because the dictionary indexer overwrites it.
        /// </summary>
        private static Document ConvertJsonElementToDocument(JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.Object => new Document(
                    element.EnumerateObject().Aggregate(
                        new Dictionary<string, Document>(),
                        (dict, p) =>
                        {
                            dict[p.Name] = ConvertJsonElementToDocument(p.Value);
                            return dict;
                        })),
                JsonValueKind.Array => new Document(
                    element.EnumerateArray().Select(ConvertJsonElementToDocument).ToList()),
                JsonValueKind.String => new Document(element.GetString() ?? ""),
                JsonValueKind.Number =>
                    element.TryGetDouble(out var d)
                        ? new Document(d)
                        : new Document(0.0),
                JsonValueKind.True => new Document(true),
                JsonValueKind.False => new Document(false),
                _ => EmptyObjectDocument
            };
        }

        /// <summary>
        /// Returns "" for null. For example, a 1000-character string with max 500 becomes its first
        /// 500 characters followed by "...".
        /// </summary>
        private static string Truncate(string? s, int max)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s ?? "";
            return s[..max] + "...";
        }

        /// <summary>
        /// Mutable per-index state for one streamed tool call, filled while the stream is read and
        /// read back once it has ended.
        /// </summary>
        private sealed class ToolCallStreamAcc
        {
            public string Id = "";
            public string Name = "";
            public System.Text.StringBuilder Arguments = new();
        }
    }
}
