using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Bedrock agent loop that drives the SolidWorks API through the <see cref="AgentToolRegistry"/> tool list.
/// </summary>
public sealed partial class BedrockToolAgentRunner
{
    /// <summary>
    /// Composes the conversation's static system prompt through the single assembly every prompt goes through. One
    /// prompt per action — the tool latch, declined-capability and active-document append no longer rebuild it per
    /// request, so the request the model is asked to act on and the request its last probe came back against are the
    /// same text between them.
    /// </summary>
    internal SystemPromptParts ComposeStaticSystemPrompt(TurnExecutionPolicy turnPolicy,
                                                          IReadOnlyCollection<string> routedToolNames,
                                                          bool suppressBuildGuidance, string docType)
        => PromptAssembly.For(StaticPromptRequest(turnPolicy, routedToolNames, suppressBuildGuidance, docType));

    /// <summary>What the conversation has to say about the document that is being built — read off the same request
    /// that produced the prompt, so the two sections that reach the RAG service can never argue with each other.</summary>
    private DocumentGuidance ComposeDocumentGuidance(AgentLoopState state, string docType)
        => PromptAssembly.DocumentGuidanceFor(StaticPromptRequest(state.TurnPolicy, state.RoutedToolNames,
                                                                  state.SuppressBuildGuidance, docType));

    /// <summary>The conversation's prompt request, with run-wide inputs only. Per-call facts — which tools this step
    /// carries, whether this request lets a web_search call happen at all — stay out, because they decide tools, not
    /// words.</summary>
    private PromptAssemblyRequest StaticPromptRequest(TurnExecutionPolicy turnPolicy,
                                                       IReadOnlyCollection<string> routedToolNames,
                                                       bool suppressBuildGuidance, string docType)
        => new()
        {
            Phase = AgentPhase.Planning,
            // What this conversation CAN do, which is what its prompt stands behind. Building inside a read-only
            // conversation is a violation the user sees viewport edits for; that the model still tried is its problem to
            // learn, not this turn's to act on.
            ReadOnly = turnPolicy.IsEffectivelyReadOnly,
            Mode = turnPolicy.SelectedModeToken,
            Purpose = turnPolicy.Purpose,
            DocType = docType,
            Capabilities = ModelCatalog.CapabilitiesOf(_modelId),
            SuppressBuildGuidance = suppressBuildGuidance,
            ApiTargetYear = _apiTargetYear,
            RoutedToolNames = routedToolNames,
            Run = new PromptRun(_companyRules)
        };

    /// <summary>The request's system blocks, cache marks and the current date; the model it is for spends the marks.</summary>
    private List<ModelPart> BuildCachedSystemBlocks(AgentRunBudget runBudget, SystemPromptParts systemPrompt)
        => _cachingStrategy.BuildSystemBlocks(systemPrompt.Cached,
            systemPrompt.DocScoped,
            CurrentDateLine(DateTime.Now) + runBudget.BuildPromptBudgetHead());

