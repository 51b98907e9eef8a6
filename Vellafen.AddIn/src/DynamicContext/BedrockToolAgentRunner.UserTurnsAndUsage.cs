using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Core.Observability;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The tool-using loop behind an agent run: it builds the model's user turns, attaches screenshot
/// images to tool results, saves the conversation, records trace rounds and watches token usage
/// and prompt-cache billing.
/// </summary>
public sealed partial class BedrockToolAgentRunner
{
    // Fixed size of the non-history portion of the prompt — the tool schemas sent on every request
    // plus a slack — measured with the same estimator the conversation is measured with, and never
    // below a fixed floor.
    internal static int PrefixOverheadTokens(IReadOnlyList<ModelToolSpec> advertisedTools)
    {
        // Tool schemas are measured with the same estimator as the conversation, so the two token
        // counts add up without any unit mismatch.
        int tools = MessageCompactor.EstimateTextTokens(ModelFacingToolWire.WireCharacters(advertisedTools));
        // The overhead is the tool schemas plus 16000 tokens of slack, and never less than 48000.
        // For example, 20000 tool tokens give 48000, and 40000 give 56000.
        return Math.Max(48000, tools + 16000);
    }

    internal static string? SelectGuidance(bool hasAttachments, bool readOnlyMode, string? sessionMode,
        bool hasHistory, bool planningHints, AgentTurnScope scope = AgentTurnScope.Build, bool startsAConceptBuild = false)
    {
        // Planning guidance is given only when hints are on and the session can edit. It also
        // requires a fresh conversation, or a follow-up that starts a new build.
        bool planning = planningHints && !readOnlyMode && (!hasHistory || startsAConceptBuild);
        string planGuidance = scope == AgentTurnScope.Action ? ActionModeTextGuidance : BuildModeTextGuidance;
        if (hasAttachments)
        {
            // Read-only sessions get a different attachment guidance from agent sessions. The plan
            // guidance is appended after it only when planning applies.
            string attachment = readOnlyMode ? AttachmentGuidance : AgentModeAttachmentGuidance;
            return planning ? attachment + "\n\n" + planGuidance : attachment;
        }

        if (planning)
        {
            return planGuidance;
        }

        // A follow-up Action turn that is not planning still gets the turn-start contract. Every
        // other unplanned turn gets no guidance.
        if (scope == AgentTurnScope.Action && planningHints && !readOnlyMode && hasHistory)
        {
            return TurnStartContract;
        }

        return null;
    }
    // The user turn carries the API target year, the assembled context window and the user's
    // request, prefixed with this turn's guidance section. Attachment blocks, when the user
    // attached files, follow AFTER that text block.
    private List<ModelPart> BuildInitialUserContent(string userRequest, AgentSession session, TurnExecutionPolicy turnPolicy, bool readOnlyMode, bool planningHints = false, string? sessionMode = null, bool includeActivePlan = true, AgentTurnScope scope = AgentTurnScope.Build)
    {
        // Defence in depth: control markers inside the assembled context are neutralised
        // before the model reads them.
        string agentContext = PromptSanitizer.NeutralizeControlMarkers(
            ContextWindowBuilder.Build(session, AgentRunBudget.MaxRoundsFor(turnPolicy), includeActivePlan));
        // The guidance is kept in a field so later rounds of this turn can reuse it. It must be
        // set before the text part below reads it.
        _turnGuidance = TurnGuidance.ForTurn(session, readOnlyMode, sessionMode, planningHints, scope);
        var attachments = GetAttachmentBlocks(session);
        // The label tells the model whether the request continues an existing conversation or
        // opens one.
        string expectationsLineItem = session.Memory.HasHistory
            ? "[FOLLOW-UP REQUEST]" : "[USER REQUEST]";
        var apiContextSection = $"[API_TARGET_YEAR]\n{_apiTargetYear}";
        var promptText = $"{apiContextSection}\n\n[CONTEXT]\n{agentContext}\n\n{expectationsLineItem}\n{userRequest}";
        // The trace records the prompt without the guidance section, which is prepended only to
        // the text the model receives.
        AgentTraceContext.Current?.SetTurnContext(promptText);
        // The guidance goes first and the attachments go after this single text part, so the text
        // part is always at index 0.
        var userContent = new List<ModelPart> { new ModelPart { Text = _turnGuidance.AsTurnSection() + promptText } };
        if (attachments.Count > 0)
        {
            userContent.AddRange(attachments);
        }
        return userContent;
    }


