/*
 * Finishes the verification step of an executed macro turn and holds the fixed strings and small
 * helpers the bridge sends to the web UI. CompleteMacroVerificationAsync first builds a
 * verification context if one is missing and invalidates cached live CAD state. It then takes one
 * of three paths: reuse a receipt the host already earned, run MacroVerificationLoop, or validate
 * the mutation receipt's own verification. The chosen receipt is written back onto the turn and
 * its mutation receipt. The remaining classes map enums to camelCase wire strings, describe bridge
 * routes and reply budgets, roll up noisy send logs under a lock, and read a turn's mode and
 * execution policy from the payload's "mode" field.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Session;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xarial.XCad.SolidWorks;
using PartDoc = SolidWorks.Interop.sldworks.PartDoc;
using SldWorks = SolidWorks.Interop.sldworks.SldWorks;
using swDocTemplateTypes_e = SolidWorks.Interop.swconst.swDocTemplateTypes_e;
using swErrorCode_e = SolidWorks.Interop.swconst.swErrorCode_e;
using swDocumentTypes_e = SolidWorks.Interop.swconst.swDocumentTypes_e;
using swOpenDocOptions_e = SolidWorks.Interop.swconst.swOpenDocOptions_e;
using swSaveAsOptions_e = SolidWorks.Interop.swconst.swSaveAsOptions_e;
using System.Linq.Expressions;
using System.Text.Encodings.Web;
using swFeatureNameID_e = SolidWorks.Interop.swconst.swFeatureNameID_e;

namespace Vellafen.AddIn.Core.Bridge
{
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        /// <summary>
        /// Runs the verification step for an executed macro turn and stamps the resulting
        /// receipt onto the turn and its mutation receipt.
        /// </summary>
        private async Task CompleteMacroVerificationAsync(
            GenerateMacroTurn turn,
            IWebViewBridge bridge,
            BridgeEnvelope envelope,
            CancellationToken ct)
        {
            var executionResult = turn.ExecutionResult;
            var executionTarget = turn.ExecutionTarget;

            // Runs when any one of the three context fields is null. They are passed by ref so the
            // call can fill them. The later branch re-tests all three, so any field still null
            // sends the turn to the receipt-only branch at the end.
            if (turn.AgentRunner == null || turn.AgentSession == null || turn.AgentActionTarget == null)
            {
                TryCreateVerificationContext(
                    turn.ChatId,
                    turn.Request.UserText,
                    executionTarget,
                    turn.ActiveDocType,
                    turn.ModelId,
                    ref turn.AgentRunner,
                    ref turn.AgentSession,
                    ref turn.AgentActionTarget,
                    turn.MacroApiTargetYear,
                    turn.RequireReading());
            }

            try
            {
                // The tag records whether a native operation or a macro changed the model. It must
                // run before any verification so nothing reads back stale cached state.
                turn.AgentSession?.InvalidateLiveCadState(turn.IsNativeExecution ? "native-executed" : "macro-executed");
            }
            catch (Exception ex)
            {
                // A failed invalidation is only logged at debug level and never stops
                // verification.
                Logger.Debug("Live CAD cache invalidation failed: " + ex.Message);
            }

            // Both conditions are needed: a skip flag without a native receipt falls through to
            // the loop or the receipt-only branch. This path marks the turn completed and verified
            // without running the loop.
            if (turn.SkipBridgeVerification && turn.NativeVerifiedReceipt != null)
            {
                turn.VerificationReceipt = turn.NativeVerifiedReceipt;
                turn.VerificationCompleted = true;
                turn.VerificationVerifiedSuccess = true;
                Logger.Info("[Agent] Every mutation this turn carries a receipt the host earned by reading the model back itself, so the LLM verification loop would re-read what is already proven; skipping it. This says nothing about how many features were built.");
            }
            else if (turn.AgentRunner != null && turn.AgentSession != null && turn.AgentActionTarget != null)
            {
                try
                {
                    // The progress callback uses Interlocked.Increment, so each progress message
                    // gets a distinct sequence number even if the loop reports from more than one
                    // thread. The turn policy is passed only when TheUserReadTheAnswer is set, and
                    // null otherwise.
                    var outcome = await new MacroVerificationLoop(
                            this,
                            bridge,
                            envelope,
                            turn.AgentRunner,
                            turn.AgentSession,
                            () => Interlocked.Increment(ref turn.ProgressSequence),
                            turn.TheUserReadTheAnswer ? turn.TurnPolicy : null)
                        .RunAsync(
                            turn.AgentActionTarget,
                            turn.AgentGeneratedVbaCode,
                            executionResult,
                            executionTarget,
                            turn.Request.ModelText,
                            turn.ActiveDocType,
                            turn.MacroApiTargetYear,
                            ct);

                    // A null final result or target from the outcome keeps the pre-verification
                    // value rather than erasing it.
                    executionResult = outcome.FinalExecutionResult ?? executionResult;
                    executionTarget = outcome.FinalExecutionTarget ?? executionTarget;
                    turn.VerificationSummaryText = outcome.FinalSummaryText;
                    // AddRange appends to the findings, so findings recorded earlier in the turn
                    // are kept.
                    turn.Findings.AddRange(outcome.Findings);
                    turn.VerificationWebSources = outcome.WebSearchSources;
                    turn.VerificationCompleted = outcome.Completed;
                    turn.VerificationVerifiedSuccess = outcome.VerifiedSuccess;
                    turn.VerificationReceipt = outcome.Receipt;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown rather than turned into a finding. The write-back
                    // below is then skipped, so the turn keeps its pre-verification result and
                    // target.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is recorded in three places: a VerificationDidNotFinish
                    // finding, a receipt validated with the exception in place of verification
                    // data, and a VerificationFailed progress message to the web UI.
                    Logger.Warn("Verification loop failed: " + ex.Message);
                    turn.Findings.Add(new HostFinding(HostFindingKinds.VerificationDidNotFinish));
                    turn.VerificationReceipt = VerificationReceiptPolicy.Validate(executionResult.MutationReceipt, null, ex);
                    await SendMacroProgressAsync(
                        bridge,
                        envelope.RequestId,
                        MacroProgressPhase.VerificationFailed,
                        "Verification step failed.",
                        UserFacingFailure.Describe(ex),
                        executionTarget.RoutingMode,
                        null);
                }
            }
            else
            {
                // Without a verification context, the receipt is validated against whatever
                // verification the mutation receipt already carries. VerificationCompleted and
                // VerificationVerifiedSuccess are not set on this path.
                turn.VerificationReceipt = VerificationReceiptPolicy.Validate(
                    executionResult.MutationReceipt,
                    executionResult.MutationReceipt?.Verification,
                    null);
            }

            turn.ExecutionResult = executionResult;
            turn.ExecutionTarget = executionTarget;
            // The terminal trace receipt always mirrors the verification receipt chosen above.
            turn.TerminalTraceReceipt = turn.VerificationReceipt;
            if (executionResult.MutationReceipt != null)
            {
                // The with-expression produces a new record with Verification replaced, so the
                // assignment is what stamps the receipt. A null mutation receipt is left null.
                executionResult.MutationReceipt = executionResult.MutationReceipt with { Verification = turn.VerificationReceipt };
            }
        }
    }

    /// <summary>
    /// The decisions the overwrite prompt can return, turned into the answer each implies.
    /// </summary>
    internal static class DrawingOverwriteDecisions
    {
        /// <summary>
        /// Overwrites matches these constants exactly and case-sensitively. For example,
        /// "Overwrite" or "keep " returns null instead of true or false.
        /// </summary>
        public const string Overwrite = "overwrite";

        /// <summary>The user declined.</summary>
        public const string Keep = "keep";

        /// <summary><c>null</c> for a decision this version does not recognise — it cannot be read as either question.</summary>
        internal static bool? Overwrites(string decision) => decision switch
        {
            Overwrite => true,
            Keep => false,
            _ => null
        };
    }

    /// <summary>
    /// The choices asked when a turn discards an open assembly, turned into the answer each implies.
    /// </summary>
    internal static class AssemblySaveDecisions
    {
        /// <summary>
        /// Saves matches exactly and case-sensitively, so "dontsave" is not DontSave and returns
        /// null.
        /// </summary>
        public const string Save = "save";

        /// <summary>Close the file without saving it.</summary>
        public const string DontSave = "dontSave";

        /// <summary><c>null</c> for a decision this version does not recognise — it cannot be read as either.</summary>
        internal static bool? Saves(string decision) => decision switch
        {
            Save => true,
            DontSave => false,
            _ => null
        };
    }

    /// <summary>
    /// Vocabulary strings sent to the web UI as trace metadata. Each is the camelCased
    /// spelling of the C# enum member it maps to — <c>ToolCallStage.Succeeded</c> is
    /// <c>"succeeded"</c>.
    /// </summary>
    internal static class AgentToolStates
    {
        /// <summary>
        /// Of has one case per ToolCallStage member and throws ArgumentOutOfRangeException for any
        /// other value. A new enum member needs both a constant and a case here.
        /// </summary>
        public const string Proposed = "proposed";
        public const string Queued = "queued";
        public const string Running = "running";
        public const string Succeeded = "succeeded";
        public const string Failed = "failed";
        public const string Blocked = "blocked";
        public const string Skipped = "skipped";

        public static string Of(ToolCallStage stage) => stage switch
        {
            ToolCallStage.Proposed => Proposed,
            ToolCallStage.Queued => Queued,
            ToolCallStage.Running => Running,
            ToolCallStage.Succeeded => Succeeded,
            ToolCallStage.Failed => Failed,
            ToolCallStage.Blocked => Blocked,
            ToolCallStage.Skipped => Skipped,
            _ => throw new ArgumentOutOfRangeException(nameof(stage), stage, null)
        };
    }

    /// <summary>
    /// Maps ToolKind to its wire string. An unmapped value throws, so each new kind must be added
    /// to the switch.
    /// </summary>
    internal static class AgentToolKinds
    {
        public const string Read = "read";
        public const string Write = "write";
        public const string Search = "search";
        public const string Macro = "macro";

        public static string Of(ToolKind kind) => kind switch
        {
            ToolKind.Read => Read,
            ToolKind.Write => Write,
            ToolKind.Search => Search,
            ToolKind.Macro => Macro,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
    }

    /// <summary>
    /// Maps ToolVerification to its wire string. Only the three listed values are accepted; any
    /// other value throws.
    /// </summary>
    internal static class AgentToolVerifications
    {
        public const string Verified = "verified";
        public const string Contradicted = "contradicted";
        public const string Unverified = "unverified";

        public static string Of(ToolVerification verification) => verification switch
        {
            ToolVerification.Verified => Verified,
            ToolVerification.Contradicted => Contradicted,
            ToolVerification.Unverified => Unverified,
            _ => throw new ArgumentOutOfRangeException(nameof(verification), verification, null)
        };
    }

    /// <summary>
    /// Listed walks every defined ToolOutcomeNotes value except None and keeps those set in the
    /// flags, in Enum.GetValues order. For example, AlreadyInPlace|RolledBack gives
    /// ["alreadyInPlace","rolledBack"]. Each kept value goes through Of, so any other defined
    /// member without a case there would make Listed throw.
    /// </summary>
    internal static class AgentToolNotes
    {
        public const string AlreadyInPlace = "alreadyInPlace";
        public const string CollateralBreakage = "collateralBreakage";
        public const string RolledBack = "rolledBack";

        /// <summary>
        /// Maps one flag value. A combined value that is not itself a listed member falls to the
        /// throwing arm, so combinations go through Listed instead.
        /// </summary>
        public static string Of(ToolOutcomeNotes note) => note switch
        {
            ToolOutcomeNotes.AlreadyInPlace => AlreadyInPlace,
            ToolOutcomeNotes.CollateralBreakage => CollateralBreakage,
            ToolOutcomeNotes.RolledBack => RolledBack,
            _ => throw new ArgumentOutOfRangeException(nameof(note), note, null)
        };

        /// <summary>Set bits as wire strings, or <c>null</c> for none.</summary>
        public static IReadOnlyList<string>? Listed(ToolOutcomeNotes notes) =>
            notes == ToolOutcomeNotes.None
                ? null
                : Enum.GetValues<ToolOutcomeNotes>()
                    .Where(note => note != ToolOutcomeNotes.None && notes.HasFlag(note))
                    .Select(Of)
                    .ToList();
    }

    /// <summary>
    /// Maps FaceSide to lowercase wire strings. An unmapped side throws.
    /// </summary>
    internal static class AgentFaceSides
    {
        public const string Front = "front";
        public const string Back = "back";
        public const string Top = "top";
        public const string Bottom = "bottom";
        public const string Left = "left";
        public const string Right = "right";

        public static string Of(FaceSide side) => side switch
        {
            FaceSide.Front => Front,
            FaceSide.Back => Back,
            FaceSide.Top => Top,
            FaceSide.Bottom => Bottom,
            FaceSide.Left => Left,
            FaceSide.Right => Right,
            _ => throw new ArgumentOutOfRangeException(nameof(side), side, null)
        };
    }

    /// <summary>
    /// Maps AgentRunPhase to camelCase strings such as "waitingForModel". An unmapped phase throws.
    /// </summary>
    internal static class AgentRunPhases
    {
        public const string WaitingForModel = "waitingForModel";
        public const string Reasoning = "reasoning";
        public const string Writing = "writing";
        public const string Executing = "executing";
        public const string Verifying = "verifying";
        public const string Retrying = "retrying";
        public const string Compacting = "compacting";

        public static string Of(AgentRunPhase phase) => phase switch
        {
            AgentRunPhase.WaitingForModel => WaitingForModel,
            AgentRunPhase.Reasoning => Reasoning,
            AgentRunPhase.Writing => Writing,
            AgentRunPhase.Executing => Executing,
            AgentRunPhase.Verifying => Verifying,
            AgentRunPhase.Retrying => Retrying,
            AgentRunPhase.Compacting => Compacting,
            _ => throw new ArgumentOutOfRangeException(nameof(phase), phase, null)
        };
    }

    /// <summary>
    /// Maps AgentPhaseReason to its wire string. An unmapped reason throws.
    /// </summary>
    internal static class AgentPhaseReasons
    {
        public const string RateLimited = "rateLimited";
        public const string Unavailable = "unavailable";
        public const string Stalled = "stalled";
        public const string ContextTooLarge = "contextTooLarge";

        public static string Of(AgentPhaseReason reason) => reason switch
        {
            AgentPhaseReason.RateLimited => RateLimited,
            AgentPhaseReason.Unavailable => Unavailable,
            AgentPhaseReason.Stalled => Stalled,
            AgentPhaseReason.ContextTooLarge => ContextTooLarge,
            _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
        };
    }

    /// <summary>
    /// Maps PlanStepStatus to camelCase strings such as "inProgress". An unmapped status throws.
    /// </summary>
    internal static class AgentPlanStepStatuses
    {
        public const string Pending = "pending";
        public const string InProgress = "inProgress";
        public const string Completed = "completed";
        public const string Blocked = "blocked";

        public static string Of(PlanStepStatus status) => status switch
        {
            PlanStepStatus.Pending => Pending,
            PlanStepStatus.InProgress => InProgress,
            PlanStepStatus.Completed => Completed,
            PlanStepStatus.Blocked => Blocked,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
        };
    }

    /// <summary>
    /// How long the web app should wait for a bridge reply.
    /// </summary>
    public static class BridgeReplyBudget
    {
        /// <summary>
        /// Two fixed reply windows: 15 seconds for ordinary replies and 180 seconds (three minutes)
        /// for slow ones.
        /// </summary>
        public static readonly TimeSpan Standard = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan Slow = TimeSpan.FromSeconds(180);
    }

    /// <summary>
    /// Flags default to false and UsageMode to null. AsSolidWorksTurn returns a copy with only
    /// DrivesSolidWorks changed. BilledMode returns null whenever UsageMode is null, even if the
    /// payload names a valid mode. Otherwise it returns the payload's mode when
    /// VellafenModes.TryParse accepts it, and UsageMode when it does not.
    /// </summary>
    internal sealed record BridgeRoute(
        string MessageType,
        BridgeRouteInvoker Invoke,
        string? UsageMode = null,
        bool SurvivesMandatoryUpdate = false,
        bool MutatesDocuments = false,
        bool DrivesSolidWorks = false)
    {
        /// <summary>A copy of this route that drives SolidWorks for its duration.</summary>
        public BridgeRoute AsSolidWorksTurn() => this with { DrivesSolidWorks = true };

        /// <summary>
        /// Which <c>VellafenModes</c> slot to bill for this request, or null to bill none.
        ///
        /// <para>
        /// A route with a usage mode bills the caller's mode when the payload names a known one,
        /// and the row's own mode otherwise.
        /// </para>
        /// </summary>
        public string? BilledMode(JObject? payload) =>
            UsageMode is null
                ? null
                : VellafenModes.TryParse(payload?["mode"]?.ToString(), out var mode)
                    ? mode
                    : UsageMode;
    }

    /// <summary>
    /// High-frequency bridge messages are counted and logged as single roll-ups instead of one
    /// debug line each. Pending roll-ups are flushed before any low-frequency message so the
    /// trace keeps send order with the rest of the feed.
    /// </summary>
    internal static class BridgeSendLog
    {
        /// <summary>
        /// One summary line is written per 200 sends of a given high-frequency type. For example,
        /// 450 "agent-token" sends with no other traffic log lines at the 200th and 400th sends,
        /// leaving 50 pending until the next FlushAll.
        /// </summary>
        internal const int RollupEvery = 200;

        // Matched on the exact wire string only.
        private static readonly HashSet<string> HighFrequencyTypes =
            new(StringComparer.Ordinal)
            {
                "agent-token",
                "account-status",
            };

        /// <summary>
        /// Gate guards every read and write of Pending. Logger calls are made after the lock is
        /// released.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Per message type, holds the number of sends and the total JSON length not yet written
        /// out.
        /// </summary>
        private static readonly Dictionary<string, (int Count, long Chars)> Pending =
            new(StringComparer.Ordinal);

        /// <summary>
        /// A null message type is never high-frequency.
        /// </summary>
        internal static bool IsHighFrequency(string? messageType) =>
            messageType is not null && HighFrequencyTypes.Contains(messageType);

        internal static void Record(string? messageType, string? requestId, string? json)
        {
            // With debug logs off, nothing is counted, so Pending stays empty and no roll-up is
            // ever written.
            if (!VellafenRuntimeMode.DebugLogsEnabled)
            {
                return;
            }

            // A null type becomes the string "null", which is not in the set, so it is logged
            // individually.
            var type = messageType ?? "null";
            var id = requestId ?? "null";

            if (!IsHighFrequency(type))
            {
                // Pending roll-ups are written before this single line, so counts for earlier
                // chatter appear ahead of it in the log.
                FlushAll();
                Logger.Debug($"WebViewBridge: Sending message type={type}, requestId={id}, json={json}");
                return;
            }

            string? summary = null;
            lock (Gate)
            {
                // The character total is a long, so summing many JSON lengths does not overflow an
                // int. A null json adds 0.
                var (count, chars) = Pending.TryGetValue(type, out var existing)
                    ? existing
                    : (0, 0L);
                (count, chars) = (count + 1, chars + (json?.Length ?? 0));

                if (count >= RollupEvery)
                {
                    // The summary carries only the request id of the send that reached the
                    // threshold. The entry is removed, so counting for that type restarts at zero.
                    summary = Describe(type, id, (count, chars));
                    Pending.Remove(type);
                }
                else
                {
                    Pending[type] = (count, chars);
                }
            }

            if (summary is not null)
            {
                // Logged outside the lock so a slow logger does not block other senders.
                Logger.Debug(summary);
            }
        }

        /// <summary>
        /// Writes any pending roll-ups. Called before a low-frequency send so singles stay in send
        /// order with the chatter around them.
        /// </summary>
        internal static void FlushAll()
        {
            // Summaries are built under the lock and logged after it is released. These lines
            // carry no request id.
            List<string> summaries;
            lock (Gate)
            {
                if (Pending.Count == 0)
                {
                    return;
                }

                summaries = new List<string>(Pending.Count);
                foreach (var (type, accrued) in Pending)
                {
                    summaries.Add(Describe(type, null, accrued));
                }

                Pending.Clear();
            }

            foreach (var line in summaries)
            {
                Logger.Debug(line);
            }
        }

        /// <summary>
        /// For example, 200 sends totalling 5000 characters produce "WebViewBridge: Sent 200
        /// message(s) type=agent-token, requestId=…, 5000 json char(s); per-message payloads
        /// omitted."
        /// </summary>
        private static string Describe(string type, string? requestId, (int Count, long Chars) accrued)
        {
            var tagged = requestId is null ? "" : $", requestId={requestId}";
            return $"WebViewBridge: Sent {accrued.Count} message(s) type={type}{tagged}, " +
                   $"{accrued.Chars} json char(s); per-message payloads omitted.";
        }
    }

    /// <summary>
    /// Resolves a bridge turn's wire mode and its execution policy from the request payload.
    /// </summary>
    internal static class BridgeTurnAuthority
    {
        /// <summary>
        /// The wire mode of a payload, or <c>null</c> when the payload names none.
        /// </summary>
        internal static string? ModeOf(JObject? payload)
        {
            // Returns the raw "mode" token as text, with no check against VellafenModes, unlike
            // BridgeRoute.BilledMode. A null payload or a missing key gives null.
            return payload?["mode"]?.ToString();
        }

        internal static string? ModeOf(BridgeEnvelope envelope)
        {
            // The envelope overloads reject a null envelope but pass a null payload through, which
            // ModeOf turns into a null mode.
            ArgumentNullException.ThrowIfNull(envelope);
            return ModeOf(envelope.Payload);
        }

        internal static TurnExecutionPolicy For(BridgeEnvelope envelope)
        {
            ArgumentNullException.ThrowIfNull(envelope);
            return For(envelope.Payload);
        }

        internal static TurnExecutionPolicy For(JObject? payload)
        {
            // Each overload ends here, so the policy depends only on the payload's mode string,
            // passed with false as the second argument.
            return TurnExecutionPolicy.Resolve(ModeOf(payload), false);
        }
    }
}
