/*
 * Sends chat requests to a remote gateway over HTTP, attaching the user's bearer token plus usage
 * and agent-trace headers to every call. SendChatAsync resolves a model, then
 * SendBedrockRequestAsync picks one of three routes by model id: an OpenAI-style chat endpoint, a
 * raw invoke-model endpoint for older gemma ids, or Converse. ConverseWithToolsAsync posts a
 * caller-built Converse request, and ConverseStreamWireAsync reads newline-delimited JSON from
 * converse-stream, turning each line's "kind" into a wire event. All instances share one static
 * HttpClient. The model id and output cap are read from the environment once, in the constructor.
 */
using Amazon.BedrockRuntime.Model;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Llm;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Serialization;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Bedrock
{
    /// <summary>
    /// Chat client that forwards Bedrock and OpenAI-family requests through the VELLAFEN gateway, authenticated
    /// with the signed-in user's bearer token.
    /// </summary>
    public sealed class RemoteBedrockChatClient : IBedrockChatClient
    {
        /// <summary>
        /// Static, so every instance and every request reuses the same connection pool and timeout.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            // Generous timeout for long-running model responses.
            Timeout = TimeSpan.FromMinutes(15)
        };

        /// <summary>
        /// Used to serialize and deserialize Converse requests and responses: camelCase names, null
        /// and default-valued properties left out, and converters for SDK documents, base64 memory
        /// streams and SDK constant classes.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSettings;
        /// <summary>
        /// Fixed at construction. Changing the environment variables later has no effect on an
        /// existing instance.
        /// </summary>
        private readonly string _defaultModel;
        /// <summary>
        /// Already clamped to MinMaxTokens..MaxMaxTokens by ParseMaxTokens, so callers never see an
        /// out-of-range value.
        /// </summary>
        private readonly int _defaultMaxTokens;

        /// <summary>Floor for the output cap. Anything below this is treated as misconfiguration.</summary>
        private const int MinMaxTokens = 256;

        /// <summary>Ceiling for the output cap.</summary>
        private const int MaxMaxTokens = 32768;

        /// <summary>Industry-standard ChatGPT-class default. Used when BEDROCK_MAX_TOKENS is unset/invalid.</summary>
        private const int FallbackMaxTokens = 4096;

        public RemoteBedrockChatClient()
        {
            _jsonSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters =
                {
                    new AmazonDocumentNewtonsoftConverter(),
                    new MemoryStreamBase64NewtonsoftConverter(),
                    new AmazonConstantClassNewtonsoftConverter()
                }
            };
            // Nested lookups give a priority order: BEDROCK_CHAT_MODEL_ID wins, then
            // GEMMA_MODEL_ID, then the catalog's default model id.
            _defaultModel = EnvLoader.GetEnv("BEDROCK_CHAT_MODEL_ID", EnvLoader.GetEnv("GEMMA_MODEL_ID", ModelCatalog.GetDefault().ModelId));
            _defaultMaxTokens = ParseMaxTokens();
        }

        /// <summary>
        /// Parses the BEDROCK_MAX_TOKENS env value (when present). Falls back to the industry-standard ChatGPT-class
        /// default when the env var is unset/blank/invalid. The value is silently clamped — there is no payload-
        /// level signal back to the AddIn, so we keep the resolution local and let the API enforce the request
        /// ceiling.
        /// </summary>
        private static int ParseMaxTokens()
        {
            // An empty default means an unset variable takes the same path as a blank one.
            var raw = EnvLoader.GetEnv("BEDROCK_MAX_TOKENS", "");
            if (string.IsNullOrWhiteSpace(raw))
                return FallbackMaxTokens;
            // Non-numeric text such as "abc" yields 4096, the same as an unset variable.
            if (!int.TryParse(raw, out var parsed))
                return FallbackMaxTokens;
            // Worked values: "100" becomes 256, "50000" becomes 32768, and "8000" stays 8000.
            return Math.Clamp(parsed, MinMaxTokens, MaxMaxTokens);
        }

        /// <summary>
        /// Always true. Whether the user can actually call the gateway is checked per request in
        /// AuthedRequestAsync, which throws when no bearer token can be applied.
        /// </summary>
        public bool HasApiKey => true;

        /// <summary>
        /// Nothing to release. The HttpClient is static and shared, so it must not be disposed per
        /// instance.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Read on every request rather than cached, so each call uses whatever base URL is
        /// configured at that moment.
        /// </summary>
        private static string Base() => VellafenApiBase.RequireBaseUrl();

        /// <summary>
        /// Replaces the inner contents of any <c>"bytes":"..."</c> JSON property with a redacted marker. Used to
        /// sanity-check outbound payloads in logs without dumping megabytes of base64 attachment content. Only
        /// quoted runs of 40 or more characters get redacted, which won't clobber short values.
        /// </summary>
        private static string RedactBytesForLog(string json)
            => Regex.Replace(json,
                @"""bytes""\s*:\s*""([^""]{40,})""",
                m => $"\"bytes\":\"<REDACTED {m.Groups[1].Value.Length} chars>\"");

        /// <summary>
        /// Extract the human-readable "message" property out of a non-2xx service body, when present.
        /// Surfacing it makes service-error UX read like the gateway is talking back instead of a bare status code.
        /// Returns null when the body is blank or carries no message, and the caller falls back to a generic message.
        /// </summary>
        private static string ExtractServiceMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;
            // Takes the first "message" property anywhere in the body, with 1 to 400 non-quote
            // characters. A longer message does not match at all, so this returns null and the
            // caller shows the generic status text.
            var m = Regex.Match(body, @"""message""\s*:\s*""([^""]{1,400})""");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static async Task<HttpRequestMessage> AuthedRequestAsync(HttpMethod method, string relative)
        {
            var req = new HttpRequestMessage(method, Base().TrimEnd('/') + relative);
            // A false return means no token was applied. The request is then unusable, so it is
            // released and an exception is thrown.
            if (!await UserAuthService.ApplyBearerAsync(req, false).ConfigureAwait(false))
            {
                // The request never reaches the caller on this path, so nothing else would dispose
                // it.
                req.Dispose();
                throw new InvalidOperationException("Not signed in. Please sign in to VELLAFEN.");
            }

            // Stamp the usage mode and chat id off the ambient UsageRequestContext.
            var usage = UsageRequestContext.Current;
            if (usage != null)
            {
                // A blank Mode is logged rather than sent, so the header is either absent or
                // non-blank.
                if (!string.IsNullOrWhiteSpace(usage.Mode))
                    req.Headers.TryAddWithoutValidation("X-Vellafen-Mode", usage.Mode);
                else
                    Logger.Warn("[RemoteBedrock] X-Vellafen-Mode not stamped for " + relative + ": UsageRequestContext present but Mode is blank.");
                // ChatId is optional and its absence is not logged, unlike Mode.
                if (!string.IsNullOrWhiteSpace(usage.ChatId))
                    req.Headers.TryAddWithoutValidation("X-Vellafen-Chat-Id", usage.ChatId);
            }
            else
            {
                Logger.Warn("[RemoteBedrock] X-Vellafen-Mode not stamped for " + relative + ": no UsageRequestContext ambient for this call.");
            }

            // Stamp the current agentic session (traceId + step index) off the ambient AgentTraceContext.
            // No-op outside an agentic loop (context stays null).
            var trace = AgentTraceContext.Current;
            // Step index is only sent together with a non-blank trace id, never on its own.
            if (trace != null && !string.IsNullOrWhiteSpace(trace.TraceId))
            {
                req.Headers.TryAddWithoutValidation("X-Vellafen-Trace-Id", trace.TraceId);
                // Invariant culture keeps the step number as plain ASCII digits whatever the
                // machine's locale.
                req.Headers.TryAddWithoutValidation("X-Vellafen-Step-Index", trace.CurrentStep.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Ownership passes to the caller, and every caller in this class wraps it in using.
            return req;
        }

        /// <summary>
        /// Whitespace-only overrides count as absent. For example, override "  " returns
        /// _defaultModel.
        /// </summary>
        private string ResolveModel(string modelOverride)
        {
            if (!string.IsNullOrWhiteSpace(modelOverride))
                return modelOverride;
            return _defaultModel;
        }

        private static string ExtractConverseText(ConverseResponse response)
        {
            // A missing output, message or content list yields the placeholder text instead of an
            // exception.
            if (response.Output?.Message?.Content == null)
                return "No response content received from model.";

            var sb = new StringBuilder();
            // Only text blocks are joined. Tool-use and other block types are skipped, so a
            // tool-only reply also ends in the placeholder.
            foreach (var block in response.Output.Message.Content)
            {
                if (block.Text != null)
                    sb.Append(block.Text);
            }

            // Trimming runs after joining. Blocks "Hi " and "there\n" give "Hi there".
            var t = sb.ToString().Trim();
            return string.IsNullOrWhiteSpace(t) ? "No response content received from model." : t;
        }

        private async Task<ConverseResponse> PostConverseAsync(ConverseRequest request, CancellationToken cancellationToken)
        {
            // Throws before anything is sent if the user is not signed in. The using disposes the
            // request and its content once the call finishes.
            using var req = await AuthedRequestAsync(HttpMethod.Post, "/api/v1/bedrock/converse").ConfigureAwait(false);
            var json = BedrockInferenceJson.SerializeConverseRequest(request, _jsonSettings);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // Without ResponseHeadersRead the whole body is buffered before the status is checked.
            var resp = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // Usage-limit rejections must reach the user verbatim; wrapping them in a generic
                // "Bedrock API error" hides the actionable limitName/limitValue and triggers retries.
                var limit = UsageLimitException.TryFrom((int)resp.StatusCode, raw);
                if (limit != null) throw limit;
                // The raw body goes into the message so the gateway's error detail is kept.
                throw new InvalidOperationException($"Bedrock API error {(int)resp.StatusCode}: {raw}");
            }

            // A body that deserializes to null, such as the literal "null", is treated as invalid
            // rather than returned.
            return JsonConvert.DeserializeObject<ConverseResponse>(raw, _jsonSettings)
                ?? throw new InvalidOperationException("Invalid ConverseResponse JSON.");
        }

        /// <summary>
        /// Only a null modelId falls back to the default. SendChatAsync always passes a resolved,
        /// non-blank id.
        /// </summary>
        private async Task<string> SendBedrockRequestAsync(string systemPrompt, string userPrompt, int maxTokens, float temperature, CancellationToken cancellationToken, string modelId)
        {
            var effective = modelId ?? _defaultModel;
            // The OpenAI check runs first, so a catalog OpenAI id never reaches the gemma or
            // Converse branches.
            if (ModelCatalog.IsOpenAiModel(effective))
                return await SendOpenAiChatAsync(systemPrompt, userPrompt, maxTokens, temperature, effective, cancellationToken).ConfigureAwait(false);
            // Legacy google.gemma-* models (anything but gemma-3) are InvokeModel-only; routing them through
            // Converse fails, so send them through the raw InvokeModel endpoint.
            if (effective.StartsWith("google.gemma", StringComparison.OrdinalIgnoreCase)
                && !effective.StartsWith("google.gemma-3", StringComparison.OrdinalIgnoreCase))
            {
                // Worked routing: "google.gemma-2-x" goes here, while "google.gemma-3-x" and any
                // other id fall through to Converse. This call is outside the try below, so its
                // exceptions (for example not being signed in) propagate.
                return await SendInvokeModelAsync(systemPrompt, userPrompt, maxTokens, temperature, cancellationToken, effective).ConfigureAwait(false);
            }
            // Single-turn request: one system block and one user message, with no prior
            // conversation and no tools.
            var request = new ConverseRequest
            {
                ModelId = effective,
                System = new List<SystemContentBlock> { new SystemContentBlock { Text = systemPrompt } },
                Messages = new List<Message>
                {
                    new Message
                    {
                        Role = "user",
                        Content = new List<ContentBlock> { new ContentBlock { Text = userPrompt } }
                    }
                },
                InferenceConfig = new InferenceConfiguration
                {
                    MaxTokens = maxTokens,
                    Temperature = temperature
                }
            };
            // Every exception, including UsageLimitException, is caught here and its message is
            // returned as reply text prefixed with "Error calling Bedrock API: ".
            try
            {
                var response = await PostConverseAsync(request, cancellationToken).ConfigureAwait(false);
                return ExtractConverseText(response);
            }
            catch (Exception ex)
            {
                Logger.Error("RemoteBedrockChatClient request failed", ex);
                return "Error calling Bedrock API: " + ex.Message;
            }
        }

        /// <summary>
        /// OpenAI-family chat through the VELLAFEN gateway (<c>POST /api/v1/openai/chat</c>).
        /// The reply is read from OpenAI's <c>choices[0].message.content</c>; the Bedrock Converse shape is not
        /// applicable here. Temperature is omitted for models that reject non-default values;
        /// in all cases the configured output cap is applied under the model's required name.
        /// </summary>
        private async Task<string> SendOpenAiChatAsync(string systemPrompt, string userPrompt, int maxTokens, float temperature, string modelId, CancellationToken cancellationToken)
        {
            try
            {
                // Uses System.Text.Json.Nodes, unlike the Newtonsoft types used elsewhere, because
                // OpenAiChatCompletionLimits edits this JsonObject in place.
                var body = new JsonObject
                {
                    ["model"] = modelId,
                    ["messages"] = new JsonArray
                    {
                        new JsonObject { ["role"] = "system", ["content"] = systemPrompt },
                        new JsonObject { ["role"] = "user", ["content"] = userPrompt }
                    }
                };
                // Omit temperature for models that only accept the default value.
                if (!OpenAiChatCompletionLimits.ShouldOmitTemperature(modelId))
                    body["temperature"] = temperature;
                // The helper writes the cap into the body itself, so no max-tokens property is set
                // here.
                OpenAiChatCompletionLimits.ApplyMaxOutputTokens(body, modelId, maxTokens);

                using var req = await AuthedRequestAsync(HttpMethod.Post, "/api/v1/openai/chat").ConfigureAwait(false);
                req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                var resp = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
                var raw = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // Same usage-limit check as the Converse path. The thrown exception is still
                    // caught below and turned into text.
                    var limit = UsageLimitException.TryFrom((int)resp.StatusCode, raw);
                    if (limit != null) throw limit;
                    throw new InvalidOperationException($"OpenAI chat error {(int)resp.StatusCode}: {raw}");
                }

                // Any missing step in choices[0].message.content yields null, which becomes the
                // placeholder. A non-JSON body throws and ends in the catch.
                var text = Newtonsoft.Json.Linq.JObject.Parse(raw)["choices"]?[0]?["message"]?["content"]?.ToString();
                return string.IsNullOrWhiteSpace(text) ? "No response content received from model." : text.Trim();
            }
            catch (Exception ex)
            {
                Logger.Error("RemoteBedrockChatClient OpenAI request failed", ex);
                return "Error calling OpenAI API: " + ex.Message;
            }
        }

        /// <summary>
        /// Raw InvokeModel route for legacy Gemma models. Sends a chat-style body and reads the first text from an
        /// OpenAI-style (<c>choices</c>) or Gemini-style (<c>candidates</c>) response, falling back to the raw body.
        /// </summary>
        private async Task<string> SendInvokeModelAsync(string systemPrompt, string userPrompt, int maxTokens, float temperature, CancellationToken cancellationToken, string effective)
        {
            // Anonymous type, so System.Text.Json writes the property names exactly as declared,
            // including "max_tokens" and "inferenceConfig".
            var body = new
            {
                messages = new[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = userPrompt }
                },
                inferenceConfig = new { max_tokens = maxTokens, temperature }
            };
            // The model body is serialized to a string first and then embedded as the string value
            // of "bodyJson", so the gateway receives JSON nested inside a JSON string.
            var bodyJson = System.Text.Json.JsonSerializer.Serialize(body);

            using var req = await AuthedRequestAsync(HttpMethod.Post, "/api/v1/bedrock/invoke-model").ConfigureAwait(false);
            // Wrapper names the target model separately from the model body, which carries no
            // model id.
            var wrapper = new Newtonsoft.Json.Linq.JObject
            {
                ["modelId"] = effective,
                ["bodyJson"] = bodyJson
            };
            req.Content = new StringContent(wrapper.ToString(Formatting.None), Encoding.UTF8, "application/json");
            var resp = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Unlike the other routes, a failure status returns text instead of throwing, and no
            // usage-limit exception is built.
            if (!resp.IsSuccessStatusCode) return "Error calling Bedrock API: " + raw;

            // Pull the first recognized text field: choices[0].message.content, then
            // candidates[0].content.parts[0].text; fall back to the raw body.
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // The choices shape is checked before candidates, so a body with both returns the
            // OpenAI-style text.
            if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                var first = choices[0];
                if (first.TryGetProperty("message", out var msg) && msg.TryGetProperty("content", out var cnt))
                    return cnt.GetString() ?? string.Empty;
            }
            if (root.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0)
            {
                var first = candidates[0];
                if (first.TryGetProperty("content", out var cnt)
                    && cnt.TryGetProperty("parts", out var parts)
                    && parts.GetArrayLength() > 0)
                {
                    var part = parts[0];
                    if (part.TryGetProperty("text", out var txt))
                        return txt.GetString() ?? string.Empty;
                }
            }
            // Reached when neither shape matched; the raw JSON body itself becomes the reply.
            return raw;
        }

        /// <summary>
        /// Not async. The task from SendBedrockRequestAsync is returned directly.
        /// </summary>
        public Task<string> SendChatAsync(string prompt, CancellationToken cancellationToken = default, string modelOverride = null)
        {
            var effectiveModel = ResolveModel(modelOverride);
            // Fixed system prompt for every SendChatAsync call. Callers cannot replace it through
            // this method.
            const string systemPrompt = "You are VELLAFEN, an AI assistant for SolidWorks. Respond concisely with helpful design and CAD guidance. Do not use emojis in your responses unless the user explicitly asks for them. Do not volunteer disclaimers about lacking real-time web search; if no web results are provided, answer from your available knowledge and note uncertainty only when it materially affects the answer.";
            // Use the output cap resolved at construction (BEDROCK_MAX_TOKENS -> FallbackMaxTokens)
            // with a 0.4 temperature.
            var effectiveMaxTokens = _defaultMaxTokens;
            return SendBedrockRequestAsync(systemPrompt, prompt, effectiveMaxTokens, 0.4f, cancellationToken, effectiveModel);
        }

        /// <summary>
        /// No catch here: HTTP errors, usage limits and cancellation reach the caller as
        /// exceptions, unlike SendChatAsync.
        /// </summary>
        public async Task<ConverseResponse> ConverseWithToolsAsync(ConverseRequest request, CancellationToken cancellationToken = default)
        {
            return await PostConverseAsync(request, cancellationToken).ConfigureAwait(false);
        }

        public async IAsyncEnumerable<BedrockWireStreamEvent> ConverseStreamWireAsync(
            ConverseStreamRequest request,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Headers, including trace and usage, are stamped before the body is serialized, so a
            // signed-out user fails before any logging.
            using var req = await AuthedRequestAsync(HttpMethod.Post, "/api/v1/bedrock/converse-stream").ConfigureAwait(false);
            var json = BedrockInferenceJson.SerializeConverseRequest(request, _jsonSettings);
            // Logs the whole request at info level. Only long "bytes" values are shortened; prompt
            // text stays in the log.
            Logger.Info($"[RemoteBedrock] converse-stream request shape (bytes redacted): {RedactBytesForLog(json)}");
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // ResponseHeadersRead lets events be yielded as lines arrive instead of after the
            // whole stream. The response stays open until enumeration ends or the consumer
            // disposes the enumerator.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The error body is read fully here, since no stream is consumed on this path.
                var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                Logger.Error($"[RemoteBedrock] converse-stream {(int)resp.StatusCode} body='{body}' headers={resp.Headers}", null);
                var limit = UsageLimitException.TryFrom((int)resp.StatusCode, body);
                if (limit != null) throw limit;
                // The gateway's message is preferred. The status code is only used when no short
                // message can be extracted.
                throw new InvalidOperationException(
                    ExtractServiceMessage(body)
                    ?? $"The AI model service returned an error ({(int)resp.StatusCode}).");
            }

            using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var reader = new System.IO.StreamReader(stream);
            string line;
            while (!reader.EndOfStream)
            {
                // Cancellation is checked once per line. ReadLineAsync gets no token, so a read
                // that is already waiting is not interrupted by it.
                cancellationToken.ThrowIfCancellationRequested();
                line = await reader.ReadLineAsync().ConfigureAwait(false);
                // Blank lines between records are skipped.
                if (string.IsNullOrWhiteSpace(line)) continue;
                Newtonsoft.Json.Linq.JObject obj;
                // A line that is not a JSON object is dropped silently, and the stream continues
                // with the next line.
                try { obj = Newtonsoft.Json.Linq.JObject.Parse(line); } catch { continue; }
                var kind = obj["kind"]?.ToString();
                BedrockWireStreamEvent ev = null;
                switch (kind)
                {
                    case "contentBlockStart":
                        // A missing index defaults to 0. The tool fields stay null for plain text
                        // blocks.
                        ev = new ContentBlockStartWire((int?)obj["index"] ?? 0, obj["toolUseId"]?.ToString(), obj["toolUseName"]?.ToString());
                        break;
                    case "contentBlockDeltaText":
                        ev = new ContentBlockDeltaTextWire((int?)obj["index"] ?? 0, obj["text"]?.ToString() ?? "");
                        break;
                    case "contentBlockDeltaReasoning":
                        ev = new ContentBlockDeltaReasoningWire((int?)obj["index"] ?? 0, obj["text"]?.ToString() ?? "", obj["signature"]?.ToString());
                        break;
                    case "contentBlockDeltaToolUse":
                        ev = new ContentBlockDeltaToolUseWire((int?)obj["index"] ?? 0, obj["toolInput"]?.ToString() ?? "");
                        break;
                    case "messageStop":
                        ev = new MessageStopWire(obj["stopReason"]?.ToString());
                        break;
                    case "metadata":
                        // Each token count stays null when its field is absent, so callers can
                        // tell "not reported" apart from zero.
                        ev = new StreamMetadataWire(
                            obj["inputTokens"]?.Value<int?>(),
                            obj["outputTokens"]?.Value<int?>(),
                            obj["totalTokens"]?.Value<int?>(),
                            obj["cacheReadInputTokens"]?.Value<int?>(),
                            obj["cacheWriteInputTokens"]?.Value<int?>());
                        break;
                    case "attachments":
                        // A missing items array becomes an empty list, so the event is still
                        // raised.
                        var items = obj["items"]?.ToObject<List<PersistedAttachmentInfo>>() ?? new List<PersistedAttachmentInfo>();
                        ev = new AttachmentsSavedWire(items);
                        break;
                    case "error":
                        // An error record ends the enumeration with an exception; no later lines
                        // are read.
                        throw new InvalidOperationException(obj["message"]?.ToString() ?? "Bedrock stream error");
                    default:
                        // Unknown kinds are only logged when non-empty. A line with no kind is
                        // skipped without a log entry.
                        if (!string.IsNullOrEmpty(kind)) Logger.Debug($"[RemoteBedrock] ignoring unrecognized NDJSON kind '{kind}'");
                        break;
                }
                // Only lines that mapped to an event are yielded. Skipped and unknown lines
                // produce nothing.
                if (ev == null) continue;
                yield return ev;
            }
        }
    }
}