    /// <summary>
    /// Keep tool_use/tool_result integrity by advancing past any orphaned tool_result blocks
    /// at the start of the candidate message list.
    /// </summary>
    internal static int AdvancePastOrphanedToolResults(IReadOnlyList<ModelMessage> messages, int candidateStart)
        => MessageCompactor.AdvancePastOrphanedToolResults(messages, candidateStart);

    /// <summary>
    /// If the tool result carries a <c>localPaths</c> object (Agent_CaptureModelScreenshot),
    /// append one image content block per successfully-read named file, in view-priority order and
    /// only as many as the conversation's image allowance still permits. Views that are not attached
    /// are named in an added text block so the model knows it did not see them. Failures are logged
    /// and skipped — JSON still returns.
    /// </summary>
    internal static int AppendScreenshotImageBlocks(List<ModelPart> resultContent, string resultJson, int imagesHeld, int imagesPerRequest)
    {
        try
        {
            // Malformed JSON throws here and lands in the outer catch, which returns 0 and leaves
            // resultContent untouched.
            using var doc = JsonDocument.Parse(resultJson);
            var root = doc.RootElement;
            // Any tool result without a localPaths object adds nothing. This is the common case
            // for every tool except the screenshot capture.
            if (!root.TryGetProperty("localPaths", out var pathsEl) || pathsEl.ValueKind != JsonValueKind.Object)
            {
                return 0;
            }

            int appended = 0;
            var skipped = new List<string>();
            var ordered = pathsEl.EnumerateObject()
                                 // Views are attached in view-priority order.
                                 .OrderBy(v => Vellafen.FeatureEngine.Context.ScreenshotViewPriority.RankOf(v.Name))
                                 .ToList();
            // The allowance depends on how many images the conversation already holds. Once it is
            // used up, every remaining view is skipped and named, not dropped silently.
            int allow = ConversationVisionPruner.ImagesToAttach(imagesHeld, imagesPerRequest, ordered.Count);
            foreach (var view in ordered)
            {
                // `appended` counts only images actually attached. A view that fails to read does
                // not use up the allowance, so a lower-priority view can take its place.
                if (appended >= allow)
                {
                    skipped.Add(view.Name);
                    continue;
                }

                // A non-string value, such as null or a number, is treated as a missing file.
                string? filePath = view.Value.ValueKind == JsonValueKind.String ? view.Value.GetString() : null;
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    Logger.Warn($"[Agent] Skipping screenshot '{view.Name}' — the capture named a file that is not on disk.");
                    skipped.Add(view.Name);
                    continue;
                }

                try
                {
                    byte[] bytes = File.ReadAllBytes(filePath);
                    if (bytes.Length == 0)
                    {
                        Logger.Warn($"[Agent] Skipping screenshot '{view.Name}' — empty file.");
                        skipped.Add(view.Name);
                        continue;
                    }

                    // Any extension other than .png, including none, is assumed to be JPEG.
                    string format = MapImageFormat(
                        filePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
                    // Crop to the content BEFORE the size clamp and the byte cap, so both are judged by
                    // what the model will actually see.
                    (bytes, format) = Vellafen.AddIn.Utils.ModelViewCrop.ToContent(bytes, format, $"screenshot '{view.Name}'");
                    (bytes, format) = Vellafen.AddIn.Utils.BedrockImageGuard.ClampToLongEdge(bytes, format, 1568, $"screenshot '{view.Name}'");
                    // The byte cap is checked only after cropping and clamping. An image is
                    // dropped only if it is still too large once it has been shrunk.
                    if (bytes.Length > MaxScreenshotImageBytes)
                    {
                        Logger.Warn($"[Agent] Skipping screenshot '{view.Name}' ({bytes.Length} bytes after clamp) — over Bedrock's per-image byte cap.");
                        skipped.Add(view.Name);
                        continue;
                    }

                    // Image blocks are appended after whatever the caller already put in
                    // resultContent, normally the JSON text.
                    resultContent.Add(new ModelPart { File = ModelFile.OfImage(format, bytes) });
                    appended++;
                }
                catch (Exception readEx)
                {
                    // A failure on one view is logged and that view is named as skipped. The loop
                    // goes on with the next view.
                    Logger.Warn($"[Agent] Failed to attach screenshot '{view.Name}': {readEx.Message}");
                    skipped.Add(view.Name);
                }
            }

            if (appended > 0)
            {
                Logger.Info($"[Agent] capture_model_screenshot: attached {appended} image block(s) for multimodal verification.");
            }

            // A view named in the JSON but not attached is said so in the result the model reads,
            // and logged.
            if (skipped.Count > 0)
            {
                // This note follows the image blocks, and its counts are against every view named
                // in the JSON. For example, 4 views with an allowance of 2 reads "Only 2 of 4".
                resultContent.Add(new ModelPart
                {
                    Text = $"Only {appended} of {ordered.Count} captured views are attached as images: "
                        + $"{string.Join(", ", skipped)} {(skipped.Count == 1 ? "is" : "are")} named in the JSON "
                        + $"but not shown. Do not describe what you cannot see."
                });
                Logger.Warn($"[Agent] capture_model_screenshot: {skipped.Count} view(s) named but not attached: "
                    + string.Join(", ", skipped));
            }

            return appended;
        }
        catch (Exception ex)
        {
            // A surprise here must never lose the tool_result JSON — text is still returned.
            Logger.Warn($"[Agent] AppendScreenshotImageBlocks failed (images skipped, JSON still returned): {ex.Message}");
            // A partial run may already have added image blocks before the exception. Those stay,
            // but the return still reports 0.
            return 0;
        }
    }