    /// <summary>
    /// The date line appended to the document-scoped tail. The system prompt is the prefix-cached block, and present
    /// tense stays out of it: a web_search the model issues in April 2026 for something "right now" has to say
    /// 2026, and "last May" stays answerable a year on, because the prompt did not look the same a year on.
    /// Exposed as a seam: behind it is DateTime.Now, so it is the way to put a fixed instant in a test.
    /// </summary>
    internal static string CurrentDateLine(DateTime now) =>
        "\nToday is " + now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) +
        ". Any year you remember is stale; when a web search needs a year, use this one.\n";

    /// <summary>
    /// Converts the model's wire-format tool input into the dictionary every later stage binds
    /// against; all parsing goes through ToolInputReader so the shape stays the same for every
    /// call.
    /// </summary>
    private static IReadOnlyDictionary<string, object> ParseToolInput(JsonNode input) => ToolInputReader.FromWireDocument(input);

    /// <summary>
    /// The user pressed stop. Snapshot what came back, persist it so NEXT turn replays it — the •Stopped marker rides in
    /// the ASSISTANT's text and the user turn is pressed bare (SendAgentTurnAsync swallows the throw and hands the agent
    /// "Please continue from where you stopped." with a null prompt), so without a row here the model never sees the
    /// marker — then come back to close the books.
    ///
    /// <para>Persistence happens on the FAILURE path, not on the <c>finally</c>: <c>AgentLoopDraft.Finish()</c>
    /// deliberately discards the draft's transcript when a run did not complete — it neither unlocks the draft nor stops
    /// the keeper, so that a broken run cannot stop the model's units and gestures cannot move the live viewport. Writing
    /// during cancellation therefore needs the same freeze the failure path gets; <see cref="AgentRunDraft"/> writes
    /// inline while the draft is not the keeper — the footer-stop freeze fires on no event.</para>
    /// </summary>
    private AgentOutcome HandleUserCancellation(AgentLoopState state)
    {
        var session = state.Session;
        var messages = state.Messages;
        var turnStartMessageCount = state.TurnStartMessageCount;

        // The stop text is read and cleared together, so a later stop in the same session cannot
        // reuse this one's display text.
        var stopDisplayText = session.PendingStopDisplayText;
        session.PendingStopDisplayText = null;
        // Rebuilt from the messages added since the turn began. ResolveDisplayText decides between
        // it and the pending stop text, so a stop with no pending text still has something to
        // show.
        var fromConversation = AgentStopPersistence.BuildDisplayTextFromMessages(messages, turnStartMessageCount);
        var displayText = AgentStopPersistence.ResolveDisplayText(stopDisplayText, fromConversation);

        var stopped = new FailureOutcome("Cancelled")
        {
            IsUserCancellation = true,
            PartialAssistantText = displayText,
            SavedAttachments = session.LastSavedAttachments
        };

        // The user's answer rides the draft. Once it is on the visible transcript the conversation wins, whatever else
        // happened on the way out — exactly the outcome the run produced without a draft.
        if (state.AnswerTheUserSaw is not null)
        {
            // The answer is already on the visible transcript, so nothing is persisted here;
            // writing a partial row as well would record the turn twice.
            return state.Fail(stopped);
        }

        // Only persists when history is kept and the turn added messages beyond its starting
        // count; a stop before anything came back writes no row.
        if (AgentStopPersistence.ShouldPersistPartialTurn(state.PersistHistory, messages.Count, turnStartMessageCount))
        {
            // This must run before the partial assistant row is appended. Otherwise a trailing
            // assistant tool_use would be followed by another assistant message with no
            // tool_result between them.
            CloseOrphanedTrailingToolUse(messages, NotExecutedBeforeTheStop);
            var partial = new ModelMessage
            {
                Role = ModelRole.Assistant,
                Parts = [new ModelPart { Text = TurnOutcome.Stopped(displayText).Remembered }]
            };
            // This row carries the Stopped marker in the assistant's own text, because the next
            // user turn arrives bare and the model has no other way to see it.
            SaveHistory(state, partial);
        }

        return stopped;
    }

    /// <summary>
    /// Answer every tool_use the trailing assistant message carries with a matching tool_result before the message is
    /// persisted. ConversationHistory.Truncate drops from the cut forward, so the follow-up message the agent sends
    /// after a stop begins with this message's tool_use blocks followed by the user's new text — off-protocol, and the
    /// request Bedrock rejects forever after. Closing the pairs here is the boundary-side half of that fix; Truncate's
    /// matching repair covers hand-edited histories and schemas saved before the boundary could produce one.
    /// </summary>
    /// <param name="reason">
    /// Computed once per drain, never per pair: the callers hand the whole drained buffer, so pairing 1 folds all
    /// eight completed results into its refusal — a fact about pair 8's fate its own pair's text cannot carry. A
    /// SequenceId would do it too, but it lives in the inputJson of a persisted row (AgentRunTrace.WriteToolCallsAtStop),
    /// i.e. on disk: the Bedrock contract is "tool_results in the very next message, same order as the tool_uses", and
    /// the row the trace resolves uses the model's tool_use id as that row's id.
    /// </param>
    private static void CloseOrphanedTrailingToolUse(List<ModelMessage> messages, string reason)
    {
        // An empty conversation has no trailing message to pair with, so there is nothing to
        // close.
        if (messages.Count == 0)
        {
            return;
        }

        var last = messages[^1];
        // Only an assistant message can carry unanswered tool_use blocks. A trailing user message,
        // including one this method already added, leaves the list unchanged, so calling it twice
        // is harmless.
        if (last.Role != ModelRole.Assistant)
        {
            return;
        }

        var toolUseIds = ToolPairing.ToolUseIds(last);
        // No tool_use to pair with: say nothing. Padding a text turn with tool_results makes a message the API
        // rejects at the first move, the one failure worse than the orphan
        if (toolUseIds.Count == 0)
        {
            // A text-only assistant turn gets no padding, because tool_results with no matching
            // tool_use make a request the API rejects.
            return;
        }

        // A single user message answers every tool_use, in the same order as the tool_use ids,
        // each marked Error and carrying the same reason text.
        messages.Add(new ModelMessage
        {
            Role = ModelRole.User,
            Parts = toolUseIds.Select(id => new ModelPart
            {
                ToolResult = new ModelToolResult
                {
                    ToolCallId = id,
                    Status = ModelToolResultStatus.Error,
                    Parts = [new ModelPart { Text = reason }]
                }
            }).ToList()
        });
    }

    /// <summary>
    /// This is a test seam around the real ordering. It returns only the call indices, e.g. names
    /// [update_plan(progress), extrude] with the plan already committed yields 1, 0.
    /// </summary>
    internal static IEnumerable<int> SequentialDispatchOrderForTests(
        IReadOnlyList<string> names,
        IReadOnlyList<IReadOnlyDictionary<string, object>> inputs,
        int count,
        bool planAlreadyCommitted = false)
        => SequentialDispatchOrder(ToolCallBatch.ForDispatchOrder(names, inputs, count), planAlreadyCommitted)
            .Select(static call => call.Index);

    /// <summary>
    /// The order is lazy, and each deferred call is yielded only after the whole batch has been
    /// walked once.
    /// </summary>
    private static IEnumerable<ToolCallState> SequentialDispatchOrder(ToolCallBatch batch, bool planAlreadyCommitted)
    {
        // A progress-only update_plan this run already committed never edits the plan, but it sits on the same
        // queue as the mutation that followed it — ahead of it, on the same host thread. Holding it to the end
        // finds that mutation already done; committing it first would supersede a live plan to write back text
        // that is already there. Stable partition: keeps the order among the deferred ones too.
        var deferred = new List<ToolCallState>();
        foreach (var call in batch)
        {
            // A progress-only plan update is held back; every other call keeps its original
            // relative position.
            if (call.IsProgressOnlyPlanUpdate(planAlreadyCommitted))
            {
                deferred.Add(call);
            }
            else
            {
                yield return call;
            }
        }

        foreach (var call in deferred)
        {
            yield return call;
        }
    }

    private static void AppendToolResults(List<ModelMessage> messages, List<ModelPart> toolResults,
                                          IReadOnlyCollection<string> probesAwaitedByAnOpenGate)
    {
        // Deduplication happens only when the switch is on; when it is off, results go out exactly
        // as the tools returned them.
        if (StaleProbeResultDeduplicator.IsEnabled())
        {
            // Before the batch is committed to the conversation: what Bedrock prefix-caches is what the next request
            // sends, so a result collapsed afterwards would already be cached in full — and a later uncache edit would
            // rewrite it while the notice it carried was already inside the breakpoint.
            var superseded = StaleProbeResultDeduplicator.SupersedeDuplicateProbeResults(messages, toolResults,
                                                                                          probesAwaitedByAnOpenGate);
            // Logged only when something collapsed, so a batch with no duplicates leaves no line.
            if (superseded > 0)
            {
                Logger.Info($"[Agent] probe-dedup collapsed {superseded} duplicate probe result(s) before their " +
                            "first send; the history already on the wire stays byte-identical." +
                            (probesAwaitedByAnOpenGate.Count > 0
                                ? $" [{string.Join(", ", probesAwaitedByAnOpenGate)}] were exempt — the " +
                                  "post-mutation gate is waiting on them and a collapsed copy would leave the model " +
                                  "nothing to read."
                                : ""));
            }
        }

        // The tool results go into one user message appended after the assistant's tool_use
        // message, which is the pairing the request format expects.
        messages.Add(new ModelMessage { Role = ModelRole.User, Parts = toolResults });
    }

    /// <summary>The tools an agent calls to write a sketch — the two the feature engine's same-round binding
    /// applies to. Named here rather than claimed as knowledge of the tools' internals: "can the host fill the sketch
    /// field themselves" is a question about the tool's custody, and places that cannot ask the registry directly need
    /// something to ask.</summary>
    internal static bool AuthorsASketch(string toolName)
        => string.Equals(toolName, "create_sketch", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "create_3d_sketch", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Which sketch an authoring call left for the host to fill this round, or null when the caller named it (or the
    /// tool has no sketch field, or no host-side custody exists for it). The one place that decision is written down:
    /// the bind path reads it, and a mutation turn's verification probes ask it — the probes are host-side reads with
    /// host-side custody, and inherited the model's custody rule rather than their own, so on a prompt-sketch mint
    /// there was no sketch identity to read and every probe failed (BuildMetricLoft probe-gate, 91s and 5/5).
    /// </summary>
    internal static string SketchFieldLeftForTheHostToFill(string toolName, IReadOnlyDictionary<string, object?>? input)
    {
        // A tool that is unknown to the registry, or has no contract or primary entity field,
        // yields no field, so no sketch is left for the host to fill.
        var field = SameRoundSketchBinding.FieldFor(AgentToolRegistry.Find(toolName)?.Contract?.PrimaryEntityField);
        if (field is null)
        {
            return null;
        }

        // Any input key that mentions "sketch" and holds a value that is not an omitted marker
        // counts as the caller having named it. The match is a substring match that ignores case,
        // so "sketch_name" and "targetSketch" both count.
        if (input is not null && input.Any(static entry =>
                entry.Key.Contains("sketch", StringComparison.OrdinalIgnoreCase) &&
                !StrictToolSchema.MeansOmitted(entry.Value)))
        {
            return null;
        }

        return field;
    }

    /// <summary>Seed the turn's unlock list — the carried ledger from a resumed draft, or a fresh copy of the
    /// session's — and clear what the previous turn/drain left behind.</summary>
    internal void CarryUnlocksIntoTheTurn(AgentSession session, ChatPrefix carried = null)
    {
        // This keeps a reference, not a copy, so RememberUnlocked's additions land on the
        // session's own list.
        _unlockLedger = session.UnlockedTools;                            // bind the live list: unlocks forward to the source session
        UnlockedToolsThisTurn.Clear();                                    // clear BEFORE seeding: clearing after would wipe the seed
        // A resumed draft is seeded from the carried ledger instead of the session's, but later
        // unlocks still go to the session through _unlockLedger.
        UnlockedToolsThisTurn.AddRange(carried is not null ? carried.UnlockedTools : _unlockLedger);   // seed from the carried parent's ledger, else from the session's
    }

    private void NoteToolsUnlocked(string resultJson)
        => RememberUnlocked(Vellafen.Shared.ModelFacingToolWire.ToolReferences(resultJson));

    /// <summary>Put tool names on this turn's loaded list and on the session's, skipping what is already there.
    /// The loaded list is what the next request sends — the tool definitions, and the system prompt's guidance for
    /// any group one of them belongs to — and the session's is what the request after that starts from.</summary>
    private void RememberUnlocked(IEnumerable<string> names)
    {
        foreach (var toolName in names)
        {
            // Names are compared ignoring case, so "Create_Sketch" and "create_sketch" count as
            // one tool on both lists.
            if (!UnlockedToolsThisTurn.Contains(toolName, StringComparer.OrdinalIgnoreCase))
            {
                UnlockedToolsThisTurn.Add(toolName);
                // The ledger can be null before CarryUnlocksIntoTheTurn has run; in that case only
                // this turn's list is updated.
                if (_unlockLedger is not null && !_unlockLedger.Contains(toolName, StringComparer.OrdinalIgnoreCase))
                {
                    _unlockLedger.Add(toolName);
                }
            }
        }
    }

    private string KeepDeferredToolLoaded(string toolName, string resultJson)
    {
        // The model that handed us a name is the model that asked for it, so direct invocation is normal and unlocking here is safe. Only loaded once (on first direct invocation) so the next request carries it before the guards re-check.
        // Skipped where the provider already load-references tools its own way (OpenAI's `tool_search`): doing it too collapses both
        // mechanisms to the same full load, which is what the meta-tool and the deferred prompt both assume has happened.
        if (DeferredToolPolicy.SearchedByTheProvider(_modelId))
        {
            // The result is returned untouched, so nothing is unlocked here for such providers
            // either.
            return resultJson;
        }

        // Only tools that were deferred this turn get a reference added. NoteToolsUnlocked then
        // reads the references back from the result, so the result JSON and the unlock lists
        // cannot disagree.
        var resolved = MarkToolLoaded(toolName, resultJson, _deferredToolsThisTurn.ContainsKey(toolName));
        NoteToolsUnlocked(resolved);
        return resolved;
    }

    /// <summary>Appends a deferred tool's name to its result's reference list, which is what makes the model run the
    /// full load on the next request. Only where there is such a list to append to and the loader knows about
    /// the tool: a name missing from it is the same load the model would have done this moments ago, and the guard in
    /// BuildSystemPromptParts reworks the result once the definition is actually on the wire, so the extra pass would
    /// go on once per tool invocation for nothing.</summary>
    internal static string MarkToolLoaded(string toolName, string resultJson, bool wasDeferred)
    {
        if (!wasDeferred)
        {
            return resultJson;
        }

        // A blank result has no object to carry a reference list, so it is returned as is.
        if (string.IsNullOrWhiteSpace(resultJson))
        {
            return resultJson;
        }

        try
        {
            // A result that is valid JSON but not an object, such as an array or a bare string,
            // passes through unchanged.
            var root = JsonNode.Parse(resultJson) as JsonObject;
            if (root is null)
            {
                return resultJson;
            }

            // If the result has no reference list yet, a new one is created so the first reference
            // has a place to go.
            var toolReferences = root["x-vellafen-tool-references"] as JsonArray ?? new JsonArray();
            // A name that is already listed, in any case, leaves the original string byte-for-byte
            // unchanged instead of re-serialising it.
            if (toolReferences.Any(entry => entry is JsonValue value && value.TryGetValue<string>(out var reference) &&
                                            string.Equals(reference, toolName, StringComparison.OrdinalIgnoreCase)))
            {
                return resultJson;
            }

            toolReferences.Add(toolName);
            root["x-vellafen-tool-references"] = toolReferences;
            // Re-serialising can change whitespace and property formatting compared with the
            // input; only results that gained a reference take this path.
            return root.ToJsonString();
        }
        catch (JsonException)
        {
            return resultJson;
        }
    }

    /// <summary>
    /// Bedrock still accepted the batch; this is surfaced to the model so native features use feature_id and errors explain how to retry.
    /// Also the path where tool success is signalled as plain text (e.g. emit_solidworks_macro) — do not blanket-tag success as native-error;
    /// only failed native calls append remediation lines.
    /// </summary>
    internal static string AttachFailureGuidance(string toolName, string resultJson)
    {
        if (string.IsNullOrWhiteSpace(resultJson))
        {
            return resultJson;
        }

        // A result only counts as clean when it reports success with no error text; success with
        // an error message still gets guidance.
        var (success, error) = ParseToolOutcome(resultJson);
        if (success && string.IsNullOrWhiteSpace(error))
        {
            // Do not surface a model-visible misuse warning on successful tool output (feature_id on new_sketch_*).
            return resultJson;
        }

        var guidance = NativeToolFailureGuidance.For(toolName, ToolResultJson.ReadErrorType(resultJson));
        // A tool and error type with no guidance entry return the result unchanged.
        return guidance is null ? resultJson : AttachNotice(resultJson, "howToRecover", guidance);
    }

    /// <summary>
    /// Wire a notice onto the object a tool call returned, under a field of its own.
    ///
    /// <para>Three of these existed before this — the encoding guidance, the stop instruction, the truncation guard — each parsing,
    /// writing and re-serialising the same document. Extracting them gives the single call point the single-rail invariant
    /// requires; a fourth notice that wired directly would be the regression the structural tests are built to catch.</para>
    ///
    /// <para>An unparseable result passes through unchanged: a notice is wiring, and wiring that throws would turn a recoverable
    /// run-shape into a run failure in the name of a guide.</para>
    /// </summary>
    internal static string AttachNotice(string resultJson, string field, string notice)
    {
        if (string.IsNullOrWhiteSpace(resultJson))
        {
            return resultJson;
        }

        try
        {
            // Only a JSON object can take a named field; an array or scalar result is returned
            // untouched.
            if (JsonNode.Parse(resultJson) is not JsonObject root)
            {
                return resultJson;
            }

            // This overwrites any existing value under the same field name instead of merging with
            // it.
            root[field] = notice;
            return root.ToJsonString();
        }
        catch (JsonException)
        {
            return resultJson;
        }
    }

    /// <summary>
    /// A proposer refusal with the stop word on it (ProposerGateRunner.RejectionJson): the batch stops at the next
    /// proposer rejection instead of letting the model reword the same bad call into a second round trip. Deliberately
    /// limited to wiring — no placeholder values, so this stays clear of the retryable-parameter prohibition in
    /// docs/ai/ADDING_TOOLS.md. And deliberately not written into <paramref name="resultJson"/>: the refusal's own
    /// text travels to the model as the assistant message (TurnOutcome.Stopped), with no user line beside it —
    /// this reaches the model as the reason its call was refused, on exactly the wire it reads that from.
    /// </summary>
    internal static string AttachStopCallingInstruction(string resultJson,
                                                        string toolName, int failureCount, string lastErrorMessage)
        => AttachNotice(resultJson, StopCallingThisToolField,
            RepeatedFailureGuard.BuildStopCallingMessage(toolName, failureCount, lastErrorMessage,
                hostWillRefuseFurtherCalls: true));

    /// <summary>
    /// The refusal for a call the repeated-failure guard has blocked (RepeatedFailureBrake.ShouldRefuse). Same architectural
    /// rail as <see cref="IProposerGate"/> — the feature engine refuses to attempt the call again — because if the
    /// proposer (the model itself) holds no key to retry a tool that just failed what nothing can change, nothing can. Not
    /// validation, not a filter, not a sanitizer: the runner never inspected the call's contents, it just saw that
    /// the same tool had already failed this run and nothing between that failure and this call could have changed the
    /// outcome. This blocks the entire call rather than rewriting it, because a rewritten call would also change the
    /// call fingerprint and diagnostics identity, which is exactly the kind of ambiguity this guard exists to remove.
    /// </summary>
    internal static string RepeatedFailureRefusal(string toolName, int failureCount, string lastErrorMessage)
    {
        // Worked example: update_plan with 3 failures gives "Not executed — update_plan already
        // failed 3 time(s) this run …".
        var message = $"Not executed — {toolName} already failed {failureCount} time(s) this run " +
                      "and nothing between that failure and this call changed what it would hit.";
        // Blank or whitespace error text adds no sentence, so the message never ends with an empty
        // quote.
        if (!string.IsNullOrWhiteSpace(lastErrorMessage))
        {
            message += $" The error it keeps returning: {lastErrorMessage.Trim()}";
        }

        // The refusal reports success=false, so ToolResultIndicatesSuccess treats it as a failure
        // and it never credits plan progress.
        return AttachStopCallingInstruction(
            JsonSerializer.Serialize(new
            {
                success = false,
                status = "not_executed",
                userFacingMessage = message
            }),
            toolName, failureCount, lastErrorMessage);
    }

    internal static void NotePlanEvidence(AgentSession session,
                                          LoopExecutionContext ctx,
                                          string toolName,
                                          string resultJson,
                                          int? stepServed = null)
    {
        // The build evidence sits outside the ActivePlan half, so a run with no plan open still knows what it exported.
        if (!string.Equals(toolName, "update_plan", StringComparison.OrdinalIgnoreCase))
        {
            // update_plan results are skipped here, so a plan's own text is never recorded as a
            // built or saved document.
            session.NoteBuildDocumentsIn(toolName, resultJson);
            foreach (var saved in ToolResultJson.StringsAt(resultJson, "savedDocuments"))
            {
                ctx.Ledger.RecordSavedFile(saved);
            }

            // Top-level savedTo as well as savedDocuments: the packn tools on file_download report the file
            // under a FileName field and nothing else, and a download is build evidence exactly like an export.
            // Unproven tells the plan-completion audit an exported build exists even when none of its marked
            // telltales matched the tool's result, which happens with a build's marked tools.
            var savedTo = BuildDocuments.SavedPathIn(resultJson);
            // savedTo is recorded even when savedDocuments already named the same file; the ledger
            // receives it twice in that case.
            if (savedTo is not null)
            {
                ctx.Ledger.RecordSavedFile(savedTo);

                var savedFrom = BuildDocuments.SavedFromIn(resultJson);
                if (savedFrom is not null)
                {
                    // This only happens when both the source and destination are known; a save
                    // with no source path is recorded as saved but is not followed.
                    ctx.Measurements.FollowSave(savedFrom, savedTo);

                    // saved_file's `path` is a single-occurrence find-and-replace needle, never rewritten to
                    // the real file path. A follow-on write_file_content on that same path has to land on the
                    // file's own text, not on the needle's location — whether that sentinel isn't already
                    // taken (GateMaterial), and whether the producing tool was executed this run
                    // (GateGeneratedFileMayBeEditedInPlace), are exactly "did saved_file's own execution put
                    // the real path into the ledger." Recorded here, nowhere near either of those two checks —
                    // this dictionary is observation-only, it never drives a gate — so neither check's
                    // meaning changes. RecordSavedFile alone doesn't reach it: that also covers
                    // open_document/download_blob, which have no needle, and a read-only turn's
                    // "show me this macro" is not an edit this is allowed to rename later.
                    ctx.Ledger.SavedUnderANewName[BuildDocument.StemOf(savedFrom)] = savedTo;
                }
            }
        }

        // Credit requires both a plan-crediting tool and an explicit success:true; a result that
        // cannot be parsed counts as a failure on the next branch.
        if (PlanCapabilityVocabulary.CreditsPlanProgress(toolName) && ToolResultIndicatesSuccess(resultJson))
        {
            session.NoteBuildStarted();

            var active = session.ActivePlan;
            if (active is null)
            {
                // With no active plan, the method returns here, before ToolExecutedThisRun is set,
                // so a successful mutation with no plan open leaves that flag as it was.
                return;
            }

            // Keep live plan evidence identity-bearing: the forthcoming compiled graph knows the exact feature
            // mutation this execution belongs to, while legacy callers still mark a turn-level successful mutation.
            var evidence = BuildPlanMutationEvidence(ctx, toolName, resultJson);
            // This is set after construction because the helper builds the evidence without
            // knowing which step the call served.
            evidence = evidence with { StepServed = stepServed };
            active.NoteMutatingToolExecution(evidence);
        }
        else if (PlanCapabilityVocabulary.CreditsPlanProgress(toolName))
        {
            // Counts the failed edit — revisionHandled learns this turn owed a fix, where the value says whether
            // the revision's request ever reached the agent. Does not set IsRepairMode.
            session.ActivePlan?.NoteFailedMutation(new PlanMutationEvidence(
                MutationId: string.Empty,   // liveness only — no graph exists to own the obligation
                FeatureName: AgentRunOrchestrator.TryExtractResultFeatureName(resultJson),
                ToolName: toolName));
        }
        else if (BuildControlLoop.IsVerificationProbe(toolName))
        {
            // Verification probes are counted apart from ordinary tool use, so the plan can tell
            // checks from other reads.
            session.ActivePlan?.NoteVerificationEvidence();
        }
        else
        {
            session.ActivePlan?.NoteToolExecution();
        }

        // Every path except the no-plan success return above sets this flag, failures included.
        ctx.Ledger.ToolExecutedThisRun = true;
    }

    private static PlanMutationEvidence BuildPlanMutationEvidence(LoopExecutionContext ctx, string toolName, string resultJson)
    {
        // The most recent committed feature is the fallback when the gate holds no current
        // receipt.
        var committedFeature = ctx.Ledger.CommittedFeaturesThisRun.Count > 0
            ? ctx.Ledger.CommittedFeaturesThisRun[^1]
            : null;
        var receipt = ctx.Gate.CurrentMutationReceipt;
        // Only tools that add a tree feature carry a feature name. The name comes first from the
        // result, then the receipt, then the last committed feature.
        var featureName = AddsANamedTreeFeature(toolName)
            ? AgentRunOrchestrator.TryExtractResultFeatureName(resultJson)
                ?? receipt?.ExpectedFeatureName
                ?? committedFeature?.Name
            : null;
        // With neither a receipt nor a committed feature, the mutation id is an empty string
        // rather than null.
        var mutationId = receipt?.MutationId ?? committedFeature?.MutationId ?? string.Empty;
        var targetDocument = receipt?.TargetDocument;

        return new PlanMutationEvidence(
            mutationId,
            NullIfBlank(featureName),
            toolName,
            NullIfBlank(targetDocument));
    }

    private static bool AddsANamedTreeFeature(string toolName)
        => MutationIntentPolicy.Infer(toolName) == MutationIntent.Create;

    /// <summary>
    /// Blank values become null and others are trimmed, so "  Boss1 " is recorded as "Boss1".
    /// </summary>
    private static string NullIfBlank(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    internal static bool ToolResultIndicatesSuccess(string resultJson)
    {
        if (string.IsNullOrWhiteSpace(resultJson))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(resultJson);
            // Only a literal JSON true counts as success; "true" as a string, 1, or a missing
            // property all count as failure.
            return doc.RootElement.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void RecordToolSpan(int step, string toolName, IReadOnlyDictionary<string, object>? input, string result, long startMs, long endMs)
    {
        var trace = AgentTraceContext.Current;
        if (trace is null)
        {
            return;
        }

        // Failure is read with the same rules ParseToolOutcome applies everywhere else, so spans
        // and guidance agree on what failed.
        var (success, err) = ParseToolOutcome(result);
        // A clock that steps back mid-call would produce an end before its start; clamp to a zero-length span.
        if (endMs < startMs)
        {
            // For example, start 1200 and end 1195 become a span from 1200 to 1200.
            endMs = startMs;
        }

        trace.AddSpan(
            toolName,
            SpanInputJson(toolName, input),
            result,
            success,
            err,
            startMs,
            endMs,
            stepIndex: step,
            category: ClassifyTool(toolName));
    }

    /// <summary>The arguments a span records, as JSON. A value the serializer cannot represent simply has no arguments to record:
    /// losing them to a post-hoc log line while the call test reported in green is what hid six calls' arguments behind one
    /// exception. Nothing downstream of the live value reads a round-tripped copy of it, so keeping it for the trace is safe.</summary>
    private static string SpanInputJson(string toolName, IReadOnlyDictionary<string, object>? input)
    {
        if (input is null)
        {
            return null;
        }

        try
        {
            // Only NotSupportedException is caught; any other serializer exception propagates to
            // the caller.
            return JsonSerializer.Serialize(input);
        }
        catch (NotSupportedException e)
        {
            Logger.Warn($"[Agent] the arguments {toolName} was called with are not serializable, so the trace span for it carries none: {e.Message}");
            return null;
        }
    }

    internal static (bool Success, string ErrorMessage) ParseToolOutcome(string result)
    {
        // The single reader — a tool's failure sheets hand us zero-length results, where the old parser's blank-check
        // fell back to the tool's own first text as an error message and slid past a genuine failure field.
        if (ToolResultJson.TryReadSuccess(result, out var success, out var message) && !success)
        {
            return (false, message);
        }

        // Any message at all marks a failure, even if success was missing or true, so success with
        // an error message still counts as failed.
        if (!string.IsNullOrWhiteSpace(message))
        {
            return (false, message);
        }

        return (true, null);
    }

    private static string ClassifyTool(string toolName)
    {
        // The order matters: web_search and the macro tool are named before the registry check, so
        // neither can be classified as a probe.
        if (string.Equals(toolName, "web_search", StringComparison.OrdinalIgnoreCase)) return "web_search";
        if (string.Equals(toolName, "emit_solidworks_macro", StringComparison.OrdinalIgnoreCase)) return "macro";
        // Anything that is not a native feature-engine tool is reported as "probe", including
        // tools that are not in the registry.
        if (!AgentToolRegistry.IsNativeFeatureEngineTool(toolName)) return "probe";
        return "native";
    }

    // ---- Tool dispatch: stages named, each owning one thing ---------------------------------------------------------------
    //
    // The drain was a single method end to end. Read as a recipe — where does this batch read from cache, which host
    // reads run together — it is the one place in the runner where file order IS the correct reading order, because
    // a BATCH is the unit: a mutation earlier in the page changes what a read later in the page reads back, so no
    // per-call heuristic inside the drain can be derived from the tool's own declaration without re-deriving the
    // ordering from file order anyway. It therefore stays one method, in this order, with the ownership below each
    // stage's contract. docs/ai/TOOL_DISPATCH.md is the diagram of it.
    private async Task<List<ModelPart>> ExecuteToolUseBlocksAsync(
        List<ModelToolCall> toolUseBlocks,
        int step,
        AgentPhase phase,
        AgentSession session,
        LoopExecutionContext ctx,
        bool readOnlyMode,
        AgentActivityFeed feed,
        ToolCallLifecycle lifecycle,   // OWNED by RunToolStageAsync: one per loop, across rounds
        CancellationToken cancellationToken)
    {
        // One scope per drain carries the step, session, context and cancellation token, so every
        // stage below reads them from the same place.
        var scope = new ToolDispatchScope(step, phase, session, ctx, readOnlyMode, feed, cancellationToken);
        var batch = ToolCallBatch.For(toolUseBlocks);

        feed.EnterPhase(step, AgentRunPhase.Executing);

        // Per-drain by construction (LoopExecutionContext holds no cross-round state, by its own contract): a failure
        // triggered a reflexive retry -> re-fail -> retry spiral (2 calls round 1, then 5 rounds of 3 each -> 17
        // identical update_plan failures, $2.67 of output tokens, see docs/ai/TOOL_DISPATCH.md). Scope is
        // tool-agnostic for now; a later slice adds a small per-tool safe-to-retry list for the handful of
        // genuinely transient calls (e.g. probes) this would wrongly refuse.
        var repeatedFailures = new RepeatedFailureBrake();

        var dispatchSw = System.Diagnostics.Stopwatch.StartNew();
        var toolBatch = ToolBatchScope.Begin();
        try
        {
            // The batch id is incremented before any call runs, so every call in this drain shares
            // the new id.
            OpenToolBatch(scope, batch);
            // The plan and document revisions and the cache counters are captured before dispatch;
            // the audit, summary and result stages compare against them later.
            var planRevisionBeforeDispatch = session.ActivePlan?.Revision ?? 0;
            var docRevisionBeforeDispatch = session.ProbeCache.DocRevision;
            var cacheHitsBefore = session.ProbeCache.Hits;
            var cacheMissesBefore = session.ProbeCache.Misses;

            // SEQUENTIAL: a doc-reading probe handed off among the reads below reads the doc mid-drain, and every call
            // already dispatched has run, so it needs a clean live doc — mid-drain would reference edges/faces /
            // positions that no longer exist (multi vert-query, edge-midpoint COM errors). Static probes are host-free,
            // so they're served straight from cache rather than handed off. Commit order IS host order between
            // independent mutations, which is what the model planned against.
            var staticCacheHits = ResolveBeforeDispatch(scope, batch, lifecycle, repeatedFailures);

            // Off-UI calls start after the pre-dispatch resolution, so blocked, refused or cached
            // calls are never started twice.
            var offUi = StartOffUiCalls(scope, batch, lifecycle);

            // The verification probes the proposer's steps named, read off the structural gate this batch is about to
            // run — the truth about WHERE to check WHAT once a call mutates, from the graph's own step ownership.
            var mutationGuard = new BatchMutationGuard();
            var verification = new BatchVerification(mutationGuard.Visits);

            // Read-only by backend class, so it can share a batch with a UI-bound mutation without competing for a
            // required-STA thread (ToolUseGroup.IsOffUiParallelBackend). Read BEFORE the batch: what one of these is
            // about to read, the model asked for after the edit it just made is in the call that requests it; its
            // answer must not be decided by which thread finished first.
            var profileSlot = new BatchProfileSlot(mutationGuard.Visits);
            await RunUiBoundCallsAsync(scope, batch, offUi, lifecycle, repeatedFailures,
                mutationGuard, verification, profileSlot).ConfigureAwait(false);

            // Off-UI calls are awaited only after every UI-bound call has finished, so their
            // results are settled before verification reads the batch.
            await SettleOffUiCallsAsync(scope, offUi, lifecycle).ConfigureAwait(false);

            // BEFORE THE NEXT REQUEST, not after the conversation ends: the round that committed is over, every host read it left
            // unanswered is back, and the verdicts below are the ones the model's next move is made against. That only means
            // something if the check that ran before it resolved them has run before it too.
            await _hostChecks.VerifyAtTheEndOfTheBatchAsync(scope, verification).ConfigureAwait(false);

            // AFTER EVERY HOST READ HAS ITS ANSWER: the final answer is the model's — it reads the tool result and writes, and
            // the next request is how that can happen — so there is no gate waiting on the probe any more, and whatever the
            // thread assignment handed back first computes the verdict that gets written back.
            await DisputeCompletionsTheModelContradictsAsync(scope, batch, planRevisionBeforeDispatch).ConfigureAwait(false);

            dispatchSw.Stop();
            LogDispatchSummary(scope, batch, dispatchSw, staticCacheHits, offUi.Count, cacheHitsBefore, cacheMissesBefore);

            // The results are built after verification and the completion audit, so any rewrite
            // the audit made (e.g. disputed completions) is already in the update_plan result.
            var result = BuildToolResultBlocks(scope, batch, lifecycle, repeatedFailures, docRevisionBeforeDispatch);
            feed.AmendVerdicts(ctx.Gate.RunMutationReceipts);

            // After AmendVerdicts, deliberately off HasUnfinishedEffects: what did not land is a set about the mutations this
            // round ATTEMPTED, so a verdict the gate could not have changed — one that arrived on the next request —
            // classifies that mutation off its own settled outcome.
            ctx.Step.ChangesThatDidNotLand = RoundChanges.ThatDidNotLand(batch, ctx.Gate.RunMutationReceipts);

            return result;
        }
        finally
        {
            // Dispose runs on the success path and on any throw or cancellation alike; the null
            // check allows Begin to return no scope.
            toolBatch?.Dispose();
        }
    }

    /// <summary>
    /// Reopens what the model told the user werr done but the feature tree does not show in full — the third check an
    /// update_plan write cannot answer, because the proposer re-verifying its own tree knows better than anyone what it
    /// means. Probes at the batch's end, while the proposer waits for this answer: a probe written to settle on the next
    /// request was never asked until someone's phrasing happened to trigger it. Guarded by the crossing of the two wires
    /// the user is told between: the check only reassesses the leave the model handed back this very round, so the model
    /// touching something else entirely — editing a study, answering a question — does not re-litigate a plan it never
    /// returned to.
    /// </summary>
    private async Task DisputeCompletionsTheModelContradictsAsync(ToolDispatchScope scope,
                                                                  ToolCallBatch batch,
                                                                  int planRevisionBeforeDispatch)
    {
        // Only the last update_plan in the batch that produced a result is audited and rewritten;
        // earlier ones keep their text.
        var planUpdate = batch.LastOrDefault(static call =>
            call.HasResult && string.Equals(call.Name, "update_plan", StringComparison.OrdinalIgnoreCase));
        if (planUpdate is null)
        {
            return;
        }

        scope.Feed.EnterPhase(scope.Step, AgentRunPhase.Verifying);
        var disputes = await _completionAudit
            .DisputeAsync(scope.Session, scope.Ctx, planRevisionBeforeDispatch, scope.Step, scope.Phase,
                          scope.CancellationToken).ConfigureAwait(false);
        // When there are no disputes, the plan is not persisted again and the result is not
        // rewritten.
        if (disputes.Count == 0)
        {
            return;
        }

        // The plan is persisted before the result is rewritten, so the stored plan already shows
        // the reopened steps the model will read about.
        scope.Session.PersistPlan();
        planUpdate.Rewrite(result => UpdatePlanTool.WithDisputedCompletions(result, disputes));
        Logger.Warn(scope.Say($"re-opened {disputes.Count} step(s) the model contradicts: {string.Join(" | ", disputes)}"));
    }

    /// <summary>Stamps the new batch on the loop context and aligns the measurements to the active document.</summary>
    private static void OpenToolBatch(ToolDispatchScope scope, ToolCallBatch batch)
    {
        // The increment is not atomic; that is fine because drains run one at a time on a single
        // loop context.
        scope.Ctx.ToolDispatchBatchId++;
        scope.Ctx.MutatingCallsInLastToolBatch = batch.MutatingCallCount;   // per-batch count (process-mutating)
        scope.Ctx.Measurements.AlignToDocument(scope.Session.DocHandleId);
    }

    /// <summary>
    /// The batch's static cache hits, served before any host work. Returns how many were served, for the summary line.
    /// <para>Reads the proposer's contract (deserialised inputs), which means a call whose input cannot be bound dies
    /// below here — the shapeless bucket mislabelling counts seen in runs 2ba70286 / fd4cded8 (a 10-read gate-span
    /// batch reported 5 not-executed and a 4-read one reported zero against a 15-read truth).</para>
    /// </summary>
    private int ResolveBeforeDispatch(ToolDispatchScope scope, ToolCallBatch batch, ToolCallLifecycle lifecycle,
                                      RepeatedFailureBrake repeatedFailures)
    {
        var staticCacheHits = 0;
        foreach (var call in batch)
        {
            // The first call that finds the scope stopped fills this call and every later
            // unresolved call with the stopped result, so none is left without one.
            if (scope.Stopped)
            {
                batch.FillUnresolvedFrom(call.Index, StoppedBeforeThisToolRanJson, "STOPPED_BY_USER");
                Logger.Info(scope.Say($"stopped by the user while preparing call {call.Index + 1} of {batch.Count}."));
                break;
            }

            // The input is bound before any gate runs, because the authorisation, brake and
            // find_tools checks all read the bound input.
            call.BindInput(ParseToolInput(call.RawInput));
            lifecycle.File(call);

            // The order is significant: authorisation is checked first, so a call that is not
            // allowed is never reported as a repeated failure, never resolved and never counted as
            // dispatched.
            if (TryBlockUnauthorizedMutation(scope, call, lifecycle)) continue;
            if (TryRefuseRepeatedFailure(scope, call, repeatedFailures, lifecycle)) continue;
            if (TryResolveFindTools(scope, call, lifecycle)) continue;

            NoteCallDispatched(scope, call, lifecycle);
            // A static cache hit is counted only after the call is logged and queued, so cached
            // calls still show in the log as having been called.
            if (TryServeFromStaticCache(scope, call, lifecycle)) staticCacheHits++;
        }

        return staticCacheHits;
    }

    /// <summary>Authority the prompt assembly composed — a tool outside its expanded set is a mutation the user's
    /// request was not authority for this run.</summary>
    private static bool TryBlockUnauthorizedMutation(ToolDispatchScope scope, ToolCallState call, ToolCallLifecycle lifecycle)
    {
        // The routing seam, which a follow-up answer passes through before anything else. A turn may only
        // request tools the run-build minted for it; a name outside that set is the model reaching past the router,
        // and the decline that follows is this scope's, so two follow-ups in one trigger scope cannot reuse it.
        var blockReason = TurnMutationGate.TryGetBlockReason(
            scope.Ctx.TurnPolicy, call.Name, scope.ProtectedPathRefusal(), scope.Ctx.DeclinedCapability);
        if (blockReason is null)
        {
            // This is reached only when the gate gives no reason, so the cleared mark means the
            // call passed this check.
            call.NoteAuthorityCleared();
            return false;
        }

        BuildControlLoop.RecordRunnerBlockedTool(scope.Ctx, call.Name, blockReason);
        call.Settle(TurnMutationGate.RefusalJson(call.Name, blockReason), ToolCallStage.Blocked,
            ToolFailureCodes.Blocked("MUTATION_NOT_AUTHORIZED"));
        scope.Ctx.Step.RunnerBlockedThisStep = true;

        // A blocked native call is still recorded as a failed native invocation, so loop-level
        // checks see the refusal the same way they see a tool error.
        if (AgentToolRegistry.IsNativeFeatureEngineTool(call.Name))
        {
            scope.Ctx.Ledger.NativeFeatureEngineInvokedThisLoop = true;
            scope.Ctx.Ledger.NativeFeatureEngineFailedThisLoop = true;
            scope.Ctx.Ledger.LastNativeFeatureEngineToolName = call.Name;
            scope.Ctx.Ledger.LastNativeFeatureEngineResultJson = call.Result;
        }

        Logger.Warn(scope.Say($"AUTHORITY BLOCKED {call.Name}"));
        // Authority, not a fence: the prompt assembly composed this request's tool set from this run's facts, and a
        // tool outside it is not in this request and not authority for this run.
        call.StampInstant();
        lifecycle.Settle(call);
        return true;
    }

    /// <summary>
    /// RepeatedFailureBrake (rail 6): same tool, this run, nothing changed since the last failure -> refuse
    /// to rerun it. Exists alongside the turn-level StopRunAfterHostToolFailure /
    /// StopAfterModelDeclinesAfterGateFailure guard (which only fires on ending the run after the loop has
    /// already burned tokens on retries): it intercepts repeated identical-tool calls before the reflexive
    /// retry cost is paid at all. Only a fresh mutating attempt or an intervening successful tool call clears
    /// a run's failure history, so a host timeout or probe after the failure still nets the blocking limit.
    /// </summary>
    private static bool TryRefuseRepeatedFailure(ToolDispatchScope scope, ToolCallState call,
                                                 RepeatedFailureBrake repeatedFailures, ToolCallLifecycle lifecycle)
    {
        if (!repeatedFailures.ShouldRefuse(scope.Ctx.Gate, call.Name,
                out var failureCount, out var lastErrorMessage))
        {
            return false;
        }

        // Skipped, not Blocked, and the failure count travels with the code, so diagnostics can
        // tell a brake refusal from an authority refusal.
        call.Settle(RepeatedFailureRefusal(call.Name, failureCount, lastErrorMessage), ToolCallStage.Skipped,
            ToolFailureCodes.Counted("REPEATED_FAILURE", "attempts", failureCount));
        Logger.Warn(scope.Say($"{call.Name} not executed — it has already failed {failureCount}x this run " +
                              "with nothing since to change that."));

        call.StampInstant();
        lifecycle.Settle(call);
        return true;
    }

    private bool TryResolveFindTools(ToolDispatchScope scope, ToolCallState call, ToolCallLifecycle lifecycle)
    {
        if (!string.Equals(call.Name, "find_tools", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        call.NoteSpanStart();
        lifecycle.Running(call);
        // find_tools is answered locally from this turn's deferred tools and is never sent to the
        // host.
        call.SetResult(FindToolsResolver.Resolve(call.Input, _deferredToolsThisTurn.Keys,
            n => _deferredToolsThisTurn.TryGetValue(n, out var d) ? d : null, UnlockedToolsThisTurn,
            scope.Ctx.DocType));
        // Tools the search returned are unlocked right away, so the next request already carries
        // their definitions.
        NoteToolsUnlocked(call.ResultOrEmpty);
        call.NoteSpanEnd();
        call.MarkRan();
        Logger.Info(scope.Say($"find_tools over {_deferredToolsThisTurn.Count} deferred tool(s) returned: {TextTruncation.Ellipsize(call.ResultOrEmpty, PrewarmErrorLogChars)}"));
        NotePlanEvidence(scope.Session, scope.Ctx, call.Name, call.Result);
        lifecycle.Settle(call);
        return true;
    }

    private static void NoteCallDispatched(ToolDispatchScope scope, ToolCallState call, ToolCallLifecycle lifecycle)
    {
        // The ledger flag is set when the call is dispatched, not when it succeeds, so a
        // web_search that later fails still counts as invoked.
        if (string.Equals(call.Name, "web_search", StringComparison.OrdinalIgnoreCase))
        {
            scope.Ctx.Ledger.WebSearchInvokedThisLoop = true;
        }

        if (string.Equals(call.Name, "emit_solidworks_macro", StringComparison.OrdinalIgnoreCase))
        {
            // The macro's input is never logged; only the call itself is noted.
            Logger.Info(scope.Say("calling emit_solidworks_macro (vba omitted from logs)"));
        }
        else
        {
            Logger.Info(scope.Say($"calling {call.Name} with input: " + TextTruncation.Ellipsize(call.InputJson, PrewarmErrorLogChars)));
        }

        lifecycle.Queued(call);
    }
}
