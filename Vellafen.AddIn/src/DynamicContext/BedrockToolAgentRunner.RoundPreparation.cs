/*
 * Prepares each model round of the agent loop and handles what surrounds a sent round, all working
 * on one shared AgentLoopState. Before a send, the step counter advances, per-step flags reset,
 * and the conversation is compacted, image-pruned and stripped of superseded probe output. When
 * the active document changes type, the new document's guidance goes out as a diff or a short
 * reminder, and the deferred tools it reaches are unlocked. After a send, optional warm-up and
 * checkpoint-settling requests go out beside the round without being awaited. A refused round is
 * reshaped and re-sent at most once per kind of refusal, and a turn whose model retired may
 * restart once on the model that now serves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    public sealed partial class BedrockToolAgentRunner
    {
        /// <summary>
        /// Builds the whole user message for one verification attempt as a single string: fixed
        /// sections in a fixed order, each under a bracketed header and followed by a blank line,
        /// with optional sections left out when their input is null or whitespace. It reads only
        /// its arguments and the prompt-length constants, so the same input always gives the same
        /// text.
        /// </summary>
        private static string BuildVerificationUserMessage(
            VerificationRunInput input,
            AgentSession session,
            int apiTargetYear,
            IReadOnlyList<ConceptCriterion> acceptanceCriteria,
            TurnExecutionPolicy turnPolicy)
        {
            var sb = new StringBuilder();
            sb.Append(PromptAssembly.VerificationPhasePreamble());
            sb.Append("[API_TARGET_YEAR]\n");
            sb.Append(apiTargetYear.ToString()).Append('\n');
            sb.Append('\n');
            // Only sessions that carried an attachment get this note, which tells the model that
            // the image bytes are gone and it must work from the plan and probe results.
            if (session.HasAttachmentContext)
            {
                sb.Append("[VERIFICATION_CONTEXT]\n");
                sb.Append("This is the verification phase of an attachment-driven build. The attached image/drawing bytes are no longer present — rely on the [PLAN] from conversation history and the live model state from probe tools.\n");
                sb.Append('\n');
            }

            sb.Append("[CONTEXT]\n");
            // The context window is sized by the round budget of the turn's policy and always
            // includes the active plan.
            sb.Append(ContextWindowBuilder.Build(session, AgentRunBudget.MaxRoundsFor(turnPolicy), includeActivePlan: true))
                .Append('\n');
            sb.Append('\n');

            sb.Append("[ORIGINAL USER REQUEST]\n");
            // A null request becomes "(not provided)" so the section is never empty; otherwise it
            // is trimmed.
            sb.Append(input.OriginalUserRequest?.Trim() ?? "(not provided)").Append('\n');
            sb.Append('\n');

            // Acceptance targets go between the request and the attempt counter; the helper writes
            // that section into the same builder.
            AppendAcceptanceTargets(sb, acceptanceCriteria);

            sb.Append("[VERIFICATION ATTEMPT]\n");
            // For example AttemptNumber 2 and MaxAttempts 3 give "Attempt 2 of 3.", which tells
            // the model how many corrective tries remain.
            sb.Append($"Attempt {input.AttemptNumber} of {input.MaxAttempts}.\n");
            sb.Append('\n');

            // The prior plan summary is sent only when it has visible text, and trimmed.
            if (!string.IsNullOrWhiteSpace(input.PlanSummary))
            {
                sb.Append("[PRIOR PLAN / executionSummary]\n");
                sb.Append(input.PlanSummary.Trim()).Append('\n');
                sb.Append('\n');
            }

            if (!string.IsNullOrWhiteSpace(input.MateValidationSummary))
            {
                sb.Append("[PRIOR MATE VALIDATION NOTES]\n");
                sb.Append(input.MateValidationSummary.Trim()).Append('\n');
                sb.Append('\n');
            }

            // The target section appears when a component name or a referenced path is present; a
            // component pid alone does not open it. Inside it the scope line is always written,
            // empty when TargetScope is null.
            if (!string.IsNullOrWhiteSpace(input.ComponentName) || !string.IsNullOrWhiteSpace(input.ReferencedDocumentPath))
            {
                sb.Append("[ACTION TARGET]\n");
                sb.Append($"targetScope: {input.TargetScope ?? ""}\n");
                if (!string.IsNullOrWhiteSpace(input.ComponentName))
                {
                    sb.Append($"componentName: {input.ComponentName}\n");
                }
                if (!string.IsNullOrWhiteSpace(input.ComponentPid))
                {
                    sb.Append($"componentPid: {input.ComponentPid}\n");
                }
                if (!string.IsNullOrWhiteSpace(input.ReferencedDocumentPath))
                {
                    sb.Append($"referencedDocumentPath: {input.ReferencedDocumentPath}\n");
                }
                sb.Append('\n');
            }

            sb.Append("[LAST MACRO EXECUTION]\n");
            // Success is written as lowercase true or false, which matches the "success=false" and
            // "success=true" wording that the job text below tells the model to look for.
            sb.Append($"success: {(input.MacroSucceeded ? "true" : "false")}\n");
            if (!string.IsNullOrWhiteSpace(input.MacroErrorMessage))
            {
                // The error is flattened to one line before truncation: "\r\n" is replaced first,
                // because replacing "\n" first would leave a stray "\r" from every Windows line
                // break; the result is then cut to MacroErrorPromptChars.
                sb.Append("errorMessage: " + TextTruncation.Ellipsize(input.MacroErrorMessage?.Replace("\r\n", " ").Replace("\n", " "), MacroErrorPromptChars) + "\n");
                // These guidance lines are written only when an error message exists, so a
                // successful run does not tell the model to trust a missing error.
                sb.Append("# IMPORTANT: errorMessage above is the authoritative VBA failure reason\n");
                sb.Append("# (captured from Err.Raise via the host sidecar protocol). Trust it as the\n");
                sb.Append("# primary evidence of what went wrong. You do NOT need to probe the feature\n");
                sb.Append("# tree to confirm \"did the feature land?\" when errorMessage already explains\n");
                sb.Append("# why it failed — the macro exited through Err.Raise and no feature was\n");
                sb.Append("# committed. Use probe tools only to decide the corrective emit_solidworks_macro payload (e.g.\n");
                sb.Append("# inspect the selected face's surface type before picking a different API),\n");
                sb.Append("# not to re-establish what errorMessage has already told you.\n");
            }
            // The last macro's code goes inside a vba fence, cut to MacroVbaPromptChars; the
            // newline before the closing fence keeps the fence on its own line even when the cut
            // code does not end with one.
            if (!string.IsNullOrWhiteSpace(input.LastMacroVbaCode))
            {
                sb.Append('\n');
                sb.Append("[LAST MACRO VBA (truncated)]\n");
                sb.Append("```vba\n");
                sb.Append(TextTruncation.Ellipsize(input.LastMacroVbaCode, MacroVbaPromptChars));
                sb.Append("\n```\n");
            }
            sb.Append('\n');

            // The job text is the same for every input, and its numbered steps refer back to the
            // section headers above by name, so renaming a header means updating these references
            // too.
            sb.Append("[YOUR JOB]\n");
            sb.Append("You are now in the VERIFICATION phase. The requested change has already been applied to the live SolidWorks model\n");
            sb.Append("(either via a VBA macro or a native C# Feature Engine tool — see [LAST MACRO EXECUTION] for the outcome).\n");
            sb.Append("Use the probe tools to confirm the change really happened and the model is healthy.\n");
            sb.Append("At minimum:\n");
            sb.Append("  1) If [LAST MACRO EXECUTION] shows success=false or errorMessage is present: the executor already told you what failed — read the errorMessage. DO NOT manually crawl the feature tree to deduce failure; the runtime has already captured it. Jump to diagnosing WHY (e.g. surface type, selection state) via focused probes and call emit_solidworks_macro with a corrective macro immediately. CRITICAL: if you have identified the fix, you MUST call emit_solidworks_macro — do NOT describe the corrective approach in prose or use [ANSWER] to narrate what you intend to do. Reserve [ANSWER] for two cases ONLY: (a) you have confirmed the change succeeded, or (b) the error is truly unrecoverable and you must report failure honestly.\n");
            sb.Append("  2) If [LAST MACRO EXECUTION] shows success=true: re-read the target feature(s) with get_feature_details / get_component_feature_details and confirm the edited parameter now holds the intended value (depth, radius, diameter, etc.). For feature-creation requests (cut-extrude, fillet, etc.) confirm the new feature exists by name/type.\n");
            sb.Append("  3) ALWAYS call rebuild_and_collect_diagnostics (even for Part documents). Inspect:\n");
            sb.Append("     - diagnostics.featureWarnings: native feature errors/warnings on the active document's own feature tree.\n");
            sb.Append("       WARNING CODE INTERPRETATION — do NOT dismiss these as benign or transient:\n");
            sb.Append("         swErrorCode:N  (isWarning=false) — feature failed to rebuild. Hard error. Always call emit_solidworks_macro with a corrective macro.\n");
            sb.Append("         swWarningCode:N (isWarning=true)  — feature rebuilt with a warning. This is a REAL geometric issue\n");
            sb.Append("         (e.g. sketch not updated, zero-length line, tap profile can't be resolved). NEVER label swWarningCode:1\n");
            sb.Append("         as 'transient', 'benign', or 'rebuild-needed flag'. If it appears on a Sketch or ProfileFeature that is a\n");
            sb.Append("         subfeature of the feature you just created, the feature is broken and needs emit_solidworks_macro.\n");
            sb.Append("       HOLE WIZARD SPECIFIC: swWarningCode on a HoleWzd subfeature (sketch/profile) is a real warning IF the feature\n");
            sb.Append("         was created via emit_solidworks_macro VBA. However, if the HoleWzd was created by the create_hole_wizard\n");
            sb.Append("         native tool AND that tool returned success=true with featureCountDelta>0, this swWarningCode is a KNOWN\n");
            sb.Append("         Toolbox API reporting artifact — the geometry IS correct and visible. Do NOT delete/recreate. Do NOT emit VBA.\n");
            sb.Append("         Simply include the warnings[] from the native tool result in [ANSWER] as an informational note.\n");
            sb.Append("     - diagnostics.componentWarnings (assembly only): first-level scan of every resolved top-level component DOCUMENT's feature tree — one row per referenced document, not per instance.\n");
            sb.Append("       Shape: [{ componentName, componentPid, instanceCount, warningCount, warnings: [...] }]. componentName/componentPid name the FIRST instance; instanceCount says how many instances share those warnings. If any component appears here, call get_component_feature_details or list_component_features on that component to understand the specific issue before emitting [ANSWER].\n");
            sb.Append("       Do NOT silently ignore componentWarnings — a warning in comp2 after you edited comp2 is directly caused by your change.\n");
            sb.Append("  4) For any assembly-context edit or component_part edit: also call validate_mates and find_mates_for_component on the affected component to catch new mate errors introduced by the change.\n");
            sb.Append('\n');
            sb.Append("Return one of:\n");
            sb.Append("  - [ANSWER] with a SHORT final user-facing Markdown summary: 1 opening sentence + 3–6 bullets, ~60 words max. Use real newlines, \"### Changes\" / \"### Warnings\" headings only when they add clarity. Do NOT paste your reasoning, do NOT list every probe tool you called, do NOT speculate about alternative recoveries. The word budget does NOT apply when the user asked for data (sizes, counts, a list of features): list EVERY item the tool returned and never offer to supply the rest on request. Use [ANSWER] ONLY when the change is confirmed and all surveyed mates/features are healthy — OR when the request cannot proceed further (e.g. Hole Wizard failed and you are handing control back to the user).\n");
            sb.Append("  - emit_solidworks_macro when you detected an issue (wrong value, mate error, broken reference, suppressed mate that must be repaired, etc.). The corrective macro will be executed by the host and you will be given another verification turn.\n");
            sb.Append("  - [ANSWER] carrying the QUESTION, when verification finds something that makes the deliverable wrong and that you must not fix on your own: a specification contradiction, an interference the specified numbers make unavoidable, a mate scheme that cannot be constrained without over-defining, or an acceptance target the build misses and cannot reach without changing a number the user fixed. Lead with what you found and the figures you measured yourself, then the decision you need. Ending the turn with the question is a legitimate finish and it ranks ABOVE every outstanding cosmetic step: a chamfer left undone is a smaller defect than parts sharing the same space, and spending your remaining rounds on edge treatment instead of asking loses the finding entirely. Do not pick one side of a contradiction silently.\n");
            sb.Append('\n');
            sb.Append("Do not emit a corrective macro just to re-do the same operation — only call emit_solidworks_macro when you have concrete evidence from the probe tools that something is still wrong.\n");
            sb.Append("Failure honesty: if the requested feature did NOT land (e.g. the feature tree still ends where it did before the macro ran), state that on the opening [ANSWER] line in plain terms (\"Hole Wizard creation did not commit a new feature\"). Do not claim partial success. Do not propose silent substitutions (see VbaRules rule 18a anti-fallback).\n");
            return sb.ToString();
        }

        /// <summary>
        /// Runs once before each model call. The order matters: the step advances first so every
        /// log, trace and feed entry carries the new step, then history is compacted, images are
        /// pruned and stale probe output is collapsed, and only then is the waiting phase
        /// announced.
        /// </summary>
        private void PrepareStepForModelRound(AgentLoopState state)
        {
            var ctx = state.Ctx;
            var session = state.Session;
            var messages = state.Messages;
            var phase = state.Phase;
            // The session mirrors the loop's step so code holding only the session sees the same
            // count.
            state.Step++;
            int step = state.Step;
            session.StepCount = step;
            // These flags describe a single round; clearing them here keeps the previous round's
            // outcome from being read as this one's.
            ctx.Ledger.NativeFeatureEngineSucceededThisLoop = false;
            ctx.Ledger.NativeFeatureEngineFailedThisLoop = false;
            ctx.Step.PlanCommitExpectedThisStep = false;
            ctx.Step.RunnerBlockedThisStep = false;
            // A trace context may not exist, in which case the step is simply not recorded there.
            AgentTraceContext.Current?.SetStep(step);

            // Pending invalidations are drained before compaction and pruning, so whatever they
            // change in the messages is seen by those steps in this same round.
            session.DrainPendingLiveCadInvalidation(messages);
            // The turn start index goes through a local because compaction may move where the
            // current turn begins, and the new index is written back only when compaction ran.
            int turnStartRef = state.TurnStartMessageCount;
            if (_compactor.CompactMessagesIfNeeded(messages, session, ref turnStartRef))
            {
                state.TurnStartMessageCount = turnStartRef;
                state.HistoryRewrittenThisTurn = true;
                // The compacting phase and activity are reported only when history was actually
                // rewritten.
                state.Feed.EnterPhase(step, AgentRunPhase.Compacting);
                state.Feed.Emit(new ContextCompactedActivity(step));
            }

            // Drop images down to the per-model cap before every send, and byte-prune
            // to the model's usable context window.
            ConversationVisionPruner.PruneForRound(
                messages,
                ModelCatalog.ImagesPerRequestFor(_modelId),
                ModelCatalog.UsableContextTokensFor(_modelId));
            // Counted after pruning, so the session holds the number of image blocks that will
            // really be sent.
            session.ImagesHeldInConversation = ConversationVisionPruner.CountImageBlocks(messages);

            // Collapse the stale probe echoes the previous rounds left behind before
            // this request is built, not afterwards.
            if (StaleProbeResultDeduplicator.IsEnabled())
            {
                // The dedup walks never touch the cached prefix.
                int rewriteStart = _cachingStrategy.FirstFreelyRewritableMessageIndex;

                // Each pass returns how many blocks it collapsed; zero is not logged.
                int supersededDump = StaleProbeResultDeduplicator.SupersedeStaleVerificationDumps(messages, rewriteStart);
                if (supersededDump > 0)
                {
                    Logger.Info($"[Agent] Step {step} ({phase}): collapsed {supersededDump} superseded post-mutation verification dump(s).");
                }

                // Host-injected blocks that a later mutation has superseded are
                // collapsed the same way.
                int hostInjected = StaleProbeResultDeduplicator.SupersedeStaleHostInjections(
                    messages,
                    state.TurnStartMessageCount,
                    rewriteStart);
                if (hostInjected > 0)
                {
                    Logger.Info($"[Agent] Step {step} ({phase}): collapsed {hostInjected} superseded host-injected block(s).");
                }
            }

            // Waiting-for-model comes last, after any compacting phase reported above.
            state.Feed.EnterPhase(step, AgentRunPhase.WaitingForModel);
        }

        /// <summary>
        /// The deferred tools that a document of this type keeps loaded, taken from a spec list
        /// built without such a document in hand.
        /// </summary>
        internal static List<string> ToolsTheDocumentReaches(
            IReadOnlyList<ModelToolSpec> specs,
            string docType,
            TurnExecutionPolicy turnPolicy)
        {
            // Keeps the deferred specs, takes their names, drops empty names and keeps only those
            // that stay loaded for this document type and policy. Order follows the spec list, and
            // an empty list means the document unlocks nothing.
            return specs
                .Where(ToolSpecificationBuilder.IsDeferred)
                .Select(spec => spec.Name)
                .Where(name => !string.IsNullOrEmpty(name) && DeferredToolPolicy.StaysLoaded(name, docType, turnPolicy))
                .ToList();
        }

        /// <summary>
        /// What the turn does when the active document is no longer the one it answered in:
        /// it announces the new document's guidance and unlocks the tools that document reaches.
        /// </summary>
        private void FollowTheActiveDocument(AgentLoopState state)
        {
            // What the model is actually looking at — the caller's own DocType only says
            // what the turn was *aimed* at.
            string activeType = _probeTools.ActiveDocumentType();
            // No change is made when the active type is unknown or missing, or equals the type
            // already followed, compared without case, so "PART" after "Part" is not a switch and
            // repeated calls on the same document do nothing.
            if (string.IsNullOrEmpty(activeType)
                || VellafenDocTypes.Is(activeType, "Unknown")
                || string.Equals(activeType, state.FollowedDocType, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Both the followed type and the context's type are updated before anything is
            // announced, so the next call on the same document returns early even when no tools
            // are unlocked below.
            state.FollowedDocType = activeType;
            state.Ctx.DocType = activeType;

            AnnounceDocumentScope(state, activeType);

            var loaded = ToolsTheDocumentReaches(state.ToolSpecs, activeType, state.TurnPolicy);
            // Guidance has already been announced at this point; an empty tool list only skips the
            // unlock and its log line.
            if (loaded.Count == 0)
            {
                return;
            }

            // The unlocked names are remembered so later rounds of the turn can include them.
            RememberUnlocked(loaded);
            Logger.Info($"[Agent] the active document is now {activeType} — loaded the {loaded.Count} tool(s) " +
                $"it reaches: {string.Join(", ", loaded)}");
        }

        /// <summary>
        /// Appends this document's guidance when the turn has not already named it — and
        /// appends only what differs from what the named copy carried, not a second copy.
        /// </summary>
        private void AnnounceDocumentScope(AgentLoopState state, string docType)
        {
            // The full guidance is composed and rendered, then compared with what the previous
            // announcement carried; the state takes the new guidance before any return, so the
            // next comparison is against this one.
            DocumentGuidance current = ComposeDocumentGuidance(state, docType);
            string rendered = current.Render();
            string alreadyNamed = current.ChangesSince(state.AnnouncedDocumentGuidance, docType);
            state.AnnouncedDocumentGuidance = current;

            // Null when nothing differs from what the last announcement carried.
            if (alreadyNamed is null)
            {
                return;
            }

            // This document's guidance was already sent this turn and is still in the
            // conversation: name it again instead of restating it.
            if (state.GuidanceThisTurnHasSent.TryGetValue(docType, out string? sentThisTurn)
                && string.Equals(sentThisTurn, rendered, StringComparison.Ordinal)
                && StillOnTheWire(state, docType))
            {
                // The reminder names the guidance instead of repeating it, so returning to a
                // document costs a few words rather than its full text.
                state.Messages.Add(UserTextMessage(DocumentGuidance.AppliesAgain(docType)));
                Logger.Info($"[Agent] the active document is {docType} again — named the guidance this turn has " +
                    $"already sent for a {docType} instead of restating its {rendered.Length} chars. A turn " +
                    "that crosses back and forth between documents pays for each document's guidance once.");
                return;
            }

            // The full rendered text is stored under this type even though only the diff is
            // appended; a later return to this type compares against the full text.
            state.GuidanceThisTurnHasSent[docType] = rendered;
            state.Messages.Add(UserTextMessage(alreadyNamed));
            Logger.Info($"[Agent] the active document is now {docType} — appended the {alreadyNamed.Length} chars of " +
                $"document guidance that differ from what this turn already carries (of {rendered.Length}) " +
                "instead of rewriting the instructions, which are the cached prefix of every round of this turn.");
        }

        /// <summary>
        /// Whether a guidance copy of this type is present in the conversation right now.
        /// The search is scoped to this type's header rather than matching any document's text.
        /// </summary>
        private static bool StillOnTheWire(AgentLoopState state, string docType)
        {
            // The turn's own document type is always carried.
            if (string.Equals(docType, state.DocType, StringComparison.OrdinalIgnoreCase))
            {
                // The turn's own document type is treated as present without scanning the
                // messages.
                return true;
            }
            // Scans every part of every message for text beginning with this type's header,
            // compared by ordinal; messages without parts and parts without text count as no
            // match.
            return state.Messages.Any(message => message.Parts?.Any(part =>
                part.Text?.StartsWith(DocumentGuidance.Header(docType), StringComparison.Ordinal) is true) is true);
        }

        /// <summary>
        /// The tool specs this request actually uploads.
        /// </summary>
        internal static List<ModelToolSpec> WireToolSpecsOf(ToolRoundRequest request)
        {
            // The upload list is decided by the transport from the specs, the messages, the
            // unlocked names, the model and the document type, so this request reports the same
            // tools the transport sends.
            return BedrockToolRoundTransport.ToolsWorthUploading(
                request.ToolSpecs,
                request.Messages,
                request.UnlockedToolNames,
                request.VellafenModelId,
                request.DocType);
        }

        private ToolRoundRequest BuildRoundRequest(AgentLoopState state, List<ModelPart> systemBlocks)
        {
            // The token limit depends on the phase, the step and how many truncation recoveries
            // have run; a restart resets that count to zero.
            int maxTokens = GetMaxTokensForRound(state.Phase, state.Step, state.TruncationRecoveryAttempts);
            // The request carries the loop's own message and tool lists, the session's sent prefix
            // and an observer that reports into this round's call record.
            return new ToolRoundRequest
            {
                BedrockClient = _bedrockClient,
                VellafenModelId = _modelId,
                ApiModelName = _modelId,
                System = systemBlocks,
                Messages = state.Messages,
                ToolSpecs = state.ToolSpecs,
                UnlockedToolNames = UnlockedToolsThisTurn,
                Inference = new ModelInference { MaxTokens = maxTokens },
                CachingStrategy = _cachingStrategy,
                Step = state.Step,
                UseStreaming = state.UseStreaming,
                SentPrefix = state.Session.SentWirePrefix,
                Observer = new ModelRoundRelay(state.RoundCalls)
            };
        }

        /// <summary>
        /// Sends a warming request for the executor beside the planner's request, at most
        /// once per turn and only when it is due; it never blocks the turn.
        /// </summary>
        private void WarmTheExecutorRungBesideThePlanner(AgentLoopState state, ToolRoundRequest planner)
        {
            // The warm request goes at most once per turn, and only when the round hop, the
            // structured plan and the model make it due.
            if (state.ExecutorRungWarmed
                || !ExecutorRungWarm.IsDue(state.RoundHop, state.Ctx.StructuredPlan, _modelId))
            {
                return;
            }
            // The flag is set before sending, so a second call in the same turn does nothing even
            // if this send fails.
            state.ExecutorRungWarmed = true;
            // The send is not awaited, so the planner's round goes ahead without waiting for it.
            ExecutorRungWarm.SendBesideAsync(_roundTransport, planner, state.CancellationToken);
        }

        /// <summary>
        /// Records whether the sent request left no checkpoint, and sends a settling request
        /// when the checkpoint decision asks for one.
        /// </summary>
        private void SettleTheImageCheckpoint(AgentLoopState state, ToolRoundRequest sent, StreamedConverseResult answered)
        {
            // The previous request's value is read before it is overwritten, because deciding on a
            // settling request needs both whether the last request left no checkpoint and the
            // request just sent.
            bool previousLeftNothing = state.PreviousRequestLeftNoCheckpoint;
            state.PreviousRequestLeftNoCheckpoint = ImageCheckpointSettle.LeavesNoCheckpoint(sent);

            ToolRoundRequest settle = ImageCheckpointSettle.RequestFor(sent, answered, previousLeftNothing);
            // A settling request exists only when the checkpoint decision returns one, and it is
            // sent without being awaited.
            if (settle is not null)
            {
                ImageCheckpointSettle.SendAsync(_roundTransport, settle, state.CancellationToken);
            }
        }

        /// <summary>
        /// Decides whether a turn whose model retired halfway through may restart on the model
        /// that now serves it.
        ///
        /// Returns null when nothing retires, when the one allowed restart has been spent,
        /// when the user already saw an answer, or when the turn already ran a tool against
        /// the document; the caller then takes the answer as it stands.
        /// </summary>
        private static ModelRestart RestartTheTurnOn(AgentLoopState state, StreamedConverseResult refused)
        {
            // The checks run in order: no restart offered, the single restart already used, an
            // answer already shown, then a tool already run; the first that applies logs why and
            // returns null.
            ModelRestart restart = refused.Restart;
            if (restart is null)
            {
                return null;
            }
            // One restart per turn; a second model change during the same turn ends the turn.
            if (state.RestartsUsed >= 1)
            {
                Logger.Warn($"[Agent] the lineup changed again after this turn already restarted once " +
                    $"({restart.FromModelId} -> {restart.ToModelId}); the turn stops rather than chasing " +
                    "a lineup that is moving faster than a turn takes.");
                return null;
            }
            if (state.AnswerTheUserSaw is not null)
            {
                Logger.Warn($"[Agent] the lineup changed ({restart.FromModelId} -> {restart.ToModelId}) after the user " +
                    "already saw this turn's answer; the answer stands rather than the turn running again.");
                return null;
            }
            // Restart only turns that have run nothing; replaying on a document the old
            // model already changed would apply the same work twice.
            if (state.Ctx.Ledger.ToolExecutedThisRun)
            {
                Logger.Warn($"[Agent] the lineup changed mid-turn ({restart.FromModelId} -> {restart.ToModelId}) " +
                    "after this turn had already run a tool. Restarting would replay that work against a document it " +
                    "has already changed, so the turn stops and the user re-sends it.");
                return null;
            }
            return restart;
        }

        private void RestartTheTurn(AgentLoopState state, ModelRestart restart)
        {
            // The restart is counted and the pending one cleared first, so the restart cannot be
            // taken twice.
            state.RestartsUsed++;
            state.PendingRestart = null;

            // The names held before the switch are kept so the rebuilt spec list offers the new
            // model the same tools.
            var heldTools = state.ToolSpecs.Select(spec => spec.Name).ToList();

            // The compactor is replaced with the one adopted for the new model id.
            _compactor = Adopt(restart.ToModelId);
            // Everything after the turn start is dropped: with ten messages and a turn start of
            // six, four are removed and six remain.
            state.Messages.RemoveRange(state.TurnStartMessageCount, state.Messages.Count - state.TurnStartMessageCount);
            // Reasoning is stripped from the kept messages, and the list is refilled in place so
            // every holder of the same list sees the cleaned history.
            var kept = ReplayedReasoning.Strip(state.Messages);
            state.Messages.Clear();
            state.Messages.AddRange(kept);
            ForgetReasoningAnotherModelSigned(state.Session);

            state.ToolSpecs.Clear();
            // Specs are rebuilt for the new model; read-only mode leaves out implementation tools,
            // and the followed document type wins over the turn's own type.
            state.ToolSpecs.AddRange(ToolSpecificationBuilder.Build(
                heldTools,
                state.TurnPolicy,
                includeImplementationTools: !state.ReadOnlyMode,
                _apiTargetYear,
                _modelId,
                state.FollowedDocType ?? state.DocType));

            // Streaming support and every once-per-turn retry flag are reset, so the new model
            // starts with its own single image, context and truncation retries.
            state.UseStreaming = ModelCatalog.ModelSupportsStreaming(_modelId);
            state.ImageSanitizeRetryDone = false;
            state.ContextShrinkRetryDone = false;
            state.TruncationRecoveryAttempts = 0;
            // What the retired model's last round measured describes no round that
            // will be sent now.
            state.LastRoundInputTokens = null;
            Logger.Warn($"[Agent] {restart.Reason} {state.Messages.Count - state.TurnStartMessageCount} message(s) " +
                $"the old model produced were dropped and the turn runs again on {_modelId}.");
            VellafenTelemetry.Emit("agent_guard", TelemetryLevel.Warn, "the lineup changed mid-turn, so the turn restarted on the model that now serves its level",
                ("lineup_restart", restart.FromModelId, restart.ToModelId));
        }

        /// <summary>
        /// A round the model refused: reshape the request once and send it again.
        /// Image rejections sanitize the image blocks; an oversized prompt compacts the
        /// conversation harder. Each reshape is allowed exactly one re-send per turn.
        /// </summary>
        private bool ReshapedForWhatTheModelRefused(AgentLoopState state, StreamedConverseResult refused)
        {
            // The refusal message is cut to 200 characters for the log lines below.
            string reason = TextTruncation.Ellipsize(refused.ErrorMessage, 200);

            // An image refusal sanitizes the image blocks and asks for a re-send once per turn,
            // even when no block was stripped.
            if (refused.Failure == "image_rejected" && !state.ImageSanitizeRetryDone)
            {
                state.ImageSanitizeRetryDone = true;
                int stripped = SanitizeImageBlocksForModelLimits(state.Messages);
                Logger.Warn($"[Agent] Step {state.Step} ({state.Phase}): the model rejected an image ('{reason}'); " +
                    $"sanitized {stripped} image block(s) and re-sent the round once.");
                return true;
            }

            // A too-large refusal compacts harder once per turn; the flag is set before
            // compacting, so a later too-large refusal is not retried even when this one failed to
            // shrink.
            if (refused.Failure == "context_too_large" && !state.ContextShrinkRetryDone)
            {
                state.ContextShrinkRetryDone = true;
                state.Feed.EnterPhase(state.Step, AgentRunPhase.Compacting, AgentPhaseReason.ContextTooLarge);
                int turnStartRef = state.TurnStartMessageCount;
                bool shrunk = _compactor.ShrinkPastWhatTheModelRefused(state.Messages, state.Session, ref turnStartRef);
                // The turn start is written back whether or not compaction shrank anything.
                state.TurnStartMessageCount = turnStartRef;
                Logger.Warn($"[Agent] Step {state.Step} ({state.Phase}): the model refused the request as too large " +
                    $"('{reason}'); {(shrunk ? "compacted the conversation" : "could not compact further")} " +
                    "and re-sent the round once.");
                if (!shrunk)
                {
                    // With nothing left to compact, false tells the caller the round was not
                    // reshaped, the same answer as for an unhandled refusal.
                    return false;
                }
                state.HistoryRewrittenThisTurn = true;
                state.Feed.Emit(new ContextCompactedActivity(state.Step));
                state.Feed.EnterPhase(state.Step, AgentRunPhase.WaitingForModel);
                return true;
            }

            // Any other failure kind, or a kind already retried this turn, is not reshaped.
            return false;
        }
    }
}