    private void ForgetReasoningAnotherModelSigned(AgentSession session)
    {
        // This returns how many messages lost reasoning signed by a different model, so the chat
        // replays on _modelId without it.
        int dropped = session.Memory.ReplayReasoningOn(_modelId);
        if (dropped > 0)
        {
            Logger.Info($"[Agent] {dropped} message(s) of this chat carried reasoning another model signed; " +
                        $"they replay without it on {_modelId}, which cannot read that signature.");
        }
    }

    private static void SaveHistory(
        BedrockToolAgentRunner.AgentLoopState state,
        ModelMessage? assistantFinal = null)
        => SaveHistory(state.Session, state.Messages, state.PrefixForHistory(), assistantFinal);

    /// <summary>
    /// Persist whatever the model and the tools produced, plus the final assistant message when
    /// there is one, after finalising the turn's post-turn observations. The entity store is
    /// persisted in the background.
    /// </summary>
    private static void SaveHistory(
        AgentSession session,
        List<ModelMessage> messages,
        ChatPrefix composedUnder,
        ModelMessage? assistantFinal = null)
    {
        // Post-turn observations are finalised before the history is copied, so the saved history
        // reflects them.
        MessageCompactor.FinalizePostTurnObservations(session);
        // The list is copied so the caller's message list is not changed when the final assistant
        // message is added.
        var updatedHistory = new List<ModelMessage>(messages);
        if (assistantFinal is not null)
        {
            updatedHistory.Add(assistantFinal);
        }

        // The prefix the messages were composed under is saved with them.
        session.Memory.ReplaceHistory(updatedHistory, composedUnder);
        session.NoteTheTurnWasSaved();
        // The store is persisted without waiting. The save returns before the write finishes, and
        // any failure in it is not seen here.
        _ = session.EntityStore.PersistFromSessionAsync(session);
    }

    /// <summary>
    /// Save the conversation and nothing else.
    /// </summary>
    private static void SaveTheAnswer(AgentLoopState state)
    {
        // Unlike SaveHistory, this skips finalising observations and persisting the entity store,
        // and adds no final message.
        state.Session.Memory.ReplaceHistory(
            new List<ModelMessage>(state.Messages),
            state.PrefixForHistory());
        state.Session.NoteTheTurnWasSaved();
    }

    /// <summary>
    /// Caching counts as dead once two rounds in a row have met the dead-cache test in
    /// LogStreamUsage.
    /// </summary>
    internal bool CachingConfirmedDead => _consecutiveCacheDeadRounds >= PrefixBillingDiagnostics.CacheDeadRoundThreshold;

