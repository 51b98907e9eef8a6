/*
 * Defines the shared vocabulary of a message bridge as string constants: parameter keys, message
 * type names, artifact statuses, learn stages, log levels, error codes, document types and routing
 * modes, plus enums for a reference file's learn state and for macro progress phases. It also
 * declares the interfaces the bridge code works through. IWebViewBridge sends a BridgeEnvelope.
 * BridgeRouteInvoker is the asynchronous shape for handling one envelope with a
 * BridgeMessageHandler. IHostUpdateGate exposes update status and a version recheck, and
 * IStandardFileWrites, extended by IStandardPickWrites, covers the writes on a standard's
 * artifacts. Nothing here holds state, and since every constant is a compile-time string, changing
 * a value changes the text of every message that uses it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Version;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// Keys for the fields of a bridge message, each a short camelCase word. Most member names are
    /// that word in PascalCase, so the constant reads as its key; where the two differ, that member
    /// says so. Senders and readers that both go through a member agree on the key by construction,
    /// but a literal typed anywhere else does not follow a change made here.
    /// </summary>
    internal static class BridgeMessageParams
    {
        /// <summary>
        /// "plan" is also the value of DrawingStages.Plan, and "edit" further down matches
        /// DrawingStages.Edit. Each pair is two separate constants, so changing one leaves the
        /// other as it was.
        /// </summary>
        public const string Plan = "plan";
        public const string Validation = "validation";
        public const string Markdown = "markdown";
        public const string Standard = "standard";
        public const string Text = "text";
        public const string ModelPath = "modelPath";
        public const string PermissionTier = "permissionTier";
        public const string ResetAtMs = "resetAtMs";
        public const string Mode = "mode";
        public const string Detail = "detail";
        public const string Reason = "reason";
        public const string MessageType = "messageType";
        public const string Component = "component";
        public const string ChatId = "chatId";
        public const string ReferenceIds = "referenceIds";
        public const string RequestId = "requestId";
        public const string ReviewRequestId = "reviewRequestId";
        /// <summary>
        /// The key on the wire is "path", not "sitePath". Fields built by hand must use "path" to
        /// be read under this constant, and renaming the member leaves the wire key unchanged.
        /// </summary>
        public const string SitePath = "path";
        public const string SaveFirst = "saveFirst";
        public const string EditedFromUserMessage = "editedFromUserMessage";
        public const string Screenshot = "screenshot";
        public const string DocumentPath = "documentPath";
        public const string DocumentTitle = "documentTitle";
        public const string Decision = "decision";
        public const string OverwriteDrawings = "overwriteDrawings";
        public const string KeepExisting = "keepExisting";
        public const string ContinueBatch = "continueBatch";
        public const string TargetModelPath = "targetModelPath";
        public const string DrawingRequestWords = "drawingRequestWords";
        public const string AssemblySave = "assemblySave";
        public const string Count = "count";
        public const string AttachedReferences = "attachedReferences";
        public const string StandardId = "standardId";
        public const string DefaultsFamily = "defaultsFamily";
        public const string DefaultsTemplates = "defaultsTemplates";
        public const string ArtifactId = "artifactId";
        public const string PartType = "partType";
        public const string PartTypes = "partTypes";
        public const string KeepPicked = "keepPicked";
        public const string PlanId = "planId";
        public const string Answers = "answers";
        public const string OptionId = "optionId";
        public const string Action = "action";
        public const string FileName = "fileName";
        public const string NamesakePath = "namesakePath";
        public const string Files = "files";
        public const string Reference = "reference";
        public const string Kind = "kind";
        public const string Elements = "elements";
        public const string Drawn = "drawn";
        public const string Total = "total";
        public const string Approximate = "approximate";
        public const string Missed = "missed";
        public const string View = "view";
        public const string Size = "size";
        public const string Label = "label";
        public const string Index = "index";
        public const string Copy = "copy";
        public const string Blocks = "blocks";
        public const string Lines = "lines";
        /// <summary>
        /// "said" is the same text as DrawingLogLevels.Said, so the bare word does not show whether
        /// it is being used as a key or as a log level.
        /// </summary>
        public const string Said = "said";
        public const string Mark = "mark";
        public const string Name = "name";
        public const string Stopped = "stopped";
        public const string Kept = "kept";
        /// <summary>
        /// "failed" equals DrawingArtifactStatuses.Failed, just as "said" above equals a log level;
        /// code that compares raw strings must know which set it is reading.
        /// </summary>
        public const string Failed = "failed";
        public const string Cancelled = "cancelled";
        public const string ReleaseReady = "releaseReady";
        public const string NeedsRework = "needsRework";
        public const string Model = "model";
        public const string Models = "models";
        public const string More = "more";
        public const string Cue = "cue";
        public const string StillExploded = "stillExploded";
        public const string Assembly = "assembly";
        public const string Edit = "edit";
        public const string Answer = "answer";
        public const string Line = "line";
        public const string Finding = "finding";
        public const string Notices = "notices";
        public const string Max = "max";
        public const string Configuration = "configuration";
        public const string Fields = "fields";
        public const string Sizes = "sizes";
        public const string Cells = "cells";
        public const string Notes = "notes";
        public const string Note = "note";
        public const string Material = "material";
        public const string ReferenceMaterial = "referenceMaterial";
        public const string SharedWithOrg = "sharedWithOrg";
        public const string Parts = "parts";
        public const string Location = "location";
        public const string MissingParts = "missingParts";
        public const string UncheckedViews = "uncheckedViews";
        public const string UncheckedSheets = "uncheckedSheets";
        public const string SheetCount = "sheetCount";
        public const string Tidied = "tidied";
        public const string Left = "left";
        public const string ImageJudged = "imageJudged";
        public const string Language = "language";
        public const string Keep = "keep";
        public const string Lost = "lost";
        public const string Message = "message";
        public const string Retry = "retry";
        public const string Interrupted = "interrupted";
        public const string Sheets = "sheets";
        /// <summary>
        /// As with SitePath, the key is shorter than the member name: "number" here and "of" on the
        /// next line. A reader matching keys has to look for those two words.
        /// </summary>
        public const string SheetNumber = "number";
        public const string SheetOf = "of";
        public const string Families = "families";
        public const string ViewKinds = "viewKinds";
    }

    /// <summary>
    /// Message type names, all lowercase words joined by hyphens. Some come in pairs where the
    /// second adds a suffix to the first, such as recheck-updates and recheck-updates-result,
    /// auth-signout and auth-signout-result, or bridge-ready and bridge-ready-ack. The pairing
    /// exists only in the spelling; nothing here links a type to its partner.
    /// </summary>
    internal static class BridgeMessageTypes
    {
        public const string ChatMessage = "chat-message";
        public const string GenerateMacro = "generate-macro";
        public const string DrawingChat = "drawing-chat";
        public const string DrawingExecute = "drawing-execute";
        public const string Prewarm = "prewarm";
        public const string CancelRequest = "cancel-request";
        public const string ApproveAction = "approve-action";
        public const string DenyAction = "deny-action";
        public const string SelectConcept = "select-concept";
        public const string DismissConcepts = "dismiss-concepts";
        public const string DrawingOverwriteResponse = "drawing-overwrite-response";
        public const string DrawingAssemblySaveResponse = "drawing-assembly-save-response";
        public const string DrawingStandardAnswer = "drawing-standard-answer";
        public const string DrawingBatchDismissed = "drawing-batch-dismissed";
        public const string AgentReviewApproved = "agent-review-approved";
        public const string AgentReviewRejected = "agent-review-rejected";
        public const string AttachmentChunk = "attachment-chunk";
        public const string UserFeedback = "user-feedback";
        public const string SaveModelPreference = "save-model-preference";
        public const string SaveSettings = "save-settings";
        public const string RecheckUpdates = "recheck-updates";
        public const string SettingsStandardsList = "settings-standards-list";
        public const string SettingsStandardCreate = "settings-standard-create";
        public const string SettingsStandardRename = "settings-standard-rename";
        public const string SettingsStandardDelete = "settings-standard-delete";
        public const string SettingsStandardActivate = "settings-standard-activate";
        public const string SettingsStandardDeactivate = "settings-standard-deactivate";
        public const string SettingsStandardSurveyReferences = "settings-standard-survey-references";
        public const string SettingsStandardCommitReferences = "settings-standard-commit-references";
        public const string SettingsStandardRetryReference = "settings-standard-retry-reference";
        public const string SettingsStandardTypeReferences = "settings-standard-type-references";
        public const string SettingsStandardSettleTypes = "settings-standard-settle-types";
        public const string SettingsArtifactsList = "settings-artifacts-list";
        public const string SettingsTemplateUpload = "settings-template-upload";
        public const string SettingsTemplateSelect = "settings-template-select";
        public const string SettingsArtifactDelete = "settings-artifact-delete";
        public const string SettingsStandardRulesList = "settings-standard-rules-list";
        public const string ModelingStandardsLoad = "modeling-standards-load";
        public const string ModelingStandardsSave = "modeling-standards-save";
        public const string DrawingInstructionsLoad = "drawing-instructions-load";
        public const string DrawingInstructionsSave = "drawing-instructions-save";
        public const string ChatList = "chat-list";
        public const string ChatLoad = "chat-load";
        public const string GetAttachmentUrl = "get-attachment-url";
        public const string ReadToolScreenshot = "read-tool-screenshot";
        public const string AuthSignIn = "auth-signin";
        public const string AuthSignInBrowser = "auth-signin-browser";
        public const string AuthMfa = "auth-mfa";
        public const string AuthSignOut = "auth-signout";
        public const string AuthRestore = "auth-restore";
        public const string AuthForgot = "auth-forgot";
        public const string AuthOpenSite = "auth-open-site";
        public const string GetAccountStatus = "get-account-status";
        public const string PickReferenceFiles = "pick-reference-files";
        public const string DrawingBrowseTemplate = "drawing-browse-template";
        public const string GetDrawingReadiness = "get-drawing-readiness";
        public const string BridgeReady = "bridge-ready";
        public const string PaneCheckpoint = "pane-checkpoint";
        public const string GetIndexingStatus = "get-indexing-status";
        public const string StartPluginUpdate = "start-plugin-update";
        public const string ApplyPluginUpdate = "apply-plugin-update";
        public const string CheckUnsavedDocuments = "check-unsaved-documents";
        public const string OpenDocument = "open-document";
        public const string OpenInstallerUrl = "open-installer-url";
        public const string BeginUninstall = "begin-uninstall";
        public const string AgentTool = "agent-tool";
        public const string AgentPhase = "agent-phase";
        public const string AgentPlan = "agent-plan";
        public const string AgentToken = "agent-token";
        public const string AgentReasoning = "agent-reasoning";
        public const string AgentThinking = "agent-thinking";
        public const string AgentOutcome = "agent-outcome";
        public const string AgentContextUsage = "agent-context-usage";
        public const string AgentContextCompacted = "agent-context-compacted";
        public const string AgentApprovalRequest = "agent-approval-request";
        public const string AgentConceptOptions = "agent-concept-options";
        public const string AgentConceptCard = "agent-concept-card";
        public const string DrawingConfirmOverwrite = "drawing-confirm-overwrite";
        public const string DrawingConfirmAssemblySave = "drawing-confirm-assembly-save";
        public const string MacroProgress = "macro-progress";
        public const string FeedbackTrace = "feedback-trace";
        public const string AttachmentChunkResult = "attachment-chunk-result";
        public const string AgentReviewPending = "agent-review-pending";
        public const string ChatResponse = "chat-response";
        /// <summary>
        /// "error" is a bare word with no area prefix, unlike most types here, which open with a
        /// word such as agent, drawing, settings or update.
        /// </summary>
        public const string Error = "error";
        public const string RequestCancelled = "request-cancelled";
        public const string DrawingProgress = "drawing-progress";
        public const string DrawingAlive = "drawing-alive";
        public const string DrawingLog = "drawing-log";
        /// <summary>
        /// "drawing-standard" is the start of "drawing-standard-answer" and "drawing-standard-ask",
        /// so types must be compared whole. A starts-with test on this value would match both
        /// longer types as well.
        /// </summary>
        public const string DrawingStandard = "drawing-standard";
        public const string DrawingArtifactStatus = "drawing-artifact-status";
        public const string DrawingPlan = "drawing-plan";
        public const string ReferenceFilesPicked = "reference-files-picked";
        public const string DrawingBrowseTemplateResponse = "drawing-browse-template-response";
        public const string DrawingReadiness = "drawing-readiness";
        public const string DrawingStandardAsk = "drawing-standard-ask";
        public const string AuthResult = "auth-result";
        public const string AccountStatus = "account-status";
        public const string AuthSignOutResult = "auth-signout-result";
        public const string ChatListResult = "chat-list-result";
        public const string ChatLoadResult = "chat-load-result";
        public const string ChatCreateResult = "chat-create-result";
        public const string GetAttachmentUrlResult = "get-attachment-url-result";
        public const string ToolScreenshotResult = "tool-screenshot-result";
        public const string OpenDocumentResult = "open-document-result";
        public const string SettingsResult = "settings-result";
        public const string RecheckUpdatesResult = "recheck-updates-result";
        public const string ModelSubstituted = "model-substituted";
        public const string ModelingStandards = "modeling-standards";
        public const string DrawingInstructions = "drawing-instructions";
        /// <summary>
        /// "settings-standards" is the start of "settings-standards-list", and "settings-standard"
        /// begins many more types, so only an exact comparison picks out a single constant here.
        /// </summary>
        public const string SettingsStandards = "settings-standards";
        public const string SettingsStandardResult = "settings-standard-result";
        public const string SettingsStandardLearnResult = "settings-standard-learn-result";
        public const string SettingsArtifacts = "settings-artifacts";
        public const string SettingsTemplateResult = "settings-template-result";
        public const string SettingsArtifactResult = "settings-artifact-result";
        public const string SettingsStandardReferencePlan = "settings-standard-reference-plan";
        public const string SettingsStandardRules = "settings-standard-rules";
        public const string BridgeReadyAck = "bridge-ready-ack";
        public const string PriorSessionCrash = "prior-session-crash";
        public const string DrawingBatchUnfinished = "drawing-batch-unfinished";
        public const string PaneRecovered = "pane-recovered";
        public const string IndexingStatus = "indexing-status";
        public const string UpdateRequired = "update-required";
        public const string UpdateAvailable = "update-available";
        public const string UpdateDownloadProgress = "update-download-progress";
        public const string UpdateDownloadComplete = "update-download-complete";
        public const string UpdateApplyStarted = "update-apply-started";
        public const string UpdateError = "update-error";
        public const string UpdateWallReleased = "update-wall-released";
        public const string UnsavedDocuments = "unsaved-documents";
    }

    /// <summary>
    /// The shape of one asynchronous route. It gets the handler, the incoming envelope and the
    /// IWebViewBridge, and returns a Task the caller awaits. The bridge argument gives the route a
    /// way to send through SendAsync, the only sending member this document shows.
    /// </summary>
    internal delegate Task BridgeRouteInvoker(BridgeMessageHandler handler, BridgeEnvelope envelope, IWebViewBridge bridge);

    /// <summary>
    /// Five status words for an artifact. "reading" and "learning" have the same text as in
    /// DrawingLearnStages, so a bare string cannot show which of the two sets it came from.
    /// </summary>
    internal static class DrawingArtifactStatuses
    {
        public const string Uploading = "uploading";
        public const string Reading = "reading";
        public const string Learning = "learning";
        public const string Saved = "saved";
        public const string Failed = "failed";
    }

    /// <summary>
    /// Three stage words. "saving" here and "saved" in DrawingArtifactStatuses are different
    /// strings, so a stage is never equal to the saved status.
    /// </summary>
    internal static class DrawingLearnStages
    {
        public const string Reading = "reading";
        public const string Learning = "learning";
        public const string Saving = "saving";
    }

    /// <summary>
    /// Levels for a drawing log line. Besides info and warning there are refused and said. "said"
    /// is also BridgeMessageParams.Said, so this word alone does not show whether it is a level or
    /// a key.
    /// </summary>
    internal static class DrawingLogLevels
    {
        public const string Info = "info";
        public const string Warning = "warning";
        public const string Refused = "refused";
        public const string Said = "said";
    }

    /// <summary>
    /// How far a reference file's own learning got, as the UI reads it: the back end's four outcomes
    /// reduced to what a user can see, because "reader returned empty" and "the reader-and-learner could
    /// not open this file" are one failure to learn and one to fix, and showing the user two spellings for
    /// one buys them nothing. The reference-standards panel reads its Learned / Failed / Not-attempted
    /// badge from this at first paint.
    /// </summary>
    internal enum DrawingReferenceLearnState
    {
        /// <summary>The learner never ran: a pick with no standard, or a standard Vellafen was not using.</summary>
        NotAttempted,
        /// <summary>The learner ran and nothing from this file helped draw from it.</summary>
        Failed,
        /// <summary>The learner could not run at all: SolidWorks stopped before it answered.</summary>
        SolidWorksDidNotFinish,
        /// <summary>
        /// With no explicit values, the members count from 0, so Learned is 3.
        /// default(DrawingReferenceLearnState) is NotAttempted, which means a field never assigned
        /// reads as not attempted rather than failed.
        /// </summary>
        Learned
    }

    /// <summary>
    /// Error codes in snake_case, unlike the hyphenated message types. A check against one of these
    /// must use the underscore spelling; "standard-not-selected" would not match
    /// StandardNotSelected.
    /// </summary>
    internal static class DrawingStandardActionErrors
    {
        public const string StandardNotSelected = "standard_not_selected";
        public const string InvalidName = "invalid_name";
        public const string LearnFailed = "learn_failed";
        public const string UploadIncomplete = "upload_incomplete";
        public const string ReferencesRefused = "references_refused";
        public const string TemplateNotActivated = "template_not_activated";
        public const string ActionFailed = "action_failed";
    }

    /// <summary>
    /// Public view of host update state: a flag for a pending mandatory update, the update info, a
    /// UI-ready notice and a recheck. Its types are VersionCheckService's nested UpdateInfo and
    /// CheckOutcome, so any change to those shapes reaches every implementer of this interface.
    /// </summary>
    public interface IHostUpdateGate
    {
        bool IsMandatoryUpdatePending { get; }

        VersionCheckService.UpdateInfo TrustedUpdateInfo { get; }

        /// <summary>
        /// Returns void, so the caller gets nothing to await, and any work this notice starts
        /// cannot be observed through the call.
        /// </summary>
        void NotifyHostUiReady();

        /// <summary>
        /// The only asynchronous member. The two properties above are read with no await, so they
        /// report whatever the implementation holds at the moment of the read, which may be before
        /// or after a recheck completes.
        /// </summary>
        Task<VersionCheckService.CheckOutcome> RequestVersionRecheck();
    }

    /// <summary>
    /// Every method takes a DrawingArtifactScope first, so each write is scoped the same way.
    /// ListAsync returns the ListedArtifact type that RecordAsync accepts, which lets a listed
    /// entry be passed straight to RecordAsync. DeleteAsync and RetypeAsync report a bool that the
    /// caller must check; they do not signal a refusal by throwing.
    /// </summary>
    internal interface IStandardFileWrites
    {
        Task<bool> DeleteAsync(DrawingArtifactScope scope, string artifactId);
        Task<IReadOnlyList<ListedArtifact>> ListAsync(DrawingArtifactScope scope);
        /// <summary>
        /// The @ makes record a verbatim identifier, so a caller naming the argument writes record:
        /// without the @.
        /// </summary>
        Task<ReferenceRecord> RecordAsync(DrawingArtifactScope scope, ListedArtifact @record);
        Task<bool> RetypeAsync(DrawingArtifactScope scope, TypedPick typed);
        /// <summary>
        /// RebuildAsync and MineAsync return a plain Task with no result, so the caller learns of a
        /// failure only as an exception when it awaits.
        /// </summary>
        Task RebuildAsync(DrawingArtifactScope scope, IReadOnlyList<string> removedDrawings);
        Task MineAsync(DrawingArtifactScope scope);
    }

    /// <summary>
    /// Adds the pick-side steps to the file-level writes. UploadAsync returns a list of
    /// DrawingArtifactUpload, the type LearnAsync takes, so LearnAsync can take what UploadAsync
    /// returned. An empty upload list is still a valid argument by type.
    /// </summary>
    internal interface IStandardPickWrites : IStandardFileWrites
    {
        Task<IReadOnlyList<DrawingArtifactUpload>> UploadAsync(DrawingArtifactScope scope, StandardReferencePick pick);
        Task<PickLearn> LearnAsync(DrawingArtifactScope scope, IReadOnlyList<DrawingArtifactUpload> uploads);
        /// <summary>
        /// Takes a display name and a caller-supplied idempotency key, and returns a
        /// StandardCreation rather than a bool.
        /// </summary>
        Task<StandardCreation> CreateAsync(DrawingArtifactScope scope, string displayName, string idempotencyKey);
        /// <summary>
        /// Unlike DeleteAsync, which names one artifact by id, this takes only the scope and
        /// reports a bool.
        /// </summary>
        Task<bool> DeleteStandardAsync(DrawingArtifactScope scope);
    }

    /// <summary>
    /// SendAsync is the only member, so this interface sends one envelope per call and returns no
    /// reply value; any answer has to arrive by some other path.
    /// </summary>
    public interface IWebViewBridge
    {
        Task SendAsync(BridgeEnvelope envelope);
    }

    /// <summary>
    /// Values are PascalCase, unlike the other strings in this file, so an ordinal comparison
    /// against "part" would not match Part.
    /// </summary>
    internal static class MacroDocumentTypes
    {
        public const string Unknown = "Unknown";
        public const string Part = "Part";
    }

    /// <summary>
    /// Members take implicit values in declaration order, from Start = 0 to ExecutingMacro = 21.
    /// Inserting a member anywhere but the end shifts every later value, which matters wherever the
    /// number, rather than the name, is stored or sent.
    /// </summary>
    internal enum MacroProgressPhase
    {
        Start,
        FilletsStart,
        FilletsFailed,
        FilletsDone,
        HolesStart,
        HolesDone,
        Verify,
        Completed,
        Generating,
        ConceptsGenerating,
        Generated,
        Validated,
        GenerationFailed,
        ValidationFailed,
        ExecutionFailed,
        Verifying,
        Repairing,
        VerificationFailed,
        Cancelled,
        TargetingDocument,
        ValidatingMacro,
        ExecutingMacro,
    }

    /// <summary>
    /// Routing modes in snake_case: part_direct, assembly_direct and assembly_component.
    /// </summary>
    internal static class MacroRoutingModes
    {
        public const string PartDirect = "part_direct";
        public const string AssemblyDirect = "assembly_direct";
        public const string AssemblyComponent = "assembly_component";
    }
}
