/*
 * Holds the agent's chat prompts as static PromptTemplate fields, each built by Template from a
 * remote key and a .md file name under TemplateRoot. Each template gets RemotePromptCache.Get as
 * its remote lookup and a callback that writes errors to the logger. All gathers the declared
 * fields through PromptTemplates.DeclaredBy, and PrimeAll walks that list, reading each template's
 * Text once up front. SummaryRulesFor chooses between two of the fields by a single flag.
 */
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Chat prompts kept as <c>.md</c> files.
/// </summary>
internal static class AgentPromptLibrary
{
    /// <summary>
    /// Repo-relative root for every prompt file.
    /// </summary>
    internal const string TemplateRoot = "Core/Registry/Templates";

    /// <summary>The closing-summary rules for a turn: read-only answer rules when build guidance is suppressed.</summary>
    internal static string SummaryRulesFor(bool suppressBuildGuidance) =>
        (suppressBuildGuidance ? ReadOnlyAnswerRules : FinalSummaryRules).Text;

    /// <summary>
    /// Every field below goes through this factory, so they all share the same root folder, remote
    /// lookup and log prefix. The callback logs any message it is handed with "[Agent] " put in
    /// front of it.
    /// </summary>
    private static PromptTemplate Template(string remoteName, string fileName) =>
        new(remoteName, fileName, TemplateRoot, RemotePromptCache.Get,
            static what => Utils.Logger.Error($"[Agent] {what}"));

    /// <summary>Templates this build could not read.</summary>
    internal static IReadOnlyCollection<string> TemplatesThisBuildCouldNotRead => PromptTemplates.ThisBuildCouldNotRead;

    /// <summary>Reads every template once; a template that fails to load is skipped.</summary>
    internal static void PrimeAll()
    {
        // Only templates that DeclaredBy put into All are primed; a field it does not list is
        // never read here.
        foreach (var template in All)
        {
            // Any exception is swallowed, so one template that throws does not stop the loop from
            // reading the rest. Nothing in this method records the failure.
            try
            {
                // The value is thrown away; the getter is called only for what reading it does.
                _ = template.Text;
            }
            catch
            {
            }
        }
    }

    // ---- Chat session & classification --------------------------------

    /// <summary>Opens a session goal into a short chat title. No UI.</summary>
    internal static readonly PromptTemplate ChatTitle = Template(
        "hop-chat-title",
        "ChatTitle.md");

    /// <summary>The running chat assistant's system prompt. No UI.</summary>
    internal static readonly PromptTemplate ChatAssistantSystem = Template(
        "hop-chat-assistant-system",
        "ChatAssistantSystem.md");

    /// <summary>
    /// The confidential-solution guardrail.
    /// </summary>
    internal static readonly PromptTemplate ConfidentialityGuardrail = Template(
        "confidentiality-guardrail",
        "ConfidentialityGuardrail.md");

    /// <summary>
    /// The field name, remote key and file name are set independently. Here the field is
    /// AskModePrefix, the key is "mode-ask-readonly-prefix" and the file is
    /// ReadOnlyAskModePrefix.md, so renaming one leaves the others as they are.
    /// </summary>
    internal static readonly PromptTemplate AskModePrefix = Template(
        "mode-ask-readonly-prefix",
        "ReadOnlyAskModePrefix.md");

    internal static readonly PromptTemplate ImagineModePreamble = Template(
        "mode-imagine-preamble",
        "ImagineModePreamble.md");

    internal static readonly PromptTemplate ApprovalPlanPassPreamble = Template(
        "purpose-approval-plan-pass-preamble",
        "ApprovalPlanPassPreamble.md");

    /// <summary>
    /// This is one of the two templates SummaryRulesFor picks from: its Text is returned when build
    /// guidance is suppressed.
    /// </summary>
    internal static readonly PromptTemplate ReadOnlyAnswerRules = Template(
        "read-only-answer-rules",
        "ReadOnlyAnswerRules.md");

    internal static readonly PromptTemplate VerificationPreamble = Template(
        "phase-verification-preamble",
        "VerificationPhasePreamble.md");