    /// <summary>
    /// Add one model round to the current request's trace. No-op outside a traced
    /// request. Token counts come from the provider's usage report — never estimated.
    /// </summary>
    private void RecordModelRoundInTrace(AgentPhase phase, int step, long elapsedMs, StreamedConverseResult result)
    {
        var trace = AgentTraceContext.Current;
        if (trace is null)
        {
            return;
        }

        // The trace records the end time as now and works the start time back from elapsedMs,
        // clamped at zero. For example, 1200 ms gives StartMs = EndMs − 1200.
        long endMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var context = UsageRequestContext.Current;
        trace.AddModelRound(new TraceModelRoundPayload
        {
            Model = _modelId,
            Phase = phase.ToString(),
            Step = step,
            StartMs = endMs - Math.Max(0L, elapsedMs),
            EndMs = endMs,
            InputTokens = result.Usage?.InputTokens,
            OutputTokens = result.Usage?.OutputTokens,
            CacheRead = result.Usage?.CachedInputTokens,
            CacheWrite = result.Usage?.CacheWriteTokens,
            StopReason = result.StopReason,
            Hop = context?.ModelHop is { } hop ? Vellafen.Shared.HopPolicy.TokenOf(hop) : null,
            Effort = context?.ReasoningEffortFor(_modelId),
            Outcome = OutcomeOf(result),
            // Every wire attempt the transport made for this round, and the ones the provider refused.
            WireAttempts = result.WireAttempts,
            FailedAttempts = result.FailedAttempts.Select(attempt => new TraceRoundAttemptPayload
            {
                Attempt = attempt.Attempt,
                Status = attempt.Status,
                Failure = attempt.Failure,
                ElapsedMs = attempt.ElapsedMs,
                WaitedMs = attempt.WaitedMs,
            }).ToList(),
            // The text this round reconstructed.
            AssistantText = string.Concat(
                (result.ReconstructedMessage ?? new List<ModelPart>()).Select(part => part.Text ?? string.Empty)),
        });
    }

    /// <summary>
    /// What a settled round concluded, as one low-cardinality token for the trace: success,
    /// cancelled, the failure or refusal code, or unknown.
    /// </summary>
    private static string OutcomeOf(StreamedConverseResult result)
    {
        if (result.Success)
        {
            return "success";
        }

        if (result.WasCancelled)
        {
            return "cancelled";
        }

        // A failure code is preferred to a refusal code. "unknown" covers a round that neither
        // succeeded, was cancelled, nor reported a reason.
        return result.Failure ?? result.Refusal?.HostCode ?? "unknown";
    }

    internal static string BuildUsageLine(
        AgentPhase phase,
        int step,
        int toolCount,
        int wireToolCount,
        int messageCount,
        string? modelId,
        StreamedConverseResult result,
        int? cacheRead,
        int? cacheWrite,
        int elapsedMs) =>
        $"{UsageLinePrefix} phase={phase} step={step} tools={toolCount} wireTools={wireToolCount} " +
        $"messages={messageCount} streamed={result.IsStreamed} model={modelId} " +
        $"inputTokens={result.Usage?.InputTokens} outputTokens={result.Usage?.OutputTokens} totalTokens={result.Usage?.TotalTokens} " +
        $"cacheRead={cacheRead} cacheWrite={cacheWrite} cacheTiers={PrefixBillingDiagnostics.CacheTiers(result.Usage)} elapsedMs={elapsedMs} wireAttempts={result.WireAttempts} " +
        $"reasoningTokens={result.Usage?.ReasoningTokens}";

