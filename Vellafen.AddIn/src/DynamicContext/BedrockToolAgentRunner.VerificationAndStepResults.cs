using Vellafen.Shared;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Observability;
using Vellafen.AddIn.Core.Usage;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext
{
    public sealed partial class BedrockToolAgentRunner
    {
        private readonly partial record struct ModelRoundResult
        {
            /// <summary>
            /// The handled form has no output, so Delivers is false and the verdict alone tells the
            /// loop what to do next.
            /// </summary>
            public static ModelRoundResult Handled(LoopStepVerdict verdict) => new(verdict, null, string.Empty);
            /// <summary>
            /// Callers that check Delivers can read Output without a null check, because the
            /// attribute ties true to a non-null Output.
            /// </summary>
            [MemberNotNullWhen(true, nameof(Output))]
            public bool Delivers => Output is not null;
        }

        /// <summary>
        /// The two "before this step" fields record the verification demand and the awaited probes
        /// as they stood before this step's tools ran, so later checks compare against that earlier
        /// state.
        /// </summary>
        private readonly record struct ToolUseStepResult(
            LoopStepVerdict Verdict,
            List<ModelToolCall> ToolUseBlocks,
            List<ModelPart> ToolResults,
            bool VerificationWasRequiredBeforeThisStep,
            IReadOnlyCollection<string> ProbesAwaitedBeforeThisStep)
        {
            /// <summary>
            /// Uses empty lists and an empty probe set rather than nulls, so consumers can
            /// enumerate them without guarding.
            /// </summary>
            public static ToolUseStepResult Handled(LoopStepVerdict verdict) => new(
                verdict,
                new List<ModelToolCall>(),
                new List<ModelPart>(),
                false,
                Array.Empty<string>());
        }

        /// <summary>
        /// Verification-only loop runner. Runs verification as its own
        /// conversation turn: builds the verification user content, advertises
        /// the planning pass's tool surface (or the router's tools without
        /// concept proposals), and executes the loop on the given session.
        /// </summary>
        internal async Task<AgentOutcome> RunVerificationAsync(
            VerificationRunInput input,
            TurnExecutionPolicy? turnPolicy,
            System.Threading.CancellationToken cancellationToken,
            AgentSession session,
            string docType,
            IAgentActivitySink? progress = null)
        {
            ArgumentNullException.ThrowIfNull(input);

            // Falls back to the policy the planning pass latched, and throws rather than
            // defaulting when neither exists, so verification never runs under an authority nobody
            // stated.
            var policy = turnPolicy
                ?? _planningTurnPolicy
                ?? throw new InvalidOperationException(
                    "RunVerificationAsync has no turn policy. Verification checks a " +
                    "mutation a planning pass on this same runner made, and that pass " +
                    "latches the policy it ran under; reaching here without one means " +
                    "the caller must state the authority this verification runs with rather " +
                    "than let the runner assume Agent.");

            // The mode token is the billing authority, so set it before building
            // the model and the proxy translation. The chat id comes from the
            // ambient request context because verification carries no RequestBody.
            var verificationMode = policy.BilledModeToken;
            // May be null when no ambient context exists; the scope is entered with it either way.
            var verificationChatId = UsageRequestContext.Current?.ChatId;
            // Disposed when the method exits, on return or on throw, so the billing scope never
            // outlives this pass.
            using var billing = UsageRequestContext.Enter(
                verificationMode, verificationChatId);

            // Pin the remote prompt cache's opt-out state for the whole verification pass.
            using var cachePin = RemotePromptCache.PinForRun();

            // Opened after the billing and cache scopes, so it is disposed before them on exit.
            using var runScope = RunCancellation.BeginRun(cancellationToken);

            // Runs before the user content and history are built, so the new turn starts without
            // that reasoning.
            ForgetReasoningAnotherModelSigned(session);
            // The history holds only this single user message; the planning turn's messages are
            // not replayed into it.
            var userContent = BuildVerificationUserContent(input, session, policy);
            var messageHistory = new List<ModelMessage>
            {
                new()
                {
                    Role = ModelRole.User,
                    Parts = userContent
                }
            };
            // Reuse the planning pass's advertised tools; otherwise take the
            // router's tools without concept proposals.
            var reads = _planningAdvertisedToolNames
                ?? _router.GetTools(docType, policy)
                    .Where(t => !string.Equals(t, "propose_design_concepts", StringComparison.Ordinal))
                    .ToList();
            // Whether model-changing tools are specified follows the policy's routing flag, not
            // the list of tool names alone.
            var toolSpecs = ToolSpecificationBuilder.Build(reads, policy, policy.RoutesModelChangingTools, _apiTargetYear, _modelId, docType);
            // Cache accounting for this pass alone.
            var hitsAtStart = session.ProbeCache.Hits;
            // Both counters are read before the loop so that the finally block logs only this
            // pass's hits and misses.
            var missesAtStart = session.ProbeCache.Misses;
            // The pass starts from a receipt that demands fresh host evidence;
            // the caller's input is left as it is.
            var mutationReceipt = input.MutationReceipt is null
                ? null
                : input.MutationReceipt with
                {
                    Verification = new VerificationReceipt
                    {
                        State = VerificationState.Required,
                        Summary = "Fresh host verification evidence is required for this verification pass."
                    }
                };
            // The try/finally ensures the cache delta is logged even when the loop throws or is
            // cancelled.
            try
            {
                // Plan-first gating and follow-up handling are off and no drawing microplan
                // context is passed, since this turn checks an existing change rather than
                // planning a new one.
                return await ExecuteLoopAsync(
                    messages: messageHistory,
                    toolSpecs: toolSpecs,
                    session: session,
                    phase: AgentPhase.NormalSingleStep,
                    maxSteps: MaxVerificationSteps,
                    feed: new AgentActivityFeed(progress),
                    readOnlyMode: policy.IsEffectivelyReadOnly,
                    returnInvalidActionContract: false,
                    turnPolicy: policy,
                    cancellationToken: cancellationToken,
                    persistHistory: false,
                    planningHints: false,
                    sessionMode: policy.SelectedModeToken,
                    seedMutationReceipt: mutationReceipt,
                    conceptCriteria: _turnAcceptanceCriteria,
                    // Verification is its own run (its own budget), not a child that
                    // inherits the mutation run's budget or resets its records.
                    turnScope: null,
                    docType: docType,
                    carriedPrefix: null,
                    includesVbaPreamble: AgentPromptPolicy.VerificationNeedsVbaContext(input)).ConfigureAwait(false);
            }
            finally
            {
                // Logged under the "verification" label to keep these counts apart from the
                // planning pass's counts.
                ProbeResultCache.LogRunDelta(session.ProbeCache,
                    hitsAtStart, missesAtStart, "verification");
            }
        }

        /// <summary>
        /// Unchanged keeps the image, Clamped keeps a reduced form, and Strip removes it.
        /// </summary>
        private enum ImageSanitizeOutcome
        {
            Unchanged,
            Clamped,
            Strip
        }
    }

    /// <summary>
    /// Carries what the verification turn needs from the turn that made the change: the request,
    /// the attempt count, the receipt and the macro's outcome.
    /// </summary>
    public sealed class VerificationRunInput
    {
        public string OriginalUserRequest { get; set; } = string.Empty;
        /// <summary>
        /// The attempt number starts at 1 and is bounded by MaxAttempts, which defaults to 3.
        /// </summary>
        public int AttemptNumber { get; set; } = 1;
        public int MaxAttempts { get; set; } = 3;
        /// <summary>
        /// When null, the pass runs without a receipt; when set, the runner copies it and forces
        /// its verification state to Required.
        /// </summary>
        public MutationReceipt? MutationReceipt { get; set; }
        public string? PlanSummary { get; set; }
        public string? MateValidationSummary { get; set; }
        public string? TargetScope { get; set; }
        public string? ComponentName { get; set; }
        public string? ComponentPid { get; set; }
        public string? ReferencedDocumentPath { get; set; }

        // Outcome of the original turn's macro run.
        public bool MacroSucceeded { get; set; }
        public string? MacroErrorMessage { get; set; }
        public string? LastMacroVbaCode { get; set; }
    }
}