    internal static readonly PromptTemplate NativeToolRoutingGuide = Template(
        "agent-native-tool-routing-guide",
        "AgentNativeToolRoutingGuide.md");

    internal static readonly PromptTemplate AssemblyEditingGuide = Template(
        "agent-assembly-editing-guide",
        "AgentAssemblyEditingGuide.md");

    internal static readonly PromptTemplate EngineeringDefaults = Template(
        "agent-engineering-defaults",
        "EngineeringDefaults.md");

    internal static readonly PromptTemplate ShapeStrategy = Template(
        "agent-shape-strategy",
        "ShapeStrategy.md");

    internal static readonly PromptTemplate AssessFirstDirective = Template(
        "agent-assess-first-directive",
        "AssessFirstDirective.md");

    internal static readonly PromptTemplate RequestSufficiency = Template(
        "agent-request-sufficiency",
        "RequestSufficiency.md");

    /// <summary>
    /// The three ApiDocTarget templates (plain, Baseline, ReadOnly) each have their own key and
    /// file; nothing in this class chooses among them.
    /// </summary>
    internal static readonly PromptTemplate ApiDocTarget = Template(
        "system-api-doc-target",
        "ApiDocTarget.md");

    internal static readonly PromptTemplate ApiDocTargetBaseline = Template(
        "system-api-doc-target-baseline",
        "ApiDocTargetBaseline.md");

    internal static readonly PromptTemplate ApiDocTargetReadOnly = Template(
        "system-api-doc-target-read-only",
        "ApiDocTargetReadOnly.md");

    internal static readonly PromptTemplate LiveSituation = Template(
        "system-live-situation",
        "LiveSituation.md");

    internal static readonly PromptTemplate LiveSituationBuild = Template(
        "system-live-situation-build",
        "LiveSituationBuild.md");

    /// <summary>
    /// SessionMemory, SessionMemoryEdit and SessionMemoryBuild are likewise separate templates,
    /// each with its own key and file.
    /// </summary>
    internal static readonly PromptTemplate SessionMemory = Template(
        "system-session-memory",
        "SessionMemory.md");

    internal static readonly PromptTemplate SessionMemoryEdit = Template(
        "system-session-memory-edit",
        "SessionMemoryEdit.md");

    internal static readonly PromptTemplate SessionMemoryBuild = Template(
        "system-session-memory-build",
        "SessionMemoryBuild.md");

    internal static readonly PromptTemplate CompanyRules = Template(
        "system-company-rules",
        "CompanyRules.md");

    /// <summary>
    /// For the nudge templates, the key prefix "nudge-" and the file prefix "Nudge" follow the
    /// field names one for one.
    /// </summary>
    internal static readonly PromptTemplate NudgeAct = Template(
        "nudge-act",
        "NudgeAct.md");

    internal static readonly PromptTemplate NudgeAnswerToken = Template(
        "nudge-answer-token",
        "NudgeAnswerToken.md");

    internal static readonly PromptTemplate NudgeActVerification = Template(
        "nudge-act-verification",
        "NudgeActVerification.md");

    internal static readonly PromptTemplate NudgeBuildContinue = Template(
        "nudge-build-continue",
        "NudgeBuildContinue.md");

    internal static readonly PromptTemplate NudgeBuildMacroRedirect = Template(
        "nudge-build-macro-redirect",
        "NudgeBuildMacroRedirect.md");

    internal static readonly PromptTemplate NudgePreconditionRetry = Template(
        "nudge-precondition-retry",
        "NudgePreconditionRetry.md");

    internal static readonly PromptTemplate NudgePreconditionRecovery = Template(
        "nudge-precondition-recovery",
        "NudgePreconditionRecovery.md");

    internal static readonly PromptTemplate NudgeUndoChurn = Template(
        "nudge-undo-churn",
        "NudgeUndoChurn.md");

    internal static readonly PromptTemplate ContinueAfterSketch = Template(
        "continue-after-sketch",
        "ContinueAfterSketch.md");

    internal static readonly PromptTemplate ContinueAfterTrim = Template(
        "continue-after-trim",
        "ContinueAfterTrim.md");

    internal static readonly PromptTemplate ContinueAfterUndoChurn = Template(
        "continue-after-undo-churn",
        "ContinueAfterUndoChurn.md");

