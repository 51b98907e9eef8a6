using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Runs the Vellafen agent loop directly against the model service wire protocol, resolving tools through the current tool router.
    /// </summary>
    public sealed partial class BedrockToolAgentRunner
    {
        #region Constants and Fields

        /// <summary>Replaces an image block no model can read; otherwise a rejected body aborts the whole rebuild.</summary>
        internal const string OmittedImageNote =
            "[image omitted: it exceeded the model's image input limits and could not be reduced]";

        private const int MaxSteps = 1000;
        internal const int MaxToolsPerStep = 16;
        private const int MaxVerificationSteps = 25;
        // Planning must be able to author the plan even when the user attached documents; limiting the request below this
        // can truncate the tool call and produce invalid/unregistered IDs.
        private const int PlanningMaxTokensDefault = 8192;
        /// <summary>
        /// This is the upper limit for planning requests, above the 8192 default, so a plan for a
        /// turn with documents attached has room to be written out.
        /// </summary>
        private const int PlanningRequestCapTokens = 16384;
        /// <summary>
        /// An execution round only ever carries ONE step's work (a dispatch, or one coherent step-update), so its
        /// request is capped below the planning cap. Truncation recovery may still escalate
        /// (to <see cref="TruncationEscalatedCapTokens"/>) if a genuinely large single step needs more headroom.
        /// </summary>
        private const int ExecutionRequestCapTokens = 8192;

        /// <summary>
        /// Hard ceiling on the escalated max_tokens a truncation retry will ever request.
        /// </summary>
        private const int TruncationEscalatedCapTokens = 32768;
        private const int MaxTruncationRecoveryAttempts = 3;
        /// <summary>
        /// Total truncation recoveries allowed across the whole run, independent of the per-round attempt cap.
        /// </summary>
        private const int MaxTruncationRecoveriesPerRun = 9;
        private const int VerificationMaxTokensDefault = 2048;
        private const int MaxConversationMessages = 600;
        /// <summary>
        /// When messages pass 600, compaction keeps the most recent 400.
        /// </summary>
        private const int MessagesToKeepAfterCompaction = 400;

        // Compaction budget on how much carried chat history the model may see, and the per-run guard on the
        // session history (the chat the user can revert/edit).
        private int _maxConversationTokensBudget;
        private int _maxHistoryTokensBudget;

        private const int MaxHistoryMessages = 400;
        /// <summary>
        /// When session history passes 400 messages, the most recent 240 are kept.
        /// </summary>
        private const int HistoryMessagesToKeepAfterCompaction = 240;
        private const int DevModeRoundOutputTokens = 32768;

        private readonly IModelTurnClient _bedrockClient;
        private readonly IAgentToolExecutor _probeTools;
        private readonly ToolPackRouter _router;
        private string _modelId;
        private PromptCachingStrategy _cachingStrategy;
        private readonly int _apiTargetYear;
        private readonly IToolRoundTransport _roundTransport;
        private readonly IAgentMacroExecutor _macroExecutor;
        private MessageCompactor _compactor;
        private readonly HostVerificationProbePair _hostVerification;
        private readonly PlanCompletionAudit _completionAudit;
        private readonly VisualConformanceCheckpoint _visualCheckpoint;
        private readonly HostVerificationPass _hostChecks;
        private readonly UndoTargetDependencyRead _undoTargets;
        private readonly string _companyRules;
        // Planning-phase fields (when phase == Planning)
        private IReadOnlyList<string> _planningAdvertisedToolNames;
        private TurnExecutionPolicy _planningTurnPolicy;
        // The authored acceptance basis, kept so the host's undo-target demotion judges the task
        // the plan was written for rather than the literal words of a later turn.
        private IReadOnlyList<Vellafen.AddIn.Core.Concepts.ConceptCriterion> _turnAcceptanceCriteria;
        // Turn-level state (unified guidance composition architecture)
        private TurnGuidance _turnGuidance;

        // Bound a returned macro failure so a broad SolidWorks error report cannot dominate the corrective context.
        private const int MacroErrorPromptChars = 1500;
        private const int MacroVbaPromptChars = 4000;

        private const int MaxBuildContinueNudges = 8;
        private const int MaxPreconditionRecoveryNudges = 4;
        private const int MaxUndoChurnAnswerNudges = 1;
        private const int MaxBuildMacroRedirects = 3;
        private const int MaxBuildInspectionStreak = 4;
        private const int MaxBuildPreconditionRetries = 3;
        /// <summary>
        /// Screenshot images are limited to 3,500,000 bytes.
        /// </summary>
        private const long MaxScreenshotImageBytes = 3500000L;

        private int _consecutiveCacheDeadRounds;
        private int _prefixCacheReadHighWater;
        private int? _previousRoundPromptTokens;
        private bool _messageTierDeadReported;

        internal const string UsageLinePrefix = "[Agent] model usage";
        private const int TransportErrorLogChars = 200;
        private const int MaxTurnRestarts = 1;
        private const int NudgeLifetimeWindowMultiplier = 3;
        private const int MaxMacroNudges = 2;
        private const string CandidatesDetailKey = "candidates";
        private const string RequiresHumanActionKey = "requiresHumanAction";
        private const int PrewarmErrorLogChars = 300;
        private const int ToolResultLogChars = 500;

        /// <summary>
        /// A call that was already running when the user stopped the run reports "unknown", because
        /// it may have taken effect. A call that never started reports "not_executed".
        /// </summary>
        internal const string StoppedWhileThisToolWasRunningJson =
            "{\"success\":false,\"status\":\"unknown\",\"userFacingMessage\":\"The user stopped the run while this call was executing. It may already have applied — read the model before repeating it.\"}";
        internal const string NotExecutedBeforeTheStop = "Not executed — the user stopped the run before this tool ran.";
        internal const string StoppedBeforeThisToolRanJson =
            "{\"success\":false,\"status\":\"not_executed\",\"userFacingMessage\":\"Not executed — the user stopped the run before this tool ran.\"}";

        private const string PlanUpdateRejectedField = "planUpdateRejected";
        private const string StopCallingThisToolField = "stopCallingThisTool";

        private List<string> _unlockLedger;
        private const int NoWatchdogSentinelSeconds = -1;
        private const int ReasoningLogChars = 200;

        #endregion

        #region Model-Round Execution

        private void RunTurnPreamble(AgentLoopState state)
        {
            LoopExecutionContext ctx = state.Ctx;
            AgentSession session = state.Session;
            List<ModelToolSpec> toolSpecs = state.ToolSpecs;

            // A plan this session already adopted is inherited only when it governs THIS prompt.
            // Otherwise the old plan stays intact with the session (so a later "what are we working on"
            // resumes it) and the new prompt runs its own work.
            if (!state.ReadOnlyMode)
            {
                ActivePlanState inheritedPlan = session.ActivePlan;
                if (inheritedPlan != null && !inheritedPlan.Completed)
                {
                    // Routing it into ctx.StructuredPlan leaves the on-disk slot untouched, so an
                    // unrelated question can no more wipe in-flight progress than it can re-run the model.
                    if (session.GoverningPlanFor(state.UserText) != null)
                    {
                        // The inherited plan is set on ctx only; the session's stored plan is
                        // never replaced here. Its step texts are copied so that PlanSteps matches
                        // it.
                        ctx.StructuredPlan = inheritedPlan;
                        ctx.PlanSteps.Clear();
                        ctx.PlanSteps.AddRange(inheritedPlan.StepTexts);

                        if (ctx.PlanSteps.Count > 0)
                        {
                            state.SurfacePlan(inheritedPlan, startingStepInProgress: true);
                        }
                    }
                    else
                    {
                        Logger.Info($"[Agent] Inherited '{inheritedPlan.SourceMode}' plan ({inheritedPlan.Steps.Count} step(s)) " +
                            "was authored for an earlier goal and does not govern this turn — a progress update on its step ids re-adopts it; a new steps plan replaces it.");
                    }
                }
            }

            // Local-first tool routing: build one toolConfig with ALL of the
            // agent's tools, and let Bedrock's tool-search do the per-request
            // relevance selection. Earlier hop-specific routers are intentionally bypassed.
            List<string> allSpecNames = toolSpecs.Select(s => s.Name).ToList();
            state.RoutedToolNames = ResolveAdvertisedTools(state.ReadOnlyMode, allSpecNames);

            state.StaticSystemPrompt = ComposeStaticSystemPrompt(
                state.TurnPolicy,
                state.RoutedToolNames,
                state.SuppressBuildGuidance,
                state.DocType);

            // The ledger of tools the turn's CARRIED history taught this prefix (see
            // CarryUnlocksIntoTheTurn): empty on a fresh prefix, the previous turn's working
            // set on a continuing one. It must be in place before the first wire list is
            // built below, and before the first body compaction reads the unlocked set.
            CarryUnlocksIntoTheTurn(session, state.CarriedPrefix);

            _deferredToolsThisTurn = toolSpecs
                .Where(s => ToolSpecificationBuilder.IsDeferred(s))
                .ToDictionary(
                    s => s.Name,
                    s => s.Description ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase);
            // Each pass through the preamble, including a turn restart, starts the step counter
            // and the prefix-cache history over from zero.
            state.Step = 0;
            _compactor.ForgetPrefixCacheHistory();
            state.SystemBlocks = BuildCachedSystemBlocks(
                state.Budget,
                state.StaticSystemPrompt);
            state.PrefixModelId = _modelId;
            state.UnlockedOnWire = UnlockedToolsThisTurn;

            // The chat's continuing prefix.
            ChatPrefix carried = state.CarriedPrefix;
            if (carried != null)
            {
                state.FollowedDocType = carried.FollowedDocType;
                state.AnnouncedDocumentGuidance = carried.AnnouncedGuidance;
            }
            else
            {
                state.AnnouncedDocumentGuidance = ComposeDocumentGuidance(state, state.DocType);
            }

            if (!string.IsNullOrEmpty(state.DocType))
            {
                // The guidance for the current document type is recorded as already sent for this
                // turn. This happens even when it comes from a carried prefix.
                state.GuidanceThisTurnHasSent[state.DocType] = ComposeDocumentGuidance(state, state.DocType).Render();
            }

            // Surface the staged plan only once it has concrete steps; the model may still mutate before it decides to author.
            state.PlanSurfaced = ctx.PlanSteps.Count > 0;
            state.LastSurfacedPlanRevision = ctx.StructuredPlan?.Revision ?? 0;

            // ── Run checkpoint ───────────────────────────────────────────────────
            // Anchor revert_last_step at this chat's latest feature, so the first
            // step this run makes can be undone and no more.
            //
            // One probe for the run, whose sequence the repairs that follow
            // continue rather than re-take. The probe is what each mutating call
            // is verified against, so the anchor and the verification agree.
            try
            {
                // A checkpoint failure is logged and the run goes on. The only loss is that
                // revert_last_step has nothing to return to this turn.
                _probeTools.BeginRun();
            }
            catch (Exception checkpointError)
            {
                Logger.Warn("[Agent] the run checkpoint could not be taken, so revert_last_step has " +
                    $"nothing to return to this turn: {checkpointError.Message}");
            }

            // The first message this run appends. Everything below it is history the SESSION owns;
            // everything at or above it was provoked by this run's own prompt.
            state.TurnStartMessageCount = state.Messages.Count;
            // The last body message is the highest message the session's stamp table may ever describe.
            _cachingStrategy.HistoryWasSent(state.TurnStartMessageCount - 1);
            session.BindActiveRunMessages(state.Messages);
        }

        /// <summary>
        /// The catalog a run may call, or a declared null when none may be. A turn that
        /// forbids the agent to create, change or converge anything may be handed no mutating
        /// verb however it was started.
        /// </summary>
        internal static IReadOnlyCollection<string> ResolveAdvertisedTools(
            bool readOnlyMode, IReadOnlyCollection<string> routedToolSpecs)
        {
            // Returning null rather than an empty list is how a read-only turn declares that no
            // tools may be called at all.
            return readOnlyMode ? null : routedToolSpecs;
        }

        #endregion

        #region Attachments & Guidance

        private List<ModelPart> GetAttachmentBlocks(AgentSession session)
        {
            // Every model has a native vision tool built into its wire format, so image
            // attachments go straight to the model as image content blocks.
            var blocks = new List<ModelPart>();

            // Document names must be distinct (case-insensitive) across the whole body.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var attachment in AttachmentsForTurn(session))
            {
                try
                {
                    string imageFormat = Vellafen.AddIn.Core.Bridge.AttachmentFormats.ImageFormatFor(attachment.ContentType, attachment.FileName);
                    if (imageFormat != null)
                    {
                        // Images are clamped to a long edge of 1568 pixels before they are sent.
                        // The same limit is applied again by SanitizeImage.
                        var (payload, format) = BedrockImageGuard.ClampToLongEdge(
                            Vellafen.AddIn.Utils.Base64Utils.FromSafeBase64(attachment.Data),
                            imageFormat,
                            1568,
                            $"attachment '{attachment.FileName}'");
                        // A text label goes before each image because image blocks carry no file
                        // name, so the model could not otherwise tell which attachment it is
                        // looking at.
                        blocks.Add(new ModelPart { Text = ImageAttachmentLabel(attachment.FileName) });
                        blocks.Add(new ModelPart
                        {
                            File = ModelFile.OfImage(format, payload)
                        });
                        continue;
                    }

                    string documentFormat = Vellafen.AddIn.Core.Bridge.AttachmentFormats.DocumentFormatFor(attachment.ContentType, attachment.FileName);
                    if (documentFormat != null)
                    {
                        blocks.Add(ModelPart.OfFile(ModelFile.OfDocument(
                            documentFormat,
                            UniqueDocumentName(attachment.FileName, usedNames),
                            Base64Utils.FromSafeBase64(attachment.Data))));
                        continue;
                    }

                    // Every attachment must be acknowledged in the turn, even one we
                    // cannot decode — otherwise a .xlsx or a proprietary CAD file is
                    // silently dropped and the model cannot tell the user it never came through.
                    Logger.Warn($"[Agent] Attachment '{attachment.FileName}' ({attachment.ContentType}) has no model representation; surfacing as text.");
                    // Files with no image or document format are still listed for the model as a
                    // text note rather than dropped, so the model can tell the user they did not
                    // come through.
                    blocks.Add(new ModelPart { Text = UnreadableAttachmentNote(attachment.FileName, attachment.ContentType) });
                }
                catch (Exception ex)
                {
                    Logger.Error("[Agent] Failed to append attachment " + attachment.FileName + ": " + ex.Message, null);
                    // A decode failure produces the same note as an unsupported format, and the
                    // remaining attachments are still processed.
                    blocks.Add(new ModelPart { Text = UnreadableAttachmentNote(attachment.FileName, attachment.ContentType) });
                }
            }

            // Refused documents and local CAD attachments come after all the uploaded ones, each
            // as a text note of its own.
            foreach (var refused in session.RefusedDocuments)
                blocks.Add(new ModelPart { Text = Vellafen.AddIn.Core.Bridge.DocumentAdmissionPolicy.ModelFacingNote(refused) });

            string localCadNote = LocalCadAttachmentNote.Compose(session.LocalCadAttachments);
            if (localCadNote != null)
                blocks.Add(new ModelPart { Text = localCadNote });

            return blocks;
        }

        /// <summary>
        /// A turn's uploads shadow a session document of the same name: the two names collide on one
        /// wire (<see cref="UniqueDocumentName"/>), so both would reach the model. The copy the user
        /// attached <i>this</i> turn is the one that wins.
        /// </summary>
        private static IEnumerable<FileAttachment> AttachmentsForTurn(AgentSession session)
        {
            HashSet<string> thisTurn = new HashSet<string>(
                session.Attachments.Select(a => a.FileName ?? ""),
                StringComparer.OrdinalIgnoreCase);
            // Session documents whose name matches an upload from this turn are skipped, so the
            // fresh copy is the only one sent. A null file name counts as "", so two unnamed files
            // also shadow each other.
            return session.Attachments
                .Concat(session.SessionDocuments.Where(d => !thisTurn.Contains(d.FileName ?? "")));
        }

        internal static string ImageAttachmentLabel(string fileName)
        {
            return string.IsNullOrWhiteSpace(fileName)
                ? "[the next image is an attachment with no file name]"
                : $"[the next image is the attachment \"{fileName}\"]";
        }

        /// <summary>
        /// Only a format list this code knows to be true is told to the model.
        /// </summary>
        private static string UnreadableAttachmentNote(string fileName, string contentType)
        {
            return $"[attachment '{fileName}' ({contentType}) was sent but could not be decoded into a readable form. " +
                $"Tell the user it did not come through and name the formats you can read: {ReadableFormatList}. " +
                "Do not guess at its contents.]";
        }

        private static string UniqueDocumentName(string fileName, HashSet<string> used)
        {
            string baseName = Vellafen.AddIn.Core.Bridge.AttachmentFormats.BedrockDocumentName(fileName);
            string name = baseName;
            // HashSet.Add returns false on a repeat, so the first free name wins: "spec", then
            // "spec-2", "spec-3" and so on. The comparison ignores case, so "Spec" and "spec"
            // collide too.
            for (int n = 2; !used.Add(name); n++)
                name = $"{baseName}-{n}";
            return name;
        }

        /// <summary>
        /// Strips top-level file parts (images and documents) from the messages before
        /// <paramref name="turnStartIndex"/>, leaving one note that the attachments were
        /// already analysed so their bytes are not re-sent on every turn.
        /// </summary>
        private static void StripTopLevelBinaryAttachmentBlocks(IReadOnlyList<ModelMessage> messages, int turnStartIndex)
        {
            // Only history from before this turn is stripped. This turn's own attachments must
            // still reach the model in full.
            for (int i = 0; i < messages.Count && i < turnStartIndex; i++)
            {
                var msg = messages[i];
                if (msg.Parts == null || msg.Parts.Count == 0) continue;
                bool hasFiles = false;
                bool hasOmitted = false;
                var kept = new List<ModelPart>(msg.Parts.Count);
                foreach (var part in msg.Parts)
                {
                    if (part == null)
                        continue;
                    if (part.File != null)
                    {
                        hasFiles = true;
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(part.Text)
                            && part.Text.Contains("[ATTACHMENTS_OMITTED_AFTER_INITIAL_ANALYSIS]", StringComparison.Ordinal))
                        {
                            hasOmitted = true;
                        }
                        kept.Add(part);
                    }
                }
                if (hasFiles)
                {
                    // The marker is added only once. When a message is stripped again on a later
                    // turn, the note it already carries is detected and not duplicated.
                    if (!hasOmitted)
                    {
                        kept.Add(new ModelPart
                        {
                            Text = "[ATTACHMENTS_OMITTED_AFTER_INITIAL_ANALYSIS]\n" +
                                "The original image/PDF bytes were sent and analyzed in the first planning turn. " +
                                "Do not ask to see them again; continue from the existing analysis, [PLAN], live model state, and tool results."
                        });
                    }
                    // Parts are only replaced when a file was actually removed. Messages with no
                    // files keep their original list, including any null parts.
                    msg.Parts = kept;
                }
            }
        }

        /// <summary>
        /// Clamps oversized image blocks and replaces those the model's vision path cannot decode,
        /// anywhere in the conversation, including images nested in tool results.
        /// </summary>
        /// <returns>The number of image blocks clamped or replaced.</returns>
        internal static int SanitizeImageBlocksForModelLimits(IEnumerable<ModelMessage> messages)
        {
            int removed = 0;
            foreach (var message in messages)
            {
                if (message.Parts == null)
                    continue;

                for (int p = 0; p < message.Parts.Count; p++)
                {
                    var part = message.Parts[p];
                    if (part == null)
                        continue;

                    var image = part.File;
                    if (image != null && image.Kind == ModelFileKind.Image)
                    {
                        switch (SanitizeImage(image))
                        {
                            case ImageSanitizeOutcome.Clamped:
                                // Clamped images are counted together with stripped ones. The
                                // returned total is every image that was altered, not only the
                                // ones removed.
                                removed++;
                                break;
                            case ImageSanitizeOutcome.Strip:
                                message.Parts[p] = new ModelPart { Text = OmittedImageNote };
                                removed++;
                                break;
                        }
                    }

                    // Tool results can carry images nested inside them, such as screenshots, so
                    // those are checked with the same rules as top-level images.
                    var inner = part.ToolResult?.Parts;
                    if (inner == null)
                        continue;
                    for (int i = 0; i < inner.Count; i++)
                    {
                        var innerImage = inner[i]?.File;
                        if (innerImage == null || innerImage.Kind != ModelFileKind.Image)
                            continue;
                        switch (SanitizeImage(innerImage))
                        {
                            case ImageSanitizeOutcome.Clamped:
                                removed++;
                                break;
                            case ImageSanitizeOutcome.Strip:
                                inner[i] = new ModelPart { Text = OmittedImageNote };
                                removed++;
                                break;
                        }
                    }
                }
            }
            return removed;
        }

        private static ImageSanitizeOutcome SanitizeImage(ModelFile image)
        {
            byte[] bytes = image.Bytes;
            // Empty bytes cannot be an image at all. They become the omitted note, with no attempt
            // to clamp or decode them.
            if (bytes.Length == 0)
                return ImageSanitizeOutcome.Strip;
            string format = image.Format ?? "png";

            // The desk-size cap applies to every image that survives to be re-read.
            var (clamped, clampedFormat) = BedrockImageGuard.ClampToLongEdge(
                bytes, format, 1568, "recovery sanitize");
            // A new array reference means the clamp re-encoded the image, and its format may have
            // changed with it. Both are written back so the block stays consistent.
            if (clamped != bytes)
            {
                image.Bytes = clamped;
                image.Format = clampedFormat;
                return ImageSanitizeOutcome.Clamped;
            }

            // The clamp returned the same array, so the size was already within the limit. The
            // image is still stripped if it cannot be decoded, because one unreadable image makes
            // the model reject the whole request.
            return BedrockImageGuard.CanDecode(bytes)
                ? ImageSanitizeOutcome.Unchanged
                : ImageSanitizeOutcome.Strip;
        }

        private static string MapImageFormat(string contentType)
        {
            // An unrecognised content type defaults to jpeg.
            return Vellafen.AddIn.Core.Bridge.AttachmentFormats.ImageFormatFor(contentType, null) ?? "jpeg";
        }

        #endregion

        #region Execution Loop

        private async Task<AgentOutcome> ExecuteLoopAsync(
            List<ModelMessage> messages,
            List<ModelToolSpec> toolSpecs,
            AgentSession session,
            AgentPhase phase,
            int maxSteps,
            AgentActivityFeed feed,
            bool readOnlyMode,
            bool returnInvalidActionContract,
            TurnExecutionPolicy turnPolicy,
            CancellationToken cancellationToken,
            bool persistHistory = false,
            bool planningHints = false,
            string sessionMode = null,
            string userText = "",
            bool suppressBuildGuidance = false,
            Vellafen.FeatureEngine.Contracts.MutationReceipt seedMutationReceipt = null,
            bool suppressConceptProposal = false,
            IReadOnlyList<Vellafen.AddIn.Core.Concepts.ConceptCriterion> conceptCriteria = null,
            AgentTurnScope? turnScope = null,
            string docType = null,
            ChatPrefix carriedPrefix = null,
            bool includesVbaPreamble = false)
        {
            // The VBA preamble (a fresh prefix's carried lesson) must count against the same
            // reservation as the guidance it can replace.
            ApplyCompactionBudgetsForRun(
                includesVbaPreamble,
                toolSpecs);

            // ── Turn scope: given by the caller, or resolved from the policy and the prompt ──
            AgentTurnScope scope = turnScope
                ?? AgentTurnScopePolicy.Resolve(
                    turnPolicy,
                    hasAttachments: session.Attachments.Count > 0,
                    hasConceptCriteria: conceptCriteria != null && conceptCriteria.Count > 0,
                    activePlan: session.GoverningPlanFor(userText),
                    intent: session.TaskIntent);

            var state = new AgentLoopState
            {
                Messages = messages,
                ToolSpecs = toolSpecs,
                Session = session,
                Phase = phase,
                MaxStepCeiling = maxSteps,
                Feed = feed,
                ReadOnlyMode = readOnlyMode,
                DocType = carriedPrefix != null ? carriedPrefix.ComposedDocType : docType,
                CarriedPrefix = carriedPrefix,
                ReturnInvalidActionContract = returnInvalidActionContract,
                CancellationToken = cancellationToken,
                PersistHistory = persistHistory,
                PlanningHints = planningHints,
                SessionMode = sessionMode,
                UserText = userText,
                TurnPolicy = turnPolicy,
                SuppressBuildGuidance = suppressBuildGuidance,
                SuppressConceptProposal = suppressConceptProposal,
                // Stream only for models vetted for streaming.
                UseStreaming = Vellafen.AddIn.Core.Bedrock.ModelCatalog.ModelSupportsStreaming(_modelId),
                Budget = AgentRunBudget.FromEnvironment(turnPolicy),
                NudgeController = BuildNudgeController(),
                Ctx = BuildLoopExecutionContext(
                    session,
                    toolSpecs,
                    sessionMode,
                    turnPolicy,
                    seedMutationReceipt,
                    suppressConceptProposal,
                    conceptCriteria,
                    phase,
                    _unsavedWhenTheTurnBegan,
                    scope,
                    docType,
                    session.TurnReading.Object.UnbuildableForm),
            };
            // The turn's DEFAULT rung, in force this instant: planning runs above
            // it, execution below it (HopPolicy). Established before any round
            // prepares.
            state.TurnHop = AgentReasoningEffort.HopFor(phase, turnPolicy);
            // The rung BEFORE this scope was entered is restored when the scope is disposed below.
            IDisposable _hopScope = null;
            IDisposable _runLease = null;
            try
            {
                _hopScope = Vellafen.AddIn.Core.Usage.UsageRequestContext.EnterModelHop(state.TurnHop);
                // SERIALISE RUNS ON ONE SESSION. A second prompt arriving while this session's run
                // is mid-step waits for the holder to finish; cancelled, it is refused at once.
                _runLease = await session.EnterRunAsync(cancellationToken).ConfigureAwait(false);
                // User cancellation - structured outcome + status transitions
                try
                {
                    // A restart reruns the preamble on the same state. The loop ends only once a
                    // run of steps completes with no restart pending.
                    while (true)
                    {
                        RunTurnPreamble(state);

                        AgentOutcome outcome = await RunStepsAsync(state, cancellationToken).ConfigureAwait(false);
                        ModelRestart restart = state.PendingRestart;
                        if (restart == null)
                            return outcome;

                        RestartTheTurn(state, restart);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return HandleUserCancellation(state);
                }
                finally
                {
                    // This sits in the finally block so the outcome line is emitted even when the
                    // run throws or is cancelled. Only the action phase emits it.
                    if (phase == AgentPhase.Action)
                    {
                        // The transcript's closing fact, delivered by the run that knows the outcome —
                        // the finally so an error or cancellation still says something.
                        feed.Emit(new RunOutcomeActivity(state.Step, RunOutcomeProjection.Of(state.Ctx, session)));
                    }
                    // The session's active run is finished before the lease is disposed in the
                    // outer finally. That way the next waiting run never sees this run as still
                    // bound.
                    session.FinishActiveRun();
                    // Re-observed answers this turn.
                    {
                        int _reobserved = state.Ctx.Ledger.UnchangedAnswers.Repeats;
                        if (_reobserved > 0)
                            Vellafen.AddIn.Utils.Logger.Info(
                                $"[Agent] {phase}: {_reobserved} call(s) over {state.Step} round(s) re-read an " +
                                "answer this turn already carried, against an unchanged model. Each was told so in its own result.");
                    }
                    // The run's token economy: messages re-sent and tool publications re-paid, priced per round.
                    if (Economy.Rounds > 0)
                    {
                        Vellafen.AddIn.Utils.Logger.Info(Economy.Describe());
                        Vellafen.AddIn.Utils.Logger.Info(Economy.Verdict());
                    }
                }
            }
            finally
            {
                // The lease is released before the hop scope, the reverse of the order they were
                // entered. Either may still be null if entering failed.
                _runLease?.Dispose();
                _hopScope?.Dispose();
            }
        }

        private async Task<AgentOutcome> RunStepsAsync(AgentLoopState state, CancellationToken cancellationToken)
        {
            while (state.Step < state.MaxSteps)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PrepareStepForModelRound(state);

                // ALL of a round's cost runs at the rung decided for this round, entered here so
                // no path inside the round can forget it. Nested, not replacing: the turn's rung
                // is restored when this scope disposes.
                using (EnterTheRungOfThisRound(state))
                {
                ModelRoundResult round = await ExecuteModelRoundAsync(state).ConfigureAwait(false);
                if (round.Verdict.IsReturn)
                    return round.Verdict.Outcome;
                if (round.Verdict.IsContinue)
                    continue;
                // A round that delivered no usable output is retried without a step decision. The
                // MaxSteps check at the top of the loop is what bounds these retries.
                if (!round.Delivers)
                    continue;

                if (ModelStopReason.Classify(round.StopReason) == ModelTurnEnding.ToolCall) // tool_use
                {
                    ToolUseStepResult stepResult = await ProcessToolUseStepAsync(
                        state,
                        round.Output).ConfigureAwait(false);
                    if (stepResult.Verdict.IsReturn)
                        return stepResult.Verdict.Outcome;
                    if (stepResult.Verdict.IsContinue)
                        continue;

                    // After a tool round, acceptance evidence is checked before the post-dispatch
                    // guards, so the guards see any evidence that was satisfied automatically.
                    await _hostChecks.TryAutoSatisfyFinalAcceptanceEvidenceAsync(state, true, cancellationToken).ConfigureAwait(false);
                    LoopStepVerdict postDispatch = ApplyPostDispatchGuards(state, round.Output, stepResult);
                    if (postDispatch.IsReturn)
                        return postDispatch.Outcome;
                    continue;
                }

                await _hostChecks.TryAutoSatisfyFinalAcceptanceEvidenceAsync(state, false, cancellationToken).ConfigureAwait(false);
                LoopStepVerdict endTurn = AdjudicateEndTurn(state, round.Output, round.StopReason);
                if (endTurn.IsReturn)
                    return endTurn.Outcome;
            } // using (EnterTheRungOfThisRound)
        } // while

            // Step budget exhausted.
            return state.Fail(BuildStepBudgetExhaustedOutcome(state.Session, state.Ctx));
        }

        private IDisposable EnterTheRungOfThisRound(AgentLoopState state)
        {
            state.RoundHop = AgentReasoningEffort.RoundHop(
                state.TurnHop,
                state.Ctx.StructuredPlan,
                state.Ctx.Ledger.CommittedFeaturesThisRun);
            Logger.Info($"[Round] step={state.Step} scope={state.Scope} hop={HopPolicy.TokenOf(state.RoundHop)} " +
                $"effort={ModelRegistry.EffortFor(state.RoundHop, _modelId)}");
            return Vellafen.AddIn.Core.Usage.UsageRequestContext.EnterModelHop(state.RoundHop);
        }

        private static bool StepCommitsPlanBeforeMutation(List<ModelToolCall> toolUseBlocks)
        {
            foreach (var toolUse in toolUseBlocks)
            {
                // A plan update counts only if it comes before the first mutating call in the same
                // step. A mutation that comes first means the step did not commit the plan
                // beforehand.
                if (string.Equals(toolUse.Name, "update_plan", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (IsMutatingAction(toolUse.Name))
                    return false;
            }
            // A step with neither a plan update nor a mutation returns false.
            return false;
        }

        /// <summary>
        /// Adopts an unstructured <c>[PLAN]</c> <c>[STEP]</c> block only when no
        /// structured plan already owns this conversation. A structured plan is
        /// stateful across continuation calls (its step ids, statuses and blocker
        /// notes are authored and tracked), so this free-text salvage path yields
        /// to it: once adopted, later turns must report progress with
        /// <c>update_plan(progress=[...])</c>, never by re-emitting prose blocks.
        /// </summary>
        private bool SurfacePlanIfPresent(string text, bool planSurfaced, LoopExecutionContext ctx, AgentLoopState state, AgentSession session, TurnExecutionPolicy turnPolicy)
        {
            // Once a structured plan has been revised this run, prose is never adopted as the
            // plan, even if the text also contains a [PLAN] block.
            if (ctx.StructuredPlanRevisedThisRun)
                return true;
            if (planSurfaced)
                return planSurfaced;
            if (!ProtocolMarker.IsDeclaredIn(text, "[PLAN]"))
                return planSurfaced;
            if (!TryExtractPlan(text, out var plan))
                return planSurfaced;

            // A structured plan owns the conversation if it is on ctx, or if the session holds one
            // that is not yet completed. Either case blocks adopting the prose.
            bool structuredOwnsPlan = ctx.StructuredPlan is { StructuredAuthoring: true }
                || session.ActivePlan is { StructuredAuthoring: true, Completed: false };
            if (structuredOwnsPlan)
            {
                Logger.Warn("[Agent] prose [PLAN] ignored — a structured plan already owns this conversation; " +
                            "its step ids, statuses and blocker notes stand. Progress belongs in " +
                            "update_plan(progress=[...]).");
                return planSurfaced;
            }

            ctx.PlanSteps.Clear();
            ctx.PlanSteps.AddRange(plan);
            var adopted = new ActivePlanState(
                session.Goal ?? string.Empty,
                plan,
                turnPolicy.SelectedModeToken);
            // The prose plan replaces the session's plan and also becomes ctx's structured plan,
            // so later turns inherit it the same way as an authored one.
            session.AdoptPlan(adopted);
            ctx.StructuredPlan = adopted;
            VellafenTelemetry.Emit(
                "agent_guard",
                TelemetryLevel.Info,
                "plan surfaced as prose rather than update_plan",
                new
                {
                    steps = plan.Length,
                    sourceMode = turnPolicy.SelectedModeToken
                });
            state.SurfacePlan(adopted, startingStepInProgress: true);
            return true;
        }

        private static string StripPlanBlock(string reasoning)
        {
            var planStart = reasoning.IndexOf("[PLAN]", StringComparison.OrdinalIgnoreCase);
            var planEnd = reasoning.IndexOf("[/PLAN]", StringComparison.OrdinalIgnoreCase);
            if (planStart < 0) return reasoning;
            if (planEnd >= 0)
            {
                // Skips past the closing tag, whose length is 7 ("[/PLAN]"). An opening tag with
                // no closing tag leaves the text unchanged rather than cutting everything after
                // the opening tag.
                return (reasoning.Substring(0, planStart) + reasoning.Substring(planEnd + 7)).Trim();
            }
            return reasoning;
        }

        private static FailureOutcome EmitRunBudgetExceededOutcome(AgentRunBudget budget, string budgetReason, int step, AgentPhase phase, AgentSession session, LoopExecutionContext ctx)
        {
            Logger.Warn($"[Agent] Step {step} ({phase}): run budget exceeded — {budgetReason}; ending run.");
            AgentTraceContext.Current?.AddNudge($"run-budget-exceeded: {budgetReason}");
            VellafenTelemetry.Emit(
                "agent_guard",
                TelemetryLevel.Warn,
                "agent run budget exceeded",
                new
                {
                    guard = "run_budget",
                    reason = budgetReason,
                    step,
                    phase = phase.ToString(),
                    bedrockCalls = budget.BedrockCalls,
                    cumulativeTokens = budget.CumulativeTokens
                });
            string partial = DescribeUnfinishedRun(ctx, budget.BuildExceededUserMessage());
            return new FailureOutcome(partial)
            {
                PartialAssistantText = partial,
                Findings = IncompleteBuildSummary.Findings(ctx),
                SavedAttachments = session.LastSavedAttachments
            };
        }

        private static FailureOutcome BuildStepBudgetExhaustedOutcome(AgentSession session, LoopExecutionContext ctx)
        {
            string partial = DescribeUnfinishedRun(
                ctx,
                "The request could not be completed within the step budget.");
            return new FailureOutcome(partial)
            {
                PartialAssistantText = partial,
                Findings = IncompleteBuildSummary.Findings(ctx),
                SavedAttachments = session.LastSavedAttachments
            };
        }

        internal static ModelMessage UserTextMessage(string text)
        {
            return new ModelMessage
            {
                Role = ModelRole.User,
                Parts = new List<ModelPart> { new ModelPart { Text = text } }
            };
        }

        private static ModelMessage AssistantTextMessage(string text)
        {
            return new ModelMessage
            {
                Role = ModelRole.Assistant,
                Parts = new List<ModelPart> { new ModelPart { Text = text } }
            };
        }

        #endregion

        #region Guidance Bodies

        internal static string AttachmentGuidance
        {
            get { return AgentPromptLibrary.AttachmentGuidanceAsk.Text; }
        }

        internal static string AgentModeAttachmentGuidance
        {
            get { return AgentPromptLibrary.AttachmentGuidanceAgent.Text; }
        }

        internal static string ActionModeTextGuidance
        {
            get
            {
                return RemotePromptCache.Get(
                    "action-mode-text-guidance",
                    ActionContract.Full + "\n\n" + AgentPromptLibrary.ExecutionContract.Text);
            }
        }

        internal static string BuildModeTextGuidance
        {
            get
            {
                return RemotePromptCache.Get(
                    "build-mode-text-guidance",
                    AgentPromptLibrary.ExecutionContract.Text + "\n\n" + BuildContract.Full);
            }
        }

        internal static string MultiStepBuildContract
        {
            get { return BuildContract.Full; }
        }

        internal static string MultiStepBuildContractAfterPlan
        {
            get { return BuildContract.AfterPlan; }
        }

        internal static string AgentExecutionContract
        {
            get { return AgentPromptLibrary.ExecutionContract.Text; }
        }

        internal static string TurnStartContract
        {
            get { return ActionContract.Full; }
        }
        #endregion
    }
}
