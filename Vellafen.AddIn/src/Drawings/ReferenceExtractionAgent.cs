using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Learning;
using Vellafen.Drawings.Reference;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// Locates a referenced file: a copy with the same file name beside the document is
    /// preferred over the stored path; null when neither exists.
    /// </summary>
    public static class ReferencedFile
    {
        public static string? FoundCopyOf(string storedPath, string besideDocument, Func<string, bool> exists)
        {
            // The copy beside the document is tried first and the stored path second.
            // FirstOrDefault gives null when neither exists. A document path with no directory
            // part yields just the bare file name as the first candidate.
            return new[]
            {
                Path.Combine(Path.GetDirectoryName(besideDocument) ?? "", Path.GetFileName(storedPath)),
                storedPath,
            }.FirstOrDefault(exists);
        }
    }

    /// <summary>
    /// Per-reference drawing-knowledge extraction. Takes one reference's
    /// <see cref="DrawingStructure"/>, its rendered sheet images and the summarized source part
    /// model, and asks the configured model to read the reference and return an
    /// <see cref="ExtractedDrawingPattern"/> via a forced tool call. A model that answers in
    /// prose instead is parsed by <see cref="ExtractedPatternParser"/>. Usage is attributed
    /// to <see cref="ModelHop.ReferenceExtraction"/>.
    ///
    /// On transport failure, or a reply with no usable tool-use (truncated, chat-only, etc.),
    /// returns a minimal pattern that carries an <c>extraction.error</c> item.
    /// </summary>
    public sealed class ReferenceExtractionAgent
    {
        private readonly IModelTurnClient _bedrock;  // in-process model transport.
        private readonly string _modelId;            // modelId for the model call and the caching strategy.
        private readonly string _language;           // response language handed to the extraction prompt.
        private readonly PromptCachingStrategy _cachingStrategy;
        /// <summary>
        /// Clock used to time each attempt. Default is <see cref="TimeProvider.System"/>;
        /// an internal test seam, like the bedrock transport beside it.
        /// </summary>
        private readonly TimeProvider _clock;

        /// <summary>
        /// What the verdict line reports when the pattern carries no part-type verdict.
        /// </summary>
        private const string VerdictMissing = "missing";

        /// <summary>
        /// Image format of the rendered reference sheets handed to the image guard.
        /// </summary>
        private const string SheetImageFormat = "png";

        /// <summary>
        /// Failure detail mark for the reference sheets.
        /// </summary>
        private const string SheetImageContext = "reference sheet png";

        /// <param name="bedrock">In-process model transport.</param>
        /// <param name="modelId">The modelId for this configured endpoint.</param>
        /// <param name="language">
        /// The response language; anything not shipped falls back to English via
        /// <see cref="VellafenLanguages"/>.
        /// </param>
        public ReferenceExtractionAgent(
            IModelTurnClient bedrock,
            string modelId,
            string language)
            : this(bedrock, modelId, language, TimeProvider.System)
        {
        }

        /// <remarks>
        /// The <see cref="TimeProvider"/> test seam; construct via
        /// the public overload in production.
        /// </remarks>
        internal ReferenceExtractionAgent(
            IModelTurnClient bedrock,
            string modelId,
            string language,
            TimeProvider clock)
        {
            _bedrock = bedrock ?? throw new ArgumentNullException(nameof(bedrock));
            _modelId = modelId;
            // Normalized once here, so the prompt always receives a shipped language.
            _language = VellafenLanguages.ShippedOrEnglish(language);
            // The strategy depends on the model id, so it is built after _modelId is set.
            _cachingStrategy = new PromptCachingStrategy(_modelId);
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>
        /// Runs the extraction. Returns a full <see cref="ExtractedDrawingPattern"/> on
        /// success, or a fallback pattern tagged <c>extraction.error</c> when the model call
        /// fails or its reply is truncated or carries no usable result.
        /// </summary>
        public async Task<ExtractedDrawingPattern> ExtractAsync(
            DrawingStructure structure,
            ModelContextSummary? model,
            ReferenceImages? images,
            ReferenceHearing hearing,
            CancellationToken ct = default)
            => await ExtractAsync(structure, model, images, document: null, hearing, ct).ConfigureAwait(false);

        /// <summary>
        /// Runs the extraction — the plain path over <paramref name="structure"/>, or the
        /// same pipeline over <paramref name="document"/>, which is handed to the model whole
        /// instead of the structure. <paramref name="hearing"/> decides whether a reply that
        /// saw the sheet but learnt nothing is refused.
        /// </summary>
        public async Task<ExtractedDrawingPattern> ExtractAsync(
            DrawingStructure structure,
            ModelContextSummary? model,
            ReferenceImages? images,
            ReferenceDocument? document,
            ReferenceHearing hearing,
            CancellationToken ct = default)
        {
            var pngs = images?.Pngs;
            var referenceName = Path.GetFileNameWithoutExtension(
                document != null ? document.FileName : structure.File);

            var userText = ReferenceExtraction.UserText(new ReferenceExtractionInput(
                ReferenceName: referenceName,
                Structure: document == null ? structure : null,
                ModelSummary: model?.AsTheExtractionSeesIt(),
                Described: images?.Described,
                Language: _language));

            // One run line carrying exactly what the model was handed.
            long totalPngBytes = 0;
            var goodPngs = new List<byte[]>();
            if (pngs != null)
            {
                foreach (var png in pngs)
                {
                    // Null or empty images are dropped. A list holding only empty images therefore
                    // runs a single text-only attempt.
                    if (png is { Length: > 0 })
                    {
                        goodPngs.Add(png);
                        totalPngBytes += png.Length;
                    }
                }
            }

            Logger.Info(
                $"[RefLearn] extract start ref='{referenceName}' " +
                $"sheets={structure?.Sheets?.Count ?? 0} views={structure?.Views?.Count ?? 0} " +
                $"notes={structure?.Notes?.Count ?? 0} titleBlock={structure?.TitleBlock?.Count ?? 0} " +
                $"dims={structure?.Views?.Sum(v => v.DimensionCount) ?? 0} " +
                $"diagnostics={structure?.Diagnostics?.Count ?? 0} png={goodPngs.Count}({totalPngBytes}B) " +
                $"model={(model == null ? "none" : model.PartTypeGuess ?? "yes")} " +
                $"userChars={userText.Length}");

            // The reader's own diagnostics, so the log names the same shapes the reader reported.
            if (structure?.Diagnostics != null && structure.Diagnostics.Count > 0)
            {
                // Capped at eight diagnostics to keep the warning line bounded.
                Logger.Warn(
                    $"[RefLearn] reader diagnostics ref='{referenceName}': " +
                    string.Join(" | ", structure.Diagnostics.Take(8)));
            }

            // The fault code of each attempt that threw, fed to ReferenceExtractionFaults at
            // the fallback so the failure card says WHY.
            var attempts = new List<string?>();

            // With sheet images, a failed multimodal attempt is followed by one
            // text-only attempt without the image attachment.
            var modes = goodPngs.Count > 0
                ? new[] { true, false }
                : new[] { false };

            string? mode = null;
            string? failure = null;
            int respChars = 0;

            foreach (var includeImages in modes)
            {
                // With a document, every attempt is labelled "document", even the image attempt.
                var attemptMode = document != null
                    ? "document"
                    : includeImages ? "multimodal" : "text-only";
                var attemptStarted = _clock.GetTimestamp();

                try
                {
                    var request = BuildRequest(userText, includeImages ? goodPngs : null, document);

                    // Hop tag only (no per-request modelId).
                    using var reqCtx = UsageRequestContext.EnterModelHop(ModelHop.ReferenceExtraction);
                    // ConfigureAwait(false): no host-context continuation needed.
                    var response = await _bedrock.CompleteTurnAsync(request, ct).ConfigureAwait(false);
                    var stopReason = response?.StopReason;
                    // Truncation is decided from the stop reason alone, before any parsing.
                    var truncated = DrawingRoutingFailure.IsTruncated(stopReason);

                    var pattern = TryParseToolUse(response, referenceName, out var approxChars);
                    var resultMode = attemptMode + "+tool";
                    string? responseText = ExtractText(response);

                    // A model that answered in prose (chat-only, tool not invoked): parse the prose.
                    var toolItems = pattern?.Items?.Count ?? 0;
                    // The prose is parsed only when the tool call gave no items. A tool result
                    // with items always wins over any text in the same reply.
                    if (toolItems == 0 && !string.IsNullOrWhiteSpace(responseText))
                    {
                        var textPattern = ExtractedPatternParser.Parse(responseText);
                        if (textPattern != null)
                        {
                            pattern = textPattern;
                            resultMode = attemptMode + "+text";
                        }
                    }

                    var items = pattern?.Items?.Count ?? 0;
                    // The length of the tool arguments is preferred. The joined prose is used only
                    // when no tool call was parsed.
                    var respLen = approxChars > 0 ? approxChars : (responseText?.Length ?? 0);
                    // Whether this attempt counts as one that saw the sheet; a success that
                    // did not is marked unheard.
                    var sawTheSheet = SawTheSheet(includeImages, goodPngs.Count);

                    // A truncated reply is never accepted, even when it parsed with items, because
                    // its item list may be cut short.
                    if (!truncated && pattern != null && items > 0)
                    {
                        if (string.IsNullOrWhiteSpace(pattern.Reference))
                        {
                            pattern.Reference = referenceName;
                        }
                        // Only the text-only retry after a lost image attempt reaches this branch.
                        // Its usability and verdict are cleared because it never saw the sheet.
                        if (!sawTheSheet)
                        {
                            Unheard(pattern);
                        }
                        Logger.Info(
                            $"[RefLearn] extract ok ref='{referenceName}' mode={resultMode} " +
                            $"respChars={respLen} items={items} verdict={VerdictOf(pattern)}");
                        // A success returns at once, so a text-only attempt runs only after the
                        // image attempt has lost.
                        return pattern;
                    }

                    // A read that saw the sheet and whose usability the hearing refuses ends
                    // here instead of being asked again without the sheet.
                    if (!truncated && sawTheSheet && pattern != null &&
                        hearing.Decide(pattern.Usability).Refuses)
                    {
                        // A refusal returns here, before the text-only retry. Re-asking without
                        // the sheet could only give a read that is later marked unheard.
                        return NothingToLearn(referenceName, model, pattern, resultMode, respLen);
                    }

                    // This attempt is lost; the fallback carries the attempt that lost last.
                    mode = attemptMode;
                    respChars = respLen;
                    var endedAs = stopReason ?? "not reported";
                    var why = truncated
                        ? $"the model ran out of output room before it finished the extraction (mode={attemptMode}, " +
                          $"stop={endedAs}, respChars={respChars}, items={items})"
                        : pattern == null
                            ? $"no parseable JSON (mode={attemptMode}, stop={endedAs}, respChars={respChars})"
                            : $"the model reported no drawing conventions at all (mode={resultMode}, " +
                              $"stop={endedAs}, respChars={respChars}, items=0)";
                    // Each lost attempt overwrites failure, mode and respChars, so the fallback
                    // always describes the last attempt, usually the text-only one.
                    failure = why;
                    Logger.Error(
                        $"[RefLearn] extract {(truncated ? "TRUNCATED" : pattern == null ? "NO-PARSE" : "EMPTY")} " +
                        $"ref='{referenceName}' mode={(pattern == null ? attemptMode : resultMode)} stop={endedAs} " +
                        $"respChars={respChars} items={items}");
                    LogRawResponse(referenceName, attemptMode, responseText);
                }
                catch (UsageLimitException)
                {
                    // The operator's cap stops the learn: no second attempt against the same
                    // endpoint; the caller handles the quota.
                    Logger.Warn(
                        $"[RefLearn] extract refused for quota ref='{referenceName}' mode={attemptMode}; not retrying.");
                    // The quota exception is rethrown unchanged and must stay caught ahead of the
                    // general Exception handler below. Otherwise the cap would be swallowed and
                    // the text-only retry would hit the same endpoint.
                    throw;
                }
                catch (Exception ex)
                {
                    // Elapsed time runs from before BuildRequest, so it includes image clamping as
                    // well as the model call. CodeOf compares it with the ingress ceiling.
                    var elapsed = _clock.GetElapsedTime(attemptStarted);
                    var faultCode = ReferenceExtractionFaults.CodeOf(ex, elapsed, ct);
                    // Only attempts that threw add a code. A truncated, unparseable or empty reply
                    // adds nothing, so a run made only of those falls back with a null code.
                    attempts.Add(faultCode);
                    mode = attemptMode;
                    failure = $"call failed (mode={attemptMode}): {ex.GetType().Name}: {ex.Message}";
                    Logger.Error(
                        $"[RefLearn] extract THREW ref='{referenceName}' mode={attemptMode} " +
                        $"after={elapsed.TotalSeconds:F1}s fault={faultCode ?? "learn_failed"}",
                        ex);
                }
            }

            return FallbackPattern(
                referenceName,
                model,
                failure ?? "model returned no parseable ExtractedDrawingPattern JSON",
                mode,
                respChars,
                ReferenceExtractionFaults.MostTelling(attempts));
        }

        /// <summary>
        /// Whether an attempt counts as having seen the sheet: it carried the sheet images,
        /// or there were no sheet images to carry.
        /// </summary>
        private static bool SawTheSheet(bool includeImages, int sheetImages)
            => includeImages || sheetImages == 0;

        /// <summary>
        /// Marks a pattern as read without the sheet: its usability and part-type verdict
        /// are cleared.
        /// </summary>
        private static void Unheard(ExtractedDrawingPattern pattern)
        {
            pattern.Usability = null;
            pattern.PartTypeVerdict = null;
        }

        /// <summary>
        /// The verdict's type/runner-up split for the log line, a pattern with no verdict
        /// coming out as "missing".
        /// </summary>
        private static string VerdictOf(ExtractedDrawingPattern pattern)
        {
            var verdict = pattern.PartTypeVerdict;
            if (verdict == null)
            {
                return VerdictMissing;
            }
            // Example: Type "A" with RunnerUp "B" gives "A/B"; with no runner-up it gives just
            // "A".
            return $"{verdict.Type}{(verdict.RunnerUp != null ? "/" + verdict.RunnerUp : "")}";
        }

        /// <summary>
        /// Turns a reply that completed cleanly but reported no style-bearing item into a
        /// fallback pattern that keeps the reply's usability, so the card says why.
        /// </summary>
        private static ExtractedDrawingPattern NothingToLearn(
            string referenceName,
            ModelContextSummary? model,
            ExtractedDrawingPattern said,
            string mode,
            int respChars)
        {
            Logger.Warn(
                $"[RefLearn] extract UNUSABLE ref='{referenceName}' mode={mode} respChars={respChars} items=0: " +
                "the read that saw the sheet found no style to learn, so it is not asked again without the sheet");
            var fallback = FallbackPattern(
                referenceName,
                model,
                $"the model found no drawing style to learn and reported no conventions (mode={mode}, items=0)",
                mode,
                respChars);
            // The reading's reason for the refusal, carried out of the reply.
            fallback.Usability = said.Usability;
            return fallback;
        }

        private ModelTurnRequest BuildRequest(string userText, IReadOnlyList<byte[]>? pngs, ReferenceDocument? document)
        {
            // The user text first, then the reference document as its own content part,
            // then the rendered sheets.
            var parts = new List<ModelPart>
            {
                new() { Text = userText },
            };

            if (document != null)
            {
                parts.Add(new ModelPart
                {
                    File = ModelFile.OfDocument(document.Format, AttachmentFormats.BedrockDocumentName(document.FileName), document.Bytes),
                });
            }

            if (pngs != null)
            {
                foreach (var png in pngs)
                {
                    // Empty images are filtered again here, because callers may pass any list and
                    // AsSent does not check.
                    if (png is { Length: > 0 })
                    {
                        parts.Add(new ModelPart { File = AsSent(png) });
                    }
                }
            }

            var body = new ModelTurnRequest
            {
                ModelId = _modelId,
                System = _cachingStrategy.BuildSystemBlocks(ReferenceExtraction.Checklist, string.Empty),
                Messages = new List<ModelMessage>
                {
                    new() { Role = ModelRole.User, Parts = parts },
                },
                Tools = BuildToolConfig(),
                Inference = new ModelInference { MaxTokens = 10000 },
            };

            return body;
        }

        /// <summary>
        /// The single image as it will travel, paired with its media type, clamped to the
        /// transport's long-edge limit before it is sent.
        /// </summary>
        internal static ModelFile AsSent(byte[] png)
        {
            // The long edge is clamped to 1568 pixels. The guard may return a different media
            // type, which is why the returned type is used instead of assuming png.
            var (bytes, mediaType) = BedrockImageGuard.ClampToLongEdge(
                png, SheetImageFormat, 1568, SheetImageContext);
            return ModelFile.OfImage(mediaType, bytes);
        }

        private static ModelTools BuildToolConfig()
        {
            return new ModelTools
            {
                Specs = new List<ModelToolSpec>
                {
                    new()
                    {
                        Name = "emit_drawing_pattern",
                        Description = "Return the extracted drawing standard for this ONE reference as a structured ExtractedDrawingPattern. Call this exactly once; put ALL findings in 'items'.",
                        Schema = ReferenceExtraction.ToolSchema(),
                    },
                },
                Choice = ModelToolChoice.Of("emit_drawing_pattern"),
            };
        }

        private static ExtractedDrawingPattern? TryParseToolUse(ModelTurnResponse? response, string referenceName, out int approxChars)
        {
            approxChars = 0;
            var parts = response?.Message?.Parts;
            if (parts == null)
            {
                return null;
            }

            // Returns the first tool call that parses with items; failing that, the first one
            // that parsed without items.
            ExtractedDrawingPattern? usableEmpty = null;
            foreach (var part in parts)
            {
                var tool = part.ToolCall;
                if (tool == null ||
                    !string.Equals(tool.Name, "emit_drawing_pattern", StringComparison.OrdinalIgnoreCase) ||
                    tool.Input == null)
                {
                    continue;
                }

                try
                {
                    var json = tool.ArgumentsJson;
                    // This is overwritten for every matching tool call, so it holds the length of
                    // the last call tried, not necessarily the one returned.
                    approxChars = json?.Length ?? 0;

                    // The shared parser, so every consumer reads a model reply the same way.
                    var parsed = ExtractedPatternParser.Parse(json);
                    if (parsed == null)
                    {
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(parsed.Reference))
                    {
                        parsed.Reference = referenceName;
                    }
                    if ((parsed.Items?.Count ?? 0) > 0)
                    {
                        return parsed;
                    }
                    // ??= keeps the first empty parse. A later call with items still replaces it
                    // through the return above.
                    usableEmpty ??= parsed;
                }
                catch (Exception ex)
                {
                    // A call that throws during parsing is skipped and the loop goes on to the
                    // next part, so one bad call does not sink the reply.
                    Logger.Warn($"[RefLearn] toolUse parse failed ref='{referenceName}': {ex.GetType().Name}: {ex.Message}");
                }
            }

            return usableEmpty;
        }

        /// <summary>
        /// Logs the model's raw reply on an extraction miss, in 3000-char chunks, so a miss
        /// comes with diagnosable evidence.
        /// </summary>
        private static void LogRawResponse(string referenceName, string mode, string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            const int chunk = 3000;
            // Ceiling division. Example: 7001 chars gives (7001 + 2999) / 3000 = 3 parts, of 3000,
            // 3000 and 1001 chars.
            var parts = (text.Length + chunk - 1) / chunk;
            for (var i = 0; i < parts; i++)
            {
                var segment = text.Substring(i * chunk, Math.Min(chunk, text.Length - (i * chunk)));
                Logger.Error($"[RefLearn] raw-response ref='{referenceName}' mode={mode} part={i + 1}/{parts} :: {segment}");
            }
        }

        private static string? ExtractText(ModelTurnResponse? response)
        {
            var content = response?.Message?.Parts ?? new List<ModelPart>();
            // Blank parts are dropped. With no text, the result is an empty string, not null, so
            // callers test with IsNullOrWhiteSpace.
            return string.Join("\n\n", content
                .Select(b => b.Text?.Trim())
                .Where(t => !string.IsNullOrEmpty(t)));
        }

        /// <summary>
        /// Returns a minimal <see cref="ExtractedDrawingPattern"/> tagged with an
        /// <c>extraction.error</c> item, plus the attempt's mode, response length and
        /// failure code when known.
        /// </summary>
        private static ExtractedDrawingPattern FallbackPattern(
            string referenceName,
            ModelContextSummary? model,
            string reason,
            string? mode,
            int respChars,
            string? code = null)
        {
            var items = new List<ExtractedItem>
            {
                new()
                {
                    Key = "extraction.error",
                    Value = reason,
                    Confidence = 0.0,
                    Evidence = referenceName,
                    Variability = "Unknown",
                },
            };
            // The mode item is added only when the mode is known.
            if (!string.IsNullOrWhiteSpace(mode))
            {
                items.Add(new ExtractedItem
                {
                    Key = "extraction.mode",
                    Value = mode,
                    Confidence = 0.0,
                    Variability = "Unknown",
                });
            }
            // The length item is added only when it is positive, so zero never appears as a
            // recorded length.
            if (respChars > 0)
            {
                items.Add(new ExtractedItem
                {
                    Key = "extraction.respChars",
                    Value = respChars.ToString(CultureInfo.InvariantCulture),
                    Confidence = 0.0,
                    Variability = "Unknown",
                });
            }
            // The failure class (ReferenceExtractionFaults), beside the prose above, so
            // downstream reads need not match the prose.
            if (code != null)
            {
                items.Add(new ExtractedItem
                {
                    Key = "extraction.code",
                    Value = code,
                    Confidence = 0.0,
                    Variability = "Unknown",
                });
            }
            return new ExtractedDrawingPattern
            {
                Reference = referenceName,
                PartType = model?.PartTypeGuess ?? "unknown",
                Items = items,
            };
        }

        /// <summary>
        /// A reference document handed to the model whole: its file name, content and format.
        /// </summary>
        public sealed record ReferenceDocument(string FileName, byte[] Bytes, string Format);
        // End of ReferenceExtractionAgent class.
    }

    /// <summary>
    /// Names what a failed extraction attempt suffered, out of the fault it threw, so the
    /// failure card and the learn log read the same code.
    /// </summary>
    internal static class ReferenceExtractionFaults
    {
        /// <summary>
        /// Order is priority, not frequency. If any attempt was cut, the run reports learn_cut even
        /// when another attempt timed out.
        /// </summary>
        private static readonly IReadOnlyList<string> MostTellingFirst = new[] { "learn_cut", "learn_timed_out", "network" };

        /// <summary>
        /// The attempt's failure code: null for a cancellation the caller requested or an
        /// unclassified fault; "learn_timed_out" for timeouts, other cancellations and a
        /// gateway timeout; "network" for name-resolution and connection failures;
        /// "learn_cut" for other HTTP failures; a masked 502/504 gateway answer is a cut
        /// before the ingress ceiling and a timeout past it.
        /// </summary>
        internal static string? CodeOf(Exception fault, TimeSpan lasted, CancellationToken run)
        {
            switch (fault)
            {
                case OperationCanceledException:
                    // A cancellation the caller asked for is not a fault and leaves no code. Any
                    // other OperationCanceledException, such as the one HttpClient raises when its
                    // own timeout elapses, counts as a timeout.
                    return run.IsCancellationRequested ? null : "learn_timed_out";

                case TimeoutException:
                    return "learn_timed_out";

                case HttpRequestException faulted:
                    // Name-resolution and connection errors mean the endpoint was never reached.
                    // Every other HTTP failure is treated as a cut.
                    return faulted.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError
                        ? "network"
                        : "learn_cut";

                case UpstreamStatusException upstream:
                    if (upstream.Failure == "timeout")
                    {
                        return "learn_timed_out";
                    }
                    if (AnsweredOnTheWay(upstream))
                    {
                        // A masked 502/504 that arrives at or past the ingress ceiling is read as
                        // the gateway giving up on a slow call. One that arrives sooner is read as
                        // a cut connection.
                        return lasted >= ResponseSilence.IngressCeiling ? "learn_timed_out" : "learn_cut";
                    }
                    return null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// The first code of <see cref="MostTellingFirst"/> found among the collected
        /// per-attempt codes, or null when no attempt left a code.
        /// </summary>
        internal static string? MostTelling(IEnumerable<string?> codes)
        {
            // OfType drops the null codes of unclassified faults, and the set removes repeats, so
            // only presence matters.
            var seen = codes.OfType<string>().ToHashSet(StringComparer.Ordinal);
            // Example: codes [null, "network", "learn_cut"] give "learn_cut", because learn_cut
            // comes first in MostTellingFirst.
            return MostTellingFirst.FirstOrDefault(seen.Contains);
        }

        /// <summary>
        /// Whether the upstream fault is a masked gateway answer: no gateway error, an
        /// "unknown" failure and status 502 or 504.
        /// </summary>
        private static bool AnsweredOnTheWay(UpstreamStatusException upstream)
        {
            // All three conditions must hold. A 502/504 that names a gateway error, or whose
            // failure is anything but "unknown", gets no code.
            return upstream.GatewayError == null &&
                upstream.Failure == "unknown" &&
                upstream.Status is 502 or 504;
        }
    }
}