    private void LogStreamUsage(
        StreamedConverseResult result,
        AgentPhase phase,
        int step,
        int toolCount,
        int wireToolCount,
        List<ModelMessage> messages,
        TimeSpan elapsed,
        Action<int, int>? onContextUsage)
    {
        // Diagnostic-only: [Agent] model usage must never abort a completed run.
        try
        {
            // Cache figures stay null when the provider reports no usage, and null is logged as
            // blank, not 0.
            int? cacheRead = result.Usage?.CachedInputTokens;
            int? cacheWrite = result.Usage?.CacheWriteTokens;
            int elapsedMs = (int)elapsed.TotalMilliseconds;
            Logger.Info(BuildUsageLine(phase, step, toolCount, wireToolCount, messages.Count, _modelId, result,
                cacheRead, cacheWrite, elapsedMs));
            RecordModelRoundInTrace(phase, step, elapsedMs, result);

            // The prefix measure learns from what the provider reports it read from the cache.
            _compactor.ObservePrefixCacheRead(cacheRead);

            // Dead-cache detection: round 2 or later, nothing read, and more than 30k tokens billed
            // as uncached input or cache writes. Two such rounds in a row confirm it; any other
            // round resets the streak.
            if (_cachingStrategy.SupportsPromptCaching && step >= 2
                && PrefixBillingDiagnostics.BilledPrefixTokens(result.Usage?.InputTokens, cacheWrite) > PrefixBillingDiagnostics.CacheDeadInputTokenFloor
                && (cacheRead ?? 0) == 0)
            {
                // The warning and telemetry fire only on exactly the second round in a row. A
                // longer streak does not repeat them until a good round resets the count.
                _consecutiveCacheDeadRounds++;
                if (_consecutiveCacheDeadRounds == PrefixBillingDiagnostics.CacheDeadRoundThreshold)
                {
                    Logger.Warn($"[Agent] PROMPT CACHING APPEARS DEAD: 2 consecutive rounds billed " +
                                $"{result.Usage?.InputTokens} input tokens with cacheRead=0 (cacheWrite={cacheWrite}). " +
                                "The conversation prefix is being re-billed at full price every step — check backend deployment freshness " +
                                "(message-level cache_control honoring) and history churn.");
                    VellafenTelemetry.Emit(
                        "agent_guard",
                        TelemetryLevel.Warn,
                        "prompt caching dead — conversation re-billed at full price per round",
                        new
                        {
                            step,
                            inputTokens = result.Usage?.InputTokens,
                            cacheRead,
                            cacheWrite,
                        });
                }
            }
            else
            {
                _consecutiveCacheDeadRounds = 0;
            }

            // This reset must run before reBought and breakage are worked out, or they would
            // compare against the previous turn's last round.
            if (step <= 1)
            {
                // New user turn: re-baseline the within-turn high-water so the just-finished turn's
                // cached depth cannot leak into this one's breakage judgement, and start a new
                // turn economy.
                _prefixCacheReadHighWater = 0;
                _messageTierDeadReported = false;
                _previousRoundPromptTokens = null;
                Economy = new TurnEconomy();
            }

            // This uses the previous round's prompt size before it is overwritten below, so the
            // two steps must stay in this order.
            int reBought = PrefixBillingDiagnostics.ReBoughtFromTheLastRequest(_previousRoundPromptTokens, cacheRead);
            Economy.Round(
                PrefixBillingDiagnostics.PromptTokens(result.Usage?.InputTokens, cacheRead, cacheWrite),
                cacheWrite,
                cacheRead,
                result.Usage?.OutputTokens,
                reBought,
                elapsedMs);
            // Images are counted over the full message list sent this round.
            Economy.ImagesOnTheWire(ConversationVisionPruner.CountImageBlocks(messages));

            // Breakage attribution: a round that re-billed a whole prefix, paid full price for an
            // unread prefix, or re-bought what the previous request sent is reported either as a
            // message-cache invalidation (the tools/system prefix survived; reported once per
            // stretch) or as a prefix bust.
            if (_cachingStrategy.SupportsPromptCaching && step >= 2)
            {
                var prompt = result.Usage?.InputTokens;
                if (PrefixBillingDiagnostics.RebilledAWholePrefix(prompt)
                    || PrefixBillingDiagnostics.PaidFullPriceForAnUnreadPrefix(prompt, cacheRead, cacheWrite)
                    || PrefixBillingDiagnostics.ReBoughtWhatTheLastRequestSent(_previousRoundPromptTokens, cacheRead))
                {
                    // If the cache read still reaches this turn's high-water, the shared prefix
                    // survived and only the message tail failed. Anything below it counts as a
                    // prefix bust.
                    if (PrefixBillingDiagnostics.CachedPrefixSurvived(cacheRead, _prefixCacheReadHighWater)
                        && !_messageTierDeadReported)
                    {
                        _messageTierDeadReported = true;
                        Logger.Warn($"[Agent] MESSAGE-CACHE INVALIDATED from step {step}: re-bought {reBought} of the {_previousRoundPromptTokens} tokens the previous request sent (input {prompt}, " +
                            $"written {cacheWrite}) while READING {cacheRead} from cache " +
                            $"(the prefix high-water this turn is {_prefixCacheReadHighWater}). The tools/system " +
                            "prefix survived and the conversation past it did not cache. This wire serves a cached prefix only when that " +
                            "prefix was itself SENT as a complete request, so the question is whether last round's request is a prefix of " +
                            "this one — read the '[WirePrefix]' line, which names the first item that differs. No [WirePrefix] line means " +
                            "the history was append-only and the provider dropped the tail anyway. Reported once per stretch: this is one " +
                            "state, not one event per round, and it is reported again if the tail starts caching and then stops.");
                        VellafenTelemetry.Emit(
                            "agent_guard",
                            TelemetryLevel.Warn,
                            "message-cache invalidated mid-run — tools/system prefix intact",
                            new
                            {
                                step,
                                inputTokens = prompt,
                                cacheRead,
                                cacheWrite,
                                reBought,
                                highWater = _prefixCacheReadHighWater,
                            });
                    }
                    else
                    {
                        Logger.Warn($"[Agent] PROMPT PREFIX BUST at step {step}: re-bought {reBought} of the {_previousRoundPromptTokens} tokens the previous request sent (input {prompt}, " +
                            $"written {cacheWrite}) with cacheRead={cacheRead}, below the {_prefixCacheReadHighWater} this turn had already cached — the tools/system " +
                            "prefix itself was NOT reused. The '[WirePrefix] step " + step + "' line is the only account of which bytes moved: it names the " +
                            "first wire item that differs from last round, and it reads the bytes the transport actually sent. No " +
                            "[WirePrefix] line for this step means the request WAS a byte-identical prefix of the last one and the " +
                            "provider served nothing anyway — a provider-side miss, not a rewrite, and nothing in this process changes it.");
                        VellafenTelemetry.Emit(
                            "agent_guard",
                            TelemetryLevel.Warn,
                            "prompt prefix bust — cached tools/system prefix re-written mid-run",
                            new
                            {
                                step,
                                inputTokens = prompt,
                                cacheRead,
                                cacheWrite,
                                reBought,
                                highWater = _prefixCacheReadHighWater,
                            });
                    }
                }
            }
            // This round's prompt size becomes the baseline for the next round's re-bought and
            // breakage checks.
            _previousRoundPromptTokens = PrefixBillingDiagnostics.PromptTokens(result.Usage?.InputTokens, cacheRead, cacheWrite);

            // Feed the measured prompt size back into compaction.
            _compactor.ObserveMeasuredPrompt(_previousRoundPromptTokens);

            // Only partial cache hits raise the high-water. A whole-request hit is skipped so that
            // it cannot set a mark that an ordinary growing prompt would later fall below.
            if (!PrefixBillingDiagnostics.WasWholeRequestCacheHit(cacheRead, result.Usage?.InputTokens, cacheWrite)
                && (cacheRead ?? 0) > _prefixCacheReadHighWater)
            {
                _prefixCacheReadHighWater = cacheRead ?? 0;
                // A new high-water means the tail cached again, so a later invalidation is
                // reported as a fresh stretch.
                _messageTierDeadReported = false;
            }

            // Report the used context and the tokens at which compaction would occur.
            int usedTokens = BedrockContextUsageResolver.ResolveUsedTokens(result.Usage);
            // Nothing is reported when usage gives 0 tokens or when there is no callback.
            if (usedTokens > 0 && onContextUsage is not null)
            {
                // A throwing UI callback is caught here so it does not skip the rest of this
                // method's diagnostics.
                try
                {
                    onContextUsage(usedTokens, _compactor.TokensAtCompaction(usedTokens, messages));
                }
                catch (Exception cbEx)
                {
                    Logger.Debug("onContextUsage callback threw: " + cbEx.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in the usage diagnostics is only logged at debug level, and the
            // completed round goes on.
            Logger.Debug("Could not write [Agent] model usage: " + ex.Message);
        }
    }

    /// <summary>
    /// Numbers each web_search result with a stable run-wide index (deduplicated by URL) and
    /// records new sources in the run's ledger. Returns the input unchanged when it cannot be read.
    /// </summary>
    internal static string AccumulateWebSearchResults(LoopExecutionContext ctx, string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return json;
        }

        try
        {
            // Assign stable 1-based [n] indices across the WHOLE run (deduped by URL) so a
            // later citation callout can reference web[n] and resolve to real source info,
            // even across multiple web_search calls and rounds.
            if (JsonNode.Parse(json) is not JsonObject obj
                || obj["results"] is not JsonArray results || results.Count == 0)
            {
                // A payload without a non-empty results array is returned byte for byte as it
                // came.
                return json;
            }

            var seenUrls = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Existing ledger entries claim their 1-based positions first, so a URL seen in an
            // earlier call keeps its number.
            for (int s = 0; s < ctx.Ledger.WebSearchSources.Count; s++)
            {
                string existingUrl = ctx.Ledger.WebSearchSources[s].Url;
                if (!string.IsNullOrWhiteSpace(existingUrl))
                {
                    // Keys are trimmed and compared case-insensitively. URLs that differ only in
                    // case share one index.
                    seenUrls[existingUrl.Trim()] = s + 1;
                }
            }

            foreach (var node in results)
            {
                if (node is not JsonObject entry)
                {
                    continue;
                }

                // An entry without a string url gets no "n" and is not recorded in the ledger.
                string url = StringValue(entry, "url").Trim();
                if (string.IsNullOrWhiteSpace(url))
                {
                    continue;
                }

                if (!seenUrls.TryGetValue(url, out int n))
                {
                    ctx.Ledger.WebSearchSources.Add(new WebSearchResult
                    {
                        Title = StringValue(entry, "title"),
                        Url = url,
                        Snippet = StringValue(entry, "snippet"),
                    });
                    // The new index is the ledger length after the add, so indices match ledger
                    // positions. For example, a third source gets n = 3.
                    n = ctx.Ledger.WebSearchSources.Count;
                    seenUrls[url] = n;
                }

                // Duplicates within one payload reuse the index given to their first occurrence.
                entry["n"] = n;
            }

            return obj.ToJsonString();
        }
        catch (Exception ex)
        {
            Logger.Warn("[Agent] Failed to parse web_search payload for UI sources: " + ex.Message);
            return json;
        }
    }

    private static void AppendAcceptanceTargets(StringBuilder sb, IReadOnlyList<ConceptCriterion>? criteria)
    {
        // Null or empty criteria add no section at all, not even the header.
        if (criteria is null || criteria.Count <= 0)
        {
            return;
        }

        sb.Append("[ACCEPTANCE TARGETS]").Append('\n');
        sb.Append("These are the numbers this build was accepted against, taken from the concept the user chose or from the request itself. Measure the finished model against every one of them before you answer, and report any target the model misses as missed — a delivery outside the stated band is not a success however healthy the rebuild is.").Append('\n');
        foreach (ConceptCriterion criterion in criteria)
        {
            sb.Append($"- {criterion.Named} requires {criterion.Requirement}").Append('\n');
        }

        sb.Append('\n');
    }

    /// <summary>String property of a JSON node, or empty when absent.</summary>
    private static string StringValue(JsonObject entry, string name)
        => entry[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : string.Empty;
    private List<ModelPart> BuildVerificationUserContent(VerificationRunInput input, AgentSession session, TurnExecutionPolicy turnPolicy)
    {
        var attachments = GetAttachmentBlocks(session);
        var verificationText = BuildVerificationUserMessage(input, session, _apiTargetYear, _turnAcceptanceCriteria, turnPolicy);
        // Without VBA context, the verification turn has the same shape as the initial turn: one
        // text part followed by the attachments.
        if (!AgentPromptPolicy.VerificationNeedsVbaContext(input))
        {
            var turn = new List<ModelPart> { new ModelPart { Text = verificationText } };
            if (attachments.Count > 0)
            {
                turn.AddRange(attachments);
            }

            return turn;
        }

        // Verification that needs the VBA context sends the API reference through the caching
        // strategy ahead of the verification text.
        return _cachingStrategy.BuildUserContent("[BASE_VBA_CONTEXT]\n" + VbaApiReference.Text, verificationText, attachments);
    }
}