    internal static readonly PromptTemplate ContinueVerified = Template(
        "continue-verified",
        "ContinueVerified.md");

    internal static readonly PromptTemplate ContinueUnverified = Template(
        "continue-unverified",
        "ContinueUnverified.md");

    internal static readonly PromptTemplate ContinueNotEveryChangeLanded = Template(
        "continue-not-every-change-landed",
        "ContinueNotEveryChangeLanded.md");

    internal static readonly PromptTemplate ContinueActionVerify = Template(
        "continue-action-verify",
        "ContinueActionVerify.md");

    internal static readonly PromptTemplate ContinueActionVerified = Template(
        "continue-action-verified",
        "ContinueActionVerified.md");

    internal static readonly PromptTemplate ContinueActionUnconfirmed = Template(
        "continue-action-unconfirmed",
        "ContinueActionUnconfirmed.md");

    internal static readonly PromptTemplate ContinueActionHoleCardinality = Template(
        "continue-action-hole-cardinality",
        "ContinueActionHoleCardinality.md");

    internal static readonly PromptTemplate EndTurnBlankMacro = Template(
        "end-turn-blank-macro",
        "EndTurnBlankMacro.md");

    internal static readonly PromptTemplate EndTurnReadOnlyMode = Template(
        "end-turn-read-only-mode",
        "EndTurnReadOnlyMode.md");

    /// <summary>
    /// Here the field name matches neither the key nor the file: ExhaustedRunSummary maps to
    /// "exit-exhausted-run" and ExitExhaustedRun.md.
    /// </summary>
    internal static readonly PromptTemplate ExhaustedRunSummary = Template(
        "exit-exhausted-run",
        "ExitExhaustedRun.md");

    internal static readonly PromptTemplate UndoChurnExitSummary = Template(
        "exit-undo-churn",
        "ExitUndoChurn.md");

    internal static readonly PromptTemplate ChatSurfaceProtocol = Template(
        "agent-chat-surface-protocol",
        "AgentChatSurfaceProtocol.md");

    /// <summary>
    /// This is the other branch of SummaryRulesFor, used when build guidance is not suppressed; its
    /// Text is read on each such call.
    /// </summary>
    internal static readonly PromptTemplate FinalSummaryRules = Template(
        "agent-final-summary-rules",
        "AgentFinalSummaryRules.md");

    /// <summary>
    /// The ask-mode and agent-mode attachment guidance are separate templates. The plain file name
    /// AttachmentGuidance.md belongs to the ask variant, not the agent one.
    /// </summary>
    internal static readonly PromptTemplate AttachmentGuidanceAsk = Template(
        "attachment-guidance-ask-mode",
        "AttachmentGuidance.md");

    internal static readonly PromptTemplate AttachmentGuidanceAgent = Template(
        "attachment-guidance-agent-mode",
        "AgentModeAttachmentGuidance.md");

    internal static readonly PromptTemplate ExecutionContract = Template(
        "agent-execution-contract",
        "AgentExecutionContract.md");

    internal static readonly PromptTemplate TurnStartContract = Template(
        "turn-start-contract",
        "TurnStartContract.md");

    internal static readonly PromptTemplate MultiStepBuildContract = Template(
        "multi-step-build-contract",
        "MultiStepBuildContract.md");

    internal static readonly PromptTemplate FollowUpLiveModelGuidance = Template(
        "followup-live-model-guidance",
        "FollowUpLiveModelGuidance.md");

    internal static readonly PromptTemplate DrawingsAgentPreamble = Template(
        "drawings-agent-preamble",
        "DrawingsAgentPreamble.md");

    /// <summary>
    /// This is the last template field. Static initializers run in textual order, so because All is
    /// declared after it, every field above already holds its template when DeclaredBy runs.
    /// </summary>
    internal static readonly PromptTemplate DrawingReview = Template(
        "drawing-review",
        "DrawingReviewPrompt.md");

    /// <summary>Every template declared above.</summary>
    internal static IReadOnlyList<PromptTemplate> All { get; } = PromptTemplates.DeclaredBy(typeof(AgentPromptLibrary));
}
